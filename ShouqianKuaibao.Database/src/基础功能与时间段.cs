/*
 * Gathers static helpers for registry values under the current user, byte-array comparison and
 * search, and JPEG conversion of images, plus a date-range type. The registry helpers open a
 * subkey on each call, dispose it, and turn failures into an empty string, null or false instead
 * of throwing. The byte helpers share the pointer compare 等于(start), which the containment checks
 * call at candidate offsets. 时间段 turns a period name or enum value, taken relative to a supplied
 * current time, into a Min/Max pair.
 */
using System;

using System.Drawing;
using System.Drawing.Imaging;

using System.IO;


using Microsoft.Win32;

static public class 基础功能
{
    /// <summary>
    /// Joins the string stored at 路径/文件夹名 under k with 软件名; when that value is missing the folder
    /// part is "", so Path.Combine returns 软件名 alone.
    /// </summary>
    static public string 注册项取软件路径(RegistryKey k, string 路径, string 文件夹名, string 软件名)
    {
        return Path.Combine(取注册项值(k, 路径, 文件夹名), 软件名);
    }

    static public string 读注册项值(string 项, string 名)
    {
        return 取注册项值(Registry.CurrentUser, 项, 名);
    }

    static public bool 写注册项值(string 项, string 名, object value)
    {
        return 写注册项值(Registry.CurrentUser, 项, 名, value);
    }

    static public bool 写注册项值(RegistryKey k, string 项, string 名, object value)
    {
        // Opens writable first and creates the subkey only when it does not exist, so the values
        // already under it are kept.
        RegistryKey key = k.OpenSubKey(项, true);
        if (key == null)
            key = k.CreateSubKey(项, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.None);

        using (key)
        {
            try
            {
                // Returns true only if SetValue succeeds; its exceptions are swallowed and give
                // false.
                key.SetValue(名, value); return true;
            }
            catch (Exception) { }
        }
        return false;
    }

    static public string 取注册项值(RegistryKey k, string 项, string 名)
    {
        // When the subkey exists but the value is absent, GetValue returns null and ToString
        // throws, which the catch turns into "".
        using (RegistryKey key = k.OpenSubKey(项, false))
        {
            try
            {
                if (key == null) return "";

                return key.GetValue(名).ToString();
            }
            catch { }
        }
        return "";
    }

    /// <summary>
    /// Unlike 取注册项值, returns the raw stored object rather than a string; a missing subkey leaves
    /// key null, and the resulting exception yields null.
    /// </summary>
    static public object 取注册项(string 项, string 名)
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(项, false))
            {
                return key.GetValue(名);
            }
        }
        catch (Exception) { }
        return null;
    }


    static public void 删除注册项值(string 项, string 名)
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(项, true))
        {
            try
            {
                if (key == null) return;

                // DeleteValue throws when the name does not exist, so the catch makes deleting a
                // missing value a no-op.
                key.DeleteValue(名);
            }
            catch { }
        }
    }

    /// <summary>
    /// Compares in 4-byte native integers, so the sign follows the integer difference of the first
    /// unequal chunk, not byte-by-byte order. Null sorts before non-null, and a shorter array
    /// before a longer one.
    /// </summary>
    unsafe static public int 比较(byte[] bs1, byte[] bs2)
    {
        if (bs1 == null)
        {
            if (bs2 == null) return 0;
            else return -1;
        }
        else
        {
            if (bs2 == null) return 1;
            else if (bs1.Length != bs2.Length || bs1.Length == 0) return bs1.Length - bs2.Length;
            else
            {
                // fixed pins both arrays so the short and int reads below can reinterpret raw
                // bytes; those reads follow the machine's byte order.
                fixed (byte* p1 = bs1, p2 = bs2)
                {
                    if (bs1.Length < 4)
                    {
                        int m = bs1.Length % 4;
                        if (m == 1) return *p1 - *p2;
                        else if (m == 2) return *(short*)p1 - *(short*)p2;
                        else
                        {
                            int A = *(short*)p1 - *(short*)p2;
                            if (A != 0) return A;
                            else return p1[2] - p2[2];
                        }
                    }
                    else
                    {
                        for (int i = bs1.Length % 4; i < bs1.Length; i += 4)
                        {
                            int B = *(int*)(p1 + i) - *(int*)(p2 + i);
                            if (B != 0) return B;
                        }
                        return *(int*)p1 - *(int*)p2;
                    }
                }
            }
        }
    }

    static private bool 包含检查(byte[] bs1, byte[] bs2)
    {
        if (bs1 == null || bs2 == null) return false;
        else if (bs1.Length == 0) return false;
        else if (bs1.Length < bs2.Length) return false;

        return true;
    }

    /// <summary>
    /// bs2[0] is read as a quick filter before the full compare; an empty bs2 is contained in any
    /// non-empty bs1.
    /// </summary>
    static public bool 包含(this byte[] bs1, byte[] bs2)
    {
        if (bs1 == null || bs2 == null) return false;
        else if (bs1.Length == 0) return false;
        else if (bs1.Length < bs2.Length) return false;
        else if (bs2.Length == 0) return true;
        byte b0 = bs2[0];
        // max is the last start offset where bs2 still fits; e.g. bs1 {1,2,3,4} and bs2 {3,4} give
        // max = 2, and at i = 2 the first byte 3 matches and 等于 confirms.
        int max = bs1.Length - bs2.Length;
        for (int i = 0; i <= max; i++)
        {
            if (bs1[i] == b0)
                if (bs1.等于(i, bs2))
                    return true;
        }
        return false;
    }
    /// <summary>
    /// Tests whether bs1 ends with bs2 by comparing at offset Length - bs2.Length; an empty bs2
    /// matches any non-empty bs1.
    /// </summary>
    static public bool End包含(this byte[] bs1, byte[] bs2)
    {
        if (bs1 == null || bs2 == null) return false;
        else if (bs1.Length == 0) return false;
        else if (bs1.Length < bs2.Length) return false;
        return bs1.等于(bs1.Length - bs2.Length, bs2);
    }
    /// <summary>
    /// Tests whether bs1 starts with bs2, behind the same null, empty and length guards as 包含.
    /// </summary>
    static public bool Start包含(this byte[] bs1, byte[] bs2)
    {
        if (bs1 == null || bs2 == null) return false;
        else if (bs1.Length == 0) return false;
        else if (bs1.Length < bs2.Length) return false;
        return bs1.等于(0, bs2);
    }
    static public bool 等于(this byte[] bs1, byte[] bs2)
    {
        // The same reference, including two nulls, is equal without reading; equal-length
        // non-empty arrays go to the offset compare at 0.
        if (bs1 == bs2) return true;
        else if (bs1 == null || bs2 == null) return false;
        if (bs1.Length != bs2.Length) return false;
        else if (bs1.Length == 0) return true;
        return bs1.等于(0, bs2);
    }
    /// <summary>
    /// Compares bs2.Length bytes of bs1 starting at start. The caller must ensure that many bytes
    /// remain. An empty bs2 is equal at any start.
    /// </summary>
    unsafe static public bool 等于(this byte[] bs1, int start, byte[] bs2)
    {
        int v1 = bs2.Length;
        if (v1 == 0) return true;
        // &bs1[start] throws IndexOutOfRangeException when start is not a valid index of bs1.
        fixed (byte* p1 = &bs1[start], p2 = bs2)
        {
            if (v1 < 4)
            {
                int m = v1 % 4;
                if (m == 1) return *p1 == *p2;
                else if (m == 2) return *(short*)p1 == *(short*)p2;
                else return (*(short*)p1 == *(short*)p2 && p1[2] == p2[2]);
            }
            else
            {
                // Steps back from the last full 4-byte chunk and finishes with the first chunk, so
                // lengths not divisible by 4 are covered by overlap: for 6 bytes, i = 2 compares
                // bytes 2–5, then the final compare covers bytes 0–3.
                for (int i = v1 - 4; i >= 0; i -= 4)
                    if (*(int*)(p1 + i) != *(int*)(p2 + i))
                        return false;
                return *(int*)p1 == *(int*)p2;
            }
        }
    }

    static public byte[] Bitmap2Bytes(Image bitmap)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            // Always re-encodes as JPEG, so the bytes are a lossy encoding whatever the source
            // format.
            bitmap.Save(ms, ImageFormat.Jpeg);//实质是复制的图片
            byte[] ss = new byte[ms.Length];
            // Save leaves the position at the end; seeking back to 0 is needed before Read can
            // fill ss.
            ms.Seek(0, SeekOrigin.Begin);
            ms.Read(ss, 0, Convert.ToInt32(ms.Length));
            return ss;
        }
    }

    static public Image Bytes2Bitmap(byte[] data)
    {
        try
        {
            // The stream is not disposed because GDI+ needs it readable for the Image's lifetime.
            // Null data or bytes that are not a decodable image give null.
            return Image.FromStream(new MemoryStream(data));
        }
        catch (Exception)
        { }
        return null;
    }

}

namespace 数据库
{
    public class 时间段
    {
        public enum 时间段枚举 { 全部, 今天, 昨天, 近日, 本周, 上周, 近一周, 本月, 上月, 本季度, 上季度, 本年, 去年 }

        /// <summary>
        /// For the named periods Max is the start of what follows (next day, week, month, quarter
        /// or year); for 近日 it is Now itself.
        /// </summary>
        public DateTime Min, Max;
        /// <summary>
        /// True only for ranges built from 全部.
        /// </summary>
        public bool IsAll { get { return Min == DateTime.MinValue && Max == DateTime.MaxValue; } }
        static public 时间段 FromString(DateTime Now, string 时间段名称)
        {
            时间段枚举 枚举值;
            // TryParse alone also accepts numeric text, while IsDefined with a string checks for
            // an exact, case-sensitive name, so only enum names pass; anything else returns null.
            if (!Enum.TryParse<时间段枚举>(时间段名称, out 枚举值) || !Enum.IsDefined(typeof(时间段枚举), 时间段名称))
                return null;

            return 时间段.From时间段枚举(Now, 枚举值);
        }
        static public 时间段 From时间段枚举(DateTime Now, 时间段.时间段枚举 时间段)
        {
            时间段 结果 = new 时间段();
            // The parameter 时间段 hides the class name, hence the fully qualified enum here.
            if (时间段 == 数据库.时间段.时间段枚举.全部)
            {
                结果.Min = DateTime.MinValue;
                结果.Max = DateTime.MaxValue;
            }
            else
            {
                // Date strips the time so the ranges start at midnight; only 近日 uses Now, giving
                // the 24 hours before it.
                DateTime d = Now.Date;
                switch (时间段)
                {
                    case 时间段枚举.今天:
                        结果.Min = d;
                        结果.Max = d.AddDays(1);
                        break;
                    case 时间段枚举.昨天:
                        结果.Min = d.AddDays(-1);
                        结果.Max = d;
                        break;
                    case 时间段枚举.近日:
                        结果.Min = Now.AddDays(-1);
                        结果.Max = Now;
                        break;
                    case 时间段枚举.本周:
                    case 时间段枚举.上周:
                        // (DayOfWeek + 6) % 7 is the days since Monday: Wednesday (3) gives 2 and
                        // Sunday (0) gives 6, so Sunday belongs to the week that began six days
                        // earlier.
                        DateTime w = d.AddDays(-(((int)d.DayOfWeek + 6) % 7));
                        if (时间段 == 时间段枚举.本周)
                        {
                            结果.Min = w;
                            结果.Max = w.AddDays(7);
                        }
                        else
                        {
                            结果.Min = w.AddDays(-7);
                            结果.Max = w;
                        }
                        break;
                    case 时间段枚举.近一周:
                        // Seven calendar days ending with today: the six before plus today up to
                        // tomorrow's midnight.
                        结果.Min = d.AddDays(-6);
                        结果.Max = d.AddDays(1);
                        break;
                    case 时间段枚举.本月:
                    case 时间段枚举.上月:
                    case 时间段枚举.本季度:
                    case 时间段枚举.上季度:
                    case 时间段枚举.本年:
                    case 时间段枚举.去年:
                        // First day of d's month; e.g. 17 May gives 1 May, so 本月 runs to 1 June
                        // and 上月 starts 1 April.
                        DateTime m = d.AddDays(1 - d.Day);
                        if (时间段 == 时间段枚举.本月)
                        {
                            结果.Min = m;
                            结果.Max = m.AddMonths(1);
                        }
                        else if (时间段 == 时间段枚举.上月)
                        {
                            结果.Min = m.AddMonths(-1);
                            结果.Max = m;
                        }
                        else if (时间段 == 时间段枚举.本季度 || 时间段 == 时间段枚举.上季度)
                        {
                            // Back to the quarter's first month: for May, (5 - 1) % 3 = 1 gives 1
                            // April, so 本季度 runs to 1 July and 上季度 starts 1 January.
                            DateTime season = m.AddMonths(-((d.Month - 1) % 3));

                            if (时间段 == 时间段枚举.本季度)
                            {
                                结果.Min = season;
                                结果.Max = season.AddMonths(3);
                            }
                            else
                            {
                                结果.Min = season.AddMonths(-3);
                                结果.Max = season;
                            }
                        }
                        else if (时间段 == 时间段枚举.本年 || 时间段 == 时间段枚举.去年)
                        {
                            // From the month's first day back to 1 January: for May, 1 - 5 = -4
                            // months.
                            DateTime y = m.AddMonths(1 - m.Month);
                            if (时间段 == 时间段枚举.本年)
                            {
                                结果.Min = y;
                                结果.Max = y.AddYears(1);
                            }
                            else
                            {
                                结果.Min = y.AddYears(-1);
                                结果.Max = y;
                            }
                        }
                        break;
                }
            }
            return 结果;
        }
    }
}
