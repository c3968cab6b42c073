/*
 * Logs stage-tagged events, optionally with an exception and a free-form field string.
 */
using System;

namespace 用户设置存储
{
    public interface I用户设置诊断日志
    {
        void 记录(string 阶段, string 事件名称, string 字段);
        void 记录异常(string 阶段, string 事件名称, Exception 异常, string 字段);
    }
}
