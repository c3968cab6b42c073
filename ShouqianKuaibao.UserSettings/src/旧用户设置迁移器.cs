/*
 * Imports user-scoped settings from legacy XML settings files into the repository once per
 * migration name and records the outcome as a migration record. 执行 works inside one repository
 * transaction: it stops at a completed record, can stop when the repository already holds
 * settings, picks the best candidate file, and saves the converted rows together with the record.
 * 尝试执行 wraps 执行 and turns any exception into a 待重试 record without overwriting a completed one.
 * Events go to the injected log or to 用户设置诊断.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace 用户设置存储
{
    public sealed class 旧用户设置迁移器
    {
        public const string 默认迁移名称 = "旧用户设置";
        public const string 交班迁移名称 = "旧交班设置";
        public const string 维护人迁移名称 = "旧维护人手机号";

        private const string 迁移版本 = "1";
        private const string 已完成状态 = "已完成";
        private const string 待重试状态 = "待重试";

        private readonly I用户设置诊断日志 日志;
        private readonly string 迁移名称;
        /// <summary>
        /// When false, any existing row in the repository makes 执行 skip the import; when true, only
        /// names that are already stored are left out.
        /// </summary>
        private readonly bool 允许数据库已有设置;
        private readonly 设置序列化器 序列化器 = new 设置序列化器();

        public 旧用户设置迁移器()
            : this(null)
        {
        }

        public 旧用户设置迁移器(I用户设置诊断日志 日志)
            : this(日志, 默认迁移名称, false)
        {
        }

        public 旧用户设置迁移器(I用户设置诊断日志 日志, string 迁移名称, bool 允许数据库已有设置)
        {
            this.日志 = 日志;
            // A null or empty name falls back to 默认迁移名称, which also keys the stored migration
            // record.
            this.迁移名称 = string.IsNullOrEmpty(迁移名称) ? 默认迁移名称 : 迁移名称;
            this.允许数据库已有设置 = 允许数据库已有设置;
        }

        /// <summary>
        /// 失败不抛出，不标记完成，保持失败前原有设置不变。
        /// 下次常规迁移仍会再次尝试。
        /// </summary>
        public 设置迁移记录 尝试执行(
            I用户设置仓库 仓库,
            SettingsPropertyCollection 属性集合,
            IEnumerable<string> 候选文件)
        {
            // Argument errors are thrown before the try block, so they reach the caller instead of
            // becoming a 待重试 record.
            验证参数(仓库, 属性集合);
            try
            {
                return 执行(仓库, 属性集合, 候选文件);
            }
            catch (Exception error)
            {
                // Built from the exception's type name and message; the completion-time field
                // holds the time of the failure.
                设置迁移记录 失败记录 = new 设置迁移记录
                {
                    迁移名称 = 迁移名称,
                    迁移版本 = 迁移版本,
                    状态 = 待重试状态,
                    错误信息 = error.GetType().Name + ":" + error.Message,
                    完成时间Utc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                };
                尝试保存失败记录(仓库, 失败记录);
                记录异常("迁移失败待重试", error, "状态=待重试");
                return 失败记录;
            }
        }

        public 设置迁移记录 尝试迁移维护人手机号(
            I用户设置仓库 仓库,
            SettingsPropertyCollection 属性集合,
            IEnumerable<string> 候选文件)
        {
            验证参数(仓库, 属性集合);
            // Looks the property up by its exact name; if it is absent, nothing runs and null is
            // returned.
            SettingsProperty 原属性 = 属性集合["维护人手机号"];
            if (原属性 == null)
                return null;

            SettingsPropertyCollection 单项集合 = new SettingsPropertyCollection();
            单项集合.Add(原属性);
            // Uses its own migration name and allows existing rows, so this single setting is
            // filled in only when the repository lacks it, independent of the main migration
            // record.
            return new 旧用户设置迁移器(日志, 维护人迁移名称, true).尝试执行(仓库, 单项集合, 候选文件);
        }

        private void 尝试保存失败记录(I用户设置仓库 仓库, 设置迁移记录 记录)
        {
            try
            {
                仓库.在事务中(delegate
                {
                    // A completed record is never downgraded to 待重试 by a later failure.
                    设置迁移记录 当前 = 仓库.读取迁移记录(迁移名称);
                    if (当前 != null && string.Equals(当前.状态, 已完成状态, StringComparison.Ordinal))
                        return;
                    仓库.保存迁移记录(记录);
                });
            }
            catch (Exception error)
            {
                // A failure to save the failure record is only logged, so 尝试执行 still returns the
                // record.
                记录异常("迁移失败记录保存失败", error, "状态=待重试");
            }
        }

        public 设置迁移记录 执行(
            I用户设置仓库 仓库,
            SettingsPropertyCollection 属性集合,
            IEnumerable<string> 候选文件)
        {
            验证参数(仓库, 属性集合);
            记录事件("迁移开始", "候选来源=" + (候选文件 == null ? "空" : "已提供"));

            // SettingsProperty 的全局引用相等比较会让旧对象找不到新对象；
            // 名称才是跨重建的稳定身份。
            Dictionary<string, SettingsProperty> 属性字典 = 属性集合.Cast<SettingsProperty>()
                .Where(是用户设置)
                .ToDictionary(x => x.Name, StringComparer.Ordinal);

            设置迁移记录 最终记录 = null;
            // The completed-record check, the import and the record save all run in this one
            // transaction.
            仓库.在事务中(delegate
            {
                设置迁移记录 已有记录 = 仓库.读取迁移记录(迁移名称);
                if (已有记录 != null &&
                    string.Equals(已有记录.状态, 已完成状态, StringComparison.Ordinal))
                {
                    记录事件("迁移跳过", "原因=已有完成记录;导入=" + 已有记录.导入数量.ToString() + ";跳过=" + 已有记录.跳过数量.ToString());
                    最终记录 = 已有记录;
                    return;
                }

                // Counts every stored row. With 允许数据库已有设置 false, a single row ends the import and
                // returns null without writing any record, so the next run checks again.
                int 原有数量 = 仓库.读取全部().Count;
                if (!允许数据库已有设置 && 原有数量 > 0)
                {
                    // 数据库已有设置时优先保留，不导入旧文件。
                    记录事件("迁移跳过", "原因=数据库已有设置;数量=" + 原有数量.ToString());
                    return;
                }

                候选结果 候选 = 选择候选(候选文件, 属性字典);
                List<用户设置记录> 导入记录 = 候选 == null ? new List<用户设置记录>() : 候选.设置集合;
                // Each candidate name is checked against the repository. For example, a file that
                // yields A and B, where A is already stored, imports only B and reports 导入数量 1.
                if (允许数据库已有设置)
                {
                    导入记录 = 导入记录
                        .Where(x => 仓库.读取(x.设置名称) == null)
                        .ToList();
                }

                // A candidate that failed to read gives 待重试 with zero imports, so a later run
                // tries again; having no candidate at all gives 已完成 with zero imports.
                设置迁移记录 完成记录 = new 设置迁移记录
                {
                    迁移名称 = 迁移名称,
                    迁移版本 = 迁移版本,
                    状态 = (候选 != null && 候选.读取失败) ? 待重试状态 : 已完成状态,
                    源摘要 = 候选 == null ? null : 计算摘要(候选.文件路径),
                    导入数量 = 导入记录.Count,
                    跳过数量 = 候选 == null ? 0 : 候选.跳过数量,
                    错误信息 = 候选 == null ? null : 候选.错误信息,
                    完成时间Utc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                };

                // 数据表和迁移标记处于同一事务；任一异常都会回滚。
                if (导入记录.Count > 0)
                    仓库.仅保存不存在(导入记录);
                // The record is saved even when nothing was imported; once a 已完成 record exists,
                // every later call returns it unchanged.
                仓库.保存迁移记录(完成记录);
                记录事件("迁移完成", "状态=" + 完成记录.状态 + ";导入=" + 完成记录.导入数量.ToString() + ";跳过=" + 完成记录.跳过数量.ToString() + ";来源=" + (候选 == null ? "未发现" : 候选.文件路径));
                最终记录 = 完成记录;
            });
            return 最终记录;
        }

        private 候选结果 选择候选(
            IEnumerable<string> 候选文件,
            IDictionary<string, SettingsProperty> 属性字典)
        {
            if (候选文件 == null)
                return null;

            候选结果 最佳 = null;
            // Paths are compared after GetFullPath and ignoring case, so the same file listed
            // twice is read once.
            HashSet<string> 已处理 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string 原始路径 in 候选文件)
            {
                if (string.IsNullOrEmpty(原始路径) || !File.Exists(原始路径))
                    continue;

                string 完整路径;
                // A path that cannot be resolved is skipped silently, as is a missing or empty
                // one.
                try { 完整路径 = Path.GetFullPath(原始路径); }
                catch { continue; }
                if (!已处理.Add(完整路径))
                    continue;

                候选结果 候选;
                // Any exception while reading turns the file into a failed candidate with no
                // settings instead of stopping the search.
                try { 候选 = 读取候选(完整路径, 属性字典); }
                catch (Exception error)
                {
                    候选 = new 候选结果
                    {
                        文件路径 = 完整路径,
                        最后写入Utc = File.GetLastWriteTimeUtc(完整路径),
                        设置集合 = new List<用户设置记录>(),
                        读取失败 = true,
                        错误信息 = error.GetType().Name + ":" + error.Message
                    };
                    记录异常("候选读取失败", error, "路径=" + 完整路径);
                }

                记录事件("候选检查", "路径=" + 完整路径 + ";识别=" + 候选.设置集合.Count.ToString() + ";跳过=" + 候选.跳过数量.ToString() + ";读取失败=" + 候选.读取失败.ToString());
                // Ranks by the number of recognised settings, then a clean read over a failed one,
                // then the newer last write time. For example, of two cleanly read files with 4
                // settings each, the later-written one wins. The first existing file becomes best
                // even if its read failed.
                if (最佳 == null ||
                    候选.设置集合.Count > 最佳.设置集合.Count ||
                    (候选.设置集合.Count == 最佳.设置集合.Count && !候选.读取失败 && 最佳.读取失败) ||
                    (候选.设置集合.Count == 最佳.设置集合.Count && 候选.读取失败 == 最佳.读取失败 && 候选.最后写入Utc > 最佳.最后写入Utc))
                    最佳 = 候选;
            }
            return 最佳;
        }

        private static void 验证参数(I用户设置仓库 仓库, SettingsPropertyCollection 属性集合)
        {
            if (仓库 == null)
                throw new ArgumentNullException("仓库");
            if (属性集合 == null)
                throw new ArgumentNullException("属性集合");
        }

        /// <summary>
        /// Uses the injected log when one is present, otherwise 用户设置诊断; exceptions from logging are
        /// swallowed so they cannot change the migration result.
        /// </summary>
        private void 记录事件(string 事件名称, string 字段)
        {
            try
            {
                if (日志 == null)
                    用户设置诊断.记录("旧设置迁移", 事件名称, 字段);
                else
                    日志.记录("旧设置迁移", 事件名称, 字段);
            }
            catch { }
        }

        private void 记录异常(string 事件名称, Exception 异常, string 字段)
        {
            try
            {
                if (日志 == null)
                    用户设置诊断.记录异常("旧设置迁移", 事件名称, 异常, 字段);
                else
                    日志.记录异常("旧设置迁移", 事件名称, 异常, 字段);
            }
            catch { }
        }
        private 候选结果 读取候选(
            string 文件路径,
            IDictionary<string, SettingsProperty> 属性字典)
        {
            候选结果 结果 = new 候选结果
            {
                文件路径 = 文件路径,
                最后写入Utc = File.GetLastWriteTimeUtc(文件路径),
                设置集合 = new List<用户设置记录>()
            };

            // DTD processing is prohibited and no resolver is set, so the parser neither expands
            // DTDs nor fetches external resources.
            XmlReaderSettings 读取设置 = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            XDocument 文档;
            using (XmlReader 读取器 = XmlReader.Create(文件路径, 读取设置))
            {
                // Whitespace is preserved so string values keep their leading and trailing spaces.
                文档 = XDocument.Load(读取器, LoadOptions.PreserveWhitespace);
            }
            List<string> 错误 = new List<string>();
            // Matches setting elements by local name at any depth, whatever their namespace or
            // section.
            foreach (XElement 节点 in 文档.Descendants()
                .Where(x => x.Name.LocalName == "setting"))
            {
                XAttribute 名称 = 节点.Attribute("name");
                SettingsProperty 属性;
                // An element without a name, or whose name is not a user-scoped property, is
                // ignored and not counted as skipped.
                if (名称 == null || !属性字典.TryGetValue(名称.Value, out 属性))
                    continue;

                XElement 值 = 节点.Elements().FirstOrDefault(x => x.Name.LocalName == "value");
                if (值 == null)
                {
                    结果.跳过数量++;
                    错误.Add(属性.Name + ":缺少value");
                    continue;
                }

                try
                {
                    string 文本 = 提取值文本(值);
                    // The text is deserialized to validate it and then serialized again, so the
                    // stored value uses the current format for the property.
                    object 已验证 = 序列化器.反序列化(属性, 文本);
                    结果.设置集合.Add(new 用户设置记录
                    {
                        设置名称 = 属性.Name,
                        设置类型 = 属性.PropertyType.FullName,
                        设置值 = 序列化器.序列化(属性, 已验证),
                        写入版本 = 迁移版本
                    });
                }
                catch (设置序列化异常 error)
                {
                    // Only 设置序列化异常 counts as a skip; any other exception leaves this method and
                    // makes the whole file a failed candidate.
                    结果.跳过数量++;
                    错误.Add(属性.Name + ":" + error.GetType().Name);
                }
            }

            // Skip reasons are joined with semicolons, so two skipped names give
            // name:reason;name:reason, and the result goes into the record's 错误信息.
            结果.错误信息 = 错误.Count == 0 ? null : string.Join(";", 错误);
            return 结果;
        }

        /// <summary>
        /// Plain values return the element's text. Values with child elements return the children's
        /// raw XML without formatting; for example, a value wrapping one ArrayOfString element
        /// returns that element's markup.
        /// </summary>
        private static string 提取值文本(XElement 值节点)
        {
            if (!值节点.HasElements)
                return 值节点.Value;
            // 旧 XmlSerializer 的复杂对象可能没有外层包裹节点。
            // 返回其子 XML 原文供传统反序列化器读取。
            return string.Concat(值节点.Nodes().Select(x => x.ToString(SaveOptions.DisableFormatting)));
        }

        private static bool 是用户设置(SettingsProperty 属性)
        {
            return 属性.Attributes[typeof(UserScopedSettingAttribute)] != null;
        }

        private static string 计算摘要(string 文件路径)
        {
            try
            {
                using (SHA256 哈希 = SHA256.Create())
                using (FileStream 输入 = File.OpenRead(文件路径))
                {
                    // Hex text of the SHA-256 hash with the dashes removed, 64 characters long;
                    // any failure returns null, so a missing digest never stops the migration.
                    return BitConverter.ToString(哈希.ComputeHash(输入)).Replace("-", string.Empty);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// One file's parse result; 读取失败 marks a file that threw while being read, and its 设置集合 is
        /// then empty.
        /// </summary>
        private sealed class 候选结果
        {
            public string 文件路径 { get; set; }
            public DateTime 最后写入Utc { get; set; }
            public List<用户设置记录> 设置集合 { get; set; }
            public int 跳过数量 { get; set; }
            public string 错误信息 { get; set; }
            public bool 读取失败 { get; set; }
        }
    }
}
