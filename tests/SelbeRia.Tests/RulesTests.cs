using System.Reflection;
using Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SelbeRia.Tests
{
    [Collection("agent")]
    public class RulesTests
    {
        static int Field(string name)
        {
            return (int)typeof(Scheduler).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Scheduler.Instance);
        }

        [Fact]
        public void SchedulerIntervalsFallBackToTenAndTheInventoryIntervalOnlyRises()
        {
            new Scheduler(null, false);
            Scheduler.SetInventoryInterval("24");
            Scheduler.SetInventoryInterval("12");
            Assert.Equal(24, Field("inventoryInterval"));
            Scheduler.SetAutorunsInterval("3");
            Assert.Equal(3, Field("autorunsInterval"));
            Scheduler.SetAutorunsInterval("three");
            Assert.Equal(10, Field("autorunsInterval"));
        }

        [Fact]
        public void JsonLookupsFindNestedValuesAndFallBackOnMissingOrWrongTypes()
        {
            JObject o = JObject.Parse(@"{""a"": {""b"": {""name"": ""x"", ""blank"": "" "", ""settings"": {""n"": 5}}}, ""list"": [1]}");
            Assert.Equal("x", o.FindStringValue("name"));
            Assert.Null(o.FindStringValue("blank"));
            Assert.Equal(5, (int)o.FindObject("settings")["n"]);
            Assert.Null(o.FindObject("name"));
            Assert.Null(o.GetJObject("list"));
        }
    }
}
