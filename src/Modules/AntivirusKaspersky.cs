using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using SelbeRia.Helpers;

namespace SelbeRia.Modules
{
    /// <summary>
    /// Collect Kaspersky antivirus version and last update date
    /// </summary>
    public class AntivirusKaspersky : ModuleBase
    {
        public class AntivirusKasperskyData
        {
            public string Device { get; set; }
            public string Version { get; set; }
            public DateTime UpdateDate { get; set; }

            public JToken ToJobject()
            {
                JObject obj = new JObject();
                obj.Add("device", Device);
                obj.Add("version", Version);
                obj.Add("update", (long)UpdateDate.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds);
                return obj;
            }
        }

        private List<AntivirusKasperskyData> _toSend = new List<AntivirusKasperskyData>();
        private object _sync = new object();
        private string kasperskyPath = @"KasperskyLab\protected\AVP\Data";

        protected override async Task<object> Collect()
        {
            try
            {
                uint hklmroot = 0x80000002;
                string[] subkeys = new[] { @"SOFTWARE\WOW6432Node", @"SOFTWARE" };

                var options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2", options);
                scope.Connect();
                if (scope.IsConnected)
                {
                    string[] procNames = new[] { "avp.exe", "avpui.exe", "avp", "avpui" };
                    string where = "(" + String.Join(" OR ", procNames.Select(x => $"Name='{x}'").ToArray()) + ")";
                    bool procExists = false;
                    using (ManagementObjectSearcher procSearcher = new ManagementObjectSearcher(scope, new ObjectQuery("select * from Win32_Process where " + where)))
                    using (ManagementObjectCollection collection = procSearcher.Get())
                        procExists = collection.Cast<ManagementObject>().Any();

                    if (procExists)
                    {
                        string version = RegWMIHelper.GetRegStringValue(hklmroot, subkeys[0] + @"\" + kasperskyPath, "ProductVersion");
                        if (string.IsNullOrWhiteSpace(version))
                            version = RegWMIHelper.GetRegStringValue(hklmroot, subkeys[1] + @"\" + kasperskyPath, "ProductVersion");

                        long updateSeconds = RegWMIHelper.GetRegLongValue(hklmroot, subkeys[0] + @"\" + kasperskyPath, "LastSuccessfulUpdate");
                        if (updateSeconds == 0)
                            updateSeconds = RegWMIHelper.GetRegLongValue(hklmroot, subkeys[1] + @"\" + kasperskyPath, "LastSuccessfulUpdate");

                        if (updateSeconds != 0)
                        {
                            AddToSend(new AntivirusKasperskyData()
                            {
                                Device = Environment.MachineName,
                                Version = version,
                                UpdateDate = new DateTime(1970, 1, 1).AddSeconds(updateSeconds)
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ModuleId, ex.Message, false);
                Logger.Log(ModuleId, ex.StackTrace, false);
            }
            return null;
        }

        protected override async Task<object> ExecutePolicies()
        {
            foreach (var policy in _policies)
            {
                _policyFuncs[policy.Event].Invoke(policy);
            }
            return null;
        }

        public override async Task<object> Send()
        {
            if (_toSend.Count <= 0)
            {
                return null;
            }
            ApiResult res = ApiClient.Call(new { method = "send_data_antiviruskaspersky", data = _toSend.Select(x => x.ToJobject()).ToList(), device = Environment.MachineName });
            lock (_sync)
            {
                _toSend.Clear();
            }
            return null;
        }

        private void AddToSend(AntivirusKasperskyData item)
        {
            lock (_sync)
            {
                if (!_toSend.Any(x => x.ToJobject().ToString(Formatting.None) == item.ToJobject().ToString(Formatting.None)))
                {
                    _toSend.Add(item);
                }
            }
        }

        public override string ModuleId => "antiviruskaspersky";
    }
}
