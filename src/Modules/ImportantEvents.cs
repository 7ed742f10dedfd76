using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

namespace SelbeRia.Modules
{
    public class ImportantEvents : ModuleBase
    {
        public class ImportantEventsData
        {
            public string EventCode { get; set; }
            public string Date { get; set; }
            public string Device { get; set; }

            public ImportantEventsData()
            {
                Device = Environment.MachineName;
            }

            public override string ToString()
            {
                return "Date: " + Date + "  EventCode: " + EventCode + "  Device: " + Device;
            }

            public JToken ToJobject()
            {
                JObject res = new JObject();
                res.Add("event", EventCode);
                res.Add("date", Date);
                res.Add("device", Device);
                return res;
            }
        }

        private List<ImportantEventsData> _data;
        private List<ImportantEventsData> _toSend;
        private object _sync = new object();

        private DateTime _lastSendDate = DateTime.Now;
        private int _tresholdSeconds = 5;


        private string _uid;

        private string _dataPath;
        private JArray _db;
        private DateTime _lastCheckDate;

        public ImportantEvents()
        {
            _policyFuncs.Add("important-events", PolicyExec);
            _policyCodes.Add("important-events");

            _data = new List<ImportantEventsData>();
            _toSend = new List<ImportantEventsData>();

            string exepath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string uidfilename = Path.Combine(exepath, "dns_id.txt");
            try
            {
                _uid = File.ReadAllText(uidfilename);
            }
            catch
            { }
            if (String.IsNullOrWhiteSpace(_uid))
            {
                _uid = Guid.NewGuid().ToString().Trim("{".ToCharArray()).Trim("}".ToCharArray()).ToLower();
                try { System.IO.File.WriteAllText(uidfilename, _uid); } catch { }
            }

            _dataPath = Path.Combine(FsHelper.DataDir, ModuleId + ".data");
            if (!File.Exists(_dataPath))
                _db = new JArray();
            else
            {
                string dataTxt = File.ReadAllText(_dataPath);
                if (!String.IsNullOrWhiteSpace(dataTxt))
                    _db = JArray.Parse(dataTxt);
                else
                    _db = new JArray();
            }


            if (_db.Count > 0)
            {
                try
                {
                    JObject lastrow = (JObject)_db[_db.Count - 1];
                    
                    string lastdate = lastrow["date"].ToString();
                    _lastCheckDate = new System.DateTime(1970, 1, 1).AddMilliseconds(Double.Parse(lastdate));
                }
                catch
                {
                    _lastCheckDate = DateTime.Now.AddDays(-10);
                }
            }
            else
                _lastCheckDate = DateTime.Now.AddDays(-10);
        }



        protected void PolicyExec(Policy policy)
        {
            Alert alert = new Alert(policy.Event);
            var eventCodes = policy.Config.GetJArray("eventIDList");
            foreach (var item in eventCodes)
            {
                string id = item.GetString()?.Trim();

                var query = _data.Where(x => x.EventCode?.Trim() == id).ToList();
                foreach (var ix in query)
                {
                    alert.AddInfo(ix.ToString());
                }
                
            }
            if (!alert.IsEmpty)
            {
                Scheduler.Instance.suppressor.AddValue(this.ModuleId, alert.ToJObject().ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        protected override async Task<dynamic> Collect()
        {
            try
            {
                string device = Environment.MachineName;

                string ns = @"root\CIMV2";
                string dts = ManagementDateTimeConverter.ToDmtfDateTime(_lastCheckDate);
                string query = "SELECT * FROM Win32_NTLogEvent where TimeGenerated >= '" + dts + "' and LogFile='Security' and (EventCode=4740 or EventCode=1104 or EventCode=1102 or EventCode=4719 or EventCode=4720 or EventCode=4732 or EventCode=4724)";

                ConnectionOptions options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                ManagementScope scope;
                scope = new ManagementScope(string.Format(@"\\.\{0}", ns), options);
                scope.Connect();

                List<ImportantEventsData> list = new List<ImportantEventsData>();

                if (scope.IsConnected == true)
                {
                    using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query)))
                    {
                        var resultList = searcher.Get().Cast<ManagementObject>().ToList();
                        _lastCheckDate = DateTime.Now;

                        foreach (ManagementObject item in resultList)
                        {
                            ImportantEventsData idata = new ImportantEventsData();
                            idata.EventCode = item.Properties["EventCode"].Value.ToString();
                            string tg = item.Properties["TimeGenerated"].Value.ToString();

                            DateTime t;
                            if (!DateTime.TryParse(tg, out t))
                                t = ManagementDateTimeConverter.ToDateTime(tg);

                            idata.Date = ((long)t.Subtract(new System.DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
                            idata.Device = device;
                            list.Add(idata);
                        }

                    }
                }

                if (_data.Count == 0 && Scheduler.Instance._debug)
                {
                    list.Add(new ImportantEventsData() { Date = ((long)DateTime.Now.Subtract(new System.DateTime(1970, 1, 1)).TotalMilliseconds).ToString(), Device = Environment.MachineName, EventCode = "4720" });
                }

                lock (_sync)
                {
                    _data = list;
                }

                foreach (var item in _data)
                {
                    if (JSONExt.CanAdd(_db, item.ToJobject()) && CanAddToSend(item))
                        AddToSend(item);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ModuleId, ex.Message, false);
                Logger.Log(ModuleId, ex.StackTrace, false);
            }
            return null;
        }

        protected override async Task<dynamic> ExecutePolicies()
        {
            foreach (var policy in _policies)
            {
                _policyFuncs[policy.Event].Invoke(policy);
            }
            return null;
        }

        public override async Task<dynamic> Send()
        {
            var alertStrings = Scheduler.Instance.suppressor.GetValues(ModuleId);

            if (_toSend.Count <= 0 && alertStrings.Count<= 0)
                return null;

            List<Alert> alerts = new List<Alert>();
            foreach (var aStr in alertStrings)
            {
                var alert = Alert.Parse(aStr);
                alerts.Add(alert);
            }

            int lastseconds = (int)(DateTime.Now - _lastSendDate).TotalSeconds;
            if (lastseconds < _tresholdSeconds)
                return null;

            var res = ApiClient.Call("send_data_securityevents", GetJSONList(_toSend).ToList<JToken>()
                , alerts.ToJArray().ToList<JToken>(), Environment.MachineName);

            if (res.Success)
            {
                _lastSendDate = DateTime.Now;

                lock (_sync)
                {
                    foreach (var item in _toSend)
                        JSONExt.AddIfNotContains(_db, item.ToJobject());
                    _toSend.Clear();

                    if (alerts.Count > 0)
                    {
                        foreach (var alertString in alertStrings)
                        {
                            Scheduler.Instance.suppressor.SetUsed(this.ModuleId, alertString);
                            Scheduler.Instance.suppressor.RemoveValue(this.ModuleId, alertString);
                        }
                    }

                    File.WriteAllText(_dataPath, this._db.ToString());
                }
            }

            return null;
        }

        private JArray GetJSONList(List<ImportantEventsData> items)
        {
            JArray res = new JArray();
            foreach (var item in items)
            {
                res.Add(item.ToJobject());
            }
            return res;
        }

        private bool CanAddToSend(ImportantEventsData item)
        {
            return !_toSend.Any(x => x.ToJobject().ToString(Newtonsoft.Json.Formatting.None) == item.ToJobject().ToString(Newtonsoft.Json.Formatting.None));
        }

        private void AddToSend(ImportantEventsData item)
        {
            if (CanAddToSend(item))
                _toSend.Add(item);
        }

        public override string ModuleId
        {
            get { return "securityevents"; }
        }
    }
}
