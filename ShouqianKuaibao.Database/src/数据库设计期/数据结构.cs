/*
 * Models a structure as a list of named fields, each typed by a nested 数据结构, and looks fields up
 * by name.
 */
using System.Collections.Generic;

namespace 数据库.数据库设计期
{
    class 数据结构
    {
        private enum 类型
        {

            List,
        }
        class 字段
        {
            public string name;
            public 数据结构 类型;
            private int 成员数量;
        }
        List<字段> 字段s;

        /// <summary>
        /// Returns the type of the first field whose name equals the argument and throws when none
        /// matches.
        /// </summary>
        private 数据结构 Get(string name = null)
        {
            foreach (var i in 字段s)
            {
                if (i.name == name)
                    return i.类型;
            }
            throw new System.Exception("无此字段");
        }

        private void Set(string name = null, 数据结构 value = null)
        {
        }
    }
}
