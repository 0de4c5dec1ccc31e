/*
 * xUnit checks of JSONHelper and Helper, run on the sample entities and objects that TestModel
 * builds. They serialize a sample, look at the written shape through Newtonsoft's JObject, then
 * read it back and compare. They also cover null markers, POCO aliases, type and state markers,
 * dates and error codes. Helper.DateFormat is static state: the date test changes it and restores
 * it in a finally block, so later tests still see the old format.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.DataObject.Enums;
using VALRELIO.Runtime.Serialization.Json;
using Xunit;

namespace VALRELIO.Runtime.Serialization.Tests
{
    public class JsonTests
    {
        /// <summary>
        /// DateParseHandling.None keeps date strings as text tokens. Otherwise a date would become
        /// a DateTime token, and the exact text comparison of Created would fail.
        /// </summary>
        private static JObject Parse(string json)
        {
            JsonTextReader reader = new JsonTextReader(new StringReader(json));
            reader.DateParseHandling = DateParseHandling.None;
            return JObject.Load(reader);
        }

        [Fact]
        public void WritesEveryPropertyKindAndSharedEntitiesAsReferences()
        {
            Order order = TestModel.NewOrder();
            string json = JSONHelper.SerializeToJsonString(order);
            StringWriter writer = new StringWriter();
            JSONHelper.SerializeToWriter(order, writer);

            // Both entry points must produce the same text.
            Assert.Equal(json, writer.ToString());
            JObject root = Parse(json);
            Assert.Equal("Order", (string)root["__type"]);
            Assert.Equal(3, (int)root["Count"]);
            Assert.Equal(12.5m, (decimal)root["Total"]);
            Assert.Equal("2026-12-13T10:30:15", (string)root["Created"]);
            Assert.True((bool)root["Paid"]);
            Assert.Equal("绿", (string)root["Color"]["alias"]["zh-CN"]);
            // The composite Mix value is written as an array of item objects, one per set bit,
            // here Red and then Blue.
            Assert.Equal(new[] { "Red", "Blue" }, root["Mix"].Select(e => (string)e["name"]));
            // A shared entity is written in full once, with a __hash; a later occurrence becomes a
            // __reference to that hash.
            Assert.Equal((string)root["Customer"]["__hash"], (string)root["Buyer"]["__reference"]);
            // Parent points back at the root itself, so the cycle ends in a reference to the
            // root's hash.
            Assert.Equal((string)root["__hash"], (string)root["Parent"]["__reference"]);
            Assert.Equal("Partner", (string)root["Partner"]["Name"]);
            Assert.Equal(new[] { "A", "B" }, root["Contacts"].Select(c => (string)c["Name"]));
            Assert.Equal("v", (string)root["Dict"]["value"]);
            Assert.Equal("k2", (string)root["Dicts"][1]["key"]);
            // A string list is written as one comma-joined text, not as a JSON array.
            Assert.Equal("x,y", (string)root["Tags"]);
            Assert.Equal("Blue", (string)root["Colors"][1]["alias"]["en-US"]);
            // A multilingual property is written as an object keyed by culture.
            Assert.Equal("订单", (string)root["Title"]["zh-CN"]);
        }

        [Fact]
        public void ReadsEntityFromTokenAndMarksExplicitNull()
        {
            JObject node = JObject.Parse(JSONHelper.SerializeToJsonString(TestModel.NewOrder()));
            TestModel.AssertOrder(JSONHelper.DeserializeToEntity(node, "Order"));

            // An explicit JSON null on a plain property marks the entity's IsNull, unlike a
            // property left out.
            node["Number"] = JValue.CreateNull();
            node["Tags"] = JValue.CreateNull();
            IEntity order = JSONHelper.DeserializeToEntity(node, "Order");

            Assert.True(order.IsNull("Number"));
            // A collection is never null: the marker is skipped.
            Assert.False(order.IsNull("Tags"));
            Assert.Null(order["Tags"]);

            // A culture whose text is null is dropped when read, leaving only the en-US text, so
            // Count is 1.
            node["Title"]["zh-CN"] = JValue.CreateNull();
            MultilingualString title = (MultilingualString)JSONHelper.DeserializeToEntity(node, "Order")["Title"];
            Assert.Equal(1, title.Count);
        }

        [Fact]
        public void PocoKeepsAliasDefaultAndIgnoredProperties()
        {
            string json = JSONHelper.SerializeToJsonString(TestModel.NewPerson());
            Assert.DoesNotContain("Secret", json);
            Assert.DoesNotContain("nobody", json);

            Person read = JSONHelper.DeserializeToObject<Person>(new StringReader(json));
            TestModel.AssertPerson(read);

            // Name is read from its alias full_name, and Secret stays null even when the input
            // carries it, so the ignore applies on reading too.
            read = JSONHelper.DeserializeToObject<Person>("{\"full_name\": \"Ann\", \"Secret\": \"y\"}");
            Assert.Equal("Ann", read.Name);
            Assert.Null(read.Secret);
        }

        [Fact]
        public void ReadsArraysListsValuesAndDictionaries()
        {
            // Target types: an array, a concrete list, an interface list read from a JArray, an
            // enum matched by the lowercase name "dark", a decimal from a reader, and a DataDict
            // from a key/value object.
            Assert.Equal(new[] { 1, 2 }, JSONHelper.DeserializeToObject<int[]>("[1, 2]"));
            Assert.Equal(new List<int> { 1, 2 }, JSONHelper.DeserializeToObject<List<int>>("[1, 2]"));
            Assert.Equal(new[] { "a" }, JSONHelper.DeserializeToObject<IList<string>>(JArray.Parse("[\"a\"]")));
            Assert.Equal(Shade.Dark, JSONHelper.DeserializeToObject<Shade>("\"dark\""));
            Assert.Equal(2.5m, JSONHelper.DeserializeToObject(new StringReader("2.5"), typeof(decimal)));
            DataDict dict = JSONHelper.DeserializeToObject<DataDict>(JObject.Parse("{\"key\": \"k\", \"value\": \"v\"}"));
            Assert.Equal("k=v", dict.Key + "=" + dict.Value);
        }

        [Fact]
        public void ReadsEntitiesAndEnumsThroughTypeMarkerOrBusinessClass()
        {
            // The target is only IEntity, so the __type marker that the serializer wrote picks the
            // Customer metadata.
            IEntity customer = JSONHelper.DeserializeToObject<IEntity>(JSONHelper.SerializeToJsonString(TestModel.Customer("C")));
            Assert.Equal("C", customer["Name"]);
            Assert.Equal("Customer", customer.GetTypeName());

            // A bare VALRELIOEnum target takes its enum type from __type and its item from name;
            // Blue is 4 in the test's Color metadata.
            VALRELIOEnum blue = JSONHelper.DeserializeToObject<VALRELIOEnum>("{\"__type\": \"Color\", \"name\": \"Blue\"}");
            Assert.Equal(4, blue.Value);
            // With the Color class as target, a plain string names the item, and the result is of
            // that class.
            Assert.IsType<Color>(JSONHelper.DeserializeToObject<Color>("\"Red\""));

            Order order = (Order)JSONHelper.DeserializeToObject(JSONHelper.SerializeToJsonString(TestModel.NewOrder()), typeof(Order));
            TestModel.AssertOrder(order);
        }

        [Theory]
        [InlineData(null, EntityState.Normal, EntityState.Normal)]
        [InlineData("false", EntityState.Normal, EntityState.Normal)]
        [InlineData("true", EntityState.Deleted, EntityState.Created)]
        public void ChangeSummaryAppliesEachEntityState(string flag, EntityState root, EntityState customer)
        {
            // Row three traced: __changeSummary true lets "Deleted" mark the root Deleted, and
            // lowercase "created" marks Customer Created. "modified" and "normal" leave Normal.
            // Without the flag, or with it false, every __state is ignored.
            string json = "{" + (flag == null ? "" : "\"__changeSummary\": " + flag + ", ") +
                "\"__state\": \"Deleted\", \"Customer\": {\"__state\": \"created\"}, " +
                "\"Buyer\": {\"__state\": \"modified\"}, \"Partner\": {\"__state\": \"normal\"}}";

            IEntity order = JSONHelper.DeserializeToEntity(json, "Order");

            Assert.Equal(root, ((IBaseEntity)order).GetChangeSummary().State);
            Assert.Equal(customer, ((IBaseEntity)order["Customer"]).GetChangeSummary().State);
            Assert.Equal(EntityState.Normal, ((IBaseEntity)order["Buyer"]).GetChangeSummary().State);
            Assert.Equal(EntityState.Normal, ((IBaseEntity)order["Partner"]).GetChangeSummary().State);
        }

        [Fact]
        public void TypeMarkerIsReadFromObjectsOnly()
        {
            // Only an object whose __type is a string gives a type name; an array or a numeric
            // __type gives null.
            Assert.Equal("Customer", JSONHelper.GetTypeFromJsonObject(JObject.Parse(JSONHelper.SerializeToJsonString(TestModel.Customer("C")))));
            Assert.Null(JSONHelper.GetTypeFromJsonObject(new JArray()));
            Assert.Null(JSONHelper.GetTypeFromJsonObject(JObject.Parse("{\"__type\": 1}")));
        }

        [Fact]
        public void DatesFollowTheCallersFormat()
        {
            // The format is global, so it is restored in finally even when an assertion fails.
            string format = Helper.DateFormat;
            try
            {
                // This format has no seconds: the sample time loses them, and it reads back with
                // zero seconds and Kind Utc. ISO text no longer matches the format, so it throws
                // FormatException.
                Helper.DateFormat = "dd/MM/yyyy HH:mm";
                string text = Helper.ConvertDateTimeToString(TestModel.Created);
                Assert.Equal("13/12/2026 10:30", text);
                DateTime time = Helper.ConvertStringToDateTime(text);
                Assert.Equal(new DateTime(2026, 12, 13, 10, 30, 0), time);
                Assert.Equal(DateTimeKind.Utc, time.Kind);
                Assert.Contains("\"Created\":\"13/12/2026 10:30\"", JSONHelper.SerializeToJsonString(TestModel.NewOrder()));
                Assert.Throws<FormatException>(() => Helper.ConvertStringToDateTime("2026-12-13T10:30:15"));
            }
            finally
            {
                Helper.DateFormat = format;
            }
        }

        [Fact]
        public void CollectionsAreRecognised()
        {
            // Lists, list interfaces, arrays and ArrayList count as collections; a dictionary and
            // a string do not, even though both are enumerable.
            Assert.True(Helper.IsCollection(typeof(List<int>)));
            Assert.True(Helper.IsCollection(typeof(IList<int>)));
            Assert.True(Helper.IsCollection(typeof(int[])));
            Assert.True(Helper.IsCollection(typeof(ArrayList)));
            Assert.False(Helper.IsCollection(typeof(Dictionary<string, int>)));
            Assert.False(Helper.IsCollection(typeof(string)));
        }

        [Fact]
        public void ReferenceToUnseenHash()
        {
            // An entity read ignores a __reference to a hash it has not seen and still reads its
            // other properties. A POCO read fails instead, and the ArgumentException is wrapped
            // under JSON_DESERIALIZE_FAILURE.
            IEntity order = JSONHelper.DeserializeToEntity("{\"__reference\": \"9\", \"Number\": \"N\"}", "Order");
            Assert.Equal("N", order["Number"]);

            SerializationException error = Assert.Throws<SerializationException>(() => JSONHelper.DeserializeToObject<Person>("{\"__reference\": \"9\"}"));
            Assert.Contains(SerializationErrorCode.JSON_DESERIALIZE_FAILURE, error.Message);
            Assert.IsType<ArgumentException>(error.InnerException);
        }

        [Fact]
        public void ErrorsEndInSerializationExceptionWithTheirCode()
        {
            // Truncated JSON, a string where an entity class is expected, an array for a POCO, and
            // a list type with no Add method each give their own code.
            AssertCode(SerializationErrorCode.JSON_DESERIALIZE_FAILURE, () => JSONHelper.DeserializeToEntity("{\"Number\":", "Order"));
            AssertCode(SerializationErrorCode.VALUE_IS_NOT_A_OBJECT, () => JSONHelper.DeserializeToObject<Order>("\"x\""));
            AssertCode(SerializationErrorCode.JSON_DESERIALIZE_FAILURE, () => JSONHelper.DeserializeToObject<Person>("[]"));
            AssertCode(SerializationErrorCode.CLASS_MUST_HAVE_ADD_METHOD, () => JSONHelper.DeserializeToObject<NoAddList>("[1]"));

            // A failure inside one property is wrapped under DESERIALIZER_PROPERTY_IS_ERROT. Its
            // inner exception carries the specific code: a plain string for the multilingual
            // Title, or a string for the Customer entity.
            SerializationException error = AssertCode(SerializationErrorCode.DESERIALIZER_PROPERTY_IS_ERROT,
                () => JSONHelper.DeserializeToEntity("{\"Title\": \"x\"}", "Order"));
            Assert.Contains(SerializationErrorCode.MULTILANGUAGE_VALUE_IS_ERROR, error.InnerException.Message);
            error = AssertCode(SerializationErrorCode.DESERIALIZER_PROPERTY_IS_ERROT,
                () => JSONHelper.DeserializeToEntity("{\"Customer\": \"x\"}", "Order"));
            Assert.Contains(SerializationErrorCode.VALUE_IS_NOT_A_OBJECT, error.InnerException.Message);
        }

        internal static SerializationException AssertCode(string code, Action action)
        {
            // The code is only required to appear somewhere in Message. The exception is returned
            // so that callers can check the inner one.
            SerializationException error = Assert.Throws<SerializationException>(action);
            Assert.Contains(code, error.Message);
            return error;
        }
    }
}
