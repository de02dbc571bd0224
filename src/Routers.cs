/*
 * Gathers router status into a snapshot model and talks to routers over UPnP. Search sends SSDP
 * M-SEARCH requests and collects the LOCATION URLs of devices that answer. Describe loads each
 * description into a Device whose Services carry absolute control URLs. Call posts a SOAP action
 * to one of those services and, on HTTP 401, answers a Digest challenge and retries once.
 * RateMeter.Feed reads the WAN byte counters through TryCall, and Update turns two readings into
 * bytes per second on the snapshot. A Digest object keeps its nonce and request counter between
 * calls, so one instance should be reused for the same device.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace NASBar
{
    // ------------------------------------------------------ model

    public class RouterNode
    {
        public string Name;             // "Mrežna postaja" ali lastna oznaka
        public string Ip;
        public string Model;
        public bool Online = true;
        public string Current;          // trenutno vezava signala (Ethernet / 5 GHz / …)
        public string Available;        // najvišji dosegljiv signal, če se od trenutnega razlikuje
        public string Backhaul;
        public int? Rssi;
    }

    /// <summary>
    /// One reading of router state. Its nullable values stay null when the source gave nothing.
    /// Rows holds extra label/value pairs for display.
    /// </summary>
    public class RouterSnapshot
    {
        public string Kind;             // upnp / asus / fritz / ha
        public string Title;            // ime iz naprave
        public string Model, Firmware, FirmwareAvailable;
        public string WanType;          // Ethernet / VDSL / …
        public string ExternalIP;
        public bool? WanUp;
        public long? Uptime;            // čas nepretrgane povezave, v sekundah
        public double? LinkDown, LinkUp;// sinhronizirana hitrost linije, bit/s
        public double? RateDown, RateUp;// trenutna raba, bajtov/s (graf WanDown/WanUp jo kaže s Fmt.Speed)
        public int? Clients;
        public List<RouterNode> Nodes = new List<RouterNode>();
        // dodatne vrstice prikaza, ki so specifične za posamezen proizvajalec
        public List<Tuple<string, string>> Rows = new List<Tuple<string, string>>();
        public AsusSnapshot Asus;
        /// <summary>
        /// Set when the object is built, in local time rather than UTC.
        /// </summary>
        public DateTime Time = DateTime.Now;

        // hitrost linije v bit/s kot besedilo: "100 Mbit/s", "1 Gbit/s"
        public static string RateText(long bitsPerSec)
        {
            // Thresholds are in bits per second and the output uses invariant culture, so it
            // always has a dot as decimal separator. For example, 1,500,000,000 gives "1.5 Gbit/s"
            // and 100,000,000 gives "100 Mbit/s". 999 gives "1 kbit/s" because "0.#" rounds 0.999
            // up.
            if (bitsPerSec >= 1000000000) return (bitsPerSec / 1e9).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " Gbit/s";
            if (bitsPerSec >= 1000000) return (bitsPerSec / 1e6).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " Mbit/s";
            return (bitsPerSec / 1e3).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " kbit/s";
        }
    }

    public class RouterGuess
    {
        /// <summary>
        /// Defaults to "none", the first entry of RouterKinds.Ids.
        /// </summary>
        public string Kind = "none";
        public string Vendor, Model;
        public string Label
        {
            get
            {
                // Blank parts are dropped, and the same text in both parts is kept once (Distinct
                // compares case-sensitively). Vendor "ASUS" with Model "ASUS" gives "ASUS". If
                // both are blank, the localized fallback is returned.
                string s = string.Join(" ", new[] { Vendor, Model }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct());
                return s.Length > 0 ? s : Loc.L("neznan usmerjevalnik");
            }
        }
    }

    // --------------------------------------------------------- izbira vrste

    public static class RouterKinds
    {
        /// <summary>
        /// Ids and Labels are parallel arrays, so a settings list index maps directly to an id.
        /// Adding a kind means adding to both at the same position.
        /// </summary>
        public static readonly string[] Ids = { "none", "upnp", "asus", "fritz", "ha" };
        public static readonly string[] Labels =
        {
            Loc.L("Brez"),
            Loc.L("Samodejno – UPnP (večina usmerjevalnikov in modemov)"),
            "ASUS (ZenWiFi, AiMesh, RT-…)",
            "AVM FRITZ!Box",
            Loc.L("Prek Home Assistanta (UniFi, TP-Link, MikroTik …)"),
        };

        /// <summary>
        /// A null or unknown id gives index 0 ("none"): null is replaced before lookup, and the -1
        /// from IndexOf is clamped by Math.Max.
        /// </summary>
        public static int Index(string id) { return Math.Max(0, Array.IndexOf(Ids, id ?? "none")); }

        /// <summary>
        /// Returns the help text for the chosen kind. Any id not listed, "none" included, gets the
        /// default text.
        /// </summary>
        public static string Note(string id)
        {
            switch (id)
            {
                case "upnp": return Loc.L("Brez gesla. Pokaže stanje internetne povezave, javni IP, čas povezave in trenutni promet interneta za vso hišo. Na usmerjevalniku mora biti vklopljen UPnP (pri večini je privzeto).");
                case "asus": return Loc.L("Prikaže vozlišča AiMesh (povezava kabel/Wi-Fi, firmware, posodobitve) in na katero vozlišče je priklopljen ta računalnik. Bere se samo doma, največ vsakih 10 minut.");
                case "fritz": return Loc.L("Model, FRITZ!OS in posodobitve, vozlišča Mesh, število naprav, promet in javni IP. Uporabnika lahko pustiš praznega (NASBar uporabi privzetega). V FRITZ!Boxu mora biti vklopljeno Domače omrežje → Omrežje → Nastavitve omrežja → Dostop za aplikacije (TR-064).");
                case "ha": return Loc.L("Pokaže senzorje usmerjevalnika iz Home Assistanta (hitrost, javni IP, stanje WAN …) – za vse znamke, ki jih ima HA. Če ne izbereš ničesar, jih NASBar poišče sam. Naslov in žeton HA vpišeš v razdelku Home Assistant.");
                default: return Loc.L("Zemljevid in obvestila o izpadih delujejo tudi brez tega – NASBar naprave preverja s pingom.");
            }
        }

        public static string HostHint(string id)
        {
            switch (id)
            {
                case "asus": return Loc.L("prazno = privzeti prehod · po potrebi z vrati, npr. 192.168.50.1:8443");
                case "fritz": return Loc.L("prazno = fritz.box");
                default: return Loc.L("prazno = privzeti prehod");
            }
        }

        /// <summary>
        /// Decide which setting fields apply to a kind. "ha" uses neither host nor login, because
        /// its address and token come from the Home Assistant settings.
        /// </summary>
        public static bool UsesHost(string id) { return id == "upnp" || id == "asus" || id == "fritz"; }
        public static bool UsesLogin(string id) { return id == "asus" || id == "fritz"; }
    }

    // --------------------------------------------- hitrost iz števcev bajtov

    public class RateMeter
    {
        /// <summary>
        /// Last accepted counter values and the UTC time they were taken. at starts at
        /// DateTime.MinValue, so the first interval is huge and yields no rate.
        /// </summary>
        long? rx, tx; DateTime at;

        public void Update(long? newRx, long? newTx, out double? down, out double? up)
        {
            down = up = null;
            DateTime now = DateTime.UtcNow;
            // A rate needs both readings and an interval of 2 to 900 seconds. Calls under 2 s
            // apart keep the old baseline, so the next call measures over a longer span. Gaps of
            // 15 minutes or more only reseed. Example: rx 1,000,000 then 3,000,000 ten seconds
            // later gives down = 200,000 bytes/s.
            double dt = (now - at).TotalSeconds;
            if (rx.HasValue && newRx.HasValue && dt >= 2 && dt < 900) down = Delta(rx.Value, newRx.Value) / dt;
            if (tx.HasValue && newTx.HasValue && dt >= 2 && dt < 900) up = Delta(tx.Value, newTx.Value) / dt;
            // The baseline is replaced even when a new value is null. After a failed read, the
            // next call can therefore only reseed.
            if (dt >= 2 || !rx.HasValue) { rx = newRx; tx = newTx; at = now; }
            // Delta returns -1 for a counter it cannot explain, and that becomes null here rather
            // than a negative speed.
            if (down != null && down < 0) down = null;
            if (up != null && up < 0) up = null;
        }
        // prebere števca bajtov WAN (WANCommonInterfaceConfig) in nastavi trenutni promet
        public async Task Feed(RouterSnapshot snap, Upnp.Service svc, HttpClient http, Upnp.Digest auth, DateTimeOffset now, string v6Hint)
        {
            // Prefers the WANCommonInterfaceConfig service of the same device and falls back to
            // svc itself. TryCall returns null on any failure, and Lng then returns null too.
            var wc = svc == null ? null : svc.Sibling("WANCommonInterfaceConfig") ?? svc;
            long? newRx = Upnp.Lng(await Upnp.TryCall(http, wc, "GetTotalBytesReceived", auth), "NewTotalBytesReceived");
            long? newTx = Upnp.Lng(await Upnp.TryCall(http, wc, "GetTotalBytesSent", auth), "NewTotalBytesSent");
            // Leaves the snapshot's previous RateDown/RateUp and the meter baseline untouched when
            // neither counter could be read.
            if (newRx == null && newTx == null) return;
            double? down, up;
            Update(newRx, newTx, out down, out up);
            snap.RateDown = down; snap.RateUp = up;
        }
        /// <summary>
        /// A smaller new value under 2^32 is treated as a 32-bit wrap. Example: a = 4,294,967,000
        /// and b = 704 gives 704 + 4,294,967,296 - 4,294,967,000 = 1000. A drop from a larger value
        /// counts as a reset and returns -1.
        /// </summary>
        static double Delta(long a, long b)
        {
            if (b >= a) return b - a;
            if (a < 0x100000000L) return (b + 0x100000000L) - a;   // 32-bitni števec je prekoračil
            return -1;
        }
    }

    // --------------------------------------------------------------- UPnP

    public static class Upnp
    {
        // ------------------------------------------------ odkrivanje naprav
        public static List<string> Search(string[] targets, int ms)
        {
            // Returns distinct LOCATION URLs received within ms milliseconds. Any socket or parse
            // error is logged, and what was found so far is returned.
            var found = new List<string>();
            try
            {
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    // Binds an ephemeral port on all interfaces; unicast replies come back to it.
                    // TTL 2 keeps the multicast within a hop or two of the local network.
                    s.Bind(new IPEndPoint(IPAddress.Any, 0));
                    s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
                    // cilj iskanja: skupina SSDP ali naslov iz Product.SsdpTarget (NASBAR_SSDP)
                    string target = Product.SsdpTarget;
                    // The target is "address:port", split at the last colon. The socket is IPv4
                    // only, and a malformed target throws into the outer catch.
                    int colon = target.LastIndexOf(':');
                    var ep = new IPEndPoint(IPAddress.Parse(target.Substring(0, colon)), int.Parse(target.Substring(colon + 1)));
                    foreach (string st in targets)
                    {
                        string req = "M-SEARCH * HTTP/1.1\r\nHOST: " + target + "\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: " + st + "\r\n\r\n";
                        byte[] b = Encoding.ASCII.GetBytes(req);
                        // Each request goes out twice over UDP, so one lost datagram does not hide
                        // a device.
                        s.SendTo(b, ep); s.SendTo(b, ep);
                    }
                    var buf = new byte[4096];
                    DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
                    while (DateTime.UtcNow < end)
                    {
                        // Poll takes microseconds, hence the factor 1000. The loop ends at the
                        // deadline or when nothing more arrives before it.
                        int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0 || !s.Poll(left * 1000, SelectMode.SelectRead)) break;
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int n = s.ReceiveFrom(buf, ref from);
                        string h = Encoding.ASCII.GetString(buf, 0, n);
                        // Multiline, case-insensitive match on the LOCATION header. Duplicates are
                        // skipped because each request is sent twice and a device may answer
                        // several search targets.
                        var m = System.Text.RegularExpressions.Regex.Match(h, @"(?im)^location:\s*(\S+)");
                        if (m.Success && !found.Contains(m.Groups[1].Value)) found.Add(m.Groups[1].Value);
                    }
                }
            }
            catch (Exception ex) { Log.Write("SSDP: " + ex.Message); }
            return found;
        }

        /// <summary>
        /// Matches by local name at any depth, ignoring XML namespaces.
        /// </summary>
        static IEnumerable<XElement> Named(XContainer c, string name) { return c.Descendants().Where(e => e.Name.LocalName == name); }
        /// <summary>
        /// Looks only at direct children and returns trimmed text, or null when the child is
        /// absent.
        /// </summary>
        static string Child(XElement e, string name)
        {
            var c = e.Elements().FirstOrDefault(x => x.Name.LocalName == name);
            return c == null ? null : c.Value.Trim();
        }

        /// <summary>
        /// Control is an absolute URL. Owner lets Sibling find another service in the same
        /// description.
        /// </summary>
        public class Service
        {
            public string Type, Control;
            public Device Owner;        // naprava, iz katere opisa je storitev
            public Service Sibling(string typePart) { return Owner == null ? null : Owner.Find(typePart); }
        }
        public class Device
        {
            public string Location, Base;
            public string Manufacturer, Model, ModelNumber, Friendly;
            public List<Service> Services = new List<Service>();

            /// <summary>
            /// Returns the first service whose type contains part, ignoring case, or null if none
            /// does.
            /// </summary>
            public Service Find(string part) { return Services.FirstOrDefault(s => s.Type.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0); }
            public IEnumerable<Service> FindAll(string part) { return Services.Where(s => s.Type.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0); }
            /// <summary>
            /// Null when Location is not a valid URI.
            /// </summary>
            public string Host { get { try { return new Uri(Location).Host; } catch { return null; } } }
        }

        public static async Task<Device> Describe(HttpClient http, string location)
        {
            // HTTP and XML errors are not caught here and reach the caller.
            string xml = await http.GetStringAsync(location);
            var doc = XDocument.Parse(xml);
            var d = new Device { Location = location };
            var urlBase = doc.Root == null ? null : Child(doc.Root, "URLBase");
            var baseUri = new Uri(location);
            d.Base = !string.IsNullOrWhiteSpace(urlBase) ? urlBase : baseUri.Scheme + "://" + baseUri.Host + ":" + baseUri.Port + "/";

            // Takes the first device element in document order for the identity fields. The
            // service loop below also collects services of nested devices, all attached to d.
            var dev = Named(doc, "device").FirstOrDefault();
            if (dev != null)
            {
                d.Manufacturer = Child(dev, "manufacturer");
                d.Model = Child(dev, "modelName");
                d.ModelNumber = Child(dev, "modelNumber");
                d.Friendly = Child(dev, "friendlyName");
            }
            foreach (var svc in Named(doc, "service"))
            {
                string type = Child(svc, "serviceType"), ctrl = Child(svc, "controlURL");
                if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(ctrl)) continue;
                Uri abs;
                // Relative control URLs are resolved against Base; entries that cannot be resolved
                // are skipped.
                if (!Uri.TryCreate(new Uri(d.Base), ctrl, out abs)) continue;
                d.Services.Add(new Service { Type = type, Control = abs.ToString(), Owner = d });
            }
            return d;
        }

        // -------------------------------------------------- SOAP akcije
        public static Task<Dictionary<string, string>> Call(HttpClient http, Service svc, string action, params string[] args)
        {
            return Call(http, null, svc, action, args);
        }

        /// <summary>
        /// args are name/value pairs, and an odd last element is ignored. Values are XML-escaped
        /// but element names are inserted as given.
        /// </summary>
        public static async Task<Dictionary<string, string>> Call(HttpClient http, Digest auth, Service svc, string action, params string[] args)
        {
            var b = new StringBuilder();
            b.Append("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>");
            b.Append("<u:").Append(action).Append(" xmlns:u=\"").Append(svc.Type).Append("\">");
            for (int i = 0; i + 1 < args.Length; i += 2)
                b.Append("<").Append(args[i]).Append(">").Append(System.Security.SecurityElement.Escape(args[i + 1])).Append("</").Append(args[i]).Append(">");
            b.Append("</u:").Append(action).Append("></s:Body></s:Envelope>");
            string body = b.ToString();

            // A factory, because an HttpRequestMessage cannot be sent twice. Building the
            // Authorization header per request also advances the Digest counter.
            Func<HttpRequestMessage> make = () =>
            {
                var req = new HttpRequestMessage(HttpMethod.Post, svc.Control);
                req.Content = new StringContent(body, Encoding.UTF8);
                req.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("text/xml; charset=\"utf-8\"");
                req.Headers.TryAddWithoutValidation("SOAPAction", "\"" + svc.Type + "#" + action + "\"");
                // No Authorization until a challenge is known, so the first call with a new Digest
                // gets a 401 that supplies it.
                if (auth != null && auth.HasChallenge) req.Headers.TryAddWithoutValidation("Authorization", auth.Header("POST", req.RequestUri));
                return req;
            };

            var resp = await http.SendAsync(make());
            string reply = await resp.Content.ReadAsStringAsync();

            // Retries only once and only for a Digest challenge. A second 401 falls through to the
            // throw below.
            if ((int)resp.StatusCode == 401 && auth != null)
            {
                string ch = resp.Headers.WwwAuthenticate.Select(h => h.Scheme + " " + h.Parameter).FirstOrDefault(h => h.StartsWith("Digest", StringComparison.OrdinalIgnoreCase));
                if (ch != null)
                {
                    auth.Challenge(ch);
                    resp = await http.SendAsync(make());
                    reply = await resp.Content.ReadAsStringAsync();
                }
            }

            // zavrnjena prijava: status 401 ostane v napaki, da jo klicatelj loči od drugih
            if ((int)resp.StatusCode == 401) throw new SoapError("UPnP " + action + ": HTTP 401", 401);
            // A reply that is not XML makes Parse throw an XmlException, not a SoapError.
            var doc = XDocument.Parse(reply);
            var fault = Named(doc, "Fault").FirstOrDefault();
            if (fault != null)
            {
                string code = Named(fault, "errorCode").Select(c => c.Value.Trim()).FirstOrDefault();
                string desc = Named(fault, "errorDescription").Select(c => c.Value.Trim()).FirstOrDefault();
                // The message is the errorCode plus errorDescription when a code exists. Otherwise
                // it is the description, or else the first 60 characters of the fault text.
                throw new SoapError("UPnP " + action + ": " + (code != null ? "koda " + code + (" " + desc).TrimEnd() : desc ?? fault.Value.Trim().Substring(0, Math.Min(60, fault.Value.Trim().Length))), (int)resp.StatusCode);
            }
            // Output arguments come from the element named action + "Response" and are keyed
            // case-insensitively. Without that element an empty dictionary is returned.
            var result = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == action + "Response");
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (result != null) foreach (var e in result.Elements()) dict[e.Name.LocalName] = e.Value.Trim();
            return dict;
        }

        /// <summary>
        /// Http holds the HTTP status code of the failed reply.
        /// </summary>
        public class SoapError : Exception { public int Http; public SoapError(string m, int http) : base(m) { Http = http; } }

        public class Digest
        {
            public string User, Password;
            // prazen uporabnik: privzeti uporabnik TR-064
            public Digest(string hostPort, string user, string password) { User = string.IsNullOrEmpty(user) ? "dslf-config" : user; Password = password; }
            /// <summary>
            /// Challenge state from the last 401. nc counts requests sent with the current nonce.
            /// </summary>
            string realm, nonce, qop, opaque, algorithm; int nc;

            public bool HasChallenge { get { return nonce != null; } }

            /// <summary>
            /// A quoted value runs to its closing quote and an unquoted one to the next comma;
            /// surrounding quotes are removed. qop is kept only if its list includes "auth",
            /// otherwise the older form without qop is used. nc restarts for each new challenge.
            /// </summary>
            public void Challenge(string header)
            {
                Func<string, string> grab = k =>
                {
                    // A quoted value runs to its closing quote, so a quoted list such as qop="auth-int,auth" stays whole.
                    var m = System.Text.RegularExpressions.Regex.Match(header ?? string.Empty, k + "=(\"[^\"]*\"|[^,]*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    return m.Success ? m.Groups[1].Value.Trim('"') : null;
                };
                realm = grab("realm"); nonce = grab("nonce"); opaque = grab("opaque"); algorithm = grab("algorithm");
                string q = grab("qop");
                qop = q != null && q.Split(',').Select(x => x.Trim()).Contains("auth") ? "auth" : null;
                nc = 0;
            }

            /// <summary>
            /// Lowercase hex of the MD5 of the UTF-8 bytes.
            /// </summary>
            static string Md5(string s)
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
            }

            public string Header(string method, Uri uri)
            {
                // The digest uri is path plus query, matching what the request line carries.
                string digestUri = uri.PathAndQuery;
                string cnonce = Guid.NewGuid().ToString("N").Substring(0, 16);
                string ha1 = Md5(User + ":" + realm + ":" + Password);
                // With MD5-sess, HA1 is hashed again with the nonce and client nonce.
                if ((algorithm ?? "").Equals("MD5-sess", StringComparison.OrdinalIgnoreCase)) ha1 = Md5(ha1 + ":" + nonce + ":" + cnonce);
                string ha2 = Md5(method + ":" + digestUri);
                nc++;
                // nc goes out as eight hex digits; the first request after a challenge sends
                // 00000001.
                string nc8 = nc.ToString("x8");
                string resp = qop != null ? Md5(ha1 + ":" + nonce + ":" + nc8 + ":" + cnonce + ":" + qop + ":" + ha2) : Md5(ha1 + ":" + nonce + ":" + ha2);
                var h = "Digest username=\"" + User + "\", realm=\"" + realm + "\", nonce=\"" + nonce + "\", uri=\"" + digestUri + "\", response=\"" + resp + "\"";
                if (algorithm != null) h += ", algorithm=" + algorithm;
                if (qop != null) h += ", qop=" + qop + ", nc=" + nc8 + ", cnonce=\"" + cnonce + "\"";
                if (opaque != null) h += ", opaque=\"" + opaque + "\"";
                return h;
            }
        }

        /// <summary>
        /// Returns null for a null service and for every failure, a rejected login included, so
        /// callers cannot tell the causes apart.
        /// </summary>
        public static async Task<Dictionary<string, string>> TryCall(HttpClient http, Service svc, string action, Digest auth = null)
        {
            if (svc == null) return null;
            try { return await Call(http, auth, svc, action); } catch { return null; }
        }

        // IPv4 v IPv6 zapisu kot IPv4, brez obsega (%…) IPv6
        public static string Str(IPAddress a)
        {
            // An IPv4-mapped IPv6 address is shown as plain IPv4.
            if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
            if (a.AddressFamily == AddressFamily.InterNetworkV6) a = new IPAddress(a.GetAddressBytes());
            return a.ToString();
        }

        /// <summary>
        /// A null dictionary, a missing key or an empty value all give null. Lng also gives null
        /// when the value is not a valid long.
        /// </summary>
        public static string V(Dictionary<string, string> d, string k) { string v; return d != null && d.TryGetValue(k, out v) && v.Length > 0 ? v : null; }
        public static long? Lng(Dictionary<string, string> d, string k) { long v; return long.TryParse(V(d, k), out v) ? (long?)v : null; }
    }
}
