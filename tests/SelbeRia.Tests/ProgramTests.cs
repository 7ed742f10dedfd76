using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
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

        public static Process Start(string dir, string args)
        {
            var psi = new ProcessStartInfo(Path.Combine(dir, "SelbeRia"), args) { RedirectStandardOutput = true, WorkingDirectory = dir };
            psi.Environment.Remove("WMI_REPOSITORY");
            return Process.Start(psi);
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
            Assert.Contains("Agent: running in console mode", output.Result);
            Assert.Contains("Agent: shutting down...", output.Result);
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
