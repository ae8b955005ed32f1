using System.ServiceProcess;
using System.Threading;

namespace SelbeRia
{
    // The Windows service that ServiceLauncher runs: starts the Scheduler and stops it
    public class SelbeRia : ServiceBase
    {
        public static SelbeRia Instance { get; private set; }

        private readonly AutoResetEvent waiter;
        private Scheduler scheduler;

        public SelbeRia(AutoResetEvent waiter)
        {
            this.waiter = waiter;
            Instance = this;
        }

        protected override void OnStart(string[] args)
        {
            scheduler = new Scheduler(waiter, false);
            scheduler.Start();
        }

        protected override void OnStop()
        {
            scheduler?.Stop();
        }
    }
}
