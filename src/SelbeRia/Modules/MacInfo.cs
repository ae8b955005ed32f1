namespace SelbeRia.Modules
{
    public class MacInfo
    {
        string _PNPDeviceID;
        string _MACAddress;
        string mANUFACTURER;

        public string PNPDeviceID { get => _PNPDeviceID; set => _PNPDeviceID = value; }
        public string MACAddress { get => _MACAddress; set => _MACAddress = value; }
        public string Manufacturer { get => mANUFACTURER; set => mANUFACTURER = value; }
    }
}
