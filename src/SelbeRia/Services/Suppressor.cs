/*
 * Persists a per-id set of string values in a JSON file so that a repeated value is reported only
 * once per suppression window. Each value is stored under its id, keyed by the Base64 of its UTF-8
 * bytes, with an entry holding an expiry time in milliseconds and a used flag. AddValue creates an
 * entry as unused, or re-arms it as unused after expiry. GetValues returns the unused entries,
 * SetUsed flags one, and RemoveValue deletes it once it is both used and expired. Every public
 * method runs under one lock, and each change rewrites the whole file.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SelbeRia
{
    public class Suppressor
    {
        private JObject jo;
        private string path;

        /// <summary>
        /// Suppression window length in seconds, one day by default. A change only affects entries
        /// created or re-armed after it.
        /// </summary>
        private int _seconds = 3600 * 24;
        public int Seconds
        {
            get { return _seconds; }
            set { _seconds = value; }
        }

        private object sync = new object();

        public Suppressor(string cachePath)
        {
            path = cachePath;
            // A missing, blank or unparseable cache file starts an empty store instead of failing.
            if (File.Exists(path))
            {
                string st = File.ReadAllText(path);
                if (!string.IsNullOrWhiteSpace(st))
                {
                    try
                    {
                        jo = JObject.Parse(st);
                    }
                    catch { }
                }
            }
            if (jo == null)
                jo = new JObject();
        }

        /// <summary>
        /// Add value to event.
        /// </summary>
        /// <param name="id">Event id</param>
        /// <param name="valueString">Value to add</param>
        public void AddValue(string id, string valueString)
        {
            lock (sync)
            {
                // Values are stored as Base64 of their UTF-8 bytes so any text, including JSON,
                // can be a property name. The other methods re-encode the same way to find the
                // entry.
                var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(valueString));
                JProperty idProperty = jo.Property(id);
                JObject idCategory = null;
                if (idProperty == null)
                {
                    idCategory = new JObject();
                    jo.Add(id, idCategory);
                }
                else
                {
                    idCategory = idProperty.Value as JObject;
                }
                JProperty itemProperty = idCategory.Property(base64);
                JObject itemInfo = null;
                if (itemProperty == null)
                {
                    itemInfo = new JObject();
                    itemInfo.Add("time", GetSuppressTime());
                    itemInfo.Add("used", false);
                    idCategory.Add(base64, itemInfo);
                    Save();
                }
                else
                {
                    // An existing entry is left alone until its expiry passes; after that it gets
                    // a new expiry and used is reset to false. E.g. with the default window, a
                    // value added again 10 hours later keeps its state and expiry, while one added
                    // 25 hours later is unused again.
                    itemInfo = itemProperty.Value as JObject;
                    long ms = (long)itemInfo.Property("time").Value;
                    long now = GetMSTime();
                    if (now > ms)
                    {
                        itemInfo.Property("time").Value = GetSuppressTime();
                        itemInfo.Property("used").Value = false;
                        Save();
                    }
                }
            }
        }

        /// <summary>
        /// All current values by id.
        /// </summary>
        /// <param name="id">Event id.</param>
        /// <returns>All values</returns>
        public List<string> GetValues(string id)
        {
            lock (sync)
            {
                List<string> res = new List<string>();
                long now = GetMSTime();
                JProperty idProperty = jo.Property(id);
                JObject idCategory = null;
                if (idProperty != null)
                {
                    idCategory = idProperty.Value as JObject;
                    foreach (var prop in idCategory.Properties())
                    {
                        JObject itemInfo = prop.Value as JObject;

                        var usedToken = itemInfo.Property("used");
                        if (usedToken != null)
                        {
                            // Only entries whose used flag is explicitly false are returned,
                            // decoded back to the original text. Entries lacking a used flag are
                            // skipped.
                            if (usedToken.Value != null && !(bool)usedToken.Value)
                            {
                                res.Add(Encoding.UTF8.GetString(Convert.FromBase64String(prop.Name)));
                            }
                        }
                    }
                }
                return res;
            }
        }


        /// <summary>
        /// Mark value as used.
        /// </summary>
        /// <param name="id">Event id</param>
        /// <param name="valueString">Value</param>
        public void SetUsed(string id, string valueString)
        {
            lock (sync)
            {
                var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(valueString));
                JProperty idProperty = jo.Property(id);
                JObject idCategory = null;
                
                if (idProperty != null)
                {
                    idCategory = idProperty.Value as JObject;
                    // Property names are unique within an id, so at most one entry matches and
                    // Save runs at most once.
                    foreach (var prop in idCategory.Properties())
                    {
                        if (prop.Name == base64)
                        {
                            JObject itemInfo = prop.Value as JObject;
                            itemInfo["used"] = true;
                            Save();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Remove value from event.
        /// </summary>
        /// <param name="id">Event id</param>
        /// <param name="valueString">Value</param>
        public bool RemoveValue(string id, string valueString)
        {
            lock (sync)
            {
                var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(valueString));
                bool haveToRemove = false;
                List<string> removeItems = new List<string>();
                long now = GetMSTime();
                JProperty idProperty = jo.Property(id);
                JObject idCategory = null;
                if (idProperty != null)
                {
                    idCategory = idProperty.Value as JObject;
                    foreach (var prop in idCategory.Properties())
                    {
                        if (prop.Name == base64)
                        {
                            JObject itemInfo = (JObject)prop.Value;
                            var usedToken = itemInfo.Property("used");
                            long ms = long.Parse(itemInfo.Property("time").Value.ToString());
                            if (usedToken != null)
                            {
                                if (usedToken.Value != null && (bool)usedToken.Value)
                                {
                                    // An entry is removed only when it is used and its expiry has
                                    // passed. An unused or still-suppressed entry stays, and false
                                    // is returned.
                                    if (now > ms)
                                    {
                                        removeItems.Add(prop.Name);
                                        haveToRemove = true;
                                    }
                                }
                            }
                        }
                    }
                }
                // Removal waits until after the loop so the properties are not changed while they
                // are being enumerated.
                if (haveToRemove)
                {
                    foreach (var it in removeItems)
                    {
                        idCategory.Remove(it);
                    }
                    Save();
                }
                return haveToRemove;
            }
        }

        private void Save()
        {
            File.WriteAllText(path, jo.ToString(Newtonsoft.Json.Formatting.None));
        }

        private long GetSuppressTime()
        {
            var now = GetMSTime();
            // The expiry is now plus the window in milliseconds, e.g. the default 86,400 s adds
            // 86,400,000 ms.
            return now + _seconds * 1000;
        }

        private long GetMSTime()
        {
            // Milliseconds from a fixed origin on the local clock. Only comparisons among the
            // stored values matter, so the origin has no effect as long as every time comes from
            // here.
            return (long)(DateTime.Now.Subtract(new DateTime(1971, 1, 1))).TotalMilliseconds;
        }
    }
}
