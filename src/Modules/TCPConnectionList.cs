using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SelbeRia.AppValidation;

namespace SelbeRia.Modules
{
    public class TCPConnectionList : ModuleBase
    {
        public class TCPConnectionListData
        {
            public string Device { get; set; }
            public string ProcessName { get; set; }
            public string ProcessPath { get; set; }
            public string LocalAddress { get; set; }
            public string RemoteAddress { get; set; }
            public string State { get; set; }
            public string URL { get; set; }
            public long Date { get; set; }

            public JToken ToJobject()
            {
                JObject obj = new JObject();
                obj.Add("device", Device);
                obj.Add("processname", ProcessName);
                obj.Add("processpath", ProcessPath);
                obj.Add("localaddress", LocalAddress);
                obj.Add("remoteaddress", RemoteAddress);
                obj.Add("state", State);
                obj.Add("url", URL);
                obj.Add("date", Date);
                return obj;
            }
        }

        private List<TCPConnectionListData> _toSend = new List<TCPConnectionListData>();
        private object _sync = new object();

        public TCPConnectionList()
        {
            new ConnectionCache(60);
        }

        protected override async Task<object> Collect()
        {
            try
            {
                foreach (ConnectionCache.ConnectionEntryHistory entry in ConnectionCache.Instance.GetLatestEvents())
                {
                    AddToSend(new TCPConnectionListData()
                    {
                        Device = Environment.MachineName,
                        ProcessName = entry.Connection.ProcessName,
                        ProcessPath = entry.Connection.ProcessPath,
                        LocalAddress = entry.Connection.LocalAddress,
                        RemoteAddress = entry.Connection.RemoteAddress,
                        State = entry.Connection.State,
                        URL = entry.Connection.URL,
                        Date = (long)entry.Date.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds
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
            ApiResult res = ApiClient.Call(new { method = "send_data_tcpconnections", data, device = Environment.MachineName });
            if (res.Success)
            {
                lock (_sync)
                {
                    _toSend.RemoveRange(0, data.Count);
                }
            }
            return null;
        }

        private void AddToSend(TCPConnectionListData item)
        {
            lock (_sync)
            {
                if (!_toSend.Any(x => x.ToJobject().ToString(Formatting.None) == item.ToJobject().ToString(Formatting.None)))
                {
                    _toSend.Add(item);
                }
            }
        }

        public override string ModuleId => "tcpconnections";
    }
}
