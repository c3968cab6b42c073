/*
 * Tests user settings stored in SQLite. An ApplicationSettingsBase subclass is routed through
 * 数据库用户设置提供程序, which reads and writes via the repository in 用户设置存储上下文.当前仓库. Each test instance
 * gets its own temporary directory and database, and 新仓库 installs a new repository over the same
 * file as the current one. The tests cover round trips, fallback to defaults, reset, writes held
 * back during an external save or while the database is locked, transaction rollback, and one-time
 * migration from old user.config XML files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using SQLite;
using Xunit;
using 用户设置存储;

namespace ShouqianKuaibao.Tests
{
    /// <summary>
    /// The attribute sends loading and saving of these properties through the database provider.
    /// </summary>
    [SettingsProvider(typeof(数据库用户设置提供程序))]
    public sealed class 测试设置 : ApplicationSettingsBase
    {
        [UserScopedSetting, DefaultSettingValue("")]
        public string 维护人手机号 { get { return (string)this["维护人手机号"]; } set { this["维护人手机号"] = value; } }

        [UserScopedSetting, DefaultSettingValue("3")]
        public int 数量 { get { return (int)this["数量"]; } set { this["数量"] = value; } }

        [UserScopedSetting, SettingsSerializeAs(SettingsSerializeAs.Xml)]
        public StringCollection 列表 { get { return (StringCollection)this["列表"]; } set { this["列表"] = value; } }

        /// <summary>
        /// Application-scoped, so it is read from its default and never stored in the database.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("应用值")]
        public string 应用名称 { get { return (string)this["应用名称"]; } }
    }

    /// <summary>
    /// xUnit creates a new instance per test and disposes it afterwards, so each test gets a fresh
    /// directory that is then deleted.
    /// </summary>
    public class 用户设置Tests : IDisposable
    {
        private readonly string 目录 = Path.Combine(Path.GetTempPath(), "设置测试" + Guid.NewGuid().ToString("N"));
        private string 数据库 => Path.Combine(目录, "用户设置.db");

        public 用户设置Tests()
        {
            Directory.CreateDirectory(目录);
            新仓库();
        }

        public void Dispose()
        {
            // Deletion errors are swallowed so cleanup can never fail a test.
            try { Directory.Delete(目录, true); } catch { }
        }

        private SQLite用户设置仓库 新仓库()
        {
            var 仓库 = new SQLite用户设置仓库(数据库);
            仓库.初始化();
            // This replaces a process-wide repository, so each call changes what every settings
            // object and provider uses.
            用户设置存储上下文.当前仓库 = 仓库;
            return 仓库;
        }

        [Fact]
        public void 设置经提供程序存入SQLite_新的提供程序读回()
        {
            var 设置 = new 测试设置();
            // An unsaved property returns its declared default, 3.
            Assert.Equal(3, 设置.数量);
            设置.维护人手机号 = "13812345678";
            设置.数量 = 42;
            设置.列表 = new StringCollection { "甲", "乙" };
            设置.Save();

            var 仓库 = 新仓库();
            // A value is stored as text together with its CLR type name.
            Assert.Equal("42", 仓库.读取("数量").设置值);
            Assert.Equal("System.Int32", 仓库.读取("数量").设置类型);
            // A new settings instance reloads from the database, not from the instance that saved.
            var 读回 = new 测试设置();
            Assert.Equal("13812345678", 读回.维护人手机号);
            Assert.Equal(42, 读回.数量);
            Assert.Equal(new[] { "甲", "乙" }, 读回.列表.Cast<string>());
            Assert.Equal("应用值", 读回.应用名称);
            Assert.Null(仓库.读取("应用名称"));
        }

        [Fact]
        public void 类型不符或无法转换的值读作默认值()
        {
            var 仓库 = 新仓库();
            // A row whose stored type differs from the property type is ignored, so 数量 still reads
            // 3.
            仓库.批量保存(new[] { new 用户设置记录 { 设置名称 = "数量", 设置类型 = "System.String", 设置值 = "9" },
                new 用户设置记录 { 设置名称 = "维护人手机号", 设置类型 = "System.String", 设置值 = "13812345678" } });
            Assert.Equal(3, new 测试设置().数量);
            // The right type with an unconvertible value also falls back to the default without
            // affecting other settings.
            仓库.批量保存(new[] { new 用户设置记录 { 设置名称 = "数量", 设置类型 = "System.Int32", 设置值 = "abc" } });
            var 设置 = new 测试设置();
            Assert.Equal(3, 设置.数量);
            Assert.Equal("13812345678", 设置.维护人手机号);
        }

        [Fact]
        public void 未设置仓库时读取抛出异常()
        {
            var 原仓库 = 用户设置存储上下文.当前仓库;
            用户设置存储上下文.当前仓库 = null;
            try
            {
                Assert.Throws<InvalidOperationException>(() => new 测试设置().数量);
            }
            finally { 用户设置存储上下文.当前仓库 = 原仓库; }
        }

        [Fact]
        public void 重置删除所有已知的用户设置()
        {
            var 设置 = new 测试设置();
            设置.数量 = 8;
            设置.维护人手机号 = "13812345678";
            设置.Save();
            Assert.Equal("8", 新仓库().读取("数量").设置值);
            // Mono 的 ApplicationSettingsBase.Reset 重置后又把内存中的值保存回去，所以直接调用提供程序的 Reset，
            // 如同 .NET 的 ApplicationSettingsBase.Reset 所做。
            设置.Providers.OfType<数据库用户设置提供程序>().Single().Reset(设置.Context);
            // Reset deletes every stored row, so a new instance sees the defaults again.
            Assert.Empty(新仓库().读取全部());
            Assert.Equal(3, new 测试设置().数量);
        }

        /// <summary>
        /// Builds one user-scoped, string-serialized value so the provider can be called directly,
        /// without a settings class.
        /// </summary>
        private static SettingsPropertyValueCollection 值集合(string 名称, object 值)
        {
            var 属性 = new SettingsProperty(名称) { PropertyType = 值.GetType(), SerializeAs = SettingsSerializeAs.String };
            属性.Attributes.Add(typeof(UserScopedSettingAttribute), new UserScopedSettingAttribute());
            var 集合 = new SettingsPropertyValueCollection();
            集合.Add(new SettingsPropertyValue(属性) { PropertyValue = 值 });
            return 集合;
        }

        [Fact]
        public void 外部保存期间暂不写入_结束后下次保存写入()
        {
            var 提供程序 = new 数据库用户设置提供程序();
            提供程序.Initialize(null, null);
            var 仓库 = 新仓库();
            // While 开始外部保存 covers "甲", saving does not write it, and ending that scope does not
            // write it either. The held value goes out with the next save.
            using (提供程序.开始外部保存(new[] { "甲" }))
            {
                提供程序.SetPropertyValues(new SettingsContext(), 值集合("甲", "外部期间"));
                Assert.Null(仓库.读取("甲"));
            }
            Assert.Null(仓库.读取("甲"));
            提供程序.SetPropertyValues(new SettingsContext(), 值集合("乙", "之后"));
            Assert.Equal("外部期间", 仓库.读取("甲").设置值);
            Assert.Equal("之后", 仓库.读取("乙").设置值);
        }

        [Fact]
        public void 数据库繁忙时保留值等下次保存()
        {
            var 提供程序 = new 数据库用户设置提供程序();
            提供程序.Initialize(null, null);
            var 仓库 = 新仓库();
            using (var 另一连接 = new SQLiteConnection(数据库))
            {
                // An exclusive transaction on another connection locks the file, so the provider's
                // write does not land, and SetPropertyValues does not throw.
                另一连接.Execute("BEGIN EXCLUSIVE");
                提供程序.SetPropertyValues(new SettingsContext(), 值集合("甲", "繁忙时"));
                另一连接.Execute("ROLLBACK");
            }
            Assert.Null(仓库.读取("甲"));
            提供程序.SetPropertyValues(new SettingsContext(), 值集合("乙", "空闲时"));
            // The value held while the database was busy is written with the next save after the
            // lock is released.
            Assert.Equal("繁忙时", 仓库.读取("甲").设置值);
        }

        [Fact]
        public void 在事务中的异常回滚全部操作()
        {
            var 仓库 = 新仓库();
            // The exception propagates after both the setting and the migration record have been
            // rolled back.
            Assert.Throws<InvalidOperationException>(() => 仓库.在事务中(() =>
            {
                仓库.仅保存不存在(new[] { new 用户设置记录 { 设置名称 = "甲", 设置值 = "1" } });
                仓库.保存迁移记录(new 设置迁移记录 { 迁移名称 = "迁移", 状态 = "已完成" });
                throw new InvalidOperationException();
            }));
            Assert.Null(仓库.读取("甲"));
            Assert.Null(仓库.读取迁移记录("迁移"));
            仓库.仅保存不存在(new[] { new 用户设置记录 { 设置名称 = "甲", 设置值 = "1" } });
            // 仅保存不存在 inserts only missing names: 甲 keeps 1 and only 乙 is added.
            仓库.仅保存不存在(new[] { new 用户设置记录 { 设置名称 = "甲", 设置值 = "2" }, new 用户设置记录 { 设置名称 = "乙", 设置值 = "3" } });
            Assert.Equal("1", 仓库.读取("甲").设置值);
            仓库.删除(new[] { "甲" });
            Assert.Equal(new[] { "乙" }, 仓库.读取全部().Select(x => x.设置名称));
        }

        /// <summary>
        /// Writes an old-style user.config under a subdirectory and backdates its write time by 几天前
        /// days.
        /// </summary>
        private string 旧文件(string 名称, string 内容, int 几天前 = 0)
        {
            string 路径 = Path.Combine(目录, 名称, "user.config");
            Directory.CreateDirectory(Path.GetDirectoryName(路径));
            File.WriteAllText(路径, "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><userSettings><收钱快报.Properties.Settings>" + 内容 + "</收钱快报.Properties.Settings></userSettings></configuration>");
            File.SetLastWriteTimeUtc(路径, DateTime.UtcNow.AddDays(-几天前));
            return 路径;
        }

        private static string 项(string 名称, string 值) => "<setting name=\"" + 名称 + "\" serializeAs=\"String\"><value>" + 值 + "</value></setting>";

        [Fact]
        public void 迁移导入最好的旧文件一次_再次运行跳过()
        {
            var 仓库 = 新仓库();
            var 属性 = new 测试设置().Properties;
            var 少 = 旧文件("1.0", 项("数量", "5"), 0);
            var 多 = 旧文件("1.1", 项("数量", "6") + 项("维护人手机号", "13812345678") +
                "<setting name=\"列表\" serializeAs=\"Xml\"><value><ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><string>甲</string></ArrayOfString></value></setting>" +
                项("应用名称", "不导入") + 项("不存在", "x"), 5);
            // The larger file wins even though it is five days older. Three of its entries import,
            // while the application-scoped setting and the unknown name are skipped. The missing
            // path is ignored.
            var 结果 = new 旧用户设置迁移器().尝试执行(仓库, 属性, new[] { 少, 多, Path.Combine(目录, "没有.config") });
            Assert.Equal("已完成", 结果.状态);
            Assert.Equal(3, 结果.导入数量);
            Assert.Equal("6", 仓库.读取("数量").设置值);
            Assert.Equal(new[] { "甲" }, new 测试设置().列表.Cast<string>());
            Assert.Null(仓库.读取("应用名称"));

            File.WriteAllText(多, File.ReadAllText(多).Replace(">6<", ">7<"));
            仓库.删除(new[] { "数量", "维护人手机号", "列表" });
            // A completed migration record stops a rerun: it returns the recorded count of 3
            // without reading the changed file, so 数量 stays absent.
            Assert.Equal(3, new 旧用户设置迁移器().尝试执行(仓库, 属性, new[] { 多 }).导入数量);
            Assert.Null(仓库.读取("数量"));
        }

        [Fact]
        public void 同样多时选可读的_再同样选最新的_无法转换的项跳过()
        {
            var 仓库 = 新仓库();
            var 旧 = 旧文件("1.0", 项("数量", "5"), 3);
            var 新 = 旧文件("1.1", 项("数量", "6") + 项("维护人手机号", "13811112222"), 0);
            var 坏 = 旧文件("1.2", 项("数量", "abc"), 0);
            var 结果 = new 旧用户设置迁移器().尝试执行(仓库, new 测试设置().Properties, new[] { 旧, 坏, 新 });
            // The file with two convertible entries is chosen; 坏's "abc" cannot convert to the
            // integer 数量.
            Assert.Equal(2, 结果.导入数量);
            Assert.Equal("6", 仓库.读取("数量").设置值);
        }

        [Fact]
        public void 数据库已有设置时不导入()
        {
            var 仓库 = 新仓库();
            仓库.批量保存(new[] { new 用户设置记录 { 设置名称 = "数量", 设置值 = "1", 设置类型 = "System.Int32" } });
            var 结果 = new 旧用户设置迁移器().尝试执行(仓库, new 测试设置().Properties, new[] { 旧文件("1.0", 项("数量", "5") + 项("维护人手机号", "13812345678")) });
            // Any existing setting makes the migration return null and write no migration record.
            Assert.Null(结果);
            Assert.Equal("1", 仓库.读取("数量").设置值);
            Assert.Null(仓库.读取迁移记录(旧用户设置迁移器.默认迁移名称));
        }

        [Fact]
        public void 唯一旧文件读不了时记录待重试_下次再试()
        {
            var 仓库 = 新仓库();
            var 路径 = 旧文件("1.0", "");
            // Truncated XML makes the only candidate unreadable. The migration is recorded as 待重试
            // rather than finished, so the rerun below imports the repaired file.
            File.WriteAllText(路径, "<configuration><userSettings>");
            var 结果 = new 旧用户设置迁移器().尝试执行(仓库, new 测试设置().Properties, new[] { 路径 });
            Assert.Equal("待重试", 结果.状态);
            Assert.Equal("待重试", 仓库.读取迁移记录(旧用户设置迁移器.默认迁移名称).状态);
            旧文件("1.0", 项("数量", "5"));
            Assert.Equal("已完成", new 旧用户设置迁移器().尝试执行(仓库, new 测试设置().Properties, new[] { 路径 }).状态);
            Assert.Equal("5", 仓库.读取("数量").设置值);
        }

        [Fact]
        public void 维护人手机号在已有其他设置时也导入_从不覆盖已存的号码()
        {
            var 仓库 = 新仓库();
            var 属性 = new 测试设置().Properties;
            仓库.批量保存(new[] { new 用户设置记录 { 设置名称 = "数量", 设置值 = "1" } });
            var 路径 = 旧文件("1.0", 项("数量", "5") + 项("维护人手机号", "13812345678"));
            var 迁移器 = new 旧用户设置迁移器();
            // The general migration is skipped because 数量 exists, yet the phone-number migration
            // imports just that one setting and leaves 数量 at 1.
            Assert.Null(迁移器.尝试执行(仓库, 属性, new[] { 路径 }));
            Assert.Equal(1, 迁移器.尝试迁移维护人手机号(仓库, 属性, new[] { 路径 }).导入数量);
            Assert.Equal("13812345678", 仓库.读取("维护人手机号").设置值);
            Assert.Equal("1", 仓库.读取("数量").设置值);

            var 另一仓库 = new SQLite用户设置仓库(Path.Combine(目录, "另一.db"));
            另一仓库.初始化();
            另一仓库.批量保存(new[] { new 用户设置记录 { 设置名称 = "维护人手机号", 设置值 = "13911112222" } });
            // A repository that already holds a number imports 0 and keeps its stored value.
            Assert.Equal(0, 迁移器.尝试迁移维护人手机号(另一仓库, 属性, new[] { 路径 }).导入数量);
            Assert.Equal("13911112222", 另一仓库.读取("维护人手机号").设置值);
        }
    }
}
