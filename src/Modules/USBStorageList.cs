using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace SelbeRia.Modules
{
    public class USBStorageList : ModuleBase
    {
        public class USBStorageListData
        {
            public string Device { get; set; }
            public string Model { get; set; }
            public string SerialNumber { get; set; }
            public string PNPDeviceID { get; set; }
            public string Size { get; set; }

            public JToken ToJobject()
            {
                JObject obj = new JObject();
                obj.Add("device", Device);
                obj.Add("model", Model);
                obj.Add("serialnumber", SerialNumber);
                obj.Add("pnpdeviceid", PNPDeviceID);
                obj.Add("size", Size);
                return obj;
            }
        }

        private List<USBStorageListData> _toSend = new List<USBStorageListData>();
        private object _sync = new object();

        protected override async Task<object> Collect()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE InterfaceType='USB'");
                foreach (ManagementObject item in searcher.Get())
                {
                    AddToSend(new USBStorageListData()
                    {
                        Device = Environment.MachineName,
                        Model = item["Model"]?.ToString() ?? "-",
                        SerialNumber = item["SerialNumber"]?.ToString() ?? "-",
                        PNPDeviceID = item["PNPDeviceID"]?.ToString() ?? "-",
                        Size = item["Size"]?.ToString() ?? "-"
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
            ApiResult res = ApiClient.Call(new { method = "send_data_usbstorage", data, device = Environment.MachineName });
            if (res.Success)
            {
                lock (_sync)
                {
                    _toSend.RemoveRange(0, data.Count);
                }
            }
            return null;
        }

        private void AddToSend(USBStorageListData item)
        {
            lock (_sync)
            {
                if (!_toSend.Any(x => x.ToJobject().ToString(Formatting.None) == item.ToJobject().ToString(Formatting.None)))
                {
                    _toSend.Add(item);
                }
            }
        }

        public override string ModuleId => "usbstorage";
    }
}
