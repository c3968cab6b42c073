using System;

namespace SQLite
{
    /// <summary>
    /// 标记不需要同步更新到数据库的属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class UpdateProtectedAttribute : Attribute
    {

    }
}
