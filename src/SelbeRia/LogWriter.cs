/*
 * Buffers timestamped messages for one named source and, on its own background thread, appends
 * them every two seconds to a daily file <source>-log-yyyy-MM-dd.txt. That file sits in a folder
 * of the same name under the agent log directory. Each loop pass first refreshes the debug flag
 * that Log checks, then hands the buffer to WriteFile. Old files are removed at construction by
 * creation age and at each day change by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SelbeRia
{
    public class LogWriter
    {
        StringBuilder log = new StringBuilder();
        object locker = new object();
        string sourceName;
        Thread flushThread = null;
        /// <summary>
        /// A null sourceName makes Path.Combine throw, so construction fails before the thread
        /// starts. A folder that cannot be created is ignored here, and later appends to it fail
        /// without notice.
        /// </summary>
        public LogWriter(string sourceName)
        {
            this.sourceName = sourceName;
            log = new StringBuilder();
            string logsBaseDir = Path.Combine(AppPaths.PathProvider.agentLogPath(), this.sourceName);
            if (!Directory.Exists(logsBaseDir))
            {
                try
                {
                    Directory.CreateDirectory(logsBaseDir);
                }
                catch
                {
                }
            }
            PurgeOldLogs(logsBaseDir);
            flushThread = new Thread(flush);
            flushThread.IsBackground = true;
            flushThread.Name = "LogWriter - " + sourceName;
            flushThread.Start();

        }

        //The backgroud method that will be invoked to flush the log to disk every 2 second
        volatile bool isDebug=false;
        /// <summary>
        /// Holds the name of the file the last non-empty flush wrote to. It is null until then,
        /// which stops the first flush from deleting anything.
        /// </summary>
        string latestLogFileName=null;
        void flush()
        {
            while (true)
            {
                try
                {
                    isDebug = IsDebug();
                    WriteFile();
                }
                catch
                {
                }
                Thread.Sleep(2000);
            }
        }


        void WriteFile()
        {
            string temp=null;
            lock (locker)
            {
                // Taking and clearing the text under the lock keeps Log blocked only for the copy.
                // If the append below fails, this batch is lost.
                temp = log.ToString();
                log.Clear();
            }
            if (String.IsNullOrWhiteSpace(temp))
                return;


            string todayLog = getLogFileName();
            List<string> fileNames = new List<string>();

            fileNames.Add(todayLog);
            for (int i = 0; i < 6; i++) //Last 7 days logs are kept. Rest will be deleted.
            {
                int offset = -1 * (i + 1);
                fileNames.Add(sourceName +"-log-" + DateTime.Now.AddDays(offset).ToString("yyyy-MM-dd") + ".txt");
            }

            if ((!String.IsNullOrEmpty(latestLogFileName)) && latestLogFileName != todayLog) //We are at the boundary of new day. We need to clear the old logs and start with todays log file.
            {
                DirectoryInfo logDir = new DirectoryInfo(Path.Combine(AppPaths.PathProvider.agentLogPath(), this.sourceName));
                foreach (FileInfo f in logDir.GetFiles())
                {
                    // Any file in the folder whose name is not one of the seven kept names is
                    // deleted, including files this writer did not make; a delete that fails is
                    // skipped.
                    if (!fileNames.Contains(f.Name))
                    {
                        try
                        {
                            f.Delete();
                        }
                        catch
                        {
                        }
                    }
                }
                latestLogFileName = todayLog;
            }
            else
            {
                latestLogFileName = todayLog;
            }

            //Writing Logs 
            string outputLogFileName = Path.Combine(Path.Combine(AppPaths.PathProvider.agentLogPath(), this.sourceName), latestLogFileName);
            try
            {
                File.AppendAllText(outputLogFileName, temp);
            }
            catch
            {

            }


            fileNames.Clear();
            fileNames = null;

        }

        void PurgeOldLogs(string logsBaseDir)
        {
            try
            {
                string[] fileEntries = Directory.GetFiles(logsBaseDir);
                // Age is judged by creation time, not by the date in the name. Any listing or
                // delete error ends the whole purge quietly.
                DateTime cutoffDate = DateTime.Now.AddDays(-7);
                foreach (string fileName in fileEntries)
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                    if (fileInfo.CreationTime < cutoffDate)
                        fileInfo.Delete();
                }
            }
            catch (System.Exception)
            {
            }
        }


        string getLogFileName()
        {
            return this.sourceName + "-log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
        }

        public void Log(string message,bool onlyIfDebug)
        {
            // isDebug starts false and only the flush thread sets it, so debug-only messages from
            // before its first pass are dropped.
            if(onlyIfDebug && !isDebug)
                return;
            
            // The line is built outside the lock and only the append is serialized. Lines from
            // concurrent callers stay whole but follow lock order rather than timestamp order.
            string newLine = "[" + DateTime.Now.ToString("u") + "] ";

            if (sourceName != null)
            {
                newLine += sourceName + ": ";
            }

            newLine = newLine + message;

            lock (locker)
            {
                log.AppendLine(newLine);
            }

        }

        bool IsDebug()
        {
            bool retVal=false;
            try
            {
                bool isAttached = Debugger.IsAttached;
                // Unlike BackgroundLogger, this looks for the marker beside the running
                // executable, and an attached debugger alone turns debug mode on.
                string debugPath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "debug.aeit");
                retVal = isAttached || (File.Exists(debugPath) && File.ReadAllText(debugPath).Trim().ToLower() == "debug");
            }
            catch
            { 
            }
            return retVal;

        }
    }
}
