/*
 * A form base class that sets icon and font from the theme and keeps one static queue of deferred
 * actions, shared by every window, which 空闲 drains one action per call in queue order. Activation,
 * message 161 and 激活窗口 all call 检查遮挡, which marks the window active and queues a delayed check
 * that sets TopMost from IsOverlapped or from 置顶. Deactivation clears the mark, which cancels a
 * pending check, and restores TopMost to 置顶.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Collections.Generic;

namespace 收钱快报
{
    // 一个包含 更多功能 的窗口
    public class 收钱快报窗口类 : 基础窗口类
    {
        public 收钱快报窗口类()
        {
            base.Icon = windows.Properties.Resources.favicon_201802230234064;
            base.Font = 主题.字体;
        }

        public Boolean isActivated;
        private static List<Action> 空闲事情s = new List<Action>();

        public static void 添加唯一空闲执行(Action a)
        {
            if (空闲事情s.Count > 0)
            {
                // An action with the same method and target as a queued one replaces it in place,
                // so a repeat keeps the earlier queue position instead of adding a second entry.
                int i = 空闲事情s.FindIndex((A) => A.Method == a.Method && A.Target == a.Target);
                if (i >= 0)
                {
                    空闲事情s[i] = a;
                    return;
                }
            }
            空闲事情s.Add(a);
        }

        public static void 空闲(object sender, EventArgs e)
        {   
            if (空闲事情s.Count == 0) return;
            // Only the head runs per call, and it is removed before running so that an exception
            // from it, which is discarded, does not leave it queued.
            Action a = 空闲事情s[0];
            空闲事情s.RemoveAt(0);
            try
            {
                a();
            }
            catch (Exception)
            {
            }
        }



        [DesignOnly(true)]
        public new Icon Icon
        {
            get { return base.Icon; }
        }

        [DesignOnly(true)]
        public new Font Font
        {
            get { return base.Font; }
        }

        public new void 激活窗口()
        {
            base.激活窗口();
            检查遮挡();
        }

        protected override void OnActivated(EventArgs e)
        {
            // For a dialog, focus goes to 当前窗口 and neither the overlap check nor base activation
            // handling runs.
            if (isDialog && !当前窗口.IsDisposed)
            {
                当前窗口.Focus();
                return;
            }
            检查遮挡();
            base.OnActivated(e);
        }

        private void 检查遮挡()
        {
            isActivated = true;
            // Topmost, dialog and hidden windows skip the check, though isActivated is still set
            // above.
            if (TopMost || this.isDialog || !this.Visible) return;
            添加唯一空闲执行(() =>
            {
                try
                {
                    // The delay lets activation settle; a deactivation meanwhile clears isActivated
                    // and cancels the raise.
                    延时(150);
                    if (this.IsDisposed || !this.isActivated) return;
                    // An overlapped window is raised to topmost; otherwise TopMost falls back to
                    // the 置顶 setting.
                    if (IsOverlapped(this)) TopMost = true;
                    else TopMost = 置顶;
                }
                catch (InvalidOperationException)
                {}
            });
        }

        public Boolean 置顶 { get; set; }
        protected override void OnDeactivate(EventArgs e) // 显示置顶
        {
            base.OnDeactivate(e);
            isActivated = false;
            // TopMost is left unchanged when the owner is topmost or this window is a dialog.
            if (Owner != null && Owner.TopMost) return;
            if (isDialog) return;
            TopMost = 置顶;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 161)
            {
                检查遮挡();
            }
            base.WndProc(ref m);
        }

    }
}
