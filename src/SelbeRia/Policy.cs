/*
 * Read-only view over a policy JObject; each property reads the wrapped object afresh, giving null
 * for missing keys.
 */
using System.Text;

namespace SelbeRia
{
    public class Policy
    {
        Newtonsoft.Json.Linq.JObject _j;
        public Policy(Newtonsoft.Json.Linq.JObject j)
        {
            _j = j;
        }

        public string Id { get { return _j.GetString("id"); } }
        public string Name { get { return _j.GetString("name"); } }
        public string Event { get { return _j.GetString("event"); } }
        public Newtonsoft.Json.Linq.JObject Config { get { return _j.GetJObject("conf"); } }
    }
}
