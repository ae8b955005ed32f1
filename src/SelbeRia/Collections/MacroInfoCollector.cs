using System;
using System.Collections.Generic;
using System.Threading;
using Json;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;

namespace SelbeRia.Collections
{
    public class MacroInfoCollector
    {
        private static readonly Dictionary<string, uint> hives = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            { "HKCR", 0x80000000 },
            { "HKCU", 0x80000001 },
            { "HKLM", 0x80000002 },
            { "HKU", 0x80000003 }
        };

        private Thread _thread;

        public MacroInfoCollector()
        {
            Console.WriteLine("MacroInfoCollector");
        }

        public void Collect()
        {
            _thread = new Thread(ThreadCollection);
            _thread.Name = "MacroInfoCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.MacroInfoCollector, "Collect macro info thread started...", false);

            try
            {
                string guid = SettingsProvider.GetDeviceGuid();
                AVLog.Log(LogSource.MacroInfoCollector, "Device GUID is " + guid, false);

                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.MacroInfoCollector, "Device guid is empty, no macro info.", false);
                    return;
                }

                string url = SettingsProvider.GetInstance().GetSetting("macroinfocommand");

                JObject request = new JObject();
                request.Add("mode", "get");
                request.Add("deviceID", guid);
                request.Add("hostName", Environment.MachineName);

                JArray values = null;
                ApiResult apiResult = new APIClient(url).Call(request);
                if (apiResult.Success && !string.IsNullOrWhiteSpace(apiResult.Result))
                {
                    try
                    {
                        values = JArray.Parse(apiResult.Result);
                    }
                    catch { }
                }

                if (values == null || values.Count == 0)
                {
                    AVLog.Log(LogSource.MacroInfoCollector, "No registry values to read.", false);
                    return;
                }

                AVLog.Log(LogSource.MacroInfoCollector, $"Registry values to read: {values.Count}", false);

                JArray data = new JArray();

                foreach (JToken token in values)
                {
                    try
                    {
                        JObject item = token as JObject;
                        if (item == null)
                        {
                            continue;
                        }

                        string hive = JObjectExtensions.FindStringValue(item, "hive");
                        string key = JObjectExtensions.FindStringValue(item, "key");
                        string value = JObjectExtensions.FindStringValue(item, "value");
                        string kind = JObjectExtensions.FindStringValue(item, "kind");
                        uint root = hives[hive];

                        AVLog.Log(LogSource.MacroInfoCollector, "Reading " + hive + "\\" + key + "\\" + value, true);

                        JToken read;
                        if (kind == "dword")
                        {
                            read = RegWMIHelper.GetRegLongValue(root, key, value);
                        }
                        else if (kind == "binary")
                        {
                            byte[] bytes = RegWMIHelper.GetRegBytesValue(root, key, value);
                            read = bytes == null ? null : Crypto.BytesToHexString(bytes);
                        }
                        else
                        {
                            read = RegWMIHelper.GetRegStringValue(root, key, value);
                        }

                        JObject row = new JObject();
                        row.Add("hive", hive);
                        row.Add("key", key);
                        row.Add("value", value);
                        row.Add("kind", kind);
                        row.Add("data", read);
                        data.Add(row);
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.MacroInfoCollector, "Could not read registry value " + token.ToString(Newtonsoft.Json.Formatting.None), false);
                        AVLog.Log(LogSource.MacroInfoCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.MacroInfoCollector, e.StackTrace ?? "", false);
                    }
                }

                JObject post = new JObject();
                post.Add("mode", "update");
                post.Add("deviceID", guid);
                post.Add("hostName", Environment.MachineName);
                post.Add("data", data);

                ApiResult postResult = new APIClient(SettingsProvider.GetInstance().FindSetting("macroinfocommand")).Call(post);
                if (!postResult.Success)
                {
                    AVLog.Log(LogSource.MacroInfoCollector, "Could not send macro info.", false);
                    AVLog.Log(LogSource.MacroInfoCollector, "Response: " + (postResult.Result ?? postResult.Raw), false);
                }
                else
                {
                    AVLog.Log(LogSource.MacroInfoCollector, $"Sent {data.Count} registry value(s).", false);
                }

                post = null;
                postResult = null;
                data.Clear();
                data = null;
                values.Clear();
                values = null;
                apiResult = null;
                request = null;
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.MacroInfoCollector, "Collect macro info failed", false);
                AVLog.Log(LogSource.MacroInfoCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.MacroInfoCollector, e.StackTrace ?? "", false);
            }

            AVLog.Log(LogSource.MacroInfoCollector, "Collect macro info thread stopped...", false);
        }
    }
}
