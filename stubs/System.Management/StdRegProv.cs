// Stands in for WMI's StdRegProv registry provider (root\default): its Get methods that MacroInfoCollector reaches
// through RegWMIHelper read through Microsoft.Win32.Registry, with StdRegProv's parameter names, types and return values.
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.Management
{
    internal static class StdRegProv
    {
        internal static List<PropertyData> InParameters(string className, string methodName)
        {
            if (!string.Equals(className, "StdRegProv", StringComparison.OrdinalIgnoreCase)
                || methodName != "GetStringValue" && methodName != "GetDWORDValue" && methodName != "GetBinaryValue")
                return null;

            // hDefKey defaults to HKEY_LOCAL_MACHINE, as in StdRegProv
            return new List<PropertyData>
            {
                new PropertyData("hDefKey", CimType.UInt32, false, 0x80000002u),
                new PropertyData("sSubKeyName", CimType.String, false, null),
                new PropertyData("sValueName", CimType.String, false, null),
            };
        }

        // hDefKey 0x80000001 = HKEY_CURRENT_USER, 0x80000002 = HKEY_LOCAL_MACHINE: the same numbers as RegistryHive
        internal static List<PropertyData> Invoke(string method, ManagementBaseObject inp)
        {
            uint ret = 0;
            object value = null;
            RegistryValueKind kind = method == "GetStringValue" ? RegistryValueKind.String : method == "GetDWORDValue" ? RegistryValueKind.DWord : RegistryValueKind.Binary;

            try
            {
                using (RegistryKey hive = RegistryKey.OpenBaseKey((RegistryHive)unchecked((int)Convert.ToUInt32(inp["hDefKey"])), RegistryView.Default))
                using (RegistryKey key = hive.OpenSubKey((string)inp["sSubKeyName"] ?? ""))
                {
                    string valueName = (string)inp["sValueName"] ?? "";
                    object v = key?.GetValue(valueName);

                    if (key == null)
                        ret = 2; // key not found
                    else if (v == null)
                        ret = 1; // value not found
                    else if (key.GetValueKind(valueName) != kind)
                        ret = 2147749893; // WBEM_E_TYPE_MISMATCH
                    else
                        value = v is int i ? unchecked((uint)i) : v;
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is Security.SecurityException)
            {
                ret = 5; // access denied
            }

            return new List<PropertyData>
            {
                new PropertyData("ReturnValue", CimType.UInt32, false, ret),
                kind == RegistryValueKind.String ? new PropertyData("sValue", CimType.String, false, value)
                    : kind == RegistryValueKind.DWord ? new PropertyData("uValue", CimType.UInt32, false, value)
                    : new PropertyData("uValue", CimType.UInt8, true, value),
            };
        }
    }
}
