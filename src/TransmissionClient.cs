/*
 * Talks to a Transmission daemon over its JSON-RPC endpoint to test the connection, list torrents,
 * add them by URL or file, pause or resume them, and remove them. Each operation except Name goes
 * through Rpc. Rpc posts a method name with its arguments, handles the session-id handshake and
 * basic auth, and returns the reply's arguments object. The session id is mutable state shared by
 * all calls on one instance. It is learned from a 409 reply and resent afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace NASBar
{
    public class TransmissionClient : ITorrentClient
    {
        private readonly string rpcUrl;
        private readonly string user, pass;
        /// <summary>
        /// Null until the first 409 reply supplies an id; after that it is sent on every request.
        /// </summary>
        private string session;
        private readonly HttpClient http = NasHttp.Create(null, 30, false);

        public TransmissionClient(string baseUrl, string u, string p)
        {
            // A base URL that already contains "/transmission" is used as given; otherwise the
            // standard RPC path is appended to it.
            rpcUrl = baseUrl.Contains("/transmission") ? baseUrl : baseUrl + "/transmission/rpc";
            user = u ?? "";
            pass = p ?? "";
        }

        public string Name { get { return "Transmission"; } }

        private async Task<Dictionary<string, object>> Rpc(string method, Dictionary<string, object> args)
        {
            string body = Json.Serialize(new Dictionary<string, object> { { "method", method }, { "arguments", args ?? new Dictionary<string, object>() } });
            // Two attempts: a first reply of 409 carries a fresh session id, which is stored
            // before the loop retries with it. A second 409 falls through to the final error.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // The message is rebuilt on each attempt because an HttpRequestMessage cannot be
                // sent twice.
                var msg = new HttpRequestMessage(HttpMethod.Post, rpcUrl);
                msg.Content = new StringContent(body, Encoding.UTF8, "application/json");
                if (session != null) msg.Headers.TryAddWithoutValidation("X-Transmission-Session-Id", session);
                if (user.Length > 0) msg.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass)));
                var resp = await http.SendAsync(msg);
                if (resp.StatusCode == HttpStatusCode.Conflict)
                {
                    IEnumerable<string> v;
                    if (resp.Headers.TryGetValues("X-Transmission-Session-Id", out v)) session = v.First();
                    continue;
                }
                // A 401 means the credentials were rejected and is reported with a localized
                // message rather than the bare status code.
                if (resp.StatusCode == HttpStatusCode.Unauthorized) throw new NasError(Loc.L("Prijava v Transmission ni uspela – preveri uporabnika in geslo."), true);
                if (!resp.IsSuccessStatusCode) throw new NasError("Transmission HTTP " + (int)resp.StatusCode, false);
                var obj = Json.Obj(Json.Parse(await Json.ReadText(resp)));
                string result = Json.GetStr(obj, "result");
                // An HTTP success can still carry a failed call. Any "result" other than
                // "success", including a missing one, becomes an error with the server's text.
                if (result != "success") throw new NasError("Transmission: " + result, false);
                return Json.GetObj(obj, "arguments") ?? new Dictionary<string, object>();
            }
            throw new NasError(Loc.L("Transmission se ne odziva pravilno."), false);
        }

        public async Task<string> Test()
        {
            // Only the version field is requested; a missing version yields "Transmission  ✓" with
            // an empty gap.
            var a = await Rpc("session-get", new Dictionary<string, object> { { "fields", new[] { "version" } } });
            return "Transmission " + (Json.GetStr(a, "version") ?? "") + " ✓";
        }

        /// <summary>
        /// A nonzero error code wins over any state. Status 0 is split by completeness: percentDone
        /// 1.0 gives finished, 0.4 gives paused. Unknown codes fall back to waiting.
        /// </summary>
        static string MapStatus(int s, double done, int err)
        {
            if (err != 0) return "error";
            switch (s)
            {
                case 0: return done >= 1 ? "finished" : "paused";
                case 1: case 2: return "hash_checking";
                case 3: case 5: return "waiting";
                case 4: return "downloading";
                case 6: return "seeding";
                default: return "waiting";
            }
        }

        public async Task<Downloads> GetDownloads()
        {
            var a = await Rpc("torrent-get", new Dictionary<string, object> { { "fields",
                new[] { "id", "hashString", "name", "status", "totalSize", "sizeWhenDone", "percentDone", "rateDownload", "rateUpload",
                        "haveValid", "uploadedEver", "addedDate", "downloadDir", "error" } } });
            var d = new Downloads();
            foreach (object o in Json.GetArr(a, "torrents") ?? new object[0])
            {
                var t = Json.Obj(o);
                if (t == null) continue;
                double done = Json.GetNum(t, "percentDone", 0);
                // sizeWhenDone is preferred, with totalSize used only when it is absent.
                // Downloaded is derived from it, for example 0.25 of 800 MB gives 200 MB.
                double size = Json.GetNum(t, "sizeWhenDone", Json.GetNum(t, "totalSize", 0));
                double added = Json.GetNum(t, "addedDate", 0);
                // Id prefers the info hash and falls back to the id field. Created converts Unix
                // seconds and stays null when addedDate is 0 or missing.
                d.Tasks.Add(new DlTask
                {
                    Id = Json.GetStr(t, "hashString") ?? Json.GetStr(t, "id"),
                    Title = Json.GetStr(t, "name"),
                    Status = MapStatus((int)Json.GetNum(t, "status", 0), done, (int)Json.GetNum(t, "error", 0)),
                    Size = size, Downloaded = done * size,
                    Uploaded = Json.GetNum(t, "uploadedEver", 0),
                    SpeedDown = Json.GetNum(t, "rateDownload", 0),
                    SpeedUp = Json.GetNum(t, "rateUpload", 0),
                    Created = added > 0 ? (DateTime?)DateTimeOffset.FromUnixTimeSeconds((long)added).LocalDateTime : null,
                    Destination = Json.GetStr(t, "downloadDir")
                });
            }
            // Overall speeds are the sums of the per-torrent rates.
            d.Down = d.Tasks.Sum(x => x.SpeedDown); d.Up = d.Tasks.Sum(x => x.SpeedUp);
            return d;
        }

        public async Task AddUrl(string url, string destination)
        {
            var a = new Dictionary<string, object> { { "filename", url } };
            // A blank destination leaves download-dir out, so the daemon's own default applies.
            if (!string.IsNullOrWhiteSpace(destination)) a["download-dir"] = destination;
            await Rpc("torrent-add", a);
        }

        public Task SetPaused(IEnumerable<string> ids, bool paused)
        {
            // One call stops or starts the whole set of ids.
            return Rpc(paused ? "torrent-stop" : "torrent-start", new Dictionary<string, object> { { "ids", ids.ToArray() } });
        }

        public Task Delete(IEnumerable<string> ids)
        {
            // Removes the torrents from the client but keeps their downloaded data on disk.
            return Rpc("torrent-remove", new Dictionary<string, object> { { "ids", ids.ToArray() }, { "delete-local-data", false } });
        }

        public async Task AddTorrent(byte[] data, string fileName, string destination, Func<string, List<TorrentFile>, Task<List<int>>> choose)
        {
            string hash, name; List<TorrentFile> files;
            TorrentClients.ParseTorrent(data, out hash, out name, out files);
            var a = new Dictionary<string, object> { { "metainfo", Convert.ToBase64String(data) } };
            if (!string.IsNullOrWhiteSpace(destination)) a["download-dir"] = destination;
            // The file picker runs only when a callback is given and the torrent has more than one
            // file; otherwise the torrent is added whole.
            if (choose != null && files.Count > 1)
            {
                List<int> chosen = await choose(name ?? fileName, files);
                // A null or empty selection cancels, so nothing is sent to the daemon.
                if (chosen == null || chosen.Count == 0) throw new OperationCanceledException(Loc.L("Preklicano"));
                // The complement of the choice is sent. For files 0, 1 and 2 with 0 and 2 chosen,
                // files-unwanted is [1]; if all are chosen the key is omitted.
                int[] unwanted = files.Where(f => !chosen.Contains(f.Index)).Select(f => f.Index).ToArray();
                if (unwanted.Length > 0) a["files-unwanted"] = unwanted;
            }
            await Rpc("torrent-add", a);
        }
    }
}
