using System;
using System.IO;
using System.Threading;
using Json;
using Newtonsoft.Json.Linq;
using SelbeRia.Helpers;

namespace SelbeRia.Collections
{
    public class SecuritySoftware
    {
        private Thread _thread;

        public SecuritySoftware()
        {
            Console.WriteLine("SecuritySoftware");
        }

        public void Collect()
        {
            _thread = new Thread(ThreadCollection);
            _thread.Name = "SecuritySoftware";
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.SecuritySoftware, "Collect security software thread started...", false);

            try
            {
                string guid = SettingsProvider.GetDeviceGuid();
                AVLog.Log(LogSource.SecuritySoftware, "Device GUID is " + guid, false);

                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.SecuritySoftware, "Device guid is empty, no security software check.", false);
                    return;
                }

                string url = SettingsProvider.GetInstance().GetSetting("securitysoftwarecommand");

                JObject request = new JObject();
                request.Add("mode", "get");
                request.Add("deviceID", guid);
                request.Add("hostName", Environment.MachineName);

                JArray products = null;
                ApiResult apiResult = new APIClient(url).Call(request);
                if (apiResult.Success && !string.IsNullOrWhiteSpace(apiResult.Result))
                {
                    try
                    {
                        products = JArray.Parse(apiResult.Result);
                    }
                    catch (Exception e) { AVLog.Log(LogSource.SecuritySoftware, "The product list is not a JSON array: " + e.Message, false); }
                }

                if (products == null || products.Count == 0)
                {
                    AVLog.Log(LogSource.SecuritySoftware, "No security software to look for.", false);
                    return;
                }

                AVLog.Log(LogSource.SecuritySoftware, $"Security software to look for: {products.Count}", false);

                JArray data = new JArray();

                foreach (JToken token in products)
                {
                    try
                    {
                        JObject product = token as JObject;
                        if (product == null)
                        {
                            continue;
                        }

                        JObject settings = JObjectExtensions.FindObject(product, "settings");
                        Scheduler.SetSecuritySoftwareInterval(settings == null ? null : JObjectExtensions.FindStringValue(settings, "interval"));

                        string name = JObjectExtensions.FindStringValue(product, "name");
                        string path = JObjectExtensions.FindStringValue(product, "path");
                        bool found = !string.IsNullOrEmpty(path) && File.Exists(path);

                        AVLog.Log(LogSource.SecuritySoftware, name + " (" + path + ") found: " + found, false);

                        JObject row = new JObject();
                        row.Add("name", name);
                        row.Add("path", path);
                        row.Add("found", found);
                        row.Add("signature", found ? SigCheckHelper.GetSigcheckResultFromCache(path) : null);
                        data.Add(row);
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.SecuritySoftware, "Could not check security software " + token.ToString(Newtonsoft.Json.Formatting.None), false);
                        AVLog.Log(LogSource.SecuritySoftware, e.Message ?? "", false);
                        AVLog.Log(LogSource.SecuritySoftware, e.StackTrace ?? "", false);
                    }
                }

                JObject post = new JObject();
                post.Add("mode", "update");
                post.Add("deviceID", guid);
                post.Add("hostName", Environment.MachineName);
                post.Add("data", data);

                ApiResult postResult = new APIClient(SettingsProvider.GetInstance().FindSetting("securitysoftwarecommand")).Call(post);
                if (!postResult.Success)
                {
                    AVLog.Log(LogSource.SecuritySoftware, "Could not send security software.", false);
                    AVLog.Log(LogSource.SecuritySoftware, "Response: " + (postResult.Result ?? postResult.Raw), false);
                }
                else
                {
                    AVLog.Log(LogSource.SecuritySoftware, $"Sent {data.Count} security software product(s).", false);
                }

                post = null;
                postResult = null;
                data.Clear();
                data = null;
                products.Clear();
                products = null;
                apiResult = null;
                request = null;
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SecuritySoftware, "Collect security software failed", false);
                AVLog.Log(LogSource.SecuritySoftware, e.Message ?? "", false);
                AVLog.Log(LogSource.SecuritySoftware, e.StackTrace ?? "", false);
            }

            AVLog.Log(LogSource.SecuritySoftware, "Collect security software thread stopped...", false);
        }
    }
}
