/*
 * Routes messages from named service tasks to one LogWriter each, so every task gets its own
 * subfolder of the agent log directory and its own flush thread. The static constructor first maps
 * each LogSource value to a folder name, then builds the 17 writers from that map. A value must
 * therefore be in logDict before its writer is created. After that the dictionaries are only read,
 * and Log just looks up the writer and forwards the message.
 */
using System.Collections.Generic;

namespace SelbeRia
{
    // AVLog is a helper class to log different service tasks, each task into its own log folder
    public static class AVLog
    {
        /// <summary>
        /// Holds the folder and file-name prefix for each source; the writer for a source takes its
        /// string from here.
        /// </summary>
        static  Dictionary<LogSource, string> logDict=new Dictionary<LogSource, string>();
        /// <summary>
        /// Holds one writer per source, filled once in the static constructor; Log reads it without
        /// locking.
        /// </summary>
        static Dictionary<LogSource, LogWriter> lwDict=new Dictionary<LogSource, LogWriter>();
        /// <summary>
        /// Any exception here, such as a repeated key passed to Add, surfaces as a
        /// TypeInitializationException and leaves AVLog unusable for the rest of the process.
        /// </summary>
        static AVLog()
        {

		    logDict.Add(LogSource.SettingsProvider,"SettingsProvider");
            logDict.Add(LogSource.AutorunsCollector,"AutorunsCollector");
            logDict.Add(LogSource.EventLogCollector,"EventLogCollector");
            logDict.Add(LogSource.SysmonLogCollector,"SysmonLogCollector");
            logDict.Add(LogSource.InventoryCollector,"InventoryCollector");
            logDict.Add(LogSource.CleanupJobs,"CleanupJobs");
            logDict.Add(LogSource.InDepthAnalysis ,"InDepthAnalysis");
            logDict.Add(LogSource.SecuritySoftware ,"SecuritySoftware");
            logDict.Add(LogSource.SigCheck,"SigCheck");
            logDict.Add(LogSource.UninstallJobs,"UninstallJobs");
            logDict.Add(LogSource.MacroInfoCollector,"MacroInfoCollector");
            logDict.Add(LogSource.ThorAnalysisCollector,"ThorAnalysisCollector");
        	logDict.Add(LogSource.FileAnalysisCollector,"FileAnalysisCollector");
	        logDict.Add(LogSource.NetworkAdapterTrackingCollector,"NetworkAdapterTrackingCollector");
	        logDict.Add(LogSource.SecurityControlCollector,"SecurityControlCollector");
		    logDict.Add(LogSource.RemediationJobs,"RemediationJobs");
		    logDict.Add(LogSource.GenericArtifactsCollector,"GenericArtifactsCollector");


            // Each writer creation is preceded by a 50 ms sleep, so with 17 writers the first use
            // of AVLog blocks for at least 850 ms.
            System.Threading.Thread.Sleep(50);
  	        // Constructing a LogWriter creates the source's folder, deletes files there created
  	        // more than seven days ago and starts the writer's thread.
  	        lwDict.Add(LogSource.SettingsProvider,new LogWriter(logDict[LogSource.SettingsProvider ]));
            
            System.Threading.Thread.Sleep(50);
            lwDict.Add(LogSource.AutorunsCollector,new LogWriter(logDict[LogSource.AutorunsCollector ]));

            System.Threading.Thread.Sleep(50);
            lwDict.Add(LogSource.EventLogCollector,new LogWriter(logDict[LogSource.EventLogCollector]));
            
            System.Threading.Thread.Sleep(50);
            lwDict.Add(LogSource.SysmonLogCollector ,new LogWriter(logDict[LogSource.SysmonLogCollector ]));

            System.Threading.Thread.Sleep(50);
			lwDict.Add(LogSource.InventoryCollector ,new LogWriter(logDict[LogSource.InventoryCollector ]));

            System.Threading.Thread.Sleep(50);
			lwDict.Add(LogSource.CleanupJobs,new LogWriter(logDict[LogSource.CleanupJobs ]));
            
            System.Threading.Thread.Sleep(50);
            lwDict.Add(LogSource.InDepthAnalysis ,new LogWriter(logDict[LogSource.InDepthAnalysis ]));

            System.Threading.Thread.Sleep(50);
            lwDict.Add(LogSource.SecuritySoftware,new LogWriter(logDict[LogSource.SecuritySoftware ]));

            System.Threading.Thread.Sleep(50);
            lwDict.Add(LogSource.SigCheck ,new LogWriter(logDict[LogSource.SigCheck ]));

            System.Threading.Thread.Sleep(50);
			lwDict.Add(LogSource.UninstallJobs,new LogWriter(logDict[LogSource.UninstallJobs ]));
            
            System.Threading.Thread.Sleep(50);
            lwDict.Add(LogSource.MacroInfoCollector ,new LogWriter(logDict[LogSource.MacroInfoCollector ]));
            
            System.Threading.Thread.Sleep(50);
            lwDict.Add(LogSource.ThorAnalysisCollector ,new LogWriter(logDict[LogSource.ThorAnalysisCollector ]));

            System.Threading.Thread.Sleep(50);
    		lwDict.Add(LogSource.FileAnalysisCollector,new LogWriter(logDict[LogSource.FileAnalysisCollector ]));

            System.Threading.Thread.Sleep(50);
            lwDict.Add(LogSource.NetworkAdapterTrackingCollector ,new LogWriter(logDict[LogSource.NetworkAdapterTrackingCollector ]));
    
            System.Threading.Thread.Sleep(50);
            lwDict.Add(LogSource.SecurityControlCollector ,new LogWriter(logDict[LogSource.SecurityControlCollector ]));
	
            System.Threading.Thread.Sleep(50);
	        lwDict.Add(LogSource.RemediationJobs ,new LogWriter(logDict[LogSource.RemediationJobs ]));

            System.Threading.Thread.Sleep(50);
	        lwDict.Add(LogSource.GenericArtifactsCollector ,new LogWriter(logDict[LogSource.GenericArtifactsCollector]));


        }
        /// <summary>
        /// The third argument reaches LogWriter.Log as its onlyIfDebug flag: true keeps the message
        /// only in debug mode, and false always records it. A source with no writer throws
        /// KeyNotFoundException.
        /// </summary>
        public static void Log(LogSource source, string message,bool showOnConsole)
        {
            lwDict[source].Log(message, showOnConsole);
        }
        /// <summary>
        /// Passes true, so these messages are written only while the writer sees debug mode.
        /// </summary>
        public static void Log(LogSource source, string message)
        {
            lwDict[source].Log(message,true);
        }
    }
}
