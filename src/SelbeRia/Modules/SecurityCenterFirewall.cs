/*
 * Reads the firewall products registered with Windows Security Center through WMI and reports
 * them, along with an alert when none has the expected name. Collect rebuilds the _toSend snapshot
 * and sets parsed. PolicyExec compares each display name with a configured pattern and queues a
 * mismatch alert in the suppressor under ModuleId. Send posts the snapshot together with the
 * queued alerts and clears the snapshot, so the policy check has to run between Collect and Send.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using System.Timers;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using Newtonsoft.Json;
using System.Management;

namespace SelbeRia.Modules
{
    public class SecurityCenterFirewall : ModuleBase
    {
        /// <summary>
        /// One FirewallProduct entry with every WMI property kept as text; Device is the local
        /// machine name.
        /// </summary>
        public class SecurityCenterFirewallData
        {
            public string Device { get; set; }
            public string DisplayName { get; set; }
            public string InstanceGuid { get; set; }
            public string PathToSignedProductExe { get; set; }
            public string PathToSignedReportingExe { get; set; }
            public string ProductState { get; set; }
            public string Timestamp { get; set; }

            public override string ToString()
            {
                return "Device: " + Device +
                    "  DisplayName: " + DisplayName +
                    "  Timestamp: " + Timestamp;
            }

            /// <summary>
            /// Produces the object Send places in its data array, using snake_case keys such as
            /// display_name and reporting_path.
            /// </summary>
            public JToken ToJobject()
            {
                JObject value = new JObject();
                value.Add("device", Device);
                value.Add("display_name", DisplayName);
                value.Add("instance_guid", InstanceGuid);
                value.Add("product_path", PathToSignedProductExe);
                value.Add("reporting_path", PathToSignedReportingExe);
                value.Add("state", ProductState);
                value.Add("timestamp", Timestamp);
                return value;
            }
        }

        /// <summary>
        /// Snapshot shared by Collect (which replaces it), PolicyExec (which reads it) and Send
        /// (which clears it).
        /// </summary>
        List<SecurityCenterFirewallData> _toSend;
        string _uid;
        string _dataPath;
        JArray _db;
        object _sync = new object();

        /// <summary>
        /// Set only when the last Collect yielded at least one entry; it gates the name check.
        /// </summary>
        bool parsed = false;

        public SecurityCenterFirewall()
        {
            // The event code is the key ExecutePolicies uses to dispatch this policy.
            this._policyFuncs.Add("security-center-firewall", this.PolicyExec);
            this._policyCodes.Add("security-center-firewall");

            _toSend = new List<SecurityCenterFirewallData>();

            var path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            var uidPath = Path.Combine(path, "dns_id.txt");
            //read
            try
            {
                _uid = File.ReadAllText(uidPath);
            }
            catch { }
            // If the id file is missing, unreadable or blank, a new lowercase GUID is created and
            // written back; write errors are swallowed.
            if (string.IsNullOrWhiteSpace(_uid))
            {
                //create guid
                _uid = Guid.NewGuid().ToString().Trim("{".ToCharArray()).Trim("}".ToCharArray()).ToLower();
                try
                {
                    //write
                    File.WriteAllText(uidPath, _uid);
                }
                catch { }
            }

            // The data file is securitycenterfirewall.data in FsHelper.DataDir.
            _dataPath = Path.Combine(FsHelper.DataDir, this.ModuleId + ".data");
            if (!File.Exists(_dataPath))
            {

                _db = new JArray();

            }
            else
            {
                var temp = File.ReadAllText(_dataPath);
                if (!string.IsNullOrWhiteSpace(temp))
                {
                    // JArray.Parse throws from the constructor when the file holds something other
                    // than a JSON array.
                    _db = JArray.Parse(temp);
                }
                else
                {
                    _db = new JArray();
                }
            }

        }

        /// <summary>
        /// Queues an alert only when the mismatch check added info; nothing happens while parsed is
        /// false.
        /// </summary>
        private void PolicyExec(Policy policy)
        {
            Alert alert = new Alert(policy.Event);
            if (parsed)
            {
                var expectedFWName = policy.Config.GetString("expectedFirewallName");
                // Passes when at least one registered firewall's display name matches the
                // configured pattern through StringEx.WildCardMatch.
                var contains = _toSend.Any(x => StringEx.WildCardMatch(x.DisplayName, expectedFWName));
                if (!contains)
                {
                    // Lists every found name in quotes; for example, two products A and B produce
                    // Found:"A", "B", with no space after the colon.
                    var fwnames = _toSend.Select(x => "\"" + x.DisplayName + "\"").ToArray();
                    var fwnames2 = String.Join(", ", fwnames);
                    alert.AddInfo("Firewall name mismatch. Expected: \"" + expectedFWName + "\", Found:" + fwnames2);
                }
            }
            if (!alert.IsEmpty)
            {
                // Compact JSON kept under ModuleId until a successful Send removes it.
                Scheduler.Instance.suppressor.AddValue(this.ModuleId, alert.ToJObject().ToString(Formatting.None));
            }
        }


        /// <summary>
        /// Rebuilds the firewall snapshot from the local SecurityCenter2 namespace; exceptions are
        /// logged and the method always returns null.
        /// </summary>
        protected override async Task<object> Collect()
        {
            try
            {
                // Reset at the start, so any failure below leaves the policy check inactive.
                parsed = false;
                string ns = @"root\SecurityCenter2";
                ConnectionOptions options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                ManagementScope scope = new ManagementScope(@"\\.\" + ns, options);
                // Connect throws on failure; the catch below records the error.
                scope.Connect();
                if (scope.IsConnected)
                {
                    string query = "select * from FirewallProduct";
                    using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
                    using var results = searcher.Get();
                    var fwlist = results.Cast<ManagementObject>().ToList();
                    var tempList = new List<SecurityCenterFirewallData>();
                    foreach (ManagementObject wmiObject in fwlist)
                    {
                        SecurityCenterFirewallData obj = new SecurityCenterFirewallData();
                        obj.Device = Environment.MachineName;
                        // Null WMI properties are stored as "-".
                        obj.DisplayName = wmiObject.Properties["displayName"].Value?.ToString() ?? "-";
                        obj.InstanceGuid = wmiObject.Properties["instanceGuid"].Value?.ToString() ?? "-";
                        obj.PathToSignedProductExe = wmiObject.Properties["pathToSignedProductExe"].Value?.ToString() ?? "-";
                        obj.PathToSignedReportingExe = wmiObject.Properties["pathToSignedReportingExe"].Value?.ToString() ?? "-";
                        obj.ProductState = wmiObject.Properties["productState"].Value?.ToString() ?? "-";
                        obj.Timestamp = wmiObject.Properties["timestamp"].Value?.ToString() ?? "-";
                        tempList.Add(obj);
                    }
                    // Replaces the previous snapshot, so removed products disappear.
                    _toSend = tempList;
                    if (_toSend.Count > 0)
                    {
                        parsed = true;
                    }
                }
                // With the debug flag on and no entries, adds one fixed entry so that the policy
                // and send steps have data.
                if (_toSend.Count == 0 && Scheduler.Instance._debug)
                {
                    SecurityCenterFirewallData obj = new SecurityCenterFirewallData();
                    obj.Device = Environment.MachineName;
                    obj.DisplayName = "Generic Firewall";
                    obj.InstanceGuid = Guid.NewGuid().ToString();
                    obj.PathToSignedProductExe = "c:\\program.exe";
                    obj.PathToSignedReportingExe = "c:\\program.exe";
                    obj.ProductState = "";
                    obj.Timestamp = "11135";
                    _toSend.Add(obj);
                    parsed = true;
                }
            }
            catch (Exception e)
            {
                // The error message and the stack trace are logged as two entries.
                Logger.Log(this.ModuleId, e.Message, false);
                Logger.Log(this.ModuleId, e.StackTrace, false);
            }
            return null;
        }

        /// <summary>
        /// Invokes the registered handler for each policy by its event code; an unregistered code
        /// throws from the dictionary lookup.
        /// </summary>
        protected override async Task<object> ExecutePolicies()
        {
            foreach (var policy in _policies)
            {
                this._policyFuncs[policy.Event].Invoke(policy);
            }
            return null;
        }

        /// <summary>
        /// Skips the call only when the snapshot and the alert queue are both empty.
        /// </summary>
        public override async Task<object> Send()
        {
            var alertStrings = Scheduler.Instance.suppressor.GetValues(this.ModuleId);
            if (_toSend.Count == 0 && alertStrings.Count == 0)
            {
                //nothing to send!
                return null;
            }
            List<Alert> alerts = new List<Alert>();
            foreach (var aStr in alertStrings)
            {
                var alert = Alert.Parse(aStr);
                alerts.Add(alert);
            }

            // A single call carries the snapshot, the parsed alerts and the machine name.
            ApiResult res = ApiClient.Call(new
            {
                method = "send_data_scfw",
                data = GetJSONList(_toSend).ToList(),
                alerts = alerts.ToJArray().ToList(),
                device = Environment.MachineName
            });
            if (res.Success)
            {
                // Alerts are marked used and removed only after a successful call; on failure they
                // stay queued for the next attempt.
                if (alerts.Count > 0)
                {
                    foreach (var alertString in alertStrings)
                    {
                        Scheduler.Instance.suppressor.SetUsed(this.ModuleId, alertString);
                        Scheduler.Instance.suppressor.RemoveValue(this.ModuleId, alertString);
                    }
                }
            }
            // The snapshot is dropped regardless of the result and is rebuilt by the next Collect.
            _toSend.Clear();
            return null;
        }

        /// <summary>
        /// Used for the data file name, the suppressor key and log entries.
        /// </summary>
        public override string ModuleId => "securitycenterfirewall";

        /// <summary>
        /// Maps each entry through ToJobject in list order.
        /// </summary>
        private JArray GetJSONList(List<SecurityCenterFirewallData> items)
        {
            JArray result = new JArray();
            foreach (var item in items)
            {
                result.Add(item.ToJobject());
            }
            return result;
        }
    }
}
