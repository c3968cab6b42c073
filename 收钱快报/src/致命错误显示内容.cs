/*
 * Wraps an exception's message and full ToString output with a fixed title and hint text.
 */
using System;

namespace 收钱快报
{
    /// <summary>
    /// 致命错误窗口显示的内容，由启动时的异常生成。
    /// </summary>
    internal sealed class 致命错误显示内容
    {
        public 致命错误显示内容(Exception 异常)
        {
            标题 = "收钱快报无法启动";
            错误结论 = 异常.Message;
            处理提示 = "请点击“复制错误”，把完整错误信息发送给维护人员。";
            完整错误 = 异常.ToString();
            // The copied text is the title, the message, a blank line, then the full exception
            // text.
            复制文本 = 标题 + Environment.NewLine + 错误结论 + Environment.NewLine + Environment.NewLine + 完整错误;
        }

        public string 标题 { get; }
        public string 错误结论 { get; }
        public string 处理提示 { get; }
        public string 完整错误 { get; }
        public string 复制文本 { get; }
    }
}
