using System;

namespace VALRELIO.Runtime.Serialization.Label
{
    /// <summary>
    /// 用于忽略某个类型的属性在Json反序列化中的属性
    /// </summary>
    public class SerializerIgnoreAttribute : Attribute
    {
    }
}
