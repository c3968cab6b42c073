/*
 * Exercises the main window class on the STA helper thread: drawing a themed layout box, its icon
 * and font, the static idle queue, and TopMost switching on activation. A private subclass reaches
 * the protected WndProc and activation hooks. Tests that use the idle queue drain it first because
 * it is static and shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;
using 收钱快报;

namespace ShouqianKuaibao.Tests
{
    public class 窗口Tests
    {
        /// <summary>让测试能送出窗口消息、触发激活与失去激活。</summary>
        private sealed class 测试窗口 : 收钱快报窗口类
        {
            public void 送出消息(int 消息)
            {
                // The message goes straight into WndProc with zero parameters rather than through
                // the message queue, so it is handled synchronously.
                var m = Message.Create(Handle, 消息, IntPtr.Zero, IntPtr.Zero);
                WndProc(ref m);
            }
            public void 激活() => OnActivated(EventArgs.Empty);
            public void 失去激活() => OnDeactivate(EventArgs.Empty);
        }

        private static void 清空空闲队列()
        {
            // Fifty idle ticks run at most fifty leftover entries, one per tick.
            for (int i = 0; i < 50; i++) 收钱快报窗口类.空闲(null, EventArgs.Empty);
        }

        [Fact]
        public void 布局框用主题背景色_在显示的窗口中绘制不出错()
        {
            界面线程.运行(() =>
            {
                using (var 窗口 = new 收钱快报窗口类())
                {
                    var 框 = new 布局框 { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle };
                    Assert.Equal(主题.BackColor, 框.BackColor);
                    窗口.Controls.Add(框);
                    窗口.Show();
                    框.Refresh();
                    Assert.True(界面线程.等到(() => 框.Visible && 框.IsHandleCreated));
                    Assert.Equal(IntPtr.Zero, 基础窗口类.GetWindowDC(框.Handle));
                    using (var 图 = new Bitmap(框.Width, 框.Height))
                        框.DrawToBitmap(图, new Rectangle(Point.Empty, 图.Size));
                }
            });
        }

        [Fact]
        public void 窗口的图标来自资源_字体来自主题()
        {
            界面线程.运行(() =>
            {
                using (var 窗口 = new 收钱快报窗口类())
                {
                    Assert.NotNull(窗口.Icon);
                    Assert.Equal(主题.字体, 窗口.Font);
                }
            });
        }

        private sealed class 计数器
        {
            public readonly List<string> 记录 = new List<string>();
            public void 甲() => 记录.Add("甲");
            public void 乙() => 记录.Add("乙");
        }

        [Fact]
        public void 空闲队列替换同一方法与目标_每次空闲执行最早的一个_抛出的被丢弃()
        {
            // Five adds leave four entries. The second 计.甲 matches the first by method and target
            // and takes no new slot, while 另一计.甲 has a different target. Ticks then run 计.甲, the
            // throwing lambda (swallowed), 计.乙 and 另一计.甲, and the fifth tick finds nothing.
            清空空闲队列();
            var 计 = new 计数器();
            var 另一计 = new 计数器();
            收钱快报窗口类.添加唯一空闲执行(计.甲);
            收钱快报窗口类.添加唯一空闲执行(() => throw new InvalidOperationException());
            收钱快报窗口类.添加唯一空闲执行(计.乙);
            收钱快报窗口类.添加唯一空闲执行(计.甲);
            收钱快报窗口类.添加唯一空闲执行(另一计.甲);
            收钱快报窗口类.空闲(null, EventArgs.Empty);
            Assert.Equal(new[] { "甲" }, 计.记录);
            收钱快报窗口类.空闲(null, EventArgs.Empty);
            收钱快报窗口类.空闲(null, EventArgs.Empty);
            Assert.Equal(new[] { "甲", "乙" }, 计.记录);
            收钱快报窗口类.空闲(null, EventArgs.Empty);
            收钱快报窗口类.空闲(null, EventArgs.Empty);
            Assert.Equal(new[] { "甲", "乙" }, 计.记录);
            Assert.Equal(new[] { "甲" }, 另一计.记录);
        }

        [Fact]
        public void 被置顶窗口遮住时激活后置顶_否则回到置顶设置_失去激活也回到置顶设置()
        {
            界面线程.运行(() =>
            {
                清空空闲队列();
                // The window spans x 100–400 and the blocker x 600–800, so they start apart;
                // moving the blocker to (200,150) later makes them intersect.
                using (var 窗口 = new 测试窗口 { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 300, 200) })
                using (var 遮挡 = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(600, 100, 200, 200), TopMost = true })
                {
                    窗口.Show();
                    遮挡.Show();
                    // A condition that is never true just pumps messages for 200 ms so both forms
                    // finish showing.
                    界面线程.等到(() => false, 200);

                    窗口.激活();
                    收钱快报窗口类.空闲(null, EventArgs.Empty);
                    Assert.False(窗口.TopMost);

                    遮挡.Location = new Point(200, 150);
                    窗口.激活();
                    收钱快报窗口类.空闲(null, EventArgs.Empty);
                    Assert.True(窗口.TopMost);

                    窗口.失去激活();
                    // Deactivation puts TopMost back to 置顶 at once, with no idle tick needed.
                    Assert.False(窗口.TopMost);
                    窗口.置顶 = true;
                    窗口.失去激活();
                    Assert.True(窗口.TopMost);

                    窗口.置顶 = false;
                    窗口.TopMost = false;
                    // With message 161 sent before deactivation, the next idle tick leaves TopMost
                    // off; sending it again and ticking turns TopMost on even though 置顶 is false.
                    窗口.送出消息(161);
                    窗口.失去激活();
                    收钱快报窗口类.空闲(null, EventArgs.Empty);
                    Assert.False(窗口.TopMost);
                    窗口.送出消息(161);
                    收钱快报窗口类.空闲(null, EventArgs.Empty);
                    Assert.True(窗口.TopMost);
                }
            });
        }
    }
}
