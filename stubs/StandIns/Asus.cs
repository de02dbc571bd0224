// Stand-in for an ASUS router (ASUSWRT with AiMesh), as NASBar's AsusClient uses it: POST /login.cgi with
// login_authorization=Base64(user:password) sets the asus_token cookie (a wrong login gets error_status 3 and no
// cookie); GET /get_clientlist.asp and /get_allclientlist.asp, with that cookie, return the JavaScript the router's
// pages read (get_cfg_clientlist: the AiMesh nodes; get_allclientlist: the clients per node and band), built from
// the stand-in's own node and client lists. Without a valid token they answer with the login page.
// Args: USER PASSWORD [newfw=FIRMWARE] (a firmware the main router offers as an update), and repeatable
// node=ALIAS:MODEL:IP:FIRMWARE:RE_PATH:RSSI5G:MAC (the first is the main router; RE_PATH 0 main, 1 cable, 4 5 GHz)
// and client=IP:NODE_IP:BAND:RSSI:MAC (BAND 2G, 5G or wired_mac), MACs last; without them, three nodes and clients.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class Asus
{
    record Node(string Alias, string Model, string Ip, string Fw, int RePath, int Rssi5g, string Mac)
    {
        // The node's 2.4 and 5 GHz radios: the MACs after its own.
        public string Ap(int n) => Mac[..^2] + (Convert.ToInt32(Mac[^2..], 16) + n).ToString("X2");
    }
    record Client(string Ip, string NodeIp, string Band, int Rssi, string Mac);

    public static async Task Run(int port, string[] args)
    {
        string user = args[0], pass = args[1], newFw = HostReadings.Opt(args, "newfw") ?? "";
        var tokens = new HashSet<string>();
        var nodes = args.Where(a => a.StartsWith("node=")).Select(a => a[5..].Split(':', 7))
            .Select(f => new Node(f[0], f[1], f[2], f[3], int.Parse(f[4]), int.Parse(f[5]), f[6])).ToList();
        var clients = args.Where(a => a.StartsWith("client=")).Select(a => a[7..].Split(':', 5))
            .Select(f => new Client(f[0], f[1], f[2], int.Parse(f[3]), f[4])).ToList();
        // The main router (re_path 0), a satellite on 5 GHz backhaul and one on cable.
        if (nodes.Count == 0) nodes.AddRange(new Node[]
        {
            new("", "ZenWiFi XT8", "127.0.0.1", "3004_388.8_4", 0, 0, "04:D9:F5:10:00:01"),
            new("Living room", "ZenWiFi XT8", "192.168.50.2", "3004_388.8_4", 4, -58, "04:D9:F5:20:00:01"),
            new("Office", "RT-AX58U", "192.168.50.3", "3004_388.8_2", 1, 0, "04:D9:F5:30:00:01"),
        });
        if (clients.Count == 0) clients.AddRange(new Client[]
        {
            new("192.168.50.20", "192.168.50.2", "5G", -61, "3C:7C:3F:11:22:33"),
            new("192.168.50.30", "127.0.0.1", "wired_mac", 0, "00:11:32:AA:BB:CC"),
            new("192.168.50.41", "192.168.50.3", "2G", -70, "A4:83:E7:01:02:03"),
        });
        var app = HostReadings.App(port);

        app.MapPost("/login.cgi", async (HttpContext c) =>
        {
            var f = await c.Request.ReadFormAsync();
            string given;
            try { given = Encoding.UTF8.GetString(Convert.FromBase64String(f["login_authorization"].ToString())); } catch { given = null; }
            if (given != user + ":" + pass) return Results.Content("{\"error_status\":\"3\"}", "application/json");
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            lock (tokens) tokens.Add(token);
            c.Response.Headers.SetCookie = "asus_token=" + token + "; HttpOnly;";
            return Results.Content("{\"asus_token\":\"" + token + "\"}", "application/json");
        });

        bool Known(HttpContext c) { lock (tokens) return tokens.Contains(c.Request.Cookies["asus_token"] ?? ""); }
        IResult Login() => Results.Content("<html><head><script>top.location.href='/Main_Login.asp';</script></head></html>", "text/html");

        app.MapGet("/get_clientlist.asp", (HttpContext c) =>
        {
            if (!Known(c)) return Login();
            var list = nodes.Select((n, i) => new Dictionary<string, object>
            {
                ["alias"] = n.Alias, ["model_name"] = n.Model.Replace(" ", ""), ["ui_model_name"] = n.Model, ["ip"] = n.Ip, ["mac"] = n.Mac,
                ["fwver"] = n.Fw, ["newfwver"] = i == 0 ? newFw : "", ["online"] = "1", ["re_path"] = n.RePath.ToString(),
                ["rssi5g"] = n.Rssi5g == 0 ? "" : n.Rssi5g.ToString(), ["band_num"] = "3", ["ap2g"] = n.Ap(1), ["ap5g"] = n.Ap(2),
                ["pap5g"] = n.RePath == 4 ? nodes[0].Ap(2) : "",
            });
            return Results.Content("var get_cfg_clientlist = [" + JsonSerializer.Serialize(list) + "];\n", "text/javascript");
        });

        app.MapGet("/get_allclientlist.asp", (HttpContext c) =>
        {
            if (!Known(c)) return Login();
            var byNode = nodes.ToDictionary(n => n.Mac, n => clients.Where(x => x.NodeIp == n.Ip).GroupBy(x => x.Band)
                .ToDictionary(g => g.Key, g => g.ToDictionary(x => x.Mac, x => new Dictionary<string, string> { ["ip"] = x.Ip, ["rssi"] = x.Rssi.ToString() })));
            return Results.Content("var get_allclientlist = [" + JsonSerializer.Serialize(byNode) + "];\n", "text/javascript");
        });
        await app.RunAsync();
    }
}
