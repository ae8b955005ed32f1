/*
 * Extension helpers that read typed values out of Newtonsoft JObjects and build or grow JArrays
 * without duplicates. Each getter looks up a property by name and, when it is missing, null or of
 * the wrong shape, returns a fallback (null, an empty collection, false or 0) rather than
 * throwing. The duplicate checks compare tokens by their compact JSON text, so AddIfNotContains is
 * a linear scan of the array on every insert.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
    public static class JSONExt
    {
        //Get a sub JObject from Pro[srtName] as input
        public static Newtonsoft.Json.Linq.JObject GetJObject(this Newtonsoft.Json.Linq.JObject jo, string propName)
        {
            // Stays null unless the property holds an object, so an array or scalar under this
            // name also yields null.
            Newtonsoft.Json.Linq.JObject retObj = null;
            Newtonsoft.Json.Linq.JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                Newtonsoft.Json.Linq.JObject temp_jo = jp.Value as Newtonsoft.Json.Linq.JObject;
                if(temp_jo!=null)
                    retObj=temp_jo;
            }
            return retObj;
        }

        /// <summary>
        /// Wraps any token sequence, e.g. the result of a LINQ query over another JArray, in a
        /// fresh JArray in enumeration order.
        /// </summary>
        public static Newtonsoft.Json.Linq.JArray ToJArray(this IEnumerable<Newtonsoft.Json.Linq.JToken> list)
        {
            Newtonsoft.Json.Linq.JArray jArr = new Newtonsoft.Json.Linq.JArray();
            foreach (var t in list)
            {
                jArr.Add(t);
            }

            return jArr;
        }

        /// <summary>
        /// The IQueryable overload is bound for queryable sources; enumerating it here runs the
        /// query.
        /// </summary>
        public static Newtonsoft.Json.Linq.JArray ToJArray(this IQueryable<Newtonsoft.Json.Linq.JToken> list)
        {
            Newtonsoft.Json.Linq.JArray jArr = new Newtonsoft.Json.Linq.JArray();
            foreach (var t in list)
            {
                jArr.Add(t);
            }

            return jArr;
        }

        //Get a sub JArray from Prop[srtName] as input
        public static Newtonsoft.Json.Linq.JArray GetJArray(this Newtonsoft.Json.Linq.JObject jo, string propName)
        {
            // Starts as a new empty array, so a missing or non-array property gives an array
            // detached from jo, while a present one is the live child and edits to it change jo.
            Newtonsoft.Json.Linq.JArray retArr = new Newtonsoft.Json.Linq.JArray();
            Newtonsoft.Json.Linq.JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                Newtonsoft.Json.Linq.JArray temp_ja = jp.Value as Newtonsoft.Json.Linq.JArray;
                if(temp_ja!=null)
                    retArr=temp_ja;
            }
            return retArr;
        }

        //Get a sub List<string> from Prop[srtName] as input
        public static List<string> GetStringList(this Newtonsoft.Json.Linq.JObject jo, string propName)
        {
            List<string> retList = new List<string>();
            Newtonsoft.Json.Linq.JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                Newtonsoft.Json.Linq.JArray ja = jp.Value as Newtonsoft.Json.Linq.JArray;

                if (ja != null)
                {
                    foreach (Newtonsoft.Json.Linq.JToken jt in ja)
                    {
                        // A string token yields its bare text; object or array elements yield
                        // their JSON text.
                        retList.Add(jt.ToString());
                    }
                }
            }
            return retList;
        }

        //Get bool value from the Prop
        public static bool GetBoolean(this Newtonsoft.Json.Linq.JObject jo, string propName)
        {
            bool ret = false;
            Newtonsoft.Json.Linq.JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                // Accepts "true" or "false" in any case, which covers the "True" text of a JSON
                // boolean; any other text leaves ret false.
                bool.TryParse(jp.Value.ToString(), out ret);
            }
            return ret;
        }

        //Get string value from Prop[srtName] as input
        public static string GetString(this Newtonsoft.Json.Linq.JObject jo, string propName)
        {
            string retString = null;
            Newtonsoft.Json.Linq.JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                // Non-string values come back as their text form, e.g. an object becomes its JSON.
                retString = jp.Value.ToString();
            }
            return retString;
        }

        //Get integer value from Prop[srtName] as input
        public static int GetInt(this Newtonsoft.Json.Linq.JObject jo, string propName)
        {
            int ret = 0;
            Newtonsoft.Json.Linq.JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                // Only whole-number text parses, so a value such as 3.5 or "abc" leaves ret at 0.
                int.TryParse(jp.Value.ToString(), out ret);
            }
            return ret;
        }

        //Get string value tor a given JToken
        public static string GetString(this Newtonsoft.Json.Linq.JToken j)
        {
            string retString = null;
            if (j!=null && j.Value<string>()!=null)
            {
                retString = j.Value<string>();
            }
            return retString;
        }

        //Check whether JArray has a given JOject by comparing their string forms
        public static bool CanAdd(this Newtonsoft.Json.Linq.JArray ja,Newtonsoft.Json.Linq.JObject jo)
        {
            // Text comparison is order sensitive: {"a":1,"b":2} and {"b":2,"a":1} count as
            // different, so both could be added.
            return !ja.Any(x => x.ToString(Newtonsoft.Json.Formatting.None) == jo.ToString(Newtonsoft.Json.Formatting.None));
        }

        //Remeber add someting if CanAdd is true
        public static void AddIfNotContains(this Newtonsoft.Json.Linq.JArray ja, Newtonsoft.Json.Linq.JObject jo)
        {
            if (CanAdd(ja, jo))
                ja.Add(jo);
        }

        /// <summary>
        /// Same text comparison for any token kind, e.g. adding the string "x" twice adds it once.
        /// </summary>
        public static bool CanAdd(this Newtonsoft.Json.Linq.JArray ja, Newtonsoft.Json.Linq.JToken jt)
        {
            return !ja.Any(x => x.ToString(Newtonsoft.Json.Formatting.None) == jt.ToString(Newtonsoft.Json.Formatting.None));
        }

        public static void AddIfNotContains(this Newtonsoft.Json.Linq.JArray ja, Newtonsoft.Json.Linq.JToken jt)
        {
            if (CanAdd(ja, jt))
                ja.Add(jt);
        }
    }
}
