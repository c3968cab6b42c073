/*
 * Runs object saves on one background thread in registration order, and tracks each batch with a
 * receipt that callers can wait on or inspect. Producers register batches with 接收. The worker 执行
 * drains the queue, but it delays a batch while an earlier waiting batch shares an object. It also
 * refuses a batch while an earlier batch on a shared object is unconfirmed. One lock guards the
 * queue, the pending list, the receipt fields and the worker reference, and its PulseAll wakes
 * waiters in 等待, 等待当前完成 and 母盘清理并等待.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace 数据库
{
    // 同一对象的写入必须按登记顺序完成。
    // 母盘清理需要一条明确的最终边界：停止接收新保存，丢弃仍未开始的等待项，并等当前执行结束后再释放数据库。
    public sealed class 异步保存回执
    {
        /// <summary>
        /// 数据 holds the batch until it commits or is abandoned; then it becomes null, which also
        /// excludes the receipt from object-overlap checks.
        /// </summary>
        internal 异步保存责任队列 所属队列; internal object[] 数据; internal bool 仅添加;
        internal 异步保存阶段 当前阶段 = 异步保存阶段.等待; internal Exception 原始异常; internal int 提交行数;
        /// <summary>
        /// Set when this batch was blocked by an earlier unconfirmed batch; it points at the first
        /// failure in that chain, so only the root is reported.
        /// </summary>
        internal 异步保存回执 根失败;
        public Guid 任务编号 { get; internal set; }
        public long 序号 { get; internal set; }
        public int 项目数 { get; internal set; }
        public 异步保存阶段 阶段
        {
            get { lock (所属队列.同步锁) return 当前阶段; }
        }
        public Exception 异常
        {
            get { lock (所属队列.同步锁) return 原始异常; }
        }
        public object[] 取得未确认对象()
        {
            // Returns a copy so callers cannot change the array the worker still saves from.
            lock (所属队列.同步锁) return 数据 == null ? new object[0] : (object[])数据.Clone();
        }
        public int 等待完成(TimeSpan 最长等待时间) => 所属队列.等待(this, 最长等待时间);
        public string 取得报告摘要()
        {
            lock (所属队列.同步锁)
            {
                Exception 根 = 原始异常 == null ? null : 原始异常.GetBaseException();
                string 原因 = 根 == null ? "未取得异常详情" : 根.GetType().FullName + ": " + 根.Message;
                // Caps the reason at 700 characters so a long exception message cannot bloat the
                // report.
                if (原因.Length > 700) 原因 = 原因.Substring(0, 700);
                return "异步保存未确认；任务=" + 任务编号.ToString() + "；序号=" + 序号.ToString() +
                    "；项目数=" + 项目数.ToString() + "；" + 原因;
            }
        }
    }
    public sealed class 异步保存未完成异常 : Exception
    {
        public 异步保存回执[] 未决回执 { get; private set; }
        internal 异步保存未完成异常(string 原因, 异步保存回执[] 回执, Exception 原始异常 = null)
            : base(原因, 原始异常) { 未决回执 = 回执; }
    }
    internal sealed class 已回滚保存异常 : Exception
    {
        /// <summary>
        /// Called by the worker instead of the normal save when a rolled-back batch is retried.
        /// </summary>
        internal readonly Func<int> 恢复;
        internal 已回滚保存异常(Exception 原因, Func<int> 恢复)
            : base("保存事务已回滚，等待有界恢复", 原因) { this.恢复 = 恢复; }
    }
    internal sealed class 异步保存责任队列
    {
        internal readonly object 同步锁 = new object();
        /// <summary>
        /// Holds only receipts in the 等待 phase, kept in ascending 序号 order whenever it is rebuilt.
        /// </summary>
        private readonly Queue<异步保存回执> 待执行 = new Queue<异步保存回执>();
        /// <summary>
        /// Every registered batch that has not committed or been abandoned, in registration order;
        /// failed batches remain here as 未确认.
        /// </summary>
        private readonly List<异步保存回执> 未决 = new List<异步保存回执>();
        private readonly Func<object[], bool, int> 保存;
        private readonly Action<异步保存回执> 报告失败;
        private Thread 工作线程;
        private long 最后接收序号;
        private bool 已停止接收;

        internal 异步保存责任队列(Func<object[], bool, int> 保存, Action<异步保存回执> 报告失败)
        {
            this.保存 = 保存; this.报告失败 = 报告失败;
        }
        /// <summary>
        /// An empty batch is returned already committed and is never queued. A merged request
        /// returns the existing receipt instead of a new one.
        /// </summary>
        internal 异步保存回执 接收(IEnumerable<object> 数据, bool 仅添加, bool 合并待执行单项)
        {
            if (数据 == null) throw new ArgumentNullException("数据");
            object[] 项目 = 数据.ToArray();
            // Nulls are rejected before locking, so a bad request leaves the sequence counter
            // untouched.
            if (项目.Any(a => a == null)) throw new ArgumentException("待保存数据不能包含空项目", "数据");
            异步保存回执 记录;
            lock (同步锁)
            {
                if (已停止接收) throw new InvalidOperationException("数据库已停止接收异步保存，本次请求未接收");
                if (合并待执行单项 && 项目.Length == 1)
                {
                    // Merging applies only to a single object already inside a still-waiting batch
                    // with the same add-only flag. The save of that batch will cover it.
                    异步保存回执 可合并 = 待执行.FirstOrDefault(a => a.仅添加 == 仅添加 && a.数据.Contains(项目[0]));
                    if (可合并 != null) return 可合并;
                }
                记录 = new 异步保存回执 {
                    所属队列 = this, 任务编号 = Guid.NewGuid(), 序号 = ++最后接收序号,
                    项目数 = 项目.Length, 数据 = 项目, 仅添加 = 仅添加,
                    当前阶段 = 项目.Length == 0 ? 异步保存阶段.已提交 : 异步保存阶段.等待
                };
                if (项目.Length == 0) { 记录.数据 = null; return 记录; }
                未决.Add(记录); 待执行.Enqueue(记录);
                if (工作线程 == null)
                {
                    工作线程 = new Thread(执行) { Name = "数据库异步保存" };
                    try { 工作线程.Start(); }
                    catch (Exception e)
                    {
                        // The record stays in 未决 as 未确认, so completion checks keep reporting it
                        // even though it never ran.
                        工作线程 = null; 待执行.Dequeue();
                        记录.当前阶段 = 异步保存阶段.未确认; 记录.原始异常 = e;
                        Monitor.PulseAll(同步锁);
                        throw new 异步保存未完成异常("保存任务已登记，但工作线程未启动", new[] { 记录 }, e);
                    }
                }
            }
            return 记录;
        }
        private void 执行()
        {
            while (true)
            {
                异步保存回执 回执;
                lock (同步锁)
                {
                    // Clearing 工作线程 under the lock lets the next 接收 or recovery start a fresh
                    // thread, and it releases 母盘清理并等待.
                    if (待执行.Count == 0) { 工作线程 = null; Monitor.PulseAll(同步锁); return; }
                    回执 = 待执行.Dequeue(); 回执.当前阶段 = 异步保存阶段.执行中;
                }
                Exception 失败 = null; int 已提交 = 0;
                try
                {
                    lock (同步锁)
                    {
                        // Example: batch 5 reaches the head while batch 3, sharing an object, is
                        // back in the queue for recovery. Batch 5 is requeued and sorted behind 3,
                        // so writes to that object stay in order.
                        if (未决.Any(a => a.序号 < 回执.序号 && a.当前阶段 == 异步保存阶段.等待 && a.数据 != null &&
                            a.数据.Any(旧 => 回执.数据.Any(新 => 旧 == 新))))
                        {
                            回执.当前阶段 = 异步保存阶段.等待;
                            待执行.Enqueue(回执); 异步保存回执[] 重排 = 待执行.OrderBy(a => a.序号).ToArray();
                            待执行.Clear(); foreach (异步保存回执 r in 重排) 待执行.Enqueue(r); continue;
                        }
                        // An earlier unconfirmed batch on a shared object blocks this one; the
                        // blocked batch records the root failure so only that root is reported and
                        // recovered. A batch that runs its own save drops the link of an earlier
                        // block, so its own failure is the root.
                        异步保存回执[] 未完成 = 查找对象未决失败(回执);
                        回执.根失败 = null;
                        if (未完成.Length != 0)
                        {
                            回执.根失败 = 未完成[0];
                            throw new 异步保存未完成异常("先前同对象保存未确认，本批未执行", 未完成, 未完成[0].原始异常);
                        }
                    }
                    已回滚保存异常 已回滚 = 回执.原始异常 as 已回滚保存异常;
                    // A rolled-back batch runs its bounded recovery; any other batch, including
                    // one previously blocked, calls the normal save.
                    已提交 = 已回滚 == null ? 保存(回执.数据, 回执.仅添加) : 已回滚.恢复();
                }
                catch (Exception e) { 失败 = e; }
                lock (同步锁)
                {
                    if (失败 == null)
                    {
                        回执.当前阶段 = 异步保存阶段.已提交; 回执.提交行数 = 已提交; 回执.数据 = null;
                        回执.原始异常 = null; 回执.根失败 = null;
                        未决.Remove(回执);
                    }
                    else { 回执.当前阶段 = 异步保存阶段.未确认; 回执.原始异常 = 失败; }
                    Monitor.PulseAll(同步锁);
                }
                // Reporting happens outside the lock, and exceptions from the callback are
                // swallowed so the worker loop keeps running.
                if (失败 != null && 回执.根失败 == null && 报告失败 != null)
                    try { 报告失败(回执); } catch (Exception) { }
            }
        }
        internal 异步保存回执[] 取得未决() { lock (同步锁) return 未决.ToArray(); }
        private 异步保存回执[] 查找对象未决失败(异步保存回执 当前)
        {
            异步保存回执 前 = 未决.FirstOrDefault(a => a.序号 < 当前.序号 && a.当前阶段 == 异步保存阶段.未确认 &&
                a.数据 != null && a.数据.Any(原对象 => 当前.数据.Any(新对象 => 原对象 == 新对象)));
            // Returns the root of the earlier failure when it has one, so chained blocks all point
            // at the same original batch.
            return 前 == null ? new 异步保存回执[0] : new[] { 前.根失败 ?? 前 };
        }
        internal bool 已完成
        {
            // Unconfirmed batches throw rather than return false, so a failed save is never read
            // as simply unfinished.
            get { lock (同步锁) { 抛出失败(未决.ToArray()); return 未决.Count == 0; } }
        }
        internal void 等待当前完成(TimeSpan 最长等待时间, bool 停止接收, bool 恢复已回滚失败 = false)
        {
            检查等待时间(最长等待时间);
            Stopwatch 计时 = Stopwatch.StartNew();
            lock (同步锁)
            {
                检查自等待();
                if (停止接收) 已停止接收 = true;
                // Only batches registered up to now are waited for; batches added later do not
                // extend the wait.
                long 截止序号 = 最后接收序号;
                if (恢复已回滚失败) 安排一次恢复();
                while (true)
                {
                    异步保存回执[] 批次 = 未决.Where(a => a.序号 <= 截止序号).ToArray();
                    if (!批次.Any(a => a.当前阶段 == 异步保存阶段.等待 || a.当前阶段 == 异步保存阶段.执行中))
                    { 抛出失败(批次); return; }
                    有界等待(最长等待时间, 计时, 批次);
                }
            }
        }
        /// <summary>
        /// Also requeues batches blocked only because their root was rolled back. Sorting by 序号
        /// makes the root recover before the batches it blocked.
        /// </summary>
        private void 安排一次恢复()
        {
            异步保存回执[] 失败 = 未决.Where(a => a.当前阶段 == 异步保存阶段.未确认 &&
                (a.原始异常 is 已回滚保存异常 || (a.根失败 != null && a.根失败.原始异常 is 已回滚保存异常)))
                .OrderBy(a => a.序号).ToArray();
            if (失败.Length == 0) return;
            foreach (异步保存回执 item in 失败) { item.当前阶段 = 异步保存阶段.等待; 待执行.Enqueue(item); }
            异步保存回执[] 重排 = 待执行.OrderBy(a => a.序号).ToArray();
            待执行.Clear(); foreach (异步保存回执 item in 重排) 待执行.Enqueue(item);
            if (工作线程 != null) return;
            工作线程 = new Thread(执行) { Name = "数据库异步保存恢复" };
            try { 工作线程.Start(); }
            catch { 工作线程 = null; 待执行.Clear(); foreach (异步保存回执 item in 失败) item.当前阶段 = 异步保存阶段.未确认; throw; }
        }
        internal int 等待(异步保存回执 回执, TimeSpan 最长等待时间)
        {
            检查等待时间(最长等待时间);
            Stopwatch 计时 = Stopwatch.StartNew();
            lock (同步锁)
            {
                检查自等待();
                while (回执.当前阶段 == 异步保存阶段.等待 || 回执.当前阶段 == 异步保存阶段.执行中)
                    有界等待(最长等待时间, 计时, new[] { 回执 });
                // Both an unconfirmed batch and one abandoned by 母盘清理 end here as an exception.
                if (回执.当前阶段 != 异步保存阶段.已提交)
                    throw new 异步保存未完成异常("该批保存未确认提交，软件未自动重新执行", new[] { 回执 }, 回执.原始异常);
                return 回执.提交行数;
            }
        }
        internal void 母盘清理并等待(TimeSpan 最长等待时间)
        {
            检查等待时间(最长等待时间);
            Stopwatch 计时 = Stopwatch.StartNew();
            lock (同步锁)
            {
                检查自等待();
                已停止接收 = true;
                // The batch currently executing cannot be stopped. It stays pending, and the loop
                // below waits for the worker to finish it and exit.
                foreach (异步保存回执 item in 未决.Where(a => a.当前阶段 != 异步保存阶段.执行中).ToArray())
                {
                    item.当前阶段 = 异步保存阶段.母盘清理已放弃;
                    item.数据 = null;
                    未决.Remove(item);
                }
                待执行.Clear();
                while (工作线程 != null) 有界等待(最长等待时间, 计时, 未决.ToArray());
            }
        }
        private void 检查自等待()
        {
            // On the worker thread this wait could never end, because only that thread advances
            // the queue.
            if (ReferenceEquals(工作线程, Thread.CurrentThread))
                throw new InvalidOperationException("保存回调不能等待本保存线程结束，调用方应在回调返回后等待");
        }
        private static void 检查等待时间(TimeSpan 最长等待时间)
        {
            // The upper bound keeps the millisecond count within the int that Monitor.Wait
            // accepts.
            if (最长等待时间 < TimeSpan.Zero || 最长等待时间.TotalMilliseconds > int.MaxValue)
                throw new ArgumentOutOfRangeException("最长等待时间");
        }
        private void 有界等待(TimeSpan 最长等待时间, Stopwatch 计时, 异步保存回执[] 回执)
        {
            TimeSpan 剩余 = 最长等待时间 - 计时.Elapsed;
            if (剩余 <= TimeSpan.Zero) throw new 异步保存未完成异常("等待保存超时，原任务仍由队列负责，不能当作已失败并重新提交", 回执);
            // Rounds up and waits at least 1 ms. Example: 0.3 ms remaining becomes a 1 ms wait,
            // not a zero-length spin.
            Monitor.Wait(同步锁, Math.Max(1, (int)Math.Ceiling(剩余.TotalMilliseconds)));
        }
        private static void 抛出失败(异步保存回执[] 回执)
        {
            // The exception's inner exception is the first unconfirmed batch's original error.
            异步保存回执[] 失败 = 回执.Where(a => a.当前阶段 == 异步保存阶段.未确认).ToArray();
            if (失败.Length != 0) throw new 异步保存未完成异常("存在尚未确认保存的批次，不能视为保存完成", 失败, 失败[0].原始异常);
        }
    }
    /// <summary>
    /// A batch moves from 等待 to 执行中, then to 已提交 or 未确认. A recovery pass can return 未确认 to 等待, and
    /// 母盘清理 can move any non-running batch to 母盘清理已放弃.
    /// </summary>
    public enum 异步保存阶段
    {
        等待 = 0,
        执行中 = 1,
        已提交 = 2,
        未确认 = 3,
        母盘清理已放弃 = 4,
    }
}
