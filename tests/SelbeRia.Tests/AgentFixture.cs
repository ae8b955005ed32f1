using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AppPaths;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SelbeRia;
using SelbeRia.Modules;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelbeRia.Tests
{
    // The agent as the start lays it out: its data folder is the test output folder (tests/run.sh runs xunit under a copy
    // of the Mono runtime placed there and copies stubs/tools into it), settings.cfg is the shipped settings encrypted,
    // its URLs pointing at the backend stand-in, which runs on a free 127.0.0.1 port.
    // Usage: [Collection("agent")] on the test class, AgentFixture in its constructor; Reply(name, rulesJson) sets the
    // backend's replies, Requests(path) gives the bodies it received on that path.
    public class AgentFixture : IDisposable
    {
        public string DataDir { get; } = PathProvider.GetDataDirectory();
        public string RepliesDir { get; }
        readonly string recordPath;
        readonly Process backend;

        public AgentFixture()
        {
            foreach (string dir in new[] { "update", "logs", "replies" })
                if (Directory.Exists(Path.Combine(DataDir, dir))) Directory.Delete(Path.Combine(DataDir, dir), true);
            foreach (string file in new[] { "deviceguid.cfg", "device.dat", "expiry.txt", "requests.log" })
                File.Delete(Path.Combine(DataDir, file));
            RepliesDir = Directory.CreateDirectory(Path.Combine(DataDir, "replies")).FullName;
            recordPath = Path.Combine(DataDir, "requests.log");

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string settings = File.ReadAllText(Path.Combine(DataDir, "settings.json")).Replace("127.0.0.1:8750", "127.0.0.1:" + port);
            File.WriteAllText(Path.Combine(DataDir, "settings.cfg"), Crypto.Encrypt(settings));
            JObject serverSettings = JObject.Parse(settings);
            serverSettings["MaliciousProcess"] = "sleep";
            serverSettings["MaliciousCertificateSigner"] = "CN=Test Signer";
            File.WriteAllText(Path.Combine(RepliesDir, "settings.enc"), Crypto.Encrypt(serverSettings.ToString()));
            Reply("agent", @"[
                {""path"": ""/api/settings"", ""match"": {""Action"": ""GenerateDeviceGuid""}, ""reply"": {""ID"": ""test-device-guid""}},
                {""path"": ""/api/settings"", ""match"": {""Action"": ""GetSettings""}, ""reply_file"": ""settings.enc""},
                {""path"": ""/api/ip"", ""reply_caller"": true}]");

            backend = Process.Start(new ProcessStartInfo("python3", $"backend.py {port} \"{RepliesDir}\" \"{recordPath}\"") { UseShellExecute = false, WorkingDirectory = DataDir });
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            DeviceInfo.CollectManual();
        }

        public void Reply(string name, string rulesJson)
        {
            File.WriteAllText(Path.Combine(RepliesDir, name + ".json"), rulesJson);
        }

        public List<JObject> Requests(string path)
        {
            if (!File.Exists(recordPath)) return new List<JObject>();
            return File.ReadAllLines(recordPath).Select(JObject.Parse).Where(r => (string)r["path"] == path).Select(r => r["body"] as JObject).ToList();
        }

        // The Uninstall key the uninstall and remediation jobs search second, where apps go; the 32-bit one they search
        // first is missing, as on a 32-bit system
        public static RegistryKey UninstallKey()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", false);
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            for (int i = 0; i < seconds * 10 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        public void Dispose()
        {
            try { backend.Kill(); } catch (InvalidOperationException) { }
        }
    }

    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture> { }
}
