/*
 * Unit tests for client rules that need no server: brand skin choice, referrer and maintainer
 * number parsing from the install path, paged user-list sync, WeChat account restore and
 * background recheck, the notification trigger, installation code helpers and per-device ticket
 * sharing. Clocks, delays and service calls are injected as delegates, so retry loops finish at
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using 收钱快报;

namespace ShouqianKuaibao.Tests
{
    public class 品牌与推荐Tests
    {
        [Fact]
        public void 免费用户只在允许的品牌上得到免费皮肤()
        {
            // With the fourth argument true the requested skin is overridden, to free when the
            // second argument is true and to classic otherwise; with it false the requested skin
            // is kept, except that a padded Default brand or a blank brand turns a requested free
            // into classic.
            Assert.Equal("free", 品牌皮肤策略.取有效配色编号("acme", true, "gold", true));
            Assert.Equal("classic", 品牌皮肤策略.取有效配色编号("acme", false, "free", true));
            Assert.Equal("gold", 品牌皮肤策略.取有效配色编号("acme", false, "gold", false));
            Assert.Equal("free", 品牌皮肤策略.取有效配色编号("acme", true, "free", false));
            Assert.Equal("classic", 品牌皮肤策略.取有效配色编号(" Default ", true, "free", false));
            Assert.Equal("classic", 品牌皮肤策略.取有效配色编号("  ", true, "free", false));
        }

        /// <summary>
        /// The cases show that only the last path segment counts, it needs exactly one bracket pair
        /// (raw or %5B/%5D encoded), and surrounding quotes are ignored; a bad percent escape
        /// anywhere in the path, two pairs, a space, [ab] or null all give an empty result.
        /// </summary>
        [Theory]
        [InlineData(@"C:\Apps\收钱快报[ab_12]", "ab_12")]
        [InlineData("\"C:\\Apps\\收钱快报%5Bab_12%5D\"", "ab_12")]
        [InlineData("/opt/收钱快报[13812345678]", "13812345678")]
        [InlineData(@"C:\Apps\收钱快报[ab][cd]", "")]
        [InlineData(@"C:\Apps[ab_12]\收钱快报", "")]
        [InlineData(@"C:\Apps\收钱快报[ab_1%ZZ]", "")]
        [InlineData(@"D:\Soft\收钱快报%ZZ[ref01]", "")]
        [InlineData(@"D:\Soft%4\收钱快报[ref01]", "")]
        [InlineData(@"D:\Soft\收钱快报%5Bqq_777%5D", "qq_777")]
        [InlineData(@"C:\Apps\收钱快报[a b]", "")]
        [InlineData(@"C:\Apps\收钱快报[ab]", "")]
        [InlineData(null, "")]
        public void 解析推荐人只取最后一级目录中唯一的方括号(string 路径, string 推荐人)
        {
            Assert.Equal(推荐人, 安装推荐信息.解析推荐人(路径));
        }

        [Fact]
        public void 维护手机号只接受有效号码且只补齐空号码()
        {
            // Accepted numbers are trimmed 11-digit strings; a leading 12, ten digits, a letter
            // and one further 11-digit value are rejected. 补齐 keeps an existing number, fills only
            // a blank one, and gives empty when the source is not a number.
            Assert.Equal("13812345678", 安装推荐信息.取维护手机号(" 13812345678 "));
            Assert.Equal("", 安装推荐信息.取维护手机号("12812345678"));
            Assert.Equal("", 安装推荐信息.取维护手机号("1381234567"));
            Assert.Equal("", 安装推荐信息.取维护手机号("1381234567x"));
            Assert.Equal("", 安装推荐信息.取维护手机号("13900000000"));
            Assert.Equal("13911112222", 安装推荐信息.补齐维护手机号("13911112222", "13812345678"));
            Assert.Equal("13812345678", 安装推荐信息.补齐维护手机号(" ", "13812345678"));
            Assert.Equal("", 安装推荐信息.补齐维护手机号("", "ab_12"));
        }
    }

    public class 用户列表同步流程Tests
    {
        private static readonly DateTime 时间 = new DateTime(2026, 5, 1);

        private static AgentUserRow 行(string id, int 天前) => new AgentUserRow { Id = id, Registered = 时间.AddDays(-天前) };

        private static AgentUserPage 页(AgentUserRow[] 行s, bool 还有, string 归属 = "owner")
        {
            var 末 = 行s.LastOrDefault();
            return new AgentUserPage { OwnerId = 归属, Rows = 行s, HasMore = 还有, NextId = 末?.Id, NextRegistered = 末?.Registered ?? default(DateTime) };
        }

        private static (List<AgentUserRow[]> 已存, List<int> 进度, Exception 异常) 同步(params AgentUserPage[] 页s)
        {
            var 已存 = new List<AgentUserRow[]>();
            var 进度 = new List<int>();
            int 序 = 0;
            // Pages are served in order whatever cursor is passed in, and the validity check
            // always returns true.
            var 异常 = Record.Exception(() => 用户列表同步流程.执行((t, id) => 页s[序++], 已存.Add, 进度.Add, () => true));
            return (已存, 进度, 异常);
        }

        [Fact]
        public void 分页逐页保存并报告进度()
        {
            // Pages of 2 and 1 rows give two saves and cumulative progress 2 then 3.
            var r = 同步(页(new[] { 行("c", 0), 行("b", 0) }, true), 页(new[] { 行("a", 1) }, false));
            Assert.Null(r.异常);
            Assert.Equal(2, r.已存.Count);
            Assert.Equal(new[] { 2, 3 }, r.进度);
        }

        [Fact]
        public void 不一致的页在保存之前中止()
        {
            // A valid first page followed by a bad second one gives exactly one save: a changed
            // owner, an id repeated across pages, or a second page whose row is newer than the
            // first page's.
            Assert.Single(同步(页(new[] { 行("b", 0) }, true), 页(new[] { 行("a", 1) }, false, "另一个")).已存);
            Assert.Single(同步(页(new[] { 行("b", 0) }, true), 页(new[] { 行("b", 1) }, false)).已存);
            Assert.Single(同步(页(new[] { 行("b", 1) }, true), 页(new[] { 行("a", 0) }, false)).已存);
            // Single-page failures save nothing: a blank id, 201 rows in one page, an empty page
            // that claims more, a cursor not matching the last row, and an empty owner id with
            // IOException.
            Assert.Empty(同步(页(new[] { 行("b", 0), 行(" ", 1) }, false)).已存);
            Assert.Empty(同步(页(Enumerable.Range(0, 201).Select(i => 行("id" + (999 - i), i)).ToArray(), false)).已存);
            Assert.Empty(同步(页(new AgentUserRow[0], true)).已存);
            var 错位 = 页(new[] { 行("b", 0) }, true);
            错位.NextId = "x";
            var r = 同步(错位);
            Assert.Empty(r.已存);
            Assert.IsType<System.IO.IOException>(r.异常);
            Assert.IsType<System.IO.IOException>(同步(new AgentUserPage { OwnerId = "", Rows = new AgentUserRow[0] }).异常);
        }

        [Fact]
        public void 会话失效时取消()
        {
            var 已存 = new List<AgentUserRow[]>();
            int 次数 = 0;
            // The validity check passes once and fails on its second call, before the page is
            // saved, so nothing is stored and the run ends in OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => 用户列表同步流程.执行(
                (t, id) => 页(new[] { 行("b", 0) }, false), 已存.Add, null, () => ++次数 < 2));
            Assert.Empty(已存);
        }
    }

    public class 微信账号Tests
    {
        /// <summary>
        /// Builds an identity reader that always yields the given OpenId, ignoring device and
        /// token.
        /// </summary>
        private static Func<string, CancellationToken, Task<string>> 读取(string 身份) => (d, c) => Task.FromResult(身份);

        [Fact]
        public async Task 恢复登录当前设备_捕获的快照随身份变化失效()
        {
            // 恢复 succeeds only for the device set by 设置设备; later a blank OpenId logs out, cancels
            // the snapshot's token and invalidates it.
            var 会话 = new 微信扫码账号会话();
            会话.设置设备("dev1");
            Assert.False(await 会话.恢复("dev2", 读取("open1"), CancellationToken.None));
            Assert.True(await 会话.恢复("dev1", 读取("open1"), CancellationToken.None));
            Assert.True(会话.已登录("dev1"));
            var 快照 = 会话.捕获("dev1");
            Assert.Equal("open1", 快照.OpenId);
            Assert.True(会话.仍有效(快照));
            // Restoring the same OpenId again keeps the earlier snapshot valid and its token
            // uncancelled.
            Assert.True(await 会话.恢复("dev1", 读取("open1"), CancellationToken.None));
            Assert.True(会话.仍有效(快照));
            Assert.False(快照.Cancellation.IsCancellationRequested);
            Assert.False(await 会话.恢复("dev1", 读取(" "), CancellationToken.None));
            Assert.True(快照.Cancellation.IsCancellationRequested);
            Assert.False(会话.仍有效(快照));
            Assert.Null(会话.捕获("dev1"));
        }

        [Fact]
        public async Task 较新的恢复或换设备使较早的恢复作废()
        {
            var 会话 = new 微信扫码账号会话();
            会话.设置设备("dev1");
            // The slow reader is still pending when a newer restore finishes, so its late result
            // is discarded and the newer OpenId stays.
            var 慢 = new TaskCompletionSource<string>();
            var 早 = 会话.恢复("dev1", (d, c) => 慢.Task, CancellationToken.None);
            Assert.True(await 会话.恢复("dev1", 读取("新"), CancellationToken.None));
            慢.SetResult("旧");
            Assert.False(await 早);
            Assert.Equal("新", 会话.OpenId);

            var 快照 = 会话.捕获("dev1");
            var 再慢 = new TaskCompletionSource<string>();
            // Switching device while a restore is pending cancels the current snapshot, clears the
            // OpenId and makes the pending restore return false.
            var 换设备前 = 会话.恢复("dev1", (d, c) => 再慢.Task, CancellationToken.None);
            会话.设置设备("dev2");
            再慢.SetResult("旧");
            Assert.False(await 换设备前);
            Assert.True(快照.Cancellation.IsCancellationRequested);
            Assert.Null(会话.OpenId);
        }

        [Fact]
        public async Task 后台复核按分钟检查_失败报告后继续_取消结束()
        {
            var 取消 = new CancellationTokenSource();
            var 失败 = new List<Exception>();
            int 恢复次数 = 0, 刷新次数 = 0;
            var 等待 = new List<TimeSpan>();
            // The first recovery throws and is reported once; the loop continues, and cancellation
            // during the second refresh ends it after three recoveries, with every wait one
            // minute.
            var 任务 = 微信账号后台复核.运行(() => true,
                c => { if (++恢复次数 == 1) throw new InvalidOperationException("断网"); return Task.FromResult(true); },
                () => { if (++刷新次数 == 2) 取消.Cancel(); }, 失败.Add, 取消.Token,
                (t, c) => { 等待.Add(t); return Task.CompletedTask; });
            await 任务;
            Assert.Equal("断网", 失败.Single().Message);
            Assert.Equal(3, 恢复次数);
            Assert.All(等待, t => Assert.Equal(TimeSpan.FromMinutes(1), t));
        }

        [Fact]
        public async Task 按通知运行_通知后恢复并确认_失败重试_取消结束()
        {
            var 触发器 = new 消息同步触发器();
            var 取消 = new CancellationTokenSource();
            var 失败 = new List<Exception>();
            var 已确认 = new SemaphoreSlim(0);
            int 恢复次数 = 0;
            // Nothing runs before the first 通知; that notification needs two recoveries because the
            // first throws, and the exception thrown by the failure callback itself is swallowed.
            var 任务 = 微信账号后台复核.按通知运行(触发器, () => true,
                c => { if (++恢复次数 == 1) throw new InvalidOperationException("断网"); return Task.FromResult(true); },
                () => { 已确认.Release(); return Task.FromResult(true); },
                e => { 失败.Add(e); throw new Exception("报告本身的异常被吞掉"); }, 取消.Token,
                (t, c) => Task.CompletedTask);
            // Gives the loop time to start, showing it waits for a notification instead of running
            // at once.
            await Task.Delay(50);
            Assert.Equal(0, 恢复次数);
            触发器.通知();
            Assert.True(await 已确认.WaitAsync(5000));
            Assert.Equal(2, 恢复次数);
            Assert.Equal("断网", 失败.Single().Message);
            触发器.通知();
            Assert.True(await 已确认.WaitAsync(5000));
            Assert.Equal(3, 恢复次数);
            取消.Cancel();
            await 任务;
        }

        [Fact]
        public async Task 触发器在步骤运行时到达的通知不丢失_步骤返回false后延时重跑()
        {
            var 触发器 = new 消息同步触发器();
            var 取消 = new CancellationTokenSource();
            var 运行中 = new SemaphoreSlim(0);
            var 继续 = new SemaphoreSlim(0);
            var 延时 = new List<TimeSpan>();
            int 次数 = 0;
            // The step blocks on 继续 so a notification can arrive mid-run; run 2 returns false to
            // force the delayed retry.
            var 任务 = 触发器.运行(async c =>
            {
                次数++;
                运行中.Release();
                await 继续.WaitAsync(c);
                return 次数 != 2;
            }, e => { }, 取消.Token, (t, c) => { 延时.Add(t); return Task.CompletedTask; });
            触发器.通知();
            Assert.True(await 运行中.WaitAsync(5000));
            // Arrives while run 1 is blocked, after its notification was taken, so it must cause
            // run 2 once run 1 finishes.
            触发器.通知();
            继续.Release();
            Assert.True(await 运行中.WaitAsync(5000));
            继续.Release();
            Assert.True(await 运行中.WaitAsync(5000));
            // Exactly one one-minute delay, caused by the false result of run 2.
            Assert.Equal(new[] { TimeSpan.FromMinutes(1) }, 延时);
            继续.Release();
            // Run 3 succeeds and no notification is pending, so no fourth run starts.
            await Task.Delay(50);
            Assert.Equal(3, 次数);
            取消.Cancel();
            await 任务;
        }
    }

    public class 手机控制安装出码Tests
    {
        private const string 有效地址 = "https://mobile.payhub.example/mobile/index.ashx?token=abcdefghijklmnop";

        [Fact]
        public void 登录后才登记_登记失败被吞掉()
        {
            int 登记 = 0;
            // 登记 runs only after a non-null login result, and an exception from it does not
            // replace that result.
            Assert.Null(手机控制安装出码.登录并登记<string>(() => null, () => 登记++));
            Assert.Equal(0, 登记);
            Assert.Equal("ok", 手机控制安装出码.登录并登记(() => "ok", () => { 登记++; throw new Exception("登记失败"); }));
            Assert.Equal(1, 登记);
        }

        [Fact]
        public void 签名挑战是带版本各行的SHA256()
        {
            // The expected challenge is the Base64 SHA-256 of UTF-8 lines joined by newlines:
            // version tag, desktop, time and nonce; the false flag must change the result.
            var 期望 = Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(
                System.Text.Encoding.UTF8.GetBytes("sqbb-installation-code-v1\ndesktop\n1700000000\nnonce")));
            Assert.Equal(期望, 手机控制安装出码.创建签名挑战(true, 1700000000, "nonce"));
            Assert.NotEqual(期望, 手机控制安装出码.创建签名挑战(false, 1700000000, "nonce"));
        }

        [Fact]
        public void 设备会话在恢复后只重试一次_设备变化时为null()
        {
            int 出码 = 0, 恢复 = 0;
            // A null first attempt triggers one recovery and a second attempt; two nulls give null
            // after two attempts, a failed recovery gives null, and a device change during the
            // attempt drops even a non-null code.
            Assert.Equal("码", 手机控制安装出码.使用设备会话(() => true, () => ++出码 == 1 ? null : "码", () => { 恢复++; return true; }, CancellationToken.None));
            Assert.Equal(2, 出码);
            Assert.Equal(1, 恢复);
            出码 = 0;
            Assert.Null(手机控制安装出码.使用设备会话(() => true, () => { 出码++; return null; }, () => true, CancellationToken.None));
            Assert.Equal(2, 出码);
            Assert.Null(手机控制安装出码.使用设备会话(() => true, () => null, () => false, CancellationToken.None));
            bool 当前 = true;
            Assert.Null(手机控制安装出码.使用设备会话(() => 当前, () => { 当前 = false; return "旧设备的码"; }, () => true, CancellationToken.None));
        }

        [Fact]
        public async Task 获取受信地址_无效或超时转回退_设备变化取消()
        {
            Func<CancellationToken, Task<string>> 回退 = c => Task.FromResult(有效地址 + "QR");
            // A valid address is used as is; an http address, an exception or a 20-second hang
            // switch to the fallback, and the elapsed time must land between 7 and 15 seconds, so
            // the hang is cut off.
            Assert.Equal(有效地址, await 手机控制安装出码.获取("d", () => "d", c => 有效地址, 回退, CancellationToken.None));
            Assert.Equal(有效地址 + "QR", await 手机控制安装出码.获取("d", () => "d", c => "http://mobile.payhub.example/mobile/index.ashx?token=abcdefghijklmnop", 回退, CancellationToken.None));
            Assert.Equal(有效地址 + "QR", await 手机控制安装出码.获取("d", () => "d", c => throw new TimeoutException(), 回退, CancellationToken.None));
            var 计时 = System.Diagnostics.Stopwatch.StartNew();
            Assert.Equal(有效地址 + "QR", await 手机控制安装出码.获取("d", () => "d", c => { Thread.Sleep(20000); return 有效地址; }, 回退, CancellationToken.None));
            Assert.InRange(计时.Elapsed.TotalSeconds, 7, 15);
            // With the primary returning null, each fallback fails validation with
            // InvalidOperationException: another host, another path, a short token or a fragment.
            foreach (var 坏 in new[] { "https://other.example/mobile/index.ashx?token=abcdefghijklmnop", "https://mobile.payhub.example/mobile/x.ashx?token=abcdefghijklmnop",
                "https://mobile.payhub.example/mobile/index.ashx?token=short", "https://mobile.payhub.example/mobile/index.ashx?token=abcdefghijklmnop#x" })
                await Assert.ThrowsAsync<InvalidOperationException>(() => 手机控制安装出码.获取("d", () => "d", c => null, c => Task.FromResult(坏), CancellationToken.None));
            string 当前 = "d";
            // A device change during the request, or an empty device id, ends in
            // OperationCanceledException.
            await Assert.ThrowsAsync<OperationCanceledException>(() => 手机控制安装出码.获取("d", () => 当前, c => { 当前 = "e"; return 有效地址; }, 回退, CancellationToken.None));
            await Assert.ThrowsAsync<OperationCanceledException>(() => 手机控制安装出码.获取("", () => "", c => 有效地址, 回退, CancellationToken.None));
        }
    }

    public class 运维取票协调Tests
    {
        [Fact]
        public async Task 同一设备的并发调用共用一次运行及其结果或失败()
        {
            int 运行次数 = 0;
            var 完成 = new TaskCompletionSource<int>();
            Func<Task<int>> 操作 = () => { Interlocked.Increment(ref 运行次数); return 完成.Task; };
            // Two concurrent calls for one device start the operation once and both receive 7.
            var 甲 = 运维取票协调<int>.执行("dev", 操作, CancellationToken.None);
            var 乙 = 运维取票协调<int>.执行("dev", 操作, CancellationToken.None);
            完成.SetResult(7);
            Assert.Equal(7, await 甲);
            Assert.Equal(7, await 乙);
            Assert.Equal(1, 运行次数);

            var 失败 = new TaskCompletionSource<int>();
            // 丁's own operation would succeed, so its failure shows it joined 丙's pending run and
            // shares that run's exception.
            var 丙 = 运维取票协调<int>.执行("dev", () => 失败.Task, CancellationToken.None);
            var 丁 = 运维取票协调<int>.执行("dev", () => Task.FromResult(0), CancellationToken.None);
            失败.SetException(new InvalidOperationException("票据失败"));
            Assert.Equal("票据失败", (await Assert.ThrowsAsync<InvalidOperationException>(() => 丙)).Message);
            await Assert.ThrowsAsync<InvalidOperationException>(() => 丁);
        }

        [Fact]
        public async Task 停止等待的调用者不取消其他调用者()
        {
            var 完成 = new TaskCompletionSource<string>();
            var 停止 = new CancellationTokenSource();
            // Cancelling one caller's token ends only that caller; the shared run continues and 乙
            // still receives its result.
            var 甲 = 运维取票协调<string>.执行("dev2", () => 完成.Task, 停止.Token);
            var 乙 = 运维取票协调<string>.执行("dev2", () => Task.FromResult("另一次"), CancellationToken.None);
            停止.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => 甲);
            完成.SetResult("票");
            Assert.Equal("票", await 乙);
        }

        [Fact]
        public void Wcf取消边界_被取消的调用者不再排在占用的闸后()
        {
            var 闸 = new object();
            var 取消 = new CancellationTokenSource();
            var 占用 = new ManualResetEventSlim(false);
            var 释放 = new ManualResetEventSlim(false);
            // The holder keeps the gate busy until 释放; a cancelled waiter must leave instead of
            // queueing behind it, and the gate works normally afterwards.
            var 持有者 = Task.Run(() => Wcf取消边界.执行(闸, CancellationToken.None, () => { 占用.Set(); 释放.Wait(5000); return 1; }));
            Assert.True(占用.Wait(5000));
            var 等待者 = Task.Run(() => Wcf取消边界.执行(闸, 取消.Token, () => 2));
            Thread.Sleep(100);
            取消.Cancel();
            // Wait throws AggregateException because the waiter ended cancelled or faulted within
            // 2 seconds while the gate was still held.
            Assert.Throws<AggregateException>(() => 等待者.Wait(2000));
            Assert.True(等待者.IsCanceled || 等待者.IsFaulted);
            释放.Set();
            Assert.Equal(1, 持有者.Result);
            Assert.Equal(3, Wcf取消边界.执行(闸, CancellationToken.None, () => 3));
        }
    }
}
