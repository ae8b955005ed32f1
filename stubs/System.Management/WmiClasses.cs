// Stands in for the WMI classes of root\cimv2 that DeviceInfo queries (Win32_OperatingSystem, Win32_ComputerSystem,
// Win32_NetworkAdapter, Win32_NTDomain), answered from this Linux machine: /etc/os-release, /proc, /sys, utmp.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Unix;

namespace System.Management
{
    internal static class WmiClasses
    {
        // One array of properties a row; null for a class WMI would not know here
        internal static List<PropertyData[]> Rows(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_operatingsystem": return new List<PropertyData[]> { OperatingSystem() };
                case "win32_computersystem": return new List<PropertyData[]> { ComputerSystem() };
                case "win32_networkadapter": return Directory.GetDirectories("/sys/class/net").Select(NetworkAdapter).OrderBy(r => int.Parse((string)r[0].Value)).ToList();
                case "win32_ntdomain": // the machine is in no NT domain: its one local entry has no domain controller
                    return new List<PropertyData[]> { new[] { new PropertyData("DomainControllerAddress", CimType.String, false, null) } };
                default: return null;
            }
        }

        private static PropertyData[] OperatingSystem()
        {
            string osRelease = Read("/etc/os-release") ?? Read("/usr/lib/os-release") ?? "";
            Match pretty = Regex.Match(osRelease, "^PRETTY_NAME=\"?(.*?)\"?$", RegexOptions.Multiline);
            double uptime = double.Parse((Read("/proc/uptime") ?? "0").Split(' ')[0], Globalization.CultureInfo.InvariantCulture);
            DateTime boot = DateTime.Now.AddSeconds(-uptime);
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(boot).TotalMinutes;

            return new[]
            {
                new PropertyData("Caption", CimType.String, false, pretty.Success ? pretty.Groups[1].Value : null),
                new PropertyData("CSName", CimType.String, false, Environment.MachineName),
                new PropertyData("Version", CimType.String, false, Read("/proc/sys/kernel/osrelease")),
                new PropertyData("OSArchitecture", CimType.String, false, Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"),
                new PropertyData("OSType", CimType.UInt16, false, (ushort)36), // CIM OSType LINUX
                new PropertyData("TotalVisibleMemorySize", CimType.UInt64, false, MemInfoKB("MemTotal")),
                new PropertyData("FreePhysicalMemory", CimType.UInt64, false, MemInfoKB("MemAvailable")),
                new PropertyData("NumberOfProcesses", CimType.UInt32, false, (uint)Directory.GetDirectories("/proc").Count(d => Path.GetFileName(d).All(char.IsDigit))),
                new PropertyData("LastBootUpTime", CimType.DateTime, false, boot.ToString("yyyyMMddHHmmss.ffffff") + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000")),
            };
        }

        private static PropertyData[] ComputerSystem()
        {
            return new[]
            {
                new PropertyData("Name", CimType.String, false, Environment.MachineName),
                new PropertyData("Manufacturer", CimType.String, false, Read("/sys/class/dmi/id/sys_vendor")),
                new PropertyData("Model", CimType.String, false, Read("/sys/class/dmi/id/product_name")),
                new PropertyData("UserName", CimType.String, false, Environment.MachineName + "\\" + LoggedOnUser()),
                new PropertyData("NumberOfLogicalProcessors", CimType.UInt32, false, (uint)Environment.ProcessorCount),
                new PropertyData("TotalPhysicalMemory", CimType.UInt64, false, MemInfoKB("MemTotal") * 1024),
            };
        }

        // Win32_NetworkAdapter of one /sys/class/net interface; DeviceID first (rows are ordered by it)
        private static PropertyData[] NetworkAdapter(string dir)
        {
            string name = Path.GetFileName(dir);
            string index = Read(Path.Combine(dir, "ifindex"));
            string mac = Read(Path.Combine(dir, "address"))?.ToUpperInvariant();
            if (string.IsNullOrEmpty(mac) || mac.All(c => c == '0' || c == ':'))
                mac = null; // no hardware address (loopback, tunnels)

            // the PCI device behind the interface, if any: the nearest ancestor named like 0000:00:03.0
            string pci = null;
            if (Directory.Exists(Path.Combine(dir, "device")))
                for (string d = UnixPath.GetCompleteRealPath(Path.Combine(dir, "device")); d != null && pci == null; d = Path.GetDirectoryName(d))
                    if (Regex.IsMatch(Path.GetFileName(d), @"^[0-9a-f]{4,}:[0-9a-f]{2}:[0-9a-f]{2}\.[0-9a-f]$"))
                        pci = d;

            string pnp = "ROOT\\NET\\" + int.Parse(index).ToString("0000");
            string manufacturer = null;
            if (pci != null)
            {
                string Id(string file) => (Read(Path.Combine(pci, file)) ?? "").Replace("0x", "").ToUpperInvariant();
                pnp = $"PCI\\VEN_{Id("vendor")}&DEV_{Id("device")}&SUBSYS_{Id("subsystem_device")}{Id("subsystem_vendor")}&REV_{Id("revision")}\\{Path.GetFileName(pci).ToUpperInvariant()}";
                manufacturer = PciVendorName(Id("vendor"));
            }

            return new[]
            {
                new PropertyData("DeviceID", CimType.String, false, index),
                new PropertyData("Name", CimType.String, false, name),
                new PropertyData("NetConnectionID", CimType.String, false, name),
                new PropertyData("MACAddress", CimType.String, false, mac),
                new PropertyData("PNPDeviceID", CimType.String, false, pnp),
                new PropertyData("Manufacturer", CimType.String, false, manufacturer),
                new PropertyData("PhysicalAdapter", CimType.Boolean, false, pci != null),
                new PropertyData("NetEnabled", CimType.Boolean, false, Read(Path.Combine(dir, "operstate")) == "up"),
            };
        }

        // The vendor's name from the PCI ID list (pciutils / hwdata), where this machine has it
        private static string PciVendorName(string vendorId)
        {
            string ids = new[] { "/usr/share/misc/pci.ids", "/usr/share/hwdata/pci.ids" }.FirstOrDefault(File.Exists);
            if (ids == null)
                return null;

            string line = File.ReadLines(ids).FirstOrDefault(l => l.StartsWith(vendorId.ToLowerInvariant() + "  "));
            return line?.Substring(vendorId.Length + 2).Trim();
        }

        // The user of the first login session in utmp, else the user the process runs as
        private static string LoggedOnUser()
        {
            try
            {
                byte[] utmp = File.ReadAllBytes("/var/run/utmp");
                for (int i = 0; i + 384 <= utmp.Length; i += 384) // struct utmp: ut_type at 0, ut_user[32] at 44
                    if (BitConverter.ToInt16(utmp, i) == 7) // USER_PROCESS
                        return Encoding.ASCII.GetString(utmp, i + 44, 32).TrimEnd('\0');
            }
            catch (Exception) { }

            return Environment.UserName;
        }

        private static ulong MemInfoKB(string field)
        {
            Match m = Regex.Match(Read("/proc/meminfo") ?? "", "^" + field + @":\s*(\d+)", RegexOptions.Multiline);
            return m.Success ? ulong.Parse(m.Groups[1].Value) : 0;
        }

        private static string Read(string path)
        {
            try
            {
                return File.ReadAllText(path).Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
