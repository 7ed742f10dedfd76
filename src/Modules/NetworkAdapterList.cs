using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SelbeRia.Modules
{
    public class NetworkAdapterList : ModuleBase
    {
        public class NetworkAdapterListData
        {
            public string Device { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Type { get; set; }
            public string Status { get; set; }
            public string MAC { get; set; }
            public string IP { get; set; }

            public JToken ToJobject()
            {
                JObject obj = new JObject();
                obj.Add("device", Device);
                obj.Add("name", Name);
                obj.Add("description", Description);
                obj.Add("type", Type);
                obj.Add("status", Status);
                obj.Add("mac", MAC);
                obj.Add("ip", IP);
                return obj;
            }
        }

        private List<NetworkAdapterListData> _toSend = new List<NetworkAdapterListData>();
        private object _sync = new object();

        protected override async Task<object> Collect()
        {
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var ip = adapter.GetIPProperties().UnicastAddresses.FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork);
                    AddToSend(new NetworkAdapterListData()
                    {
                        Device = Environment.MachineName,
                        Name = adapter.Name,
                        Description = adapter.Description,
                        Type = adapter.NetworkInterfaceType.ToString(),
                        Status = adapter.OperationalStatus.ToString(),
                        MAC = adapter.GetPhysicalAddress().ToString(),
                        IP = ip?.Address?.ToString() ?? "-"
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
            ApiResult res = ApiClient.Call(new { method = "send_data_networkadapters", data, device = Environment.MachineName });
            if (res.Success)
            {
                lock (_sync)
                {
                    _toSend.RemoveRange(0, data.Count);
                }
            }
            return null;
        }

        private void AddToSend(NetworkAdapterListData item)
        {
            lock (_sync)
            {
                if (!_toSend.Any(x => x.ToJobject().ToString(Formatting.None) == item.ToJobject().ToString(Formatting.None)))
                {
                    _toSend.Add(item);
                }
            }
        }

        public override string ModuleId => "networkadapters";
    }
}
