/*
 * Mutable record describing one machine: host name, IP, a raw JSON array of MAC entries alongside
 * a single MAC string, port numbers, OS and user.
 */
using System.Collections.Generic;

namespace SelbeRia.Modules
{
    public class DeviceInfoData
    {
        string hostName;
        string ip;
        Newtonsoft.Json.Linq.JArray macList;
        string mac;
        /// <summary>
        /// Starts null; assign a list before adding ports.
        /// </summary>
        List<int> ports;
        string os;
        string user;

        public string HostName { get => hostName; set => hostName = value; }
        public string IP { get => ip; set => ip = value; }
        public Newtonsoft.Json.Linq.JArray MACList { get => macList; set => macList = value; }
        public string MAC { get => mac; set => mac = value; }
        public List<int> Ports { get => ports; set => ports = value; }
        public string OS { get => os; set => os = value; }
        public string User { get => user; set => user = value; }
    }
}
