using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace SelbeRia
{
    public class Suppressor
    {
        #region Instance variables

        private JObject _Cache = null;
        private int _Seconds = 24 * 60 * 60;
        private string _CachePath = null;
        private object _Sync = new object();

        #endregion

        #region Constructors

        public Suppressor(string cachePath)
        {
            this._CachePath = cachePath;

            if (File.Exists(this._CachePath))
            {
                string s = File.ReadAllText(this._CachePath);

                if (!String.IsNullOrWhiteSpace(s))
                {
                    try
                    {
                        this._Cache = JObject.Parse(s);
                    }
                    catch { }
                }
            }

            if (this._Cache == null)
            {
                this._Cache = new JObject();
            }
        }

        #endregion

        #region Methods

        public void AddValue(string id, string valueString)
        {
            lock (this._Sync)
            {
                string encValueString = Convert.ToBase64String(Encoding.UTF8.GetBytes(valueString));
                JProperty idGroupP = this._Cache.Property(id);
                JObject idGroup = null;

                if (idGroupP == null)
                {
                    idGroup = new JObject();
                    this._Cache.Add(id, idGroup);
                }
                else
                {
                    idGroup = idGroupP.Value as JObject;
                }

                JProperty valueGroupP = idGroup.Property(encValueString);
                JObject valueGroup = null;

                if (valueGroupP == null)
                {
                    valueGroup = new JObject();
                    valueGroup.Add("Created", this.addSecondsToCurrentMillis());
                    valueGroup.Add("Used", false);
                    idGroup.Add(encValueString, valueGroup);

                    this.saveCache();
                }
                else
                {
                    valueGroup = valueGroupP.Value as JObject;
                    long created = (long)valueGroup.Property("Created").Value;

                    // update created if old
                    if (this.getCurrentTimeMillis() > created)
                    {
                        valueGroup.Property("Created").Value = this.addSecondsToCurrentMillis();
                        valueGroup.Property("Used").Value = false;

                        this.saveCache();
                    }
                }
            }
        }

        public List<string> GetValues(string id)
        {
            lock (this._Sync)
            {
                List<string> values = new List<string>();
                this.getCurrentTimeMillis();
                JProperty idGroupP = this._Cache.Property(id);

                if (idGroupP != null)
                {
                    foreach (JProperty prop in ((JObject)idGroupP.Value).Properties())
                    {
                        JProperty p = ((JObject)prop.Value).Property("Used");

                        if (p != null && p.Value != null && !(bool)p.Value)
                        {
                            values.Add(Encoding.UTF8.GetString(Convert.FromBase64String(prop.Name)));
                        }
                    }
                }

                return values;
            }
        }

        public void SetUsed(string id, string valueString)
        {
            lock (this._Sync)
            {
                string encValueString = Convert.ToBase64String(Encoding.UTF8.GetBytes(valueString));
                JProperty idGroupP = this._Cache.Property(id);

                if (idGroupP != null)
                {
                    foreach (JProperty prop in ((JObject)idGroupP.Value).Properties())
                    {
                        if (prop.Name == encValueString)
                        {
                            ((JObject)prop.Value)["Used"] = true;

                            this.saveCache();
                        }
                    }
                }
            }
        }

        public bool RemoveValue(string id, string valueString)
        {
            lock (this._Sync)
            {
                string encValueString = Convert.ToBase64String(Encoding.UTF8.GetBytes(valueString));
                bool anyDeleted = false;
                List<string> todelete = new List<string>();
                long now = this.getCurrentTimeMillis();
                JProperty idGroupP = this._Cache.Property(id);
                JObject idGroup = null;

                if (idGroupP != null)
                {
                    idGroup = idGroupP.Value as JObject;

                    foreach (JProperty prop in idGroup.Properties())
                    {
                        if (prop.Name == encValueString)
                        {
                            JProperty p = ((JObject)prop.Value).Property("Used");
                            long valueCreated = long.Parse(((JObject)prop.Value).Property("Created").Value.ToString());

                            if (p != null && p.Value != null && (bool)p.Value && now > valueCreated)
                            {
                                todelete.Add(prop.Name);
                                anyDeleted = true;
                            }
                        }
                    }
                }
                
                if (anyDeleted)
                {
                    foreach (string s in todelete)
                    {
                        idGroup.Remove(s);
                    }

                    this.saveCache();
                }

                return anyDeleted;
            }
        }

        private void saveCache()
        {
            File.WriteAllText(this._CachePath, this._Cache.ToString(Formatting.None));
        }

        private long addSecondsToCurrentMillis()
        {
            return this.getCurrentTimeMillis() + this._Seconds * 1000L;
        }

        private long getCurrentTimeMillis()
        {
            return (long)(DateTime.Now - new DateTime(1971, 1, 1)).TotalMilliseconds;
        }

        #endregion

        #region Properties

        public int Seconds { get { return this._Seconds; } set { this._Seconds = value; } }

        #endregion
    }
}
