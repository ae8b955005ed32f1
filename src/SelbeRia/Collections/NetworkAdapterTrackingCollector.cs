/*
 * Fetches a list of network adapter entries and an agent configuration from an API for a
 * registered device, then for each entry writes a JSON settings file and runs an external program
 * on it. Collect starts ThreadCollection on a background thread. The constructor reads a flag file
 * once, and ThreadCollection later uses that flag to decide whether to log the NAS output file.
 * Every entry reuses the same fixed file names in the data directory, so entries are handled one
 * after another, each waiting for its process to exit before the next one deletes and rewrites the
 * files. Failures are logged and never thrown to the caller.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AppPaths;
using SelbeRia;
using SelbeRia.Modules;
using Json;

namespace SelbeRia.Collections
{
    public class NetworkAdapterTrackingCollector
    {
        private Thread m_ScriptThread;

        /// <summary>
        /// Set true only when the "usenas" file exists and its text, trimmed and lowercased, equals
        /// "true". For example, " TRUE\n" gives true and "yes" gives false.
        /// </summary>
        private bool m_bUseNASScript;


        public NetworkAdapterTrackingCollector()
        {
            string scriptPath = Path.Combine(PathProvider.GetDataDirectory(), "usenas");
            // ReadAllText is reached only when the file exists, because && short-circuits.
            m_bUseNASScript = File.Exists(scriptPath) && File.ReadAllText(scriptPath).Trim().ToLower() == "true";
            Console.WriteLine("Constructor");
        }

        /// <summary>
        /// Returns at once while the work runs on a new background thread, which does not keep the
        /// process alive at shutdown. Each call starts a separate thread and replaces the stored
        /// reference to the earlier one.
        /// </summary>
        public void Collect()
        {
            m_ScriptThread = new Thread(ThreadCollection);
            m_ScriptThread.Name = "NetworkAdapterTrackingCollector";
            m_ScriptThread.IsBackground = true;
            m_ScriptThread.Start();
        }

        /// <summary>
        /// Public, so it can also be called synchronously on the caller's own thread.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Enter");

            try
            {
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Get registration flag", true);
                string guid = SettingsProvider.GetDeviceGuid();
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Registration flag: " + guid + ".");

                // A null or empty guid ends the run before any API call is made.
                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Device not registered.");
                    return;
                }

                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Get network adapters.", true);

                string url = SettingsProvider.GetInstance().GetSetting("ApiUrl");

                JObject ObjectReq = new JObject();
                ObjectReq.Add("command", "Get");
                ObjectReq.Add("guid", guid);
                ObjectReq.Add("id", "NetworkAdapters");
                ObjectReq.Add("method", "GetNetworkAdapters");

                // Stays null when the call fails, returns blank text, or returns text that is not
                // a JSON array. Each of these cases leads to the early return below.
                JArray NetworkAdapters = null;
                ApiResult res = new APIClient(url).Call(ObjectReq);
                if (res.Success && !string.IsNullOrWhiteSpace(res.Result))
                {
                    try
                    {
                        NetworkAdapters = JArray.Parse(res.Result);
                    }
                    catch (Exception e)
                    {             
                        AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "The adapter list is not a JSON array: " + e.Message);
                    }
                }

                if (NetworkAdapters == null || NetworkAdapters.Count == 0)
                {
                    AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "No network adapters defined.");
                    return;
                }

                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, string.Format("Received {0} network adapters.", NetworkAdapters.Count));

                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Get configuration.", true);

                ObjectReq = new JObject();
                ObjectReq.Add("command", "GetConfiguration");
                ObjectReq.Add("guid", guid);

                // Unlike the adapter list, a missing or unparsable configuration does not stop the
                // run. agentConfig stays null, and both output flags become false further down.
                JObject agentConfig = null;
                res = new APIClient(url).Call(ObjectReq);
                if (res.Success && !string.IsNullOrWhiteSpace(res.Result))
                {
                    try
                    { 
                        agentConfig = JObject.Parse(res.Result);
                    }
                    catch
                    {
                    }
                }

                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Apply settings.");

                foreach (JToken networkAdapter in NetworkAdapters)
                {
                    try
                    {
                        // Array elements that are not objects, such as numbers, strings or nested
                        // arrays, are skipped silently.
                        JObject data = networkAdapter as JObject;

                        if (data == null)
                        {
                            continue;
                        }

                        JObject schedule = JObjectExtensions.FindObject(data, "schedule");
                        // Called for every entry, passing null when the entry has no schedule
                        // object.
                        Scheduler.SetNetworkAdapterInterval(schedule == null ? null : JObjectExtensions.FindStringValue(schedule, "interval"));

                        string zipFile = Path.Combine(PathProvider.GetDataDirectory(), "data.zip");
                        string scriptFile = Path.Combine(PathProvider.GetDataDirectory(), "networkadapter-script.ps1");
                        string dataFile = Path.Combine(PathProvider.GetDataDirectory(), "networkadapter-data.json");
                        string dataFileNAS = Path.Combine(PathProvider.GetDataDirectory(), "networkadapter-data.nas");

                        AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Script file: " + zipFile, true);
                        AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "NIC script file: " + scriptFile, true);

                        var processStartInfo = new ProcessStartInfo(zipFile);

                        // Deleting the previous run's files here means the NAS file checked after
                        // the process exits can only have come from this run.
                        if (File.Exists(scriptFile))
                        {
                            File.Delete(scriptFile);
                        }

                        if (File.Exists(dataFile))
                        {
                            File.Delete(dataFile);
                        }

                        if (File.Exists(dataFileNAS))
                        {
                            File.Delete(dataFileNAS);
                        }

                        AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Data file: " + dataFile, true);

                        JObject args = new JObject();
                        // networkAdapter["guid"] is added as the raw token, so a missing key adds
                        // null, while the other fields go through FindStringValue.
                        args.Add("guid", networkAdapter["guid"]);
                        args.Add("baseLinePath", JObjectExtensions.FindStringValue(data, "baseLinePath"));
                        args.Add("baseLineHash", JObjectExtensions.FindStringValue(data, "baseLineHash"));
                        args.Add("method", JObjectExtensions.FindStringValue(data, "method"));
                        args.Add("id", JObjectExtensions.FindStringValue(data, "id"));
                        args.Add("scanInterval", JObjectExtensions.FindObject(data, "schedule"));

                        JObject device = new JObject();
                        device.Add("type", "NetworkAdapter");
                        device.Add("ip", DeviceInfo._staticData.IP);
                        device.Add("hostName", DeviceInfo._staticData.HostName);
                        device.Add("guid", guid);
                        device.Add("macAddresses", DeviceInfo._staticData.MAC);
                        // The cast gives null for a missing key or a null config, and null == true
                        // is false, so only an explicit true turns the option on.
                        device.Add("xmlOutput", (bool?)agentConfig?["xmlOutput"] == true);
                        device.Add("csvOutput", (bool?)agentConfig?["csvOutput"] == true);
                        // Passes both output paths to the program so it knows where to write;
                        // these are the same files deleted above.
                        device.Add("nasPath", dataFileNAS);
                        device.Add("dataPath", dataFile);
                        device.Add("debug", SettingsProvider.GetInstance().GetSetting("ApiUrl"));
                        device.Add("arguments", args);
                        device.Add("format", "json");
                        // Serialized without indentation, overwriting the settings file for this
                        // entry.
                        File.WriteAllText(scriptFile, device.ToString(Formatting.None, new JsonConverter[0]));

                        AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Writen config file.", true);
                        AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "------- START - Powershell with debug=true -------", true);

                        // The command line is the letter d followed by the quoted settings file
                        // path, so a path containing spaces stays a single argument.
                        processStartInfo.Arguments = "d \"" + scriptFile + "\"";
                        processStartInfo.UseShellExecute = false;
                        processStartInfo.CreateNoWindow = true;
                        // With UseShellExecute false, data.zip is started directly as an
                        // executable rather than opened through a file association. WaitForExit
                        // then blocks this thread, with no timeout, until the program ends.
                        var process = Process.Start(processStartInfo);
                        process.WaitForExit();
                        AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Executing script finished.", true);

                        // The NAS file is read only to write its contents to the log.
                        if (m_bUseNASScript && File.Exists(dataFileNAS))
                        {
                            var Hosts = File.ReadAllText(dataFileNAS);
                            AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Device running on *NAS script", true);
                            AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Adapter: " + Hosts, true);
                        }

                        // Skipped if an exception is thrown earlier in the same iteration, since
                        // the catch below only logs.
                        process.Dispose();

                        data = null;
                        args = null;
                        device = null;
                   
                    }
                    catch (Exception ex)
                    {
                        // An error in one entry is logged and the loop moves on to the next entry.
                        AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Error processing network adapter");
                        AVLog.Log(LogSource.NetworkAdapterTrackingCollector, ex.Message ?? "");
                        AVLog.Log(LogSource.NetworkAdapterTrackingCollector, ex.StackTrace ?? "");
                    }
                }

                // Always non-null here because of the earlier return. Clearing the array releases
                // the parsed entries.
                if (NetworkAdapters != null)
                {
                    NetworkAdapters.Clear();
                    NetworkAdapters = null;
                }

                res = null;
                ObjectReq = null;
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-entry loop, such as in the API calls or
                // settings lookups, so the thread ends with a log entry instead of an unhandled
                // exception.
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Error collecting network adapters.");
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, ex.Message ?? "");
                AVLog.Log(LogSource.NetworkAdapterTrackingCollector, ex.StackTrace ?? "");
            }

            // Logged on every path except the early returns for an unregistered device or an empty
            // adapter list, which leave the method before reaching this line.
            AVLog.Log(LogSource.NetworkAdapterTrackingCollector, "Exit");
        }
    }
}
