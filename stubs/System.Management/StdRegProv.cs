// Stand-in for Windows Management Instrumentation: the registry provider StdRegProv, over the repository's
// "registry" section: { "HKEY_LOCAL_MACHINE": { "SOFTWARE\\Key\\Path": { "ValueName": value } } }.
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace System.Management
{
    internal static class StdRegProv
    {
        private static readonly string[] Hives = { "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS" };

        /// <summary>Runs a registry method; answers its ReturnValue: 0, or 2 when the key or value is not there.</summary>
        public static uint Invoke(string method, ManagementBaseObject inParams, ManagementBaseObject outParams)
        {
            Repository repository = Repository.Load();
            uint hive = Convert.ToUInt32(inParams["hDefKey"]);
            string hiveName = hive >= 0x80000000 && hive <= 0x80000003 ? Hives[hive - 0x80000000] : "";
            JsonObject keys = Repository.Member(Repository.Member(repository.Root, "registry") as JsonObject, hiveName) as JsonObject ?? new JsonObject();
            string subKey = ((string)inParams["sSubKeyName"] ?? "").Trim('\\');
            string prefix = subKey + "\\";
            string[] subKeys = keys.Select(x => x.Key).Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(k => k.Substring(prefix.Length).Split('\\')[0]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            JsonObject key = Repository.Member(keys, subKey) as JsonObject;
            string valueName = (string)inParams["sValueName"] ?? "";
            JsonNode value = Repository.Member(key, valueName);

            switch (method)
            {
                case "EnumKey":
                case "EnumValues":
                    if (key == null && subKeys.Length == 0)
                    {
                        return 2;
                    }
                    outParams["sNames"] = method == "EnumKey" ? subKeys : (key ?? new JsonObject()).Select(x => x.Key).ToArray();
                    return 0;
                case "GetStringValue":
                    if (value == null || value.GetValueKind() != JsonValueKind.String)
                    {
                        return 2;
                    }
                    outParams["sValue"] = value.GetValue<string>();
                    return 0;
                case "GetDWORDValue":
                    if (value == null || value.GetValueKind() != JsonValueKind.Number || !value.AsValue().TryGetValue(out uint dword))
                    {
                        return 2;
                    }
                    outParams["uValue"] = dword;
                    return 0;
                case "GetQWORDValue":
                    if (value == null || value.GetValueKind() != JsonValueKind.Number || !value.AsValue().TryGetValue(out ulong qword))
                    {
                        return 2;
                    }
                    outParams["uValue"] = qword;
                    return 0;
                case "DeleteValue":
                    if (value == null)
                    {
                        return 2;
                    }
                    key.Remove(key.First(x => string.Equals(x.Key, valueName, StringComparison.OrdinalIgnoreCase)).Key);
                    repository.Save();
                    return 0;
                default:
                    throw new ManagementException("Not supported: StdRegProv." + method);
            }
        }
    }
}
