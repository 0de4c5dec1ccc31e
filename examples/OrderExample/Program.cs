/*
 * The registrations have to come first: EnumFactory.Parse looks the enum up in MetadataHelper's
 * registry and throws ArgumentException for a name that is not registered. The order is then built
 * as BaseEntity values keyed by property name, and Print reads each deserialized copy back through
 * those same keys and casts.
 */
using System;
using System.Globalization;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.DataObject.Enums;
using VALRELIO.Runtime.Metadata.Core;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Serialization.Json;
using VALRELIO.Runtime.Serialization.Xml;

// Registers an enum and two entity types in the runtime stand-in, writes an order as JSON and
// as XML, and reads both back.
MetadataHelper metadata = MetadataHelper.Instance;
// Each item is one bit value, so Draft is 1 and Paid is 2; the alias carries the item's text per
// culture.
metadata.Register(new EnumInfo("OrderStatus",
    new EnumItemInfo("Draft", 1, Text("草稿", "Draft")),
    new EnumItemInfo("Paid", 2, Text("已付款", "Paid"))));
metadata.Register(new EntityInfo("Customer",
    new EntityPropertyInfo("Name", new DataType(BasicDataType.STRING_TYPE))));
metadata.Register(new EntityInfo("Order",
    new EntityPropertyInfo("Number", new DataType(BasicDataType.STRING_TYPE)),
    new EntityPropertyInfo("Total", new DataType(BasicDataType.DECIMAL_TYPE)),
    new EntityPropertyInfo("Status", new DataType(BasicDataType.VALRELIO_ENUM_TYPE, "OrderStatus")),
    new EntityPropertyInfo("Title", new DataType(BasicDataType.STRING_TYPE), true),
    new EntityPropertyInfo("Customer", new DataType(BasicDataType.ENTITY_TYPE, "Customer"))));

IEntity customer = new BaseEntity("Customer");
customer["Name"] = "Li Lei";
IEntity order = new BaseEntity("Order");
order["Number"] = "SO-001";
order["Total"] = 128.50m;
// Parse finds the item named "Paid" and gives an enum of value 2; an unknown item name throws
// ArgumentException.
order["Status"] = EnumFactory.Parse("OrderStatus", "Paid");
order["Title"] = Text("春季订单", "Spring order");
order["Customer"] = customer;

string json = JSONHelper.SerializeToJsonString(order);
string xml = XMLHelper.SerializeToXmlString(order);
Console.WriteLine("JSON: " + json);
Console.WriteLine("XML:  " + xml);
Print("from JSON", JSONHelper.DeserializeToEntity(json, "Order"));
Print("from XML", XMLHelper.DeserializeToEntity(xml, "Order"));

static MultilingualString Text(string chinese, string english)
{
    // Passing false makes the culture keys case-sensitive, so "zh-CN" and "zh-cn" would be two
    // entries.
    MultilingualString text = new MultilingualString(false);
    text.SetValue(chinese, "zh-CN");
    text.SetValue(english, "en-US");
    return text;
}

static void Print(string source, IEntity order)
{
    // GetValue gives null for a culture that has no text, and the concatenation prints nothing for
    // it.
    MultilingualString title = (MultilingualString)order["Title"];
    Console.WriteLine(source + ": Number=" + order["Number"] + " Total=" + order["Total"]
        + " Status=" + ((IEnum)order["Status"]).Name
        + " Title=" + title.GetValue(CultureInfo.GetCultureInfo("zh-CN")) + "/" + title.GetValue(CultureInfo.GetCultureInfo("en-US"))
        + " Customer=" + ((IEntity)order["Customer"])["Name"]);
}
