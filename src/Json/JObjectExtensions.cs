using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Json
{
    internal static class JObjectExtensions
    {
        /// <summary>
        /// Returns the first string value found under key, here or in nested objects. Returns null
        /// when the key is missing, the value is not a string, or it is blank.
        /// </summary>
        public static string FindStringValue(this JObject jObject, string key)
        {
            string result = null;

            try
            {
                JToken jToken = FindToken(jObject, key);

                string inputStr = null;

                if (jToken != null && jToken.Type == JTokenType.String)
                {
                    inputStr = jToken.ToString();
                }

                if (!TextNormalization.TextNormalizer.IsBlank(inputStr))
                {
                    result = inputStr;
                }
            }
            catch { }

            return result;
        }

        public static JObject FindObject(this JObject jObject, string key)
        {
            return FindNestedObject(jObject, key);
        }

        /// <summary>
        /// A direct property wins over nested ones. Nested objects are searched depth-first in
        /// property order, and the search stops at the first hit. Array contents are never
        /// searched.
        /// </summary>
        private static JToken FindToken(JObject jObject, string key)
        {
            JToken jToken = jObject.Properties().FirstOrDefault(x => x.Name == key)?.Value;

            if (jToken == null)
            {
                foreach (JProperty item in jObject.Properties())
                {
                    if (item.Value is JObject)
                    {
                        jToken = FindToken((JObject)item.Value, key);

                        if (jToken != null)
                        {
                            break;
                        }
                    }
                }
            }

            return jToken;
        }

        /// <summary>
        /// Unlike FindToken, a direct property with this key that is not an object stops the search
        /// and yields null instead of descending.
        /// </summary>
        private static JObject FindNestedObject(JObject jObject, string key)
        {
            JToken jToken = jObject.Properties().FirstOrDefault(x => x.Name == key)?.Value;

            if (jToken != null && jToken.Type == JTokenType.Object)
            {
                return (JObject)jToken;
            }

            if (jToken == null)
            {
                foreach (JProperty item in jObject.Properties())
                {
                    if (item.Value is JObject)
                    {
                        jToken = FindNestedObject((JObject)item.Value, key);

                        if (jToken != null)
                        {
                            break;
                        }
                    }
                }
            }

            return jToken as JObject;
        }
    }
}
