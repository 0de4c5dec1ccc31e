/*
 * Round-trips one fully filled Order through the JSON helper and then the XML helper, reading each
 * string back by the type name "Order" and checking it with AssertOrder.
 */
using VALRELIO.Runtime.Serialization.Json;
using VALRELIO.Runtime.Serialization.Xml;
using Xunit;

namespace VALRELIO.Runtime.Serialization.Tests
{
    public class RoundTripTests
    {
        [Fact]
        public void OrderComesBackThroughJsonAndXml()
        {
            Order order = TestModel.NewOrder();

            TestModel.AssertOrder(JSONHelper.DeserializeToEntity(JSONHelper.SerializeToJsonString(order), "Order"));
            TestModel.AssertOrder(XMLHelper.DeserializeToEntity(XMLHelper.SerializeToXmlString(order), "Order"));
        }
    }
}
