// Stand-in for the two web services that can't be had here: the MMS service
// (/comm/services/MMS.asmx/), the licence server, which refuses every unit a membership, and the
// shot-counter service (/api4/device/session/), on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace ServicesStandIn;
public class ServicesServer : IDisposable
{
    public const string MmsPath = "/comm/services/MMS.asmx/", ShotCounterPath = "/api4/device/session/";
    const StringComparison IC = StringComparison.OrdinalIgnoreCase;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly string[] Columns = { "esn", "deviceShotCount", "deviceShotCountDate", "clientShotCount", "clientshotCountDate", "clientDate", "clientUuid" };

    class MmsError : Exception { public MmsError(string m) : base(m) { } }

    readonly Dictionary<string, string> _tokens = new Dictionary<string, string>(); // token -> serial
    readonly Dictionary<string, string[]> _shots = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
    readonly object _lock = new object();
    HttpListener _listener;

    public int Port { get; private set; }
    public string BaseUrl => "http://127.0.0.1:" + Port + "/";
    public string MmsBaseUrl => "http://127.0.0.1:" + Port + MmsPath;
    public string ShotCounterBaseUrl => "http://127.0.0.1:" + Port + ShotCounterPath;

    // Binds http://127.0.0.1:{port}/ (port 0: a free one) and serves until Stop.
    public void Start(int port = 0)
    {
        if (port == 0) // a free port, for in-process use
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        _listener = new HttpListener();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        HttpListener listener = _listener;
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Stop() { _listener?.Close(); _listener = null; }

    public void Dispose() => Stop();

    void Handle(HttpListenerContext ctx)
    {
        int status = 200;
        string type = "text/xml; charset=utf-8", body, raw = ctx.Request.RawUrl ?? "/";
        int q = raw.IndexOf('?');
        string path = q < 0 ? raw : raw.Substring(0, q);
        var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (q >= 0)
            foreach (string pair in raw.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                args[WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
        try
        {
            if (path.StartsWith(MmsPath, IC))
                body = Mms(path.Substring(MmsPath.Length), args);
            else if (path.StartsWith(ShotCounterPath, IC))
            {
                type = "application/json; charset=utf-8";
                body = ShotCounter(path.Substring(ShotCounterPath.Length), args);
            }
            else { status = 404; type = "text/plain"; body = "Not found: " + path; }
        }
        catch (MmsError e) // like an ASMX fault: HTTP 500 and no base64Binary, so GetToken/GetResult fail
        {
            status = 500;
            body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Error><Message>" + SecurityElement.Escape(e.Message) + "</Message></Error>";
        }
        catch (Exception e) { status = 500; type = "text/plain"; body = "Server error: " + e.Message; }
        Console.WriteLine(status + " " + raw);
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        try
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (Exception) { } // client went away
    }

    static string Arg(Dictionary<string, string> args, string name) =>
        args.TryGetValue(name, out string v) ? v : throw new MmsError("Missing parameter: " + name + ".");

    // base64Binary under the root, holding base64 of the UTF-8 inner document.
    static string Reply(string innerXml, bool withBom) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><MMSResponse><base64Binary>" +
        Convert.ToBase64String(Encoding.UTF8.GetBytes((withBom ? "\uFEFF" : "") + innerXml)) + "</base64Binary></MMSResponse>";

    // The licence server's stand-in: every unit gets a transaction, none gets a membership.
    string Mms(string call, Dictionary<string, string> args)
    {
        if (call.Equals("StartMobileTransaction", IC))
        {
            string esn = Arg(args, "esn").Trim();
            string token = Guid.NewGuid().ToString("N");
            lock (_lock)
            {
                _tokens[token] = esn;
            }
            return Reply("<TransactionInfo><Token>" + token + "</Token></TransactionInfo>", true);
        }
        if (call.Equals("GetDalviRelData", IC))
        {
            string token = Arg(args, "SecurityToken");
            string esn;
            lock (_lock)
            {
                if (!_tokens.TryGetValue(token, out esn))
                {
                    throw new MmsError("Unknown or ended security token.");
                }
            }
            // No MembershipInfo: the unit holds no membership.
            return Reply("<DalviRelData><Message>No membership for unit " + SecurityElement.Escape(esn) + ".</Message></DalviRelData>", false);
        }
        if (call.Equals("StopMobileTransaction", IC))
        {
            string token = Arg(args, "SecurityToken");
            lock (_lock)
                if (!_tokens.Remove(token)) throw new MmsError("Unknown or ended security token.");
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><boolean>true</boolean>";
        }
        throw new MmsError("Unknown method: " + call);
    }

    static string Json(string code, string status, object data, string message) => JsonSerializer.Serialize(new { code, status, data, message });
    static string Err(string code, string message) => Json(code, "error", null, message);

    string ShotCounter(string call, Dictionary<string, string> args)
    {
        string esn, text;
        if (!args.ContainsKey("dev")) return Err("1", "Missing dev key");
        if (call.Equals("get_shot_count.php", IC))
        {
            if (!args.TryGetValue("esn", out esn) || esn.Trim() == "") return Err("2", "Missing esn");
            var rows = new List<string[]>();
            lock (_lock)
                if (_shots.TryGetValue(esn.Trim(), out string[] row)) rows.Add(row);
            return Json("0", "success", new { data = new { COLUMNS = Columns, DATA = rows } }, null);
        }
        if (!call.Equals("add_shot_count.php", IC)) return Err("6", "Unknown request " + call);
        if (!args.TryGetValue("data", out text) || text == "") return Err("3", "Missing data");
        JsonObject rec;
        try { rec = JsonNode.Parse(text, new JsonNodeOptions { PropertyNameCaseInsensitive = true })?["data"] as JsonObject; }
        catch (Exception) { return Err("4", "data is not JSON"); }
        if (rec == null) return Err("4", "data holds no {\"data\":{...}} object");
        var vals = new string[Columns.Length];
        for (int i = 0; i < Columns.Length; i++)
        {
            var v = rec[Columns[i]] as JsonValue;
            vals[i] = v == null ? null : v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
            if (vals[i] == null && i < 6) return Err("5", "Missing or bad field " + Columns[i]);
        }
        vals[0] = vals[0].Trim();
        vals[6] ??= "";
        if (vals[0] == "") return Err("5", "Empty esn");
        foreach (int i in new[] { 1, 3 })
            if (!short.TryParse(vals[i], NumberStyles.None, Inv, out _)) return Err("5", Columns[i] + " is not a count 0..32767");
        foreach (int i in new[] { 2, 4, 5 })
            if (!DateTime.TryParse(vals[i], out _) && !DateTime.TryParse(vals[i], Inv, DateTimeStyles.None, out _))
                return Err("5", Columns[i] + " is not a date");
        lock (_lock) _shots[vals[0]] = vals;
        return Json("0", "success", new { }, null);
    }
}
