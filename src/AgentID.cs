/*
 * Reads a version string once from a text file under the data directory, trims and lowercases it,
 * and falls back to a fixed default when the file is missing, unreadable or blank.
 */
using System;
using System.IO;
using AppPaths;

namespace SelbeRia
{
    public static class AgentID
    {
        private static string _cachedVersion = null;

        public static string Version
        {
            get { return GetVersion(); }
        }

        private static string GetVersion()
        {
            // After the first call the cache is never blank, so later calls skip the file read.
            if (string.IsNullOrWhiteSpace(_cachedVersion))
            {
                string appDir = PathProvider.GetDataDirectory();
                string versionFile = Path.Combine(appDir, "util\\version.txt");
                string version = null;
                try
                {
                    version = File.ReadAllText(versionFile);
                }
                catch { /* ignore, fall back to default */ }
                if (!string.IsNullOrWhiteSpace(version))
                {
                    // For example, a file holding " V3.1\r\n" yields "v3.1".
                    _cachedVersion = version.Trim().ToLower();
                }
                else
                {
                    _cachedVersion = "3.0";
                }
            }
            return _cachedVersion;
        }
    }
}
