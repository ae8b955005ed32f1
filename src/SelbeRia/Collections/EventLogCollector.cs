/*
 * Runs event-log collection on a background thread. It asks a server API, keyed by the device
 * GUID, for a list of query configurations, and for each usable entry writes a JSON config file
 * into the data directory and runs an external exporter executable on it, waiting for it to exit.
 * Failures inside one entry are logged and the loop moves on, while a failure outside the loop
 * ends the run. Further helpers turn event records into JSON and post them to the server, keep a
 * per-id timestamp file in the update directory, and flatten a JSON query object into text. The
 * constructor sets the config path and debug flag these helpers read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Threading;
using System.Xml.Linq;



namespace SelbeRia.Collections
{
    /// <summary>
    /// One instance holds the paths and flags it reads from disk at construction, so a change to
    /// the debug file takes effect only for a newly constructed collector.
    /// </summary>
    public class EventLogCollector
    {
        //Variable Section
        private Thread collectorThread;
        private static EventLogCollector instance = null;

        /// <summary>
        /// JSON file in the update directory mapping each id to an object with a stored time;
        /// GetEventConfigFileContent reads it and SetDateTimeForConfigFile creates or rewrites it.
        /// </summary>
        private string collectConfigFilePath;
        /// <summary>
        /// Set once in the constructor; when true, exporter results are logged and outgoing
        /// payloads are dumped to disk.
        /// </summary>
        private bool isDebug;
        /// <summary>
        /// Seconds subtracted from the current time for the fallback in GetEventConfigFileContent;
        /// with the value 0 that fallback is simply the current time.
        /// </summary>
        private int delayUserLoggedInSeconds;

        //Constructor Section
        public EventLogCollector()
        {
            this.collectConfigFilePath = Path.Combine(AppPaths.PathProvider.GetUpdateDirectory(), Strings.StringDecoder.Lookup(-1540760033 ^ -1540772179));
            string debugFilePath = Path.Combine(AppPaths.PathProvider.GetDataDirectory(), Strings.StringDecoder.Lookup(-896672989 ^ -896677627));
            // File.Exists short-circuits, so the file is read only when present; Trim and ToLower
            // make the match ignore surrounding whitespace and letter case.
            this.isDebug = File.Exists(debugFilePath) && File.ReadAllText(debugFilePath).Trim().ToLower() == Strings.StringDecoder.Lookup(-1219503371 ^ -1219508023);
            Console.WriteLine(Strings.StringDecoder.Lookup(1057784173 ^ 1057773483));
        }

        //Method Section
        public void Collect()
        {
            // Each call creates and starts a new thread and overwrites the stored reference, so
            // calling Collect twice leaves two collection runs going at once.
            this.collectorThread = new Thread(new ThreadStart(this.ThreadCollection));
            this.collectorThread.Name = Strings.StringDecoder.Lookup(-1540760033 ^ -1540814623);
            // A background thread does not keep the process alive, so a collection still running
            // at shutdown is cut off.
            this.collectorThread.IsBackground = true;
            this.collectorThread.Start();
        }

        /// <summary>
        /// Thread body: load GUID, fetch query list, then handle each entry in order; it is public,
        /// so calling it directly runs the whole collection synchronously on the caller's thread.
        /// </summary>
        public void ThreadCollection()
        {
            AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(~-1287990221 ^ 1288016888), false);

            try
            {
                AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(unchecked(-(1223903701)) ^ -1223917227), true);

                //Load GUID
                string deviceGuid = SettingsProvider.GetDeviceGuid();
                AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(-1935817289 ^ -1935805867) + deviceGuid + Strings.StringDecoder.Lookup(unchecked(1818583247 - -194748466) ^ 2013340457), false);

                // With no device GUID the run ends here without contacting the server, and the
                // closing log line below is not written.
                if (string.IsNullOrEmpty(deviceGuid)) { AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(unchecked(-(1190254165)) ^ -1190260333), false); return; }


                //Load list of collect eventlog
                JArray queryConfigList = this.LoadFromDB(deviceGuid);
                // Null covers every failure inside LoadFromDB (request errors and unparsable
                // replies come back as null), while an empty array means there is nothing to
                // collect.
                if (queryConfigList is null || queryConfigList.Count == 0) { AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(-1498684330 >> 1 ^ -749358429), false); return; }

                AVLog.Log(LogSource.EventLogCollector, String.Format(Strings.StringDecoder.Lookup(~1857323804 ^ -1857337367), queryConfigList.Count), false);

                //Create event log exporter dir    
                string collectExporterDir = Path.Combine(AppPaths.PathProvider.GetUpdateDirectory(), Strings.StringDecoder.Lookup(333921487 ^ -2121396496 ^ -1838553847));
                // The exporter directory is removed recursively if present and is not recreated
                // here.
                if (Directory.Exists(collectExporterDir)) { Directory.Delete(collectExporterDir, true); }

                //Loop all query to collect event log
                foreach (JToken queryConfigAsToken in queryConfigList)
                {
                    try
                    {
                        // Array items that are not JSON objects are skipped without any log entry.
                        if (!(queryConfigAsToken is JObject)) { continue; }
                        JObject queryConfig = (JObject)queryConfigAsToken;

                        //Get query config
                        string logName = Json.JObjectExtensions.FindStringValue(queryConfig, Strings.StringDecoder.Lookup(280156347 ^ 280152633));

                        // logName is used only for logging and for the exception message below.
                        AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(~-1159418068 ^ 1159412063) + logName + Strings.StringDecoder.Lookup(unchecked(1968662327 - -511314495) ^ -1814990792), true);

                        JObject query = Json.JObjectExtensions.FindObject(queryConfig, Strings.StringDecoder.Lookup(861351595 >> 4 ^ 53823904));

                        // An entry is run only when it has a query object holding a member whose
                        // value is a JSON array; otherwise the else branch throws, the catch below
                        // logs it, and the loop goes on to the next entry.
                        if (query != null && query[Strings.StringDecoder.Lookup(1691003741 ^ 1691015569)] != null && query[Strings.StringDecoder.Lookup(unchecked(-720486811 - 448831152) ^ -1169298055)].Type == JTokenType.Array)
                        {
                            // These paths are the same on every iteration, so every entry reuses
                            // and overwrites the same config, output and result files.
                            string exporterPath = Path.Combine(AppPaths.PathProvider.GetDataDirectory(), Strings.StringDecoder.Lookup(-425162712 ^ -425152282));

                            string collectorConfigFilePath = Path.Combine(AppPaths.PathProvider.GetDataDirectory(), Strings.StringDecoder.Lookup(-2141673400 ^ -2141683922));
                            string collectorOutputFilePath = Path.Combine(AppPaths.PathProvider.GetDataDirectory(), Strings.StringDecoder.Lookup(-2021725909 ^ -1359767149 ^ 697149298));

                            string collectResultFilePath = Path.Combine(AppPaths.PathProvider.GetDataDirectory(), Strings.StringDecoder.Lookup(-1930520549 ^ -1930543055));

                            AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(-1540760033 ^ -1540757701) + exporterPath, true);
                            AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(-1877937237 << 3 ^ -2138574490) + collectorConfigFilePath, true);

                            // The start info is created here, but its arguments and window options
                            // are filled in after the config file is written.
                            ProcessStartInfo info = new ProcessStartInfo(exporterPath);

                            //Remove config
                            if (File.Exists(collectorConfigFilePath)) { File.Delete(collectorConfigFilePath); }

                            //Remove output file
                            if (File.Exists(collectorOutputFilePath)) { File.Delete(collectorOutputFilePath); }

                            //Remove result
                            if (File.Exists(collectResultFilePath)) { File.Delete(collectResultFilePath); }

                            // The stale config, output and result files were removed just above,
                            // so the exporter and the debug read further down see only files from
                            // this entry.
                            AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(-1930520549 ^ -1930517443) + collectorOutputFilePath, true);

                            // The exporter config has six members: a fixed value, the output path,
                            // a value taken from settings, the result path, a true flag and the
                            // entry's query object.
                            JObject rootJSON = new JObject();
                            rootJSON.Add(Strings.StringDecoder.Lookup(-1745958188 ^ -1745948334), Strings.StringDecoder.Lookup(2088446891 << 6 ^ 516567620));
                            rootJSON.Add(Strings.StringDecoder.Lookup(-2141673400 ^ -2141678610), collectorOutputFilePath);
                            rootJSON.Add(Strings.StringDecoder.Lookup(unchecked(1968662327 - -511314495) ^ -1815004154), SettingsProvider.GetInstance().GetSetting(Strings.StringDecoder.Lookup(-425162712 ^ -425162372)));
                            rootJSON.Add(Strings.StringDecoder.Lookup(721356268 ^ 721370678), collectResultFilePath);
                            rootJSON.Add(Strings.StringDecoder.Lookup(-811119454 ^ -811108512), true);
                            rootJSON.Add(Strings.StringDecoder.Lookup(-1612111050 ^ -1612107350), query);

                            // Written as compact single-line JSON, replacing any existing file.
                            File.WriteAllText(collectorConfigFilePath, rootJSON.ToString(Formatting.None, Array.Empty<JsonConverter>()));

                            AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(868597648 ^ 868575018), true);

                            AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(~-704258304 ^ 704257083), true);

                            // The config path is placed between two fixed strings to form the
                            // exporter's command line.
                            info.Arguments = Strings.StringDecoder.Lookup(-1484690923 ^ -1484690597) + collectorConfigFilePath + Strings.StringDecoder.Lookup(~-169422043 ^ 169422228);

                            // UseShellExecute must be false for CreateNoWindow to apply, so the
                            // exporter runs without a console window.
                            info.UseShellExecute = false;
                            info.CreateNoWindow = true;

                            // The collector thread blocks here until the exporter exits, with no
                            // timeout, and the exit code is not checked.
                            Process proc = Process.Start(info);
                            proc.WaitForExit();
                            proc.Dispose();

                            AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(-2098387678 ^ 465306115 ^ -1722719103), false);

                            // In debug mode the result file is logged only if the exporter created
                            // it.
                            if (this.isDebug)
                            {
                                //Read result file content
                                if (File.Exists(collectResultFilePath))
                                {
                                    string content = File.ReadAllText(collectResultFilePath);
                                    AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(unchecked(-(1190254165)) ^ -1190238261), true);
                                    AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(unchecked(-(366693574)) ^ -366674530) + content, true);
                                }
                            }
                        }
                        else
                        {
                            // Thrown only to reach the generic catch below, which logs it and lets
                            // the loop go on.
                            throw new Exception(Strings.StringDecoder.Lookup(-1487514625 ^ -1487500551) + logName + Strings.StringDecoder.Lookup(~-1159418068 ^ 1159418269));
                        }

                    }
                    catch (EventLogNotFoundException e)
                    {
                        // Both handlers swallow the error, so one failing entry does not stop the
                        // remaining entries.
                        AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(unchecked(-1733884096 - -232703310) ^ -1501227562), false);
                        AVLog.Log(LogSource.EventLogCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.EventLogCollector, e.StackTrace ?? "", false);
                    }
                    catch (Exception e)
                    {
                        AVLog.Log(LogSource.EventLogCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.EventLogCollector, e.StackTrace ?? "", false);
                    }
                }

                if (queryConfigList != null)
                {
                    // Clearing empties the parsed list once every entry has been handled.
                    queryConfigList.Clear();
                    queryConfigList = null;
                }
            }
            catch (Exception e)
            {
                // Catches errors outside the per-entry loop, such as from deleting the exporter
                // directory; the closing log line below still runs afterwards.
                AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(1691003741 ^ 1690989285), false);
                AVLog.Log(LogSource.EventLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, e.StackTrace ?? "", false);
            }

            // Written after the loop finishes or the outer catch runs, but not after the two early
            // returns, which leave before it.
            AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(~-1287990221 ^ 1287984210), false);
        }

        /// <summary>
        /// Sends a five-member request holding the device GUID, the machine name and three fixed
        /// values, and returns the reply parsed as a JSON array, or null on any failure.
        /// </summary>
        private JArray LoadFromDB(string deviceGuid)
        {
            JArray result = null;

            try
            {
                AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(~1312126056 ^ -1312116189), true);
                // The API endpoint comes from a stored setting, so a missing or wrong setting
                // surfaces as an exception caught below.
                APIClient client = new APIClient(SettingsProvider.GetInstance().GetSetting(Strings.StringDecoder.Lookup(unchecked(-(-978300602)) ^ 978300910)));
                JObject dataAsJSON = new JObject
                {
                    { Strings.StringDecoder.Lookup(-1498684330 >> 1 ^ -749341569), Strings.StringDecoder.Lookup(-2117843008 ^ -1903261591 ^ 256570813) },
                    { Strings.StringDecoder.Lookup(unchecked(1873164306 + -728924023) ^ 1144235993), deviceGuid },
                    { Strings.StringDecoder.Lookup(-1219503371 ^ -1219508351), Environment.MachineName },
                    { Strings.StringDecoder.Lookup(-1865325752 ^ -1865328266), Strings.StringDecoder.Lookup(unchecked(-(366693574)) ^ -366677132) },
                    { Strings.StringDecoder.Lookup(-1297061783 << 3 ^ -1786555962), Strings.StringDecoder.Lookup(-1041572240 << 6 ^ 2058831368) }
                };

                ApiResult serviceResultAsJSON = client.Call(dataAsJSON);

                // A failed call or a blank reply leaves result null, which the caller treats as
                // nothing to collect.
                if (serviceResultAsJSON.Success && !string.IsNullOrWhiteSpace(serviceResultAsJSON.Result))
                {
                    try
                    {
                        // A reply that is valid JSON but not an array makes JArray.Parse throw;
                        // the empty catch swallows it and null is returned.
                        result = JArray.Parse(serviceResultAsJSON.Result);
                    }
                    catch
                    {

                    }
                }

                dataAsJSON = null;

                AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(-164776209 >> 2 ^ -41175161), true);

            }
            catch (Exception e)
            {
                // Any exception from building the client or calling it is logged here and null is
                // returned.
                AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(-1817233989 << 3 ^ -1652983944), false);
                AVLog.Log(LogSource.EventLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, e.StackTrace ?? "", false);
            }

            return result;
        }
        /// <summary>
        /// Converts each event record to JSON, posts the batch with the query config and two fixed
        /// fields, and returns 1 on success or -1 on a failed call or exception; it also empties
        /// the caller's list.
        /// </summary>
        private int DirectSendToServer(List<EventRecord> eventLogs, JObject queryConfigData, string logName)
        {
            int result;
            try
            {
                JArray eventLogArrayFormatted = new JArray();

                //Format event log
                foreach (EventRecord el in eventLogs)
                {
                    if (el != null)
                    {
                        var xDoc = System.Xml.Linq.XDocument.Parse(el.ToXml());
                        // Each record goes XML text, then XDocument, then JSON text via
                        // SerializeXNode, then a JObject, and only one top-level member, chosen by
                        // a fixed key, is kept in the array; null records are skipped.
                        eventLogArrayFormatted.Add(((JObject)JsonConvert.DeserializeObject(JsonConvert.SerializeXNode(xDoc)))[Strings.StringDecoder.Lookup(-1297061783 << 3 ^ -1786537562)]);
                    }
                }

                //Send event log to server
                JObject dataAsJSON = new JObject
                {
                    { Strings.StringDecoder.Lookup(-1487514625 ^ -1487514197), Strings.StringDecoder.Lookup(unchecked(-2010164570 + 1546364944) ^ -463855542) },
                    { Strings.StringDecoder.Lookup(-2141673400 ^ -2141686920), eventLogArrayFormatted },
                    { Strings.StringDecoder.Lookup(-1745958188 ^ -1746005528), queryConfigData },
                    { Strings.StringDecoder.Lookup(-54856390 >> 2 ^ -13736422), Strings.StringDecoder.Lookup(-2098387678 ^ 465306115 ^ -1722680251) }
                };

                // Debug only: the dump folder under the update directory is removed if present and
                // then created again before the payload is written.
                if (this.isDebug)
                {
                    try
                    {
                        //Gen folder
                        if (Directory.Exists(Path.Combine(AppPaths.PathProvider.GetUpdateDirectory(), Strings.StringDecoder.Lookup(-1284936992 ^ -1284915754))))
                        {
                            Directory.Delete(Path.Combine(AppPaths.PathProvider.GetUpdateDirectory(), Strings.StringDecoder.Lookup(-754861015 ^ 543048532 ^ -211867573)), true);
                        }
                        Directory.CreateDirectory(Path.Combine(AppPaths.PathProvider.GetUpdateDirectory(), Strings.StringDecoder.Lookup(53167413 ^ 53187075)));

                        //Get string format
                        var dataStr = JsonConvert.SerializeObject(dataAsJSON, Formatting.None, new JsonSerializerSettings { ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore });

                        //Gen file
                        File.WriteAllText(Path.Combine(AppPaths.PathProvider.GetUpdateDirectory(), Strings.StringDecoder.Lookup(unchecked(-1733884096 - -232703310) ^ -1501226056), logName + Strings.StringDecoder.Lookup(unchecked(1187672242 - 1287709366) ^ -100038876) + DateTime.Now.ToString(Strings.StringDecoder.Lookup(-1297061783 << 3 ^ -1786537924)) + Strings.StringDecoder.Lookup(-2095271525 ^ -2095256791)), dataStr);
                    }
                    catch (Exception e)
                    {
                        // A failed dump is logged and the payload is still sent.
                        AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(~-169422043 ^ 169473870), false);
                        AVLog.Log(LogSource.EventLogCollector, e.Message ?? "", false);
                        AVLog.Log(LogSource.EventLogCollector, e.StackTrace ?? "", false);
                    }
                }


                //Send to server
                ApiResult serviceResultAsJSON = new APIClient(SettingsProvider.GetInstance().GetSetting(Strings.StringDecoder.Lookup(-1708214248 ^ -1708213940))).Call(dataAsJSON);
                // On a failed call the log shows Result, or Raw when Result is null.
                if (!serviceResultAsJSON.Success)
                {
                    result = -1;
                    AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(unchecked(6964151 - -513245656) ^ 520223709), false);
                    AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(unchecked(-1232461914 + 1570984940) ^ 338513152) + (serviceResultAsJSON.Result ?? serviceResultAsJSON.Raw), false);
                }
                else
                {
                    result = 1;
                    // Uses the record count before the list is cleared below.
                    AVLog.Log(LogSource.EventLogCollector, String.Format(Strings.StringDecoder.Lookup(unchecked(-1458075738 + -1213736838) ^ 1623178182), eventLogs.Count), false);
                }

                //Clear up
                serviceResultAsJSON = null;
                dataAsJSON = null;

                eventLogArrayFormatted.Clear();
                eventLogArrayFormatted = null;

                // Clear empties the list object the caller passed in, while setting the parameter
                // to null only affects this method.
                eventLogs.Clear();
                eventLogs = null;
            }
            catch (Exception e)
            {
                // An exception before the clearing steps leaves the caller's list untouched and
                // returns -1.
                result = -1;
                AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(unchecked(-387898332 + 1319421674) ^ 931477310), false);
                AVLog.Log(LogSource.EventLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, e.StackTrace ?? "", false);
            }
            return result;
        }

        /// <summary>
        /// Returns a UTC JSON time wrapped in fixed prefix and suffix strings: the time stored for
        /// this id in the config file if there is one, otherwise now minus
        /// delayUserLoggedInSeconds.
        /// </summary>
        private string GetEventConfigFileContent(string id)
        {
            //time,time,time,...
            string result = Strings.StringDecoder.Lookup(1463066130 ^ 1463064030);
            String tmpTime;

            DateTime theTime = System.DateTime.Now;
            // Fallback example: with delayUserLoggedInSeconds at 30 and a local time of 12:00:30,
            // theTime becomes 12:00:00 before being converted to UTC.
            theTime = theTime.AddSeconds(-1 * this.delayUserLoggedInSeconds);
            tmpTime = result + DateTimeExt.ToJSONTime(theTime.ToUniversalTime()) + Strings.StringDecoder.Lookup(53167413 ^ 53169913);

            try
            {
                if (File.Exists(this.collectConfigFilePath))
                {
                    // If the file is not a JSON object, the as-cast gives null and indexing it
                    // throws; the catch logs it and the fallback time is returned.
                    JToken queryConfig = (JsonConvert.DeserializeObject(File.ReadAllText(this.collectConfigFilePath)) as JObject)[id];
                    if (queryConfig != null)
                    {
                        JToken lastTime = queryConfig[Strings.StringDecoder.Lookup(~-704258304 ^ 704272981)];
                        if (lastTime != null)
                        {
                            // The cast throws if the stored value is not a date; tmpTime is
                            // assigned only after the cast succeeds, so the fallback is kept in
                            // that case.
                            theTime = (DateTime)lastTime;
                            tmpTime = Strings.StringDecoder.Lookup(unchecked(-(1223903701)) ^ -1223901721) + DateTimeExt.ToJSONTime(theTime.ToUniversalTime()) + Strings.StringDecoder.Lookup(unchecked(1873164306 + -728924023) ^ 1144238935);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(~988962101 ^ -988948454), false);
                AVLog.Log(LogSource.EventLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, e.StackTrace ?? "", false);
            }

            return tmpTime;
        }

        /// <summary>
        /// Writes the current UTC time for id into the config file, creating the file or the id
        /// entry when absent.
        /// </summary>
        private void SetDateTimeForConfigFile(string id)
        {
            try
            {
                string now = DateTimeExt.ToJSONTime(System.DateTime.Now.ToUniversalTime());
                if (!File.Exists(this.collectConfigFilePath))
                {
                    // Makes sure the update directory exists before the file is first written; it
                    // does nothing if the directory is already there.
                    Directory.CreateDirectory(AppPaths.PathProvider.GetUpdateDirectory());

                    JObject content = new JObject() {
                            { Strings.StringDecoder.Lookup(-1285453206 ^ -1285427008), now }
                        };

                    JObject root = new JObject
                        {
                            { id, content }
                        };

                    File.WriteAllText(this.collectConfigFilePath, root.ToString());
                    content = null;
                    root = null;
                }
                else
                {
                    // If the file is not a JSON object, root is null and the next line throws, so
                    // the catch logs it and the file is left as it was.
                    JObject root = JsonConvert.DeserializeObject(File.ReadAllText(this.collectConfigFilePath)) as JObject;
                    JToken queryConfig = root[id];

                    if (queryConfig != null)
                    {
                        JToken dateTimeJSON = queryConfig[Strings.StringDecoder.Lookup(unchecked(1561749477 + 1280718768) ^ -1452481217)];

                        //Update new time
                        if (dateTimeJSON != null)
                        {
                            // Replace swaps the token inside root's tree, so the rewrite below
                            // carries the new time; an id entry that lacks the time member is
                            // rewritten unchanged.
                            dateTimeJSON.Replace(now);
                        }
                    }
                    else
                    {
                        //Create new
                        JObject content = new JObject() {
                            { Strings.StringDecoder.Lookup(unchecked(679828049 - 946266246) ^ -266468511), now }
                        };
                        root.Add(id, content);
                        content = null;
                    }

                    // The whole file is rewritten with the indented formatting of
                    // JObject.ToString, keeping all other ids.
                    File.WriteAllText(this.collectConfigFilePath, root.ToString());
                    root = null;
                    queryConfig = null;
                }
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(299563288 >> 5 ^ 9350340), false);
                AVLog.Log(LogSource.EventLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, e.StackTrace ?? "", false);
            }
        }

        /// <summary>
        /// Flattens queryConfig into one string by walking its members in order, recursing into
        /// nested objects and expanding array-like values into repeated key terms; one fixed key is
        /// left out.
        /// </summary>
        private string GetKeyValueQuery(JObject queryConfig, string key = "")
        {
            string result = "";
            // index counts emitted members from 1, so the separator goes before every member
            // except the first.
            int index = 1;

            try
            {
                foreach (KeyValuePair<string, JToken> kvp in queryConfig)
                {
                    if (kvp.Key != Strings.StringDecoder.Lookup(~988962101 ^ -988971342))
                    {
                        if (index != 1)
                        {
                            result += Strings.StringDecoder.Lookup(-1487514625 ^ -1487499403);
                        }

                        // The key and its separator are written only when the value's JTokenType
                        // name differs from a fixed type name.
                        if (kvp.Value.Type.ToString() != Strings.StringDecoder.Lookup(721356268 ^ 721410420))
                        {
                            result += kvp.Key + Strings.StringDecoder.Lookup(-1273434117 ^ -1273436665);
                            if (kvp.Key == Strings.StringDecoder.Lookup(unchecked(-(-1790775610)) ^ 1790823836))
                            {
                                // key defaults to "", which is not null, so a matching member gets
                                // the prefix and suffix with nothing between them unless a key is
                                // passed.
                                result += key != null ? Strings.StringDecoder.Lookup(-2021725909 ^ -1359767149 ^ 697150478) + key + Strings.StringDecoder.Lookup(226058241 ^ 226082035) : "";
                            }
                        }

                        if (kvp.Value is JObject)
                        {
                            // The nested call passes no key, so nested levels use the default
                            // empty key.
                            result += GetKeyValueQuery(kvp.Value as JObject);
                        }
                        else if (kvp.Value.Type.ToString() == Strings.StringDecoder.Lookup(~-87149622 ^ 87101613))
                        {
                            result += Strings.StringDecoder.Lookup(~988962101 ^ -988961740);
                            // The compact JSON text has two fixed substrings removed and is split
                            // on commas, so a single value that itself contains a comma becomes
                            // two terms.
                            string[] keyValueMulti = kvp.Value.ToString(Formatting.None, Array.Empty<JsonConverter>())
                                .Replace(Strings.StringDecoder.Lookup(-1865325752 ^ -1865323852), "")
                                .Replace(Strings.StringDecoder.Lookup(~988962101 ^ -988960550), "")
                                .Split(',');
                            // Each piece becomes key, a separator and the piece, with a joining
                            // string between pieces but not after the last.
                            for (int i = 0; i < keyValueMulti.Length; i++)
                            {
                                result += kvp.Key + Strings.StringDecoder.Lookup(-1273434117 ^ -1273471669) + keyValueMulti[i];
                                if (i < keyValueMulti.Length - 1)
                                {
                                    result += Strings.StringDecoder.Lookup(-1745958188 ^ -1746004016);
                                }
                            }
                            result += Strings.StringDecoder.Lookup(unchecked(1780336200 - 604669843) ^ 1175665073);
                        }
                        else
                        {
                            result += Strings.StringDecoder.Lookup(-1297061783 << 3 ^ -1786514952) + kvp.Value.ToString();
                        }

                        if (kvp.Value.Type.ToString() != Strings.StringDecoder.Lookup(~-169422043 ^ 169472066))
                        {
                            result += Strings.StringDecoder.Lookup(~1312126056 ^ -1312128633);
                        }
                        index++;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception stops the walk and the text built so far is returned.
                AVLog.Log(LogSource.EventLogCollector, Strings.StringDecoder.Lookup(1972674235 ^ 1972650923), false);
                AVLog.Log(LogSource.EventLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.EventLogCollector, e.StackTrace ?? "", false);
            }
            return result;
        }
    }
}
