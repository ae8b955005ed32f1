using System.Threading;

namespace ServiceHost
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceLauncher.ServiceName = "SelbeRia";
            ServiceLauncher.RunService(new AutoResetEvent(false));
        }
    }
}
