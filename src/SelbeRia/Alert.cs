using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelbeRia
{
    public class Alert
    {
        private List<string> values;
        private string eventName;
        private string eventUser;

        public Alert(string eventName)
        {
            this.values = new List<string>();
            this.eventName = eventName;
            this.eventUser = Environment.MachineName;
        }

        public void AddInfo(string s)
        {
            if (!values.Contains(s))
            {
                values.Add(s);
            }
        }

        public JObject ToJObject()
        {
            JObject j = new JObject();
            j.Add("event", this.eventName);
            j.Add("user", this.eventUser);
            var jarr = new JArray();
            foreach (var v in values)
            {
                jarr.Add(v);
            }
            j.Add("alerts", jarr);
            return j;
        }

        public bool IsEmpty { get => values.Count <= 0; }

        public bool Contains(string pName)
        {
            return values.Contains(pName);
        }

        public static Alert Parse(string aStr)
        {
            Alert result = null;
            try
            {
                JObject o = JObject.Parse(aStr);
                JArray jarr = (JArray)o.Property("alerts").Value;
                result = new Alert(o.Property("event")?.Value?.ToString() ?? "unknown");
                foreach (var j in jarr)
                {
                    result.AddInfo(j.Value<string>());
                }
            }
            catch { }
            return result;
        }
    }

    public static class AlertExt
    {
        public static JArray ToJArray(this List<Alert> alerts)
        {
            JArray jarr = new JArray();
            foreach (var a in alerts)
            {
                jarr.Add(a.ToJObject());
            }
            return jarr;
        }
    }
}
