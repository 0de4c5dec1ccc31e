/*
 * Public entry points that turn objects into JSON text, and JSON back into entities, plain
 * objects, arrays and lists. Serialization builds a token tree with the internal JsonSerializer,
 * then writes it with a JsonTextWriter. Deserialization parses text or a reader into a JToken,
 * then chooses ChangeSummaryJsonDeserializer when the node's __changeSummary value parses as true,
 * and JsonDeserializer otherwise. JSON arrays are walked here by GetArrayResult or GetListResult,
 * each item going back through DeserializeToObject. Most methods log failures, rethrow
 * SerializationException as it is, and wrap other exceptions with a failure code and the target
 * name.
 */
using VALRELIO.Runtime.Common;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.DataObject.Enums;
using VALRELIO.Runtime.Metadata.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace VALRELIO.Runtime.Serialization.Json
{
    /// <summary>
    /// JSON字符串到实体对象的转换器
    /// </summary>
    public class JSONHelper : Helper
    {
        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<JSONHelper>();

        /// <summary>
        /// 从json节点中获取实体类型
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static string GetTypeFromJsonObject(JToken node)
        {
            // Gives null for a null node, an array, a plain value, a missing __type, or a __type
            // that is not a JSON string, such as a number.
            if (node == null || !(node is JObject)) return null;
            JValue type = node[TYPE_FIELD] as JValue;
            if (type != null && type.Type == JTokenType.String)
            {
                return type.Value.ToString();
            }
            return null;
        }

        #region 实体对象序列化为json***********************************************
        /// <summary>
        /// 实体对象序列化为Json字符串
        /// 原则：简单对象不带类型属性，复杂对象外层带复合上级类型属性，数组无类型。
        /// 其中，复合上级类型为SO层中需要用到的对象类型，而不是实体类型。
        /// </summary>
        /// <param name="o">实体对象</param>
        /// <returns>实体对象</returns>
        public static string SerializeToJsonString(object o)
        {
            try
            {
                // The whole tree is built before any text is written, so a conversion failure
                // writes nothing.
                JToken json = SerializeToJsonObject(o);
                StringWriter writer = new StringWriter();
                JsonWriter jw = new JsonTextWriter(writer);
                json.WriteTo(jw);
                // Flushed before the StringWriter's text is read, so all written output is
                // included.
                jw.Flush();
                return writer.ToString();
            }
            catch (SerializationException err)
            {
                // A SerializationException keeps its code and stack and is only logged. Every
                // other exception is wrapped below with JSON_SERIALIZE_FAILURE and the value's
                // type name.
                logger.WriteTraceLog(LogLevel.Error, err.Message);
                throw;
            }
            catch (System.Exception err)
            {
                logger.WriteTraceLog(LogLevel.Error, "实体序列化为json失败");
                // A null o is named as null.
                throw new SerializationException(err, SerializationErrorCode.JSON_SERIALIZE_FAILURE,
                                                 o?.GetType().FullName);
            }
        }

        /// <summary>
        /// 实体对象序列化为文本流
        /// 原则：简单对象不带类型属性，复杂对象外层带复合上级类型属性，数组无类型
        /// 其中，复合上级类型为SO层中需要用到的对象类型，而不是实体类型
        /// </summary>
        /// <param name="o">实体对象</param>
        /// <param name="writer">文本流</param>
        public static void SerializeToWriter(object o, TextWriter writer)
        {
            try
            {
                JToken json = SerializeToJsonObject(o);
                // The JsonTextWriter is neither closed nor disposed, so the caller's writer stays
                // open, and Flush also flushes the caller's writer. A failure during writing can
                // leave partial output in it.
                JsonWriter jw = new JsonTextWriter(writer);
                json.WriteTo(jw);
                jw.Flush();
            }
            catch (SerializationException err)
            {
                logger.WriteTraceLog(LogLevel.Error, err.Message);
                throw;
            }
            catch (System.Exception err)
            {
                logger.WriteTraceLog(LogLevel.Error, "实体序列化为json失败");
                throw new SerializationException(err, SerializationErrorCode.JSON_SERIALIZE_FAILURE,
                                                 o?.GetType().FullName);
            }
        }

        /// <summary>
        /// 实体对象序列化为Json节点
        /// </summary>
        /// <param name="o">实体对象</param>
        /// <returns>Json节点</returns>
        private static JToken SerializeToJsonObject(object o)
        {
            JsonSerializer serializer = new JsonSerializer();
            // The as-cast turns any result that is not a JToken into null. WriteTo on that null
            // then throws NullReferenceException, which the callers wrap as
            // JSON_SERIALIZE_FAILURE.
            return serializer.ConvertToObject(o) as JToken;
        }
        #endregion

        #region 反序列化为实体***********************************************
        /// <summary>
        /// Json节点反序列化为指定名称的实体
        /// </summary>
        /// <param name="node">Json节点</param>
        /// <param name="entityName">实体类名</param>
        /// <returns>相应类型的实体对象</returns>
        public static IEntity DeserializeToEntity(JToken node, string entityName)
        {
            // Indexing by name needs a JObject, so a JArray or JValue root throws here, outside
            // the try below.
            var changeSummary = node[CHANGE_SUMMARY_FLAGS];
            JsonDeserializer deserializer = null;
            // bool.Parse accepts True or False in any case, so a JSON true or "true" selects the
            // change summary path, and false or a missing field does not. A number such as 1
            // throws FormatException, and a JSON null or object value throws
            // NullReferenceException. These also escape the try, so only the string overload wraps
            // them.
            if(changeSummary != null && bool.Parse(((changeSummary as JValue).Value).ToString()))
            {
                deserializer = new ChangeSummaryJsonDeserializer();
            }
            else
            {
                deserializer = new JsonDeserializer();
            }
            try
            {
                return deserializer.ConvertObjectToEntity(node, entityName);
            }
            catch (SerializationException err)
            {
                // When this is called from the string overload, the same exception is logged there
                // once more.
                logger.WriteTraceLog(LogLevel.Error, err.Message);
                throw;
            }
            catch (System.Exception err)
            {
                logger.WriteTraceLog(LogLevel.Error, "json对象反序列化为" + entityName + "类型实体对象失败");
                throw new SerializationException(err, SerializationErrorCode.JSON_DESERIALIZE_FAILURE, entityName);
            }
        }

        /// <summary>
        /// Json字符串反序列化为指定名称的实体
        /// </summary>
        /// <param name="json"> Json字符串</param>
        /// <param name="entityName">实体类名</param>
        /// <returns></returns>
        public static IEntity DeserializeToEntity(string json, string entityName)
        {
            try
            {
                // Null text makes StringReader throw, and malformed or empty text makes the reader
                // throw. Both are wrapped below with JSON_DESERIALIZE_FAILURE and entityName.
                StringReader sr = new StringReader(json);
                JToken node = JToken.ReadFrom(new JsonTextReader(sr));
                return DeserializeToEntity(node, entityName);
            }
            catch (SerializationException err)
            {
                logger.WriteTraceLog(LogLevel.Error, err.Message);
                throw;
            }
            catch (System.Exception err)
            {
                logger.WriteTraceLog(LogLevel.Error, "json对象反序列化为" + entityName + "类型实体对象失败");
                throw new SerializationException(err, SerializationErrorCode.JSON_DESERIALIZE_FAILURE, entityName);
            }
        }
        #endregion

        #region 反序列化为对象（简单对象及数组对序列化平台都不起作用）**************************

        /// <summary>
        /// Json节点反序列化为指定名称的简单对象
        /// 服务端使用
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="node">Json节点</param>
        /// <returns></returns>
        public static T DeserializeToObject<T>(JToken node)
        {
            // The cast unboxes, so a null result with a value type T throws
            // NullReferenceException.
            return (T)DeserializeToObject(node, typeof(T));
        }

        /// <summary>
        /// Json字符串反序列化为指定名称的简单对象
        /// 客户端使用
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="json"></param>
        /// <returns></returns>
        public static T DeserializeToObject<T>(string json)
        {
            return (T)DeserializeToObject(json, typeof(T));
        }

        /// <summary>
        /// 通用的类型对象转换
        /// </summary>
        /// <typeparam name="T">转换结果类型</typeparam>
        /// <param name="reader">文本流</param>
        /// <returns>T范型的对象</returns>
        public static T DeserializeToObject<T>(TextReader reader)
        {
            return (T)DeserializeToObject(reader, typeof(T));
        }

        /// <summary>
        /// Json节点反序列化为指定名称的简单对象
        /// 服务端使用
        /// </summary>
        /// <param name="node">Json节点</param>
        /// <param name="clazz">目标类型</param>
        /// <returns></returns>
        public static object DeserializeToObject(JToken node, Type clazz)
        {
            // Arrays are handled here instead of by a deserializer. An array target such as int[]
            // goes to GetArrayResult, a target passing IsCollection goes to GetListResult, and any
            // other target fails.
            if (node is JArray)//array
            {
                if (clazz.IsArray)
                    return GetArrayResult((JArray)node, clazz,
                        (JToken itemNode, Type itemType) =>
                        {
                            // Each item comes back through this method with the element type.
                            // Nested arrays and objects inside an array are therefore handled item
                            // by item, each picking its own deserializer.
                            return DeserializeToObject(itemNode, itemType);
                        });
                else if (IsCollection(clazz))
                    return GetListResult((JArray)node, clazz,
                         (JToken itemNode, Type itemType) =>
                         {
                             return DeserializeToObject(itemNode, itemType);
                         });
                else
                {
                    logger.WriteTraceLog(LogLevel.Error, " json数组对象类型[" + node.Type + "]反序列化为[" + clazz.FullName + "]类型实体对象失败");
                    // The error starts here, so there is no inner exception to pass.
                    throw new SerializationException(null, SerializationErrorCode.JSON_DESERIALIZE_FAILURE, clazz.FullName);
                }
            }
            else//object
            {
                // A plain value cannot be indexed by name, so it gets false, which converts to a
                // JValue. bool.Parse then reads False, and JsonDeserializer is used. For objects
                // the rules match DeserializeToEntity, including the parse running outside the
                // try.
                JToken changeSummary = node is JValue ? false : node[CHANGE_SUMMARY_FLAGS];
                JsonDeserializer deserializer = null;
                if (changeSummary != null && bool.Parse(((changeSummary as JValue).Value).ToString()))
                {
                    deserializer = new ChangeSummaryJsonDeserializer();
                }
                else
                {
                    deserializer = new JsonDeserializer();
                }
                try
                {
                    return deserializer.ConvertObjectToObject(node, clazz);
                }
                catch (SerializationException err)
                {
                    logger.WriteTraceLog(LogLevel.Error, err.Message);
                    throw;
                }
                catch (System.Exception err)
                {
                    logger.WriteTraceLog(LogLevel.Error, " json对象反序列化为" + clazz.FullName + "类型实体对象失败");
                    throw new SerializationException(err, SerializationErrorCode.JSON_DESERIALIZE_FAILURE, clazz.FullName);
                }
            }
        }

        /// <summary>
        /// Json字符串反序列化为指定名称的简单对象
        /// 客户端使用
        /// </summary>
        /// <param name="json"></param>
        /// <param name="clazz"></param>
        /// <returns></returns>
        public static object DeserializeToObject(string json, Type clazz)
        {
            try
            {
                StringReader sr = new StringReader(json);
                JToken node = JToken.ReadFrom(new JsonTextReader(sr));
                return DeserializeToObject(node, clazz);
            }
            catch (SerializationException err)
            {
                logger.WriteTraceLog(LogLevel.Error, err.Message);
                throw;
            }
            catch (System.Exception err)
            {
                logger.WriteTraceLog(LogLevel.Error, "json对象反序列化为" + clazz.FullName + "类型实体对象失败");
                throw new SerializationException(err, SerializationErrorCode.JSON_DESERIALIZE_FAILURE, clazz.FullName);
            }
        }
        /// <summary>
        /// 通用的类型对象转换
        /// </summary>
        /// <param name="reader">文本流</param>
        /// <param name="clazz">目标类型</param>
        /// <returns></returns>
        public static object DeserializeToObject(TextReader reader, Type clazz)
        {
            try
            {
                // The caller's reader is read for one token and is not closed here.
                JToken node = JToken.ReadFrom(new JsonTextReader(reader));
                return DeserializeToObject(node, clazz);
            }
            catch (SerializationException err)
            {
                logger.WriteTraceLog(LogLevel.Error, err.Message);
                throw;
            }
            catch (System.Exception err)
            {
                logger.WriteTraceLog(LogLevel.Error, "json对象反序列化为" + clazz.FullName + "类型实体对象失败");
                throw new SerializationException(err, SerializationErrorCode.JSON_DESERIALIZE_FAILURE, clazz.FullName);
            }
        }

        /// <summary>
        /// Array返回对象的函数调用
        /// </summary>
        /// <param name="arrNode"></param>
        /// <param name="clazz"></param>
        /// <param name="outFunc"></param>
        /// <returns></returns>
        public static object GetArrayResult(JArray arrNode, Type clazz, Func<JToken, Type, object> outFunc)
        {
            int length = arrNode.Count;
            // clazz must be an array type. With int[] and a three-item array, this creates int[3]
            // and fills each slot from outFunc.
            Type itemType = clazz.GetElementType();
            Array arr = Array.CreateInstance(itemType, length);
            for (int i = 0; i < length; i++)//对子节点进行循环转换
            {
                object subResult = outFunc(arrNode[i], itemType);
                // A null item result leaves the slot at its default. So ["a", null] gives a
                // two-element string array whose second slot is null, and for int[] the slot stays
                // 0.
                if (subResult != null)
                    arr.SetValue(subResult, i);
            }
            return arr;
        }

        /// <summary>
        /// List返回对象的函数调用
        /// </summary>
        /// <param name="arrNode"></param>
        /// <param name="clazz"></param>
        /// <param name="outFunc"></param>
        /// <returns></returns>
        public static IList GetListResult(JArray arrNode, Type clazz, Func<JToken, Type, object> outFunc)
        {
            int length = arrNode.Count;
            IList list = null;
            Type itemType = null;
            // An interface target gets a new List of its first generic argument, or List<object>
            // for a non-generic interface. IList<string> gives List<string>, with capacity set to
            // the item count.
            if (clazz.IsInterface)
            {
                itemType = clazz.IsGenericType ? clazz.GetGenericArguments()[0] : typeof(Object);
                Type listType = (typeof(List<>)).MakeGenericType(new Type[] { itemType });
                list = (IList)Activator.CreateInstance(listType, length);
            }
            else if (clazz.IsClass)
            {
                // A class target must expose a public Add, and its first parameter gives the item
                // type, so ObservableCollection<int> reads items as int. GetMethod throws
                // AmbiguousMatchException when there are several public Add overloads.
                var add = clazz.GetMethod("Add");
                if (add == null)
                {
                    throw new SerializationException(SerializationErrorCode.CLASS_MUST_HAVE_ADD_METHOD, clazz);
                }
                else
                {
                    var parameters = add.GetParameters();
                    itemType = parameters[0].ParameterType;
                    // The class needs a public parameterless constructor and must implement IList,
                    // or this line throws.
                    list = (IList)Activator.CreateInstance(clazz);
                }
            }

            // A target that is neither an interface nor a class, such as a struct, leaves both
            // null and fails with VALUE_IS_NOT_A_OBJECT.
            if (itemType == null || list == null)
            {
                throw new SerializationException(SerializationErrorCode.VALUE_IS_NOT_A_OBJECT, arrNode, clazz);
            }
            for (int i = 0; i < length; i++)//对子节点进行循环转换
            {
                object subResult = outFunc(arrNode[i], itemType);
                // Null item results are dropped, so [1, null, 2] yields a list of two items.
                if (subResult != null)
                    list.Add(subResult);
            }
            return list;
        }
        #endregion
    }
}
