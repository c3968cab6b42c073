/*
 * Runs system-drive cleanup jobs and passes WeChat cleanup through to a separate service. A daily
 * timer, the system time-change event and direct callers submit 磁盘清理请求 objects wrapped in 磁盘清理任务.
 * 尝试开始 admits one run at a time through 正在运行 and hands it to the thread pool, where 执行 reads free
 * space, may extend the partition, walks cleanup targets page by page, may fall back to the
 * Windows cleanup tools, and ends through 完成. Progress goes through 发布, which stores a clone in 最新
 * and raises the events. 同步锁 guards scheduling, cancellation and the current system task, and
 * 微信任务同步锁 guards only the current WeChat task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using windows.微信清理;

namespace windows
{
    /// <summary>
    /// Dispose cancels a running job, unhooks the time-change handler and the WeChat service
    /// events, and stops the timer. After that, 尝试开始 and the scheduling methods refuse new work.
    /// </summary>
    public sealed class 磁盘清理服务 : IDisposable
    {
        /// <summary>
        /// 执行 probes this backend with as-casts for optional interfaces (extension, paging, scan
        /// progress, fallback, special cleanup), so a backend that implements only the base
        /// interface gets just the basic enumerate-and-delete path.
        /// </summary>
        private readonly I磁盘清理后端 后端;
        /// <summary>
        /// Guards 取消源, 调度器, the scheduling flags, 最新 and 当前系统清理任务.
        /// </summary>
        private readonly object 同步锁=new object();
        private readonly object 微信任务同步锁=new object();
        /// <summary>
        /// The service is created on first use, and the factory subscribes the forwarders in the
        /// same step, so the subscription happens once per created service.
        /// </summary>
        private readonly Lazy<I微信4清理服务> 微信清理服务;
        /// <summary>
        /// Used only for non-automatic runs, because automatic runs take 磁盘清理策略.自动清理窗口期 instead.
        /// </summary>
        private readonly TimeSpan 时间预算;
        /// <summary>
        /// Shared by all runs. 尝试开始 replaces it once it has been cancelled, so a stop request for
        /// one run does not cancel the next one.
        /// </summary>
        private CancellationTokenSource 取消源=new CancellationTokenSource();
        private System.Threading.Timer 调度器;
        /// <summary>
        /// Holds the date of the last timer check that was admitted, which limits timer-triggered
        /// checks to one per calendar day even if the timer fires again after 3:00.
        /// </summary>
        private DateTime? 上次计划检查日期;
        private bool 已启动调度;
        private bool 自动清理启用字段=true;
        private bool 已释放;
        private 磁盘清理进度 最新;
        /// <summary>
        /// Either 0 or 1, changed only through Interlocked. 尝试开始 sets it and the finally block of
        /// 执行 clears it.
        /// </summary>
        private int 正在运行;
        /// <summary>
        /// Lets 请求停止(任务) and the disabling setter cancel only the matching run.
        /// </summary>
        private 磁盘清理任务 当前系统清理任务;
        private 微信清理任务 当前微信清理任务;

        /// <summary>
        /// Created on first access through the static initializer of the nested holder class.
        /// </summary>
        public static 磁盘清理服务 默认实例 { get { return 默认实例持有器.实例; } }

        public event Action<磁盘清理进度> 进度更新;
        public event Action<磁盘空间信息> 自动清理需要选择;
        public event Action<磁盘清理任务, 磁盘清理进度> 系统清理任务进度更新;
        public event Action<微信4扫描结果> 微信扫描完成;
        public event Action<微信4清理进度> 微信清理进度更新;
        public event Action<微信4清理结果> 微信清理完成;
        public event Action<微信清理任务, 微信4清理进度> 微信任务进度更新;
        public event Action<微信清理任务, 微信4清理结果> 微信任务完成;

        /// <summary>
        /// Reads false after Dispose, whatever the stored flag says.
        /// </summary>
        public bool 自动清理已启用
        {
            get
            {
                lock(同步锁)
                    return !已释放&&自动清理启用字段;
            }
            set
            {
                // Worked out under the lock but acted on after it is released, so the check and
                // the rescheduling take the lock on their own.
                bool 需要检查;
                lock(同步锁)
                {
                    if(已释放||自动清理启用字段==value)
                        return;
                    自动清理启用字段=value;
                    需要检查=value&&已启动调度;
                    // Disabling pauses the timer and cancels only a running automatic-mode job, so
                    // manual runs keep going.
                    if(!value)
                    {
                        调度器?.Change(Timeout.Infinite,Timeout.Infinite);
                        if(当前系统清理任务?.请求.模式==磁盘清理模式.自动)
                            取消源.Cancel();
                    }
                }
                // Enabling again after 启动 queues an immediate check and re-arms the timer.
                if(需要检查)
                {
                    提交自动检查("用户启用自动清理");
                    安排下一次检查();
                }
            }
        }

        /// <summary>
        /// Returns a clone, so callers cannot change the stored snapshot. It is null until the
        /// first 发布.
        /// </summary>
        public 磁盘清理进度 最新进度
        {
            get
            {
                lock(同步锁)
                    return 最新==null?null:最新.克隆();
            }
        }

        /// <summary>
        /// These overloads use the default backend, a newly created WeChat service and a two-minute
        /// budget for manual runs, unless a budget is given.
        /// </summary>
        public 磁盘清理服务():this(new 默认磁盘清理后端(),()=>new 微信4清理服务(),TimeSpan.FromMinutes(2))
        {
        }

        public 磁盘清理服务(I磁盘清理后端 后端):this(后端,()=>new 微信4清理服务(),TimeSpan.FromMinutes(2))
        {
        }

        public 磁盘清理服务(I磁盘清理后端 后端,TimeSpan 时间预算):this(后端,()=>new 微信4清理服务(),时间预算)
        {
        }

        /// <summary>
        /// Wraps the given instance in a factory, so its events are still subscribed only when it
        /// is first used.
        /// </summary>
        public 磁盘清理服务(I磁盘清理后端 后端,I微信4清理服务 微信清理服务,TimeSpan 时间预算):this(后端,()=>微信清理服务,时间预算)
        {
        }

        internal 磁盘清理服务(I磁盘清理后端 后端,Func<I微信4清理服务> 微信清理服务工厂,TimeSpan 时间预算)
        {
            this.后端=后端??throw new ArgumentNullException(nameof(后端));
            if(微信清理服务工厂==null)
                throw new ArgumentNullException(nameof(微信清理服务工厂));
            // A negative budget is clamped to zero, which puts a manual run's deadline at its
            // start, so 应停止 reports true at once.
            this.时间预算=时间预算<TimeSpan.Zero?TimeSpan.Zero:时间预算;
            微信清理服务=new Lazy<I微信4清理服务>(()=>{
                // With ExecutionAndPublication, Lazy caches an exception from this factory. Every
                // later Value then rethrows it, and 尝试开始微信清理 turns that into false.
                I微信4清理服务 服务=微信清理服务工厂()??throw new InvalidOperationException("微信清理服务初始化失败");
                服务.扫描完成+=转发微信扫描结果;
                服务.进度更新+=转发微信清理进度;
                服务.清理完成+=转发微信清理结果;
                return 服务;
            },LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public 磁盘空间信息 读取系统盘空间()
        {
            return 后端.读取系统盘空间();
        }

        public 微信4扫描结果 扫描微信(微信4清理级别 级别,Func<bool> 应停止=null)
        {
            // A null stop callback is replaced by one that never asks to stop.
            return 微信清理服务.Value.扫描(级别,应停止??(()=>false));
        }

        public 微信清理任务 创建微信清理任务(微信4清理请求 请求)
        {
            if(请求==null)
                throw new ArgumentNullException(nameof(请求));
            return new 微信清理任务(this,请求);
        }

        public bool 尝试开始微信清理(微信4清理请求 请求)
        {
            return 请求!=null&&尝试开始微信清理(创建微信清理任务(请求));
        }

        public bool 尝试开始微信清理(微信清理任务 任务)
        {
            // Rejects a task that was created by another service instance.
            if(任务==null||!ReferenceEquals(任务.所属服务,this))
                return false;
            I微信4清理服务 服务;
            try
            {服务=微信清理服务.Value;}
            catch(Exception)
            {return false;}
            lock(微信任务同步锁)
            {
                // The task becomes current before the service starts, so progress raised while it
                // starts already carries this task. If the start is refused, the previous task is
                // restored.
                微信清理任务 原任务=当前微信清理任务;
                当前微信清理任务=任务;
                bool 已开始=服务.尝试开始(任务.请求);
                if(!已开始)
                    当前微信清理任务=原任务;
                return 已开始;
            }
        }

        /// <summary>
        /// Does nothing if the service was never created, so stopping never builds it.
        /// </summary>
        public void 请求停止微信清理()
        {
            if(微信清理服务.IsValueCreated)
                微信清理服务.Value.请求停止();
        }

        /// <summary>
        /// Stops the service only if the given task is still the current one.
        /// </summary>
        public void 请求停止微信清理(微信清理任务 任务)
        {
            if(任务==null)
                return;
            lock(微信任务同步锁)
            {
                if(ReferenceEquals(当前微信清理任务,任务)&&微信清理服务.IsValueCreated)
                    微信清理服务.Value.请求停止();
            }
        }

        private void 转发微信扫描结果(微信4扫描结果 结果)
        {
            // A failing subscriber is ignored, so it cannot break the WeChat service's callback.
            try{微信扫描完成?.Invoke(结果);}catch{}
        }

        private void 转发微信清理进度(微信4清理进度 进度)
        {
            微信清理任务 任务;
            lock(微信任务同步锁)
            {任务=当前微信清理任务;}
            try
            {
                if(任务!=null)
                    微信任务进度更新?.Invoke(任务,进度);
            }
            catch{}
            try{微信清理进度更新?.Invoke(进度);}catch{}
        }

        /// <summary>
        /// Completion clears the current task, so a later completion is not reported against it.
        /// </summary>
        private void 转发微信清理结果(微信4清理结果 结果)
        {
            微信清理任务 任务;
            lock(微信任务同步锁)
            {
                任务=当前微信清理任务;
                if(任务!=null)
                    当前微信清理任务=null;
            }
            try
            {
                if(任务!=null)
                    微信任务完成?.Invoke(任务,结果);
            }
            catch{}
            try{微信清理完成?.Invoke(结果);}catch{}
        }

        /// <summary>
        /// A second call does nothing. The timer is created disarmed and 安排下一次检查 arms it. If
        /// subscribing to TimeChanged fails, scheduling still runs on the timer alone.
        /// </summary>
        public void 启动()
        {
            lock(同步锁)
            {
                if(已释放||已启动调度)
                    return;
                已启动调度=true;
                调度器=new System.Threading.Timer(_=>到点检查("每日凌晨3点"),null,Timeout.Infinite,Timeout.Infinite);
                try
                {Microsoft.Win32.SystemEvents.TimeChanged+=系统时间已变化;}
                catch{}
            }
            提交自动检查("软件启动");
            安排下一次检查();
        }

        /// <summary>
        /// Returns early when auto cleanup is off. The queued work item checks the flags again,
        /// because they may have changed before it runs.
        /// </summary>
        private void 提交自动检查(string 触发原因)
        {
            if(!自动清理已启用)
                return;
            ThreadPool.QueueUserWorkItem(_=>{
                try
                {
                    lock(同步锁)
                    {
                        if(已释放||!已启动调度||!自动清理启用字段)
                            return;
                    }
                    // 尝试开始 is called outside 同步锁, because it raises progress events and a
                    // handler waiting on a thread that takes the lock would deadlock. It checks a
                    // disable or Dispose again under the lock, and 执行 once more before the run.
                    尝试开始(磁盘清理请求.自动请求(触发原因));
                }catch{}
            });
        }

        /// <summary>
        /// The setter also pauses the timer and cancels an automatic run. A later 启动 can arm the
        /// timer again, but no check runs until 自动清理已启用 is set true again.
        /// </summary>
        public void 停止自动调度()
        {
            lock(同步锁)
            {
                if(已释放)
                    return;
                已启动调度=false;
                自动清理已启用=false;
                调度器?.Dispose();
                调度器=null;
                try
                {Microsoft.Win32.SystemEvents.TimeChanged-=系统时间已变化;}
                catch{}
            }
        }

        /// <summary>
        /// If the timer fires at 02:59:59, the time is before 03:00, so the method only
        /// reschedules. At 03:00:01 with no check yet recorded for today, the check runs and
        /// today's date is stored, so another firing on the same day only reschedules.
        /// </summary>
        private void 到点检查(string 触发原因="每日凌晨3点")
        {
            DateTime 当前=DateTime.Now;
            bool 到达=false;
            lock(同步锁)
            {
                if(!已释放&&已启动调度&&自动清理启用字段&&当前>=当前.Date.AddHours(3)&&上次计划检查日期!=当前.Date)
                {
                    到达=true;
                    上次计划检查日期=当前.Date;
                }
            }
            if(到达)
            {
                try{提交自动检查(触发原因);}catch{}
            }
            安排下一次检查();
        }

        /// <summary>
        /// After a clock change past 3:00 the check runs now, still at most once per date. Before
        /// 3:00 the timer is only re-armed for the new time.
        /// </summary>
        private void 系统时间已变化(object sender,EventArgs e)
        {
            DateTime 当前=DateTime.Now;
            lock(同步锁)
            {if(已释放||!已启动调度)return;}
            if(当前>=当前.Date.AddHours(3))
                到点检查("系统时间变化后补检查");
            else
                安排下一次检查();
        }

        /// <summary>
        /// The timer is one-shot and 到点检查 re-arms it after each firing. A delay under one second,
        /// such as a next 3:00 that is 200 ms away or already past, is raised to one second.
        /// </summary>
        private void 安排下一次检查()
        {
            lock(同步锁)
            {
                if(已释放||!已启动调度||!自动清理启用字段||调度器==null)
                    return;
                TimeSpan 延迟=磁盘清理策略.计算下一次三点(DateTime.Now)-DateTime.Now;
                if(延迟<TimeSpan.FromSeconds(1))
                    延迟=TimeSpan.FromSeconds(1);
                调度器.Change(延迟,Timeout.InfiniteTimeSpan);
            }
        }

        public bool 尝试开始(磁盘清理请求 请求)
        {
            return 请求!=null && 尝试开始(创建系统清理任务(请求));
        }

        public 磁盘清理任务 创建系统清理任务(磁盘清理请求 请求)
        {
            if(请求==null)
                throw new ArgumentNullException(nameof(请求));
            return new 磁盘清理任务(this,请求);
        }

        /// <summary>
        /// The order is: check ownership, let the policy veto 按释放量 requests, check that auto
        /// cleanup is enabled, and only then claim 正在运行. A refusal before the claim leaves all
        /// state untouched.
        /// </summary>
        public bool 尝试开始(磁盘清理任务 任务)
        {
            if(任务==null||!ReferenceEquals(任务.所属服务,this))
                return false;
            磁盘清理请求 请求=任务.请求;
            if(请求.模式==磁盘清理模式.按释放量 && !磁盘清理策略.手动请求可执行(请求.模式,请求.目标释放字节))
                return false;
            lock(同步锁)
            {
                if(已释放||(请求.模式==磁盘清理模式.自动&&!自动清理已启用))
                    return false;
            }
            // Only one system cleanup runs at a time, and a concurrent caller gets false.
            if(Interlocked.CompareExchange(ref 正在运行,1,0)!=0)
                return false;
            lock(同步锁)
            {
                // A source that an earlier stop cancelled is swapped for a fresh one before the
                // new run reads its token.
                if(取消源.IsCancellationRequested)
                {
                    取消源.Dispose();
                    取消源=new CancellationTokenSource();
                }
                当前系统清理任务=任务;
            }
            // Published before queueing. 执行 then starts from 最新进度, which carries this mode,
            // trigger reason and stage.
            磁盘清理进度 初始=new 磁盘清理进度(){模式=请求.模式,触发原因=请求.触发原因,当前阶段="准备中",正在运行=true,停止原因=磁盘清理停止原因.未开始};
            发布(任务,初始);
            ThreadPool.QueueUserWorkItem(_=>执行(任务));
            return true;
        }

        /// <summary>
        /// Cancels whichever run is active. ObjectDisposedException after Dispose is ignored.
        /// </summary>
        public void 请求停止()
        {
            try
            {取消源.Cancel();}
            catch(ObjectDisposedException)
            {}
        }

        public void 请求停止(磁盘清理任务 任务)
        {
            if(任务==null)
                return;
            lock(同步锁)
            {
                if(!ReferenceEquals(当前系统清理任务,任务))
                    return;
                try{取消源.Cancel();}catch(ObjectDisposedException){}
            }
        }

        private void 执行(磁盘清理任务 任务)
        {
            磁盘清理请求 请求=任务.请求;
            var 结果=最新进度??new 磁盘清理进度{模式=请求.模式};
            try
            {
                CancellationToken 取消令牌;
                // Read once per run. 取消源 is replaced only after 正在运行 is free again, so this token
                // stays tied to this run.
                lock(同步锁)取消令牌=取消源.Token;
                if(请求.模式==磁盘清理模式.自动&&!自动清理已启用)
                {
                    完成(任务,结果,磁盘清理停止原因.自动清理已关闭);
                    return;
                }
                TimeSpan 本轮预算=请求.模式==磁盘清理模式.自动?磁盘清理策略.自动清理窗口期:时间预算;
                DateTime 截止时间Utc=DateTime.UtcNow.Add(本轮预算);
                var 空间=后端.读取系统盘空间();
                结果.系统盘根目录=空间.根目录;
                结果.总字节=空间.总字节;
                结果.空间已读取=true;
                结果.开始可用字节=空间.可用字节;
                结果.当前可用字节=空间.可用字节;
                // An automatic run ends at once when the policy reports that free space is fine.
                if(请求.模式==磁盘清理模式.自动&&!磁盘清理策略.自动请求应触发(空间.可用字节))
                {
                    完成(任务,结果,磁盘清理停止原因.空间正常);
                    return;
                }
                // Extension is tried only for automatic runs whose drive size the policy selects,
                // and only when the backend supports it. The space is then read again and 开始可用字节
                // is reset, so space that the extension added is not counted as freed by cleanup.
                if(请求.模式==磁盘清理模式.自动 && 磁盘清理策略.应检查自动扩容(空间.总字节)
                    && (后端 as I磁盘清理扩容后端) is I磁盘清理扩容后端 扩容入口)
                {
                    结果.当前阶段="检查系统盘扩容";
                    发布(任务,结果);
                    if(取消令牌.IsCancellationRequested||!自动清理已启用)
                    {
                        完成(任务,结果,磁盘清理停止原因.用户停止);
                        return;
                    }
                    string 扩容说明;
                    long 旧总字节=空间.总字节,旧可用字节=空间.可用字节;
                    try
                    {
                        系统.磁盘扩展结果 扩容结果=扩容入口.检查并扩展系统分区(空间.根目录,取消令牌);
                        扩容说明=扩容结果==null||!扩容结果.成功?"检查或扩容未完成":扩容结果.已扩展?"已扩容":"没有可直接扩容的空间";
                    }
                    catch(Exception error)
                    {扩容说明="检查或扩容失败，类型="+error.GetType().Name+"，错误码=0x"+error.HResult.ToString("X8");}
                    空间=后端.读取系统盘空间();
                    结果.总字节=空间.总字节;
                    结果.当前可用字节=空间.可用字节;
                    结果.开始可用字节=空间.可用字节;
                    结果.扩容说明=扩容说明+"；扩容前总字节="+旧总字节.ToString()+"；扩容后总字节="+空间.总字节.ToString()+"；扩容前可用字节="+旧可用字节.ToString()+"；扩容后可用字节="+空间.可用字节.ToString();
                    if(取消令牌.IsCancellationRequested||!自动清理已启用)
                    {
                        完成(任务,结果,磁盘清理停止原因.用户停止);
                        return;
                    }
                    if(!磁盘清理策略.自动请求应触发(空间.可用字节))
                    {
                        完成(任务,结果,磁盘清理停止原因.空间正常);
                        return;
                    }
                }
                // The run finishes before the event is raised, so subscribers already see the
                // final progress. The event is skipped if auto cleanup was turned off or the run
                // was cancelled.
                if(请求.模式==磁盘清理模式.自动&&磁盘清理策略.自动清理需要用户选择(空间.总字节))
                {
                    完成(任务,结果,磁盘清理停止原因.等待用户选择);
                    if(自动清理已启用 && !取消令牌.IsCancellationRequested)
                    {
                        try{自动清理需要选择?.Invoke(空间);}catch{}
                    }
                    return;
                }
                var 专项触发器=new 磁盘清理占用触发器();
                bool 最大清理=请求.模式==磁盘清理模式.最大清理;
                // A 最大清理 run with a fallback-capable backend empties the recycle bin before
                // scanning.
                if(请求.模式==磁盘清理模式.最大清理&&DateTime.UtcNow<截止时间Utc && (后端 as I磁盘清理系统兜底) is I磁盘清理系统兜底 兜底)
                {
                    兜底.清空回收站(空间.根目录);
                    更新空间(结果);
                }
                结果.当前阶段="扫描清理目标";
                发布(任务,结果);
                // If the run already has to stop, the target list is left empty instead of asking
                // the backend.
                IReadOnlyList<磁盘清理目标> 目标列表=应停止(请求,结果,截止时间Utc)?new List<磁盘清理目标>():(后端.发现目标(最大清理)??new List<磁盘清理目标>());
                // WeChat targets are removed for automatic runs or when excluded. An automatic run
                // may add back targets from the login-preserving backend, but only those marked
                // 是微信数据 and 仅保留微信登录 that carry a 删除前允许清理 check.
                if(请求.排除微信数据||请求.模式==磁盘清理模式.自动)
                    目标列表=目标列表.Where(目标=>目标==null||!目标.是微信数据).ToList();
                if(请求.模式==磁盘清理模式.自动 && !请求.排除微信数据 && !应停止(请求,结果,截止时间Utc) && (后端 as I磁盘清理微信登录保留后端) is I磁盘清理微信登录保留后端 微信登录后端)
                {
                    var 仅保留换号微信目标=微信登录后端.发现仅保留登录的微信目标(空间.根目录)??Array.Empty<磁盘清理目标>();
                    目标列表=目标列表.Concat(仅保留换号微信目标.Where(x=>x!=null&&x.是微信数据&&x.仅保留微信登录&&x.删除前允许清理!=null)).ToList();
                }
                foreach(var 目标 in 目标列表)
                {
                    if(应停止(请求,结果,截止时间Utc))
                        break;
                    结果.当前处理路径=null;
                    结果.当前阶段=目标==null?"跳过无效目标":"清理"+目标.名称;
                    发布(任务,结果);
                    var 可取消后端=后端 as I磁盘清理可取消枚举后端;
                    var 分页后端=后端 as I磁盘清理分页枚举后端;
                    var 扫描进度后端=后端 as I磁盘清理扫描进度后端;
                    // Paths already seen for this target. Paging backends receive the set, and it
                    // counts how many new paths each page brought.
                    var 本目标已枚举路径=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // A page holds 1000 entries for 删除空目录 targets and 200 for others.
                    int 单页数量=目标 != null && 目标.删除空目录 ? 1000 : 200;
                    bool 已达页上限=false;
                    bool 继续枚举;
                    do
                    {
                        if(应停止(请求,结果,截止时间Utc))
                            break;
                        DateTime 上次浏览进度Utc=DateTime.MinValue;
                        // Publishes browse progress at most once per 100 ms.
                        Action<string> 报告浏览=路径=>{
                            DateTime 现在=DateTime.UtcNow;
                            if(现在-上次浏览进度Utc<TimeSpan.FromMilliseconds(100))
                                return;
                            上次浏览进度Utc=现在;
                            结果.当前阶段="正在浏览"+(目标==null?"清理目标":目标.名称);
                            结果.当前处理路径=路径;
                            发布(任务,结果);
                        };
                        // Backend forms are tried in this order: scan progress, paging,
                        // cancellable, then the plain enumerator.
                        var 候选=扫描进度后端!=null
                            ?扫描进度后端.枚举可删除文件(目标,最大清理,DateTime.UtcNow,单页数量,()=>应停止(请求,结果,截止时间Utc),本目标已枚举路径,报告浏览)
                            :(分页后端!=null
                            ?分页后端.枚举可删除文件(目标,最大清理,DateTime.UtcNow,单页数量,()=>应停止(请求,结果,截止时间Utc),本目标已枚举路径)
                            :(可取消后端==null
                            ?后端.枚举可删除文件(目标,最大清理,DateTime.UtcNow)
                            :可取消后端.枚举可删除文件(目标,最大清理,DateTime.UtcNow,单页数量,()=>应停止(请求,结果,截止时间Utc))));
                        候选=候选??new List<磁盘清理候选文件>();
                        // A full page suggests more candidates, so another page is requested after
                        // it.
                        已达页上限=候选.Count>=单页数量;
                        long 本页开始处理数量=结果.已删除文件数+结果.已删除目录数;
                        int 本页新路径数量=0;
                        foreach(var 文件 in 候选)
                        {
                            if(应停止(请求,结果,截止时间Utc))
                                break;
                            if(文件==null||string.IsNullOrWhiteSpace(文件.路径))
                                continue;
                            结果.当前阶段=目标==null?"正在清理":"正在清理"+目标.名称;
                            结果.当前处理路径=文件.路径;
                            发布(任务,结果);
                            if(本目标已枚举路径.Add(文件.路径))
                                本页新路径数量++;
                            if(文件.是目录)
                                结果.已检查目录数++;
                            else
                                结果.已检查文件数++;
                            // A deletion counts as done only when the result is non-null with 已删除
                            // set. Any other outcome adds to 失败文件数 and goes into one of four skip
                            // counters, and an unclassified or other problem fills 首个阻断问题 only the
                            // first time.
                            var 删除结果=后端.删除文件(目标,文件);
                            if(删除结果!=null&&删除结果.已删除)
                            {
                                if(文件.是目录)
                                    结果.已删除目录数++;
                                else
                                    结果.已删除文件数++;
                                结果.已删除逻辑字节数+=Math.Max(0,删除结果.字节数);
                            }
                            else
                            {
                                结果.失败文件数++;
                                switch(删除结果?.问题分类 ?? 磁盘清理文件问题.未分类)
                                {
                                    case 磁盘清理文件问题.文件占用:
                                        结果.占用跳过数++;break;
                                    case 磁盘清理文件问题.访问受限:
                                        结果.权限跳过数++;break;
                                    case 磁盘清理文件问题.已不存在:
                                        结果.消失跳过数++;break;
                                    case 磁盘清理文件问题.目录非空:
                                        结果.非空目录跳过数++;break;
                                    default:
                                        if(!结果.首个阻断问题.HasValue)
                                        {
                                            结果.首个阻断问题=删除结果?.问题分类 ?? 磁盘清理文件问题.未分类;
                                            结果.首个阻断错误码=删除结果?.错误码;
                                        }
                                        break;
                                }
                            }
                            // When the trigger fires, the special cleanup runs once. A false
                            // result means it already completed the run as user-stopped, so 执行
                            // returns, and the finally block still frees the run.
                            if(后端 is I磁盘专项清理后端 专项后端)
                            {
                                if(专项触发器.记录并尝试触发(文件,删除结果) && !应停止(请求,结果,截止时间Utc))
                                {
                                    if(!执行占用专项(任务,结果,专项后端,删除结果.错误码,截止时间Utc,取消令牌))
                                        return;
                                }
                            }
                            更新空间(结果);
                            发布(任务,结果);
                        }
                        // With no paging backend, a page that deleted nothing ends the loop. Any
                        // page with no new paths ends it as well, so pages that keep returning the
                        // same paths cannot loop forever.
                        if(分页后端==null&&结果.已删除文件数+结果.已删除目录数==本页开始处理数量)
                            已达页上限=false;
                        if(本页新路径数量==0)
                            已达页上限=false;
                        继续枚举=已达页上限&&!应停止(请求,结果,截止时间Utc);
                    } while(继续枚举);
                }
                // The Windows tools run in three cases: for 最大清理, for an automatic run still below
                // 10 GiB free (8 GiB continues, 12 GiB does not), and for a 按释放量 run whose target
                // is not yet met.
                bool 继续Windows清理=请求.模式==磁盘清理模式.最大清理||
                    (请求.模式==磁盘清理模式.自动&&结果.当前可用字节<10L*1024*1024*1024)||
                    (请求.模式==磁盘清理模式.按释放量&&!磁盘清理策略.已达到定量目标(结果.开始可用字节,结果.当前可用字节,请求.目标释放字节));
                if(继续Windows清理&&后端 is I磁盘清理系统兜底 Windows清理入口&&
                    DateTime.UtcNow<截止时间Utc&&!取消令牌.IsCancellationRequested&&
                    (请求.模式!=磁盘清理模式.自动||自动清理已启用))
                {
                    结果.当前阶段="运行 Windows 磁盘清理";
                    发布(任务,结果);
                    // The tool gets only the time left before the deadline, and its errors are
                    // recorded instead of ending the run.
                    try{Windows清理入口.运行Windows磁盘清理(空间.根目录,截止时间Utc-DateTime.UtcNow);}
                    catch(Exception 异常){记录清理错误(结果,异常);}
                    更新空间(结果);
                    // Component cleanup is started only when under 1 GiB is free, it was not
                    // skipped, and time and the cancellation state still allow it.
                    if(!请求.跳过Windows组件清理&&结果.当前可用字节<1024L*1024*1024&&
                        !取消令牌.IsCancellationRequested&&
                        (请求.模式!=磁盘清理模式.自动||自动清理已启用)&&
                        DateTime.UtcNow<截止时间Utc)
                    {
                        结果.当前阶段="启动 Windows 组件清理";
                        发布(任务,结果);
                        try{Windows清理入口.启动Windows组件清理();}
                        catch(Exception 异常){记录清理错误(结果,异常);}
                    }
                }
                // The stop reason is chosen in this order: time budget, cancellation, automatic
                // threshold reached, quantitative target reached, and otherwise candidates
                // exhausted.
                更新空间(结果);
                if(DateTime.UtcNow>=截止时间Utc)
                    完成(任务,结果,磁盘清理停止原因.时间预算);
                else if(取消令牌.IsCancellationRequested)
                    完成(任务,结果,磁盘清理停止原因.用户停止);
                else if(请求.模式==磁盘清理模式.自动&&!(结果.当前可用字节<10L*1024*1024*1024))
                    完成(任务,结果,磁盘清理停止原因.达到自动滞回阈值);
                else if(请求.模式==磁盘清理模式.按释放量&&磁盘清理策略.已达到定量目标(结果.开始可用字节,结果.当前可用字节,请求.目标释放字节))
                    完成(任务,结果,磁盘清理停止原因.达到目标);
                else
                    完成(任务,结果,磁盘清理停止原因.候选耗尽);
            }
            catch(Exception 异常)
            {
                记录清理错误(结果,异常);
                完成(任务,结果,磁盘清理停止原因.异常);
            }
            finally
            {
                // Clears the current task and 正在运行 under the lock, so the next 尝试开始 can admit a
                // run after this one ends, however it ended.
                lock(同步锁)
                {
                    if(ReferenceEquals(当前系统清理任务,任务))
                        当前系统清理任务=null;
                    Interlocked.Exchange(ref 正在运行,0);
                }
            }
        }

        /// <summary>
        /// Returns true to let the target loop go on. Returns false after completing the run as
        /// user-stopped when the token was cancelled. Other exceptions, including one raised for a
        /// non-empty 需复核原因, reach the handler in 执行 and end the run with 异常.
        /// </summary>
        private bool 执行占用专项(
            磁盘清理任务 任务,
            磁盘清理进度 结果,
            I磁盘专项清理后端 专项后端,
            int? 错误码,
            DateTime 截止时间Utc,
            CancellationToken 取消令牌)
        {
            string 原因="已遇到"+20.ToString()+"个不同文件占用，触发恶意程序专项检查";
            结果.当前阶段="文件大量占用，正在检查恶意程序";
            结果.专项清理说明=原因;
            结果.错误详情="专项触发时间："+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz")+"\r\n"+
                原因+"；依据：已分类的共享冲突或锁定冲突；本次错误码="+(错误码.HasValue?"0x"+错误码.Value.ToString("X8"):"未提供")+"；每轮最多一次。";
            发布(任务,结果);
            try
            {
                磁盘专项清理结果 专项结果=专项后端.执行专项清理(截止时间Utc-DateTime.UtcNow,取消令牌);
                if(专项结果==null)
                    throw new InvalidOperationException("专项清理未返回结果");
                结果.已检查文件数+=Math.Max(0,专项结果.已检查文件数);
                结果.已删除文件数+=Math.Max(0,专项结果.已删除文件数);
                结果.已删除逻辑字节数+=Math.Max(0,专项结果.已删除逻辑字节数);
                结果.专项清理说明=原因+"；"+专项结果.摘要;
                更新空间(结果);
                发布(任务,结果);
                if(!string.IsNullOrEmpty(专项结果.需复核原因))
                    throw new InvalidOperationException(专项结果.需复核原因);
                return true;
            }
            catch(OperationCanceledException) when(取消令牌.IsCancellationRequested)
            {
                更新空间(结果);
                完成(任务,结果,磁盘清理停止原因.用户停止);
                return false;
            }
        }

        /// <summary>
        /// Reports true once the deadline passes or 取消源 is cancelled. An automatic run also stops
        /// when auto cleanup is disabled or free space reaches 10 GiB, so 12 GiB free gives true. A
        /// 按释放量 run stops when the policy says the target is met.
        /// </summary>
        private bool 应停止(磁盘清理请求 请求,磁盘清理进度 结果,DateTime 截止时间Utc)
        {
            if(DateTime.UtcNow>=截止时间Utc)
                return true;
            bool 已取消;
            lock(同步锁)
            {
                已取消=取消源.IsCancellationRequested;
            }
            if(已取消)
                return true;
            if(请求.模式==磁盘清理模式.自动)
                return !自动清理已启用||!(结果.当前可用字节<10L*1024*1024*1024);
            if(请求.模式==磁盘清理模式.按释放量)
                return 磁盘清理策略.已达到定量目标(结果.开始可用字节,结果.当前可用字节,请求.目标释放字节);
            return false;
        }

        /// <summary>
        /// A null space reading keeps the previous free value. Freed space is clamped at zero, so a
        /// start of 5 GiB and a current 4.5 GiB gives 0. A read error is recorded only when no
        /// error is stored yet.
        /// </summary>
        private void 更新空间(磁盘清理进度 结果)
        {
            try
            {
                var 空间=后端.读取系统盘空间();
                结果.当前可用字节=空间==null?结果.当前可用字节:空间.可用字节;
                结果.实际释放字节数=Math.Max(0,结果.当前可用字节-结果.开始可用字节);
            }
            catch(Exception 异常)
            {
                if(string.IsNullOrWhiteSpace(结果.错误))
                    记录清理错误(结果,异常);
            }
        }

        /// <summary>
        /// 错误 is overwritten and 错误详情 grows by one block per error. The three named stages keep
        /// their own label, and every other stage is reported as 系统文件清理.
        /// </summary>
        private static void 记录清理错误(磁盘清理进度 结果,Exception 异常)
        {
            结果.错误=异常.Message;
            string 阶段结果=结果.当前阶段 == "运行 Windows 磁盘清理" ||
                结果.当前阶段 == "启动 Windows 组件清理" ||
                结果.当前阶段 == "文件大量占用，正在检查恶意程序"
                ?结果.当前阶段:"系统文件清理";
            string 诊断="时间："+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz")+
                "\r\n清理阶段："+阶段结果+
                "\r\n"+清理异常诊断.格式化异常(异常);
            结果.错误详情=string.IsNullOrEmpty(结果.错误详情)
                ?诊断
                :结果.错误详情+"\r\n\r\n"+诊断;
        }

        /// <summary>
        /// Every run ends here. It marks the progress as no longer running, refreshes the space and
        /// publishes once more.
        /// </summary>
        private void 完成(磁盘清理任务 任务,磁盘清理进度 结果,磁盘清理停止原因 原因)
        {
            结果.停止原因=原因;
            结果.正在运行=false;
            结果.当前处理路径=null;
            更新空间(结果);
            发布(任务,结果);
        }

        private static class 默认实例持有器
        {
            internal static readonly 磁盘清理服务 实例=new 磁盘清理服务();
        }
        /// <summary>
        /// Stores one clone under the lock and gives each event its own clone, so handlers cannot
        /// alter 最新 or each other's copy while 执行 goes on changing its own 结果.
        /// </summary>
        private void 发布(磁盘清理任务 任务,磁盘清理进度 进度)
        {
            lock(同步锁)
                最新=进度.克隆();
            try{系统清理任务进度更新?.Invoke(任务,进度.克隆());}catch{}
            try{进度更新?.Invoke(进度.克隆());}catch{}
        }

        /// <summary>
        /// The WeChat service is unhooked and disposed only if it was created, so Dispose never
        /// builds it.
        /// </summary>
        public void Dispose()
        {
            lock(同步锁)
            {
                if(已释放)
                    return;
                已释放=true;
                try{取消源.Cancel();}catch{}
                try
                {Microsoft.Win32.SystemEvents.TimeChanged-=系统时间已变化;}
                catch{}
                if(微信清理服务.IsValueCreated)
                {
                    I微信4清理服务 服务=微信清理服务.Value;
                    服务.扫描完成-=转发微信扫描结果;
                    服务.进度更新-=转发微信清理进度;
                    服务.清理完成-=转发微信清理结果;
                    (服务 as IDisposable)?.Dispose();
                }
                取消源.Dispose();
                调度器?.Dispose();
                调度器=null;
            }
        }
    }
}
