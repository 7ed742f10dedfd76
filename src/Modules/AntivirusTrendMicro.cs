/*
 * Reports the state of a Trend Micro client on this machine. Collect checks over WMI whether one
 * of its monitor processes is running, reads the engine version and pattern date from the
 * registry, and queues a record of them. PolicyExec runs through ExecutePolicies for each
 * "av-trendmicro" policy; it compares the stored version and date with the policy's limits and
 * hands any alert to the scheduler's suppressor as compact JSON. Send posts the queued records and
 * the pending alerts in one API call and, on success, empties the queue and retires those alerts.
 * The fields version, update and parsed carry the last Collect result to the policy check and to
 * Send.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace SelbeRia.Modules
{
    public class AntivirusTrendMicro : ModuleBase
    {
        /// <summary>
        /// Holds one reading of the client; Device is filled from the machine name when the object
        /// is created.
        /// </summary>
        public class AntivirusTrendMicroData
        {
            public AntivirusTrendMicroData()
            {
                this.Device = Environment.MachineName;
            }

            public String Device { get; set; }
            public String Version { get; set; }
            public DateTime UpdateDate { get; set; }

            public override string ToString()
            {
                return string.Format("Device: {0}  Version: {1}  UpdateDate: {2}", this.Device, this.Version, this.UpdateDate);
            }

            /// <summary>
            /// Builds the API payload. update is sent as whole milliseconds since the Unix epoch,
            /// counted from UpdateDate as stored with no time-zone conversion; the Int64 cast drops
            /// any fractional part.
            /// </summary>
            public JToken ToJobject()
            {
                JObject obj = new JObject();
                obj.Add("device", this.Device);
                obj.Add("version", this.Version);
                obj.Add("update", (Int64)this.UpdateDate.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds);

                return obj;
            }
        }

        /// <summary>
        /// Records waiting for the next successful Send; AddToSend keeps exact duplicates out.
        /// </summary>
        private List<AntivirusTrendMicroData> _toSend;
        private String _uid;
        private String _dataPath;
        private JArray _db;
        private Object _sync = new Object();
        /// <summary>
        /// Last values read by Collect; they are overwritten on each run that finds a running
        /// client process.
        /// </summary>
        private string version = null;
        private string updateString = null;
        /// <summary>
        /// Key below SOFTWARE\WOW6432Node or SOFTWARE where Collect looks for EngineMin and
        /// PatternDate.
        /// </summary>
        private string regPath = @"TrendMicro\PC-cillinNTCorp\CurrentVersion\Misc.";
        /// <summary>
        /// Starts 100 days before construction; PolicyExec ignores it until parsed is true.
        /// </summary>
        private DateTime update = DateTime.Now.AddDays(-100);
        /// <summary>
        /// True only when the last Collect turned a pattern date into update, or set the debug
        /// values; PolicyExec and Send both check it.
        /// </summary>
        private bool parsed = false;

        public AntivirusTrendMicro()
        {
            // Registers the handler that ExecutePolicies looks up by a policy's Event code.
            this._policyFuncs.Add("av-trendmicro", PolicyExec);
            this._policyCodes.Add("av-trendmicro");

            _toSend = new List<AntivirusTrendMicroData>();
            // The machine id lives in dns_id.txt next to the executable. If that file cannot be
            // read or is blank, a new lowercase GUID is written back. A failed write is ignored,
            // so the id is made again on the next start.
            String exePath = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            String uidPath = Path.Combine(exePath, "dns_id.txt");
            try
            {
                this._uid = File.ReadAllText(uidPath);
            }
            catch
            {
            }
            if (String.IsNullOrWhiteSpace(this._uid))
            {
                this._uid = Guid.NewGuid().ToString().Trim('{').Trim('}').ToLower();
                try
                {
                    File.WriteAllText(uidPath, this._uid);
                }
                catch
                {
                }
            }
            // Loads this module's store, named ModuleId plus ".data" under FsHelper.DataDir, as a
            // JSON array. A missing or blank file gives an empty array, while malformed JSON
            // throws out of the constructor.
            this._dataPath = System.IO.Path.Combine(FsHelper.DataDir, this.ModuleId + ".data");
            if (!File.Exists(_dataPath))
            {
                _db = new JArray();
            }
            else
            {
                var s = File.ReadAllText(this._dataPath);
                if (!string.IsNullOrWhiteSpace(s))
                {
                    this._db = JArray.Parse(s);
                }
                else
                {
                    this._db = new JArray();
                }
            }
        }

        /// <summary>
        /// Builds one alert for the policy's event from the last Collect result. Nothing is checked
        /// when parsed is false, and an alert with no info lines is dropped.
        /// </summary>
        private void PolicyExec(Policy policy)
        {
            Alert alert = new Alert(policy.Event);
            if (this.parsed)
            {
                {
                    // signatureVersionCheck is the lowest acceptable version. A blank value skips
                    // the check; otherwise VersionHelper.IsOK decides, and a failure adds the
                    // current version to the alert.
                    String oldestVersion = policy.Config.GetString("signatureVersionCheck");
                    if (!string.IsNullOrWhiteSpace(oldestVersion))
                    {
                        if (!Helpers.VersionHelper.IsOK(version, oldestVersion))
                        {
                            alert.AddInfo("Version Warning: " + this.version);
                        }
                    }

                    // latestUpdateDifferenceDays must parse as an integer or the age check is
                    // skipped. For example, a pattern date 20 days old and a limit of "14" give
                    // diff 20 > 14, which adds "Days Without Update: 20". A limit of "20" adds
                    // nothing, because the test is strictly greater.
                    String diffDaysString = policy.Config.GetString("latestUpdateDifferenceDays");
                    int diffDays = 0;
                    if (int.TryParse(diffDaysString, out diffDays))
                    {
                        int diff = (DateTime.Now - this.update).Days;
                        if (diff > diffDays)
                        {
                            alert.AddInfo(String.Format("Days Without Update: {0}", diff));
                        }
                    }
                }
            }

            if (!alert.IsEmpty)
            {
                // Alerts wait in the suppressor under ModuleId until Send delivers them.
                Scheduler.Instance.suppressor.AddValue(this.ModuleId, alert.ToJObject().ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        protected override async Task<Object> Collect()
        {
            try
            {
                // Reset first, so a failed or skipped read leaves PolicyExec and Send treating
                // this run as having no data.
                parsed = false;
                // Root value that WMI registry calls use for HKEY_LOCAL_MACHINE. The WOW6432Node
                // branch is tried before the plain SOFTWARE key.
                UInt32 hklmroot = 0x80000002;
                var subkeys = new string[] { @"SOFTWARE\WOW6432Node", @"SOFTWARE" };

                bool procExists = false;
                ConnectionOptions options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                ManagementScope scope = new ManagementScope("\\\\.\\root\\cimv2", options);
                scope.Connect();
                if (scope.IsConnected)
                {
                    // Matches on the Win32_Process Name with and without the .exe suffix; finding
                    // any one of these processes is enough to go on to the registry reads.
                    var procNames = new string[] { "PccNTMon.exe", "EndpointBasecamp.exe", "PccNTMon", "EndpointBasecamp" };
                    var where = "(" + string.Join(" OR ", procNames.Select(x => "Name='" + x + "'").ToArray()) + ")";
                    var query = "select * from Win32_Process where " + where;
                    ObjectQuery procQuery = new ObjectQuery(query);
                    using (var procSearcher = new System.Management.ManagementObjectSearcher(scope, procQuery))
                    {
                        using (var collection = procSearcher.Get())
                        {
                            procExists = collection.Cast<ManagementObject>().Any();
                        }
                    }

                    if (procExists)
                    {
                        // Each value is read from WOW6432Node first, and from SOFTWARE only if
                        // that result is null or blank.
                        version = Helpers.RegWMIHelper.GetRegStringValue(hklmroot, subkeys[0] + "\\" + this.regPath, "EngineMin");
                        updateString = Helpers.RegWMIHelper.GetRegStringValue(hklmroot, subkeys[0] + "\\" + this.regPath, "PatternDate");
                        if (string.IsNullOrWhiteSpace(updateString))
                        {
                            updateString = Helpers.RegWMIHelper.GetRegStringValue(hklmroot, subkeys[1] + "\\" + this.regPath, "PatternDate");
                        }
                        if (string.IsNullOrWhiteSpace(version))
                        {
                            version = Helpers.RegWMIHelper.GetRegStringValue(hklmroot, subkeys[1] + "\\" + this.regPath, "EngineMin");
                        }
                        // The pattern date is expected as yyyyMMdd. ParseExact is tried first;
                        // then the first eight characters are split into year, month and day, so a
                        // value with text after those eight digits still parses. Each failed
                        // attempt logs its exception, and if both fail, parsed stays false and no
                        // record is queued.
                        if (!string.IsNullOrWhiteSpace(updateString))
                        {
                            try
                            {
                                updateString = updateString.Trim();
                                DateTime d = DateTime.ParseExact(updateString, "yyyyMMdd", null);
                                this.update = d;
                                parsed = true;
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(this.ModuleId, ex.Message, false);
                                Logger.Log(this.ModuleId, ex.StackTrace, false);
                            }
                            try
                            {
                                if (!parsed)
                                {
                                    var day = int.Parse(updateString.Substring(6, 2));
                                    var month = int.Parse(updateString.Substring(4, 2));
                                    var year = int.Parse(updateString.Substring(0, 4));
                                    DateTime d = new DateTime(year, month, day, 0, 0, 0);
                                    this.update = d;
                                    parsed = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(this.ModuleId, ex.Message, false);
                                Logger.Log(this.ModuleId, ex.StackTrace, false);
                            }
                        }

                        if (parsed)
                        {
                            // An identical reading is not queued twice, so repeated runs with
                            // unchanged values hold one record until Send clears the queue.
                            AntivirusTrendMicroData item = new AntivirusTrendMicroData();
                            item.Version = this.version;
                            item.UpdateDate = this.update;

                            AddToSend(item);

                            this.parsed = true;
                        }
                    }

                    // In scheduler debug mode, a run with no real reading substitutes a fixed
                    // version and a date 20 days back, and queues them like a real reading.
                    if (!parsed && Scheduler.Instance._debug)
                    {
                        this.parsed = true;
                        this.version = "11.10.45.46";
                        this.update = DateTime.Now.AddDays(-20);

                        AntivirusTrendMicroData item = new AntivirusTrendMicroData();
                        item.Version = this.version;
                        item.UpdateDate = this.update;

                        AddToSend(item);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any WMI or registry failure is logged and swallowed; Collect always returns
                // null.
                Logger.Log(this.ModuleId, ex.Message, false);
                Logger.Log(this.ModuleId, ex.StackTrace, false);
            }

            return null;
        }

        protected override async Task<Object> ExecutePolicies()
        {
            // Calls the handler registered under each policy's Event code, in the order the
            // policies are held.
            foreach (Policy policy in this._policies)
            {
                this._policyFuncs[policy.Event](policy);
            }
            return null;
        }

        public override async Task<Object> Send()
        {
            // Nothing is sent when the last Collect produced no reading and no alerts are pending;
            // records queued earlier stay queued in that case.
            List<String> alertStrings = Scheduler.Instance.suppressor.GetValues(this.ModuleId);

            if (!parsed && !(alertStrings.Count > 0))
            {
                return null;
            }

            List<Alert> alerts = new List<Alert>();
            foreach (String aStr in alertStrings)
            {
                Alert alert = Alert.Parse(aStr);
                alerts.Add(alert);
            }

            // One call carries the queued records, the parsed alerts and the machine name.
            ApiResult res = ApiClient.Call(new
            {
                method = "send_data_antivirustrendmicro",
                data = GetJSONList(this._toSend).ToList(),
                alerts = alerts.ToJArray().ToList(),
                device = Environment.MachineName
            });
            // Only a successful call empties the queue and marks each pending alert used before
            // removing it; on failure both stay for the next Send.
            if (res.Success)
            {
                Logger.Log(this.ModuleId, "information sent", true);
                this._toSend.Clear();

                if (alerts.Count > 0)
                {
                    foreach (String alertString in alertStrings)
                    {
                        Scheduler.Instance.suppressor.SetUsed(this.ModuleId, alertString);
                        Scheduler.Instance.suppressor.RemoveValue(this.ModuleId, alertString);
                    }
                }
            }

            return null;
        }

        public override String ModuleId
        {
            get { return "antivirustrendmicro"; }
        }

        private JArray GetJSONList(List<AntivirusTrendMicroData> items)
        {
            JArray arr = new JArray();
            foreach (AntivirusTrendMicroData item in items)
            {
                arr.Add(item.ToJobject());
            }
            return arr;
        }

        /// <summary>
        /// Returns true when no queued record has the same compact JSON as item. Every field,
        /// Device included, must match for a record to count as a duplicate.
        /// </summary>
        private Boolean CanAddToSend(AntivirusTrendMicroData item)
        {
            Boolean contains = !this._toSend.Any(x => x.ToJobject().ToString(Newtonsoft.Json.Formatting.None) == item.ToJobject().ToString(Newtonsoft.Json.Formatting.None));
            return contains;
        }

        private void AddToSend(AntivirusTrendMicroData item)
        {
            if (CanAddToSend(item))
            {
                this._toSend.Add(item);
            }
        }
    }
}
