/*
 * Reads the scheduled task definitions stored as XML files under the local Tasks folder, keeps
 * each task's name, command and enabled flag, and reports tasks not yet in the local store
 * together with pending alerts. Collect rebuilds _data from the files and queues new records into
 * _toSend. PolicyExec reads both lists to build alerts, which go to the scheduler's suppressor.
 * Send ships the queue and those alerts, and on success records the items in _db, saves it to
 * schedulertasks.data and clears the used alerts. The queue is emptied after every Send, whether
 * or not the call succeeded.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace SelbeRia.Modules
{
    public class SchedulerTaskList : ModuleBase
    {
        private List<SchedulerTaskListData> _data;
        private List<SchedulerTaskListData> _toSend;

        private string _uid;
        private string _dataPath;
        private JArray _db;
        private object _sync = new object();

        public SchedulerTaskList()
        {
            // Registers the single handler for the "scheduler-tasks" event used by
            // ExecutePolicies.
            _policyFuncs.Add("scheduler-tasks", PolicyExec);
            _policyCodes.Add("scheduler-tasks");
            _data = new List<SchedulerTaskListData>();
            _toSend = new List<SchedulerTaskListData>();

            var path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            // Same id file, in the same location, as the process module, so both modules share one
            // id.
            string uidPath = Path.Combine(path, "dns_id.txt");
            try
            {
                _uid = File.ReadAllText(uidPath);
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(_uid))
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

            // Get db
            _dataPath = Path.Combine(FsHelper.DataDir, ModuleId + ".data");

            if (!File.Exists(_dataPath))
            {
                _db = new JArray();
            }
            else
            {
                var dbstr = File.ReadAllText(_dataPath);
                if (!string.IsNullOrWhiteSpace(dbstr))
                {
                    _db = JArray.Parse(dbstr);
                }
                else
                {
                    _db = new JArray();
                }
            }

        }

        /// <summary>
        /// Builds one alert from the current lists. This handler runs without taking _sync.
        /// </summary>
        protected void PolicyExec(Policy policy)
        {
            Alert alert = new Alert(policy.Event);

            if (policy.Config.GetBoolean("alertIfNewScheduledTask"))
            {
                // The "new" tasks are the ones still queued, that is, not yet in the store and not
                // yet sent.
                foreach (var e in _toSend)
                {
                    alert.AddInfo(e.Name);
                }
            }

            if (policy.Config.GetBoolean("AlertIfNotInTrustedList"))
            {
                foreach (var e in _data)
                {
                    // Tasks without a command are skipped. Trust is checked on the executable name
                    // derived from the command line.
                    if (!string.IsNullOrWhiteSpace(e.Command))
                    {
                        if (!TrustedProcesses.CheckIfTrusted(GetExeName(e.Command)))
                        {
                            alert.AddInfo(e.ToString());
                        }
                    }
                }
            }

            if (!alert.IsEmpty)
            {
                Scheduler.Instance.suppressor.AddValue(ModuleId, alert.ToJObject().ToString(Newtonsoft.Json.Formatting.None));
            }
        }


        /// <summary>
        /// Derives an executable name from a task command. For example,
        /// "C:\Windows\System32\cmd.exe" gives "cmd.exe", which is cut at ".exe" to give "cmd". A
        /// name without ".exe" but with a space, such as "tool arg", keeps the first word, "tool".
        /// </summary>
        public string GetExeName(string s)
        {
            string fileName = Path.GetFileName(s);
            if (fileName.ToLower().Contains(".exe"))
            {
                // The cut is at the first ".exe" in any letter case, so "Setup.EXE" gives "Setup".
                fileName = fileName.Substring(0, fileName.ToLower().IndexOf(".exe"));
            }
            else
            {
                if (fileName.ToLower().Contains(" "))
                {
                    fileName = fileName.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0];
                }
            }

            return fileName;
        }


        protected override async Task<object> Collect()
        {
            try
            {
                string pc = "localhost";
                // Reads the Tasks folder through the local admin share, including every subfolder.
                string path = @"\\" + pc + @"\admin$\System32\Tasks\";
                System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(path);
                List<System.IO.FileInfo> files = di.GetFiles("*",System.IO.SearchOption.AllDirectories).ToList();

                List<SchedulerTaskListData> list = new List<SchedulerTaskListData>();

                if (files.Count > 0)
                {
                    foreach (var fi in files)
                    {
                        var item = new SchedulerTaskListData();
                        item.Device = Environment.MachineName;
                        try
                        {
                            XDocument xml = XDocument.Load(fi.FullName);

                            // Elements are searched under the root's XML namespace. Without it,
                            // the lookups would find nothing in task files that declare a
                            // namespace.
                            XElement elCommand = xml.Root.Descendants(XName.Get("Command", xml.Root.Name.NamespaceName)).FirstOrDefault();

                            if (elCommand != null)
                            {
                                // Only the exact text "WINDOWS" is changed to "Windows"; other
                                // casings pass through unchanged.
                                item.Command = elCommand.Value.Replace("WINDOWS", "Windows"); ;
                            }

                            bool hasName = false;
                            XElement elName = xml.Root.Descendants(XName.Get("Name", xml.Root.Name.NamespaceName)).FirstOrDefault();

                            if (elName != null)
                            {
                                item.Name = elName.Value;
                                hasName = true;
                            }

                            // Falls back to the URI element when there is no Name element.
                            if (!hasName)
                            {
                                XElement elURI = xml.Root.Descendants(XName.Get("URI", xml.Root.Name.NamespaceName)).FirstOrDefault();
                                if (elURI != null)
                                {
                                    item.Name = elURI.Value;
                                }
                            }

                            // Backslashes are removed, for example "\Vendor\Update" becomes
                            // "VendorUpdate".
                            item.Name = item.Name?.Replace(@"\", "");

                            XElement elEnabled = xml.Root.Descendants(XName.Get("Enabled", xml.Root.Name.NamespaceName)).FirstOrDefault();

                            // Enabled stays false when the element is missing or its text does not
                            // parse as a boolean.
                            if (elEnabled != null)
                            {
                                bool en = false;
                                if (bool.TryParse(elEnabled.Value, out en))
                                {
                                    item.Enabled = en;
                                }
                            }

                            list.Add(item);
                        }
                        catch (Exception ex)
                        {
                            // A file that fails to load or parse is logged and left out; the other
                            // files are still read.
                            Logger.Log(ModuleId, fi.FullName + ": " + ex.Message, false);
                        }
                    }
                }

                // Replaced only after every file is read. If the folder itself cannot be read, the
                // outer catch leaves the previous snapshot in place.
                _data = list;

                lock (_sync)
                {
                    foreach (var item in _data)
                    {
                        // Queued only if the store's CanAdd accepts the record and an identical
                        // one is not already queued.
                        if (_db.CanAdd(item.ToJobject()) && CanAddToSend(item))
                        {
                            AddToSend(item);
                        }
                    }
                }

                Logger.Log(ModuleId, $"collected {_data.Count} items", true);

            }
            catch(Exception ex)
            {
                Logger.Log(ModuleId, ex.Message, false);
                Logger.Log(ModuleId, ex.StackTrace, false);
            }

            return null;
        }

        protected override async Task<object> ExecutePolicies()
        {
            foreach (var policy in _policies)
            {
                _policyFuncs[policy.Event](policy);
            }
            return null;
        }

        public override async Task<object> Send()
        {
                List<string> alertStrings = Scheduler.Instance.suppressor.GetValues(ModuleId);

                // NO DATA TO SEND
                if (_toSend.Count <= 0 && !(alertStrings.Count > 0))
                {

                }
                else
                {
                    List<Alert> alerts = new List<Alert>();

                    foreach (var aStr in alertStrings)
                    {
                        Alert a = Alert.Parse(aStr);
                        alerts.Add(a);
                    }

                    ApiResult res = ApiClient.Call("send_data_schedulertasks", GetJSONList(_toSend).ToList(), alerts.ToJArray().ToList(), Environment.MachineName);

                    // The store is updated only on success. The queue is cleared below in either
                    // case, so unsent records are queued again only if a later Collect still finds
                    // them and the store still accepts them.
                    if (res.Success)
                    {
                        Logger.Log(ModuleId, $"sent {_toSend.Count} items", true);
                        Logger.Log(ModuleId, $"sent {alerts.Count} alerts", true);

                        lock (_sync)
                        {
                            foreach (var item in _toSend)
                            {
                                _db.AddIfNotContains(item.ToJobject());
                            }

                            File.WriteAllText(_dataPath, _db.ToString());

                            if (alerts.Count > 0)
                            {
                                // Only the alert strings read at the start are cleared. Alerts
                                // added during the call stay in the suppressor for the next Send.
                                foreach(var alertString in alertStrings)
                                {
                                    Scheduler.Instance.suppressor.SetUsed(ModuleId, alertString);
                                    Scheduler.Instance.suppressor.RemoveValue(ModuleId, alertString);
                                }
                            }
                        }
                    }
                }

            _toSend.Clear();

            return null;
        }

        private JArray GetJSONList(List<SchedulerTaskListData> items)
        {
            JArray arr = new JArray();
            foreach(var item in items)
            {
                arr.Add(item.ToJobject());
            }
            return arr;
        }

        private bool CanAddToSend(SchedulerTaskListData item)
        {
            // Items are identical when their device, command, name and enabled values serialise to
            // the same compact JSON.
            return !(_toSend.Any(x => x.ToJobject().ToString(Newtonsoft.Json.Formatting.None) == item.ToJobject().ToString(Newtonsoft.Json.Formatting.None)));
        }

        private void AddToSend(SchedulerTaskListData item)
        {
            if (CanAddToSend(item))
            {
                _toSend.Add(item);
            }
        }

        public override string ModuleId => "schedulertasks";

        /// <summary>
        /// One scheduled task record. Device is set to the machine name when it is created, and all
        /// four fields go into its JSON form.
        /// </summary>
        public class SchedulerTaskListData
        {
            public string Device { get; set; }

            public string Command { get; set; }

            public string Name { get; set; }

            public bool Enabled { get; set; }

            public SchedulerTaskListData()
            {
                Device = Environment.MachineName;
            }

            public override string ToString()
            {
                return $"Name: {Name}  Command: {Command}  Enabled: {Enabled}";
            }

            public JToken ToJobject()
            {
                JObject jobj = new JObject();

                jobj.Add("device", Device);
                jobj.Add("command", Command);
                jobj.Add("name", Name);
                jobj.Add("enabled", Enabled);

                return jobj;
            }

        }

    }

}
