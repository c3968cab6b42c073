/*
 * Runs startup end to end on WinForms: each test gets a fresh temp directory set as XDG_DATA_HOME,
 * so the settings database and old user.config live there, and Dispose ends any leftover splash
 * thread and restores the variable. Tests start 启动.运行 on an STA thread or the copied exe under
 * mono, find windows through Application.OpenForms, and read private static fields of 启动加载窗口服务 by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using 收钱快报;
using 用户设置存储;

namespace ShouqianKuaibao.Tests
{
    public class 启动Tests : IDisposable
    {
        /// <summary>
        /// A new Guid per test instance keeps databases and config files of different tests apart.
        /// </summary>
        private readonly string 目录 = Path.Combine(Path.GetTempPath(), "启动测试" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved before the constructor overwrites it, so Dispose can restore the runner's value,
        /// including null when it was unset.
        /// </summary>
        private readonly string 原数据目录 = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public 启动Tests()
        {
            Directory.CreateDirectory(目录);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", 目录);
        }

        public void Dispose()
        {
            结束残留的加载窗线程();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", 原数据目录);
            // Deletion errors are ignored so a file still held open cannot fail the test.
            try { Directory.Delete(目录, true); } catch { }
        }

        private static T 找窗口<T>() where T : Form
        {
            T 窗口 = null;
            // Polls up to 20 seconds for a visible form of type T; the assignment inside the
            // lambda keeps the form that ended the wait.
            Assert.True(SpinWait.SpinUntil(() => (窗口 = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)) != null, 20000), "窗口未显示");
            return 窗口;
        }

        /// <summary>
        /// Reads a private static field of 启动加载窗口服务 by name; a renamed field makes GetField return
        /// null and this line throw NullReferenceException.
        /// </summary>
        private static object 字段(string 名称) => typeof(启动加载窗口服务).GetField(名称, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>
        /// Mono 把 ExitThread 的 WM_QUIT 投递给最先使用 WinForms 的线程；程序里那就是加载窗线程，
        /// 而测试进程里不是，加载窗关闭后它的消息循环不会结束。这里在窗口关闭后结束那个线程。
        /// </summary>
        private static void 结束残留的加载窗线程()
        {
            // Waits for the splash to close first, then gives its thread half a second to end by
            // itself before aborting it and waiting up to 5 seconds.
            Assert.True(SpinWait.SpinUntil(() => !加载窗已显示(), 10000));
            var 线程 = (Thread)字段("窗口线程");
            if (线程 != null && !线程.Join(500))
            {
                线程.Abort();
                线程.Join(5000);
            }
        }

        private static bool 加载窗已显示() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "启动加载窗口" && f.Visible);

        [Fact]
        public void 启动显示主窗口并关闭加载窗_旧user_config中的维护人手机号被导入()
        {
            // Mono 的 LocalFileSettingsProvider 把程序集 收钱快报 的 user.config 放在 本地数据目录/收钱快报_evidencehere/版本/ 下。
            string 旧文件 = Path.Combine(目录, "收钱快报_evidencehere", "0.9.0.0", "user.config");
            Directory.CreateDirectory(Path.GetDirectoryName(旧文件));
            // A minimal user.config holding one String setting gives the first start something to
            // import.
            File.WriteAllText(旧文件, "<configuration><userSettings><收钱快报.Properties.Settings><setting name=\"维护人手机号\" serializeAs=\"String\"><value>13711112222</value></setting></收钱快报.Properties.Settings></userSettings></configuration>");
            // 启动.运行 runs the WinForms message loop, so it gets its own STA thread and the test
            // thread stays free to drive the windows.
            var 启动线程 = new Thread(() => 启动.运行(new string[0]));
            启动线程.SetApartmentState(ApartmentState.STA);
            启动线程.Start();
            try
            {
                var 主窗口 = 找窗口<收钱快报窗口类>();
                Assert.Equal("收钱快报", 主窗口.Text);
                Assert.IsType<布局框>(主窗口.Controls.Cast<Control>().Single());
                Assert.True(SpinWait.SpinUntil(() => !加载窗已显示(), 10000));
                // Close is posted with BeginInvoke because the form belongs to the startup thread,
                // and closing the main window must end 启动.运行 within 10 seconds.
                主窗口.BeginInvoke(new Action(主窗口.Close));
                Assert.True(启动线程.Join(10000));
            }
            finally { Application.Idle -= 收钱快报窗口类.空闲; }

            // Opened after startup ended; the imported number must now be in the new settings
            // database.
            var 仓库 = new SQLite用户设置仓库(Path.Combine(目录, "收钱快报", "用户设置.db"));
            Assert.Equal("13711112222", 仓库.读取("维护人手机号").设置值);
        }

        [Fact]
        public void 数据库打不开时显示致命错误窗口_关闭软件结束程序()
        {
            // A directory at the database path makes SQLite fail to open it, which must lead to
            // the fatal error window instead of the splash.
            Directory.CreateDirectory(Path.Combine(目录, "收钱快报", "用户设置.db"));
            var 启动线程 = new Thread(() => 启动.运行(new string[0]));
            启动线程.SetApartmentState(ApartmentState.STA);
            启动线程.Start();
            var 窗口 = 找窗口<致命错误窗口>();
            // Read through Invoke because the text box belongs to the startup thread.
            string 错误 = (string)窗口.Invoke(new Func<string>(() => 窗口.Controls.Find("完整错误文本框", true).Single().Text));
            Assert.Contains("SQLite", 错误);
            Assert.False(加载窗已显示());
            窗口.BeginInvoke(new Action(() => ((Button)窗口.Controls.Find("关闭软件按钮", true).Single()).PerformClick()));
            Assert.True(启动线程.Join(10000));
        }

        [Fact]
        public void 复制错误把复制文本放上剪贴板并显示已复制两秒()
        {
            // The content comes straight from the exception: its message becomes the conclusion,
            // and the copy text contains both that and the full error.
            var 内容 = new 致命错误显示内容(new InvalidOperationException("数据库损坏"));
            Assert.Equal("数据库损坏", 内容.错误结论);
            Assert.Contains("数据库损坏", 内容.复制文本);
            Assert.Contains(内容.完整错误, 内容.复制文本);
            界面线程.运行(() =>
            {
                var 剪贴板 = new List<string>();
                // The clipboard writer is injected; here a list records what was copied.
                using (var 窗口 = new 致命错误窗口(内容, 剪贴板.Add))
                {
                    窗口.Show();
                    var 复制 = (Button)窗口.Controls.Find("复制错误按钮", true).Single();
                    复制.PerformClick();
                    Assert.Equal(new[] { 内容.复制文本 }, 剪贴板);
                    Assert.Equal("已复制", 复制.Text);
                    // Pumps messages for 1.5 seconds with a condition that never holds, so the
                    // label must still read 已复制; within 3 more seconds it must revert, bracketing
                    // a two-second reset.
                    界面线程.等到(() => false, 1500);
                    Assert.Equal("已复制", 复制.Text);
                    Assert.True(界面线程.等到(() => 复制.Text == "复制错误", 3000));
                }
                // A writer that always throws ExternalException must leave the label unchanged, so
                // a failed copy is not shown as copied.
                using (var 窗口 = new 致命错误窗口(内容, 文本 => throw new ExternalException("剪贴板被占用")))
                {
                    窗口.Show();
                    var 复制 = (Button)窗口.Controls.Find("复制错误按钮", true).Single();
                    复制.PerformClick();
                    Assert.Equal("复制错误", 复制.Text);
                }
            });
        }

        [Fact]
        public void 找不到的程序集按简单名称从程序目录加载_没有时为null()
        {
            // The requested version differs from the real assembly, yet resolution succeeds by
            // simple name; an unknown name returns null so the runtime reports its usual load
            // failure.
            var 程序集 = 启动.CurrentDomain_AssemblyResolve(null, new ResolveEventArgs("ShouqianKuaibao.Client, Version=9.9.9.9, Culture=neutral, PublicKeyToken=null"));
            Assert.Equal("ShouqianKuaibao.Client", 程序集.GetName().Name);
            Assert.Null(启动.CurrentDomain_AssemblyResolve(null, new ResolveEventArgs("没有这个程序集, Version=1.0.0.0")));
        }

        [Fact]
        public void 写入剪贴板只在ExternalException时重试三次()
        {
            int 次数 = 0;
            var 等待 = new List<int>();
            // Two failures then success: three attempts with a 50 ms wait after each failure and
            // none after the success.
            致命错误窗口.写入剪贴板并重试("文本", t => { if (++次数 < 3) throw new ExternalException(); }, 等待.Add);
            Assert.Equal(3, 次数);
            Assert.Equal(new[] { 50, 50 }, 等待);
            次数 = 0;
            // An always failing writer stops after three attempts and ExternalException reaches
            // the caller.
            Assert.Throws<ExternalException>(() => 致命错误窗口.写入剪贴板并重试("文本", t => { 次数++; throw new ExternalException(); }, 等待.Add));
            Assert.Equal(3, 次数);
            次数 = 0;
            // Any other exception type escapes on the first attempt without retrying.
            Assert.Throws<InvalidOperationException>(() => 致命错误窗口.写入剪贴板并重试("文本", t => { 次数++; throw new InvalidOperationException(); }, 等待.Add));
            Assert.Equal(1, 次数);
        }

        [Fact]
        public void 加载窗显示_其他线程关闭_显示前关闭则不显示_关闭后可再显示()
        {
            // Clears a splash thread left by an earlier test so the field checks start from an
            // empty state.
            结束残留的加载窗线程();
            Assert.True(启动加载窗口服务.显示并等待就绪(10000));
            Assert.True(加载窗已显示());
            // Closing from a thread-pool thread checks that 关闭 works from outside the splash
            // thread.
            Task.Run(() => 启动加载窗口服务.关闭()).Wait();
            结束残留的加载窗线程();

            // 持有加载窗的锁，让加载窗线程在显示之前停住，关闭请求一定先到。
            TaskCompletionSource<bool> 结果;
            // Holding the service's own lock stops the splash thread before it shows the window,
            // so 关闭 arrives first; the show result must then complete false and the thread field
            // return to null.
            lock (字段("同步锁"))
            {
                启动加载窗口服务.显示();
                结果 = (TaskCompletionSource<bool>)字段("窗口显示结果");
                启动加载窗口服务.关闭();
            }
            Assert.True(结果.Task.Wait(10000));
            Assert.False(结果.Task.Result);
            Assert.True(SpinWait.SpinUntil(() => 字段("窗口线程") == null, 10000));

            // A new show after a cancelled one must still succeed, proving the state was reset.
            Assert.True(启动加载窗口服务.显示并等待就绪(10000));
            Assert.True(加载窗已显示());
            启动加载窗口服务.关闭();
        }

        [Fact]
        public void 从带号码的安装目录运行时存入维护人手机号_已存的号码保留()
        {
            // The install folder's last segment carries the maintainer number in brackets.
            string 程序目录 = Path.Combine(目录, "收钱快报[13812345678]");
            Directory.CreateDirectory(程序目录);
            string 来源 = AppDomain.CurrentDomain.BaseDirectory;
            // Copies the test output, without the xunit files, into the bracketed folder so the
            // exe's own directory name supplies the number.
            foreach (var 文件 in Directory.GetFiles(来源).Where(f => !Path.GetFileName(f).StartsWith("xunit", StringComparison.OrdinalIgnoreCase)))
                File.Copy(文件, Path.Combine(程序目录, Path.GetFileName(文件)));
            string 数据库 = Path.Combine(目录, "收钱快报", "用户设置.db");

            // First run: waits until the program has stored the number taken from the folder name.
            运行程序直到(程序目录, () => 读号码(数据库)?.设置值 == "13812345678");

            var 仓库 = new SQLite用户设置仓库(数据库);
            // A different number is saved with a marker version; the second run must rewrite the
            // record, changing the version, yet keep this number.
            仓库.批量保存(new[] { new 用户设置记录 { 设置名称 = "维护人手机号", 设置类型 = "System.String", 设置值 = "13911112222", 写入版本 = "测试" } });
            运行程序直到(程序目录, () => 读号码(数据库)?.写入版本 != "测试");
            Assert.Equal("13911112222", 读号码(数据库).设置值);
        }

        private static 用户设置记录 读号码(string 数据库)
        {
            // Returns null while the file is absent or raises SQLiteException, so the polling
            // condition simply tries again.
            if (!File.Exists(数据库)) return null;
            try
            {
                var 仓库 = new SQLite用户设置仓库(数据库);
                仓库.初始化();
                return 仓库.读取("维护人手机号");
            }
            catch (SQLite.SQLiteException) { return null; }
        }

        private void 运行程序直到(string 程序目录, Func<bool> 条件)
        {
            // Runs the copied exe as a separate mono process with XDG_DATA_HOME pointing at the
            // test directory.
            var 启动信息 = new ProcessStartInfo("mono", "\"" + Path.Combine(程序目录, "收钱快报.exe") + "\"") { UseShellExecute = false };
            启动信息.EnvironmentVariables["XDG_DATA_HOME"] = 目录;
            using (var 进程 = Process.Start(启动信息))
            {
                try
                {
                    // Polls every 100 ms for up to a minute, and the process must still be running
                    // when the condition holds, so an early crash fails the test.
                    Assert.True(SpinWait.SpinUntil(() => { Thread.Sleep(100); return 条件(); }, 60000), "程序没有写入维护人手机号");
                    Assert.False(进程.HasExited);
                }
                finally
                {
                    // Kills the still-running program and waits up to 10 seconds so the database
                    // file is released before the next run or cleanup.
                    if (!进程.HasExited) 进程.Kill();
                    进程.WaitForExit(10000);
                }
            }
        }
    }
}
