using System;
using System.Diagnostics;

namespace 用户设置存储
{
    /// <summary>
    /// 用户设置的诊断日志，写入 Trace。
    /// </summary>
    public static class 用户设置诊断
    {
        public static void 记录(string 阶段, string 事件名称, string 字段)
        {
            Trace.WriteLine("用户设置[" + 阶段 + "] " + 事件名称 + (string.IsNullOrEmpty(字段) ? "" : " " + 字段));
        }

        public static void 记录异常(string 阶段, string 事件名称, Exception 异常, string 字段)
        {
            记录(阶段, 事件名称, 字段 + (异常 == null ? "" : ";异常=" + 异常.GetType().FullName + ":" + 异常.Message));
        }
    }

    /// <summary>
    /// 程序启动时设置正在使用的用户设置仓库；设置之前读取会抛出异常。
    /// </summary>
    public static class 用户设置存储上下文
    {
        private static I用户设置仓库 仓库;

        public static I用户设置仓库 当前仓库
        {
            get
            {
                I用户设置仓库 当前 = 仓库;
                if (当前 == null)
                    throw new InvalidOperationException("用户设置仓库尚未设置");
                return 当前;
            }
            set { 仓库 = value; }
        }
    }
}
