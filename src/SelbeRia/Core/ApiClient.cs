/*
 * Posts a JSON object to one fixed URL and packs the reply into an ApiResult. One static
 * HttpClient with a 60-second timeout is shared by every APIClient, and each call blocks until the
 * reply body is read. Any exception, including a timeout, gives an unsuccessful result whose Raw
 * holds the exception message, and that message is also logged.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace SelbeRia
{
    public interface IAPIClient
    {
        Task<ApiResult> Call(object request);
        string URL { get; }
    }
}

namespace SelbeRia
{
    public class ApiResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Filled only for a 2xx status, while Raw keeps the body either way.
        /// </summary>
        public string Result { get; set; }
        public string Raw { get; set; }
    }

    // Posts a JSON request to the backend and hands back its reply
    public class APIClient
    {
        static readonly HttpClient http = new HttpClient() { Timeout = System.TimeSpan.FromSeconds(60) };

        public APIClient(string url)
        {
            URL = url;
        }

        public string URL { get; }

        public ApiResult Call(Newtonsoft.Json.Linq.JObject request)
        {
            ApiResult result = new ApiResult();

            try
            {
                StringContent content = new StringContent(request.ToString(Formatting.None), System.Text.Encoding.UTF8);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                // Waits synchronously on the post, and the body is read inside the using block
                // before the response is disposed.
                using (HttpResponseMessage response = http.PostAsync(URL, content).GetAwaiter().GetResult())
                {
                    result.Raw = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    result.Success = response.IsSuccessStatusCode;
                    result.Result = result.Success ? result.Raw : null;
                }
            }
            catch (System.Exception ex)
            {
                result.Success = false;
                result.Raw = ex.Message;
                BackgroundLogging.BackgroundLogger.LogConditional("APIClient " + URL + ": " + ex.Message, false);
            }

            return result;
        }
    }
}
