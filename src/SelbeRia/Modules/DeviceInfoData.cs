using System.Collections.Generic;

namespace SelbeRia.Modules
{
    public class DeviceInfoData
    {
        string hostName;
        string iP;
        Newtonsoft.Json.Linq.JArray _MACList;
        string mac;
        List<int> ports;
        string _os;
        string user;

        public string HostName { get => hostName; set => hostName = value; }
        public string IP { get => iP; set => iP = value; }
        public Newtonsoft.Json.Linq.JArray MACList { get => _MACList; set => _MACList = value; }
        public string MAC { get => mac; set => mac = value; }
        public List<int> Ports { get => ports; set => ports = value; }
        public string OS { get => _os; set => _os = value; }
        public string User { get => user; set => user = value; }
    }
}
