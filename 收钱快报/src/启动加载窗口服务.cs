/*
 * Shows a borderless, non-activating startup splash window on its own STA background thread and
 * lets other threads wait for it or close it. 显示 starts that thread once. 运行窗口 creates the form,
 * publishes it in 加载窗体 and completes 窗口显示结果 with whether it became visible. 显示并等待就绪 blocks on that
 * task, and 关闭 sets 已请求关闭 and posts Close to the window thread. All shared fields are touched
 * under 同步锁, and the close flag is checked both before and after Show, so an early close request
 * still ends the thread. On exit the thread clears 加载窗体 and 窗口线程, so 显示 can start a new window
 * later.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace 收钱快报
{
    public static class 启动加载窗口服务
    {
        /// <summary>
        /// Guards 窗口线程, 加载窗体, 窗口显示结果 and 已请求关闭, which both caller threads and the window thread
        /// read and write.
        /// </summary>
        private static readonly object 同步锁 = new object();
        private static Thread 窗口线程;
        private static 启动加载窗口 加载窗体;
        private static TaskCompletionSource<bool> 窗口显示结果;
        /// <summary>
        /// True whenever no splash window is wanted; 显示 resets it to false before starting the
        /// thread.
        /// </summary>
        private static bool 已请求关闭 = true;

        public static void 显示()
        {
            lock (同步锁)
            {
                // A live thread means the window already exists or is being built, so a second
                // call does nothing and callers share the existing task.
                if (窗口线程 != null)
                {
                    return;
                }

                已请求关闭 = false;
                窗口显示结果 = new TaskCompletionSource<bool>();
                // Background so the splash thread never keeps the process alive on its own.
                var 线程 = new Thread(运行窗口)
                {
                    IsBackground = true,
                    Name = "启动加载窗口",
                };
                try
                {
                    // WinForms needs an STA thread for its message loop; 窗口线程 is assigned before
                    // Start so the catch below can undo it.
                    线程.SetApartmentState(ApartmentState.STA);
                    窗口线程 = 线程;
                    线程.Start();
                }
                catch
                {
                    // If the thread cannot be configured or started, state is reset and the task
                    // completes with false so waiters are not left blocked.
                    窗口线程 = null;
                    已请求关闭 = true;
                    窗口显示结果.TrySetResult(false);
                }
            }
        }

        /// <summary>
        /// 同步等待启动加载窗已经真实显示；超时则关闭加载窗并返回 false。
        /// </summary>
        public static bool 显示并等待就绪(int 超时毫秒)
        {
            显示();
            Task<bool> 待完成;
            lock (同步锁)
            {
                // Read under the lock because another thread calling 显示 may replace the field.
                待完成 = 窗口显示结果?.Task;
            }

            if (待完成 == null)
                return false;
            // On timeout the window is closed so it cannot appear late after the caller has given
            // up.
            if (!待完成.Wait(超时毫秒))
            {
                关闭();
                return false;
            }
            // False when the close flag was set before showing finished or the form was not
            // Visible after Show.
            return 待完成.Result;
        }

        public static void 关闭()
        {
            启动加载窗口 待关闭窗口;
            lock (同步锁)
            {
                // The flag is set even when the form does not exist yet, so 运行窗口 sees it at its
                // next check and exits.
                已请求关闭 = true;
                待关闭窗口 = 加载窗体;
            }

            if (待关闭窗口 == null)
            {
                return;
            }

            // The form can be disposed between the check and BeginInvoke; those exceptions are
            // swallowed because the window is then already gone.
            try
            {
                // Without a handle BeginInvoke cannot post; 运行窗口 creates the handle before
                // publishing the form, so this is rare.
                if (待关闭窗口.IsDisposed || !待关闭窗口.IsHandleCreated)
                {
                    return;
                }

                // Close must run on the window's own thread; BeginInvoke keeps the caller from
                // blocking on it.
                待关闭窗口.BeginInvoke(new Action(() =>
                {
                    if (!待关闭窗口.IsDisposed)
                    {
                        待关闭窗口.Close();
                    }
                }));
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        private static void 运行窗口()
        {
            启动加载窗口 窗体 = null;
            try
            {
                窗体 = new 启动加载窗口();
                using (var 消息上下文 = new ApplicationContext())
                {
                    // Closing the form ends the message loop that Application.Run pumps below.
                    窗体.FormClosed += (_, __) => 消息上下文.ExitThread();
                    // Forces handle creation before the form is published, so 关闭 can BeginInvoke
                    // on it.
                    _ = 窗体.Handle;

                    lock (同步锁)
                    {
                        加载窗体 = 窗体;
                        if (已请求关闭)
                        {
                            窗口显示结果.TrySetResult(false);
                            // Returning here still disposes the context, and the finally block
                            // disposes the form and clears the fields.
                            return;
                        }
                    }

                    窗体.Show();

                    bool 显示完成前已请求关闭;
                    // Second check catches a close request that arrived while Show was running.
                    lock (同步锁)
                    {
                        显示完成前已请求关闭 = 已请求关闭;
                        if (显示完成前已请求关闭)
                        {
                            窗口显示结果.TrySetResult(false);
                        }
                        else
                        {
                            窗口显示结果.TrySetResult(窗体.Visible);
                        }
                    }

                    if (显示完成前已请求关闭)
                    {
                        窗体.Close();
                        return;
                    }
                    // Pumps messages, including posted Close calls, until FormClosed calls
                    // ExitThread.
                    Application.Run(消息上下文);
                }
            }
            catch
            {
                窗口显示结果?.TrySetResult(false);
            }
            finally
            {
                // TrySetResult does nothing if a result is already set, so this only ensures
                // waiters are released on every exit path.
                窗口显示结果?.TrySetResult(false);
                try
                {
                    窗体?.Dispose();
                }
                catch
                {
                }

                lock (同步锁)
                {
                    // Only clears the field if it still holds this thread's form.
                    if (ReferenceEquals(加载窗体, 窗体))
                    {
                        加载窗体 = null;
                    }

                    // Clearing this lets a later 显示 call start a fresh thread.
                    窗口线程 = null;
                }
            }
        }

        /// <summary>
        /// Splash form shown by the thread above: dark background, a centered yellow prompt with
        /// cycling dots, no border, no taskbar entry.
        /// </summary>
        private sealed class 启动加载窗口 : Form
        {
            private const int WsExNoActivate = 0x08000000;
            private const int WsExToolWindow = 0x80;

            /// <summary>
            /// Frames are appended to the prompt, cycling from no dot to three dots.
            /// </summary>
            private static readonly string[] 动画帧 = { "", ".", "..", "..." };
            private const string 提示文字 = "软件正在启动中，请稍等";

            private readonly Label 提示标签;
            private readonly Font 提示字体;
            private readonly System.Windows.Forms.Timer 动画计时器;
            private int 当前动画帧;

            public 启动加载窗口()
            {
                提示字体 = new Font(
                    SystemFonts.MessageBoxFont.FontFamily,
                    24f,
                    FontStyle.Bold);
                // Measured with the longest frame so every frame fits.
                Size 提示尺寸 = TextRenderer.MeasureText(
                    提示文字 + 动画帧[动画帧.Length - 1],
                    提示字体,
                    Size.Empty,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

                AutoScaleMode = AutoScaleMode.None;
                BackColor = Color.FromArgb(0x01, 0x3C, 0x4C);
                // Width adds one text height as side margin and height is 1.5 text heights, each
                // with a floor; e.g. text 400×40 gives max(460,440)=460 by max(108,60)=108.
                ClientSize = new Size(
                    Math.Max(460, 提示尺寸.Width + 提示尺寸.Height),
                    Math.Max(108, 提示尺寸.Height + 提示尺寸.Height / 2));
                FormBorderStyle = FormBorderStyle.None;
                ShowIcon = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;

                // Centered manually on the primary screen's working area.
                Rectangle 工作区 = Screen.PrimaryScreen.WorkingArea;
                Location = new Point(
                    工作区.Left + (工作区.Width - Width) / 2,
                    工作区.Top + (工作区.Height - Height) / 2);

                Text = "收钱快报";

                // AutoSize with MinimumSize equal to the client area plus MiddleCenter keeps the
                // text centered across the whole window.
                提示标签 = new Label
                {
                    AutoSize = true,
                    MinimumSize = ClientSize,
                    Location = Point.Empty,
                    Font = 提示字体,
                    ForeColor = Color.FromArgb(0xFF, 0xC9, 0x0E),
                    Text = 提示文字,
                    TextAlign = ContentAlignment.MiddleCenter,
                };
                Controls.Add(提示标签);

                动画计时器 = new System.Windows.Forms.Timer();
                // Every 500 ms the label advances one frame.
                动画计时器.Interval = 500;
                动画计时器.Tick += 更新动画;
            }

            protected override bool ShowWithoutActivation
            {
                get { return true; }
            }

            protected override void OnShown(EventArgs e)
            {
                base.OnShown(e);
                // Animation starts only once the form has been shown.
                动画计时器.Start();
            }

            private void 更新动画(object sender, EventArgs e)
            {
                // Wraps modulo 4: 0→1→2→3→0.
                当前动画帧 = (当前动画帧 + 1) % 动画帧.Length;
                提示标签.Text = 提示文字 + 动画帧[当前动画帧];
            }

            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                动画计时器.Stop();
                base.OnFormClosed(e);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    动画计时器.Dispose();
                    提示字体.Dispose();
                }
                base.Dispose(disposing);
            }

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams 参数 = base.CreateParams;
                    // WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW keep the splash from taking focus and
                    // from appearing in Alt+Tab.
                    参数.ExStyle |= WsExNoActivate | WsExToolWindow;
                    return 参数;
                }
            }
        }
    }
}
