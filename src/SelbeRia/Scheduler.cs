using Newtonsoft.Json.Linq;
using SelbeRia.Modules;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SelbeRia
{
    public class Scheduler
    {
        private const string KeyHex = "8ac69d07b82700f8d33fcf5cdcd1af841bdd7730efccad9e4b4ae49a41dca4b6";
        private const string IVHex = "6e7356a03caf90fb9c4b600e151559cc";

        public static Scheduler Instance { get; private set; }

        /// <summary>Where ExternalIP asks for this machine's external address (setting external_ip_url).</summary>
        public static string ExternalIPUrl = "http://icanhazip.com/";

        public Suppressor suppressor;
        public bool _debug;

        private AutoResetEvent _waiter;
        private ManualResetEvent _stopEvent = new ManualResetEvent(false);
        private bool _dnsSet;
        private List<ModuleBase> _modules;
        private APIClient _api;
        private int _interval;
        private string[] _dns;

        public Scheduler(AutoResetEvent waiter, bool debug)
        {
            Instance = this;
            _waiter = waiter;
            _debug = debug;
            suppressor = new Suppressor(Path.Combine(FsHelper.DataDir, "suppressor.data"));
        }

        public void Start()
        {
            JObject settings = JObject.Parse(decrypt(File.ReadAllText(Path.Combine(FsHelper.Dir, "SelbeRia.settings.json"))));
            _api = new APIClient(settings.GetString("url"));
            _interval = settings.GetInt("interval");
            if (_interval <= 0)
            {
                _interval = 60;
            }
            _dns = settings.GetStringList("dns").ToArray();
            ExternalIPUrl = settings.GetString("external_ip_url") ?? ExternalIPUrl;

            Thread t = new Thread(Run);
            t.Name = "scheduler";
            t.IsBackground = true;
            t.Start();
        }

        private void Run()
        {
            try
            {
                if (_dns.Length > 0)
                {
                    DNSHelper.Backup();
                    DNSHelper.SetDNS(_dns);
                    _dnsSet = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("scheduler", ex.Message, false);
                Logger.Log("scheduler", ex.StackTrace, false);
            }

            try
            {
                DeviceInfo.GetPCInfo();
                _modules = ModuleList.List;
            }
            catch (Exception ex)
            {
                Logger.Log("scheduler", ex.Message, false);
                Logger.Log("scheduler", ex.StackTrace, false);
                _modules = new List<ModuleBase>();
            }

            while (!_stopEvent.WaitOne(0))
            {
                try
                {
                    TrustedProcesses.Update(_api).Wait();
                    JArray policies = _api.Call(new { method = "get_policies", device = Environment.MachineName }).GetResult<JArray>() ?? new JArray();
                    foreach (ModuleBase module in _modules)
                    {
                        List<string> codes = module.GetPolicyCodesJArray().Select(x => x.ToString()).ToList();
                        module.UpdatePolicies(new JArray(policies.OfType<JObject>().Where(x => codes.Contains(x.GetString("event")))));
                        module.Start(_api);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log("scheduler", ex.Message, false);
                    Logger.Log("scheduler", ex.StackTrace, false);
                }

                if (_stopEvent.WaitOne(_interval * 1000))
                {
                    break;
                }

                foreach (ModuleBase module in _modules)
                {
                    try
                    {
                        module.Send().Wait();
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(module.ModuleId, ex.Message, false);
                        Logger.Log(module.ModuleId, ex.StackTrace, false);
                    }
                }
            }
        }

        public void Stop()
        {
            _stopEvent.Set();
            foreach (ModuleBase module in _modules ?? new List<ModuleBase>())
            {
                module.Stop();
            }
            if (_dnsSet)
            {
                try
                {
                    DNSHelper.RestoreDNS();
                }
                catch (Exception ex)
                {
                    Logger.Log("scheduler", ex.Message, false);
                }
            }
            _waiter.Set();
        }

        public static string decrypt(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromHexString(KeyHex);
                aes.IV = Convert.FromHexString(IVHex);
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                byte[] cipher = Convert.FromBase64String(text.Trim());
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
        }

        public static string BytesToHexString(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }
    }
}
