using System;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
    // The address the backend sees this machine come from, asked of its address lookup
    public static class ExternalIP
    {
        public static string Value
        {
            get
            {
                try
                {
                    ApiResult result = new APIClient(SettingsProvider.GetInstance().GetSetting("ExternalIPUrl")).Call(new JObject());
                    return result.Success ? result.Result?.Trim() : null;
                }
                catch (Exception ex)
                {
                    BackgroundLogging.BackgroundLogger.LogConditional("ExternalIP: " + ex.Message, false);
                    return null;
                }
            }
        }
    }
}
