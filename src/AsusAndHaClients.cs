/*
 * Collects mesh-node and connected-client data from a router's web interface, and reads and drives
 * entities on a home-automation server over its REST API. AsusClient.Snapshot posts a base64
 * user:password login and pulls the token cookie from the response. It then fetches two script
 * pages with that cookie, and ParseClientList and ParseAllClientList each cut a named JSON array
 * out of a page with JsArray and map it to AsusNode and AsusClientEntry records. HAClient builds a
 * bearer-token HttpClient for each call, reads /api/states into HAEntity objects and posts service
 * calls, with Check turning HTTP failures into exceptions. HAEntity derives its domain, on and
 * active flags, display text and glyph from its id, state and text attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace NASBar
{
    /// <summary>
    /// One mesh node from the client-list page; parsed nodes always have a non-empty Ip and a
    /// non-null Mac, which is empty when the MAC could not be normalised.
    /// </summary>
    public class AsusNode
    {
        public string Ip;
        /// <summary>
        /// Alias when set, otherwise the model name.
        /// </summary>
        public string Name;
        public string Model;
        public string Current;
        public string Available;       // null, če je različica enaka trenutni
        public string Mac;
        public string Backhaul;        // null/2 GHz/5 GHz/5 GHz-2/6 GHz/wired/Wi-Fi 7 MLO
        /// <summary>
        /// Set only for the wireless backhaul cases that read an rssi field; wired, MLO and unknown
        /// paths leave it null.
        /// </summary>
        public int? Rssi;              // dBm od matičnega usmerjevalnika
        /// <summary>
        /// True unless the page reports "0", so a missing online field counts as online.
        /// </summary>
        public bool Online;
        /// <summary>
        /// Distinct normalised radio MACs of the node, in the order the ap* fields are checked.
        /// </summary>
        public List<string> ApMacs = new List<string>();
    }

    /// <summary>
    /// Where one client MAC was last seen in the all-client list.
    /// </summary>
    public class AsusClientEntry
    {
        public string NodeMac;         // vozel, na katerem je odjemalec
        /// <summary>
        /// The page's band key as is, except "wired_mac", which becomes "wired"; BandLabel turns it
        /// into display text.
        /// </summary>
        public string Band;            // 2G/5G/6G/wired
        /// <summary>
        /// Null when the field is missing, unparsable or zero.
        /// </summary>
        public int? Rssi;
        public string Ip;
    }

    public class AsusSnapshot
    {
        public List<AsusNode> Nodes = new List<AsusNode>();
        /// <summary>
        /// Keyed by normalised client MAC; if a client appears under several nodes or bands, the
        /// last one parsed wins.
        /// </summary>
        public Dictionary<string, AsusClientEntry> Clients = new Dictionary<string, AsusClientEntry>();
    }

    public static class AsusClient
    {
        /// <summary>
        /// Sent as User-Agent on the login request and on every page request.
        /// </summary>
        const string UA = "asusrouter-Android-DUTUtil-1.0.0.3.58-163";

        /// <summary>
        /// Throws when no token cookie comes back or when no node is parsed; a failed all-client
        /// fetch only yields an empty Clients map.
        /// </summary>
        public static async Task<AsusSnapshot> Snapshot(string host, int port, string user, string password)
        {
            bool isHttps = port == 443 || port == 8443; // 8443: vrata HTTPS iz namiga RouterKinds.HostHint
            string baseUrl = (isHttps ? "https" : "http") + "://" + host + ":" + port;
            var handler = new HttpClientHandler();
            if (isHttps) handler.ServerCertificateCustomValidationCallback = CertPins.Validate; // usmerjevalnik ima samopodpisano potrdilo
            // The 10 second timeout applies to each request; disposing the client also disposes
            // the handler.
            using (var http = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) })
            {
                // prijava
                var login = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/login.cgi");
                login.Headers.TryAddWithoutValidation("User-Agent", UA);
                // The field holds base64 of UTF-8 "user:password", so user "a" and password "b"
                // send "YTpi".
                login.Content = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string> {
                    { "login_authorization", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + password)) } });
                var loginResp = await http.SendAsync(login);
                string token = null;
                // Login success is judged only by an asus_token cookie, not by the status code;
                // the first cookie that contains it is used.
                if (loginResp.Headers.TryGetValues("Set-Cookie", out var ckv))
                    foreach (var ck in ckv)
                    {
                        int i = ck.IndexOf("asus_token=");
                        // 11 is the length of "asus_token="; for "asus_token=abc; path=/" i is 0
                        // and e is 14, so the token is "abc", and without a ';' the rest of the
                        // cookie is taken.
                        if (i >= 0) { int e = ck.IndexOf(';', i); token = e < 0 ? ck.Substring(i + 11) : ck.Substring(i + 11, e - i - 11); break; }
                    }
                if (token == null)
                    throw new Exception(Loc.L("ASUS je zavrnil prijavo – preveri uporabnika in geslo"));

                // Every page request carries the token cookie, the user agent and a referer; any
                // exception becomes an empty string, which the parsers treat as no array.
                async Task<string> Get(string path)
                {
                    try
                    {
                        var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + path);
                        req.Headers.TryAddWithoutValidation("User-Agent", UA);
                        req.Headers.TryAddWithoutValidation("Cookie", "asus_token=" + token);
                        req.Headers.TryAddWithoutValidation("Referer", baseUrl + "/index.asp");
                        return await Json.ReadText(await http.SendAsync(req));
                    }
                    catch { return string.Empty; }
                }

                string clJs = await Get("/get_clientlist.asp");
                string allJs = await Get("/get_allclientlist.asp");
                List<AsusNode> nodes = ParseClientList(clJs);
                // Only an empty node list is fatal; the message quotes up to the first 120
                // characters of the reply to show what came back.
                if (nodes.Count == 0)
                    throw new Exception(Loc.L("ASUS ni vrnil podatkov") + (clJs.Length > 0 ? " (" + Loc.L("odgovor") + ": «" + clJs.Substring(0, Math.Min(120, clJs.Length)) + "»)" : ""));
                var clients = ParseAllClientList(allJs);
                return new AsusSnapshot { Nodes = nodes, Clients = clients };
            }
        }

        /// <summary>
        /// Returns an empty list when the array is missing, fails to parse or is not an array;
        /// entries without an ip are skipped.
        /// </summary>
        public static List<AsusNode> ParseClientList(string text)
        {
            var nodes = new List<AsusNode>();
            string arr = JsArray(text, "get_cfg_clientlist");
            if (arr == null) return nodes;
            object[] root;
            try { root = Json.Parse(arr) as object[]; } catch { return nodes; }
            if (root == null) return nodes;
            // The node objects may be wrapped in one more array; if the first element is itself an
            // array, that inner array is read, otherwise the root.
            object[] list = root.Length > 0 && root[0] is object[] sub ? sub : root;
            foreach (var o in list)
            {
                var h = Json.Obj(o); if (h == null) continue;
                string ip = Text(h, "ip"); if (ip.Length == 0) continue;
                // Only the available version is normalised; the current version is kept raw and
                // SameVersion compares digits only.
                string cur = Text(h, "fwver"), avail = NormalizeVersion(Text(h, "newfwver"));
                string model = Text(h, "ui_model_name"); if (model.Length == 0) model = Text(h, "model_name");
                string alias = Text(h, "alias");
                var n = new AsusNode { Ip = ip, Name = alias.Length == 0 ? model : alias, Model = model, Current = cur,
                    Available = avail.Length > 0 && !SameVersion(avail, cur) ? avail : null, Online = Text(h, "online") != "0", Mac = NetTools.NormalizeMac(Text(h, "mac")) ?? string.Empty };
                // A missing or unparsable re_path leaves rp at 0, the same as case 0, so no
                // backhaul is set.
                int.TryParse(Text(h, "re_path"), out int rp);
                Func<string, int?> rssi = k => int.TryParse(Text(h, k), out int v) ? (int?)v : null;
                switch (rp)
                {
                    case 0: break;
                    case 1: case 16: case 32: case 64: n.Backhaul = "wired"; break;
                    case 2: n.Backhaul = Loc.L("2 GHz"); n.Rssi = rssi("rssi2g"); break;
                    case 4: case 6: case 10: n.Backhaul = "5 GHz"; n.Rssi = rssi("rssi5g"); break;
                    // re_path 8 counts as the second 5 GHz radio only when band_num is "3".
                    case 8: n.Backhaul = Text(h, "band_num") == "3" ? "5 GHz-2" : "5 GHz"; n.Rssi = rssi("rssi5g"); break;
                    case 128: n.Backhaul = "6 GHz"; n.Rssi = rssi("rssi6g"); break;
                    case 512: n.Backhaul = "Wi-Fi 7 MLO"; break;
                    // For unlisted re_path values the band comes from the first non-empty pap
                    // field, checked in the order 5 GHz, 6 GHz, 2 GHz.
                    default:
                        if (Text(h, "pap5g").Length > 0) { n.Backhaul = "5 GHz"; n.Rssi = rssi("rssi5g"); }
                        else if (Text(h, "pap6g").Length > 0) { n.Backhaul = "6 GHz"; n.Rssi = rssi("rssi6g"); }
                        else if (Text(h, "pap2g").Length > 0) { n.Backhaul = Loc.L("2 GHz"); n.Rssi = rssi("rssi2g"); }
                        break;
                }
                // Unparsable values and MACs already listed are skipped, so each radio MAC is kept
                // once.
                foreach (var ak in new[] { "ap2g", "ap5g", "ap5g1", "ap6g", "ap2g_fh", "ap5g_fh", "ap5g1_fh", "ap6g_fh", "apdwb" })
                {
                    string m = NetTools.NormalizeMac(Text(h, ak));
                    if (m != null && !n.ApMacs.Contains(m)) n.ApMacs.Add(m);
                }
                nodes.Add(n);
            }
            return nodes;
        }

        // vrstica: {"mac_u": {"pas": {"mac_r": {...}}}}, pas "wired_mac" pomeni kabel
        public static Dictionary<string, AsusClientEntry> ParseAllClientList(string text)
        {
            var result = new Dictionary<string, AsusClientEntry>();
            string arr = JsArray(text, "get_allclientlist");
            if (arr == null) return result;
            object[] root;
            try { root = Json.Parse(arr) as object[]; } catch { return result; }
            if (root == null) return result;
            foreach (var row in root)
            {
                var o = Json.Obj(row); if (o == null) continue;
                foreach (var kv in o)  // ključ vrstice: mac_u
                {
                    string macU = NetTools.NormalizeMac(kv.Key);
                    var byR = Json.Obj(kv.Value);
                    if (macU == null || byR == null) continue;
                    foreach (var rv in byR)
                    {
                        var h = Json.Obj(rv.Value); if (h == null) continue;
                        string bandKey = rv.Key == "wired_mac" ? "wired" : rv.Key;
                        foreach (var mv in h)
                        {
                            string macR = NetTools.NormalizeMac(mv.Key); if (macR == null) continue;
                            // A client value that is not an object still yields an entry, with
                            // null Rssi and Ip.
                            var e = Json.Obj(mv.Value) ?? new Dictionary<string, object>();
                            // "-55" gives -55, while "0" or an unparsable value gives null.
                            int v; int? rssi = int.TryParse(Text(e, "rssi"), out v) && v != 0 ? (int?)v : null;
                            result[macR] = new AsusClientEntry { NodeMac = macU, Band = bandKey, Rssi = rssi, Ip = Json.GetStr(e, "ip") };
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Known keys map to labels, for example "5G1" to "5 GHz-2"; any other key is returned
        /// unchanged.
        /// </summary>
        public static string BandLabel(string band) { return band == "2G" ? Loc.L("2 GHz") : band == "5G" ? "5 GHz" : band == "5G1" ? "5 GHz-2" : band == "6G" ? "6 GHz" : band == "wired" ? Loc.L("kabel") : band; }

        /// <summary>
        /// A missing key gives an empty string, and values are formatted with the invariant culture
        /// and trimmed, so the number 5 becomes "5".
        /// </summary>
        static string Text(Dictionary<string, object> n, string k) { object o = Json.Get(n, k); return o == null ? string.Empty : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture).Trim(); }

        // tabela JSON za imenom (do ujemajočega zaklepaja, oklepaji v nizih se ne štejejo)
        public static string JsArray(string text, string name)
        {
            if (string.IsNullOrEmpty(text)) return null;
            int k = text.IndexOf(name, StringComparison.Ordinal); if (k < 0) return null;
            int start = text.IndexOf('[', k); if (start < 0) return null;
            int depth = 0; bool inStr = false, esc = false;
            for (int i = start; i < text.Length; i++)
            {
                char c = text[i];
                if (inStr) { if (esc) esc = false; else if (c == '\\') esc = true; else if (c == '"') inStr = false; }
                else if (c == '"') inStr = true;
                else if (c == '[') depth++;
                else if (c == ']') { depth--; if (depth == 0) return text.Substring(start, i - start + 1); }
            }
            return null;
        }

        // javascript odlomek z vsebino var a = "xyz"; ali var a = 'xyz';
        public static string JsValue(string text, string name)
        {
            foreach (var raw in (text ?? string.Empty).Split('\n'))
            {
                string line = raw.Trim();
                if (!line.StartsWith(name)) continue;
                int i = line.IndexOf('=');
                if (i < 0 || line.Substring(0, i).Trim() != name) continue;
                string v = line.Substring(i + 1).Trim().TrimEnd(new char[] { ';' });
                return v.Trim(new char[] { '\'', '"', ' ' });
            }
            return null;
        }

        // fwver 3006_102.7_510abf4 se prikaže kot 3.0.0.6.102.7_510abf4
        public static string NormalizeVersion(string v)
        {
            string s = (v ?? string.Empty).Trim();
            string[] a = s.Split('_');
            if (a.Length < 2 || a[0].Length != 4 || !a[0].All(Char.IsDigit)) return s;
            string n = string.Join(".", a[0].Select(c => c.ToString())) + "." + a[1];
            // Segments after the second are joined back with underscores.
            if (a.Length > 2) n += "_" + string.Join("_", a.Skip(2));
            return n;
        }

        /// <summary>
        /// Compares the digits alone, so "3006_102.7_510abf4" equals "3.0.0.6.102.7_510abf4";
        /// strings with no digits are never equal.
        /// </summary>
        public static bool SameVersion(string a, string b) { string na = new string((a ?? string.Empty).Where(Char.IsDigit).ToArray()), nb = new string((b ?? string.Empty).Where(Char.IsDigit).ToArray()); return na.Length > 0 && na == nb; }
    }

    // Ena entiteta Home Assistant-a; Attr vsebuje njene atribute kot besedilo.
    public class HAEntity
    {
        /// <summary>
        /// Expected in "domain.object" form, for example "light.kitchen".
        /// </summary>
        public string Id;
        public string State;
        public string Name;
        public string Unit;
        public Dictionary<string, string> Attr = new Dictionary<string, string>();
        /// <summary>
        /// The text before the first dot, so "light.kitchen" gives "light"; an id with no dot or a
        /// leading dot is returned whole.
        /// </summary>
        public string Domain { get { int i = Id.IndexOf('.'); return i > 0 ? Id.Substring(0, i) : Id; } }
        public bool Toggleable { get { return new[] { "switch", "light", "input_boolean", "fan", "automation", "humidifier" }.Contains(Domain); } }
        /// <summary>
        /// Climate states "heating" and "cooling" count as on alongside "on".
        /// </summary>
        public bool IsOn { get { return State == "on" || State == "heating" || State == "cooling"; } }
        /// <summary>
        /// Null when the attribute is absent.
        /// </summary>
        public string Attribute(string k) { string v; return Attr.TryGetValue(k, out v) ? v : null; }
        /// <summary>
        /// Wider than IsOn: a cleaning vacuum, a playing player or a climate whose hvac_action is
        /// heating or cooling also counts.
        /// </summary>
        public bool Active { get { return IsOn || State == "cleaning" || State == "playing" || Attribute("hvac_action") == "heating" || Attribute("hvac_action") == "cooling"; } }
        /// <summary>
        /// Per-domain text for the state; any value a branch does not know is shown raw.
        /// </summary>
        public string DisplayState
        {
            get
            {
                switch (Domain)
                {
                    case "climate":
                        // Parts are current temperature, then target, then the action or mode,
                        // joined by " · ", for example "21.5 °C", the target with "22 °C", then
                        // the text for heating.
                        var parts = new List<string>();
                        if (Attribute("current_temperature") != null) parts.Add(Attribute("current_temperature") + " °C");
                        if (Attribute("temperature") != null) parts.Add(Loc.L("cilj ") + Attribute("temperature") + " °C");
                        string act = Attribute("hvac_action");
                        // hvac_action, when present, takes precedence over the state for the last
                        // part.
                        if (act != null)
                            parts.Add(act == "heating" ? Loc.L("greje") : act == "cooling" ? Loc.L("hladi") : act == "idle" ? Loc.L("miruje") : act == "off" ? Loc.L("izklopljeno") : act);
                        else
                            parts.Add(State == "heat" ? Loc.L("ogrevanje") : State == "cool" ? Loc.L("hlajenje") : State == "off" ? Loc.L("izklopljeno") : State == "auto" || State == "heat_cool" ? Loc.L("samodejno") : State);
                        return string.Join(" · ", parts);
                    case "vacuum":
                        switch (State)
                        {
                            case "cleaning": return Loc.L("Čisti");
                            case "docked": return Loc.L("Na postaji");
                            case "returning": return Loc.L("Vrača se");
                            case "idle": return Loc.L("Miruje");
                            case "paused": return Loc.L("Ustavljen");
                            case "error": return Loc.L("Napaka");
                            default: return State;
                        }
                    case "binary_sensor":
                    case "switch":
                    case "light":
                    case "input_boolean":
                    case "fan":
                    case "automation":
                        return State == "on" ? Loc.L("Vklopljeno") : State == "off" ? Loc.L("Izklopljeno") : State;
                    case "lock":
                        return State == "locked" ? Loc.L("Zaklenjeno") : State == "unlocked" ? Loc.L("Odklenjeno") : State;
                    case "cover":
                        return State == "open" ? Loc.L("Odprto") : State == "closed" ? Loc.L("Zaprto") : State;
                    case "person":
                    case "device_tracker":
                        return State == "home" ? Loc.L("Doma") : State == "not_home" ? Loc.L("Zdoma") : State;
                    // The unit is appended for any other state, so "23.4" with unit "°C" shows
                    // "23.4 °C".
                    default:
                        if (State == "unavailable") return Loc.L("Ni na voljo");
                        if (State == "unknown") return Loc.L("Neznano");
                        return Unit != null ? State + " " + Unit : State;
                }
            }
        }
        /// <summary>
        /// An icon-font character per domain; sensors pick theirs by whether the unit is °C, and
        /// unlisted domains share the vacuum glyph.
        /// </summary>
        public string Glyph
        {
            get
            {
                switch (Domain)
                {
                    case "light": return "\uEA80";
                    case "climate": return "\uE9CA";
                    case "vacuum": return "\uE80F";
                    case "lock": return "\uE72E";
                    case "person": case "device_tracker": return "\uE77B";
                    case "sensor": return Attribute("unit_of_measurement") == "°C" ? "\uE9CA" : "\uE946";
                    case "switch": case "input_boolean": case "automation": return "\uE7E8";
                    default: return "\uE80F";
                }
            }
        }
    }

    public static class HAClient
    {
        public static string Normalize(string url)
        {
            string u = (url ?? string.Empty).Trim().TrimEnd('/');
            if (u.Length == 0) return u;
            if (!u.Contains("://")) u = "http://" + u + (u.Contains(":") ? string.Empty : ":8123");
            return u;
        }

        /// <summary>
        /// A new client for each call, with the bearer header and a 10 second timeout; the caller
        /// disposes it.
        /// </summary>
        static System.Net.Http.HttpClient Make(string token)
        {
            var http = new System.Net.Http.HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = CertPins.Validate }) { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + token);
            return http;
        }

        // zavrnjen žeton ali druga napaka HTTP je napaka za klicatelja (RefreshHa, čarovnik)
        static void Check(HttpResponseMessage resp)
        {
            // A 401 gets its own message so that a rejected token can be told apart from other
            // HTTP failures.
            if ((int)resp.StatusCode == 401) throw new Exception(Loc.L("Home Assistant je zavrnil žeton (401) – ustvari nov dolgotrajni žeton v profilu HA"));
            if (!resp.IsSuccessStatusCode) throw new Exception(Loc.L("Home Assistant je vrnil HTTP ") + (int)resp.StatusCode);
        }

        /// <summary>
        /// Throws through Check on an HTTP failure; a body that is not an array gives an empty
        /// list, and entries without entity_id are skipped.
        /// </summary>
        public static async Task<List<HAEntity>> States(string baseUrl, string token)
        {
            var result = new List<HAEntity>();
            {
                using (var http = Make(token))
                using (var resp = await http.GetAsync(baseUrl + "/api/states"))
                {
                    Check(resp);
                    object[] items = Json.Parse(await Json.ReadText(resp)) as object[] ?? new object[0];
                    foreach (var item in items)
                    {
                        var o = Json.Obj(item);
                        if (o == null) continue;
                        var e = new HAEntity();
                        e.Id = Json.GetStr(o, "entity_id") ?? string.Empty;
                        if (e.Id.Length == 0) continue;
                        e.State = Json.GetStr(o, "state") ?? string.Empty;
                        var attrs = Json.Obj(Json.Get(o, "attributes"));
                        if (attrs != null)
                            foreach (var kv in attrs)
                            {
                                var v = Json.Obj(kv.Value);
                                // An object value becomes braced text made from its name, or a
                                // placeholder when it has none, followed by its from field when
                                // present; other values become invariant text, and null values are
                                // left out.
                                string text = v == null ? (kv.Value == null ? null : Convert.ToString(kv.Value, System.Globalization.CultureInfo.InvariantCulture)) : ("{" + (Json.GetStr(v, "name") ?? "za")
                                    + (Json.GetStr(v, "from") != null ? " št. " + Json.GetStr(v, "from") : string.Empty) + "}");
                                if (text != null) e.Attr[kv.Key] = text;
                            }
                        // The name falls back to the friendly_name attribute and then to the id,
                        // so it is never null.
                        e.Name = Json.GetStr(o, "name");
                        if (e.Name == null) { string fn; e.Attr.TryGetValue("friendly_name", out fn); e.Name = fn; }
                        if (e.Name == null) e.Name = e.Id;
                        // A top-level unit field takes precedence over the unit_of_measurement
                        // attribute.
                        e.Unit = Json.GetStr(o, "unit") ?? e.Attribute("unit_of_measurement");
                        result.Add(e);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Posts data as JSON, or an empty object when data is null; domain "light" and service
        /// "turn_on" go to /api/services/light/turn_on. The reply body is ignored, and Check throws
        /// on failure.
        /// </summary>
        public static async Task Call(string baseUrl, string token, string domain, string service, Dictionary<string, object> data)
        {
            {
                using (var http = Make(token))
                using (var content = new System.Net.Http.StringContent(Json.Serialize(data ?? new Dictionary<string, object>()),
                    System.Text.Encoding.UTF8, "application/json"))
                using (var resp = await http.PostAsync(baseUrl + "/api/services/" + domain + "/" + service, content)) Check(resp);
            }
        }
    }
}
