// Stand-in for a QNAP NAS running QTS: the cgi-bin API NASBar's QnapNas speaks (authLogin.cgi login with
// XML replies and the SID in the query, sysinfo, disk usage, SMART, power and firmware), with QNAP Download
// Station V4 (QnapDownloadStation.cs) on the same host, as the client expects.
// Args: USER PASSWORD [data=DIR] [update=VERSION]. CPU, memory, temperature and disks come from this machine
// (/proc, /sys); the one volume is the data folder (default: a new temp folder), its used size what the folder
// holds. update= is the firmware the box offers. A restart drops the sessions and starts the uptime again;
// a shutdown stops the stand-in.
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

public static class Qnap
{
    const string FwVersion = "5.2.0", FwNumber = "2860", FwBuild = "20240417";

    public static async Task Run(int port, string[] args)
    {
        string user = args[0], pass = args[1], data = HostReadings.DataDir(args), update = HostReadings.Opt(args, "update") ?? "";
        var sids = new HashSet<string>();
        DateTime boot = DateTime.UtcNow.AddSeconds(-TrueNas.ProcUptime());
        var app = HostReadings.App(port);

        XElement Reply(params object[] content) => new XElement("QDocRoot", new XAttribute("version", "1.0"), content);
        IResult Xml(XElement x) => Results.Content(x.ToString(), "text/xml", Encoding.UTF8);
        bool Known(HttpContext c) { lock (sids) return sids.Contains(c.Request.Query["sid"].ToString()); }
        // Each call with an unknown SID gets authPassed 0, as a logged-out QTS does.
        IResult Authed(HttpContext c, Func<XElement> body) => Known(c) ? Xml(body()) : Xml(Reply(new XElement("authPassed", 0)));

        app.MapPost("/cgi-bin/authLogin.cgi", async (HttpContext c) =>
        {
            var f = await c.Request.ReadFormAsync();
            string pwd;
            try { pwd = Encoding.UTF8.GetString(Convert.FromBase64String(f["pwd"].ToString())); } catch { pwd = null; }
            if (f["user"] != user || pwd != pass)
                return Xml(Reply(new XElement("authPassed", 0), new XElement("errorValue", -1)));
            string sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            lock (sids) sids.Add(sid);
            return Xml(Reply(new XElement("authPassed", 1), new XElement("authSid", sid), new XElement("isAdmin", 1),
                new XElement("username", user)));
        });
        app.MapGet("/cgi-bin/authLogout.cgi", (HttpContext c) =>
        {
            lock (sids) sids.Remove(c.Request.Query["sid"].ToString());
            return Xml(Reply(new XElement("authPassed", 0)));
        });
        app.MapGet("/cgi-bin/management/manaRequest.cgi", (HttpContext c) => c.Request.Query["subfunc"] != "sysinfo" ? Results.NotFound() : Authed(c, () =>
        {
            var up = DateTime.UtcNow - boot;
            long[] mem = TrueNas.Memory();
            double? temp = TrueNas.CpuTemp();
            return Reply(new XElement("authPassed", 1), new XElement("func", new XElement("name", "sysinfo"), new XElement("ownContent",
                new XElement("model", new XElement("modelName", "TS-464"), new XElement("displayModelName", "TS-464"), new XElement("is_zfs", 0)),
                new XElement("firmware", new XElement("version", FwVersion), new XElement("number", FwNumber), new XElement("build", FwBuild)),
                new XElement("hostname", Environment.MachineName),
                new XElement("uptime_day", up.Days), new XElement("uptime_hour", up.Hours), new XElement("uptime_min", up.Minutes), new XElement("uptime_sec", up.Seconds),
                temp.HasValue ? new XElement("sys_tempc", (int)temp.Value) : null,
                new XElement("total_memory", mem[0] >> 20), new XElement("free_memory", mem[1] >> 20),
                new XElement("cpu_usage", HostReadings.CpuPercent().ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " %"))));
        }));
        app.MapGet("/cgi-bin/management/chartReq.cgi", (HttpContext c) => c.Request.Query["chart_func"] != "disk_usage" ? Results.NotFound() : Authed(c, () =>
        {
            long total = new DriveInfo(data).TotalSize, used = HostReadings.DirSize(data);
            return Reply(new XElement("authPassed", 1),
                new XElement("volumeList", new XElement("volume", new XElement("volumeValue", 1), new XElement("volumeLabel", "DataVol1"),
                    new XElement("volumeStatus", 0))),
                new XElement("volumeUseList", new XElement("volumeUse", new XElement("volumeValue", 1),
                    new XElement("total_size", total), new XElement("free_size", total - used))));
        }));
        app.MapGet("/cgi-bin/disk/qsmart.cgi", (HttpContext c) => Authed(c, () => Reply(new XElement("authPassed", 1),
            new XElement("Disk_Info", HostReadings.Disks().Select((d, i) => new XElement("entry",
                new XElement("Disk_Alias", "Disk " + (i + 1)), new XElement("Model", d.Model), new XElement("Vendor", ""),
                new XElement("Health", "OK"), new XElement("hd_is_ssd", d.Ssd ? 1 : 0), new XElement("Capacity", d.Size)))))));
        app.MapGet("/cgi-bin/sys/sysRequest.cgi", (HttpContext c) => Authed(c, () =>
        {
            string sub = c.Request.Query["subfunc"];
            if (sub == "firm_update") return Reply(new XElement("authPassed", 1), new XElement("func", new XElement("ownContent", new XElement("newVersion", update))));
            if (sub != "power_mgmt") return Reply(new XElement("authPassed", 1), new XElement("result", -1));
            string apply = c.Request.Query["apply"];
            Console.WriteLine("power: " + apply);
            // Either way the sessions end; a restart starts the uptime again, a shutdown stops the box.
            lock (sids) sids.Clear();
            if (apply == "restart") boot = DateTime.UtcNow;
            else if (apply == "shutdown") _ = Task.Delay(300).ContinueWith(_ => app.StopAsync());
            return Reply(new XElement("authPassed", 1), new XElement("result", apply == "restart" || apply == "shutdown" ? 0 : -1));
        }));
        QnapDownloadStation.Map(app, user, pass);
        await app.RunAsync();
    }
}

/// Shared by the stand-ins: the app on 127.0.0.1, key=value options, a data folder, and this machine's CPU,
/// memory and disks (the /proc readers are TrueNas.cs's).
public static class HostReadings
{
    public static WebApplication App(int port)
    {
        var b = WebApplication.CreateSlimBuilder();
        b.Logging.ClearProviders();
        b.WebHost.UseUrls("http://127.0.0.1:" + port);
        return b.Build();
    }

    /// The value of a "key=value" argument, or null.
    public static string Opt(string[] args, string key) =>
        args.Where(a => a.StartsWith(key + "=")).Select(a => a.Substring(key.Length + 1)).FirstOrDefault();

    public static string DataDir(string[] args)
    {
        string d = Opt(args, "data") ?? Path.Combine(Path.GetTempPath(), "standin-nas-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// Percent of CPU time busy over a fifth of a second.
    public static double CpuPercent()
    {
        var a = TrueNas.CpuTimes();
        Thread.Sleep(200);
        return TrueNas.CpuPercent(a, TrueNas.CpuTimes());
    }

    /// Memory in kB: total and available.
    public static void Memory(out long totalKb, out long availableKb)
    {
        long[] m = TrueNas.Memory();
        totalKb = m[0] / 1024; availableKb = m[1] / 1024;
    }

    public static long DirSize(string dir) => new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    /// This machine's block devices (no loop, RAM or mapper devices): name, model, size in bytes, SSD.
    public static List<(string Name, string Model, long Size, bool Ssd)> Disks()
    {
        var list = new List<(string, string, long, bool)>();
        foreach (var d in Directory.Exists("/sys/block") ? Directory.GetDirectories("/sys/block").OrderBy(x => x) : Enumerable.Empty<string>())
        {
            string n = Path.GetFileName(d);
            if (n.StartsWith("loop") || n.StartsWith("ram") || n.StartsWith("zram") || n.StartsWith("dm-")) continue;
            long size = long.TryParse(Read(d + "/size"), out long s) ? s * 512 : 0;
            if (size == 0) continue;
            list.Add((n, Read(d + "/device/model") ?? n, size, Read(d + "/queue/rotational") == "0"));
        }
        return list;
    }

    static string Read(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() : null;
}
