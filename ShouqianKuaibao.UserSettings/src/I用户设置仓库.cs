/*
 * Stores named user setting records and migration records, with batch writes, insert-if-absent
 * writes, deletion and a transactional wrapper.
 */
using System;
using System.Collections.Generic;

namespace 用户设置存储
{
    public interface I用户设置仓库
    {
        void 初始化();
        用户设置记录 读取(string 设置名称);
        IList<用户设置记录> 读取全部();
        void 批量保存(IEnumerable<用户设置记录> 设置集合);
        void 仅保存不存在(IEnumerable<用户设置记录> 设置集合);
        void 删除(IEnumerable<string> 设置名称集合);
        设置迁移记录 读取迁移记录(string 迁移名称);
        void 保存迁移记录(设置迁移记录 记录);
        void 在事务中(Action 操作);
    }
}
