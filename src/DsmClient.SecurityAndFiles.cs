/*
 * Gathers the NAS security status, runs a LAN transfer speed test, downloads files, and sends
 * container, system and download-task actions. Most methods go through Call, while the speed test
 * and DownloadBytes build HTTP requests themselves from the path and version that Entry resolves.
 * Entry keeps resolved APIs in apis and records in missing every queried name the NAS did not
 * return, so SYNO.API.Info is queried only for names not yet seen. Errors surface as DsmError, but
 * Security swallows each read's failure separately and the speed test ignores a failed cleanup
 * delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace NASBar
{
    public partial class DsmClient
    {
        /// <summary>
        /// Shared by the container methods: the action string becomes the method on
        /// SYNO.Docker.Container, and the container name is passed as "name".
        /// </summary>
        private async Task DockerAction(string action, string name)
        {
            await Call("SYNO.Docker.Container", action, 99, new Dictionary<string, string> { { "name", name } }, true, true);
        }

        /// <summary>
        /// Reads the connection log and the auto-block rules independently. A read that succeeds
        /// but returns no rows still counts as read, so the result can be empty without an error.
        /// </summary>
        public async Task<SecurityInfo> Security()
        {
            var info = new SecurityInfo();
            bool logRead = false, rulesRead = false;

            // 1) connection log – failed logins (try newest first; tolerate missing access)
            try
            {
                // Asks for up to 200 connection-log entries, newest first.
                var log = await Call("SYNO.Core.SyslogClient.Log", "list", 99, new Dictionary<string, string>
                {
                    { "start", "0" }, { "limit", "200" }, { "target", "LOCAL" },
                    { "logtype", "connection" }, { "dir", "desc" }
                }, true, true);
                logRead = true;
                // The entry array may come under "items" or "logs". If neither key is present, the
                // loop does nothing.
                var items = Json.GetArr(log, "items") ?? Json.GetArr(log, "logs") ?? new object[0];
                foreach (var o in items)
                {
                    var d = Json.Obj(o);
                    if (d == null) continue;
                    var desc = Json.GetStr(d, "descr") ?? Json.GetStr(d, "msg") ?? Json.GetStr(d, "message") ?? string.Empty;
                    var lower = desc.ToLowerInvariant();
                    // Matching uses lowercase substrings. The "neuspe" stem catches messages that
                    // are not in English.
                    if (!(lower.Contains("failed to log in") || lower.Contains("failed to sign in") || lower.Contains("blocked") || lower.Contains("neuspe"))) continue;
                    // Takes the time as a string if one is present. Otherwise the number is cast
                    // to long, and a missing value gives "0".
                    string time = Json.GetStr(d, "time") ?? ((long)Json.GetNum(d, "time", 0)).ToString();
                    info.FailedLogins.Add(Tuple.Create(time, desc));
                    // Because entries arrive newest first, this keeps the 20 newest matching
                    // entries.
                    if (info.FailedLogins.Count >= 20) break;
                }
            }
            catch { /* log API needs admin or may be unavailable */ }

            // 2) auto-block rules (currently blocked IPs)
            try
            {
                var blk = await Call("SYNO.Core.Security.AutoBlock.Rules", "list", 99, new Dictionary<string, string>
                {
                    { "type", "deny" }, { "offset", "0" }, { "limit", "100" }
                }, true, true);
                rulesRead = true;
                // The rule array may come under "rules", "items" or "list"; a rule with no address
                // under "ip", "IP" or "ipaddr" is skipped.
                var rules = Json.GetArr(blk, "rules") ?? Json.GetArr(blk, "items") ?? Json.GetArr(blk, "list") ?? new object[0];
                foreach (var o in rules)
                {
                    var d = Json.Obj(o);
                    string ip = Json.GetStr(d, "ip") ?? Json.GetStr(d, "IP") ?? Json.GetStr(d, "ipaddr");
                    if (ip != null) info.BlockedIPs.Add(ip);
                }
                // The server's total is used when present. It can be larger than BlockedIPs.Count
                // because only 100 rules are requested. Without a total, it falls back to the
                // number of addresses collected.
                info.BlockedCount = (int)Json.GetNum(blk, "total", info.BlockedIPs.Count);
            }
            catch { /* AutoBlock API may be unavailable (e.g. missing permission) */ }

            // Fails only when both reads threw, so the caller can tell "nothing to show" apart
            // from "no access at all".
            if (!logRead && !rulesRead)
                throw new DsmError(105, Loc.L("Varnostni dnevnik ni na voljo (potreben je skrbnik)"), false);
            return info;
        }

        // Rough on-LAN speed test: upload & download a test file via FileStation.
        public async Task<SpeedResult> TransferSpeedTest(string folder, int sizeMB)
        {
            // The session id goes into the raw URLs below, so a session must exist before they are
            // built.
            if (sid == null) await Login(null);
            var up = await Entry("SYNO.FileStation.Upload");
            var down = await Entry("SYNO.FileStation.Download");

            // Adds a leading slash if it is missing. For example, "volume1/tmp/" gives dir
            // "/volume1/tmp/" and path "/volume1/tmp/.nasbar-hitrost.bin".
            string dir = folder.StartsWith("/") ? folder : ("/" + folder);
            string path = dir.TrimEnd('/') + "/.nasbar-hitrost.bin";
            // Converts megabytes to bytes; for example, 10 gives 10,485,760.
            int size = sizeMB * 1048576;
            var data = new byte[size];
            new Random().NextBytes(data);

            // Upload into the target folder (creates it if needed).
            string uurl = baseUrl + "/webapi/" + up.Path + "?api=SYNO.FileStation.Upload&version=" + up.MinVersion +
                          "&method=upload&_sid=" + Uri.EscapeDataString(sid ?? string.Empty);
            // The upload time covers the whole multipart POST, including waiting for DSM's JSON
            // reply.
            var t0 = DateTime.UtcNow;
            var resp = await PostMultipart(uurl, new List<KeyValuePair<string, string>>
			{
				Kv("path", dir), Kv("create_parents", "true"), Kv("overwrite", "true")
			}, "file", ".nasbar-hitrost.bin", data, "application/octet-stream", true);
            double upSec = (DateTime.UtcNow - t0).TotalSeconds;
            if (!Json.GetBool(resp, "success"))
            {
                // Reads the error code, or uses -3 if there is none. Codes 408, 1800 and 1805 get
                // the folder message; any other code is shown in the generic upload message.
                int e = (int)Json.GetNum(Json.GetObj(resp, "error"), "code", -3);
                throw new DsmError(e, (e == 408 || e == 1800 || e == 1805)
                    ? (Loc.L("Mapa ") + dir + Loc.L(" ne obstaja ali vanjo ni mogoče pisati"))
                    : (Loc.L("Nalaganje testne datoteke ni uspelo (napaka ") + e + ")"), false);
            }

            // Uses the highest version the NAS lists for Download, while the upload URL used the
            // lowest version for Upload.
            string durl = "?api=SYNO.FileStation.Download&version=" + down.MaxVersion + "&method=download&mode=download&path=" +
                          Uri.EscapeDataString(path) + "&_sid=" + Uri.EscapeDataString(sid ?? string.Empty);
            var t1 = DateTime.UtcNow;
            var req = MakeRequest(HttpMethod.Get, baseUrl + "/webapi/" + down.Path + durl);
            // The HTTP status is not checked here. A failed or error reply is caught by the length
            // check below.
            var r = await bulk.SendAsync(req);
            var got = await r.Content.ReadAsByteArrayAsync();
            double downSec = (DateTime.UtcNow - t1).TotalSeconds;

            // Deletes the test file before the length check, so the file is removed even when the
            // download comes up short. A failed delete is ignored.
            try { await Call("SYNO.FileStation.Delete", "delete", 99, new Dictionary<string, string> { { "path", path } }, true, true); } catch { }

            // At least half of the uploaded size must come back. For 10 MB, that means at least
            // 5,242,880 bytes.
            if (got.Length < data.Length / 2)
                throw new DsmError(-5, Loc.L("Prenos testne datoteke z NAS-a ni uspel"), false);

            // Mbps is bytes × 8 / seconds / 1,000,000; for example, 10,485,760 bytes in 2 s gives
            // about 41.9. The 0.001 s floor avoids dividing by zero, and the download rate uses
            // the bytes actually received.
            return new SpeedResult
            {
                Date = DateTime.Now,
                UpMbps = data.Length * 8.0 / Math.Max(upSec, 0.001) / 1000000.0,
                DownMbps = got.Length * 8.0 / Math.Max(downSec, 0.001) / 1000000.0
            };
        }

        // Download a file (DSM serves the attachment without JSON; "success":false on error).
        public async Task<byte[]> DownloadBytes(string path)
        {
            if (sid == null) await Login(null);
            var down = await Entry("SYNO.FileStation.Download");

            string durl = "?api=SYNO.FileStation.Download&version=" + down.MaxVersion + "&method=download&mode=download&path=" +
                          Uri.EscapeDataString(path) + "&_sid=" + Uri.EscapeDataString(sid ?? string.Empty);
            var r = await bulk.SendAsync(MakeRequest(HttpMethod.Get, baseUrl + "/webapi/" + down.Path + durl));
            // An HTTP error status gives null instead of throwing.
            if (!r.IsSuccessStatusCode) return null;

            var got = await r.Content.ReadAsByteArrayAsync();
            string type = r.Content.Headers.ContentType != null
                ? (r.Content.Headers.ContentType.MediaType ?? string.Empty)
                : string.Empty;
            // DSM reports failures as a small JSON body instead of the file. A body under 200
            // bytes that starts with '{' and contains "success": false gives null.
            if (got.Length < 200 && got.Length > 0 && got[0] == '{')
            {
                string text = Encoding.UTF8.GetString(got);
                if (text.Contains("\"success\":false") || text.Contains("\"success\": false")) return null;
            }
            // Also gives null for any body under 200 bytes with a JSON content type. An empty body
            // with any other type is returned as an empty array.
            if (type.Contains("json") && got.Length < 200) return null;
            return got;
        }

        public async Task RestartContainer(string name) => await DockerAction("restart", name);

        // DSM-wide system action (e.g. reboot) — drops all connections. Use sparingly.
        public async Task Power(string action)
        {
            // The action string becomes the method name on SYNO.Core.System, sent with force
            // "false" and local "true".
            await Call("SYNO.Core.System", action, 99, new Dictionary<string, string> { { "force", "false" }, { "local", "true" } }, true, true);
        }

        // Delete a download task.
        public async Task DeleteTask(string taskId)
        {
            // Passes version 1 explicitly, unlike the 99 used by the other calls here.
            await Call("SYNO.DownloadStation.Task", "delete", 1, new Dictionary<string, string>
			{
				{
					"id",
					taskId
				},
				{
					"force_complete",
					"false"
				}
			}, true, true);
        }

        // Resolve an API's path and versions; unknown APIs are remembered so they are not queried again.
        private async Task<ApiEntry> Entry(string name)
        {
            ApiEntry entry;
            // A cached entry is returned without any network call.
            if (apis.TryGetValue(name, out entry)) return entry;
            // A name recorded as missing by an earlier query is not asked for again; it throws
            // below unless SYNO.Backup.Task can borrow an entry.
            if (!missing.Contains(name))
            {
                if (string.IsNullOrEmpty(baseUrl))
                    throw new DsmError(-1, Loc.L("Naslov NAS ni nastavljen"), false);

                // Queries the requested name together with a fixed list of APIs in one request, so
                // later lookups hit the cache. Distinct removes the requested name if it is
                // already in the list.
                string[] names = new string[]
                {
                    "SYNO.API.Auth",
                    "SYNO.DSM.Info",
                    "SYNO.Core.System.Utilization",
                    "SYNO.Storage.CGI.Storage",
                    "SYNO.DownloadStation.Task",
                    "SYNO.DownloadStation.Statistic",
                    "SYNO.Core.System",
                    "SYNO.DownloadStation.Info",
                    "SYNO.DownloadStation2.Task",
                    "SYNO.DownloadStation2.Task.List",
                    "SYNO.DownloadStation2.Task.List.Polling",
                    "SYNO.Backup.Task",
                    "SYNO.Backup.Target",
                    "SYNO.Backup",
                    "SYNO.ActiveBackup.Task",
                    "SYNO.Docker.Container",
                    "SYNO.Docker.Container.Resource",
                    "SYNO.Core.SyslogClient.Log",
                    "SYNO.Core.Security.AutoBlock.Rules",
                    "SYNO.Core.Upgrade.Server",
                    "SYNO.FileStation.Upload",
                    "SYNO.FileStation.Download",
                    "SYNO.FileStation.Delete",
                    "SYNO.FileStation.Sharing",
                    "SYNO.Core.ExternalDevice.UPS",
                    "SYNO.Core.Hardware.FanSpeed",
                    "SYNO.Core.Hardware.Led.Brightness",
                    "SYNO.Core.Hardware.BeepControl",
                    "SYNO.Core.Package",
                    "SYNO.Core.Package.Server",
                    "SYNO.Core.Package.Installation",
                    "SYNO.Core.CurrentConnection",
                    "SYNO.Core.Share",
                    "SYNO.Core.Share.Snapshot",
                    "SYNO.DownloadStation.RSS.Site",
                    "SYNO.DownloadStation.RSS.Feed",
                    "SYNO.FileStation.List",
                    name
                }.Distinct().OrderBy(x => x).ToArray();

                // Sent to query.cgi without a session id; this is also the first sign of whether
                // baseUrl answers like DSM.
                var resp = await Post(baseUrl + "/webapi/query.cgi", new Dictionary<string, string>
                {
                    { "api", "SYNO.API.Info" },
                    { "version", "1" },
                    { "method", "query" },
                    { "query", string.Join(",", names) }
                });
                var data = Json.GetObj(resp, "data");
                // A reply without success or without data is treated as a device that is not DSM.
                if (!Json.GetBool(resp, "success") || data == null)
                    throw new DsmError(-2, Loc.L("Naprava ne odgovarja kot Synology DSM"), false);

                foreach (var kv in data)
                {
                    var d = Json.Obj(kv.Value);
                    string apiPath = Json.GetStr(d, "path");
                    // An entry without a path is not cached, so the loop below records it as
                    // missing.
                    if (apiPath == null) continue;
                    apis[kv.Key] = new ApiEntry
                    {
                        Path = apiPath,
                        MinVersion = (int)Json.GetNum(d, "minVersion", 1.0),
                        MaxVersion = (int)Json.GetNum(d, "maxVersion", 1.0)
                    };
                }
                foreach (var n in names)
                {
                    // Every queried name the reply did not include is recorded, so a later Entry
                    // call for it skips the query and fails quickly.
                    if (!apis.ContainsKey(n)) missing.Add(n);
                }
            }

            // SYNO.Backup.Task may not be listed on its own. The entry for SYNO.Backup.Target or
            // SYNO.Backup is borrowed instead, also on later calls, since the returned copy is
            // not stored under this name.
            if (name == "SYNO.Backup.Task" && !apis.ContainsKey(name))
                foreach (string one in new[] { "SYNO.Backup.Target", "SYNO.Backup" })
                    if (apis.TryGetValue(one, out entry))
                        return new ApiEntry { Path = entry.Path, MinVersion = entry.MinVersion, MaxVersion = entry.MaxVersion };

            // Reached for names that are missing, or that were not returned by the query just
            // made.
            if (!apis.TryGetValue(name, out entry)) throw NotAvailable(name);
            return entry;
        }
    }
}
