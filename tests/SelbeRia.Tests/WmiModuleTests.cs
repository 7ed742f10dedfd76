using Newtonsoft.Json.Linq;
using SelbeRia.Modules;
using System;
using System.Linq;
using Xunit;
using static SelbeRia.Tests.ModuleTests;

namespace SelbeRia.Tests
{
    /// <summary>The WMI-based modules and their policies, on repositories that the tests write for the WMI stand-in.</summary>
    public class WmiModuleTests
    {
        private static string[] AlertTexts(JObject call, string evt) => Alerts(call, evt).Select(x => (string)x).ToArray();

        [Fact]
        public void DeviceInfo_RegistersAgentWithOwnerOfExplorer()
        {
            string dir = Agent.NewFolder();
            Agent.Wmi(dir, """
            { "root\\cimv2": {
                "Win32_ComputerSystem": [ { "Domain": "corp.example" } ],
                "Win32_NTDomain": [ { "DomainName": "corp.example" } ],
                "Win32_OperatingSystem": [ { "Caption": "Microsoft Windows 11 Pro" } ],
                "Win32_Process": [ { "Name": "explorer.exe", "GetOwner": { "ReturnValue": 0, "User": "alice", "Domain": "CORP" } } ] } }
            """);
            using var server = new TestServer();
            DeviceInfo.GetPCInfo();
            JObject call = Run(new DeviceInfo(), server, "register_agent");
            JObject data = JObject.Parse((string)call["data"]);
            Assert.Equal("alice", (string)data["username"]);
            Assert.Equal("Microsoft Windows 11 Pro", (string)data["os"]);
            Assert.Equal(Environment.MachineName, (string)data["hostname"]);
            Assert.Equal("corp.example", DeviceInfo.GetDomainName());
        }

        [Fact]
        public void OSUpdate_SendsLatestHotfix_AndAlertsWhenItIsOld()
        {
            string dir = Agent.NewFolder();
            Agent.Wmi(dir, """
            { "root\\cimv2": { "Win32_QuickFixEngineering": [ { "InstalledOn": "1/2/2026" }, { "InstalledOn": "3/4/2026" }, { "InstalledOn": "" } ] } }
            """);
            using var server = new TestServer();
            JObject call = Run(new OSUpdate(), server, "send_data_osupdates", """[ { "event": "os-updates", "config": { "alertLatestUpdateDays": 30 } } ]""");
            Assert.Equal(((long)new DateTime(2026, 3, 4).Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds).ToString(), (string)call["data"]);
            Assert.Equal(new[] { "03/04/2026" }, AlertTexts(call, "os-updates"));
        }

        [Fact]
        public void FailedLoginList_SendsRecentFailedLogins_AndAlertsThem()
        {
            string dir = Agent.NewFolder();
            Agent.Wmi(dir, $$"""
            { "root\\cimv2": { "Win32_NTLogEvent": [
                { "LogFile": "Security", "EventCode": 4625, "TimeGenerated": "{{Agent.Dmtf(DateTime.Now.AddHours(-1))}}", "InsertionStrings": [ "", "", "", "", "", "mallory" ] },
                { "LogFile": "Security", "EventCode": 4625, "TimeGenerated": "{{Agent.Dmtf(DateTime.Now.AddDays(-3))}}", "InsertionStrings": [ "", "", "", "", "", "old" ] },
                { "LogFile": "Security", "EventCode": 4625, "TimeGenerated": "{{DateTime.UtcNow.AddHours(-26 + 5):yyyyMMddHHmmss}}.000000+300", "InsertionStrings": [ "", "", "", "", "", "old-offset" ] },
                { "LogFile": "Security", "EventCode": 4624, "TimeGenerated": "{{Agent.Dmtf(DateTime.Now.AddHours(-1))}}", "InsertionStrings": [ "", "", "", "", "", "alice" ] } ] } }
            """);
            using var server = new TestServer();
            var module = new FailedLoginList();
            JObject call = Run(module, server, "send_data_failedlogin", """[ { "event": "failedlogin", "config": { "treshold": 0 } } ]""");
            Assert.Equal(new[] { "mallory" }, call["inventory"].Select(x => (string)x["login"]));
            Assert.Contains("Login:mallory", Assert.Single(AlertTexts(call, "failedlogin")));

            // a cycle within the threshold after that send raises no alert, but still sends the new login
            System.Threading.Thread.Sleep(1500);
            Agent.Wmi(dir, $$"""
            { "root\\cimv2": { "Win32_NTLogEvent": [ { "LogFile": "Security", "EventCode": 4625, "TimeGenerated": "{{Agent.Dmtf(DateTime.Now)}}", "InsertionStrings": [ "", "", "", "", "", "trudy" ] } ] } }
            """);
            JObject later = Run(module, server, "send_data_failedlogin", """[ { "event": "failedlogin", "config": { "treshold": 60 } } ]""", x => x != call);
            Assert.Equal(new[] { "trudy" }, later["inventory"].Select(x => (string)x["login"]));
            Assert.Empty(later["alerts"]);

            // after a restart the module checks from the date of the last login it stored
            Agent.Wmi(dir, $$"""
            { "root\\cimv2": { "Win32_NTLogEvent": [
                { "LogFile": "Security", "EventCode": 4625, "TimeGenerated": "{{Agent.Dmtf(DateTime.Now.AddMinutes(5))}}", "InsertionStrings": [ "", "", "", "", "", "eve" ] },
                { "LogFile": "Security", "EventCode": 4625, "TimeGenerated": "{{Agent.Dmtf(DateTime.Now.AddHours(-2))}}", "InsertionStrings": [ "", "", "", "", "", "oscar" ] } ] } }
            """);
            JObject restarted = Run(new FailedLoginList(), server, "send_data_failedlogin", """[ { "event": "failedlogin", "config": { "treshold": 60 } } ]""", x => x != call && x != later);
            Assert.Equal(new[] { "eve" }, restarted["inventory"].Select(x => (string)x["login"]));
        }

        [Fact]
        public void AutorunList_SendsRunEntriesOfMachineAndUsers_AndAlertsUntrusted()
        {
            string dir = Agent.NewFolder();
            Agent.Wmi(dir, """
            { "registry": {
                "HKEY_LOCAL_MACHINE": {
                  "SYSTEM\\CurrentControlSet\\Control\\hivelist": { "\\REGISTRY\\USER\\S-1-5-21-1000": "x", "\\REGISTRY\\MACHINE\\SYSTEM": "y" },
                  "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run": { "Updater": "C:\\Tools\\updater.exe", "Legacy": "legacy32.exe -background", "Quoted": "\"quoted32.exe\" -silent" } },
                "HKEY_USERS": { "S-1-5-21-1000\\Software\\Microsoft\\Windows\\CurrentVersion\\Run": { "OneDrive": "C:\\Users\\alice\\OneDrive.exe", "Empty": "" } } } }
            """);
            using var server = new TestServer();
            server.Results["process_trusted_processes"] = """[ { "process_name": "legacy32", "is_trusted": true }, { "process_name": "quoted32", "is_trusted": true } ]""";
            TrustedProcesses.Update(new APIClient(server.Url)).Wait();
            // a failed update keeps the list it had
            TrustedProcesses.Update(new APIClient("http://127.0.0.1:" + TestServer.FreePort() + "/")).Wait();
            JObject call = Run(new AutorunList(), server, "send_data_autorun", """[ { "event": "autorun", "config": { "blockIfNotTrusted": false } } ]""");
            Assert.True(TestServer.HasItem(call, new { entry = "Updater", value = @"C:\Tools\updater.exe" }));
            Assert.True(TestServer.HasItem(call, new { entry = "OneDrive", value = @"C:\Users\alice\OneDrive.exe" }));
            Assert.False(TestServer.HasItem(call, new { entry = "Empty" }));
            Assert.Contains(@"Entry: OneDrive Value: C:\Users\alice\OneDrive.exe", AlertTexts(call, "autorun"));
            Assert.DoesNotContain("Entry: Legacy Value: legacy32.exe -background", AlertTexts(call, "autorun"));
            Assert.DoesNotContain("Entry: Quoted Value: \"quoted32.exe\" -silent", AlertTexts(call, "autorun"));
        }

        [Fact]
        public void ComputerAnalysis_SendsComputer_AndAlertsOutsideExpectedDomain()
        {
            string dir = Agent.NewFolder();
            Agent.Wmi(dir, """
            { "root\\cimv2": { "Win32_ComputerSystem": [ { "Name": "PC1", "Domain": "WORKGROUP", "PartOfDomain": false } ] } }
            """);
            using var server = new TestServer();
            JObject call = Run(new ComputerAnalysis(), server, "send_data_computeranalysis",
                """[ { "event": "computer-analysis", "config": { "alertIfNotInDomain": true, "expectedDomainName": "corp.example" } } ]""");
            Assert.True(TestServer.HasItem(call, new { name = "PC1", domain = "WORKGROUP", part_of_domain = "False", caption = "-" }));
            Assert.Equal(new[] { "Expected domain: corp.example User domain: WORKGROUP" }, AlertTexts(call, "computer-analysis"));
        }

        [Fact]
        public void ApplicationList_SendsInstalledApps_AndAlertsInstalledAndMissingOnes()
        {
            string dir = Agent.NewFolder();
            Agent.Wmi(dir, """
            { "registry": { "HKEY_LOCAL_MACHINE": {
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\7-Zip": { "DisplayName": "7-Zip 24.08", "Publisher": "Igor Pavlov", "DisplayVersion": "24.08", "VersionMajor": 24 },
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\KB123": { "Publisher": "no display name" } } } }
            """);
            using var server = new TestServer();
            JObject call = Run(new ApplicationList(), server, "send_data_applications", """
                [ { "event": "apps-installed", "config": { "appNames": [ "7-zip*", "Torrent*" ] } },
                  { "event": "apps-not-installed", "config": { "appNames": [ "7-Zip ??.??", "Example VPN*" ] } } ]
                """);
            Assert.Equal(new[] { "7-Zip 24.08" }, call["data"].Select(x => (string)x["displayname"]));
            Assert.True(TestServer.HasItem(call, new { publisher = "Igor Pavlov", displayversion = "24.08", versionmajor = (string)null }));
            Assert.Equal(new[] { "7-zip*" }, AlertTexts(call, "apps-installed"));
            Assert.Equal(new[] { "Example VPN*" }, AlertTexts(call, "apps-not-installed"));
        }

        [Fact]
        public void ImportantEvents_SendsSecurityEvents_AndAlertsListedOnes()
        {
            string dir = Agent.NewFolder();
            Agent.Wmi(dir, $$"""
            { "root\\cimv2": { "Win32_NTLogEvent": [
                { "LogFile": "Security", "EventCode": 4720, "TimeGenerated": "{{Agent.Dmtf(DateTime.Now.AddHours(-1))}}" },
                { "LogFile": "Security", "EventCode": 1102, "TimeGenerated": "{{Agent.Dmtf(DateTime.Now.AddHours(-2))}}" },
                { "LogFile": "Security", "EventCode": 4624, "TimeGenerated": "{{Agent.Dmtf(DateTime.Now.AddHours(-1))}}" },
                { "LogFile": "System", "EventCode": 4720, "TimeGenerated": "{{Agent.Dmtf(DateTime.Now.AddHours(-1))}}" } ] } }
            """);
            using var rejecting = new TestServer { Rejects = true };
            using var server = new TestServer();
            string policies = """[ { "event": "important-events", "config": { "eventIDList": [ "4720" ] } } ]""";
            var module = new ImportantEvents();
            Run(module, rejecting, "send_data_securityevents", policies);
            JObject call = Run(module, server, "send_data_securityevents", policies);
            Assert.Equal(new[] { "1102", "4720" }, call["data"].Select(x => (string)x["event"]).OrderBy(x => x));
            Assert.StartsWith("Date: ", Assert.Single(AlertTexts(call, "important-events")));
            Assert.EndsWith("EventCode: 4720  Device: " + Environment.MachineName, AlertTexts(call, "important-events")[0]);
        }

        [Fact]
        public void AntivirusModules_SendVersionAndUpdate_AndAlertOldVersionAndDays()
        {
            string dir = Agent.NewFolder();
            DateTime updated = DateTime.Today.AddDays(-10);
            long unix = (long)updated.AddHours(-1).ToUniversalTime().Subtract(DateTime.UnixEpoch).TotalSeconds;
            Agent.Wmi(dir, $$"""
            { "root\\cimv2": { "Win32_Process": [ { "Name": "egui.exe" }, { "Name": "PccNTMon.exe" }, { "Name": "sepWscSvc64.exe" } ] },
              "registry": { "HKEY_LOCAL_MACHINE": {
                "SOFTWARE\\ESET\\ESET Security\\CurrentVersion\\Info": { "ProductVersion": "9.1.2", "ScannerVersion": "27000 ({{updated:yyyyMMdd}})" },
                "SOFTWARE\\WOW6432Node\\TrendMicro\\PC-cillinNTCorp\\CurrentVersion\\Misc.": { "EngineMin": "11.0", "PatternDate": "{{updated:yyyyMMdd}}" },
                "SOFTWARE\\Sophos\\AutoUpdate\\UpdateStatus\\CloudSubscriptions\\WindowsCloudAV": { "DisplayVersion": "2.5 .10", "LastUpdateTime": {{unix}} },
                "SOFTWARE\\Symantec\\Symantec Endpoint Protection\\CurrentVersion\\public-opstate": { "DeployRunningVersion": "14.3.1", "LatestVirusDefsDate": "{{updated:yyyy-MM-dd}}" } } } }
            """);
            using var server = new TestServer();
            string Policy(string evt, string minimum) => "[ { \"event\": \"" + evt + "\", \"config\": { \"signatureVersionCheck\": \"" + minimum + "\", \"latestUpdateDifferenceDays\": \"3\" } } ]";
            var cases = new (ModuleBase module, string method, string evt, string version, string minimum, string[] alerts)[]
            {
                (new AntivirusEset(), "send_data_antiviruseset", "av-eset", "9.1.2", "", new[] { "Days Without Update: 10" }),
                (new AntivirusTrendMicro(), "send_data_antivirustrendmicro", "av-trendmicro", "11.0", "11.0.1", new[] { "Version Warning: 11.0", "Days Without Update: 10" }),
                (new AntivirusSophos(), "send_data_antivirussophos", "av-sophos", "2.5 .10", "2.5.9", new[] { "Days Without Update: 10" }),
                (new AntivirusSymantec(), "send_data_antivirussymantec", "av-symantec", "14.3.1", "14.10", new[] { "Version Warning: 14.3.1", "Days Without Update: 10" }),
            };
            foreach (var c in cases)
            {
                JObject call = Run(c.module, server, c.method, Policy(c.evt, c.minimum));
                Assert.True(TestServer.HasItem(call, new { device = Environment.MachineName, version = c.version }), c.method);
                Assert.Equal(c.alerts, AlertTexts(call, c.evt));
            }

            // a later cycle reads ESET's ScannerVersion anew, here a plain date
            Agent.Wmi(dir, $$"""
            { "root\\cimv2": { "Win32_Process": [ { "Name": "egui.exe" } ] },
              "registry": { "HKEY_LOCAL_MACHINE": { "SOFTWARE\\ESET\\ESET Security\\CurrentVersion\\Info": { "ProductVersion": "9.1.2", "ScannerVersion": "{{DateTime.Today:yyyyMMdd}}" } } } }
            """);
            long today = (long)DateTime.Today.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
            JObject eset = Run(cases[0].module, server, cases[0].method, Policy("av-eset", ""), x => TestServer.HasItem(x, new { update = today }));
            Assert.Empty(eset["alerts"]);
        }

        [Fact]
        public void AntivirusKaspersky_SendsOnlyWhenRunning_FromEitherRegistryView()
        {
            string dir = Agent.NewFolder();
            string registry = """
              "registry": { "HKEY_LOCAL_MACHINE": { "SOFTWARE\\KasperskyLab\\protected\\AVP\\Data": { "ProductVersion": "21.3.10", "LastSuccessfulUpdate": 1796796000 } } }
            """;
            Agent.Wmi(dir, "{ " + registry + " }");
            using var server = new TestServer();
            var module = new AntivirusKaspersky();
            module.UpdatePolicies(new JArray());
            module.Start(new APIClient(server.Url));
            System.Threading.Thread.Sleep(1000);
            module.Send().Wait();
            Assert.Empty(server.Calls("send_data_antiviruskaspersky"));

            Agent.Wmi(dir, """{ "root\\cimv2": { "Win32_Process": [ { "Name": "avpui.exe" } ] }, """ + registry + " }");
            JObject call = Run(module, server, "send_data_antiviruskaspersky");
            Assert.True(TestServer.HasItem(call, new { version = "21.3.10", update = 1796796000000L }));
        }

        [Fact]
        public void SecurityCenterModules_SendProducts_AndAlertDisabledAntivirusAndOtherFirewall()
        {
            string dir = Agent.NewFolder();
            string products = """
            { "\\\\.\\root\\SecurityCenter2": {
                "AntiVirusProduct": [ { "displayName": "Example AV", "pathToSignedProductExe": "exampleav.exe", "productState": 397568 } ],
                "FirewallProduct": [ { "displayName": "Example Firewall", "pathToSignedProductExe": "examplefw.exe" } ] } }
            """.Replace("\\\\\\\\.\\\\", "");
            string policy = """[ { "event": "security-center-av", "config": { "alertIfDisabled": true } } ]""";
            using var server = new TestServer();
            // a running product whose path differs from the process name in letter case is not disabled
            Agent.Wmi(dir, products.Replace("exampleav", System.Diagnostics.Process.GetCurrentProcess().ProcessName.ToUpper()));
            JObject running = Run(new SecurityCenterAntivirus(), server, "send_data_scav", policy);
            Assert.Empty(running["alerts"]);

            Agent.Wmi(dir, products);
            JObject av = Run(new SecurityCenterAntivirus(), server, "send_data_scav", policy, x => x != running);
            Assert.True(TestServer.HasItem(av, new { display_name = "Example AV", state = "397568", instance_guid = "-" }));
            Assert.Equal(new[] { "Antivirus disabled" }, AlertTexts(av, "security-center-av"));

            JObject fw = Run(new SecurityCenterFirewall(), server, "send_data_scfw", """[ { "event": "security-center-firewall", "config": { "expectedFirewallName": "Windows*" } } ]""");
            Assert.True(TestServer.HasItem(fw, new { display_name = "Example Firewall" }));
            Assert.Equal(new[] { "Firewall name mismatch. Expected: \"Windows*\", Found:\"Example Firewall\"" }, AlertTexts(fw, "security-center-firewall"));
        }

        [Fact]
        public void InventoryModules_SendRepositoryObjects()
        {
            string dir = Agent.NewFolder();
            // what a rejected send carried goes with the next one
            Agent.Wmi(dir, """{ "root\\cimv2": { "Win32_Service": [ { "Name": "Fax" } ] } }""");
            var services = new ServiceList();
            using (var rejecting = new TestServer { Rejects = true })
            {
                Run(services, rejecting, "send_data_services");
            }
            Agent.Wmi(dir, """
            { "root\\cimv2": {
                "Win32_Service": [ { "Name": "Spooler", "DisplayName": "Print Spooler", "State": "Running", "StartMode": "Auto", "PathName": "C:\\Windows\\spoolsv.exe" } ],
                "Win32_DiskDrive": [ { "InterfaceType": "USB", "Model": "Stick", "SerialNumber": "42", "Size": 32000000000 }, { "InterfaceType": "SCSI", "Model": "Disk" } ],
                "Win32_Share": [ { "Name": "Public", "Path": "C:\\Users\\Public" } ] },
              "root\\Microsoft\\Windows\\Defender": { "MSFT_MpComputerStatus": [ { "AMProductVersion": "4.18.1", "AntivirusEnabled": true, "AntivirusSignatureLastUpdated": "20261209060000.000000+060" } ] },
              "registry": { "HKEY_LOCAL_MACHINE": {
                "SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\DomainProfile": { "EnableFirewall": 1 },
                "SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\PublicProfile": { "EnableFirewall": 0 } } } }
            """);
            using var server = new TestServer();
            JObject sent = Run(services, server, "send_data_services");
            Assert.True(TestServer.HasItem(sent, new { name = "Spooler", displayname = "Print Spooler", state = "Running", startmode = "Auto", path = @"C:\Windows\spoolsv.exe" }));
            Assert.True(TestServer.HasItem(sent, new { name = "Fax" }));
            JObject usb = Run(new USBStorageList(), server, "send_data_usbstorage");
            Assert.Equal(new[] { "Stick" }, usb["data"].Select(x => (string)x["model"]));
            Assert.True(TestServer.HasItem(usb, new { serialnumber = "42", size = "32000000000", pnpdeviceid = "-" }));
            Assert.True(TestServer.HasItem(Run(new NetworkShareList(), server, "send_data_networkshares"), new { name = "Public", path = @"C:\Users\Public", description = "-" }));
            Assert.True(TestServer.HasItem(Run(new AntivirusMicrosoft(), server, "send_data_antivirusmicrosoft"),
                new { version = "4.18.1", enabled = true, update = (long)new DateTime(2026, 12, 9, 5, 0, 0).Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds }));
            JObject firewall = Run(new WindowsFirewallState(), server, "send_data_firewallstate");
            Assert.Equal(new[] { "DomainProfile:True", "StandardProfile:False", "PublicProfile:False" }, firewall["data"].Select(x => x["profile"] + ":" + x["enabled"]));
        }
    }
}
