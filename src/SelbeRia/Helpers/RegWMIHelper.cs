using System;
using System.Collections.Generic;
using System.Management;

namespace SelbeRia.Helpers
{
    /// <summary>
    /// Registry reads through WMI's StdRegProv.
    /// </summary>
    public static class RegWMIHelper
    {
        public static string GetRegStringValue(uint hive, string key, string name)
        {
            return Invoke("GetStringValue", hive, key, name)?["sValue"]?.ToString();
        }

        public static long GetRegLongValue(uint hive, string key, string name)
        {
            ManagementBaseObject outParams = Invoke("GetQWORDValue", hive, key, name) ?? Invoke("GetDWORDValue", hive, key, name);
            object value = outParams?["uValue"];
            return value == null ? 0 : Convert.ToInt64(value);
        }

        public static List<string> GetRegKeys(uint hive, string key)
        {
            return new List<string>(Invoke("EnumKey", hive, key, null)?["sNames"] as string[] ?? new string[0]);
        }

        public static List<string> GetRegKeyValueNames(uint hive, string key)
        {
            return new List<string>(Invoke("EnumValues", hive, key, null)?["sNames"] as string[] ?? new string[0]);
        }

        private static ManagementBaseObject Invoke(string method, uint hive, string key, string name)
        {
            using ManagementClass mc = new ManagementClass("stdRegProv");
            mc.Scope = new ManagementScope(@"\\.\root\cimv2");
            using ManagementBaseObject inParams = mc.GetMethodParameters(method);
            inParams["hDefKey"] = hive;
            inParams["sSubKeyName"] = key;
            if (name != null)
            {
                inParams["sValueName"] = name;
            }
            ManagementBaseObject outParams = mc.InvokeMethod(method, inParams, null);
            return outParams != null && Convert.ToUInt32(outParams["ReturnValue"]) == 0 ? outParams : null;
        }
    }
}
