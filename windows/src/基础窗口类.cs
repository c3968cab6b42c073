/*
 * Base form with helpers shared by the program's windows: bringing a window forward, finding its
 * modal owned form, testing overlap by other topmost forms, and a delay that keeps pumping
 * messages. The DC functions are plain user32 imports.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// 程序各窗口的基类：窗口 DC、激活、遮挡检查，以及不阻塞消息的延时。
/// </summary>
public class 基础窗口类 : Form
{
    [DllImport("user32.dll")]
    public static extern IntPtr GetWindowDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    /// <summary>
    /// 本窗口正在显示的模态窗口（其 Owner 是本窗口），没有时为 null。
    /// </summary>
    public Form 当前窗口
    {
        get { return OwnedForms.FirstOrDefault(窗口 => 窗口.Modal); }
    }

    public bool isDialog
    {
        get { return 当前窗口 != null; }
    }

    public void 激活窗口()
    {
        // A minimized window is restored first so it is visible once shown and activated.
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        Show();
        Activate();
    }

    /// <summary>
    /// 本程序另一个可见的置顶窗口是否与它重叠；窗口激活之后只有置顶窗口还能盖住它。
    /// </summary>
    public static bool IsOverlapped(Form 窗口)
    {
        return Application.OpenForms.Cast<Form>().Any(其他 => 其他 != 窗口 && 其他.Visible && 其他.TopMost
            && 其他.Bounds.IntersectsWith(窗口.Bounds));
    }

    /// <summary>
    /// 等待指定的毫秒数，其间照常处理窗口消息。
    /// </summary>
    public static void 延时(int 毫秒)
    {
        Stopwatch 计时 = Stopwatch.StartNew();
        // DoEvents inside the loop can run other handlers re-entrantly, and the 1 ms sleep keeps
        // the loop from spinning a core.
        while (计时.ElapsedMilliseconds < 毫秒)
        {
            Application.DoEvents();
            Thread.Sleep(1);
        }
    }
}
