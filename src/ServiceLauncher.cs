namespace ServiceHost
{
    using System.Runtime.CompilerServices;
    using System.Runtime.Versioning;
    using System.Security.Cryptography;
    using System.ServiceProcess;
    using System.Threading;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    internal static class ServiceLauncher
    {
        public static string ServiceName;

        internal static void RunService(AutoResetEvent resetEvent)
        {
            ServiceBase.Run(new SelbeRia.SelbeRia(resetEvent) {
                ServiceName = ServiceName
            });
        }
    }
}
