using System;
using System.Linq;
using System.Text;
using System.Xml;
using VALRELIO.Runtime.Core;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.DataObject.Enums;
using VALRELIO.Runtime.Metadata.Model.Enums;
using VALRELIO.Runtime.DataObject;

namespace VALRELIO.Runtime.Serialization.Xml
{
    /// <summary>
    /// Xml序列化
    /// </summary>
    internal class XMLSerializer : BaseSerializer
    {
        /// <summary>
        /// These names are the element and attribute vocabulary written by this serializer;
        /// renaming any of them changes the produced XML.
        /// </summary>
        private const string ARRAY = "array";
        private const string ENTITY = "entity";

        private const string PROPERTY = "property";
        private const string MULTILANGUAGE  = "MultiLanguage";
        /// <summary>
        /// Each instance owns one document that acts only as a node factory; the nodes it creates
        /// are never appended to it.
        /// </summary>
        private XmlDocument xmlDoc = new XmlDocument();
        private const string GTPENUM = "VALRELIOEnum";
        private const string GTPENUMS = "VALRELIOEnums";
        private const string NAME = "name";
        private const string ALIAS = "alias";
        private const string OBJECT = "object";
        private const string KEY = "key";
        private const string VALUE = "value";

        private XmlElement CreateElement(string name)
        {
            return xmlDoc.CreateElement(name);
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public XMLSerializer()
            : this(Encoding.UTF8)
        {
           
        }

        public XMLSerializer (Encoding encoding)
        {
            // The declaration is created from the encoding but not added to the document. The
            // XmlWriter writes its own from its settings.
            xmlDoc.CreateXmlDeclaration("1.0", encoding.BodyName, null);
        }
        /// <summary>
        /// 数组类型添加子项
        /// </summary>
        /// <param name="resultObj"></param>
        /// <param name="subObject"></param>
        protected override void ArrayObjectAddItem(object resultObj, object subObject)
        {
            ((XmlElement)resultObj).AppendChild((XmlNode)subObject);
        }
        /// <summary>
        /// 获取数组原生类型
        /// </summary>
        protected override object ArrayObject
        {
            // Each read of this property creates a new element, so callers must keep the returned
            // node rather than reading the property again.
            get { return CreateElement(ARRAY); }
        }
        /// <summary>
        /// 序列化原生数据类型
        /// </summary>
        /// <param name="propValue"></param>
        /// <returns></returns>
        protected override object NativeObjectToObject(object propValue)
        {
            // Values other than DateTime are written with ToString, so their text follows the
            // current culture for numbers and the like.
            XmlElement node = CreateElement(PROPERTY);
            if (propValue is DateTime)
            {
                node.InnerText = Helper.ConvertDateTimeToString((DateTime)propValue);
            }
            else
            {
                node.InnerText = propValue.ToString();
            }
            return node;
        }
        /// <summary>
        /// 序列化(VALRELIOEnum、VALRELIOEnums)类型
        /// </summary>
        /// <param name="enumValue"></param>
        /// <returns></returns>
        protected override object VALRELIOEnumToObject(IEnum enumValue)
        {
            XmlElement row = null;
            VALRELIOEnum valrelioEnum = enumValue as VALRELIOEnum;
            // The argument is cast with as, so an IEnum that is not a VALRELIOEnum makes this line
            // throw a NullReferenceException.
            if (valrelioEnum.IsComposite)
            {
                // A composite value becomes one wrapper element holding one child per item from
                // ToArray, in that order.
                XmlElement itemNode = CreateElement(GTPENUMS);
                foreach (VALRELIOEnum item in valrelioEnum.ToArray())
                {
                    itemNode.AppendChild(SingleEnumToObject(item));
                }
                row = itemNode;
            }
            else
            {
                row = SingleEnumToObject(enumValue);    
            }
            return row;
            
        }
        /// <summary>
        /// 序列化单个枚举类型
        /// </summary>
        /// <param name="enumValue"></param>
        /// <returns></returns>
        private XmlElement SingleEnumToObject(IEnum enumValue)
        {
            XmlElement itemNode = CreateElement(GTPENUM);
            XmlElement nameNode = CreateElement(NAME);
            nameNode.InnerText = enumValue.Name;
            itemNode.AppendChild(nameNode);

            XmlElement aliasNode = CreateElement(ALIAS);
            itemNode.AppendChild(aliasNode);

            // Aliases come from metadata looked up by type name and value, so a value with no
            // matching metadata item fails on the alias lookup below.
            IEnumInfo enumInfo = MetadataHelper.Instance.GetEnumInfo(enumValue.TypeName);
            var item = enumInfo.GetItemByValue(enumValue.Value);
            SystemInfo sysInfo = SystemInfo.Instance;
            string[] culturekeys = sysInfo.SupportedCultureKeys;
            
            // One child per supported culture, named by the culture key, so a key must be a valid
            // XML element name.
            foreach (string culturekey in culturekeys)
            {
                string aliasText = item.Alias.GetValue(sysInfo.GetCulture(culturekey));
                XmlElement cultureNode = CreateElement(culturekey);
                cultureNode.InnerText = aliasText;
                aliasNode.AppendChild(cultureNode);
            }
            return itemNode;
        }
        
        /// <summary>
        /// 序列化I18N类型
        /// </summary>
        /// <param name="i18n"></param>
        /// <returns></returns>
        protected override object MultiLanguagePropertyToObject(MultilingualString i18n )
        {
            // An empty multilingual string returns null instead of an empty element; callers must
            // allow for a missing node.
            if (i18n.Count > 0)
            {
                XmlElement multiLanguageNode = CreateElement(MULTILANGUAGE);
                foreach (System.Collections.DictionaryEntry de in i18n)
                {
                    // Each language key becomes an element name and its value becomes the text, so
                    // keys must be valid XML names and values non-null.
                    XmlElement item = CreateElement(de.Key.ToString());
                    item.InnerText = de.Value.ToString();
                    multiLanguageNode.AppendChild(item);
                }
                return multiLanguageNode;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 将属性添加至结果对象中
        /// </summary>
        /// <param name="resultObj"></param>
        /// <param name="propName"></param>
        /// <param name="propertyObject"></param>
        protected override void AddPropertyObjectToResultObject(object resultObj, string propName, object propertyObject)
        {
            ((XmlElement)propertyObject).SetAttribute(NAME, propName);
            ((XmlElement)resultObj).AppendChild((XmlNode)propertyObject);
        }

        /// <summary>
        /// 实体或对象添加类型标识
        /// </summary>
        /// <param name="resultObj"></param>
        /// <param name="typeName"></param>
        protected override void AddTypeField(object resultObj, string typeName)
        {
            ((XmlElement)resultObj).SetAttribute(Helper.TYPE_FIELD, typeName);
        }
        /// <summary>
        /// 获取对象原生类型
        /// </summary>
        protected override object ResultObject
        {
            // A new element on every read, the same as the array getter.
            get { return CreateElement(OBJECT); }
        }

        /// <summary>
        /// 添加值类型的Hash码
        /// </summary>
        /// <param name="resultObj"></param>
        /// <param name="hashCode"></param>
        protected override void AddHashField(object resultObj, string hashCode)
        {
            ((XmlElement)resultObj).SetAttribute(Helper.HASH_FIELD, hashCode);
        }
        /// <summary>
        /// The reference attribute carries the hash of an object already written, so later readers
        /// can link back instead of duplicating it.
        /// </summary>
        protected override void AddRefObject(object resultObj, string hashCode)
        {
            ((XmlElement)resultObj).SetAttribute(Helper.REFERENCE_FIELD, hashCode);

        }

        /// <summary>
        /// A string list is written as one property element holding its FullString.
        /// </summary>
        protected override object StringListPropertyToObject(StringList propValue)
        {
            return NativeObjectToObject(propValue.FullString);
        }

        /// <summary>
        /// A dictionary list becomes an array element with one entry element per item.
        /// </summary>
        protected override object DataDictPropertyToObject(DataDictList propValue)
        {
            XmlElement array = CreateElement(ARRAY);
            foreach (DataDict item in propValue)
            {
                array.AppendChild((XmlNode)ConvertDataDictToObject(item.Key, item.Value));
            }
            return array;
        }

        /// <summary>
        /// An enum list becomes an array element with one enum element per item.
        /// </summary>
        protected override object VALRELIOEnumListPropertyToObject(IGTPEnumList propValue)
        {
            XmlElement array = CreateElement(ARRAY);
            foreach (VALRELIOEnum item in propValue)
            {
                array.AppendChild(SingleEnumToObject(item));
            }
            return array;
        }

        /// <summary>
        /// Each DataDict entry becomes an object element holding a key and a value element.
        /// </summary>
        protected override object ConvertDataDictToObject(string key, string value)
        {
            XmlElement entry = CreateElement(OBJECT);
            XmlElement keyNode = CreateElement(KEY);
            keyNode.InnerText = key;
            entry.AppendChild(keyNode);
            XmlElement valueNode = CreateElement(VALUE);
            valueNode.InnerText = value;
            entry.AppendChild(valueNode);
            return entry;
        }
    }
}
