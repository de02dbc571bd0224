// Stand-in for an AVM FRITZ!Box's TR-064 interface, as NASBar's FritzClient uses it: /tr64desc.xml, SOAP actions
// behind HTTP Digest auth (MD5, qop=auth; the first request without credentials gets the 401 challenge), the WAN
// actions of the IGD stand-in (Igd.Wan), DeviceInfo:1 GetInfo, and Hosts:1 X_AVM-DE_GetHostListPath with the host
// list XML at that path (valid for the session it names).
// Args: USER PASSWORD [ip=…] [down=…] [up=…] [type=…] (the WAN options of Igd) [host=IP:NAME:active|inactive:MAC]
// (repeatable, the host list; without it: this machine (active) and a few known devices, some of them switched off).
// Uptime counts from the start.
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

public static class Fritz
{
    const string Realm = "F!Box SOAP-Auth", Firmware = "154.07.57";

    public static async Task Run(int port, string[] args)
    {
        string user = args[0], pass = args[1];
        var wan = new Igd.Wan(args);
        var nonces = new HashSet<string>();
        var sessions = new HashSet<string>();
        DateTime start = DateTime.UtcNow;
        var hosts = args.Where(a => a.StartsWith("host=")).Select(a => a[5..].Split(':', 4))
            .Select(f => (Ip: f[0], Mac: f[3], Name: f[1], Active: f[2] == "active")).ToList();
        if (hosts.Count == 0) hosts.AddRange(new[]
        {
            ("192.168.178.20", "3C:7C:3F:11:22:33", Environment.MachineName, true),
            ("192.168.178.30", "00:11:32:AA:BB:CC", "nas", true),
            ("192.168.178.41", "A4:83:E7:01:02:03", "phone", false),
            ("192.168.178.52", "B8:27:EB:44:55:66", "printer", false),
        });
        var app = HostReadings.App(port);

        app.MapGet("/tr64desc.xml", () => Results.Content(Igd.Description("AVM", "FRITZ!Box 7590", wan.Udn,
            ("urn:dslforum-org:service:DeviceInfo:1", "/upnp/control/deviceinfo"),
            ("urn:dslforum-org:service:Hosts:1", "/upnp/control/hosts"),
            ("urn:dslforum-org:service:WANCommonInterfaceConfig:1", "/upnp/control/wancommonifconfig1"),
            ("urn:dslforum-org:service:WANIPConnection:1", "/upnp/control/wanipconnection1")).ToString(), "text/xml", Encoding.UTF8));

        app.MapPost("/upnp/control/{name}", async (HttpContext c) =>
        {
            if (!Authorized(c.Request.Headers.Authorization.ToString(), user, pass, nonces))
            {
                string nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                lock (nonces) nonces.Add(nonce);
                c.Response.Headers.WWWAuthenticate = "Digest realm=\"" + Realm + "\", nonce=\"" + nonce + "\", algorithm=MD5, qop=\"auth\"";
                return Results.Content("<HTML><HEAD><TITLE>401 Unauthorized (ERR_NONE)</TITLE></HEAD><BODY>401 Unauthorized</BODY></HTML>", "text/html", Encoding.UTF8, 401);
            }
            return await wan.Soap(c, (service, action) =>
            {
                if (service.EndsWith(":DeviceInfo:1") && action == "GetInfo")
                    return new() { ["NewManufacturerName"] = "AVM", ["NewModelName"] = "FRITZ!Box 7590", ["NewSoftwareVersion"] = Firmware,
                        ["NewSerialNumber"] = wan.Udn.Substring(0, 12), ["NewUpTime"] = (long)(DateTime.UtcNow - start).TotalSeconds };
                if (service.EndsWith(":Hosts:1") && action == "X_AVM-DE_GetHostListPath")
                {
                    string sid = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                    lock (sessions) sessions.Add(sid);
                    return new() { ["NewX_AVM-DE_HostListPath"] = "/devicehostlist.lua?sid=" + sid };
                }
                return null;
            });
        });

        app.MapGet("/devicehostlist.lua", (HttpContext c) =>
        {
            lock (sessions) if (!sessions.Contains(c.Request.Query["sid"].ToString())) return Results.StatusCode(403);
            var list = new XElement("List", hosts.Select((h, i) => new XElement("Item", new XElement("Index", i + 1), new XElement("IPAddress", h.Ip),
                new XElement("MACAddress", h.Mac), new XElement("Active", h.Active ? 1 : 0), new XElement("HostName", h.Name),
                new XElement("InterfaceType", "Ethernet"))));
            return Results.Content("<?xml version=\"1.0\"?>" + list, "text/xml", Encoding.UTF8);
        });
        await app.RunAsync();
    }

    static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    // Checks an "Authorization: Digest …" header against a nonce this box issued (RFC 2617, MD5 or MD5-sess, qop=auth or none).
    static bool Authorized(string header, string user, string pass, HashSet<string> nonces)
    {
        if (!header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase)) return false;
        var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(header.Substring(7), "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))"))
            p[m.Groups[1].Value] = m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2].Value : m.Groups[3].Value;
        if (!p.TryGetValue("nonce", out var nonce) || !p.TryGetValue("response", out var resp) || p.GetValueOrDefault("username") != user) return false;
        lock (nonces) if (!nonces.Contains(nonce)) return false;
        string ha1 = Md5(user + ":" + Realm + ":" + pass);
        if (string.Equals(p.GetValueOrDefault("algorithm"), "MD5-sess", StringComparison.OrdinalIgnoreCase)) ha1 = Md5(ha1 + ":" + nonce + ":" + p.GetValueOrDefault("cnonce"));
        string ha2 = Md5("POST:" + p.GetValueOrDefault("uri"));
        string expect = p.ContainsKey("qop")
            ? Md5(ha1 + ":" + nonce + ":" + p.GetValueOrDefault("nc") + ":" + p.GetValueOrDefault("cnonce") + ":" + p["qop"] + ":" + ha2)
            : Md5(ha1 + ":" + nonce + ":" + ha2);
        return expect == resp;
    }
}
