/*
 * Form that reports a fatal error: title, bold red conclusion, a handling hint, the full error in
 * a read-only monospace box, and buttons to copy the error or close. Copying goes through a
 * delegate; the public constructor uses 默认写入剪贴板, which writes to the Windows clipboard with up to
 * three attempts. After a successful copy the button reads "已复制" until a two-second timer resets
 * it, and a failure shows the exception message in the status label.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace 收钱快报
{
    internal sealed class 致命错误窗口 : Form
    {
        private readonly 致命错误显示内容 内容;
        /// <summary>
        /// Called by 复制错误 with 内容.复制文本.
        /// </summary>
        private readonly Action<string> 写入剪贴板;
        private readonly Button 复制按钮;
        private readonly Label 状态标签;
        private readonly Timer 复制状态计时器;

        public 致命错误窗口(致命错误显示内容 内容)
            : this(内容, 默认写入剪贴板)
        {
        }

        /// <summary>
        /// Throws ArgumentNullException when either argument is null.
        /// </summary>
        internal 致命错误窗口(致命错误显示内容 内容, Action<string> 写入剪贴板)
        {
            if (内容 == null)
                throw new ArgumentNullException(nameof(内容));
            if (写入剪贴板 == null)
                throw new ArgumentNullException(nameof(写入剪贴板));

            this.内容 = 内容;
            this.写入剪贴板 = 写入剪贴板;

            Text = 内容.标题;
            Name = "致命错误窗口";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = SystemFonts.MessageBoxFont;
            BackColor = Color.White;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = true;
            // Falls back to a 1024×768 area when there is no primary screen.
            Rectangle 工作区 = Screen.PrimaryScreen == null
                ? new Rectangle(0, 0, 1024, 768)
                : Screen.PrimaryScreen.WorkingArea;
            // Working area minus 48 is clamped into [460,820] by [360,600]; e.g. 1366×728 gives
            // 820×600, while a tiny screen still gets 460×360.
            ClientSize = new Size(
                Math.Max(460, Math.Min(820, 工作区.Width - 48)),
                Math.Max(360, Math.Min(600, 工作区.Height - 48)));
            // Uses the outer Width and Height, capped at 640×440, so the minimum never exceeds the
            // initial size.
            MinimumSize = new Size(
                Math.Min(640, Width),
                Math.Min(440, Height));

            var 布局 = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20),
                ColumnCount = 1,
                RowCount = 5,
                BackColor = Color.White,
            };
            布局.ColumnStyles.Add(new ColumnStyle(
                SizeType.Percent, 100f));
            布局.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            布局.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            布局.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Row 3, holding the error text box, takes all height the auto-sized rows leave.
            布局.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            布局.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var 结论标签 = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Font = new Font(Font, FontStyle.Bold),
                ForeColor = Color.FromArgb(166, 35, 35),
                Text = 内容.错误结论,
            };
            var 提示标签 = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Margin = new Padding(0, 10, 0, 14),
                Text = 内容.处理提示,
            };
            var 详细标题 = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 6),
                Text = "完整错误信息",
            };
            var 错误文本框 = new TextBox
            {
                Name = "完整错误文本框",
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                WordWrap = false,
                ScrollBars = ScrollBars.Both,
                Text = 内容.完整错误,
                BackColor = Color.White,
                Font = new Font(FontFamily.GenericMonospace, 9f),
            };
            var 按钮区 = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                Margin = new Padding(0, 14, 0, 0),
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
            };
            var 关闭按钮 = new Button
            {
                Name = "关闭软件按钮",
                Text = "关闭软件",
                AutoSize = true,
                DialogResult = DialogResult.OK,
            };
            复制按钮 = new Button
            {
                Name = "复制错误按钮",
                Text = "复制错误",
                AutoSize = true,
            };
            状态标签 = new Label
            {
                AutoSize = true,
                Padding = new Padding(0, 7, 8, 0),
            };
            复制状态计时器 = new Timer
            {
                Interval = 2000,
            };
            复制状态计时器.Tick += 重置复制状态;
            复制按钮.Click += 复制错误;

            按钮区.Controls.Add(关闭按钮);
            按钮区.Controls.Add(复制按钮);
            按钮区.Controls.Add(状态标签);
            布局.Controls.Add(结论标签, 0, 0);
            布局.Controls.Add(提示标签, 0, 1);
            布局.Controls.Add(详细标题, 0, 2);
            布局.Controls.Add(错误文本框, 0, 3);
            布局.Controls.Add(按钮区, 0, 4);
            Controls.Add(布局);
            // Enter copies the error; Esc triggers the close button.
            AcceptButton = 复制按钮;
            CancelButton = 关闭按钮;
        }

        private void 复制错误(object sender, EventArgs e)
        {
            try
            {
                写入剪贴板(内容.复制文本);
                复制按钮.Text = "已复制";
                状态标签.Text = string.Empty;
                // Stop then Start restarts the two-second countdown on repeated clicks.
                复制状态计时器.Stop();
                复制状态计时器.Start();
            }
            catch (Exception 异常)
            {
                // Any exception from the writer, including one thrown after the retries, lands
                // here.
                复制按钮.Text = "复制错误";
                状态标签.ForeColor = Color.FromArgb(166, 35, 35);
                状态标签.Text = "复制失败：" + 异常.Message;
            }
        }

        private void 重置复制状态(object sender, EventArgs e)
        {
            // Stopped on the first tick, so the reset runs once per copy.
            复制状态计时器.Stop();
            复制按钮.Text = "复制错误";
        }

        private static void 默认写入剪贴板(string 文本)
        {
            写入剪贴板并重试(
                文本,
                Clipboard.SetText,
                Thread.Sleep);
        }

        /// <summary>
        /// Tries up to three times; an ExternalException on attempts 1 and 2 waits 50 ms and
        /// retries, the third attempt's exception propagates, and any other exception type
        /// propagates at once.
        /// </summary>
        internal static void 写入剪贴板并重试(
            string 文本,
            Action<string> 写入一次,
            Action<int> 等待)
        {
            if (写入一次 == null)
                throw new ArgumentNullException(nameof(写入一次));
            if (等待 == null)
                throw new ArgumentNullException(nameof(等待));

            for (int 尝试次数 = 1; 尝试次数 <= 3; 尝试次数++)
            {
                try
                {
                    写入一次(文本);
                    return;
                }
                catch (ExternalException)
                    when (尝试次数 < 3)
                {
                    等待(50);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is not in Controls, so it is disposed here; the controls are disposed
                // by the base form.
                复制状态计时器.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
