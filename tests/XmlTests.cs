/*
 * Tests the XML helper. It writes an Order to a string and to a UTF-8 stream writer and inspects
 * the resulting elements. It reads Orders back from strings and parsed elements, and reads a POCO
 * along with arrays, lists, enums and dictionaries. It also reads the type marker, and checks that
 * failures surface as SerializationException carrying their error codes. Load and Property are
 * small DOM helpers that the assertions build on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.DataObject.Enums;
using VALRELIO.Runtime.Serialization.Xml;
using Xunit;

namespace VALRELIO.Runtime.Serialization.Tests
{
    public class XmlTests
    {
        private static XmlElement Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }

        /// <summary>
        /// The XPath matches any child element by its name attribute, whatever its tag, because
        /// property kinds use different tags. Only direct children are searched, so nested values
        /// need their own element passed in, as with customer, and null comes back when nothing
        /// matches.
        /// </summary>
        private static XmlElement Property(XmlElement node, string name)
        {
            return (XmlElement)node.SelectSingleNode("*[@name='" + name + "']");
        }

        [Fact]
        public void WritesEveryPropertyKindToStringAndUtf8Writer()
        {
            Order order = TestModel.NewOrder();
            string xml = XMLHelper.SerializeToXmlString(order);
            MemoryStream stream = new MemoryStream();
            // UTF8Encoding(false) writes no byte order mark; GetString would keep a mark as a
            // leading character and break the StartsWith check.
            StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
            XMLHelper.SerializeToXmlWriter(order, writer);
            // StreamWriter buffers its output, so the stream holds nothing complete until it is
            // flushed.
            writer.Flush();
            string written = Encoding.UTF8.GetString(stream.ToArray());

            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", written);
            // Only the text from the end of the declaration onward is compared, so the two
            // declarations may differ while the bodies must match exactly.
            Assert.Equal(xml.Substring(xml.IndexOf("?>")), written.Substring(written.IndexOf("?>")));
            XmlElement root = Load(written);
            Assert.Equal("Order", root.GetAttribute("__type"));
            Assert.Equal("12.5", Property(root, "Total").InnerText);
            Assert.Equal("2026-12-13T10:30:15", Property(root, "Created").InnerText);
            // An enum property holds an alias child with one element per culture.
            Assert.Equal("绿", Property(root, "Color").SelectSingleNode("alias/zh-CN").InnerText);
            Assert.Equal("VALRELIOEnums", Property(root, "Mix").Name);
            // The flag combination is written as its two items, Red and Blue, not as the number 5.
            Assert.Equal(2, Property(root, "Mix").ChildNodes.Count);
            XmlElement customer = Property(root, "Customer");
            Assert.Equal("张三", Property(customer, "Name").InnerText);
            // The shared customer is written once; Buyer carries only a __reference equal to the
            // Customer element's __hash.
            Assert.Equal(customer.GetAttribute("__hash"), Property(root, "Buyer").GetAttribute("__reference"));
            Assert.Equal(root.GetAttribute("__hash"), Property(root, "Parent").GetAttribute("__reference"));
            Assert.Equal(2, Property(root, "Contacts").ChildNodes.Count);
            Assert.Equal("v", Property(root, "Dict")["value"].InnerText);
            Assert.Equal("k2", Property(root, "Dicts").ChildNodes[1]["key"].InnerText);
            Assert.Equal("x,y", Property(root, "Tags").InnerText);
            Assert.Equal("Blue", Property(root, "Colors").ChildNodes[1]["name"].InnerText);
            Assert.Equal("Order", Property(root, "Title")["en-US"].InnerText);
        }

        [Fact]
        public void ReadsEntityFromElementAndMarksIsNull()
        {
            XmlElement root = Load(XMLHelper.SerializeToXmlString(TestModel.NewOrder()));
            TestModel.AssertOrder(XMLHelper.DeserializeToEntity(root, "Order"));

            // Setting __changeSummary on the root must not change what is read, through either the
            // entity or the object entry point.
            root.SetAttribute("__changeSummary", "true");
            TestModel.AssertOrder(XMLHelper.DeserializeToEntity(root, "Order"));
            TestModel.AssertOrder((IEntity)XMLHelper.DeserializeToObject(root, typeof(Order)));

            // An isNull attribute on a property element makes the read entity report that property
            // as null.
            Property(root, "Number").SetAttribute("isNull", "true");
            Assert.True(XMLHelper.DeserializeToEntity(root, "Order").IsNull("Number"));
        }

        [Fact]
        public void PocoKeepsAliasDefaultAndIgnoredProperties()
        {
            string xml = XMLHelper.SerializeToXmlString(TestModel.NewPerson());
            Assert.DoesNotContain("Secret", xml);
            // The absence of "nobody" shows that a value equal to the alias default is left out.
            Assert.DoesNotContain("nobody", xml);

            Person read = XMLHelper.DeserializeToObject<Person>(new StringReader(xml));
            TestModel.AssertPerson(read);

            // Hand-written input that uses the alias element name and also supplies the ignored
            // property, which must stay null.
            read = XMLHelper.DeserializeToObject<Person>("<object><property name=\"full_name\">Ann</property><property name=\"Secret\">y</property></object>");
            Assert.Equal("Ann", read.Name);
            Assert.Null(read.Secret);
        }

        [Fact]
        public void ReadsArraysListsEntitiesEnumsAndDictionaries()
        {
            Assert.Equal(new[] { 1, 2 }, XMLHelper.DeserializeToObject<int[]>(XMLHelper.SerializeToXmlString(new[] { 1, 2 })));
            // The target is an interface, so the reader supplies a concrete list for the plain
            // array element.
            Assert.Equal(new[] { "a" }, XMLHelper.DeserializeToObject<IList<string>>(Load("<array><property>a</property></array>")));

            IEntity customer = XMLHelper.DeserializeToObject<IEntity>(XMLHelper.SerializeToXmlString(TestModel.Customer("C")));
            Assert.Equal("C", customer["Name"]);
            TestModel.AssertOrder((IEntity)XMLHelper.DeserializeToObject(XMLHelper.SerializeToXmlString(TestModel.NewOrder()), typeof(Order)));

            // A multi-item enum element is read by combining its items: Red | Blue gives 5.
            VALRELIOEnum mix = XMLHelper.DeserializeToObject<VALRELIOEnum>("<VALRELIOEnums __type=\"Color\">" +
                "<VALRELIOEnum><name>Red</name></VALRELIOEnum><VALRELIOEnum><name>Blue</name></VALRELIOEnum></VALRELIOEnums>");
            Assert.Equal(5, mix.Value);
            Assert.Equal(2, XMLHelper.DeserializeToObject<Color>("<property>Green</property>").Value);

            List<Tag> tags = XMLHelper.DeserializeToObject<List<Tag>>(XMLHelper.SerializeToXmlString(
                new List<Tag> { new Tag { Name = "a" }, new Tag { Name = "b" } }));
            Assert.Equal(new[] { "a", "b" }, tags.ConvertAll(t => t.Name));

            // A dictionary entry is read from key and value child elements.
            DataDict dict = XMLHelper.DeserializeToObject<DataDict>(Load("<object><key>k</key><value>v</value></object>"));
            Assert.Equal("k=v", dict.Key + "=" + dict.Value);
        }

        [Fact]
        public void TypeMarkerIsReadFromTheElement()
        {
            Assert.Equal("Customer", XMLHelper.GetTypeFromXmlElement(Load(XMLHelper.SerializeToXmlString(TestModel.Customer("C")))));
            // An element with no __type attribute gives an empty string, and a null element gives
            // null without throwing.
            Assert.Equal("", XMLHelper.GetTypeFromXmlElement(Load("<object/>")));
            Assert.Null(XMLHelper.GetTypeFromXmlElement(null));
        }

        [Fact]
        public void ErrorsEndInSerializationExceptionWithTheirCode()
        {
            // The unclosed tag is malformed XML and maps to the XML failure code.
            JsonTests.AssertCode(SerializationErrorCode.XML_DESERIALIZE_FAILURE, () => XMLHelper.DeserializeToObject<Person>("<object>"));
            JsonTests.AssertCode(SerializationErrorCode.VALUE_IS_NOT_A_OBJECT, () => XMLHelper.DeserializeToEntity("<object>text</object>", "Order"));

            // The empty multilanguage element fails inside the Title property. The outer exception
            // carries the property-level code, and the multilanguage code appears in the inner
            // exception's message.
            SerializationException error = JsonTests.AssertCode(SerializationErrorCode.DESERIALIZER_PROPERTY_IS_ERROT,
                () => XMLHelper.DeserializeToEntity("<object><MultiLanguage name=\"Title\"/></object>", "Order"));
            Assert.Contains(SerializationErrorCode.MULTILANGUAGE_VALUE_IS_ERROR, error.InnerException.Message);
        }
    }
}
