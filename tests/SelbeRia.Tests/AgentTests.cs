using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SelbeRia.Collections;
using SelbeRia.Modules;
using Xunit;

namespace SelbeRia.Tests
{
    [Collection("agent")]
    public class AgentTests
    {
        readonly AgentFixture f;

        public AgentTests(AgentFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void SettingsAreReadThenRefreshedFromTheServer()
        {
            Assert.NotNull(SettingsProvider.GetInstance().GetSetting("uninstallcommand"));
            Assert.True(AgentFixture.WaitFor(() => SettingsProvider.GetInstance().GetSetting("MaliciousProcess") == "sleep"));
            JObject saved = JObject.Parse(Crypto.Decrypt(File.ReadAllText(Path.Combine(f.DataDir, "settings.cfg"))));
            Assert.Equal("sleep", (string)saved["MaliciousProcess"]);
            Assert.Contains(f.Requests("/api/settings"), r => (string)r["Action"] == "GetSettings" && (string)r["ID"] == "test-device-guid");
        }

        [Fact]
        public void DeviceGuidIsObtainedOnceThenReadFromItsFile()
        {
            File.Delete(Path.Combine(f.DataDir, "deviceguid.cfg"));
            Assert.Equal("test-device-guid", SettingsProvider.GetDeviceGuid());
            Assert.Equal("test-device-guid", Crypto.Decrypt(File.ReadAllText(Path.Combine(f.DataDir, "deviceguid.cfg"))));
            int asked = f.Requests("/api/settings").Count(r => (string)r["Action"] == "GenerateDeviceGuid" && (string)r["OSName"] == Environment.MachineName);
            Assert.True(asked > 0);
            Assert.Equal("test-device-guid", SettingsProvider.GetDeviceGuid());
            Assert.Equal(asked, f.Requests("/api/settings").Count(r => (string)r["Action"] == "GenerateDeviceGuid"));
        }

        [Fact]
        public async Task DeviceInfoIsSentWithThisMachinesData()
        {
            f.Reply("device", @"[{""path"": ""/api/device"", ""match"": {""action"": ""agent.config""}, ""reply"": ""test-device-guid""}]");
            DeviceInfo.CollectManual();
            await DeviceInfo.GetInstance().Send();

            JObject device = JObject.Parse((string)f.Requests("/api/device").Last()["device"]);
            Assert.Equal(Environment.MachineName, (string)device["hostName"]);
            Assert.False(string.IsNullOrEmpty((string)device["user"]));
            Assert.False(string.IsNullOrEmpty((string)device["os"]));
            Assert.Equal("127.0.0.1", (string)device["externalIp"]);
            Assert.Equal("test-device-guid", (string)device["deviceUid"]);
            Assert.Contains("agent.config", Crypto.Decrypt(File.ReadAllText(Path.Combine(f.DataDir, "device.dat"))));
        }

        [Fact]
        public async Task CommandsAreAskedWithTheDeviceGuid()
        {
            f.Reply("commands", @"[{""path"": ""/api/commands"", ""reply"": {""cmdsToRun"": ""false"", ""commands"": """"}}]");
            Scheduler scheduler = new Scheduler(null, false);
            MethodInfo checkCommands = typeof(Scheduler).GetMethod("CheckCommands", BindingFlags.NonPublic | BindingFlags.Instance);
            await (Task)checkCommands.Invoke(scheduler, new object[] { SettingsProvider.GetInstance().GetSetting("server") });

            JObject asked = f.Requests("/api/commands").Last();
            Assert.Equal("test-device-guid", (string)asked["deviceGuid"]);
            Assert.Equal("127.0.0.1", (string)asked["externalIP"]);
        }

        [Fact]
        public void UninstallJobRunsTheUninstallStringReportsAndIsSkippedTheSecondTime()
        {
            string appDir = Directory.CreateDirectory(Path.Combine(f.DataDir, "uninstall-test-app")).FullName;
            File.WriteAllText(Path.Combine(appDir, "app.bin"), "app");
            RegistryKey uninstall = AgentFixture.UninstallKey();
            using (RegistryKey app = uninstall.CreateSubKey("UninstallTestApp"))
            {
                app.SetValue("DisplayName", "Uninstall Test App");
                app.SetValue("UninstallString", "rm -rf " + appDir);
            }
            using (RegistryKey app = uninstall.CreateSubKey("UninstallFailingApp"))
            {
                app.SetValue("DisplayName", "Uninstall Failing App");
                app.SetValue("UninstallString", "exit 3");
            }
            f.Reply("uninstall", @"[
                {""path"": ""/api/uninstall"", ""match"": {""mode"": ""get""}, ""reply"": [{""JobID"": 7, ""AppGuid"": ""app-guid-7"", ""AppName"": ""Uninstall Test App"", ""ResponseParam"": ""p""},
                  {""JobID"": 8, ""AppGuid"": ""app-guid-8"", ""AppName"": ""Uninstall Failing App"", ""ResponseParam"": ""p""}]},
                {""path"": ""/api/uninstall"", ""match"": {""mode"": ""update""}, ""reply"": ""OK""}]");
            try
            {
                new UninstallJobs().ThreadCollection();

                Assert.False(Directory.Exists(appDir));
                JObject report = f.Requests("/api/uninstall").Single(r => (string)r["mode"] == "update");
                Assert.Equal("app-guid-7", (string)report["data"][0]["AppGuid"]);
                Assert.Equal(1, (int)report["data"][0]["ExecResult"]);
                Assert.Equal(0, (int)report["data"][1]["ExecResult"]);
                Assert.Contains("3", (string)report["data"][1]["ExecMsg"]);
                Assert.NotNull(JObject.Parse(File.ReadAllText(Path.Combine(f.DataDir, "update", "agentuninstalling.log")))["app-guid-7"]);

                new UninstallJobs().ThreadCollection();
                Assert.Single(f.Requests("/api/uninstall"), r => (string)r["mode"] == "update");
            }
            finally
            {
                AgentFixture.UninstallKey().DeleteSubKeyTree("UninstallTestApp");
                AgentFixture.UninstallKey().DeleteSubKeyTree("UninstallFailingApp");
            }
        }
        [Fact]
        public void InDepthAnalysisScansTheFixedDrivesInPowerShellAndPostsTheFilesMatchingBothConditions()
        {
            string folder = Directory.CreateDirectory(Path.Combine(f.DataDir, "indepth-drive", "srktest")).FullName;
            File.WriteAllText(Path.Combine(folder, "sample.txt"), "sample");
            File.WriteAllText(Path.Combine(folder, "other.txt"), "other");
            f.Reply("indepth", @"[
                {""path"": ""/api/indepth"", ""match"": {""type"": ""InDepthAnalysis_Input""}, ""reply"": [{""Id"": ""srktest"", ""ServiceName"": ""SrkService"", ""InDepthAnalysis_Input_Id"": 3,
                  ""Attribute"": {""Operator"": ""AND"", ""Attribute"": [{""ServiceName"": ""SrkService"", ""Path"": ""Folder"", ""Attribute"": [""srktest""], ""Quoted"": false, ""ArgU"": """"},
                                                                   {""ServiceName"": ""SrkService"", ""Path"": ""Folder"", ""Attribute"": [""sample""], ""Quoted"": false, ""ArgU"": """"}]}}]},
                {""path"": ""/api/indepth"", ""match"": {""type"": ""InDepthAnalysis_File""}, ""reply"": ""OK""}]");
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata"); // times must stay UTC on a machine that is not
            TimeZoneInfo.ClearCachedData();
            try
            {
                new InDepthAnalysis().ThreadCollection();
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }

            JArray items = JArray.Parse((string)f.Requests("/api/indepth").Single(r => (string)r["type"] == "InDepthAnalysis_File")["Items"]);
            Assert.All(items, i => Assert.EndsWith("/srktest/sample.txt", (string)i["FileInfo"]["FullPath"]));
            JObject found = (JObject)items.First(i => (string)i["FileInfo"]["FullPath"] == Path.Combine(folder, "sample.txt"))["FileInfo"];
            Assert.Equal(Hashing.FileHasher.ComputeSha256(Path.Combine(folder, "sample.txt")), (string)found["Sha256Hash"]);
            Assert.True(Math.Abs((File.GetLastWriteTimeUtc(Path.Combine(folder, "sample.txt")) - (DateTime)found["LastWriteTimeUtc"]).TotalSeconds) < 1);
            Assert.Equal(3, (int)items[0]["InDepthAnalysis_Input_Id"]);
        }
    }
}
