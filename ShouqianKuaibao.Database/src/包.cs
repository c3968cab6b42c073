/*
 * Set on an existing key replaces its value, and Get cannot tell a stored null from a missing key.
 */
namespace 数据库
{
    using System.Collections.Generic;

    /// <summary>
    /// 变量表达式 的参数包：按整数键存取值，未设置的键取得 null。
    /// </summary>
    public class 包
    {
        private Dictionary<int, object> 值表 = new Dictionary<int, object>();

        public void Set(int 键, object 值)
        {
            值表[键] = 值;
        }

        public object Get(int 键)
        {
            object 值;
            值表.TryGetValue(键, out 值);
            return 值;
        }
    }
}
