/*
 * Reports the applications installed on this machine and checks them against policies. Collect
 * reads each subkey of the Uninstall key under HKEY_LOCAL_MACHINE through WMI, keeps those with a
 * DisplayName as the current list in _data, and queues the ones not yet in the on-disk store _db.
 * The "apps-installed" and "apps-not-installed" handlers match configured names against _data and
 * leave alerts in the scheduler's suppressor. Send posts the queue and those alerts together; on
 * success it adds the sent records to _db, saves it, and retires the alerts, so an unchanged entry
 * is not sent again. _sync guards _toSend and _db between Collect and Send.
 */
using SelbeRia.Helpers;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Management;

namespace SelbeRia.Modules
{
    public class ApplicationList : ModuleBase
    {
        /// <summary>
        /// One Uninstall entry; every string field takes part in the JSON used for duplicate
        /// checks.
        /// </summary>
        public class ApplicationListData
        {
            public ApplicationListData()
            {
                this.Device = Environment.MachineName;
            }

            public String Device { get; set; }
            public String DisplayName { get; set; }
            public String Publisher { get; set; }
            public String DisplayVersion { get; set; }
            public String VersionMajor { get; set; }
            public String VersionMinor { get; set; }

            public override string ToString()
            {
                return "DisplayName: " + this.DisplayName + "  Publisher: " + this.Publisher + "  DisplayVersion: " + this.DisplayVersion;
            }

            public JToken ToJobject()
            {
                JObject obj = new JObject();
                obj.Add("device", this.Device);
                obj.Add("displayname", this.DisplayName);
                obj.Add("publisher", this.Publisher);
                obj.Add("displayversion", this.DisplayVersion);
                obj.Add("versionmajor", this.VersionMajor);
                obj.Add("versionminor", this.VersionMinor);

                return obj;
            }
        }

        /// <summary>
        /// The full list from the last Collect; the policy handlers search this list.
        /// </summary>
        private List<ApplicationListData> _data;
        /// <summary>
        /// Only entries not yet in _db, waiting for the next successful Send.
        /// </summary>
        private List<ApplicationListData> _toSend;
        private String _uid;
        private String _dataPath;
        /// <summary>
        /// JSON array of every record already sent successfully, loaded from and saved to
        /// _dataPath.
        /// </summary>
        private JArray _db;
        private Object _sync = new Object();

        public ApplicationList()
        {
            // Registers both handlers under the Event codes that ExecutePolicies uses to find
            // them.
            this._policyFuncs.Add("apps-installed", AppsInstalled);
            this._policyFuncs.Add("apps-not-installed", AppsNotInstalled);

            this._policyCodes.Add("apps-installed");
            this._policyCodes.Add("apps-not-installed");

            this._data = new List<ApplicationListData>();
            this._toSend = new List<ApplicationListData>();
            // The machine id lives in dns_id.txt beside the executable. If it is unreadable or
            // blank, a new lowercase GUID is written there. Write failures are ignored, so the id
            // is made again on the next start.
            string exePath = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            string uidPath = System.IO.Path.Combine(exePath, "dns_id.txt");
            try
            {
                this._uid = System.IO.File.ReadAllText(uidPath);
            }
            catch
            {
            }
            if (string.IsNullOrWhiteSpace(this._uid))
            {
                this._uid = Guid.NewGuid().ToString().Trim('{').Trim('}').ToLower();
                try
                {
                    System.IO.File.WriteAllText(uidPath, this._uid);
                }
                catch
                {
                }
            }
            // Loads this module's store, named ModuleId plus ".data" under FsHelper.DataDir. A
            // missing or blank file gives an empty array, while malformed JSON throws out of the
            // constructor.
            this._dataPath = System.IO.Path.Combine(FsHelper.DataDir, this.ModuleId + ".data");
            if (!System.IO.File.Exists(_dataPath))
            {
                _db = new JArray();
            }
            else
            {
                var s = System.IO.File.ReadAllText(this._dataPath);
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
        /// For each name in the policy's appNames array, adds that name to the alert when at least
        /// one collected DisplayName passes WildCardMatch against it; the alert is stored only if
        /// some name matched.
        /// </summary>
        protected void AppsInstalled(Policy policy)
        {
            Alert alert = new Alert(policy.Event);
            foreach (JToken token in policy.Config.GetJArray("appNames"))
            {
                String name = token.GetString();
                var cnt = this._data.Where(x => x.DisplayName.WildCardMatch(name)).Count();
                if (cnt > 0)
                {
                    alert.AddInfo(name);
                }
            }

            if (!alert.IsEmpty)
            {
                Scheduler.Instance.suppressor.AddValue(this.ModuleId, alert.ToJObject().ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        /// <summary>
        /// The reverse of AppsInstalled: a name goes into the alert when no collected entry matches
        /// it, so when _data is empty every configured name is listed.
        /// </summary>
        protected void AppsNotInstalled(Policy policy)
        {
            Alert alert = new Alert(policy.Event);
            foreach (JToken token in policy.Config.GetJArray("appNames"))
            {
                String name = token.GetString();
                var cnt = this._data.Where(x => x.DisplayName.WildCardMatch(name)).Count();
                if (cnt <= 0)
                {
                    alert.AddInfo(name);
                }
            }

            if (!alert.IsEmpty)
            {
                Scheduler.Instance.suppressor.AddValue(this.ModuleId, alert.ToJObject().ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        private List<ApplicationListData> CollectWMI()
        {
            UInt32 hklmroot = 0x80000002;
            string path = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            List<ApplicationListData> list = new List<ApplicationListData>();
            var keys = RegWMIHelper.GetRegKeys(hklmroot, path);

            foreach (String key in keys)
            {
                ApplicationListData item = new ApplicationListData();
                item.Device = Environment.MachineName;
                item.DisplayName = RegWMIHelper.GetRegStringValue(hklmroot, path + "\\" + key, "DisplayName") ?? "-";
                item.DisplayVersion = RegWMIHelper.GetRegStringValue(hklmroot, path + "\\" + key, "DisplayVersion") ?? "-";
                item.Publisher = RegWMIHelper.GetRegStringValue(hklmroot, path + "\\" + key, "Publisher") ?? "-";
                item.VersionMajor = RegWMIHelper.GetRegStringValue(hklmroot, path + "\\" + key, "VersionMajor") ?? "-";
                item.VersionMinor = RegWMIHelper.GetRegStringValue(hklmroot, path + "\\" + key, "VersionMinor") ?? "-";
                list.Add(item);
            }

            return list;
        }

        protected override async Task<Object> Collect()
        {
            // Builds a fresh list and replaces _data only after the registry scan finishes; an
            // exception before that leaves the previous list in place.
            List<ApplicationListData> list = new List<ApplicationListData>();
            try
            {
                // HKEY_LOCAL_MACHINE root value for WMI registry calls; only this Uninstall key is
                // read, not the WOW6432Node one.
                UInt32 root = 0x80000002;
                string path = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

                ConnectionOptions options = new ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                ManagementScope scope = new ManagementScope("\\\\.\\root\\cimv2", options);
                scope.Connect();
                // If the scope does not connect, list stays empty and _data becomes an empty list.
                if (scope.IsConnected)
                {
                    string[] keys = RegWMIHelper.GetRegKeys(root, path).ToArray();

                    if (keys != null && keys.Length > 0)
                    {
                        foreach (String key in keys)
                        {
                            // Subkeys without a DisplayName are skipped; missing values in the
                            // rest stay null in the record.
                            String displayName = RegWMIHelper.GetRegStringValue(root, path + "\\" + key, "DisplayName");
                            if (displayName != null)
                            {
                                var item = new ApplicationListData();
                                item.Device = Environment.MachineName;
                                item.DisplayName = RegWMIHelper.GetRegStringValue(root, path + "\\" + key, "DisplayName");
                                item.Publisher = RegWMIHelper.GetRegStringValue(root, path + "\\" + key, "Publisher");
                                item.DisplayVersion = RegWMIHelper.GetRegStringValue(root, path + "\\" + key, "DisplayVersion");
                                item.VersionMajor = RegWMIHelper.GetRegStringValue(root, path + "\\" + key, "VersionMajor");
                                item.VersionMinor = RegWMIHelper.GetRegStringValue(root, path + "\\" + key, "VersionMinor");
                                list.Add(item);
                            }
                        }
                    }
                }

                this._data = list;
                // Queues an entry only if _db.CanAdd accepts its JSON and it is not already
                // queued. A changed DisplayVersion, for example, yields different JSON and so a
                // new entry.
                lock (_sync)
                {
                    foreach (ApplicationListData item in this._data)
                    {
                        if (this._db.CanAdd(item.ToJobject()) && CanAddToSend(item))
                        {
                            AddToSend(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(this.ModuleId, ex.Message, false);
                Logger.Log(this.ModuleId, ex.StackTrace, false);
            }

            return null;
        }

        protected override async Task<Object> ExecutePolicies()
        {
            foreach (Policy policy in this._policies)
            {
                this._policyFuncs[policy.Event](policy);
            }
            return null;
        }

        public override async Task<Object> Send()
        {
            List<String> alertStrings = Scheduler.Instance.suppressor.GetValues(this.ModuleId);

            // Returns early when nothing is queued and no alert is pending.
            if (!(this._toSend.Count > 0) && !(alertStrings.Count > 0))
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
                method = "send_data_applications",
                data = GetJSONList(this._toSend).ToList(),
                alerts = alerts.ToJArray().ToList(),
                device = Environment.MachineName
            });
            if (res.Success)
            {
                // On success, the sent records join _db, which is written to _dataPath in full so
                // the next Collect, even after a restart, does not queue them again. The queue is
                // then cleared, and each alert is marked used and removed from the suppressor.
                lock (_sync)
                {
                    foreach (ApplicationListData item in this._toSend)
                    {
                        this._db.AddIfNotContains(item.ToJobject());
                    }

                    File.WriteAllText(this._dataPath, this._db.ToString());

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
            }
            else
            {
                // On failure the queue is emptied but _db is unchanged, so the next Collect queues
                // those entries again; pending alerts stay in the suppressor.
                this._toSend.Clear();
            }

            return null;
        }

        private JArray GetJSONList(List<ApplicationListData> items)
        {
            JArray arr = new JArray();
            foreach (ApplicationListData item in items)
            {
                arr.Add(item.ToJobject());
            }
            return arr;
        }

        /// <summary>
        /// True when no queued record serialises to the same compact JSON, so all fields, Device
        /// included, must agree for a duplicate.
        /// </summary>
        private Boolean CanAddToSend(ApplicationListData item)
        {
            Boolean contains = !this._toSend.Any(x => x.ToJobject().ToString(Newtonsoft.Json.Formatting.None) == item.ToJobject().ToString(Newtonsoft.Json.Formatting.None));
            return contains;
        }

        /// <summary>
        /// Repeats the CanAddToSend test, so callers may call this without checking first.
        /// </summary>
        private void AddToSend(ApplicationListData item)
        {
            if (CanAddToSend(item))
            {
                this._toSend.Add(item);
            }
        }

        public override String ModuleId
        {
            get { return "applications"; }
        }
    }
}
