/*
 * Tests the 数据库 helpers. Named time ranges are resolved against a supplied "now" as intervals that
 * include the start and exclude the end. The registry helpers, the byte-array comparisons, the
 * bitmap byte round trip, a small expression wrapper and the asynchronous save queue are covered
 * too. Several queue tests hold the save delegate on a ManualResetEventSlim gate, so batches pile
 * up behind the worker before the gate opens. Waits on receipts use a bounded five-second timeout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Xunit;
using 数据库;

namespace ShouqianKuaibao.Tests
{
    /// <summary>
    /// 时间段.FromString takes the reference time as an argument, so every expected range is fixed
    /// rather than depending on the clock.
    /// </summary>
    public class 时间段Tests
    {
        [Fact]
        public void 命名时间段按名称取得范围()
        {
            var now = new DateTime(2026, 5, 13, 15, 30, 0); // 星期三
            var 今天 = 时间段.FromString(now, "今天");
            Assert.Equal(new DateTime(2026, 5, 13), 今天.Min);
            Assert.Equal(new DateTime(2026, 5, 14), 今天.Max);
            // Only exact names are recognised: unknown names, digit strings, leading whitespace
            // and null all give null instead of throwing.
            Assert.Null(时间段.FromString(now, "明天"));
            Assert.Null(时间段.FromString(now, "99"));
            Assert.Null(时间段.FromString(now, "2"));
            Assert.Null(时间段.FromString(now, " 今天"));
            Assert.Null(时间段.FromString(now, null));
            // "全部" yields a range flagged IsAll instead of concrete bounds.
            Assert.True(时间段.FromString(now, "全部").IsAll);
        }

        /// <summary>
        /// With now on a Wednesday, 本周 runs from that week's Monday to the next Monday. 近一周 is the
        /// seven days ending at tomorrow's midnight, so today counts. Quarters are three-month
        /// blocks starting in January, April, July and October.
        /// </summary>
        [Theory]
        [InlineData("昨天", "2026-05-12", "2026-05-13")]
        [InlineData("本周", "2026-05-11", "2026-05-18")]
        [InlineData("上周", "2026-05-04", "2026-05-11")]
        [InlineData("近一周", "2026-05-07", "2026-05-14")]
        [InlineData("本月", "2026-05-01", "2026-06-01")]
        [InlineData("上月", "2026-04-01", "2026-05-01")]
        [InlineData("本季度", "2026-04-01", "2026-07-01")]
        [InlineData("上季度", "2026-01-01", "2026-04-01")]
        [InlineData("本年", "2026-01-01", "2027-01-01")]
        [InlineData("去年", "2025-01-01", "2026-01-01")]
        public void 每个命名时间段含起点不含终点(string 名称, string 起, string 止)
        {
            var 段 = 时间段.FromString(new DateTime(2026, 5, 13, 15, 30, 0), 名称);
            Assert.Equal(DateTime.Parse(起), 段.Min);
            Assert.Equal(DateTime.Parse(止), 段.Max);
        }

        [Fact]
        public void 星期日属于本周的最后一天_近日是滚动的24小时()
        {
            var 星期日 = new DateTime(2026, 5, 17, 8, 0, 0);
            // Weeks start on Monday, so a Sunday still belongs to the week that began six days
            // earlier.
            Assert.Equal(new DateTime(2026, 5, 11), 时间段.FromString(星期日, "本周").Min);
            // 近日 is not calendar-aligned: it is exactly the 24 hours before now, with the time of
            // day kept on both ends.
            var 近日 = 时间段.FromString(星期日, "近日");
            Assert.Equal(星期日.AddDays(-1), 近日.Min);
            Assert.Equal(星期日, 近日.Max);
        }
    }

    public class 基础功能Tests
    {
        [Fact]
        public void 注册表值写入后读回_缺少的项或值读作空串()
        {
            // A new GUID subkey per run keeps the test from reading values left over by earlier
            // runs.
            string 项 = @"Software\ShouqianKuaibaoTests\" + Guid.NewGuid().ToString("N");
            Assert.True(基础功能.写注册项值(项, "名称", "值1"));
            Assert.Equal("值1", 基础功能.读注册项值(项, "名称"));
            // A missing value name and a missing key both read as an empty string, not null.
            Assert.Equal("", 基础功能.读注册项值(项, "没有"));
            Assert.Equal("", 基础功能.读注册项值(项 + "没有", "名称"));
            基础功能.删除注册项值(项, "名称");
            // After deletion 取注册项 returns null, which tells absence apart from the empty-string
            // result of 读注册项值.
            Assert.Null(基础功能.取注册项(项, "名称"));
            // With no directory value stored, an empty directory is combined with the file name,
            // so the result is just "a.exe".
            Assert.Equal(System.IO.Path.Combine("", "a.exe"), 基础功能.注册项取软件路径(Microsoft.Win32.Registry.CurrentUser, 项, "目录", "a.exe"));
        }

        [Fact]
        public void 字节数组比较与查找()
        {
            byte[] 长 = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
            // 包含 finds a contiguous run anywhere in the array, while Start包含 and End包含 require it
            // at the start or the end.
            Assert.True(长.包含(new byte[] { 7, 8, 9 }));
            Assert.True(长.包含(new byte[] { 3, 4, 5, 6, 7 }));
            Assert.False(长.包含(new byte[] { 9, 10, 11 }));
            Assert.True(长.Start包含(new byte[] { 1, 2, 3, 4, 5 }));
            Assert.False(长.Start包含(new byte[] { 2 }));
            Assert.True(长.End包含(new byte[] { 9, 10 }));
            // A needle longer than the array is simply false for End包含, not an out-of-range error.
            Assert.False(长.End包含(new byte[] { 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18 }));
            Assert.True(new byte[] { 1, 2, 3, 4, 5, 6 }.等于(new byte[] { 1, 2, 3, 4, 5, 6 }));
            Assert.False(new byte[] { 1, 2, 3, 4, 5, 6 }.等于(new byte[] { 9, 2, 3, 4, 5, 6 }));
            Assert.False(new byte[] { 1, 2, 3 }.等于(new byte[] { 1, 2, 4 }));
            // Empty arrays are equal, an empty needle is found at every position, and a null
            // haystack contains nothing.
            Assert.True(new byte[0].等于(new byte[0]));
            Assert.False(((byte[])null).包含(new byte[] { 1 }));
            Assert.True(长.包含(new byte[0]));
            Assert.True(长.Start包含(new byte[0]));
            Assert.True(长.End包含(new byte[0]));

            // 比较 returns an ordering sign: the first differing byte decides, so 3 vs 4 is negative
            // and 5 vs 4 positive.
            Assert.Equal(0, 基础功能.比较(new byte[] { 1, 2, 3, 4, 5, 6 }, new byte[] { 1, 2, 3, 4, 5, 6 }));
            Assert.True(基础功能.比较(new byte[] { 1, 2, 3 }, new byte[] { 1, 2, 4 }) < 0);
            Assert.True(基础功能.比较(new byte[] { 5 }, new byte[] { 4 }) > 0);
            Assert.NotEqual(0, 基础功能.比较(new byte[] { 1, 2, 3, 4, 5, 6 }, new byte[] { 1, 2, 3, 4, 5, 7 }));
            // Null sorts before any array, and two nulls compare equal.
            Assert.True(基础功能.比较(null, new byte[] { 1 }) < 0);
            Assert.Equal(0, 基础功能.比较(null, null));
            Assert.Equal(0, 基础功能.比较(new byte[0], new byte[0]));
            // When one array is a prefix of the other, the longer one is greater, even if its
            // extra byte is 0.
            Assert.True(基础功能.比较(new byte[] { 1, 2, 3, 4, 0 }, new byte[] { 1, 2, 3, 4 }) > 0);
            Assert.True(基础功能.比较(new byte[] { 1, 2 }, new byte[] { 1, 2, 3 }) < 0);
        }

        [Fact]
        public void 图片与字节往返_坏字节得到null()
        {
            using (var 图 = new Bitmap(8, 6))
            {
                byte[] 字节 = 基础功能.Bitmap2Bytes(图);
                using (var 读回 = 基础功能.Bytes2Bitmap(字节))
                    Assert.Equal(new Size(8, 6), 读回.Size);
            }
            // Bytes that are not an image give null rather than an exception.
            Assert.Null(基础功能.Bytes2Bitmap(new byte[] { 1, 2, 3 }));
        }
    }

    public class 变量表达式Tests
    {
        [Fact]
        public void 加法经由包计算()
        {
            Assert.Equal(5, 变量表达式.加(2, 3));
            // Get returns the value given to the constructor.
            Assert.Equal("值", new 变量表达式("值").Get());
        }
    }

    public class 异步保存责任队列Tests
    {
        /// <summary>
        /// Every wait is bounded, so a stuck worker fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan 五秒 = TimeSpan.FromSeconds(5);

        [Fact]
        public void 同一对象的批次按接收顺序提交()
        {
            var 顺序 = new List<string>();
            var 闸 = new ManualResetEventSlim(false);
            // The delegate blocks on 闸, so all three batches are queued before any is saved.
            var 队列 = new 异步保存责任队列((数据, 仅添加) =>
            {
                闸.Wait(五秒);
                lock (顺序) 顺序.Add(string.Join(",", 数据));
                return 数据.Length;
            }, null);
            var 一 = 队列.接收(new object[] { "A" }, false, false);
            var 二 = 队列.接收(new object[] { "A", "B" }, false, false);
            var 三 = 队列.接收(new object[] { "C" }, false, false);
            闸.Set();
            // 等待完成 returns the delegate's result, here the batch length: 2 for "A,B".
            Assert.Equal(2, 二.等待完成(五秒));
            Assert.Equal(1, 三.等待完成(五秒));
            // Batches sharing "A" are committed strictly in the order they were received.
            Assert.Equal(new[] { "A", "A,B", "C" }, 顺序);
            Assert.Equal(异步保存阶段.已提交, 一.阶段);
            Assert.True(队列.已完成);
            // An empty batch still completes and returns 0.
            var 空 = 队列.接收(new object[0], false, false);
            Assert.Equal(0, 空.等待完成(五秒));
        }

        [Fact]
        public void 保存失败后回执未确认_同对象后续批次被阻止_只报告根失败()
        {
            var 报告 = new List<异步保存回执>();
            var 对象 = new object();
            var 队列 = new 异步保存责任队列((数据, 仅添加) =>
            {
                // Any batch holding 对象 fails, so only the shared object decides which batches are
                // affected.
                if (数据.Contains(对象)) throw new InvalidOperationException("磁盘已满");
                return 数据.Length;
            }, r => { lock (报告) 报告.Add(r); });
            var 一 = 队列.接收(new[] { 对象 }, false, false);
            // The failure is wrapped with the delegate's exception as inner. The receipt stays 未确认
            // and still exposes the object it held.
            var 异常 = Assert.Throws<异步保存未完成异常>(() => 一.等待完成(五秒));
            Assert.Equal("磁盘已满", 异常.InnerException.Message);
            Assert.Equal(异步保存阶段.未确认, 一.阶段);
            Assert.Same(对象, 一.取得未确认对象().Single());
            Assert.Contains("磁盘已满", 一.取得报告摘要());

            // A later batch sharing the failed object is blocked and also left 未确认. The unrelated
            // batch below still saves, so blocking is per object.
            var 二 = 队列.接收(new[] { 对象, "其他" }, false, false);
            Assert.Throws<异步保存未完成异常>(() => 二.等待完成(五秒));
            Assert.Equal(异步保存阶段.未确认, 二.阶段);
            Assert.Equal(1, 队列.接收(new object[] { "无关" }, false, false).等待完成(五秒));
            // Only the root failure reaches the report callback; the blocked batch 二 is not
            // reported.
            lock (报告) Assert.Equal(new[] { 一 }, 报告);
            // 已完成 throws while unconfirmed work remains.
            Assert.Throws<异步保存未完成异常>(() => 队列.已完成);
        }

        [Fact]
        public void 回滚恢复后被阻止的批次自身保存失败时报告它自己()
        {
            var 报告 = new List<异步保存回执>();
            var 对象 = new object();
            int 次数 = 0;
            var 队列 = new 异步保存责任队列((数据, 仅添加) =>
            {
                // The first call throws 已回滚保存异常 with a recovery function returning 1, and that
                // recovery lets 一 end as 已提交. Every later call fails.
                if (++次数 == 1) throw new 已回滚保存异常(new InvalidOperationException("已回滚"), () => 1);
                throw new InvalidOperationException("磁盘已满");
            }, r => { lock (报告) 报告.Add(r); });
            var 一 = 队列.接收(new[] { 对象 }, false, false);
            Assert.Throws<异步保存未完成异常>(() => 一.等待完成(五秒));
            var 二 = 队列.接收(new[] { 对象 }, false, false);
            Assert.Throws<异步保存未完成异常>(() => 二.等待完成(五秒));
            Assert.Throws<异步保存未完成异常>(() => 队列.等待当前完成(五秒, false, true));
            Assert.Equal(异步保存阶段.已提交, 一.阶段);
            var 三 = 队列.接收(new[] { 对象 }, false, false);
            // 三 is blocked by 二: the inner exception lists 二 as pending and carries 二's own save
            // error, showing 二 ran its save after 一 recovered.
            var 阻止 = (异步保存未完成异常)Assert.Throws<异步保存未完成异常>(() => 三.等待完成(五秒)).InnerException;
            Assert.Equal(new[] { 二 }, 阻止.未决回执);
            Assert.Equal("磁盘已满", 阻止.InnerException.Message);
            // 报告失败 runs after the lock is released; the worker reported 二 before it took 三.
            lock (报告) Assert.Equal(new[] { 一, 二 }, 报告);
        }

        [Fact]
        public void 等待超时抛出异常且批次仍在队列中()
        {
            var 闸 = new ManualResetEventSlim(false);
            var 队列 = new 异步保存责任队列((数据, 仅添加) => { 闸.Wait(五秒); return 数据.Length; }, null);
            var 一 = 队列.接收(new object[] { "A" }, false, false);
            var 二 = 队列.接收(new object[] { "A" }, false, false);
            // 一 holds the worker, so a 50 ms wait on 二 times out. 二 is listed as pending, stays 等待
            // and still completes once the gate opens.
            var 异常 = Assert.Throws<异步保存未完成异常>(() => 二.等待完成(TimeSpan.FromMilliseconds(50)));
            Assert.Equal(new[] { 二 }, 异常.未决回执);
            Assert.Equal(异步保存阶段.等待, 二.阶段);
            闸.Set();
            Assert.Equal(1, 二.等待完成(五秒));
            // A negative timeout is rejected up front.
            Assert.Throws<ArgumentOutOfRangeException>(() => 一.等待完成(TimeSpan.FromMilliseconds(-1)));
        }

        [Fact]
        public void 合并待执行单项返回同一回执()
        {
            var 闸 = new ManualResetEventSlim(false);
            var 队列 = new 异步保存责任队列((数据, 仅添加) => { 闸.Wait(五秒); return 数据.Length; }, null);
            // This batch occupies the worker, so the following ones stay queued and can be merged.
            队列.接收(new object[] { "正在执行" }, false, false);
            var 一 = 队列.接收(new object[] { "A", "B" }, true, false);
            // Passing true for the third flag merges into the pending batch received with the
            // second flag true and returns its receipt. With the second flag false, a new receipt
            // is made.
            Assert.Same(一, 队列.接收(new object[] { "B" }, true, true));
            Assert.NotSame(一, 队列.接收(new object[] { "B" }, false, true));
            闸.Set();
            队列.等待当前完成(五秒, false);
            // Once the current work finishes, no pending receipts remain.
            Assert.Empty(队列.取得未决());
        }

        [Fact]
        public void 母盘清理停止接收并放弃等待中的批次()
        {
            var 开始 = new ManualResetEventSlim(false);
            var 闸 = new ManualResetEventSlim(false);
            var 队列 = new 异步保存责任队列((数据, 仅添加) => { 开始.Set(); 闸.Wait(五秒); return 数据.Length; }, null);
            var 一 = 队列.接收(new object[] { "A" }, false, false);
            var 二 = 队列.接收(new object[] { "B" }, false, false);
            // Waiting for 开始 ensures 一 is inside the save and 二 is still waiting when cleanup
            // begins.
            Assert.True(开始.Wait(五秒));
            // Cleanup runs on another task because it blocks until the running save returns.
            var 清理 = System.Threading.Tasks.Task.Run(() => 队列.母盘清理并等待(五秒));
            Assert.Throws<InvalidOperationException>(() => 等到拒收(队列));
            闸.Set();
            清理.Wait(五秒);
            // The running batch still commits, while the waiting one is marked abandoned by
            // cleanup.
            Assert.Equal(异步保存阶段.已提交, 一.阶段);
            Assert.Equal(异步保存阶段.母盘清理已放弃, 二.阶段);
        }

        /// <summary>
        /// Submits about every 10 ms, up to 500 times (about five seconds), so the test does not
        /// depend on exactly when cleanup stops intake. The assertion passes only if some 接收 call
        /// throws.
        /// </summary>
        private static void 等到拒收(异步保存责任队列 队列)
        {
            for (int i = 0; i < 500; i++)
            {
                队列.接收(new object[] { "C" + i }, false, false);
                Thread.Sleep(10);
            }
        }
    }
}
