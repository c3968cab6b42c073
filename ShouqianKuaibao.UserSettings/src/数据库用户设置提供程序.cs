/*
 * Routes .NET application settings between two stores. Properties with UserScopedSettingAttribute
 * are read from and written to the repository in 用户设置存储上下文.当前仓库, and all other properties go to an
 * embedded LocalFileSettingsProvider. A read falls back to the property default when no row exists
 * or the stored value cannot be converted. Writes share one lock with the pending-retry map and
 * the external-save counters. A value whose name is inside an open 开始外部保存 scope, or that hits a
 * busy or locked database, is held in memory and retried by the next save.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Threading;
using SQLite;

namespace 用户设置存储
{
    public sealed class 数据库用户设置提供程序 : SettingsProvider, IApplicationSettingsProvider
    {
        private const string 产品标识 = "shouqian-kuaibao";

        /// <summary>
        /// Names of user-scoped properties this instance has returned from GetPropertyValues; Reset
        /// uses them to decide which rows to delete.
        /// </summary>
        private readonly HashSet<string> 已知用户设置 = new HashSet<string>(StringComparer.Ordinal);
        private readonly object 待重试同步锁 = new object();
        /// <summary>
        /// Records that could not be written yet, keyed by setting name. Each save starts from a
        /// copy of this map, so a deferred value is retried by the next SetPropertyValues even when
        /// that call does not touch the property.
        /// </summary>
        private readonly Dictionary<string, 用户设置记录> 待重试用户设置 = new Dictionary<string, 用户设置记录>(StringComparer.Ordinal);
        /// <summary>
        /// Count of open external-save scopes for each name; a name whose count is above zero is
        /// deferred instead of written.
        /// </summary>
        private readonly Dictionary<string, int> 外部保存字段 = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly 设置序列化器 序列化器 = new 设置序列化器();
        private readonly LocalFileSettingsProvider 应用设置提供程序 = new LocalFileSettingsProvider();
        /// <summary>
        /// Shared by all instances and filled only by 注册用户设置属性, so Reset can also delete names this
        /// instance never read.
        /// </summary>
        private static readonly HashSet<string> 全局已知用户设置 = new HashSet<string>(StringComparer.Ordinal);

        public override string ApplicationName
        {
            get { return 产品标识; }
            // Assignments are ignored; the name stays fixed.
            set { }
        }

        public override string Name
        {
            get { return "数据库用户设置提供程序"; }
        }

        public override string Description
        {
            get { return "将用户设置保存到收钱快报 SQLite 数据库"; }
        }

        public override void Initialize(string name, System.Collections.Specialized.NameValueCollection config)
        {
            用户设置诊断.记录("Provider", "初始化开始", "名称=" + (name ?? "空"));
            try
            {
                // An empty name falls back to Name, and a null config falls back to an empty
                // collection, for both the base class and the local-file provider.
                base.Initialize(string.IsNullOrEmpty(name) ? Name : name, config ?? new System.Collections.Specialized.NameValueCollection());
                应用设置提供程序.Initialize("LocalFileSettingsProvider", config ?? new System.Collections.Specialized.NameValueCollection());
                用户设置诊断.记录("Provider", "初始化完成", null);
            }
            catch (Exception error)
            {
                用户设置诊断.记录异常("Provider", "初始化失败", error, null);
                throw;
            }
        }

        /// <summary>
        /// Adds only user-scoped properties to the static name set; app-scoped entries are ignored,
        /// and repeated calls are harmless because it is a set.
        /// </summary>
        public static void 注册用户设置属性(SettingsPropertyCollection 属性集合)
        {
            if (属性集合 == null)
                throw new ArgumentNullException("属性集合");

            foreach (SettingsProperty 属性 in 属性集合)
            {
                if (是用户设置(属性))
                    全局已知用户设置.Add(属性.Name);
            }
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");
            用户设置诊断.记录("Provider读取", "开始", "属性数量=" + collection.Count.ToString());

            SettingsPropertyValueCollection 返回集合 = new SettingsPropertyValueCollection();
            I用户设置仓库 仓库;
            try
            {
                // Resolved once, before any property is read; a failure here is logged and
                // rethrown, so no partial collection is returned.
                仓库 = 用户设置存储上下文.当前仓库;
            }
            catch (Exception error)
            {
                用户设置诊断.记录异常("Provider读取", "上下文不可用", error, "属性数量=" + collection.Count.ToString());
                throw;
            }

            // App-scoped properties are gathered first so the local-file provider is asked once
            // for all of them.
            SettingsPropertyCollection 应用设置属性 = new SettingsPropertyCollection();
            int 数据库命中 = 0;
            int 默认值 = 0;
            foreach (SettingsProperty 属性 in collection)
            {
                if (!是用户设置(属性))
                    应用设置属性.Add(属性);
            }

            foreach (SettingsPropertyValue 应用设置值 in 应用设置提供程序.GetPropertyValues(context, 应用设置属性))
                返回集合.Add(应用设置值);

            foreach (SettingsProperty 属性 in collection)
            {
                if (!是用户设置(属性))
                    continue;

                // Recording the name here lets Reset delete the row later even if this instance
                // never saved it.
                已知用户设置.Add(属性.Name);
                SettingsPropertyValue 返回值 = new SettingsPropertyValue(属性);
                用户设置记录 记录 = 仓库.读取(属性.Name);
                if (记录 == null)
                {
                    默认值++;
                    返回值.PropertyValue = 读取默认值(属性);
                }
                else
                {
                    数据库命中++;
                    try
                    {
                        // An empty stored type is accepted, but a non-empty one must equal the
                        // property's full type name. For example, a row written as System.Int32
                        // and read by a property now declared System.String counts as a conversion
                        // failure and yields the default.
                        if (!string.IsNullOrEmpty(记录.设置类型) && !string.Equals(记录.设置类型, 属性.PropertyType.FullName, StringComparison.Ordinal))
                            throw new 设置序列化异常("设置类型与当前属性定义不匹配", null);
                        返回值.PropertyValue = 序列化器.反序列化(属性, 记录.设置值);
                    }
                    catch (设置序列化异常 error)
                    {
                        // Only 设置序列化异常 is caught, so one bad row falls back to its default while
                        // repository and other errors still propagate.
                        System.Diagnostics.Trace.WriteLine("用户设置读取失败：名称=" + 属性.Name + " 类型=" + 属性.PropertyType.FullName + " 原因=" + error.Message);
                        用户设置诊断.记录异常("Provider读取", "单项转换失败使用默认值", error, "属性=" + 属性.Name + ";类型=" + 属性.PropertyType.FullName);
                        返回值.PropertyValue = 读取默认值(属性);
                    }
                }

                返回集合.Add(返回值);
            }

            用户设置诊断.记录("Provider读取", "完成", "返回=" + 返回集合.Count.ToString() + ";数据库命中=" + 数据库命中.ToString() + ";默认值=" + 默认值.ToString());
            return 返回集合;
        }

        /// <summary>
        /// Drops pending values for names the caller reports as already written by other means, so
        /// a later save does not overwrite them with older data.
        /// </summary>
        public void 确认外部已保存(IEnumerable<string> 名称集合)
        {
            lock (待重试同步锁)
            {
                清除已保存的待重试用户设置(名称集合);
            }
        }

        public IDisposable 开始外部保存(IEnumerable<string> 名称集合)
        {
            // Names are de-duplicated so one scope adds, and later removes, at most one count per
            // name.
            string[] 名称 = 名称集合.Distinct(StringComparer.Ordinal).ToArray();
            lock (待重试同步锁)
            {
                foreach (string 单项 in 名称)
                {
                    int 计数;
                    外部保存字段.TryGetValue(单项, out 计数);
                    // Counts nest. Two overlapping scopes on A give a count of 2; the first
                    // Dispose leaves 1 and A stays deferred, and the second Dispose removes A.
                    外部保存字段[单项] = 计数 + 1;
                }
            }

            return new 外部保存范围(() =>
            {
                lock (待重试同步锁)
                {
                    foreach (string 单项 in 名称)
                    {
                        int 剩余 = 外部保存字段[单项] - 1;
                        if (剩余 == 0)
                            外部保存字段.Remove(单项);
                        else
                            外部保存字段[单项] = 剩余;
                    }
                }
            });
        }

        /// <summary>
        /// Runs its end action at most once: Interlocked.Exchange clears the field, so a repeated
        /// or concurrent Dispose finds null and does nothing.
        /// </summary>
        private sealed class 外部保存范围 : IDisposable
        {
            private Action 结束;

            internal 外部保存范围(Action end)
            {
                this.结束 = end;
            }

            public void Dispose()
            {
                Action 操作 = Interlocked.Exchange(ref 结束, null);
                if (操作 != null)
                    操作();
            }
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            // The same lock guards the pending map and the counters; the helpers called inside
            // take it again, which Monitor allows on the same thread.
            lock (待重试同步锁)
            {
                保存设置(context, collection);
            }
        }

        private void 保存设置(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");
            用户设置诊断.记录("Provider保存", "开始", "属性数量=" + collection.Count.ToString());

            // Starts from the pending values, so earlier deferred or lock-blocked writes are
            // retried together with this call's changes; a new value for the same name replaces
            // the pending one.
            Dictionary<string, 用户设置记录> 记录集合 = 读取待重试用户设置();
            try
            {
                SettingsPropertyValueCollection 应用设置集合 = new SettingsPropertyValueCollection();
                foreach (SettingsPropertyValue 值 in collection)
                {
                    SettingsProperty 属性 = 值.Property;
                    if (!是用户设置(属性))
                    {
                        if (!属性.IsReadOnly && 值.IsDirty)
                            应用设置集合.Add(值);
                        continue;
                    }

                    // Read-only and unchanged user-scoped values are skipped, so only dirty values
                    // reach the repository.
                    if (属性.IsReadOnly || !值.IsDirty)
                        continue;

                    // The full type name is stored with the value so GetPropertyValues can reject
                    // rows that were written for a different property type.
                    记录集合[属性.Name] = new 用户设置记录
                    {
                        设置名称 = 属性.Name,
                        设置类型 = 属性.PropertyType.FullName,
                        设置值 = 序列化器.序列化(属性, 值.PropertyValue),
                        写入版本 = 产品标识
                    };
                }

                // 外部文件更新期间暂不覆盖，留待后续保存时再落库。
                foreach (string 名称 in 记录集合.Keys.Where(外部保存字段.ContainsKey).ToArray())
                {
                    // The key list above is copied with ToArray because entries are removed from
                    // 记录集合 inside this loop.
                    待重试用户设置[名称] = 记录集合[名称];
                    记录集合.Remove(名称);
                }

                if (记录集合.Count > 0)
                {
                    // Pending entries are cleared only after the batch write returns, so a failed
                    // write leaves them queued.
                    用户设置存储上下文.当前仓库.批量保存(记录集合.Values);
                    清除已保存的待重试用户设置(记录集合.Keys);
                }

                // App-scoped values are written after the database write, so an exception from the
                // database skips them in this call.
                if (应用设置集合.Count > 0)
                    应用设置提供程序.SetPropertyValues(context, 应用设置集合);
                用户设置诊断.记录("Provider保存", "完成", "数据库=" + 记录集合.Count.ToString() + ";应用设置=" + 应用设置集合.Count.ToString());
            }
            catch (SQLiteException error)
            {
                if (!是SQLite锁冲突(error))
                {
                    用户设置诊断.记录异常("Provider保存", "失败", error, "属性数量=" + collection.Count.ToString());
                    throw;
                }
                // On a busy or locked error, everything still in 记录集合 is queued and the exception
                // is swallowed, so the setter returns normally; any other SQLite error is logged
                // and rethrown.
                保存待重试用户设置(记录集合.Values);
                用户设置诊断.记录异常("Provider保存", "锁冲突已捕获", error, "属性数量=" + collection.Count.ToString() + ";处理=保留内存值等待后续保存");
            }
            catch (Exception error)
            {
                用户设置诊断.记录异常("Provider保存", "失败", error, "属性数量=" + collection.Count.ToString());
                throw;
            }
        }

        public void Reset(SettingsContext context)
        {
            lock (待重试同步锁)
            {
                // Deletes the union of registered, read and pending names; a user setting whose
                // name is in none of the three sets keeps its row.
                HashSet<string> 名称集合 = new HashSet<string>(全局已知用户设置, StringComparer.Ordinal);
                名称集合.UnionWith(已知用户设置);
                名称集合.UnionWith(待重试用户设置.Keys);

                if (名称集合.Count > 0)
                    用户设置存储上下文.当前仓库.删除(名称集合);

                // Pending values are discarded so a later save cannot bring them back after the
                // reset.
                待重试用户设置.Clear();
                应用设置提供程序.Reset(context);
            }
        }

        public void Upgrade(SettingsContext context, SettingsPropertyCollection properties)
        {
            // Only app-scoped properties are upgraded; user-scoped values in the repository are
            // left as they are.
            SettingsPropertyCollection 应用设置 = 筛选应用设置(properties);
            if (应用设置.Count > 0)
                应用设置提供程序.Upgrade(context, 应用设置);
        }

        public SettingsPropertyValue GetPreviousVersion(SettingsContext context, SettingsProperty property)
        {
            // User-scoped properties have no previous version here and return null.
            return 是用户设置(property) ? null : 应用设置提供程序.GetPreviousVersion(context, property);
        }

        private static SettingsPropertyCollection 筛选应用设置(SettingsPropertyCollection properties)
        {
            SettingsPropertyCollection 结果 = new SettingsPropertyCollection();
            if (properties == null)
                return 结果;

            foreach (SettingsProperty 属性 in properties)
            {
                if (!是用户设置(属性))
                    结果.Add(属性);
            }
            return 结果;
        }

        private static bool 是用户设置(SettingsProperty 属性)
        {
            // A property counts as user-scoped only when it carries UserScopedSettingAttribute;
            // every other property, including one with neither scope attribute, is handled as
            // app-scoped.
            return 属性.Attributes[typeof(UserScopedSettingAttribute)] != null;
        }

        /// <summary>
        /// SQLite 写入繁忙属于短时并发状态；此时保留待保存值并在本次设置赋值返回，
        /// 不能把暂时繁忙误判为数据库永久损坏。
        /// </summary>
        private static bool 是SQLite锁冲突(SQLiteException 异常)
        {
            return 异常.Result == SQLite3.Result.Busy || 异常.Result == SQLite3.Result.Locked;
        }

        private Dictionary<string, 用户设置记录> 读取待重试用户设置()
        {
            lock (待重试同步锁)
            {
                // Returns a copy so the caller can add and remove entries without touching the
                // shared map.
                return new Dictionary<string, 用户设置记录>(待重试用户设置, StringComparer.Ordinal);
            }
        }

        private void 保存待重试用户设置(IEnumerable<用户设置记录> 设置集合)
        {
            lock (待重试同步锁)
            {
                foreach (用户设置记录 记录 in 设置集合)
                    待重试用户设置[记录.设置名称] = 记录;
            }
        }

        private void 清除已保存的待重试用户设置(IEnumerable<string> 设置名称集合)
        {
            lock (待重试同步锁)
            {
                foreach (string 设置名称 in 设置名称集合)
                    待重试用户设置.Remove(设置名称);
            }
        }

        /// <summary>
        /// Returns the default unchanged when it already has the property type and deserializes it
        /// when it is a string, such as a default of "5" for an int property. Any other type is
        /// converted with the invariant culture.
        /// </summary>
        private object 读取默认值(SettingsProperty 属性)
        {
            if (属性.DefaultValue == null)
                return null;

            if (属性.PropertyType.IsInstanceOfType(属性.DefaultValue))
                return 属性.DefaultValue;

            string 文本 = 属性.DefaultValue as string;
            if (文本 != null)
                return 序列化器.反序列化(属性, 文本);

            return Convert.ChangeType(属性.DefaultValue, 属性.PropertyType, CultureInfo.InvariantCulture);
        }
    }
}
