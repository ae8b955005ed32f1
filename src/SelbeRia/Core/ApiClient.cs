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
