/*
 * Implements a UGOS backend over HTTP. Configure stores the base URL and credentials, and every
 * data call goes through Req, which logs in only when no token is held, appends the token to the
 * query string, and retries once after code 1024. Login posts the username to get an RSA public
 * key from a response header, encrypts the password with it using a hand-written DER parser, then
 * posts the login and keeps the returned token. Info and Utilization share one stats response,
 * cached for three seconds by Stats. Storage and Ups map numeric codes to localized text.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NASBar
{
    /// <summary>
    /// UGREEN UGOS REST API (/ugreen/v1/* in /ugreen/v2/*). Prijava: geslo se zaščiti z javnim
    /// ključem RSA PKCS#1 v1.5, ki ga vrne naprava; dobljeni token gre v URL kot ?token=.
    /// Koda 1024 v odgovoru pomeni potekel token → nova prijava.
    /// </summary>
    public class UgreenNas : INasBackend
    {
        private readonly HttpClient http = NasHttp.Create(null, 15, false);
        private string baseUrl, user, pass, token;
        /// <summary>
        /// Generated once per instance, so every login from this instance sends the same
        /// UG-Client-Id; format "N" gives 32 hex digits without hyphens.
        /// </summary>
        private readonly string clientId = Guid.NewGuid().ToString("N");
        private Dictionary<string, object> lastStats;
        private DateTime lastStatsAt;

        public UgreenNas() { }

        public void Configure(string b, Settings s)
        {
            b = NasHttp.Base(b);
            string u = (s.User ?? string.Empty).Trim(), p = s.Password ?? string.Empty;
            // The token is dropped only when base, user or password actually change, so reapplying
            // identical settings keeps the session; the user is trimmed but the password is not.
            if (b != baseUrl || u != user || p != pass) token = null;
            baseUrl = b; user = u; pass = p;
        }

        private async Task Login()
        {
            // The check request carries an empty token parameter; only its x-rsa-token response
            // header is used afterwards.
            var pre = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/ugreen/v1/verify/check?token=");
            pre.Content = new StringContent(Json.Serialize(new Dictionary<string, object> { { "username", user } }),
                Encoding.UTF8, "application/json");
            var r = await http.SendAsync(pre);
            NasHttp.ThrowIfRedirect(r);
            if (!r.IsSuccessStatusCode)
                throw new NasError("UGOS HTTP " + (int)r.StatusCode + Loc.L(" – preveri vrata (9999 / 9443) in izklopi »HTTP → HTTPS« v UGOS."));
            IEnumerable<string> hdr;
            if (!r.Headers.TryGetValues("x-rsa-token", out hdr))
                throw new NasError(Loc.L("UGOS ni vrnil ključa za prijavo – preveri uporabnika."), true);
            // Only the first value of the header is used as the key.
            var enc = EncryptPassword(hdr.First(), pass);
            var loginBody = Json.Serialize(new Dictionary<string, object>
            { { "is_simple", true }, { "keepalive", true }, { "otp", true }, { "username", user }, { "password", enc } });
            var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/ugreen/v1/verify/login");
            req.Content = new StringContent(loginBody, Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("UG-Client-Id", clientId);
            var resp = await http.SendAsync(req);
            // The login response status is not checked; the body is parsed regardless, and a
            // non-empty data.token means success.
            var root = Json.Obj(Json.Parse(await Json.ReadText(resp)));
            var data = Json.GetObj(root, "data");
            var t = Json.GetStr(data, "token");
            if (!string.IsNullOrEmpty(t)) { token = t; return; }
            // With no token, the enable_otp flag separates a two-factor account from plain wrong
            // credentials.
            if (Json.GetBool(data, "enable_otp"))
                throw new NasError(Loc.L("Račun ima vklopljeno dvostopenjsko preverjanje – za NASBar ustvari skrbnika brez njega."), true);
            throw new NasError(Loc.L("Prijava v UGOS ni uspela – preveri uporabnika in geslo (brez posebnih znakov, kot je §)."), true);
        }

        /// <summary>Geslo → ključ iz glave (base64 DER ali PEM) → RSA PKCS#1 v1.5 → base64.</summary>
        private static string EncryptPassword(string header, string password)
        {
            byte[] der;
            // The header is first read as base64 DER; if that fails, its raw ASCII bytes are kept
            // so a plain PEM header still reaches the next check.
            try { der = Convert.FromBase64String(header.Trim()); }
            catch { der = Encoding.ASCII.GetBytes(header); }
            var s = Encoding.ASCII.GetString(der);
            // Covers both raw PEM and base64 that decodes to PEM text: the armor lines and all
            // whitespace are stripped, and the inner base64 is decoded to DER.
            if (s.Contains("-----BEGIN"))
                der = Convert.FromBase64String(Regex.Replace(s, @"-----[^-]+-----|\s", string.Empty));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(ParseRsaPublic(der));
                // Passing false selects PKCS#1 v1.5 padding instead of OAEP; the password is
                // encoded as UTF-8 before encryption.
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(password), false));
            }
        }

        /// <summary>Ročni DER razčlen PKCS#1 (RSAPublicKey) ali X509 (BIT STRING → RSAPublicKey).</summary>
        private static RSAParameters ParseRsaPublic(byte[] d)
        {
            // p is a shared cursor that both lambdas advance, so the order of the len and num
            // calls must follow the DER layout exactly; truncated input ends in an indexing or
            // copy exception.
            int p = 0;
            // Short form: a byte below 0x80 is the length itself. Long form: the low bits count
            // the bytes that follow, e.g. 0x82 0x01 0x0A gives n=2 and v=0x010A=266.
            Func<int> len = () => { int b = d[p++]; if (b < 0x80) return b; int n = b & 0x7F, v = 0;
                while (n-- > 0) v = (v << 8) | d[p++]; return v; };
            Func<byte[]> num = () => { if (d[p++] != 0x02) throw new FormatException();
                // Leading zero bytes (the DER sign byte) are stripped but one byte is always kept,
                // e.g. a 257-byte modulus starting with 0x00 becomes 256 bytes, the unsigned
                // big-endian form RSAParameters expects.
                var l = len(); while (l > 1 && d[p] == 0) { p++; l--; }
                var b = new byte[l]; Buffer.BlockCopy(d, p, b, 0, l); p += l; return b; };
            // The outer SEQUENCE; its length is read only to move the cursor past it.
            if (d[p++] != 0x30) throw new FormatException();
            len();
            // A nested SEQUENCE means SubjectPublicKeyInfo: the algorithm identifier is skipped
            // whole, then the BIT STRING and its inner SEQUENCE are entered. Otherwise the outer
            // SEQUENCE holds the modulus and exponent directly.
            if (d[p] == 0x30) { p++; var l2 = len(); p += l2;   // X509: algoritem + BIT STRING
                if (d[p++] != 0x03) throw new FormatException();
                len();
                p++;                                            // unused bits
                if (d[p++] != 0x30) throw new FormatException(); len(); }
            return new RSAParameters { Modulus = num(), Exponent = num() };
        }

        private async Task<Dictionary<string, object>> Req(HttpMethod m, string path, object body = null)
        {
            // At most two attempts: the second runs only after code 1024 cleared the token, which
            // forces a fresh Login.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (token == null) await Login();
                // The token is URL-escaped and joined with & when the path already has a query
                // string.
                var url = baseUrl + path + (path.Contains("?") ? "&" : "?") + "token=" + Uri.EscapeDataString(token);
                var req = new HttpRequestMessage(m, url);
                if (body != null) req.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
                var resp = await http.SendAsync(req);
                NasHttp.ThrowIfRedirect(resp);
                // A 404 throws immediately without a retry.
                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    throw new NasError(Loc.L("UGOS: ta funkcija na tem modelu ni na voljo."));
                var root = Json.Obj(Json.Parse(await Json.ReadText(resp)));
                // A missing code counts as 200, so a body without one is treated as success.
                int code = (int)Json.GetNum(root, "code", 200);
                if (code == 1024) { token = null; continue; }
                if (code != 200) throw new NasError("UGOS: " + (Json.GetStr(root, "msg") ?? "code " + code));
                // A missing data object becomes an empty dictionary, so callers can read keys
                // without a null check.
                return Json.GetObj(root, "data") ?? new Dictionary<string, object>();
            }
            // Reached only when both attempts returned code 1024.
            throw new NasError(Loc.L("Seja UGOS je potekla."), true);
        }

        private Task<Dictionary<string, object>> Get(string path) { return Req(HttpMethod.Get, path); }

        public async Task<string> Test()
        {
            // Clearing the token forces a real login, so the stored credentials are actually
            // verified.
            token = null;
            var info = await Info();
            return Loc.L("Prijava uspešna ✓ ") + "UGREEN " + info.Model + " · " + info.Version;
        }

        public async Task<NasInfo> Info()
        {
            var root = await Get("/ugreen/v1/sysinfo/machine/common");
            var c = Json.GetObj(root, "common");
            int? temp = null;
            // Temperature is optional; any failure fetching or reading stats is ignored and Info
            // still returns.
            try
            {
                var all = await Stats();
                var cpu = First(Json.Get(Json.GetObj(all, "overview"), "cpu"));
                var t = Json.Num(Json.Get(cpu, "temp"));
                if (t.HasValue) temp = (int)t.Value;
            }
            catch { }
            return new NasInfo
            {
                Model = Json.GetStr(c, "model") ?? "NAS",
                Version = "UGOS " + (Json.GetStr(c, "system_version") ?? string.Empty),
                Hostname = Json.GetStr(c, "nas_name"),
                Uptime = Json.Num(Json.Get(c, "run_time")) is double u ? (int)u : (int?)null,
                Temperature = temp,
            };
        }

        private async Task<Dictionary<string, object>> Stats()
        {
            // Results are reused for under three seconds, e.g. Info at t=0 and Utilization at t=2
            // share one request, while a call at t=3 fetches again. A failed fetch leaves the
            // previous cache untouched.
            if (lastStats != null && (DateTime.UtcNow - lastStatsAt).TotalSeconds < 3) return lastStats;
            lastStats = await Get("/ugreen/v1/taskmgr/stat/get_all");
            lastStatsAt = DateTime.UtcNow;
            return lastStats;
        }

        private static Dictionary<string, object> First(object o)
        { var a = Json.Arr(o); return a != null ? (a.Length > 0 ? Json.Obj(a[0]) : null) : Json.Obj(o); }

        public async Task<Utilization> Utilization()
        {
            var root = await Stats();
            var ov = Json.GetObj(root, "overview");
            // A missing CPU value reads as 0.
            double cpu = Json.Num(Json.Get(First(Json.Get(ov, "cpu")), "used_percent")) ?? 0;
            double? mem = Json.Num(Json.Get(First(Json.Get(ov, "mem")), "used_percent"));
            if (mem == null)
            {
                var st = Json.GetObj(Json.GetObj(root, "mem"), "structure");
                double tot = Json.GetNum(st, "total"), used = Json.GetNum(st, "used");
                // Fallback from the structure totals, e.g. used 4 of total 16 gives 25; a total of
                // 0 gives 0 rather than dividing by zero.
                mem = tot > 0 ? used / tot * 100 : 0;
            }
            // CPU keeps one decimal place, while memory is rounded to a whole percent.
            return new Utilization { Cpu = Math.Round(cpu, 1), Memory = Math.Round(mem.Value) };
        }

        public async Task<StorageInfo> Storage()
        {
            var s = new StorageInfo();
            var pools = await Get("/ugreen/v1/storage/pool/list");
            var pl = Json.GetArr(pools, "result") ?? new object[0];
            foreach (var o in pl)
            {
                var pool = Json.Obj(o); if (pool == null) continue;
                var vols = Json.GetArr(pool, "volumes");
                // A pool with volumes contributes only its volumes; a pool without any is listed
                // as one volume itself.
                if (vols != null && vols.Length > 0)
                    foreach (var vo in vols)
                    {
                        var v = Json.Obj(vo); if (v == null) continue;
                        int vs = (int)Json.GetNum(v, "status");
                        s.Volumes.Add(new VolumeInfo
                        {
                            Name = Json.GetStr(v, "label") ?? Json.GetStr(v, "name") ?? "Volume",
                            Total = Json.GetNum(v, "total"), Used = Json.GetNum(v, "used"),
                            Status = vs == 0 ? "normal" : VolStatus(vs)
                        });
                    }
                else
                {
                    int st = (int)Json.GetNum(pool, "status");
                    s.Volumes.Add(new VolumeInfo
                    {
                        Name = Json.GetStr(pool, "label") ?? Json.GetStr(pool, "name") ?? "Pool",
                        Total = Json.GetNum(pool, "total"), Used = Json.GetNum(pool, "used"),
                        Status = st == 0 ? "normal" : PoolStatus(st)
                    });
                }
            }
            // A disk listing failure is only logged, so the volumes gathered above are still
            // returned.
            try
            {
                var disks = await Get("/ugreen/v2/storage/disk/list");
                foreach (var o in Json.GetArr(disks, "result") ?? new object[0])
                {
                    var d = Json.Obj(o); if (d == null) continue;
                    // A missing disk status defaults to 1, which counts as normal.
                    int st = (int)Json.GetNum(d, "status", 1);
                    int type = (int)Json.GetNum(d, "type");
                    // Disk types 3 and above are skipped; type 1 and type 2 are SSDs, and only
                    // type 2 is flagged as M.2.
                    if (type >= 3) continue;
                    var tempN = Json.Num(Json.Get(d, "temperature"));
                    s.Disks.Add(new DiskInfo
                    {
                        Name = Json.GetStr(d, "label") ?? Json.GetStr(d, "name") ?? "Disk",
                        Model = ((Json.GetStr(d, "brand") ?? string.Empty) + " " + (Json.GetStr(d, "model") ?? string.Empty)).Trim(),
                        Temp = tempN != null && tempN.Value > 0 ? (int?)tempN.Value : null,
                        Status = st == 1 ? "normal" : DiskStatus(st),
                        Smart = st == 1 ? "normal" : DiskStatus(st),
                        IsSsd = type == 1 || type == 2, M2 = type == 2
                    });
                }
            }
            catch (Exception ex) { Log.Write("UGREEN diski: " + ex.Message); }
            return s;
        }
        /// <summary>
        /// Codes without a mapping appear as "status N"; the three maps use different code schemes.
        /// </summary>
        private static string PoolStatus(int v) { return v == 1 ? Loc.L("obnavlja") : v == 2 ? Loc.L("degradirano") : v == 3 ? Loc.L("okvara") : "status " + v; }
        private static string VolStatus(int v) { return v == 1 ? Loc.L("opozorilo") : v == 2 ? Loc.L("nevarnost") : v == 3 ? Loc.L("okvara") : "status " + v; }
        private static string DiskStatus(int v) { return v == 0 ? Loc.L("ni zaznan") : v == 2 ? Loc.L("opozorilo") : v == 3 ? Loc.L("kritično") : v == 4 ? Loc.L("okvara") : v == 5 ? Loc.L("zaklenjen") : "status " + v; }

        /// <summary>
        /// Returns null rather than an empty list.
        /// </summary>
        public Task<List<ContainerInfo>> Containers() { return Task.FromResult<List<ContainerInfo>>(null); }

        public Task ContainerAction(string action, ContainerInfo c)
        { throw new NasError(Loc.L("Ni podprto za ta NAS."), false); }

        public async Task Power(string action)
        {
            // Any action other than "reboot" powers the device off; the token is discarded
            // afterwards.
            await Req(HttpMethod.Post, action == "reboot" ? "/ugreen/v1/desktop/reboot" : "/ugreen/v1/desktop/poweroff", new Dictionary<string, object>());
            token = null;
        }

        public async Task<string> UpdateAvailable()
        {
            try
            {
                var st = await Get("/ugreen/v1/firmware/status");
                // Keys are tried in order, and the first non-blank value wins; any error or no
                // match returns null.
                foreach (var k in new[] { "new_version", "latest_version", "version_new", "update_version" })
                {
                    var v = Json.GetStr(st, k);
                    if (!string.IsNullOrWhiteSpace(v)) return "UGOS " + v;
                }
            }
            catch { }
            return null;
        }

        public Task<List<string>> Alerts() { return Task.FromResult(new List<string>()); }

        public async Task<UpsInfo> Ups()
        {
            try
            {
                var c = await Get("/ugreen/v1/sysinfo/machine/common");
                var u = First(Json.Get(Json.GetObj(c, "hardware"), "ups"));
                // A UPS is reported only when it has a non-empty model.
                if (u == null || string.IsNullOrEmpty(Json.GetStr(u, "model"))) return null;
                return new UpsInfo
                {
                    Present = true,
                    Model = ((Json.GetStr(u, "vendor") ?? string.Empty) + " " + Json.GetStr(u, "model")).Trim(),
                    Charge = NasHttp.ParseInt((Json.GetStr(u, "power_free") ?? string.Empty).Replace("%", string.Empty)),
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Only forgets the token locally; no request is sent to the device.
        /// </summary>
        public Task Logout() { token = null; return Task.FromResult(0); }
    }
}
