/*
 * Reports the installed ESET product version and signature update date, and raises an alert when
 * that date is older than a policy threshold. Collect checks through WMI that an ESET process is
 * running, reads ProductVersion and ScannerVersion from the registry, parses a date out of
 * ScannerVersion and queues a record. PolicyExec uses the version, update and parsed fields left
 * by the most recent Collect and stores any alert in the scheduler's suppressor. Send posts the
 * queued records together with the suppressor's unused alerts. On success it clears the queue and
 * marks those alerts used.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using SelbeRia.Helpers;

namespace SelbeRia.Modules
{
    /// <summary>
    /// Collect ESET antivirus version and last update date
    /// </summary>
    public class AntivirusEset : ModuleBase
    {
        List<AntivirusEsetData> _toSend;

        private string version = null;

        private string esetUpdateString = null;

        private string esetPath = @"ESET\ESET Security\CurrentVersion\Info";
        /// <summary>
        /// Starts far in the past so there is always a value, but PolicyExec ignores it while
        /// parsed is false.
        /// </summary>
        private DateTime update = DateTime.Now.AddDays(-100);
        /// <summary>
        /// True only while the latest Collect produced a date, because it is reset at the start of
        /// every Collect.
        /// </summary>
        private bool parsed = false;

        string _uid;
        string _dataPath;
        JArray _db;
        object _sync = new object();


        public AntivirusEset()
        {
            _policyFuncs.Add("av-eset", PolicyExec);
            _policyCodes.Add("av-eset");

            _toSend = new List<AntivirusEsetData>();

            string folder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // The id is kept in dns_id.txt beside the running executable. When that file is
            // missing, unreadable or blank, a new lowercase GUID is made and written back. A
            // failed write is ignored, so in that case a new id is generated on the next start.
            string uidPath = Path.Combine(folder, "dns_id.txt");
            try
            {
                _uid = File.ReadAllText(uidPath);
            }
            catch
            {
            }
            if (String.IsNullOrWhiteSpace(_uid))
            {
                _uid = Guid.NewGuid().ToString().Trim("{".ToCharArray()).Trim("}".ToCharArray()).ToLower();
                try
                {
                    File.WriteAllText(uidPath, _uid);
                }
                catch
                {
                }
            }
            _dataPath = Path.Combine(FsHelper.DataDir, ModuleId + ".data");
            // The module's data file is optional: a missing or blank file gives an empty array.
            if (!File.Exists(_dataPath))
            {
                _db = new JArray();
            }
            else
            {
                var dStr = File.ReadAllText(_dataPath);
                if (!string.IsNullOrWhiteSpace(dStr))
                {
                    _db = JArray.Parse(dStr);
                }
                else
                    _db = new JArray();
            }
        }

        private void PolicyExec(Policy policy)
        {
            Alert alert = new Alert(policy.Event);

            if (parsed)
            {
                string days = policy.Config.GetString("latestUpdateDifferenceDays");
                int d = 0;
                if (int.TryParse(days, out d))
                {
                    // Whole days since the update, truncated; e.g. an update 45.7 days ago gives
                    // 45, which against a configured 30 adds 'Days Without Update: 45'. A
                    // non-numeric setting adds nothing.
                    int tsp = (int)(DateTime.Now - update).TotalDays;

                    if(tsp > d)
                        alert.AddInfo($"Days Without Update: {tsp}");
                }
            }

            // The compact JSON text becomes the suppressor key, and because it contains the day
            // count, each new count forms a separate entry.
            if(!alert.IsEmpty)
                Scheduler.Instance.suppressor.AddValue(ModuleId, alert.ToJObject().ToString(Newtonsoft.Json.Formatting.None));
        }

        protected override async Task<object> Collect()
        {
            try
            {
                parsed = false;
                // 0x80000002 is the standard HKEY_LOCAL_MACHINE root handle, and the WOW6432Node
                // path is tried before the plain SOFTWARE path.
                uint hklmroot = 0x80000002;
                string[] subkeys = new[] { @"SOFTWARE\WOW6432Node", @"SOFTWARE" };


                //Check if process are running
                bool procExists = false;

                var options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2", options);
                scope.Connect();
                if (scope.IsConnected)
                {
                    string[] procNames = new[] { "erkn.exe", "egui.exe", "erkn", "egui" };
                    // Builds a WQL filter such as (Name='erkn.exe' OR Name='egui.exe' OR
                    // Name='erkn' OR Name='egui'), and any matching process is enough.
                    string where = "(" + String.Join(" OR ", procNames.Select(x => $"Name='{x}'").ToArray()) + ")";
                    var query = "select * from Win32_Process where " + where;

                    ObjectQuery procQuery = new ObjectQuery(query);
                    using (ManagementObjectSearcher procSearcher = new ManagementObjectSearcher(scope, procQuery))
                    using (ManagementObjectCollection collection = procSearcher.Get())
                        procExists = collection.Cast<ManagementObject>().Any();

                    // In debug mode the registry is read even when no ESET process is running.
                    if (Scheduler.Instance._debug)
                        procExists = true;

                    if (procExists) 
                    {
                        version = RegWMIHelper.GetRegStringValue(hklmroot, (subkeys[0] + @"\" + esetPath), "ProductVersion");
                        esetUpdateString = RegWMIHelper.GetRegStringValue(hklmroot, (subkeys[0] + @"\" + esetPath), "ScannerVersion");

                        // Each value falls back to the non-WOW6432Node key only when the first
                        // lookup gives null or whitespace.
                        if (string.IsNullOrWhiteSpace(esetUpdateString))
                            esetUpdateString = RegWMIHelper.GetRegStringValue(hklmroot, (subkeys[1] + @"\" + esetPath), "ScannerVersion");

                        if (string.IsNullOrWhiteSpace(version))
                            version = RegWMIHelper.GetRegStringValue(hklmroot, (subkeys[1] + @"\" + esetPath), "ProductVersion");

                        try
                        {
                            if (!string.IsNullOrWhiteSpace(esetUpdateString))
                            {
                                // The date comes from the second space-separated token with its
                                // parentheses stripped, e.g. '12345 (yyyyMMdd)' gives the yyyyMMdd
                                // part. A value with only one token makes the index throw and
                                // leaves the string unchanged.
                                esetUpdateString = esetUpdateString.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[1].Trim("(".ToCharArray()).Trim(")".ToCharArray());
                                //20210405

                                DateTime d = DateTime.ParseExact(esetUpdateString, "yyyyMMdd", null);

                                update = d;
                                parsed = true;
                            }
                        }
                        catch {
                        }

                        // The second attempt reads year, month and day from characters 0–3, 4–5
                        // and 6–7 of whatever esetUpdateString now holds: the stripped token if
                        // ParseExact failed, or the raw value if splitting failed. Any error,
                        // including a string shorter than 8 characters, leaves parsed false.
                        if (!parsed)
                        {
                            try
                            {
                                if (!string.IsNullOrWhiteSpace(esetUpdateString))
                                {
                                    int day = int.Parse(esetUpdateString.Substring(6, 2));
                                    int month = int.Parse(esetUpdateString.Substring(4, 2));
                                    int year = int.Parse(esetUpdateString.Substring(0, 4));

                                    DateTime d = new DateTime(year, month, day, 0, 0, 0);

                                    update = d;
                                    parsed = true;
                                }
                            }
                            catch {};
                        }

                        if (parsed)
                        {
                            AntivirusEsetData toSend = new AntivirusEsetData();
                            toSend.Device = Environment.MachineName;
                            toSend.UpdateDate = update;
                            toSend.Version = version;

                            AddToSend(toSend);
                        }
                        else
                        {
                            // Nothing is queued when no date could be read, and the current value
                            // of esetUpdateString is logged instead.
                            Logger.Log(ModuleId, "cannot read the update date from ScannerVersion: " + esetUpdateString, false);
                        }
                    }

                    // When debug mode has no parsed date, fixed sample values are substituted so
                    // the policy and send paths still have data.
                    if (!parsed && Scheduler.Instance._debug)
                    {
                        parsed = true;
                        update = DateTime.Now.AddDays(-20);
                        version = "1.327.774.0";

                        AntivirusEsetData toSend = new AntivirusEsetData();
                        toSend.Device = Environment.MachineName;
                        toSend.UpdateDate = update;
                        toSend.Version = version;

                        AddToSend(toSend);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a WMI connection error, is logged and the queue is kept.
                // parsed stays false unless a date was read before the error.
                Logger.Log(ModuleId, ex.Message, false);
                Logger.Log(ModuleId, ex.StackTrace, false);
            }

            
            return null;
        }

        protected override async Task<object> ExecutePolicies()
        {
            foreach(var policy in _policies)
            {
                _policyFuncs[policy.Event].Invoke(policy);
            }
            return null;
        }

        public override async Task<object> Send()
        {
            var alertStrings = Scheduler.Instance.suppressor.GetValues(ModuleId);
            // Nothing is posted when the last Collect read no date and no unused alerts are
            // pending, so records queued by an earlier Collect wait.
            if (!parsed && !(alertStrings.Count > 0))
                return null;

            List<Alert> alerts = new List<Alert>();
            foreach(var aStr in alertStrings)
            {
                Alert a = Alert.Parse(aStr);
                alerts.Add(a);
            }
            ApiResult res = ApiClient.Call(new
            {
                method = "send_data_antiviruseset",
                data = GetJSONList(_toSend).ToList(),
                alerts = alerts.ToJArray().ToList(),
                device = Environment.MachineName
            });
            // On a failed call both the queue and the alerts stay in place and are sent again on
            // the next Send.
            if (res.Success)
            {
                Logger.Log(ModuleId, "information sent", true);
                _toSend.Clear();

                alerts.Clear();
                if (alertStrings.Count > 0)
                {
                    foreach (var aStr in alertStrings)
                    {
                        // Marking an alert used stops GetValues from returning it. RemoveValue
                        // then drops it only once its suppression time has passed, so until then
                        // the used entry keeps the same alert text from being reported again.
                        Scheduler.Instance.suppressor.SetUsed(ModuleId, aStr);
                        Scheduler.Instance.suppressor.RemoveValue(ModuleId, aStr);
                    }
                }
            }
            return null;
        }

        public override string ModuleId { get { return "antiviruseset"; } }

        private JArray GetJSONList(List<AntivirusEsetData> items)
        {
            JArray ja = new JArray();
            foreach (AntivirusEsetData t in items)
            {
                ja.Add(t.ToJobject());
            }
            return ja;
        }

        private bool CanAddToSend(AntivirusEsetData item)
        {
            // Records are compared by their compact JSON, so a later Collect that reads the same
            // device, version and date queues nothing new.
            bool canAdd = !_toSend.Any(x => x.ToJobject().ToString(Newtonsoft.Json.Formatting.None) == item.ToJobject().ToString(Newtonsoft.Json.Formatting.None));
            return canAdd;
        }

        private void AddToSend(AntivirusEsetData item)
        {
            if (CanAddToSend(item))
            {
                _toSend.Add(item);
            }
        }

        public class AntivirusEsetData
        {
            public string Device { get; set; }
            public string Version { get; set; }
            public DateTime UpdateDate { get; set; }

            public AntivirusEsetData()
            {

            }

            public override string ToString()
            {
                return $"Device: {Device}  Version: {Version}  UpdateDate: {UpdateDate}";
            }

            public JToken ToJobject()
            {
                // update is milliseconds since the Unix epoch, computed from the raw DateTime with
                // no time-zone conversion.
                JObject obj = new JObject()
                {
                    {"device", Device },
                    {"version", Version },
                    {"update", (long)UpdateDate.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds }
                };
                return obj;
            }
        }
    }
}
