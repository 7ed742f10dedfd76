/*
 * Collects the machine's active TCP connections, matches them to process names and paths, and
 * queues them for upload; it can also end processes whose executables are not trusted. Collect
 * runs netstat through WMI, reads its output back from a temporary file, and fills _data with
 * fresh items. It also adds each item not already waiting in _toSend. ExecutePolicies passes each
 * policy to PolicyExec, which reads the last _data, marks items to kill and puts an alert JSON
 * string into the scheduler's suppressor. Send uploads _toSend together with the suppressor's
 * alerts, and clears both only when the API call succeeds.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

namespace SelbeRia.Modules
{
    public class ProcessConnectionList : ModuleBase
    {
        #region Variables
        /// <summary>
        /// Snapshot from the most recent Collect; each Collect replaces it whole, and PolicyExec
        /// sets its per-item trust and kill flags.
        /// </summary>
        private List<ProcessConnectionListData> _data;
        /// <summary>
        /// Items waiting for the next successful Send; duplicates are kept out by comparing their
        /// serialized JSON.
        /// </summary>
        private List<ProcessConnectionListData> _toSend;
        /// <summary>
        /// Device id read from or written to dns_id.txt next to the running executable.
        /// </summary>
        private string _uid;
        private string _dataPath;

        /// <summary>
        /// JSON array loaded from this module's .data file in the data directory, or a new empty
        /// array when the file is absent or blank.
        /// </summary>
        private JArray _db;

        /// <summary>
        /// Guards the loop in Collect that adds items to _toSend.
        /// </summary>
        private object _sync = new object();

        #endregion

        #region Constructor

        /// <summary>
        /// Registers the "process-connection" policy handler, then loads or creates the device id
        /// and loads the stored array.
        /// </summary>
        public ProcessConnectionList()
        {
            _policyFuncs.Add("process-connection", PolicyExec);
            _policyCodes.Add("process-connection");
            _data = new List<ProcessConnectionListData>();
            _toSend = new List<ProcessConnectionListData>();

            // The id file lives beside the executable of the current process, so it follows the
            // install folder rather than the working directory.
            string thisExeFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string idFilePath = Path.Combine(thisExeFolder, "dns_id.txt");

            try
            {
                _uid = File.ReadAllText(idFilePath);
            }
            catch { }
            // A read failure and a blank file are handled the same way: a new id is generated, so
            // when the write below also fails, each start produces a different id.
            if (string.IsNullOrWhiteSpace(_uid))
            {
                // Produces the lowercase hyphenated form of a new GUID.
                _uid = Guid.NewGuid().ToString().Trim("{".ToCharArray()).Trim("}".ToCharArray()).ToLower();
                try
                {
                    File.WriteAllText(idFilePath, _uid);
                }
                catch { }
            }


            // The file name comes from ModuleId, giving "processconnections.data".
            _dataPath = Path.Combine(FsHelper.DataDir, ModuleId + ".data");
            if (File.Exists(_dataPath) == false)
            {
                _db = new JArray();
            }
            else
            {
                string dataString = File.ReadAllText(_dataPath);
                if (string.IsNullOrWhiteSpace(dataString) == false)
                {
                    // Content that is not a JSON array makes JArray.Parse throw, and nothing in
                    // the constructor catches it.
                    _db = JArray.Parse(dataString);
                }
                else
                {
                    _db = new JArray();
                }
            }

        }

        #endregion

        /// <summary>
        /// Checks every item from the last Collect against the trusted list. An untrusted item is
        /// marked for killing and added to the alert only when "killUntrustedProcess" is on. A
        /// trusted item is added unless "doNotAlertIfTrusted" is on, so an untrusted item with
        /// killing off never appears in the alert.
        /// </summary>
        protected void PolicyExec(Policy policy)
        {
            Alert a = new Alert(policy.Event);

            foreach (var it in _data)
            {
                it.CheckedIfTrusted = true;
                // The lookup uses the process name without its .exe suffix; for example
                // "notepad.exe" is checked as "notepad".
                it.IsTrusted = TrustedProcesses.CheckIfTrusted(GetExeName(it.Name));
                if (it.IsTrusted == false)
                {
                    if (policy.Config.GetBoolean("killUntrustedProcess"))
                    {
                        it.MustBeKilled = true;
                        a.AddInfo(it.Name);
                    }
                }
                else
                {
                    if (policy.Config.GetBoolean("doNotAlertIfTrusted") == false)
                    {
                        a.AddInfo(it.Name);
                    }
                }
            }
            // Several connections can share one PID, so the kill list can repeat a PID.
            List<string> killList = _data.Where(x => x.MustBeKilled).Select(x => x.PID).ToList();
            if (killList.Count > 0)
            {
                KillProcesses(killList);
            }
            if (a.IsEmpty == false)
            {
                // The alert is stored as compact JSON under this module's id; Send later reads it
                // back, parses it and uploads it.
                Scheduler.Instance.suppressor.AddValue(ModuleId, a.ToJObject().ToString(Formatting.None));
            }
        }

        /// <summary>
        /// Removes the .exe ending without regard to case but keeps the original casing of the
        /// rest: "APP.EXE" gives "APP", and "svc" is returned unchanged.
        /// </summary>
        private string GetExeName(string itemName)
        {
            string ret = itemName;
            // Only a name that ends in .exe is cut, and the cut is made where IndexOf first finds
            // ".exe".
            if (itemName.ToLower().EndsWith(".exe"))
            {
                int p = itemName.ToLower().IndexOf(".exe");
                ret = itemName.Substring(0, p);
            }
            return ret;
        }

        /// <summary>
        /// For each PID, starts a hidden cmd.exe through WMI Win32_Process.Create that runs
        /// PowerShell Stop-Process with that id; the WMI return value is not checked.
        /// </summary>
        private void KillProcesses(List<string> killList)
        {
            System.Management.ConnectionOptions options = new System.Management.ConnectionOptions();
            // The WMI connection acts under the identity of the calling process.
            options.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope scope = new ManagementScope(@"\\.\root\cimv2", options);
            scope.Connect();
            if (scope.IsConnected)
            {
                foreach (var processId in killList)
                {
                    // Only a PID made entirely of digits reaches the command string, so other
                    // netstat tokens never become part of the PowerShell command line.
                    if (IsPid(processId) == false)
                        continue;
                    string cmd = "powershell \"Stop-process -Id " + processId + "\"";
                    var processStartupInstance = new ManagementClass(scope, new ManagementPath("Win32_ProcessStartup"), null).CreateInstance();
                    var processClass = new ManagementClass(scope, new ManagementPath("Win32_Process"), null);
                    var parameters = processClass.GetMethodParameters("Create");
                    var command = "cmd.exe /c \"" + cmd + "\"";
                    parameters.Properties.Add("CommandLine", command, CimType.String);
                    // ShowWindow 0 is SW_HIDE, so the started console window is not shown.
                    processStartupInstance.Properties["ShowWindow"].Value = 0;
                    parameters.Properties.Add("ProcessStartupInformation", processStartupInstance, CimType.Object);
                    var result = processClass.InvokeMethod("Create", parameters, null);
                }
            }

        }

        #region ModuleBase impl
        /// <summary>
        /// Runs netstat through WMI, waits for its output file, parses each connection line into an
        /// item, and fills in process names and paths with a Win32_Process query. Any exception is
        /// logged, and then _data and _toSend keep whatever they held before.
        /// </summary>
        protected override async Task<object> Collect()
        {
            try
            {
                // The high-resolution timestamp gives each run its own output file name.
                string filename = Stopwatch.GetTimestamp().ToString() + ".txt";
                List<ProcessConnectionListData> list = new List<ProcessConnectionListData>();
                // The file is written under C:\WINDOWS\temp but read back through the admin$
                // share, which points to the Windows directory, so both paths reach the same file
                // when Windows lives in C:\WINDOWS.
                string filePath = "C:\\WINDOWS\\temp\\" + filename;
                // With -o the fifth column holds the owning PID, and findstr keeps only lines
                // carrying one of the four listed TCP states.
                string cmd = "netstat -bon | findstr /i \"SYN_SENT TIME_WAIT ESTABLISHED FIN_WAIT\" > " + filePath;
                string temp = null;

                System.Management.ConnectionOptions options = new System.Management.ConnectionOptions();
                options.Impersonation = ImpersonationLevel.Impersonate;
                ManagementScope scope = new ManagementScope(@"\\.\root\cimv2", options);
                scope.Connect();
                if (scope.IsConnected)
                {
                    var processStartupInstance = new ManagementClass(scope, new ManagementPath("Win32_ProcessStartup"), null).CreateInstance();
                    var processClass = new ManagementClass(scope, new ManagementPath("Win32_Process"), null);
                    var parameters = processClass.GetMethodParameters("Create");
                    var command = "cmd.exe /c \"" + cmd + "\"";
                    parameters.Properties.Add("CommandLine", command, CimType.String);
                    processStartupInstance.Properties["ShowWindow"].Value = 0;
                    parameters.Properties.Add("ProcessStartupInformation", processStartupInstance, CimType.Object);
                    var result = processClass.InvokeMethod("Create", parameters, null);
                    // Win32_Process.Create returns once the process has started, so the file
                    // appears later; this is the first of two 5-second limits.
                    DateTime end = DateTime.Now.AddSeconds(5);
                    if (result.Properties["returnValue"].Value.ToString() == "0")
                    {
                        bool timeelapsed = false;
                        // Polls every 100 ms; when 5 seconds pass without the file, temp stays
                        // null and the parse below sees no lines.
                        while (File.Exists("\\\\localhost\\admin$\\temp\\" + filename) == false)
                        {
                            System.Threading.Thread.Sleep(100);
                            if (DateTime.Now > end)
                            {
                                timeelapsed = true;
                                break;
                            }
                        }

                        if (!timeelapsed)
                        {
                            // The second limit covers reads that throw, for example while netstat
                            // still has the file open.
                            end = DateTime.Now.AddSeconds(5);
                            while (true)
                            {
                                try
                                {
                                    // After a successful read the loop always ends, whether the
                                    // delete succeeds, finds no file or throws; only a failed read
                                    // leads to another try.
                                    temp = File.ReadAllText("\\\\localhost\\admin$\\temp\\" + filename);
                                    try
                                    {
                                        if (File.Exists("\\\\localhost\\admin$\\temp\\" + filename))
                                        {
                                            File.Delete("\\\\localhost\\admin$\\temp\\" + filename);
                                            break;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    catch
                                    {
                                        break;
                                    }
                                }
                                catch
                                {

                                }
                                System.Threading.Thread.Sleep(100);
                                if (DateTime.Now > end)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    // Splitting on both '\r' and '\n' leaves an empty entry between each pair, and
                    // the whitespace check below skips those.
                    var lines = (temp ?? string.Empty).Split(Environment.NewLine.ToCharArray()).ToList();
                    List<string> pids = new List<string>();
                    if (lines.Count > 0)
                    {
                        foreach (var line in lines)
                        {
                            if (string.IsNullOrWhiteSpace(line.Trim()))
                                continue;
                            // Columns are protocol, local address, remote address, state and PID,
                            // so a row with fewer than five tokens throws, and the outer catch
                            // logs it.
                            var cols = line.Split(" ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
                            if (cols.Count > 0)
                            {
                                ProcessConnectionListData item = new ProcessConnectionListData();
                                // For IPv4 a token such as host:port splits into exactly two parts
                                // on ':'.
                                string localAddress = cols[1].Split(":".ToCharArray())[0];
                                string localPort = cols[1].Split(":".ToCharArray())[1];
                                //This means IpV6, it could have also multiple :
                                if (cols[1].Contains("]:"))
                                {
                                    // A bracketed IPv6 token holds many colons, so it is split on
                                    // "]:" instead, and the closing bracket is added back to the
                                    // address.
                                    localAddress = cols[1].Split(new[] { "]:" }, StringSplitOptions.None)[0] + "]";
                                    localPort = cols[1].Split(new[] { "]:" }, StringSplitOptions.None)[1];
                                }
                                string remoteAddress = cols[2].Split(":".ToCharArray())[0];
                                string remotePort = cols[2].Split(":".ToCharArray())[1];
                                //This means IpV6, it could have also multiple :
                                if (cols[2].Contains("]:"))
                                {
                                    remoteAddress = cols[2].Split(new[] { "]:" }, StringSplitOptions.None)[0] + "]";
                                    remotePort = cols[2].Split(new[] { "]:" }, StringSplitOptions.None)[1];
                                }
                                string pid = cols[4];
                                pids.Add(pid);
                                item.Device = Environment.MachineName;
                                item.LocalAddress = localAddress;
                                item.LocalPort = localPort;
                                item.RemoteAddress = remoteAddress;
                                item.RemotePort = remotePort;
                                item.PID = pid;
                                // "-" stays as the name and path when the WMI query returns no
                                // process with this PID.
                                item.Name = "-";
                                item.Path = "-";
                                list.Add(item);
                            }
                        }
                        if (list.Count > 0)
                        {
                            // Builds "select * from Win32_Process where (ProcessId=4 OR
                            // ProcessId=1200)" for PIDs 4 and 1200, leaving out any PID that is
                            // not all digits.
                            string where = string.Join(" OR ", list.Where(x => IsPid(x.PID)).Select(x => "ProcessId=" + x.PID).ToArray());
                            string q = "select * from Win32_Process where (" + where + ")";
                            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(q));
                            using ManagementObjectCollection results = searcher.Get();
                            List<ManagementObject> cimInstances = results.Cast<ManagementObject>().ToList();
                            int found = 0;
                            if (cimInstances.Count() > 0)
                            {
                                foreach (var ci in cimInstances)
                                {
                                    var pid = ci.Properties["ProcessId"].Value;
                                    string pidString = pid != null ? pid.ToString() : "-";
                                    // Every connection that shares this PID gets the same name and
                                    // path.
                                    List<ProcessConnectionListData> pid_items = list.Where(x => x.PID == pidString).ToList();
                                    foreach (var pi in pid_items)
                                    {
                                        if (pi != null)
                                        {
                                            found++;
                                            // A null property value keeps the "-" placeholder.
                                            pi.Name = ci.Properties["Name"]?.Value?.ToString() ?? pi.Name;
                                            pi.Path = ci.Properties["ExecutablePath"]?.Value?.ToString() ?? pi.Path;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // _data is replaced before the lock is taken, and PolicyExec reads it without the
                // lock.
                _data = list;
                lock (_sync)
                {
                    foreach (var item in _data)
                    {
                        if (CanAddToSend(item))
                        {
                            AddToSend(item);
                        }
                    }
                }
                Logger.Log(ModuleId, string.Format("collected {0} items", _data.Count), true);
            }
            catch (Exception ex)
            {
                // Only the message and the stack trace are logged; the method returns null whether
                // it succeeds or fails.
                Logger.Log(ModuleId, ex.Message, false);
                Logger.Log(ModuleId, ex.StackTrace, false);
            }
            return null;
        }

        /// <summary>
        /// Each policy is sent to the handler registered for its Event key; the constructor
        /// registers only "process-connection".
        /// </summary>
        protected override async Task<object> ExecutePolicies()
        {
            foreach (var policy in _policies)
            {
                _policyFuncs[policy.Event].Invoke(policy);
            }
            return null;
        }

        /// <summary>
        /// Uploads the queued connections and pending alerts in a single API call.
        /// </summary>
        public override async Task<object> Send()
        {
            var alertStrings = Scheduler.Instance.suppressor.GetValues(ModuleId);
            // Returns early without any API call when neither queued items nor pending alerts
            // exist.
            if (_toSend.Count <= 0 && alertStrings.Count <= 0)
            {
                return null;
            }

            List<Alert> alerts = new List<Alert>();
            foreach (var aStr in alertStrings)
            {
                Alert a = Alert.Parse(aStr);
                alerts.Add(a);
            }
            ApiResult res = ApiClient.Call(new
            {
                method = "send_data_processconnections",
                data = GetJSONList(_toSend).ToList(),
                alerts = alerts.ToJArray().ToList(),
                device = System.Environment.MachineName
            });
            // After a failed call, items and alerts stay queued and are sent again on the next
            // Send.
            if (res.Success == true)
            {
                if (alerts.Count > 0)
                {
                    foreach (var alertString in alertStrings)
                    {
                        Scheduler.Instance.suppressor.SetUsed(ModuleId, alertString);
                        Scheduler.Instance.suppressor.RemoveValue(this.ModuleId, alertString);
                    }
                }
                // Items queued by a Collect that runs during the upload are cleared as well.
                _toSend.Clear();
            }
            return null;
        }
        #endregion
        #region Helpers


        private JArray GetJSONList(List<ProcessConnectionListData> items)
        {
            JArray jList = new JArray();

            foreach (var item in items)
            {
                jList.Add(item.ToJobject());
            }
            return jList;
        }

        /// <summary>
        /// Two items count as equal when their ToJobject output matches, so only the eight
        /// serialized fields matter and the trust and kill flags are ignored.
        /// </summary>
        private bool CanAddToSend(ProcessConnectionListData item)
        {
            bool ret = _toSend.Any(x => x.ToJobject().ToString(Formatting.None) == item.ToJobject().ToString(Formatting.None)) == false;
            return ret;
        }

        /// <summary>
        /// Runs the same duplicate check again before adding, so the item is not added even when a
        /// caller skipped CanAddToSend.
        /// </summary>
        private void AddToSend(ProcessConnectionListData item)
        {
            if (CanAddToSend(item))
            {
                _toSend.Add(item);
            }
        }

        /// <summary>
        /// True only for a non-blank string made of ASCII digits: "4242" passes, while "12a" and ""
        /// do not.
        /// </summary>
        private static bool IsPid(string value)
        {
            return string.IsNullOrWhiteSpace(value) == false && value.All(c => c >= '0' && c <= '9');
        }
        #endregion
        #region Properties

        public override string ModuleId
        {
            get { return "processconnections"; }
        }
        /// <summary>
        /// Holds one connection row; every network field stays the text netstat printed.
        /// </summary>
        public class ProcessConnectionListData
        {
            public string Device { get; set; }
            public string LocalAddress { get; set; }
            public string LocalPort { get; set; }
            public string RemoteAddress { get; set; }
            public string RemotePort { get; set; }
            public string PID { get; set; }
            public string Name { get; set; }
            public string Path { get; set; }
            public bool IsTrusted { get; set; }
            public bool CheckedIfTrusted { get; set; }
            public bool MustBeKilled { get; set; }
            public ProcessConnectionListData()
            {
            }

            public override string ToString()
            {
                return "PID: " + PID + "  Name: " + Name + "  RemoteAddress: " + RemoteAddress + "  RemotePort: " + RemotePort;
            }

            /// <summary>
            /// The lowercase keys are the payload format for send_data_processconnections;
            /// IsTrusted, CheckedIfTrusted and MustBeKilled are left out.
            /// </summary>
            public JToken ToJobject()
            {
                JObject ji = new JObject();
                ji.Add("device", Device);
                ji.Add("localaddress", LocalAddress);
                ji.Add("localport", LocalPort);
                ji.Add("remoteaddress", RemoteAddress);
                ji.Add("remoteport", RemotePort);
                ji.Add("pid", PID);
                ji.Add("name", Name);
                ji.Add("path", Path);
                return ji;
            }
        }

        #endregion
    }
}
