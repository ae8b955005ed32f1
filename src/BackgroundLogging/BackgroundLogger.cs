/*
 * Gathers timestamped log lines from any thread into one shared buffer. A background thread
 * appends that buffer once a second to a per-day yyyy-MM-dd.log file in the agent log directory.
 * Before each flush the thread re-reads a debug marker file, and the flag it sets decides whether
 * debug-only lines are kept. Writers only append under lockObject, while WriteFile empties the
 * buffer under that same lock and does its file work outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
namespace BackgroundLogging {
	internal static class BackgroundLogger {
		private static object lockObject;
		private static string currentLogFileName;
		private static StringBuilder buffer;
		private static Thread flushThread;
        private static bool isDebug;
		/// <summary>
		/// Runs once before first use. It deletes files created more than two days ago, then starts
		/// the flush thread, which as a background thread does not keep the process alive.
		/// </summary>
		static BackgroundLogger() {
            PurgeOldLogs(AppPaths.PathProvider.agentLogPath());
            lockObject = new object();
            buffer = new StringBuilder();
            flushThread = new Thread(FlushLoop);
            flushThread.IsBackground = true;
            flushThread.Start();
		}
		private static void FlushLoop() {
			while(true) {
				try {
					RefreshDebugFlag();
					WriteFile();
				}
				catch {
				}
				Thread.Sleep(1000);
			}
		}
		public static void Write(string source, string message, bool onlyIfDebug) {
			// isDebug starts false and is set only by the flush loop, so debug-only lines written
			// before its first pass are dropped.
			if (onlyIfDebug && !isDebug) return;
			lock(lockObject) {
				string line = "[" + DateTime.Now.ToString("u") + "] ";
				if(source != null) {
					line = line + source + ": ";
				}
				line += message;
				buffer.AppendLine(line);
			}
		}
        public static void LogDebug(string source, string message) {
			Write(source, message, true);
		}
		public static void LogConditional(string message, bool onlyIfDebug) {
			Write(null, message, onlyIfDebug);
		}
		public static void Log(string source, string message, bool onlyIfDebug) {
			Write(source, message, onlyIfDebug);
		}
		public static void CLog(string source, string message, bool onlyIfDebug) {
			Write(source, message, onlyIfDebug);
		}
		/// <summary>
		/// Passes true, so this overload records nothing unless the debug marker is present.
		/// </summary>
		public static void Log(string message) {
			Write(null, message, true);
		}
		private static string GetLogFileName() {
			return DateTime.Now.ToString("yyyy-MM-dd") + ".log";
		}
		private static void RefreshDebugFlag() {
			bool debug = false;
			try {
				string debugPath = Path.Combine(AppPaths.PathProvider.GetDataDirectory(), "debug.aeit");
				// Debug mode needs debug.aeit in the data directory, and its trimmed text must
				// equal "debug" in any letter case; any read error leaves debug mode off.
				debug = File.Exists(debugPath) && File.ReadAllText(debugPath).Trim().ToLower() == "debug";
			}
			catch {
			}
			lock(lockObject) {
				isDebug = debug;
			}
		}
		private static void WriteFile() {
			string text = null;
			lock(lockObject) {
				text = buffer.ToString();
				buffer.Clear();
			}
			if(String.IsNullOrWhiteSpace(text)) return;
			string todayLog = GetLogFileName();
			List<string> keptNames = new List<string>();
			keptNames.Add(todayLog);
			// The loop makes one pass, so the kept list holds two names: today's and yesterday's.
			for(int i=0;i<1;i++) {
				int offset = -1 * (i + 1);
				keptNames.Add((DateTime.Now.AddDays(offset).ToString("yyyy-MM-dd") + ".log"));
			}
			// Deletion runs only on the first non-empty flush after the date changes. The first
			// flush after start just records the name.
			if(!String.IsNullOrEmpty(currentLogFileName) && currentLogFileName != todayLog) {
				DirectoryInfo logDir = new DirectoryInfo(AppPaths.PathProvider.agentLogPath());
				foreach(FileInfo file in logDir.GetFiles()) {
					if(!keptNames.Contains(file.Name)) {
						try {
							file.Delete();
						}
						catch {
						}
					}
				}
				currentLogFileName = todayLog;
			}
			else {
				currentLogFileName = todayLog;
			}
			string outputPath = Path.Combine(AppPaths.PathProvider.agentLogPath(), currentLogFileName);
			try {
				File.AppendAllText(outputPath, text);
			}
			catch {
			}
			keptNames.Clear();
			keptNames = null;
		}
		private static void PurgeOldLogs(string directory) {
			try {
				string[] files = Directory.GetFiles(directory);
				DateTime cutoff = DateTime.Now.AddDays(-2d);
				foreach(string path in files) {
					FileInfo file = new FileInfo(path);
					if(file.CreationTime < cutoff) file.Delete();
				}
			}
			catch(Exception) {
			}
		}
	}
}
