/*
 * Tracks failed Windows logons (Security log event 4625) since the last check and reports the new
 * ones to the server. The constructor restores the records already sent from a JSON file and
 * starts checking from the stored date of the last record, or one day back. Collect queries WMI
 * and queues records that the stored array accepts and the queue lacks. The failedlogin policy
 * turns the queue into an alert held by the scheduler's suppressor once the threshold since the
 * last send has passed. Send posts the queue and the alerts together and, on success, moves the
 * queued records into the file and clears both.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace SelbeRia.Modules
{
    public class FailedLoginList : ModuleBase
    {
        /// <summary>
        /// Holds only the latest Collect result and is replaced on each run.
        /// </summary>
        List<FailedLoginData> _data;
        /// <summary>
        /// Records found but not yet sent successfully; Collect and Send change it under _sync.
        /// </summary>
        List<FailedLoginData> _toSend;

        string _uid = null;

        string _dataPath;
        /// <summary>
        /// Sent records as objects holding device, login and date in Unix-epoch milliseconds,
        /// appended in send order and saved to _dataPath.
        /// </summary>
        JArray _db = null;

        private object _sync = new object();

        /// <summary>
        /// Lower bound on TimeGenerated for the next WMI query; it moves forward only after a query
        /// succeeds.
        /// </summary>
        private DateTime _lastCheckDate;
        /// <summary>
        /// MinValue makes the first policy run see an elapsed time far above any threshold, so the
        /// first alert is not held back.
        /// </summary>
        private DateTime _lastSendDate = DateTime.MinValue;

        /// <summary>
        /// Minutes to wait after a successful send before the next alert, reloaded from the policy
        /// config on every run.
        /// </summary>
        private int _tresholdMinutes = 0;

        public FailedLoginList()
        {
            // ExecutePolicies finds this handler by looking up each policy's Event code in
            // _policyFuncs.
            _policyFuncs.Add("failedlogin", ExecutePolicy);
            _policyCodes.Add("failedlogin");
            
            _toSend = new List<FailedLoginData>();

            string dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string uidPath = Path.Combine(dir, "dns_id.txt");
            try
            {
                _uid = File.ReadAllText(uidPath);
            }
            catch { }

            if (string.IsNullOrWhiteSpace(_uid))
            {
                _uid = Guid.NewGuid().ToString().Trim('{').Trim('}').ToLower();
                try
                {
                    File.WriteAllText(uidPath, _uid);
                }
                catch { }
            }

            _dataPath = Path.Combine(FsHelper.DataDir, ModuleId + ".data");
            if (!File.Exists(_dataPath))
            {
                _db = new JArray();
            }
            else
            {
                string json = File.ReadAllText(_dataPath);
                // A blank file counts as an empty array; malformed JSON makes JArray.Parse throw
                // out of the constructor.
                if (!string.IsNullOrWhiteSpace(json)) _db = JArray.Parse(json);
                else _db = new JArray();
            }

            if (_db.Count > 0)
            {
                try
                {
                    // The last element is the most recently sent record, not necessarily the
                    // latest date; its epoch milliseconds become a DateTime again, so 60000 gives
                    // one minute past the epoch.
                    var latest = (JObject)_db[_db.Count - 1];
                    _lastCheckDate = new DateTime(1970, 01, 01).AddMilliseconds((long)latest["date"]);
                }
                catch
                {
                    // A missing or non-numeric date falls back to the last 24 hours.
                    _lastCheckDate = DateTime.Now.AddDays(-1);
                }
            }
            else
            {
                _lastCheckDate = DateTime.Now.AddDays(-1);
            }
        }

        protected void ExecutePolicy(Policy policy)
        {
            Alert alert = new Alert(policy.Event);
            _tresholdMinutes = policy.Config.GetInt("treshold");
            // With a threshold of 30 and a last send 10 minutes ago, 30 > 10 and nothing is
            // listed; at 45 minutes every queued login is listed. A threshold of 0 never holds
            // back.
            if (_tresholdMinutes > (DateTime.Now - _lastSendDate).TotalMinutes)
            {
                // within the threshold after the last send: no alert; the logins wait to be sent
            }
            else
            {
                foreach (var fl in _toSend)
                {
                    alert.AddInfo(
                        $"Device:{fl.Device} Login:{fl.Login} " +
                        $"Date:{fl.Date.ToString("MM/dd/yyyy")}"
                        );
                }
            }
            // Only a non-empty alert is stored, as compact JSON under this module's id, where Send
            // reads it back.
            if (!alert.IsEmpty)
            {
                Scheduler.Instance.suppressor.AddValue(ModuleId, alert.ToJObject().ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        protected override async Task<object> Collect()
        {
            List<FailedLoginData> list = new List<FailedLoginData>();
            try
            {
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2");
                scope.Connect();
                string time = ManagementDateTimeConverter.ToDmtfDateTime(_lastCheckDate);
                // The DMTF string is the WMI datetime format, and only events strictly later than
                // _lastCheckDate match.
                ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_NTLogEvent where LogFile='Security' and EventCode=4625 and TimeGenerated > '"+time+"'");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);

                foreach (ManagementObject queryObj in searcher.Get())
                {
                    FailedLoginData fldata = new FailedLoginData();
                    fldata.Device = Environment.MachineName;
                    try
                    {
                        // Index 5 of the event's insertion strings is taken as the account name; a
                        // missing or shorter array gives "-".
                        fldata.Login = ((string[])queryObj["InsertionStrings"])[5];
                    }
                    catch { fldata.Login = "-"; }

                    try
                    {
                        // Falls back to the current time when the timestamp cannot be read.
                        fldata.Date = ManagementDateTimeConverter.ToDateTime(queryObj["TimeGenerated"].ToString());
                    }
                    catch { fldata.Date = DateTime.Now; }
                    list.Add(fldata);
                }

                // Reached only when the query succeeded; after a ManagementException the same
                // window is queried again on the next run.
                _lastCheckDate = DateTime.Now;
            }
            catch (ManagementException e)
            {
                Logger.Log(e.Message, false);
                Logger.Log(e.StackTrace, false);
            }

            _data = list;
            foreach (var flData in _data)
            {
                lock (_sync)
                {
                    // A record is queued only when _db.CanAdd accepts its JSON form and no queued
                    // record has the same login, device and date, with DateTime equality compared
                    // down to ticks.
                    if (_db.CanAdd(flData.ToJobject()) && CanAdd(_toSend, flData))
                    {
                        AddToListIfNotContains(_toSend, flData);
                    }
                }
            }
            return null;
        }

        protected override async Task<object> ExecutePolicies()
        {
            foreach (var pol in _policies)
            {
                // A policy whose Event has no registered handler makes the dictionary lookup throw
                // KeyNotFoundException.
                _policyFuncs[pol.Event].Invoke(pol);
            }
            return null;
        }

        public override async Task<object> Send()
        {
            var alertStrings = Scheduler.Instance.suppressor.GetValues(ModuleId);
            // Returns early only when both the queue and the stored alerts are empty.
            if (_toSend.Count <= 0 && !(alertStrings.Count > 0))
            {
                return null;
            }

            var alerts = new List<Alert>();
            foreach (var aStr in alertStrings)
            {
                Alert a = Alert.Parse(aStr);
                alerts.Add(a);
            }

            ApiResult res = ApiClient.Call(new { method = "send_data_failedlogin", inventory = GetInventoryList().ToList(), alerts = alerts.ToJArray().ToList() });
            if (res.Success)
            {
                // On failure, the queue, the alerts and the file stay untouched, so the next Send
                // retries them.
                _lastSendDate = DateTime.Now;
                lock (_sync)
                {
                    foreach (var f in _toSend)
                    {
                        // Moving queued records into _db marks them as sent, which is what lets
                        // Collect's _db.CanAdd check turn them away later.
                        _db.AddIfNotContains(f.ToJobject());
                    }
                    _toSend.Clear();

                    if (alerts.Count > 0)
                    {
                        foreach (var alertString in alertStrings)
                        {
                            // Each alert string read at the start is marked used and then removed
                            // from the suppressor.
                            Scheduler.Instance.suppressor.SetUsed(ModuleId, alertString);
                            Scheduler.Instance.suppressor.RemoveValue(ModuleId, alertString);
                        }
                    }

                    // The whole array is rewritten on each successful send, inside the lock.
                    File.WriteAllText(_dataPath, _db.ToString());
                }
            }
            return null;
        }

        public override string ModuleId
        {
            get
            {
                return "failedlogin";
            }
        }

        /// <summary>
        /// Returns true when no item in the list has the same Login, Device and Date.
        /// </summary>
        public bool CanAdd(List<FailedLoginData> list, FailedLoginData item)
        {
            bool contains = list.Any(x => (x.Login == item.Login && x.Device == item.Device && x.Date == item.Date));
            return !contains;
        }

        public void AddToListIfNotContains(List<FailedLoginData> list, FailedLoginData item)
        {
            if (CanAdd(list, item)) list.Add(item);
        }

        public JArray GetInventoryList()
        {
            JArray jarray = new JArray();
            foreach (var f in _toSend)
            {
                JObject jo = (JObject)f.ToJobject();
                jo["date"] = (long)f.Date.Subtract(new DateTime(1970,1,1)).TotalMilliseconds;
                jarray.Add(jo);
            }
            return jarray;
        }

        /// <summary>
        /// Lists the queued records, not the stored ones.
        /// </summary>
        public JArray GetLoginsList()    
        {
            JArray credentialsList = new JArray();

            foreach (var c in _toSend)
            {
                credentialsList.Add("Time: [" + c.Date.ToString("MM/dd/yyyy HH:mm:ss") + "] Login: " + c.Login + " ");
            }

            return credentialsList;
        }
    }
    public class FailedLoginData
    {
        public string Login { get; set; }
        public string Device { get; set; }
        public DateTime Date { get; set; }

        public FailedLoginData()
        {}

        public override string ToString()
        {
            return string.Format(
                "Login: {0}  Device: {1}  Date: {2}",
                Login,
                Device,
                Date
            );
        }

        public JToken ToJobject()
        {
            JObject ob = new JObject();
            ob.Add("device", Device);
            ob.Add("login", Login);
            // The DateTime is used as is, with no time-zone conversion, and truncated to whole
            // milliseconds, so one minute past the epoch gives 60000.
            ob.Add("date", (long)Date.Subtract(new DateTime(1970, 01, 01)).TotalMilliseconds);
            return ob;
        }
    }
}
