/*
 * Gathers a snapshot of the local Windows machine into the shared static _staticData: host name,
 * the first IPv4 address of the first up non-loopback interface, a filtered MAC list, the OS
 * caption, the WMI user name and listening TCP/UDP ports. GetDeviceInfo turns that snapshot into a
 * JSON string. Send posts it as an "agent.config" request and, on success, stores the returned
 * GUID and writes an encrypted copy through SaveDeviceInfo. The private constructor runs
 * CollectManual, so the instance handed out by GetInstance starts with a snapshot; the Collect
 * override repeats the same gathering later. Separate static helpers copy every WMI property of
 * the first computer-system and operating-system objects into the _computer and _os dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Management.Automation;
using System.ServiceProcess;
using System.Management;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using System.IO;
using Newtonsoft.Json;
using BackgroundLogging;
using AppPaths;

namespace SelbeRia.Modules
{
    /// <summary>
    /// Module with the id DEVICE_INFO; its collected data lives in static fields, so the instance
    /// methods and the static helpers read and overwrite the same data.
    /// </summary>
    public class DeviceInfo : ModuleBase
    {
        /// <summary>
        /// Latest snapshot, replaced as a whole at the end of each Collect or CollectManual run,
        /// even one that failed partway, so fields not reached keep their DeviceInfoData defaults.
        /// </summary>
        public static DeviceInfoData _staticData;

        /// <summary>
        /// Once non-null, both collectors skip the Win32_NTDomain query.
        /// </summary>
        private static DomainInfoData _domain;

        //Dictionary
        public static Dictionary<string, string> _computer;

        //Dictionary
        public static Dictionary<string, string> _os;

        /// <summary>
        /// Created lazily by GetInstance while holding instanceLock.
        /// </summary>
        private static DeviceInfo uniqueInstance = null;
        private static object instanceLock = new object();

        public static DeviceInfo OLD_Instance { get; private set; } = null;
        //Singleton 
        private DeviceInfo()
        {
            // Exceptions escaping CollectManual are logged here, so GetInstance still returns an
            // instance.
            try
            {
                CollectManual();
            }
            catch (Exception e)
            {
                BackgroundLogger.CLog(this.ModuleId, "COLLECT_EXECUTION_FAILED", false);
                BackgroundLogger.LogConditional(e.Message, false);
                BackgroundLogger.LogConditional(e.StackTrace, false);
            }
        }

        public override string ModuleId => "DEVICE_INFO";

        /// <summary>
        /// Posts the current snapshot to the configured API_URL. On a successful, non-blank result,
        /// SaveDeviceGuid is called before SaveDeviceInfo, so the saved payload is built after the
        /// new GUID has been handed to SettingsProvider.
        /// </summary>
        public override async Task<object> Send()
        {
            BackgroundLogger.CLog(this.ModuleId, "SEND_DEVICE_INFO", true);

            // A null snapshot or a blank user returns null without calling the API. A WMI user
            // lookup that yields nothing leaves User null and ends here.
            if (DeviceInfo._staticData == null || string.IsNullOrWhiteSpace(DeviceInfo._staticData.User))
                return null;

            ApiResult result = null;

            try
            {
                JObject data = new JObject();
                data.Add("action", "agent.config");
                // GetDeviceInfo returns a JSON string, so "device" holds a string value, not a
                // nested object.
                data.Add("device", this.GetDeviceInfo());

                // If Call throws, result stays null and null is returned; every exception in this
                // block is logged, not rethrown.
                result = new APIClient(SettingsProvider.GetInstance().FindSetting("API_URL")).Call(data);

                // Both the success flag and a non-blank result are required, and the result text
                // is what gets saved as the device GUID.
                if (result.Success && !string.IsNullOrWhiteSpace(result.Result))
                {
                    BackgroundLogger.CLog(this.ModuleId, "SEND_DEVICE_INFO_OK", false);
                    SettingsProvider.SaveDeviceGuid(result.Result);

                    SaveDeviceInfo();
                }
                else
                    BackgroundLogger.CLog(this.ModuleId, "SEND_DEVICE_INFO_NOK", false);

                data = null;
            }
            catch (Exception e)
            {
                BackgroundLogger.CLog(this.ModuleId, "SEND_DEVICE_INFO_FAILED", false);
                BackgroundLogger.LogConditional(e.Message, false);
                BackgroundLogger.LogConditional(e.StackTrace, false);
            }

            // Returns the ApiResult as object, or null when the call threw.
            return result;
        }

        /// <summary>
        /// Returns null and performs no policy actions.
        /// </summary>
        protected override async Task<object> ExecutePolicies()
        {
            return null;
        }

        /// <summary>
        /// Does the same gathering as CollectManual, but as the instance override, with log entries
        /// tagged through ModuleId. Sealed, so subclasses cannot replace it.
        /// </summary>
        protected sealed override async Task<object> Collect()
        {
            BackgroundLogger.CLog(this.ModuleId, "COLLECTING", true);

            DeviceInfoData oDevice = new DeviceInfoData();

            try
            {
                oDevice.HostName = Environment.MachineName;

                // The first Win32_NTDomain entry with a non-empty DomainControllerAddress wins,
                // and its DomainControllerName is kept. If no entry has an address, _domain stays
                // null and the query runs again on the next collection.
                if (_domain == null)
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("Select * From Win32_NTDomain")))
                    {
                        foreach (ManagementObject domain in searcher.Get())
                        {
                            if (!string.IsNullOrEmpty(domain["DomainControllerAddress"]?.ToString()))
                            {
                                _domain = new DomainInfoData();
                                _domain.DomainName = domain["DomainControllerName"].ToString();
                                break;
                            }
                        }
                    }
                }

                // Takes the unicast address list of the first interface, in
                // GetAllNetworkInterfaces order, that is up and not loopback. Only that interface
                // is examined, so IP ends up empty if it has no IPv4 address, even when a later
                // adapter has one.
                var activeNic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic != null && nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(nic => nic.GetIPProperties().UnicastAddresses)
                    .FirstOrDefault();

                // First InterNetwork (IPv4) entry; IPv6 addresses are skipped.
                var activeAddr = activeNic?.Where(xx => xx != null && xx.Address != null && xx.Address.AddressFamily == AddressFamily.InterNetwork)
                    .FirstOrDefault();

                // Empty string, not null, when no interface or IPv4 address is found.
                oDevice.IP = activeAddr?.Address?.ToString() ?? "";
                oDevice.MACList = GetMACAddresses();

                // The primary MAC is simply the first entry GetMACAddresses returned, for example
                // the first PCI adapter in WMI order.
                oDevice.MAC = oDevice.MACList.Count > 0 ? oDevice.MACList[0].ToString() : "";

                //OS Name
                using ManagementObjectSearcher osSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                using ManagementObjectCollection osInfos = osSearcher.Get();
                // Caption of the first Win32_OperatingSystem object; OS becomes empty when the
                // query returns nothing or the value is null.
                var objOS = osInfos
                    .Cast<ManagementObject>().Select(xx => xx.GetPropertyValue("Caption")).FirstOrDefault();

                oDevice.OS = objOS?.ToString() ?? "";

                //User

                string user = null;

                // Only the first Win32_ComputerSystem row is read. UserName can be null, for
                // example when no user is logged on, and that later makes Send skip reporting.
                using (ManagementObjectSearcher userSearch = new ManagementObjectSearcher(new ObjectQuery("SELECT UserName FROM Win32_ComputerSystem")))
                {
                    foreach (ManagementObject computerSystem in userSearch.Get())
                    {
                        user = computerSystem["UserName"]?.ToString();
                        break;
                    }
                }

                oDevice.User = user;

                // Ports from TCP and UDP listeners go into one list without duplicates, so TCP 443
                // and UDP 443 appear once. Ports above 16000 are dropped: 3389 is kept, while
                // 49664 is ignored.
                List<int> listeningPorts = new List<int>();

                IPGlobalProperties ipGlobal = IPGlobalProperties.GetIPGlobalProperties();
                // UDP listeners are fetched first but added after the TCP loop, so TCP ports come
                // first in the list.
                IPEndPoint[] udpListeners = ipGlobal.GetActiveUdpListeners();

                foreach (IPEndPoint ep in ipGlobal.GetActiveTcpListeners())
                {
                    if (ep.Port <= 16000 && !listeningPorts.Contains(ep.Port))
                        listeningPorts.Add(ep.Port);
                }

                foreach (IPEndPoint ep in udpListeners)
                {
                    if (ep.Port <= 16000 && !listeningPorts.Contains(ep.Port))
                        listeningPorts.Add(ep.Port);
                }

                oDevice.Ports = listeningPorts;

                BackgroundLogger.CLog(this.ModuleId, "COLLECT_DEVICE_INFO_OK", true);
            }
            catch (Exception e)
            {
                // On any failure the partly filled oDevice is still published below.
                BackgroundLogger.CLog(this.ModuleId, "COLLECT_DEVICE_INFO_NOK", false);
                BackgroundLogger.LogConditional(e.Message, false);
                BackgroundLogger.LogConditional(e.StackTrace, false);
            }

            // Assigned even after an exception, so readers see whatever fields were set before the
            // failure.
            DeviceInfo._staticData = oDevice;

            return null;
        }

        /// <summary>
        /// Builds the same agent.config envelope as Send, passes it through Crypto.Encrypt and
        /// writes it to device.dat in the data directory, replacing any earlier file. Failures are
        /// logged and swallowed, so Send still returns its result.
        /// </summary>
        private void SaveDeviceInfo()
        {
            try
            {
                BackgroundLogger.CLog(this.ModuleId, "SAVE_DEVICE_INFO", true);

                JObject data = new JObject();
                data.Add("action", "agent.config");
                data.Add("device", this.GetDeviceInfo());

                string filePath = Path.Combine(PathProvider.GetDataDirectory(), "device.dat");
                File.WriteAllText(filePath, Crypto.Encrypt(data.ToString()));

                data = null;

                BackgroundLogger.CLog(this.ModuleId, "SAVE_DEVICE_INFO_OK: " + filePath + "", true);
            }
            catch (Exception e)
            {
                BackgroundLogger.CLog(this.ModuleId, "SAVE_DEVICE_INFO_NOK", false);
                BackgroundLogger.LogConditional(e.Message, false);
                BackgroundLogger.LogConditional(e.StackTrace, false);
            }
        }

        /// <summary>
        /// Flattens _staticData, the external IP, the device GUID and the agent version into one
        /// JSON object. Missing string fields become empty strings, while macList is passed as it
        /// stands. Because obj is serialized after the catch, a failure partway returns the
        /// properties added so far.
        /// </summary>
        private string GetDeviceInfo()
        {
            BackgroundLogger.CLog(this.ModuleId, "GET_DEVICE_INFO", true);

            JObject obj = new JObject();

            try
            {
                obj.Add("hostName", _staticData?.HostName ?? "");
                obj.Add("ip", _staticData?.IP ?? "");
                obj.Add("macList", _staticData?.MACList);
                obj.Add("mac", _staticData?.MAC ?? "");
                obj.Add("os", _staticData?.OS ?? "");
                obj.Add("user", _staticData?.User ?? "");
                obj.Add("externalIp", ExternalIP.Value ?? "");
                obj.Add("deviceUid", SettingsProvider.GetDeviceGuid());
                obj.Add("version", AgentID.Version);

                // Ports are copied into a new JArray; with no snapshot or no ports, an empty array
                // is written.
                JArray arrPorts = new JArray();
                if(_staticData != null && _staticData.Ports != null && _staticData.Ports.Count > 0)
                {
                    foreach(var port in _staticData.Ports)
                    {
                        arrPorts.Add(port);
                    }
                }

                obj.Add("ports", arrPorts);

                arrPorts.Clear();
                arrPorts = null;

                // Logs the compact form; the returned string below uses the default ToString
                // formatting, which is indented.
                BackgroundLogger.CLog(this.ModuleId, "GET_DEVICE_INFO_OK: " + obj.ToString(Formatting.None) + "", true);
            }
            catch (Exception e)
            {
                BackgroundLogger.CLog(this.ModuleId, "GET_DEVICE_INFO_NOK", false);
                BackgroundLogger.LogConditional(e.Message, false);
                BackgroundLogger.LogConditional(e.StackTrace, false);
            }

            return obj.ToString();
        }
        
        public string GetUserEmail()
        {
            return null;
        }

        public string GetUserFirstName()
        {
             return null;
        }

        public string GetUserLastName()
        {
            return null;
        }

        /// <summary>
        /// Static read of the snapshot's user: null before any collection has run, or when WMI gave
        /// no user name.
        /// </summary>
        public static string GetUserLogin()
        {
            string r = null;

            if (_staticData != null)
            {
                r = _staticData.User;
            }

            return r;
        }

        #region PC & OS Information
        /// <summary>
        /// Copies every property of the first Win32_ComputerSystem object into a new _computer
        /// dictionary, with values as strings and null values left null. The dictionary is replaced
        /// only when an object is found, so an empty result leaves the previous dictionary in
        /// place.
        /// </summary>
        public static void CollectPCInfo()
        {
            try
            {
                //ComputerSystem
                using ManagementObjectSearcher computerInfo = new ManagementObjectSearcher("Select * from Win32_ComputerSystem");
                using ManagementObjectCollection computers = computerInfo.Get();
                IEnumerable<ManagementObject> infos = computers.Cast<ManagementObject>();

                if(infos.Any())
                {
                    ManagementObject info = infos.FirstOrDefault();

                    if(info != null)
                    {
                        _computer = new Dictionary<string, string>();

                        foreach (PropertyData p in info.Properties)
                        {
                            // A per-property try keeps one failing Add, such as a repeated name,
                            // from aborting the remaining properties; the first value for a name
                            // is kept.
                            try
                            {
                                _computer.Add(p.Name, p.Value?.ToString());
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }

                infos = null;
                computerInfo.Dispose();
            }
            catch (Exception e)
            {
                BackgroundLogger.CLog("DEVICE_INFO", "COLLECT_PC_FAILED", false);
                BackgroundLogger.LogConditional(e.Message, false);
                BackgroundLogger.LogConditional(e.StackTrace, false);
            }
        }

        /// <summary>
        /// Follows the CollectPCInfo pattern for the first Win32_OperatingSystem object, filling
        /// _os; failures are logged under COLLECT_OS_INFO_FAILED.
        /// </summary>
        public static void CollectOSInfo()
        {
            try
            {
                using ManagementObjectSearcher osInfo = new ManagementObjectSearcher("Select * from Win32_OperatingSystem");
                using ManagementObjectCollection operatingSystems = osInfo.Get();
                IEnumerable<ManagementObject> infos = operatingSystems.Cast<ManagementObject>();

                if (infos.Any())
                {
                    ManagementObject info = infos.FirstOrDefault();

                    if (info != null)
                    {
                        _os = new Dictionary<string, string>();

                        foreach (PropertyData p in info.Properties)
                        {
                            try
                            {
                                // A failing Add for one property is skipped, and the loop
                                // continues with the next.
                                _os.Add(p.Name, p.Value?.ToString());
                            }
                            catch (Exception)
                            {

                            }
                        }
                    }
                }

                infos = null;
                osInfo.Dispose();
            }
            catch (Exception e)
            {
                BackgroundLogger.CLog("DEVICE_INFO", "COLLECT_OS_INFO_FAILED", false);
                BackgroundLogger.LogConditional(e.Message, false);
                BackgroundLogger.LogConditional(e.StackTrace, false);
            }
        }
        #endregion

        /// <summary>
        /// Empty string when collection found no IPv4 address; null only when there is no snapshot
        /// yet.
        /// </summary>
        public string GetIPAddress()
        {
            string r = null;

            if(_staticData != null)
            {
                r = _staticData.IP;
            }

            return r;
        }

        /// <summary>
        /// Empty string when the MAC list was empty; null only when there is no snapshot yet.
        /// </summary>
        public string GetMACAddress()
        {
            string r = null;

            if (_staticData != null)
            {
                r = _staticData.MAC;
            }

            return r;
        }

        /// <summary>
        /// Reads the WMI property named Manufacturer from _computer, so CollectPCInfo must have
        /// filled the dictionary first.
        /// </summary>
        public string GetManufacturer()
        {
            return _computer["Manufacturer"];
        }

        /// <summary>
        /// Every call takes the lock. The first call runs the constructor, and with it
        /// CollectManual's WMI and network queries, while the lock is held.
        /// </summary>
        public static DeviceInfo GetInstance()
        {
            lock (instanceLock)
            {
                if (uniqueInstance == null)
                {
                    uniqueInstance = new DeviceInfo();
                }

                return uniqueInstance;
            }
        }

        /// <summary>
        /// Static twin of Collect with the same steps and rules, logged under the fixed DEVICE_INFO
        /// id, so it can run from the constructor before any instance exists.
        /// </summary>
        public static void CollectManual()
        {
            BackgroundLogger.CLog("DEVICE_INFO", "COLLECT_MANUAL", true);

            DeviceInfoData oDevice = new DeviceInfoData();

            try
            {
                // Environment.MachineName gives the NetBIOS name of the machine.
                oDevice.HostName = Environment.MachineName;

                if (_domain == null)
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(new SelectQuery("Select * From Win32_NTDomain")))
                    {
                        foreach (ManagementObject domain in searcher.Get())
                        {
                            if (!string.IsNullOrEmpty(domain["DomainControllerAddress"]?.ToString()))
                            {
                                _domain = new DomainInfoData();
                                _domain.DomainName = domain["DomainControllerName"].ToString();
                                break;
                            }
                        }
                    }
                }

                // As in Collect, only the first up, non-loopback interface is considered.
                var activeNic = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic != null && nic.OperationalStatus == OperationalStatus.Up && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(nic => nic.GetIPProperties().UnicastAddresses)
                    .FirstOrDefault();

                var activeAddr = activeNic?.Where(xx => xx != null && xx.Address != null && xx.Address.AddressFamily == AddressFamily.InterNetwork)
                    .FirstOrDefault();

                oDevice.IP = activeAddr?.Address?.ToString() ?? "";
                oDevice.MACList = DeviceInfo.GetMACAddresses();

                // The first MACList item is lowercase when it came from the filtered list, and in
                // WMI's own form when it came from the unfiltered fallback.
                oDevice.MAC = oDevice.MACList.Count > 0 ? oDevice.MACList[0].ToString() : "";

                //OS Name
                using ManagementObjectSearcher osSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                using ManagementObjectCollection osInfos = osSearcher.Get();
                var objOS = osInfos
                    .Cast<ManagementObject>().Select(xx => xx.GetPropertyValue("Caption")).FirstOrDefault();

                oDevice.OS = objOS?.ToString() ?? "";

                //User
                string user = null;

                // A WMI exception here jumps to the catch, skipping the port scan, so Ports keeps
                // its DeviceInfoData default.
                using (ManagementObjectSearcher userSearch = new ManagementObjectSearcher(new ObjectQuery("SELECT UserName FROM Win32_ComputerSystem")))
                {
                    foreach (ManagementObject computerSystem in userSearch.Get())
                    {
                        user = computerSystem["UserName"]?.ToString();
                        break;
                    }
                }

                oDevice.User = user;

                List<int> listeningPorts = new List<int>();

                IPGlobalProperties ipGlobal = IPGlobalProperties.GetIPGlobalProperties();
                IPEndPoint[] udpListeners = ipGlobal.GetActiveUdpListeners();

                // Same rule as in Collect: ports are deduplicated across TCP and UDP, and those
                // above 16000 are skipped.
                foreach(IPEndPoint ep in ipGlobal.GetActiveTcpListeners())
                {
                    if (ep.Port <= 16000 && !listeningPorts.Contains(ep.Port))
                        listeningPorts.Add(ep.Port);
                }

                foreach (IPEndPoint ep in udpListeners)
                {
                    if (ep.Port <= 16000 && !listeningPorts.Contains(ep.Port))
                        listeningPorts.Add(ep.Port);
                }

                oDevice.Ports = listeningPorts;

                BackgroundLogger.CLog("DEVICE_INFO", "COLLECT_MANUAL_OK", true);
            }
            catch (Exception e)
            {
                BackgroundLogger.CLog("DEVICE_INFO", "COLLECT_MANUAL_NOK", false);
                BackgroundLogger.LogConditional(e.Message, false);
                BackgroundLogger.LogConditional(e.StackTrace, false);
            }

            // Writes the same shared field as Collect, so the last run to finish decides the
            // snapshot.
            DeviceInfo._staticData = oDevice;
        }

        /// <summary>
        /// Lists adapter MACs from Win32_NetworkAdapter, dropping repeats and addresses that match
        /// virtualMacAddressPrefix. It then prefers adapters whose PNPDeviceID starts with "pci";
        /// if there are none, it keeps adapters whose manufacturer does not contain "microsoft". If
        /// both filters leave nothing, it falls back to every adapter's MAC. Whatever was added
        /// before a failure is returned.
        /// </summary>
        private static JArray GetMACAddresses()
        {
            BackgroundLogger.CLog("DEVICE_INFO", "GET_MAC_ADDRESSES", true);

            JArray r = new JArray();

            try
            {
                List<MacInfo> macList = new List<MacInfo>();

                ManagementScope scope = null;

                ConnectionOptions options = new ConnectionOptions();
                // Impersonate makes the WMI connection use the caller's identity.
                options.Impersonation = System.Management.ImpersonationLevel.Impersonate;
                scope = new ManagementScope("\\\\" + "" + "\\root\\CIMV2", options);
                scope.Connect();

                // When the scope does not connect, nothing is queried and the empty array is
                // returned.
                if (scope.IsConnected)
                {
                    ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapter");

                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                    {
                        using (ManagementObjectCollection queryCollection = searcher.Get())
                        {
                            // Prefixes are matched with StartsWith against the lowercased MAC, so
                            // they must be lowercase and colon-separated to match.
                            List<string> virtualMacAddressPrefix = new List<string> { "02:42:ac", "00:50:56", "26:at:fb", "26:00:ef", "00:05:72", "3c:f7:a4", "02:00:54" };

                            foreach (ManagementBaseObject objNAC in queryCollection)
                            {
                                string pnpDeviceID = objNAC["PNPDeviceID"]?.ToString();
                                string mac = objNAC["MACAddress"]?.ToString();
                                string manufacturer = objNAC["Manufacturer"]?.ToString();

                                // Adapters without a MAC are skipped before any filtering.
                                if (string.IsNullOrEmpty(mac))
                                    continue;

                                MacInfo nfo = new MacInfo();
                                nfo.MACAddress = mac;
                                nfo.PNPDeviceID = pnpDeviceID;
                                nfo.Manufacturer = manufacturer;

                                // The duplicate check compares exact strings, and a MAC that
                                // starts with any listed prefix is never added.
                                if (!macList.Any(x => x.MACAddress == nfo.MACAddress) && !virtualMacAddressPrefix.Any(xx => nfo.MACAddress.ToLower().StartsWith(xx)))
                                {
                                    macList.Add(nfo);
                                }
                            }

                            virtualMacAddressPrefix.Clear();
                            virtualMacAddressPrefix = null;
                        }
                    }

                    // A PNPDeviceID such as "PCI\\VEN_..." lowercases to a value starting with
                    // "pci" and passes; adapters with a null ID are dropped.
                    List<MacInfo> filtered = macList.Where(x => x.PNPDeviceID != null && x.PNPDeviceID.ToLower().StartsWith("pci")).ToList();

                    // Keeps adapters whose manufacturer, compared in lowercase, does not contain
                    // "microsoft"; a null manufacturer is dropped.
                    List<MacInfo> filteredVirtual = macList.Where(x => x.Manufacturer != null && !x.Manufacturer.ToLower().Contains("microsoft")).ToList();

                    // Example: with one PCI adapter and two USB adapters from another maker, only
                    // the PCI MAC is returned; with no PCI adapter, the two USB MACs are returned.
                    List<MacInfo> filteredFinal = filtered.Count > 0 ? filtered : filteredVirtual;

                    foreach (MacInfo nfo in filteredFinal)
                    {
                        // The filtered MACs are added in lowercase.
                        r.Add(nfo.MACAddress.ToLower());
                    }

                    // Fallback: queries again and adds every non-empty MAC as WMI reports it, with
                    // no repeat check, prefix filter or lowercasing, so excluded addresses can
                    // appear here.
                    if(filteredFinal.Count == 0)
                    {
                        ObjectQuery queryAny = new ObjectQuery("SELECT * FROM Win32_NetworkAdapter");

                        using(ManagementObjectSearcher searcherAny = new ManagementObjectSearcher(scope, queryAny))
                        {
                            using(ManagementObjectCollection queryCollectionAny = searcherAny.Get())
                            {
                                foreach(ManagementBaseObject adapter in queryCollectionAny)
                                {
                                    string adapterMac = adapter["MACAddress"]?.ToString();

                                    if (!string.IsNullOrEmpty(adapterMac))
                                        r.Add(adapterMac);
                                }
                            }
                        }

                        queryAny = null;
                    }

                    filteredFinal.Clear();
                    filteredFinal = null;

                    filteredVirtual.Clear();
                    filteredVirtual = null;

                    filtered.Clear();
                    filtered = null;

                    query = null;
                }

                options = null;
                scope = null;

                macList.Clear();
                macList = null;

                BackgroundLogger.CLog("DEVICE_INFO", "GET_MAC_ADDRESSES_OK", true);
            }
            catch (Exception e)
            {
                BackgroundLogger.CLog("DEVICE_INFO", "GET_MAC_ADDRESSES_NOK", false);
                BackgroundLogger.LogConditional(e.Message, false);
                BackgroundLogger.LogConditional(e.StackTrace, false);
            }

            // May be empty; callers such as Collect then set MAC to an empty string.
            return r;
        }
    }
}
