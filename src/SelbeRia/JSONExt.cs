using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace SelbeRia
{
    public static class JSONExt
    {
        public static JObject GetJObject(this JObject jo, string propName)
        {
            JObject result = null;
            JProperty jp = jo.Property(propName);
            JObject v;
            if (jp != null && jp.Value != null && (v = jp.Value as JObject) != null)
            {
                result = v;
            }
            return result;
        }

        public static JArray GetJArray(this JObject jo, string propName)
        {
            JArray result = new JArray();
            JProperty jp = jo.Property(propName);
            JArray v;
            if (jp != null && jp.Value != null && (v = jp.Value as JArray) != null)
            {
                result = v;
            }
            return result;
        }

        public static List<string> GetStringList(this JObject jo, string propName)
        {
            List<string> result = new List<string>();
            JProperty jp = jo.Property(propName);
            JArray v;
            if (jp != null && jp.Value != null && (v = jp.Value as JArray) != null)
            {

                foreach (var jt in v)
                {
                    result.Add(jt.ToString());
                }
            }
            return result;
        }

        public static bool GetBoolean(this JObject jo, string propName)
        {
            bool result = false;
            JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                bool.TryParse(jp.Value.ToString(), out result);
            }
            return result;
        }

        public static string GetString(this JObject jo, string propName)
        {
            string result = null;
            JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                result = jp.Value.ToString();
            }
            return result;
        }

        public static int GetInt(this JObject jo, string propName)
        {
            int result = 0;
            JProperty jp = jo.Property(propName);
            if (jp != null && jp.Value != null)
            {
                int.TryParse(jp.Value.ToString(), out result);
            }
            return result;
        }

        public static string GetString(this JToken j)
        {
            string result = null;
            if(j != null && j.Value<string>() != null)
            {
                result = j.Value<string>();
            }
            return result;
        }

        public static bool CanAdd(this JArray ja, JObject jo)
        {
            var r = ja.Any(x => x.ToString(Formatting.None) == jo.ToString(Formatting.None)) == false;
            return r;
        }

        public static void AddIfNotContains(this JArray ja, JObject jo)
        {
            if (ja.CanAdd(jo))
            {
                ja.Add(jo);
            }
        }

        public static bool CanAdd(this JArray ja, JToken jt)
        {
            var r = ja.Any(x => x.ToString(Formatting.None) == jt.ToString(Formatting.None)) == false;
            return r;
        }

        public static void AddIfNotContains(this JArray ja, JToken jt)
        {
            if (ja.CanAdd(jt))
            {
                ja.Add(jt);
            }
        }
    }
}
