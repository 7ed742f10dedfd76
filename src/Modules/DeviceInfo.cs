/*
 * Gathers a snapshot of the local Windows machine and registers it with the server. The snapshot
 * holds an identifier kept in dns_id.txt beside the executable, the host name, the first IPv4
 * address and MAC of an active non-loopback adapter, the OS caption, the owner of an explorer.exe
 * process and the ports of active TCP and UDP listeners. There are two paths: the constructor runs
 * Collect into the instance field _data used by Send and the instance getters, while CollectManual
 * fills the static _staticData read by GetUserLogin. Both domain lookups read the static _computer
 * table, which only GetPCInfo fills, so GetPCInfo must run before either collect meets any
 * Win32_NTDomain entry.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Management;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Linq;

namespace SelbeRia.Modules
{
    public class DeviceInfo : ModuleBase
    {
        /// <summary>
        /// Assigned at the end of Collect; while null, the instance getters return null and Send
        /// does nothing.
        /// </summary>
        private DeviceInfoData _data = null;
        /// <summary>
        /// Filled only by CollectManual, independently of any instance's _data.
        /// </summary>
        private static DeviceInfoData _staticData = null;

        /// <summary>
        /// Once set, later Collect runs skip the WMI domain query; stays null when no
        /// Win32_NTDomain entry matches the machine's domain.
        /// </summary>
        private DomainInfoData _domain = null;
        /// <summary>
        /// Static counterpart of _domain, set only by CollectManual and read by GetDomain.
        /// </summary>
        private static DomainInfoData _staticDomain = null;

        /// <summary>
        /// Every Win32_ComputerSystem property name mapped to its value as a string, with null
        /// values kept as null; null until GetPCInfo runs.
        /// </summary>
        private static Dictionary<string, string> _computer;


        #region static/singleton
        /// <summary>
        /// Refers to the most recently constructed DeviceInfo.
        /// </summary>
        static public DeviceInfo Instance { get; private set; }

        public DeviceInfo()
        {
            Instance = this;
            // Blocks until the whole collection finishes, so the new instance already holds _data;
            // an exception inside Collect surfaces here wrapped in an AggregateException.
            Collect().Wait();
        }

        /// <summary>
        /// Reads the static snapshot, so it returns null until CollectManual has run, even if an
        /// instance has already collected.
        /// </summary>
        public static string GetUserLogin()
        {
            string l = null;
            if(_staticData != null)
            {
                l = _staticData.User;
            }
            return l;
        }

        public static void GetPCInfo(){
            var search = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
            var info = search.Get().Cast<ManagementObject>();
            if(info.Any()){
                var comp = info.FirstOrDefault();
                if(comp != null){
                    // A fresh table replaces the earlier one, so each call reflects current WMI
                    // values; when the query returns no row, the previous table stays.
                    _computer = new Dictionary<string, string>();
                    foreach(var prop in comp.Properties){
                        try{
                            // Add throws on a duplicate name, and the empty catch then keeps the
                            // first value and moves on to the next property.
                            _computer.Add(prop.Name, prop.Value?.ToString());
                        }catch(Exception){}
                    }
                }
            }
        }

        /// <summary>
        /// Needs GetPCInfo to have filled _computer; the dictionary indexer throws
        /// KeyNotFoundException when there is no Domain entry.
        /// </summary>
        public static string GetDomainName(){
            return _computer["Domain"];
        }

        /// <summary>
        /// Null until CollectManual has run and found a Win32_NTDomain entry matching the machine's
        /// domain.
        /// </summary>
        public static DomainInfoData GetDomain()
        {
            return _staticDomain;
        }

        public string GetIPAddress()
        {
            string ip = null;
            if(_data != null)
            {
                ip = _data.IP;
            }
            return ip;
        }

        /// <summary>
        /// Returns PhysicalAddress.ToString output, uppercase hex without separators such as
        /// 001A2B3C4D5E, or null when no adapter qualified.
        /// </summary>
        public string GetMACAddress()
        {
            string mac = null;
            if(_data != null)
            {
                mac = _data.MAC;
            }
            return mac;
        }

        /// <summary>
        /// Has the same precondition as GetDomainName: GetPCInfo must have filled _computer.
        /// </summary>
        public string GetManufacturer(){
            return _computer["Manufacturer"];
        }

        #endregion

        /// <summary>
        /// Builds a new DeviceInfoData and assigns it to _data only at the end, so an exception in
        /// any step leaves the previous snapshot in place. It contains no await, runs synchronously
        /// and returns null.
        /// </summary>
        protected sealed override async Task<object> Collect()
        {
            // FailedLoginList reads and writes the same dns_id.txt path, so both modules share one
            // identifier.
            string dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            DeviceInfoData data = new DeviceInfoData();

            string _uid = null;
            string uidPath = Path.Combine(dir, "dns_id.txt");
            try
            {
                // Any read error, including a missing file, leaves _uid null so that a new
                // identifier is generated.
                _uid = File.ReadAllText(uidPath);
            }
            catch { }

            if (string.IsNullOrWhiteSpace(_uid))
            {
                // Produces the 36-character lowercase hyphenated GUID form, in the pattern
                // xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
                _uid = Guid.NewGuid().ToString().Trim('{').Trim('}').ToLower();
                try
                {
                    // A failed write is ignored: this run still uses the new id, but the next run
                    // generates a different one.
                    File.WriteAllText(uidPath, _uid);
                }
                catch { }
            }
            data.DNSID = _uid;

            data.HostName = Environment.MachineName;

            if(_domain == null)
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NTDomain");
                List<ManagementObject> found = searcher.Get().Cast<ManagementObject>().ToList();
                foreach(ManagementObject d in found)
                {
                    // GetDomainName runs once for each returned entry, so _computer must already
                    // be filled; the comparison is ordinal and case-sensitive, and the last
                    // matching entry wins.
                    if(GetDomainName().Equals(d.GetPropertyValue("DomainName")?.ToString()))
                    {
                        _domain = new DomainInfoData();
                        _domain.DomainName = d.GetPropertyValue("DomainName")?.ToString();
                    }
                }
            }

            // Takes the first IPv4 unicast address of the first up, non-loopback adapter, in the
            // order GetAllNetworkInterfaces lists them; adapters that have only IPv6 addresses are
            // passed over.
            var ip = NetworkInterface.GetAllNetworkInterfaces()
                  .Where(xx => xx != null && xx.OperationalStatus == OperationalStatus.Up && xx.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                  .SelectMany(yy => yy.GetIPProperties().UnicastAddresses)
                  .Where(xx => xx != null && xx.Address != null && xx.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) //ipv4
                  .FirstOrDefault()
                  ;

            // A "-" marks that no IPv4 address was found.
            data.IP = ip?.Address?.ToString() ?? "-";

            // preuzmi MAC adresu
            var firstMacAddress = NetworkInterface
                .GetAllNetworkInterfaces()
                .Where(xx => xx != null && xx.OperationalStatus == OperationalStatus.Up && xx.NetworkInterfaceType != NetworkInterfaceType.Loopback && xx.GetPhysicalAddress().GetAddressBytes().Length > 0)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault()
                ;
            // Adapters with an empty physical address are skipped; the value is null when none
            // qualify.
            data.MAC = firstMacAddress;

            // dohvati operativni sistem
            ManagementObjectSearcher searcherOSName = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
            var OSName = searcherOSName
                .Get()
                .Cast<ManagementObject>()
                .Select(xx => xx.GetPropertyValue("Caption"))
                .FirstOrDefault()
            ;
            // Falls back to "Unknown" when WMI returns no operating-system row or a null Caption.
            data.OS = OSName?.ToString() ?? "Unknown";

            // preuzmi korisnicko ime ulogovanog korisnika
            string ProcessName = "explorer.exe"; // vlasnik ovog procesa je ulogovani korisnik
            string ProcessOwner = null;

            // Only the first explorer.exe that WMI returns is used, so with several sessions the
            // owner depends on WMI's order; with no explorer running, User stays null and Send
            // skips registration.
            ObjectQuery query = new ObjectQuery("Select * From Win32_Process where Name='" + ProcessName + "'");
            ManagementObjectSearcher searcherUser = new ManagementObjectSearcher(query);
            foreach (ManagementObject mo in searcherUser.Get())
            {
                string[] s = new string[2];
                // GetOwner writes its two out values into the array, the user name at index 0 and
                // the domain at index 1; its return code is not checked.
                mo.InvokeMethod("GetOwner", (object[])s);
                ProcessOwner = s[0];
                break;
            }

            data.User = ProcessOwner;

            // preuzimanje otvorenih portova
            List<int> ports = new List<int>();
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();
            IPEndPoint[] udp = ipGlobalProperties.GetActiveUdpListeners();
            IPEndPoint[] tcp = ipGlobalProperties.GetActiveTcpListeners();
            // Records listener ports only, TCP before UDP; a port listened on by both protocols or
            // on several addresses appears more than once.
            foreach (IPEndPoint p in tcp)
            {
                ports.Add(p.Port);
            }
            foreach (IPEndPoint p in udp)
            {
                ports.Add(p.Port);
            }
            data.Ports = ports;


            _data = data;

            return null;
        }

        /// <summary>
        /// Repeats the steps of Collect but stores the results in _staticData and _staticDomain, so
        /// the static getters can see them without an instance.
        /// </summary>
        public static void CollectManual()
        {

            string dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            DeviceInfoData data = new DeviceInfoData();

            string _uid = null;
            string uidPath = Path.Combine(dir, "dns_id.txt");
            try
            {
                _uid = File.ReadAllText(uidPath);
            }
            catch { }

            if (string.IsNullOrWhiteSpace(_uid))
            {
                _uid = Guid.NewGuid().ToString().Trim('{').Trim('}').ToLower();
                try
                {
                    File.WriteAllText(uidPath, _uid);
                }
                catch { }
            }
            data.DNSID = _uid;

            data.HostName = Environment.MachineName;

            // Checked once per process: after a match, later CollectManual calls reuse
            // _staticDomain.
            if (_staticDomain == null)
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NTDomain");
                List<ManagementObject> found = searcher.Get().Cast<ManagementObject>().ToList();
                foreach (ManagementObject d in found)
                {
                    if (GetDomainName().Equals(d.GetPropertyValue("DomainName")?.ToString()))
                    {
                        _staticDomain = new DomainInfoData();
                        _staticDomain.DomainName = d.GetPropertyValue("DomainName")?.ToString();
                    }
                }
            }

            var ip = NetworkInterface.GetAllNetworkInterfaces()
                  .Where(xx => xx != null && xx.OperationalStatus == OperationalStatus.Up && xx.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                  .SelectMany(yy => yy.GetIPProperties().UnicastAddresses)
                  .Where(xx => xx != null && xx.Address != null && xx.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) //ipv4
                  .FirstOrDefault()
                  ;

            data.IP = ip?.Address?.ToString() ?? "-";

            // preuzmi MAC adresu
            var firstMacAddress = NetworkInterface
                .GetAllNetworkInterfaces()
                .Where(xx => xx != null && xx.OperationalStatus == OperationalStatus.Up && xx.NetworkInterfaceType != NetworkInterfaceType.Loopback && xx.GetPhysicalAddress().GetAddressBytes().Length > 0)
                .Select(nic => nic.GetPhysicalAddress().ToString())
                .FirstOrDefault()
                ;
            data.MAC = firstMacAddress;

            // dohvati operativni sistem
            ManagementObjectSearcher searcherOSName = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
            var OSName = searcherOSName
                .Get()
                .Cast<ManagementObject>()
                .Select(xx => xx.GetPropertyValue("Caption"))
                .FirstOrDefault()
            ;
            data.OS = OSName?.ToString() ?? "Unknown";

            // preuzmi korisnicko ime ulogovanog korisnika
            string ProcessName = "explorer.exe"; // vlasnik ovog procesa je ulogovani korisnik
            string ProcessOwner = null;

            ObjectQuery query = new ObjectQuery("Select * From Win32_Process where Name='" + ProcessName + "'");
            ManagementObjectSearcher searcherUser = new ManagementObjectSearcher(query);
            foreach (ManagementObject mo in searcherUser.Get())
            {
                string[] s = new string[2];
                mo.InvokeMethod("GetOwner", (object[])s);
                ProcessOwner = s[0];
                break;
            }

            data.User = ProcessOwner;

            // preuzimanje otvorenih portova
            List<int> ports = new List<int>();
            IPGlobalProperties ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConnInfoArray = ipGlobalProperties.GetActiveTcpConnections();
            IPEndPoint[] udp = ipGlobalProperties.GetActiveUdpListeners();
            IPEndPoint[] tcp = ipGlobalProperties.GetActiveTcpListeners();
            foreach (IPEndPoint p in tcp)
            {
                ports.Add(p.Port);
            }
            foreach (IPEndPoint p in udp)
            {
                ports.Add(p.Port);
            }
            data.Ports = ports;


            _staticData = data;
        }

        protected override async Task<object> ExecutePolicies()
        {
            return null;
        }

        public override async Task<object> Send()
        {
            // Registration needs a collected snapshot with a non-blank user; otherwise the method
            // returns null without calling the API, for example when no explorer.exe was running.
            if(_data == null || string.IsNullOrWhiteSpace(_data.User))
            {
                return null;
            }
            // The data member is a JSON string built by GetData, not a nested object.
            ApiResult res = ApiClient.Call(new { method = "register_agent", data = GetData() });
            return res;
        }

        /// <summary>
        /// Reads _data without a null check, relying on the check in Send; Collect always sets
        /// Ports, so the loop has a list to iterate.
        /// </summary>
        private string GetData()
        {
            JObject data = new JObject();
            data.Add("identifier", _data.DNSID);
            data.Add("hostname", _data.HostName);
            data.Add("ip", _data.IP);
            data.Add("mac", _data.MAC);
            data.Add("os", _data.OS);
            data.Add("username", _data.User);
            data.Add("external_ip", ExternalIP.Value);

            JArray ports = new JArray();
            foreach (int i in _data.Ports)
            {
                ports.Add(i);
            }
            data.Add("ports", ports);

            return data.ToString();
        }

        public override string ModuleId
        {
            get
            {
                return "device";
            }
        }

        public string GetUserEmail(){
            string email= null;
            return email;
        }

        public string GetUserFirstName(){
            return null;
        }

        public string GetUserLastName(){
            return null;
        }
    }

    /// <summary>
    /// Holds one collection result; Ports may contain the same number more than once.
    /// </summary>
    class DeviceInfoData
    {
        /// <summary>
        /// Identifier read from or generated into dns_id.txt.
        /// </summary>
        public string DNSID { get; set; }

        public string HostName { get; set; }

        public string IP { get; set; }

        public string MAC { get; set; }

        public List<int> Ports { get; set; }

        public string OS { get; set; }

        public string User { get; set; }
    }

    public class DomainInfoData{
        public string DomainName {get; set;}
    }

}
