// The DSM stand-in's apps (see Dsm.cs): Download Station (v1 tasks, statistics, limits, RSS; DS2 .torrent upload
// with file choice), Hyper Backup and Active Backup jobs, Container Manager, packages and their updates, DSM
// update, signed-in sessions, connection log and auto-block, UPS (this machine's battery, if any), fan, LEDs and
// beeper, shares and their snapshots. All replies are built from the stand-in's state.
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

public static partial class Dsm
{
    class DlTask { public string Id, Title, Status, Before, Type, Destination, Uri; public long Size, Done; public DateTime Created; }
    class TorrentList { public string Title, Destination; public List<(string Name, long Size)> Files; }
    class Job { public int Id; public string Name; public bool Abb; public DateTime? Started, Last; }
    class Container { public string Name, Image; public bool Running; public int Port; }
    class Package { public string Id, Name, Version, Next; }
    class RssSite { public int Id; public string Url, Title; public DateTime? Updated; public List<JsonObject> Items = new List<JsonObject>(); }

    static readonly List<DlTask> tasks = new List<DlTask>();
    static readonly Dictionary<string, TorrentList> lists = new Dictionary<string, TorrentList>();
    static readonly List<Job> jobs = new List<Job>();
    static readonly HashSet<string> failing = new HashSet<string>();
    static readonly List<JsonObject> argDisks = new List<JsonObject>();
    static readonly List<Container> containers = new List<Container>();
    static readonly List<Package> packages = new List<Package>();
    static readonly List<RssSite> rss = new List<RssSite>();
    static readonly Dictionary<string, List<DateTime>> snapshots = new Dictionary<string, List<DateTime>>();
    static int taskNo, maxDown, maxUp, led = 3;
    static string fan = "quietmode";
    static bool beepFan = true, beepVolume = true, beepCrash = true;
    static readonly HttpClient web = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

    static void Arg(string k, string v, string[] p)
    {
        switch (k)
        {
            case "hyper": jobs.Add(new Job { Id = jobs.Count + 1, Name = v }); break;
            case "abb": jobs.Add(new Job { Id = jobs.Count + 1, Name = v, Abb = true }); break;
            case "fail": failing.Add(v); break;
            case "container":
                // NAME:IMAGE:running|stopped[:PORT]; the image may hold a ':' of its own (nginx:latest).
                int port = p.Length > 3 && int.TryParse(p[^1], out int x) ? x : 0;
                int st = port > 0 ? p.Length - 2 : p.Length - 1;
                containers.Add(new Container { Name = p[0], Image = string.Join(":", p[1..st]), Running = p[st] == "running", Port = port });
                break;
            case "package": packages.Add(new Package { Id = p[0], Name = p[0], Version = p[1], Next = p.Length > 2 ? p[2] : null }); break;
            case "rss": rss.Add(new RssSite { Id = rss.Count + 1, Url = v }); break;
            case "snapshot": snapshots[v] = new List<DateTime> { DateTime.UtcNow }; break;
            case "disk":
                argDisks.Add(new JsonObject { ["id"] = p[0], ["name"] = p[0], ["longName"] = "Disk " + (argDisks.Count + 1), ["model"] = p[1], ["temp"] = int.Parse(p[2]),
                    ["status"] = "normal", ["smart_status"] = "normal", ["isSsd"] = p.Length > 3 && p[3] == "ssd" });
                break;
        }
    }

    static void Init()
    {
        // The apps that are installed are packages too.
        foreach (var (api, id, name, ver) in new[] { ("SYNO.DownloadStation.Task", "DownloadStation", "Download Station", "4.0.1-4720"),
            ("SYNO.Docker.Container", "ContainerManager", "Container Manager", "24.0.2-1535"), ("SYNO.Backup.Task", "HyperBackup", "Hyper Backup", "4.1.0-3718"),
            ("SYNO.ActiveBackup.Task", "ActiveBackup", "Active Backup for Business", "2.7.0-13000") })
            if (Installed(api) && !packages.Any(x => x.Id == id)) packages.Add(new Package { Id = id, Name = name, Version = ver });
        if (rss.Count == 0) rss.Add(new RssSite { Id = 1, Url = "http://127.0.0.1:" + httpPort + "/feed.xml" });
    }

    // The sites are read once the stand-in listens.
    static async Task FirstRefresh()
    {
        await gate.WaitAsync();
        try { foreach (var s in rss) await Refresh(s); } finally { gate.Release(); }
    }

    static long Epoch(DateTime t) => new DateTimeOffset(t).ToUnixTimeSeconds();
    static string Text(DateTime t) => t.ToString("yyyy/MM/dd HH:mm:ss");
    static JsonArray Arr(IEnumerable<JsonNode> items) => new JsonArray(items.ToArray());
    static int Int(Dictionary<string, string> p, string k, int dflt) => int.TryParse(One(p, k), out int v) ? v : dflt;

    static async Task<JsonNode> Dispatch(string api, string method, Dictionary<string, string> p, IFormFile file, Session s, HttpContext c)
    {
        switch (api + "/" + method)
        {
            case "SYNO.Core.System/info": return SystemInfo();
            case "SYNO.DSM.Info/getinfo": return new JsonObject { ["model"] = model, ["version_string"] = version, ["uptime"] = Uptime() };
            case "SYNO.Core.System/reboot":
                // A reboot ends every session, stops answering for a while and starts the uptime anew.
                sessions.Clear(); bootAt = DateTime.Now.AddSeconds(down); rebooting = true; Console.WriteLine("reboot");
                _ = Task.Delay(300).ContinueWith(_ => app.Lifetime.StopApplication());
                return null;
            case "SYNO.Core.System/shutdown":
                Console.WriteLine("shutdown");
                _ = Task.Delay(300).ContinueWith(_ => app.Lifetime.StopApplication());
                return null;
            case "SYNO.Core.System.Utilization/get": return await Utilization();
            case "SYNO.Storage.CGI.Storage/load_info": return Storage();
            case "SYNO.Core.Share/list": return Shares(p);
            case "SYNO.Core.Share.Snapshot/list":
                {
                    string share = One(p, "name");
                    if (share == null || !Directory.Exists(Path.Combine(dataDir, share))) throw new Fail(400);
                    var list = snapshots.GetValueOrDefault(share) ?? new List<DateTime>();
                    return new JsonObject { ["total"] = list.Count, ["snapshots"] = Arr(list.Select(t => new JsonObject {
                        ["time"] = t.ToString("'GMT+00-'yyyy.MM.dd-HH.mm.ss"), ["desc"] = "", ["lock"] = false })) };
                }
            case "SYNO.FileStation.List/get_folder_size": return FolderSize(p);
            case "SYNO.FileStation.Upload/upload": return await Upload(p, file);
            case "SYNO.FileStation.Delete/delete": return Delete(p);
            case "SYNO.FileStation.Sharing/create": return Share(p, c);

            case "SYNO.DownloadStation.Task/list":
                {
                    int off = Int(p, "offset", 0), lim = Int(p, "limit", -1);
                    var page = tasks.Skip(off).Take(lim < 0 ? int.MaxValue : lim);
                    return new JsonObject { ["total"] = tasks.Count, ["offset"] = off, ["tasks"] = Arr(page.Select(t => new JsonObject {
                        ["id"] = t.Id, ["title"] = t.Title, ["status"] = t.Status, ["type"] = t.Type, ["size"] = t.Size, ["username"] = user,
                        ["additional"] = new JsonObject {
                            ["detail"] = new JsonObject { ["create_time"] = Epoch(t.Created), ["destination"] = t.Destination, ["uri"] = t.Uri ?? "" },
                            // Nothing moves here: the stand-in has no way out to the internet.
                            ["transfer"] = new JsonObject { ["size_downloaded"] = 0, ["size_uploaded"] = 0, ["speed_download"] = 0, ["speed_upload"] = 0 } } })) };
                }
            case "SYNO.DownloadStation.Task/create":
                {
                    string dest = Destination(P(p, "destination"));
                    var ids = new JsonArray();
                    foreach (var uri in (P(p, "uri") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var t = NewTask(UriTitle(uri), uri.StartsWith("magnet:") ? "bt" : uri.Split(':')[0], dest, 0);
                        t.Uri = uri; ids.Add(t.Id);
                        if (t.Type.StartsWith("http")) _ = Fetch(t);
                    }
                    if (ids.Count == 0) throw new Fail(101);
                    return null;
                }
            case "SYNO.DownloadStation.Task/pause":
            case "SYNO.DownloadStation.Task/resume":
            case "SYNO.DownloadStation.Task/delete":
                return Arr((P(p, "id") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(id =>
                {
                    var t = tasks.FirstOrDefault(x => x.Id == id);
                    if (t != null && method == "delete") tasks.Remove(t);
                    else if (t != null && method == "pause" && t.Status != "paused") { t.Before = t.Status; t.Status = "paused"; }
                    else if (t != null && method == "resume" && t.Status == "paused") t.Status = t.Before ?? "waiting";
                    return (JsonNode)new JsonObject { ["id"] = id, ["error"] = t != null ? 0 : 544 };
                }));
            // Both speeds are fixed at zero in this stub, unlike Download Station, which reports
            // the current total transfer rates of its tasks.
            case "SYNO.DownloadStation.Statistic/getinfo": return new JsonObject { ["speed_download"] = 0, ["speed_upload"] = 0 };
            case "SYNO.DownloadStation.Info/getconfig":
                return new JsonObject { ["bt_max_download"] = maxDown, ["bt_max_upload"] = maxUp, ["default_destination"] = Directory.Exists(Path.Combine(dataDir, "downloads")) ? "downloads" : "" };
            case "SYNO.DownloadStation.Info/setserverconfig":
                maxDown = Int(p, "bt_max_download", maxDown); maxUp = Int(p, "bt_max_upload", maxUp);
                return null;
            case "SYNO.DownloadStation.RSS.Site/list":
                return new JsonObject { ["total"] = rss.Count, ["sites"] = Arr(rss.Select(r => new JsonObject { ["id"] = r.Id, ["title"] = r.Title ?? r.Url,
                    ["url"] = r.Url, ["is_updating"] = false, ["last_update"] = r.Updated.HasValue ? Epoch(r.Updated.Value) : 0 })) };
            case "SYNO.DownloadStation.RSS.Site/refresh":
                await Refresh(rss.FirstOrDefault(r => r.Id.ToString() == One(p, "id")) ?? throw new Fail(400));
                return null;
            case "SYNO.DownloadStation.RSS.Feed/list":
                {
                    var r = rss.FirstOrDefault(x => x.Id.ToString() == One(p, "id")) ?? throw new Fail(400);
                    int lim = Int(p, "limit", -1);
                    return new JsonObject { ["total"] = r.Items.Count, ["feeds"] = Arr(r.Items.Skip(Int(p, "offset", 0)).Take(lim < 0 ? int.MaxValue : lim).Select(i => i.DeepClone())) };
                }
            case "SYNO.DownloadStation2.Task/create":
                {
                    if (One(p, "type") != "file" || file == null) throw new Fail(101);
                    string dest = Destination(One(p, "destination"));
                    byte[] data;
                    using (var ms = new MemoryStream()) { await file.CopyToAsync(ms); data = ms.ToArray(); }
                    var (name, files) = Torrent(data) ?? throw new Fail(120);
                    if (P(p, "create_list") == "true")
                    {
                        string id = "list" + (++taskNo);
                        lists[id] = new TorrentList { Title = name, Destination = dest, Files = files };
                        return new JsonObject { ["list_id"] = id, ["task_id"] = new JsonArray() };
                    }
                    return new JsonObject { ["task_id"] = new JsonArray(NewTask(name, "bt", dest, files.Sum(f => f.Size)).Id) };
                }
            case "SYNO.DownloadStation2.Task.List/get":
                {
                    var l = lists.GetValueOrDefault(One(p, "list_id") ?? "") ?? throw new Fail(400);
                    return new JsonObject { ["title"] = l.Title, ["size"] = l.Files.Sum(f => f.Size),
                        ["files"] = Arr(l.Files.Select((f, i) => new JsonObject { ["index"] = i, ["name"] = f.Name, ["size"] = f.Size })) };
                }
            case "SYNO.DownloadStation2.Task.List.Polling/download":
                {
                    string id = One(p, "list_id") ?? "";
                    var l = lists.GetValueOrDefault(id) ?? throw new Fail(400);
                    var chosen = (P(p, "file_indexes") ?? "").Split(',').Select(x => int.TryParse(x, out int i) ? i : -1).Where(i => i >= 0 && i < l.Files.Count).ToList();
                    if (chosen.Count == 0) throw new Fail(101);
                    string dest = string.IsNullOrEmpty(P(p, "destination")) ? l.Destination : Destination(P(p, "destination"));
                    lists.Remove(id);
                    return new JsonObject { ["task_id"] = NewTask(l.Title, "bt", dest, chosen.Sum(i => l.Files[i].Size)).Id };
                }

            case "SYNO.Backup.Task/list":
                return new JsonObject { ["task_list"] = Arr(jobs.Where(j => !j.Abb).Select(j => new JsonObject { ["task_id"] = j.Id, ["name"] = j.Name,
                    ["status"] = Running(j) ? "backup" : "none", ["state"] = Running(j) ? "backuping" : "none", ["target_type"] = "local" })) };
            case "SYNO.Backup.Task/status":
                {
                    var j = Hyper(One(p, "task_id"));
                    var o = new JsonObject { ["task_id"] = j.Id, ["name"] = j.Name, ["status"] = Running(j) ? "backup" : "none", ["state"] = Running(j) ? "backuping" : "none",
                        ["last_bkp_result"] = !j.Last.HasValue ? "none" : failing.Contains(j.Name) ? "failed" : "done" };
                    if (Running(j)) o["progress"] = new JsonObject { ["progress"] = Math.Min(99, (int)((DateTime.Now - j.Started.Value).TotalSeconds * 100 / runtime)) };
                    if (j.Last.HasValue) o["last_bkp_time"] = Text(j.Last.Value);
                    return o;
                }
            case "SYNO.Backup.Task/backup": Start(Hyper(One(p, "task_id"))); return null;
            case "SYNO.ActiveBackup.Task/list":
                return new JsonObject { ["tasks"] = Arr(jobs.Where(j => j.Abb).Select(j =>
                {
                    var last = new JsonObject { ["status"] = Running(j) ? 1 : !j.Last.HasValue ? 6 : failing.Contains(j.Name) ? 4 : 2 };
                    if (j.Started.HasValue || j.Last.HasValue) last["time_start"] = Epoch((j.Started ?? j.Last).Value);
                    if (j.Last.HasValue && !Running(j)) last["time_end"] = Epoch(j.Last.Value);
                    return (JsonNode)new JsonObject { ["task_id"] = j.Id, ["task_name"] = "Backup " + j.Name, ["status"] = Running(j) ? "running" : "idle",
                        ["allow_manual_backup"] = true, ["last_result"] = last,
                        ["devices"] = new JsonArray(new JsonObject { ["host_name"] = j.Name, ["host_ip"] = "127.0.0.1", ["agent_status"] = "online" }) };
                })) };
            case "SYNO.ActiveBackup.Task/backup":
                foreach (var id in Values(P(p, "task_ids"))) Start(jobs.FirstOrDefault(j => j.Abb && j.Id.ToString() == id) ?? throw new Fail(400));
                return null;

            case "SYNO.Docker.Container/list":
                return new JsonObject { ["total"] = containers.Count, ["containers"] = Arr(containers.Select(k => new JsonObject {
                    ["name"] = k.Name, ["image"] = k.Image, ["status"] = k.Running ? "running" : "stopped",
                    ["State"] = new JsonObject { ["Status"] = k.Running ? "running" : "exited", ["Running"] = k.Running },
                    ["ports"] = k.Port > 0 ? new JsonArray(new JsonObject { ["type"] = "tcp", ["host_port"] = k.Port, ["container_port"] = k.Port }) : new JsonArray() })) };
            case "SYNO.Docker.Container.Resource/get":
                {
                    // The containers' share of this machine is the stand-in's own process.
                    var me = Process.GetCurrentProcess();
                    double cpu = me.TotalProcessorTime.TotalSeconds * 100 / Math.Max(1, (DateTime.Now - me.StartTime).TotalSeconds) / Environment.ProcessorCount;
                    double mem = me.WorkingSet64 / 1024.0 * 100 / TrueNas.MemInfo()["MemTotal"];
                    // In this stub every running container gets the same even share of this one
                    // process's CPU and memory, unlike Container Manager, which measures each
                    // container on its own.
                    return new JsonObject { ["resources"] = Arr(containers.Where(k => k.Running).Select(k => new JsonObject { ["name"] = k.Name,
                        ["cpu"] = Math.Round(cpu / containers.Count(x => x.Running), 1), ["memoryPercent"] = Math.Round(mem / containers.Count(x => x.Running), 1) })) };
                }
            case "SYNO.Docker.Container/start":
            case "SYNO.Docker.Container/stop":
            case "SYNO.Docker.Container/restart":
                {
                    var k = containers.FirstOrDefault(x => x.Name == One(p, "name")) ?? throw new Fail(400);
                    // In this stub only the flag changes and no container is actually started or
                    // stopped, unlike Container Manager; restart just leaves the flag set to
                    // running.
                    k.Running = method != "stop";
                    Console.WriteLine("container " + k.Name + " " + method);
                    return null;
                }

            case "SYNO.Core.Package/list":
                return new JsonObject { ["total"] = packages.Count, ["packages"] = Arr(packages.Select(k => new JsonObject { ["id"] = k.Id, ["name"] = k.Name,
                    ["version"] = k.Version, ["additional"] = new JsonObject { ["status"] = "running" } })) };
            case "SYNO.Core.Package.Server/check":
                return new JsonObject { ["packages"] = Arr(packages.Select(k => new JsonObject { ["id"] = k.Id, ["dname"] = k.Name,
                    ["version"] = k.Next ?? k.Version, ["update_available"] = k.Next != null })) };
            case "SYNO.Core.Package.Installation/install":
                {
                    var k = packages.FirstOrDefault(x => x.Id == One(p, "name")) ?? throw new Fail(400);
                    // In this stub an update only swaps the version string, unlike DSM, which
                    // downloads and installs the package; with no newer version the call still
                    // succeeds and only logs.
                    if (k.Next != null) { k.Version = k.Next; k.Next = null; }
                    Console.WriteLine("package " + k.Id + " " + k.Version);
                    return null;
                }
            case "SYNO.Core.Upgrade.Server/check":
                return new JsonObject { ["update"] = new JsonObject { ["available"] = update != null, ["version"] = update ?? "" } };

            case "SYNO.Core.CurrentConnection/list":
                return new JsonObject { ["total"] = sessions.Count, ["items"] = Arr(sessions.Values.OrderByDescending(x => x.Since).Select(x => new JsonObject {
                    ["id"] = x.No.ToString(), ["who"] = user, ["from"] = x.Ip, ["type"] = x.Type, ["time"] = Text(x.Since), ["is_self"] = x == s })) };
            case "SYNO.Core.CurrentConnection/kill":
                {
                    var gone = sessions.Values.Where(x => Values(P(p, "id")).Contains(x.No.ToString())).ToList();
                    if (gone.Count == 0) throw new Fail(400);
                    foreach (var x in gone) { sessions.Remove(x.Sid); connLog.Add((DateTime.Now, "User [" + user + "] from [" + x.Ip + "] was disconnected.")); }
                    return null;
                }
            case "SYNO.Core.SyslogClient.Log/list":
                {
                    var rows = Enumerable.Reverse(connLog).ToList();
                    int lim = Int(p, "limit", 50);
                    return new JsonObject { ["total"] = rows.Count, ["items"] = Arr(rows.Skip(Int(p, "start", 0)).Take(lim).Select(r => new JsonObject {
                        ["time"] = Text(r.Time), ["who"] = user, ["level"] = r.Text.Contains("failed") ? "warn" : "info", ["descr"] = r.Text })) };
                }
            case "SYNO.Core.Security.AutoBlock.Rules/list":
                {
                    var ips = failures.Where(f => f.Value >= 10).Select(f => f.Key).ToList();
                    return new JsonObject { ["total"] = ips.Count, ["rules"] = Arr(ips.Select(ip => new JsonObject { ["ip"] = ip, ["expire_time"] = 0 })) };
                }
            case "SYNO.Core.ExternalDevice.UPS/get": return Ups();
            case "SYNO.Core.Hardware.FanSpeed/get": return new JsonObject { ["fan_speed"] = fan };
            case "SYNO.Core.Hardware.FanSpeed/set":
                {
                    string v = One(p, "fan_speed");
                    if (v != "fullspeed" && v != "coolmode" && v != "quietmode") throw new Fail(101);
                    // In this stub the mode is only stored and no fan is touched, unlike DSM,
                    // which applies it to the hardware.
                    fan = v; return null;
                }
            case "SYNO.Core.Hardware.Led.Brightness/get": return new JsonObject { ["led_brightness"] = led };
            case "SYNO.Core.Hardware.Led.Brightness/set":
                {
                    int v = Int(p, "led_brightness", -1);
                    if (v < 0 || v > 3) throw new Fail(101);
                    // In this stub the brightness is only stored and no LED changes, unlike DSM,
                    // which applies it to the front panel.
                    led = v; return null;
                }
            case "SYNO.Core.Hardware.BeepControl/get": return new JsonObject { ["fan_fail"] = beepFan, ["volume_degrade"] = beepVolume, ["volume_crash"] = beepCrash };
            case "SYNO.Core.Hardware.BeepControl/set":
                if (P(p, "fan_fail") != null) beepFan = P(p, "fan_fail") == "true";
                if (P(p, "volume_degrade") != null) beepVolume = P(p, "volume_degrade") == "true";
                if (P(p, "volume_crash") != null) beepCrash = P(p, "volume_crash") == "true";
                // In this stub mute only writes a console line, unlike DSM, which silences a beep
                // that is sounding.
                if (P(p, "mute") == "true") Console.WriteLine("beep muted");
                return null;
        }
        throw new Fail(103);
    }

    // ------------------------------------------------------------------ Download Station

    // A destination is a shared folder (or a folder in one), given without the leading '/'.
    static string Destination(string dest)
    {
        if (string.IsNullOrEmpty(dest)) dest = "downloads";
        string d = Local("/" + dest.Trim('/'));
        if (d == null || !Directory.Exists(d)) throw new Fail(403);
        return dest.Trim('/');
    }

    static DlTask NewTask(string title, string type, string dest, long size)
    {
        var t = new DlTask { Id = "dbid_" + (++taskNo), Title = title, Type = type, Destination = dest, Size = size, Status = "waiting", Created = DateTime.Now };
        tasks.Add(t);
        Console.WriteLine("task " + t.Id + " " + title);
        return t;
    }

    // An http(s) task is really downloaded into its shared folder, from addresses on this machine only
    // (the stand-in reaches nothing past it); anything else ends as an error, as an unreachable host does.
    static async Task Fetch(DlTask t)
    {
        try
        {
            var u = new Uri(t.Uri);
            if (!u.IsLoopback) throw new HttpRequestException("not on this machine");
            await Task.Delay(queue * 1000);
            if (t.Status != "waiting") return;
            t.Status = "downloading";
            using var http = new HttpClient();
            var bytes = await http.GetByteArrayAsync(u);
            await File.WriteAllBytesAsync(Path.Combine(Local("/" + t.Destination), t.Title), bytes);
            t.Size = t.Done = bytes.Length;
            t.Status = "finished";
        }
        catch { t.Status = "error"; }
    }

    static string UriTitle(string uri)
    {
        if (uri.StartsWith("magnet:"))
        {
            foreach (var kv in uri.Substring(uri.IndexOf('?') + 1).Split('&'))
                if (kv.StartsWith("dn=")) return Uri.UnescapeDataString(kv.Substring(3).Replace('+', ' '));
            return uri;
        }
        string name = Uri.TryCreate(uri, UriKind.Absolute, out var u) ? Path.GetFileName(u.AbsolutePath) : "";
        return name.Length > 0 ? Uri.UnescapeDataString(name) : uri;
    }

    // The name and the files (path, length) of a .torrent; null when it is not one.
    static (string Name, List<(string Name, long Size)> Files)? Torrent(byte[] data)
    {
        try
        {
            int i = 0;
            var root = Bdecode(data, ref i) as Dictionary<string, object>;
            var info = root?["info"] as Dictionary<string, object>;
            if (info == null || !(info.GetValueOrDefault("name") is byte[] nb)) return null;
            string name = Encoding.UTF8.GetString(nb);
            var files = new List<(string Name, long Size)>();
            if (info.GetValueOrDefault("files") is List<object> list)
                foreach (Dictionary<string, object> f in list)
                    files.Add((string.Join("/", ((List<object>)f["path"]).Select(x => Encoding.UTF8.GetString((byte[])x))), (long)f["length"]));
            else files.Add((name, (long)info["length"]));
            return (name, files);
        }
        catch (Exception e) when (e is InvalidCastException || e is KeyNotFoundException || e is IndexOutOfRangeException || e is FormatException) { return null; }
    }

    static object Bdecode(byte[] b, ref int i)
    {
        switch ((char)b[i])
        {
            case 'i':
                {
                    int e = Array.IndexOf(b, (byte)'e', i);
                    long v = long.Parse(Encoding.ASCII.GetString(b, i + 1, e - i - 1));
                    i = e + 1; return v;
                }
            case 'l':
                {
                    var l = new List<object>(); i++;
                    while (b[i] != 'e') l.Add(Bdecode(b, ref i));
                    i++; return l;
                }
            case 'd':
                {
                    var d = new Dictionary<string, object>(); i++;
                    while (b[i] != 'e') { string k = Encoding.UTF8.GetString((byte[])Bdecode(b, ref i)); d[k] = Bdecode(b, ref i); }
                    i++; return d;
                }
            default:
                {
                    int colon = Array.IndexOf(b, (byte)':', i);
                    int n = int.Parse(Encoding.ASCII.GetString(b, i, colon - i));
                    var s = b[(colon + 1)..(colon + 1 + n)];
                    i = colon + 1 + n; return s;
                }
        }
    }

    // Reads the site's feed anew (RSS 2.0 items: title, link or enclosure, length, pubDate), from this machine only.
    static async Task Refresh(RssSite r)
    {
        try
        {
            // Like the tasks, only from this machine: the stand-in reaches nothing past it.
            if (!Uri.TryCreate(r.Url, UriKind.Absolute, out var u) || !u.IsLoopback) throw new HttpRequestException("not on this machine");
            var x = XDocument.Parse(await web.GetStringAsync(u));
            r.Title = x.Descendants("channel").Elements("title").FirstOrDefault()?.Value ?? r.Url;
            r.Items = x.Descendants("item").Select(i => new JsonObject {
                ["title"] = i.Element("title")?.Value ?? "",
                ["url"] = i.Element("enclosure")?.Attribute("url")?.Value ?? i.Element("link")?.Value ?? "",
                ["size"] = long.TryParse(i.Element("enclosure")?.Attribute("length")?.Value, out long n) ? n : 0,
                ["time"] = DateTime.TryParse(i.Element("pubDate")?.Value, out var t) ? Epoch(t) : 0 }).ToList();
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is System.Xml.XmlException)
        {
            Console.WriteLine("rss " + r.Url + ": " + e.Message);
        }
        r.Updated = DateTime.Now;
    }

    // The stand-in's own feed: the files in its shared folders, newest first.
    static IResult Feed(HttpContext c)
    {
        var items = Directory.EnumerateFiles(dataDir, "*", SearchOption.AllDirectories).Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTime)
            .Select(f => new XElement("item", new XElement("title", f.Name), new XElement("pubDate", f.LastWriteTimeUtc.ToString("r")),
                new XElement("enclosure", new XAttribute("url", "http://" + c.Request.Host + "/feed/" + Path.GetRelativePath(dataDir, f.FullName).Replace('\\', '/')),
                    new XAttribute("length", f.Length), new XAttribute("type", "application/octet-stream"))));
        var doc = new XDocument(new XElement("rss", new XAttribute("version", "2.0"), new XElement("channel", new XElement("title", hostname), items)));
        return Results.Text(doc.ToString(), "application/rss+xml");
    }

    // ------------------------------------------------------------------ backups

    static Job Hyper(string id) => jobs.FirstOrDefault(j => !j.Abb && j.Id.ToString() == id) ?? throw new Fail(400);

    static void Start(Job j)
    {
        if (Running(j)) throw new Fail(400);
        // In this stub starting a job only records the time and no data is copied, unlike Hyper
        // Backup and Active Backup for Business, which run an actual backup.
        j.Started = DateTime.Now;
        Console.WriteLine("backup " + j.Name);
    }

    // A run lasts `runtime` seconds and then ends well (failed for a job named by fail=).
    static bool Running(Job j)
    {
        if (j.Started.HasValue && DateTime.Now >= j.Started.Value.AddSeconds(runtime)) { j.Last = j.Started.Value.AddSeconds(runtime); j.Started = null; }
        return j.Started.HasValue;
    }

    // ------------------------------------------------------------------ shares, UPS

    static JsonObject Shares(Dictionary<string, string> p)
    {
        var add = Values(P(p, "additional"));
        long total = new DriveInfo(Path.GetFullPath(dataDir)).TotalSize, used = HostReadings.DirSize(dataDir);
        return new JsonObject { ["shares"] = Arr(Directory.GetDirectories(dataDir).OrderBy(d => d).Select(d =>
        {
            string name = Path.GetFileName(d);
            var a = new JsonObject();
            if (add.Contains("vol_bytes_total")) a["vol_bytes_total"] = total;
            if (add.Contains("vol_bytes_used")) a["vol_bytes_used"] = used;
            if (add.Contains("enable_snapshot")) a["enable_snapshot"] = snapshots.ContainsKey(name);
            return (JsonNode)new JsonObject { ["name"] = name, ["path"] = "/volume1/" + name, ["vol_path"] = "/volume1", ["additional"] = a };
        })) };
    }

    // The UPS is this machine's battery, when it has one.
    static JsonObject Ups()
    {
        string bat = Directory.Exists("/sys/class/power_supply")
            ? Directory.GetDirectories("/sys/class/power_supply").FirstOrDefault(d => Read(Path.Combine(d, "type")) == "Battery") : null;
        if (bat == null) return new JsonObject { ["ups_enable"] = false };
        bool ac = Directory.GetDirectories("/sys/class/power_supply").Any(d => Read(Path.Combine(d, "type")) == "Mains" && Read(Path.Combine(d, "online")) == "1");
        var o = new JsonObject { ["ups_enable"] = true, ["ups_status"] = ac ? "OL" : "OB DISCHRG", ["ups_model"] = Read(Path.Combine(bat, "model_name")) ?? Path.GetFileName(bat) };
        if (int.TryParse(Read(Path.Combine(bat, "capacity")), out int cap)) o["ups_charge"] = cap;
        return o;
    }
}
