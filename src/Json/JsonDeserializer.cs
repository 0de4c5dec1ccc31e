/*
 * Reads JSON.NET token trees (JObject, JArray, JValue, JProperty) for the base deserializer.
 * Objects carry the hash, reference and type markers as fields named by Helper, and entity
 * properties are looked up by name. An enum arrives as a name string, an object with a name field,
 * or an array of these combined with the | operator. A data dictionary is an object with key and
 * value fields or a bare value. Arrays and collections are built through JSONHelper, and each item
 * is converted back through ConvertObjectToObject.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Runtime.Common.Logging;
using Newtonsoft.Json.Linq;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.Common.Assert;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.DataObject.Enums;
using VALRELIO.Runtime.Metadata.Core;
using VALRELIO.Runtime.Metadata.Model;
using System.Collections;
using VALRELIO.Runtime.Core.Loaders;
using VALRELIO.Runtime.Serialization.Label;
using VALRELIO.Runtime.Metadata.Model.Entity;

namespace VALRELIO.Runtime.Serialization.Json
{
    /// <summary>
    /// Json反序列化器
    /// </summary>
    internal class JsonDeserializer : BaseDeserializer
    {
        /// <summary>
        /// Field that holds the member name when an enum is written as an object.
        /// </summary>
        private const String NAME = "name";
        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<JsonDeserializer>();

        public JsonDeserializer()
        {
        }

        protected override string GetMultiItemValue(object value, string localeKey)
        {
            JToken item = ((JToken)value)[localeKey];
            // Assumes each locale entry is a JValue. A nested object here throws
            // NullReferenceException; a JSON null gives null.
            if (item != null) return (item as JValue).Value?.ToString();
            // A missing locale key gives null, which the base class treats as unset.
            return null;
        }

        /// <summary>
        /// Only a JValue has a native value. Arrays and objects return null, which the base class
        /// reads as "not a plain value".
        /// </summary>
        protected override object GetNativeValue(object node)
        {
            if (node is JValue)
                return ((JValue)node).Value;
            else if (node is JArray)
            {
                return null;
            }

            return null;
        }

        protected override VALRELIOEnum GetVALRELIOEnumValue(object node, string typeName)
        {
            VALRELIOEnum result = null;
            JToken jv = node as JToken;

            // Each array member is OR-ed into the result with VALRELIOEnum's | operator, starting
            // from null: for ["A", "B"] that is (null | A) | B.
            if (jv.Type == JTokenType.Array)
            {
                //数组对象的枚举值
                foreach (JToken item in jv)
                {
                    result |= GetSingleVALRELIOEnum(item, typeName);
                }
            }
            else
            {
                //单一枚举值
                result = GetSingleVALRELIOEnum(jv, typeName);
            }

            return result;
        }

        private VALRELIOEnum GetSingleVALRELIOEnum(JToken token, string typeName)
        {
            String enumName = null;
            // A token with children is an enum object, so its name field is read; a string token
            // is the name itself. Any other token leaves the name null for EnumFactory.Parse.
            if (token.HasValues)
            {
                enumName = token.Value<string>(NAME);
            }
            else if (token.Type == JTokenType.String)
            {
                enumName = token.Value<string>();
            }

            return EnumFactory.Parse(typeName, enumName);
        }

        /// <summary>
        /// Used by the POCO reader, which iterates a JObject's JProperty children.
        /// </summary>
        protected override object GetPropertyValue(object propNode)
        {
            return ((JProperty)propNode).Value;
        }


        protected override string GetPropertyName(object propNode)
        {
            return ((JProperty)propNode).Name;
        }

        protected override IEnumerable GetArrayValue(object propertyValue)
        {
            return propertyValue as JArray;
        }

        protected override bool GetPropertyValueIsSetNull(object propertyValue)
        {
            // An explicit JSON null. A missing property never reaches here, because the JObject
            // indexer in GetEntityProperty returns null for it.
            return ((JToken)propertyValue).Type == JTokenType.Null;
        }

        protected override object GetEntityProperty(object obj, string propName)
        {
            return ((JToken)obj)[propName];
        }

        protected override string GetHasCode(object obj)
        {
            // A bare value cannot hold a marker field, so asking one for it throws.
            // CanCarryMarkers keeps the enum path from doing so.
            if (obj is JValue) throw new ArgumentException(Helper.HASH_FIELD);

            JToken jo = ((JToken)obj)[Helper.HASH_FIELD];

            if (jo != null)
            {
                // The marker is returned as text, so numeric and string codes match by their
                // ToString form.
                return ((JValue)jo).Value.ToString();
            }

            return null;
        }

        protected override string GetRefCode(object obj)
        {
            if (obj is JValue) throw new ArgumentException(Helper.REFERENCE_FIELD);

            JToken jvalue = ((JToken)obj)[Helper.REFERENCE_FIELD];

            if (jvalue != null)
            {
                return ((JValue)jvalue).Value.ToString();
            }

            return null;
        }

        /// <summary>
        /// 获取类型代码
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        protected override string GetTypeCode(object obj)
        {
            if (obj is JValue) throw new ArgumentException(Helper.TYPE_FIELD);
            JToken jo = ((JToken)obj)[Helper.TYPE_FIELD];

            if (jo != null)
            {
                return ((JValue)jo).Value.ToString();
            }

            return null;
        }


        /// <summary>
        /// A bare enum name is a value and a composite enum an array: only objects carry markers.
        /// </summary>
        protected override bool CanCarryMarkers(object node)
        {
            return node is JObject;
        }

        protected override bool CanConvertToMultiLanguage(object MultiValue)
        {
            // Any token other than a bare value counts as able to hold per-locale entries.
            return !(MultiValue is JValue);
        }

        protected override object ConvertObjectToArray(object node, Type clazz)
        {
            if (node == null) return null;
            if (!(node is JArray)) return null;

            JArray arrayNode = (JArray)node;
            // JSONHelper builds the typed array and supplies the element type for each item, which
            // is converted back through the base dispatcher.
            return JSONHelper.GetArrayResult(arrayNode, clazz, (itemNode, itemType) =>
            {
                return ConvertObjectToObject(itemNode, itemType);
            });
        }

        protected override IList ConvertObjectToCollection(object node, Type clazz)
        {
            if (node == null) return null;
            if (!(node is JArray)) return null;

            JArray arrayNode = (JArray)node;
            return JSONHelper.GetListResult(arrayNode, clazz, (itemNode, itemType) =>
            {
                return ConvertObjectToObject(itemNode, itemType);
            });
        }

        protected override void ValidatorEntityIsJObject(object obj, string entityName)
        {
            if (!(obj is JObject))
            {
                logger.WriteTraceLog(LogLevel.ERROR, "json对象[" + obj.ToString() + "]反序列化为" + entityName + "类型实体对象失败");
                throw new SerializationException(SerializationErrorCode.VALUE_IS_NOT_A_OBJECT, obj, entityName);
            }
        }

        protected override object ConvertObjectToDataDict(object node)
        {
            if (node is JValue)
            {
                // A bare value becomes an item with a null key and the value's text.
                DataDict item1 = new DataDict(null, ((JValue)node).Value.ToString());

                return item1;
            }

            JObject jo = node as JObject;
            // An object form must have both key and value fields; a JSON null in either maps to a
            // null string.
            JValue key = (JValue)jo["key"];
            JValue val = (JValue)jo["value"];
            DataDict item = new DataDict(key.Value == null ? null : key.Value.ToString(),
                                         val.Value == null ? null : val.Value.ToString());

            return item;
        }
    }
}
