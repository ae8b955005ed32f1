using System;
using System.Collections.Generic;
using System.Linq;
using BackgroundLogging;

namespace SelbeRia
{
    /// <summary>
    /// Static class to manage data collection servers
    /// </summary>
    public static class DataCollectionServers
    {
        // Current server
        public static string CurrentServer = "";

        // All available servers (parsed from settings)
        public static List<string> AvailableServers = new List<string>();

        // Track when current server was changed (using nullable DateTime)
        public static DateTime? LastServerChangedTime = null;

        // Server check interval in minutes (default 60)
        public static int ServerCheckIntervalMinutes = 60;

        /// <summary>
        /// Changes the current server to the next available server in the list.
        /// </summary>
        public static void ChangeCurrentServer()
        {
            BackgroundLogger.LogConditional("SelbeRiaService:ChangeCurrentServer - Starting server change process", true);

            try
            {
                string availableServersStr = SettingsProvider.GetInstance().GetSetting("AvailableServers");

                if (!string.IsNullOrEmpty(availableServersStr))
                {
                    BackgroundLogger.LogConditional($"SelbeRiaService:ChangeCurrentServer - Found server list in settings: {availableServersStr}", true);

                    // Clear and rebuild the available servers list
                    AvailableServers.Clear();

                    // Put initial server as first item in the list
                    AvailableServers.Add(SettingsProvider.GetInstance().GetSetting("DefaultDeltaServer"));

                    // Add all parsed servers to the list
                    AvailableServers.AddRange(availableServersStr.Split(',').Where(x => !string.IsNullOrWhiteSpace(x)).Select(NormalizeServerUrl));
                    // When nothing is selected yet, the default at index 0 counts as current, so
                    // the first change moves to the first listed server.
                    CurrentServer = string.IsNullOrEmpty(CurrentServer) ? SettingsProvider.GetInstance().GetSetting("DefaultDeltaServer")
                                                                        : CurrentServer;
                    BackgroundLogger.LogConditional($"SelbeRiaService:ChangeCurrentServer - Parsed servers: {string.Join(", ", AvailableServers)}", false);

                    // Find current server in the list
                    int currentIndex = AvailableServers.FindIndex(x => x == CurrentServer);

                    // Start from current index, or go back to first one if current is last one or not found
                    if (currentIndex == -1 || currentIndex == AvailableServers.Count - 1)
                    {
                        // Matching is by exact string, so a current value that matches no entry
                        // restarts the search at the default server.
                        currentIndex = 0;
                    }

                    BackgroundLogger.LogConditional($"SelbeRiaService:ChangeCurrentServer - Starting search from server: {AvailableServers.ElementAt(currentIndex)}", false);

                    // iterate from currentIndex until the end of the list
                    for (int i = currentIndex; i < AvailableServers.Count; i++)
                    {
                        // The loop starts at the current entry itself, so that entry is skipped.
                        // With [D, A, B] and current A, B is chosen.
                        if (!CurrentServer.Equals(AvailableServers[i]) && !string.IsNullOrEmpty(AvailableServers[i]))
                        {
                            CurrentServer = AvailableServers[i];
                            CurrentServer = NormalizeServerUrl(CurrentServer);
                            // The time is set only when a different server was actually picked.
                            LastServerChangedTime = DateTime.Now;
                            break; // Found a server different from current, stop here
                        }
                    }

                    BackgroundLogger.LogConditional($"SelbeRiaService:ChangeCurrentServer - Changed current server to: {CurrentServer}", false);
                }
                else
                {
                    BackgroundLogger.LogConditional("SelbeRiaService:ChangeCurrentServer - AvailableServers setting is empty or null, skipping server change", false);
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed, and the list may already be cleared or partly rebuilt.
                BackgroundLogger.LogConditional("SelbeRiaService:ChangeCurrentServer - Error parsing available servers", false);
                BackgroundLogger.LogConditional($"SelbeRiaService:ChangeCurrentServer - Error message: {ex.Message}", false);
                BackgroundLogger.LogConditional($"SelbeRiaService:ChangeCurrentServer - Stack trace: {ex.StackTrace}", false);
            }
        }

        /// <summary>
        /// Normalizes a server URL by adding the default server's protocol if missing and its port and path if not specified
        /// </summary>
        /// <param name="serverUrl">The server URL to normalize</param>
        /// <returns>Normalized server URL</returns>
        private static string NormalizeServerUrl(string serverUrl)
        {
            string normalizedUrl = serverUrl.Trim();

            try
            {
                string[] defaultServerUrl = SettingsProvider.GetInstance().GetSetting("DefaultDeltaServer").Split('/');

                // Check if protocol is already specified
                if (!normalizedUrl.StartsWith("http"))
                {
                    // Any value starting with "http" counts as having a protocol, so "https"
                    // entries are kept as they are.
                    normalizedUrl = $"{defaultServerUrl[0]}//{normalizedUrl}";
                }

                // check if port is specified
                int hostStart = normalizedUrl.IndexOf("//");
                string hostPart = hostStart >= 0 ? normalizedUrl.Substring(hostStart + 2) : normalizedUrl;
                if (!hostPart.Contains(":"))
                {
                    normalizedUrl = $"{normalizedUrl}:{defaultServerUrl[2].Split(':')[1]}/{string.Join("/", defaultServerUrl.Skip(3))}";
                }
            }
            catch (Exception ex)
            {
                // Any failure returns the default server, so callers always get a non-empty URL
                // when that setting exists.
                normalizedUrl = SettingsProvider.GetInstance().GetSetting("DefaultDeltaServer");
                BackgroundLogger.LogConditional("SelbeRiaService:NormalizeServerUrl - Error normalizing server URL", false);
                BackgroundLogger.LogConditional($"SelbeRiaService:NormalizeServerUrl - Error message: {ex.Message}", false);
                BackgroundLogger.LogConditional($"SelbeRiaService - Stack trace: {ex.StackTrace}", false);
            }

            return normalizedUrl;
        }
    }
}
