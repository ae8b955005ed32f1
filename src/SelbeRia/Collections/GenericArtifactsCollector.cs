using System;
using System.IO;
using System.Threading;
using Hashing;
using Json;
using Newtonsoft.Json.Linq;
using TextExtensions;
using TextNormalization;

namespace SelbeRia.Collections
{
    public class GenericArtifactsCollector
    {
        private Thread _thread;

        public GenericArtifactsCollector()
        {
            Console.WriteLine("GenericArtifactsCollector");
        }

        public void Collect()
        {
            _thread = new Thread(ThreadCollection);
            _thread.Name = "GenericArtifactsCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.GenericArtifactsCollector, "Collect generic artifacts thread started...", false);

            try
            {
                string guid = SettingsProvider.GetDeviceGuid();
                AVLog.Log(LogSource.GenericArtifactsCollector, "Device GUID is " + guid, false);

                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.GenericArtifactsCollector, "Device guid is empty, no generic artifacts.", false);
                    return;
                }

                string url = SettingsProvider.GetInstance().GetSetting("genericartifactscommand");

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
                    catch { }
                }

                if (jobs == null || jobs.Count == 0)
                {
                    AVLog.Log(LogSource.GenericArtifactsCollector, "No generic artifacts jobs.", false);
                    return;
                }

                AVLog.Log(LogSource.GenericArtifactsCollector, $"Generic artifacts jobs: {jobs.Count}", false);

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
                        Scheduler.SetGenericArtifactsJobInterval(settings == null ? null : JObjectExtensions.FindStringValue(settings, "interval"));

                        string folder = Environment.ExpandEnvironmentVariables(JObjectExtensions.FindStringValue(job, "folder"));
                        string pattern = JObjectExtensions.FindStringValue(job, "pattern");

                        AVLog.Log(LogSource.GenericArtifactsCollector, "Looking for " + pattern + " in " + folder, true);

                        JArray files = new JArray();

                        if (Directory.Exists(folder))
                        {
                            foreach (string file in Directory.GetFiles(folder))
                            {
                                if (!Path.GetFileName(file).MatchesWildcard(pattern))
                                {
                                    continue;
                                }

                                JObject row = new JObject();
                                row.Add("path", TextNormalizer.ReplaceWithEnvironmentVariables(file));
                                row.Add("size", new FileInfo(file).Length);
                                row.Add("sha256", FileHasher.ComputeSha256(file));
                                files.Add(row);
                            }
                        }
                        else
                        {
                            AVLog.Log(LogSource.GenericArtifactsCollector, "Folder not found: " + folder, false);
                        }

                        JObject post = new JObject();
                        post.Add("mode", "update");
                        post.Add("deviceID", guid);
                        post.Add("hostName", Environment.MachineName);
                        post.Add("JobID", job["JobID"]);
                        post.Add("data", files);

                        ApiResult postResult = new APIClient(SettingsProvider.GetInstance().FindSetting("genericartifactscommand")).Call(post);
                        if (!postResult.Success)
                        {
                            AVLog.Log(LogSource.GenericArtifactsCollector, "Could not send generic artifacts.", false);
                            AVLog.Log(LogSource.GenericArtifactsCollector, "Response: " + (postResult.Result ?? postResult.Raw), false);
                        }
                        else
                        {
                            AVLog.Log(LogSource.GenericArtifactsCollector, $"Sent {files.Count} file(s) of job " + job["JobID"], false);
                        }

                        post = null;
                        postResult = null;
                        files.Clear();
                        files = null;
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.GenericArtifactsCollector, "Generic artifacts job failed", false);
                        AVLog.Log(LogSource.GenericArtifactsCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.GenericArtifactsCollector, e.StackTrace ?? "", false);
                    }
                }

                jobs.Clear();
                jobs = null;
                apiResult = null;
                request = null;
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.GenericArtifactsCollector, "Collect generic artifacts failed", false);
                AVLog.Log(LogSource.GenericArtifactsCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.GenericArtifactsCollector, e.StackTrace ?? "", false);
            }

            AVLog.Log(LogSource.GenericArtifactsCollector, "Collect generic artifacts thread stopped...", false);
        }
    }
}
