// Stand-in for the maker's game server (GamingCloud API, not available here): an in-memory HTTP server on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Form = System.Collections.Generic.Dictionary<string, string>;

public class GameServer : IDisposable
{
    private class ApiError : Exception
    {
        public readonly int Code;
        public ApiError(int code, string message) : base(message) { Code = code; }
    }

    private class Member { public int Id; public string Password, Token; }

    private static readonly JsonSerializerOptions Relaxed = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly string[] Environments = { "local", "stage", "production" };
    private static readonly string[] AppFields = { "name", "slug", "orgSlug", "iosAppId", "androidAppId", "versionNumber", "buildNumber", "icon_url" };
    private readonly string assets;
    private readonly object gate = new object();
    private readonly Dictionary<string, Member> members = new Dictionary<string, Member>();
    private readonly Dictionary<string, JsonObject> orgs = new Dictionary<string, JsonObject>(), apps = new Dictionary<string, JsonObject>();
    private readonly Dictionary<string, JsonNode> achievements = new Dictionary<string, JsonNode>();
    private readonly Dictionary<string, long> owned = new Dictionary<string, long>();
    private readonly Dictionary<string, (string Token, JsonNode Prize)> actionTokens = new Dictionary<string, (string, JsonNode)>();
    private readonly Dictionary<string, string> activated = new Dictionary<string, string>();
    private readonly Dictionary<string, GameServer> stores = new Dictionary<string, GameServer>();
    private HttpListener listener;
    private int nextMemberId = 1;

    public int Port { get; private set; }

    public GameServer(int port, string assetsDir)
    {
        assets = Path.GetFullPath(assetsDir ?? ".");
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        // It knows the application that its assets ship, as it knows their catalogues.
        var known = Path.Combine(assets, "application.json");
        if (!File.Exists(known)) return;
        foreach (var app in JsonNode.Parse(File.ReadAllText(known)).AsArray().OfType<JsonObject>())
        {
            apps[(string)app["slug"]] = app;
            Org((string)app["orgSlug"]);
        }
    }

    public void Start()
    {
        var l = listener = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        l.Start();
        new Thread(() =>
        {
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = l.GetContext(); } catch { break; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        var l = listener;
        listener = null;
        try { l?.Close(); } catch (ObjectDisposedException) { }
    }

    public void Dispose() { Stop(); }

    private void Handle(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
        int code = 200;
        JsonObject body;
        try
        {
            var get = ctx.Request.HttpMethod == "GET";
            if (get && path.StartsWith("/files/"))
            {
                var full = Path.GetFullPath(Path.Combine(assets, Uri.UnescapeDataString(path.Substring(7))));
                if (!full.StartsWith(assets + Path.DirectorySeparatorChar) || !File.Exists(full)) throw new ApiError(404, "File not found " + path);
                Send(ctx, 200, "application/octet-stream", File.ReadAllBytes(full));
                return;
            }
            if (get && path != "") throw new ApiError(404, "Unknown route " + path);
            var f = get ? null : ReadForm(ctx.Request);
            lock (gate)
            {
                // Each environment (first path segment, as the settings' server URLs give it) has its own store.
                var store = this;
                var env = path.Split('/').ElementAtOrDefault(1);
                if (!get && env != null && Environments.Contains(env))
                {
                    if (!stores.TryGetValue(env, out store)) store = stores[env] = new GameServer(Port, assets);
                    path = path.Substring(env.Length + 1);
                }
                body = new JsonObject { ["data"] = get ? new JsonObject { ["status"] = "ok" } : store.Route(path, f) };
            }
        }
        catch (Exception e)
        {
            var apiError = e as ApiError ?? new ApiError(400, e.Message);
            // An API error is an answer ({"error"} in the body); only an unknown route or file is an HTTP error.
            code = apiError.Code == 404 ? 404 : 200;
            body = new JsonObject { ["error"] = new JsonObject { ["message"] = apiError.Message } };
        }
        Send(ctx, code, "application/json", Encoding.UTF8.GetBytes(body.ToJsonString(Relaxed)));
    }

    private static void Send(HttpListenerContext ctx, int code, string type, byte[] bytes)
    {
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = type;
        try { ctx.Response.Close(bytes, false); } catch (Exception) { }
    }

    // Form fields from application/x-www-form-urlencoded or multipart/form-data (file parts are skipped).
    private static Form ReadForm(HttpListenerRequest req)
    {
        var f = new Form();
        var ms = new MemoryStream();
        req.InputStream.CopyTo(ms);
        var type = req.ContentType ?? "";
        int b = type.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
        if (type.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) && b >= 0)
        {
            var boundary = "--" + type.Substring(b + 9).Split(';')[0].Trim('"', ' ');
            foreach (var part in Encoding.Latin1.GetString(ms.ToArray()).Split(boundary))
            {
                int split = part.IndexOf("\r\n\r\n");
                if (split < 0) continue;
                var head = part.Substring(0, split).Split(';', '\n').Select(p => p.Trim()).ToList();
                var name = head.FirstOrDefault(p => p.StartsWith("name="));
                if (name == null || head.Any(p => p.StartsWith("filename="))) continue;
                var value = part.Substring(split + 4);
                if (value.EndsWith("\r\n")) value = value.Substring(0, value.Length - 2);
                f[name.Substring(5).Trim('"')] = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(value));
            }
        }
        else
        {
            foreach (var pair in Encoding.UTF8.GetString(ms.ToArray()).Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split('=', 2);
                f[WebUtility.UrlDecode(kv[0])] = kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "";
            }
        }
        return f;
    }

    // A field as JSON: object/array/number/true/false when it parses as such, else a plain string (null when absent).
    private static JsonNode Json(Form f, string key)
    {
        if (!f.TryGetValue(key, out var s)) return null;
        try
        {
            var n = JsonNode.Parse(s);
            if (n is JsonObject || n is JsonArray || n.GetValueKind() is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False) return n;
        }
        catch (Exception) { }
        return JsonValue.Create(s);
    }

    private static string Str(Form f, string key) { return f.TryGetValue(key, out var s) ? s : null; }

    private static string Need(Form f, string key)
    {
        return string.IsNullOrEmpty(Str(f, key)) ? throw new ApiError(400, "Missing field " + key) : f[key];
    }

    private static double Num(JsonNode n)
    {
        return n is JsonValue && double.TryParse(n.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    private static JsonObject Profile(string device) { return new JsonObject { ["id"] = device }; }

    // Adds a quantity of a product to what the device owns; gives the product with its owned quantity.
    private JsonObject Unlock(string device, string category, string product, long quantity)
    {
        var key = device + "\n" + category + "\n" + product;
        owned.TryGetValue(key, out var total);
        owned[key] = total += quantity;
        return new JsonObject { ["id"] = product, ["quantity"] = total };
    }

    // The thresholds of the achievement in the catalogue that a value going from old to now crosses.
    private List<JsonNode> Crossed(string key, double old, double now)
    {
        var thresholds = Catalogue("achievements_catalogue.json")?["achievements"]?[key]?["thresholds"] as JsonArray ?? new JsonArray();
        return thresholds.Where(t => old < Num(t?["value"]) && Num(t?["value"]) <= now).ToList();
    }

    // The prizes, now owned by the device.
    private JsonArray Prizes(string device, IEnumerable<JsonNode> prizes)
    {
        return new JsonArray(prizes.OfType<JsonObject>().Select(p => Unlock(device,
            (string)p["category"], (string)p["product"], p["quantity"] == null ? 1 : (long)Num(p["quantity"]))).ToArray());
    }

    private JsonObject Claimed(string device, JsonObject achieved, IEnumerable<JsonNode> thresholds)
    {
        return new JsonObject { ["achievements"] = achieved, ["products"] = Prizes(device, thresholds.Select(t => t["prize"])), ["profile"] = Profile(device) };
    }

    private JsonNode Route(string path, Form f)
    {
        var device = Str(f, "deviceId") ?? "";
        switch (path)
        {
            case "/admin/member/create":
            {
                var mail = Need(f, "mail");
                if (members.ContainsKey(mail)) throw new ApiError(400, "Member already exists");
                var m = members[mail] = new Member { Id = nextMemberId++, Password = Str(f, "password"), Token = Guid.NewGuid().ToString() };
                return new JsonObject { ["id"] = m.Id, ["token"] = m.Token };
            }
            case "/admin/member/login":
            {
                if (!members.TryGetValue(Str(f, "mail") ?? "", out var m) || m.Password != Str(f, "password")) throw new ApiError(401, "Invalid credentials");
                m.Token = Guid.NewGuid().ToString();
                return new JsonObject { ["id"] = m.Id, ["token"] = m.Token };
            }
            case "/admin/member/get/applications":
            {
                var memberships = new JsonObject();
                foreach (var o in orgs)
                {
                    var org = (JsonObject)o.Value.DeepClone();
                    org["applications"] = new JsonArray(apps.Values.Where(a => (string)a["orgSlug"] == o.Key).Select(a => a.DeepClone()).ToArray());
                    memberships[o.Key] = org;
                }
                return new JsonObject { ["memberships"] = memberships };
            }
            case "/application/get":
            case "/admin/application/get":
                return new JsonObject { ["application"] = App(Str(f, "appSlug")).DeepClone() };
            case "/admin/application/update":
            {
                var app = App(Str(f, "slug") ?? Str(f, "appSlug"));
                foreach (var k in AppFields.Append("modules").Where(k => k != "slug" && f.ContainsKey(k))) app[k] = Json(f, k);
                Org((string)app["orgSlug"]);
                return new JsonObject { ["application"] = app.DeepClone() };
            }
            case "/admin/application/create":
            {
                var name = Need(f, "name");
                var slug = Str(f, "appSlug");
                if (string.IsNullOrEmpty(slug)) slug = name.ToLowerInvariant().Replace(' ', '-');
                if (apps.ContainsKey(slug)) throw new ApiError(400, "Application already exists");
                var app = apps[slug] = new JsonObject { ["name"] = name, ["slug"] = slug, ["orgSlug"] = Need(f, "orgSlug") };
                Org((string)app["orgSlug"]);
                return new JsonObject { ["appSlug"] = slug };
            }
            case "/achievements/send":
            case "/achievements/send/claim":
            {
                var key = Need(f, "key");
                var value = Json(f, "value");
                achievements.TryGetValue(device + "\n" + key, out var old);
                if (path == "/achievements/send" && string.Equals(Str(f, "increment"), "true", StringComparison.OrdinalIgnoreCase))
                {
                    var sum = Num(old) + Num(value);
                    value = sum == Math.Floor(sum) ? JsonValue.Create((long)sum) : JsonValue.Create(sum);
                }
                var crossed = Crossed(key, Num(old), Num(value));
                achievements[device + "\n" + key] = value;
                var sent = new JsonObject { [key] = value?.DeepClone() };
                if (path != "/achievements/send") return Claimed(device, sent, crossed);
                // One token per crossed threshold, claimed later with /achievements/claim.
                var tokens = new JsonArray();
                foreach (var threshold in crossed)
                {
                    var id = key + "/" + Num(threshold["value"]).ToString(CultureInfo.InvariantCulture);
                    var token = Guid.NewGuid().ToString();
                    actionTokens[device + "\n" + id] = (token, threshold["prize"]);
                    tokens.Add(new JsonObject { ["action_id"] = id, ["action_token"] = token, ["data"] = new JsonObject { ["threshold"] = threshold["value"].DeepClone() } });
                }
                return new JsonObject { ["achievements"] = sent, ["action_tokens"] = tokens };
            }
            case "/achievements/send/multiple":
            case "/achievements/send/claim/multiple":
            {
                if (!(Json(f, "data") is JsonObject data)) throw new ApiError(400, "Field data must be a JSON object");
                var crossed = new List<JsonNode>();
                foreach (var kv in data)
                {
                    achievements.TryGetValue(device + "\n" + kv.Key, out var old);
                    crossed.AddRange(Crossed(kv.Key, Num(old), Num(kv.Value)));
                    achievements[device + "\n" + kv.Key] = kv.Value?.DeepClone();
                }
                return path.Contains("claim") ? Claimed(device, data, crossed) : new JsonObject { ["achievements"] = data };
            }
            case "/achievements/claim":
            {
                var id = device + "\n" + Str(f, "action_id");
                if (!actionTokens.TryGetValue(id, out var held) || held.Token != Str(f, "action_token")) throw new ApiError(400, "Unknown or used action token");
                actionTokens.Remove(id);
                return new JsonObject { ["products"] = Prizes(device, new[] { held.Prize }), ["profile"] = Profile(device) };
            }
            case "/signed/ads/reward/video/create":
                return new JsonObject { ["action_token"] = new JsonObject { ["action_id"] = Json(f, "action_id"), ["action_token"] = Guid.NewGuid().ToString() } };
            case "/shop/catalogue/get":
                return new JsonObject { ["catalogue"] = Catalogue("shop_catalogue.json") };
            case "/achievements/catalogue/get":
                return new JsonObject { ["catalogue"] = Catalogue("achievements_catalogue.json") };
            case "/shop/product/unlock":
                return new JsonObject { ["product"] = Unlock(device, Str(f, "categoryId"), Need(f, "productId"), f.ContainsKey("quantity") ? (long)Num(Json(f, "quantity")) : 1) };
            case "/shop/product/activate":
                activated[device + "\n" + Str(f, "categoryId")] = Need(f, "productId");
                return new JsonObject { ["product"] = new JsonObject { ["id"] = Json(f, "productId"), ["activated"] = true } };
            case "/profile/get":
                return new JsonObject { ["profile"] = Profile(device) };
        }
        throw new ApiError(404, "Unknown route " + path);
    }

    private JsonObject App(string slug)
    {
        return slug != null && apps.TryGetValue(slug, out var app) ? app : throw new ApiError(400, "Application not found");
    }

    private void Org(string slug)
    {
        if (!string.IsNullOrEmpty(slug) && !orgs.ContainsKey(slug)) orgs[slug] = new JsonObject { ["name"] = slug, ["slug"] = slug, ["icon_url"] = "" };
    }

    private JsonNode Catalogue(string file)
    {
        var full = Path.Combine(assets, file);
        if (!File.Exists(full)) throw new ApiError(400, "Catalogue not found");
        var n = JsonNode.Parse(File.ReadAllText(full));
        return n is JsonArray a ? a[0]?.DeepClone() : n;
    }
}
