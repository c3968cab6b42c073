/*
 * Maps the settings repository onto one sqlite-net connection, locking on that connection for
 * every call. Tables from 初始化 must exist, from this or an earlier run, before reads; batch writes
 * go through 在事务中, so one failing record rolls back its whole batch.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace 用户设置存储
{
    /// <summary>
    /// 以 sqlite-net 把用户设置保存在一个数据库文件中。所有调用共用一个连接并在同一把锁内执行，
    /// 所以 在事务中 的操作里再调用的方法都加入同一事务。
    /// </summary>
    public sealed class SQLite用户设置仓库 : I用户设置仓库
    {
        private readonly SQLiteConnection 连接;

        public SQLite用户设置仓库(string 数据库路径)
        {
            连接 = new SQLiteConnection(数据库路径);
        }

        public void 初始化()
        {
            lock (连接)
            {
                连接.CreateTable<用户设置记录>();
                连接.CreateTable<设置迁移记录>();
            }
        }

        public 用户设置记录 读取(string 设置名称)
        {
            // Find by primary key gives null when no row has this name.
            lock (连接) return 连接.Find<用户设置记录>(设置名称);
        }

        public IList<用户设置记录> 读取全部()
        {
            lock (连接) return 连接.Table<用户设置记录>().ToList();
        }

        public void 批量保存(IEnumerable<用户设置记录> 设置集合)
        {
            // InsertOrReplace overwrites an existing name, so for a duplicate name within one
            // batch the last record wins.
            在事务中(delegate
            {
                foreach (用户设置记录 记录 in 设置集合)
                    连接.InsertOrReplace(记录);
            });
        }

        public void 仅保存不存在(IEnumerable<用户设置记录> 设置集合)
        {
            在事务中(delegate
            {
                foreach (用户设置记录 记录 in 设置集合)
                    连接.Insert(记录, "OR IGNORE");
            });
        }

        public void 删除(IEnumerable<string> 设置名称集合)
        {
            在事务中(delegate
            {
                foreach (string 设置名称 in 设置名称集合)
                    连接.Delete<用户设置记录>(设置名称);
            });
        }

        public 设置迁移记录 读取迁移记录(string 迁移名称)
        {
            lock (连接) return 连接.Find<设置迁移记录>(迁移名称);
        }

        public void 保存迁移记录(设置迁移记录 记录)
        {
            lock (连接) 连接.InsertOrReplace(记录);
        }

        /// <summary>
        /// 嵌套调用时 sqlite-net 以保存点加入外层事务；任一异常回滚全部操作。
        /// </summary>
        public void 在事务中(Action 操作)
        {
            // The monitor is reentrant on the same thread, so code inside 操作 can call this class's
            // other locked methods without deadlocking.
            lock (连接) 连接.RunInTransaction(操作);
        }
    }
}
