using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace SelbeRia.Modules
{
    public class AntivirusMicrosoft : ModuleBase
    {
        public class AntivirusMicrosoftData
        {
            public string Device { get; set; }
            public string Version { get; set; }
            public bool Enabled { get; set; }
            public long Update { get; set; }

            public JToken ToJobject()
            {
                JObject obj = new JObject();
                obj.Add("device", Device);
                obj.Add("version", Version);
                obj.Add("enabled", Enabled);
                obj.Add("update", Update);
                return obj;
            }
        }

        private List<AntivirusMicrosoftData> _toSend = new List<AntivirusMicrosoftData>();
        private object _sync = new object();

        protected override async Task<object> Collect()
        {
            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Defender");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM MSFT_MpComputerStatus"));
                foreach (ManagementObject item in searcher.Get())
                {
                    DateTime update = ManagementDateTimeConverter.ToDateTime(item["AntivirusSignatureLastUpdated"].ToString());
                    AddToSend(new AntivirusMicrosoftData()
                    {
                        Device = Environment.MachineName,
                        Version = item["AMProductVersion"]?.ToString() ?? "-",
                        Enabled = item["AntivirusEnabled"] is bool enabled && enabled,
                        Update = (long)update.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds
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
            ApiResult res = ApiClient.Call(new { method = "send_data_antivirusmicrosoft", data, device = Environment.MachineName });
            if (res.Success)
            {
                lock (_sync)
                {
                    _toSend.RemoveRange(0, data.Count);
                }
            }
            return null;
        }

        private void AddToSend(AntivirusMicrosoftData item)
        {
            lock (_sync)
            {
                if (!_toSend.Any(x => x.ToJobject().ToString(Formatting.None) == item.ToJobject().ToString(Formatting.None)))
                {
                    _toSend.Add(item);
                }
            }
        }

        public override string ModuleId => "antivirusmicrosoft";
    }
}
