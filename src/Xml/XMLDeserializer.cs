/*
 * Reads XML elements for BaseDeserializer. Each override receives a node as object, casts it to
 * XmlElement or XmlNode, and answers one question, such as a property's name attribute, its text,
 * its isNull flag, or its __type, __hash and __reference attributes. Entity properties are found
 * as child elements whose name attribute matches. Arrays and lists are filled from all child nodes
 * in order, and enums and data dictionary entries are read from named child elements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.DataObject.Enums;

namespace VALRELIO.Runtime.Serialization.Xml
{
    /// <summary>
    /// 将XML数据转为相应实体的序列化工具类
    /// </summary>
    internal class XMLDeserializer : BaseDeserializer
    {
        private const string ISNULL = "isNull";
        private const string NAME = "name";
        private const string GTPENUMS = "VALRELIOEnums";
        private const string KEY = "key";
        private const string VALUE = "value";
        public XMLDeserializer()
        {
        }

        /// <summary>
        /// Returns the text of the first child element whose name matches the locale key, or an
        /// empty string if none matches. Children that are not elements, such as comments, are
        /// passed over.
        /// </summary>
        protected override string GetMultiItemValue(object node, string localeKey)
        {
            var childNodes = ((XmlElement)node).ChildNodes;
            foreach (XmlElement subNode in childNodes.OfType<XmlElement>())
            {
                if (subNode.Name.Equals(localeKey))
                {
                    return subNode.InnerText;
                }
            }
            return string.Empty;
        }

        protected override object GetNativeValue(object node)
        {
            // InnerText joins the text of all descendants, so an element with child elements gives
            // their text run together.
            return ((XmlElement)node).InnerText;
        }

        protected override VALRELIOEnum GetVALRELIOEnumValue(object node, string typeName)
        {
            VALRELIOEnum result = null;
            // node must be an XmlElement. Anything else leaves xmlNode null, and the Name test
            // throws NullReferenceException.
            XmlElement xmlNode = node as XmlElement;
            // A "VALRELIOEnums" wrapper element marks a composite value. Its element children are
            // OR-ed together, starting from null.
            if (xmlNode.Name == GTPENUMS)
            {
                foreach (XmlNode item in xmlNode)
                {
                    // Text and whitespace children are skipped, and a wrapper with no element
                    // children returns null.
                    if(item is XmlElement)
                        result |= GetSingleVALRELIOEnum((XmlElement)item, typeName);
                }
            }
            else
            {
                result = GetSingleVALRELIOEnum(xmlNode, typeName);
            }
            return result;
        }

        private VALRELIOEnum GetSingleVALRELIOEnum(XmlElement node, string typeName)
        {
            // The enum name comes from a child element called name when there is one, else from
            // the element's own text. So both <v><name>A</name></v> and <v>A</v> are read as A.
            var nameNode = node[NAME];
            string enumName = null;
            if (nameNode != null)
            {
                enumName = nameNode.InnerText;
            }
            else
            {
                enumName = node.InnerText;
            }
            return EnumFactory.Parse(typeName, enumName);
        }

        protected override object GetPropertyValue(object propNode)
        {
            return propNode;
        }

        protected override string GetPropertyName(object propNode)
        {
            // GetAttribute returns an empty string, not null, when the attribute is missing.
            return ((XmlElement)propNode).GetAttribute(NAME);
        }

        protected override IEnumerable GetArrayValue(object propertyValue)
        {
            // Every child node is returned, text and comment nodes included, not only elements.
            return ((XmlElement)propertyValue).ChildNodes;
        }

        protected override bool GetPropertyValueIsSetNull(object propertyValue)
        {
            bool b;
            // Only an isNull attribute that parses as true, in any case, counts. A missing
            // attribute, empty text or 1 gives false.
            return bool.TryParse(((XmlElement)propertyValue).GetAttribute(ISNULL), out b) && b;
        }

        protected override object GetEntityProperty(object obj, string propName)
        {
            XmlNodeList properties = ((XmlNode)obj).ChildNodes;
            // Matches child elements by their "name" attribute and returns the first match, or
            // null if none matches.
            foreach (XmlElement item in properties.OfType<XmlElement>())
            {
                // An element with no name attribute gives an empty string, so it matches only an
                // empty propName.
                var name = item.GetAttribute(NAME);
                if (propName.Equals(name))
                {
                    return item;
                }
            }
            return null;
        }

        protected override string GetHasCode(object node)
        {
            // A missing attribute gives an empty string, not null, here and for the reference and
            // type attributes below.
            return ((XmlElement)node).GetAttribute(Helper.HASH_FIELD);
        }

        protected override string GetRefCode(object node)
        {
            return ((XmlElement)node).GetAttribute(Helper.REFERENCE_FIELD);
        }

        protected override string GetTypeCode(object node)
        {
            return ((XmlElement)node).GetAttribute(Helper.TYPE_FIELD);
        }

        protected override bool CanConvertToMultiLanguage(object multiValue)
        {
            // Any child node counts, text included, so <p>abc</p> passes as well as an element
            // with locale children.
            return ((XmlElement)multiValue).HasChildNodes;
        }

        protected override object ConvertObjectToArray(object node, Type clazz)
        {
            if (node == null) return null;
            // Every XmlNode is IEnumerable, so this test passes for any node; the cast below
            // requires an XmlElement.
            if (!(node is IEnumerable)) return null;
            XmlElement element = (XmlElement)node;
            XmlNodeList subNodes = element.ChildNodes;
            // Every child node counts toward the length, text and whitespace included, so the
            // array can have more slots than child elements. A null conversion leaves a slot at
            // its default, such as 0 for int[].
            int length = subNodes.Count;
            Type itemType = clazz.GetElementType();
            Array arr = Array.CreateInstance(itemType, length);
            for (int i = 0; i < length; i++)//对子节点进行循环转换
            {
                object subResult = ConvertObjectToObject(subNodes[i], itemType);
                if (subResult != null) arr.SetValue(subResult, i);
            }
            return arr;
        }

        /// <summary>
        /// 将XML节点转化为列表对象
        /// </summary>
        /// <param name="node">对象节点，必须是XmlElement类型</param>
        /// <param name="clazz">列表类型，自动根据此类型进行实例化</param>
        /// <returns>返回实例化后的列表对象</returns>
        protected override IList ConvertObjectToCollection(object node, Type clazz)
        {
            if (node == null) return null;
            if (!(node is XmlElement)) return null;
            XmlElement element = (XmlElement)node;
            XmlNodeList subNodes = element.ChildNodes;
            int length = subNodes.Count;
            // The list type comes from clazz's first generic argument only. Any generic target
            // with argument int gives List<int>, and a non-generic target gives List<object>.
            Type itemType = clazz.IsGenericType ? clazz.GetGenericArguments()[0] : typeof(Object);
            Type listType = (typeof(List<>)).MakeGenericType(new Type[] { itemType });
            IList list = (IList)Activator.CreateInstance(listType, length);
            for (int i = 0; i < length; i++)//对子节点进行循环转换
            {
                object subResult = ConvertObjectToObject(subNodes[i], itemType);
                // Null conversions are dropped, so the list can be shorter than the child count.
                if (subResult != null) list.Add(subResult);
            }
            return list;
        }

        protected override void ValidatorEntityIsJObject(object obj, string entityName)
        {
            XmlNodeList nodes = ((XmlNode)obj).ChildNodes;
            // Only the first child is checked. Text first, as in <e>abc</e>, throws
            // VALUE_IS_NOT_A_OBJECT, while no children or an element first passes.
            if (nodes.Count > 0 && !(nodes[0] is XmlElement))
            {
                throw new SerializationException(SerializationErrorCode.VALUE_IS_NOT_A_OBJECT, obj, entityName);
            }
        }

        /// <summary>
        /// Reads a DataDict entry from the key and value elements that XMLSerializer writes.
        /// </summary>
        protected override object ConvertObjectToDataDict(object node)
        {
            XmlElement key = ((XmlElement)node)[KEY];
            XmlElement value = ((XmlElement)node)[VALUE];
            // A missing key or value element gives null for that side rather than an empty string.
            return new DataDict(key == null ? null : key.InnerText, value == null ? null : value.InnerText);
        }
    }
}
