namespace TextExtensions
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.IO.Compression;
    using System.Management;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.Versioning;
    using System.ServiceProcess;
    using System.Text.RegularExpressions;

    internal static class StringJsonExtensions
    {
        public static bool MatchesWildcard(this string value, string wildcard)
        {
            string pattern = "^" + Regex.Escape(wildcard).Replace("_", ".").Replace("%", @"(.*)") + "$";
            return Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase);
        }

        public static JArray ToJArray(this string[] values)
        {
            if ((values == null) || (values.Length == 0))
            {
                return new JArray();
            }
            JArray jarray = new JArray();
            foreach (string str in values)
            {
                jarray.Add(str);
            }
            return jarray;
        }
    }
}
