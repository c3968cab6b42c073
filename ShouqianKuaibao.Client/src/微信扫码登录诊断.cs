/*
 * Times one named request: 开始请求 starts the stopwatch, 结果 or 失败 overwrite the outcome text (the
 * last call wins), and Dispose writes one Trace line with action, outcome and elapsed
 * milliseconds.
 */
using System;
using System.Diagnostics;

namespace 收钱快报
{
    /// <summary>
    /// 扫码登录相关请求的诊断：每个请求在结束时把动作、结果和耗时写入 Trace。
    /// </summary>
    internal static class 微信扫码登录诊断
    {
        internal static 请求诊断 开始请求(string 动作)
        {
            return new 请求诊断(动作);
        }

        internal sealed class 请求诊断 : IDisposable
        {
            private readonly string 动作;
            private readonly Stopwatch 计时 = Stopwatch.StartNew();
            /// <summary>
            /// Logged as is when neither 结果 nor 失败 runs before Dispose.
            /// </summary>
            private string 结论 = "未记录结果";

            internal 请求诊断(string 动作)
            {
                this.动作 = 动作;
            }

            public void 结果(string 文本)
            {
                结论 = 文本;
            }

            public void 失败(Exception 异常)
            {
                结论 = "失败 " + 异常.GetType().Name + ": " + 异常.Message;
            }

            public void Dispose()
            {
                Trace.WriteLine("微信扫码登录诊断：动作=" + 动作 + " 结果=" + 结论 + " 耗时=" + 计时.ElapsedMilliseconds.ToString() + "ms");
            }
        }
    }
}
