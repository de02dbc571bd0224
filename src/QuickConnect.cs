/*
 * Turns a user-entered QuickConnect ID or link into a reachable base URL for the NAS. Resolve asks
 * the QuickConnect server for info on an HTTPS and a plain portal service, builds direct
 * candidates from the returned FQDN, DDNS and public IP, and pings them in parallel. The first
 * candidate in list order that answers with an expected ezid wins. If none does, it requests a
 * tunnel and probes relay hosts the same way, throwing QcException when all fail. All requests
 * share one lazily created HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NASBar {
public static partial class QuickConnect {
    // NASBAR_QC_URL preusmeri poizvedbe (npr. na nadomestni strežnik pri testih).
    public static string ServUrl = Environment.GetEnvironmentVariable("NASBAR_QC_URL") ?? "https://global.quickconnect.to/Serv.php";

    private static HttpClient http;
    /// <summary>
    /// Created on first use and then reused for every request. Cookies are off, so the tunnel
    /// cookie has to be added by hand, and certificates go through CertPins.Validate.
    /// </summary>
    private static HttpClient Http {
        get {
            if (http == null) {
                var handler = new HttpClientHandler {
                    UseCookies = false,
                    AllowAutoRedirect = true,
                    ServerCertificateCustomValidationCallback = CertPins.Validate
                };
                // The 12 s limit bounds server-info calls; pings stop earlier with their own
                // token.
                http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("NASBar-Windows/1.0");
            }
            return http;
        }
    }
    
    #region parsing id-ja
    /// <summary>Očisti v uporabniškem vnosu: quickconnect.to/data → data</summary>
    public static string ExtractId(string text) {
        var s = (text ?? string.Empty).Trim().ToLowerInvariant();
        if (s.Length == 0) return null;
        int i = s.IndexOf("://", StringComparison.Ordinal);
        if (i >= 0) s = s.Substring(i + 3);
        if (s.StartsWith("quickconnect.to/") || s.StartsWith("www.quickconnect.to/")) s = s.Substring(s.IndexOf('/') + 1);
        int j = s.IndexOfAny(new[] { '/', ':', '?' });
        if (j >= 0) s = s.Substring(0, j);
        // A subdomain form such as "ds221.quickconnect.to:5001" arrives here as
        // "ds221.quickconnect.to" and becomes "ds221".
        if (s.EndsWith(".quickconnect.to")) s = s.Substring(0, s.Length - ".quickconnect.to".Length);
        if (s.EndsWith(".quickconnect.cn")) s = s.Substring(0, s.Length - ".quickconnect.cn".Length);
        // Anything that still holds a dot, such as a bare IPv4 or another domain, or any character
        // other than a letter, digit, '-' or '_', gives null.
        if (s.Length == 0 || s.Contains(".") || !s.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_')) return null;
        return s;
    }

    /// <summary>»ds221« ali celo QuickConnect povezava. Čisti IPv4-ji niso QC.</summary>
    public static bool IsQuickConnect(string text) {
        return ExtractId(text) != null;
    }
    #endregion


    #region poizvedba serverja
    /// <summary>
    /// Values parsed from one service's answer. Port defaults to 5001, and an ExtPort of 0 means
    /// there is no separate external port.
    /// </summary>
    public class Entry {
        public List<string> LanIps = new List<string>();
        public string ServerId, Ddns, Fqdn, ExternalIp;
        public int Port = 5001, ExtPort;
        public string RelayRegion, RelayDn;
        public int? RelayPort;
    }

    /// <summary>
    /// Holds the LAN IPs, the HTTPS port, the HTTP port and the accepted ezid hashes. Resolve sets
    /// it before any probing, so it is set even when Resolve later throws, but not when the
    /// server-info request itself fails.
    /// </summary>
    public static Tuple<List<string>, int, int, string[]> LastLan;

    public static async Task<QcRoute> Resolve(string id, Action<string> log) {
        // Index 0 is the HTTPS portal entry and index 1 the plain one. Either may be null, but not
        // both, because ParseServerInfo throws in that case.
        var info = await ServerInfo(id, "get_server_info");
        var secure = info[0];
        var plain = info[1];
        string serverId = (secure != null ? secure.ServerId : null) ?? (plain != null ? plain.ServerId : null) ?? id;
        // Both the server ID's hash and the typed ID's hash are accepted as ezid. If neither entry
        // gives a server ID, the two hashes are equal.
        var expected = new[] { Md5(serverId), Md5(id) };
        var any = secure ?? plain;
        // When an entry is missing, its port falls back to 5001 for HTTPS or 5000 for HTTP.
        LastLan = Tuple.Create(any != null ? any.LanIps : new List<string>(), secure != null ? secure.Port : 5001, plain != null ? plain.Port : 5000, expected);

        var direct = new List<Tuple<string, string>>();
        Action<Entry, string> addDirect = (e, scheme) => {
            if (e == null) return;
            int port = e.Port;
            // An external port equal to the internal one would repeat a URL, so only a different
            // positive value adds candidates.
            int? extPort = e.ExtPort > 0 && e.ExtPort != port ? e.ExtPort : (int?)null;
            string fqdn = Clean(e.Fqdn);
            if (fqdn != null) {
                direct.Add(Tuple.Create(scheme + "://" + fqdn + ":" + port, "fqdn"));
                if (extPort.HasValue) direct.Add(Tuple.Create(scheme + "://" + fqdn + ":" + extPort, "fqdn"));
            }
            string ddns = Clean(e.Ddns);
            if (ddns != null) {
                direct.Add(Tuple.Create(scheme + "://" + ddns + ":" + port, "ddns"));
                if (extPort.HasValue) direct.Add(Tuple.Create(scheme + "://" + ddns + ":" + extPort, "ddns"));
            }
            string external = Clean(e.ExternalIp);
            // For the public IP the external port is tried before the internal one, the reverse of
            // fqdn and ddns.
            if (external != null && !IsPrivateIPv4(external)) {
                if (extPort.HasValue) direct.Add(Tuple.Create(scheme + "://" + external + ":" + extPort, "external"));
                direct.Add(Tuple.Create(scheme + "://" + external + ":" + port, "external"));
            }
        };
        addDirect(secure, "https");
        // Plain HTTP candidates are built only when there is no HTTPS entry at all.
        if (secure == null) addDirect(plain, "http");

        if (direct.Count > 0) {
            log("QuickConnect " + id + Loc.L(": neposredni kandidati ") + string.Join(", ", direct.Select(t => t.Item1)));
            var route = await FirstReachable(direct.Select(t => Tuple.Create(t.Item1, t.Item2, false)).ToList(), expected);
            if (route != null) {
                log("QuickConnect " + id + Loc.L(": uporabljam ") + route.Base + " (" + route.Kind + ", " + (int)route.Ms + " ms)");
                return route;
            }
        }

        Entry[] tunnel = null;
        // A failed tunnel request is only logged. Relay candidates still come from the earlier
        // server info and the fixed fallback host.
        try {
            tunnel = await ServerInfo(id, "request_tunnel");
        } catch (Exception ex) {
            log("request_tunnel: " + ex.Message);
        }
        // The relay source is chosen in this order: tunnel HTTPS entry, original HTTPS entry,
        // tunnel plain entry, original plain entry.
        var relay = (tunnel != null ? tunnel[0] : null) ?? secure ?? (tunnel != null ? tunnel[1] : null) ?? plain;
        var relays = new List<Tuple<string, string, bool>>();
        string relayDn = relay != null ? Clean(relay.RelayDn) : null;
        if (relayDn != null) {
            int relayPort = relay.RelayPort ?? 443;
            // Port 443 is left out of the URL; any other relay port is appended.
            relays.Add(Tuple.Create("https://" + relayDn + (relayPort == 443 ? string.Empty : ":" + relayPort), "relay", true));
        }
        string region = relay != null ? Clean(relay.RelayRegion) : null;
        if (region != null) relays.Add(Tuple.Create("https://" + id + "." + region + ".quickconnect.to", "relay", true));
        // The bare ID host is always added last, so the relay list is never empty.
        relays.Add(Tuple.Create("https://" + id + ".quickconnect.to", "relay", true));
        // Duplicate URLs are dropped and the first occurrence is kept, which preserves the
        // preference order.
        relays = relays.GroupBy(t => t.Item1).Select(g => g.First()).ToList();

        log("QuickConnect " + id + Loc.L(": kandidati prek posrednika ") + string.Join(", ", relays.Select(t => t.Item1)));
        var relayed = await FirstReachable(relays, expected);
        if (relayed != null) {
            log("QuickConnect " + id + Loc.L(": uporabljam ") + relayed.Base + Loc.L(" (posrednik, ") + (int)relayed.Ms + " ms)");
            return relayed;
        }
        // The count adds the direct candidates to the relay candidates left after deduplication.
        throw new QcException(Loc.L("NAS prek QuickConnect trenutno ni dosegljiv (noben od ") + (direct.Count + relays.Count) + Loc.L(" naslovov ni odgovoril)"));
    }

    private static string Clean(string h) {
        if (h == null) return null;
        h = h.Trim();
        // Empty text, whitespace and the literal NULL in any case all count as missing.
        return h.Length == 0 || h.ToUpperInvariant() == "NULL" ? null : h;
    }

    private static async Task<QcRoute> FirstReachable(List<Tuple<string, string, bool>> candidates, string[] expected) {
        // All candidates are pinged at once and awaited together, so the wait is bounded by the
        // slowest ping, about 5 s. The winner is still picked by list order, not by speed.
        var pings = candidates.Select(c => PingPong(c.Item1, c.Item3, expected)).ToArray();
        var times = await Task.WhenAll(pings);
        for (int i = 0; i < candidates.Count; i++) {
            if (times[i].HasValue) return new QcRoute { Base = candidates[i].Item1, Kind = candidates[i].Item2, Ms = times[i].Value };
        }
        return null;
    }

    /// <summary>Čas odziva kandidata v ms ali null, če ne odgovori ali je to drug NAS.</summary>
    public static async Task<double?> PingPong(string baseUrl, bool viaTunnel, string[] expectedMd5) {
        // The measured time covers connecting, TLS and reading the JSON body.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try {
            // Pingi imajo svojo, krajšo mejo, da nedosegljiv kandidat ne zadrži ostalih.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
            using (var req = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/webman/pingpong.cgi?action=cors&quickconnect=true")) {
                // Posrednik zahteva piškotek tunela; odjemalec piškotkov ne pošilja sam.
                if (viaTunnel) req.Headers.TryAddWithoutValidation("Cookie", "type=tunnel");
                var resp = await Http.SendAsync(req, cts.Token);
                // A non-200 status, a network error, a timeout or an unparseable body all yield
                // null rather than an exception, so one bad candidate never fails the others.
                if (resp.StatusCode != HttpStatusCode.OK) return null;
                var o = Json.Obj(Json.Parse(await Json.ReadText(resp)));
                // Šteje le NAS, čigar ezid je eden od pričakovanih odtisov.
                if (!Json.GetBool(o, "success") || !expectedMd5.Contains(Json.GetStr(o, "ezid"))) return null;
                return sw.Elapsed.TotalMilliseconds;
            }
        } catch {
            return null;
        }
    }

    private static async Task<Entry[]> ServerInfo(string id, string command) {
        // The same body is sent once per service id in a JSON array, and the answer array is read
        // in that same order, HTTPS first.
        Func<string, Dictionary<string, object>> body = serviceId => new Dictionary<string, object> {
            { "version", 1 },
            { "command", command },
            { "stop_when_error", false },
            { "stop_when_success", false },
            { "id", serviceId },
            { "serverID", id },
            { "is_gofile", false }
        };
        var request = new HttpRequestMessage(HttpMethod.Post, ServUrl);
        request.Content = new StringContent(Json.Serialize(new object[] { body("dsm_portal_https"), body("dsm_portal") }), Encoding.UTF8, "application/json");
        var response = await Http.SendAsync(request);
        if (response.StatusCode != HttpStatusCode.OK) throw new QcException(Loc.L("Strežnik QuickConnect je vrnil HTTP ") + (int)response.StatusCode);
        return ParseServerInfo(await Json.ReadText(response), id);
    }

    public static Entry[] ParseServerInfo(string text, string id) {
        var arr = Json.Arr(Json.Parse(text));
        if (arr == null) throw new QcException(Loc.L("Neveljaven odgovor strežnika QuickConnect"));
        int errHttps, errHttp;
        // A missing array element counts as an absent entry with errno -1.
        var secure = ParseEntry(arr.Length > 0 ? arr[0] : null, out errHttps);
        var plain = ParseEntry(arr.Length > 1 ? arr[1] : null, out errHttp);
        if (secure == null && plain == null) {
            // The larger errno of the two entries decides the message. Errno 3 or 4 gets the "not
            // enabled" text; any other value gets "not found" with the number.
            int errno = Math.Max(errHttps, errHttp);
            throw new QcException(errno == 4 || errno == 3
                ? Loc.L("QuickConnect za ID »") + id + Loc.L("« na NAS-u ni vklopljen (DSM → Nadzorna plošča → Zunanji dostop)")
                : Loc.L("QuickConnect ID »") + id + Loc.L("« ni najden (napaka ") + errno + ")");
        }
        return new[] { secure, plain };
    }

    private static Entry ParseEntry(object any, out int errno) {
        errno = -1;
        var obj = Json.Obj(any);
        if (obj == null) return null;
        // A missing errno reads as -1 and rejects the entry; only 0 counts as success.
        errno = (int)Json.GetNum(obj, "errno", -1);
        if (errno != 0) return null;
        var server = Json.GetObj(obj, "server");
        var service = Json.GetObj(obj, "service");
        var env = Json.GetObj(obj, "env");
        var external = Json.GetObj(server, "external");
        // relay_port stays nullable, so Resolve can fall back to 443 when it is absent.
        double? relayPort = Json.Num(Json.Get(service, "relay_port"));
        var lanIps = new List<string>();
        // Only private IPv4 interface addresses are kept, without duplicates and in the order
        // reported.
        foreach (var iface in Json.GetArr(server, "interface") ?? new object[0]) {
            string ip = Clean(Json.GetStr(Json.Obj(iface), "ip"));
            if (ip != null && IsPrivateIPv4(ip) && !lanIps.Contains(ip)) lanIps.Add(ip);
        }
        return new Entry {
            LanIps = lanIps,
            ServerId = Json.GetStr(server, "serverID"),
            Ddns = Json.GetStr(server, "ddns"),
            Fqdn = Json.GetStr(server, "fqdn"),
            ExternalIp = Json.GetStr(external, "ip"),
            Port = (int)Json.GetNum(service, "port", 5001),
            ExtPort = (int)Json.GetNum(service, "ext_port", 0),
            RelayRegion = Json.GetStr(env, "relay_region"),
            RelayDn = Json.GetStr(service, "relay_dn"),
            RelayPort = relayPort.HasValue ? (int)relayPort.Value : (int?)null
        };
    }

    /// <summary>
    /// Returns lowercase hex with no separators, the form compared against ezid in PingPong.
    /// </summary>
    public static string Md5(string s) {
        using (var md5 = MD5.Create()) {
            return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", string.Empty).ToLowerInvariant();
        }
    }

    /// <summary>
    /// Only the first two octets are checked, covering 10/8, 172.16–31, 192.168 and 127/8. Text
    /// that is not four dot-separated parts with numeric first two parts gives false; for example,
    /// "192.168.1" is false.
    /// </summary>
    public static bool IsPrivateIPv4(string ip) {
        var parts = ip.Split('.');
        int a, b;
        if (parts.Length != 4 || !int.TryParse(parts[0], out a) || !int.TryParse(parts[1], out b)) return false;
        return a == 10 || (a == 172 && b >= 16 && b <= 31) || (a == 192 && b == 168) || a == 127;
    }
    #endregion
}
}
