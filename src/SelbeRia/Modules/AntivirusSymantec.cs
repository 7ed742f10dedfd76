/*
 * Reports the running Symantec Endpoint Protection version and its virus definition date for this
 * machine, and raises policy alerts about them. Collect uses WMI to check that one of the listed
 * service processes is running. It then reads DeployRunningVersion and LatestVirusDefsDate from
 * the registry, trying the WOW6432Node key before the plain SOFTWARE key, parses the date and
 * queues one record. PolicyExec checks the stored version and definition age against each policy's
 * config and stores alerts in the scheduler's suppressor. Send delivers the queued records and
 * pending alerts and clears the queue. The symantecParsed, symantecProductVersion and
 * symantecSignatureUpdate fields carry one Collect's result into the policy checks.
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
    public class AntivirusSymantec : ModuleBase
    {
        /// <summary>
        /// One reading for one machine; Device is set from the machine name when the record is
        /// created.
        /// </summary>
        public class AntivirusSymantecData
        {
            public string Device { get; set; }
            public string Version { get; set; }
            public DateTime UpdateDate { get; set; }

            public AntivirusSymantecData()
            {
                this.Device = Environment.MachineName;
            }

            public override string ToString()
            {
                return $"Device: {this.Device}  Version: {this.Version}  UpdateDate: {this.UpdateDate}";
            }

            /// <summary>
            /// The update value is the stored DateTime minus the epoch, with no time zone
            /// conversion. A date one day after the epoch at midnight therefore gives 86400000
            /// whatever the machine's zone.
            /// </summary>
            public JToken ToJobject()
            {
                var item = new JObject();
                item.Add("device", this.Device);
                item.Add("version", this.Version);
                item.Add("update", (long)this.UpdateDate.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds);
                return item;
            }
        }
        /// <summary>
        /// Records waiting for Send; duplicates are rejected by AddToSend, and the list is cleared
        /// after every call that sends.
        /// </summary>
        private List<AntivirusSymantecData> _toSend;
        private string _uid;
        private string _dataPath;
        private JArray _db;
        private Object _sync = new object();
        /// <summary>
        /// True only after the latest Collect parsed a definition date or filled in debug data;
        /// PolicyExec checks nothing without it.
        /// </summary>
        private bool symantecParsed = false;
        private string symantecPath = @"Symantec Endpoint Protection\CurrentVersion\public-opstate";
        private string symantecProductVersion = "";
        /// <summary>
        /// Starts at DateTime.MinValue and is replaced only when a date is parsed.
        /// </summary>
        private DateTime symantecSignatureUpdate = DateTime.MinValue;
        private bool notify = false;
        private int days = 0;
        /// <summary>
        /// Registers PolicyExec under "av-symantec", reads or creates the id in dns_id.txt next to
        /// the executable, and loads the module's data file into _db.
        /// </summary>
        public AntivirusSymantec() : base()
        {
            this._policyFuncs.Add("av-symantec", PolicyExec);
            this._policyCodes.Add("av-symantec");

            this._toSend = new List<AntivirusSymantecData>();

            //getting unique id
            var appDir = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            var idPath = Path.Combine(appDir, "dns_id.txt");

            try
            {
                _uid = File.ReadAllText(idPath);
            }
            catch
            {
            }

            // An empty or unreadable id file leads to a new lowercase GUID without braces. If
            // saving it fails, the error is ignored and the id lasts only for this process.
            if (String.IsNullOrWhiteSpace(_uid))
            {
                _uid = Guid.NewGuid().ToString().Trim('{').Trim('}').ToLower();
                try
                {
                    File.WriteAllText(idPath, _uid);
                }
                catch
                {
                }
            }

            //load db
            this._dataPath = Path.Combine(FsHelper.DataDir, ModuleId + ".data");

            // A missing or whitespace-only file gives an empty array; malformed JSON makes
            // JArray.Parse throw from the constructor.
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
        /// Adds alert details only when the last Collect parsed data. An empty alert is not queued,
        /// so a passing check leaves the suppressor unchanged.
        /// </summary>
        private void PolicyExec(Policy policy)
        {
            var alert = new Alert(policy.Event);

            if (this.symantecParsed)
            {
                // obtener la version minima recomendada
                var minimumVersionStr = JSONExt.GetString(policy.Config, "signatureVersionCheck");

                if (!String.IsNullOrWhiteSpace(minimumVersionStr))
                {
                    // The version check runs only when the config supplies a minimum version
                    // string; VersionHelper.IsOK decides whether it passes.
                    if (!VersionHelper.IsOK(this.symantecProductVersion, minimumVersionStr))
                    {
                        alert.AddInfo($"Version Warning: {this.symantecProductVersion}");
                    }
                }

                var maxDifferenceStr = JSONExt.GetString(policy.Config, "latestUpdateDifferenceDays");
                int maxDifference = 0;
                // A missing or non-numeric limit skips the age check. Days are truncated and must
                // exceed the limit strictly: with a limit of 7, definitions 8.5 days old give 8
                // and alert.
                if (int.TryParse(maxDifferenceStr, out maxDifference))
                {
                    var days = (int)(DateTime.Now - this.symantecSignatureUpdate).TotalDays;
                    if (days > maxDifference)
                    {
                        alert.AddInfo($"Days Without Update: {days}");
                    }
                }
            }

            if (!alert.IsEmpty)
            {
                // Alerts are stored as compact JSON under this module's id so that Send can read,
                // send and remove them.
                Scheduler.Instance.suppressor.AddValue(this.ModuleId, alert.ToJObject().ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        /// <summary>
        /// Clears symantecParsed first, so an exception or a missing process leaves policies with
        /// nothing to check.
        /// </summary>
        override protected async Task<object> Collect()
        {
            try
            {
                this.symantecParsed = false;

                string pc = "localhost";
                var ns = @"root\CIMV2";
                uint hklmroot = 0x80000002;

                var subkeys = new string[] { @"SOFTWARE\WOW6432Node\Symantec", @"SOFTWARE\Symantec" };

                var procExists = false;

                this.symantecParsed = false;

                var options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                var scope = new ManagementScope(@"\\.\root\cimv2", options);
                // Connect or query errors go to the outer catch, which logs the message and the
                // stack trace.
                scope.Connect();

                if (scope.IsConnected)
                {
                    { // revisar que sea Symantec
                        var procNames = new string[] { "sepWscSvc64.exe", "sepWscSvc32.exe", "sepWscSvc86.exe", "sepWscSvc.exe" };
                        // Joins one Name test per process name with OR, so any one of the listed
                        // names counts as installed.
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

                        if (procExists)
                        {
                            // Version and date are each read from WOW6432Node first; the plain
                            // SOFTWARE key is used only when the first value is empty or
                            // whitespace.
                            this.symantecProductVersion = RegWMIHelper.GetRegStringValue(hklmroot, subkeys[0] + @"\" + this.symantecPath, "DeployRunningVersion");

                            var signatureDateString = RegWMIHelper.GetRegStringValue(hklmroot, subkeys[0] + @"\" + this.symantecPath, "LatestVirusDefsDate");

                            if (String.IsNullOrWhiteSpace(signatureDateString))
                            {
                                signatureDateString = RegWMIHelper.GetRegStringValue(hklmroot, subkeys[1] + @"\" + this.symantecPath, "LatestVirusDefsDate");
                            }

                            if (String.IsNullOrWhiteSpace(this.symantecProductVersion))
                            {
                                this.symantecProductVersion = RegWMIHelper.GetRegStringValue(hklmroot, subkeys[1] + @"\" + this.symantecPath, "DeployRunningVersion");
                            }

                            try
                            {
                                // First tries the exact pattern yyyy-MM-dd with the current
                                // culture. Any mismatch, extra text or null value throws, and the
                                // empty catch moves on to the manual parse.
                                var date = DateTime.ParseExact(signatureDateString, "yyyy-MM-dd", null);
                                this.symantecSignatureUpdate = date;
                                this.symantecParsed = true;
                            }
                            catch
                            {

                            }

                            if (!this.symantecParsed)
                            {
                                // Takes year, month and day from fixed offsets 0, 5 and 8, so any
                                // string whose first ten characters keep that layout is accepted,
                                // even with trailing text. A null, short or non-numeric string
                                // throws here, and the outer catch logs it.
                                int day = int.Parse(signatureDateString.Substring(8, 2));
                                int month = int.Parse(signatureDateString.Substring(5, 2));
                                int year = int.Parse(signatureDateString.Substring(0, 4));

                                var date = new DateTime(year, month, day, 0, 0, 0);
                                this.symantecSignatureUpdate = date;
                                this.symantecParsed = true;
                            }

                            if (this.symantecParsed)
                            {
                                var item = new AntivirusSymantecData();
                                item.Version = this.symantecProductVersion;
                                item.UpdateDate = this.symantecSignatureUpdate;

                                this.AddToSend(item);
                            }
                        }

                        // The debug fallback depends on the queue being empty, not on
                        // symantecParsed. Policies then check a date 20 days old while the queued
                        // record carries one 10 days old.
                        if (_toSend.Count == 0 && Scheduler.Instance._debug)
                        {
                            this.symantecParsed = true;

                            var item = new AntivirusSymantecData();
                            item.Version = "11.0. 0.6499";
                            item.UpdateDate = DateTime.Now.AddDays(-10);
                            // hackear datos para debug
                            this.symantecProductVersion = "11.0. 0.6499";
                            this.symantecSignatureUpdate = DateTime.Now.AddDays(-20);

                            this.AddToSend(item);
                        }
                    }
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
        /// Calls the handler registered for each policy's event code, in the order the policies are
        /// stored.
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

            // Sends only when records are queued or alerts are pending; an empty list and no
            // alerts means no API call.
            if (this._toSend.Count > 0 || alertStrings.Count > 0)
            {
                var alerts = new List<Alert>();

                foreach (var aStr in alertStrings)
                {
                    var alert = Alert.Parse(aStr);
                    alerts.Add(alert);
                }

                // Enviar Informacion
                ApiResult res = ApiClient.Call(
                    "send_data_antivirussymantec",
                    GetJSONList(this._toSend).ToList(),
                    alerts.ToJArray().ToList(),
                    Environment.MachineName
                    );

                // Alerts are marked used and removed from the suppressor only after a successful
                // call, so failed ones are sent again on the next Send.
                if (res.Success)
                {
                    Logger.Log(this.ModuleId, "symantec info was sent", true);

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

        private JArray GetJSONList(List<AntivirusSymantecData> items)
        {
            JArray result = new JArray();

            foreach (AntivirusSymantecData an in items)
            {
                result.Add(an.ToJobject());
            }

            return result;
        }

        /// <summary>
        /// Duplicates are found by comparing compact JSON, so matching device, version and update
        /// value count as the same record.
        /// </summary>
        private bool CanAddToSend(AntivirusSymantecData item)
        {
            var exists = this._toSend.Any(x => x.ToJobject().ToString(Formatting.None) == item.ToJobject().ToString(Formatting.None));
            return !exists;
        }

        private void AddToSend(AntivirusSymantecData item)
        {
            if (this.CanAddToSend(item))
            {
                this._toSend.Add(item);
            }
        }

        public override string ModuleId { get { return "antivirussymantec"; } }
    }
}
