using System;
using System.Diagnostics;
using System.IO;

namespace AppPaths
{
    // The folders the agent works in: the data folder is the program's folder until Scheduler sets it
    public static class PathProvider
    {
        static string dataDirectory;
        static string logDirectory;
        static string configDirectory;

        public static string GetDataDirectory()
        {
            return dataDirectory ?? Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        }

        public static void SetDataDirectory(string path)
        {
            dataDirectory = path;
        }

        public static string GetUpdateDirectory()
        {
            return Path.Combine(GetDataDirectory(), "update");
        }

        public static string GetLogDirectory()
        {
            return logDirectory ?? Path.Combine(GetDataDirectory(), "logs");
        }

        public static void SetLogDirectory(string path)
        {
            logDirectory = path;
        }

        public static string agentLogPath()
        {
            return GetLogDirectory();
        }

        public static string GetConfigDirectory()
        {
            return configDirectory ?? Path.Combine(GetDataDirectory(), "config");
        }

        public static void SetConfigDirectory(string path)
        {
            configDirectory = path;
        }

        // Removes the files left pending in the update folder's data folder at the end of a cycle
        public static void ClearPendingFiles()
        {
            string pending = Path.Combine(GetUpdateDirectory(), "data");
            if (!Directory.Exists(pending))
                return;

            foreach (string file in Directory.GetFiles(pending))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    BackgroundLogging.BackgroundLogger.LogConditional("ClearPendingFiles: " + file + ": " + ex.Message, false);
                }
            }
        }
    }
}
