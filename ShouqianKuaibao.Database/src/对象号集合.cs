/*
 * Abstract, lazily evaluated set of object numbers: subclasses supply 运算生成, and Get caches its
 * result until the record count grows. 取交集 chains filters by making the current set the 基集合 of a
 * new 筛选, so each condition narrows its parent. 附加StringTo时间段表达式 chains two such filters for a
 * named time range, and the max helpers read a property's stored value for every member to pick
 * the largest.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace 数据库
{
    /// <summary>
    /// 存储对象号的可大可小的集合
    /// 集合本身可以做 并 交 补(交空集)操作
    /// </summary>
    public abstract class 对象号集合
    {
        private int 集合号;
        private int 基集合号;
        private static List<对象号集合> List = new List<对象号集合>();

        #region  
        /// <summary>
        /// 在筛选器中取得按 特定属性名排序后的最大值
        /// </summary>
        public T GetMaxObject<T>(string 属性)
        {
            // Returns the largest property value itself, not its object number; an empty set
            // yields default(T).
            List<int> idset = this.Get().ToList();

            if (idset.Count == 0) return default(T);

            var sets = inttobytes<T>.Tointtobytes(idset, 属性);

            return sets.Max(a => a.b);
        }
        /// <summary>
        /// 在筛选器中取得按 特定属性名排序后的最大值
        /// </summary>
        private int? GetMax(string 属性, Type 字段type)
        {
            List<int> p1 = this.Get().ToList();

            if (p1.Count == 0) return null;

            var sets = 有序集合.Tointtobytes(p1, 属性, 字段type);

            var max = sets[0];

            var comparer = Comparer<object>.Default;

            // Starts from the first pair and scans the rest backwards; only a strictly greater
            // value replaces the current maximum, so on a tie sets[0] is kept.
            for (int i = sets.Count - 1; i >= 1; i--)
            {
                if (comparer.Compare(sets[i].b, max.b) > 0) max = sets[i];
            }

            return max.i;
        }
        #endregion
        public 对象号集合 附加StringTo时间段表达式(DateTime Now, string 时间段名称, string 时间属性名称)
        {
            // With no time property name the set is returned unchanged.
            if (时间属性名称 == null) return this;

            var parser = 时间段.FromString(Now, 时间段名称);

            var p = Bytes编号表.取编号(时间属性名称);

            // Lower bound inclusive, upper bound exclusive, so the result holds objects whose time
            // lies in [Min, Max).
            var b = this.取交集(p, parser.Min, 值比较符号.大于或等于);

            return b.取交集(时间属性名称, parser.Max, 值比较符号.小于);
        }
        
        public 对象号集合 基集合;
        
        public 对象号集合 取交集(string 属性名, object 属性值, 值比较符号 比较符号)
        {
            int 属性号 = Bytes编号表.取编号(属性名);

            return 取交集(属性号, 属性值, 比较符号);

        }
        private 对象号集合 取交集(int 属性号, object 属性值, 值比较符号 比较符号)
        {
            var r = new 筛选(属性号, 属性值, 比较符号);
            // Linking the filter to this set makes it narrow the current result rather than all
            // records.
            r.基集合 = this;
            return r;
        }

  
        private 数值集合 缓存;
        private 比较表达式 终集合;
        private int 版本号;
        public 数值集合 Get()
        {
            // The record count acts as a version: cached at 10 records, a call at 12 recomputes,
            // but changes that keep the count do not.
            var ver = 数据记录s.Def.Count;
            if (this.版本号 < ver || 缓存 == null)
            {
                缓存 = 运算生成();
                版本号 = 数据记录s.Def.Count;

            }
            return 缓存;
        }
        

        public List<int> GetToList()
        {
            var myserial = this.Get();
            return myserial.ToList();
        }



        public class inttobytes<T>
        {
            public int i;
            public T b;

            public static List<inttobytes<T>> Tointtobytes(List<int> list, string 属性名)
            {
                int 属性号 = Bytes编号表.取编号(属性名);

                var c = list.Select((对象号) => new inttobytes<T>
                {
                    i = 对象号,
                    b = Get值(属性号, 对象号),

                });
                return c.ToList();
            }

            private static T Get值(int 属性号, int a)
            {
                var x = 数据记录s.Def.Get(a, 属性号);

                // A missing record or value becomes default(T), which then takes part in
                // comparisons.
                if (x == null || x.值 == null) return default(T);

                var obj = ByteConvertHelper.ToObject(x.值, typeof(T));

                return (T)obj;
            }
        }


        public enum 值比较符号
        {
            等于,
            不等于,
            大于,
            小于,
            大于或等于,
            小于或等于,
            包含,
            Start包含,
            End包含

        }

        /// <summary>
        /// 表达式关系： 并 AND
        /// </summary>
        public enum 表达式关系
        {
            无,
            并,
            交,
            补,
            左括号,
            右括号
        }
        enum 表达式终结类型
        {
            终结符,
            非终结符,
        };
        /// <summary>
        /// Subclasses compute the set here; Get calls it only when the cache is missing or stale.
        /// </summary>
        public abstract 数值集合 运算生成();


    }


}
