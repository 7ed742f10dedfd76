using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SelbeRia.Tests
{
    public class CoreTests
    {
        // The key and IV that Scheduler.decrypt uses, as the README's openssl line gives them.
        public const string Key = "8ac69d07b82700f8d33fcf5cdcd1af841bdd7730efccad9e4b4ae49a41dca4b6";
        public const string IV = "6e7356a03caf90fb9c4b600e151559cc";

        /// <summary>Writes the settings file with the README's openssl line.</summary>
        public static void WriteSettings(string dir, string json)
        {
            var psi = new ProcessStartInfo("bash", "-c \"openssl enc -aes-256-cbc -K " + Key + " -iv " + IV + " -base64 -A > SelbeRia.settings.json\"")
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true
            };
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write(json);
                p.StandardInput.Close();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        [Fact]
        public void Decrypt_ReadsSettingsMadeWithOpenssl()
        {
            string dir = Agent.NewFolder();
            string json = "{\"url\":\"http://127.0.0.1:5080/\",\"interval\":10,\"dns\":[\"10.0.0.53\"]}";
            WriteSettings(dir, json);
            Assert.Equal(json, Scheduler.decrypt(File.ReadAllText(Path.Combine(dir, "SelbeRia.settings.json"))));
        }

        [Fact]
        public void ApiCall_ToClosedPort_IsNotSuccess()
        {
            Agent.NewFolder();
            var api = new APIClient("http://127.0.0.1:" + TestServer.FreePort() + "/");
            ApiResult res = api.Call(new { method = "get_policies" });
            Assert.False(res.Success);
            Assert.Null(res.GetResult<Newtonsoft.Json.Linq.JArray>());
            // each call sets the one certificate check, it does not add another
            api.Call(new { method = "get_policies" });
#pragma warning disable SYSLIB0014
            Assert.Single(System.Net.ServicePointManager.ServerCertificateValidationCallback.GetInvocationList());
#pragma warning restore SYSLIB0014
        }

        [Fact]
        public void DateTimeExt_CountsFromUnixEpoch()
        {
            Assert.Equal(0, System.DateTime.UnixEpoch.ToUnixUTCTime());
            Assert.Equal(System.DateTime.UnixEpoch, DateTimeExt.FromUnixTimeToUTC(0));
        }

        [Fact]
        public void Suppressor_KeepsUsedValueQuietInsideWindow_AndRemovesItAfter()
        {
            string path = Path.Combine(Agent.NewFolder(), "suppressor.data");
            var suppressor = new Suppressor(path);
            suppressor.AddValue("m", "a");
            Assert.Equal(new[] { "a" }, suppressor.GetValues("m"));

            suppressor.SetUsed("m", "a");
            suppressor.AddValue("m", "a");
            Assert.Empty(suppressor.GetValues("m"));
            Assert.False(suppressor.RemoveValue("m", "a"));
            Assert.Empty(new Suppressor(path).GetValues("m"));

            suppressor.Seconds = 0;
            suppressor.AddValue("m", "b");
            suppressor.SetUsed("m", "b");
            Thread.Sleep(20);
            Assert.True(suppressor.RemoveValue("m", "b"));
            suppressor.AddValue("m", "b");
            Assert.Equal(new[] { "b" }, suppressor.GetValues("m"));
        }
    }
}
