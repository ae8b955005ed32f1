/*
 * Holds one adapter's PnP device ID, MAC address and manufacturer as settable strings, each null
 * until assigned.
 */
namespace SelbeRia.Modules
{
    public class MacInfo
    {
        string pnpDeviceID;
        string macAddress;
        string manufacturer;

        public string PNPDeviceID { get => pnpDeviceID; set => pnpDeviceID = value; }
        public string MACAddress { get => macAddress; set => macAddress = value; }
        public string Manufacturer { get => manufacturer; set => manufacturer = value; }
    }
}
