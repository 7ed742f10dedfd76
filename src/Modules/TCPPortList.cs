using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace SelbeRia.Modules
{
    public class TCPPortList : ModuleBase
    {
        public class TCPPortListData
        {
            public string Device { get; set; }
            public string Address { get; set; }
            public int Port { get; set; }

            public JToken ToJobject()
            {
                JObject obj = new JObject();
                obj.Add("device", Device);
                obj.Add("address", Address);
                obj.Add("port", Port);
                return obj;
            }
        }

        private List<TCPPortListData> _toSend = new List<TCPPortListData>();
        private object _sync = new object();

        protected override async Task<object> Collect()
        {
            try
            {
                foreach (IPEndPoint endPoint in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                {
                    AddToSend(new TCPPortListData()
                    {
                        Device = Environment.MachineName,
                        Address = endPoint.Address.ToString(),
                        Port = endPoint.Port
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
            ApiResult res = ApiClient.Call(new { method = "send_data_tcpports", data, device = Environment.MachineName });
            if (res.Success)
            {
                lock (_sync)
                {
                    _toSend.RemoveRange(0, data.Count);
                }
            }
            return null;
        }

        private void AddToSend(TCPPortListData item)
        {
            lock (_sync)
            {
                if (!_toSend.Any(x => x.ToJobject().ToString(Formatting.None) == item.ToJobject().ToString(Formatting.None)))
                {
                    _toSend.Add(item);
                }
            }
        }

        public override string ModuleId => "tcpports";
    }
}
