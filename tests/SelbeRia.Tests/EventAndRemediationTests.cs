using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SelbeRia.Collections;
using Xunit;

namespace SelbeRia.Tests
{
    [Collection("agent")]
    public class EventAndRemediationTests
    {
        readonly AgentFixture f;

        public EventAndRemediationTests(AgentFixture fixture)
        {
            f = fixture;
        }

        void WithReplies(string name, string rulesJson, Action run)
        {
            f.Reply(name, rulesJson);
            try { run(); }
            finally { File.Delete(Path.Combine(f.RepliesDir, name + ".json")); }
        }

        JObject[] Posts(string function, string field, string value)
        {
            return f.Requests("/api/collector").Where(r => (string)r["functionName"] == function && (string)r[field] == value).ToArray();
        }

        [Fact]
        public void EventLogCollectorRunsTheExporterOnceForEachQueryWithEventIds()
        {
            WithReplies("evt-queries", @"[
                {""path"": ""/api/collector"", ""match"": {""FunctionName"": ""GetEventQueryConfig""}, ""reply"": [
                  {""Name"": ""EvtA"", ""EventLogQuery"": {""Channel"": ""EvtTest-A"", ""EventID"": [7036], ""Since"": ""-1s""}},
                  {""Name"": ""EvtB"", ""EventLogQuery"": {""Channel"": ""EvtTest-B"", ""EventID"": [1000], ""Since"": ""-1s""}},
                  {""Name"": ""EvtC"", ""EventLogQuery"": {""Channel"": ""EvtTest-C"", ""Since"": ""-1s""}}]},
                {""path"": ""/api/collector"", ""match"": {""functionName"": ""ExportEventLog""}, ""reply"": ""OK""}]",
                () => new EventLogCollector().ThreadCollection());

            Assert.Equal("test-device-guid", (string)f.Requests("/api/collector").Last(r => (string)r["FunctionName"] == "GetEventQueryConfig")["DeviceId"]);
            Assert.Equal(7036, (int)Posts("ExportEventLog", "Channel", "EvtTest-A").Single()["Query"]["EventID"][0]);
            Assert.Single(Posts("ExportEventLog", "Channel", "EvtTest-B"));
            Assert.Empty(Posts("ExportEventLog", "Channel", "EvtTest-C"));
            Assert.Equal("EvtTest-B", (string)JObject.Parse(File.ReadAllText(Path.Combine(f.DataDir, "EventLogExporter_Events.json")))["Channel"]);
        }

        [Fact]
        public void EventLogCollectorRunsNoExporterWhenTheServerAnswersNothingOrNotJson()
        {
            string config = Path.Combine(f.DataDir, "EventLogExporter_Config.json");
            foreach (string reply in new[] { "", "not json" })
            {
                File.Delete(config);
                int exports = f.Requests("/api/collector").Count(r => (string)r["functionName"] == "ExportEventLog");
                JArray rules = new JArray(new JObject { { "path", "/api/collector" }, { "match", new JObject { { "FunctionName", "GetEventQueryConfig" } } }, { "reply", reply } });
                WithReplies("evt-bad-reply", rules.ToString(), () => new EventLogCollector().ThreadCollection());

                Assert.False(File.Exists(config));
                Assert.Equal(exports, f.Requests("/api/collector").Count(r => (string)r["functionName"] == "ExportEventLog"));
            }
        }

        [Fact]
        public void SysmonLogCollectorExportsTheSysmonChannel()
        {
            const string channel = "Microsoft-Windows-Sysmon/Operational";
            int before = Posts("ExportEventLog", "Channel", channel).Length;
            WithReplies("evt-sysmon", @"[{""path"": ""/api/collector"", ""match"": {""functionName"": ""ExportEventLog""}, ""reply"": ""OK""}]",
                () => new SysmonLogCollector().ThreadCollection());

            Assert.Equal(before + 1, Posts("ExportEventLog", "Channel", channel).Length);
            Assert.Equal(channel, (string)JObject.Parse(File.ReadAllText(Path.Combine(f.DataDir, "SysmonExporter_Events.json")))["Channel"]);
        }

        [Fact]
        public void AppRemediationRunsTheQuietUninstallStringReportsAndIsSkippedTheSecondTime()
        {
            string appDir = Directory.CreateDirectory(Path.Combine(f.DataDir, "remtest-app")).FullName;
            File.WriteAllText(Path.Combine(appDir, "app.bin"), "app");
            RegistryKey uninstall = AgentFixture.UninstallKey();
            using (RegistryKey app = uninstall.CreateSubKey("RemTestApp"))
            {
                app.SetValue("DisplayName", "RemTest App");
                app.SetValue("QuietUninstallString", "rm -rf " + appDir);
            }
            using (RegistryKey app = uninstall.CreateSubKey("RemTestFailingApp"))
            {
                app.SetValue("DisplayName", "RemTest Failing App");
                app.SetValue("QuietUninstallString", "exit 2");
            }
            try
            {
                WithReplies("rem-app", @"[
                    {""path"": ""/api/collector"", ""match"": {""FunctionName"": ""GetRemediationJobs""}, ""reply"": [{""Key"": ""remtest-app-1"", ""JobName"": ""Remove"",
                      ""RemediationDetails"": {""JobType"": ""UninstallApplication"", ""AlertId"": ""alert-remtest"", ""ThreatCategory"": ""PUA""},
                      ""Files"": [{""Name"": ""app"", ""AppDisplayName"": ""RemTest App""}]},
                      {""Key"": ""remtest-app-2"", ""RemediationDetails"": {""JobType"": ""UninstallApplication""}, ""Files"": [{""Name"": ""app"", ""AppDisplayName"": ""RemTest Failing App""}]}]},
                    {""path"": ""/api/collector"", ""match"": {""FunctionName"": ""UpdateApplicationRemediation""}, ""reply"": ""OK""}]", () =>
                {
                    new RemediationJobs().ThreadCollection();
                    new RemediationJobs().ThreadCollection();
                });
            }
            finally
            {
                AgentFixture.UninstallKey().DeleteSubKeyTree("RemTestApp");
                AgentFixture.UninstallKey().DeleteSubKeyTree("RemTestFailingApp");
            }

            Assert.False(Directory.Exists(appDir));
            JObject report = f.Requests("/api/collector").Single(r => (string)r["FunctionName"] == "UpdateApplicationRemediation" && (string)r["RemediationJobKey"] == "remtest-app-1");
            Assert.Equal(3, (int)report["ExecResult"]);
            Assert.Equal(2, (int)f.Requests("/api/collector").Single(r => (string)r["RemediationJobKey"] == "remtest-app-2")["ExecResult"]);
            Assert.Equal("alert-remtest", (string)report["AlertId"]);
            Assert.NotNull(JObject.Parse(File.ReadAllText(Path.Combine(f.DataDir, "update", "AppRemediationLogs.json")))["remtest-app-1"]);
        }

        [Fact]
        public void FileRemediationAsksForBackupsThenQuarantinesAndRestoresTheFileWithTheTool()
        {
            Assert.True(AgentFixture.WaitFor(() => SettingsProvider.GetInstance().GetSetting("MaliciousProcess") == "sleep"));
            string dir = Directory.CreateDirectory(Path.Combine(f.DataDir, "remtest-files", "backup")).Parent.FullName;
            File.WriteAllText(Path.Combine(dir, "remtest-infected.bin"), "infected");
            File.WriteAllText(Path.Combine(dir, "backup", "remtest-infected.bin"), "clean");
            string sha;
            using (SHA256 hasher = SHA256.Create())
                sha = BitConverter.ToString(hasher.ComputeHash(File.ReadAllBytes(Path.Combine(dir, "remtest-infected.bin")))).Replace("-", "");
            WithReplies("rem-file", @"[
                {""path"": ""/api/collector"", ""match"": {""FunctionName"": ""GetRemediationJobs""}, ""reply"": [{""Key"": ""remtest-file-1"", ""JobName"": ""Restore"",
                  ""RemediationDetails"": {""JobType"": ""RestoreFileFromBackup"", ""AlertId"": ""alert-remtest"", ""ThreatCategory"": ""Ransomware""},
                  ""Files"": [{""Name"": ""remtest-infected.bin"", ""OriginalImagePath"": ""remtest-files/remtest-infected.bin"", ""FileSHA256"": ""@HASH@""}]}]},
                {""path"": ""/api/collector"", ""match"": {""FunctionName"": ""GetFileRemediationBackups"", ""ImagePath"": ""remtest-files/remtest-infected.bin""}, ""reply"": [
                  {""Name"": ""remtest-infected.bin"", ""OriginalImagePath"": ""remtest-files/remtest-infected.bin"", ""BackupPath"": ""remtest-files/backup/remtest-infected.bin""}]},
                {""path"": ""/api/collector"", ""match"": {""functionName"": ""RemediateFiles""}, ""reply"": ""OK""}]".Replace("@HASH@", sha),
                () => new RemediationJobs().ThreadCollection());

            JObject asked = f.Requests("/api/collector").Single(r => (string)r["FunctionName"] == "GetFileRemediationBackups" && (string)r["ImagePath"] == "remtest-files/remtest-infected.bin");
            Assert.Equal(sha, (string)asked["FileSHA256"]);
            Assert.Equal("sleep", (string)asked["ProcessName"]);
            Assert.Equal("CN=Test Signer", (string)asked["CertificateName"]);
            Assert.Equal("Success", (string)Posts("RemediateFiles", "RemediationJobKey", "remtest-file-1").Single()["Status"]);
            Assert.Equal("clean", File.ReadAllText(Path.Combine(dir, "remtest-infected.bin")));
            Assert.Equal("infected", File.ReadAllText(Path.Combine(f.DataDir, "Quarantine", "remtest-infected.bin")));
        }

        [Fact]
        public void RemediationJobWhoseKeyLeavesTheDataFolderIsRefusedAndTheNextJobStillRuns()
        {
            string outside = Path.GetFullPath(Path.Combine(f.DataDir, ".."));
            WithReplies("rem-escape", @"[{""path"": ""/api/collector"", ""match"": {""FunctionName"": ""GetRemediationJobs""}, ""reply"": [
                {""Key"": ""/../../remtest-escape"", ""RemediationDetails"": {""JobType"": ""DeleteFile""}, ""Files"": [{""Name"": ""x"", ""OriginalImagePath"": ""remtest-x""}]},
                {""Key"": ""remtest-after-escape"", ""RemediationDetails"": {""JobType"": ""DeleteFile""}, ""Files"": [{""Name"": ""x"", ""OriginalImagePath"": ""remtest-x""}]}]}]",
                () => new RemediationJobs().ThreadCollection());

            Assert.False(File.Exists(Path.Combine(outside, "remtest-escape.json")));
            Assert.False(File.Exists(Path.Combine(outside, "remtest-escape.txt")));
            Assert.Empty(Posts("RunRemediation", "RemediationJobKey", "/../../remtest-escape"));
            Assert.Single(Posts("RunRemediation", "RemediationJobKey", "remtest-after-escape"));
        }
    }
}
