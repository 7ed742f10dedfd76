// Stand-in for Windows Management Instrumentation (System.Management) on machines without it.
// WMI objects come from a JSON repository file: the path in WMI_REPOSITORY, else wmi.json beside
// the program. Its top level maps namespaces (and "registry", for StdRegProv) to classes, each a list
// of instances. A property whose value is a JSON object gives the out-parameters of the method it
// names, listed in the method's own order (GetOwner: User, then Domain). The file is read at each
// query, and written back by the methods that change it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.Management
{
    internal class Repository
    {
        public JsonObject Root { get; private set; }
        private readonly string _path;

        private Repository(string path, JsonObject root)
        {
            _path = path;
            Root = root;
        }

        public static Repository Load()
        {
            string path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppContext.BaseDirectory, "wmi.json");
            }
            if (!File.Exists(path))
            {
                return new Repository(path, new JsonObject());
            }
            try
            {
                return new Repository(path, JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject());
            }
            catch (JsonException ex)
            {
                throw new ManagementException("Invalid WMI repository " + path + ": " + ex.Message);
            }
        }

        public void Save()
        {
            string temp = _path + ".tmp";
            File.WriteAllText(temp, Root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temp, _path, true);
        }

        /// <summary>The member of an object whose name matches ignoring case, or null.</summary>
        public static JsonNode Member(JsonObject obj, string name)
        {
            return obj?.FirstOrDefault(x => string.Equals(x.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        public IEnumerable<JsonObject> Instances(string ns, string className)
        {
            return (Member(Member(Root, ns) as JsonObject, className) as JsonArray ?? new JsonArray()).OfType<JsonObject>();
        }

        /// <summary>A JSON value as WMI gives it: string, long (or double), bool, string[]; objects are not values.</summary>
        public static object ToValue(JsonNode node)
        {
            switch (node)
            {
                case null:
                    return null;
                case JsonArray array:
                    return array.Select(x => x?.ToString()).ToArray();
                case JsonValue value when value.GetValueKind() == JsonValueKind.String:
                    return value.GetValue<string>();
                case JsonValue value when value.GetValueKind() == JsonValueKind.True || value.GetValueKind() == JsonValueKind.False:
                    return value.GetValue<bool>();
                case JsonValue value when value.TryGetValue(out long l):
                    return l;
                case JsonValue value:
                    return value.GetValue<double>();
                default:
                    return null;
            }
        }

        /// <summary>A namespace from a scope path: \\.\root\cimv2, \\server\root\cimv2 or root\cimv2.</summary>
        public static string Namespace(string path)
        {
            string ns = (path ?? "").Trim();
            if (ns.StartsWith(@"\\"))
            {
                int i = ns.IndexOf('\\', 2);
                ns = i < 0 ? "" : ns.Substring(i + 1);
            }
            return string.IsNullOrEmpty(ns) ? @"root\cimv2" : ns;
        }
    }
}
