/*
 * Fixed theme values: a white background, a fixed RGB border colour, and the system message-box
 * font read on each access.
 */
using System.Drawing;

namespace 收钱快报
{
    /// <summary>
    /// 窗口与布局框共用的配色和字体。
    /// </summary>
    public static class 主题
    {
        public static Color BackColor { get { return Color.White; } }
        public static Color 边框颜色 { get { return Color.FromArgb(0x01, 0x3C, 0x4C); } }
        public static Font 字体 { get { return SystemFonts.MessageBoxFont; } }
    }
}
