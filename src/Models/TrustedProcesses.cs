/*
 * Keeps an in-memory copy of the trusted-process list fetched through APIClient and answers
 * per-process lookups against it. Update replaces the shared static array when the call succeeds.
 * CheckIfTrusted and GetCategories scan that array by case-insensitive process_name and use only
 * the first matching entry. Before any successful Update, both see an empty list.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelbeRia
{
    static class TrustedProcesses
    {
        static JArray items;
        static TrustedProcesses()
        {
            items = new JArray();
        }

        /// <summary>
        /// Update and get trusted processes list.
        /// </summary>
        /// <param name="api">APIClient</param>
        /// <returns>task</returns>
        public static async Task<object> Update(APIClient api)
        {
            ApiResult res = api.Call(new { method = "process_trusted_processes" });
            if (res.Success)
            {
                // A failed call leaves the previous list in place, while a successful call with no
                // array result clears it.
                var list = res.GetResult<JArray>() ?? new JArray();
                items = list;
            }
            
            return null;
        }
        
        /// <summary>
        /// Check if an install application is trusted.
        /// </summary>
        /// <param name="name">Process Name</param>
        /// <returns>true if trusted, false otherwise.</returns>
        public static bool CheckIfTrusted(string name)
        {
            bool res = false;
            foreach(JToken t in items)
            {
                string n = ((JObject)t).GetString("process_name") ?? "";
                if(n.ToLower() == name.ToLower())
                {
                    // bool.TryParse sets res to false when is_trusted is missing or is not 'true'
                    // or 'false', so an unparseable flag counts as untrusted.
                    bool.TryParse(((JObject)t).GetString("is_trusted"), out res);
                    break;
                }
            }
            return res;
        }

        /// <summary>
        /// Get categories of processes.
        /// </summary>
        /// <param name="name">Process Name</param>
        /// <returns>List of categories.</returns>
        public static List<string> GetCategories(string name)
        {
            List<string> res = new List<string>();
            foreach (JToken t in items)
            {
                string n = ((JObject)t).GetString("process_name") ?? "";
                if (n.ToLower() == name.ToLower())
                {
                    JArray categories = ((JObject)t).GetJArray("categories") ?? new JArray();
                    foreach(var c in categories)
                    {
                        // Duplicate categories are skipped and first-seen order is kept, e.g. [a,
                        // b, a] gives [a, b].
                        if(!res.Contains(c.GetString()))
                            res.Add(c.GetString());
                    }
                    break;
                }
            }
            return res;
        }
    }
}
