using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelbeRia.Helpers;

namespace SelbeRia.Modules
{
    public class WindowsFirewallState : ModuleBase
    {
        public class WindowsFirewallStateData
        {
            public string Device { get; set; }
            public string Profile { get; set; }
            public bool Enabled { get; set; }

            public JToken ToJobject()
            {
                JObject obj = new JObject();
                obj.Add("device", Device);
                obj.Add("profile", Profile);
                obj.Add("enabled", Enabled);
                return obj;
            }
        }

        private List<WindowsFirewallStateData> _toSend = new List<WindowsFirewallStateData>();
        private object _sync = new object();

        protected override async Task<object> Collect()
        {
            try
            {
                uint hklmroot = 0x80000002;
                foreach (string profile in new[] { "DomainProfile", "StandardProfile", "PublicProfile" })
                {
                    long enabled = RegWMIHelper.GetRegLongValue(hklmroot, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profile, "EnableFirewall");
                    AddToSend(new WindowsFirewallStateData()
                    {
                        Device = Environment.MachineName,
                        Profile = profile,
                        Enabled = enabled == 1
                    });
                }
                Logger.Log(ModuleId, $"collected {_toSend.Count} items", true);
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
            List<JToken> data;
            lock (_sync)
            {
                data = _toSend.Select(x => x.ToJobject()).ToList();
            }
            ApiResult res = ApiClient.Call(new { method = "send_data_firewallstate", data, device = Environment.MachineName });
            if (res.Success)
            {
                lock (_sync)
                {
                    _toSend.RemoveRange(0, data.Count);
                }
            }
            return null;
        }

        private void AddToSend(WindowsFirewallStateData item)
        {
            lock (_sync)
            {
                if (!_toSend.Any(x => x.ToJobject().ToString(Formatting.None) == item.ToJobject().ToString(Formatting.None)))
                {
                    _toSend.Add(item);
                }
            }
        }

        public override string ModuleId => "firewallstate";
    }
}
