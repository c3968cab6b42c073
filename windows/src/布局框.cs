/*
 * A flow layout panel that takes its back colour from 收钱快报.主题 at construction and draws its own
 * border. After normal message handling, a 重画自己 message makes it draw a one-pixel rectangle in the
 * theme's border colour around the whole window when BorderStyle is FixedSingle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

[DesignOnly(true)]
public class 布局框 : FlowLayoutPanel
{
    public const int 重画自己 = 0x000F;
    public 布局框()
    {
        base.BackColor = 收钱快报.主题.BackColor;
    }

    [DesignOnly(true)]
    public new Color BackColor
    {
        get
        {
            return base.BackColor;
        }
        set
        {
            base.BackColor = value;
        }
    }

    protected override void WndProc(ref Message m)
    {
        try
        {
            // Exceptions from the base handler are reported as WinForms reports a throwing window
            // procedure, so the border pass below still runs.
            base.WndProc(ref m);
        }
        catch (Exception e)
        {
            Application.OnThreadException(e);
        }
        // The border is drawn after the base handler has processed the message, so the panel's own
        // painting cannot cover it.
        if (m.Msg == 重画自己)
        {
            IntPtr hdc = 基础窗口类.GetWindowDC(m.HWnd);
            // If no device context is obtained, the method returns with nothing drawn and nothing
            // released.
            if (hdc == IntPtr.Zero) return;
            if (BorderStyle == BorderStyle.FixedSingle)
            {
                Pen pen = new Pen(收钱快报.主题.边框颜色, 1f);
                Graphics g = Graphics.FromHdc(hdc);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Width - 1 and Height - 1 keep the right and bottom edges inside the window; for
                // a 100 by 40 panel the rectangle spans pixels 0 to 99 and 0 to 39.
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                pen.Dispose();
                g.Dispose();
            }
            // The result is zeroed and the context released whether or not a border was drawn.
            m.Result = IntPtr.Zero;
            基础窗口类.ReleaseDC(m.HWnd, hdc);
        }
    }
}
