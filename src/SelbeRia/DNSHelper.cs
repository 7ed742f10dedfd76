using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace SelbeRia
{
    public static class DNSHelper
    {
        public static void Backup()
        {
            var list = GetActiveAdapters();
            string backupPath = Path.Combine(FsHelper.Dir, "dns_backup.json");
            string backupStr = null;
            if (!File.Exists(backupPath))
            {
                File.WriteAllText(backupPath, "{\"adapters\":{}}");
            }
            backupStr = File.ReadAllText(backupPath);
            JObject jo = JObject.Parse("{\"adapters\":{}}");
            if (!string.IsNullOrWhiteSpace(backupStr))
            {
                jo = JObject.Parse(backupStr);
            }

            foreach (var l in list)
            {
                var adapters = (JObject)jo["adapters"];

                if (adapters != null)
                {
                    JArray dnsArray = (JArray)adapters[l.Id];
                    if (dnsArray == null || dnsArray.Count < 1)
                    {
                        dnsArray = new JArray();
                        List<string> dnsList = l.GetIPProperties().DnsAddresses.Select(x => x.ToString()).ToList();
                        foreach (var d in dnsList)
                        {
                            dnsArray.Add(d);
                        }
                    }
                    ((JObject)jo["adapters"]).Remove(l.Id);
                    ((JObject)jo["adapters"]).Add(l.Id, dnsArray);
                }
            }
            File.WriteAllText(backupPath, jo.ToString());
        }

        private static List<NetworkInterface> GetActiveAdapters()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                                .Where(a => a.OperationalStatus == OperationalStatus.Up &&
                                            (a.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                                            a.NetworkInterfaceType == NetworkInterfaceType.Ethernet) &&
                                            a.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily.ToString() == "InterNetwork")).ToList();
        }

        private static string EscapeWql(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public static bool SetDNS(string[] dnsValues)
        {
            bool result = false;
            var activeAdapters = GetActiveAdapters();
            foreach (var a in activeAdapters)
            {
                if (NeedChange(a, dnsValues))
                {
                    ManagementObjectSearcher objMOS1 =
                    new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE GUID = '" + EscapeWql(a.Id) + "'");
                    ManagementObjectCollection objMOC1 = objMOS1.Get();
                    foreach (ManagementObject objMO1 in objMOC1)
                    {
                        var rv = SetDnsOrder(a.Id, dnsValues);
                        if (rv == 0 || rv == 1)
                        {
                            objMO1.InvokeMethod("Disable", null);
                            System.Threading.Thread.Sleep(100);
                            objMO1.InvokeMethod("Enable", null);
                            System.Threading.Thread.Sleep(100);
                            result = true;
                        }
                    }
                }
            }
            return result;
        }

        public static uint SetDnsOrder(string id, string[] dnsValues)
        {
            uint rv = UInt32.MaxValue;
            ManagementObjectSearcher objMOS2 =
                new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE SettingID = '" + EscapeWql(id) + "'");
            ManagementObjectCollection objMOC2 = objMOS2.Get();
            foreach (ManagementObject objMO2 in objMOC2)
            {
                ManagementBaseObject objdns = objMO2.GetMethodParameters("SetDNSServerSearchOrder");
                if (objdns != null)
                {
                    objdns["DNSServerSearchOrder"] = dnsValues;
                    var res = objMO2.InvokeMethod("SetDNSServerSearchOrder", objdns, null);
                    rv = (uint)res["ReturnValue"];
                }
            }
            return rv;
        }

        public static bool RestoreDNS()
        {
            bool result = false;
            var aa = GetActiveAdapters();
            string backupStr = null;
            JObject backupJO = null;
            string backupPath = Path.Combine(FsHelper.Dir, "dns_backup.json");
            if (File.Exists(backupPath))
            {
                backupStr = File.ReadAllText(backupPath);
                backupJO = JObject.Parse(backupStr);
            }
            foreach (var a in aa)
            {
                if (backupJO != null)
                {
                    if (backupJO["adapters"].Type == JTokenType.Null)
                        continue;
                    JArray tv = (JArray)backupJO["adapters"][a.Id];
                    if (tv == null)
                        continue;
                    List<string> restoredValue = new List<string>();
                    foreach (var t in tv)
                    {
                        if (t.Type == JTokenType.String)
                        {
                            restoredValue.Add(t.ToString());
                        }
                    }
                    if (NeedChange(a, restoredValue.ToArray()))
                    {
                        ManagementObjectSearcher objMOS1 =
                        new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter WHERE GUID = '" + EscapeWql(a.Id) + "'");
                        ManagementObjectCollection objMOC1 = objMOS1.Get();
                        foreach (ManagementObject objMO1 in objMOC1)
                        {
                            var rv = SetDnsOrder(a.Id, restoredValue.ToArray());
                            if (rv == 0 || rv == 1)
                            {
                                objMO1.InvokeMethod("Disable", null);
                                System.Threading.Thread.Sleep(100);
                                objMO1.InvokeMethod("Enable", null);
                                System.Threading.Thread.Sleep(100);
                                result = true;
                            }
                        }
                    }
                }
            }
            return result;
        }

        private static bool NeedChange(NetworkInterface adapter, string[] dnsList)
        {
            bool result = false;
            var values = adapter.GetIPProperties().DnsAddresses.Select(x => x.ToString()).ToList().ToArray();
            for (int i = 0; i < dnsList.Length; i++)
            {
                if (!values.Contains(dnsList[i]))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }
    }
}
