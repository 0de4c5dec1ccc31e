/*
 * Holds the marker field names and the date text format shared by the JSON and XML serializers,
 * plus type tests used when choosing how to fill a target. DateFormat is one static value read by
 * both ConvertDateTimeToString and ConvertStringToDateTime, so setting it changes how every later
 * date is written and parsed.
 */
using VALRELIO.Runtime.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using VALRELIO.Runtime.Core;
using System.Reflection;
using Newtonsoft.Json.Linq;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.DataObject.Enums;
using VALRELIO.Runtime.Metadata.Model;
using Newtonsoft.Json;

namespace VALRELIO.Runtime.Serialization
{
    /// <summary>
    /// 实体序列化，提供工具方法
    /// </summary>
    public class Helper
    {
        public const string HASH_FIELD = "__hash";
        public const string TYPE_FIELD = "__type";
        public const string REFERENCE_FIELD = "__reference";
        /// <summary>
        /// JSONHelper picks ChangeSummaryJsonDeserializer when this field on a node holds true.
        /// </summary>
        public const string CHANGE_SUMMARY_FLAGS = "__changeSummary";
        /// <summary>
        /// Public, so code can also change it directly, with the same effect as the setter. The T
        /// is a literal, and the format has no fractional seconds or offset.
        /// </summary>
        public static string dateFormat = "yyyy-MM-ddTHH:mm:ss";
        public static string DateFormat
        {
            get
            {
                return dateFormat;
            }
            set
            {
                //只接收程序设置的时间格式
                dateFormat = value;
            }
        }

        /// <summary>
        /// 是否集合类型
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool IsCollection(Type type)
        {
            bool result = false;
            // Generic types are tested only against ICollection of their first type argument. The
            // non-generic ICollection test applies only to non-generic types such as int[].
            if (type.IsGenericType)
            {
                Type ListType = null;
                //先与ICollection比较，以便对List及其子类包括ObservableCollection、EntityCollection等，都可以捕获
                Type ICollectionType = typeof(ICollection<>);
                // For List<int> this builds ICollection<int>, which List<int> implements.
                // Dictionary<string,int> builds ICollection<string>, which it does not implement,
                // so the result is false.
                Type genericItemType = type.GetGenericArguments()[0];
                ListType = ICollectionType.MakeGenericType(new Type[] { genericItemType });
                if (ListType.IsAssignableFrom(type))
                {
                    result = true;
                }
            }
            else if (typeof(ICollection).IsAssignableFrom(type))
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Guid and TimeSpan: plain values that are not IConvertible, written as their text.
        /// </summary>
        internal static bool IsTextValue(Type type)
        {
            return type == typeof(Guid) || type == typeof(TimeSpan);
        }

        /// <summary>
        /// 自定义日志格式的string to datetime转换
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static DateTime ConvertStringToDateTime(string time)
        {
            // ParseExact with a null provider uses the current culture and throws FormatException
            // unless the text matches DateFormat exactly. The result then goes through
            // DateTimeUtils.ConvertToUtcTime.
            DateTime t = DateTime.ParseExact(time, DateFormat, null);
            return DateTimeUtils.ConvertToUtcTime(t);
        }

        /// <summary>
        /// 自定义日志格式的datetime to string转换
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static string ConvertDateTimeToString(DateTime dateTime)
        {
            // No UTC conversion happens here, unlike the parse direction.
            return dateTime.ToString(DateFormat);
        }
    }
}
