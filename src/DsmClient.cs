/*
 * Wraps a NAS's DSM web API: it keeps the address, credentials, device token and session id, logs
 * in, and turns DSM JSON replies into NasInfo, Utilization and StorageInfo objects. It also
 * uploads .torrent files to Download Station as multipart posts. Configure must run before Login,
 * because Login needs the base address. Login stores the sid that later requests send as _sid. Two
 * HttpClient instances share the certificate callback: http for ordinary calls and bulk, with a
 * longer timeout, for uploads. The per-NAS API caches and the sid are reset whenever the address
 * or credentials change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace NASBar
{
    public partial class DsmClient
    {
        /// <summary>
        /// Sent as device_name in every login request together with enable_device_token.
        /// </summary>
        public const string DeviceName = "NASBar-Windows";
        /// <summary>
        /// http times out after 15 seconds and decompresses gzip/deflate; bulk allows 300 seconds
        /// and is picked by PostMultipart only when useBulk is true.
        /// </summary>
        readonly HttpClient http, bulk;
        /// <summary>
        /// A null sid means no session; Configure and Logout set it to null, and Login and
        /// PostMultipart replace it.
        /// </summary>
        string baseUrl, account = "", password = "", deviceToken, sid;
        /// <summary>
        /// When set, MakeRequest adds the cookie type=tunnel to every request it builds.
        /// </summary>
        bool tunnel;
        /// <summary>
        /// Overwritten after each Login with the device_token from the reply, or null when the
        /// reply has none, so the caller can store it and pass it back through Configure.
        /// </summary>
        public string NewDeviceToken;
        /// <summary>
        /// Both collections describe one NAS, so Configure empties them whenever the base address
        /// changes.
        /// </summary>
        readonly Dictionary<string, ApiEntry> apis = new Dictionary<string, ApiEntry>();
        readonly HashSet<string> missing = new HashSet<string>();

        public DsmClient()
        {
            // No cookie container is kept; the session travels as the _sid parameter, and the only
            // cookie is the one MakeRequest adds by hand.
            var h = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = true,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate };
            // Both handlers route certificate checks through CertPins.Validate, so uploads on the
            // bulk client get the same check as ordinary calls.
            h.ServerCertificateCustomValidationCallback = CertPins.Validate;
            http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(15) };
            var h2 = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = true };  // bulk: no decompression
            h2.ServerCertificateCustomValidationCallback = CertPins.Validate;
            // The 300-second timeout applies only to posts that choose the bulk client.
            bulk = new HttpClient(h2) { Timeout = TimeSpan.FromSeconds(300) };
            // The user agent is set on http only; requests sent through bulk carry none.
            http.DefaultRequestHeaders.UserAgent.ParseAdd("NASBar-Windows/1.0");
        }

        public void Configure(string newBase, string newAccount, string newPassword, string newToken, bool newTunnel)
        {
            // A null address becomes "" and trailing slashes are dropped, so "host:5001/" and
            // "host:5001" compare equal and baseUrl + "/webapi/..." yields a single slash.
            string nb = (newBase ?? "").TrimEnd('/');
            tunnel = newTunnel;
            // On the first call baseUrl is still null, so the normalized address always differs
            // from it and the caches are cleared.
            if (nb != baseUrl) { apis.Clear(); missing.Clear(); sid = null; }
            // The token is normalized the same way it is stored, so switching between "" and null
            // does not count as a change; any real change drops the sid and forces a new login.
            if (nb != baseUrl || newAccount != account || newPassword != password || (string.IsNullOrEmpty(newToken) ? null : newToken) != deviceToken) sid = null;
            baseUrl = nb;
            account = newAccount ?? "";
            password = newPassword ?? "";
            deviceToken = string.IsNullOrEmpty(newToken) ? null : newToken;
        }

        HttpRequestMessage MakeRequest(HttpMethod m, string url)
        {
            var req = new HttpRequestMessage(m, url);
            req.Headers.ExpectContinue = false;  // raw DSM uploads can't serve the 100-continue handshake
            // The header is added raw, and only on requests built here, so PostMultipart and the
            // folder-size polling get it too.
            if (tunnel) req.Headers.TryAddWithoutValidation("Cookie", "type=tunnel");
            return req;
        }

        // ----------------------------------------------------------------- auth

        public async System.Threading.Tasks.Task Login(string otp = null)
        {
            // Without an address no request can be formed, so this fails before any network call.
            if (baseUrl == null || baseUrl.Length == 0) throw new DsmError(-1, Loc.L("Naslov NAS ni nastavljen"), true);
            // format=sid asks for the session id in the reply body, and enable_device_token asks
            // DSM to issue a device token.
            var p = new Dictionary<string, string>{
                {"api","SYNO.API.Auth"},{"method","login"},{"version","6"},
                {"account",account},{"passwd",password},{"session","DownloadStation"},
                {"format","sid"},{"enable_device_token","yes"},{"device_name",DeviceName}};
            // A token saved from an earlier login is sent back as device_id.
            if (deviceToken != null) p["device_id"] = deviceToken;
            // The OTP is added only when given; a first attempt without it that fails with code
            // 403 maps to the "enter 2FA code" message in Describe, and the caller can then retry
            // with otp.
            if (!string.IsNullOrEmpty(otp)) p["otp_code"] = otp;
            var data = await Call("SYNO.API.Auth", "login", 6, p, false, true);
            // The sid is read from the reply data and kept for every later request in this client.
            sid = Json.Str(Json.Get(data, "sid"));
            string t = Json.Str(Json.Get(data, "device_token"));
            NewDeviceToken = string.IsNullOrEmpty(t) ? null : t;
        }

        public async System.Threading.Tasks.Task Logout()
        {
            // Errors from logout are swallowed, and sid is cleared afterwards either way, so the
            // client counts as logged out even when the request failed.
            try { await Call("SYNO.API.Auth", "logout", 6, null, false, false); }
            catch { }
            sid = null;
        }

        // ---------------------------------------------------------------- info

        public async System.Threading.Tasks.Task<NasInfo> Info()
        {
            var d = await Call("SYNO.Core.System", "info", 3, null, true, true);
            var i = new NasInfo();
            i.Model = Json.GetStr(d, "model");
            string fw = Json.GetStr(d, "firmware_ver") ?? "";
            // A bare firmware string gets the "DSM " prefix, while one that already starts with
            // "DSM" is kept as is; a missing value gives "DSM ".
            i.Version = fw.StartsWith("DSM") ? fw : "DSM " + fw;
            double? up = Json.Num(Json.Get(d, "uptime"));
            i.Uptime = up.HasValue ? (int?)up.Value : null;
            double? t = Json.Num(Json.Get(d, "sys_temp"));
            // A sys_temp of -900 or lower is treated as no reading, and the temperature field is
            // used instead.
            if (!t.HasValue || t.Value <= -900) t = Json.Num(Json.Get(d, "temperature"));
            // Math.Round rounds halves to even, so 40.5 becomes 40 and 41.5 becomes 42.
            i.Temperature = t.HasValue ? (int?)Math.Round(t.Value) : null;
            return i;
        }

        public async System.Threading.Tasks.Task<Utilization> GetUtilization()
        {
            var d = await Call("SYNO.Core.System.Utilization", "get", 1, null, true, true);
            var u = new Utilization();
            var cpu = Json.GetObj(d, "cpu");
            // CPU load is the sum of the user and system parts, for example 12 + 5 = 17.
            u.Cpu = Json.GetNum(cpu, "user_load") + Json.GetNum(cpu, "system_load");
            var mem = Json.GetObj(d, "memory");
            u.Memory = Json.GetNum(mem, "real_usage");
            // The *1024 scaling cancels out in the percentage below; only the ratio matters.
            double memTotal = Json.GetNum(mem, "memory_size") * 1024;
            // Buffers and cache count as available memory, so they do not add to the used total.
            double avail = (Json.GetNum(mem, "avail_real") + Json.GetNum(mem, "buffer") + Json.GetNum(mem, "cached")) * 1024;
            double used = Math.Max(0, memTotal - avail);
            // The computed percentage is used only when DSM gave no positive real_usage: total
            // 8,000,000, available 6,000,000 gives used 2,000,000 and 25.0 percent.
            if (u.Memory <= 0 && memTotal > 0) u.Memory = Math.Round(used * 100.0 / memTotal, 1);
            return u;
        }

        public async System.Threading.Tasks.Task<StorageInfo> ShareSpace()
        {
            // The additional list asks DSM to attach volume byte totals to each share.
            var d = await Call("SYNO.Core.Share", "list", 1,
                new Dictionary<string, string> { {"additional","[\"vol_bytes_total\",\"vol_bytes_used\"]"} }, true, true);
            var st = new StorageInfo();
            var shares = Json.GetArr(d, "shares");
            if (shares != null) foreach (var s in shares)
            {
                var m = Json.Obj(s);
                var name = Json.GetStr(m, "name") ?? "";
                var add = Json.GetObj(m, "additional");
                // The volume path comes from vol_path, falling back to
                // additional.volume_status.volume_path.
                string vol = Json.GetStr(m, "vol_path") ?? "";
                if (vol.Length == 0 && add != null)
                {
                    var vps = Json.GetObj(add, "volume_status");
                    if (vps != null) vol = Json.GetStr(vps, "volume_path") ?? "";
                }
                var voladd = Json.GetObj(m, "volume_additional") ?? (add != null ? Json.GetObj(add, "volume_status") : null);
                double vt = 0, vu = 0;
                if (voladd != null)
                {
                    vt = Json.GetNum(voladd, "totalsize_bytes");
                    vu = Json.GetNum(voladd, "usedsize_bytes");
                }
                // The vol_bytes_* fields fill in only the values that volume_additional or
                // volume_status left at zero or below.
                if (vt <= 0 && add != null) vt = Json.GetNum(add, "vol_bytes_total");
                if (vu <= 0 && add != null) vu = Json.GetNum(add, "vol_bytes_used");
                // capacity keeps the volume size DSM reported, while mount starts from it and may
                // later be replaced by a measured folder size or a local drive size.
                long capacity = (long)vt, usedb = (long)vu, mount = (long)vt;

                // For example, vol "/volume1/" and share "video" give "/volume1/video"; with no
                // volume path the result is "/video".
                string where = vol.Length > 0 ? (vol.TrimEnd('/') + "/" + name) : ("/" + name);
                // A folder's own size is measured only when no volume size is known for the share.
                if (capacity <= 0)
                {
                    try
                    {
                        var sp = await Call("SYNO.FileStation.List", "get_folder_size", 2,
                            new Dictionary<string, string> { { "folder_path", where } }, true, false);
                        bool fin = Json.GetBool(sp, "is_fini");
                        long sz = (long)Json.GetNum(sp, "total_size");
                        // A positive total_size replaces both the used and total figures; zero
                        // keeps the earlier values.
                        usedb = sz > 0 ? sz : usedb;
                        mount = sz > 0 ? sz : mount;
                        // While DSM reports is_fini false, the size is polled up to two more times
                        // with 600 ms pauses, and a pause also follows the last unfinished poll.
                        for (int tries = 0; !fin && tries < 2; tries++)
                        {
                            var p2 = new Dictionary<string, string> { { "api", "SYNO.FileStation.List" }, { "method", "get_folder_size" },
                                { "version", "2" }, { "folder_path", where }, { "_sid", sid ?? "" } };
                            using (var req = MakeRequest(HttpMethod.Get, baseUrl + "/webapi/entry.cgi?" + Form(p2)))
                            using (var resp = await http.SendAsync(req))
                            {
                                var txt = await resp.Content.ReadAsStringAsync();
                                // The reply is unescaped and scanned as text, so the total_size
                                // match and the literal "\"is_fini\":true" must appear exactly in
                                // that form.
                                txt = Uri.UnescapeDataString(txt);
                                var m2 = new Regex("\"total_size\":(\\d+)").Match(txt);
                                // Each match overwrites used and total, so the last size reported
                                // wins.
                                if (m2.Success) { long sz2 = long.Parse(m2.Groups[1].Value); usedb = sz2; mount = sz2; }
                                if (txt.Contains("\"is_fini\":true")) break;
                            }
                            await System.Threading.Tasks.Task.Delay(600);
                        }
                    }
                    catch { }
                }
                // As a last resort, when the volume path exists as a directory on this machine,
                // the total size of that drive is used.
                if (mount <= 0 && vol.Length > 0 && Directory.Exists(vol))
                {
                    try { long f = new DriveInfo(vol).TotalSize; if (f > 0) mount = f; } catch { }
                }

                // Mape z znano velikostjo zvezka si ta zvezek delijo: naštejemo ga enkrat, pod
                // njegovo potjo. Mapa brez znane velikosti šteje zase, z izmerjeno velikostjo.
                if (capacity <= 0) st.Volumes.Add(new VolumeInfo { Name = name, Total = mount, Used = usedb });
                else if (!st.Volumes.Any(v => v.Name == (vol.Length > 0 ? vol : where)))
                    st.Volumes.Add(new VolumeInfo { Name = vol.Length > 0 ? vol : where, Total = capacity, Used = usedb });
            }
            // For example, shares a and b on /volume1 with a known size give one entry "/volume1",
            // while a share c with no size gives its own entry "c" with its measured size.
            return st;
        }

        public async System.Threading.Tasks.Task<StorageInfo> GetStorage()
        {
            // Volumes are named by their description, or by their id when the description is
            // empty.
            var d = await Call("SYNO.Storage.CGI.Storage", "load_info", 1, null, true, true);
            var st = new StorageInfo();
            var vols = Json.GetArr(d, "volumes");
            if (vols != null) foreach (var v in vols)
            {
                var m = Json.Obj(v);
                var space = Json.GetObj(m, "space");
                st.Volumes.Add(new VolumeInfo {
                    Name = NonEmpty(Json.GetStr(m, "description")) ?? Json.GetStr(m, "id"),
                    Total = Json.GetNum(space, "total_size"), Used = Json.GetNum(space, "used_size"),
                    Status = Json.GetStr(m, "status") });
            }
            // Diski: stanje in SMART ("normal"/"safe" sta zdrava), temperatura, SSD/M.2 in
            // preostala življenjska doba SSD-ja, če jo NAS sporoči.
            var disks = Json.GetArr(d, "disks");
            if (disks != null) foreach (var o in disks)
            {
                var m = Json.Obj(o);
                string id = Json.GetStr(m, "id") ?? "";
                // Temperature counts only when positive, whereas a remaining life of 0 is kept as
                // a valid reading.
                double? temp = Json.Num(Json.Get(m, "temp")), life = Json.Num(Json.Get(m, "remain_life"));
                st.Disks.Add(new DiskInfo {
                    Name = NonEmpty(Json.GetStr(m, "longName")) ?? NonEmpty(Json.GetStr(m, "name")) ?? id,
                    Model = ((Json.GetStr(m, "vendor") ?? "").Trim() + " " + (Json.GetStr(m, "model") ?? "").Trim()).Trim(),
                    Status = Json.GetStr(m, "status"),
                    Smart = Json.GetStr(m, "smart_status"),
                    Temp = temp.HasValue && temp.Value > 0 ? (int?)temp.Value : null,
                    IsSsd = Json.GetBool(m, "isSsd"),
                    M2 = id.StartsWith("nvme", StringComparison.OrdinalIgnoreCase),
                    Life = life.HasValue && life.Value >= 0 ? (int?)life.Value : null });
            }
            // Disks are marked M2 when their id starts with "nvme" in any letter case, and Model
            // trims vendor and model and joins them, so " WD " and "X" give "WD X".
            return st;
        }

        /// <summary>
        /// Accepts null, a number, a numeric string or a date string, and returns local time or
        /// null.
        /// </summary>
        static DateTime? ParseTime(object v)
        {
            if (v == null) return null;
            double num;
            var s = Json.Str(v);
            // Any positive non-string number is read as Unix time; values above 1e12 are taken as
            // milliseconds and divided by 1000, and a conversion error gives null.
            if (!(v is string)) {
                try {
                    num = Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
                    if (num > 0) return DateTimeOffset.FromUnixTimeSeconds((long)(num > 1e12 ? num / 1000.0 : num)).LocalDateTime;
                } catch { }
                return null;
            }
            // Numeric strings count as Unix time only above 1e8, so shorter numeric strings fall
            // through to date parsing.
            if (double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out num) && num > 1e8)
                return DateTimeOffset.FromUnixTimeSeconds((long)(num > 1e12 ? num / 1000.0 : num)).LocalDateTime;
            DateTime dt;
            // Invariant-culture parsing that assumes local time comes first, and the current
            // culture is tried only if it fails.
            if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out dt))
                return dt;
            if (DateTime.TryParse(s, out dt))
                return dt;
            return null;
        }

        public async System.Threading.Tasks.Task AddTorrent(byte[] data, string fileName, string destination,
            Func<string, List<TorrentFile>, System.Threading.Tasks.Task<List<int>>> choose = null)
        {
            // type and destination are sent as JSON strings, and file names the multipart part,
            // "torrent", that carries the upload.
            var fields = new List<KeyValuePair<string, string>>()
            {
                Kv("api","SYNO.DownloadStation2.Task"),
                Kv("method","create"),
                Kv("version","2"),
                Kv("type","\"file\""),
                Kv("file", @"[""torrent""]"),
                Kv("create_list","true"),
                Kv("stop_when_error","false"),
                Kv("_sid", sid ?? "")
            };
            if (!string.IsNullOrEmpty(destination)) fields.Add(Kv("destination", "\"" + destination + "\""));
            // PostMultipart logs in first and replaces the _sid field with the new session.
            var d = await PostMultipart(baseUrl + "/webapi/entry.cgi", fields, "torrent", fileName, data);
            if (!Json.GetBool(d, "success"))
            {
                // A failed reply without an error code yields code -1, which DescribeAdd reports
                // through its default message.
                int code = (int)Json.GetNum(Json.GetObj(d, "error"), "code", -1);
                throw new DsmError(code, DescribeAdd(code));
            }
            var dataEnv = Json.GetObj(d, "data");
            string listId = NonEmpty(Json.GetStr(dataEnv, "list_id"));
            // A list_id means Download Station wants the file selection confirmed before the task
            // starts, so the choose callback is handed on.
            if (listId != null) { await ConfirmTorrentFiles(listId, fileName, destination, choose); return; }
            // Brez seznama vrnjeni id-ji pomenijo, da prenos že obstaja.
            if ((Json.GetArr(dataEnv, "task_id") ?? new object[0]).Length > 0) return;
            // Reached when the reply has neither a list id nor task ids.
            throw new DsmError(503, Loc.L("Download Station ni ustvaril novega prenosa (prazen .torrent ali že obstaja prenos iz iste datoteke)"));
        }

        static KeyValuePair<string, string> Kv(string k, string v) { return new KeyValuePair<string, string>(k, v); }

        /// <summary>
        /// Turning "" into null lets the ?? chains above skip empty fields.
        /// </summary>
        string NonEmpty(string s) { return string.IsNullOrEmpty(s) ? null : s; }

        static string DescribeAdd(int code)
        {
            // Codes 403, 406 and 408 all map to the missing-destination message; any other code is
            // appended to the generic text, so 999 ends in "(napaka 999)".
            switch (code)
            {
                case 406: case 408: case 403:
                    return Loc.L("Ciljna mapa ne obstaja – preveri mapo za prenose v Nastavitvah");
                case 405:
                    return Loc.L("Uporabnik nima dovoljenja za Download Station");
                case 120:
                    return Loc.L("Neveljavna torrent datoteka");
                default:
                    return Loc.L("Download Station ni sprejel torrenta (napaka ") + code + ")";
            }
        }

        async System.Threading.Tasks.Task<Dictionary<string, object>> PostMultipart(
            string url, List<KeyValuePair<string, string>> fields, string fileField, string fileName, byte[] data,
            string contentType = "application/x-bittorrent", bool useBulk = false)
        {
            // At most two attempts are made; only the session errors 106, 107 and 119 lead to a
            // retry.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // Logging in on every attempt gives each multipart post a fresh sid, because this
                // path does not go through Call. Nova seja zamenja _sid, ki ga je klicatelj dal
                // v naslov ali v polje _sid.
                await Login(null);
                // Any _sid value already in the address is replaced by the escaped new sid, and an
                // address without _sid is left unchanged.
                string sidUrl = Regex.Replace(url, "([?&]_sid=)[^&]*", m => m.Groups[1].Value + Uri.EscapeDataString(sid ?? ""));
                // A fresh GUID gives each post its own boundary string.
                string boundary = "----NASBarBoundary" + Guid.NewGuid().ToString("N");
                var body = new MemoryStream();
                byte[] nl = Encoding.ASCII.GetBytes("\r\n");
                foreach (var kv in fields)
                {
                    string head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + kv.Key + "\"\r\n\r\n";
                    byte[] hb = Encoding.ASCII.GetBytes(head);
                    body.Write(hb, 0, hb.Length);
                    // A field named _sid always carries the current sid, whatever value the caller
                    // put in it.
                    byte[] vb = Encoding.UTF8.GetBytes((kv.Key == "_sid" ? sid : kv.Value) ?? "");
                    body.Write(vb, 0, vb.Length); body.Write(nl, 0, nl.Length);
                }
                string fhead = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName + "\"\r\nContent-Type: " + contentType + "\r\n\r\n";
                byte[] fb = Encoding.ASCII.GetBytes(fhead);
                // The file part follows the form fields, and the closing boundary ends the body.
                body.Write(fb, 0, fb.Length); body.Write(data, 0, data.Length); body.Write(nl, 0, nl.Length);
                string tail = "--" + boundary + "--\r\n";
                byte[] tb = Encoding.ASCII.GetBytes(tail);
                body.Write(tb, 0, tb.Length);

                var req = MakeRequest(HttpMethod.Post, sidUrl);
                var content = new ByteArrayContent(body.ToArray());
                // The boundary is quoted in the Content-Type header.
                content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data; boundary=\"" + boundary + "\"");
                req.Content = content;
                string text;
                using (var resp = await (useBulk ? bulk : http).SendAsync(req))
                    text = await resp.Content.ReadAsStringAsync();
                var o = Json.Obj(Json.Parse(text));
                if (o != null && Json.GetBool(o, "success")) return o;
                // An unparsable reply gives code -1 and is returned as is, without a retry.
                int code = o == null ? -1 : (int)Json.GetNum(Json.GetObj(o, "error"), "code");
                if (code == 106 || code == 107 || code == 119) { sid = null; continue; }
                return o;
            }
            // Reached only after two session errors in a row; the sid is dropped before the error
            // is thrown.
            sid = null;
            throw new DsmError(119, Loc.L("Seja je istekla – poskusi znova"));
        }


        // --------------------------------------------------------- discovery

        sealed class ApiEntry
        {
            /// <summary>
            /// One record per API name, stored in apis.
            /// </summary>
            public string Path;
            public int MinVersion;
            public int MaxVersion;
        }




        static string Form(Dictionary<string, string> p)
        {
            // Keys are sorted ordinally, and keys and values are escaped, so {b=2, a="x y"}
            // becomes "a=x%20y&b=2"; a null value is sent empty.
            var keys = new List<string>(p.Keys);
            keys.Sort(StringComparer.Ordinal);
            var parts = new List<string>();
            foreach (var k in keys) parts.Add(Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(p[k] ?? ""));
            return string.Join("&", parts.ToArray());
        }

        static DsmError NotAvailable(string api)
        {
            // Every case returns code 102; only the message depends on the API prefix, and the
            // prefixes are checked in this order.
            if (api.StartsWith("SYNO.DownloadStation")) return new DsmError(102, Loc.L("Download Station ni nameščen na NAS-u"));
            if (api.StartsWith("SYNO.Docker")) return new DsmError(102, Loc.L("Container Manager (Docker) ni nameščen na NAS-u"));
            if (api.StartsWith("SYNO.Backup")) return new DsmError(102, Loc.L("Hyper Backup ni nameščen na NAS-u"));
            if (api.StartsWith("SYNO.ActiveBackup")) return new DsmError(102, Loc.L("Active Backup for Business ni nameščen na NAS-u"));
            return new DsmError(102, Loc.L("Funkcija ni na voljo (") + api + ")");
        }

        static string Describe(int code, string api)
        {
            // Auth-specific texts apply only to SYNO.API.Auth; other Auth codes, such as 105, fall
            // through to the general switch below.
            if (api == "SYNO.API.Auth")
            {
                switch (code)
                {
                    case 400: return Loc.L("Napačno uporabniško ime ali geslo");
                    case 401: return Loc.L("Uporabniški račun je onemogočen");
                    case 402: return Loc.L("Uporabnik nima dovoljenja");
                    case 403: return Loc.L("Vnesi 2FA kodo iz aplikacije za preverjanje");
                    case 404: return Loc.L("2FA koda ni pravilna");
                    case 406: return Loc.L("DSM zahteva vklop 2FA za tega uporabnika");
                    case 407: return Loc.L("IP naslov tega računalnika je blokiran (preveč poskusov) – odblokiraj ga v DSM");
                    case 408: case 409: case 410: return Loc.L("Geslo je poteklo – spremeni ga v DSM");
                }
            }
            switch (code)
            {
                case 102: return Loc.L("Funkcija ni na voljo");
                case 103: case 104: return Loc.L("Različica DSM ne podpira te funkcije");
                case 105: return Loc.L("Ni dovoljenja – uporabnik mora biti v skupini administrators");
                case 106: case 107: case 119: return Loc.L("Seja je potekla");
            }
            // Codes matched by neither switch, such as 403 from a non-Auth API, get the generic
            // text with the number appended.
            return Loc.L("DSM napaka ") + code;
        }
    }
}
