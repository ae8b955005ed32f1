/*
 * Enumerates seventeen named sources, each with an explicit integer value from 0 to 16 in
 * declaration order.
 */
namespace SelbeRia
{
    /// <summary>
    /// Explicit values stay fixed if members are reordered or new ones are inserted.
    /// </summary>
    public enum LogSource
    {
        SettingsProvider = 0,
        AutorunsCollector = 1,
        EventLogCollector = 2,
        SysmonLogCollector = 3,
        InventoryCollector = 4,
        CleanupJobs = 5,
        InDepthAnalysis = 6,
        SecuritySoftware = 7,
        SigCheck = 8,
        UninstallJobs = 9,
        MacroInfoCollector = 10,
        ThorAnalysisCollector = 11,
        FileAnalysisCollector = 12,
        NetworkAdapterTrackingCollector = 13,
        SecurityControlCollector = 14,
        RemediationJobs = 15,
        GenericArtifactsCollector = 16,
    }
}
