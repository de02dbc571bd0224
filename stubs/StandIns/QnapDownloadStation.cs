// Stand-in for QNAP Download Station's V4 API (/downloadstation/V4/...), as NASBar's QnapDownloadStation
// calls it: Misc/Login (password in Base64) gives a sid; Task/Query, Task/AddUrl, Task/AddTorrent (multipart,
// file "bts"), Task/Pause, Task/Start and Task/Delete work on tasks kept in memory. Replies are JSON with
// "error" (0 ok, 4 login failed, 5 session unknown, 8196 task exists, 16384 bad link, 16386 bad torrent).
// Nothing is downloaded: a task waits until paused or deleted. Qnap.cs maps it on the QTS host; run alone with
// args USER PASSWORD.
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Map keeps sessions and tasks in memory, shared by every route of one host under a single lock on
/// the task table, so stopping the host forgets them all; Run serves the same routes on their own.
/// </summary>
public static class QnapDownloadStation
{
    class DsTask { public string Hash, Name, Source, Temp, Move; public long Size; public int State; public long Created; }

    public static async Task Run(int port, string[] args)
    {
        var app = HostReadings.App(port);
        Map(app, args[0], args[1]);
        await app.RunAsync();
    }

    public static void Map(WebApplication app, string user, string pass)
    {
        var sids = new HashSet<string>();
        var tasks = new Dictionary<string, DsTask>();
        const string B = "/downloadstation/V4";
        IResult Reply(int error) => Results.Json(new Dictionary<string, object> { ["error"] = error });

        // Every task call needs a known sid; the body gets the form and the task table under one lock.
        void On(string path, Func<IFormCollection, IResult> body) => app.MapPost(B + path, async (HttpContext c) =>
        {
            var f = await c.Request.ReadFormAsync();
            lock (tasks) return sids.Contains(f["sid"].ToString()) ? body(f) : Reply(5);
        });
        IResult Add(string hash, string name, string source, long size, IFormCollection f)
        {
            if (tasks.ContainsKey(hash)) return Reply(8196);
            tasks[hash] = new DsTask { Hash = hash, Name = name, Source = source, Size = size, Temp = f["temp"], Move = f["move"],
                Created = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            return Reply(0);
        }

        app.MapPost(B + "/Misc/Login", async (HttpContext c) =>
        {
            var f = await c.Request.ReadFormAsync();
            string pwd;
            try { pwd = Encoding.UTF8.GetString(Convert.FromBase64String(f["pass"].ToString())); } catch { pwd = null; }
            if (f["user"] != user || pwd != pass) return Reply(4);
            string sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            lock (tasks) sids.Add(sid);
            return Results.Json(new Dictionary<string, object> { ["error"] = 0, ["sid"] = sid, ["user"] = user });
        });
        On("/Task/Query", f => Results.Json(new Dictionary<string, object>
        {
            ["error"] = 0, ["total"] = tasks.Count,
            ["data"] = tasks.Values.OrderBy(t => t.Created).Select(t => new Dictionary<string, object>
            {
                ["hash"] = t.Hash, ["source_name"] = t.Name, ["source"] = t.Source, ["state"] = t.State, ["size"] = t.Size,
                ["progress"] = 0, ["done"] = 0, ["total_up"] = 0, ["down_rate"] = 0, ["up_rate"] = 0,
                ["create_time"] = t.Created, ["temp"] = t.Temp, ["move"] = t.Move
            }).ToList(),
            ["status"] = new Dictionary<string, object> { ["down_rate"] = 0, ["up_rate"] = 0 }
        }));
        On("/Task/AddUrl", f =>
        {
            string url = f["url"].ToString().Trim();
            if (url.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
            {
                var q = System.Web.HttpUtility.ParseQueryString(url.Substring(url.IndexOf('?') + 1));
                string xt = q["xt"] ?? "";
                if (!xt.StartsWith("urn:btih:") || xt.Length != 49) return Reply(16384);
                return Add(xt.Substring(9).ToLowerInvariant(), q["dn"] ?? xt.Substring(9), url, 0, f);
            }
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return Reply(16384);
            return Add(Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url))).ToLowerInvariant(),
                Path.GetFileName(u.AbsolutePath) is { Length: > 0 } n ? n : u.Host, url, 0, f);
        });
        On("/Task/AddTorrent", f =>
        {
            var file = f.Files["bts"];
            if (file == null) return Reply(16386);
            using var ms = new MemoryStream(); file.CopyTo(ms);
            var t = Torrent(ms.ToArray());
            return t == null ? Reply(16386) : Add(t.Value.Hash, t.Value.Name, file.FileName, t.Value.Size, f);
        });
        foreach (var (path, state) in new[] { ("/Task/Pause", 1), ("/Task/Start", 0) })
            On(path, f =>
            {
                foreach (var h in f["hash"].ToString().Split(',')) if (tasks.TryGetValue(h, out var t)) t.State = state;
                return Reply(0);
            });
        On("/Task/Delete", f =>
        {
            foreach (var h in f["hash"].ToString().Split(',')) tasks.Remove(h);
            return Reply(0);
        });
    }

    /// Info hash (SHA-1 of the bencoded info dictionary), name and total length of a .torrent, or null.
    static (string Hash, string Name, long Size)? Torrent(byte[] d)
    {
        try
        {
            int p = 0; string name = null; long size = 0; int infoStart = -1, infoEnd = -1;
            // Walks the bencode; keys are read where a dictionary expects them.
            void Walk(int depth, string key)
            {
                char c = (char)d[p];
                if (c == 'i') { int e = Array.IndexOf(d, (byte)'e', p); if (key == "length") size += long.Parse(Encoding.ASCII.GetString(d, p + 1, e - p - 1)); p = e + 1; }
                else if (c == 'l') { p++; while (d[p] != 'e') Walk(depth + 1, null); p++; }
                else if (c == 'd')
                {
                    p++;
                    while (d[p] != 'e')
                    {
                        string k = Str();
                        int start = p;
                        if (depth == 1 && k == "name") { name = Str(); continue; }
                        Walk(depth + 1, k);
                        if (depth == 0 && k == "info") { infoStart = start; infoEnd = p; }
                    }
                    p++;
                }
                else Str();
            }
            string Str()
            {
                int colon = Array.IndexOf(d, (byte)':', p), n = int.Parse(Encoding.ASCII.GetString(d, p, colon - p));
                p = colon + 1 + n;
                return Encoding.UTF8.GetString(d, colon + 1, n);
            }
            Walk(0, null);
            if (infoStart < 0) return null;
            return (Convert.ToHexString(SHA1.HashData(d.AsSpan(infoStart, infoEnd - infoStart))).ToLowerInvariant(), name, size);
        }
        catch { return null; }
    }
}
