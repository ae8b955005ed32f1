using System;
using System.Threading;

namespace SelbeRia.Collections
{
    public class CleanupJobs
    {
        private Thread _thread;

        public CleanupJobs()
        {
            Console.WriteLine("CleanupJobs");
        }

        public void Collect()
        {
            _thread = new Thread(ThreadCollection);
            _thread.Name = "CleanupJobs";
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void ThreadCollection()
        {
            AVLog.Log(LogSource.CleanupJobs, "========= CleanupJobs ==========", false);

            try
            {
                string deviceid = SettingsProvider.GetDeviceGuid();

                AVLog.Log(LogSource.CleanupJobs, "deviceid: " + deviceid, false);

                if (string.IsNullOrEmpty(deviceid))
                {
                    AVLog.Log(LogSource.CleanupJobs, "Device guid is empty, no cleanup.", false);
                    return;
                }

                AVLog.Log(LogSource.CleanupJobs, "Deleting the folders the uninstall jobs left behind.", true);

                new UninstallJobs().UninstallRemainingJobs();
            }
            catch (Exception e)
            {
                AVLog.Log(LogSource.CleanupJobs, "CleanupJobs failed", false);
                AVLog.Log(LogSource.CleanupJobs, e.Message ?? "", false);
                AVLog.Log(LogSource.CleanupJobs, e.StackTrace ?? "", false);
            }

            AVLog.Log(LogSource.CleanupJobs, "CleanupJobs done", false);
        }
    }
}
