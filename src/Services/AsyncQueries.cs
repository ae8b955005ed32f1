using System;
using System.Threading.Tasks;
using SelbeRia;
using SelbeRia.Modules;

namespace Services
{
    public static class AsyncQueries
    {
        public static Task<string> GetUserName()
        {
            return Task.Run(() => DeviceInfo.GetUserLogin() ?? Environment.UserName);
        }

        public static Task<string> GetExternalIP()
        {
            return Task.Run(() => ExternalIP.Value);
        }

        // The process and the certificate signer that the backend flags as malicious, from the settings it sends
        public static Task<string> GetMaliciousProcess()
        {
            return Task.Run(() => SettingsProvider.GetInstance().GetSetting("MaliciousProcess"));
        }

        public static Task<string> GetMaliciousCertificateSigner()
        {
            return Task.Run(() => SettingsProvider.GetInstance().GetSetting("MaliciousCertificateSigner"));
        }
    }
}
