/*
 * Runs the Autoruns scan on a background thread and uploads its results to a cloud endpoint.
 * Collect starts the thread, and ThreadCollection asks the "cloud-query" endpoint for process
 * events for this device's GUID. For every JSON object in the reply, it updates the scheduler's
 * autoruns interval, writes an input.json for the external "autoruns_binary", runs that binary and
 * waits for it, then posts the parsed output.json to the "cloud-xautoruns" endpoint. All runs
 * share the same fixed input, output and results paths in the data directory, and stale copies are
 * deleted before each run.
 */
using AppPaths;
using Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;

namespace SelbeRia.Autoruns
{
    public class AutorunsCollector
    {
        /// <summary>
        /// Holds only the thread from the most recent Collect call; a second call replaces the
        /// reference while the earlier thread keeps running.
        /// </summary>
        private Thread thd;

        public AutorunsCollector()
        {
            Console.WriteLine("Autoruns thread started");

        }

        /// <summary>
        /// Returns at once; the work happens in ThreadCollection on the new thread.
        /// </summary>
        public void Collect() {
            thd = new Thread(ThreadCollection);
            thd.Name = "AutorunsCollector";
            // As a background thread it does not keep the process alive, so the scan can be cut
            // off if the application exits mid-run.
            thd.IsBackground = true;
            thd.Start();
        }

        /// <summary>
        /// Every failure is caught and logged here rather than thrown, because an exception
        /// escaping a thread's entry method would end the process.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.AutorunsCollector, "Collect Autoruns thread started...");

            try
            {
                AVLog.Log(LogSource.AutorunsCollector, "STEP1", true);
                string guid = SettingsProvider.GetDeviceGuid();
                AVLog.Log(LogSource.AutorunsCollector, "Device GUID is " + guid, false);
                // Without a device GUID the cloud query cannot identify this machine, so the
                // thread logs and exits, skipping the final "stopped" log.
                if (string.IsNullOrEmpty(guid))
                {
                   

                    AVLog.Log(LogSource.AutorunsCollector, "Failure during query process event...", false);
                    return;
                }


                AVLog.Log(LogSource.AutorunsCollector, "STEP2", true);

                // The request asks the "processes" table for this GUID; the cloud reply is
                // expected to be a JSON array with one object per event.
                string url = SettingsProvider.GetInstance().GetSetting("cloud-query");
                JObject result_request = new JObject();

                result_request.Add("command", "query");
                result_request.Add("guid", guid);
                result_request.Add("table", "processes");
                result_request.Add("sid", "1");


                JArray processEvents = null;
                ApiResult api_result = new APIClient(url).Call(result_request);
                // Only a successful call with a non-blank body is parsed; a body that is not a
                // JSON array is logged and leaves processEvents null.
                if (api_result.Success && !string.IsNullOrWhiteSpace(api_result.Result))
                {
                    try
                    {
                        processEvents = JArray.Parse(api_result.Result);
                    }
                    catch (Exception e) { AVLog.Log(LogSource.AutorunsCollector, "The cloud reply is not a JSON array: " + e.Message, false); }
                }

                // A null or empty list ends the thread here, so the scanner runs only when the
                // cloud reports at least one event.
                if (processEvents == null || processEvents.Count == 0)
                {
                    AVLog.Log(LogSource.AutorunsCollector, "No new process event detected.", false);
                    return;
                }



                AVLog.Log(LogSource.AutorunsCollector, $"Number of new process events: {processEvents.Count}", false);
                
                // The full scan runs once per event object, so three events mean three scans and
                // three uploads; tokens that are not objects are skipped without a log.
                foreach (JToken jtail_process in processEvents)
                {
                    try
                    {

                        if (jtail_process is JObject json_process_event)
                        {
                            if (json_process_event != null)
                            {
                                // A missing "settings" object passes null on to
                                // Scheduler.SetAutorunsInterval, just as a missing
                                // "autoruns_interval" key does.
                                JObject json_settings = JObjectExtensions.FindObject(json_process_event, "settings");
                                var u_interval = json_settings == null ? null : JObjectExtensions.FindStringValue(json_settings, "autoruns_interval");
                                Scheduler.SetAutorunsInterval(u_interval);

                                // All four paths are fixed names in the data directory, so two
                                // runs at once would overwrite each other's files.
                                string exe_loc = Path.Combine(PathProvider.GetDataDirectory(), "autoruns_binary");

                                string inputfile_path = Path.Combine(PathProvider.GetDataDirectory(), "input.json");
                                
                                string outputfile_path = Path.Combine(PathProvider.GetDataDirectory(), "output.json");
                                
                                string resultdir_path = Path.Combine(PathProvider.GetDataDirectory(), "autoruns_files");


                                AVLog.Log(LogSource.AutorunsCollector, "STEP3-binary_path: "+ exe_loc, true);
                                AVLog.Log(LogSource.AutorunsCollector, "STEP3-input_path: "+ inputfile_path, true);

                                ProcessStartInfo exe_start = new ProcessStartInfo(exe_loc);


                                // Stale files from an earlier run are removed first, so an
                                // output.json found after the scan can only have come from this
                                // run.
                                if (File.Exists(inputfile_path))
                                {
                                    File.Delete(inputfile_path);
                                }

                                if (File.Exists(outputfile_path))
                                {
                                    File.Delete(outputfile_path);
                                }

                                if (Directory.Exists(resultdir_path))
                                {

                                    // The recursive delete clears every file left in the results
                                    // folder by the previous scan.
                                    Directory.Delete(resultdir_path, true);

                                   
                                }


                                AVLog.Log(LogSource.AutorunsCollector, "STEP 4-output_path: " + outputfile_path, true);

                                JObject autorunsInput = new JObject();
                                autorunsInput.Add("command", "autoruns");
                                autorunsInput.Add("exepath", Path.Combine(PathProvider.GetDataDirectory(),"autoruns.exe"));
                                // When the "driverpath" setting returns null, "C:\Backup" is used
                                // as the driver folder.
                                autorunsInput.Add("driver_folder", SettingsProvider.GetInstance().GetSetting("driverpath") ?? "C:\\Backup");
                                autorunsInput.Add("os_type", "40");
                                autorunsInput.Add("outputpath", outputfile_path);
                                autorunsInput.Add("guid", guid);
                                autorunsInput.Add("flag", "full");
                                autorunsInput.Add("results_folder", resultdir_path);

                                // The scanner reads its options from this file, whose path is
                                // passed to it as the first argument.
                                File.WriteAllText(inputfile_path, autorunsInput.ToString(Newtonsoft.Json.Formatting.None));

                                AVLog.Log(LogSource.AutorunsCollector, "STEP5", true);


                                AVLog.Log(LogSource.AutorunsCollector, "STEP6", true);

                                // The input path is quoted so that a data directory containing
                                // spaces stays one argument; "json" follows as a separate
                                // argument.
                                exe_start.Arguments = "\"" + inputfile_path + "\"" + "  json";

                                // Turning off shell execution lets CreateNoWindow take effect, so
                                // the scanner runs with no console window.
                                exe_start.UseShellExecute = false;
                                exe_start.CreateNoWindow = true;


                                Process process = Process.Start(exe_start);


                                // Waits with no timeout, so a scanner that hangs blocks this event
                                // and every later one.
                                process.WaitForExit();

                                AVLog.Log(LogSource.AutorunsCollector, "STEP7", true);

                                
                                // If the scanner wrote no output file, nothing is uploaded for
                                // this event and no message is logged.
                                if (File.Exists(outputfile_path))
                                {
                                    string outputfile_content = File.ReadAllText(outputfile_path);
                                    
                                    JObject result = null;
                                    try
                                    {
                                        // Unparseable output leaves result null, which skips the
                                        // upload below.
                                        result = JObject.Parse(outputfile_content);
                                    } catch (Exception e){
                                        AVLog.Log(LogSource.AutorunsCollector, "The scanner output is not JSON: " + e.Message, false);
                                    }

                                    AVLog.Log(LogSource.AutorunsCollector, "STEP8", false);
                                    if (result != null)
                                    {
                                        //  Send this to cloud
                                        JObject params_http_post = new JObject();

                                        // The parsed scanner output is nested whole under "data".
                                        params_http_post.Add("command", "xautoruns");
                                        params_http_post.Add("data", result);


                                        ApiResult api_post_result = new APIClient(SettingsProvider.GetInstance().FindSetting("cloud-xautoruns")).Call(params_http_post);

                                        if (!api_post_result.Success)
                                        {
                                            AVLog.Log(LogSource.AutorunsCollector, "Failure HTTP-POST process event...", false);
                                            // Logs the parsed result when there is one, or the raw
                                            // response when the result is null.
                                            AVLog.Log(LogSource.AutorunsCollector, "Response: " + (api_post_result.Result ?? api_post_result.Raw), false);
                                        }
                                        else
                                        {
                                            AVLog.Log(LogSource.AutorunsCollector, "Success to send PROCESS EVENT...", false);
                                        }
                                        params_http_post = null;
                                        api_post_result = null;


                                    }

                                    if (result != null)
                                    {
                                        result = null;
                                    }
                                    AVLog.Log(LogSource.AutorunsCollector, "STEP9", true);
                                }


                                // Reached only on the normal path; if an exception is thrown
                                // earlier, the Process object is not disposed here.
                                process.Dispose();
                                process = null;
                                autorunsInput = null;
                                json_process_event = null;

                            }


                        }
                    }
                    catch (Exception e)
                    {

                        // Errors are caught for each event, so one failed scan is logged with its
                        // message and stack trace and the loop goes on to the next event.
                        AVLog.Log(LogSource.AutorunsCollector, "ERROR STEP10", false);
                        AVLog.Log(LogSource.AutorunsCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.AutorunsCollector, e.StackTrace ?? "", false);
                    }

                }

                // processEvents cannot be null here after the early return above, so the list is
                // always cleared.
                if (processEvents != null)
                {
                    processEvents.Clear();
                    processEvents = null;
                }

                api_result = null;
                result_request = null;

            }
            catch (Exception e)
            {

                // Catches failures outside the loop, such as an exception from the settings
                // lookups or the cloud query call.
                AVLog.Log(LogSource.AutorunsCollector, "ERROR final exception.....");
                AVLog.Log(LogSource.AutorunsCollector, e.Message ?? "");
                AVLog.Log(LogSource.AutorunsCollector, e.StackTrace ?? "");
            }

            // Logged after a normal finish or a caught exception, but not after the early returns
            // for a missing GUID or an empty event list.
            AVLog.Log(LogSource.AutorunsCollector, "Collect Autoruns thread stopped...");

        }


       

    }
}
