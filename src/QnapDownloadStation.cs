// NAS Bar – QNAP Download Station (V4).
//
// Seja: POST /downloadstation/V4/Misc/Login s parametroma user + Base64(geslo) vrne
// sid, ki ga potem nosimo v vsakem klicu.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace NASBar
{
    /// <summary>QNAP Download Station (Torrent) prek V4 API-ja.</summary>
    public class QnapDownloadStation : ITorrentClient
    {
        /// <summary>
        /// The password is kept exactly as given, while the user name is trimmed; both become empty
        /// strings when null.
        /// </summary>
        private readonly string baseUrl, user, pass;
        private readonly HttpClient http = NasHttp.Create();
        /// <summary>
        /// Session id from the last successful login; null means the next request must log in
        /// first. Login sets it, while Test and a retry after error 5 clear it.
        /// </summary>
        private string sid;

        public QnapDownloadStation(string b, string u, string p)
        {
            baseUrl = NasHttp.Base(b) + "/downloadstation/V4";
            user    = (u ?? string.Empty).Trim();
            pass    = p ?? string.Empty;
        }

        public string Name { get { return "Download Station"; } }

        // ---------- HTTP ----------
        private async Task<Dictionary<string, object>> Post(string path, Dictionary<string, string> form)
        {
            // At most two rounds. If the first request returns error 5, sid is dropped and the
            // second round logs in again before resending. A second error 5 leaves the loop and
            // raises the session-expired error below.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // The login path is excluded so that Login, which goes through this same method,
                // does not call itself recursively.
                if (sid == null && path != "/Misc/Login") await Login();
                // Copies the caller's form so that adding sid never changes the dictionary passed
                // in.
                var p = new Dictionary<string, string>(form);
                if (path != "/Misc/Login") p["sid"] = sid;

                var resp = await http.PostAsync(baseUrl + path, new FormUrlEncodedContent(p));
                // A 404 is checked before parsing the body and is reported as Download Station not
                // being installed.
                if (resp.StatusCode == HttpStatusCode.NotFound)
                    throw new NasError(Loc.L("Download Station na QNAP ni nameščen."), false);

                string body = await Json.ReadText(resp);
                var d = Json.Obj(Json.Parse(body));
                int err = (int)Json.GetNum(d, "error", 0);
                // Error 5 on the login call itself is not retried and falls through to the generic
                // error below.
                if (err == 5 && path != "/Misc/Login") { sid = null; continue; }   // potekla seja
                if (err == 4) throw new NasError(Loc.L("Prijava v Download Station ni uspela."), true);
                if (err != 0) throw new NasError("Download Station: " + Describe(err), false);
                return d;
            }
            throw new NasError(Loc.L("Seja Download Station je potekla."), false);
        }

        /// <summary>
        /// Turns known error codes into localized text. Any other code is shown as its number after
        /// the generic prefix.
        /// </summary>
        private static string Describe(int e)
        {
            switch (e)
            {
                case 6:
                case 7:     return Loc.L("ni dovoljenja");
                case 4096:
                case 20482:
                case 20483: return Loc.L("mapa ne obstaja – nastavi mapo za prenose");
                case 8196:  return Loc.L("opravilo že obstaja");
                case 16384: return Loc.L("neveljavna magnet povezava");
                case 16386: return Loc.L("neveljaven torrent");
                case 20488: return Loc.L("ni prostora");
                default:    return Loc.L("napaka ") + e;
            }
        }

        // ---------- prijava ----------
        private async Task Login()
        {
            // The login request goes through Post, so its error codes are handled there; error 4
            // becomes the login-failed error.
            var r = await Post("/Misc/Login", new Dictionary<string, string>
            {
                { "user", user },
                { "pass", Convert.ToBase64String(Encoding.UTF8.GetBytes(pass)) }   // geslo je v Base64!
            });
            sid = Json.GetStr(r, "sid");
            // A response without an error code but also without a sid still counts as a failed
            // login.
            if (string.IsNullOrEmpty(sid)) throw new NasError(Loc.L("Prijava v Download Station ni uspela."), true);
        }

        public async Task<string> Test()
        {
            // Clears any cached session so the check always performs a fresh login with the
            // current credentials.
            sid = null;
            await Login();
            return "Download Station ✓";
        }

        // ---------- stanje ----------
        private static string MapState(int s)
        {
            // Codes not listed here, like 0, map to "waiting"; 103 and 104 both map to
            // "downloading".
            switch (s)
            {
                case 0:           return "waiting";
                case 1:           return "paused";
                case 3:           return "finishing";
                case 4:           return "error";
                case 5:           return "finished";
                case 103: case 104: return "downloading";
                case 100:         return "seeding";
                case 102:         return "hash_checking";
                default:          return "waiting";
            }
        }

        public async Task<Downloads> GetDownloads()
        {
            // Asks for up to 200 tasks starting at offset 0, so any tasks beyond that are not
            // returned.
            var r = await Post("/Task/Query", new Dictionary<string, string>
            {
                { "from", "0" }, { "limit", "200" }, { "type", "all" }, { "status", "all" }
            });

            var dl = new Downloads();
            // A response with no data array yields an empty task list instead of an error.
            var data = Json.GetArr(r, "data") ?? new object[0];
            foreach (var it in data)
            {
                var t = Json.Obj(it);
                if (t == null) continue;

                double size = Json.GetNum(t, "size", 0);
                double pct  = Json.GetNum(t, "progress", 0);
                double ct   = Json.GetNum(t, "create_time", 0);
                // Each task is keyed by its hash, which SetPaused and Delete send back as the
                // "hash" parameter.
                dl.Tasks.Add(new DlTask
                {
                    Id         = Json.GetStr(t, "hash"),
                    Title      = Json.GetStr(t, "source_name") ?? Json.GetStr(t, "source"),
                    Status     = MapState((int)Json.GetNum(t, "state", 0)),
                    Size       = size,
                    Downloaded = Json.Num(Json.Get(t, "done")) ?? (pct / 100.0 * size),
                    Uploaded   = Json.GetNum(t, "total_up", 0),
                    SpeedDown  = Json.GetNum(t, "down_rate", 0),
                    SpeedUp    = Json.GetNum(t, "up_rate", 0),
                    Created    = ct > 0 ? (DateTime?)DateTimeOffset.FromUnixTimeSeconds((long)ct).LocalDateTime : null,
                    Destination = Json.GetStr(t, "move")
                });
            }

            var st = Json.GetObj(r, "status");
            // The sum of per-task speeds is passed as the default, used when the status object
            // gives no overall rate.
            dl.Down = Json.GetNum(st, "down_rate", dl.Tasks.Sum(x => x.SpeedDown));
            dl.Up   = Json.GetNum(st, "up_rate",   dl.Tasks.Sum(x => x.SpeedUp));
            return dl;
        }

        private static string Folder(string dest)
        {
            // Strips spaces and leading/trailing slashes, e.g. " /Movies/ " becomes "Movies"; an
            // empty result falls back to "Download".
            string f = (dest ?? string.Empty).Trim().Trim('/');
            return f.Length == 0 ? "Download" : f;   // privzeta mapa prenosov
        }

        // ---------- dodajanje ----------
        public Task AddUrl(string url, string destination)
        {
            string f = Folder(destination);
            // The same folder is sent as both the temporary and the final location.
            return Post("/Task/AddUrl", new Dictionary<string, string>
            {
                { "url", url }, { "temp", f }, { "move", f }
            });
        }

        public async Task AddTorrent(byte[] data, string fileName, string destination,
                                     Func<string, List<TorrentFile>, Task<List<int>>> choose)
        {
            // Same two-round session retry as Post, repeated here because this request is
            // multipart rather than a URL-encoded form.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                if (sid == null) await Login();

                string f = Folder(destination);
                var form = new MultipartFormDataContent();
                // The sid travels as a form field, so this code must run after the login above.
                form.Add(new StringContent(sid), "sid");
                form.Add(new StringContent(f), "temp");
                form.Add(new StringContent(f), "move");

                var content = new ByteArrayContent(data);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/x-bittorrent");
                // The torrent bytes go in the "bts" part; a null file name is replaced with
                // "file.torrent".
                form.Add(content, "bts", fileName ?? "file.torrent");

                var resp = await http.PostAsync(baseUrl + "/Task/AddTorrent", form);
                var d = Json.Obj(Json.Parse(await Json.ReadText(resp)));
                int err = (int)Json.GetNum(d, "error", 0);
                if (err == 5) { sid = null; continue; }
                if (err != 0) throw new NasError("Download Station: " + Describe(err), false);
                return;
            }
            // Tudi druga seja je potekla: torrent ni dodan.
            throw new NasError(Loc.L("Seja Download Station je potekla."), false);
        }

        // ---------- upravljanje ----------
        public async Task SetPaused(IEnumerable<string> ids, bool paused)
        {
            // Sends one request per hash in sequence; an error on one stops the ones after it.
            foreach (string id in ids)
                await Post(paused ? "/Task/Pause" : "/Task/Start", new Dictionary<string, string> { { "hash", id } });
        }

        public async Task Delete(IEnumerable<string> ids)
        {
            foreach (string id in ids)
                await Post("/Task/Delete", new Dictionary<string, string>
                {
                    { "hash", id }, { "temp", "false" }, { "move", "false" }
                });
        }
    }
}
