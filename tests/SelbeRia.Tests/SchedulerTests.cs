using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Xunit;

namespace SelbeRia.Tests
{
    /// <summary>The Scheduler's cycle through Start() and Stop(), on the README's example repository and server data.</summary>
    public class SchedulerTests
    {
        private static readonly string Example = Path.Combine(AppContext.BaseDirectory, "example");

        public static TestServer ExampleServer()
        {
            var server = new TestServer();
            foreach (string method in new[] { "get_policies", "process_trusted_processes" })
            {
                server.Results[method] = File.ReadAllText(Path.Combine(Example, "apidata", method + ".json"));
            }
            return server;
        }

        [Fact]
        public void Start_RunsCyclesOfEveryModule_UntilStop()
        {
            string dir = Agent.NewFolder();
            Agent.Wmi(dir, File.ReadAllText(Path.Combine(Example, "wmi.json")));
            using var server = ExampleServer();
            CoreTests.WriteSettings(dir, "{\"url\":\"" + server.Url + "\",\"interval\":1}");
            var waiter = new AutoResetEvent(false);
            var scheduler = new Scheduler(waiter, false);
            scheduler.Start();

            Assert.Equal(Environment.MachineName, (string)server.WaitFor("get_policies", seconds: 60)["device"]);
            server.WaitFor("process_trusted_processes");
            Assert.Equal("alice", (string)JObject.Parse((string)server.WaitFor("register_agent")["data"])["username"]);
            foreach (string module in new[] { "process", "services", "osupdates", "autorun", "computeranalysis", "usbstorage", "tcpports", "networkshares",
                "antiviruseset", "antivirusmicrosoft", "firewallstate", "scav", "scfw", "networkadapters" })
            {
                JToken data = server.WaitFor("send_data_" + module)["data"];
                Assert.True(data.HasValues || data.Type == JTokenType.String, module);
            }
            JObject apps = server.WaitFor("send_data_applications", c => c["alerts"].Any());
            Assert.Equal("apps-not-installed", (string)Assert.Single(apps["alerts"])["event"]);

            scheduler.Stop();
            Assert.True(waiter.WaitOne(0));
            Thread.Sleep(1500);
            int calls = server.Received.Count;
            Thread.Sleep(2500);
            Assert.Equal(calls, server.Received.Count);
        }

        [Fact]
        public void DnsSetting_BacksUpAdapterServers_AndSetsTheGivenOnes()
        {
            string dir = Agent.NewFolder();
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces().First(a => a.OperationalStatus == OperationalStatus.Up &&
                (a.NetworkInterfaceType == NetworkInterfaceType.Ethernet || a.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) &&
                a.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork));
            JObject repository = JObject.Parse(File.ReadAllText(Path.Combine(Example, "wmi.json")));
            repository["root\\cimv2"]["Win32_NetworkAdapter"] = JArray.FromObject(new[] { new { GUID = adapter.Id } });
            repository["root\\cimv2"]["Win32_NetworkAdapterConfiguration"] = JArray.FromObject(new[] { new { SettingID = adapter.Id, DNSServerSearchOrder = new[] { "192.0.2.53" } } });
            Agent.Wmi(dir, repository.ToString());
            using var server = ExampleServer();
            File.WriteAllText(Path.Combine(dir, "dns_backup.json"), "");
            CoreTests.WriteSettings(dir, "{\"url\":\"" + server.Url + "\",\"interval\":60,\"dns\":[\"198.51.100.53\",\"198.51.100.54\"]}");
            var scheduler = new Scheduler(new AutoResetEvent(false), false);
            scheduler.Start();

            Func<JToken> order = () => JObject.Parse(File.ReadAllText(Path.Combine(dir, "wmi.json")))["root\\cimv2"]["Win32_NetworkAdapterConfiguration"][0]["DNSServerSearchOrder"];
            Assert.True(SpinWait.SpinUntil(() => order().Count() == 2, 20000));
            scheduler.Stop();
            Assert.Equal(new[] { "198.51.100.53", "198.51.100.54" }, order().Select(x => (string)x));
            JToken backup = JObject.Parse(File.ReadAllText(Path.Combine(dir, "dns_backup.json")))["adapters"][adapter.Id];
            Assert.Equal(adapter.GetIPProperties().DnsAddresses.Select(x => x.ToString()), backup.Select(x => (string)x));
        }
    }
}
