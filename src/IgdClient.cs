/*
 * Reads an Internet Gateway Device over UPnP and fills a RouterSnapshot with connection status,
 * external address, link speed and traffic counters. Find discovers the gateway by SSDP search,
 * FetchDevice asks one known host directly, and Snapshot combines Find with Fill. Find caches its
 * result for ten minutes per gateway in static fields, so repeated snapshots skip discovery. Fill
 * also serves FritzClient and takes optional Digest credentials for it, while CleanTitle and
 * Vendor shape the tile title from the manufacturer and model strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace NASBar {
    // UPnP IGD client, runs on THIS PC. Finds the gateway, reads its description, then
    // the WANIPConnection/WANPPPConnection service: external IP, connection status,
    // link speed and traffic counters.
    public static class IgdClient {
        /// <summary>
        /// Last discovered device, the gateway it was found for, and when it was found in UTC; only
        /// a successful Find writes them.
        /// </summary>
        static Upnp.Device cached;
        static string cachedFor;
        static DateTime cachedAt;

        internal static HttpClient NewHttp(int seconds = 6) {
            // Proxy use is turned off so requests go straight to the LAN device. The caller owns
            // the client and disposes it.
            var h = new HttpClient(new HttpClientHandler { UseProxy = false });
            h.Timeout = TimeSpan.FromSeconds(seconds);
            return h;
        }

        /// <summary>
        /// Holds throughput state across UPnP snapshots, separate from FritzClient's meter.
        /// </summary>
        static readonly RateMeter meter = new RateMeter();

        public static async Task<Upnp.Device> Find(string gateway, bool fresh) {
            // A cached device is reused only for the same gateway and for under 600 seconds;
            // passing fresh forces a new search.
            if (!fresh && cached != null && cachedFor == gateway && (DateTime.UtcNow - cachedAt).TotalSeconds < 600)
                return cached;
            // The search runs on the thread pool through Task.Run and asks for both IGD versions.
            var found = await System.Threading.Tasks.Task.Run(() => Upnp.Search(new[] {
                "urn:schemas-upnp-org:device:InternetGatewayDevice:1",
                "urn:schemas-upnp-org:device:InternetGatewayDevice:2" }, 1800));
            // The gateway's own answer first, other responders after it.
            using (var http = NewHttp(5))
            foreach (var l in found.OrderBy(l => {
                // Responses from the configured gateway sort first (0), other responders next (1),
                // and unparseable locations last (2).
                try { return new Uri(l).Host == gateway ? 0 : 1; } catch { return 2; }
            }).ToArray()) {
                try {
                    var d = await Upnp.Describe(http, l);
                    // A null or failing description moves on to the next location; the first
                    // usable one is cached and returned. If none works, the result is null and the
                    // cache is left as it was.
                    if (d == null) continue;
                    cached = d; cachedFor = gateway; cachedAt = DateTime.UtcNow;
                    return d;
                } catch {}
            }
            return null;
        }

        // opis naprave prehoda same: M-SEARCH neposredno na host:ssdpPort, nato privzeti opis na httpPort; null, če ga ni
        public static async Task<Upnp.Device> FetchDevice(string host, int ssdpPort, int httpPort) {
            var locs = new List<string>();
            try {
                // A unicast M-SEARCH is sent to the given host rather than the multicast group, so
                // only that device should answer.
                using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
                    s.Bind(new IPEndPoint(IPAddress.Any, 0));
                    byte[] b = System.Text.Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: " + host + ":" + ssdpPort +
                        "\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
                    // IPAddress.Parse throws on a host name, which the outer catch absorbs,
                    // leaving only the fixed fallback location.
                    s.SendTo(b, new IPEndPoint(IPAddress.Parse(host), ssdpPort));
                    var buf = new byte[4096];
                    // Poll takes microseconds, so this waits up to 1.5 seconds, and only one reply
                    // datagram is read.
                    if (s.Poll(1500 * 1000, SelectMode.SelectRead)) {
                        var m = System.Text.RegularExpressions.Regex.Match(System.Text.Encoding.ASCII.GetString(buf, 0, s.Receive(buf)), @"(?im)^location:\s*(\S+)");
                        if (m.Success) locs.Add(m.Groups[1].Value);
                    }
                }
            } catch {}
            // The rootDesc.xml guess is added after any SSDP location, so the advertised location
            // is tried first.
            locs.Add("http://" + host + ":" + httpPort + "/rootDesc.xml");
            using (var http = NewHttp(3))
                foreach (var l in locs) {
                    // The first location where Describe does not throw decides the result, even
                    // when that result is null.
                    try { return await Upnp.Describe(http, l); } catch {}
                }
            return null;
        }

        public static async Task<RouterSnapshot> Snapshot(string gateway) {
            var d = await Find(gateway, false);
            if (d == null) throw new Exception(Loc.L("Usmerjevalnik ne odgovarja na UPnP – vklopi UPnP v njegovih nastavitvah ali izberi drugo vrsto."));
            var snap = new RouterSnapshot { Kind = "upnp", Title = CleanTitle(d) };
            using (var http = NewHttp())
                await Fill(http, d, snap, meter);
            // A device that answers but yields no rows, no status and no address is reported as a
            // failure instead of an empty tile.
            if (snap.Rows.Count == 0 && snap.WanUp == null && snap.ExternalIP == null)
                throw new Exception(Loc.L("Usmerjevalnik ne da odgovora o stanju."));
            return snap;
        }

        // Only the model name; a generic or miniupnp name falls back to the friendly name.
        static string CleanTitle(Upnp.Device d) {
            var model = (d.Model ?? string.Empty).Trim();
            // An empty model, the generic IGD model name, or a miniupnp model switches to the
            // friendly name. A miniupnp friendly name is then dropped too.
            if (model.Length == 0 || model.Equals("Internet Gateway Device", StringComparison.OrdinalIgnoreCase) ||
                model.IndexOf("miniupnp", StringComparison.OrdinalIgnoreCase) >= 0)
                model = (d.Friendly ?? string.Empty).Trim();
            if (model.IndexOf("miniupnp", StringComparison.OrdinalIgnoreCase) >= 0) model = string.Empty;
            var vendor = Vendor(d.Manufacturer);
            if (model.Length == 0) return vendor ?? Loc.L("Usmerjevalnik");
            // The vendor is put in front only when the model does not already contain it:
            // manufacturer "ASUSTeK" with model "RT-AC68U" gives "ASUS RT-AC68U", while friendly
            // name "ASUS RT-AC68U" stays as it is.
            return (vendor != null && model.IndexOf(vendor, StringComparison.OrdinalIgnoreCase) < 0) ? vendor + " " + model : model;
        }

        // "AVM" is FRITZ!'s UPnP manufacturer id; everyone else reports their own name.
        // Recognised vendors get their proper spelling, so the title reads "ASUS RT-AC68U"
        // instead of the manufacturer's ALL CAPS; anything unknown keeps only its first word.
        public static string Vendor(string manufacturer) {
            var m = (manufacturer ?? string.Empty).Trim();
            if (m.Length == 0) return null;
            var known = new[] { "ASUS", "AVM", "TP-Link", "Netgear", "Linksys", "Ubiquiti",
                "MikroTik", "Huawei", "ZTE", "Zyxel", "Technicolor", "Sagemcom", "Nokia",
                "Xiaomi", "D-Link", "Tenda", "OpenWrt", "Synology", "Arris", "Iskratel" };
            // Matching is a case-insensitive substring test, and the first match in array order
            // wins.
            foreach (var k in known)
                if (m.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)
                    return k == "AVM" ? "FRITZ!Box" : k;
            if (m.IndexOf("miniupnp", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            // An unknown manufacturer keeps its first word before a space or comma: "Acme
            // Networks, Inc." gives "Acme".
            return m.Split(new[] { ' ', ',' })[0];
        }

        internal static async Task Fill(HttpClient http, Upnp.Device d, RouterSnapshot snap, RateMeter rm, Upnp.Digest auth = null) {
            // Find a WAN connection service among the device's services.
            Upnp.Service s = null; Dictionary<string, string> r = null;
            foreach (var c in d.Services) {
                if (!c.Type.Contains("WANIPConnection") && !c.Type.Contains("WANPPPConnection")) continue;
                // The first WAN IP or PPP service that answers GetStatusInfo is used for every
                // later call.
                var probe = await Upnp.TryCall(http, c, "GetStatusInfo", auth);
                if (probe != null) { s = c; r = probe; break; }
            }
            // Returns without throwing, so callers see only what they had before and must check
            // for an empty snapshot themselves.
            if (s == null || r == null) return;  // there is a device but no usable WAN service

            string status = null;
            if (r.TryGetValue("NewConnectionStatus", out status)) {
                bool up = string.Equals(status, "Connected", StringComparison.OrdinalIgnoreCase);
                snap.WanUp = up;
                // Any status other than Connected is shown as the status text passed through
                // Loc.L.
                snap.Rows.Add(Tuple.Create(Loc.L("Povezava"), up ? Loc.L("povezan") : Loc.L(status)));
            }
            snap.Uptime = Upnp.Lng(r, "NewUptime");
            // The external address has an action of its own.
            var ipRes = await Upnp.TryCall(http, s, "GetExternalIPAddress", auth);
            if (ipRes != null && ipRes.TryGetValue("NewExternalIPAddress", out var ip)) {
                // The address is kept only if it parses as IPv4 or IPv6, so an empty or malformed
                // reply leaves ExternalIP null.
                if (IPAddress.TryParse(ip, out var a) && (a.AddressFamily == AddressFamily.InterNetwork || a.AddressFamily == AddressFamily.InterNetworkV6))
                    snap.ExternalIP = Upnp.Str(a);
            }
            // Link properties and the traffic counters for the throughput meter.
            var via = s;
            var itfRes = await Upnp.TryCall(http, s, "GetCommonLinkProperties", auth);
            // via records which service was asked for link properties, falling back to the
            // WANCommonInterfaceConfig sibling, and the meter later reads counters from it.
            if (itfRes == null) { via = s.Sibling("WANCommonInterfaceConfig:1"); itfRes = await Upnp.TryCall(http, via, "GetCommonLinkProperties", auth); }
            if (itfRes != null) {
                if (itfRes.TryGetValue("NewLayer1DownstreamMaxBitRate", out var down) && itfRes.TryGetValue("NewLayer1UpstreamMaxBitRate", out var upb)) {
                    var accessType = WanType(itfRes.ContainsKey("NewWANAccessType") ? itfRes["NewWANAccessType"] : null) ?? Loc.L("neznana vrsta");
                    long dv, uv;
                    // The access type is stored once both bit rates are present, even when they do
                    // not parse as numbers.
                    snap.WanType = accessType;
                    if (long.TryParse(down, out dv) && long.TryParse(upb, out uv)) {
                        snap.LinkDown = dv; snap.LinkUp = uv;
                        snap.Rows.Add(Tuple.Create(Loc.L("Povezava"),
                            accessType + ": ↓" + RouterSnapshot.RateText(dv) + " / ↑" + RouterSnapshot.RateText(uv)));
                    }
                }
                if (itfRes.TryGetValue("NewPhysicalLinkStatus", out var phys) &&
                    !string.Equals(phys, "Up", StringComparison.OrdinalIgnoreCase)) snap.WanUp = false;
            }
            {
                // The timestamp, the service in via and the same Digest credentials go to the
                // meter, which updates the snapshot's traffic data.
                await rm.Feed(snap, via, http, auth, DateTimeOffset.UtcNow, "WANIPv6Connection");
            }
            // This check is reached only when a WAN service answered, and fails when none of the
            // calls produced data.
            if (snap.Rows.Count == 0 && snap.WanUp == null && snap.ExternalIP == null)
                throw new Exception("IGD: no data");
        }

        static string WanType(string t) {
            // Codes are compared in upper case, so "X_AVM-DE_Fiber" maps to the fiber label. An
            // empty or null type gives null, which Fill replaces with its unknown-type text.
            var code = (t ?? string.Empty).ToUpperInvariant();
            switch (code) {
                case "DSL": return "DSL";
                case "ETHERNET": return "Ethernet";
                case "POTS": return Loc.L("telefonska linija");
                case "CABLE": case "DOCSIS": return Loc.L("kabel");
                case "X_AVM-DE_FIBER": case "FIBER": return Loc.L("optika");
                case "X_AVM-DE_UMTS": case "X_AVM-DE_LTE": case "LTE": return Loc.L("mobilno");
                case "": return null;
            }
            // An unrecognised type is returned as given, in its original case.
            return t;
        }
    }
}
