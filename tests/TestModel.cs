/*
 * Shared fixture for the serialization tests. A module initializer registers the Color enum and
 * the Customer and Order entity metadata by name. The factory methods build an Order and a Person
 * that cover many kinds of property value, including a shared entity, a self-cycle and a shared
 * enum instance. Each Assert method is the read-side counterpart of one factory. It checks CLR
 * types and object identity as well as values, so a reader that copies where it should resolve a
 * reference fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using VALRELIO.Runtime.DataObject;
using VALRELIO.Runtime.DataObject.Entity;
using VALRELIO.Runtime.DataObject.Enums;
using VALRELIO.Runtime.Metadata.Core;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Serialization.Label;
using Xunit;

// Helper.DateFormat is shared by the whole process, and one test sets it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VALRELIO.Runtime.Serialization.Tests
{
    /// <summary>
    /// Order adds no members to BaseEntity, but AssertOrder requires that a read by type name
    /// "Order" yields this class, which carries that name in its Business attribute.
    /// </summary>
    [Business("Order")]
    public class Order : BaseEntity
    {
    }

    /// <summary>
    /// The Business name links this class to the registered Color enum, so reading the text Green
    /// with target type Color gives value 2.
    /// </summary>
    [Business("Color")]
    public class Color : VALRELIOEnum
    {
    }

    public enum Shade
    {
        Light,
        Dark
    }

    public class Person
    {
        /// <summary>
        /// The XML reader fills Name from an element named full_name, and when the element is
        /// absent, Name still comes back as the second argument.
        /// </summary>
        [Alias("full_name", "nobody")]
        public string Name { get; set; }

        public int Age { get; set; }

        /// <summary>
        /// Ignored in both directions: it is not written, and a Secret element in the input is not
        /// read into it.
        /// </summary>
        [SerializerIgnore]
        public string Secret { get; set; }

        public Shade Shade { get; set; }

        public int[] Scores { get; set; }

        public List<string> Nicknames { get; set; }

        /// <summary>
        /// Declared through an interface, so the reader has to choose a concrete list type itself.
        /// </summary>
        public IList<Person> Friends { get; set; }

        public int? Rank { get; set; }

        public Guid Id { get; set; }

        public TimeSpan Wait { get; set; }

        public VALRELIOEnum Favourite { get; set; }

        public VALRELIOEnum Usual { get; set; }
    }

    /// <summary>
    /// Every instance has the same hash code.
    /// </summary>
    public class Tag
    {
        public string Name { get; set; }

        /// <summary>
        /// With equal hash codes for every Tag, the XML list test shows that two different Tags are
        /// both written in full and read back as a and b, not as one object plus a reference.
        /// </summary>
        public override int GetHashCode()
        {
            return 1;
        }
    }

    /// <summary>
    /// A collection class without an Add method.
    /// </summary>
    public class NoAddList : ReadOnlyCollectionBase
    {
    }

    /// <summary>
    /// The metadata every test uses, and an Order with every property kind.
    /// </summary>
    public static class TestModel
    {
        /// <summary>
        /// AssertOrder compares against this value, and the XML writer emits it with no fractional
        /// seconds and no zone suffix.
        /// </summary>
        public static readonly DateTime Created = new DateTime(2026, 12, 13, 10, 30, 15);

        /// <summary>
        /// As a module initializer this runs when the test assembly loads, before any test, so
        /// every helper can resolve Color, Customer and Order by name. Order refers to itself
        /// through Parent. Customer is used as a single entity (Customer, Buyer), as a VO (Partner)
        /// and as a list (Contacts).
        /// </summary>
        [ModuleInitializer]
        internal static void Register()
        {
            MetadataHelper metadata = MetadataHelper.Instance;
            // The item values are separate bits, so Red | Blue is 1 | 4 = 5, the Mix value that
            // AssertOrder and the XML enum test expect.
            metadata.Register(new EnumInfo("Color",
                new EnumItemInfo("Red", 1, Text("红", "Red")),
                new EnumItemInfo("Green", 2, Text("绿", "Green")),
                new EnumItemInfo("Blue", 4, Text("蓝", "Blue"))));
            metadata.Register(new EntityInfo("Customer",
                new EntityPropertyInfo("Name", new DataType(BasicDataType.STRING_TYPE))));
            metadata.Register(new EntityInfo("Order",
                new EntityPropertyInfo("Number", new DataType(BasicDataType.STRING_TYPE)),
                new EntityPropertyInfo("Count", new DataType(BasicDataType.INT_TYPE)),
                new EntityPropertyInfo("Total", new DataType(BasicDataType.DECIMAL_TYPE)),
                new EntityPropertyInfo("Created", new DataType(BasicDataType.DATETIME_TYPE)),
                new EntityPropertyInfo("Paid", new DataType(BasicDataType.BOOLEAN_TYPE)),
                new EntityPropertyInfo("Color", new DataType(BasicDataType.VALRELIO_ENUM_TYPE, "Color")),
                new EntityPropertyInfo("Mix", new DataType(BasicDataType.VALRELIO_ENUM_TYPE, "Color")),
                new EntityPropertyInfo("Customer", new DataType(BasicDataType.ENTITY_TYPE, "Customer")),
                new EntityPropertyInfo("Buyer", new DataType(BasicDataType.ENTITY_TYPE, "Customer")),
                new EntityPropertyInfo("Partner", new DataType(BasicDataType.ENTITY_VO_TYPE, "Customer")),
                new EntityPropertyInfo("Contacts", new DataType(BasicDataType.ENTITY_TYPE, "Customer", true)),
                new EntityPropertyInfo("Parent", new DataType(BasicDataType.ENTITY_TYPE, "Order")),
                new EntityPropertyInfo("Dict", new DataType(BasicDataType.DATA_DICT_TYPE)),
                new EntityPropertyInfo("Dicts", new DataType(BasicDataType.DATA_DICT_LIST_TYPE)),
                new EntityPropertyInfo("Tags", new DataType(BasicDataType.STRING_LIST_TYPE)),
                new EntityPropertyInfo("Colors", new DataType(BasicDataType.VALRELIO_ENUM_LIST_TYPE, "Color")),
                new EntityPropertyInfo("Title", new DataType(BasicDataType.STRING_TYPE), true)));
        }

        /// <summary>
        /// Keys the two texts by zh-CN and en-US. AssertOrder reads each back through GetValue with
        /// the matching CultureInfo, and the XML writer emits each as a child element named by its
        /// culture code.
        /// </summary>
        public static MultilingualString Text(string chinese, string english)
        {
            MultilingualString text = new MultilingualString(false);
            text.SetValue(chinese, "zh-CN");
            text.SetValue(english, "en-US");
            return text;
        }

        /// <summary>
        /// Builds a plain BaseEntity named Customer with no subclass, so reads of it are checked by
        /// their Name value, not by CLR type.
        /// </summary>
        public static IEntity Customer(string name)
        {
            IEntity customer = new BaseEntity("Customer");
            customer["Name"] = name;
            return customer;
        }

        /// <summary>
        /// Customer and Buyer share one entity, and Parent is the order itself.
        /// </summary>
        public static Order NewOrder()
        {
            Order order = new Order();
            IEntity customer = Customer("张三");
            order["Number"] = "SO-1";
            order["Count"] = 3;
            order["Total"] = 12.5m;
            order["Created"] = Created;
            order["Paid"] = true;
            order["Color"] = EnumFactory.Parse("Color", "Green");
            order["Mix"] = EnumFactory.Parse("Color", "Red") | EnumFactory.Parse("Color", "Blue");
            order["Customer"] = customer;
            order["Buyer"] = customer;
            order["Partner"] = Customer("Partner");
            order["Contacts"] = new List<IEntity> { Customer("A"), Customer("B") };
            // This self-reference forces the writer to emit a reference to the root instead of
            // recursing; the XML test compares Parent's __reference with the root's __hash.
            order["Parent"] = order;
            order["Dict"] = new DataDict("k", "v");
            DataDictList dicts = new DataDictList();
            dicts.Add("k1", "v1");
            dicts.Add("k2", "v2");
            order["Dicts"] = dicts;
            // Built from comma-joined text. The XML form writes the same single text back, and
            // AssertOrder expects the two items x and y.
            order["Tags"] = StringList.ValueOf("x,y");
            // Red is added before Blue, and AssertOrder checks that this order survives the round
            // trip.
            IGTPEnumList colors = EnumFactory.GetList("Color");
            colors.Add(EnumFactory.Parse("Color", "Red"));
            colors.Add(EnumFactory.Parse("Color", "Blue"));
            order["Colors"] = colors;
            order["Title"] = Text("订单", "Order");
            return order;
        }

        /// <summary>
        /// Its Name is the alias default and Secret is ignored, so neither is written. Favourite
        /// and Usual hold one enum instance, so Usual is written as a reference.
        /// </summary>
        public static Person NewPerson()
        {
            // AssertPerson's Same check requires the reader to rebuild this single shared instance
            // from the written reference.
            VALRELIOEnum red = EnumFactory.Parse("Color", "Red");
            return new Person
            {
                Name = "nobody", Age = 30, Secret = "s", Shade = Shade.Dark, Scores = new[] { 1, 2 },
                Nicknames = new List<string> { "Al" }, Friends = new List<Person> { new Person { Name = "Bob" } },
                Rank = 2, Id = new Guid("3f2504e0-4f89-11d3-9a0c-0305e82c3301"), Wait = TimeSpan.FromMinutes(90),
                Favourite = red, Usual = red
            };
        }

        /// <summary>
        /// Checks that a Person read back holds every value of NewPerson() but Secret.
        /// </summary>
        public static void AssertPerson(Person read)
        {
            // The ignored property keeps its default after a read.
            Assert.Null(read.Secret);
            // Name was not written, so this value can only come from the reader filling in the
            // alias default.
            Assert.Equal("nobody", read.Name);
            Assert.Equal(30, read.Age);
            Assert.Equal(Shade.Dark, read.Shade);
            Assert.Equal(new[] { 1, 2 }, read.Scores);
            Assert.Equal(new[] { "Al" }, read.Nicknames);
            Assert.Equal("Bob", read.Friends.Single().Name);
            Assert.Equal(2, read.Rank);
            Assert.Equal(new Guid("3f2504e0-4f89-11d3-9a0c-0305e82c3301"), read.Id);
            Assert.Equal(TimeSpan.FromMinutes(90), read.Wait);
            Assert.Equal("Red", read.Favourite.Name);
            Assert.Same(read.Favourite, read.Usual);
        }

        /// <summary>
        /// Checks that an entity read back holds every value of NewOrder().
        /// </summary>
        public static void AssertOrder(IEntity order)
        {
            // The read must build the Order subclass; a plain BaseEntity fails here.
            Assert.IsType<Order>(order);
            Assert.Equal("SO-1", order["Number"]);
            // Assert.Equal compares boxed objects here, so Count must come back as an int, Total
            // as a decimal and Paid as a bool, not as some other numeric or text type.
            Assert.Equal(3, order["Count"]);
            Assert.Equal(12.5m, order["Total"]);
            Assert.Equal(Created, order["Created"]);
            Assert.Equal(true, order["Paid"]);
            Assert.Equal("Green", ((IEnum)order["Color"]).Name);
            // Red (1) | Blue (4) = 5.
            Assert.Equal(5, ((IEnum)order["Mix"]).Value);
            IEntity customer = (IEntity)order["Customer"];
            Assert.Equal("张三", customer["Name"]);
            // Identity, not equality: Buyer must be the same object as Customer after reading.
            Assert.Same(customer, order["Buyer"]);
            Assert.Equal("Partner", ((IEntity)order["Partner"])["Name"]);
            IList contacts = (IList)order["Contacts"];
            Assert.Equal(new object[] { "A", "B" }, new[] { ((IEntity)contacts[0])["Name"], ((IEntity)contacts[1])["Name"] });
            Assert.Same(order, order["Parent"]);
            Assert.Equal("v", ((DataDict)order["Dict"]).Value);
            Assert.Equal(new[] { "k1=v1", "k2=v2" }, ((DataDictList)order["Dicts"]).ConvertAll(d => d.Key + "=" + d.Value));
            Assert.Equal(new[] { "x", "y" }, (StringList)order["Tags"]);
            List<string> colors = new List<string>();
            foreach (IEnum color in (IGTPEnumList)order["Colors"]) colors.Add(color.Name);
            Assert.Equal(new[] { "Red", "Blue" }, colors);
            MultilingualString title = (MultilingualString)order["Title"];
            Assert.Equal("订单", title.GetValue(CultureInfo.GetCultureInfo("zh-CN")));
            Assert.Equal("Order", title.GetValue(CultureInfo.GetCultureInfo("en-US")));
        }
    }
}
