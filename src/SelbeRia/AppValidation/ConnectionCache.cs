/*
 * Watches TCP connections on the local machine and hands them out as events once the signature of
 * the owning executable has been looked up. A background thread periodically starts a hidden
 * netstat through WMI Win32_Process.Create on localhost, reads its output back through the admin$
 * share, keeps the TCP rows whose PID resolves in ProcessCache, and passes each one to Add. Add
 * matches connections on local address, remote address and process path, and wraps new or
 * state-changed ones in a ConnectionEntryHistory that waits in checkList until its checks are
 * done. A second thread drains signCheckQueue and starts one worker thread per entry; each worker
 * runs Get-AuthenticodeSignature and Get-FileHash through PowerShell and stores the results in
 * ProcessCache. Entries whose checks are complete move to queue, which GetLatestEvents empties.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;

namespace SelbeRia.AppValidation
{
    /// <summary>
    /// The constructor stores itself in the static Instance, so other code reaches whichever
    /// instance was built last, and it starts two threads that loop for the life of the process.
    /// </summary>
    public class ConnectionCache
    {
        /// <summary>
        /// One parsed netstat TCP row plus the process details copied from ProcessCache. It
        /// overrides neither Equals nor GetHashCode, so as a dictionary key it is matched by
        /// reference, and Add finds existing entries by comparing fields instead.
        /// </summary>
        public class ConnectionEntry
        {
            public String ProcessName { get; set; }
            public String ProcessPath { get; set; }
            public String ProcessStart { get; set; }
            /// <summary>
            /// Collect sets DiscoveryDate and ChangeDate to the same UTC Unix time when the row is
            /// parsed.
            /// </summary>
            public Int64 DiscoveryDate { get; set; }
            public Int64 ChangeDate { get; set; }
            /// <summary>
            /// Kept as the text netstat printed and passed to FindByPID unchanged.
            /// </summary>
            public String PID { get; set; }
            public String LocalAddress { get; set; }
            public String RemoteAddress { get; set; }
            /// <summary>
            /// The netstat state column, such as ESTABLISHED or LISTENING; Add compares it against
            /// the cached entry to detect a change.
            /// </summary>
            public String State { get; set; }
            /// <summary>
            /// Filled from DNSCache only when Add caches a new entry; entries updated through a
            /// state change keep the URL they already had.
            /// </summary>
            public String URL { get; set; }
        }

        /// <summary>
        /// Seconds between runs; both polling loops compare their millisecond counters against
        /// interval * 1000.
        /// </summary>
        private Int32 interval = 0;
        public static ConnectionCache Instance { get; private set; }

        /// <summary>
        /// Millisecond counters that grow by 100 per sleep. With interval 5 a counter must exceed
        /// 5000, so the first run comes after 51 ticks, about 5.1 seconds after start.
        /// </summary>
        private Int32 threadCollectTime = 0;
        private Int32 threadSignCheckTime = 0;

        /// <summary>
        /// Every connection seen so far. Each value is an empty string; only the keys are read, by
        /// Add's scan and by Clear.
        /// </summary>
        private ConcurrentDictionary<ConnectionEntry, String> cache = null;
        /// <summary>
        /// History items still waiting for their checks, keyed by the history object itself, each
        /// mapped to its progress flags.
        /// </summary>
        private ConcurrentDictionary<ConnectionEntryHistory, CheckList> checkList = null;
        /// <summary>
        /// History items whose checks have all passed, waiting for GetLatestEvents.
        /// </summary>
        private ConcurrentQueue<ConnectionEntryHistory> queue = null;
        /// <summary>
        /// History items whose process had no signature record when AddToCheckList ran;
        /// threadSignCheckJob drains it.
        /// </summary>
        private ConcurrentQueue<ConnectionEntryHistory> signCheckQueue = null;
        private ConcurrentQueue<ConnectionEntryHistory> checksumCheckQueue = null;

        private Thread threadCollect = null;
        private Thread threadSignCheck = null;

        /// <summary>
        /// Progress flags for one pending history item. VerifyEntry releases the item only once
        /// AllOK is true.
        /// </summary>
        private class CheckList
        {
            public Boolean ProcessSignatureChecked { get; set; }
            public Boolean ProcessChecksumChecked { get; set; }
            public Boolean AllOK
            {
                get
                {
                    return ProcessSignatureChecked && ProcessChecksumChecked;
                }
            }
        }

        /// <summary>
        /// Pairs a connection with the UTC time it was found or changed. Add builds a new one each
        /// time, so one cached ConnectionEntry can appear in several history items.
        /// </summary>
        public class ConnectionEntryHistory
        {
            public DateTime Date { get; set; }
            public ConnectionEntry Connection { get; set; }
        }

        /// <summary>
        /// Every collection is assigned before either thread starts, so the loops never see a null
        /// field. Both threads are background threads and do not keep the process alive.
        /// </summary>
        public ConnectionCache(int intervalSeconds)
        {
            Instance = this;
            cache = new ConcurrentDictionary<ConnectionEntry, string>();
            queue = new ConcurrentQueue<ConnectionEntryHistory>();
            checkList = new ConcurrentDictionary<ConnectionEntryHistory, CheckList>();
            signCheckQueue = new ConcurrentQueue<ConnectionEntryHistory>();
            checksumCheckQueue = new ConcurrentQueue<ConnectionEntryHistory>();
            interval = intervalSeconds;

            threadCollect = new Thread(ThreadCollectStart);
            threadCollect.Name = "connections_collect";
            threadCollect.IsBackground = true;
            threadCollect.Start();

            threadSignCheck = new Thread(ThreadSignCheckStart);
            threadSignCheck.Name = "connections_sign";
            threadSignCheck.IsBackground = true;
            threadSignCheck.Start();
        }

        /// <summary>
        /// A polling loop in 100 ms ticks. The counter is reset before Collect runs, so successive
        /// runs are spaced by the time Collect takes plus the interval. Exceptions are caught so
        /// the loop keeps going.
        /// </summary>
        private void ThreadCollectStart()
        {
            while (true)
            {
                // With interval 0 the test becomes counter > 0, so Collect runs on every tick
                // after the first.
                if (threadCollectTime > interval * 1000)
                {
                    threadCollectTime = 0;
                    try
                    {
                        Collect();
                    }
                    catch (Exception ex)
                    {
                        // A failed run is dropped, and the next attempt comes a full interval
                        // later.
                        String msg = ex.Message;
                    }
                }
                Thread.Sleep(100);
                threadCollectTime += 100;
            }
        }

        /// <summary>
        /// Runs netstat hidden through WMI, waits for that process to exit, reads its output file
        /// and parses the TCP rows. If WMI cannot connect or the file is missing, result stays null
        /// and nothing is added. It is public and can also be called directly.
        /// </summary>
        public void Collect()
        {
            String result = null;
            String host = "localhost";
            // The Stopwatch timestamp gives each run its own file name, so successive runs don't
            // write to the same file.
            String filename = Stopwatch.GetTimestamp().ToString() + ".txt";
            // The same file is named two ways: the local path goes into the command the new
            // process redirects into, and the admin$ share path is used to read it back.
            String tempPath = "C:\\WINDOWS\\temp\\" + filename;
            String tempSharePath = "\\\\" + host + "\\admin$\\temp\\" + filename;
            // chcp 437 fixes the console code page before netstat runs. The o switch adds the
            // owning PID column and n prints numeric addresses, which gives the five-column rows
            // parsed below.
            String cmdCommand = "chcp 437 | netstat /on";
            // A single > creates or overwrites the file; the signature worker appends with >> into
            // a fresh file instead.
            String command = "cmd.exe /c \"" + cmdCommand + "\" > " + tempPath;

            ConnectionOptions co = new ConnectionOptions();
            // Impersonate lets the WMI calls act with the caller's identity.
            co.Impersonation = ImpersonationLevel.Impersonate;
            ManagementScope ms = new ManagementScope("\\\\" + host + "\\root\\cimv2", co);
            // Connect can throw. The exception leaves Collect and is caught by ThreadCollectStart.
            ms.Connect();

            if (ms.IsConnected)
            {
                // ShowWindow -> 0=Hide, 2=Normal, 3=Maximized, 4=Minimized, 6=MinimizedAndNotActive
                ManagementPath psPath = new ManagementPath("Win32_ProcessStartup");
                using (ManagementObject myPsObj = new ManagementClass(ms, psPath, null).CreateInstance())
                {
                    myPsObj.Properties["ShowWindow"].Value = 0; // hide the process
                    using (ManagementClass mc = new ManagementClass(ms, new ManagementPath("Win32_Process"), null))
                    {
                        ManagementBaseObject inParams = mc.GetMethodParameters("Create");
                        inParams.Properties.Add("CommandLine", command, CimType.String);
                        inParams.Properties.Add("ProcessStartupInformation", myPsObj, CimType.Object);

                        // The out parameters carry the ProcessId of the started cmd.exe, which the
                        // wait loop polls for.
                        ManagementBaseObject outParams = mc.InvokeMethod("Create", inParams, null);
                        // Polls every 100 ms until a Win32_Process query for the PID finds no row.
                        // There is no time limit, so the loop ends only when the process is gone.
                        Boolean ready = true;
                        while (ready)
                        {
                            Thread.Sleep(100);

                            String pid = outParams.Properties["ProcessId"].Value.ToString();
                            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, new ObjectQuery("SELECT * From Win32_Process WHERE ProcessID=" + pid));
                            using ManagementObjectCollection found = searcher.Get();
                            List<ManagementObject> mos = found.Cast<ManagementObject>().ToList();
                            if (!mos.Any())
                            {
                                ready = false;
                            }
                        }

                        // The output is read only if the file exists. A failed delete is ignored,
                        // so a leftover file doesn't stop parsing.
                        if (System.IO.File.Exists(tempSharePath))
                        {
                            result = System.IO.File.ReadAllText(tempSharePath);
                            try
                            {
                                System.IO.File.Delete(tempSharePath);
                            }
                            catch
                            {

                            }
                        }
                    }
                }
            }

            List<ConnectionEntry> entries = new List<ConnectionEntry>();
            if (result != null)
            {
                // Splitting on the CR and LF characters separately with RemoveEmptyEntries keeps
                // CRLF pairs from leaving blank lines.
                String[] items = result.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToArray();
                for (int i = 0; i < items.Length; i++)
                {
                    String item = items[i].Trim();
                    // Only rows that start with TCP are parsed; header lines and UDP rows are
                    // skipped.
                    if (item.StartsWith("TCP"))
                    {
                        try
                        {
                            String[] row = item.Split("  ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();

                            ConnectionEntry entry = new ConnectionEntry();
                            DateTime tnow = DateTime.Now.ToUniversalTime();
                            entry.DiscoveryDate = tnow.ToUnixTime();
                            entry.ChangeDate = tnow.ToUnixTime();
                            // A row with fewer than five fields throws IndexOutOfRangeException
                            // here; the catch below drops only that row.
                            entry.LocalAddress = row[1].Trim();
                            entry.RemoteAddress = row[2].Trim();
                            entry.State = row[3].Trim();
                            entry.PID = row[4].Trim();

                            // Only connections whose PID ProcessCache knows are kept, and they
                            // take their name, path and start time from it.
                            ProcessCache.ProcessEntry proc = ProcessCache.Instance.FindByPID(entry.PID);
                            if (proc != null)
                            {
                                entry.ProcessName = proc.Name;
                                entry.ProcessPath = proc.ExecutablePath;
                                entry.ProcessStart = proc.Start;
                                entries.Add(entry);
                            }
                        }
                        catch (Exception ex)
                        {
                            String msg = ex.Message;
                        }
                    }
                }
            }

            StringBuilder sb = new StringBuilder();
            foreach (ConnectionEntry item in entries)
            {
                ProcessCache.ProcessEntry proc = ProcessCache.Instance.FindByPID(item.PID);
                if (proc != null)
                {
                    sb.AppendLine(item.PID + "\t\t" + proc.Name);
                }
            }

            String res = sb.ToString();

            // Each parsed entry goes through Add, which decides whether it is new, changed or
            // repeated.
            if (entries.Count > 0)
            {
                foreach (ConnectionEntry item in entries)
                {
                    Add(item);
                }
            }
        }

        /// <summary>
        /// The same tick-and-reset loop as ThreadCollectStart, driving threadSignCheckJob on the
        /// same interval.
        /// </summary>
        private void ThreadSignCheckStart()
        {
            while (true)
            {
                if (threadSignCheckTime > interval * 1000)
                {
                    threadSignCheckTime = 0;
                    try
                    {
                        threadSignCheckJob();
                    }
                    catch (Exception ex)
                    {
                        String msg = ex.Message;
                    }
                }
                Thread.Sleep(100);
                threadSignCheckTime += 100;
            }
        }

        /// <summary>
        /// Drains signCheckQueue until it is empty. If ProcessCache already holds a signature for
        /// an item's process, for example one stored by an earlier worker for the same path, the
        /// item is just marked checked. Otherwise a worker thread is started for it. Several items
        /// for the same unsigned path queued before any worker finishes each get their own worker.
        /// </summary>
        private void threadSignCheckJob()
        {
            try
            {
                while (true)
                {
                    ProcessCache.ProcessEntry proc = null;
                    ConnectionCache.ConnectionEntryHistory item = null;

                    try
                    {
                        // TryDequeue returns false once the queue is empty, which ends this pass.
                        if (signCheckQueue.TryDequeue(out item))
                        {
                            // If FindFor returns null, reading Signature throws. The catch further
                            // down breaks the pass, and the items still queued wait for the next
                            // pass.
                            proc = ProcessCache.Instance.FindFor(item);
                            if (proc.Signature != null)
                            {
                                VerifyEntrySignature(item);
                                // continue goes straight to the next dequeue and skips the 1 ms
                                // sleep at the end of the loop.
                                continue;
                            }
                        }
                        else
                        {
                            break;
                        }

                        if (item == null)
                        {
                            break;
                        }

                        // The worker receives the history item and its process entry as a tuple.
                        // It first records the Authenticode result, then the SHA-256 hash, then
                        // releases the item through VerifyEntrySignature.
                        Thread thread = new Thread(delegate (object param)
                        {
                            Tuple<ConnectionEntryHistory, ProcessCache.ProcessEntry> t = ((Tuple<ConnectionEntryHistory, ProcessCache.ProcessEntry>)param);
                            ProcessCache.ProcessEntry p = t.Item2;
                            String content = null;
                            // The executable path is embedded as Base64 of its UTF-16 bytes and
                            // decoded inside PowerShell, so quotes or spaces in the path can't
                            // break the script text. A null path becomes an empty string.
                            String pathArgument = "([Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('" + Convert.ToBase64String(Encoding.Unicode.GetBytes(p.ExecutablePath ?? String.Empty)) + "')))";

                            String host = "localhost";
                            String filename = Stopwatch.GetTimestamp().ToString() + ".txt";
                            String tempPath = "C:\\WINDOWS\\temp\\" + filename;
                            String tempSharePath = "\\\\" + host + "\\admin$\\temp\\" + filename;
                            // -EncodedCommand takes the script as Base64 of UTF-16LE bytes. The
                            // pipeline prints Status, IsOSBinary and the signer certificate's
                            // issuer as a table, which the parser below reads by column.
                            String cmd = "powershell.exe -EncodedCommand " + EncodePowerShellCommand("chcp 437; Get-AuthenticodeSignature -LiteralPath " + pathArgument + " | Select-Object Status, IsOSBinary, @{Name='Issuer'; Expression={$_.SignerCertificate | Select-Object Issuer }} | Select-Object -Property * -ExcludeProperty Issuer -ExpandProperty Issuer");

                            ConnectionOptions co = new ConnectionOptions();
                            co.Impersonation = ImpersonationLevel.Impersonate;
                            ManagementScope ms = new ManagementScope("\\\\" + host + "\\root\\cimv2", co);
                            ms.Connect();

                            ProcessCache.ProcSignature ps = null;

                            if (ms.IsConnected)
                            {
                                // The output is appended with >>, but the file name is new for
                                // this run, so the file holds only this command's output.
                                String command = "cmd.exe /c \"" + cmd + "\" >> " + tempPath;

                                // ShowWindow -> 0=Hide, 2=Normal, 3=Maximized, 4=Minimized, 6=MinimizedAndNotActive
                                ManagementPath psPath = new ManagementPath("Win32_ProcessStartup");
                                using (ManagementObject myPsObj = new ManagementClass(ms, psPath, null).CreateInstance())
                                {
                                    myPsObj.Properties["ShowWindow"].Value = 0; // hide the process
                                    using (ManagementClass mc = new ManagementClass(ms, new ManagementPath("Win32_Process"), null))
                                    {
                                        ManagementBaseObject inParams = mc.GetMethodParameters("Create");
                                        inParams.Properties.Add("CommandLine", command, CimType.String);
                                        inParams.Properties.Add("ProcessStartupInformation", myPsObj, CimType.Object);

                                        ManagementBaseObject outParams = mc.InvokeMethod("Create", inParams, null);
                                        // A returnValue of 0 means Create started the process. On
                                        // any other value the code doesn't wait, and the file
                                        // check below usually finds nothing.
                                        if (outParams.Properties["returnValue"].Value.ToString() == "0")
                                        {
                                            String pid = outParams.Properties["ProcessId"].Value.ToString();
                                            Boolean ready = false;

                                            // Polls every 100 ms and gives up once waitedMs
                                            // exceeds 30000, that is after 301 sleeps, when
                                            // waitedMs reaches 30100.
                                            int timeoutMs = 30000;
                                            Int32 waitedMs = 0;
                                            while (true)
                                            {
                                                ready = true;
                                                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, new ObjectQuery("SELECT * From Win32_Process WHERE ProcessID=" + pid));
                                                using ManagementObjectCollection found = searcher.Get();
                                                IEnumerable<ManagementObject> mos = found.Cast<ManagementObject>();
                                                if (mos.Any())
                                                {
                                                    ready = false;
                                                }
                                                if (ready)
                                                {
                                                    break;
                                                }
                                                Thread.Sleep(100);
                                                waitedMs += 100;
                                                if (waitedMs > timeoutMs)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // The file is read through the share and deleted by its local path; a
                            // failed delete is ignored.
                            if (System.IO.File.Exists(tempSharePath))
                            {
                                content = System.IO.File.ReadAllText(tempSharePath);
                                try
                                {
                                    System.IO.File.Delete(tempPath);
                                }
                                catch (Exception ex)
                                {
                                    String msg = ex.Message;
                                }
                            }

                            // Empty or whitespace output falls to the else branch, which records
                            // the status "Unsigned".
                            if (!String.IsNullOrWhiteSpace(content))
                            {
                                List<String> raw = content.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
                                // Output that contains the text Select-Object, or has no line
                                // starting with issuer (case ignored), is stored as "Not Signed".
                                // That text differs from the "Unsigned" used when there is no
                                // output at all.
                                if (content.Contains("Select-Object") || !raw.Any(x => x.ToLower().Trim().StartsWith("issuer")))
                                {
                                    // No issuer information...Unsigned
                                    ps = new ProcessCache.ProcSignature();
                                    ps.SignStatus = "Not Signed";
                                    ps.IsSigned = false;
                                    ps.SignerName = null;
                                    ps.IsOSBinary = false;
                                    ProcessCache.Instance.UpdateSignatureForPath(p.ExecutablePath, ps);
                                    Logger.Log("app_validation", "Signature updated for [" + p.Name + "]", false);
                                }
                                else
                                {
                                    // Drops leading lines until the header row that starts with
                                    // Issuer. After this raw[0] is the header, raw[1] the dashed
                                    // underline and raw[2] the values row.
                                    while (true)
                                    {
                                        String line = raw.Count > 0 ? raw[0] : null;
                                        if (line.ToLower().Trim().StartsWith("issuer"))
                                        {
                                            break;
                                        }
                                        raw.RemoveAt(0);
                                    }
                                    // Column offsets are taken from the header, and the values row
                                    // is cut at the same offsets. With the header "Issuer
                                    // Status IsOSBinary", Status starts at 10 and IsOSBinary at
                                    // 17, so the values row is cut into [0,10), [10,17) and
                                    // [17,end).
                                    int statusStart = raw[0].IndexOf("Status");
                                    int isOSBinaryStart = raw[0].IndexOf("IsOSBinary");
                                    // With fewer than three lines ps stays null, so the hash step
                                    // below stores no checksum either.
                                    if (raw.Count > 2)
                                    {
                                        ps = new ProcessCache.ProcSignature();
                                        ps.SignStatus = raw[2].Substring(statusStart, isOSBinaryStart - statusStart).Trim();
                                        // IsSigned is true only when the status text is exactly
                                        // Valid.
                                        ps.IsSigned = ps.SignStatus == "Valid";
                                        // The issuer column holds a distinguished name;
                                        // GetSignerName takes its O= part.
                                        ps.SignerName = GetSignerName(raw[2].Substring(0, statusStart).Trim());
                                        // Boolean.Parse reads the True or False text PowerShell
                                        // prints in the last column.
                                        ps.IsOSBinary = Boolean.Parse(raw[2].Substring(isOSBinaryStart).Trim());
                                        ProcessCache.Instance.UpdateSignatureForPath(p.ExecutablePath, ps);
                                        Logger.Log("app_validation", "Signature updated for [" + p.Name + "]", false);
                                    }
                                }
                            }
                            else
                            {
                                // No issuer information...Unsigned
                                ps = new ProcessCache.ProcSignature();
                                ps.IsOSBinary = false;
                                ps.IsSigned = false;
                                ps.SignStatus = "Unsigned";
                                ps.SignerName = null;
                                ProcessCache.Instance.UpdateSignatureForPath(p.ExecutablePath, ps);
                                Logger.Log("app_validation", "Signature updated for [" + p.Name + "]", false);
                            }

                            // Get SHA-256 hash
                            content = null;
                            // A new timestamp gives the hash run its own output file.
                            filename = Stopwatch.GetTimestamp().ToString() + ".txt";
                            tempPath = "C:\\WINDOWS\\temp\\" + filename;
                            tempSharePath = "\\\\" + host + "\\admin$\\temp\\" + filename;
                            // Get-FileHash piped to Select Hash prints a Hash header, a dashed
                            // line and the hex value, so the value ends up at raw[2].
                            cmd = "powershell.exe -EncodedCommand " + EncodePowerShellCommand("chcp 437; Get-FileHash -LiteralPath " + pathArgument + " -Algorithm SHA256 | Select Hash");

                            co = new ConnectionOptions();
                            co.Impersonation = ImpersonationLevel.Impersonate;
                            ms = new ManagementScope("\\\\" + host + "\\root\\cimv2", co);
                            ms.Connect();

                            if (ms.IsConnected)
                            {
                                String command = "cmd.exe /c \"" + cmd + "\" >> " + tempPath;

                                // ShowWindow -> 0=Hide, 2=Normal, 3=Maximized, 4=Minimized, 6=MinimizedAndNotActive
                                ManagementPath psPath = new ManagementPath("Win32_ProcessStartup");
                                using (ManagementObject myPsObj = new ManagementClass(ms, psPath, null).CreateInstance())
                                {
                                    myPsObj.Properties["ShowWindow"].Value = 0; // hide the process
                                    using (ManagementClass mc = new ManagementClass(ms, new ManagementPath("Win32_Process"), null))
                                    {
                                        ManagementBaseObject inParams = mc.GetMethodParameters("Create");
                                        inParams.Properties.Add("CommandLine", command, CimType.String);
                                        inParams.Properties.Add("ProcessStartupInformation", myPsObj, CimType.Object);

                                        ManagementBaseObject outParams = mc.InvokeMethod("Create", inParams, null);
                                        if (outParams.Properties["returnValue"].Value.ToString() == "0")
                                        {
                                            String pid = outParams.Properties["ProcessId"].Value.ToString();
                                            Boolean ready = false;

                                            int timeoutMs = 30000;
                                            Int32 waitedMs = 0;
                                            while (true)
                                            {
                                                ready = true;
                                                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, new ObjectQuery("SELECT * From Win32_Process WHERE ProcessID=" + pid));
                                                using ManagementObjectCollection found = searcher.Get();
                                                IEnumerable<ManagementObject> mos = found.Cast<ManagementObject>();
                                                if (mos.Any())
                                                {
                                                    ready = false;
                                                }
                                                if (ready)
                                                {
                                                    break;
                                                }
                                                Thread.Sleep(100);
                                                waitedMs += 100;
                                                if (waitedMs > timeoutMs)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            if (System.IO.File.Exists(tempSharePath))
                            {
                                content = System.IO.File.ReadAllText(tempSharePath);
                                try
                                {
                                    System.IO.File.Delete(tempPath);
                                }
                                catch (Exception ex)
                                {
                                    String msg = ex.Message;
                                }
                            }

                            if (!String.IsNullOrWhiteSpace(content))
                            {
                                List<String> raw = content.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
                                // The checksum is stored only on a signature record created above,
                                // and that record is written again under the same path.
                                if (raw.Count > 2 && ps != null)
                                {
                                    ps.Checksum = raw[2].Trim();
                                    ProcessCache.Instance.UpdateSignatureForPath(p.ExecutablePath, ps);
                                    Logger.Log("app_validation", "Checksum updated for [" + p.Name + "] " + ps.Checksum, false);
                                }
                            }

                            // Marks the signature step done for the dequeued item, which can
                            // release it to queue.
                            if (t.Item1 != null)
                            {
                                VerifyEntrySignature(t.Item1);
                            }
                        });
                        thread.IsBackground = true;
                        Tuple<ConnectionEntryHistory, ProcessCache.ProcessEntry> tuple = new Tuple<ConnectionEntryHistory, ProcessCache.ProcessEntry>(item, proc);
                        thread.Start(tuple);
                    }
                    catch (InvalidOperationException iex)
                    {
                        String msg = iex.Message;
                        break;
                    }
                    catch (Exception ex)
                    {
                        String msg = ex.Message;
                        break;
                    }

                    Thread.Sleep(1);
                }
            }
            catch (Exception ex)
            {
                String msg = ex.Message;
            }
        }

        /// <summary>
        /// Converts a script to the Base64 of its UTF-16LE bytes, the form -EncodedCommand expects.
        /// </summary>
        private static String EncodePowerShellCommand(String script)
        {
            return Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        }

        /// <summary>
        /// Splits a distinguished name on commas and returns the value of the first component whose
        /// key is O, comparing without case; returns null if there is none. For example "CN=Example
        /// CA, O=Example Corp, C=US" gives "Example Corp".
        /// </summary>
        private String GetSignerName(String rawValue)
        {
            String res = null;

            List<String> words = rawValue.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
            for (int k = 0; k < words.Count; k++)
            {
                String[] d = words[k].Trim().Split("=".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (d.Length > 1 && "o".Equals(d[0].Trim().ToLower()))
                {
                    res = d[1];
                    break;
                }
            }

            return res;
        }

        /// <summary>
        /// Acts only on items still pending in checkList; items already released or never added are
        /// ignored. It sets the signature flag and lets VerifyEntry decide whether the item moves
        /// to queue.
        /// </summary>
        private void VerifyEntrySignature(ConnectionEntryHistory item)
        {
            try
            {
                if (checkList.ContainsKey(item))
                {
                    CheckList list = checkList[item];
                    ProcessCache.ProcessEntry proc = ProcessCache.Instance.FindFor(item);
                    list.ProcessSignatureChecked = true;
                    VerifyEntry(item, list, proc);
                }
            }
            catch (Exception ex)
            {
                String msg = ex.Message;
            }
        }

        private void VerifyEntryChecksum(ConnectionEntryHistory item)
        {
            try
            {
                if (checkList.ContainsKey(item))
                {
                    CheckList list = checkList[item];
                    ProcessCache.ProcessEntry proc = ProcessCache.Instance.FindFor(item);
                    list.ProcessSignatureChecked = true;
                    VerifyEntry(item, list, proc);
                }
            }
            catch (Exception ex)
            {
                String msg = ex.Message;
            }
        }

        /// <summary>
        /// The release point for a pending item. It is removed from checkList before it is
        /// enqueued, so a completed item sits in only one of the two.
        /// </summary>
        private void VerifyEntry(ConnectionEntryHistory item, CheckList list, ProcessCache.ProcessEntry proc)
        {
            if (list.AllOK)
            {
                CheckList cl = null;
                checkList.TryRemove(item, out cl);

                queue.Enqueue(item);
            }
        }

        /// <summary>
        /// Registers a new history item for checking unless a pending item already has the same
        /// local address, remote address, process name and process path. While one such item waits,
        /// later changes to that connection are not registered. The checksum flag is set at once,
        /// so completion depends only on the signature.
        /// </summary>
        private void AddToCheckList(ConnectionEntryHistory item)
        {
            if (item == null)
            {
                return;
            }

            if (!checkList.Any(x => x.Key.Connection.LocalAddress == item.Connection.LocalAddress && x.Key.Connection.RemoteAddress == item.Connection.RemoteAddress && x.Key.Connection.ProcessName == item.Connection.ProcessName && x.Key.Connection.ProcessPath == item.Connection.ProcessPath))
            {
                CheckList list = new CheckList();

                ProcessCache.ProcessEntry proc = ProcessCache.Instance.FindFor(item);

                // Verify signature...
                if (!list.ProcessSignatureChecked)
                {
                    // A process whose signature is already known in ProcessCache counts as checked
                    // at once; otherwise the item is queued for threadSignCheckJob.
                    list.ProcessSignatureChecked = proc.Signature != null;
                    if (!list.ProcessSignatureChecked)
                    {
                        signCheckQueue.Enqueue(item);
                    }
                }

                // Verify checksum...
                if (!list.ProcessChecksumChecked)
                {
                    list.ProcessChecksumChecked = true;
                }

                // Verify if OK...
                if (!list.AllOK)
                {
                    // Incomplete items wait here, keyed by the new history object, until
                    // VerifyEntrySignature marks them.
                    checkList.TryAdd(item, list);
                }
                else
                {
                    // When the signature is already known, the item goes straight to queue without
                    // entering checkList.
                    VerifyEntry(item, list, proc);
                }
            }
        }

        /// <summary>
        /// Looks for a cached entry with the same local address, remote address and process path. A
        /// state change is written into the cached object and registered. Every other case,
        /// including an already cached connection whose state is unchanged, takes the else branch,
        /// which caches the entry and registers it whenever its path contains a backslash.
        /// </summary>
        private void Add(ConnectionEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            else
            {
                // A linear scan over the cache keys; FirstOrDefault returns the first match.
                ConnectionEntry ent = cache.Keys.FirstOrDefault(x => x.LocalAddress == entry.LocalAddress && x.RemoteAddress == entry.RemoteAddress && x.ProcessPath == entry.ProcessPath);
                if (ent != null && ent.State != entry.State)
                {
                    // Exists...Check if state is different...description:
                    // *** A TCP connection can be in either SYN Sent state or SYN Received state for an extended 
                    // *** time period if the SYN block function is enabled and the synttacksent and synattackreceived 
                    // *** counts in the output of the netstat -s command are non-zero.
                    // ***
                    // *** When you are running peer-to-peer applications that use UDP or multicasting, and you are using 
                    // *** port-sharing mode, multiple copies of data are being sent across the network. The Windows XP 
                    // *** Peer-to-Peer Collaboration Foundation (P2P PNRP) service starts and shares ports (UDP 1038) 
                    // *** for peer connections. These peer data streams demux and then are passed to each requesting 
                    // *** peer-to-peer application, causing the same data to be received more than once. 
                    ent.State = entry.State;
                    // The history item refers to the cached object itself, which already holds the
                    // new state.
                    AddToCheckList(new ConnectionEntryHistory() { Date = DateTime.Now.ToUniversalTime(), Connection = ent});
                }
                else
                {
                    // Only entries with a path containing a backslash are cached, so rows whose
                    // process has no full path are dropped.
                    if (entry.ProcessPath != null && entry.ProcessPath.Contains("\\"))
                    {
                        // The remote address is passed as netstat printed it, with address and
                        // port together.
                        entry.URL = DNSCache.Instance.FindURL(entry.RemoteAddress);

                        cache.TryAdd(entry, "");

                        AddToCheckList(new ConnectionEntryHistory() { Date = DateTime.Now.ToUniversalTime(), Connection = entry });
                    }
                }
            }
        }

        /// <summary>
        /// Empties queue into a list and returns it; an empty list means no events. Each item is
        /// handed out once, and items enqueued while the loop runs may or may not be included.
        /// </summary>
        public List<ConnectionEntryHistory> GetLatestEvents()
        {
            List<ConnectionEntryHistory> entries = new List<ConnectionEntryHistory>();
            while (true)
            {
                try
                {
                    if (queue.Count > 0)
                    {
                        ConnectionEntryHistory item = null;
                        if (queue.TryDequeue(out item))
                        {
                            entries.Add(item);
                        }
                        else
                        {
                            break;
                        }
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

            return entries;
        }

        /// <summary>
        /// Empties the connection cache and swaps in a new event queue. checkList and
        /// signCheckQueue are untouched, so pending items can still reach the new queue later.
        /// </summary>
        public void Clear()
        {
            try
            {
                cache.Clear();
                queue = new ConcurrentQueue<ConnectionEntryHistory>();
            }
            catch (Exception)
            {
            }
        }
    }
}
