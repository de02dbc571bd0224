/*
 * Finds NAS boxes on the local IPv4 subnet by sweeping hosts .1 to .254, probing a fixed port list
 * on each host over TCP and then matching text in the web replies of the open ports. It also
 * offers single-host latency probes, an internet speed test, a parser for the PC's Wi-Fi link and
 * MAC normalization. FindNas takes the subnet from Gateway or Product.ScanSubnet and runs one task
 * per host, throttled by a shared semaphore. It hands each host's open ports to Identify, which
 * fetches pages through Get. Matches are collected in a shared list under a lock and returned
 * sorted by address.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.XPath;

namespace NASBar
{
    // AUTODISCOVERY: detect the TYPE of a box (DSM/ugOS/QTS/TrueNAS/Unraid) by its web interface, in one subnet sweep. null means it is not recognized.
    // Specifically: for each of 254 addresses, TCP connect to ports 5001, 5000, 9443, 9999, 8080, 443, 80. At most 96 addresses at a time (SemaphoreSlim).
    // For each open port: GET /webapi/query.cgi?api=SYNO.API.Info -> body contains "SYNO.API.Auth" -> synology; 9443/9999 "/" body contains ugreen or UGOS -> ugreen;
    // GET /cgi-bin/authLogin.cgi -> "QDocRoot" -> qnap; GET / body contains "TrueNAS" or "FreeNAS" -> truenas; contains "unraid" (443/80) -> unraid; GET /login body contains "unraid" (port 443) -> unraid.
    // List is sorted by IP.
    // 8080/443/80 verify content, NOT "port => Synology".

    public static class NetTools
    {
        /// <summary>
        /// Pure pass-through to FindNas, so it returns every recognized kind, not only "synology".
        /// </summary>
        public static async Task<List<FoundNas>> FindSynology(Action<int> progress = null) { return await FindNas(progress); }

        /// <summary>
        /// Every port here is probed at once for each host, so this order does not matter; Identify
        /// applies its own priority order to the open ones.
        /// </summary>
        private static readonly int[] ScanPorts = { 5001, 5000, 9443, 9999, 8080, 443, 80 };

        // Sweep all addresses of the local subnet with parallel probes.
        public static async Task<List<FoundNas>> FindNas(Action<int> progress = null)
        {
            // Both values are null when no usable interface is found; gw is compared below only to
            // skip the router itself.
            string gw, local; Gateway(out gw, out local);
            var found = new List<FoundNas>();
            // podomrežje iz Product.ScanSubnet (NASBAR_SCAN_SUBNET) ali lokalno /24
            var subnet = Product.ScanSubnet ?? (local == null ? null : local.Substring(0, local.LastIndexOf('.') + 1)); // 192.168.45.
            // With no override and no local address there is nothing to sweep, and an empty list
            // is returned without any probing.
            if (subnet == null) return found;
            var gate = new SemaphoreSlim(96); // up to 96 IPs in a sweep at the same time
            // Counts finished hosts, including skipped ones, so progress can reach 100; it is only
            // changed through Interlocked because many tasks finish at once.
            int done = 0;
            var tasks = new List<Task>();
            for (int i = 1; i < 255; i++)
            {
                string host = subnet + i;
                // Skipped hosts still count toward done but do not call progress, so the next
                // reported value jumps past them.
                if (host == gw || host == local) { Interlocked.Increment(ref done); continue; }
                tasks.Add(Task.Run(async () =>
                {
                    // Waiting inside the task means all 254 tasks start at once, but at most 96 of
                    // them probe at the same time.
                    await gate.WaitAsync();
                    try
                    {
                        // One set per host, filled by its seven concurrent port probes, hence the
                        // lock when adding.
                        var open = new HashSet<int>();
                        await Task.WhenAll(ScanPorts.Select(async port =>
                        {
                            // Only ports whose 450 ms probe returns a value count as open.
                            if ((await NasMonitor.TcpProbe(host, port, 450)).HasValue)
                                lock (open) open.Add(port);
                        }));
                        // Hosts with no open port are never sent an HTTP request.
                        if (open.Count > 0)
                        {
                            var f = await Identify(host, open);
                            // found is shared by all host tasks, so adds are serialized on the
                            // list itself.
                            if (f != null) lock (found) found.Add(f);
                        }
                    }
                    catch { }
                    finally { gate.Release(); progress?.Invoke(Interlocked.Increment(ref done) * 100 / 254); } // v odstotkih
                }));
            }
            await Task.WhenAll(tasks);
            return found.OrderBy(f => Version.Parse(f.Ip)).ToList();
        }

        // Box type = priority order, first matching wins.
        // DSM identifies via SYNO.API.Info, ugOS via its page on 9443/9999.
        private static async Task<FoundNas> Identify(string host, HashSet<int> open)
        {
            // Builds the result for this host; the HTTPS flag passed in always matches the scheme
            // used for the request that matched.
            Func<string, int, bool, FoundNas> mk = (k, p, s) => new FoundNas { Ip = host, Port = p, Https = s, Kind = k };
            foreach (int p in new[] { 5001, 5000 })
            {
                if (open.Contains(p))
                {
                    // Port 5001 is queried over HTTPS and 5000 over HTTP; the first port whose
                    // reply names SYNO.API.Auth wins.
                    string r = await Get(host, p, p == 5001, "/webapi/query.cgi?api=SYNO.API.Info&version=1&method=query&query=SYNO.API.Auth");
                    if (r.Contains("SYNO.API.Auth")) return mk("synology", p, p == 5001);
                }
            }
            foreach (int p in new[] { 9443, 9999 })
            {
                if (open.Contains(p))
                {
                    string r = await Get(host, p, p == 9443, "/");
                    // The first test ignores case, while "UGOS" must match exactly.
                    if (r.IndexOf("ugreen", StringComparison.OrdinalIgnoreCase) >= 0
                        || r.IndexOf("UGOS", StringComparison.Ordinal) >= 0) return mk("ugreen", p, p == 9443);
                }
            }
            // 443 is checked for "qnap" before the generic page checks below, so a box answering
            // both ways is reported as "qnap".
            foreach (int p in new[] { 443, 8080 })
            {
                if (open.Contains(p))
                {
                    string r = await Get(host, p, p == 443, "/cgi-bin/authLogin.cgi");
                    if (r.Contains("QDocRoot")) return mk("qnap", p, p == 443);
                }
            }
            foreach (int p in new[] { 443, 80 })
            {
                if (open.Contains(p))
                {
                    // Get returns an empty string on failure, so every Contains or IndexOf test
                    // below is simply false and the loop moves on.
                    string r = await Get(host, p, p == 443, "/");
                    if (r.IndexOf("TrueNAS", StringComparison.OrdinalIgnoreCase) >= 0
                        || r.IndexOf("FreeNAS", StringComparison.OrdinalIgnoreCase) >= 0) return mk("truenas", p, p == 443);
                    // The "truenas" test runs first, so a page naming both is reported as
                    // "truenas".
                    if (r.IndexOf("unraid", StringComparison.OrdinalIgnoreCase) >= 0) return mk("unraid", p, p == 443);
                    // Only HTTPS gets the extra /login request, for boxes whose root page lacks
                    // the name.
                    if (p == 443)
                    {
                        string login = await Get(host, 443, true, "/login"); // Unraid: login page
                        if (login.IndexOf("unraid", StringComparison.OrdinalIgnoreCase) >= 0) return mk("unraid", 443, true);
                    }
                }
            }
            return null; // nothing open or it is not a recognized NAS (router, camera, printer)
        }

        // A basic HTTP GET with a 3 s timeout; returns the body as text, or empty when the port does not answer, so Identify goes on to the next port.
        private static async Task<string> Get(string host, int port, bool https, string path)
        {
            // A new handler and client per call, both disposed when the request finishes, so no
            // connection is shared between requests.
            using (var handler = new HttpClientHandler())
            {
                handler.ServerCertificateCustomValidationCallback = (m, c, ch, e) => true;
                using (var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(3) })
                {
                    try
                    {
                        // No status check: the body of an error page is returned too and can still
                        // match in Identify.
                        var r = await http.GetAsync((https ? "https://" : "http://") + host + ":" + port + path);
                        return await r.Content.ReadAsStringAsync();
                    }
                    catch { return string.Empty; }
                }
            }
        }

        // The first Up, non-loopback interface with an IPv4 gateway (0.0.0.0 skipped) gives the gateway and the local IPv4 address.
        public static void Gateway(out string gateway, out string localIP)
        {
            // Any exception while listing interfaces leaves these nulls in place (or the first
            // values found) rather than failing the caller.
            gateway = null; localIP = null;
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    IPInterfaceProperties p = ni.GetIPProperties();
                    var gw = p.GatewayAddresses.Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
                    if (gw == null) continue;
                    gateway = gw.ToString();
                    // The local address is taken from the same interface as the gateway; if it has
                    // no IPv4 unicast address, localIP stays null and FindNas cannot derive a
                    // subnet.
                    var local = p.UnicastAddresses.Select(u => u.Address).FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    if (local != null) localIP = local.ToString();
                    // Only the first matching interface is used, in the order the system lists
                    // them.
                    break;
                }
            }
            catch { }
            // The override applies even when detection failed, but it never sets localIP.
            if (!string.IsNullOrEmpty(Product.GatewayOverride)) gateway = Product.GatewayOverride; // NASBAR_GATEWAY
        }

        // Odzivnost naprave v ms ali null, če ne odgovori: port 0 = ping, sicer čas povezave TCP.
        public static async Task<double?> Probe(string host, int port)
        {
            if (string.IsNullOrWhiteSpace(host)) return null;
            // Any positive port uses a 2000 ms TCP probe; negative ports fall through to ping like
            // 0.
            if (port > 0) return await NasMonitor.TcpProbe(host, port, 2000);
            try
            {
                using (var p = new Ping())
                {
                    var r = await p.SendPingAsync(host, 2000);
                    // Ping failures such as a timeout return null, the same as an unreachable
                    // host.
                    return r.Status == IPStatus.Success ? (double?)r.RoundtripTime : null;
                }
            }
            catch { return null; }
        }

        // Test hitrosti interneta prek strežnika Product.SpeedTestUrl (privzeto Cloudflare): odzivnost, prenos, pošiljanje.
        public static async Task<SpeedResult> InternetSpeed(Action<string> phase)
        {
            // Trimming the slash avoids a double slash when the endpoint paths are appended.
            string url = Product.SpeedTestUrl.TrimEnd('/');
            var r = new SpeedResult { Date = DateTime.Now };
            // Proxies are bypassed so the measurement covers the direct path; failed requests
            // throw out of this method, as there is no catch.
            using (var http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(60) })
            {
                phase?.Invoke(Loc.L("Merim odzivnost …"));
                var pings = new List<double>();
                for (int i = 0; i < 5; i++)
                {
                    var sw = Stopwatch.StartNew();
                    // A zero-byte download measures one full request round trip; five are made and
                    // the fastest kept.
                    using (var resp = await http.GetAsync(url + "/__down?bytes=0")) resp.EnsureSuccessStatusCode();
                    pings.Add(sw.Elapsed.TotalMilliseconds);
                }
                r.PingMs = Math.Round(pings.Min(), 1); // prva meritev vsebuje še vzpostavitev povezave

                phase?.Invoke(Loc.L("Merim prenos …"));
                // The timer starts before the request, so its latency is included; GetAsync
                // buffers the full body before returning, so the whole transfer is timed.
                var t = Stopwatch.StartNew();
                long got;
                using (var resp = await http.GetAsync(url + "/__down?bytes=25000000"))
                {
                    resp.EnsureSuccessStatusCode();
                    got = (await resp.Content.ReadAsByteArrayAsync()).LongLength;
                }
                // Example: 25,000,000 bytes in 2 s gives 25e6 * 8 / 2 / 1e6 = 100.0 Mbps.
                r.DownMbps = Math.Round(got * 8 / t.Elapsed.TotalSeconds / 1e6, 1);

                phase?.Invoke(Loc.L("Merim pošiljanje …"));
                var data = new byte[10000000];
                t.Restart();
                using (var resp = await http.PostAsync(url + "/__up", new ByteArrayContent(data))) resp.EnsureSuccessStatusCode();
                // Example: 10,000,000 zero bytes sent in 4 s give 10e6 * 8 / 4 / 1e6 = 20.0 Mbps.
                r.UpMbps = Math.Round(data.LongLength * 8 / t.Elapsed.TotalSeconds / 1e6, 1);
            }
            return r;
        }

        // The PC's Wi-Fi link from "netsh wlan show interfaces"; null when not connected.
        public static PcLink WifiLink()
        {
            try
            {
                // Output is decoded with the console OEM code page so that localized field names
                // are read correctly.
                var psi = new ProcessStartInfo("netsh", "wlan show interfaces")
                {
                    UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage)
                };
                string output;
                // Reading to the end before waiting avoids blocking on a full output pipe.
                using (var p = Process.Start(psi)) { output = p.StandardOutput.ReadToEnd(); p.WaitForExit(3000); }
                var r = new PcLink();
                bool connected = false;
                foreach (string line in output.Split('\n'))
                {
                    // Only "key : value" lines are parsed; the first " : " splits, so values may
                    // contain colons such as MAC addresses.
                    int i = line.IndexOf(" : ", StringComparison.Ordinal);
                    if (i < 0) continue;
                    string key = line.Substring(0, i).Trim().ToLowerInvariant();
                    string val = line.Substring(i + 3).Trim();
                    // MAC-shaped value: the BSSID line
                    if (System.Text.RegularExpressions.Regex.IsMatch(val, "^([0-9a-fA-F]{2}[:-]){5}[0-9a-fA-F]{2}$"))
                    {
                        // MAC-shaped values are handled first and any other MAC line is skipped,
                        // so it cannot be mistaken for another field.
                        if (key.Contains("bssid") || key.Contains("ap")) r.Bssid = val.ToLowerInvariant().Replace('-', ':');
                        continue;
                    }
                    // The exact key "ssid" does not match the "bssid" line, which was already
                    // consumed above; any other value ending in "%" is taken as the signal.
                    if (key == "ssid") r.Ssid = val;
                    else if (val.EndsWith("%")) { if (int.TryParse(val.TrimEnd('%').Trim(), out var s)) r.SignalPercent = s; } // Signal
                    else if (key.Contains("channel") || key.Contains(Loc.L("kanal"))) { if (int.TryParse(val, out var c)) r.Channel = c; }
                    else if (key == "band" || key == "pas" || key.Contains("frekven")) r.Band = val.Replace(" ", " "); // "5 GHz" / "2.4 GHz"
                    else if (key.Contains("receive rate") || key.Contains("hitrost prejemanja"))
                    { if (double.TryParse(val.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var rm)) r.RateMbps = rm; }
                    else if (key.Contains("state") || key.Contains("stanje")) connected = val.ToLowerInvariant().StartsWith("connected") || val.ToLowerInvariant().StartsWith("povezan");
                    else if (key == "name" || key == "ime") r.Adapter = val;
                }
                // An adapter counts as linked if its state reads connected or a BSSID was seen.
                if (!connected && r.Bssid == null) return null;
                r.Wifi = true;
                // When no band line was parsed, the channel decides it, e.g. channel 6 gives 2.4
                // GHz and channel 36 gives 5 GHz.
                if (string.IsNullOrEmpty(r.Band) && r.Channel.HasValue) r.Band = r.Channel.Value <= 14 ? Loc.L("2.4 GHz") : "5 GHz";
                return r;
            }
            catch { return null; }
        }

        // Canonical MAC of access point (aa:bb:cc:dd:ee:ff; dashes/caps are accepted).
        public static string NormalizeMac(string s)
        {
            // Returns null for any input that is not six groups of one or two hex digits.
            if (string.IsNullOrEmpty(s)) return null;
            // Example: "A-B-0C-dd-EE-ff" becomes parts a, b, 0c, dd, ee, ff; five or seven groups
            // give null.
            string[] p = s.Trim().ToLowerInvariant().Replace('-', ':').Split(':');
            if (p.Length != 6) return null;
            for (int i = 0; i < 6; i++)
            {
                // An empty group, as in "aa::bb", or a group of three digits is rejected.
                if (p[i].Length < 1 || p[i].Length > 2 || !System.Text.RegularExpressions.Regex.IsMatch(p[i], "^[0-9a-f]+$")) return null;
                // Single digits are padded, so the example above yields "0a:0b:0c:dd:ee:ff".
                if (p[i].Length == 1) p[i] = "0" + p[i];
            }
            return string.Join(":", p);
        }
    }
}
