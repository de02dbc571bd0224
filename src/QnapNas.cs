/*
 * Reads status from a QNAP NAS through its CGI endpoints, which reply in XML, and fills the shared
 * NAS backend types: model and uptime, CPU and memory use, volumes and disks, firmware updates and
 * power actions. Configure must run first, since it sets the base URL and credentials that every
 * request uses. Login stores the session id in sid, and Get adds that id to each request; when a
 * reply reports the session as rejected, Get logs in again once. Info and Utilization read one
 * cached sysinfo reply, and Info also records the running firmware that UpdateAvailable compares
 * against.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace NASBar
{
    /// QNAP QTS / QuTS hero via the 'manaRequest' API. XML responses, SID in the URL,
    /// authLogin.cgi login, self-renewing SID.
    public class QnapNas : INasBackend
    {
        readonly HttpClient http = NasHttp.Create(null, 15, false);
        /// <summary>
        /// A null sid means there is no session, so the next Get logs in first.
        /// </summary>
        string baseUrl, user, pass, sid;
        /// <summary>
        /// Set only by Info; until Info has run, UpdateAvailable cannot hide the version already
        /// installed.
        /// </summary>
        string lastFirmware;
        XElement lastSys;
        DateTime lastSysAt;

        public QnapNas() { }

        /// <summary>
        /// The user name is trimmed but the password is not. Any change to the base URL, user or
        /// password drops the session so the next request logs in with the new values; the same
        /// values keep the existing session.
        /// </summary>
        public void Configure(string b, Settings s)
        {
            b = NasHttp.Base(b);
            string u = (s.User ?? "").Trim(), p = s.Password ?? "";
            if (b != baseUrl || u != user || p != pass) sid = null;
            baseUrl = b; user = u; pass = p;
        }
        public string Sid => sid;

        async Task Login()
        {
            // The password is sent as Base64 of its UTF-8 bytes, e.g. "abc" becomes "YWJj".
            var body = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "user", user }, { "pwd", Convert.ToBase64String(Encoding.UTF8.GetBytes(pass)) },
                { "serviceKey", "1" }, { "remme", "0" },
                { "client_app", "NASBar" }, { "client_agent", "NASBar-Windows" }
            });
            var resp = await http.PostAsync(baseUrl + "/cgi-bin/authLogin.cgi", body);
            NasHttp.ThrowIfRedirect(resp);
            var x = Parse(await Json.ReadText(resp));
            // Success needs both authPassed "1" and a non-empty authSid; every other reply ends in
            // an exception, checked first for two-step verification and then by errorValue.
            if (V(x, "authPassed") == "1" && !string.IsNullOrEmpty(V(x, "authSid"))) { sid = V(x, "authSid"); return; }
            if (V(x, "need_2sv") == "1")
                throw new NasError(Loc.L("Račun ima vklopljeno dvostopenjsko preverjanje – za NASBar ustvari skrbnika brez njega."), true);
            // Only "-2", "-3" and "-4" get their own messages; any other or missing errorValue
            // gets the general check-your-credentials message.
            switch (V(x, "errorValue"))
            {
                case "-2": throw new NasError(Loc.L("Prijava v QTS: račun ni skrbnik."), true);
                case "-3": case "-4": throw new NasError(Loc.L("Prijava v QTS: geslo je poteklo – spremeni ga v QTS."), true);
                default: throw new NasError(Loc.L("Prijava v QTS ni uspela – preveri uporabnika in geslo (nov račun se mora enkrat prijaviti v spletni vmesnik)."), true);
            }
        }

        async Task<XElement> Get(string path)
        {
            // At most two passes. A rejected session clears sid, and the second pass logs in
            // again; if that reply is also rejected, the loop ends and throws. Redirects and HTTP
            // errors throw at once, with no retry.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (sid == null) await Login();
                // A path that already has a query gets "&", otherwise "?", e.g. "a.cgi?x=1"
                // becomes "a.cgi?x=1&sid=…".
                string url = baseUrl + "/cgi-bin/" + path + (path.Contains("?") ? "&" : "?") + "sid=" + Uri.EscapeDataString(sid);
                var resp = await http.GetAsync(url);
                NasHttp.ThrowIfRedirect(resp);                                    // neveljaven SID → preusmeritev na login
                if (!resp.IsSuccessStatusCode) throw new NasError("QTS HTTP " + (int)resp.StatusCode);
                var x = Parse(await Json.ReadText(resp));
                if (V(x, "authPassed") == "0") { sid = null; continue; }          // seja potekla → ponovna prijava
                return x;
            }
            throw new NasError(Loc.L("Seja QTS je potekla."), true);
        }
        static XElement Parse(string text)
        {
            // Any parse failure becomes a NasError, and the parser's own message is dropped.
            try { return XDocument.Parse(text).Root; }
            catch { throw new NasError(Loc.L("QTS je vrnil nepričakovan odgovor.")); }
        }
        /// <summary>
        /// Each '/'-separated segment is looked up among all descendants of the previous match,
        /// taking the first one, so "firmware/version" finds the first &lt;version&gt; anywhere
        /// under the first &lt;firmware&gt;. A null element or any missing segment yields null;
        /// found text is trimmed.
        /// </summary>
        static string V(XElement x, string path)
        {
            if (x == null) return null;
            var e = x;
            foreach (var p in path.Split('/'))
            {
                e = e.Descendants(p).FirstOrDefault();
                if (e == null) return null;
            }
            return e.Value.Trim();
        }

        // Info() in Utilization() si delita isti odgovor sysinfo, ki velja 3 sekunde.
        async Task<XElement> SysInfo()
        {
            // Test clears lastSys so that a test always fetches a fresh reply.
            if (lastSys != null && (DateTime.UtcNow - lastSysAt).TotalSeconds < 3) return lastSys;
            lastSys = await Get("management/manaRequest.cgi?subfunc=sysinfo&hd=no&multicpu=1");
            lastSysAt = DateTime.UtcNow;
            return lastSys;
        }

        public async Task<string> Test()
        {
            // Clearing the SID and the cached sysinfo forces a real login with the current
            // credentials instead of reusing an old session or reply.
            sid = null; lastSys = null;
            var info = await Info();
            return Loc.L("Prijava uspešna ✓ ") + "QNAP " + info.Model + " · " + info.Version;
        }

        public async Task<NasInfo> Info()
        {
            var x = await SysInfo();
            // Falls back from the display name to the plain model name, then to "NAS".
            string model = V(x, "model/displayModelName") ?? V(x, "model/modelName") ?? "NAS";
            string fw = V(x, "firmware/version");
            // E.g. version "5.1.0", number "2466", build "12345" gives "5.1.0.2466 Build 12345",
            // the form UpdateAvailable compares against.
            lastFirmware = fw == null ? null : fw + "." + V(x, "firmware/number") + " Build " + V(x, "firmware/build");
            bool zfs = V(x, "model/is_zfs") == "1";
            // E.g. 1 day, 2 h, 3 min, 4 s gives 86400 + 7200 + 180 + 4 = 93784 seconds; a total of
            // 0 is reported as unknown.
            int up = (NasHttp.ParseInt(V(x, "uptime_day")) ?? 0) * 86400
                     + (NasHttp.ParseInt(V(x, "uptime_hour")) ?? 0) * 3600
                     + (NasHttp.ParseInt(V(x, "uptime_min")) ?? 0) * 60
                     + (NasHttp.ParseInt(V(x, "uptime_sec")) ?? 0);
            return new NasInfo
            {
                Model = model,
                Version = (zfs ? "QuTS hero " : "QTS ") + (fw ?? "") + (V(x, "firmware/build") != null ? " Build " + V(x, "firmware/build") : ""),
                Hostname = V(x, "hostname") ?? V(x, "server_name"),
                Uptime = up > 0 ? (int?)up : null,
                Temperature = NasHttp.ParseInt(V(x, "sys_tempc")) ?? NasHttp.ParseInt(V(x, "cpu_tempc"))
            };
        }

        public async Task<Utilization> Utilization()
        {
            var x = await SysInfo();
            // Memory use is the share of total that is not free, rounded: total 8000 and free 2000
            // give 75; a non-positive total gives 0.
            double total = NasHttp.ParseDouble(V(x, "total_memory")), free = NasHttp.ParseDouble(V(x, "free_memory"));
            return new Utilization
            {
                Cpu = NasHttp.ParseDouble(V(x, "cpu_usage")),
                Memory = total > 0 ? Math.Round((total - free) / total * 100) : 0
            };
        }

        public async Task<StorageInfo> Storage()
        {
            var st = new StorageInfo();
            var x = await Get("management/chartReq.cgi?chart_func=disk_usage&disk_select=all&include=all");
            // Velikosti nosilcev so v <volumeUse>, povezane z <volume> prek volumeValue.
            var use = x.Descendants("volumeUse").ToDictionary(u => V(u, "volumeValue") ?? string.Empty, u => u, StringComparer.Ordinal);
            int i = 0;
            foreach (var v in x.Descendants("volume"))
            {
                i++;
                // If no volumeUse matches, u stays null and both sizes come from null text.
                use.TryGetValue(V(v, "volumeValue") ?? string.Empty, out var u);
                double total = NasHttp.ParseDouble(V(u, "total_size")), free = NasHttp.ParseDouble(V(u, "free_size"));
                string state = V(v, "volumeStatus");
                // Unlabelled volumes are numbered by their position, starting at 1; a status of
                // null, "0" or "-1" counts as normal, and any other code is shown as is.
                st.Volumes.Add(new VolumeInfo
                {
                    Name = V(v, "volumeLabel") ?? Loc.L("Nosilec ") + i,
                    Total = total, Used = total > 0 ? total - free : 0,
                    Status = state == null || state == "0" || state == "-1" ? "normal" : Loc.L("stanje ") + state
                });
            }
            // qsmart.cgi vrne podatke vseh diskov naenkrat; napaka tu ne pokvari nosilcev.
            try
            {
                var q = await Get("disk/qsmart.cgi?func=all_hd_data");
                foreach (var e in q.Descendants("entry"))
                {
                    string model = V(e, "Model");
                    // Entries with no model are skipped and do not take up a disk number.
                    if (string.IsNullOrEmpty(model)) continue;
                    string health = (V(e, "Health") ?? "").Trim();
                    // An empty health value counts as healthy, as do OK, Good and Normal in any
                    // case.
                    bool ok = health.Length == 0 || health.Equals("OK", StringComparison.OrdinalIgnoreCase)
                                                 || health.Equals("Good", StringComparison.OrdinalIgnoreCase)
                                                 || health.Equals("Normal", StringComparison.OrdinalIgnoreCase);
                    st.Disks.Add(new DiskInfo
                    {
                        Name = V(e, "Disk_Alias") ?? "Disk " + (st.Disks.Count + 1),
                        Model = (model.StartsWith(V(e, "Vendor") ?? "\u0001", StringComparison.OrdinalIgnoreCase) ? model : (V(e, "Vendor") ?? "") + " " + model).Trim(),
                        Temp = NasHttp.ParseInt(V(e, "Temperature/oC")),
                        Status = ok ? "normal" : health,
                        Smart = ok ? "normal" : health,
                        IsSsd = V(e, "hd_is_ssd") == "1",
                        M2 = (V(e, "Disk_Alias") ?? "").IndexOf("M.2", StringComparison.OrdinalIgnoreCase) >= 0
                    });
                }
            }
            catch (Exception ex) { Log.Write("QNAP diski: " + ex.Message); }
            // Volumes are returned even when the disk query failed and was only logged.
            return st;
        }

        /// <summary>
        /// No container, alert or UPS data is read from this NAS type.
        /// </summary>
        public Task<List<ContainerInfo>> Containers() => Task.FromResult<List<ContainerInfo>>(null);
        public Task ContainerAction(string action, ContainerInfo c) => throw new NasError(Loc.L("Ni podprto za ta NAS."));

        public async Task Power(string action)
        {
            // Any action other than "reboot" is sent as a shutdown.
            await Get("sys/sysRequest.cgi?subfunc=power_mgmt&count=" + new Random().Next(1, 99999)
                              + "&apply=" + (action == "reboot" ? "restart" : "shutdown"));
            // The session is dropped afterwards, so any later request logs in again.
            sid = null;
        }

        public async Task<string> UpdateAvailable()
        {
            var x = await Get("sys/sysRequest.cgi?subfunc=firm_update");
            string v = V(x, "newVersion");
            // If Info has not run yet, any non-empty new version is reported.
            if (string.IsNullOrWhiteSpace(v)) return null;                                    // нема ништа ново
            if (lastFirmware != null && v.Trim().Equals(lastFirmware.Trim(), StringComparison.OrdinalIgnoreCase)) return null; // систем већ ради баш ту верзију
            return "QTS " + v.Trim();
        }
        public Task<List<string>> Alerts() => Task.FromResult(new List<string>());   // QTS nima podobnega polja v API-ju
        public Task<UpsInfo> Ups() => Task.FromResult<UpsInfo>(null);
        public async Task Logout()
        {
            // Logout failures are ignored, and sid is cleared either way.
            if (sid == null) return;
            try { await http.GetAsync(baseUrl + "/cgi-bin/authLogout.cgi?logout=1&sid=" + Uri.EscapeDataString(sid)); } catch { }
            sid = null;
        }
    }
}
