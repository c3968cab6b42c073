/*
 * Converts a settings property value to text and back, choosing XmlSerializer or the type's
 * invariant-culture TypeConverter by SerializeAs. Null maps to null both ways, and any other
 * conversion failure is wrapped in 设置序列化异常 naming the property.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;

namespace 用户设置存储
{
    public sealed class 设置序列化异常 : Exception
    {
        public 设置序列化异常(string 原因, Exception 内部异常)
            : base(原因, 内部异常)
        {
        }
    }

    /// <summary>
    /// 按属性的 SerializeAs 与 .NET 自带设置相同地转换：Xml 用 XmlSerializer，其余用类型的
    /// TypeConverter（固定区域性）。
    /// </summary>
    public sealed class 设置序列化器
    {
        public string 序列化(SettingsProperty 属性, object 值)
        {
            if (值 == null)
                return null;
            try
            {
                if (属性.SerializeAs == SettingsSerializeAs.Xml)
                {
                    using (StringWriter 输出 = new StringWriter())
                    {
                        new XmlSerializer(属性.PropertyType).Serialize(输出, 值);
                        return 输出.ToString();
                    }
                }
                // String values skip the converter; any other value goes through it, so an int 5
                // becomes "5".
                if (值 is string)
                    return (string)值;
                // Invariant culture makes the text independent of the user's locale, e.g. 1.5 is
                // written as 1.5 even where the decimal separator is a comma.
                return TypeDescriptor.GetConverter(属性.PropertyType).ConvertToInvariantString(值);
            }
            catch (Exception error)
            {
                throw new 设置序列化异常("设置无法序列化：" + 属性.Name, error);
            }
        }

        public object 反序列化(SettingsProperty 属性, string 文本)
        {
            if (文本 == null)
                return null;
            try
            {
                if (属性.SerializeAs == SettingsSerializeAs.Xml)
                {
                    using (StringReader 输入 = new StringReader(文本))
                        return new XmlSerializer(属性.PropertyType).Deserialize(输入);
                }
                // Checked by property type, the reading counterpart of the string shortcut in 序列化.
                if (属性.PropertyType == typeof(string))
                    return 文本;
                return TypeDescriptor.GetConverter(属性.PropertyType).ConvertFromInvariantString(文本);
            }
            catch (Exception error)
            {
                throw new 设置序列化异常("设置文本无法转换：" + 属性.Name, error);
            }
        }
    }
}
