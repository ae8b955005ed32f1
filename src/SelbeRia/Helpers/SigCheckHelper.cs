using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Hashing;

namespace SelbeRia.Helpers
{
    /// <summary>
    /// Runs sigcheck on files and keeps selected fields in a JSON cache file keyed by each file's
    /// SHA-256.
    /// </summary>
    public static class SigCheckHelper
    {
        private static string[] sigcheckFieldsForOutPutFile = new string[]
        {
            "Verified",
            "Signing date",
            "Publisher",
            "Company",
            "Description",
            "Product",
            "Prod version",
            "File version",
            "MachineType",
            "Link date",
            "Signers"
        };

        private static string sigcheckPath = Path.Combine(AppPaths.PathProvider.GetDataDirectory(), "sigcheck.exe");

        private static string sigcheckCachePath = Path.Combine(AppPaths.PathProvider.GetUpdateDirectory(), "YW1haW4", "mainCache.json");

        private static Dictionary<string, string> sha256FileCache = new Dictionary<string, string>();

        /// <summary>
        /// Loaded once, when the type is initialised. It is empty when the file is missing or
        /// unreadable, and null when the content does not deserialize to an object.
        /// </summary>
        public static JObject jSigcheckResultCache = LoadSigcheckResultCache(sigcheckCachePath);

        private static JObject LoadSigcheckResultCache(string cachePath)
        {
            JObject jObject = new JObject();

            try
            {
                AVLog.Log(LogSource.SigCheck, "LoadSigcheckResultCache started", true);

                if (File.Exists(cachePath))
                {
                    jObject = JsonConvert.DeserializeObject(File.ReadAllText(cachePath)) as JObject;
                }

                AVLog.Log(LogSource.SigCheck, "LoadSigcheckResultCache completed", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, "LoadSigcheckResultCache failed", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
            }

            return jObject;
        }

        private static void SaveSigcheckResultToCache()
        {
            try
            {
                AVLog.Log(LogSource.SigCheck, "SaveSigcheckResultToCache started", true);

                if (!Directory.Exists(Path.GetDirectoryName(sigcheckCachePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(sigcheckCachePath));
                }

                // Rewrites the whole file from the in-memory cache on every save.
                File.WriteAllText(sigcheckCachePath, jSigcheckResultCache.ToString());

                AVLog.Log(LogSource.SigCheck, "SaveSigcheckResultToCache completed, cache path:" + sigcheckCachePath + " updated", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, "SaveSigcheckResultToCache failed", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
            }
        }

        private static List<string> RunSigCheck(string filePath)
        {
            List<string> lines = new List<string>();

            try
            {
                AVLog.Log(LogSource.SigCheck, "RunSigCheck for:" + filePath + " started", true);

                ProcessStartInfo processStartInfo = new ProcessStartInfo(sigcheckPath);

                // Quotes are removed from the path so it stays a single quoted argument. The flags
                // ask for comma-separated output: a header line, then one value line.
                string arguments = "\"" + (filePath ?? "").Replace("\"", "") + "\"" + " -h -accepteula -nobanner -c -q";

                processStartInfo.Arguments = arguments;
                processStartInfo.UseShellExecute = false;
                processStartInfo.CreateNoWindow = true;
                processStartInfo.RedirectStandardOutput = true;

                Process process = Process.Start(processStartInfo);

                // Stdout is drained before waiting, so a full pipe cannot stall the child. The
                // 5-second limit only starts once stdout has closed.
                while (!process.StandardOutput.EndOfStream)
                {
                    string text = process.StandardOutput.ReadLine();

                    lines.Add(text);
                    Console.WriteLine(text);
                }

                if (!process.WaitForExit(5000))
                {
                    process.Kill();
                }

                process.Dispose();
                process = null;

                AVLog.Log(LogSource.SigCheck, "RunSigCheck completed", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, "RunSigCheck failed", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
            }

            return lines;
        }

        private static JObject AddSigcheckDataToCache(string filePath)
        {
            JObject jObject = null;

            try
            {
                AVLog.Log(LogSource.SigCheck, "AddSigcheckDataToCache for:" + filePath + " started", true);

                List<string> lines = RunSigCheck(filePath);

                // Each entry carries a local-time timestamp of when it was added.
                jObject = new JObject
                {
                    {
                        "Added",
                        DateTime.Now
                    }
                };

                // Splitting on the quote-comma-quote separator leaves the outer quote on the first
                // and last field. Fewer than two lines, or fewer values than headers, throws. That
                // is caught and returns null, so nothing is cached.
                string[] headers = lines[0].Split(new[] { "\",\"" }, StringSplitOptions.None);

                string[] values = lines[1].Split(new[] { "\",\"" }, StringSplitOptions.None);

                for (int i = 0; i < headers.Length; i++)
                {
                    // Only headers listed in sigcheckFieldsForOutPutFile are kept. A repeated
                    // header makes Add throw.
                    if (sigcheckFieldsForOutPutFile.Contains(headers[i]))
                    {
                        // All quotes are stripped from stored values.
                        jObject.Add(headers[i], values[i].Replace("\"", ""));
                    }
                }

                lines.Clear();
                lines = null;

                AVLog.Log(LogSource.SigCheck, "AddSigcheckDataToCache completed", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, "AddSigcheckDataToCache failed", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
                jObject = null;
            }

            return jObject;
        }

        /// <summary>
        /// Returns the cached entry for the file's hash. Otherwise it runs sigcheck, adds the
        /// result and saves the cache. It returns null on any failure.
        /// </summary>
        public static JObject GetSigcheckResultFromCache(string filePath)
        {
            JObject jObject = null;

            try
            {
                AVLog.Log(LogSource.SigCheck, "GetSigcheckResultFromCache for: " + filePath + " started", true);

                if (jSigcheckResultCache != null)
                {
                    // The path-to-hash map lives only in memory. A file changed after its first
                    // lookup keeps its old hash for the rest of the process.
                    sha256FileCache.TryGetValue(filePath, out var sha);

                    if (string.IsNullOrEmpty(sha))
                    {
                        sha = FileHasher.ComputeSha256(filePath);

                        sha256FileCache.Add(filePath, sha);
                    }

                    JToken jToken = jSigcheckResultCache[sha];

                    if (jToken != null && jToken is JObject)
                    {
                        jObject = jToken as JObject;
                    }

                    jToken = null;
                }

                if (jObject == null)
                {
                    jObject = AddSigcheckDataToCache(filePath);

                    if (jObject != null)
                    {
                        // Uses the hash recorded above for this path. The cache is saved after
                        // every new entry.
                        jSigcheckResultCache.Add(sha256FileCache[filePath], jObject);

                        SaveSigcheckResultToCache();
                    }
                }

                AVLog.Log(LogSource.SigCheck, "GetSigcheckResultFromCache completed", true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SigCheck, "GetSigcheckResultFromCache", false);
                AVLog.Log(LogSource.SigCheck, ex.Message ?? "", false);
                AVLog.Log(LogSource.SigCheck, ex.StackTrace ?? "", false);
            }

            return jObject;
        }
    }
}
