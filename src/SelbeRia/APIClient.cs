using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SelbeRia
{
    public class APIClient
    {
        private string baseAddress;

        public APIClient(string address)
        {
            this.baseAddress = address;
        }

        public ApiResult Call(object request)
        {
            Logger.Log("ApiClient: calling API: " + baseAddress, true);
            ApiResult res = new ApiResult()
            {
                Result = null,
                Success = false,
                Raw = null
            };
            string resStr = null;
            try
            {
                try
                {
                    ServicePointManager.ServerCertificateValidationCallback =
                               (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                }
                catch (Exception ex)
                {
                    Logger.Log("ApiClient: ApiClient error while set certificate callback:", false);
                    Logger.Log("ApiClient: " + ex.Message, false);
                    Logger.Log("ApiClient: " + ex.StackTrace, false);
                }

                bool secProtSet = false;
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                    secProtSet = true;
                }
                catch { }
                if (!secProtSet)
                {
                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {

                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {

                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {

                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {

                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {
                    throw new Exception("Cannot find security protocol");
                }

                WebClient client = new WebClient();
                client.Encoding = Encoding.UTF8;
                var requestJson = JsonConvert.SerializeObject(request);
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                resStr = client.UploadString(baseAddress, "POST", requestJson);
                JObject jo = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(resStr))
                    {
                        Logger.Log("ApiClient: response:", true);
                        Logger.Log(resStr ?? "", true);
                    }
                    jo = JObject.Parse(resStr);
                }
                catch { }
                if (jo != null && jo.ContainsKey("success") && jo.ContainsKey("result"))
                {
                    res = JsonConvert.DeserializeObject<ApiResult>(resStr);
                    res.Raw = resStr;
                    return res;
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(resStr))
                    {
                        res.Success = false;
                        res.Result = null;
                        res.Raw = resStr;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log("ApiClient", "ApiClient EXCEPTION:", false);
                Logger.Log("ApiClient", ex.Message, false);
                Logger.Log("ApiClient", ex.StackTrace, false);
                res = new ApiResult()
                {
                    Result = null,
                    Success = false,
                    Raw = null
                };
            }
            return res;
        }

        public ApiResult Call(string method, object data, object alerts, string device)
        {
            return Call(new { method, data, alerts, device });
        }

        public byte[] DownloadBytes(string url)
        {
            Logger.Log("ApiClient: calling DownloadBytes: " + url, true);
            byte[] resData = null;
            try
            {
                try
                {
                    ServicePointManager.ServerCertificateValidationCallback =
                               (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                }
                catch (Exception ex)
                {
                    Logger.Log("ApiClient: ApiClient error while set certificate callback:", false);
                    Logger.Log("ApiClient: " + ex.Message, false);
                    Logger.Log("ApiClient: " + ex.StackTrace, false);
                }

                bool secProtSet = false;
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                    secProtSet = true;
                }
                catch { }
                if (!secProtSet)
                {
                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {

                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {

                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {

                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {

                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {
                    throw new Exception("Cannot find security protocol");
                }

                WebClient client = new WebClient();
                client.Encoding = Encoding.UTF8;
                resData = client.DownloadData(url);
                if(resData != null && resData.Length > 0)
                {
                    Logger.Log(string.Format("ApiClient: downloaded {0} bytes", resData.Length), true);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("ApiClient", "DownloadBytes Exception:", false);
                Logger.Log("ApiClient", ex.Message, false);
                Logger.Log("ApiClient", ex.StackTrace, false);
            }
            return resData;
        }

        public string URL => this.baseAddress;

        public string DownloadString(string url)
        {
            Logger.Log("ApiClient: calling DownloadString: " + url, true);
            string resStr = null;
            try
            {
                try
                {
                    ServicePointManager.ServerCertificateValidationCallback =
                               (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                }
                catch (Exception ex)
                {
                    Logger.Log("ApiClient: ApiClient error while set certificate callback:", false);
                    Logger.Log("ApiClient: " + ex.Message, false);
                    Logger.Log("ApiClient: " + ex.StackTrace, false);
                }

                bool secProtSet = false;
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
                    secProtSet = true;
                }
                catch { }
                if (!secProtSet)
                {
                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {

                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {

                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {

                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {

                    try
                    {
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                        secProtSet = true;
                    }
                    catch { }
                }
                if (!secProtSet)
                {
                    throw new Exception("Cannot find security protocol");
                }

                WebClient client = new WebClient();
                client.Encoding = Encoding.UTF8;
                resStr = client.DownloadString(url);
                if (!string.IsNullOrWhiteSpace(resStr))
                {
                    Logger.Log("ApiClient: response:", true);
                    Logger.Log("ApiClient: " + resStr, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Log("ApiClient", "DownloadString Exception:", false);
                Logger.Log("ApiClient", ex.Message, false);
                Logger.Log("ApiClient", ex.StackTrace, false);
            }
            return resStr;
        }
    }

    public class ApiResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("result")]
        public string Result { get; set; }
        [JsonIgnore]
        public string Raw { get; set; }
    }

    public static class ApiResultExt
    {
        public static T GetResult<T>(this ApiResult r) where T : class
        {
            T result = null;
            try
            {
                if (r.Success)
                {
                    if (!string.IsNullOrWhiteSpace(r.Result))
                    {
                        result = JsonConvert.DeserializeObject<T>(r.Result);
                    }
                    else if (!string.IsNullOrWhiteSpace(r.Raw))
                    {
                        if (typeof(T).Name == typeof(JObject).Name)
                        {
                            try
                            {
                                result = JObject.Parse(r.Raw) as T;
                            }
                            catch { }
                        }
                        else
                        {
                            result = JsonConvert.DeserializeObject<T>(r.Raw);
                        }
                    }
                }
            }
            catch (Exception) { }
            return result;
        }
    }
}
