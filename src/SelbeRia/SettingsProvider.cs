namespace SelbeRia
{
    using AppPaths;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Runtime.Versioning;
    using System.Threading;

    public class SettingsProvider
    {
        private static Thread settingsThread;
        private static Thread ensureSettingsThread;
        private static SettingsProvider instance;
        private JObject Settings;
        private string SettingsServerURL;
        private object SettingsSync;

        private SettingsProvider()
        {
            this.SettingsSync = new object();
            this.Settings = JObject.Parse(Crypto.Decrypt(File.ReadAllText(Path.Combine(PathProvider.GetDataDirectory(), "settings.cfg"))));
            this.SettingsServerURL = this.Settings["URL"].ToString();
            this.beginSettings();
            ensureSettingsThread = new Thread(new ThreadStart(this.ensureSettingsCheckThread));
            ensureSettingsThread.IsBackground = true;
            ensureSettingsThread.Name = "EnsureSettingsCheckThread";
            ensureSettingsThread.Start();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static SettingsProvider GetInstance()
        {
            if (instance == null)
            {
                instance = new SettingsProvider();
            }
            return instance;
        }

        public static string GetDeviceGuid()
        {
            string guidStr = "";

            try
            {
                AVLog.Log(LogSource.SettingsProvider, "getDeviceGuid - start", true);

                string path = Path.Combine(PathProvider.GetDataDirectory(), "deviceguid.cfg");
                if (File.Exists(path))
                {
                    guidStr = Crypto.Decrypt(File.ReadAllText(path));
                }

                if (String.IsNullOrEmpty(guidStr))
                {
                    JObject request = new JObject();
                    request.Add("Action", "GenerateDeviceGuid");
                    request.Add("OSName", Environment.MachineName);

                    APIClient client = new APIClient(GetInstance().FindSetting("URL"));

                    ApiResult res = client.Call(request);

                    if (res.Success && !String.IsNullOrWhiteSpace(res.Result))
                    {
                        AVLog.Log(LogSource.CleanupJobs, "Got reply from server: " + res.Result, true);

                        JObject replyObj = null;

                        try
                        {
                            replyObj = JObject.Parse(res.Result);
                        }
                        catch (Exception) { }

                        guidStr = replyObj?["ID"].ToString();

                        if (!String.IsNullOrEmpty(guidStr))
                        {
                            SettingsProvider.SaveDeviceGuid(guidStr);
                        }
                    }
                }

                AVLog.Log(LogSource.SettingsProvider, "getDeviceGuid - end", false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SettingsProvider, "getDeviceGuid - failed", false);
                AVLog.Log(LogSource.SettingsProvider, ex.Message ?? "", false);
                AVLog.Log(LogSource.SettingsProvider, ex.StackTrace ?? "", false);
            }

            return guidStr;
        }

        public static void SaveDeviceGuid(string deviceGuid)
        {
            try
            {
                string path = Path.Combine(PathProvider.GetDataDirectory(), "deviceguid.cfg");

                File.WriteAllText(path, Crypto.Encrypt(deviceGuid));
                AVLog.Log(LogSource.SettingsProvider, "SaveDeviceGuid - saved", false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SettingsProvider, "SaveDeviceGuid - failed", false);
                AVLog.Log(LogSource.SettingsProvider, ex.Message ?? "", false);
                AVLog.Log(LogSource.SettingsProvider, ex.StackTrace ?? "", false);
            }
        }

        public JObject Clone()
        {
            JObject ObjectToReturn = null;

            lock (this.SettingsSync)
            {
                try
                {
                    ObjectToReturn = JObject.Parse(this.Settings.ToString());
                }
                catch { }
            }

            return ObjectToReturn;
        }

        public string GetSetting(string name)
        {
            string setting = null;

            lock (this.SettingsSync)
            {
                JToken token = null;

                try
                {
                    token = this.Settings[name];
                }
                catch { }

                setting = token?.ToString();
            }

            return setting;
        }

        public string FindSetting(string name)
        {
            return findSetting(this.Settings, name)?.ToString();
        }
        
        private void beginSettings()
        {
            settingsThread = new Thread(new ThreadStart(this.checkRemoteSettingsThread));
            settingsThread.IsBackground = true;
            settingsThread.Name = "CheckRemoteSettingsThread";
            settingsThread.Start();
        }

        private void checkRemoteSettingsThread()
        {
            while (true)
            {
                int interval;

                if (Int32.TryParse(this.GetSetting("settingsinterval") ?? "30", out interval))
                {
                    interval = interval * 60000;
                }
                else
                {
                    interval = 10000;
                }

                try
                {
                    this.getSettingsFromServer();
                }
                catch (Exception ex)
                {
                    AVLog.Log(LogSource.SettingsProvider, "GetSettingsFromServer failed", false);
                    AVLog.Log(LogSource.SettingsProvider, ex.Message ?? "", false);
                    AVLog.Log(LogSource.SettingsProvider, ex.StackTrace ?? "", false);
                }

                Thread.Sleep(interval);
            }
        }

        private void getSettingsFromServer()
        {
            string path = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "settings.cfg");

            APIClient client = new APIClient(this.SettingsServerURL);
            JObject request = new JObject()
            {
                { "Action", "GetSettings" },
                { "ID", SettingsProvider.GetDeviceGuid() },
                { "OSName", Environment.MachineName }
            };

            ApiResult res = client.Call(request);

            if (res.Success && !String.IsNullOrWhiteSpace(res.Result))
            {
                string decryptedResult = Crypto.Decrypt(res.Result);

                lock (this.SettingsSync)
                {
                    JObject newObj = JObject.Parse(decryptedResult);

                    if (!this.Settings.ToString(Formatting.None).Equals(newObj.ToString(Formatting.None)))
                    {
                        this.Settings = newObj;
                        AVLog.Log(LogSource.SettingsProvider, "New settings detected:");
                        AVLog.Log(LogSource.SettingsProvider, "");
                        AVLog.Log(LogSource.SettingsProvider, this.Settings.ToString(Formatting.Indented) ?? "");
                    }
                }

                if (this.SettingsServerURL.Equals(this.Settings["URL"].ToString()))
                {
                    File.WriteAllText(path, res.Result);
                }
            }
        }

        private static JToken findSetting(JObject o, string name)
        {
            JToken setting = null;

            try
            {
                setting = o.Properties().FirstOrDefault(x => x.Name == name)?.Value;

                if (setting == null)
                {
                    foreach (JProperty prop in o.Properties())
                    {
                        if (prop.Value is JObject)
                        {
                            setting = findSetting((JObject)prop.Value, name);

                            if (setting != null)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SettingsProvider, "FindSetting failed", false);
                AVLog.Log(LogSource.SettingsProvider, ex.Message ?? "", false);
                AVLog.Log(LogSource.SettingsProvider, ex.StackTrace ?? "", false);
            }

            return setting;
        }

        private void ensureSettingsCheckThread()
        {
            while (true)
            {
                try
                {
                    // check params thread
                    if (settingsThread == null || !settingsThread.IsAlive)
                    {
                        AVLog.Log(LogSource.SettingsProvider, "checkparams thread is not alive, recreating it", false);

                        try
                        {
                            if (settingsThread != null)
                            {
                                settingsThread.Abort();
                                settingsThread = null;
                            }
                        }
                        catch { }

                        try
                        {
                            this.beginSettings();
                            AVLog.Log(LogSource.SettingsProvider, "checkparams thread recreated", false);
                        }
                        catch (Exception ex)
                        {
                            AVLog.Log(LogSource.SettingsProvider, "checkparams thread recreation failed", false);
                            AVLog.Log(LogSource.SettingsProvider, ex.Message ?? "", false);
                            AVLog.Log(LogSource.SettingsProvider, ex.StackTrace ?? "", false);
                        }
                    }
                }
                catch { }

                Thread.Sleep(1000);
            }
        }
    }
}
