/*
 * Gathers the Windows autorun entries found under each loaded user hive and under the machine's
 * Run keys, then sends them with any queued alerts to the API. Collect reads the registry through
 * WMI, replaces the current item list and tags each entry as trusted or not by its executable
 * name. ExecutePolicy turns untrusted entries into an alert string stored in the scheduler's
 * suppressor under this module's id. Send posts the queued items and those alert strings in one
 * call, removes the alerts after a successful call, and then empties the queue.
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

    public class AutorunList : ModuleBase {

        private List<AutorunListData> _data;
        /// <summary>
        /// Queue read by Send; after Collect it is the same list object as _data, so clearing it in
        /// Send also empties _data.
        /// </summary>
        private List<AutorunListData> _toSend;
        /// <summary>
        /// Device identifier kept in dns_id.txt beside the running executable and created on first
        /// start if the file is missing or blank.
        /// </summary>
        private string _uid;
        private string _dataPath;
        /// <summary>
        /// Contents of this module's .data file, or an empty array when the file is missing or
        /// blank.
        /// </summary>
        private JArray _db;
        private object _sync = new object();

        public AutorunList() {
            // Policies whose event is "autorun" are routed to ExecutePolicy by ExecutePolicies.
            _policyFuncs.Add("autorun", ExecutePolicy);
            _policyCodes.Add("autorun");
            _toSend = new List<AutorunListData>();
            _data = new List<AutorunListData>();

            var path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            var file = Path.Combine(path, "dns_id.txt");
            try {
                _uid = File.ReadAllText(file);
            }
            catch { }
            if(System.String.IsNullOrWhiteSpace(_uid)) {
                // A read or write error on the id file is swallowed, so a fresh lowercase GUID is
                // used for this run even if it cannot be saved.
                _uid = Guid.NewGuid().ToString().Trim("{".ToCharArray()).Trim("}".ToCharArray()).ToLower();
                try {
                    File.WriteAllText(file, _uid);
                }
                catch { }
            }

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

        /// <summary>
        /// Only entries that have already been trust-checked by Collect are considered, so this
        /// must run after Collect and before Send empties the shared list.
        /// </summary>
        protected void ExecutePolicy(Policy policy) {
            Alert alert = new Alert(policy.Event);

            foreach(var item in _data) {
                if(item.CheckedIfTrusted && !item.IsTrusted) {
                    // An info line is added only when blockIfNotTrusted is false; when it is true,
                    // untrusted entries add nothing to the alert.
                    var blockUntrusted = policy.Config.GetBoolean("blockIfNotTrusted");
                    try {
                        if(!blockUntrusted) {
                            alert.AddInfo($"Entry: {item.Entry} Value: {item.Value}");
                        }
                    }
                    catch { }
                }
            }
            if(!alert.IsEmpty) {
                // The alert is stored as compact JSON under the module id, and Send later reads it
                // back from there and parses it.
                Scheduler.Instance.suppressor.AddValue(this.ModuleId, alert.ToJObject().ToString(Formatting.None));
            }
        }

        protected async override Task<object> Collect() {
            // Predefined registry roots from the Windows API: 0x80000002 is HKEY_LOCAL_MACHINE and
            // 0x80000003 is HKEY_USERS.
            uint hklmroot = 0x80000002;
            uint userroot = 0x80000003;

            List<AutorunListData> aux = new List<AutorunListData>();
            ConnectionOptions op = new ConnectionOptions();
            op.Impersonation = ImpersonationLevel.Impersonate;
            string scopePath = @"\\.\root\cimv2";
            ManagementScope scope = new ManagementScope(scopePath, op);
            scope.Connect();
            if(scope.IsConnected) {
                // Resolve username and getting regitries with userroot
                string[] usernamekeys = RegWMIHelper.GetRegKeyValueNames(hklmroot, "SYSTEM\\CurrentControlSet\\Control\\hivelist").ToArray();

                foreach(string strKey in usernamekeys) {
                    // Hivelist value names are hive paths, so the text after the last backslash is
                    // the SID, for example "\REGISTRY\USER\S-1-5-18" gives "S-1-5-18", which is
                    // then used as a subkey of HKEY_USERS.
                    if(strKey.Contains("S-1")) {
                        string usersid = strKey.Substring(strKey.LastIndexOf("\\") + 1, strKey.Length - strKey.LastIndexOf("\\") - 1);
                        
                        try {
                            string[] autorunkeys = RegWMIHelper.GetRegKeyValueNames(userroot, usersid + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Run").ToArray();
                            if (autorunkeys != null) {
                                foreach (string key in autorunkeys) {
                                    try {
                                        string val = RegWMIHelper.GetRegStringValue(userroot, usersid + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Run", key);
                                        if (!String.IsNullOrWhiteSpace(val)) {
                                            // Uppercase "WINDOWS" in a path is rewritten, so
                                            // "C:\WINDOWS\app.exe" is stored as
                                            // "C:\Windows\app.exe".
                                            if (val.Contains("WINDOWS"))
                                                val = val.Replace("WINDOWS", "Windows");

                                            aux.Add(new AutorunListData() { Device = Environment.MachineName, Root = userroot, Key = usersid + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Run", Entry = key, Value = val });
                                        }

                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                    }
                }
                // The first pass reads the native Run key and the second reads the Wow6432Node Run
                // key that holds 32-bit entries.
                int iteration = 0;
                while (iteration < 2) {
                    iteration++;
                    try {
                        ManagementClass mc2 = new ManagementClass("stdRegProv");
                        mc2.Scope = scope;
                        string keyPath = "";
                        if (iteration == 1)
                            keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                        else
                            keyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Run";

                        string[] autorunkeys = RegWMIHelper.GetRegKeyValueNames(hklmroot, keyPath).ToArray();
                        if (autorunkeys != null) {
                            foreach (string key in autorunkeys) {
                                ManagementClass mc3 = new ManagementClass("stdRegProv");
                                mc3.Scope = scope;
                                try {
                                    string subKeyPath = "";
                                    if (iteration == 1)
                                        subKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                                    else
                                        subKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Run";
                                    string val = RegWMIHelper.GetRegStringValue(hklmroot, subKeyPath, key);
                                    if (!String.IsNullOrWhiteSpace(val)) {
                                        if(val.Contains("WINDOWS"))
                                            val = val.Replace("WINDOWS", "Windows");
                                        aux.Add(new AutorunListData() { Device = Environment.MachineName, Root = hklmroot, Key = subKeyPath, Entry = key, Value = val });
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
            }
            // Each Collect replaces the whole list, so entries removed from the registry drop out
            // on the next run.
            _data = aux;
            Logger.Log(this.ModuleId, $"collected {_data.Count} items", true);
            foreach (var item in _data) {
                // The trust check is made on the bare executable name that GetExeName derives from
                // the entry's command line.
                item.IsTrusted = TrustedProcesses.CheckIfTrusted(GetExeName(item));
                item.CheckedIfTrusted = true;
            }
            // Every collected entry is queued for sending each time, with no comparison against
            // earlier runs.
            _toSend = _data;
            return null;
        }

        protected async override Task<object> ExecutePolicies() {
            foreach (var policy in _policies) {
                _policyFuncs[policy.Event].Invoke(policy);
            }
            return null;
        }

        /// <summary>
        /// Deletes the entry's value through the WMI StdRegProv DeleteValue method using the stored
        /// root, key path and value name, and returns true only when returnValue is 0.
        /// </summary>
        private bool DeleteUntrustedItem(AutorunListData item) {
            string scopePath = @"\\.\root\cimv2";
            ManagementScope scope = new ManagementScope(scopePath);
            scope.Connect();
            ManagementClass mc2 = new ManagementClass("stdRegProv");
            mc2.Scope = scope;
            ManagementBaseObject inparams = mc2.GetMethodParameters("DeleteValue");
            inparams.SetPropertyValue("hDefKey", item.Root);
            inparams.SetPropertyValue("sSubKeyName", item.Key);
            inparams.SetPropertyValue("sValueName", item.Entry);
            ManagementBaseObject outparams = mc2.InvokeMethod("DeleteValue", inparams, null);
            var val = outparams.Properties["returnValue"].Value;
            return val.ToString() == "0";
        }

        public async override Task<object> Send() {
            var alertStrings = Scheduler.Instance.suppressor.GetValues(this.ModuleId);
            // Nothing is posted when there are neither queued items nor stored alerts.
            if(_toSend.Count <= 0 && !(alertStrings.Count > 0)) {
                return null;
            }
            List<Alert> alerts = new List<Alert>();
            foreach(var aStr in alertStrings) {
                var a = Alert.Parse(aStr);
                alerts.Add(a);
            }
            // Items and alerts go out in one call, so a failed call leaves the alert strings in
            // the suppressor for a later Send.
            ApiResult res = ApiClient.Call(new { method = "send_data_autorun", data = GetDataJarray().ToList(), alerts = alerts.ToJArray().ToList(), device = Environment.MachineName });
            if(res.Success) {
                Logger.Log(this.ModuleId, $"sent {_toSend.Count} items", true);
                Logger.Log(this.ModuleId, $"sent {alerts.Count} alerts", true);
                if(alerts.Count > 0) {
                    foreach(var alertString in alertStrings) {
                        // Alert strings are marked used and then removed only after a successful
                        // call.
                        Scheduler.Instance.suppressor.SetUsed(this.ModuleId, alertString);
                        Scheduler.Instance.suppressor.RemoveValue(this.ModuleId, alertString);
                    }
                }
            }
            // The queue is emptied whether or not the call succeeded.
            _toSend.Clear();
            return null;
        }

        private JArray GetDataJarray() {
            JArray jarr = new JArray();
            foreach(var item in _toSend) {
                jarr.Add(item.ToJobject());
            }
            return jarr;
        }

        public override string ModuleId {
            get { return "autorun"; }
        }

        /// <summary>
        /// A quoted command line yields the text between the first pair of quotes, so "\"C:\Program
        /// Files\App\App.exe\" /min" gives "app".
        /// </summary>
        public string GetExeName(AutorunListData item) {
            // Unquoted values are kept whole, so "C:\Tools\Tool.EXE -x" becomes "Tool.EXE -x"
            // after GetFileName, "Tool.EXE" after the space split and "tool" after the last four
            // characters are dropped.
            string name = item.Value.StartsWith("\"") ? item.Value.Split('"')[1] : item.Value;
            string filename = Path.GetFileName(name);
            if (filename.ToLower().Contains(" "))
                filename = filename.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0];
            // The name is lowercased only when it contains ".exe", so "Updater" is returned
            // unchanged.
            if (filename.ToLower().Contains(".exe"))
                filename = filename.ToLower().Substring(0, filename.Length - 4);
            return filename;
        }

        public JArray GetJSONListOfExeNames(List<AutorunListData> items) {
            JArray res = new JArray();
            foreach (var item in items) {
                res.Add(GetExeName(item));
            }
            return res;
        }
    }

    public class AutorunListData {

        public string Entry { get; set; }

        public string Value { get; set; }

        public string Device { get; set; }

        public bool CheckedIfTrusted { get; set; }

        public bool IsTrusted { get; set; }

        public uint Root { get; set; }

        public string Key { get; set; }

        public override string ToString() {
            return $"IsTrusted: {IsTrusted}  Entry: \"{Entry}\"  Value: \"{Value}\"  Root: \"{Root}\"  Key: \"{Key}\"";
        }
        /// <summary>
        /// Only device, entry and value are sent; the trust flags, root and key path stay local.
        /// </summary>
        public JToken ToJobject() {
            var aux = new JObject();
            aux.Add("device", Device);
            aux.Add("entry", Entry);
            aux.Add("value", Value);
            return aux;
        }
    }

}
