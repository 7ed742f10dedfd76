// Stand-in for SelbeRia's management server (the real one commands many machines and can't be had here).
// dotnet run --project stubs/ApiServer -- [PREFIX] [FOLDER]   (defaults http://127.0.0.1:5080/ and ./apidata)
// Each POSTed JSON request is appended as one line to FOLDER/received.jsonl and printed as one line; the
// answer is {"success": true, "result": TEXT}, TEXT being FOLDER/<method>.json where it exists, else "".
// A GET answers the caller's address, as the external-address service that ExternalIP asks (external_ip_url).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
string folder = Path.GetFullPath(args.Length > 1 ? args[1] : "apidata");
Directory.CreateDirectory(folder);

var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    listener.Stop();
};
Console.WriteLine("ApiServer: listening on " + prefix + ", data in " + folder + " (Ctrl+C stops)");

while (listener.IsListening)
{
    HttpListenerContext ctx;
    try
    {
        ctx = listener.GetContext();
    }
    catch (Exception)
    {
        break;
    }

    string answer = ctx.Request.RemoteEndPoint.Address.ToString();
    if (ctx.Request.HttpMethod == "POST")
    {
        string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
        File.AppendAllText(Path.Combine(folder, "received.jsonl"), body.ReplaceLineEndings(" ") + "\n");
        JsonNode request = null;
        try
        {
            request = JsonNode.Parse(body);
        }
        catch (Exception)
        {
        }
        string method = Path.GetFileName(request?["method"]?.ToString() ?? "");
        JsonNode data = request?["data"];
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {method}: {(data is JsonArray items ? items.Count : data == null ? 0 : 1)} data items");
        string resultPath = Path.Combine(folder, method + ".json");
        string result = method != "" && File.Exists(resultPath) ? File.ReadAllText(resultPath) : "";
        answer = new JsonObject { ["success"] = true, ["result"] = result }.ToJsonString();
    }
    byte[] bytes = Encoding.UTF8.GetBytes(answer);
    ctx.Response.ContentType = ctx.Request.HttpMethod == "POST" ? "application/json" : "text/plain";
    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
    ctx.Response.Close();
}
