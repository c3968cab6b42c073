/*
 * Holds one user-scoped string with an empty default, stored through the database settings
 * provider.
 */
using System.Configuration;
using 用户设置存储;

namespace 收钱快报
{
    /// <summary>
    /// 程序的用户设置，保存在设置数据库中。
    /// </summary>
    [SettingsProvider(typeof(数据库用户设置提供程序))]
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// The shared instance is wrapped by Synchronized, so access from several threads is
        /// serialised.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string 维护人手机号
        {
            get { return (string)this["维护人手机号"]; }
            set { this["维护人手机号"] = value; }
        }
    }
}
