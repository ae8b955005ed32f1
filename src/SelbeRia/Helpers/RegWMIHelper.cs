/*
 * Reads and writes registry keys and values on the local machine through the WMI StdRegProv class
 * in the root\default namespace. Every method follows the same sequence: set impersonation,
 * connect a new scope, bind StdRegProv, fill the named method's input parameters, invoke it, then
 * read or check the output. No state is kept between calls, since each call opens its own scope,
 * so the methods can be called in any order. The readers fall back to an empty list, null or 0
 * when the scope is not connected or the expected output value is absent. The two writers throw
 * when the provider reports a nonzero ReturnValue.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace SelbeRia.Helpers
{
    public static class RegWMIHelper
    {
        /// <summary>
        /// Lists the names of the direct subkeys under path in the hive selected by root, using
        /// EnumKey. The `in` modifier only passes root as a read-only reference and changes nothing
        /// for the caller. The ReturnValue is not checked, so a missing key or a provider error
        /// gives an empty list rather than an exception.
        /// </summary>
        public static List<string> GetRegKeys(in uint root, string path)
        {
            List<string> result = new List<string>();
            ConnectionOptions connOptions = new ConnectionOptions();
            // Impersonate makes the provider act with the caller's Windows identity, so registry
            // access rights are those of the running user.
            connOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\ROOT\DEFAULT", connOptions);
            scope.Connect();

            // If the scope did not connect, every StdRegProv step is skipped and the empty result
            // is returned.
            if (scope.IsConnected)
            {
                var mPath = new ManagementPath("StdRegProv");
                using (var reg = new ManagementClass(scope, mPath, null))
                {
                    using (ManagementBaseObject inParams = reg.GetMethodParameters("EnumKey"))
                    {
                        // The indexer and SetPropertyValue, used by the other methods, set input
                        // parameters the same way.
                        inParams["hDefKey"] = root;
                        inParams["sSubKeyName"] = path;

                        using (var outParams = reg.InvokeMethod("EnumKey", inParams, null))
                        {
                            {
                                var sNames = outParams.Properties["sNames"].Value as string[];
                                // sNames is null when the key has no subkeys or the call failed,
                                // and it is left out of the result in that case.
                                if (sNames != null)
                                {
                                    foreach (string s in sNames)
                                    {
                                        result.Add(s);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads a REG_SZ value with GetStringValue and returns null when the scope is not
        /// connected, the value is absent or the output is not typed as a CIM string.
        /// </summary>
        public static string GetRegStringValue(uint root, string path, string valueName)
        {
            string result = null;
            ConnectionOptions connOptions = new ConnectionOptions();
            connOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\ROOT\DEFAULT", connOptions);
            scope.Connect();

            if (scope.IsConnected)
            {
                var mPath = new ManagementPath("StdRegProv");
                using (var reg = new ManagementClass(scope, mPath, null))
                {
                    using (ManagementBaseObject inParams = reg.GetMethodParameters("GetStringValue"))
                    {
                        inParams.SetPropertyValue("hDefKey", root);
                        inParams.SetPropertyValue("sSubKeyName", path);
                        inParams.SetPropertyValue("sValueName", valueName);

                        using (var outParams = reg.InvokeMethod("GetStringValue", inParams, null))
                        {
                            {
                                // The CimType check guards the `as string` conversion. A missing
                                // value leaves sValue null, so the result stays null.
                                if (outParams != null && outParams.Properties["sValue"].Value != null && outParams.Properties["sValue"].Type == CimType.String)
                                {
                                    result = outParams.Properties["sValue"].Value as string;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates keyPath under root with CreateKey and throws when the provider fails. Nothing
        /// happens when the scope is not connected.
        /// </summary>
        public static void CreateRegKey(uint root, string keyPath)
        {
            ConnectionOptions connOptions = new ConnectionOptions();
            connOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\ROOT\DEFAULT", connOptions);
            scope.Connect();

            if (scope.IsConnected)
            {
                var mPath = new ManagementPath("StdRegProv");
                using (var reg = new ManagementClass(scope, mPath, null))
                {
                    using (ManagementBaseObject inParams = reg.GetMethodParameters("CreateKey"))
                    {
                        inParams.SetPropertyValue("hDefKey", root);
                        inParams.SetPropertyValue("sSubKeyName", keyPath);

                        using (var outParams = reg.InvokeMethod("CreateKey", inParams, null))
                        {
                            // StdRegProv reports failure as a Win32 error code in ReturnValue
                            // rather than as an exception, so a nonzero code is turned into a
                            // Win32Exception carrying that code.
                            if (Convert.ToUInt32(outParams["ReturnValue"]) != 0)
                                throw new System.ComponentModel.Win32Exception(Convert.ToInt32(outParams["ReturnValue"]));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes value as a REG_SZ named valueName under path with SetStringValue, throwing a
        /// Win32Exception on a nonzero ReturnValue as CreateRegKey does.
        /// </summary>
        public static void SetRegStringValue(uint root, string path, string valueName, string value)
        {
            ConnectionOptions connOptions = new ConnectionOptions();
            connOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\ROOT\DEFAULT", connOptions);
            scope.Connect();

            if (scope.IsConnected)
            {
                var mPath = new ManagementPath("StdRegProv");
                using (var reg = new ManagementClass(scope, mPath, null))
                {
                    using (ManagementBaseObject inParams = reg.GetMethodParameters("SetStringValue"))
                    {
                        inParams.SetPropertyValue("hDefKey", root);
                        inParams.SetPropertyValue("sSubKeyName", path);
                        inParams.SetPropertyValue("sValueName", valueName);
                        inParams.SetPropertyValue("sValue", value);

                        using (var outParams = reg.InvokeMethod("SetStringValue", inParams, null))
                        {
                            if (Convert.ToUInt32(outParams["ReturnValue"]) != 0)
                                throw new System.ComponentModel.Win32Exception(Convert.ToInt32(outParams["ReturnValue"]));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a REG_DWORD with GetDWORDValue. The result is 0 when the value is missing, which
        /// cannot be told apart from a stored 0.
        /// </summary>
        public static long GetRegLongValue(uint root, string path, string valueName)
        {
            long result = 0;

            ConnectionOptions connOptions = new ConnectionOptions();
            connOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\ROOT\DEFAULT", connOptions);
            scope.Connect();

            if (scope.IsConnected)
            {
                var mPath = new ManagementPath("StdRegProv");
                using (var reg = new ManagementClass(scope, mPath, null))
                {
                    using (ManagementBaseObject inParams = reg.GetMethodParameters("GetDWORDValue"))
                    {
                        inParams.SetPropertyValue("hDefKey", root);
                        inParams.SetPropertyValue("sSubKeyName", path);
                        inParams.SetPropertyValue("sValueName", valueName);

                        using (var outParams = reg.InvokeMethod("GetDWORDValue", inParams, null))
                        {
                            {
                                // The boxed uValue must really be a UInt32 for the unboxing cast
                                // below to succeed, which is why its CIM type is checked first.
                                if (outParams != null && outParams.Properties["uValue"].Value != null && outParams.Properties["uValue"].Type == CimType.UInt32)
                                {
                                    // The unsigned value is widened to long, so the result is
                                    // never negative. For example, a stored 0xFFFFFFFF comes back
                                    // as 4294967295.
                                    result = (uint)outParams.Properties["uValue"].Value;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads a REG_BINARY value with GetBinaryValue and returns null unless the output is a
        /// non-null array of unsigned bytes.
        /// </summary>
        public static byte[] GetRegBytesValue(uint root, string path, string valueName)
        {
            byte[] result = null;

            ConnectionOptions connOptions = new ConnectionOptions();
            connOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\ROOT\DEFAULT", connOptions);
            scope.Connect();

            if (scope.IsConnected)
            {
                var mPath = new ManagementPath("StdRegProv");
                using (var reg = new ManagementClass(scope, mPath, null))
                {
                    using (ManagementBaseObject inParams = reg.GetMethodParameters("GetBinaryValue"))
                    {
                        inParams.SetPropertyValue("hDefKey", root);
                        inParams.SetPropertyValue("sSubKeyName", path);
                        inParams.SetPropertyValue("sValueName", valueName);

                        using (var outParams = reg.InvokeMethod("GetBinaryValue", inParams, null))
                        {
                            {
                                // All three checks (non-null, array, UInt8) must pass before the
                                // value is cast to byte[].
                                if (outParams != null && outParams.Properties["uValue"].Value != null && outParams.Properties["uValue"].IsArray && outParams.Properties["uValue"].Type == CimType.UInt8)
                                {
                                    result = (byte[])outParams.Properties["uValue"].Value;
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the names of the values stored directly in keyPath with EnumValues. The value
        /// types that the provider also returns are not read.
        /// </summary>
        public static List<string> GetRegKeyValueNames(uint root, string keyPath)
        {
            List<string> result = new List<string>();
            ConnectionOptions connOptions = new ConnectionOptions();
            connOptions.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\ROOT\DEFAULT", connOptions);
            scope.Connect();

            if (scope.IsConnected)
            {
                var mPath = new ManagementPath("StdRegProv");
                using (var reg = new ManagementClass(scope, mPath, null))
                {
                    using (ManagementBaseObject inParams = reg.GetMethodParameters("EnumValues"))
                    {
                        inParams.SetPropertyValue("hDefKey", root);
                        inParams.SetPropertyValue("sSubKeyName", keyPath);

                        using (var outParams = reg.InvokeMethod("EnumValues", inParams, null))
                        {
                            var sNames = outParams.Properties["sNames"].Value as string[];

                            {
                                // The list stays empty when the key has no values or the names
                                // array is absent or empty.
                                if (outParams != null && outParams.Properties["sNames"].IsArray && outParams.Properties["sNames"].Value != null && sNames != null && sNames.Length > 0)
                                {
                                    foreach (string s in sNames)
                                    {
                                        result.Add(s);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }
    }
}
