/*
 * Runs a caller's step when notifications arrive, coalescing them in a TaskCompletionSource that
 * 通知 completes and 取得通知 swaps for a fresh one after taking it. 运行 waits for a notification, then
 * repeats the step with a one-minute delay between attempts until it returns true, then waits
 * again. Only cancellation of the token ends the loop; step and callback exceptions are reported,
 * not thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace 收钱快报
{
    /// <summary>
    /// 收到消息同步通知时运行一个步骤。步骤返回 false 或抛出异常时，等待一分钟后再次运行，
    /// 直到返回 true；运行期间到达的通知不会丢失，只有取消才结束循环。
    /// </summary>
    public sealed class 消息同步触发器
    {
        private readonly object 同步锁 = new object();
        /// <summary>
        /// Completed means a notification is pending; because it is swapped only after being taken,
        /// a 通知 during a step completes the new source and causes another run.
        /// </summary>
        private TaskCompletionSource<bool> 待处理通知 = 新通知();

        public void 通知()
        {
            // TrySetResult lets repeated notifications before the next take collapse into one run.
            lock (同步锁) 待处理通知.TrySetResult(true);
        }

        public async Task 运行(Func<CancellationToken, Task<bool>> 步骤, Action<Exception> 失败,
            CancellationToken 取消, Func<TimeSpan, CancellationToken, Task> 延时 = null)
        {
            // The delay is injectable so tests can skip the real minute.
            Func<TimeSpan, CancellationToken, Task> 等待 = 延时 ?? Task.Delay;
            while (!取消.IsCancellationRequested)
            {
                try
                {
                    await 取得通知(取消).ConfigureAwait(false);
                    while (true)
                    {
                        bool 完成 = false;
                        try
                        {
                            完成 = await 步骤(取消).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (取消.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch (Exception error)
                        {
                            报告(失败, error);
                        }
                        // A thrown step leaves 完成 false, so it is retried after the delay just
                        // like a false return.
                        if (完成) break;
                        await 等待(TimeSpan.FromMinutes(1), 取消).ConfigureAwait(false);
                        取消.ThrowIfCancellationRequested();
                    }
                }
                catch (OperationCanceledException) when (取消.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception error)
                {
                    报告(失败, error);
                }
            }
        }

        /// <summary>
        /// 等到一条通知并把它取走；取走前已到达的多条通知合并为一次。
        /// </summary>
        private async Task 取得通知(CancellationToken 取消)
        {
            TaskCompletionSource<bool> 当前;
            lock (同步锁) 当前 = 待处理通知;
            await Task.WhenAny(当前.Task, Task.Delay(Timeout.Infinite, 取消)).ConfigureAwait(false);
            取消.ThrowIfCancellationRequested();
            lock (同步锁)
            {
                // Swapping under the lock means any 通知 after this point lands on the new source
                // and is kept.
                if (待处理通知 == 当前) 待处理通知 = 新通知();
            }
        }

        private static TaskCompletionSource<bool> 新通知()
        {
            // RunContinuationsAsynchronously keeps the awaiting loop from resuming inline inside
            // 通知 while the lock is held.
            return new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private static void 报告(Action<Exception> 失败, Exception error)
        {
            // Exceptions from the failure callback itself are swallowed so reporting cannot stop
            // the loop.
            try { 失败(error); } catch (Exception) { }
        }
    }
}
