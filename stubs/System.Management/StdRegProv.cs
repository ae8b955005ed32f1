// Stands in for WMI's StdRegProv registry provider (root\default): its methods that RegWMIHelper invokes do
// their work through Microsoft.Win32.Registry, with StdRegProv's parameter names, types and return values.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace System.Management
{
    internal static class StdRegProv
    {
        internal static List<PropertyData> InParameters(string className, string methodName)
        {
            if (!string.Equals(className, "StdRegProv", StringComparison.OrdinalIgnoreCase))
                return null;

            // hDefKey defaults to HKEY_LOCAL_MACHINE, as in StdRegProv
            var p = new List<PropertyData> { new PropertyData("hDefKey", CimType.UInt32, false, 0x80000002u), new PropertyData("sSubKeyName", CimType.String, false, null) };
            switch (methodName)
            {
                case "EnumKey":
                case "EnumValues":
                case "CreateKey":
                    break;
                case "GetStringValue":
                case "GetDWORDValue":
                case "GetBinaryValue":
                    p.Add(new PropertyData("sValueName", CimType.String, false, null));
                    break;
                case "SetStringValue":
                    p.Add(new PropertyData("sValueName", CimType.String, false, null));
                    p.Add(new PropertyData("sValue", CimType.String, false, null));
                    break;
                default:
                    return null;
            }
            return p;
        }

        // hDefKey 0x80000001 = HKEY_CURRENT_USER, 0x80000002 = HKEY_LOCAL_MACHINE: the same numbers as RegistryHive
        internal static List<PropertyData> Invoke(string method, ManagementBaseObject inp)
        {
            uint ret = 0;
            string[] names = null;
            int[] types = null;
            object value = null;
            string subKey = (string)inp["sSubKeyName"] ?? "";

            try
            {
                using (RegistryKey hive = RegistryKey.OpenBaseKey((RegistryHive)unchecked((int)Convert.ToUInt32(inp["hDefKey"])), RegistryView.Default))
                using (RegistryKey key = method == "CreateKey" ? hive.CreateSubKey(subKey) : hive.OpenSubKey(subKey, method == "SetStringValue"))
                {
                    string valueName = method.StartsWith("Get") || method == "SetStringValue" ? (string)inp["sValueName"] ?? "" : null;

                    if (key == null)
                        ret = 2; // key not found
                    else if (method == "EnumKey")
                        names = key.GetSubKeyNames();
                    else if (method == "EnumValues")
                    {
                        names = key.GetValueNames();
                        types = names.Select(n => (int)key.GetValueKind(n)).ToArray();
                    }
                    else if (method == "SetStringValue")
                        key.SetValue(valueName, (string)inp["sValue"] ?? "", RegistryValueKind.String);
                    else if (method != "CreateKey")
                    {
                        RegistryValueKind kind = method == "GetStringValue" ? RegistryValueKind.String : method == "GetDWORDValue" ? RegistryValueKind.DWord : RegistryValueKind.Binary;
                        object v = key.GetValue(valueName);
                        if (v == null)
                            ret = 1; // value not found
                        else if (key.GetValueKind(valueName) != kind)
                            ret = 2147749893; // WBEM_E_TYPE_MISMATCH
                        else
                            value = v is int i ? unchecked((uint)i) : v;
                    }
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException || e is Security.SecurityException)
            {
                ret = 5; // access denied
            }

            // StdRegProv gives no array (null) where a key holds no subkeys / values
            if (names != null && names.Length == 0)
                names = null;
            if (types != null && types.Length == 0)
                types = null;

            var outp = new List<PropertyData> { new PropertyData("ReturnValue", CimType.UInt32, false, ret) };
            switch (method)
            {
                case "EnumKey":
                    outp.Add(new PropertyData("sNames", CimType.String, true, names));
                    break;
                case "EnumValues":
                    outp.Add(new PropertyData("sNames", CimType.String, true, names));
                    outp.Add(new PropertyData("Types", CimType.SInt32, true, types));
                    break;
                case "GetStringValue":
                    outp.Add(new PropertyData("sValue", CimType.String, false, value));
                    break;
                case "GetDWORDValue":
                    outp.Add(new PropertyData("uValue", CimType.UInt32, false, value));
                    break;
                case "GetBinaryValue":
                    outp.Add(new PropertyData("uValue", CimType.UInt8, true, value));
                    break;
            }
            return outp;
        }
    }
}
