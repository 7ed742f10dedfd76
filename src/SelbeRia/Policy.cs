/*
 * Wraps a policy JObject and exposes its id, name, event and config fields through JSONExt
 * lookups.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SelbeRia
{
    public class Policy
    {
        /// <summary>
        /// Each property re-reads this object on access, so later edits to it show through.
        /// </summary>
        JObject json;

        public Policy(JObject j)
        {
            json = j;
        }

        public string Id
        {
            get { return JSONExt.GetString(json, "id"); }
        }

        public string Name
        {
            get { return JSONExt.GetString(json, "name"); }
        }

        public string Event
        {
            get { return JSONExt.GetString(json, "event"); }
        }

        public JObject Config
        {
            get { return JSONExt.GetJObject(json, "config"); }
        }
    }
}
