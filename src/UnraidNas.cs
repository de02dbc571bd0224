/*
 * Talks to an Unraid server's GraphQL API and maps its answers onto the backend models for system
 * info, load, storage, containers, alerts and UPS. Configure must run first, because it sets the
 * base URL and API key that every request reads. Every read goes through Query, which posts one
 * GraphQL document with the key in the x-api-key header and sorts failures into auth and non-auth
 * NasError values. The Containers and Alerts methods rethrow only auth errors and swallow the
 * rest, Ups swallows every error, and Power always throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace NASBar
{
    /// <summary>Unraid 7.x: brez izklopa. GraphQL na /graphql z API ključem (x-api-key).</summary>
    public class UnraidNas : INasBackend
    {
        private readonly HttpClient http = NasHttp.Create(null, 15, false);
        private string baseUrl, apiKey;
        /// <summary>
        /// The same field list is requested for the parity, data and cache disk groups, so Storage
        /// can read all three with one parsing loop.
        /// </summary>
        private const string DiskFields = "name device size fsSize fsUsed fsFree temp status type isSpinning";

        public UnraidNas() { }
        /// <summary>
        /// A null key is stored as empty, so the next Query call fails fast with an auth error
        /// instead of sending a request.
        /// </summary>
        public void Configure(string b, Settings s) { baseUrl = NasHttp.Base(b); apiKey = s.ApiKey ?? string.Empty; }

        /// <summary>
        /// Returns the "data" object. When "errors" arrives alongside non-null data, the errors are
        /// ignored and the partial data is returned, so callers must tolerate missing members.
        /// </summary>
        private async Task<Dictionary<string, object>> Query(string query, Dictionary<string, object> vars = null)
        {
            if (string.IsNullOrEmpty(apiKey)) throw new NasError(Loc.L("Unraid: vpiši API ključ (Nastavitve → Management Access → API Keys)."), true);
            string body = Json.Serialize(new Dictionary<string, object> { { "query", query }, { "variables", vars ?? new Dictionary<string, object>() } });
            var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/graphql");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.TryAddWithoutValidation("x-api-key", apiKey);
            var resp = await http.SendAsync(req); NasHttp.ThrowIfRedirect(resp);
            string text = await Json.ReadText(resp);
            // The body is read before this status check, and a 401 or 403 is reported as an auth
            // error whatever the body holds.
            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                throw new NasError(Loc.L("Unraid ni sprejel API ključa – preveri ključ in njegove pravice."), true);
            Dictionary<string, object> root;
            try { root = Json.Obj(Json.Parse(text)); }
            catch { throw new NasError(Loc.L("Unraid: ni odgovora API-ja – je Unraid 7 in je API vklopljen?"), false); }
            var errors = Json.GetArr(root, "errors");
            var data = Json.GetObj(root, "data");
            if (errors != null && errors.Length > 0 && data == null)
            {
                string msg = Json.GetStr(Json.Obj(errors[0]), "message") ?? "GraphQL";
                // Auth is inferred only from substrings of the first error message, so a message
                // without "auth", "permission" or "forbidden" is treated as non-auth.
                bool auth = msg.IndexOf("auth", StringComparison.OrdinalIgnoreCase) >= 0
                         || msg.IndexOf("permission", StringComparison.OrdinalIgnoreCase) >= 0
                         || msg.IndexOf("forbidden", StringComparison.OrdinalIgnoreCase) >= 0;
                throw new NasError("Unraid: " + msg, auth);
            }
            return data;
        }

        public async Task<string> Test()
        {
            var info = await Info();
            return Loc.L("Prijava uspešna ✓ ") + info.Model + " · " + info.Version;
        }

        public async Task<NasInfo> Info()
        {
            var data = await Query("query { info { os { hostname uptime } versions { core { unraid api } } system { manufacturer model } } }");
            var inf = Json.GetObj(data, "info");
            var os = Json.GetObj(inf, "os");
            var core = Json.GetObj(Json.GetObj(inf, "versions"), "core");
            var sys = Json.GetObj(inf, "system");
            int? uptime = null;
            string upt = Json.GetStr(os, "uptime");
            // The uptime field is read as a UTC boot timestamp and turned into elapsed seconds; a
            // boot one hour ago gives 3600, and a timestamp in the future clamps to 0. If the
            // string does not parse, Uptime stays null.
            if (upt != null && DateTime.TryParse(upt, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var bt))
                uptime = (int)Math.Max(0, (DateTime.UtcNow - bt).TotalSeconds);
            string model = Json.GetStr(sys, "model");
            // A blank model, or one containing "O.E.M", falls back to the hostname, and then to
            // "Unraid" if no hostname is given.
            bool noModel = string.IsNullOrWhiteSpace(model) || model.IndexOf("O.E.M", StringComparison.OrdinalIgnoreCase) >= 0;
            return new NasInfo
            {
                Model = noModel ? (Json.GetStr(os, "hostname") ?? "Unraid") : model.Trim(),
                Version = "Unraid " + (Json.GetStr(core, "unraid") ?? string.Empty),
                Hostname = Json.GetStr(os, "hostname"),
                Uptime = uptime
            };
        }

        public async Task<Utilization> Utilization()
        {
            var data = await Query("query { metrics { cpu { percentTotal } memory { total used available percentTotal } } }");
            var m = Json.GetObj(data, "metrics");
            if (m == null) return null;
            var mem = Json.GetObj(m, "memory");
            // The -1 default marks a missing percentTotal. In that case the percentage is derived
            // from total and available: total 16 and available 4 give (16−4)/16·100 = 75.
            double memPct = Json.GetNum(mem, "percentTotal", -1);
            if (memPct < 0)
            {
                double tot = Json.GetNum(mem, "total", 0), avail = Json.GetNum(mem, "available", 0);
                memPct = tot > 0 ? (tot - avail) / tot * 100 : 0;
            }
            return new Utilization
            {
                Cpu = Math.Round(Json.GetNum(Json.GetObj(m, "cpu"), "percentTotal", 0), 1),
                Memory = Math.Round(memPct)
            };
        }

        public async Task<StorageInfo> Storage()
        {
            var data = await Query(
                "query { array { state capacity { kilobytes { total used free } } " +
                "parities { " + DiskFields + " } disks { " + DiskFields + " } caches { " + DiskFields + " } } }");
            var arr = Json.GetObj(data, "array");
            if (arr == null) return null;
            var info = new StorageInfo();
            var kb = Json.GetObj(Json.GetObj(arr, "capacity"), "kilobytes");
            // The kilobyte figures arrive as strings and are multiplied by 1024 to get bytes.
            double arrTotal = NasHttp.ParseDouble(Json.GetStr(kb, "total")) * 1024, arrUsed = NasHttp.ParseDouble(Json.GetStr(kb, "used")) * 1024;
            string state = (Json.GetStr(arr, "state") ?? string.Empty).ToUpperInvariant();
            info.Volumes.Add(new VolumeInfo
            {
                Name = Loc.L("Polje (array)"), Total = arrTotal, Used = arrUsed,
                Status = state == "STARTED" || state == string.Empty ? "normal" : (state == "STOPPED" ? Loc.L("ustavljeno") : state.ToLowerInvariant())
            });

            // Pools (cache diski) kot svoji "volumni"
            foreach (var d in Json.GetArr(arr, "caches") ?? new object[0])
            {
                var dk = Json.Obj(d); if (dk == null) continue;
                double pTotal = Json.GetNum(dk, "fsSize", 0) * 1024, pUsed = Json.GetNum(dk, "fsUsed", 0) * 1024;
                // Pools with no reported filesystem size are left out of the volumes. Cache
                // devices therefore show up twice: once here as a volume and once below as a disk.
                if (pTotal > 0) info.Volumes.Add(new VolumeInfo { Name = Json.GetStr(dk, "name") ?? "cache", Total = pTotal, Used = pUsed, Status = "normal" });
            }

            foreach (var group in new[] { "parities", "disks", "caches" })
            {
                foreach (var d in Json.GetArr(arr, group) ?? new object[0])
                {
                    var dk = Json.Obj(d); if (dk == null) continue;
                    string status = (Json.GetStr(dk, "status") ?? "DISK_OK").ToUpperInvariant();
                    // Slots whose status is DISK_NP are skipped, and a missing status is treated
                    // as DISK_OK.
                    if (status == "DISK_NP") continue; // ni nameščen
                    double? temp = Json.Num(Json.Get(dk, "temp"));
                    string name = Json.GetStr(dk, "name") ?? Json.GetStr(dk, "device") ?? "disk";
                    info.Disks.Add(new DiskInfo
                    {
                        Name = name, Model = Json.GetStr(dk, "device"),
                        Temp = temp.HasValue && !double.IsNaN(temp.Value) ? (int?)Math.Round(temp.Value) : null,
                        Status = status == "DISK_OK" ? "normal" : status.Replace("DISK_", string.Empty).ToLowerInvariant(),
                        Smart = "normal", IsSsd = group == "caches",
                        M2 = (Json.GetStr(dk, "device") ?? string.Empty).StartsWith("nvme", StringComparison.OrdinalIgnoreCase)
                    });
                }
            }
            return info;
        }

        // Docker: Unraid API ima docker { containers } (status, stanje)
        public async Task<List<ContainerInfo>> Containers()
        {
            Dictionary<string, object> data;
            try { data = await Query("query { docker { containers { id names image state status } } }"); }
            catch (NasError ex) { if (ex.IsAuth) throw; return null; }
            var list = new List<ContainerInfo>();
            foreach (var c in Json.GetArr(Json.GetObj(data, "docker"), "containers") ?? new object[0])
            {
                var dc = Json.Obj(c); if (dc == null) continue;
                object[] names = Json.GetArr(dc, "names");
                // The first name is used with its leading slashes stripped, so "/web" becomes
                // "web"; without names, the id is used instead.
                string nm = names != null && names.Length > 0 ? (Json.Str(names[0]) ?? string.Empty).TrimStart('/') : Json.GetStr(dc, "id");
                string state = (Json.GetStr(dc, "state") ?? string.Empty).ToUpperInvariant();
                // Health carries the container id rather than a health state, and ContainerAction
                // reads it back from there as the mutation's id.
                list.Add(new ContainerInfo { Name = nm, Image = Json.GetStr(dc, "image"), Running = state == "RUNNING", Status = Json.GetStr(dc, "status") ?? state.ToLowerInvariant(), Health = Json.GetStr(dc, "id") });
            }
            return list;
        }
        public async Task ContainerAction(string action, ContainerInfo c)
        {
            // Any action other than "stop" or "restart" becomes "start", so the string inserted
            // into the mutation is always one of three known operations.
            string op = action == "stop" ? "stop" : (action == "restart" ? "restart" : "start");
            await Query("mutation($id: PrefixedID!) { docker { " + op + "(id: $id) { id state } } }", new Dictionary<string, object> { { "id", c.Health } });
        }

        // Unraid API nima power/update endpointov
        public Task Power(string action) { throw new NasError(Loc.L("Unraid API ne omogoča izklopa ali ponovnega zagona – uporabi spletni vmesnik."), false); }
        /// <summary>
        /// Always returns null, meaning no update is ever reported.
        /// </summary>
        public Task<string> UpdateAvailable() { return Task.FromResult<string>(null); }

        public async Task<List<string>> Alerts()
        {
            var list = new List<string>();
            try
            {
                var data = await Query("query { notifications { warningsAndAlerts { title subject description importance } } }");
                foreach (var n in Json.GetArr(Json.GetObj(data, "notifications"), "warningsAndAlerts") ?? new object[0])
                {
                    var nd = Json.Obj(n); if (nd == null) continue;
                    // The subject is preferred over the title, the description is appended, and
                    // entries that are empty after trimming are dropped.
                    string a = ((Json.GetStr(nd, "subject") ?? Json.GetStr(nd, "title") ?? string.Empty) + " " + (Json.GetStr(nd, "description") ?? string.Empty)).Trim();
                    if (a.Length > 0) list.Add(a);
                }
            }
            catch (NasError ex) { if (ex.IsAuth) throw; } // brez odgovora – brez opozoril (spremljanje teče dalje)
            return list;
        }
        public async Task<UpsInfo> Ups()
        {
            try
            {
                var data = await Query("query { upsDevices { name model status battery { chargeLevel estimatedRuntime } power { loadPercentage } } }");
                var devs = Json.GetArr(data, "upsDevices");
                // Only the first UPS device is reported, and having none yields null.
                if (devs == null || devs.Length == 0) return null;
                var dev = Json.Obj(devs[0]); var bat = Json.GetObj(dev, "battery"); string status = Json.GetStr(dev, "status") ?? string.Empty;
                // OnBattery is true whenever the status text contains "battery" in any case. The
                // int? casts truncate fractional charge, runtime and load values.
                return new UpsInfo { Present = true, Model = Json.GetStr(dev, "model") ?? Json.GetStr(dev, "name"), Status = status, OnBattery = status.IndexOf("battery", StringComparison.OrdinalIgnoreCase) >= 0, Charge = (int?)Json.Num(Json.Get(bat, "chargeLevel")), RuntimeSeconds = (int?)Json.Num(Json.Get(bat, "estimatedRuntime")), Load = (int?)Json.Num(Json.Get(Json.GetObj(dev, "power"), "loadPercentage")) };
            }
            catch { return null; }
        }
        /// <summary>
        /// No session exists because each request carries the API key, so logging out only returns
        /// a completed task.
        /// </summary>
        public Task Logout() { return Task.FromResult(0); }
    }
}
