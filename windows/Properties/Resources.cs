/*
 * Each read of the icon property opens the embedded .ico manifest resource, builds a new Icon from
 * it and disposes the stream.
 */
using System.Drawing;
using System.IO;

namespace windows.Properties
{
    /// <summary>
    /// 程序集内嵌的资源。
    /// </summary>
    internal static class Resources
    {
        internal static Icon favicon_201802230234064
        {
            get
            {
                using (Stream 图标 = typeof(Resources).Assembly.GetManifestResourceStream("windows.Properties.favicon_201802230234064.ico"))
                {
                    return new Icon(图标);
                }
            }
        }
    }
}
