using Newtonsoft.Json.Linq;
using SelbeRia.Modules;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace SelbeRia.Tests
{
    public class ModuleTests
    {
        /// <summary>Drives a module as the Scheduler does: its policies, Start (collect, then policies, on its thread), then Send until the call arrives.</summary>
        public static JObject Run(ModuleBase module, TestServer server, string method, string policies = "[]", Func<JObject, bool> match = null)
        {
            module.UpdatePolicies(JArray.Parse(policies));
            module.Start(new APIClient(server.Url));
            ((Thread)typeof(ModuleBase).GetField("_t", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(module)).Join(20000);
            return server.WaitFor(method, match, () => module.Send().Wait());
        }

        public static JArray Alerts(JObject call, string evt)
        {
            return (JArray)call["alerts"].First(a => (string)a["event"] == evt)["alerts"];
        }

        [Fact]
        public void ProcessList_SendsProcesses_AlertsStoppedOne_KillsByName()
        {
            string dir = Agent.NewFolder();
            string exe = Path.Combine(dir, "selbekilltest");
            File.Copy("/bin/sleep", exe);
            using var victim = Process.Start(exe, "60");
            using var server = new TestServer();
            JObject call = Run(new ProcessList(), server, "send_data_process", @"[
                {""id"":""1"",""event"":""processes-running"",""config"":{""killProcessByName"":[""selbekilltest""]}},
                {""id"":""2"",""event"":""processes-stopped"",""config"":{""processNames"":[""nosuchprocess-selberia""]}}]");

            Assert.True(victim.WaitForExit(20000));
            Assert.True(TestServer.HasItem(call, new { name = "selbekilltest", path = exe }));
            Assert.Equal(new[] { "selbekilltest" }, Alerts(call, "processes-running").Select(x => (string)x));
            Assert.Equal(new[] { "nosuchprocess-selberia" }, Alerts(call, "processes-stopped").Select(x => (string)x));
        }

        [Fact]
        public void SchedulerTaskList_SendsTasks_AndAlertsUntrustedCommands()
        {
            Agent.NewFolder();
            // the module reads \\localhost\admin$\System32\Tasks\, here a folder of that name in the working directory
            string tasks = Directory.CreateDirectory(Path.GetFullPath(@"\\localhost\admin$\System32\Tasks\")).FullName;
            try
            {
                string task = "<Task xmlns='http://schemas.microsoft.com/windows/2004/02/mit/task'><RegistrationInfo>{0}</RegistrationInfo><Actions><Exec><Command>{1}</Command></Exec></Actions></Task>";
                File.WriteAllText(Path.Combine(tasks, "Updater"), string.Format(task, @"<URI>\Updater</URI>", "Updater.EXE"));
                File.WriteAllText(Path.Combine(tasks, "Nameless"), string.Format(task, "", "other.exe"));
                using var server = new TestServer();
                server.Results["process_trusted_processes"] = """[ { "process_name": "updater", "is_trusted": true } ]""";
                TrustedProcesses.Update(new APIClient(server.Url)).Wait();
                JObject call = Run(new SchedulerTaskList(), server, "send_data_schedulertasks", """[ { "event": "scheduler-tasks", "config": { "AlertIfNotInTrustedList": true } } ]""");
                Assert.True(TestServer.HasItem(call, new { name = "Updater", command = "Updater.EXE" }));
                Assert.True(TestServer.HasItem(call, new { name = (string)null, command = "other.exe" }));
                Assert.Equal(new[] { "Name:   Command: other.exe  Enabled: False" }, Alerts(call, "scheduler-tasks").Select(x => (string)x));
            }
            finally
            {
                Directory.Delete(tasks, true);
            }
        }

        [Fact]
        public void TCPPortList_SendsAnOpenListener()
        {
            Agent.NewFolder();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using var server = new TestServer();
            JObject call = Run(new TCPPortList(), server, "send_data_tcpports", match: c => TestServer.HasItem(c, new { address = "127.0.0.1", port }));
            Assert.Equal(Environment.MachineName, (string)call["device"]);
            listener.Stop();
        }

        [Fact]
        public void NetworkAdapterList_SendsLoopback()
        {
            Agent.NewFolder();
            using var server = new TestServer();
            Run(new NetworkAdapterList(), server, "send_data_networkadapters", match: c => TestServer.HasItem(c, new { type = "Loopback", ip = "127.0.0.1" }));
        }
    }
}
