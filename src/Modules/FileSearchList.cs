using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

namespace SelbeRia.Modules
{
    public class FileSearchList : ModuleBase
    {
        public class FileSearchListData
        {
            public string Device { get; set; }
            public string Name { get; set; }
            public string Directory { get; set; }
            public string LastWriteTime { get; set; }
            public string Length { get; set; }

            public FileSearchListData()
            {
                Device = Environment.MachineName;
            }

            public override string ToString()
            {
                return "Name: " + Name + "  Length: " + Length + "  LastWriteTime: " + LastWriteTime;
            }

            public JToken ToJobject()
            {
                JObject res = new JObject();
                res.Add("device", Device);
                res.Add("name", Name);
                res.Add("directory", Directory);
                res.Add("lastwritetime", LastWriteTime);
                res.Add("length", Length);
                return res;
            }
        }

        private List<FileSearchListData> _data;
        private List<FileSearchListData> _toSend;
        private object _sync = new object();
        private string _uid;

        private string _dataPath;
        private JArray _db;

        public FileSearchList()
        {
            _policyFuncs.Add("file-search", PolicyExec);
            _policyCodes.Add("file-search");
            _toSend = new List<FileSearchListData>();

            _data = new List<FileSearchListData>();

            string exepath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string uidfilename = Path.Combine(exepath, "dns_id.txt");
            try
            {
                _uid = File.ReadAllText(uidfilename);
            }
            catch {}
            if (String.IsNullOrWhiteSpace(_uid))
            {
                _uid = Guid.NewGuid().ToString().Trim("{".ToCharArray()).Trim("}".ToCharArray()).ToLower();
                try { File.WriteAllText(uidfilename, _uid); } catch { }
            }

            _dataPath = Path.Combine(FsHelper.DataDir, ModuleId + ".data");
            if (!File.Exists(_dataPath))
                _db = new JArray();
            else
            {
                string dataTxt = File.ReadAllText(_dataPath);
                if (!String.IsNullOrWhiteSpace(dataTxt))
                    _db = JArray.Parse(dataTxt);
                else
                    _db = new JArray();
            }
        }

        private void PolicyExec(Policy policy)
        {
            Alert alert = new Alert(policy.Event);

            bool alertIfMatchFound = policy.Config.GetBoolean("alertIfMatchFound");
            if (alertIfMatchFound)
            {
                string folderName = policy.Config.GetString("folderName");
                string fileName = policy.Config.GetString("fileName");
                foreach (var item in _toSend)
                {    if (  item.Directory == folderName  &&  StringEx.WildCardMatch(item.Name, fileName))
                    {
                        alert.AddInfo(item.ToString());
                    }
                }
            }

            if (!alert.IsEmpty)
            {
                Scheduler.Instance.suppressor.AddValue(this.ModuleId, alert.ToJObject().ToString(Newtonsoft.Json.Formatting.None));
            }
        }

        protected override async Task<dynamic> Collect()
        {
            try
            {
                _data.Clear();

                string pc = "localhost";
                string filename = Stopwatch.GetTimestamp().ToString() + ".txt";
                
                foreach (var policy in _policies)
                {
                    string filePath = "C:\\WINDOWS\\temp\\" + filename;
                    string netPath = @"\\" + pc + "\\admin$\\temp\\" + filename;

                    string folder = policy.Config.GetString("folderName");
                    string[] pathArray = folder.Split("," .ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(x => "'" + x.Trim().Replace("'", "''") + "'").ToArray();
                    string paths = String.Join(", ", pathArray);
                    string file = policy.Config.GetString("fileName");

                    string script = "chcp 437; $pp = " + paths + "; get-childitem -Path $pp -Filter '" + (file ?? "").Replace("'", "''") + "' -ErrorAction SilentlyContinue | select-object Name,Directory,LastWriteTime,Length | Export-Csv -Path '" + filePath + "'";
                    string cmd = "powershell.exe -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                    string ns = @"root\cimv2";
                    string temp = "";

                    List<FileSearchList.FileSearchListData> list = new List<FileSearchListData>();

                    ConnectionOptions options = new ConnectionOptions();
                    options.Impersonation = ImpersonationLevel.Impersonate;
                    ManagementScope scope;
                    scope = new ManagementScope(string.Format(@"\\.\{0}", ns), options);
                    scope.Connect();

                    if (scope.IsConnected == true)
                    {
                        string command = "cmd.exe /c " + cmd;

                        ManagementPath procClassPath = new ManagementPath("Win32_ProcessStartup");
                        using (var procInstance = new ManagementClass(scope, procClassPath, null).CreateInstance())
                        {
                            procInstance.Properties["ShowWindow"].Value = 0;

                            using (var procClass = new ManagementClass(scope, new ManagementPath("Win32_Process"), null))
                            {
                                var parameters = procClass.GetMethodParameters("Create");
                                parameters.Properties.Add("CommandLine", command, CimType.String);
                                parameters.Properties.Add("ProcessStartupInformation", procInstance, CimType.Object);

                                var procRes = procClass.InvokeMethod("Create", parameters, null);
                                DateTime deadline = DateTime.Now.AddSeconds(30);
                                if (procRes.Properties["returnValue"].Value.ToString() == "0")
                                {
                                    String pid = procRes.Properties["ProcessId"].Value.ToString();
                                    bool stopped = false;
                                    while (true)
                                    {
                                        stopped = true;
                                        using var procListSearcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * From Win32_Process WHERE ProcessID=" + pid));
                                        using var procListResults = procListSearcher.Get();
                                        var procList = procListResults.Cast<ManagementObject>();
                                        ManagementObject proc = null;
                                        foreach (var p in procList)
                                        {
                                            if (p.Properties["ProcessId"].Value.ToString() == pid)
                                                proc = p;
                                            stopped = false;
                                        }
                                        if (stopped)
                                            break;
                                        Thread.Sleep(1000);
                                        if (DateTime.Now > deadline)
                                        {
                                            if (proc == null)
                                                break;
                                            string killQuery = "powershell \"Stop-process -Id " + pid +"\"";
                                            string killCommand = "cmd.exe /c \"" + killQuery + "\"";
                                            using var killInstance = new ManagementClass(scope, procClassPath, null).CreateInstance();

                                            killInstance.Properties["ShowWindow"].Value = 0;

                                            using var killparams = procClass.GetMethodParameters("Create");
                                            killparams.Properties.Add("CommandLine", killCommand, CimType.String);
                                            killparams.Properties.Add("ProcessStartupInformation", killInstance, CimType.Object);
                                            using var killRes = procClass.InvokeMethod("Create", killparams, null);

                                            var killCode = killRes.Properties["returnValue"].Value;
                                            
                                            break;
                                        }
                                        proc = null;
                                    }
                                    

                                    DateTime end = DateTime.Now.AddSeconds(5);
                                    bool timeelapsed = false;
                                    while (!File.Exists(netPath))
                                    {
                                        Thread.Sleep(100);
                                        if (DateTime.Now > end)
                                        {
                                            timeelapsed = true;
                                            break;
                                        }
                                    }
                                    if (!timeelapsed)
                                    {
                                        end = DateTime.Now.AddSeconds(5);
                                        while (true)
                                        {
                                            try
                                            {
                                                if (File.Exists(netPath))
                                                {
                                                    temp = File.ReadAllText(netPath);
                                                    File.Delete(netPath);
                                                    break;
                                                }
                                                else
                                                    break;
                                            }
                                            catch { }

                                            Thread.Sleep(100);
                                            if (DateTime.Now > end)
                                                break;
                                        }
                                    }

                                }

                                List<string> lines = new List<string>();
                                temp = temp.Trim();
                                if (!String.IsNullOrWhiteSpace(temp))
                                {
                                    lines = temp.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
                                }

                                int count = 1;
                                if (lines.Count > 0)
                                {
                                    lines.RemoveAt(0);
                                    lines.RemoveAt(0);
                                    foreach (string l in lines)
                                    {
                                        FileSearchListData item = new FileSearchListData();
                                        item.Device = Environment.MachineName;
                                        item.Name = "-";
                                        item.Directory = "-";
                                        item.LastWriteTime = "-";
                                        item.Length = "-";
                                        if (String.IsNullOrWhiteSpace(l.Trim()))
                                            count = 1;
                                        else
                                        {
                                            string line = l.Trim();
                                            List<string> cols = line.Substring(1, line.Length - 2).Split(new[] { "\",\"" }, StringSplitOptions.None).ToList();
                                            item.Name = cols[0];
                                            item.Directory = cols[1];
                                            item.LastWriteTime = cols[2];
                                            item.Length = cols[3];
                                            list.Add(item);
                                        }
                                        
                                    }
                                }

                                foreach (var f in list)
                                    _data.Add(f);
                            }

                        }
                    }
                }
                

                lock (_sync)
                {
                    foreach (var item in _data)
                    {
                        if (CanAddToSend(item))
                            AddToSend(item);
                    }
                }

                Logger.Log(ModuleId, String.Format("collected {0} items",  _data.Count), true);
            }
            catch (Exception ex)
            {
                Logger.Log(ModuleId, ex.Message, false);
                Logger.Log(ModuleId, ex.StackTrace, false);
            }
            return null;
        }

        protected override async Task<dynamic> ExecutePolicies()
        {
            foreach (var policy in _policies)
            {
                _policyFuncs[policy.Event].Invoke(policy);
            }
            return null;
        }

        public override async Task<dynamic> Send()
        {
            var alertStrings = Scheduler.Instance.suppressor.GetValues(ModuleId);

            if (_toSend.Count <= 0 && alertStrings.Count <= 0)
                return null;

            List<Alert> alerts = new List<Alert>();
            foreach (var aStr in alertStrings)
            {
                var alert = Alert.Parse(aStr);
                alerts.Add(alert);
            }

            var res = ApiClient.Call("send_data_filesearch", GetJSONList(_toSend).ToList<JToken>(), alerts.ToJArray().ToList<JToken>(), Environment.MachineName);
            if (res.Success)
            {
                Logger.Log(ModuleId, String.Format("sent {0} items", _data.Count), true);
                if (alerts.Count > 0)
                {
                    foreach (var alertString in alertStrings)
                    {
                        Scheduler.Instance.suppressor.SetUsed(this.ModuleId, alertString);
                        Scheduler.Instance.suppressor.RemoveValue(this.ModuleId, alertString);
                    }
                }
                _toSend.Clear();
            }


            return null;
        }

        private JArray GetJSONList(List<FileSearchListData> items)
        {
            JArray res = new JArray();
            foreach (var item in items)
            {
                res.Add(item.ToJobject());
            }
            return res;
        }

        private bool CanAddToSend(FileSearchListData item)
        {
            return !_toSend.Any(x => x.ToJobject().ToString(Newtonsoft.Json.Formatting.None) == item.ToJobject().ToString(Newtonsoft.Json.Formatting.None));
        }

        private void AddToSend(FileSearchListData item)
        {
            if (CanAddToSend(item))
                _toSend.Add(item);
        }

        public override string ModuleId
        {
            get { return "filesearch"; }
        }
    }
}
