/*
 * Fetches per-file analysis settings from a collector API on a background thread, runs an external
 * analysis utility once for each listed process of every eligible file, and records when each file
 * was last scanned. ExecuteCollector drives the flow: it asks the API for a JSON array of file
 * entries and checks each entry's frequency and period through IsAllowRunCriteriaMet. For each
 * process id it writes one input file and waits for the utility to exit before starting the next.
 * Eligibility depends on the scan database at FileStatusPath, which GetLastScanTime reads and
 * UpdateLastScanTime rewrites after a file's processes finish without an exception. The
 * constructor only resolves paths and reads a flag; work begins when Collect is called.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AppPaths;
using Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TextNormalization;

namespace SelbeRia.Collections
{
    /// <summary>
    /// Keeps no queue of work: each Collect call starts one pass over whatever the API returns at
    /// that moment.
    /// </summary>
    public class FileAnalysisCollector
    {
        /// <summary>
        /// Holds the most recently started collector thread; each Collect call replaces it without
        /// waiting for the previous thread.
        /// </summary>
        private Thread FileAnalysisHandle;
        /// <summary>
        /// Scan database in the update directory, a JSON object keyed by file name whose values
        /// hold a LastScanDate.
        /// </summary>
        private string FileStatusPath;
        /// <summary>
        /// Set once in the constructor; only when true is a utility's error file read back into the
        /// log.
        /// </summary>
        private bool vmwareCapable;

        public FileAnalysisCollector()
        {
            FileStatusPath = Path.Combine(PathProvider.GetUpdateDirectory(), "FileAnalysisDB.json");
            // The flag file is read only here, so a change to it takes effect only for a new
            // instance.
            string flagFile = Path.Combine(PathProvider.GetDataDirectory(), "vmware_capable.flag");
            // True only when the flag file exists and its content, trimmed and lower-cased, is
            // exactly "true"; "TRUE" followed by a newline counts, while "yes" or a missing file
            // does not.
            vmwareCapable = File.Exists(flagFile) && File.ReadAllText(flagFile).Trim().ToLower() == "true";
            Console.WriteLine("FileAnalysisCollector initialized.");
        }

        public void Collect()
        {
            // A background thread does not keep the process alive on shutdown; Collect returns at
            // once and reports no result.
            FileAnalysisHandle = new Thread(ExecuteCollector);
            FileAnalysisHandle.Name = "FileAnalysisCollector";
            FileAnalysisHandle.IsBackground = true;
            FileAnalysisHandle.Start();
        }

        /// <summary>
        /// Runs on the collector thread; failures are caught and logged here, so nothing reaches
        /// the caller.
        /// </summary>
        private void ExecuteCollector()
        {
            AVLog.Log(LogSource.FileAnalysisCollector, "FileAnalysisCollector - Thread Started.");
            try
            {
                AVLog.Log(LogSource.FileAnalysisCollector,
                    "FileAnalysisCollector - Collector Config file exists,reading this file", showOnConsole: true);
                string deviceId = SettingsProvider.GetDeviceGuid();
                AVLog.Log(LogSource.FileAnalysisCollector, "FileAnalysisCollector - Device identity value:" + deviceId);
                // Without a device id the configuration request cannot be built, so the pass ends
                // before any network call.
                if (string.IsNullOrEmpty(deviceId))
                {
                    AVLog.Log(LogSource.FileAnalysisCollector,
                        "FileAnalysisCollector - File Analysis scan not possible as Device Id is found null. Aborting operation.");
                    return;
                }

                AVLog.Log(LogSource.FileAnalysisCollector,
                    "FileAnalysisCollector - File Analysis scan will be performed now...", showOnConsole: true);
                string collectorBaseUrl = SettingsProvider.GetInstance().GetSetting("CollectorBaseUrl");
                // The request is a flat JSON object sent to the CollectorBaseUrl setting; the
                // reply is expected to be a JSON array of file entries.
                var jobject = new JObject();
                jobject.Add("FunctionName", "GetFileAnalysisconfigDetails");
                jobject.Add("DId", deviceId);
                jobject.Add("IntraApiCall", "Y");
                jobject.Add("TenantId", "Y");
                JArray filesArray = null;
                ApiResult apiResult = new APIClient(collectorBaseUrl).Call(jobject);
                // A failed call, a blank reply, or a reply that is valid JSON but not an array all
                // leave filesArray null, which the next check turns into an early return.
                if (apiResult.Success && !string.IsNullOrWhiteSpace(apiResult.Result))
                    try
                    {
                        filesArray = JArray.Parse(apiResult.Result);
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.FileAnalysisCollector, "FileAnalysisCollector - The configuration reply is not a JSON array: " + e.Message);
                    }

                if (filesArray == null || filesArray.Count == 0)
                {
                    AVLog.Log(LogSource.FileAnalysisCollector,
                        "FileAnalysisCollector - No files available to scan. Aborting operation.");
                    return;
                }

                AVLog.Log(LogSource.FileAnalysisCollector,
                    $"FileAnalysisCollector - {filesArray.Count} files need to be scanned. Iterating through each of them...");
                // Each entry has its own try, so a failure on one file is logged and the loop
                // moves on to the next file.
                foreach (var item in filesArray)
                    try
                    {
                        // Array items that are not objects are skipped without a log entry.
                        var fileObject = item as JObject;
                        if (fileObject != null)
                        {
                            var settings = JObjectExtensions.FindObject(fileObject, "settings");
                            // Runs for every object entry before its status is checked, so the
                            // interval is passed on even for files that are later skipped; an
                            // entry without settings passes null.
                            Scheduler.SetFileAnalysisInterval(settings == null
                                ? null
                                : JObjectExtensions.FindStringValue(settings, "schedulingInterval"));
                            string fileName = JObjectExtensions.FindStringValue(fileObject, "FileName");
                            AVLog.Log(LogSource.FileAnalysisCollector,
                                "FileAnalysisCollector - Analysis details found for file: " + fileName + ".",
                                showOnConsole: true);
                            var status = JObjectExtensions.FindObject(fileObject, "status");
                            if (status == null)
                            {
                                AVLog.Log(LogSource.FileAnalysisCollector,
                                    "FileAnalysisCollector - Status details not found for file: " + fileName +
                                    ". Skipping file analysis scan");
                            }
                            else if (!IsAllowRunCriteriaMet(fileName, status["Freq"]?.ToString(), status["Prd"]?.ToString()))
                            {
                                AVLog.Log(LogSource.FileAnalysisCollector,
                                    "FileAnalysisCollector - File analysis scan eligibility criteria not met for file: " +
                                    fileName + ". Skipping file analysis scan");
                            }
                            else
                            {
                                JArray processes = new JArray();
                                // ProcessName must be a JSON array; any other type or a missing
                                // key leaves the empty array, and the file is skipped.
                                if (status["ProcessName"]?.Type == JTokenType.Array)
                                    processes = (JArray)status["ProcessName"];
                                if (processes == null || processes.Count == 0)
                                {
                                    AVLog.Log(LogSource.FileAnalysisCollector,
                                        "FileAnalysisCollector - Process names are not available for:" + fileName +
                                        ". Skipping file analysis scan");
                                }
                                else
                                {
                                    // The utility path and the shared output path are the same for
                                    // every process, while the input, per-process output and error
                                    // files are named after each process's PID.
                                    var utilityPath = Path.Combine(PathProvider.GetDataDirectory(),
                                        "FileAnalysis_Collector.exe");
                                    var outputPath = Path.Combine(PathProvider.GetDataDirectory(),
                                        "FileAnalysis_JSONOutput.json");
                                    // Cast throws if an element is not an object; that exception
                                    // comes from the enumeration outside the inner try, reaches
                                    // the per-file catch, and skips the remaining processes and
                                    // the scan-time update.
                                    foreach (var processObject in processes.Cast<JObject>())
                                        try
                                        {
                                            // A missing PID concatenates as an empty string,
                                            // giving names such as FileAnalysis_Input_.json.
                                            string inputPath = Path.Combine(PathProvider.GetDataDirectory(),
                                                "FileAnalysis_Input_" + JObjectExtensions.FindStringValue(processObject,
                                                    "PID") + ".json");
                                            string processOutputPath =
                                                Path.Combine(PathProvider.GetDataDirectory(),
                                                    "FileAnalysis_Output_" +
                                                    JObjectExtensions.FindStringValue(processObject, "PID") +
                                                    ".json");
                                            string errorPath = Path.Combine(PathProvider.GetDataDirectory(),
                                                "FileAnalysis_Error_" +
                                                JObjectExtensions.FindStringValue(processObject, "PID") +
                                                ".txt");
                                            // Each built path must be a direct child of the data
                                            // directory, so a PID containing separators or
                                            // relative segments is rejected; only this process is
                                            // skipped.
                                            if (!IsInsideDirectory(inputPath, PathProvider.GetDataDirectory()) ||
                                                !IsInsideDirectory(processOutputPath, PathProvider.GetDataDirectory()) ||
                                                !IsInsideDirectory(errorPath, PathProvider.GetDataDirectory()))
                                            {
                                                AVLog.Log(LogSource.FileAnalysisCollector,
                                                    "FileAnalysisCollector - Invalid process identifier for: " + fileName +
                                                    ". Skipping process.");
                                                continue;
                                            }
                                            AVLog.Log(LogSource.FileAnalysisCollector,
                                                "FileAnalysisCollector - Path of Utility to be executed: " + utilityPath,
                                                showOnConsole: true);
                                            AVLog.Log(LogSource.FileAnalysisCollector,
                                                "FileAnalysisCollector - Path of Utilty to be output file path: " + outputPath,
                                                showOnConsole: true);
                                            AVLog.Log(LogSource.FileAnalysisCollector,
                                                "FileAnalysisCollector - Path of Utilty to be input file path: " + inputPath,
                                                showOnConsole: true);
                                            ProcessStartInfo processStartInfo =
                                                new ProcessStartInfo(utilityPath);
                                            // Leftover files from an earlier run are removed
                                            // first, so the error file read after the utility
                                            // exits belongs to this run only.
                                            if (File.Exists(inputPath))
                                                File.Delete(inputPath);
                                            if (File.Exists(processOutputPath))
                                                File.Delete(processOutputPath);
                                            if (File.Exists(errorPath))
                                                File.Delete(errorPath);
                                            AVLog.Log(LogSource.FileAnalysisCollector,
                                                "FileAnalysisCollector - Error file to be generated: " + processOutputPath,
                                                showOnConsole: true);
                                            // fileDetails copies the entry's settings token and
                                            // three string fields, and embeds the whole process
                                            // object under PID.
                                            var fileDetails = new JObject();
                                            fileDetails.Add("settings",
                                                fileObject["settings"]);
                                            fileDetails.Add("FileName",
                                                JObjectExtensions.FindStringValue(fileObject, "FileName"));
                                            fileDetails.Add("Threads",
                                                JObjectExtensions.FindStringValue(fileObject, "Threads"));
                                            fileDetails.Add("IntraApiCall",
                                                JObjectExtensions.FindStringValue(fileObject, "IntraApiCall"));
                                            fileDetails.Add("PID", processObject);
                                            var inputObject = new JObject();
                                            inputObject.Add("functionName", "GetFileAnalysisInputDetails");
                                            inputObject.Add("DId", deviceId);
                                            inputObject.Add("HostName", Environment.MachineName);
                                            // The OUTPUT key carries the shared output path,
                                            // FilePath carries the per-process error path, and
                                            // INPUT carries the per-process output path.
                                            inputObject.Add("OUTPUT", outputPath);
                                            inputObject.Add("FilePath", errorPath);
                                            inputObject.Add("INPUT", processOutputPath);
                                            inputObject.Add("FILENAME", SettingsProvider.GetInstance()
                                                .GetSetting("COLLECTOR_FILENAME"));
                                            inputObject.Add("FILE",
                                                fileDetails);
                                            inputObject.Add("COLLECTOR_FOLDER",
                                                SettingsProvider.GetInstance()
                                                    .GetSetting("COLLECTOR_FOLDER"));
                                            inputObject.Add("TriggerType",
                                                "HardwareScan");
                                            // Written as compact single-line JSON; the utility
                                            // receives this file's path on the command line, not
                                            // its content.
                                            File.WriteAllText(inputPath,
                                                inputObject.ToString(Formatting.None));
                                            AVLog.Log(LogSource.FileAnalysisCollector,
                                                "FileAnalysisCollector - Input file has been generated.",
                                                showOnConsole: true);
                                            AVLog.Log(LogSource.FileAnalysisCollector,
                                                "FileAnalysisCollector - Execution of file analysis will start now.",
                                                showOnConsole: true);
                                            // The input path is quoted so a data directory
                                            // containing spaces stays a single argument.
                                            processStartInfo.Arguments =
                                                "--b64 \"" + inputPath + "\" --timeout 28400 --isTest";
                                            processStartInfo.UseShellExecute = false;
                                            processStartInfo.CreateNoWindow = true;
                                            // Process.Start can return null, hence the
                                            // null-conditional calls; WaitForExit has no timeout,
                                            // so this thread blocks until the utility exits and
                                            // processes run one after another.
                                            Process process = Process.Start(processStartInfo);
                                            process?.WaitForExit();
                                            AVLog.Log(LogSource.FileAnalysisCollector,
                                                "FileAnalysisCollector - Execution of file analysis completed.",
                                                showOnConsole: true);
                                            // The error file is read and logged only when the
                                            // capability flag is set; otherwise it stays on disk
                                            // until the next run for the same PID deletes it.
                                            if (vmwareCapable && File.Exists(errorPath))
                                            {
                                                var errorOutput = File.ReadAllText(errorPath);
                                                AVLog.Log(LogSource.FileAnalysisCollector,
                                                    "FileAnalysisCollector - Error Output File found.",
                                                    showOnConsole: true);
                                                AVLog.Log(LogSource.FileAnalysisCollector,
                                                    "FileAnalysisCollector - Error Output: " + errorOutput,
                                                    showOnConsole: true);
                                            }

                                            // Dispose is reached only when nothing above threw.
                                            process?.Dispose();
                                        }
                                        catch (Exception)
                                        {
                                            // Rethrowing sends any process failure to the per-file
                                            // catch, which ends this file's loop early and leaves
                                            // its last scan time unchanged.
                                            throw;
                                        }

                                    // Reached once all processes were attempted without an
                                    // exception, including when some were skipped by the path
                                    // check, so the file is recorded as scanned.
                                    UpdateLastScanTime(fileName);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.FileAnalysisCollector,
                            "FileAnalysisCollector - Operation aborted with error.");
                        AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "");
                        AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "");
                    }

                filesArray.Clear();
            }
            catch (Exception ex2)
            {
                // Covers failures outside the per-file loop, such as reading settings or the API
                // call itself.
                AVLog.Log(LogSource.FileAnalysisCollector, "FileAnalysisCollector - Not able to trigger user scan.");
                AVLog.Log(LogSource.FileAnalysisCollector, ex2.Message ?? "");
                AVLog.Log(LogSource.FileAnalysisCollector, ex2.StackTrace ?? "");
            }

            AVLog.Log(LogSource.FileAnalysisCollector, "FileAnalysisCollector - Shutting down Thread.");
        }

        /// <summary>
        /// True only when path resolves to a file directly inside baseDirectory, not in a
        /// subfolder: with base C:\Data, C:\Data\FileAnalysis_Input_12.json passes, while a PID of
        /// a\b gives C:\Data\FileAnalysis_Input_a\b.json, which has a separator after the base and
        /// fails.
        /// </summary>
        private static bool IsInsideDirectory(string path, string baseDirectory)
        {
            // An empty base falls back to the current working directory.
            string fullBase = string.IsNullOrEmpty(baseDirectory)
                ? Environment.CurrentDirectory
                : Path.GetFullPath(baseDirectory);
            // Ensures exactly one trailing separator, so the prefix test does not treat a sibling
            // such as C:\DataOld as inside C:\Data.
            fullBase = fullBase.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                       Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // The prefix comparison ignores case, and the separator search starts after the base,
            // so any deeper folder level is rejected.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase) &&
                   fullPath.IndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                       fullBase.Length) < 0;
        }

        /// <summary>
        /// Decides whether a file may be scanned now: first by the time since its last recorded
        /// scan, then, if that passes and a period is given, by whether now lies inside that
        /// period. An unexpected exception leaves the initial false, so errors mean no scan.
        /// </summary>
        private bool IsAllowRunCriteriaMet(string FileName, string Frequency, string Period)
        {
            bool result = false;
            try
            {
                AVLog.Log(LogSource.FileAnalysisCollector,
                    "FileAnalysisCollector - Performing Scan eligibilty check for " + Frequency + " frequency...",
                    showOnConsole: true);
                string last_scantime = GetLastScanTime(FileName);
                AVLog.Log(LogSource.FileAnalysisCollector,
                    "FileAnalysisCollector - Last scan time: " + last_scantime + ".", showOnConsole: true);
                // With no recorded scan, the file passes the frequency check whatever the
                // frequency.
                if (!TextNormalizer.IsBlank(last_scantime))
                {
                    // If DateTime.Parse throws here, control jumps to the outer catch with result
                    // still false.
                    var dateTime = DateTime.Parse(last_scantime);
                    // Thresholds are strict and fixed in days: with weekly frequency and a last
                    // scan at 10:00, the file becomes eligible only after 10:00 seven days later;
                    // monthly means 30 days, not a calendar month, and any other frequency,
                    // including null, passes.
                    if (Frequency == "monthly")
                        result = DateTime.Now > dateTime.AddDays(30.0);
                    else if (Frequency == "weekly")
                        result = DateTime.Now > dateTime.AddDays(7.0);
                    else if (Frequency == "daily")
                        result = DateTime.Now > dateTime.AddDays(1.0);
                    else
                        result = true;
                }
                else
                {
                    result = true;
                }

                AVLog.Log(LogSource.FileAnalysisCollector, $"FileAnalysisCollector - IsFrequencyCriteriaMet : {result}");
                if (result)
                {
                    // A blank period leaves the frequency result as it is.
                    if (!TextNormalizer.IsBlank(Period))
                        try
                        {
                            // Splits only on a hyphen that follows a colon and two digits, which
                            // is the one after the start's minutes; the hyphen between year and
                            // hour in each half follows year digits and stays intact, so
                            // dd/MM/yyyy-HH:mm-dd/MM/yyyy-HH:mm yields exactly two parts.
                            var parts = System.Text.RegularExpressions.Regex.Split(Period, "(?<=:[0-9]{2})-");
                            if (parts.Length == 2)
                            {
                                var periodStart =
                                    DateTime.ParseExact(parts[0], "dd'/'MM'/'yyyy'-'HH':'mm",
                                        System.Globalization.CultureInfo.InvariantCulture);
                                var periodEnd =
                                    DateTime.ParseExact(parts[1], "dd'/'MM'/'yyyy'-'HH':'mm",
                                        System.Globalization.CultureInfo.InvariantCulture);
                                // Both bounds are inclusive and compared with local time; a start
                                // later than the end means the file never qualifies.
                                result = DateTime.Now >= periodStart && DateTime.Now <= periodEnd;
                            }
                            else
                            {
                                // Any other number of parts, such as a single timestamp, is
                                // treated as a malformed period.
                                throw new Exception("Incorrect date format");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A malformed period or an unparsable half blocks the scan instead of
                            // ignoring the period.
                            result = false;
                            AVLog.Log(LogSource.FileAnalysisCollector,
                                "FileAnalysisCollector - Check File analysis scan period error with date period: " +
                                Period + ".");
                            AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "");
                            AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "");
                        }

                    AVLog.Log(LogSource.FileAnalysisCollector, $"FileAnalysisCollector - Within Scan Period : {result}");
                }
            }
            catch (Exception ex2)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "FileAnalysisCollector - IsAllowRunCriteriaMet error.");
                AVLog.Log(LogSource.FileAnalysisCollector, ex2.Message ?? "");
                AVLog.Log(LogSource.FileAnalysisCollector, ex2.StackTrace ?? "");
            }

            return result;
        }

        /// <summary>
        /// Returns the stored LastScanDate for fileName, converted to UTC and formatted by
        /// DateTimeExt.ToJSONTime, or null when the database file, the entry or the date is absent,
        /// or when reading fails.
        /// </summary>
        private string GetLastScanTime(string fileName)
        {
            string result = null;
            try
            {
                if (File.Exists(FileStatusPath))
                {
                    // If the file's top-level JSON is not an object, the as-cast yields null and
                    // the indexer throws, which the catch turns into a null result.
                    var entry = (JsonConvert.DeserializeObject(File.ReadAllText(FileStatusPath)) as JObject)[fileName];
                    if (entry != null)
                    {
                        var lastScanDate = entry["LastScanDate"];
                        // The explicit DateTime conversion needs a date token or a parseable date
                        // string; anything else throws, and null is returned.
                        result = ((lastScanDate != null) ? DateTimeExt.ToJSONTime(((DateTime)lastScanDate).ToUniversalTime()) : null);
                    }
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "FileAnalysisCollector - Get LastScanTime error.");
                AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "");
                AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "");
            }

            return result;
        }

        /// <summary>
        /// Stamps FileName with the current UTC time in the scan database, creating the file or the
        /// entry when missing; errors are logged and swallowed, so a failed write leaves the
        /// previous time in place.
        /// </summary>
        private void UpdateLastScanTime(string FileName)
        {
            try
            {
                var scanTime = DateTimeExt.ToJSONTime(DateTime.Now.ToUniversalTime());
                if (!File.Exists(FileStatusPath))
                {
                    // The update directory is created first because FileStatusPath lives there and
                    // WriteAllText does not create folders.
                    Directory.CreateDirectory(PathProvider.GetUpdateDirectory());
                    JObject entry = new JObject {{ "LastScanDate", scanTime }};
                    JObject database = new JObject { { FileName, entry } };
                    // A new database holds only this file's entry.
                    File.WriteAllText(FileStatusPath, database.ToString());
                }
                else
                {
                    var database = JsonConvert.DeserializeObject(File.ReadAllText(FileStatusPath)) as JObject;
                    JToken entry = database[FileName];
                    if (entry != null)
                    {
                        // The null-conditional leaves an existing entry without a LastScanDate key
                        // unchanged, yet the file is still rewritten.
                        entry["LastScanDate"]?.Replace(scanTime);
                    }
                    else
                    {
                        JObject content = new JObject { { "LastScanDate", scanTime } };
                        database.Add(FileName, content);
                    }

                    // The whole database is rewritten each time; ToString without arguments
                    // produces indented JSON.
                    File.WriteAllText(FileStatusPath, database.ToString());
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.FileAnalysisCollector, "FileAnalysisCollector - Database updation error.");
                AVLog.Log(LogSource.FileAnalysisCollector, ex.Message ?? "");
                AVLog.Log(LogSource.FileAnalysisCollector, ex.StackTrace ?? "");
            }
        }
    }
}
