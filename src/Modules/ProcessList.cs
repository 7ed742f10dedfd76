/*
 * Takes a snapshot of the running processes on each cycle, applies the "processes-running" and
 * "processes-stopped" policies to it, and reports new process records and pending alerts to the
 * API. Collect replaces the snapshot in _data, marks each entry with its trust result and
 * categories, and queues into _toSend each entry that the local store and the queue both accept.
 * The policy handlers read _data and _toSend, may kill processes, and hand alert JSON to the
 * scheduler's suppressor. Send ships the queue and those alerts together. Only after a successful
 * call does it record the items in _db, clear the queue and write the store to process.data. _sync
 * serialises the handlers and the queue and store updates.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SelbeRia.Modules
{
    public class ProcessList : ModuleBase
    {
        /// <summary>
        /// Latest process snapshot built by Collect. Each entry holds a live Process handle, which
        /// the next Collect disposes before it replaces the list.
        /// </summary>
        private List<ProcessListData> _data;

        private string _uid;
        private string _dataPath;
        /// <summary>
        /// Records already reported, as JSON objects. It is loaded from _dataPath at construction
        /// and written back after each successful Send, so the same record is not queued again.
        /// </summary>
        private JArray _db;
        /// <summary>
        /// Records found by Collect and not yet confirmed as sent. ProcessList.Send clears it only
        /// when the API call succeeds, so a failed call leaves them queued for the next attempt.
        /// </summary>
        private List<ProcessListData> _toSend;
        private object _sync = new object();

        public ProcessList()
        {
            // Maps each policy event code to its handler. ExecutePolicies looks up every policy's
            // Event here, and _policyCodes lists the same two codes.
            _policyFuncs = new Dictionary<string, Action<Policy>>();
            _policyFuncs.Add("processes-running", ActionRunning);
            _policyFuncs.Add("processes-stopped", ActionStopped);
            _policyCodes.Add("processes-running");
            _policyCodes.Add("processes-stopped");
            _policies = new List<Policy>();
            _toSend = new List<ProcessListData>();
            _data = new List<ProcessListData>();

            // The id file sits beside the running executable, not in the data directory.
            var path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string uidPath = Path.Combine(path, "dns_id.txt");
            // A missing or unreadable file is ignored. That leaves _uid null, so a fresh id is
            // generated below.
            try
            {
                _uid = File.ReadAllText(uidPath);
            }
            catch
            {
            }

            if (string.IsNullOrWhiteSpace(_uid))
            {
                // The default Guid format is already lowercase with hyphens and no braces, so the
                // trims and ToLower leave it unchanged.
                _uid = Guid.NewGuid().ToString().Trim("{".ToCharArray()).Trim("}".ToCharArray()).ToLower();
                try
                {
                    // A failed write is ignored: the new id is used for this run only, and another
                    // one is generated at the next start.
                    File.WriteAllText(uidPath, _uid);
                }
                catch
                {
                }
            }

            // Get db
            _dataPath = Path.Combine(FsHelper.DataDir, "process.data");

            // A missing file or a blank one both give an empty store. Any other content must parse
            // as a JSON array, or JArray.Parse throws out of the constructor.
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
        /// Applies a "processes-running" policy to the current snapshot under _sync. Each enabled
        /// option adds the affected process names to a single alert, which is queued for Send if it
        /// is not empty.
        /// </summary>
        protected void ActionRunning(Policy policy)
        {
            lock (_sync)
            {
                Alert alert = new Alert(policy.Event);

                try
                {
                    // Hashes only queued items that lack a hash: the SHA-256 of the file at Path,
                    // as hex. Because ToJobject includes the hash, a hashed item now serialises
                    // differently from its form when it was queued.
                    if (policy.Config.GetBoolean("calculateFileHash"))
                    {
                        foreach (var p in _toSend)
                        {
                            if (string.IsNullOrWhiteSpace(p.Hash))
                            {
                                try
                                {
                                    // If reading the file fails, for example when it is locked or
                                    // the path is gone, the error is logged, Hash stays empty, and
                                    // it is tried again the next time this policy runs.
                                    p.Hash = Scheduler.BytesToHexString(SHA256.HashData(File.ReadAllBytes(p.Path)));
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(ModuleId, ex.Message, false);
                                    Logger.Log(ModuleId, ex.StackTrace, false);
                                }
                            }
                        }
                    }

                    if (policy.Config.GetBoolean("notifyIfProcessNotTrusted"))
                    {
                        // Only entries that Collect has checked are considered. A name already in
                        // the alert is not added twice, so several processes with one name give
                        // one entry.
                        foreach (var p in _data)
                        {
                            if (p.CheckedIfTrusted && !p.IsTrusted)
                            {
                                if (!alert.Contains(p.Name))
                                {
                                    alert.AddInfo(p.Name);
                                }
                            }
                        }
                    }

                    if (policy.Config.GetBoolean("killProcessIfNotTrusted"))
                    {
                        // An untrusted entry is killed only if it is not this agent's own process
                        // and CheckIfProcessIsSystem returns false. A failed kill is logged and
                        // the loop moves on to the next process.
                        foreach (var p in _data)
                        {
                            if (p.CheckedIfTrusted && !p.IsTrusted)
                            {
                                try
                                {
                                    Logger.Log(ModuleId, "Killing untrusted process: " + p.Name, true);

                                    if (p.Process.Id != Process.GetCurrentProcess().Id)
                                    {
                                        if (!CheckIfProcessIsSystem(p))
                                        {
                                            p.Process.Kill();
                                            alert.AddInfo(p.Name);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(ModuleId, ex.Message, false);
                                    Logger.Log(ModuleId, ex.StackTrace, false);
                                }
                            }
                        }
                    }

                    // Each configured pattern is tried against every process name in lowercase.
                    // ProcessName has no extension, so a second try strips ".exe". For example,
                    // "Notepad.EXE " first becomes "notepad.exe", and if that fails to match
                    // "notepad", it becomes "notepad" and matches.
                    foreach (var nameProc in policy.Config.GetJArray("killProcessByName"))
                    {
                        foreach (var p in _data)
                        {
                            // Set only when the first match actually killed the process. In that
                            // case the second, extension-stripped attempt is skipped.
                            Boolean killed = false;
                            if (StringEx.WildCardMatch(p.Name.ToLower(), nameProc.GetString().ToLower().Trim()))
                            {
                                try
                                {
                                    Logger.Log(ModuleId, "Killing (by name) process: " + p.Name, true);

                                    if (p.Process.Id != Process.GetCurrentProcess().Id)
                                    {
                                        p.Process.Kill();
                                        killed = true;
                                        alert.AddInfo(p.Name);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(ModuleId, ex.Message, false);
                                    Logger.Log(ModuleId, ex.StackTrace, false);
                                }
                            }

                            if (!killed)
                            {
                                string nameProcNoExt = nameProc.GetString().ToLower().Trim();
                                if (nameProcNoExt.EndsWith(".exe"))
                                {
                                    nameProcNoExt = nameProcNoExt.Substring(0, nameProcNoExt.Length - 4);
                                }
                                if (StringEx.WildCardMatch(p.Name.ToLower(), nameProcNoExt))
                                {
                                    try
                                    {
                                        Logger.Log(ModuleId, "Killing (by name) process: " + p.Name, true);

                                        if (p.Process.Id != Process.GetCurrentProcess().Id)
                                        {
                                            p.Process.Kill();
                                            alert.AddInfo(p.Name);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Log(ModuleId, ex.Message, false);
                                        Logger.Log(ModuleId, ex.StackTrace, false);
                                    }
                                }
                            }
                        }
                    }

                    // Kills every checked process that has any of the listed categories. Category
                    // names are compared case-sensitively, because List.Contains uses default
                    // string equality.
                    if (policy.Config.GetJArray("killProcessesInDefinedCategories").Count > 0)
                    {
                        foreach (var p in _data)
                        {
                            foreach (var cat in policy.Config.GetJArray("killProcessesInDefinedCategories"))
                            {
                                if (p.CheckedIfTrusted && p.Categories.Contains(cat.GetString()))
                                {
                                    try
                                    {
                                        Logger.Log(ModuleId, "Killing process from category " + cat + " : " + p.Name, true);

                                        if (p.Process.Id != Process.GetCurrentProcess().Id)
                                        {
                                            p.Process.Kill();
                                            alert.AddInfo(p.Name);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Log(ModuleId, ex.Message, false);
                                        Logger.Log(ModuleId, ex.StackTrace, false);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure outside the per-process catches stops the remaining options, but
                    // any names already gathered are still sent on as an alert below.
                    Logger.Log(ModuleId, ModuleId + " EXCEPTION", false);
                    Logger.Log(ModuleId, ex.Message, false);
                    Logger.Log(ModuleId, ex.StackTrace, false);
                }

                if (!alert.IsEmpty)
                {
                    // The alert is stored as compact JSON under this module's id. Send later reads
                    // these values, and removes them after a successful call.
                    Scheduler.Instance.suppressor.AddValue(ModuleId, alert.ToJObject().ToString(Newtonsoft.Json.Formatting.None));
                }
            }
        }

        /// <summary>
        /// Applies a "processes-stopped" policy. Each name in processNames that matches no process
        /// in the current snapshot is added to the alert, unless doNotAlertIfProcessIsNotRunning is
        /// set.
        /// </summary>
        protected void ActionStopped(Policy p)
        {
            lock (_sync)
            {
                Alert alert = new Alert(p.Event);

                try
                {
                    JArray names = p.Config.GetJArray("processNames");

                    foreach(var name in names)
                    {
                        // As in ActionRunning, the name is matched first as given and then without
                        // a trailing ".exe". For example, "svc.exe" falls back to "svc" when the
                        // first match fails.
                        ProcessListData d = _data.Where(x => StringEx.WildCardMatch(x.Name.ToLower(), name.GetString().ToLower().Trim())).FirstOrDefault();
                        if(d == null)
                        {
                            d = _data.Where(x => {
                                string n = (name + "").ToLower().Trim();
                                if (n.EndsWith(".exe"))
                                {
                                    n = n.Substring(0, n.Length - 4);
                                }
                                return StringEx.WildCardMatch(x.Name.ToLower(), n.ToLower().Trim());
                                }).FirstOrDefault();
                        }
                        if (d == null)
                        {
                            // With the flag set, a missing process is silently ignored, and the
                            // policy then produces no alert at all.
                            if (!p.Config.GetBoolean("doNotAlertIfProcessIsNotRunning"))
                            {
                                alert.AddInfo(name.GetString());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(ModuleId, ModuleId + " EXCEPTION", false);
                    Logger.Log(ModuleId, ex.Message, false);
                    Logger.Log(ModuleId, ex.StackTrace, false);
                }

                if (!alert.IsEmpty)
                {
                    Scheduler.Instance.suppressor.AddValue(ModuleId, alert.ToJObject().ToString(Newtonsoft.Json.Formatting.None));
                }
            }
        }

        /// <summary>
        /// Builds a new snapshot, then, under _sync, fills in trust data and queues new records.
        /// Processes whose details cannot be read are left out of the snapshot.
        /// </summary>
        protected override async Task<object> Collect()
        {

            Process[] procs = Process.GetProcesses();
            var items = new List<ProcessListData>();

            foreach (var p in procs)
            {
                try
                {
                    ProcessListData item = new ProcessListData();

                    item.Process = p;
                    item.Name = p.ProcessName;
                    // MainModule throws for processes whose modules cannot be read, such as ones
                    // the agent may not access. Those Process objects are disposed here, because
                    // nothing else keeps them.
                    item.Path = p.MainModule.FileName;
                    items.Add(item);
                }
                catch (Exception)
                {
                    p.Dispose();
                }
            }

            // Old handles are released before the list is swapped, since the new snapshot holds
            // its own Process objects.
            _data.ForEach(x => x.Process.Dispose());
            _data = items;

            lock (_sync)
            {
                foreach (var p in _data)
                {
                    // Trust and categories are looked up by process name, so every process with
                    // the same name gets the same result.
                    p.IsTrusted = TrustedProcesses.CheckIfTrusted(p.Name);
                    p.CheckedIfTrusted = true;
                    foreach (var category in TrustedProcesses.GetCategories(p.Name))
                    {
                        p.Categories.Add(category);
                    }
                }

                foreach (var item in _data)
                {
                    // Queued only if the store's CanAdd accepts its JSON form and no identical
                    // item is already waiting. This prevents records that are already sent, or
                    // already queued, from being reported twice.
                    if (_db.CanAdd(item.ToJobject()) && CanAddToSend(item))
                    {
                        _toSend.Add(item);
                    }
                }
            }
            
            Logger.Log(ModuleId, "Collected " + _data.Count + " processes", true);

            return null;
        }

        /// <summary>
        /// Runs each assigned policy through _policyFuncs. A policy whose Event has no entry makes
        /// the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        protected override async Task<object> ExecutePolicies()
        {
            foreach (var policy in _policies)
            {
                _policyFuncs[policy.Event](policy);
            }

            return null;
        }

        private bool CheckIfProcessIsSystem(ProcessListData p)
        {
            return true;
        }

        public override async Task<object> Send()
        {
            List<string> alertStrings = Scheduler.Instance.suppressor.GetValues(ModuleId);

            // Nothing queued and no pending alerts means no API call at all.
            if(_toSend.Count <= 0 && !(alertStrings.Count > 0))
            {
                return null;
            }
            else
            {                
                List<Alert> alerts = new List<Alert>();

                foreach (var aStr in alertStrings)
                {
                    Alert a = Alert.Parse(aStr);
                    alerts.Add(a);
                }

                // Items are serialised now, so hashes added by ActionRunning since Collect are
                // included.
                JArray list = getProcessJsonData(_toSend);

                Logger.Log(ModuleId, "calling send_data_process", true);
                ApiResult res = ApiClient.Call("send_data_process", list.ToList(), alerts.ToJArray().ToList(), Environment.MachineName);

                // On failure nothing is changed: the queue, the store and the suppressor values
                // stay as they are, and are retried on the next Send.
                if (res.Success)
                {
                    Logger.Log(ModuleId, "sent " + _toSend.Count + " items", true);

                    lock (_sync)
                    {
                        foreach (var p in _toSend)
                        {
                            // Sent records go into the store so that later Collect calls skip
                            // them, and then the store is saved to disk.
                            _db.AddIfNotContains(p.ToJobject());
                        }

                        _toSend.Clear();

                        if (alerts.Count > 0)
                        {
                            // Only the alert strings read at the start are cleared. Alerts added
                            // while the call was in flight stay in the suppressor for the next
                            // Send.
                            foreach (var alertString in alertStrings)
                            {
                                Scheduler.Instance.suppressor.SetUsed(ModuleId, alertString);
                                Scheduler.Instance.suppressor.RemoveValue(ModuleId, alertString);
                            }
                        }

                        File.WriteAllText(_dataPath, _db.ToString());
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// Converts each item with ToJobject into the array sent to the API.
        /// </summary>
        private JArray getProcessJsonData(List<ProcessListData> list)
        {
            JArray pl = new JArray();

            foreach (var item in list)
            {
                pl.Add(item.ToJobject());
            }

            return pl;
        }

        /// <summary>
        /// Returns only the names of the given items, in list order.
        /// </summary>
        private JArray getJArrayFromList(List<ProcessListData> list)
        {
            JArray jarr = new JArray();

            foreach (var item in list)
            {
                jarr.Add(item.Name);
            }

            return jarr;
        }

        private JArray getJArrayFromStringList(List<string> list)
        {
            JArray jarr = new JArray();

            foreach (var item in list)
            {
                jarr.Add(item);
            }

            return jarr;
        }

        /// <summary>
        /// Used as the log source, as the suppressor key and as the API module identity.
        /// </summary>
        public override string ModuleId => "process";

        /// <summary>
        /// Queues an item unless an identical one is already waiting. It does not take _sync.
        /// </summary>
        public void AddToSendIfNotContains(ProcessListData item)
        {
            if (CanAddToSend(item))
            {
                _toSend.Add(item);
            }
        }

        /// <summary>
        /// Returns true if an identical <see cref="ProcessListData"/> item is not already present in the collection <see cref="_toSend"/>
        /// </summary>
        public bool CanAddToSend(ProcessListData item)
        {
            // Two items count as identical when their compact JSON matches, that is, the same
            // device, name, hash and path. Each check rescans the whole queue.
            bool result = !_toSend.Any(x => x.ToJobject().ToString(Newtonsoft.Json.Formatting.None) == item.ToJobject().ToString(Newtonsoft.Json.Formatting.None));
            return result;
        }
    }

    /// <summary>
    /// One running process as seen by ProcessList. Only device, name, hash and path reach the API.
    /// The Process handle, the trust flags and the categories are used locally.
    /// </summary>
    public class ProcessListData
    {
        public string Name { get; set; }

        public string Path { get; set; }

        public string Hash { get; set; }

        public Process Process { get; set; }

        /// <summary>
        /// Null hash and path become empty strings. Two processes started from the same file
        /// therefore serialise alike until one of them gets a hash.
        /// </summary>
        public JToken ToJobject()
        {
            JObject jobj = new JObject();

            jobj.Add("device", Environment.MachineName);
            jobj.Add("name", Name);
            jobj.Add("hash", Hash ?? "");
            jobj.Add("path", Path ?? "");

            return jobj;

        }

        public bool IsTrusted { get; set; }
        public bool CheckedIfTrusted { get; set; }
        /// <summary>
        /// Filled by Collect from TrustedProcesses; an unchecked entry has an empty list.
        /// </summary>
        public List<string> Categories { get; set; }

        public ProcessListData()
        {
            Categories = new List<string>();
        }

        public override string ToString()
        {
            return $"Name: {this.Name} IsTrusted: {this.IsTrusted}";
        }
    }
}
