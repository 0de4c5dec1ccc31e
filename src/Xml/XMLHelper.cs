/*
 * Converts objects to XML text and XML back to entities or typed objects. Serialization builds an
 * XmlElement tree with XMLSerializer and writes it through an XmlWriter, either to a new string or
 * to a caller's TextWriter. Deserialization loads strings or readers into an XmlDocument, then
 * hands the root element to the XmlElement overloads, which pick an XMLDeserializer from the
 * change-summary attribute. Each public method logs a SerializationException and rethrows it
 * unchanged, and logs and wraps any other exception in a new SerializationException.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using VALRELIO.Runtime.Common.Logging;
using VALRELIO.Runtime.DataObject.Entity;

namespace VALRELIO.Runtime.Serialization.Xml
{
	/// <summary>
	/// Xml共通帮助类库
	/// <para>1、将实体序列化为Xml结构</para>
	/// <para>2、将Xml结构反序列化为实体</para>
	/// </summary>
	public class XMLHelper:Helper
	{
        /// <summary>
        /// One logger is shared by every method and used only for error traces written before a
        /// rethrow.
        /// </summary>
        private static readonly IGTPLog logger = VALRELIOLogManager.GetLogger<XMLHelper>();
        
        /// <summary>
        /// 根据xml节点获得数据类型
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public static string GetTypeFromXmlElement(XmlElement node)
        {
            // A null node gives null here rather than an exception.
            if (node == null)
            {
                return null;
            }
            // An element without the type attribute yields an empty string, so a null result only
            // ever means a null node.
            return node.GetAttribute(TYPE_FIELD);
        }

        /// <summary>
        /// 序列化(文本)
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static string SerializeToXmlString(object o)
        {
            try
            {
                // If the converter returns something other than an XmlElement, node is null and
                // WriteTo throws, which the general catch wraps.
                XmlElement node = SerializeToXmlNode(o);
                

                StringWriter sr = new StringWriter();
                XmlWriter xw = XmlWriter.Create(sr);
                node.WriteTo(xw);
                // XmlWriter buffers its output, so without this flush the StringWriter could still
                // be missing part of the XML.
                xw.Flush();
                return sr.ToString();
            }
            catch (SerializationException sException)
            {
                logger.WriteTraceLog(LogLevel.Error, sException.Message);
                throw;
            }
            catch (Exception ex)
            {
                logger.WriteTraceLog(LogLevel.Error, " 实体序列化为json失败 ");
                // The wrapper names the runtime type of the argument, or null for a null argument.
                throw new SerializationException(ex, SerializationErrorCode.JSON_SERIALIZE_FAILURE, new Object[] { o?.GetType().FullName });
            }
        }

        /// <summary>
        /// 序列化
        /// </summary>
        /// <param name="o"></param>
        /// <param name="writer"></param>
        public static void SerializeToXmlWriter(object o, TextWriter writer)
        {
            try
            {
                // The serializer is given the writer's encoding, and the writer settings below get
                // the same encoding.
                System.Xml.XmlNode node = SerializeToXmlNode(o, writer.Encoding);

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Encoding = writer.Encoding;
                XmlWriter xw = XmlWriter.Create(writer, settings);
                node.WriteTo(xw);
                // The XmlWriter is flushed but not closed, so the caller's TextWriter stays open
                // and remains the caller's to close.
                xw.Flush();
            }
            catch (SerializationException sException)
            {
                logger.WriteTraceLog(LogLevel.Error, sException.Message);
                throw;
            }
            catch (Exception ex)
            {
                logger.WriteTraceLog(LogLevel.Error, " 实体序列化为json失败 ");
                throw new SerializationException(ex, SerializationErrorCode.JSON_SERIALIZE_FAILURE, new Object[] { o?.GetType().FullName });
            }
        }
        
        /// <summary>
        /// 将实体或值序列化为Xml结构
        /// <para>1、基本类型、日期对象、实体、IEnum（动态枚举及复合枚举）</para>
        /// <para>2、动态列表、列表、字典</para>
        /// </summary>
        /// <param name="o"></param>
        /// <returns>Xml节点</returns>
        private static XmlElement SerializeToXmlNode(object o)
        {
            // The result is cast with as, so a non-element result becomes null instead of throwing
            // here.
            return new XMLSerializer().ConvertToObject(o) as XmlElement;
        }
        /// <summary>
        /// 将实体或值序列化为Xml结构
        /// <para>1、基本类型、日期对象、实体、IEnum（动态枚举及复合枚举）</para>
        /// <para>2、动态列表、列表、字典</para>
        /// </summary>
        /// <param name="o"></param>
        /// <returns>Xml节点</returns>
        private static XmlElement SerializeToXmlNode(object o,Encoding encoding)
        {
            return new XMLSerializer(encoding).ConvertToObject(o) as XmlElement;
        }

        /// <summary>
        /// 将xml节点反序列化为实体
        /// </summary>
        /// <param name="node">xml节点</param>
        /// <param name="entityName">实体类型名称</param>
        /// <returns></returns>
        public static IEntity DeserializeToEntity(XmlElement node, string entityName)
        {
            // This read happens outside the try, so a null node throws a NullReferenceException
            // that is neither logged nor wrapped.
            string changeSummary = node.GetAttribute(CHANGE_SUMMARY_FLAGS);
            XMLDeserializer deserializer = null;
            // The initial value is always overwritten by TryParse.
            bool isChange = true;
            // An attribute of "True" parses to true and takes the else branch. "false", a missing
            // attribute or text such as "yes" takes the first branch. Both branches build the same
            // deserializer, so the flag does not change the result.
            if (!Boolean.TryParse(changeSummary, out isChange) || !isChange)
            {
                //不维护 ChangeSummary
                deserializer = new XMLDeserializer();
            }
            else
            {
                // XML has no change-summary reader, so a true flag is read as plain XML.
                deserializer = new XMLDeserializer();
            }
            try
            {
                // The entity type is chosen by entityName, not by the node's own type attribute.
                return deserializer.ConvertObjectToEntity(node, entityName) ;
            }
            catch (SerializationException sException)
            {
                logger.WriteTraceLog(LogLevel.Error, sException.Message);
                throw;
            }
            catch (Exception ex)
            {
                logger.WriteTraceLog(LogLevel.Error, " 实体序列化为json失败 ");
                // The wrapper names the requested entity type because no runtime type is available
                // here.
                throw new SerializationException(ex, SerializationErrorCode.JSON_SERIALIZE_FAILURE, new Object[] { entityName });
            }
        }

        /// <summary>
        /// 将xml反序列化为实体(需要扩展xml进行验证)
        /// </summary>
        /// <param name="xml">符合结构的Xml对象</param>
        /// <param name="entityName">实体类型名称</param>
        /// <returns></returns>
        public static IEntity DeserializeToEntity(string xml, string entityName)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading does not fetch external resources such as DTDs or
            // entities.
            doc.XmlResolver = null;
            // Malformed XML throws an XmlException here. This overload has no try, so that
            // exception reaches the caller unwrapped, unlike the string overload for types.
            doc.LoadXml(xml);

            // Only the root element is passed on, so content outside it is ignored.
            return DeserializeToEntity(doc.DocumentElement, entityName);
        }
        /// <summary>
        /// 将xml节点反序列化为对象
        /// </summary>
        /// <typeparam name="T">目标类型</typeparam>
        /// <param name="node">Xml文档节点</param>
        /// <returns></returns>
        public static T DeserializeToObject<T>(XmlElement node)
        {
            // The cast happens after the wrapped call, so a result of the wrong type throws an
            // InvalidCastException that is not wrapped.
            return (T)DeserializeToObject(node, typeof(T));
        }

        /// <summary>
        /// 将xml反序列化为对象
        /// </summary>
        /// <typeparam name="T">目标类型</typeparam>
        /// <param name="xml">符合结构的Xml对象</param>
        /// <returns></returns>
        public static T DeserializeToObject<T>(string xml)
        {
            return (T)DeserializeToObject(xml, typeof(T));
        }

        /// <summary>
        /// 将Xml读取器反序列化为对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static T DeserializeToObject<T>(TextReader reader)
        {
            return (T)DeserializeToObject(reader, typeof(T));
        }

        /// <summary>
        /// 将xml节点反序列化为对象(数组、列表、字典、实体)
        /// </summary>
        /// <param name="node">Xml文档节点</param>
        /// <param name="clazz">目标类型</param>
        /// <returns></returns>
        public static object DeserializeToObject(XmlElement node,Type clazz)
        {
             // Same rule as the entity overload.
             string changeSummary = node.GetAttribute(CHANGE_SUMMARY_FLAGS);
            // The same change-summary rule as the entity overload applies: both branches create
            // the same plain deserializer.
            XMLDeserializer deserializer = null;
            bool isChange = true;
            if (!Boolean.TryParse(changeSummary, out isChange) || !isChange)
            {
                //不维护 ChangeSummary
                deserializer = new XMLDeserializer();
            }
            else
            {
                // XML has no change-summary reader, so a true flag is read as plain XML.
                deserializer = new XMLDeserializer();
            }
            try
            {
                // The target type comes from clazz, which the generic overloads pass as typeof(T).
                return deserializer.ConvertObjectToObject(node, clazz);
            }
            catch (SerializationException sException)
            {
                logger.WriteTraceLog(LogLevel.Error, sException.Message);
                throw;
            }
            catch (Exception ex)
            {
                // The log text and the wrapper both name clazz.FullName, so a failing type can be
                // found from the log alone.
                logger.WriteTraceLog(LogLevel.Error, "xml反序列化为实体失败"+clazz.FullName);
                throw new SerializationException(ex, SerializationErrorCode.XML_DESERIALIZE_FAILURE, new Object[] { clazz.FullName });
            }
        }

        /// <summary>
        /// 将xml反序列化为对象(需要扩展xml进行验证)
        /// </summary>
        /// <param name="xml">符合结构的Xml对象</param>
        /// <param name="clazz">目标类型</param>
        /// <returns></returns>
        public static object DeserializeToObject(string xml, Type clazz)
        {
            try
            {
                 // Parsing is inside the try, so a malformed string is wrapped as an XML
                 // deserialization failure.
                 XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(xml);
                // A failure in the element overload is logged and rethrown there as a
                // SerializationException, then logged again by the first catch below and rethrown
                // unchanged.
                return DeserializeToObject(doc.DocumentElement, clazz);
            }
            catch (SerializationException sException)
            {
                logger.WriteTraceLog(LogLevel.Error, sException.Message);
                throw;
            }
            catch (Exception ex)
            {
                logger.WriteTraceLog(LogLevel.Error, "xml反序列化为实体失败"+clazz.FullName);
                throw new SerializationException(ex, SerializationErrorCode.XML_DESERIALIZE_FAILURE, new Object[] { clazz.FullName });
            }
        }

        /// <summary>
        /// 将Xml读取器反序列化为对象 
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="clazz"></param>
        /// <returns></returns>
        public static object DeserializeToObject(TextReader reader, Type clazz)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                // Load reads the text from the reader but does not close it, so the caller still
                // owns the reader.
                doc.Load(reader);
                // The root element goes through the same element overload as the string path, so
                // both input forms share one set of conversion rules.
                return DeserializeToObject(doc.DocumentElement, clazz);
            }
            catch (SerializationException sException)
            {
                logger.WriteTraceLog(LogLevel.Error, sException.Message);
                throw;
            }
            catch (Exception ex)
            {
                logger.WriteTraceLog(LogLevel.Error, "xml反序列化为实体失败"+clazz.FullName);
                throw new SerializationException(ex, SerializationErrorCode.XML_DESERIALIZE_FAILURE, new Object[] { clazz.FullName });
            }
        }

	
	}
}
