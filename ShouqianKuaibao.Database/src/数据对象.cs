/*
 * Keeps child 数据对象 instances keyed by name; 获取子 returns null for every name.
 */
namespace 数据库
{
    using System;
    using System.Collections.Generic;

    public class 数据对象
    {
        private Dictionary<string, 数据对象> 子对象表 = new Dictionary<string, 数据对象>();
        private 数据对象 获取子(String 名称)
        {
            return null;
        }
    }
}
