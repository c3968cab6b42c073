/*
 * Picks the colour scheme a user gets: "free" is possible only for a non-blank brand id other than
 * "default" (in any letter case) whose brand flag allows it.
 */
using System;

namespace 收钱快报
{
    /// <summary>品牌身份决定收费皮肤的可用范围。</summary>
    public static class 品牌皮肤策略
    {
        public const string 默认品牌编号 = "default";
        public const string 默认品牌名称 = "收钱快报";

        public static bool 允许免费皮肤(string 品牌编号, bool 品牌允许免费皮肤)
        {
            return !string.IsNullOrWhiteSpace(品牌编号)
                && !string.Equals(品牌编号.Trim(), 默认品牌编号, StringComparison.OrdinalIgnoreCase)
                && 品牌允许免费皮肤;
        }

        public static string 取有效配色编号(string 品牌编号, bool 品牌允许免费皮肤, string 请求编号, bool 免费用户)
        {
            var allowed = 允许免费皮肤(品牌编号, 品牌允许免费皮肤);
            if (免费用户) return allowed ? "free" : "classic";
            // Free users are forced to "free" or "classic". Paying users keep their request unless
            // it is "free" on a brand that disallows it, e.g. the default brand asking for "free"
            // gets "classic".
            return 请求编号 == "free" && !allowed ? "classic" : 请求编号;
        }
    }
}
