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
        public const string DeviceName = "NASBar-Windows";
        readonly HttpClient http, bulk;
        string baseUrl, account = "", password = "", deviceToken, sid;
        bool tunnel;
        public string NewDeviceToken;
        readonly Dictionary<string, ApiEntry> apis = new Dictionary<string, ApiEntry>();
        readonly HashSet<string> missing = new HashSet<string>();

        public DsmClient()
        {
            // Cookies are off. The session travels as _sid, and the tunnel cookie is added by hand
            // in MakeRequest.
            var h = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = true,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate };
            h.ServerCertificateCustomValidationCallback = CertPins.Validate;
            http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(15) };
            var h2 = new HttpClientHandler { UseCookies = false, AllowAutoRedirect = true };  // bulk: no decompression
            h2.ServerCertificateCustomValidationCallback = CertPins.Validate;
            // The bulk client has a 300 s timeout, which leaves room for uploads and downloads the
            // 15 s client would cut off.
            bulk = new HttpClient(h2) { Timeout = TimeSpan.FromSeconds(300) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("NASBar-Windows/1.0");
        }

        public void Configure(string newBase, string newAccount, string newPassword, string newToken, bool newTunnel)
        {
            string nb = (newBase ?? "").TrimEnd('/');
            tunnel = newTunnel;
            // A new base URL drops the discovered API table and the list of absent APIs, because
            // both belong to one box. Any change to URL, account, password or device token also
            // drops the session id, so the next authenticated Call logs in again.
            if (nb != baseUrl) { apis.Clear(); missing.Clear(); sid = null; }
            if (nb != baseUrl || newAccount != account || newPassword != password || newToken != deviceToken) sid = null;
            baseUrl = nb;
            account = newAccount ?? "";
            password = newPassword ?? "";
            deviceToken = string.IsNullOrEmpty(newToken) ? null : newToken;
        }

        HttpRequestMessage MakeRequest(HttpMethod m, string url)
        {
            var req = new HttpRequestMessage(m, url);
            req.Headers.ExpectContinue = false;  // raw DSM uploads can't serve the 100-continue handshake
            // The tunnel marker has to be a manual Cookie header because the handlers ignore
            // cookies.
            if (tunnel) req.Headers.TryAddWithoutValidation("Cookie", "type=tunnel");
            return req;
        }

        // ----------------------------------------------------------------- auth

        public async System.Threading.Tasks.Task Login(string otp)
        {
            if (baseUrl == null || baseUrl.Length == 0) throw new DsmError(-1, Loc.L("Naslov NAS ni nastavljen"), true);
            var p = new Dictionary<string, string>{
                {"api","SYNO.API.Auth"},{"method","login"},{"version","6"},
                {"account",account},{"passwd",password},{"session","DownloadStation"},
                {"format","sid"},{"enable_device_token","yes"},{"device_name",DeviceName}};
            // A stored device token is sent back as device_id. otp_code is sent only when a code
            // was given.
            if (deviceToken != null) p["device_id"] = deviceToken;
            if (!string.IsNullOrEmpty(otp)) p["otp_code"] = otp;
            // Login passes auth false, so it never calls itself to get a session.
            var d = await Call("SYNO.API.Auth", "login", 6, p, false, true);
            var data = d;
            sid = Json.Str(Json.Get(data, "sid"));
            string t = Json.Str(Json.Get(data, "device_token"));
            // A null here means the box issued no new token.
            NewDeviceToken = string.IsNullOrEmpty(t) ? null : t;
        }

        public async System.Threading.Tasks.Task Logout()
        {
            // Logout errors are ignored. The session id is dropped either way.
            try { await Call("SYNO.API.Auth", "logout", 6, null, false, false); }
            catch { }
            sid = null;
        }

        // ---------------------------------------------------------------- info

        public async System.Threading.Tasks.Task<NasInfo> Info()
        {
            var d = await Call("SYNO.Core.System", "info", 3, null, true, true);
            var i = new NasInfo();
            i.Model = Json.Str(Json.Get(d, "model"));
            i.Firmware = Json.Str(Json.Get(d, "firmware_ver"));
            i.Uptime = Json.Int(Json.Get(d, "uptime"));
            i.TempWarn = Json.Bool(Json.Get(d, "temperature_warn"));
            double t = Json.Double(Json.Get(d, "sys_temp"));
            // Values at or below -900 are treated as absent, and the older "temperature" field is
            // read instead.
            i.Temperature = t > -900 ? t : Json.Double(Json.Get(d, "temperature"));
            return i;
        }

        public async System.Threading.Tasks.Task<Utilization> GetUtilization()
        {
            var d = await Call("SYNO.Core.System.Utilization", "get", 1, null, true, true);
            var u = new Utilization();
            var cpu = Json.Map(Json.Get(d, "cpu"));
            // CPU load is user plus system, e.g. 12 + 5 gives 17.
            u.Cpu = Json.Double(Json.Get(cpu, "user_load")) + Json.Double(Json.Get(cpu, "system_load"));
            var mem = Json.Map(Json.Get(d, "memory"));
            u.MemoryPct = Json.Double(Json.Get(mem, "real_usage"));
            // Memory fields are in KiB and are multiplied to bytes, e.g. memory_size 4194304 gives
            // 4294967296.
            u.MemTotal = Json.Int(Json.Get(mem, "memory_size")) * 1024;
            // Buffers and cache count as available, so "used" excludes them. E.g. 4 GiB total with
            // 3 GiB available leaves 1 GiB used.
            long avail = (Json.Int(Json.Get(mem, "avail_real")) + Json.Int(Json.Get(mem, "buffer")) + Json.Int(Json.Get(mem, "cached"))) * 1024;
            // Used memory is clamped at zero in case available exceeds the total.
            long used = Math.Max(0, u.MemTotal - avail);
            u.MemUsed = used;
            // The box's own real_usage wins. This fallback applies only when it is zero or
            // missing, e.g. 1 GiB of 4 GiB gives 25.0.
            if (u.MemoryPct <= 0 && u.MemTotal > 0) u.MemoryPct = Math.Round(used * 100.0 / u.MemTotal, 1);

            u.Network = new List<NetIface>();
            var nets = Json.List(Json.Get(d, "network"));
            if (nets != null) foreach (var n in nets)
            {
                var m = Json.Map(n);
                var dev = Json.Str(Json.Get(m, "device"));
                // The aggregate "total" row is skipped so only real interfaces are listed.
                if (dev.Equals("total", StringComparison.OrdinalIgnoreCase) || dev == "total") continue;
                var f = new NetIface();
                f.Name = dev;
                f.Rx = Json.Double(Json.Get(m, "rx")); f.Tx = Json.Double(Json.Get(m, "tx"));
                f.RxPeak = Json.Double(Json.Get(m, "rx_peak")); f.TxPeak = Json.Double(Json.Get(m, "tx_peak"));
                f.Unit = Json.Str(Json.Get(m, "unit"));
                u.Network.Add(f);
            }
            return u;
        }

        public async System.Threading.Tasks.Task<StorageInfo> ShareSpace()
        {
            var d = await Call("SYNO.Core.Share", "list", 1,
                new Dictionary<string, string> { {"additional","[\"vol_bytes_total\",\"vol_bytes_used\"]"} }, true, true);
            var st = new StorageInfo();
            st.Shares = new List<ShareSpace>();
            var shares = Json.List(Json.Get(d, "shares"));
            long total = 0, used = 0;
            if (shares != null) foreach (var s in shares)
            {
                var m = Json.Map(s);
                var name = Json.Str(Json.Get(m, "name"));
                var add = Json.Map(Json.Get(m, "additional"));
                string vol = Json.Str(Json.Get(m, "vol_path"));
                if (vol.Length == 0 && add != null)
                {
                    var vps = Json.Map(Json.Get(add, "volume_status"));
                    if (vps != null) vol = Json.Str(Json.Get(vps, "volume_path"));
                }
                // Volume sizes come from volume_additional, or else from additional.volume_status.
                var voladd = Json.Map(Json.Get(m, "volume_additional")) ?? (add != null ? Json.Map(Json.Get(add, "volume_status")) : null);
                double vt = 0, vu = 0;
                if (voladd != null)
                {
                    vt = Json.Double(Json.Get(voladd, "totalsize_bytes"));
                    vu = Json.Double(Json.Get(voladd, "usedsize_bytes"));
                }
                if (vt <= 0 && add != null) vt = Json.Double(Json.Get(add, "vol_bytes_total"));
                if (vu <= 0 && add != null) vu = Json.Double(Json.Get(add, "vol_bytes_used"));
                // mount starts as the volume capacity. It is replaced below by a measured folder
                // size when capacity is unknown.
                long capacity = (long)vt, usedb = (long)vu, mount = (long)vt;

                // The folder path is built from volume and share name, e.g. "/volume1/" + "music"
                // gives "/volume1/music". With no volume it gives "/music".
                string where = vol.Length > 0 ? (vol.TrimEnd('/') + "/" + name) : ("/" + name);
                // A size is measured only when neither the volume fields nor the vol_bytes fields
                // gave a capacity.
                if (capacity <= 0)
                {
                    try
                    {
                        var sp = await Call("SYNO.FileStation.List", "get_folder_size", 2,
                            new Dictionary<string, string> { { "folder_path", where } }, true, false);
                        bool fin = Json.Bool(Json.Get(sp, "is_fini"));
                        long sz = Json.Int(Json.Get(sp, "total_size"));
                        usedb = sz > 0 ? sz : usedb;
                        mount = sz > 0 ? sz : mount;
                        // There are at most two follow-up polls, 600 ms apart, until the reply
                        // says is_fini is true.
                        for (int tries = 0; !fin && tries < 2; tries++)
                        {
                            var p2 = new Dictionary<string, string> { { "api", "SYNO.FileStation.List" }, { "method", "get_folder_size" },
                                { "version", "2" }, { "_sid", sid ?? "" } };
                            using (var req = MakeRequest(HttpMethod.Get, baseUrl + "/webapi/entry.cgi?" + Form(p2)))
                            using (var resp = await http.SendAsync(req))
                            {
                                var txt = await resp.Content.ReadAsStringAsync();
                                // The reply is unescaped and scanned with a regex instead of
                                // parsed, so only total_size and is_fini are read from it.
                                txt = Uri.UnescapeDataString(txt);
                                var m2 = new Regex("\"total_size\":(\\d+)").Match(txt);
                                if (m2.Success) { long sz2 = long.Parse(m2.Groups[1].Value); usedb = sz2; mount = sz2; }
                                if (txt.Contains("\"is_fini\":true")) break;
                            }
                            await System.Threading.Tasks.Task.Delay(600);
                        }
                    }
                    catch { }
                }
                // As a last fallback, the size of the local drive holding vol is used when that
                // path exists on this machine.
                if (mount <= 0 && vol.Length > 0 && Directory.Exists(vol))
                {
                    try { long f = new DriveInfo(vol).TotalSize; if (f > 0) mount = f; } catch { }
                }

                var sh = new ShareSpace { Name = name, Mount = mount,
                    UsedBytes = usedb, CapacityBytes = capacity,
                    Path = Json.Str(Json.Get(m, "path")) };
                st.Shares.Add(sh);
                // Only shares without a reported capacity add to the totals. Shares whose volume
                // size is known are listed but not summed.
                if (capacity <= 0) { total += mount; used += usedb; }
            }
            st.TotalBytes = total; st.UsedBytes = used;
            return st;
        }

        public async System.Threading.Tasks.Task<StorageInfo> GetStorage()
        {
            var ss = await ShareSpace();
            var d = await Call("SYNO.Storage.CGI.Storage", "load_info", 1, null, true, true);
            var st = new StorageInfo();
            st.Shares = ss.Shares;
            st.TotalBytes = ss.TotalBytes;
            st.UsedBytes = ss.UsedBytes;
            // The volume list from load_info is used only when no shares came back. Its sizes are
            // then added to the totals.
            if (ss.Shares.Count == 0)
            {
                st.Volumes = new List<VolumeInfo>();
                var vols = Json.List(Json.Get(d, "volumes"));
                if (vols != null) foreach (var v in vols)
                {
                    var m = Json.Map(v);
                    var space = Json.Map(Json.Get(m, "space"));
                    double total = Json.Double(Json.Get(space, "total_size"));
                    double used = Json.Double(Json.Get(space, "used_size"));
                    // The percentage is computed when a total is known, e.g. 300 used of 1200
                    // gives 25. Otherwise the box's own used_percentage is used.
                    double pct = total > 0 ? used / total * 100.0 : Json.Double(Json.Get(space, "used_percentage"));
                    var vi = new VolumeInfo();
                    vi.Id = Json.Str(Json.Get(m, "id"));
                    vi.Description = Json.Str(Json.Get(m, "description"));
                    vi.TotalBytes = total; vi.UsedBytes = used; vi.Percent = pct;
                    vi.Status = Json.Str(Json.Get(m, "status"));
                    st.Volumes.Add(vi);
                    st.TotalBytes += total; st.UsedBytes += used;
                }
            }
            return st;
        }

        public async System.Threading.Tasks.Task<Downloads> GetDownloads()
        {
            var t = await Call("SYNO.DownloadStation2.Task", "list", 2,
                new Dictionary<string, string> { {"additional","[\"detail\",\"transfer\",\"speed_download\"]"} }, true, true);
            var s = await Call("SYNO.DownloadStation2.Task.Statistic", "get", 2, null, true, true);
            var dl = new Downloads();
            var stats = Json.Map(s);
            if (stats != null) foreach (var k in stats.Keys)
            {
                // Count sums every statistic key except success, error and UNKNOWN.
                if (new[]{ "success","error","UNKNOWN"}.Contains(k)) continue;
                dl.Count += Json.Int(Json.Get(stats, k));
            }
            dl.Speed = Json.Double(Json.Get(stats, "speed_download"));
            dl.Tasks = new List<DownloadTask>();
            var items = Json.List(Json.Get(t, "task"));
            if (items != null) foreach (var o in items)
            {
                var task = Json.Map(o);
                var dt = new DownloadTask();
                dt.Id = Json.Str(Json.Get(task, "id"));
                dt.Title = Json.Str(Json.Get(task, "title"));
                dt.Status = Json.Str(Json.Get(task, "status"));
                var trans = Json.Map(Json.Get(task, "transfer"));
                var det = Json.Map(Json.Get(task, "detail"));
                double size = Json.Double(Json.Get(det, "size"));
                // Downloaded bytes come from the transfer block when present, else from the task
                // itself.
                double du = trans != null ? Json.Double(Json.Get(trans, "size_downloaded")) : Json.Double(Json.Get(task, "size_downloaded"));
                if (size <= 0)
                {
                    var add = Json.Map(Json.Get(task, "additional"));
                    if (add != null)
                    {
                        var xfer = Json.Map(Json.Get(add, "transfer"));
                        size = Json.Double(Json.Get(xfer, "total_size"));
                    }
                }
                // Progress is capped at 100 and is 0 while the size is unknown, e.g. 350 of 700
                // gives 50.
                dt.Progress = size > 0 ? Math.Min(100, du * 100.0 / size) : 0;
                dt.Speed = trans != null ? Json.Double(Json.Get(trans, "speed_download")) : Json.Double(Json.Get(task, "speed_download"));
                dt.Size = size;
                dt.Created = ParseTime(det == null ? null : Json.Get(det, "create_time"));
                dt.Completed = ParseTime(det == null ? null : Json.Get(det, "completed_time"));
                dl.Tasks.Add(dt);
            }
            return dl;
        }

        static DateTime? ParseTime(object v)
        {
            if (v == null) return null;
            double num;
            var s = Json.Str(v);
            if (!(v is string)) {
                try {
                    num = Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
                    // Numbers above 1e12 are read as milliseconds, e.g. 1700000000000 becomes
                    // 1700000000 seconds. Zero or negative gives null.
                    if (num > 0) return DateTimeOffset.FromUnixTimeSeconds((long)(num > 1e12 ? num / 1000.0 : num)).LocalDateTime;
                } catch { }
                return null;
            }
            // Numeric text counts as a Unix time only above 1e8. Smaller numbers fall through to
            // date parsing.
            if (double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out num) && num > 1e8)
                return DateTimeOffset.FromUnixTimeSeconds((long)(num > 1e12 ? num / 1000.0 : num)).LocalDateTime;
            DateTime dt;
            // The invariant culture is tried first, then the current culture.
            if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out dt))
                return dt;
            if (DateTime.TryParse(s, out dt))
                return dt;
            return null;
        }

        /// <summary>
        /// The id is sent as a JSON array holding one quoted id.
        /// </summary>
        public async System.Threading.Tasks.Task SetPaused(bool paused, string taskId) { await Call("SYNO.DownloadStation2.Task", paused ? "pause" : "resume", 2,
                new Dictionary<string, string> { {"id","[\"" + taskId + "\"]"} }, true, true); }

        public async System.Threading.Tasks.Task AddUrl(string url, string destination)
        {
            // AddUrl posts directly instead of through Call, so there is no automatic login or
            // session retry. It relies on the current sid.
            var p = new Dictionary<string, string> { {"api","SYNO.DownloadStation2.Task"},{"method","create"},
                {"version","2"},{"type","\"url\""},{"url","[\"" + url + "\"]"},{"create_list","false"},{"_sid", sid ?? ""} };
            if (!string.IsNullOrEmpty(destination)) p["destination"] = "\"" + destination + "\"";
            var d = await Post(baseUrl + "/webapi/entry.cgi", p);
            // Failure is judged from a top-level code field, and any non-zero value throws.
            int code = Json.Int(Json.Get(d, "code"));
            if (code != 0) throw new DsmError(code, Loc.L("Torrenta ni mogoče dodati na NASu"));
        }

        public async System.Threading.Tasks.Task AddTorrent(byte[] data, string fileName, string destination,
            Func<string, List<TorrentFile>, System.Threading.Tasks.Task<List<int>>> choose = null)
        {
            // The file part is named "torrent", matching both the fileField argument below and the
            // ["torrent"] value here.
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
            var d = await PostMultipart(baseUrl + "/webapi/entry.cgi", fields, "torrent", fileName, data);
            if (Json.Int(Json.Get(d, "code")) != 0) throw new DsmError(Json.Int(Json.Get(d, "code")), DescribeAdd(Json.Int(Json.Get(d, "code"))));
            var dataEnv = Json.Map(Json.Get(d, "data"));
            string listId = NonEmpty(dataEnv == null ? null : Json.Str(Json.Get(dataEnv, "list_id")));
            // A list_id means the box wants the file selection confirmed before any task exists.
            if (listId != null) { await ConfirmList(listId, destination, fileName, choose); return; }
            // reported success right away, but BT tasks land in DS asynchronously — poll briefly
            if (TaskExists(dataEnv, fileName)) return;
            // Returned task ids are re-quoted into a JSON array for filtering the task list.
            var tasks = dataEnv == null ? null : Json.List(Json.Get(dataEnv, "task_id"));
            var ids = new List<string>();
            if (tasks != null) foreach (var x in tasks) ids.Add("\"" + Json.Str(x) + "\"");
            string idsParam = "[" + string.Join(",", ids.ToArray()) + "]";
            // There are up to four polls, 2 s apart, so about 8 s in all before giving up with
            // 503.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                await System.Threading.Tasks.Task.Delay(2000);
                try
                {
                    var lp = new Dictionary<string, string> { {"api","SYNO.DownloadStation2.Task"},{"method","list"},
                        {"version","2"},{"additional","[\"detail\",\"transfer\"]"}, {"_sid", sid ?? ""} };
                    if (ids.Count > 0) lp["id"] = idsParam;
                    var resp = await Post(baseUrl + "/webapi/entry.cgi", lp);
                    var tlist = Json.List(Json.Get(resp, "task"));
                    // Any task in the reply counts as success. Without ids the list request is
                    // unfiltered, so any existing task satisfies this.
                    if (tlist != null && tlist.Count > 0) return;
                    if (TaskExists(dataEnv, fileName)) return;
                }
                catch { }
            }
            throw new DsmError(503, Loc.L("Download Station ni ustvaril novega prenosa (prazen .torrent ali že obstaja prenos iz iste datoteke)"));
        }

        async System.Threading.Tasks.Task ConfirmList(string listId, string destination, string fileName,
            Func<string, List<TorrentFile>, System.Threading.Tasks.Task<List<int>>> choose)
        {
            int selIdx = 0;
            // There are up to five tries, 2 s apart. If the file list never fills, the loop ends
            // without sending a create and without an error.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                await System.Threading.Tasks.Task.Delay(2000);
                var lp = new Dictionary<string, string> { {"api","SYNO.DownloadStation2.Task"},{"method","get_file_list"},
                    {"version","2"},{"list_id","[\"" + listId + "\"]"},{"_sid", sid ?? ""} };
                var items = Json.List(Json.Get(await Post(baseUrl + "/webapi/entry.cgi", lp), "file"));
                if (items == null || items.Count == 0) continue;
                var files = new List<TorrentFile>();
                foreach (var x in items)
                {
                    var f = Json.Map(x);
                    var wanted = NonEmpty(Json.Str(Json.Get(f, "wanted")));
                    // A missing wanted flag counts as selected.
                    bool on = wanted == null || wanted.Equals("true", StringComparison.OrdinalIgnoreCase) || wanted == "wanted";
                    // The display path is taken from name, then filename, then path. Entries with
                    // none of these are skipped.
                    var path = NonEmpty(Json.Str(Json.Get(f, "name"))) ?? NonEmpty(Json.Str(Json.Get(f, "filename"))) ?? NonEmpty(Json.Str(Json.Get(f, "path")));
                    if (path == null) continue;
                    files.Add(new TorrentFile { Index = Json.Int(Json.Get(f, "file_index")), Path = path, Wanted = on });
                }
                // The choose callback runs only when there are files and a callback was given. A
                // null or empty answer means no explicit selection.
                List<int> chosen = files.Count > 0 && choose != null ? await choose(fileName, files) : null;
                List<int> selected = chosen == null || chosen.Count == 0 ? null : chosen;
                if (selected != null)
                    foreach (int i in selected) if (i >= selIdx) selIdx = i + 1;
                var cp = new Dictionary<string, string> { {"api","SYNO.DownloadStation2.Task"},{"method","create"},
                    {"version","2"},{"type","\"file\""},{"list_id","[\"" + listId + "\"]"},
                    {"file_index", selected == null ? "[" + selIdx + "]" : "[" + string.Join(",", System.Linq.Enumerable.Select(selected, i => i.ToString()).ToArray()) + "]"},
                    {"_sid", sid ?? ""} };
                if (!string.IsNullOrEmpty(destination)) cp["destination"] = "\"" + destination + "\"";
                int code = Json.Int(Json.Get(await Post(baseUrl + "/webapi/entry.cgi", cp), "code"));
                if (code != 0) throw new DsmError(code, DescribeAdd(code));
                // Only one create is sent. A non-empty list on any pass ends the method.
                return;
            }
        }

        static KeyValuePair<string, string> Kv(string k, string v) { return new KeyValuePair<string, string>(k, v); }

        string NonEmpty(string s) { return string.IsNullOrEmpty(s) ? null : s; }

        bool TaskExists(Dictionary<string, object> dataEnv, string fileName)
        {
            var tasks = dataEnv == null ? null : Json.List(Json.Get(dataEnv, "task_id"));
            if (tasks == null) return false;
            foreach (var x in tasks) {
                string s = Json.Str(x).ToLowerInvariant();
                // A task id matches if it contains the torrent file name, compared
                // case-insensitively.
                if (s.Contains(fileName.ToLowerInvariant())) return true;
                int colon = s.LastIndexOf(':');
                // A task id also matches if its text after the last colon is 20 to 40 lowercase
                // hex digits, checked after lowercasing.
                if (colon >= 0 && Regex.IsMatch(s.Substring(colon + 1), "^[0-9a-f]{20,40}$")) return true;
            }
            return false;
        }

        // RSS feeds
        public async System.Threading.Tasks.Task<List<RssSite>> RssSites()
        {
            var d = await Call("SYNO.DownloadStation.RSS.Site", "list", 1, new Dictionary<string, string> { { "additional", "[\"lastrefresh\",\"error\"]" } }, true, true);
            var r = new List<RssSite>();
            var sites = Json.List(Json.Get(d, "feeds"));
            if (sites == null) sites = Json.List(Json.Get(d, "sites"));
            if (sites != null) foreach (var o in sites)
            {
                var s = Json.Map(o);
                // This local sid is the feed id and hides the session field for the rest of the
                // loop.
                string sid = Json.Str(Json.Get(s, "site_id"));
                if (sid.Length == 0) sid = Json.Str(Json.Get(s, "id"));
                r.Add(new RssSite { Id = sid, Title = Json.Str(Json.Get(s, "title")), Url = Json.Str(Json.Get(s, "url")) });
            }
            return r;
        }

        public async System.Threading.Tasks.Task<List<RssItem>> RssItems(string siteId, int limit)
        {
            var d = await Call("SYNO.DownloadStation.RSS.Site", "get_items", 1, new Dictionary<string, string> { { "limit", limit.ToString(System.Globalization.CultureInfo.InvariantCulture) }, { "site_id", siteId } }, true, true);
            var r = new List<RssItem>();
            var items = Json.List(Json.Get(d, "items"));
            if (items != null) foreach (var o in items)
            {
                var m = Json.Map(o);
                var it = new RssItem();
                it.Title = Json.Str(Json.Get(m, "title"));
                double sz = Json.Double(Json.Get(m, "size"));
                it.Size = sz > 0 ? sz : Json.Double(Json.Get(m, "length"));
                it.Unread = !Json.Bool(Json.Get(m, "read"));
                it.Pub = Json.Str(Json.Get(m, "pub_date"));
                it.Url = Json.Str(Json.Get(m, "download_uri"));
                if (it.Url.Length == 0) it.Url = Json.Str(Json.Get(m, "torrent_url"));
                if (it.Url.Length == 0) it.Url = Json.Str(Json.Get(m, "file_name"));
                r.Add(it);
            }
            return r;
        }

        public async System.Threading.Tasks.Task RssRefresh(string siteId) { await Call("SYNO.DownloadStation.RSS.Site", "refresh", 1, new Dictionary<string, string> { { "site_id", siteId } }, true, true); }

        static string DescribeAdd(int code)
        {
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
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // Logging in on every attempt gives each multipart post a fresh sid, because this
                // path does not go through Call.
                await Login(null);
                // A GUID in the boundary keeps it from appearing in the torrent bytes.
                string boundary = "----NASBarBoundary" + Guid.NewGuid().ToString("N");
                var body = new MemoryStream();
                byte[] nl = Encoding.ASCII.GetBytes("\r\n");
                foreach (var kv in fields)
                {
                    // Part headers are ASCII and field values are UTF-8. Each part ends with CRLF
                    // before the next boundary.
                    string head = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + kv.Key + "\"\r\n\r\n";
                    byte[] hb = Encoding.ASCII.GetBytes(head);
                    body.Write(hb, 0, hb.Length);
                    byte[] vb = Encoding.UTF8.GetBytes(kv.Value ?? "");
                    body.Write(vb, 0, vb.Length); body.Write(nl, 0, nl.Length);
                }
                string fhead = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + fileName + "\"\r\nContent-Type: " + contentType + "\r\n\r\n";
                byte[] fb = Encoding.ASCII.GetBytes(fhead);
                body.Write(fb, 0, fb.Length); body.Write(data, 0, data.Length); body.Write(nl, 0, nl.Length);
                string tail = "--" + boundary + "--\r\n";
                byte[] tb = Encoding.ASCII.GetBytes(tail);
                body.Write(tb, 0, tb.Length);

                var req = MakeRequest(HttpMethod.Post, url);
                var content = new ByteArrayContent(body.ToArray());
                content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data; boundary=\"" + boundary + "\"");
                req.Content = content;
                string text;
                using (var resp = await (useBulk ? bulk : http).SendAsync(req))
                    text = await resp.Content.ReadAsStringAsync();
                var t = Json.Parse(text);
                var o = Json.Map(t);
                // On success the whole envelope is returned, not its data member. Callers read
                // "data" themselves.
                if (o != null && Json.Bool(Json.Get(o, "success"))) return o;
                // -1 marks a reply that did not parse to an object.
                int code = o == null ? -1 : Json.Int(Json.Get(Json.Map(Json.Get(o, "error")), "code"));
                // Session errors force one more pass, which logs in again at the top. Any other
                // failure returns the envelope unchanged so the caller can read its code.
                if (code == 106 || code == 107 || code == 119) { sid = null; continue; }
                return o;
            }
            // This is reached only after two session failures in a row.
            sid = null;
            throw new DsmError(119, Loc.L("Seja je istekla – poskusi znova"));
        }

        // Transfer speed caps — DSM SYNO.DownloadStation2 global limits
        public async System.Threading.Tasks.Task<SpeedLimits> GetSpeedLimits()
        {
            var d = await Call("SYNO.DownloadStation2.Settings.Global", "get", 2, null, true, true);
            // Download limiting counts as enabled if any of the four protocols has it on. The
            // displayed value is read only from the bt_ fields.
            bool dOn = Json.Bool(Json.Get(d, "bt_download_rate_limit_enable")) || Json.Bool(Json.Get(d, "nzb_download_rate_limit_enable")) || Json.Bool(Json.Get(d, "http_download_rate_limit_enable")) || Json.Bool(Json.Get(d, "ftp_download_rate_limit_enable"));
            bool uOn = Json.Bool(Json.Get(d, "bt_upload_rate_limit_enable")) || Json.Bool(Json.Get(d, "nzb_upload_rate_limit_enable"));
            return new SpeedLimits {
                DownEnabled = dOn, UpEnabled = uOn,
                DownKB = Json.Int(Json.Get(d, "bt_download_rate_limit_kbytes")),
                UpKB = Json.Int(Json.Get(d, "bt_upload_rate_limit_kbytes")) };
        }

        public async System.Threading.Tasks.Task SetSpeedLimits(int downKB, int upKB)
        {
            var p = new Dictionary<string, string>();
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            foreach (string n in new[] { "bt_download", "nzb_download", "http_download", "ftp_download" }) {
                // One value is written to every protocol. Zero or less turns limiting off but
                // still sends the number.
                p[n + "_rate_limit_enable"] = downKB > 0 ? "true" : "false";
                p[n + "_rate_limit_kbytes"] = downKB.ToString(inv); }
            foreach (string n in new[] { "bt_upload", "nzb_upload" }) {
                p[n + "_rate_limit_enable"] = upKB > 0 ? "true" : "false";
                p[n + "_rate_limit_kbytes"] = upKB.ToString(inv); }
            await Call("SYNO.DownloadStation2.Settings.Global", "set", 2, p, true, true);
        }

        public async System.Threading.Tasks.Task<List<BackupJob>> HyperBackupJobs()
        {
            var d = await Call("SYNO.Backup.Task", "list", 1, null, true, true);
            var jobs = new List<BackupJob>();
            var list = Json.List(Json.Get(d, "task_list"));
            if (list != null) foreach (var o in list) { var m = Json.Map(o); jobs.Add(new BackupJob {
                Id = Json.Str(Json.Get(m, "task_id")), Name = Json.Str(Json.Get(m, "name")), Source = "hb" }); }
            return jobs;
        }

        public async System.Threading.Tasks.Task<List<BackupJob>> ActiveBackupJobs()
        {
            var d = await Call("SYNO.ActiveBackup.Task", "list", 1,
                new Dictionary<string, string> { {"offset","0"},{"limit","500"} }, true, true);
            var jobs = new List<BackupJob>();
            var list = Json.List(Json.Get(d, "versions"));
            if (list != null) foreach (var o in list) { var m = Json.Map(o); jobs.Add(new BackupJob {
                Id = Json.Str(Json.Get(m, "task_id")), Name = Json.Str(Json.Get(m, "task_name")), Source = "abb" }); }
            return jobs;
        }

        public async System.Threading.Tasks.Task RunBackup(BackupJob j)
        {
            // ActiveBackupJobs sets Source to "abb". Any job whose Source is not SrcAbb is run
            // through Hyper Backup.
            if (j.Source == BackupJob.SrcAbb) await Call("SYNO.ActiveBackup.Task", "backup", 1, new Dictionary<string, string> { {"task_id", j.Id} }, true, true);
            else await Call("SYNO.Backup.Task", "backup", 1, new Dictionary<string, string> { {"task_id", j.Id} }, true, true);
        }

        public async System.Threading.Tasks.Task<string> DsmUpdate()
        {
            var d = await Call("SYNO.Core.Upgrade.Server", "check", 1, null, true, false);
            if (Json.Bool(Json.Get(d, "available")))
            {
                var g = Json.Map(Json.Get(d, "version_info"));
                string v = g != null ? Json.Str(Json.Get(g, "version")) : null;
                return string.IsNullOrEmpty(v) ? Loc.L("DSM posodobitev na voljo") : Loc.L("DSM posodobitev na voljo: ") + v;
            }
            return Loc.L("DSM je posodobljen");
        }

        // Installed apps — SYNO.Core.Package list; upgradable is a separate services call
        public async System.Threading.Tasks.Task<List<System.Tuple<string, string, bool>>> Packages()
        {
            var r = new List<System.Tuple<string, string, bool>>();
            var pk = await Call("SYNO.Core.Package", "list", 1, new Dictionary<string, string> { { "offset", "0" }, { "limit", "-1" } }, true, true);
            var up = new List<System.Tuple<string, string>>();
            try
            {
                var ch = await Call("SYNO.Core.Package.Server", "check_update", 1, new Dictionary<string, string> { { "offset", "0" }, { "limit", "-1" } }, true, true);
                var pkgs = Json.List(Json.Get(ch, "packages"));
                if (pkgs != null) foreach (var o in pkgs) { var m = Json.Map(o); var v = Json.Str(Json.Get(m, "version")); var p = Json.Str(Json.Get(m, "package")); if (p.Length == 0) p = Json.Str(Json.Get(m, "id")); if (p.Length == 0) p = Json.Str(Json.Get(m, "name")); up.Add(System.Tuple.Create(p, v)); }
            }
            catch { }
            var vers = Json.Map(Json.Get(pk, "package_versions"));
            if (vers != null)
            {
                // The package_versions map is id to version. The packages list is read only when
                // that map is absent.
                foreach (var k in vers.Keys) r.Add(System.Tuple.Create(k, Json.Str(Json.Get(vers, k)), false));
            }
            else
            {
                var lst = Json.List(Json.Get(pk, "packages"));
                if (lst != null) foreach (var o in lst) { var m = Json.Map(o); r.Add(System.Tuple.Create(Json.Str(Json.Get(m, "id")), Json.Str(Json.Get(m, "version")), false)); }
            }
            for (int i = 0; i < r.Count; i++)
                foreach (var u in up) if (Loc.L(u.Item1).StartsWith(Loc.L(r[i].Item1))) { r[i] = System.Tuple.Create(r[i].Item1, u.Item2, true); break; }
            r.Sort(delegate (System.Tuple<string, string, bool> a, System.Tuple<string, string, bool> b) { return String.Compare(a.Item1, b.Item1, StringComparison.CurrentCulture); });
            return r;
        }

        // Docker containers — SYNO.Docker.Container (Container Manager package, DSM 7+)
        public async System.Threading.Tasks.Task<List<ContainerInfo>> Containers()
        {
            EnsureApi("SYNO.Docker.Container", 1, 0, 1);
            var d = await Call("SYNO.Docker.Container", "list", 1,
                new Dictionary<string, string> { { "offset", "0" }, { "limit", "-1" }, { "type", "\"all\"" } }, true, true);
            var cs = new List<ContainerInfo>();
            var list = Json.List(Json.Get(d, "containers"));
            if (list != null) foreach (var o in list)
            {
                var m = Json.Map(o);
                cs.Add(new ContainerInfo {
                    Name = Json.Str(Json.Get(m, "name")),
                    Image = Json.Str(Json.Get(m, "image")),
                    Status = Json.Str(Json.Get(m, "status")),
                    State = Json.Str(Json.Get(m, "state")) });
            }
            return cs;
        }

        public async System.Threading.Tasks.Task ContainerAction(string action, string name)
        {
            // action is used directly as the API method name. The container name is sent as a JSON
            // string.
            await Call("SYNO.Docker.Container", action, 1, new Dictionary<string, string> { { "name", "\"" + name + "\"" } }, true, true);
        }

        public async System.Threading.Tasks.Task<SecurityInfo> Security()
        {
            var d = await Call("SYNO.Core.SecurityScan.Status", "status", 1, null, true, true);
            var t = new SecurityInfo();
            var ts = Json.Map(Json.Get(d, "ts"));
            // spl_time is seconds since 1970. The unspecified DateTime is converted as UTC to
            // local time.
            if (ts != null) t.Time = new DateTime(1970, 1, 1).AddSeconds(Json.Double(Json.Get(ts, "spl_time"))).ToLocalTime();
            var det = Json.Map(Json.Get(d, "detected"));
            if (det != null)
            {
                foreach (var k in det.Keys)
                {
                    var row = Json.Map(Json.Get(det, k));
                    // A category is added once per non-zero counter, so it can appear more than
                    // once.
                    if (row != null) foreach (var j in row.Keys) if (Json.Int(Json.Get(row, j)) > 0) t.Risks.Add(k.Replace("_", " "));
                }
            }
            // An empty status or a failed call both report "clean".
            try { var chk = await Call("SYNO.Core.SecurityScan.Status", "has_malware", 1, null, true, true); t.Malware = Json.Str(Json.Get(chk, "status")).Length > 0 ? Json.Str(Json.Get(chk, "status")) : "clean"; }
            catch { t.Malware = "clean"; }
            return t;
        }

        public async System.Threading.Tasks.Task<SpeedResult> TransferSpeedTest(string folder, int sizeMB = 64)
        {
            var r = new SpeedResult();
            if (string.IsNullOrEmpty(folder)) throw new DsmError(-1, Loc.L("Najprej nastavi mapo za prenose (nastavitve)"));
            // Ticks keep the probe name unique across runs.
            string probe = "nb_speedtest_" + DateTime.Now.Ticks + ".bin";
            string dest = folder.TrimEnd('/') + "/" + probe;
            // The size is in bytes, e.g. 64 MiB gives 67108864.
            string createJson = "{\"folder_path\":\"" + folder + "\",\"name\":\"" + probe
                + "\",\"size\":" + ((long)sizeMB * 1048576L).ToString(System.Globalization.CultureInfo.InvariantCulture)
                + ",\"req_id\":\"" + probe + "\"}";
            try
            {
                long t = Environment.TickCount;
                await Call("SYNO.FileStation.CreateFolder", "start", 2,
                    new Dictionary<string, string> { { "folder_path", "[\"" + folder + "\"]" }, { "name", "[\"" + probe + "\"]" } }, true, false);
                await Call("SYNO.FileStation.Upload", "create_file", 2,
                    new Dictionary<string, string> { { "dest_folder_path", dest }, { "create_parents", "true" },
                        { "overwrite", "true" }, { "file", createJson } }, true, false);
                long patchT = Environment.TickCount;
                // This covers the CreateFolder and create_file calls, in bytes per second. E.g. 64
                // MiB in 2000 ms gives 33554432.
                r.PatchSpeed = sizeMB * 1048576.0 * 1000.0 / Math.Max(1L, patchT - t);
                var content = new ByteArrayContent(new byte[sizeMB * 1048576]);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                // sid is filled by the Calls above, which log in when needed.
                var url = baseUrl + "/webapi/entry.cgi?api=SYNO.FileStation.Upload&version=2&method=upload"
                    + "&_sid=" + Uri.EscapeDataString(sid)
                    + "&path=" + Uri.EscapeDataString(dest) + "&create_parents=true&overwrite=true";
                using (var req = MakeRequest(HttpMethod.Post, url))
                {
                    req.Content = content;
                    using (var resp = await bulk.SendAsync(req)) { }
                }
                long upT = Environment.TickCount;
                r.UpSpeed = sizeMB * 1048576.0 * 1000.0 / Math.Max(1L, upT - patchT);
                using (var req3 = MakeRequest(HttpMethod.Get,
                    baseUrl + "/webapi/entry.cgi?api=SYNO.FileStation.Download&version=2&method=download&path=" + Uri.EscapeDataString(dest) + "&mode=\"download\"&_sid=" + Uri.EscapeDataString(sid)))
                using (var resp3 = await bulk.SendAsync(req3,
                    HttpCompletionOption.ResponseHeadersRead))
                using (var s = await resp3.Content.ReadAsStreamAsync())
                {
                    long start = Environment.TickCount;
                    var buf = new byte[1 << 16];
                    long total = 0; int n;
                    while ((n = await s.ReadAsync(buf, 0, buf.Length)) > 0) total += n;
                    int elapsed = Math.Max(1, Environment.TickCount - (int)start);
                    r.DownSpeed = total * 1000.0 / elapsed;
                }
            }
            finally
            {
                // The probe file is deleted whether or not the test succeeded. Delete errors are
                // ignored.
                try { await Call("SYNO.FileStation.Delete", "start", 2, new Dictionary<string, string> { { "path", dest } }, true, false); } catch { }
            }
            return r;
        }

        public async System.Threading.Tasks.Task<byte[]> ReadFile(string path)
        {
            // When Download is already known to be absent, the loop runs zero times and the method
            // goes straight to the 102 error.
            for (int attempt = 0; attempt < (missing.Contains("SYNO.FileStation.Download") ? 0 : 2); attempt++)
            {
                await Login(null);
                var url = baseUrl + "/webapi/entry.cgi?api=SYNO.FileStation.Download&version=" + PickVersion("SYNO.FileStation.Download", 2, 2)
                    + "&method=download&path=" + Uri.EscapeDataString(path) + "&_sid=" + Uri.EscapeDataString(sid ?? "");
                using (var req = MakeRequest(HttpMethod.Get, url))
                using (var resp = await bulk.SendAsync(req))
                {
                    var ctype = resp.Content.Headers.ContentType == null ? "" : resp.Content.Headers.ContentType.MediaType;
                    var data = await resp.Content.ReadAsByteArrayAsync();
                    // A JSON or HTML content type means the box answered with an error envelope
                    // instead of file bytes. If that body does not parse to an object, the raw
                    // bytes are still returned.
                    if (ctype.Contains("json") || ctype.Contains("text/html"))
                    {
                        var o = Json.Map(Json.Parse(System.Text.Encoding.UTF8.GetString(data)));
                        if (o != null)
                        {
                            int code = Json.Int(Json.Get(Json.Map(Json.Get(o, "error")), "code"));
                            if (code == 106 || code == 107 || code == 119) { sid = null; continue; }
                            if (code == 120) throw new DsmError(120, Loc.L("Datoteka ne obstaja"));
                            throw new DsmError(code, Loc.L("Ne morem prebrati datoteke"));
                        }
                    }
                    // This clears the token that the Login above may have set.
                    NewDeviceToken = null;
                    return data;
                }
            }
            throw new DsmError(102, Loc.L("FileStation ni na voljo"), false);
        }

        public async System.Threading.Tasks.Task Power(string action)
        {
            await Call("SYNO.Core.System", action, 1, null, true, true);
        }


        // --------------------------------------------------------- discovery

        sealed class ApiEntry
        {
            public string Path;
            public int MinVersion;
            public int MaxVersion;
        }




        static string Form(Dictionary<string, string> p)
        {
            var keys = new List<string>(p.Keys);
            // Keys are sorted ordinally so the output order is fixed, e.g. {b:"x y", a:"1"} gives
            // "a=1&b=x%20y". A null value becomes empty.
            keys.Sort(StringComparer.Ordinal);
            var parts = new List<string>();
            foreach (var k in keys) parts.Add(Uri.EscapeDataString(k) + "=" + Uri.EscapeDataString(p[k] ?? ""));
            return string.Join("&", parts.ToArray());
        }

        static DsmError NotAvailable(string api)
        {
            // All of these report code 102. The DownloadStation prefix also covers
            // DownloadStation2.
            if (api.StartsWith("SYNO.DownloadStation")) return new DsmError(102, Loc.L("Download Station ni nameščen na NAS-u"));
            if (api.StartsWith("SYNO.Docker")) return new DsmError(102, Loc.L("Container Manager (Docker) ni nameščen na NAS-u"));
            if (api.StartsWith("SYNO.Backup")) return new DsmError(102, Loc.L("Hyper Backup ni nameščen na NAS-u"));
            if (api.StartsWith("SYNO.ActiveBackup")) return new DsmError(102, Loc.L("Active Backup for Business ni nameščen na NAS-u"));
            return new DsmError(102, Loc.L("Funkcija ni na voljo (") + api + ")");
        }

        static string Describe(int code, string api)
        {
            // Login codes have their own meanings, so they are checked before the shared codes.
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
            return Loc.L("DSM napaka ") + code;
        }

        public async System.Threading.Tasks.Task<string> Hostname()
        {
            // This returns the path the box lists for SYNO.API.Auth. The regex needs "path" to be
            // the first key of that entry.
            var u = baseUrl + "/webapi/SYNO.API.Info?api=SYNO.API.Info&version=1&method=query&query=SYNO.API.Auth";
            using (var req = MakeRequest(HttpMethod.Get, u))
            using (var resp = await http.SendAsync(req))
            {
                string s = await resp.Content.ReadAsStringAsync();
                var m = Regex.Match(s, @"""SYNO\.API\.Auth""\s*:\s*\{""path"":""([^""]+)""");
                return m.Success ? m.Groups[1].Value : Loc.L("neznan");
            }
        }
    }
}
