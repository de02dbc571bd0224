/*
 * Drives a qBittorrent server over its HTTP API, keeping the login session in a cookie container
 * and a loggedIn flag shared by all calls. Every request goes through Send, which logs in lazily
 * and, on a 403, clears the flag and retries once with a fresh login. GetDownloads reads the
 * torrent list and global speeds and maps qBittorrent states onto the app's own status words.
 * AddUrl and AddTorrent add torrents, and SetPaused and Delete act on hashes joined with '|'. A
 * multi-file torrent with only some files chosen is added paused, the unchosen files get priority
 * 0, and then it is started.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace NASBar {
  // qBittorrent WebAPI v2. Sign-in is cookie-based (SID).
  public class QBittorrentClient : ITorrentClient {
    /// <summary>
    /// baseUrl is joined directly to paths that begin with '/'.
    /// </summary>
    readonly string baseUrl, user, pass;
    /// <summary>
    /// Passed to the HttpClient factory so the cookie set at login can travel with later requests.
    /// </summary>
    readonly CookieContainer cookies = new CookieContainer();
    readonly HttpClient http;
    /// <summary>
    /// Set only by a successful Login, and cleared by Send on a 403 and by Test.
    /// </summary>
    bool loggedIn;

    public QBittorrentClient(string b, string u, string p) {
      // Null credentials become empty strings, so the login form always gets both fields.
      baseUrl = b; user = u ?? ""; pass = p ?? "";
      http = NasHttp.Create(cookies, 30, false);
      // Referer and Origin are set once as default headers, so every request carries the base URL.
      http.DefaultRequestHeaders.Referrer = new Uri(baseUrl + "/");
      http.DefaultRequestHeaders.TryAddWithoutValidation("Origin", baseUrl);
    }

    public string Name { get { return "qBittorrent"; } }

    async Task Login() {
      var resp = await http.PostAsync(baseUrl + "/api/v2/auth/login",
        new FormUrlEncodedContent(new[] {
          new KeyValuePair<string, string>("username", user),
          new KeyValuePair<string, string>("password", pass) }));
      var body = (await Json.ReadText(resp)).Trim();
      // Forbidden is checked first because it is also a non-success status and would otherwise get
      // the wrong-credentials message.
      if (resp.StatusCode == HttpStatusCode.Forbidden)
        throw new NasError(Loc.L("qBittorrent je začasno zaklenil prijavo (preveč poskusov)."), true);
      // The server can reply 200 with a body starting "Fails", so the body is checked as well as
      // the status.
      if (!resp.IsSuccessStatusCode || body.StartsWith("Fails", StringComparison.OrdinalIgnoreCase))
        throw new NasError(Loc.L("Prijava v qBittorrent ni uspela – preveri uporabnika in geslo spletnega vmesnika."), true);
      loggedIn = true;
    }

    /// <summary>
    /// Takes a factory because a request message cannot be sent twice. On attempt 0 a 403 clears
    /// the flag, and attempt 1 logs in again and rebuilds the request. A second 403 ends the loop
    /// and throws. Other error statuses go back to the caller.
    /// </summary>
    async Task<HttpResponseMessage> Send(Func<HttpRequestMessage> make) {
      for (int attempt = 0; attempt < 2; attempt++) {
        if (!loggedIn) await Login();
        var resp = await http.SendAsync(make());
        if (resp.StatusCode == HttpStatusCode.Forbidden) { loggedIn = false; continue; }
        return resp;
      }
      throw new NasError(Loc.L("qBittorrent ni sprejel prijave."), true);
    }

    async Task<object> GetJson(string path) {
      var resp = await Send(() => new HttpRequestMessage(HttpMethod.Get, baseUrl + path));
      // Only success bodies are parsed. Any other status becomes an error carrying the numeric
      // code.
      if (!resp.IsSuccessStatusCode) throw new NasError("qBittorrent HTTP " + (int)resp.StatusCode, false);
      return Json.Parse(await Json.ReadText(resp));
    }

    async Task<HttpResponseMessage> Post(string path, Dictionary<string, string> form) {
      return await Send(() => new HttpRequestMessage(HttpMethod.Post, baseUrl + path) {
        Content = new FormUrlEncodedContent(form) });
    }

    // newer qBittorrent uses /start and /stop; fall back to the older route on 404
    async Task PostAlt(string path5, string path4, Dictionary<string, string> form) {
      var r = await Post(path5, form);
      // Only an exact 404 triggers the older route. The same form dictionary is reused because
      // Post builds new content each time.
      if (r.StatusCode == HttpStatusCode.NotFound) r = await Post(path4, form);
      if (!r.IsSuccessStatusCode) throw new NasError("qBittorrent HTTP " + (int)r.StatusCode, false);
    }

    public async Task<string> Test() {
      // Clearing the flag forces a fresh login, so the current credentials are really tested. The
      // version body is used without a status check.
      loggedIn = false;
      var v = await Send(() => new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/v2/app/version"));
      var ver = (await Json.ReadText(v)).Trim();
      return "qBittorrent " + ver + " ✓";
    }

    static string MapState(string s) {
      // A null state becomes "" only for the switch. Unmatched states, including null, are
      // returned unchanged. For example, "stalledUP" gives "seeding" and "pausedUP" gives
      // "finished".
      switch (s ?? "") {
        case "downloading": case "forcedDL": case "metaDL": case "forcedMetaDL": case "stalledDL": return "downloading";
        case "uploading": case "forcedUP": case "stalledUP": return "seeding";
        case "pausedDL": case "stoppedDL": return "paused";
        case "pausedUP": case "stoppedUP": return "finished";
        case "queuedDL": case "queuedUP": return "waiting";
        case "checkingDL": case "checkingUP": case "checkingResumeData": return "hash_checking";
        case "moving": return "finishing";
        case "error": case "missingFiles": return "error";
        default: return s;
      }
    }

    public async Task<Downloads> GetDownloads() {
      var d = new Downloads();
      // A missing or non-array result is treated as an empty list.
      var arr = Json.Arr(await GetJson("/api/v2/torrents/info")) ?? new object[0];
      foreach (var o in arr) {
        var m = Json.Obj(o); if (m == null) continue;
        double size = Json.GetNum(m, "size"), added = Json.GetNum(m, "added_on");
        d.Tasks.Add(new DlTask {
          Id = Json.GetStr(m, "hash"), Title = Json.GetStr(m, "name"),
          Status = MapState(Json.GetStr(m, "state")),
          Size = size, Downloaded = Json.Num(Json.Get(m, "completed")) ?? Json.GetNum(m, "progress") * size,
          Uploaded = Json.GetNum(m, "uploaded"),
          SpeedDown = Json.GetNum(m, "dlspeed"), SpeedUp = Json.GetNum(m, "upspeed"),
          Created = added > 0 ? (DateTime?)DateTimeOffset.FromUnixTimeSeconds((long)added).LocalDateTime : null,
          Destination = Json.GetStr(m, "save_path"),
        });
      }
      var info = Json.Obj(await GetJson("/api/v2/transfer/info"));
      // If transfer info lacks a field, the sum of the per-torrent speeds is used instead.
      d.Down = Json.GetNum(info, "dl_info_speed", d.Tasks.Sum(task => task.SpeedDown));
      d.Up = Json.GetNum(info, "up_info_speed", d.Tasks.Sum(task => task.SpeedUp));
      return d;
    }

    public async Task AddUrl(string url, string destination) {
      var form = new Dictionary<string, string>(); form["urls"] = url;
      // With a blank destination no savepath is sent, and the server's default applies.
      if (!string.IsNullOrWhiteSpace(destination)) form["savepath"] = destination;
      var resp = await Post("/api/v2/torrents/add", form);
      // 200 even on failure – the body says "Fails."
      var t = resp.IsSuccessStatusCode ? (await Json.ReadText(resp)).Trim() : null;
      // t is null only when the status failed, and || short-circuits, so StartsWith never runs on
      // null.
      if (!resp.IsSuccessStatusCode || t.StartsWith("Fails", StringComparison.OrdinalIgnoreCase))
        throw new NasError(Loc.L("qBittorrent povezave ni sprejel."), false);
    }

    // the .torrent goes up as multipart form data
    public async Task AddTorrent(byte[] data, string fileName, string destination,
        Func<string, List<TorrentFile>, Task<List<int>>> choose) {
      string hash, name; List<TorrentFile> files;
      TorrentClients.ParseTorrent(data, out hash, out name, out files);
      List<int> chosen = null;
      // The chooser is asked only for multi-file torrents. A null or empty answer cancels, and
      // choosing every file means a plain add.
      if (choose != null && files.Count > 1) {
        chosen = await choose(name ?? fileName, files);
        if (chosen == null || chosen.Count == 0) throw new OperationCanceledException(Loc.L("Preklicano"));
        if (chosen.Count == files.Count) chosen = null; // everything = no selection needed
      }

      var resp = await Send(() => {
        // The multipart content is built inside the factory so a retry after re-login gets fresh
        // content.
        var form = new MultipartFormDataContent();
        var torrent = new ByteArrayContent(data);
        torrent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-bittorrent");
        form.Add(torrent, "torrents", fileName ?? "file.torrent");
        if (!string.IsNullOrWhiteSpace(destination)) form.Add(new StringContent(destination), "savepath");
        // leave them paused until any unchecked files are deselected
        if (chosen != null) {
          // Both flag names are sent, so either the paused or the stopped form is present.
          form.Add(new StringContent("true"), "paused");
          form.Add(new StringContent("true"), "stopped");
        }
        return new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/v2/torrents/add") { Content = form };
      });
      var t = resp.IsSuccessStatusCode ? (await Json.ReadText(resp)).Trim() : null;
      if (!resp.IsSuccessStatusCode || t.StartsWith("Fails", StringComparison.OrdinalIgnoreCase))
        throw new NasError(Loc.L("qBittorrent torrenta ni sprejel."), false);

      // Without a parsed hash, no follow-up runs and the torrent stays paused.
      if (chosen != null && hash != null) {
        // Indices not chosen, e.g. files 0, 1 and 2 with [0, 2] chosen gives "1".
        var skipped = files.Where(f => !chosen.Contains(f.Index)).Select(f => f.Index.ToString()).ToList();
        // wait until qBittorrent knows the new torrent's file list
        for (int i = 0; i < 10; i++) {
          var r = await Send(() => new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/v2/torrents/files?hash=" + hash));
          if (r.IsSuccessStatusCode) break;
          await System.Threading.Tasks.Task.Delay(400);
        }
        // A refused priority leaves the torrent paused with an error, not started with every file.
        var prio = skipped.Count == 0 ? null : await Post("/api/v2/torrents/filePrio", new System.Collections.Generic.Dictionary<string, string> {
            { "hash", hash }, { "id", string.Join("|", skipped) }, { "priority", "0" } });
        if (prio != null && !prio.IsSuccessStatusCode) throw new NasError("qBittorrent HTTP " + (int)prio.StatusCode, false);
        // The torrent is started only after the priorities were accepted.
        await PostAlt("/api/v2/torrents/start", "/api/v2/torrents/resume",
          new System.Collections.Generic.Dictionary<string, string> { { "hashes", hash } });
      }
    }

    public Task SetPaused(IEnumerable<string> ids, bool paused) {
      // All hashes go in one request, joined with '|'.
      var form = new Dictionary<string, string> { { "hashes", string.Join("|", ids) } };
      return paused ? PostAlt("/api/v2/torrents/stop", "/api/v2/torrents/pause", form)
        : PostAlt("/api/v2/torrents/start", "/api/v2/torrents/resume", form);
    }

    public async Task Delete(IEnumerable<string> ids) {
      var resp = await Post("/api/v2/torrents/delete", new Dictionary<string, string> {
        { "hashes", string.Join("|", ids) }, { "deleteFiles", "false" } });
      if (!resp.IsSuccessStatusCode) throw new NasError("qBittorrent HTTP " + (int)resp.StatusCode, false);
    }
  }
}
