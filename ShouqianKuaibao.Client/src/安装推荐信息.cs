/*
 * Reads a referrer code from the square brackets in an install folder name and checks a
 * maintenance phone number. Each method returns an empty string when its input fails a check,
 * never null.
 */
using System;
using System.Text.RegularExpressions;

namespace 收钱快报
{
    /// <summary>Inno附属安装目录名称沿用的历史推荐人协议：[推荐人]在二者之间。</summary>
    public static class 安装推荐信息
    {
        public static string 规范化推荐人(string 值)
        {
            值 = (值 ?? "").Trim();
            // Accepts 3 to 64 characters, each an ASCII letter, digit, '_' or '-'. Anything else
            // yields "".
            if (值.Length < 3 || 值.Length > 64) return "";
            foreach (var ch in 值)
            {
                if ((ch < '0' || ch > '9') && (ch < 'a' || ch > 'z') && (ch < 'A' || ch > 'Z') && ch != '_' && ch != '-')
                    return "";
            }
            return 值;
        }

        public static string 解析推荐人(string 安装路径)
        {
            if (string.IsNullOrWhiteSpace(安装路径)) return "";
            try
            {
                // Surrounding quotes are stripped and percent-escapes decoded before the folder
                // name is taken; a malformed escape ('%' without two hex digits) yields no referrer.
                if (Regex.IsMatch(安装路径, "%(?![0-9A-Fa-f]{2})")) return "";
                安装路径 = Uri.UnescapeDataString(安装路径.Trim().Trim('"'));
            }
            catch (UriFormatException)
            {
                return "";
            }
            // When there is no separator, LastIndexOfAny returns -1, so the +1 starts at 0 and the
            // whole string is taken as the folder name.
            var 目录名 = 安装路径.Substring(安装路径.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            var 左 = 目录名.IndexOf('[');
            var 右 = 目录名.IndexOf(']');
            // Requires exactly one '[' and one ']', with ']' after '['. "App[ab_1]" gives "ab_1",
            // while "App[[x]]" and "App]x[" give "".
            if (左 < 0 || 右 <= 左 || 目录名.IndexOf('[', 左 + 1) >= 0 || 目录名.IndexOf(']', 右 + 1) >= 0)
                return "";
            return 规范化推荐人(目录名.Substring(左 + 1, 右 - 左 - 1));
        }

        /// <summary>老电脑缺少Inno附属安装身份参数时，用启动器完整路径补回维护手机号。</summary>
        public static string 取维护手机号(string 值)
        {
            值 = (值 ?? "").Trim();
            // Accepts 11 ASCII digits starting with '1' whose second digit is 3–9, and rejects one
            // fixed number. For example, "13812345678" passes and "12812345678" fails.
            if (值.Length != 11 || 值[0] != '1' || 值[1] < '3' || 值[1] > '9' || 值 == "13900000000")
                return "";
            for (var i = 2; i < 值.Length; i++)
                if (值[i] < '0' || 值[i] > '9') return "";
            return 值;
        }

        /// <summary>维护手机号为空才补上安装号码，避免旧路径覆盖设备当前维护手机号。</summary>
        public static string 补齐维护手机号(string 当前号码, string 安装号码)
        {
            return string.IsNullOrWhiteSpace(当前号码) ? 取维护手机号(安装号码) : 当前号码;
        }
    }
}
