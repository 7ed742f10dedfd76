/*
 * Prepares the data and logs folders, loads the settings file, then picks a mode from the command
 * line and the session. In an interactive session, or with a console, install, uninstall or dns
 * flag, it registers or removes the Windows service through sc.exe, or runs a Scheduler in the
 * foreground until Ctrl+C. Otherwise it hands over to ServiceDescription.RunService. Both
 * long-running modes block the main thread on one AutoResetEvent.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;

namespace SelbeRia
{
    class Program
    {
        /// <summary>
        /// Created unsignaled and handed to Scheduler or RunService; the main thread waits on it in
        /// both long-running modes.
        /// </summary>
        private static AutoResetEvent waiter;
        private static bool debug;
        private static JObject config;
        private static object _cfgSync;

        static async Task Main(string[] args)
        {
            // Created before anything else because ReadConfig and GetConfigValue lock on it, and
            // locking a null reference throws.
            _cfgSync = new object();
            string mpath = Process.GetCurrentProcess().MainModule.FileName;
            FsHelper.Dir = Path.GetDirectoryName(mpath);

            FsHelper.DataDir = Path.Combine(FsHelper.Dir, "data");
            FsHelper.LogsDir = Path.Combine(FsHelper.Dir, "logs");

            // Both folders exist before ReadConfig runs, so the Logger calls in its failure path
            // have a logs folder to write into.
            if (!Directory.Exists(FsHelper.DataDir))
            {
                Directory.CreateDirectory(FsHelper.DataDir);
            }

            if (!Directory.Exists(FsHelper.LogsDir))
            {
                Directory.CreateDirectory(FsHelper.LogsDir);
            }

            try
            {
                ReadConfig();
            }
            catch (Exception ex)
            {
                // A missing, unreadable or unparsable settings file ends the program here, before
                // any mode is chosen.
                Logger.Log("Stopping: wrong settings", false);
                Logger.Log("EXCEPTION while parsing configuration:", false);
                Logger.Log(ex.Message, false);
                Logger.Log(ex.StackTrace, false);
                return;
            }

            // Arguments are joined with no separator and split on --, so args --console --dns=X
            // become keys console and dns, with value x for dns. A token without -- is glued onto
            // the preceding key. Only the first = splits a pair, and anything after a second = is
            // dropped. DistinctBy keeps the first of a repeated key.
            var commands =
                string.Concat(args)
                
                .Split("--", StringSplitOptions.RemoveEmptyEntries)
                .ToList()
                .Select(x => 
                {
                    if (x.Contains("=")) 
                    {
                        string[] parts = x.Split("=".ToCharArray());
                        return new Argument() { Key = parts[0].Trim().ToLower(), Value = parts.Length > 1 ? parts[1].Trim().ToLower() : null };
                    }
                    // Keys without = are lowercased but not trimmed, unlike keys taken from pairs.
                    return new Argument() { Key = x.ToLower(), Value = null };
                })
                .DistinctBy(x => x.Key)
                .ToDictionary(x => x.Key, x => x);


            Process proc = Process.GetCurrentProcess();
            int sessId = proc.SessionId;
            bool isConsole = commands.ContainsKey("console");
            bool isInstall = commands.ContainsKey("install");
            bool isUninstall = commands.ContainsKey("uninstall");
            bool isDNS = commands.ContainsKey("dns");

            // Services run in session 0, so a nonzero session means an interactive launch. Any
            // listed flag also forces this branch, and dns without install or uninstall ends in
            // console mode.
            if ((sessId > 0) | isConsole | isInstall | isUninstall | isDNS)
            {
                if (commands.ContainsKey("install"))
                {
                    using (ServiceController sc = new ServiceController(ServiceDescription.ServiceName))
                    {
                        string serviceName = null;
                        // Reading ServiceName throws when no service by that name exists, leaving
                        // serviceName null; only a successful read of the matching name counts as
                        // already installed.
                        try
                        {
                            serviceName = sc.ServiceName;
                        }
                        catch { }
                        if ((sc != null) && (serviceName == ServiceDescription.ServiceName))
                        {
                            Console.WriteLine("Service already installed");
                            return;
                        }
                    }

                    // Assembly.Location is an empty string when the assembly isn't loaded from a
                    // file, as in single-file publishing, so the main module path is the last
                    // fallback.
                    string location = Assembly.GetExecutingAssembly().Location;
                    Console.WriteLine("location: " + location);
                    if (string.IsNullOrWhiteSpace(location))
                    {
                        location = typeof(Program).Assembly.Location;
                        Console.WriteLine("location: " + location);
                    }

                    if (string.IsNullOrWhiteSpace(location))
                    {
                        location = Assembly.GetEntryAssembly().Location;
                        Console.WriteLine("location: " + location);
                    }

                    if (string.IsNullOrWhiteSpace(location))
                    {
                        location = Process.GetCurrentProcess().MainModule.FileName;
                        Console.WriteLine("location: " + location);
                    }
                    string dir = Path.GetDirectoryName(location);
                    Console.WriteLine("dir: " + dir);
                    Console.WriteLine("location: " + location);
                    Console.WriteLine("service: " + ServiceDescription.ServiceName + ".exe");
                    // The registered binary is the service name plus .exe in that folder, not
                    // necessarily the file that is running.
                    string path = Path.Combine(dir, ServiceDescription.ServiceName + ".exe");

                    Console.WriteLine("installing " + path);

                    // sc.exe needs the space after each option's =; type= own gives the service
                    // its own process, and start= auto starts it at boot.
                    ProcessStartInfo psi = new ProcessStartInfo("sc.exe", "create " + ServiceDescription.ServiceName + " binpath= \"" + path + "\" type= own start= auto");
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.RedirectStandardOutput = true;
                    var output = new System.Collections.Generic.List<string>();
                    Process delProc = Process.Start(psi);
                    // Standard output is drained before WaitForExit, so a full pipe buffer can't
                    // stall sc.exe while this process waits on it.
                    while (!delProc.StandardOutput.EndOfStream)
                    {
                        output.Add(delProc.StandardOutput.ReadLine());
                    }
                    delProc.WaitForExit();
                    if (delProc.ExitCode == 0)
                    {
                        Console.WriteLine("Service created");
                        using (ServiceController sc = new ServiceController(ServiceDescription.ServiceName))
                        {
                            try
                            {
                                if (sc.Status != ServiceControllerStatus.Running)
                                {
                                    sc.Start();
                                    // WaitForStatus has no timeout here, so install blocks until
                                    // the service reports Running; a failure to start is reported,
                                    // but the service stays registered.
                                    sc.WaitForStatus(ServiceControllerStatus.Running);
                                    Console.WriteLine("Service started");
                                }
                            }
                            catch
                            {
                                Console.WriteLine("Cannot start service");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Error occured:");
                        Console.WriteLine(string.Concat(output.ToArray()));
                    }
                }
                else if (commands.ContainsKey("uninstall"))
                {
                    using (ServiceController sc = new ServiceController(ServiceDescription.ServiceName))
                    {
                        string serviceName = null;
                        try
                        {
                            serviceName = sc.ServiceName;
                        }
                        catch { }
                        // A stop is requested only when the service exists and accepts one; it
                        // isn't awaited, and sc.exe delete runs either way.
                        if ((sc != null) && (serviceName == ServiceDescription.ServiceName) && sc.CanStop)
                        {
                            sc.Stop();
                        }
                    }
                    ProcessStartInfo psi = new ProcessStartInfo("sc.exe", "delete " + ServiceDescription.ServiceName);
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    psi.RedirectStandardOutput = true;
                    var output = new List<string>();
                    Process delProc = Process.Start(psi);
                    while (!delProc.StandardOutput.EndOfStream)
                    {
                        output.Add(delProc.StandardOutput.ReadLine());
                    }
                    delProc.WaitForExit();
                    if (delProc.ExitCode == 0)
                    {
                        Console.WriteLine("Service deleted");
                    }
                    else
                    {
                        Console.WriteLine("Error occured:");
                        Console.WriteLine(string.Concat(output.ToArray()));
                    }
                }
                else
                {
                    Console.WriteLine("Agent: running in console mode");

                    Console.WriteLine("Agent: press ctrl+c to shutdown");
                    waiter = new AutoResetEvent(false);
                    waiter.Reset();

                    Scheduler scheduler = new Scheduler(waiter, false);

                    // Cancel = true keeps Ctrl+C from ending the process at once; shutdown goes
                    // through scheduler.Stop instead.
                    Console.CancelKeyPress += (c_sender, c_args) =>
                    {
                        Console.WriteLine("Agent: shutting down...");
                        c_args.Cancel = true;

                        scheduler.Stop();
                    };

                    scheduler.Start();

                    // Blocks until waiter, handed to the scheduler above, is signaled.
                    waiter.WaitOne();

                    Console.WriteLine("Agent: stopped");
                }
            }
            else
            {
                // Session 0 with no flags is treated as a service launch, so control passes to the
                // service runner while Main waits on waiter.
                waiter = new AutoResetEvent(false);
                waiter.Reset();
                ServiceDescription.RunService(waiter);
                waiter.WaitOne();
            }
        }

        /// <summary>
        /// A missing key makes config[valueName] null, and the ToString call then throws.
        /// </summary>
        private static string GetConfigValue(string valueName)
        {
            lock (_cfgSync)
            {
                var val = config[valueName];
                return val.ToString();
            }
        }

        private static void ReadConfig()
        {
            lock (_cfgSync)
            {
                // The file sits beside the executable, and its text goes through Scheduler.decrypt
                // before parsing. The result must be a JSON object, or JObject.Parse throws and
                // Main exits.
                string cfgpath = Path.Combine(FsHelper.Dir, "SelbeRia.settings.json");
                string json = File.ReadAllText(cfgpath);
                string djson = Scheduler.decrypt(json);
                config = JObject.Parse(djson);
            }


        }

        /// <summary>
        /// Key is lowercased; Value is null for a bare flag and lowercased otherwise.
        /// </summary>
        private class Argument
        {
            public string Key { get; set; }
            public string Value { get; set; }
        }
    }
}
