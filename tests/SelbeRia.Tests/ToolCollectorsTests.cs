using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using SelbeRia.Autoruns;
using SelbeRia.Collections;
using SelbeRia.Helpers;
using Xunit;

namespace SelbeRia.Tests
{
    [Collection("agent")]
    public class ToolCollectorsTests
    {
        readonly AgentFixture f;

        public ToolCollectorsTests(AgentFixture fixture)
        {
            f = fixture;
            if (Scheduler.Instance == null) new Scheduler(null, false);
        }

        void WithReplies(string name, string rulesJson, Action run)
        {
            f.Reply(name, rulesJson);
            try { run(); }
            finally { File.Delete(Path.Combine(f.RepliesDir, name + ".json")); }
        }

        static void CollectAndWait(object collector, string threadField)
        {
            collector.GetType().GetMethod("Collect").Invoke(collector, null);
            ((Thread)collector.GetType().GetField(threadField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(collector)).Join();
        }

        string DataFile(params string[] parts) => Path.Combine(new[] { f.DataDir }.Concat(parts).ToArray());

        JObject[] SecurityResults(string id, string key = "fileId") =>
            f.Requests("/api/securitycontrol").Where(r => (string)r["action"] == "SecurityControlResult" && (string)r["Bots"][0][key] == id).ToArray();

        [Fact]
        public void AutorunsCollectorRunsTheToolAndPostsItsOutput()
        {
            int posts = f.Requests("/api/xautoruns").Count;
            WithReplies("tc-autoruns", @"[{""path"": ""/api/query"", ""match"": {""table"": ""processes""}, ""reply"": [{""settings"": {}}]},
                                         {""path"": ""/api/xautoruns"", ""match"": {""command"": ""xautoruns""}, ""reply"": ""OK""}]",
                () => new AutorunsCollector().ThreadCollection());

            Assert.Equal(posts + 1, f.Requests("/api/xautoruns").Count);
            JToken data = f.Requests("/api/xautoruns").Last()["data"];
            Assert.Equal("test-device-guid", (string)data["guid"]);
            Assert.True(JToken.DeepEquals(JObject.Parse(File.ReadAllText(DataFile("output.json"))), data));
        }

        [Fact]
        public void AutorunsCollectorRunsNoToolWhenTheServerAnswersNotJson()
        {
            File.Delete(DataFile("output.json"));
            int queries = f.Requests("/api/query").Count, posts = f.Requests("/api/xautoruns").Count;
            WithReplies("tc-autoruns-text", @"[{""path"": ""/api/query"", ""reply"": ""not json""}]", () => new AutorunsCollector().ThreadCollection());

            Assert.Equal(queries + 1, f.Requests("/api/query").Count);
            Assert.False(File.Exists(DataFile("output.json")));
            Assert.Equal(posts, f.Requests("/api/xautoruns").Count);
        }

        [Fact]
        public void InventoryCollectorPostsOnlyTheTypesTheServerGivesIntervalsFor()
        {
            int posts = f.Requests("/api/inventory").Count(r => (string)r["SoftwareTitle"] == "CensusInvData");
            string Interval(string policy) => $@"{{""path"": ""/api/inventory"", ""match"": {{""PolicyEvent"": ""{policy}""}}, ""reply"": [{{""IntervalSeconds"": {{""Value"": ""10""}}}}]}}";
            WithReplies("tc-inventory", $@"[{Interval("Powershell Inventory")}, {Interval("Computer Health Inventory")},
                {{""path"": ""/api/inventory"", ""match"": {{""SoftwareTitle"": ""CensusInvData""}}, ""reply"": ""OK""}}]",
                () => new InventoryCollector().ThreadCollection());

            JToken[] sent = f.Requests("/api/inventory").Where(r => (string)r["SoftwareTitle"] == "CensusInvData").Skip(posts).Select(r => r["InvData"]).ToArray();
            Assert.Equal(new[] { "ComputerHealth", "PowerShellModules" }, sent.Select(d => (string)d["Type"]).OrderBy(t => t));
            Assert.All(sent, d => Assert.True((string)d["InvGuid"] == "test-device-guid" && (string)d["IPAddress"] == Modules.DeviceInfo._staticData.IP && d["IPAddress"].Type == JTokenType.String));
        }

        static JObject Entry(string name, string freq, string period, params string[] pids) => JObject.FromObject(new
        {
            FileName = name, settings = new { schedulingInterval = "1" }, status = new { Freq = freq, Prd = period, ProcessName = pids.Select(p => new { PID = p }) }
        });

        void AnalyseFiles(params JObject[] files)
        {
            JArray rules = new JArray(new JObject { { "path", "/api/fileanalysis" }, { "match", new JObject { { "FunctionName", "GetFileAnalysisconfigDetails" } } }, { "reply", new JArray(files) } });
            WithReplies("tc-fileanalysis", rules.ToString(), () => CollectAndWait(new FileAnalysisCollector(), "FileAnalysisHandle"));
        }

        bool ScannedNow(string fileName)
        {
            JToken entry = JObject.Parse(File.ReadAllText(DataFile("update", "FileAnalysisDB.json")))[fileName];
            return entry != null && DateTime.UtcNow - ((DateTime)entry["LastScanDate"]).ToUniversalTime() < TimeSpan.FromMinutes(2);
        }

        [Fact]
        public void FileAnalysisRunsTheToolPerPidRecordsTheScanAndSkipsTheFileWithinItsFrequency()
        {
            string pid = Process.GetCurrentProcess().Id.ToString();
            string[] outputs = { DataFile("FileAnalysis_Output_1.json"), DataFile($"FileAnalysis_Output_{pid}.json") };
            foreach (string o in outputs) File.Delete(o);
            AnalyseFiles(Entry("fa-main", "daily", "", "1", pid));

            Assert.Equal("fa-main", (string)JObject.Parse(File.ReadAllText(outputs[0]))["FileName"]);
            Assert.Equal(pid, (string)JObject.Parse(File.ReadAllText(outputs[1]))["PID"]);
            Assert.True(ScannedNow("fa-main"));

            foreach (string o in outputs) File.Delete(o);
            AnalyseFiles(Entry("fa-main", "daily", "", "1", pid));
            Assert.False(File.Exists(outputs[0]) || File.Exists(outputs[1]));
        }

        [Fact]
        public void FileAnalysisEligibilityFollowsFrequencyPeriodAndRefusesPidsLeavingTheDataFolder()
        {
            string db = DataFile("update", "FileAnalysisDB.json");
            Directory.CreateDirectory(Path.GetDirectoryName(db));
            JObject seeded = File.Exists(db) ? JObject.Parse(File.ReadAllText(db)) : new JObject();
            foreach (string name in new[] { "fa-daily-due", "fa-weekly-not-due", "fa-no-frequency" })
                seeded[name] = new JObject { { "LastScanDate", DateTime.UtcNow.AddDays(-3) } };
            File.WriteAllText(db, seeded.ToString());
            string Period(int from, int to) => string.Join("-", new[] { from, to }.Select(h => DateTime.Now.AddHours(h).ToString("dd'/'MM'/'yyyy'-'HH':'mm")));

            JObject noFrequency = Entry("fa-no-frequency", null, "", "1");
            ((JObject)noFrequency["status"]).Remove("Freq");
            AnalyseFiles(noFrequency, Entry("fa-daily-due", "daily", "", "1"), Entry("fa-weekly-not-due", "weekly", "", "1"),
                Entry("fa-period-now", "daily", Period(-1, 1), "1"), Entry("fa-period-past", "daily", Period(-48, -24), "1"),
                Entry("fa-period-malformed", "daily", "yesterday-tomorrow", "1"), Entry("fa-escape", "daily", "", "/../../fa-escape"));

            Assert.True(ScannedNow("fa-no-frequency"));
            Assert.True(ScannedNow("fa-daily-due"));
            Assert.False(ScannedNow("fa-weekly-not-due"));
            Assert.True(ScannedNow("fa-period-now"));
            Assert.False(ScannedNow("fa-period-past"));
            Assert.False(ScannedNow("fa-period-malformed"));
            Assert.False(File.Exists(Path.Combine(f.DataDir, "..", "fa-escape.json")) || File.Exists(Path.Combine(f.DataDir, "..", "fa-escape.txt")));
        }

        [Fact]
        public void NetworkAdapterTrackingRunsTheScriptForEachAdapterEntry()
        {
            string data = DataFile("networkadapter-data.json");
            File.Delete(data);
            WithReplies("tc-nic", @"[
                {""path"": ""/api/networkadapters"", ""match"": {""method"": ""GetNetworkAdapters""}, ""reply"": [
                  {""guid"": ""tc-nic-1"", ""schedule"": {""interval"": ""10""}}, {""guid"": ""tc-nic-2"", ""schedule"": {""interval"": ""10""}}]},
                {""path"": ""/api/networkadapters"", ""match"": {""command"": ""GetConfiguration""}, ""reply"": {""xmlOutput"": true, ""csvOutput"": false}}]",
                () => new NetworkAdapterTrackingCollector().ThreadCollection());

            JObject written = JObject.Parse(File.ReadAllText(data));
            Assert.Equal("tc-nic-2", (string)written["arguments"]["guid"]);
            Assert.Contains(written["adapters"], a => (string)a["Name"] == "lo");
            JObject config = JObject.Parse(File.ReadAllText(DataFile("networkadapter-script.ps1")));
            Assert.True((bool)config["xmlOutput"]);
            Assert.False((bool)config["csvOutput"]);
        }

        const string SecurityAnswers = @"
            {""path"": ""/api/securitycontrol"", ""match"": {""action"": ""SecurityControlResult""}, ""reply"": ""OK""},
            {""path"": ""/api/securitycontrol"", ""match"": {""botStartCode"": ""tc-S1""}, ""reply"": [
              {""sensorid"": ""tc-S1"", ""checks"": [{""id"": ""tc-S1.1"", ""path"": ""/etc/passwd"", ""exists"": true}]}]},";

        static string Check(string id) => $@"{{""fileId"": ""{id}"", ""checks"": [{{""id"": ""{id}.1"", ""path"": ""/etc/passwd"", ""exists"": true}}]}}";

        [Fact]
        public void SecurityControlRunsTheRunnerForEachScriptAndSensor()
        {
            string results = DataFile("assessments", "tc-bundle", "tc-S1_results.json");
            File.Delete(results);
            WithReplies("tc-security", $@"[{SecurityAnswers}
                {{""path"": ""/api/securitycontrol"", ""reply"": [{{""name"": ""tc-bundle"", ""oJo"": {{""0"": [{Check("tc-F1")}, {Check("tc-F2")}], ""1"": [{{""sensorid"": ""tc-S1""}}]}}}}]}}]",
                () => CollectAndWait(new SecurityControlCollector(), "_thread"));

            foreach (string id in new[] { "tc-F1", "tc-F2" })
                Assert.Equal("Pass", (string)SecurityResults(id).Single()["Bots"][0]["Results"][0]["Status"]);
            JToken sensor = JObject.Parse(File.ReadAllText(results))["Bots"][0];
            Assert.Equal("tc-S1", (string)sensor["sensorid"]);
            Assert.Equal("Pass", (string)sensor["Results"][0]["Status"]);
            Assert.Empty(SecurityResults("tc-S1", "sensorid"));
            Assert.False((bool)JObject.Parse(File.ReadAllText(DataFile("assessments", "tc-bundle", "tc-F1.ps1")))["isps7avil"]);
        }

        [Fact]
        public void SecurityControlRefusesBundlesAndFileIdsLeavingItsFolder()
        {
            int sensorAsks = f.Requests("/api/securitycontrol").Count(r => (string)r["botStartCode"] == "tc-S1");
            WithReplies("tc-security-escape", $@"[{SecurityAnswers}
                {{""path"": ""/api/securitycontrol"", ""reply"": [
                  {{""name"": ""../../tc-escape-bundle"", ""oJo"": {{""0"": [{Check("tc-E1")}], ""1"": [{{""sensorid"": ""tc-S1""}}]}}}},
                  {{""name"": ""tc-bundle-ok"", ""oJo"": {{""0"": [{Check("../../tc-escape-file")}, {Check("tc-F9")}]}}}}]}}]",
                () => CollectAndWait(new SecurityControlCollector(), "_thread"));

            Assert.Empty(SecurityResults("tc-E1"));
            Assert.Single(SecurityResults("tc-F9"));
            Assert.Equal(sensorAsks, f.Requests("/api/securitycontrol").Count(r => (string)r["botStartCode"] == "tc-S1"));
            Assert.False(Directory.Exists(Path.Combine(f.DataDir, "..", "tc-escape-bundle")));
            Assert.False(File.Exists(DataFile("tc-escape-file.ps1")) || File.Exists(DataFile("tc-escape-file_results.json")));
        }

        [Fact]
        public void SigCheckAnswersTheSecondLookUpOfAFileFromItsCache()
        {
            string file = DataFile("sigcheck-cache-test.bin");
            File.WriteAllText(file, "sigcheck-cache-test " + Guid.NewGuid());
            string sha = Hashing.FileHasher.ComputeSha256(file);

            JObject first = SigCheckHelper.GetSigcheckResultFromCache(file);
            JObject second = SigCheckHelper.GetSigcheckResultFromCache(file);

            Assert.Equal("Unsigned", (string)first["Verified"]); // a file no Debian package records
            Assert.Equal("n/a", (string)first["Publisher"]);
            Assert.Same(first, second);
            JObject saved = (JObject)JObject.Parse(File.ReadAllText(DataFile("update", "YW1haW4", "mainCache.json")))[sha];
            Assert.Equal((DateTime)first["Added"], (DateTime)saved["Added"]);
        }
    }
}
