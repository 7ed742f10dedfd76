/*
 * Reads the computer's Win32_ComputerSystem record through WMI, queues it for sending unless an
 * identical record is already queued, and posts it with any stored alerts to the API.
 * ExecutePolicy compares the queued record's domain with the domain a policy expects and stores a
 * mismatch as an alert string in the scheduler's suppressor. Collect and Send both change the
 * queue under the same lock, and the queue is cleared only after a successful call, so a failed
 * send is retried with the same record.
 */
using SelbeRia.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace SelbeRia.Modules {
    public class ComputerAnalysis : ModuleBase {

        private List<ComputerAnalysisData> _data;
        private List<ComputerAnalysisData> _toSend;
        private string _uid;
        private string _dataPath;
        private JArray _db;
        private object _sync = new object();

        /// <summary>
        /// Uses the same dns_id.txt file beside the executable as the autorun module, reading it or
        /// creating a new lowercase GUID when it is missing or blank.
        /// </summary>
        public ComputerAnalysis() {
            _policyFuncs.Add("computer-analysis", ExecutePolicy);
            _policyCodes.Add("computer-analysis");
            _data = new List<ComputerAnalysisData>();
            _toSend = new List<ComputerAnalysisData>();

            var path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            var file = Path.Combine(path, "dns_id.txt");
            try {
                _uid = File.ReadAllText(file);
            }
            catch { }
            if(System.String.IsNullOrWhiteSpace(_uid)) {
                _uid = Guid.NewGuid().ToString().Trim("{".ToCharArray()).Trim("}".ToCharArray()).ToLower();
                try {
                    File.WriteAllText(file, _uid);
                }
                catch { }
            }

            // Loaded from this module's .data file, or an empty array when the file is missing or
            // blank.
            _dataPath = Path.Combine(FsHelper.DataDir, this.ModuleId + ".data");
            if(!File.Exists(_dataPath)) {
                _db = new JArray();
            }
            else {
                var txt = File.ReadAllText(_dataPath);
                if(!System.String.IsNullOrWhiteSpace(txt)) {
                    _db = JArray.Parse(txt);
                }
                else {
                    _db = new JArray();
                }
            }
        }

        protected void ExecutePolicy(Policy policy) {
            Alert alert = new Alert(policy.Event);
            // The domain check reads the first queued record, so after a successful Send has
            // cleared the queue no alert is raised until the next Collect queues a record again.
            string expDom = policy.Config.GetString("expectedDomainName");

            if (policy.Config.GetBoolean("alertIfNotInDomain")) {
                var item = _toSend.FirstOrDefault();
                if (item != null) {
                    // The comparison ignores case, so "CORP" and "corp" match; a record whose WMI
                    // Domain was null holds "-" and therefore differs from any real domain name.
                    if (item.Domain.ToLower() != expDom.ToLower()) {
                        alert.AddInfo("Expected domain: " + expDom + " User domain: " + (item.Domain ?? "-"));
                    }
                }
            }

            if(!alert.IsEmpty) {
                Scheduler.Instance.suppressor.AddValue(this.ModuleId, alert.ToJObject().ToString(Formatting.None));
            }
        }

        protected async override Task<object> Collect() {
            try {
                var aux = new List<ComputerAnalysisData>();
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
                using ManagementObjectCollection results = searcher.Get();
                var found = results.Cast<System.Management.ManagementObject>();

                // Only the first instance returned by the query is recorded, so the list holds
                // zero or one item.
                if (found.Any()) {
                    var item = found.FirstOrDefault();
                    if (item != null) {
                        // Any property WMI returns as null is stored as "-", so every field of the
                        // record is non-null.
                        aux.Add(new ComputerAnalysisData {
                            Device = Environment.MachineName,
                            Name = item["Name"]?.ToString() ?? "-",
                            Caption = item["Caption"]?.ToString() ?? "-",
                            Description = item["Description"]?.ToString() ?? "-",
                            Status = item["Status"]?.ToString() ?? "-",
                            DNSHostName = item["DNSHostName"]?.ToString() ?? "-",
                            Domain = item["Domain"]?.ToString() ?? "-",
                            PartOfDomain = item["PartOfDomain"]?.ToString() ?? "-"
                        });
                    }
                }

                _data = aux;
                // The lock keeps Send from clearing the queue while new records are being added.
                lock (_sync) {
                    foreach (var item in _data) {
                        if (CanAddToSend(item)) {
                            AddToSend(item);
                        }
                    }
                }
                Logger.Log(this.ModuleId, $"collected {_data.Count} items", true);
            }
            catch (Exception ex) {
                // Any WMI or query failure is logged with its stack trace and leaves both lists
                // unchanged.
                Logger.Log(this.ModuleId, ex.Message, false);
                Logger.Log(this.ModuleId, ex.StackTrace, false);
            }
            return null;
        }

        protected async override Task<object> ExecutePolicies() {
            foreach (var policy in _policies) {
                _policyFuncs[policy.Event].Invoke(policy);
            }
            return null;
        }

        public async override Task<object> Send() {
            var alertStrings = Scheduler.Instance.suppressor.GetValues(this.ModuleId);
            // Nothing is posted when the queue is empty and no alerts are stored.
            if(_toSend.Count <= 0 && !(alertStrings.Count > 0)) {
                return null;
            }
            List<Alert> alerts = new List<Alert>();
            foreach(var aStr in alertStrings) {
                var a = Alert.Parse(aStr);
                alerts.Add(a);
            }

            // Sends the whole queue and every stored alert in one request tagged with the machine
            // name.
            ApiResult res = ApiClient.Call(new { method = "send_data_computeranalysis", data = GetJSONList(_toSend).ToList(), alerts = alerts.ToJArray().ToList(), device = Environment.MachineName });
            if(res.Success) {
                // The queue and the alert strings are cleared only when the call succeeds;
                // otherwise both are kept for the next Send.
                lock (_sync) {
                    _toSend.Clear();
                    if (alerts.Count > 0)
                    {
                        foreach (var alertString in alertStrings)
                        {
                            Scheduler.Instance.suppressor.SetUsed(this.ModuleId, alertString);
                            Scheduler.Instance.suppressor.RemoveValue(this.ModuleId, alertString);
                        }
                    }
                }
            }
            return null;
        }

        private JArray GetJSONList(List<ComputerAnalysis.ComputerAnalysisData> items) {
            JArray jarr = new JArray();
            foreach(var item in items) {
                jarr.Add(item.ToJobject());
            }
            return jarr;
        }

        private bool CanAddToSend(ComputerAnalysisData item) {
            // Records are compared by their compact JSON, so every serialized field, device
            // included, must match for a record to count as already queued.
            bool add = !_toSend.Any(x => x.ToJobject().ToString(Formatting.None) == item.ToJobject().ToString(Formatting.None));
            return add;
        }

        private void AddToSend(ComputerAnalysisData item) {
            // Checks again before adding, so calling this directly cannot queue a duplicate
            // either.
            if(CanAddToSend(item)) {
                _toSend.Add(item);
            }
        }


        public override string ModuleId { get { return "computeranalysis"; } }

        /// <summary>
        /// Holds one Win32_ComputerSystem snapshot; PartOfDomain is kept as the text of the WMI
        /// value rather than a bool.
        /// </summary>
        public class ComputerAnalysisData {
            public string Device { get; set; }
            public string Name { get; set; }
            public string Caption { get; set; }
            public string Description { get; set; }
            public string Status { get; set; }
            public string DNSHostName { get; set; }
            public string Domain { get; set; }
            public string PartOfDomain { get; set; }
            public ComputerAnalysisData() { }

            public override string ToString() {
                return "Name: " + Name + "  Caption: " + Caption + "  Domain: " + Domain;
            }

            public JToken ToJobject() {
                var aux = new JObject();
                aux.Add("device", Device);
                aux.Add("name", Name);
                aux.Add("caption", Caption);
                aux.Add("description", Description);
                aux.Add("status", Status);
                aux.Add("dns_hostname", DNSHostName);
                aux.Add("domain", Domain);
                aux.Add("part_of_domain", PartOfDomain);
                return aux;
            }
        }
    }
}
