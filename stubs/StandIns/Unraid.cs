// Stand-in for the Unraid 7 API, as UnraidNas (src/UnraidNas.cs) speaks to it: POST /graphql with the x-api-key header,
// body {query, variables}. The query text is parsed just far enough to know which fields (and which docker mutation)
// are asked, and the reply carries exactly those, from the stand-in's own state: info, metrics, array (capacity,
// parities/disks/caches), docker containers and their start/stop/restart, notifications.warningsAndAlerts, upsDevices.
// CPU, memory and uptime come from this machine (/proc); the rest is set by the args:
//   key=APIKEY hostname=NAME product=MODEL manufacturer=NAME unraid=7.1.2 api=4.9.0
//   disk=parity|disk|cache:NAME:DEVICE:SIZE_GB:USED_GB[:TEMP[:STATUS]]   container=NAME:IMAGE:running|exited
//   alert=IMPORTANCE:SUBJECT:DESCRIPTION   ups=NAME:MODEL:STATUS:CHARGE:RUNTIME_S:LOAD   (repeatable)
// Without disk= there is one data disk "disk1" the size of this machine's root file system. Listens on 127.0.0.1 only.
using System.Text.Json;
using System.Text.RegularExpressions;

public static class Unraid
{
    class Sel { public string Name; public Dictionary<string, object> Args = new Dictionary<string, object>(); public List<Sel> Kids; }
    class Container { public string Id, Name, Image; public bool Running; public DateTime Since = DateTime.UtcNow; }

    static readonly object gate = new object();
    static string key = "", hostname = Environment.MachineName, product = "", manufacturer = "", unraid = "7.1.2", api = "4.9.0";
    static readonly List<Dictionary<string, object>> disks = new List<Dictionary<string, object>>(), alerts = new List<Dictionary<string, object>>(), ups = new List<Dictionary<string, object>>();
    static readonly List<Container> containers = new List<Container>();

    public static Task Run(int port, string[] args)
    {
        foreach (var (k, v, p) in TrueNas.Pairs(args))
        {
            switch (k)
            {
                case "key": key = v; break;
                case "hostname": hostname = v; break;
                case "product": product = v; break;
                case "manufacturer": manufacturer = v; break;
                case "unraid": unraid = v; break;
                case "api": api = v; break;
                case "disk": disks.Add(Disk(p[0], p[1], p[2], double.Parse(p[3]) * 1e6, double.Parse(p[4]) * 1e6, p.Length > 5 && p[5] != "" ? double.Parse(p[5]) : null, p.Length > 6 ? p[6] : "DISK_OK")); break;
                case "container": containers.Add(new Container { Id = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant(), Name = p[0], Image = string.Join(":", p[1..^1]), Running = p[^1] == "running" }); break;
                case "alert": alerts.Add(new Dictionary<string, object> { ["title"] = p[1], ["subject"] = p[1], ["description"] = string.Join(":", p.Skip(2)), ["importance"] = p[0].ToUpperInvariant() }); break;
                case "ups":
                    ups.Add(new Dictionary<string, object> { ["name"] = p[0], ["model"] = p[1], ["status"] = p[2],
                        ["battery"] = new Dictionary<string, object> { ["chargeLevel"] = int.Parse(p[3]), ["estimatedRuntime"] = int.Parse(p[4]) },
                        ["power"] = new Dictionary<string, object> { ["loadPercentage"] = int.Parse(p[5]) } });
                    break;
            }
        }
        if (disks.Count == 0)
        {
            var root = new DriveInfo("/");
            disks.Add(Disk("disk", "disk1", "sda", root.TotalSize / 1024.0, (root.TotalSize - root.AvailableFreeSpace) / 1024.0, null, "DISK_OK"));
        }

        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls("http://127.0.0.1:" + port);
        b.Logging.ClearProviders();
        var app = b.Build();
        app.MapPost("/graphql", async ctx =>
        {
            if (key.Length == 0 || ctx.Request.Headers["x-api-key"] != key)
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsJsonAsync(new { errors = new[] { new { message = "Unauthorized: invalid API key" } } });
                return;
            }
            object reply;
            try
            {
                using var doc = await JsonDocument.ParseAsync(ctx.Request.Body);
                var vars = doc.RootElement.TryGetProperty("variables", out var ve) && ve.ValueKind == JsonValueKind.Object
                    ? ve.EnumerateObject().ToDictionary(x => x.Name, x => (object)x.Value.ToString()) : new Dictionary<string, object>();
                lock (gate) reply = new { data = Execute(doc.RootElement.GetProperty("query").GetString(), vars) };
            }
            catch (Exception ex) when (ex is FormatException || ex is JsonException || ex is KeyNotFoundException)
            {
                reply = new { errors = new[] { new { message = ex.Message } }, data = (object)null };
            }
            await ctx.Response.WriteAsJsonAsync(reply);
        });
        return app.RunAsync();
    }

    static Dictionary<string, object> Disk(string group, string name, string device, double sizeKb, double usedKb, double? temp, string status) =>
        new Dictionary<string, object> { ["group"] = group, ["name"] = name, ["device"] = device, ["size"] = Math.Round(sizeKb), ["fsSize"] = Math.Round(sizeKb),
            ["fsUsed"] = Math.Round(usedKb), ["fsFree"] = Math.Round(sizeKb - usedKb), ["temp"] = temp, ["status"] = status,
            ["type"] = group == "parity" ? "PARITY" : group == "cache" ? "CACHE" : "DATA", ["isSpinning"] = group != "cache" };

    // ---- the query text ----

    static Dictionary<string, object> Execute(string query, Dictionary<string, object> vars)
    {
        // Only names, strings, numbers and punctuation are tokenized, and any other character,
        // such as the dots of a fragment spread, is dropped. Fragments and aliases, which a
        // GraphQL server such as the Unraid API resolves, are not understood here; an aliased
        // field ends in an unknown-field error.
        var tok = Regex.Matches(query, @"\$?[_A-Za-z][_0-9A-Za-z]*|""(?:[^""\\]|\\.)*""|-?\d+(?:\.\d+)?|[{}():!\[\],=@]").Select(m => m.Value).ToList();
        int i = 0;
        bool mutation = tok.Count > 0 && tok[0] == "mutation";
        while (i < tok.Count && tok[i] != "{")
        {
            if (tok[i] == "(") { int depth = 0; do { depth += tok[i] == "(" ? 1 : tok[i] == ")" ? -1 : 0; i++; } while (depth > 0); }
            else i++;
        }
        var root = Selection(tok, ref i, vars) ?? throw new FormatException("Syntax Error: expected a selection set");
        var data = new Dictionary<string, object>();
        foreach (var s in root)
            data[s.Name] = Project(mutation ? Mutate(s) : Resolve(s.Name), s.Kids, s.Name);
        return data;
    }

    /// <summary>
    /// Argument values are taken as single tokens, so a list or object value, which GraphQL allows,
    /// is not read as a whole here.
    /// </summary>
    static List<Sel> Selection(List<string> tok, ref int i, Dictionary<string, object> vars)
    {
        if (i >= tok.Count || tok[i] != "{") return null;
        i++;
        var list = new List<Sel>();
        while (i < tok.Count && tok[i] != "}")
        {
            var s = new Sel { Name = tok[i++] };
            if (i < tok.Count && tok[i] == "(")
            {
                for (i++; tok[i] != ")"; )
                {
                    string n = tok[i]; i += 2;                       // name ':'
                    string v = tok[i++];
                    s.Args[n] = v.StartsWith("$") ? (vars.TryGetValue(v.Substring(1), out var x) ? x : null) : v.Trim('"');
                    if (tok[i] == ",") i++;
                }
                i++;
            }
            s.Kids = Selection(tok, ref i, vars);
            list.Add(s);
            if (i < tok.Count && tok[i] == ",") i++;
        }
        i++;
        return list;
    }

    /// <summary>Keeps only the asked fields; an unknown field is an error, as a GraphQL server has it.</summary>
    static object Project(object v, List<Sel> kids, string type)
    {
        if (v == null || kids == null) return v;
        if (v is System.Collections.IList list) return list.Cast<object>().Select(x => Project(x, kids, type)).ToList();
        var d = (Dictionary<string, object>)v;
        var o = new Dictionary<string, object>();
        foreach (var k in kids)
            o[k.Name] = d.TryGetValue(k.Name, out var x) ? Project(x, k.Kids, k.Name) : throw new KeyNotFoundException("Cannot query field \"" + k.Name + "\" on type \"" + type + "\".");
        return o;
    }

    // ---- the state ----

    static object Resolve(string field)
    {
        switch (field)
        {
            case "info":
                return new Dictionary<string, object>
                {
                    ["os"] = new Dictionary<string, object> { ["hostname"] = hostname, ["uptime"] = DateTime.UtcNow.AddSeconds(-TrueNas.ProcUptime()).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'") },
                    ["versions"] = new Dictionary<string, object> { ["core"] = new Dictionary<string, object> { ["unraid"] = unraid, ["api"] = api } },
                    ["system"] = new Dictionary<string, object> { ["manufacturer"] = manufacturer, ["model"] = product }
                };
            case "metrics":
            {
                long[] m = TrueNas.Memory();
                return new Dictionary<string, object>
                {
                    ["cpu"] = new Dictionary<string, object> { ["percentTotal"] = HostReadings.CpuPercent() },
                    ["memory"] = new Dictionary<string, object> { ["total"] = m[0], ["used"] = m[0] - m[1], ["available"] = m[1], ["percentTotal"] = Math.Round(100.0 * (m[0] - m[1]) / m[0], 1) }
                };
            }
            case "array":
            {
                var data = disks.Where(d => (string)d["group"] == "disk").ToList();
                double total = data.Sum(d => (double)d["fsSize"]), used = data.Sum(d => (double)d["fsUsed"]);
                return new Dictionary<string, object>
                {
                    ["state"] = "STARTED",
                    ["capacity"] = new Dictionary<string, object> { ["kilobytes"] = new Dictionary<string, object> { ["total"] = total.ToString("F0"), ["used"] = used.ToString("F0"), ["free"] = (total - used).ToString("F0") } },
                    ["parities"] = disks.Where(d => (string)d["group"] == "parity").ToList(),
                    ["disks"] = data,
                    ["caches"] = disks.Where(d => (string)d["group"] == "cache").ToList()
                };
            }
            case "docker": return new Dictionary<string, object> { ["containers"] = containers.Select(Shape).ToList() };
            case "notifications": return new Dictionary<string, object> { ["warningsAndAlerts"] = alerts.Where(n => (string)n["importance"] != "INFO").ToList() };
            case "upsDevices": return ups;
        }
        throw new KeyNotFoundException("Cannot query field \"" + field + "\" on type \"Query\".");
    }

    static object Mutate(Sel s)
    {
        if (s.Name != "docker" || s.Kids == null) throw new KeyNotFoundException("Cannot query field \"" + s.Name + "\" on type \"Mutation\".");
        var o = new Dictionary<string, object>();
        foreach (var op in s.Kids)
        {
            string id = op.Args.TryGetValue("id", out var x) ? x as string : null;
            var c = containers.FirstOrDefault(k => k.Id == id) ?? throw new KeyNotFoundException("Container " + id + " not found");
            switch (op.Name)
            {
                case "start": if (c.Running) throw new FormatException("Container " + c.Name + " is already started"); c.Running = true; break;
                case "stop": if (!c.Running) throw new FormatException("Container " + c.Name + " is not running"); c.Running = false; break;
                case "restart": c.Running = true; break;
                default: throw new KeyNotFoundException("Cannot query field \"" + op.Name + "\" on type \"DockerMutations\".");
            }
            c.Since = DateTime.UtcNow;
            Console.WriteLine("docker " + op.Name + " " + c.Name);
            o[op.Name] = Shape(c);
        }
        return o;
    }

    static Dictionary<string, object> Shape(Container c)
    {
        int s = (int)(DateTime.UtcNow - c.Since).TotalSeconds;
        string ago = s < 60 ? s + " seconds" : s < 3600 ? s / 60 + " minutes" : s / 3600 + " hours";
        return new Dictionary<string, object>
        {
            ["id"] = c.Id, ["names"] = new List<object> { "/" + c.Name }, ["image"] = c.Image,
            ["state"] = c.Running ? "RUNNING" : "EXITED", ["status"] = c.Running ? "Up " + ago : "Exited (0) " + ago + " ago"
        };
    }
}
