/*
 * Exception raised by the serializers, together with the error code strings they pass to it, each
 * made of a six-digit number, a dollar sign and a name. The constructors hand the code, optional
 * parameters and an optional inner exception to VALRELIORuntimeException. ErrorCodePrefix gives
 * the base class a fixed prefix.
 */
using VALRELIO.Runtime.Common;
using System;
using VALRELIO.Runtime.Core;

namespace VALRELIO.Runtime.Serialization
{
    public class SerializationException : VALRELIORuntimeException
    {
        /// <summary>
        /// Returned by ErrorCodePrefix for every instance.
        /// </summary>
        private const string PREFIX = "DIRECT";

        protected override string ErrorCodePrefix
        {
            get
            {
                return PREFIX;
            }
        }

        /// <summary>
        /// Passes a null parameter array to the base.
        /// </summary>
        public SerializationException(string errorCode) : base(errorCode, null)
        {
        }

        /// <summary>
        /// One or more extra arguments, such as a type name, are collected into the parameter
        /// array.
        /// </summary>
        public SerializationException(string errorCode, params object[] parameters)
            : base(errorCode, parameters)
        {
        }

        public SerializationException(Exception innerException, string errorCode) : base(innerException, errorCode, null)
        {
        }

        /// <summary>
        /// A call such as (null, code, name) binds here rather than to the string-first overload,
        /// since code matches string exactly. The inner exception is then null.
        /// </summary>
        public SerializationException(Exception innerException, string errorCode, params object[] parameters)
            : base(innerException, errorCode, parameters)
        {
        }
    }

    /// <summary>
    /// 错误码
    /// </summary>
    public static class SerializationErrorCode
    {
        /// <summary>
        /// 000001:Json对象转为类型对象失败
        /// </summary>
        public const string JSON_DESERIALIZE_FAILURE = "000001$JSON_DESERIALIZE_FAILURE";

        /// <summary>
        /// 000002:节点属性中没有指定实体类型
        /// </summary>
        public const string NOT_FOUNDENTITYNAME_ATTRIBUTE = "000002$NOT_FOUNDENTITYNAME_ATTRIBUTE";

        /// <summary>
        /// 000003:类型对象转为Json对象失败
        /// </summary>
        public const string JSON_SERIALIZE_FAILURE = "000003$JSON_SERIALIZE_FAILURE"; 

        /// <summary>
        /// 000004:Xml数据转为类型对象失败
        /// </summary>
        public const string XML_DESERIALIZE_FAILURE = "000004$XML_DESERIALIZE_FAILURE";
        
        /// <summary>
        /// 000005:将string转为JSON时失败
        /// </summary>
        public const string STRING_PARSE_JSON_FAILURE = "000005$STRING_PARSE_JSON_FAILURE";

        /// <summary>
        /// 000006:多语种属性值格式错误
        /// </summary>
        public const string MULTILANGUAGE_VALUE_IS_ERROR = "000006$MULTILANGUAGE_VALUE_IS_ERROR";

        /// <summary>
        /// 000007:对象值不是对象类型，但转换的目标类型是对象类型，无法转换
        /// </summary>
        public const string VALUE_IS_NOT_A_OBJECT = "000007$VALUE_IS_NOT_A_OBJECT";

        /// <summary>
        /// 000008:反序列化对象时属性节点类型错误
        /// </summary>
        public static string DESERIALIZER_PROPERTY_IS_ERROT = "000008$DESERIALIZER_PROPERTY_IS_ERROT";

        /// <summary>
        /// 000009:反序列化DataDict类型时，对象没有Add方法
        /// </summary>
        public static string CLASS_MUST_HAVE_ADD_METHOD = "000009$CLASS_MUST_HAVE_ADD_METHOD";
    }
}
