/*
 * Holds one process-wide repository; the getter copies the field to a local before the null check,
 * and setting null makes later reads throw again.
 */
using System;

namespace 用户设置存储
{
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
