/*
 * Two sqlite-net rows keyed by name: one per setting with its type, serialized text and writing
 * version, and one per migration recording status, source digest, imported and skipped counts,
 * error and completion time as text.
 */
using SQLite;

namespace 用户设置存储
{
    /// <summary>
    /// 一项用户设置在数据库中的一行：设置值是序列化后的文本。
    /// </summary>
    public sealed class 用户设置记录
    {
        [PrimaryKey]
        public string 设置名称 { get; set; }
        public string 设置类型 { get; set; }
        public string 设置值 { get; set; }
        public string 写入版本 { get; set; }
    }

    /// <summary>
    /// 一次设置迁移的结果；状态为“已完成”时不再迁移。
    /// </summary>
    public sealed class 设置迁移记录
    {
        [PrimaryKey]
        public string 迁移名称 { get; set; }
        public string 迁移版本 { get; set; }
        public string 状态 { get; set; }
        public string 源摘要 { get; set; }
        public int 导入数量 { get; set; }
        public int 跳过数量 { get; set; }
        public string 错误信息 { get; set; }
        public string 完成时间Utc { get; set; }
    }
}
