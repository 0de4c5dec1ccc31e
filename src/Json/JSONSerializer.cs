/*
 * Overrides the output hooks of BaseSerializer so that values come out as Newtonsoft tokens:
 * arrays as JArray, objects as JObject, and each property as a token added under its name. Dates
 * are written as text in Helper.DateFormat, and chars and Guids as their text. Enums become
 * objects with a name and an alias object holding one entry per supported culture, while composite
 * enums and enum lists become arrays of such objects. Data dictionaries become arrays of key/value
 * objects.
 */
using VALRELIO.Runtime.Core;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.DataObject.Enums;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Enums;
using Newtonsoft.Json.Linq;
using System.Collections;
using static VALRELIO.Runtime.Serialization.Helper;

namespace VALRELIO.Runtime.Serialization.Json
{
    /// <summary>
    /// 实现JSON序列化
    /// </summary>
    internal class JsonSerializer : BaseSerializer
    {
        private const string NAME = "name";
        private const string ALIAS = "alias";

        public JsonSerializer()
        {

        }

        protected override object ArrayObject
        {
            // Returns a new JArray on every read, so each access gets its own empty container;
            // ResultObject works the same way.
            get { return new JArray(); }
        }

        protected override object ResultObject
        {
            get { return new JObject(); }
        }

        protected override void ArrayObjectAddItem(object resultObj, object subObject)
        {
            (resultObj as JArray).Add(subObject as JToken);
        }

        protected override object NativeObjectToObject(object propValue)
        {
            if (propValue is System.DateTime)
            {
                // No UTC conversion is made, and a later change to DateFormat changes the text.
                return new JValue(Helper.ConvertDateTimeToString((System.DateTime)propValue));
            }

            // Other values go straight to the JValue constructor, which throws ArgumentException
            // for types it cannot map to a JSON token.
            return new JValue((propValue is char) || (propValue is System.Guid)
                                  ? propValue.ToString()
                                  : propValue);
        }

        protected override object VALRELIOEnumToObject(IEnum enumValue)
        {
            JContainer propertyObject = null;
            // The as-cast is used without a null check, so an IEnum that is not a VALRELIOEnum
            // throws here.
            var enumValues = enumValue as VALRELIOEnum;
            if (!enumValues.IsComposite)
                propertyObject = SingleEnumToObject(enumValue);
            else
            {
                JArray array = new JArray();
                // Each member is written as its own name/alias object, so a composite of two
                // members gives an array of two objects.
                var enums = enumValues.ToArray();
                foreach (VALRELIOEnum item in enums)
                {
                    array.Add(SingleEnumToObject(item));
                }
                propertyObject = array;
            }
            return propertyObject;
        }

        private JContainer SingleEnumToObject(IEnum enumValue)
        {
            JObject result = new JObject();
            result.Add(NAME, enumValue.Name);
            JObject alias = new JObject();
            // The alias object has no parent yet, so it is attached as is, and the culture entries
            // added below show up in the output.
            result.Add(ALIAS, alias);

            IEnumInfo enumInfo = MetadataHelper.Instance.GetEnumInfo(enumValue.TypeName);
            IEnumItemInfo enumInfoItem = enumInfo.GetItemByValue(enumValue.Value);

            SystemInfo systemInfo = SystemInfo.Instance;
            //获取资源化对象
            string[] keys = systemInfo.SupportedCultureKeys;
            // Adds one alias property per key in SupportedCultureKeys, in that order, each holding
            // the item's alias text for that key's culture.
            foreach (string key in keys)
            {
                string value = enumInfoItem.Alias.GetValue(systemInfo.GetCulture(key));
                JToken aliasProperty = new JProperty(key, value);
                alias.Add(aliasProperty);
            }
            return result;
        }

        protected override object MultiLanguagePropertyToObject(MultilingualString i18n)
        {
            // With no entries the result is null rather than an empty object.
            if (i18n.Count > 0)
            {
                JObject foreignString = new JObject();
                foreach (DictionaryEntry item in i18n)
                {
                    // Keys and values are both written as text, and a null value throws
                    // NullReferenceException.
                    JToken foreign = new JProperty(item.Key.ToString(), item.Value.ToString());
                    foreignString.Add(foreign);
                }
                return foreignString;
            }

            return null;
        }

        /// <summary>
        /// A property object that is not a JToken, null included, is stored as a JSON null.
        /// </summary>
        protected override void AddPropertyObjectToResultObject(object resultObj, string propName, object propertyObject)
        {
            (resultObj as JObject).Add(propName, propertyObject as JToken);
        }

        /// <summary>
        /// A composite enum is written as a JSON array, which has no place for marker fields.
        /// </summary>
        protected override void AddTypeField(object resultObj, string typeName)
        {
            (resultObj as JObject)?.Add(new JProperty(TYPE_FIELD, typeName));
        }

        protected override void AddHashField(object resultObj, string hashCode)
        {
            (resultObj as JObject)?.Add(new JProperty(HASH_FIELD, hashCode));
        }

        /// <summary>
        /// There is no null check here, so resultObj must be a JObject.
        /// </summary>
        protected override void AddRefObject(object resultObj, string hashCode)
        {
            (resultObj as JObject).Add(new JProperty(REFERENCE_FIELD, hashCode));
        }

        protected override object StringListPropertyToObject(StringList propValue)
        {
            // The whole list is sent as one JSON string from FullString, not as an array.
            JValue list = new JValue(propValue.FullString);
            return list;
        }

        protected override object DataDictPropertyToObject(DataDictList propValue)
        {
            JArray list = new JArray();
            foreach (DataDict item in propValue)
            {
                //传递的属性为字典列表的数据字典属性--包含属性键值对
                list.Add(ConvertDataDictToObject(item.Key, item.Value));
            }
            return list;
        }

        protected override object VALRELIOEnumListPropertyToObject(IGTPEnumList propValue)
        {
            JArray array = new JArray();
            // Each member must be a VALRELIOEnum and is written like one member of a composite
            // enum.
            foreach (VALRELIOEnum item in propValue)
                array.Add(SingleEnumToObject(item));
            return array;
        }
   
        protected override object ConvertDataDictToObject(string key, string value)
        {
            return new JObject()
                        {
                            { "key", new JValue(key) },
                            { "value", new JValue(value) }
                        };
        }
    }

}
