using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AppPaths;
using Newtonsoft.Json.Linq;

namespace SelbeRia.Collections
{
    // Exports the Sysmon channel with EventLogCollector's exporter and config, into files of its own:
    // Scheduler starts both collectors in the same cycle.
    public class SysmonLogCollector
    {
        private Thread _thread;

        public SysmonLogCollector()
        {
            Console.WriteLine("SysmonLogCollector");
        }

        public void Collect()
        {
            _thread = new Thread(ThreadCollection);
            _thread.Name = "SysmonLogCollector";
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.SysmonLogCollector, "Collect Sysmon log thread started...", false);

            try
            {
                string guid = SettingsProvider.GetDeviceGuid();
                AVLog.Log(LogSource.SysmonLogCollector, "Device GUID is " + guid, false);

                if (string.IsNullOrEmpty(guid))
                {
                    AVLog.Log(LogSource.SysmonLogCollector, "Device guid is empty, no Sysmon log collection.", false);
                    return;
                }

                string exporterPath = Path.Combine(PathProvider.GetDataDirectory(), "DORDETOCollector.exe");
                string configPath = Path.Combine(PathProvider.GetDataDirectory(), "SysmonExporter_Config.json");
                string eventsPath = Path.Combine(PathProvider.GetDataDirectory(), "SysmonExporter_Events.json");
                string resultPath = Path.Combine(PathProvider.GetDataDirectory(), "SysmonExporter_Result.json");

                AVLog.Log(LogSource.SysmonLogCollector, "Exporter: " + exporterPath, true);
                AVLog.Log(LogSource.SysmonLogCollector, "Exporter config: " + configPath, true);

                foreach (string file in new[] { configPath, eventsPath, resultPath })
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }

                JObject config = new JObject();
                config.Add("functionName", "ExportEventLog");
                config.Add("LogFile", eventsPath);
                config.Add("URL", SettingsProvider.GetInstance().GetSetting("collectorcommand"));
                config.Add("OutputFile", resultPath);
                config.Add("SendResult", true);
                config.Add("Query", new JObject { { "Channel", "Microsoft-Windows-Sysmon/Operational" } });

                File.WriteAllText(configPath, config.ToString(Newtonsoft.Json.Formatting.None));

                Process proc = Process.Start(new ProcessStartInfo(exporterPath)
                {
                    Arguments = "\"" + configPath + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                proc.WaitForExit();
                proc.Dispose();
                proc = null;

                AVLog.Log(LogSource.SysmonLogCollector, "The exporter has finished: " + (File.Exists(resultPath) ? File.ReadAllText(resultPath) : "no result file."), false);

                config = null;
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.SysmonLogCollector, "Collect Sysmon log failed", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.SysmonLogCollector, e.StackTrace ?? "", false);
            }

            AVLog.Log(LogSource.SysmonLogCollector, "Collect Sysmon log thread stopped...", false);
        }
    }
}
