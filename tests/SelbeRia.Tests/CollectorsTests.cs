using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SelbeRia.Collections;
using TextExtensions;
using Xunit;

namespace SelbeRia.Tests
{
    [Collection("agent")]
    public class CollectorsTests
    {
        readonly AgentFixture f;

        public CollectorsTests(AgentFixture fixture)
        {
            f = fixture;
            if (Scheduler.Instance == null) new Scheduler(null, false);
        }

        void Unreply(string name)
        {
            File.Delete(Path.Combine(f.RepliesDir, name + ".json"));
        }

        static string Q(string s)
        {
            return Newtonsoft.Json.JsonConvert.ToString(s);
        }

        static string Rules(string api, string getReply)
        {
            return $@"[{{""path"": ""/api/{api}"", ""match"": {{""mode"": ""get""}}, ""reply"": {getReply}}},
                       {{""path"": ""/api/{api}"", ""match"": {{""mode"": ""update""}}, ""reply"": ""OK""}}]";
        }

        JObject Update(string api, string jobId = null)
        {
            return f.Requests("/api/" + api).Last(r => (string)r["mode"] == "update" && (jobId == null || (string)r["JobID"] == jobId));
        }

        [Fact]
        public void CleanupJobsDeletesTheFoldersAnUninstallLeftBehind()
        {
            string left = Directory.CreateDirectory(Path.Combine(f.DataDir, "cleanup-test-left", "sub")).Parent.FullName;
            File.WriteAllText(Path.Combine(left, "sub", "x.bin"), "x");
            string log = Path.Combine(Directory.CreateDirectory(Path.Combine(f.DataDir, "update")).FullName, "undeleted.log");
            File.WriteAllLines(log, new[] { left });

            new CleanupJobs().ThreadCollection();

            Assert.False(Directory.Exists(left));
            Assert.False(File.Exists(log));
        }

        [Fact]
        public void MacroInfoReadsTheAskedRegistryValuesAndPostsThem()
        {
            const string key = @"Software\Microsoft\Office\16.0\SelbeRiaTest\Security";
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(key))
            {
                k.SetValue("VBAWarnings", 3, RegistryValueKind.DWord);
                k.SetValue("TrustedPath", "/srv/macros", RegistryValueKind.String);
            }
            f.Reply("collectors-macro", Rules("macroinfo", $@"[
                {{""hive"": ""HKCU"", ""key"": {Q(key)}, ""value"": ""VBAWarnings"", ""kind"": ""dword""}},
                {{""hive"": ""HKCU"", ""key"": {Q(key)}, ""value"": ""TrustedPath"", ""kind"": ""string""}}]"));
            try
            {
                new MacroInfoCollector().ThreadCollection();

                JObject post = Update("macroinfo");
                Assert.Equal("test-device-guid", (string)post["deviceID"]);
                Assert.Equal(3, (long)post["data"].Single(d => (string)d["value"] == "VBAWarnings")["data"]);
                Assert.Equal("/srv/macros", (string)post["data"].Single(d => (string)d["value"] == "TrustedPath")["data"]);
            }
            finally
            {
                Unreply("collectors-macro");
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Office\16.0\SelbeRiaTest");
            }
        }

        [Fact]
        public void SecuritySoftwareReportsFoundProductsWithTheirSignatureAndSetsTheInterval()
        {
            string exe = "/usr/bin/mono-sgen"; // installed from a Debian package, whose checksum list records it
            string missing = Path.Combine(f.DataDir, "securitysoftware-missing.bin");
            f.Reply("collectors-security", Rules("securitysoftware", $@"[
                {{""name"": ""Test AV"", ""path"": {Q(exe)}, ""settings"": {{""interval"": ""7""}}}},
                {{""name"": ""Missing AV"", ""path"": {Q(missing)}, ""settings"": {{""interval"": ""7""}}}}]"));
            try
            {
                new SecuritySoftware().ThreadCollection();

                JToken[] data = Update("securitysoftware")["data"].ToArray();
                JToken found = data.Single(d => (string)d["name"] == "Test AV");
                Assert.True((bool)found["found"]);
                Assert.Equal("Signed", (string)found["signature"]["Verified"]);
                Assert.NotEqual("n/a", (string)found["signature"]["Publisher"]);
                Assert.Equal((string)found["signature"]["Publisher"], (string)found["signature"]["Signers"]);
                Assert.False(string.IsNullOrEmpty((string)found["signature"]["Link date"]));
                JToken absent = data.Single(d => (string)d["name"] == "Missing AV");
                Assert.False((bool)absent["found"]);
                Assert.Equal(JTokenType.Null, absent["signature"].Type);
                Assert.Equal(7, (int)typeof(Scheduler).GetField("securitySoftwareInterval", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Scheduler.Instance));
            }
            finally
            {
                Unreply("collectors-security");
                Scheduler.SetSecuritySoftwareInterval("10");
            }
        }

        [Fact]
        public void ThorScansTheJobsFoldersAndPostsTheFilesWithTheirHashes()
        {
            string dir = Directory.CreateDirectory(Path.Combine(f.DataDir, "thor-test-folder")).FullName;
            File.WriteAllText(Path.Combine(dir, "one.txt"), "one");
            File.WriteAllText(Path.Combine(dir, "two.dat"), "two");
            f.Reply("collectors-thor", Rules("thor", $@"[{{""JobID"": ""thor-test-9"", ""folders"": [{Q(dir)}], ""settings"": {{""interval"": ""10""}}}}]"));
            try
            {
                new ThorAnalysisCollector().ThreadCollection();

                JToken[] files = Update("thor", "thor-test-9")["data"]["files"].ToArray();
                Assert.Equal(2, files.Length);
                foreach (string name in new[] { "one.txt", "two.dat" })
                {
                    string path = Path.Combine(dir, name);
                    Assert.Equal(Hashing.FileHasher.ComputeSha256(path), (string)files.Single(x => (string)x["path"] == path)["sha256"]);
                }
            }
            finally
            {
                Unreply("collectors-thor");
            }
        }

        [Fact]
        public void GenericArtifactsPostsTheFilesMatchingThePatternInTheExpandedFolder()
        {
            string dir = Directory.CreateDirectory(Path.Combine(f.DataDir, "artifacts-test-folder")).FullName;
            foreach (string name in new[] { "a1.log", "AB.LOG", "a12.log", "b1.log", "a1.txt" })
                File.WriteAllText(Path.Combine(dir, name), name);
            Environment.SetEnvironmentVariable("SELBERIA_ARTIFACTS_TEST", dir);
            Environment.SetEnvironmentVariable("SELBERIA_ARTIFACTS_NAME", "artifacts-test-folder");
            f.Reply("collectors-artifacts", Rules("genericartifacts", @"[{""JobID"": ""artifacts-test-5"", ""folder"": ""%SELBERIA_ARTIFACTS_TEST%"", ""pattern"": ""a_.log"", ""settings"": {""interval"": ""10""}}]"));
            try
            {
                new GenericArtifactsCollector().ThreadCollection();

                JToken[] files = Update("genericartifacts", "artifacts-test-5")["data"].OrderBy(x => ((string)x["path"]).ToLower()).ToArray();
                Assert.Equal(2, files.Length);
                Assert.Equal(6, (long)files[0]["size"]);
                Assert.Equal(Hashing.FileHasher.ComputeSha256(Path.Combine(dir, "a1.log")), (string)files[0]["sha256"]);
                Assert.Equal(Hashing.FileHasher.ComputeSha256(Path.Combine(dir, "AB.LOG")), (string)files[1]["sha256"]);
                Assert.Equal(Path.Combine(f.DataDir, "%selberia_artifacts_name%", "a1.log").ToLowerInvariant(), (string)files[0]["path"]);
            }
            finally
            {
                Unreply("collectors-artifacts");
                Environment.SetEnvironmentVariable("SELBERIA_ARTIFACTS_TEST", null);
                Environment.SetEnvironmentVariable("SELBERIA_ARTIFACTS_NAME", null);
            }
        }

        [Fact]
        public void WildcardsTakePercentForAnyRunAndUnderscoreForOneCharCaseInsensitively()
        {
            Assert.True("Report.DOCX".MatchesWildcard("%.docx"));
            Assert.True(".docx".MatchesWildcard("%.docx"));
            Assert.False("a.log".MatchesWildcard("a_.log"));
            Assert.False("a1xlog".MatchesWildcard("a1.log"));
            Assert.False("x.docx.bak".MatchesWildcard("%.docx"));
            Assert.True("a+b(1).txt".MatchesWildcard("a+b(_).txt"));
        }

        [Fact]
        public void MacroInfoPostsNothingWhenTheServerHasNoRuleOrAnswersWithText()
        {
            int gets = f.Requests("/api/macroinfo").Count(r => (string)r["mode"] == "get");
            int updates = f.Requests("/api/macroinfo").Count(r => (string)r["mode"] == "update");
            new MacroInfoCollector().ThreadCollection();
            f.Reply("collectors-macro-text", @"[{""path"": ""/api/macroinfo"", ""reply"": ""not json at all""}]");
            try
            {
                new MacroInfoCollector().ThreadCollection();
            }
            finally
            {
                Unreply("collectors-macro-text");
            }

            Assert.Equal(gets + 2, f.Requests("/api/macroinfo").Count(r => (string)r["mode"] == "get"));
            Assert.Equal(updates, f.Requests("/api/macroinfo").Count(r => (string)r["mode"] == "update"));
        }
    }
}
