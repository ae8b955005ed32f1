/*
 * Runs an external inventory executable once for each configured inventory kind on a background
 * thread, and uploads each parsed result to an API. The constructor fills a fixed list of
 * descriptors. Each descriptor pairs a kind with its settings, results and log file paths under
 * the data directory, plus the policy module and event sent to the server. Collect starts the
 * worker. ThreadCollection reads the device guid and asks the API for interval entries per kind.
 * For each entry it rewrites the settings file, runs the executable against it and waits for it to
 * exit, then reads the results file, adds the IP address and posts it. After construction the list
 * is only read.
 */
using AppPaths;
using Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SelbeRia.Autoruns
{
    /// <summary>
    /// Holds the descriptor list and the worker thread reference; each call to Collect overwrites
    /// that reference with a new thread.
    /// </summary>
    public class InventoryCollector
    {
        /// <summary>
        /// Describes one inventory kind. Type is written into the settings file the executable
        /// reads, the three paths locate that kind's files, and the policy pair identifies the kind
        /// in the interval request.
        /// </summary>
        public class Inventory
        {
            public string Type { get; set; }

            public string SettingsPath { get; set; }

            /// <summary>
            /// Written into the settings as OutputFullPathFileName; the worker deletes it before
            /// each run and uploads only if the executable has created it again.
            /// </summary>
            public string ResultsPath { get; set; }

            public string LogsPath { get; set; }

            public string PolicyEvent { get; set; }

            public string PolicyModule { get; set; }
        }

        /// <summary>
        /// Filled once in the constructor with seven entries, which the worker processes in the
        /// order they were added.
        /// </summary>
        private List<Inventory> inventories;

        private Thread collectionThread;

        public InventoryCollector()
        {
            // Every path is built from PathProvider.GetDataDirectory when the object is
            // constructed and stored as a string, so later runs reuse those exact paths.
            inventories = new List<Inventory>();

            // Each kind's results file sits in its own subfolder named after the kind, while
            // settings and logs share the Inventory and Inventory\PRISM folders. The results file
            // names are identical across kinds, so only the folder keeps them apart.
            inventories.Add(new Inventory
            {
                Type = "MSPublisher",
                SettingsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\MSPublisher.settings.json"),
                ResultsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\ICS\Data\PRISM\MSPublisher\dc8bc33b-ec9e-4a7e-b8c0-f2e02b6e12de.json"),
                LogsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\PRISM\InvQTestCollect.log"),
                PolicyModule = "PRISM",
                PolicyEvent = "MS Publisher Inventory"
            });

            inventories.Add(new Inventory
            {
                Type = "PowerShellModules",
                SettingsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\PowerShell.settings.json"),
                ResultsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\ICS\Data\PRISM\PowerShell\dc8bc33b-ec9e-4a7e-b8c0-f2e02b6e12de.json"),
                LogsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\PRISM\PowerShellInventory.log"),
                PolicyModule = "PRISM",
                PolicyEvent = "Powershell Inventory"
            });

            inventories.Add(new Inventory
            {
                Type = "Startup",
                SettingsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\Startup.settings.json"),
                ResultsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\ICS\Data\PRISM\Startup\dc8bc33b-ec9e-4a7e-b8c0-f2e02b6e12de.json"),
                LogsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\PRISM\StartupInventory.log"),
                PolicyModule = "PRISM",
                PolicyEvent = "Startup Apps Inventory"
            });

            inventories.Add(new Inventory
            {
                Type = "WindowsUpdate",
                SettingsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\WindowsUpdate.settings.json"),
                ResultsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\ICS\Data\PRISM\WindowsUpdate\dc8bc33b-ec9e-4a7e-b8c0-f2e02b6e12de.json"),
                LogsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\PRISM\WindowsUpdateInventory.log"),
                PolicyModule = "PRISM",
                PolicyEvent = "WindowsUpdate Inventory"
            });

            inventories.Add(new Inventory
            {
                Type = "Firewall",
                SettingsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\Firewall.settings.json"),
                ResultsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\ICS\Data\PRISM\Firewall\dc8bc33b-ec9e-4a7e-b8c0-f2e02b6e12de.json"),
                LogsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\PRISM\FirewallInventory.log"),
                PolicyModule = "PRISM",
                PolicyEvent = "Firewall Inventory"
            });

            // The settings and log file names use the singular ListeningPort, while Type and the
            // results folder use ListeningPorts; only Type and the paths reach the executable.
            inventories.Add(new Inventory
            {
                Type = "ListeningPorts",
                SettingsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\ListeningPort.settings.json"),
                ResultsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\ICS\Data\PRISM\ListeningPorts\dc8bc33b-ec9e-4a7e-b8c0-f2e02b6e12de.json"),
                LogsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\PRISM\ListeningPortInventory.log"),
                PolicyModule = "PRISM",
                PolicyEvent = "Network Port Inventory"
            });

            inventories.Add(new Inventory
            {
                Type = "ComputerHealth",
                SettingsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\ComputerHealth.settings.json"),
                ResultsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\ICS\Data\PRISM\ComputerHealth\dc8bc33b-ec9e-4a7e-b8c0-f2e02b6e12de.json"),
                LogsPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\PRISM\ComputerHealthInventory.log"),
                PolicyModule = "PRISM",
                PolicyEvent = "Computer Health Inventory"
            });

            Console.WriteLine("InventoryCollector");
        }

        /// <summary>
        /// Returns at once after starting ThreadCollection. Because the thread is a background
        /// thread, it does not keep the process alive, and a collection still running ends when the
        /// process exits.
        /// </summary>
        public void Collect()
        {
            collectionThread = new Thread(new ThreadStart(ThreadCollection));
            collectionThread.Name = "InventoryThread";
            collectionThread.IsBackground = true;
            collectionThread.Start();
        }

        /// <summary>
        /// Runs the whole cycle synchronously, so calling it directly instead of through Collect
        /// blocks the caller until every executable run and upload has finished.
        /// </summary>
        public void ThreadCollection()
        {
            // Log
            AVLog.Log(LogSource.InventoryCollector, "*** Start collecting inventories", false);

            try
            {
                AVLog.Log(LogSource.InventoryCollector, "Get device guid", true);

                var deviceGuid = SettingsProvider.GetDeviceGuid();

                AVLog.Log(LogSource.InventoryCollector, "Device guid is " + deviceGuid + ".", false);

                // Without a device guid neither the requests nor the settings files can identify
                // the device, so no kind is touched. The return leaves the whole method, so the
                // closing finish message is not logged in this case.
                if (string.IsNullOrEmpty(deviceGuid))
                {
                    AVLog.Log(LogSource.InventoryCollector, "Device guid is empty!", false);
                    return;
                }

                // Inventory path
                var collectorPath = Path.Combine(PathProvider.GetDataDirectory(), @"Inventory\ICS\InvQTestCollect.exe");

                AVLog.Log(LogSource.InventoryCollector, "InventoryCollector path " + collectorPath, true);

                // each app
                foreach (var inventory in this.inventories)
                {
                    AVLog.Log(LogSource.InventoryCollector, "Collecting Type " + inventory.Type, true);

                    AVLog.Log(LogSource.InventoryCollector, "*** Get inventory interval on the server", true);

                    // Get url from settings file.
                    var url = SettingsProvider.GetInstance().GetSetting("Url");

                    // The interval request names the device and the kind; for the Firewall entry,
                    // for example, it carries PolicyModule PRISM and PolicyEvent Firewall
                    // Inventory.
                    var request = new JObject();

                    request.Add("SoftwareTitle", "CensusInv");

                    request.Add("InvGuid", deviceGuid);

                    request.Add("PolicyModule", inventory.PolicyModule);

                    request.Add("PolicyEvent", inventory.PolicyEvent);

                    JArray inventoryIntervals = null;

                    var response = new APIClient(url).Call(request);
                    // A failed call, a blank result, or a result that is not a JSON array all
                    // leave inventoryIntervals null. The parse error is swallowed, so one bad
                    // reply skips only that kind.
                    if (response.Success && !string.IsNullOrWhiteSpace(response.Result))
                    {
                        try
                        {
                            inventoryIntervals = JArray.Parse(response.Result);
                        }
                        catch
                        {

                        }
                    }

                    // An empty array is treated like no reply: the kind is not collected at all in
                    // this cycle.
                    if (inventoryIntervals == null || inventoryIntervals.Count == 0)
                    {
                        AVLog.Log(LogSource.InventoryCollector, "API didn't return inventory intervals for type " + inventory.Type + ", skipping collecting.", false);
                        continue;
                    }
                    else
                    {
                        AVLog.Log(LogSource.InventoryCollector, $"Found {inventoryIntervals.Count} intervals", false);
                    }

                    // Each array entry triggers a complete run, so two entries for one kind run
                    // the executable twice and upload twice. Entries that are not JSON objects
                    // fail the as-cast and are passed over without logging.
                    foreach (var inventoryIntervalToken in inventoryIntervals)
                    {
                        try
                        {
                            var inventoryIntervalData = inventoryIntervalToken as JObject;
                            if (inventoryIntervalData != null)
                            {
                                // set scheduler interval
                                var intervalObject = JObjectExtensions.FindObject(inventoryIntervalData, "IntervalSeconds");
                                // A missing IntervalSeconds object passes null to the scheduler.
                                // Every entry of every kind calls the same static setter, so the
                                // value from the last entry processed is the last one passed.
                                var intervalSeconds = intervalObject == null ? null : JObjectExtensions.FindStringValue(intervalObject, "Value");
                                Scheduler.SetInventoryInterval(intervalSeconds);

                                // Deleting the three files first means any results file found
                                // after the run was produced by this run, and the log holds only
                                // this run's output.
                                if (File.Exists(inventory.SettingsPath))
                                {
                                    File.Delete(inventory.SettingsPath);
                                }

                                if (File.Exists(inventory.ResultsPath))
                                {
                                    File.Delete(inventory.ResultsPath);
                                }

                                if (File.Exists(inventory.LogsPath))
                                {
                                    File.Delete(inventory.LogsPath);
                                }

                                // These are the settings the executable reads: the output and log
                                // paths come from the descriptor, and Mode is always Full.
                                var inventorySettings = new JObject();

                                inventorySettings.Add("Type", inventory.Type);

                                inventorySettings.Add("OutputFullPathFileName", inventory.ResultsPath);

                                inventorySettings.Add("InvGuid", deviceGuid);

                                inventorySettings.Add("Mode", "Full");

                                inventorySettings.Add("LogPathFileName", inventory.LogsPath);

                                // Log
                                AVLog.Log(LogSource.InventoryCollector, "settings file " + inventory.SettingsPath, true);

                                AVLog.Log(LogSource.InventoryCollector, "results path " + inventory.ResultsPath, true);

                                // Written compact, in place of the file deleted above. If the
                                // Inventory folder does not exist, WriteAllText throws and the
                                // per-entry catch logs the failure.
                                File.WriteAllText(inventory.SettingsPath, inventorySettings.ToString(Newtonsoft.Json.Formatting.None));

                                inventorySettings = null;

                                // Log
                                AVLog.Log(LogSource.InventoryCollector, "Start collecting the inventory", true);

                                // Collect autorun inv
                                AVLog.Log(LogSource.InventoryCollector, "inventory ", true);

                                // Start collecting the inventory
                                var process = Process.Start(new ProcessStartInfo(collectorPath)
                                {
                                    Arguments = " -f \"" + inventory.SettingsPath + "\" -WaitInterval 0",
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                });

                                // No timeout is given, so the worker waits as long as the
                                // executable runs, and all later entries and kinds wait behind it.
                                process.WaitForExit();

                                process.Dispose();

                                // Log
                                AVLog.Log(LogSource.InventoryCollector, "Finish collecting the inventory of type " + inventory.Type + ".", true);

                                // The exit code is not read; the presence of the results file is
                                // the only sign of a successful run, and the earlier delete is
                                // what makes that sign meaningful.
                                if (File.Exists(inventory.ResultsPath))
                                {
                                    var resultContent = File.ReadAllText(inventory.ResultsPath);

                                    JObject result = null;

                                    // Invalid JSON leaves result null; that case is logged below
                                    // instead of ending the entry through the catch.
                                    try
                                    {
                                        result = JObject.Parse(resultContent);
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    // Log
                                    AVLog.Log(LogSource.InventoryCollector, "Torslash helper", true);

                                    if (result != null)
                                    {
                                        // Adds the IPAddress property to the parsed result before
                                        // sending, or overwrites it if the executable already
                                        // wrote one.
                                        result["IPAddress"] = Modules.DeviceInfo.GetInstance().GetIPAddress();

                                        var invDataRequest = new JObject();

                                        // The upload wraps the whole result object under InvData
                                        // and uses a different SoftwareTitle from the interval
                                        // request.
                                        invDataRequest.Add("SoftwareTitle", "CensusInvData");

                                        invDataRequest.Add("InvData", result);

                                        var invDataResponse = new APIClient(SettingsProvider.GetInstance().FindSetting("Url")).Call(invDataRequest);

                                        // A failed upload is only logged and not retried; the
                                        // results file stays on disk until the next run of this
                                        // kind deletes it.
                                        if (!invDataResponse.Success)
                                        {
                                            AVLog.Log(LogSource.InventoryCollector, "Could not call API!", false);
                                            // Falls back to the raw reply text when the response
                                            // has no parsed Result.
                                            AVLog.Log(LogSource.InventoryCollector, "Result: " + (invDataResponse.Result ?? invDataResponse.Raw), false);
                                        }
                                        else
                                        {
                                            AVLog.Log(LogSource.InventoryCollector, "Sent inventory " + inventory.Type + " to API", false);
                                        }

                                        invDataRequest = null;

                                        invDataResponse = null;
                                    }
                                    else
                                    {
                                        AVLog.Log(LogSource.InventoryCollector, "Could not parse JSON!", false);
                                    }

                                    if (result != null)
                                    {
                                        result = null;
                                    }
                                }

                                process.Dispose();
                                process = null;

                                inventorySettings = null;
                                inventoryIntervalData = null;
                            }
                        }
                        catch (Exception e)
                        {
                            AVLog.Log(LogSource.InventoryCollector, "Inventory was not collected!", false);
                            AVLog.Log(LogSource.InventoryCollector, e.Message ?? "", false);
                            AVLog.Log(LogSource.InventoryCollector, e.StackTrace ?? "", false);
                        }
                    }

                    if (inventoryIntervals != null)
                    {
                        inventoryIntervals.Clear();
                        inventoryIntervals = null;
                    }

                    response = null;
                    request = null;
                }
            }
            catch (Exception e)
            {
                // Reached only for errors outside the per-entry handler, for example while
                // building or sending the interval request. The kinds not yet processed are
                // abandoned, and the finish message below is still logged.
                AVLog.Log(LogSource.InventoryCollector, "Could not collect inventory!", false);
                AVLog.Log(LogSource.InventoryCollector, e.Message ?? "", false);
                AVLog.Log(LogSource.InventoryCollector, e.StackTrace ?? "", false);
            }

            // Log
            AVLog.Log(LogSource.InventoryCollector, "*** Finish collecting inventories", false);
        }
    }
}
