using System;
using System.Linq;
using System.Management;

namespace SelbeRia.AppValidation
{
    public class DNSCache
    {
        public static DNSCache Instance { get; } = new DNSCache();

        /// <summary>
        /// The name that the Windows DNS client cache holds for an address (port stripped), or null.
        /// </summary>
        public String FindURL(String address)
        {
            try
            {
                String ip = address.Trim();
                if (ip.StartsWith("["))
                {
                    ip = ip.Substring(1, ip.IndexOf(']') - 1);
                }
                else if (ip.IndexOf(':') >= 0 && ip.IndexOf(':') == ip.LastIndexOf(':'))
                {
                    ip = ip.Substring(0, ip.IndexOf(':'));
                }
                ManagementScope scope = new ManagementScope(@"\\.\root\StandardCimv2");
                ObjectQuery query = new ObjectQuery("SELECT * FROM MSFT_DNSClientCache WHERE Data = '" + ip.Replace("'", "\\'") + "'");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    return searcher.Get().Cast<ManagementObject>().Select(x => x["Entry"]?.ToString()).FirstOrDefault(x => x != null);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("app_validation", ex.Message, true);
                return null;
            }
        }
    }
}
