// Stand-in for a TrueNAS SCALE / Community box, as TrueNasClient (src/TrueNasClient.cs) speaks to it:
// GET /api/versions, and the WebSocket API in both dialects - DDP at /websocket and JSON-RPC 2.0 at /api/current.
// Login by API key or user+password; system.info, pool.query, disk.query, disk.temperatures, app.query/start/stop,
// system.reboot/shutdown (the connections drop at once), update.status / update.check_available, alert.list and the reporting.realtime feed
// (DDP "sub", or core.subscribe + collection_update). CPU, memory, temperature and uptime come from this machine
// (/proc, /sys); pools, disks, apps, alerts and the offered update are the stand-in's own state, set by the args:
//   key=APIKEY user=NAME pass=PASSWORD version=25.10.1 product=MODEL hostname=NAME update=NEWVERSION
//   pool=NAME:SIZE_GB:USED_GB   disk=NAME:HDD|SSD:MODEL[:TEMP]   app=NAME:RUNNING|STOPPED   alert=LEVEL:TEXT   (repeatable)
//   slow=METHOD (that method answers one second late)
// Without pool= there is one pool "tank" the size of this machine's root file system. Reboot restarts the uptime;
// shutdown stops the stand-in. Listens on 127.0.0.1 only.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>
/// Accept reads each WebSocket message and hands it to Handle, which answers the DDP connect, ping
/// and sub messages itself and passes method calls to Call under one global lock, so the pool,
/// disk, app and alert lists filled from Run's args change one call at a time.
/// </summary>
public static class TrueNas
{
    class Fault : Exception { public readonly string Errname; public Fault(string errname, string reason) : base(reason) { Errname = errname; } }
    class Conn { public WebSocket Ws; public bool Ddp, Auth, Feed; public readonly SemaphoreSlim Send = new SemaphoreSlim(1, 1); }

    static readonly object gate = new object();
    static readonly ConcurrentDictionary<Conn, bool> conns = new ConcurrentDictionary<Conn, bool>();
    static string key = "", user = "", pass = "", version = "25.10.1", product = "", hostname = Environment.MachineName, update, slow;
    static DateTime? bootAt;                 // set by a reboot; until then the uptime is this machine's
    static readonly List<JsonObject> pools = new List<JsonObject>(), disks = new List<JsonObject>(), apps = new List<JsonObject>(), alerts = new List<JsonObject>();
    static int jobs;

    public static Task Run(int port, string[] args)
    {
        foreach (var (k, v, p) in Pairs(args))
        {
            switch (k)
            {
                case "key": key = v; break;
                case "user": user = v; break;
                case "pass": pass = v; break;
                case "version": version = v; break;
                case "product": product = v; break;
                case "hostname": hostname = v; break;
                case "update": update = v; break;
                case "slow": slow = v; break;
                case "pool": pools.Add(Pool(p[0], double.Parse(p[1]) * 1e9, double.Parse(p[2]) * 1e9)); break;
                case "disk": disks.Add(new JsonObject { ["name"] = p[0], ["devname"] = p[0], ["type"] = p[1], ["model"] = p[2], ["temp"] = p.Length > 3 ? double.Parse(p[3]) : null }); break;
                case "app": apps.Add(new JsonObject { ["name"] = p[0], ["id"] = p[0], ["state"] = p[1].ToUpperInvariant() }); break;
                case "alert": alerts.Add(new JsonObject { ["uuid"] = Guid.NewGuid().ToString(), ["level"] = p[0], ["formatted"] = v.Substring(p[0].Length + 1), ["text"] = v.Substring(p[0].Length + 1), ["dismissed"] = false }); break;
            }
        }
        if (pools.Count == 0)
        {
            var root = new DriveInfo("/");
            pools.Add(Pool("tank", root.TotalSize, root.TotalSize - root.AvailableFreeSpace));
        }

        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls("http://127.0.0.1:" + port);
        b.Logging.ClearProviders();
        var app = b.Build();
        app.UseWebSockets();
        app.MapGet("/api/versions", () => Results.Text(new JsonObject { ["truenas_version"] = version }.ToJsonString(), "application/json"));
        app.Map("/websocket", ctx => Accept(ctx, true, app));
        app.Map("/api/current", ctx => Accept(ctx, false, app));
        return app.RunAsync();
    }

    /// <summary>The key=value args, each value also split at ':'.</summary>
    public static IEnumerable<(string, string, string[])> Pairs(string[] args) =>
        args.Where(a => a.Contains('=')).Select(a => (a.Substring(0, a.IndexOf('=')), a.Substring(a.IndexOf('=') + 1), a.Substring(a.IndexOf('=') + 1).Split(':')));

    static JsonObject Pool(string name, double size, double used) =>
        new JsonObject { ["name"] = name, ["status"] = "ONLINE", ["healthy"] = true, ["size"] = size, ["allocated"] = used, ["free"] = size - used };

    static async Task Accept(HttpContext ctx, bool ddp, WebApplication app)
    {
        if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
        var c = new Conn { Ws = await ctx.WebSockets.AcceptWebSocketAsync(), Ddp = ddp };
        conns[c] = true;
        try
        {
            var buf = new byte[65536];
            while (c.Ws.State == WebSocketState.Open)
            {
                var ms = new MemoryStream();
                WebSocketReceiveResult r;
                do { r = await c.Ws.ReceiveAsync(buf, CancellationToken.None); ms.Write(buf, 0, r.Count); } while (!r.EndOfMessage);
                if (r.MessageType == WebSocketMessageType.Close) break;
                JsonObject msg;
                try { msg = JsonNode.Parse(ms.ToArray()) as JsonObject; } catch { continue; }
                if (msg != null) await Handle(c, msg, app);
            }
        }
        catch (WebSocketException) { }
        finally { conns.TryRemove(c, out _); }
    }

    static async Task Handle(Conn c, JsonObject msg, WebApplication app)
    {
        string m = (string)msg["msg"];
        if (c.Ddp && m == "connect") { await Send(c, new JsonObject { ["msg"] = "connected", ["session"] = Guid.NewGuid().ToString("N") }); return; }
        if (c.Ddp && m == "ping") { await Send(c, new JsonObject { ["msg"] = "pong" }); return; }
        if (c.Ddp && m == "sub")
        {
            if (!c.Auth || (string)msg["name"] != "reporting.realtime") { await Send(c, new JsonObject { ["msg"] = "nosub", ["id"] = (string)msg["id"] }); return; }
            await Send(c, new JsonObject { ["msg"] = "ready", ["subs"] = new JsonArray((string)msg["id"]) });
            StartFeed(c);
            return;
        }
        if (c.Ddp && m != "method") return;
        string method = (string)msg["method"];
        JsonNode id = msg["id"]?.DeepClone();
        var prm = msg["params"] as JsonArray ?? new JsonArray();
        JsonObject reply = c.Ddp ? new JsonObject { ["msg"] = "result", ["id"] = id } : new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
        string after = null;
        if (method == slow) await Task.Delay(1000);
        try
        {
            lock (gate) reply["result"] = Call(c, method, prm, out after);
        }
        catch (Fault f)
        {
            reply["error"] = new JsonObject { ["message"] = f.Message, ["data"] = new JsonObject { ["reason"] = f.Message, ["errname"] = f.Errname } };
        }
        if (after == "system.reboot" || after == "system.shutdown")
        {
            // The box goes down at once, before any reply: every connection is closed; a shutdown also stops answering.
            foreach (var o in conns.Keys) try { o.Ws.Abort(); } catch { }
            if (after == "system.shutdown") _ = Task.Delay(200).ContinueWith(_ => app.Lifetime.StopApplication());
        }
        else await Send(c, reply);
        if (after == "core.subscribe") StartFeed(c);
    }

    static JsonNode Call(Conn c, string method, JsonArray prm, out string after)
    {
        after = null;
        string a0 = prm.Count > 0 && prm[0] is JsonValue v0 && v0.TryGetValue(out string s0) ? s0 : null;
        if (method == "auth.login_with_api_key") return c.Auth = key.Length > 0 && a0 == key;
        if (method == "auth.login") return c.Auth = user.Length > 0 && a0 == user && prm.Count > 1 && (string)prm[1] == pass;
        if (!c.Auth) throw new Fault("ENOTAUTHENTICATED", "Not authenticated");
        switch (method)
        {
            case "core.subscribe":
                if (a0 == null || !a0.StartsWith("reporting.realtime")) throw new Fault("ENOENT", "No such event source: " + a0);
                after = method;
                return Guid.NewGuid().ToString();
            case "system.info":
                return new JsonObject { ["system_product"] = product, ["hostname"] = hostname, ["uptime_seconds"] = Uptime(), ["version"] = "TrueNAS-" + version };
            // Each pool carries only name, status, healthy, size, allocated and free, where a real
            // TrueNAS pool.query entry has many more fields, such as its topology.
            case "pool.query": return new JsonArray(pools.Select(p => p.DeepClone()).ToArray());
            case "disk.query": return new JsonArray(disks.Select(d => (JsonNode)new JsonObject { ["name"] = (string)d["name"], ["devname"] = (string)d["devname"], ["model"] = (string)d["model"], ["type"] = (string)d["type"] }).ToArray());
            case "disk.temperatures":
            {
                var names = (prm.Count > 0 ? prm[0] as JsonArray : null)?.Select(n => (string)n).ToList() ?? new List<string>();
                var t = new JsonObject();
                foreach (var d in disks)
                    if (d["temp"] != null && (names.Count == 0 || names.Contains((string)d["name"]))) t[(string)d["name"]] = d["temp"].DeepClone();
                return t;
            }
            case "app.query": return new JsonArray(apps.Select(x => x.DeepClone()).ToArray());
            case "app.start":
            case "app.stop":
            {
                var x = apps.FirstOrDefault(p => (string)p["id"] == a0) ?? throw new Fault("ENOENT", "App " + a0 + " does not exist");
                x["state"] = method == "app.start" ? "RUNNING" : "STOPPED";
                return ++jobs;
            }
            case "system.reboot":
            case "system.shutdown":
                Console.WriteLine(method + " " + prm.ToJsonString());
                if (method == "system.reboot") bootAt = DateTime.UtcNow;
                after = method;
                return null;
            case "update.status":
                return new JsonObject { ["status"] = new JsonObject {
                    ["current_version"] = new JsonObject { ["version"] = version },
                    ["new_version"] = update == null ? null : new JsonObject { ["version"] = update } } };
            case "update.check_available":
                return new JsonObject { ["status"] = update == null ? "UNAVAILABLE" : "AVAILABLE", ["version"] = update };
            case "alert.list": return new JsonArray(alerts.Select(x => x.DeepClone()).ToArray());
        }
        // Every method not named in the switch gets ENOMETHOD here, including methods a real
        // TrueNAS answers.
        throw new Fault("ENOMETHOD", "Method " + method + " does not exist");
    }

    // Realtime reporting: a full frame at once, then every two seconds while the connection is open.
    static void StartFeed(Conn c)
    {
        if (c.Feed) return;
        c.Feed = true;
        _ = Task.Run(async () =>
        {
            long[] prev = CpuTimes();
            await Task.Delay(200);
            for (bool first = true; c.Ws.State == WebSocketState.Open; first = false)
            {
                long[] now = CpuTimes();
                double cpu = CpuPercent(prev, now); prev = now;
                long[] mem = Memory();
                // A frame holds only CPU and memory readings, where the real reporting.realtime
                // feed also reports other sources, such as network interfaces.
                var cpuObj = new JsonObject { ["cpu"] = new JsonObject { ["usage"] = cpu, ["temp"] = CpuTemp() } };
                JsonObject fields;
                if (c.Ddp)
                {
                    cpuObj["average"] = new JsonObject { ["usage"] = cpu };
                    fields = new JsonObject { ["cpu"] = cpuObj, ["virtual_memory"] = new JsonObject { ["total"] = mem[0], ["available"] = mem[1] } };
                }
                else fields = new JsonObject { ["cpu"] = cpuObj, ["memory"] = new JsonObject { ["physical_memory_total"] = mem[0], ["physical_memory_available"] = mem[1] } };
                var frame = new JsonObject { ["msg"] = first ? "added" : "changed", ["collection"] = "reporting.realtime", ["fields"] = fields };
                try
                {
                    await Send(c, c.Ddp ? frame : new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "collection_update", ["params"] = frame });
                }
                catch { return; }
                await Task.Delay(2000);
            }
        });
    }

    static async Task Send(Conn c, JsonObject o)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(o.ToJsonString());
        await c.Send.WaitAsync();
        try { await c.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { c.Send.Release(); }
    }

    static double Uptime() => bootAt.HasValue ? Math.Round((DateTime.UtcNow - bootAt.Value).TotalSeconds) : ProcUptime();

    // ---- this machine: also used by the other stand-ins ----

    public static double ProcUptime() =>
        double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The aggregate line of /proc/stat: the jiffies of each kind (user, nice, system, idle, iowait, …).</summary>
    public static long[] CpuTicks() => File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).ToArray();

    /// <summary>The aggregate line of /proc/stat: [busy, total] jiffies.</summary>
    public static long[] CpuTimes()
    {
        long[] f = CpuTicks();
        long idle = f[3] + (f.Length > 4 ? f[4] : 0);
        return new[] { f.Sum() - idle, f.Sum() };
    }

    public static double CpuPercent(long[] a, long[] b) =>
        b[1] > a[1] ? Math.Round(100.0 * (b[0] - a[0]) / (b[1] - a[1]), 1) : 0;

    /// <summary>/proc/meminfo: each field in kB.</summary>
    public static Dictionary<string, long> MemInfo() => File.ReadAllLines("/proc/meminfo").Select(l => l.Split(':'))
        .Where(a => a.Length == 2).ToDictionary(a => a[0], a => long.Parse(a[1].Trim().Split(' ')[0]));

    /// <summary>[total, available] bytes from /proc/meminfo.</summary>
    public static long[] Memory()
    {
        var kb = MemInfo();
        return new[] { kb["MemTotal"] * 1024, kb["MemAvailable"] * 1024 };
    }

    /// <summary>The first thermal zone in °C, or null where the machine has none.</summary>
    public static double? CpuTemp()
    {
        string f = "/sys/class/thermal/thermal_zone0/temp";
        try { return File.Exists(f) ? Math.Round(double.Parse(File.ReadAllText(f).Trim()) / 1000, 1) : null; } catch { return null; }
    }
}
