/*
 * Starts the program. It shows the loading window, opens the per-user SQLite settings store,
 * migrates old user.config values, fills in the maintainer phone number, then runs the main window
 * with the idle queue attached. Any exception in that sequence closes the loading window and shows
 * a modal fatal-error window instead.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using 用户设置存储;

namespace 收钱快报
{
    /// <summary>
    /// 程序的启动：加载窗、设置数据库与旧设置迁移、维护人手机号、主窗口。
    /// </summary>
    internal static class 启动
    {
        public static void 运行(string[] args)
        {
            try
            {
                // 加载窗要最先用到 WinForms：Mono 把加载窗关闭时的 WM_QUIT 投递给最先使用 WinForms 的线程。
                启动加载窗口服务.显示并等待就绪(5000);

                string 数据目录 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "收钱快报");
                Directory.CreateDirectory(数据目录);
                SQLite用户设置仓库 仓库 = new SQLite用户设置仓库(Path.Combine(数据目录, "用户设置.db"));
                仓库.初始化();
                // The repository is created, initialized and placed in the context before
                // Settings.Default is first touched below.
                用户设置存储上下文.当前仓库 = 仓库;

                Settings 设置 = Settings.Default;
                数据库用户设置提供程序.注册用户设置属性(设置.Properties);
                string[] 旧设置文件 = 取旧设置文件();
                旧用户设置迁移器 迁移器 = new 旧用户设置迁移器();
                迁移器.尝试执行(仓库, 设置.Properties, 旧设置文件);
                迁移器.尝试迁移维护人手机号(仓库, 设置.Properties, 旧设置文件);

                // The stored number is combined with the referrer parsed from the startup folder,
                // and the result is saved at once.
                设置.维护人手机号 = 安装推荐信息.补齐维护手机号(设置.维护人手机号, 安装推荐信息.解析推荐人(Application.StartupPath));
                设置.Save();

                // The idle handler is hooked before the main window exists, so work queued during
                // startup runs once the loop starts.
                Application.Idle += 收钱快报窗口类.空闲;
                收钱快报窗口类 主窗口 = new 收钱快报窗口类 { Text = "收钱快报" };
                主窗口.Controls.Add(new 布局框 { Dock = DockStyle.Fill });
                主窗口.Shown += delegate { 启动加载窗口服务.关闭(); };
                Application.Run(主窗口);
            }
            catch (Exception error)
            {
                启动加载窗口服务.关闭();
                using (致命错误窗口 窗口 = new 致命错误窗口(new 致命错误显示内容(error)))
                {
                    窗口.ShowDialog();
                }
            }
        }

        /// <summary>
        /// .NET 的 LocalFileSettingsProvider 为本程序留下的 user.config：程序目录下每个版本目录各一个。
        /// </summary>
        private static string[] 取旧设置文件()
        {
            string 当前文件 = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
            // The current user.config sits in a version folder whose parent holds one folder per
            // version. Each of those folders yields a path whether or not the file exists.
            DirectoryInfo 程序目录 = new FileInfo(当前文件).Directory.Parent;
            if (!程序目录.Exists)
                return new string[0];
            return 程序目录.GetDirectories().Select(版本目录 => Path.Combine(版本目录.FullName, "user.config")).ToArray();
        }

        /// <summary>
        /// 按名称找不到的程序集（版本不同），改从程序自己的目录按简单名称加载；没有时返回 null。
        /// </summary>
        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string 文件 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args.Name.Split(',')[0] + ".dll");
            return File.Exists(文件) ? Assembly.LoadFrom(文件) : null;
        }
    }
}
