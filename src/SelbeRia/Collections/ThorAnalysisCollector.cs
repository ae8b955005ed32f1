using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AppPaths;
using Json;
using Newtonsoft.Json.Linq;

namespace SelbeRia.Collections
{
    public class ThorAnalysisCollector
    {
        private Thread _thread;

        public ThorAnalysisCollector()
        {
            Console.WriteLine("ThorAnalysisCollector");
        }

        public void Collect()
        {
            _thread = new Thread(ThreadCollection);
            _thread.Name = "ThorAnalysisCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.ThorAnalysisCollector, "Collect Thor thread started...", false);

            try
            {
                string guid = SettingsProvider.GetDeviceGuid();
                AVLog.Log(LogSource.ThorAnalysisCollector, "Device GUID is " + guid, false);

                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "Device guid is empty, no Thor scan.", false);
                    return;
                }

                string url = SettingsProvider.GetInstance().GetSetting("thorcommand");

                JObject request = new JObject();
                request.Add("mode", "get");
                request.Add("deviceID", guid);
                request.Add("hostName", Environment.MachineName);

                JArray jobs = null;
                ApiResult apiResult = new APIClient(url).Call(request);
                if (apiResult.Success && !string.IsNullOrWhiteSpace(apiResult.Result))
                {
                    try
                    {
                        jobs = JArray.Parse(apiResult.Result);
                    }
                    catch (Exception e) { AVLog.Log(LogSource.ThorAnalysisCollector, "The Thor job list is not a JSON array: " + e.Message, false); }
                }

                if (jobs == null || jobs.Count == 0)
                {
                    AVLog.Log(LogSource.ThorAnalysisCollector, "No Thor jobs.", false);
                    return;
                }

                AVLog.Log(LogSource.ThorAnalysisCollector, $"Thor jobs: {jobs.Count}", false);

                foreach (JToken token in jobs)
                {
                    try
                    {
                        JObject job = token as JObject;
                        if (job == null)
                        {
                            continue;
                        }

                        JObject settings = JObjectExtensions.FindObject(job, "settings");
                        Scheduler.SetThorInterval(settings == null ? null : JObjectExtensions.FindStringValue(settings, "interval"));

                        string exePath = Path.Combine(PathProvider.GetDataDirectory(), "thor", "thor.exe");
                        string inputPath = Path.Combine(PathProvider.GetDataDirectory(), "thor_input.json");
                        string outputPath = Path.Combine(PathProvider.GetDataDirectory(), "thor_output.json");

                        AVLog.Log(LogSource.ThorAnalysisCollector, "Thor binary: " + exePath, true);
                        AVLog.Log(LogSource.ThorAnalysisCollector, "Thor input: " + inputPath, true);

                        if (File.Exists(inputPath))
                        {
                            File.Delete(inputPath);
                        }

                        if (File.Exists(outputPath))
                        {
                            File.Delete(outputPath);
                        }

                        JObject input = new JObject();
                        input.Add("command", "thor");
                        input.Add("guid", guid);
                        input.Add("JobID", job["JobID"]);
                        input.Add("folders", job["folders"]);
                        input.Add("outputpath", outputPath);

                        File.WriteAllText(inputPath, input.ToString(Newtonsoft.Json.Formatting.None));

                        Process proc = Process.Start(new ProcessStartInfo(exePath)
                        {
                            Arguments = "\"" + inputPath + "\"",
                            UseShellExecute = false,
                            CreateNoWindow = true
                        });
                        proc.WaitForExit();
                        proc.Dispose();
                        proc = null;

                        AVLog.Log(LogSource.ThorAnalysisCollector, "Thor scan finished, output: " + outputPath, true);

                        JObject result = null;
                        if (File.Exists(outputPath))
                        {
                            try
                            {
                                result = JObject.Parse(File.ReadAllText(outputPath));
                            }
                            catch (Exception e) { AVLog.Log(LogSource.ThorAnalysisCollector, "The Thor output is not JSON: " + e.Message, false); }
                        }

                        if (result != null)
                        {
                            JObject post = new JObject();
                            post.Add("mode", "update");
                            post.Add("deviceID", guid);
                            post.Add("hostName", Environment.MachineName);
                            post.Add("JobID", job["JobID"]);
                            post.Add("data", result);

                            ApiResult postResult = new APIClient(SettingsProvider.GetInstance().FindSetting("thorcommand")).Call(post);
                            if (!postResult.Success)
                            {
                                AVLog.Log(LogSource.ThorAnalysisCollector, "Could not send Thor result.", false);
                                AVLog.Log(LogSource.ThorAnalysisCollector, "Response: " + (postResult.Result ?? postResult.Raw), false);
                            }
                            else
                            {
                                AVLog.Log(LogSource.ThorAnalysisCollector, "Sent Thor result of job " + job["JobID"], false);
                            }

                            post = null;
                            postResult = null;
                            result = null;
                        }
                        else
                        {
                            AVLog.Log(LogSource.ThorAnalysisCollector, "No usable Thor output for job " + job["JobID"], false);
                        }

                        input = null;
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.ThorAnalysisCollector, "Thor job failed", false);
                        AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
                    }
                }

                jobs.Clear();
                jobs = null;
                apiResult = null;
                request = null;
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.ThorAnalysisCollector, "Collect Thor failed", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.ThorAnalysisCollector, e.StackTrace ?? "", false);
            }

            AVLog.Log(LogSource.ThorAnalysisCollector, "Collect Thor thread stopped...", false);
        }
    }
}
