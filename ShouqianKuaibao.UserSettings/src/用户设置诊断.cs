/*
 * Formats one Trace line as 用户设置[stage] event plus optional fields; 记录异常 appends the exception's
 * full type name and message after the fields, separated by a semicolon.
 */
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
}
