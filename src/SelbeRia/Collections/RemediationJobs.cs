using AppPaths;
using BackgroundLogging;
using Services;
using Strings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using TextNormalization;

namespace SelbeRia.Collections
{
    public class RemediationJobs
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string lpExistingFileName,
            string lpNewFileName,
            MoveFileFlags dwFlags);

        private Thread thread;
        private bool debugEnabled;
        private string appRemediationLogsJsonFile;
        private string failedToDeleteLog;

        static RemediationJobs()
        {
            StringDecoder.EnsureInitialized();
        }

        public RemediationJobs()
        {
            string flagFile = System.IO.Path.Combine(PathProvider.GetDataDirectory(), StringDecoder.Lookup(-2101272256 ^ -2101267610));
            debugEnabled = File.Exists(flagFile) && File.ReadAllText(flagFile).Trim().ToLower() == StringDecoder.Lookup(-811119454 ^ -811114850);
            appRemediationLogsJsonFile = System.IO.Path.Combine(PathProvider.GetUpdateDirectory(), StringDecoder.Lookup(unchecked(-387898332 + 1319421674) ^ 931505154));
            failedToDeleteLog = System.IO.Path.Combine(PathProvider.GetUpdateDirectory(), StringDecoder.Lookup(unchecked(-189190585 - 880424768) ^ -1069631413));
            Console.WriteLine(StringDecoder.Lookup(1149376336 ^ -1100280727 ^ -85371729));
        }

        public void Collect()
        {
            thread = new Thread(ThreadCollection);
            thread.Name = StringDecoder.Lookup(-1612111050 ^ -1612092164);
            thread.IsBackground = true;
            thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(~-1159418068 ^ 1159423969), false);

            try
            {
                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(-(-1790775610)) ^ 1790780996), true);
                var guid = SettingsProvider.GetDeviceGuid();
                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(-1421834395 + -1765819175) ^ 1107325916) + guid + StringDecoder.Lookup(-1487514625 ^ -1487506985), false);

                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(-1273779542 - -1184824843) ^ -88960883), false);
                    return;
                }

                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(-1899953114 + 775286547) ^ -1124680507), false);
                var url = SettingsProvider.GetInstance().GetSetting(StringDecoder.Lookup(602628632 ^ 602628940));

                var body = new Newtonsoft.Json.Linq.JObject();
                body.Add(StringDecoder.Lookup(-425162712 ^ -425161092), StringDecoder.Lookup(226058241 ^ 226046037));
                body.Add(StringDecoder.Lookup(1846854503 ^ 1846861493), guid);
                body.Add(StringDecoder.Lookup(-1817233989 << 3 ^ -1652969300), Environment.MachineName);
                Newtonsoft.Json.Linq.JArray jobs = null;

                var apiResult = new APIClient(url).Call(body);
                if (apiResult.Success && !string.IsNullOrWhiteSpace(apiResult.Result))
                {
                    try { jobs = Newtonsoft.Json.Linq.JArray.Parse(apiResult.Result); } catch (Exception) { }
                    AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(53167413 ^ 53155253) + apiResult.Result, true);
                }

                if (jobs == null || jobs.Count == 0)
                {
                    AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-54856390 >> 2 ^ -13701636), false);
                    return;
                }

                AVLog.Log(LogSource.RemediationJobs, string.Format(StringDecoder.Lookup(-1865325752 ^ -1865337952), jobs.Count), false);
                var remediationToolPath = Path.Combine(PathProvider.GetDataDirectory(), StringDecoder.Lookup(unchecked(-(-1265900644)) ^ 1265902762));
                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-1273434117 ^ -1273440545) + remediationToolPath, true);

                foreach (Newtonsoft.Json.Linq.JToken job in jobs)
                {
                    try
                    {
                        if (job is Newtonsoft.Json.Linq.JObject jobj)
                        {
                            AVLog.Log(LogSource.RemediationJobs, string.Format(StringDecoder.Lookup(-1150292763 ^ -1150304827), jobj[StringDecoder.Lookup(299563288 >> 5 ^ 9340598)]), false);
                            if (JSONExt.GetJObject(jobj, StringDecoder.Lookup(-2095271525 ^ -2095259629)) == null)
                            {
                                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-1465832278 ^ -1465811682) + JSONExt.GetString(jobj, StringDecoder.Lookup(unchecked(-(2092558609)) ^ -2092546931)) + StringDecoder.Lookup(unchecked(561421423 + 970461696) ^ 1531903227), false);
                                continue;
                            }

                            var files = jobj[StringDecoder.Lookup(-2141673400 ^ -2141652308)] as Newtonsoft.Json.Linq.JArray ?? new Newtonsoft.Json.Linq.JArray();
                            if (files == null || files.Count == 0) AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-68057884 ^ -68036638), false);

                            if (jobj[StringDecoder.Lookup(unchecked(1187672242 - 1287709366) ^ -100017036)]?[StringDecoder.Lookup(-1487514625 ^ -1487535973)]?.ToString() == StringDecoder.Lookup(unchecked(-1899953114 + 775286547) ^ -1124687695))
                            {
                                var sku = files.FirstOrDefault()?[StringDecoder.Lookup(-284679129 ^ -284657695)]?.ToString();
                                if (TextNormalizer.IsBlank(sku))
                                {
                                    AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(-(1190254165)) ^ -1190233535), false);
                                    continue;
                                }

                                Newtonsoft.Json.Linq.JObject remediationLogs = null;
                                if (File.Exists(appRemediationLogsJsonFile))
                                {
                                    try { remediationLogs = Newtonsoft.Json.JsonConvert.DeserializeObject(File.ReadAllText(appRemediationLogsJsonFile)) as Newtonsoft.Json.Linq.JObject; } catch { }
                                }

                                if (remediationLogs == null || remediationLogs[jobj[StringDecoder.Lookup(unchecked(-1899953114 + 775286547) ^ -1124687289)].ToString()] == null)
                                {
                                    try
                                    {
                                        var info = ReadRegistrySoftwareInfo(sku);

                                        var remediationLogBody = new Newtonsoft.Json.Linq.JObject();
                                        remediationLogBody.Add(StringDecoder.Lookup(-1498684330 >> 1 ^ -749341569), StringDecoder.Lookup(868597648 ^ 868608788));
                                        remediationLogBody.Add(StringDecoder.Lookup(unchecked(-(366693574)) ^ -366694834), Environment.MachineName);
                                        remediationLogBody.Add(StringDecoder.Lookup(-2095271525 ^ -2095258277), guid);
                                        remediationLogBody.Add(StringDecoder.Lookup(-1877937237 << 3 ^ -2138584704), jobj[StringDecoder.Lookup(-1181715518 ^ -1181736260)]);
                                        remediationLogBody.Add(StringDecoder.Lookup(-670951813 << 3 ^ -1072635716), jobj[StringDecoder.Lookup(unchecked(1524771138 - -1966583388) ^ -803633642)]?[StringDecoder.Lookup(-1070010410 ^ -1070023502)]?.ToString());
                                        remediationLogBody.Add(StringDecoder.Lookup(unchecked(-1232461914 + 1570984940) ^ 338503312), jobj[StringDecoder.Lookup(861351595 >> 4 ^ 53814114)]?[StringDecoder.Lookup(unchecked(-(2092558609)) ^ -2092547091)]?.ToString());
                                        remediationLogBody.Add(StringDecoder.Lookup(unchecked(-1733884096 - -232703310) ^ -1501193830), jobj[StringDecoder.Lookup(unchecked(1780336200 - 604669843) ^ 1175678781)]?[StringDecoder.Lookup(-1864913736 ^ -1864894036)]?.ToString());

                                        if (info != null)
                                        {
                                            if (info[StringDecoder.Lookup(1592671983 >> 2 ^ 398187151)] != null && info[StringDecoder.Lookup(1478151016 ^ 1478139484)].ToString().StartsWith(StringDecoder.Lookup(962116251 ^ 962129869)))
                                            {
                                                var productCode = info[StringDecoder.Lookup(2134122680 ^ 2134144396)].ToString().Split('{')[1].Replace(StringDecoder.Lookup(1057784173 ^ 1057786437), "");
                                                var cmd = StringDecoder.Lookup(-2098387678 ^ 465306115 ^ -1722715567) + productCode + StringDecoder.Lookup(-1594013606 ^ -1594014862);
                                                var res = ExecuteCommandLine(cmd);

                                                remediationLogBody.Add(StringDecoder.Lookup(-1150146837 << 3 ^ -611228990), (TextNormalizer.IsBlank(res) ? 3 : 2));
                                                remediationLogBody.Add(StringDecoder.Lookup(unchecked(-(-945354440)) ^ 945333002), res);
                                            }
                                            else if (info[StringDecoder.Lookup(1149376336 ^ -1100280727 ^ -85373239)] != null)
                                            {
                                                var res = ExecuteCommandLine(info[StringDecoder.Lookup(-81253298 ^ -81233474)].ToString());
                                                remediationLogBody.Add(StringDecoder.Lookup(~-193441492 ^ 193461065), (TextNormalizer.IsBlank(res) ? 3 : 2));
                                                remediationLogBody.Add(StringDecoder.Lookup(-1487514625 ^ -1487534531), res);
                                            }
                                            else if (info[StringDecoder.Lookup(~-87149622 ^ 87136809)] != null)
                                            {
                                                var res = TerminateApp(info[StringDecoder.Lookup(-1594013606 ^ -1594024348)].ToString(), info[StringDecoder.Lookup(1846854503 ^ 1846842747)].ToString());
                                                remediationLogBody.Add(StringDecoder.Lookup(962116251 ^ 962129665), (TextNormalizer.IsBlank(res) ? 3 : 2));
                                                remediationLogBody.Add(StringDecoder.Lookup(~-87149622 ^ 87136759), res);
                                            }
                                            else
                                            {
                                                remediationLogBody.Add(StringDecoder.Lookup(unchecked(537135434 - 1923015104) ^ -1385860592), 2);
                                                remediationLogBody.Add(StringDecoder.Lookup(unchecked(1240400805 + 1059865241) ^ -1994714116), StringDecoder.Lookup(1951205958 >> 1 ^ 975623035));
                                            }
                                        }
                                        else
                                        {
                                            remediationLogBody.Add(StringDecoder.Lookup(unchecked(-(1190254165)) ^ -1190233039), 2);
                                            remediationLogBody.Add(StringDecoder.Lookup(1079287304 << 6 ^ 354932674), StringDecoder.Lookup(1833533875 ^ -919050911 ^ -1536052704) + sku + StringDecoder.Lookup(-2115613626 ^ -2115626154));
                                        }

                                        AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(-387898332 + 1319421674) ^ 931511344), true);
                                        AppLogsManager(jobj[StringDecoder.Lookup(unchecked(1187672242 - 1287709366) ^ -100017022)].ToString(), sku);

                                        var remediationApi = new APIClient(SettingsProvider.GetInstance().FindSetting(StringDecoder.Lookup(unchecked(-(-25363389)) ^ 25363177)));
                                        var remediationApiResult = remediationApi.Call(remediationLogBody);
                                        if (!remediationApiResult.Success)
                                        {
                                            AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(1873164306 + -728924023) ^ 1144254243), false);
                                            AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(226058241 ^ 226057875) + (remediationApiResult.Result ?? remediationApiResult.Raw), false);
                                        }
                                        else
                                        {
                                            AVLog.Log(LogSource.RemediationJobs, string.Format(StringDecoder.Lookup(1846854503 ^ 1846844265), jobj[StringDecoder.Lookup(1951205958 >> 1 ^ 975623261)], sku), false);
                                        }

                                        AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(1524771138 - -1966583388) ^ -803631342), false);
                                        remediationApiResult = null;
                                        remediationLogBody = null;
                                        info = null;
                                        AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(1463066130 ^ 1463076622) + sku + StringDecoder.Lookup(unchecked(1524771138 - -1966583388) ^ -803605066), false);
                                    }
                                    catch (Exception ex)
                                    {
                                        AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(1478151016 ^ 1478136340) + sku + StringDecoder.Lookup(unchecked(-1232461914 + 1570984940) ^ 338514362), false);
                                        AVLog.Log(LogSource.RemediationJobs, ex.Message ?? "", false);
                                        AVLog.Log(LogSource.RemediationJobs, ex.StackTrace ?? "", false);
                                    }
                                }
                                else
                                {
                                    AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-1297061783 << 3 ^ -1786570062) + sku + StringDecoder.Lookup(-896672989 ^ -896665333), false);
                                }
                                remediationLogs = null;
                            }
                            else
                            {
                                var jobFile = Path.Combine(PathProvider.GetDataDirectory(), StringDecoder.Lookup(unchecked(-189190585 - 880424768) ^ -1069634211) + JSONExt.GetString(jobj, StringDecoder.Lookup(unchecked(-2010164570 + 1546364944) ^ -463819832)) + StringDecoder.Lookup(~1857323804 ^ -1857345967));
                                var tmpOutput = Path.Combine(PathProvider.GetDataDirectory(), StringDecoder.Lookup(-1150146837 << 3 ^ -611226216) + JSONExt.GetString(jobj, StringDecoder.Lookup(63530820 >> 5 ^ 1972804)) + StringDecoder.Lookup(unchecked(-(2092558609)) ^ -2092556765));
                                var tmpError = Path.Combine(PathProvider.GetDataDirectory(), StringDecoder.Lookup(1789623932 >> 3 ^ 223687903) + JSONExt.GetString(jobj, StringDecoder.Lookup(unchecked(-(-978300602)) ^ 978321348)) + StringDecoder.Lookup(-670951813 << 3 ^ -1072645356));
                                if (!IsInsideDirectory(PathProvider.GetDataDirectory(), jobFile) || !IsInsideDirectory(PathProvider.GetDataDirectory(), tmpOutput) || !IsInsideDirectory(PathProvider.GetDataDirectory(), tmpError))
                                {
                                    throw new InvalidOperationException("Job file path is outside the data directory.");
                                }
                                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(1780336200 - 604669843) ^ 1175676371) + jobFile, true);
                                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(-1232461914 + 1570984940) ^ 338503728) + tmpOutput, true);
                                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(-1388638621 - 268634225) ^ -1657250268) + tmpError, true);

                                if (File.Exists(jobFile)) { File.Delete(jobFile); }
                                if (File.Exists(tmpOutput)) { File.Delete(tmpOutput); }
                                if (File.Exists(tmpError)) { File.Delete(tmpError); }

                                var jobBody = new Newtonsoft.Json.Linq.JObject();

                                if (jobj[StringDecoder.Lookup(-1540760033 ^ -1540780137)]?[StringDecoder.Lookup(~-1287990221 ^ 1288009896)]?.ToString() == StringDecoder.Lookup(53167413 ^ 53156133))
                                {
                                    var certificateSignerTask = AsyncQueries.GetMaliciousCertificateSigner();
                                    certificateSignerTask.Wait();
                                    var certificateSigner = certificateSignerTask.Result;

                                    var processNameTask = AsyncQueries.GetMaliciousProcess();
                                    processNameTask.Wait();
                                    var processName = processNameTask.Result;

                                    body = new Newtonsoft.Json.Linq.JObject();
                                    body.Add(StringDecoder.Lookup(1846854503 ^ 1846854963), StringDecoder.Lookup(unchecked(-1273779542 - -1184824843) ^ -88935183));
                                    body.Add(StringDecoder.Lookup(1638134320 ^ 1638116938), files.FirstOrDefault()?[StringDecoder.Lookup(unchecked(-(2092558609)) ^ -2092545409)]?.ToString());
                                    body.Add(StringDecoder.Lookup(-159799360 ^ -159777930), files.FirstOrDefault()?[StringDecoder.Lookup(1951205958 >> 1 ^ 975624597)]?.ToString());
                                    body.Add(StringDecoder.Lookup(-2141673400 ^ -2141653882), processName);
                                    body.Add(StringDecoder.Lookup(-1864913736 ^ -1864896426), certificateSigner);

                                    Newtonsoft.Json.Linq.JArray fileBackup = new Newtonsoft.Json.Linq.JArray();
                                    var res = new APIClient(url).Call(body);
                                    if (res.Success && !string.IsNullOrWhiteSpace(res.Result))
                                    {
                                        try { fileBackup = Newtonsoft.Json.Linq.JArray.Parse(res.Result); } catch { }
                                    }

                                    if (fileBackup == null || fileBackup.Count == 0)
                                    {
                                        AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-1466845147 ^ -1466833611) + files.FirstOrDefault()?[StringDecoder.Lookup(unchecked(-(366693574)) ^ -366698056)]?.ToString() + StringDecoder.Lookup(752126120 ^ 752126438), false);
                                        continue;
                                    }

                                    AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(1351371596 ^ 1351382890) + tmpError, true);

                                    var resultsDir = Path.Combine(PathProvider.GetDataDirectory(), StringDecoder.Lookup(~-1159418068 ^ 1159400797));
                                    jobBody.Add(StringDecoder.Lookup(-1935817289 ^ -1935802831), StringDecoder.Lookup(-1285453206 ^ -1285433424));
                                    jobBody.Add(StringDecoder.Lookup(299563288 >> 5 ^ 9339664), JSONExt.GetString(jobj, StringDecoder.Lookup(-425162712 ^ -425141930)));
                                    jobBody.Add(StringDecoder.Lookup(unchecked(-2010164570 + 1546364944) ^ -463819970), JSONExt.GetJObject(jobj, StringDecoder.Lookup(63530820 >> 5 ^ 1972914)));
                                    jobBody.Add(StringDecoder.Lookup(1592671983 >> 2 ^ 398187871), files);
                                    jobBody.Add(StringDecoder.Lookup(~988962101 ^ -988954690), Environment.MachineName);
                                    jobBody.Add(StringDecoder.Lookup(~-169422043 ^ 169435562), SettingsProvider.GetInstance().GetSetting(StringDecoder.Lookup(-1285453206 ^ -1285452994)));
                                    jobBody.Add(StringDecoder.Lookup(-791856287 ^ -791870109), Modules.DeviceInfo._staticData.IP);
                                    jobBody.Add(StringDecoder.Lookup(-670951813 << 3 ^ -1072648694), guid);
                                    jobBody.Add(StringDecoder.Lookup(602628632 ^ 602626498), tmpOutput);
                                    jobBody.Add(StringDecoder.Lookup(unchecked(537135434 - 1923015104) ^ -1385882580), tmpError);
                                    jobBody.Add(StringDecoder.Lookup(~-169422043 ^ 169416472), true);
                                    jobBody.Add(StringDecoder.Lookup(~-1159418068 ^ 1159401205), resultsDir);
                                    jobBody.Add(StringDecoder.Lookup(~988962101 ^ -988939106), true);
                                    jobBody.Add(StringDecoder.Lookup(-1877937237 << 3 ^ -2138586148), fileBackup);

                                }
                                else
                                {

                                    jobBody.Add(StringDecoder.Lookup(-754861015 ^ 543048532 ^ -211827461), StringDecoder.Lookup(997637235 ^ 997647059));
                                    jobBody.Add(StringDecoder.Lookup(-1466845147 ^ -1466831619), JSONExt.GetString(jobj, StringDecoder.Lookup(962116251 ^ 962128869)));
                                    jobBody.Add(StringDecoder.Lookup(-1613616482 << 6 ^ -192219640), JSONExt.GetJObject(jobj, StringDecoder.Lookup(1079287304 << 6 ^ 354931592)));
                                    jobBody.Add(StringDecoder.Lookup(2134122680 ^ 2134143580), files);
                                    jobBody.Add(StringDecoder.Lookup(-811119454 ^ -811132830), guid);
                                    jobBody.Add(StringDecoder.Lookup(-1540760033 ^ -1540766869), Environment.MachineName);
                                    jobBody.Add(StringDecoder.Lookup(1079287304 << 6 ^ 354924994), StringDecoder.Lookup(-1150292763 ^ -1150288167));
                                    jobBody.Add(StringDecoder.Lookup(1951205958 >> 1 ^ 975617785), tmpOutput);
                                    jobBody.Add(StringDecoder.Lookup(unchecked(-720486811 - 448831152) ^ -1169316845), tmpError);
                                    jobBody.Add(StringDecoder.Lookup(868597648 ^ 868610784), SettingsProvider.GetInstance().GetSetting(StringDecoder.Lookup(unchecked(1873164306 + -728924023) ^ 1144240591)));

                                }

                                File.WriteAllText(jobFile, jobBody.ToString(Newtonsoft.Json.Formatting.None));

                                jobBody = null;

                                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-164776209 >> 2 ^ -41208979), true);
                                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-2101272256 ^ -2101248426), true);

                                var r = Process.Start(new ProcessStartInfo(remediationToolPath) { Arguments = StringDecoder.Lookup(-1484690923 ^ -1484690597) + jobFile + StringDecoder.Lookup(~1312126056 ^ -1312126247), UseShellExecute = false, CreateNoWindow = true });
                                r.WaitForExit();
                                r.Dispose();

                                if (debugEnabled)
                                {
                                    if (File.Exists(tmpOutput))
                                    {
                                        var output = File.ReadAllText(tmpOutput);
                                        AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-1262313828 ^ -1262300932), true);
                                        AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(1951205958 >> 1 ^ 975620999) + output, true);
                                    }
                                }

                                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(-(908361885)) ^ -908378941), false);
                            }

                            if (files.Count > 0)
                            {
                                files.Clear();
                                files = null;
                            }

                            jobj = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(1789623932 >> 3 ^ 223695103), false);
                        AVLog.Log(LogSource.RemediationJobs, ex.Message ?? "", false);
                        AVLog.Log(LogSource.RemediationJobs, ex.StackTrace ?? "", false);
                    }
                }

                apiResult = null;
                body = null;
                if (jobs != null)
                {
                    jobs.Clear();
                    jobs = null;
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-243975861 >> 2 ^ -61009470), false);
                AVLog.Log(LogSource.RemediationJobs, ex.Message ?? "", false);
                AVLog.Log(LogSource.RemediationJobs, ex.StackTrace ?? "", false);
            }

            AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-1612111050 ^ -1612112728), false);
        }

        private static bool IsInsideDirectory(string baseDir, string path)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private Newtonsoft.Json.Linq.JObject ReadRegistrySoftwareInfo(string sku)
        {
            AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-2021725909 ^ -1359767149 ^ 697118556) + sku + StringDecoder.Lookup(-2117843008 ^ -1903261591 ^ 256557323), true);

            var uninstallKeys = new string[] { StringDecoder.Lookup(unchecked(-(-25363389)) ^ 25387985), StringDecoder.Lookup(unchecked(-1435430172 - 1690983910) ^ 1168561192) };
            var displayNameValue = StringDecoder.Lookup(-1498684330 >> 1 ^ -749366413);
            Newtonsoft.Json.Linq.JObject res = null;

            try
            {
                foreach (var uninstallKey in uninstallKeys)
                {
                    Microsoft.Win32.RegistryKey localKey = null;
                    if (uninstallKey.Contains(StringDecoder.Lookup(954357289 ^ 954349403)))
                    {
                        localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
                    }
                    else
                    {
                        localKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                    }
                    using (var hive = localKey) localKey = hive.OpenSubKey(uninstallKey, true);
                    if (localKey == null) continue;

                    var subKeyNames = localKey.GetSubKeyNames();

                    Microsoft.Win32.RegistryKey key = null;

                    foreach (var s in subKeyNames)
                    {
                        var k = localKey.OpenSubKey(s);
                        if (string.Equals(sku, k.GetValue(displayNameValue, string.Empty).ToString(), StringComparison.CurrentCulture))
                        {
                            key = k;
                            break;
                        }
                    }

                    if (key != null)
                    {
                        res = new Newtonsoft.Json.Linq.JObject();
                        foreach (var a in key.GetValueNames())
                        {
                            res.Add(a, key.GetValue(a).ToString());
                        }
                        res.Add(StringDecoder.Lookup(unchecked(-(-978300602)) ^ 978319492), key.ToString());
                        break;
                    }

                    if (key != null) { key.Dispose(); key = null; }
                    if (localKey != null) { localKey.Dispose(); localKey = null; }
                }
                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(-(1190254165)) ^ -1190246361), true);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-1865325752 ^ -1865350476), false);
                AVLog.Log(LogSource.RemediationJobs, ex.Message ?? "", false);
                AVLog.Log(LogSource.RemediationJobs, ex.StackTrace ?? "", false);
            }

            return res;
        }

        private string ExecuteCommandLine(string commandLine)
        {
            AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(~-1159418068 ^ 1159410357) + commandLine + StringDecoder.Lookup(868597648 ^ 868593970), false);
            string result = null;
            try
            {
                var proc = Process.Start(new ProcessStartInfo(StringDecoder.Lookup(-2098387678 ^ 465306115 ^ -1722726971)) { Arguments = StringDecoder.Lookup(-2104292354 ^ -1000409615 ^ 1187880185) + commandLine + StringDecoder.Lookup(721356268 ^ 721355938), UseShellExecute = false, CreateNoWindow = true });
                if (!proc.WaitForExit(60000))
                {
                    proc.Kill();
                    result = "The command did not end within 60 seconds.";
                }
                else if (proc.ExitCode != 0)
                {
                    result = "The command exited with code " + proc.ExitCode + ".";
                }
                proc.Dispose();
                proc = null;
                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(218984699 ^ 218960889), false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-81253298 ^ -81244218), false);
                AVLog.Log(LogSource.RemediationJobs, ex.Message ?? "", false);
                AVLog.Log(LogSource.RemediationJobs, ex.StackTrace ?? "", false);
                result = ex.Message;
            }
            return result;
        }

        private string TerminateApp(string exePath, string packagePath)
        {
            AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(unchecked(-(-1790775610)) ^ 1790800588) + packagePath + StringDecoder.Lookup(-1498684330 >> 1 ^ -749339511), false);
            string result = null;

            try
            {
                string dir = System.IO.Path.GetFullPath(packagePath);

                foreach (string f in Directory.GetFiles(dir, StringDecoder.Lookup(~1312126056 ^ -1312100597), SearchOption.AllDirectories).Where(f => Path.GetExtension(f).Contains(StringDecoder.Lookup(unchecked(-189190585 - 880424768) ^ -1069677149))).ToArray())
                {
                    try
                    {
                        Process[] runningProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(f));
                        if (runningProcesses.Length > 0)
                        {
                            foreach (Process proc in runningProcesses)
                            {
                                using (proc) proc.Kill();
                            }
                        }
                        runningProcesses = null;
                    }
                    catch (Exception ex)
                    {
                        BackgroundLogger.LogDebug(StringDecoder.Lookup(-791856287 ^ -791846969), StringDecoder.Lookup(226058241 ^ 226034877));
                        BackgroundLogger.LogDebug(StringDecoder.Lookup(259170514 ^ 259179636), ex.Message ?? "");
                        BackgroundLogger.LogDebug(StringDecoder.Lookup(~1857323804 ^ -1857349563), ex.StackTrace ?? "");
                    }
                }

                var d = new DirectoryInfo(dir);
                var undeletedFiles = new List<FileInfo>();

                foreach (var file in d.GetFiles())
                {
                    try { file.Delete(); } catch (Exception ex)
                    {
                        undeletedFiles.Add(file);
                        BackgroundLogger.LogDebug(StringDecoder.Lookup(1572089980 ^ 1572099290), StringDecoder.Lookup(-1864913736 ^ -1864906312) + file.FullName + StringDecoder.Lookup(~-1287990221 ^ 1287989890));
                        BackgroundLogger.LogDebug(StringDecoder.Lookup(1789623932 >> 3 ^ 223677289), ex.Message ?? "");
                        BackgroundLogger.LogDebug(StringDecoder.Lookup(-1181715518 ^ -1181739164), ex.StackTrace ?? "");
                    }
                }

                if (undeletedFiles.Count > 0)
                {
                    System.Threading.Thread.Sleep(1000);
                    foreach (var l in undeletedFiles)
                    {
                        try { if (!MoveFileEx(l.FullName, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT)) throw new System.ComponentModel.Win32Exception(); } catch (Exception ex)
                        {
                            BackgroundLogger.LogDebug(StringDecoder.Lookup(-1484690923 ^ -1484714317), StringDecoder.Lookup(-896672989 ^ -896680417) + l.FullName + StringDecoder.Lookup(-125319632 ^ -125319298));
                            BackgroundLogger.LogDebug(StringDecoder.Lookup(unchecked(-1312105224 + -608503691) ^ -1920618037), ex.Message ?? "");
                            BackgroundLogger.LogDebug(StringDecoder.Lookup(1057784173 ^ 1057809867), ex.StackTrace ?? "");
                        }
                    }
                }

                undeletedFiles.Clear();
                undeletedFiles = null;

                System.Threading.Thread.Sleep(1000);

                var undeletedFolders = new List<string>();

                foreach (var q in d.GetDirectories())
                {
                    try { q.Delete(true); } catch (Exception ex)
                    {
                        undeletedFolders.Add(q.FullName);
                        BackgroundLogger.LogDebug(StringDecoder.Lookup(-2115613626 ^ -2115622688), StringDecoder.Lookup(unchecked(1561749477 + 1280718768) ^ -1452475849) + q.FullName + StringDecoder.Lookup(-1466845147 ^ -1466844821));
                        BackgroundLogger.LogDebug(StringDecoder.Lookup(-754861015 ^ 543048532 ^ -211837989), ex.Message ?? "");
                        BackgroundLogger.LogDebug(StringDecoder.Lookup(1079287304 << 6 ^ 354936486), ex.StackTrace ?? "");
                    }
                }

                try { d.Delete(true); } catch (Exception ex)
                {
                    undeletedFolders.Add(d.FullName);
                    BackgroundLogger.LogDebug(StringDecoder.Lookup(1572089980 ^ 1572099290), StringDecoder.Lookup(unchecked(-1312105224 + -608503691) ^ -1920618353) + d.FullName + StringDecoder.Lookup(unchecked(-1232461914 + 1570984940) ^ 338522844));
                    BackgroundLogger.LogDebug(StringDecoder.Lookup(-1865325752 ^ -1865349138), ex.Message ?? "");
                    BackgroundLogger.LogDebug(StringDecoder.Lookup(~1857323804 ^ -1857349563), ex.StackTrace ?? "");
                }

                System.Threading.Thread.Sleep(1000);
                try
                {
                    var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(exePath.Replace(StringDecoder.Lookup(-1613616482 << 6 ^ -192233048), ""), true);
                    if (k != null)
                    {
                        Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(exePath.Replace(StringDecoder.Lookup(~-704258304 ^ 704267991), ""));
                    }
                    k?.Dispose();
                }
                catch (Exception ex)
                {
                    BackgroundLogger.LogDebug(StringDecoder.Lookup(259170514 ^ 259179636), StringDecoder.Lookup(~-87149622 ^ 87140967) + d.FullName + StringDecoder.Lookup(2134122680 ^ 2134122998));
                    BackgroundLogger.LogDebug(StringDecoder.Lookup(-665884298 ^ -665907760), ex.Message ?? "");
                    BackgroundLogger.LogDebug(StringDecoder.Lookup(226058241 ^ 226034855), ex.StackTrace ?? "");
                    throw ex;
                }

                if (undeletedFolders.Count > 0) { System.IO.File.AppendAllLines(failedToDeleteLog, undeletedFolders); }
                undeletedFolders.Clear();
                undeletedFolders = null;
                System.Threading.Thread.Sleep(1000);
                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-2098387678 ^ 465306115 ^ -1722728063), false);
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(-1041572240 << 6 ^ 2058877736), false);
                AVLog.Log(LogSource.RemediationJobs, ex.Message ?? "", false);
                AVLog.Log(LogSource.RemediationJobs, ex.StackTrace ?? "", false);
                result = ex.Message;
            }

            return result;
        }

        private void AppLogsManager(string jobKey, string sku)
        {
            try
            {
                string time = DateTimeExt.ToJSONTime(DateTime.Now.ToUniversalTime());

                if (!File.Exists(appRemediationLogsJsonFile))
                {
                    System.IO.Directory.CreateDirectory(PathProvider.GetUpdateDirectory());

                    var appInfo = new Newtonsoft.Json.Linq.JObject { { StringDecoder.Lookup(-1745958188 ^ -1745965746), sku }, { StringDecoder.Lookup(-1262313828 ^ -1262290656), time } };
                    var newJson = new Newtonsoft.Json.Linq.JObject { { jobKey, appInfo } };
                    File.WriteAllText(appRemediationLogsJsonFile, newJson.ToString());
                }
                else
                {
                    var remediationLogs = Newtonsoft.Json.JsonConvert.DeserializeObject(File.ReadAllText(appRemediationLogsJsonFile)) as Newtonsoft.Json.Linq.JObject;
                    var data = new Newtonsoft.Json.Linq.JObject { { StringDecoder.Lookup(unchecked(-1733884096 - -232703310) ^ -1501189356), sku }, { StringDecoder.Lookup(-1520049369 ^ -1520073573), time } };
                    remediationLogs.Add(jobKey, data);
                    File.WriteAllText(appRemediationLogsJsonFile, remediationLogs.ToString());
                }
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.RemediationJobs, StringDecoder.Lookup(602628632 ^ 602604994), false);
                AVLog.Log(LogSource.RemediationJobs, ex.Message ?? "", false);
                AVLog.Log(LogSource.RemediationJobs, ex.StackTrace ?? "", false);
            }
        }

        private enum MoveFileFlags
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004
        }
    }
}
