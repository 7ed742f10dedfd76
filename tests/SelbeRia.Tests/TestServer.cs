using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelbeRia.Tests
{
    /// <summary>A management server for the tests: records each POSTed JSON body and answers the result set for its method; a GET answers the caller's address.</summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly ConcurrentQueue<JObject> Received = new ConcurrentQueue<JObject>();
        public readonly Dictionary<string, string> Results = new Dictionary<string, string>();
        /// <summary>When set, every POST is answered success: false, as a server that rejects the data.</summary>
        public bool Rejects;
        public string Url { get; }

        public TestServer()
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); } catch { return; }
                string text = ctx.Request.RemoteEndPoint.Address.ToString();
                if (ctx.Request.HttpMethod == "POST")
                {
                    var body = JObject.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                    Received.Enqueue(body);
                    Results.TryGetValue(body.Value<string>("method") ?? "", out string result);
                    text = new JObject { ["success"] = !Rejects, ["result"] = result ?? "" }.ToString();
                }
                byte[] answer = Encoding.UTF8.GetBytes(text);
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
        }

        public List<JObject> Calls(string method) => Received.Where(x => x.Value<string>("method") == method).ToList();

        /// <summary>Waits until a call of this method (that matches, where a match is given) has arrived, or fails.</summary>
        public JObject WaitFor(string method, Func<JObject, bool> match = null, Action poll = null, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                poll?.Invoke();
                var call = Calls(method).FirstOrDefault(match ?? (x => true));
                if (call != null) return call;
                Thread.Sleep(100);
            }
            throw new Xunit.Sdk.XunitException("no matching " + method + " arrived; got: " + string.Join(", ", Received.Select(x => x.Value<string>("method"))));
        }

        /// <summary>True when a call's data holds an item with these values.</summary>
        public static bool HasItem(JObject call, object values)
        {
            JObject wanted = JObject.FromObject(values);
            return call["data"] is JArray data && data.OfType<JObject>().Any(item => wanted.Properties().All(p => JToken.DeepEquals(item[p.Name], p.Value)));
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>A fresh program folder (FsHelper) and Scheduler.Instance, as Program and the Scheduler set them.</summary>
    public static class Agent
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "selberia-test-" + Guid.NewGuid().ToString("N"));
            FsHelper.Dir = dir;
            FsHelper.DataDir = Directory.CreateDirectory(Path.Combine(dir, "data")).FullName;
            FsHelper.LogsDir = Directory.CreateDirectory(Path.Combine(dir, "logs")).FullName;
            new Scheduler(new AutoResetEvent(false), false);
            Scheduler.ExternalIPUrl = "http://127.0.0.1:" + TestServer.FreePort() + "/";
            return dir;
        }

        /// <summary>Writes the WMI stand-in's repository and points WMI_REPOSITORY at it.</summary>
        public static void Wmi(string dir, string json)
        {
            string path = Path.Combine(dir, "wmi.json");
            File.WriteAllText(path, json);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", path);
        }

        /// <summary>A DMTF date (UTC) as WMI gives it.</summary>
        public static string Dmtf(DateTime time) => time.ToUniversalTime().ToString("yyyyMMddHHmmss") + ".000000+000";
    }
}
