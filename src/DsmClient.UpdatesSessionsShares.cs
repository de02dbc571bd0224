/*
 * Queries and actions against the DSM web API, built on the shared Call helper: it lists package
 * updates, lists and ends connections, summarises snapshots per shared folder, uploads a file and
 * creates a share link. Each list method reads loosely shaped JSON through the Json helpers,
 * trying alternative key names and skipping entries that lack an id or name. PackageUpdates merges
 * the server's update check with the installed package list and uses IsNewer to compare versions.
 * Snapshots turns snapshot names into times through ParseSnapTime. After a DsmError, the update
 * check and KillSession retry once with simpler parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NASBar
{
    public partial class DsmClient
    {
        // --- Packages: verfügbare Updates, sortiert nach Name ---
        public async System.Threading.Tasks.Task<List<PackageUpdate>> PackageUpdates()
        {
            var list = new List<PackageUpdate>();
            // verfügbare Updates abfragen; bei Fehler mit einfacheren Parametern erneut
            Dictionary<string, object> srv;
            // Version 2 with the update-only flags is tried first; any DsmError repeats the check
            // at version 1 with only update set, and a failure there propagates to the caller.
            try { srv = await Call("SYNO.Core.Package.Server", "check", 2,
                new Dictionary<string, string> { { "update", "true" }, { "blforcereload", "false" }, { "blupdate_only", "true" } }, true); }
            catch (DsmError)
            {
                srv = await Call("SYNO.Core.Package.Server", "check", 1,
                    new Dictionary<string, string> { { "update", "true" } }, true);
            }
            // aufgelöste Versionen (dname + installierte Version je Paket)
            var installed = new Dictionary<string, Tuple<string, string>>();
            // Maps package id to display name and installed version; any failure is swallowed, so
            // entries then fall back to the server's dname and an empty current version.
            try
            {
                var res = await Call("SYNO.Core.Package", "list", 99, null, true);
                foreach (var o in Json.GetArr(res, "packages") ?? new object[0])
                {
                    var p = Json.Obj(o);
                    var id = Json.GetStr(p, "id");
                    if (id == null) continue;
                    installed[id] = Tuple.Create(Json.GetStr(p, "name") ?? id, Json.GetStr(p, "version") ?? "");
                }
            }
            catch { }
            foreach (var opk in Json.GetArr(srv, "packages") ?? new object[0])
            {
                var p = Json.Obj(opk);
                if (p == null) continue;
                var id = Json.GetStr(p, "id") ?? Json.GetStr(p, "package");
                if (id == null) continue;
                // An entry counts as available when either flag is set, or when an update_version
                // is present and the beta flag is not set.
                bool avail = Json.GetBool(p, "update_available") || Json.GetBool(p, "updateAvailable")
                          || (!Json.GetBool(p, "beta_update_available") && Json.Get(p, "update_version") != null);
                string ver = Json.GetStr(p, "update_version") ?? Json.GetStr(p, "version");
                // neuere Version als die installierte gilt ebenfalls als Update
                Tuple<string, string> installedPkg;
                installed.TryGetValue(id, out installedPkg);
                // With installed "7.2.0-64570" and offered "7.2.1-69057", IsNewer returns true and
                // the entry is kept without any server flag; an empty installed version skips this
                // test.
                if (!avail && installedPkg != null && ver != null && installedPkg.Item2.Length > 0 && ver != installedPkg.Item2
                    && IsNewer(ver, installedPkg.Item2)) avail = true;
                if (!avail) continue;
                // A package that is not installed is listed only when the server reply explicitly
                // carries the update_available key.
                if (installedPkg == null && Json.Get(p, "update_available") == null) continue;
                list.Add(new PackageUpdate
                {
                    Id = id,
                    Name = installedPkg != null ? installedPkg.Item1 : (Json.GetStr(p, "dname") ?? id),
                    Current = installedPkg != null ? installedPkg.Item2 : "",
                    Available = ver ?? ""
                });
            }
            // Sorted by display name with the default string comparer.
            return list.OrderBy(x => x.Name).ToList();
        }

        public async System.Threading.Tasks.Task UpdatePackage(string id)
        {
            // The id and the empty volume_path are sent as quoted JSON strings.
            await Call("SYNO.Core.Package.Installation", "install",
                1, new Dictionary<string, string> { { "name", "\"" + id + "\"" }, { "type", "0" },
                    { "update", "true" }, { "volume_path", "\"\"" } }, true);
        }

        // --- Aktive Sitzungen, zuletzt verbundene zuerst ---
        public async System.Threading.Tasks.Task<List<SessionInfo>> Sessions()
        {
            // Parameter values are JSON literals, hence the embedded quotes.
            var reply = await Call("SYNO.Core.CurrentConnection", "list", 1,
                new Dictionary<string, string> { { "sort_by", "\"time\"" }, { "sort_direction", "\"DESC\"" } }, true);
            var result = new List<SessionInfo>();
            // Both key sets are read, so replies using either naming work; missing values become
            // empty strings, or "?" for the user.
            var listNode = Json.GetArr(reply, "items") ?? Json.GetArr(reply, "connections") ?? new object[0];
            foreach (var n in listNode)
            {
                var s = Json.Obj(n); if (s == null) continue;
                result.Add(new SessionInfo
                {
                    Id = Json.GetStr(s, "id") ?? Json.GetStr(s, "pid") ?? "",
                    User = Json.GetStr(s, "who") ?? Json.GetStr(s, "user") ?? "?",
                    From = Json.GetStr(s, "from") ?? Json.GetStr(s, "ip") ?? "",
                    Service = Json.GetStr(s, "type") ?? Json.GetStr(s, "protocol") ?? "",
                    Since = Json.GetStr(s, "time") ?? "",
                    IsMe = Json.GetBool(s, "is_self") || Json.GetBool(s, "self")
                });
            }
            return result;
        }
        public async System.Threading.Tasks.Task KillSession(SessionInfo s)
        {
            try
            {
                // The first attempt sends the id as a one-element JSON array; on DsmError the call
                // repeats with the bare id and the quoted service type, and a second failure is
                // not caught.
                await Call("SYNO.Core.CurrentConnection", "kill", 1,
                    new Dictionary<string, string> { { "id", "[\"" + s.Id + "\"]" } }, true);
            }
            catch (DsmError)
            {
                await Call("SYNO.Core.CurrentConnection", "kill", 1,
                    new Dictionary<string, string> { { "id", s.Id }, { "type", "\"" + s.Service + "\"" } }, true);
            }
        }

        // --- Snapshots je Shared Folder ---
        public async System.Threading.Tasks.Task<List<SnapshotInfo>> Snapshots()
        {
            var result = new List<SnapshotInfo>();
            var shareReply = await Call("SYNO.Core.Share", "list", 1,
                new Dictionary<string, string> { { "additional", "[\"enable_snapshot\"]" }, { "shareType", "\"all\"" } }, true);
            object[] shareNode = Json.GetArr(shareReply, "shares") ?? new object[0];
            foreach (var so in shareNode)
            {
                var sh = Json.Obj(so);
                string name = Json.GetStr(sh, "name");
                if (name == null) continue;
                var add = Json.GetObj(sh, "additional");
                // Shares whose additional data explicitly reports snapshots as off are skipped; a
                // missing flag keeps the share.
                if (add != null &&
                    Json.Get(add, "enable_snapshot") != null && !Json.GetBool(add, "enable_snapshot")) continue;
                // Code 102 ends the scan and returns the shares gathered so far, without the final
                // sort; other DsmError codes skip only this share, and other exceptions propagate.
                try
                {
                    var snapReply = await Call("SYNO.Core.Share.Snapshot", "list", 1,
                        new Dictionary<string, string> { { "name", "\"" + name + "\"" }, { "additional", "[\"desc\",\"lock\",\"attr\"]" } }, true);
                    object[] snapNode = Json.GetArr(snapReply, "snapshots") ?? Json.GetArr(snapReply, "items") ?? new object[0];
                    // A share with no snapshot entries and no total field is left out of the
                    // result.
                    if (snapNode.Length == 0 && Json.Get(snapReply, "total") == null) continue;
                    DateTime? last = null;
                    foreach (var so2 in snapNode)
                    {
                        var sn = Json.Obj(so2); if (sn == null) continue;
                        string tm = Json.GetStr(sn, "time") ?? Json.GetStr(sn, "snapshot") ?? Json.GetStr(sn, "name");
                        var t = ParseSnapTime(tm);
                        // Last is the newest parseable time; entries that cannot be parsed still
                        // count toward Count.
                        if (t.HasValue && (!last.HasValue || t > last)) last = t;
                    }
                    // Count is the array length, or the reply's total (default 0) when the array
                    // is empty.
                    result.Add(new SnapshotInfo { Share = name, Last = last, Count = snapNode.Length > 0 ? snapNode.Length : (int)Json.GetNum(snapReply, "total", 0) });
                }
                catch (DsmError e) { if (e.Code == 102) { return result; } }
            }
            // Newest first; shares without a parsed time sort last through DateTime.MinValue.
            return result.OrderByDescending(x => x.Last ?? DateTime.MinValue).ToList();
        }

        // --- Datei ins Share laden (FileStation-Upload, multipart/form-data) ---
        public async System.Threading.Tasks.Task<string> UploadFile(string folder, string fileName, byte[] data, Action<int> progress = null)
        {
            // Logs in lazily when there is no session id yet.
            if (sid == null) await Login();
            var up = await Entry("SYNO.FileStation.Upload");
            // A folder without a leading slash gets one, so "photos" becomes "/photos".
            string f = folder.StartsWith("/") ? folder : "/" + folder;
            string path = f;
            // The upload uses the entry's path and minimum version, with the session id passed as
            // the escaped _sid query parameter.
            string url = baseUrl + "/webapi/" + up.Path + "?api=SYNO.FileStation.Upload&version=" + up.MinVersion + "&method=upload&_sid=" + Uri.EscapeDataString(sid ?? "");
            var extra = new List<KeyValuePair<string, string>> {
                Kv("path", path), Kv("create_parents", "true"), Kv("overwrite", "true") };
            // Odjemalec bulk ima dolgo mejo, da gredo skozi tudi velike datoteke.
            var reply = await PostMultipart(url, extra, "file", fileName, data, "application/octet-stream", true);
            // A missing error code defaults to -3; codes 408, 1800 and 1805 get the folder
            // message, and any other code gets the generic failure text with the code.
            if (!Json.GetBool(reply, "success"))
            {
                int c = (int)Json.GetNum(Json.GetObj(reply, "error"), "code", -3);
                throw new DsmError(c, (c == 408 || c == 1800 || c == 1805) ? Loc.L("Mapa ") + path + Loc.L(" ne obstaja ali vanjo ni mogoče pisati") : Loc.L("Nalaganje ni uspelo (napaka ") + c + ")", false);
            }
            // Progress is reported only once, at 100, after a successful reply.
            progress?.Invoke(100);
            // Folder "/photos/" and file "a.jpg" return "/photos/a.jpg".
            return path.TrimEnd('/') + "/" + fileName;
        }

        // --- Datei-Freigabe-Link erstellen ---
        public async System.Threading.Tasks.Task<string> ShareLink(string path, int validDays)
        {
            var extra = new Dictionary<string, string> { { "path", "\"" + path + "\"" } };
            // Expiry is today's local date plus validDays, formatted as yyyy-MM-dd; zero or a
            // negative value sends no expiry.
            if (validDays > 0) extra["date_expired"] = "\"" + DateTime.Now.AddDays(validDays).ToString("yyyy-MM-dd") + "\"";
            var reply = await Call("SYNO.FileStation.Sharing", "create", 3, extra, true);
            // Returns the url of the first link that has one; otherwise throws DsmError -6.
            foreach (var o in Json.GetArr(reply, "links") ?? new object[0])
            {
                var li = Json.Obj(o);
                var u = Json.GetStr(li, "url");
                if (u != null) return u;
            }
            throw new DsmError(-6, Loc.L("DSM ni vrnil povezave za deljenje"), false);
        }

        // Čas posnetka: "time" kot Unix čas ali datum, sicer ime posnetka, kot ga da DSM,
        // npr. "GMT+02-2024.05.01-03.00.07" (pas, datum, ura). Null, če ga ni mogoče prebrati.
        static DateTime? ParseSnapTime(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Trace: "GMT+02-2024.05.01-03.00.07" gives 2024-05-01 03:00:07 at offset +2 hours,
            // which is 01:00:07 UTC, then converted to local time; non-matching strings go to
            // ParseTime.
            var m = System.Text.RegularExpressions.Regex.Match(s, @"^GMT([+-]\d{1,2})-(\d{4})\.(\d{2})\.(\d{2})-(\d{2})\.(\d{2})\.(\d{2})");
            if (!m.Success) return ParseTime(s);
            // Group 1 keeps its sign, so "+02" parses to 2 and "-05" to -5.
            Func<int, int> g = i => int.Parse(m.Groups[i].Value);
            return new DateTimeOffset(g(2), g(3), g(4), g(5), g(6), g(7), TimeSpan.FromHours(g(1))).LocalDateTime;
        }

        // Primerja številske dele po vrsti, npr. "7.2.1-69057" je novejša od "7.2.0-64570".
        static bool IsNewer(string candidate, string installed)
        {
            var a = System.Text.RegularExpressions.Regex.Matches(candidate ?? "", @"\d+");
            var b = System.Text.RegularExpressions.Regex.Matches(installed ?? "", @"\d+");
            // Missing parts count as "0", so "1.0" against "1" compares equal and returns false;
            // equal versions are never newer.
            for (int i = 0; i < Math.Max(a.Count, b.Count); i++)
            {
                // Vodilne ničle odpadejo, zato je daljše število večje.
                string x = (i < a.Count ? a[i].Value : "0").TrimStart('0'), y = (i < b.Count ? b[i].Value : "0").TrimStart('0');
                // After trimming, "0" becomes empty, so "1" beats "0" by length; same-length parts
                // compare digit by digit, so long parts are never parsed into an int.
                if (x.Length != y.Length) return x.Length > y.Length;
                int c = string.CompareOrdinal(x, y);
                if (c != 0) return c > 0;
            }
            return false;
        }
    }

    /// <summary>
    /// Current is empty when the package is not installed or the installed list failed; Available
    /// is empty when no version was reported.
    /// </summary>
    public class PackageUpdate
    {
        public string Id;
        public string Name;
        public string Current;
        public string Available;
    }

    /// <summary>
    /// Since holds the raw time string from the reply; IsMe comes from either is_self or self.
    /// </summary>
    public class SessionInfo
    {
        public string Id;
        public string User;
        public string From;
        public string Service;
        public string Since;
        public bool IsMe;
    }

    /// <summary>
    /// Last is null when no snapshot time could be parsed.
    /// </summary>
    public class SnapshotInfo
    {
        public string Share;
        public DateTime? Last;
        public int Count;
        /// <summary>
        /// This field is not set in Snapshots.
        /// </summary>
        public bool Scheduled;
    }
}
