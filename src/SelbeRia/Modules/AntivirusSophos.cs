/*
 * Reports the installed Sophos antivirus version and its last update time for this machine, and
 * raises policy alerts about them. Collect uses WMI to check that one of the listed processes is
 * running. It then reads DisplayVersion and LastUpdateTime from the registry and queues one
 * record. PolicyExec compares the version and update age from that Collect against each policy's
 * config and stores alerts in the scheduler's suppressor. Send delivers the queued records and
 * pending alerts through ApiClient. The parsed, version and update fields carry the result of one
 * Collect into the later calls, so policy checks only have data after a Collect that set parsed.
 */
using SelbeRia.Helpers;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading.Tasks;

namespace SelbeRia.Modules
{
    public class AntivirusSophos : ModuleBase
    {
        /// <summary>
        /// One reading for one machine; the constructor fills Device from the machine name, so
        /// every record carries the host.
        /// </summary>
        public class AntivirusSophosData
        {
            public string Device { get; set; }
            public string Version { get; set; }
            public DateTime UpdateDate { get; set; }

            public AntivirusSophosData()
            {
                this.Device = Environment.MachineName;
            }

            public override string ToString()
            {
                return $"Device: {this.Device}  Version: {this.Version}  UpdateDate: {this.UpdateDate}";
            }

            /// <summary>
            /// Builds the JSON shape sent to the API. The update value is milliseconds since the
            /// Unix epoch, taken from the UTC form of UpdateDate, so a time one day after the epoch
            /// gives 86400000.
            /// </summary>
            public JToken ToJobject()
            {
                var item = new JObject();
                item.Add("device", this.Device);
                item.Add("version", this.Version);
                item.Add("update", (long)this.UpdateDate.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds);
                return item;
            }
        }
        /// <summary>
        /// Records waiting for Send; AddToSend keeps out duplicates and Send clears the list after
        /// each call that sends.
        /// </summary>
        private List<AntivirusSophosData> _toSend;
        private string _uid;
        private string _dataPath;
        private JArray _db;
        private Object _sync = new object();
        private string version = null;
        private string updateString = null;
        private string regPath = @"Sophos\AutoUpdate\UpdateStatus\CloudSubscriptions\WindowsCloudAV";
        private DateTime update = DateTime.Now.AddDays(-100);
        /// <summary>
        /// True only after the latest Collect read a nonzero LastUpdateTime or filled in debug
        /// data; it gates both PolicyExec and Send.
        /// </summary>
        private bool parsed = false;
        /// <summary>
        /// Unix seconds read from the registry; zero means the value was not found at either
        /// registry path.
        /// </summary>
        private long updateSeconds = 0;

        private bool notify = false;
        private int days = 0;

        /// <summary>
        /// Registers PolicyExec under the "av-sophos" event code, reads or creates an id stored in
        /// dns_id.txt beside the executable, and then loads the module's data file into _db.
        /// </summary>
        public AntivirusSophos() : base()
        {
            this._policyFuncs.Add("av-sophos", PolicyExec);
            this._policyCodes.Add("av-sophos");

            this._toSend = new List<AntivirusSophosData>();

            //getting unique id
            var appDir = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            var idPath = Path.Combine(appDir, "dns_id.txt");

            // A missing or unreadable id file is ignored; the whitespace check below then creates
            // a new id.
            try
            {
                _uid = File.ReadAllText(idPath);
            }
            catch (Exception ex)
            {
            }

            if (String.IsNullOrWhiteSpace(_uid))
            {
                // A lowercase GUID without braces. If the write fails, the error is ignored and a
                // new id is created on the next start.
                _uid = Guid.NewGuid().ToString().Trim('{').Trim('}').ToLower();

                try
                {
                    File.WriteAllText(idPath, _uid);
                }
                catch (Exception ex)
                {
                }
            }

            //load db
            this._dataPath = Path.Combine(FsHelper.DataDir, ModuleId + ".data");

            // A missing file or whitespace-only text gives an empty array; malformed JSON makes
            // JArray.Parse throw out of the constructor.
            if (!File.Exists(_dataPath))
            {
                _db = new JArray();
            }
            else
            {
                var text = File.ReadAllText(_dataPath);
                if (!String.IsNullOrWhiteSpace(text))
                {
                    _db = JArray.Parse(text);
                }
                else
                {
                    _db = new JArray();
                }
            }
        }

        /// <summary>
        /// Builds an alert for the policy's event from the last Collect's values. When nothing was
        /// parsed, the alert stays empty and nothing is queued.
        /// </summary>
        private void PolicyExec(Policy policy)
        {
            var alert = new Alert(policy.Event);

            if (this.parsed)
            {
                // obtener la version minima recomendada
                var minimumVersionStr = JSONExt.GetString(policy.Config, "signatureVersionCheck");

                if (!String.IsNullOrWhiteSpace(minimumVersionStr))
                {
                    if (!VersionHelper.IsOK(this.version, minimumVersionStr))
                    {
                        alert.AddInfo($"Version Warning: {this.version}");
                    }
                }

                var maxDifferenceStr = JSONExt.GetString(policy.Config, "latestUpdateDifferenceDays");
                int maxDifference = 0;
                // A missing or non-numeric day limit skips the age check. Age is truncated to
                // whole days, so 10.9 days counts as 10, and it must be strictly greater than the
                // limit: with a limit of 10, 11 days alerts and 10 does not.
                if (int.TryParse(maxDifferenceStr, out maxDifference))
                {
                    var days = (int)(DateTime.Now - this.update).TotalDays;
                    if (days > maxDifference)
                    {
                        alert.AddInfo($"Days Without Update: {days}");
                    }
                }
            }

            if (!alert.IsEmpty)
            {
                // Stores the alert as compact JSON under this module id; Send reads it back from
                // there.
                Scheduler.Instance.suppressor.AddValue(this.ModuleId, alert.ToJObject().ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        /// <summary>
        /// Resets parsed and updateSeconds on every run, so a failed read never leaves the previous
        /// result active.
        /// </summary>
        override protected async Task<object> Collect()
        {
            try
            {
                this.parsed = false;
                this.updateSeconds = 0;

                var pc = "localhost";
                var ns = @"root\CIMV2";
                uint hklmroot = 0x80000002;

                var subkeys = new string[] { @"SOFTWARE\WOW6432Node", @"SOFTWARE" };

                var procExists = false;

                var options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                var scope = new ManagementScope(@"\\.\root\cimv2", options);
                // A connection or query failure throws into the outer catch, which logs the
                // message and stack trace; parsed stays false.
                scope.Connect();

                if (scope.IsConnected)
                { // revisar que sophos este instalado
                    var procNames = new string[] { "PccNTMon.exe", "EndpointBasecamp.exe", "PccNTMon", "EndpointBasecamp" };
                    // Joins one Name test per process name with OR, for example (Name='A' OR
                    // Name='B').
                    string where = "(" + String.Join(" OR ", procNames.Select(x => $"Name='{x}'").ToArray()) + ")";
                    string query = "select * from Win32_Process where " + where;

                    var procQuery = new ObjectQuery(query);
                    using (var procSearcher = new ManagementObjectSearcher(scope, procQuery))
                    {
                        using (var procCollection = procSearcher.Get())
                        {
                            procExists = procCollection.Cast<ManagementObject>().Any();
                        }
                    }

                    // In debug mode the registry is read even when no matching process is running.
                    if (Scheduler.Instance._debug)
                    {
                        procExists = true;
                    }

                    if (procExists)
                    {
                        // Each value is tried under WOW6432Node first and under plain SOFTWARE
                        // only when the first read gives an empty string or zero.
                        this.version = RegWMIHelper.GetRegStringValue(hklmroot, subkeys[0] + @"\" + this.regPath, "DisplayVersion");

                        if (String.IsNullOrWhiteSpace(this.version))
                        {
                            this.version = RegWMIHelper.GetRegStringValue(hklmroot, subkeys[1] + @"\" + this.regPath, "DisplayVersion");
                        }

                        this.updateSeconds = RegWMIHelper.GetRegLongValue(hklmroot, subkeys[0] + @"\" + this.regPath, "LastUpdateTime");

                        if (this.updateSeconds == 0)
                        {
                            this.updateSeconds = RegWMIHelper.GetRegLongValue(hklmroot, subkeys[1] + @"\" + this.regPath, "LastUpdateTime");
                        }

                        if (this.updateSeconds != 0)
                        {
                            // Treats LastUpdateTime as Unix seconds in UTC and converts it to
                            // local time; 86400 becomes one day after the epoch.
                            this.update = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc).AddSeconds(this.updateSeconds).ToLocalTime();
                            this.parsed = true;
                        }

                        if (this.parsed)
                        {
                            var item = new AntivirusSophosData();
                            item.Version = this.version;
                            item.UpdateDate = this.update;

                            this.AddToSend(item);
                        }
                    }
                }

                // When nothing real was read in debug mode, fixed sample values are used so that
                // policies and Send have input.
                if (!this.parsed && Scheduler.Instance._debug)
                {
                    this.version = "11.320.45.46";
                    this.update = DateTime.Now.AddDays(-10);
                    // hackear datos para dubug
                    var item = new AntivirusSophosData();
                    item.Version = this.version;
                    item.UpdateDate = this.update;

                    this.AddToSend(item);

                    this.parsed = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(this.ModuleId, ex.Message);
                Logger.Log(this.ModuleId, ex.StackTrace);
            }

            return null;
        }

        /// <summary>
        /// Runs each assigned policy through the function registered for its event code in the
        /// constructor.
        /// </summary>
        protected override async Task<object> ExecutePolicies()
        {

            foreach (var policy in this._policies)
            {
                _policyFuncs[policy.Event](policy);
            }

            return null;
        }

        public override async Task<object> Send()
        {
            // Sacar datos de alerta de la cola de alertas            
            var alertStrings = Scheduler.Instance.suppressor.GetValues(this.ModuleId);

            // Sends when the last Collect parsed data or alerts are waiting, even if the record
            // list is empty.
            if (this.parsed || alertStrings.Count > 0)
            {
                var alerts = new List<Alert>();

                foreach (var aStr in alertStrings)
                {
                    var alert = Alert.Parse(aStr);
                    alerts.Add(alert);
                }

                // Enviar Informacion
                ApiResult res = ApiClient.Call(
                    "send_data_antivirussophos",
                    GetJSONList(this._toSend).ToList(),
                    alerts.ToJArray().ToList(),
                    Environment.MachineName
                    );

                // Alerts are marked used and removed only after a successful call, so alerts from
                // a failed call are sent again next time. The record list is cleared either way.
                if (res.Success)
                {
                    Logger.Log(this.ModuleId, "information sent", true);

                    if (alerts.Count > 0)
                    {
                        // marcar las alertas como usadas y remover de la cola
                        foreach (var alertString in alertStrings)
                        {
                            Scheduler.Instance.suppressor.SetUsed(ModuleId, alertString);
                            Scheduler.Instance.suppressor.RemoveValue(ModuleId, alertString);
                        }
                    }
                }
                // LIMPIAR LAS COLAS
                this._toSend.Clear();
            }

            return null;
        }

        public override string ModuleId { get { return "antivirussophos"; } }

        private JArray GetJSONList(List<AntivirusSophosData> items)
        {
            JArray result = new JArray();

            foreach (AntivirusSophosData an in items)
            {
                result.Add(an.ToJobject());
            }

            return result;
        }

        /// <summary>
        /// Two records count as equal when their compact JSON matches, that is when device, version
        /// and update milliseconds are the same.
        /// </summary>
        private bool CanAddToSend(AntivirusSophosData item)
        {
            var exists = this._toSend.Any(x => x.ToJobject().ToString(Formatting.None) == item.ToJobject().ToString(Formatting.None));
            return !exists;
        }

        private void AddToSend(AntivirusSophosData item)
        {
            if (this.CanAddToSend(item))
            {
                this._toSend.Add(item);
            }
        }
    }
}
