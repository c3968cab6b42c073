/*
 * Runs a test body on its own STA thread, waits up to a minute for it, and rethrows any failure
 * wrapped on the calling thread. The polling helper waits for a condition while pumping window
 * messages. Test parallelization is off for the whole assembly.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShouqianKuaibao.Tests
{
    /// <summary>窗口测试在单独的 STA 线程上运行，并在等待时照常处理窗口消息。</summary>
    internal static class 界面线程
    {
        public static void 运行(Action 操作)
        {
            Exception 异常 = null;
            var 线程 = new Thread(() =>
            {
                try { 操作(); }
                catch (Exception e) { 异常 = e; }
            });
            线程.SetApartmentState(ApartmentState.STA);
            线程.Start();
            // A hung body fails this assertion instead of blocking the test run.
            Assert.True(线程.Join(60000), "界面线程超时");
            if (异常 != null) throw new Exception("界面线程失败", 异常);
        }

        public static bool 等到(Func<bool> 条件, int 毫秒 = 10000)
        {
            var 截止 = DateTime.UtcNow.AddMilliseconds(毫秒);
            while (!条件())
            {
                if (DateTime.UtcNow > 截止) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
