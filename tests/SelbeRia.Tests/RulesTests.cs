using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Json;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;
using Xunit;

namespace SelbeRia.Tests
{
    [Collection("agent")]
    public class RulesTests
    {
        readonly AgentFixture f;

        public RulesTests(AgentFixture fixture)
        {
            f = fixture;
        }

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
            Assert.Equal(24, Field("inventoryIntervalHours"));
            Scheduler.SetAutorunsInterval("3");
            Assert.Equal(3, Field("autorunsIntervalHours"));
            Scheduler.SetAutorunsInterval("three");
            Assert.Equal(10, Field("autorunsIntervalHours"));
        }

        [Fact]
        public void DataCollectionServersRotateThroughTheListAndNormaliseBareHosts()
        {
            string port = new System.Uri(SettingsProvider.GetInstance().GetSetting("DefaultDeltaServer")).Port.ToString();
            DataCollectionServers.CurrentServer = "";
            DataCollectionServers.ChangeCurrentServer();
            Assert.Equal("http://localhost:8751/api/delta", DataCollectionServers.CurrentServer);
            DataCollectionServers.ChangeCurrentServer();
            Assert.Equal("http://localhost:" + port + "/api/delta", DataCollectionServers.CurrentServer);
            DataCollectionServers.ChangeCurrentServer();
            Assert.Equal(SettingsProvider.GetInstance().GetSetting("DefaultDeltaServer"), DataCollectionServers.CurrentServer);
        }

        [Theory]
        [InlineData("1.10", "1.9", 1)]
        [InlineData("1.2", "1.2.0", 0)]
        [InlineData("2.0.1", "2.1", -1)]
        [InlineData("2.x", "2.1", 0)]
        public void VersionsCompareNumericallyPartByPart(string a, string b, int expected)
        {
            Assert.Equal(expected, VersionHelper.CompareVersions(a, b));
        }

        [Fact]
        public void SuppressorKeepsValuesUntilUsedAndRemovesThemOnlyOnceUsedAndExpired()
        {
            string cache = Path.Combine(f.DataDir, "suppressor-test.txt");
            File.Delete(cache);
            Suppressor suppressor = new Suppressor(cache) { Seconds = 0 };
            suppressor.AddValue("cmd", "whoami");
            Assert.False(suppressor.RemoveValue("cmd", "whoami"));
            Assert.Equal(new List<string> { "whoami" }, new Suppressor(cache).GetValues("cmd"));
            suppressor.SetUsed("cmd", "whoami");
            Assert.Empty(suppressor.GetValues("cmd"));
            Thread.Sleep(20);
            Assert.True(suppressor.RemoveValue("cmd", "whoami"));
        }

        [Fact]
        public void JsonLookupsFindNestedValuesAndFallBackOnMissingOrWrongTypes()
        {
            JObject o = JObject.Parse(@"{""a"": {""b"": {""name"": ""x"", ""blank"": "" "", ""settings"": {""n"": 5}}}, ""list"": [1], ""flag"": ""true"", ""num"": ""7""}");
            Assert.Equal("x", o.FindStringValue("name"));
            Assert.Null(o.FindStringValue("blank"));
            Assert.Equal(5, (int)o.FindObject("settings")["n"]);
            Assert.Null(o.FindObject("name"));
            Assert.True(o.GetBoolean("flag"));
            Assert.Equal(7, o.GetInt("num"));
            Assert.Equal(0, o.GetInt("flag"));
            Assert.Single(o.GetJArray("list"));
            Assert.Empty(o.GetJArray("num"));
            Assert.Null(o.GetJObject("list"));
        }
    }
}
