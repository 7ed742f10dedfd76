/*
 * Finds the newest hotfix install date through the WMI class Win32_QuickFixEngineering, raises an
 * alert when it is older than a policy's day threshold, and reports both to the API. Collect sets
 * _data and copies it into _toSend under _sync. ExecPolicy reads _data, so Collect must run first.
 * Send posts the pending date with any alerts queued in the suppressor, and on success records the
 * date in the JSON array saved to osupdates.data. The constructor reads a host id from dns_id.txt
 * beside the executable, or creates one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace SelbeRia.Modules
{
    public class OSUpdate : ModuleBase
    {
        /// <summary>
        /// Newest install date from the last Collect.
        /// </summary>
        private DateTime? _data;
        /// <summary>
        /// Date waiting to be sent; cleared after a successful Send and guarded by _sync.
        /// </summary>
        private DateTime? _toSend;
        private string _uid;
        private string _dataPath;
        /// <summary>
        /// Dates already sent, loaded from and saved to _dataPath.
        /// </summary>
        private JArray _db;
        private object _sync = new object();

        public OSUpdate()
        {
            // ExecutePolicies looks up handlers by policy.Event, so a policy whose event is not
            // registered here throws KeyNotFoundException.
            _policyFuncs.Add("os-updates", ExecPolicy);

            _policyCodes.Add("os-updates");

            var exePath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            var idPath = Path.Combine(exePath, "dns_id.txt");

            try
            {
                _uid = File.ReadAllText(idPath);
            }
            catch { }

            if (string.IsNullOrWhiteSpace(_uid))
            {
                // Creates a new lowercase hyphenated id when the file is missing, unreadable or
                // blank.
                _uid = System.Guid.NewGuid().ToString().Trim("{".ToCharArray()).Trim("}".ToCharArray()).ToLower();
                try 
                {
                    // A failed write is ignored, so the next start generates a different id.
                    File.WriteAllText(idPath, _uid);
                } 
                catch { }
            }

            _dataPath = Path.Combine(FsHelper.DataDir, "osupdates.data");
            // A missing or blank file starts an empty list, but malformed JSON makes JArray.Parse
            // throw out of the constructor.
            if (!File.Exists(_dataPath))
            {
                _db = new JArray();
            }
            else
            {
                string dataString = File.ReadAllText(_dataPath);

                if (!string.IsNullOrWhiteSpace(dataString))
                {
                    _db = JArray.Parse(dataString);
                }
                else
                {
                    _db = new JArray();
                }
            }
        }

        protected void ExecPolicy(Policy policy)
        {
            Alert alert = new Alert(policy.Event);

            var alertLatestUpdateDays = JSONExt.GetInt(policy.Config, "alertLatestUpdateDays");

            if (alertLatestUpdateDays > 0)
            {
                // Throws InvalidOperationException if Collect has not set _data. Example: a
                // threshold of 30 with the latest update 45 days ago gives 45 >= 30, so the date
                // is added to the alert.
                var daysSinceLatestUpdate = (DateTime.Now - _data.Value).TotalDays;

                if (daysSinceLatestUpdate >= alertLatestUpdateDays)
                {
                    alert.AddInfo(_data.Value.ToString("MM/dd/yyyy"));
                }
            }

            if (!alert.IsEmpty)
            {
                // Queues the alert as compact JSON under this module's id for Send to pick up.
                Scheduler.Instance.suppressor.AddValue(this.ModuleId, alert.ToJObject().ToString(Formatting.None));
            }
        }

        protected override async Task<object> Collect()
        {
            string query = "SELECT * FROM Win32_QuickFixEngineering";

            List<DateTime> dates = new List<DateTime>();

            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\root\cimv2", options);

            scope.Connect();

            if (scope.IsConnected)
            {
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
                using ManagementObjectCollection results = searcher.Get();
                List<ManagementObject> collection = results.Cast<ManagementObject>().ToList();

                foreach (ManagementObject entry in collection)
                {
                    try
                    {
                        // A null InstalledOn makes ToString throw; the catch below logs it and
                        // skips the entry.
                        string dateString = entry.Properties["InstalledOn"].Value.ToString();

                        if (string.IsNullOrWhiteSpace(dateString))
                        {
                            continue;
                        }

                        // Accepts one- or two-digit month and day; any other format throws
                        // FormatException and the entry is skipped.
                        DateTime date = DateTime.ParseExact(dateString, "M/d/yyyy", CultureInfo.InvariantCulture);

                        dates.Add(date);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(ex.Message, false);
                        Logger.Log(ex.StackTrace, false);
                    }
                }
            }

            if (dates.Count > 0)
            {
                _data = dates.Max();
            }
            else
            {
                // With no parsable dates the value is set 100 days back, so any threshold of 100
                // days or less raises an alert.
                _data = DateTime.Now.AddDays(-100);
            }

            lock (_sync)
            {
                _toSend = _data;
            }

            return null;
        }

        protected override async Task<object> ExecutePolicies()
        {
            foreach (Policy policy in _policies)
            {
                // Handlers run one after another in the order of _policies.
                _policyFuncs[policy.Event].Invoke(policy);
            }

            return null;
        }

        public override async Task<object> Send()
        {
            List<string> alertStrings = Scheduler.Instance.suppressor.GetValues(this.ModuleId);

            // Nothing is posted when there is neither a pending date nor a queued alert.
            if (!_toSend.HasValue && !(alertStrings.Count > 0))
            {
                return null;
            }

            List<Alert> alerts = new List<Alert>();

            foreach (string aStr in alertStrings)
            {
                var a = Alert.Parse(aStr);

                alerts.Add(a);
            }

            Logger.Log(this.ModuleId, "calling send_data_osupdates", true);

            // The date goes out as a string of whole milliseconds since 1970-01-01, with no
            // time-zone conversion; one day after that point gives "86400000".
            ApiResult res = ApiClient.Call(new
            {
                method = "send_data_osupdates",
                hostname = Environment.MachineName,
                data = _toSend.HasValue ? ((long)_toSend.Value.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds).ToString() : null,
                alerts = alerts.ToJArray().ToList()
            });

            if (res.Success)
            {
                lock (_sync)
                {
                    if (_toSend.HasValue)
                    {
                        // Skips dates already in the list, so repeated sends leave no duplicates.
                        _db.AddIfNotContains(_toSend);
                    }

                    _toSend = null;

                    // if we sent alerts, update suppressor
                    if (alerts.Count > 0)
                    {
                        // Each alert string is marked used and then removed, so it is not sent
                        // again.
                        foreach (string alertString in alertStrings)
                        {
                            Scheduler.Instance.suppressor.SetUsed(this.ModuleId, alertString);
                            Scheduler.Instance.suppressor.RemoveValue(this.ModuleId, alertString);
                        }
                    }

                    // Rewrites the whole file while still holding the lock.
                    File.WriteAllText(_dataPath, _db.ToString());
                }
            }

            return null;
        }

        public override string ModuleId
        {
            get
            {
                return "osupdates";
            }
        }
    }
}
