/*
 * Keeps a cached value of type T in step with the shared Put记录 log of 数据记录s.Def: 初始化 supplies a
 * starting log position, then Get passes each later entry to 处理a变动 in order.
 */
namespace 数据库
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public abstract class 缓存对象<T>
    {
        private int 时间号;
        private int 有影响时间号;
        public T 缓存;
        public T Get()
        {
            if (缓存 == null)
            {
                lock (this)
                {
                    时间号 = 初始化();
                }
            }
            if (时间号 < 数据记录s.Def.Count)
            {
                lock (this)
                {
                    while (时间号 < list.Count)
                    {
                        if (处理a变动(list[时间号]))
                        {
                            // 有影响时间号 records the index of the latest entry that 处理a变动 reported as
                            // changing the cache.
                            有影响时间号 = 时间号;
                        }
                        ++时间号;
                    }
                }
            }
            return 缓存;
        }

        public abstract bool 处理a变动(Put记录 a);
        public abstract int 初始化();
        private IList<Put记录> list { get { return 数据记录s.Def.Put记录List; } }
    }
}
