using AppPaths;
using SelbeRia.Modules;
using Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace SelbeRia.Collections
{
    public class SecurityControlCollector
    {
        Thread _thread;
        private bool isPowerShell7Available;

        public SecurityControlCollector()
        {
            var ps7Check = Path.Combine(PathProvider.GetDataDirectory(), "isps7avil.txt");
            isPowerShell7Available = File.Exists(ps7Check) && File.ReadAllText(ps7Check).Trim().ToLower() == "avil";
            
            String msg = "[Security Control Collector] Initialized";
            System.Console.WriteLine(msg);
        }

        public void Collect()
        {
            _thread = new Thread(Job);
            _thread.Name = "Security Control Collector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void Job()
        {
            AVLog.Log(LogSource.SecurityControlCollector, "Enter in Probe", false);

            try
            {
                AVLog.Log(LogSource.SecurityControlCollector, "Begin check Security Control", true);

                var deviceGuid = SettingsProvider.GetDeviceGuid();
                AVLog.Log(LogSource.SecurityControlCollector, "Device GUID = " + deviceGuid + ". ", false);

                if (string.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.SecurityControlCollector, "Device guid is empty, cant get the folder", false);
                    return;
                }

                AVLog.Log(LogSource.SecurityControlCollector, "Getting scripts from server", true);
                var getScriptApiUrl = SettingsProvider.GetInstance().GetSetting("SecurityControlScriptApi");
                
                JObject getScriptRequest = new JObject();
                getScriptRequest.Add("", "");
                getScriptRequest.Add("deviceguid", deviceGuid);
                getScriptRequest.Add("ip", "");
                getScriptRequest.Add("under", "");
                JArray getScriptApiArr = null;

                ApiResult getScriptApiResult = new APIClient(getScriptApiUrl).Call(getScriptRequest);
                
                if (getScriptApiResult.Success && !string.IsNullOrWhiteSpace(getScriptApiResult.Result)) {
                    try
                    {
                        getScriptApiArr = JArray.Parse(getScriptApiResult.Result);
                    }
                    catch
                    {
                        // Falha silenciosa
                    }
                }

                if (getScriptApiArr == null || getScriptApiArr.Count == 0)
                {
                    AVLog.Log(LogSource.SecurityControlCollector, "Security Control scripts were not found, exit the probe", false);
                    return;
                }

                // Obtém informações necessárias
                Task<string> userNameTask = AsyncQueries.GetUserName();
                userNameTask.Wait();
                var userName = userNameTask.Result;
                Task<string> ipTask = AsyncQueries.GetExternalIP();
                ipTask.Wait();
                var ip = ipTask.Result;
                
                // Caminhos para os scripts e seus resultados
                string runnerPath = Path.Combine(PathProvider.GetDataDirectory(), "DORDETOSecurityBenchmark.exe");
                string sensorsFolder = Path.Combine(PathProvider.GetDataDirectory(), "sensors");
                string baseFolder = Path.Combine(PathProvider.GetDataDirectory(), "assessments");

                AVLog.Log(LogSource.SecurityControlCollector, "Base folder: " + runnerPath, true);
                AVLog.Log(LogSource.SecurityControlCollector, $"Security Control count {getScriptApiArr.Count}", false);

                foreach (var itemOfArr in getScriptApiArr)
                {
                    try
                    {
                        var bundle = itemOfArr as JObject;

                        if (bundle != null)
                        {
                            string bundleName = JObjectExtensions.FindStringValue(bundle, "name");
                            
                            AVLog.Log(LogSource.SecurityControlCollector, "Processing script: " + bundleName, true);

                            JObject options = JObjectExtensions.FindObject(bundle, "oJo");

                            if (options == null)
                            {
                                AVLog.Log(LogSource.SecurityControlCollector, "Security Control Bundle options not found: \"" + bundleName + "\"", false);
                                continue;
                            }

                            Scheduler.SetSecurityBenchmarkInterval(JObjectExtensions.FindStringValue(options, "time"));
                            
                            // Processamento dos scripts principais (opcao 0)
                            JArray scripts = new JArray();
                            if (options["0"]?.Type == JTokenType.Array)
                            {
                                scripts = (JArray)options["0"];
                            }
                            
                            if (scripts == null || scripts.Count == 0)
                            {
                                AVLog.Log(LogSource.SecurityControlCollector, "Security Control Bundle: " + bundleName + " has no getObjects in bundle to be processed. exit probe", false);
                            }
                            
                            foreach (JToken d in scripts)
                            {
                                try
                                {
                                    var bObjA = d as JObject;
                                    if (bObjA != null)
                                    {
                                        var fileId = JObjectExtensions.FindStringValue(bObjA, "fileId");

                                        string tempSaveFilePath = EnsureInsideFolder(baseFolder, Path.Combine(PathProvider.GetDataDirectory(), "assessments", bundleName, $"{fileId}.ps1"));
                                        string tempSaveFilePathResults = EnsureInsideFolder(baseFolder, Path.Combine(PathProvider.GetDataDirectory(), "assessments", bundleName, $"{fileId}_results.json"));
                                        string tempSaveFilePathLogs = EnsureInsideFolder(baseFolder, Path.Combine(PathProvider.GetDataDirectory(), "assessments", bundleName, $"{fileId}_logs.json"));
                                        Directory.CreateDirectory(Path.GetDirectoryName(tempSaveFilePath));
                                        
                                        AVLog.Log(LogSource.SecurityControlCollector, "Extracting script: " + tempSaveFilePath, true);

                                        // Object file to .ps1 file to be executed
                                        ProcessStartInfo pstart = new ProcessStartInfo(runnerPath);
                                        
                                        if (File.Exists(tempSaveFilePath))
                                            File.Delete(tempSaveFilePath);
                                            
                                        if (File.Exists(tempSaveFilePathResults))
                                            File.Delete(tempSaveFilePathResults);
                                            
                                        if (File.Exists(tempSaveFilePathLogs))
                                            File.Delete(tempSaveFilePathLogs);

                                        AVLog.Log(LogSource.SecurityControlCollector, "Create temp ps1 file: " + tempSaveFilePathResults, true);

                                        JObject tempJson = new JObject();
                                        tempJson.Add("MappedDriveFolder", "");
                                        tempJson.Add("URL", SettingsProvider.GetInstance().GetSetting("SecurityControlScriptApi"));
                                        tempJson.Add("ip", DeviceInfo._staticData.IP);
                                        tempJson.Add("ManagedDevice", Environment.MachineName);
                                        tempJson.Add("deviceguid", deviceGuid);
                                        tempJson.Add("LogFile", tempSaveFilePathLogs);
                                        tempJson.Add("OutputFile", tempSaveFilePathResults);
                                        tempJson.Add("isps7avil", isPowerShell7Available);
                                        tempJson.Add("sendToServer", true);
                                        tempJson.Add("FolderToPS1", baseFolder);
                                        tempJson.Add("Bot", d);

                                        File.WriteAllText(tempSaveFilePath, tempJson.ToString(Formatting.None));
                                        AVLog.Log(LogSource.SecurityControlCollector, "Temp file created", true);
                                        AVLog.Log(LogSource.SecurityControlCollector, "Starting Security Benchmark", true);
                                        
                                        pstart.Arguments = $"-scriptJsonFile \"{tempSaveFilePath}\"";
                                        pstart.UseShellExecute = false;
                                        pstart.CreateNoWindow = true;
                                        Process process = Process.Start(pstart);
                                        process.WaitForExit();
                                        AVLog.Log(LogSource.SecurityControlCollector, "Security Benchmark finished", true);
                                        
                                        // Log de status final
                                        if (isPowerShell7Available && File.Exists(tempSaveFilePathLogs))
                                        {
                                            string psLog = File.ReadAllText(tempSaveFilePathLogs);
                                            AVLog.Log(LogSource.SecurityControlCollector, "PowerShell log", true);
                                            AVLog.Log(LogSource.SecurityControlCollector, psLog, true);
                                        }
                                        
                                        process.Dispose();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AVLog.Log(LogSource.SecurityControlCollector, "[getObjects - fileId] Exception: ", false);
                                    AVLog.Log(LogSource.SecurityControlCollector, ex.Message ?? "", false);
                                    AVLog.Log(LogSource.SecurityControlCollector, ex.StackTrace ?? "", false);
                                }
                            }

                            // Processamento dos scripts de sensors (opcao 1)
                            JArray sensors = new JArray();
                            if (options["1"]?.Type == JTokenType.Array)
                            {
                                sensors = (JArray)options["1"];
                            }
                            
                            if (sensors == null || sensors.Count == 0)
                            {
                                AVLog.Log(LogSource.SecurityControlCollector, "Security Control Bundle: " + bundleName + " has no sensors in bundle to be processed.", false);
                            }

                            foreach (JToken d in sensors)
                            {
                                try
                                {
                                    var bObjA = d as JObject;
                                    if (bObjA != null)
                                    {
                                        var sensorId = JObjectExtensions.FindStringValue(bObjA, "sensorid");
                                        string tempSaveFilePath = EnsureInsideFolder(baseFolder, Path.Combine(PathProvider.GetDataDirectory(), "assessments", bundleName, $"{sensorId}.ps1"));
                                        string tempSaveFilePathResults = EnsureInsideFolder(baseFolder, Path.Combine(PathProvider.GetDataDirectory(), "assessments", bundleName, $"{sensorId}_results.json"));
                                        string tempSaveFilePathLogs = EnsureInsideFolder(baseFolder, Path.Combine(PathProvider.GetDataDirectory(), "assessments", bundleName, $"{sensorId}_logs.json"));
                                        Directory.CreateDirectory(Path.GetDirectoryName(tempSaveFilePath));

                                        AVLog.Log(LogSource.SecurityControlCollector, "Extracting script: " + tempSaveFilePath, true);

                                        getScriptRequest = new JObject();
                                        getScriptRequest.Add("", "");
                                        getScriptRequest.Add("botStartCode", sensorId);
                                        getScriptRequest.Add("ip", ip);
                                        getScriptRequest.Add("under", userName);

                                        JArray sensorScripts = new JArray();
                                        ApiResult sensorScriptResult = new APIClient(getScriptApiUrl).Call(getScriptRequest);
                                        
                                        if (sensorScriptResult.Success && !string.IsNullOrWhiteSpace(sensorScriptResult.Result)) {
                                            try
                                            {
                                                sensorScripts = JArray.Parse(sensorScriptResult.Result);
                                            }
                                            catch
                                            {
                                                // Falha silenciosa
                                            }
                                        }

                                        if (sensorScripts == null || sensorScripts.Count == 0)
                                        {
                                            AVLog.Log(LogSource.SecurityControlCollector, "Security Control Bundle: " + bundleName + " did not return any script from backend: " + sensorId + ", is this the script? ", false);
                                            continue;
                                        }

                                        ProcessStartInfo pstart = new ProcessStartInfo(runnerPath);
                                        
                                        if (File.Exists(tempSaveFilePath))
                                            File.Delete(tempSaveFilePath);
                                            
                                        if (File.Exists(tempSaveFilePathResults))
                                            File.Delete(tempSaveFilePathResults);
                                            
                                        if (File.Exists(tempSaveFilePathLogs))
                                            File.Delete(tempSaveFilePathLogs);

                                        AVLog.Log(LogSource.SecurityControlCollector, "Create temp ps1 file: " + tempSaveFilePathResults, true);

                                        JObject tempJson2 = new JObject();
                                        tempJson2.Add("MappedDriveFolder", "");
                                        tempJson2.Add("URL", SettingsProvider.GetInstance().GetSetting("SecurityControlScriptApi"));
                                        tempJson2.Add("ip", DeviceInfo._staticData.IP);
                                        tempJson2.Add("ManagedDevice", Environment.MachineName);
                                        tempJson2.Add("deviceguid", deviceGuid);
                                        tempJson2.Add("LogFile", tempSaveFilePathLogs);
                                        tempJson2.Add("OutputFile", tempSaveFilePathResults);
                                        tempJson2.Add("isps7avil", isPowerShell7Available);
                                        tempJson2.Add("sendToServer", false);
                                        tempJson2.Add("Header", sensorsFolder);
                                        tempJson2.Add("Debug", false);
                                        tempJson2.Add("Bot", sensorScripts);
                                        
                                        File.WriteAllText(tempSaveFilePath, tempJson2.ToString(Formatting.None));
                                        AVLog.Log(LogSource.SecurityControlCollector, "Temp file created", true);
                                        AVLog.Log(LogSource.SecurityControlCollector, "Starting Security Benchmark", true);

                                        pstart.Arguments = $"-scriptJsonFile \"{tempSaveFilePath}\"";
                                        pstart.UseShellExecute = false;
                                        pstart.CreateNoWindow = true;
                                        Process process = Process.Start(pstart);
                                        process.WaitForExit();
                                        AVLog.Log(LogSource.SecurityControlCollector, "Security Benchmark finished", true);
                                        
                                        // Log de status final
                                        if (isPowerShell7Available && File.Exists(tempSaveFilePathLogs))
                                        {
                                            string psLog = File.ReadAllText(tempSaveFilePathLogs);
                                            AVLog.Log(LogSource.SecurityControlCollector, "PowerShell log", true);
                                            AVLog.Log(LogSource.SecurityControlCollector, psLog, true);
                                        }

                                        process.Dispose();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AVLog.Log(LogSource.SecurityControlCollector, "[sensors] Exception: ", false);
                                    AVLog.Log(LogSource.SecurityControlCollector, ex.Message ?? "", false);
                                    AVLog.Log(LogSource.SecurityControlCollector, ex.StackTrace ?? "", false);
                                }
                            }
                        }

                        bundle = null;
                    }
                    catch (Exception ex)
                    {
                        AVLog.Log(LogSource.SecurityControlCollector, "[getScriptApiArr] Exception: ", false);
                        AVLog.Log(LogSource.SecurityControlCollector, ex.Message ?? "", false);
                        AVLog.Log(LogSource.SecurityControlCollector, ex.StackTrace ?? "", false);
                    }
                }

                if (getScriptApiArr != null)
                {
                    getScriptApiArr.Clear();
                    getScriptApiArr = null;
                }

                getScriptApiResult = null;
                getScriptRequest = null;
            }
            catch (Exception ex)
            {
                AVLog.Log(LogSource.SecurityControlCollector, "[Main] Exception: ", false);
                AVLog.Log(LogSource.SecurityControlCollector, ex.Message ?? "", false);
                AVLog.Log(LogSource.SecurityControlCollector, ex.StackTrace ?? "", false);
            }

            AVLog.Log(LogSource.SecurityControlCollector, "Exit Probe", false);
        }

        private static string EnsureInsideFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Path is outside the assessments folder: " + path);
            return path;
        }
    }
}
