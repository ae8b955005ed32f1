/*
 * Base for modules that each run one background pass. Start stores the API client and launches a
 * background thread that runs Collect, then ExecutePolicies. Each step's exceptions are logged and
 * swallowed separately, so a failed collection still lets policies run. Policies arrive as JSON
 * through UpdatePolicies, which swaps in a fresh list. GetPoliciesJArray reports the codes a
 * subclass registered, and GetGuid maps a string to a stable, case-insensitive identifier.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelbeRia.Modules
{
    public abstract class ModuleBase
    {
        APIClient apiClient;
        bool isRunning = false;

        Thread thread;
        int cycleInterval = 10000;

        /// <summary>
        /// Filled by subclasses; GetPoliciesJArray returns these codes, not the loaded policies.
        /// </summary>
        protected List<string> _policyCodes;
        protected Dictionary<string, Action<Policy>> _policyFuncs;
        /// <summary>
        /// Null until UpdatePolicies first runs.
        /// </summary>
        protected List<Policy> _policies;

        public ModuleBase()
        {
            _policyCodes = new List<string>();
            _policyFuncs = new Dictionary<string, Action<Policy>>();
        }

        protected abstract Task<object> Collect();
        protected abstract Task<object> ExecutePolicies();
        public abstract Task<object> Send();
        public abstract string ModuleId { get; }

        public void Start(APIClient apiclient)
        {
            ApiClient = apiclient;

            thread = new Thread(() =>
            {
                try
                {
                    Collect().GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    BackgroundLogging.BackgroundLogger.LogConditional(e.Message, false);
                    BackgroundLogging.BackgroundLogger.LogConditional(e.StackTrace, false);
                }

                try
                {
                    ExecutePolicies().GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    BackgroundLogging.BackgroundLogger.LogConditional(e.Message, false);
                    BackgroundLogging.BackgroundLogger.LogConditional(e.StackTrace, false);
                }

            });

            thread.IsBackground = true;
            isRunning = true;
            thread.Start();
        }

        public void Stop()
        {
            isRunning = false;
            try
            {
                if (thread != null)
                {
                    // Any exception from Abort is ignored by the empty catch below.
                    thread.Abort();
                }
            }
            catch (Exception)
            {
            }
        }

        protected APIClient ApiClient { get => apiClient; set => apiClient = value; }

        public void UpdatePolicies(JArray policyList)
        {
            List<Policy> policies = new List<Policy>();

            // Each element must be a JObject; any other token makes the cast throw, leaving
            // _policies unchanged.
            foreach(JObject policyJson in policyList)
            {
                Policy policy = new Policy(policyJson);
                policies.Add(policy);
            }

            _policies = policies;
        }

        public JArray GetPoliciesJArray()
        {
            JArray ret = new JArray();
            foreach (var v in _policyCodes)
            {
                ret.Add(v);
            }

            return ret;
        }

        public static string GetGuid(string v)
        {
            byte[] hash = null;
            using (MD5 md5 = MD5.Create())
            {
                // Lowercasing first makes "ABC" and "abc" produce the same GUID, and the 16-byte
                // MD5 digest exactly fills the Guid constructor.
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(v.ToLower()));
            };
            return (new Guid(hash)).ToString().ToLower();
        }
    }
}
