using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace SelbeRia.Tests
{
    /// <summary>The built program, run from a folder of its own as the README runs it.</summary>
    public class ProgramTests
    {
        /// <summary>A copy of the built program in a fresh folder.</summary>
        public static string ProgramCopy()
        {
            string dir = Path.Combine(Path.GetTempPath(), "selberia-program-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            return dir;
        }

        /// <summary>Starts the program as the README does, with stubs/ (sc.exe) on PATH and the service manager's state in its folder.</summary>
        public static Process Start(string dir, string args)
        {
            string stubs = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "sc.exe")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            }
            var psi = new ProcessStartInfo(Path.Combine(dir, "SelbeRia"), args) { RedirectStandardOutput = true, WorkingDirectory = dir };
            psi.Environment.Remove("WMI_REPOSITORY");
            psi.Environment["PATH"] = Path.Combine(stubs, "stubs") + ":" + psi.Environment["PATH"];
            psi.Environment["SCM_HOME"] = Path.Combine(dir, "scm");
            return Process.Start(psi);
        }

        private static string RunToEnd(string dir, string args)
        {
            using Process p = Start(dir, args);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        private static string InstalledProgram()
        {
            string dir = ProgramCopy();
            CoreTests.WriteSettings(dir, "{\"url\":\"http://127.0.0.1:5080/\"}");
            string output = RunToEnd(dir, "--install");
            Assert.Contains("Service created", output);
            Assert.Contains("Service started", output);
            return dir;
        }

        [Fact]
        public void Install_CreatesAndStartsTheService_Once()
        {
            string dir = InstalledProgram();
            Assert.Equal(new[] { "Running", Path.Combine(dir, "SelbeRia.exe") }, File.ReadAllLines(Path.Combine(dir, "scm", "SelbeRia")));
            string again = RunToEnd(dir, "--install");
            Assert.Contains("Service already installed", again);
            Assert.DoesNotContain("installing", again);
        }

        [Fact]
        public void Uninstall_DeletesTheService_ThenShowsScError()
        {
            string dir = InstalledProgram();
            Assert.Contains("Service deleted", RunToEnd(dir, "--uninstall"));
            Assert.False(File.Exists(Path.Combine(dir, "scm", "SelbeRia")));
            string again = RunToEnd(dir, "--uninstall --uninstall");
            Assert.Contains("Error occured:", again);
            Assert.Contains("[SC] OpenService FAILED 1060:", again);
        }

        [Fact]
        public void RunService_RunsTheSchedulerUntilTheServiceIsStopped()
        {
            string dir = Agent.NewFolder();
            Agent.Wmi(dir, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "example", "wmi.json")));
            using var server = SchedulerTests.ExampleServer();
            CoreTests.WriteSettings(dir, "{\"url\":\"" + server.Url + "\",\"interval\":1}");
            Environment.SetEnvironmentVariable("SCM_HOME", Path.Combine(dir, "scm"));
            var waiter = new AutoResetEvent(false);
            var service = new Thread(() => ServiceDescription.RunService(waiter));
            service.Start();

            server.WaitFor("get_policies", seconds: 60);
            using (var controller = new ServiceController(ServiceDescription.ServiceName))
            {
                Assert.Equal(ServiceControllerStatus.Running, controller.Status);
                controller.Stop();
            }
            Assert.True(service.Join(10000));
            Assert.True(waiter.WaitOne(0));
        }

        [Fact]
        public void Console_ReportsToServer_UntilCtrlC()
        {
            string dir = ProgramCopy();
            File.Copy(Path.Combine(AppContext.BaseDirectory, "example", "wmi.json"), Path.Combine(dir, "wmi.json"));
            using var server = SchedulerTests.ExampleServer();
            CoreTests.WriteSettings(dir, "{\"url\":\"" + server.Url + "\",\"interval\":2,\"external_ip_url\":\"" + server.Url + "\"}");
            using Process agent = Start(dir, "--console");
            var output = agent.StandardOutput.ReadToEndAsync();

            JObject data = JObject.Parse((string)server.WaitFor("register_agent", seconds: 60)["data"]);
            Assert.Equal("alice", (string)data["username"]);
            Assert.Equal("127.0.0.1", (string)data["external_ip"]);
            server.WaitFor("send_data_services");
            Process.Start("kill", "-INT " + agent.Id).WaitForExit();
            Assert.True(agent.WaitForExit(20000));
            Assert.Equal(0, agent.ExitCode);
            Assert.Contains("Agent: running in console mode", output.Result);
            Assert.Contains("Agent: shutting down...", output.Result);
            Assert.Contains("Agent: stopped", output.Result);
        }

        [Fact]
        public void Console_WithSettingsThatDoNotDecrypt_Stops()
        {
            string dir = ProgramCopy();
            File.WriteAllText(Path.Combine(dir, "SelbeRia.settings.json"), "eyJ1cmwiOiJodHRwOi8vMTI3LjAuMC4xOjUwODAvIn0=");
            using Process agent = Start(dir, "--console");
            Assert.True(agent.WaitForExit(20000));
            string output = agent.StandardOutput.ReadToEnd();
            Assert.Contains("Stopping: wrong settings", output);
            Assert.DoesNotContain("console mode", output);
        }
    }
}
