// Stand-in for a Synology DSM box, as DsmClient (src/DsmClient*.cs) and QuickConnect
// (src/QuickConnect.cs) speak to it: the Web API under /webapi/*.cgi (query.cgi discovery, SYNO.API.Auth with
// 2FA and device tokens, and every SYNO.* api the client calls; see DsmApps.cs), FileStation downloads and share
// links (/sharing/ID), the QuickConnect directory (POST /Serv.php, get_server_info and request_tunnel answering
// this stand-in's own loopback address), /webman/pingpong.cgi and an RSS feed of its files (/feed.xml, the one
// RSS site when no rss= is given). It serves http on PORT and https on a second
// port with a self-signed certificate made anew at each start (so a restart changes the certificate).
// CPU, memory, uptime, temperature and disks come from this machine (/proc, /sys); the volume is the file system
// of the data folder, its used bytes what the folder holds; shares are the folder's subfolders. Sessions, device
// tokens, downloads, uploads, links, jobs, containers, packages and settings are the stand-in's own state.
// Args after PORT (key=value):
//   https=PORT2 user=NAME pass=PASSWORD   otp=CODE (2FA on)   qc=QUICKCONNECT_ID   data=DIR (default: a new temp folder)
//   admin=no (the account is not an administrator: 105 for admin apis)   ttl=SECONDS (sessions expire when idle so long)
//   model=NAME hostname=NAME version="DSM 7.2.1-69057" update=NEWVERSION   runtime=SECONDS (backup run, default 3)
//   queue=SECONDS (an http(s) task waits so long before it downloads, default 0)   down=SECONDS (a reboot's downtime, default 30)
//   without=API_PREFIX (that app is not installed)   share=NAME (default home,downloads)   snapshot=SHARE
//   hyper=NAME   abb=HOST   container=NAME:IMAGE:running|stopped[:PORT]   package=ID:VERSION[:NEWVERSION]   rss=URL (on this machine)
//   disk=ID:MODEL:TEMP[:ssd] (instead of this machine's disks)   fail=NAME (that hyper/abb job's runs end failed)
//   (the last ten repeatable). Listens on 127.0.0.1 only.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

public static partial class Dsm
{
    class Fail : Exception { public readonly int Code; public Fail(int code) : base("DSM error " + code) { Code = code; } }
    class Session { public int No; public string Sid, Ip, Type; public DateTime Since, Last; }

    static readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    static string user = "", pass = "", otp, qc, dataDir, model = "DS-StandIn", hostname = Environment.MachineName,
        version = "DSM 7.2.1-69057", update;
    static bool admin = true;
    static int ttl, httpPort, httpsPort, runtime = 3, queue, sessionNo, down = 30;
    static DateTime? bootAt;
    static bool rebooting;
    static readonly List<string> without = new List<string>();
    static readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
    static readonly HashSet<string> deviceTokens = new HashSet<string>();
    static readonly Dictionary<string, int> failures = new Dictionary<string, int>();
    static readonly List<(DateTime Time, string Text)> connLog = new List<(DateTime, string)>();
    static WebApplication app;

    // Api name -> (minVersion, maxVersion); all live in entry.cgi, SYNO.API.Info in query.cgi.
    static readonly Dictionary<string, (int Min, int Max)> Apis = new Dictionary<string, (int, int)>
    {
        ["SYNO.API.Info"] = (1, 1), ["SYNO.API.Auth"] = (1, 7), ["SYNO.DSM.Info"] = (1, 2),
        ["SYNO.Core.System"] = (1, 3), ["SYNO.Core.System.Utilization"] = (1, 1), ["SYNO.Storage.CGI.Storage"] = (1, 1),
        ["SYNO.Core.Share"] = (1, 1), ["SYNO.Core.Share.Snapshot"] = (1, 1), ["SYNO.Core.Upgrade.Server"] = (1, 4),
        ["SYNO.Core.Package"] = (1, 2), ["SYNO.Core.Package.Server"] = (1, 2), ["SYNO.Core.Package.Installation"] = (1, 1),
        ["SYNO.Core.CurrentConnection"] = (1, 1), ["SYNO.Core.SyslogClient.Log"] = (1, 1), ["SYNO.Core.Security.AutoBlock.Rules"] = (1, 1),
        ["SYNO.Core.ExternalDevice.UPS"] = (1, 1), ["SYNO.Core.Hardware.FanSpeed"] = (1, 1), ["SYNO.Core.Hardware.Led.Brightness"] = (1, 1),
        ["SYNO.Core.Hardware.BeepControl"] = (1, 1),
        ["SYNO.FileStation.List"] = (1, 2), ["SYNO.FileStation.Upload"] = (2, 3), ["SYNO.FileStation.Download"] = (1, 2),
        ["SYNO.FileStation.Delete"] = (1, 2), ["SYNO.FileStation.Sharing"] = (1, 3),
        ["SYNO.DownloadStation.Task"] = (1, 3), ["SYNO.DownloadStation.Statistic"] = (1, 1), ["SYNO.DownloadStation.Info"] = (1, 2),
        ["SYNO.DownloadStation.RSS.Site"] = (1, 1), ["SYNO.DownloadStation.RSS.Feed"] = (1, 1),
        ["SYNO.DownloadStation2.Task"] = (1, 2), ["SYNO.DownloadStation2.Task.List"] = (1, 2), ["SYNO.DownloadStation2.Task.List.Polling"] = (1, 2),
        ["SYNO.Backup.Task"] = (1, 1), ["SYNO.ActiveBackup.Task"] = (1, 1),
        ["SYNO.Docker.Container"] = (1, 1), ["SYNO.Docker.Container.Resource"] = (1, 1),
    };
    // What an account outside the administrators group may use.
    static readonly string[] UserApis = { "SYNO.API.", "SYNO.DownloadStation", "SYNO.FileStation.", "SYNO.Core.Share" };

    public static async Task Run(int port, string[] args)
    {
        httpPort = port;
        var shares = new List<string>();
        foreach (string arg in args.Where(x => x.Contains('=')))
        {
            string k = arg.Substring(0, arg.IndexOf('=')), v = arg.Substring(arg.IndexOf('=') + 1);
            switch (k)
            {
                case "https": httpsPort = int.Parse(v); break;
                case "user": user = v; break;
                case "pass": pass = v; break;
                case "otp": otp = v; break;
                case "qc": qc = v; break;
                case "data": dataDir = v; break;
                case "admin": admin = v != "no"; break;
                case "ttl": ttl = int.Parse(v); break;
                case "model": model = v; break;
                case "hostname": hostname = v; break;
                case "version": version = v; break;
                case "update": update = v; break;
                case "runtime": runtime = int.Parse(v); break;
                case "queue": queue = int.Parse(v); break;
                case "down": down = int.Parse(v); break;
                case "without": without.Add(v); break;
                case "share": shares.Add(v); break;
                default: Arg(k, v, v.Split(':')); break;
            }
        }
        dataDir ??= Path.Combine(Path.GetTempPath(), "dsm-standin-" + Guid.NewGuid().ToString("N"));
        foreach (var s in shares.Count > 0 ? shares : new List<string> { "home", "downloads" }) Directory.CreateDirectory(Path.Combine(dataDir, s));
        Init();
        var cert = httpsPort > 0 ? MakeCertificate() : null;
        Console.WriteLine("dsm stand-in: http " + port + (httpsPort > 0 ? ", https " + httpsPort : "") + ", data " + dataDir);
        // A reboot stops the server; it answers again (same state and certificate) down= seconds later.
        while (await Serve(port, cert)) await Task.Delay(down * 1000);
    }

    // Serves until the box shuts down (false) or reboots (true).
    static async Task<bool> Serve(int port, X509Certificate2 cert)
    {
        rebooting = false;
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.ConfigureKestrel(k =>
        {
            k.Limits.MaxRequestBodySize = null;
            // https first, so that it listens by the time PORT does.
            if (cert != null) k.Listen(IPAddress.Loopback, httpsPort, l => l.UseHttps(cert));
            k.Listen(IPAddress.Loopback, port);
        });
        b.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);
        app = b.Build();
        app.Map("/webapi/{file}", WebApi);
        app.MapGet("/sharing/{id}", (HttpContext c, string id) => Shared(c, id));
        app.MapGet("/webman/pingpong.cgi", () => Results.Json(new { success = true, ezid = Md5(qc ?? hostname) }));
        app.MapPost("/Serv.php", ServerInfo);
        app.MapGet("/feed.xml", Feed);
        app.MapGet("/feed/{**path}", (string path) => Local("/" + path) is string f && File.Exists(f) ? Results.File(f, "application/octet-stream", Path.GetFileName(f)) : Results.NotFound());
        app.Lifetime.ApplicationStarted.Register(() => _ = FirstRefresh());
        await app.RunAsync();
        return rebooting;
    }

    // A new self-signed certificate for 127.0.0.1/localhost at every start.
    static X509Certificate2 MakeCertificate()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + hostname, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback); san.AddDnsName("localhost");
        req.CertificateExtensions.Add(san.Build());
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }

    static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    static bool Installed(string api) => Apis.ContainsKey(api) && !without.Any(w => api.StartsWith(w, StringComparison.Ordinal));

    // ------------------------------------------------------------------ transport

    static async Task WebApi(HttpContext c)
    {
        var p = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var kv in c.Request.Query) p[kv.Key] = kv.Value.ToString();
        IFormFile file = null;
        if (c.Request.HasFormContentType)
        {
            var form = await c.Request.ReadFormAsync();
            foreach (var kv in form) p[kv.Key] = kv.Value.ToString();
            file = form.Files.FirstOrDefault();
        }
        string api = P(p, "api"), method = P(p, "method");
        await gate.WaitAsync();
        JsonNode data;
        try
        {
            if (!Installed(api)) throw new Fail(102);
            var range = Apis[api];
            if (!int.TryParse(P(p, "version"), out int v) || v < range.Min || v > range.Max) throw new Fail(104);
            string ip = c.Connection.RemoteIpAddress?.ToString() ?? "127.0.0.1";
            Session s = null;
            if (api != "SYNO.API.Info" && api != "SYNO.API.Auth") s = Check(P(p, "_sid"));
            if (!admin && !UserApis.Any(u => api.StartsWith(u, StringComparison.Ordinal))) throw new Fail(105);
            if (api == "SYNO.FileStation.Download") { await Download(c, p); return; }
            data = api switch
            {
                "SYNO.API.Info" => Query(P(p, "query")),
                "SYNO.API.Auth" => Auth(method, p, ip, c.Request.IsHttps),
                _ => await Dispatch(api, method, p, file, s, c),
            } ?? new JsonObject();
        }
        catch (Fail f)
        {
            await Reply(c, new JsonObject { ["success"] = false, ["error"] = new JsonObject { ["code"] = f.Code } });
            return;
        }
        finally { gate.Release(); }
        await Reply(c, new JsonObject { ["success"] = true, ["data"] = data });
    }

    static Task Reply(HttpContext c, JsonNode o)
    {
        c.Response.ContentType = "application/json; charset=utf-8";
        return c.Response.WriteAsync(o.ToJsonString());
    }

    static string P(Dictionary<string, string> p, string k) => p.TryGetValue(k, out var v) ? v : null;

    // A value the client sends as JSON text ("x", ["a","b"], [1,2]) or plain (x, a,b): the plain strings in it.
    static List<string> Values(string v)
    {
        if (string.IsNullOrEmpty(v)) return new List<string>();
        try
        {
            var n = JsonNode.Parse(v);
            if (n is JsonArray a) return a.Select(x => x?.ToString()).ToList();
            if (n is JsonValue jv && jv.TryGetValue(out string s)) return new List<string> { s };
        }
        catch (System.Text.Json.JsonException) { }
        return v.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
    }

    static string One(Dictionary<string, string> p, string k) => Values(P(p, k)).FirstOrDefault();

    static JsonObject Query(string names)
    {
        var o = new JsonObject();
        var want = (names ?? "ALL") == "ALL" ? Apis.Keys.ToList() : names.Split(',').Select(x => x.Trim()).ToList();
        foreach (var n in want)
            if (Installed(n)) o[n] = new JsonObject { ["path"] = n == "SYNO.API.Info" ? "query.cgi" : "entry.cgi", ["minVersion"] = Apis[n].Min, ["maxVersion"] = Apis[n].Max };
        return o;
    }

    // ------------------------------------------------------------------ sign-in and sessions

    static Session Check(string sid)
    {
        if (string.IsNullOrEmpty(sid) || !sessions.TryGetValue(sid, out var s)) throw new Fail(119);
        if (ttl > 0 && DateTime.Now - s.Last > TimeSpan.FromSeconds(ttl)) { sessions.Remove(sid); throw new Fail(106); }
        s.Last = DateTime.Now;
        return s;
    }

    static JsonObject Auth(string method, Dictionary<string, string> p, string ip, bool https)
    {
        if (method == "logout") { if (P(p, "_sid") != null) sessions.Remove(P(p, "_sid")); return null; }
        if (method != "login") throw new Fail(103);
        // Ten failed attempts block the address, as the box's auto-block does.
        if (failures.GetValueOrDefault(ip) >= 10) throw new Fail(407);
        if (P(p, "account") != user || P(p, "passwd") != pass) { Failed(ip); throw new Fail(400); }
        string token = null;
        if (otp != null && !deviceTokens.Contains(P(p, "device_id") ?? ""))
        {
            if (string.IsNullOrEmpty(P(p, "otp_code"))) throw new Fail(403);
            if (P(p, "otp_code") != otp) { Failed(ip); throw new Fail(404); }
            if (P(p, "enable_device_token") == "yes") deviceTokens.Add(token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
        }
        var s = new Session { No = ++sessionNo, Sid = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18)).Replace('+', '-').Replace('/', '_'),
            Ip = ip, Type = https ? "HTTPS" : "HTTP", Since = DateTime.Now, Last = DateTime.Now };
        sessions[s.Sid] = s;
        failures.Remove(ip);
        connLog.Add((DateTime.Now, "User [" + user + "] from [" + ip + "] signed in to [DSM] successfully via [password]."));
        Console.WriteLine("login " + user + " " + ip + (token != null ? " (2FA, new device token)" : ""));
        var o = new JsonObject { ["sid"] = s.Sid };
        if (token != null) o["device_token"] = token;
        return o;
    }

    static void Failed(string ip)
    {
        failures[ip] = failures.GetValueOrDefault(ip) + 1;
        connLog.Add((DateTime.Now, "User [" + user + "] from [" + ip + "] failed to log in via [DSM] due to authorization failure."));
        Console.WriteLine("failed login from " + ip);
    }

    // ------------------------------------------------------------------ QuickConnect

    static async Task ServerInfo(HttpContext c)
    {
        JsonArray req;
        try { req = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()) as JsonArray; }
        catch (System.Text.Json.JsonException) { req = null; }
        if (req == null) { c.Response.StatusCode = 400; return; }
        var r = new JsonArray();
        foreach (var q in req)
        {
            string id = (string)q?["id"], server = (string)q?["serverID"];
            bool secure = id == "dsm_portal_https";
            int port = secure ? httpsPort : httpPort;
            // 4: QuickConnect is off here; 2: the id is not this box.
            if (qc == null || (secure && httpsPort == 0)) { r.Add(new JsonObject { ["command"] = (string)q?["command"], ["errno"] = 4 }); continue; }
            if (!string.Equals(server, qc, StringComparison.OrdinalIgnoreCase)) { r.Add(new JsonObject { ["command"] = (string)q?["command"], ["errno"] = 2 }); continue; }
            r.Add(new JsonObject
            {
                ["command"] = (string)q?["command"], ["errno"] = 0,
                ["server"] = new JsonObject { ["serverID"] = qc, ["ddns"] = "NULL", ["fqdn"] = "127.0.0.1",
                    ["external"] = new JsonObject { ["ip"] = "127.0.0.1" }, ["interface"] = new JsonArray(new JsonObject { ["ip"] = "127.0.0.1" }) },
                ["service"] = new JsonObject { ["port"] = port, ["ext_port"] = 0, ["relay_dn"] = "127.0.0.1", ["relay_port"] = port },
                ["env"] = new JsonObject { ["relay_region"] = "" },
            });
        }
        await Reply(c, r);
    }

    // ------------------------------------------------------------------ this machine

    static string Read(string path) { try { return File.ReadAllText(path).Trim(); } catch { return null; } }

    static long Uptime() => bootAt.HasValue ? (long)(DateTime.Now - bootAt.Value).TotalSeconds : (long)TrueNas.ProcUptime();

    static double? SysTemp()
    {
        foreach (var z in Directory.Exists("/sys/class/thermal") ? Directory.GetDirectories("/sys/class/thermal", "thermal_zone*") : new string[0])
            if (long.TryParse(Read(Path.Combine(z, "temp")), out long mc) && mc > 0) return Math.Round(mc / 1000.0);
        return null;
    }

    static async Task<JsonObject> Utilization()
    {
        var a = TrueNas.CpuTicks(); await Task.Delay(200); var b = TrueNas.CpuTicks();
        double all = b.Sum() - a.Sum();
        Func<int, int> load = i => all > 0 ? (int)Math.Round((b[i] - a[i]) * 100 / all) : 0;
        var m = TrueNas.MemInfo();
        long total = m["MemTotal"], free = m["MemFree"], buf = m.GetValueOrDefault("Buffers"), cached = m.GetValueOrDefault("Cached");
        return new JsonObject
        {
            ["cpu"] = new JsonObject { ["user_load"] = load(0) + load(1), ["system_load"] = load(2) },
            ["memory"] = new JsonObject { ["memory_size"] = total, ["avail_real"] = free, ["buffer"] = buf, ["cached"] = cached,
                ["real_usage"] = (int)Math.Round((total - free - buf - cached) * 100.0 / total) },
        };
    }

    static JsonObject SystemInfo()
    {
        var o = new JsonObject { ["model"] = model, ["firmware_ver"] = version, ["hostname"] = hostname, ["uptime"] = Uptime() };
        var t = SysTemp();
        if (t.HasValue) o["sys_temp"] = t.Value;
        return o;
    }

    static JsonObject Storage()
    {
        var drive = new DriveInfo(Path.GetFullPath(dataDir));
        var disks = new JsonArray(argDisks.Select(x => x.DeepClone()).ToArray());
        foreach (var d in argDisks.Count == 0 && Directory.Exists("/sys/block") ? Directory.GetDirectories("/sys/block").OrderBy(x => x) : Enumerable.Empty<string>())
        {
            string id = Path.GetFileName(d);
            if (new[] { "loop", "ram", "zram", "dm-", "sr", "md", "nbd", "fd" }.Any(x => id.StartsWith(x))) continue;
            var disk = new JsonObject { ["id"] = id, ["name"] = id, ["longName"] = "Disk " + (disks.Count + 1),
                ["vendor"] = Read(Path.Combine(d, "device", "vendor")) ?? "", ["model"] = Read(Path.Combine(d, "device", "model")) ?? "",
                ["status"] = "normal", ["smart_status"] = "normal", ["isSsd"] = Read(Path.Combine(d, "queue", "rotational")) == "0" };
            var hw = Directory.Exists(Path.Combine(d, "device", "hwmon")) ? Directory.GetDirectories(Path.Combine(d, "device", "hwmon")).FirstOrDefault() : null;
            if (hw != null && long.TryParse(Read(Path.Combine(hw, "temp1_input")), out long mc)) disk["temp"] = (int)Math.Round(mc / 1000.0);
            disks.Add(disk);
        }
        return new JsonObject
        {
            ["volumes"] = new JsonArray(new JsonObject { ["id"] = "volume_1", ["description"] = "", ["status"] = "normal",
                ["space"] = new JsonObject { ["total_size"] = drive.TotalSize.ToString(), ["used_size"] = HostReadings.DirSize(dataDir).ToString() } }),
            ["disks"] = disks,
        };
    }

    // ------------------------------------------------------------------ File Station

    // "/share/dir/file" -> the path under the data folder; null when the share does not exist or the path leaves it.
    static string Local(string path)
    {
        var parts = (path ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts.Any(x => x == "..") || !Directory.Exists(Path.Combine(dataDir, parts[0]))) return null;
        return Path.Combine(new[] { dataDir }.Concat(parts).ToArray());
    }

    static async Task<JsonNode> Upload(Dictionary<string, string> p, IFormFile file)
    {
        string dir = Local(One(p, "path"));
        if (dir == null || file == null) throw new Fail(408);
        if (!Directory.Exists(dir)) { if (P(p, "create_parents") != "true") throw new Fail(408); Directory.CreateDirectory(dir); }
        string target = Path.Combine(dir, Path.GetFileName(file.FileName));
        if (File.Exists(target) && P(p, "overwrite") != "true") throw new Fail(414);
        using (var f = File.Create(target)) await file.CopyToAsync(f);
        Console.WriteLine("upload " + target + " " + file.Length);
        return null;
    }

    static async Task Download(HttpContext c, Dictionary<string, string> p)
    {
        string f = Local(One(p, "path"));
        if (f == null || !File.Exists(f)) { await Reply(c, new JsonObject { ["success"] = false, ["error"] = new JsonObject { ["code"] = 408 } }); return; }
        c.Response.ContentType = "application/octet-stream";
        c.Response.Headers.ContentDisposition = "attachment; filename=\"" + Path.GetFileName(f) + "\"";
        await c.Response.SendFileAsync(f);
    }

    static JsonNode Delete(Dictionary<string, string> p)
    {
        foreach (var path in Values(P(p, "path")))
        {
            string f = Local(path);
            if (f == null) throw new Fail(408);
            if (File.Exists(f)) File.Delete(f); else if (Directory.Exists(f) && path.Trim('/').Contains('/')) Directory.Delete(f, true);
        }
        return null;
    }

    static readonly Dictionary<string, (string Path, DateTime? Expires)> links = new Dictionary<string, (string, DateTime?)>();

    static JsonNode Share(Dictionary<string, string> p, HttpContext c)
    {
        var r = new JsonArray();
        DateTime? exp = DateTime.TryParse(One(p, "date_expired"), out var e) ? e.AddDays(1) : null;
        foreach (var path in Values(P(p, "path")))
        {
            string f = Local(path);
            if (f == null || (!File.Exists(f) && !Directory.Exists(f))) throw new Fail(408);
            string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(5)).ToLowerInvariant();
            links[id] = (path, exp);
            r.Add(new JsonObject { ["id"] = id, ["name"] = Path.GetFileName(f), ["path"] = path,
                ["url"] = c.Request.Scheme + "://" + c.Request.Host + "/sharing/" + id, ["date_expired"] = exp?.AddDays(-1).ToString("yyyy-MM-dd") ?? "" });
        }
        return new JsonObject { ["links"] = r };
    }

    static IResult Shared(HttpContext c, string id)
    {
        if (!links.TryGetValue(id, out var l) || (l.Expires.HasValue && DateTime.Now > l.Expires)) return Results.NotFound();
        string f = Local(l.Path);
        return f != null && File.Exists(f) ? Results.File(f, "application/octet-stream", Path.GetFileName(f)) : Results.NotFound();
    }

    static JsonNode FolderSize(Dictionary<string, string> p)
    {
        string d = Local(One(p, "folder_path"));
        if (d == null || !Directory.Exists(d)) throw new Fail(408);
        return new JsonObject { ["is_fini"] = true, ["total_size"] = HostReadings.DirSize(d), ["num_file"] = Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories).Count() };
    }
}
