/*
 * Wraps the NAS Download Station web API on top of the shared Call helper: it reads the task list,
 * transfer speeds and RSS feeds, pauses or resumes tasks, adds URL downloads and confirms the
 * files in a torrent. Each method sends one request, or a few in sequence, and maps the JSON
 * dictionaries into DlTask, RssSite, RssItem and TorrentFile objects. When a field is missing, the
 * code falls back to another field or a default value rather than failing. UploadMultipart builds
 * its own multipart body and sends it through the bulk or http client that the caller picks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NASBar
{
    public partial class DsmClient
    {
        public async Task<Downloads> GetDownloads()
        {
            Downloads res = new Downloads();
            // Only the first 200 tasks are requested, with detail and transfer data, which the
            // mapping below reads from the "additional" object.
            Dictionary<string, object> j = await Call("SYNO.DownloadStation.Task", "list",
                        1, new Dictionary<string, string> { { "additional", "detail,transfer" }, { "offset", "0" }, { "limit", "200" } }, true);
            object[] tasks = Json.GetArr(j, "tasks") ?? new object[0];
            foreach (object raw in tasks)
            {
                Dictionary<string, object> o = Json.Obj(raw); if (o == null) continue;
                Dictionary<string, object> add = Json.GetObj(o, "additional");
                Dictionary<string, object> tr = Json.GetObj(add, "transfer");
                res.Tasks.Add(new DlTask
                {
                    Id = Json.GetStr(o, "id") ?? Guid.NewGuid().ToString(),
                    Title = Json.GetStr(o, "title") ?? Loc.L("Brez imena"),
                    Status = Json.GetStr(o, "status") ?? "",
                    Size = Json.GetNum(o, "size"),
                    Downloaded = Json.GetNum(tr, "size_downloaded"),
                    Uploaded = Json.GetNum(tr, "size_uploaded"),
                    SpeedDown = Json.GetNum(tr, "speed_download"),
                    SpeedUp = Json.GetNum(tr, "speed_upload"),
                    Created = ParseTime(Json.Get(Json.GetObj(add, "detail"), "create_time")),
                    Destination = Json.GetStr(Json.GetObj(add, "detail"), "destination")
                });
            }
            // Tasks are sorted by SortRank, and tasks with the same rank are sorted by title using
            // the current culture, ignoring case.
            res.Tasks = res.Tasks.OrderBy(t => t.SortRank).ThenBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            // These sums of the per-task speeds are only a fallback. The statistics call below
            // replaces them when it returns the fields.
            res.Down = res.Tasks.Sum(t => t.SpeedDown);
            res.Up = res.Tasks.Sum(t => t.SpeedUp);
            try
            {
                // Any failure here is swallowed, so the task list is still returned and the summed
                // speeds are kept.
                Dictionary<string, object> st = await Call("SYNO.DownloadStation.Statistic", "getinfo", 1, null, true);
                res.Down = Json.GetNum(st, "speed_download", res.Down);
                res.Up = Json.GetNum(st, "speed_upload", res.Up);
            }
            catch { }
            return res;
        }

        /// <summary>
        /// True sends the "pause" method and false sends "resume", each for the one task id.
        /// </summary>
        public async Task SetPaused(bool paused, string taskId)
        {
            await Call("SYNO.DownloadStation.Task", paused ? "pause" : "resume",
                        1, new Dictionary<string, string> { { "id", taskId } }, true);
        }

        public async Task<List<RssSite>> RssSites()
        {
            // At most 50 sites are listed. The title falls back to the URL and then to "RSS".
            Dictionary<string, object> j = await Call("SYNO.DownloadStation.RSS.Site", "list",
                1, new Dictionary<string, string> { { "offset", "0" }, { "limit", "50" } }, true);
            List<RssSite> list = new List<RssSite>();
            foreach (object raw in Json.GetArr(j, "sites") ?? new object[0])
            {
                Dictionary<string, object> o = Json.Obj(raw); if (o == null) continue;
                list.Add(new RssSite
                {
                    Id = Json.Str(Json.Get(o, "id")),
                    Title = Json.GetStr(o, "title") ?? Json.GetStr(o, "url") ?? "RSS",
                    Url = Json.GetStr(o, "url"),
                    Updating = Json.GetBool(o, "is_updating"),
                    Updated = ParseTime(Json.Get(o, "last_update"))
                });
            }
            return list;
        }

        public async Task<List<RssItem>> RssItems(string siteId, int limit)
        {
            Dictionary<string, object> j = await Call("SYNO.DownloadStation.RSS.Feed", "list",
                1, new Dictionary<string, string> { { "id", siteId }, { "offset", "0" }, { "limit", limit.ToString() } }, true);
            List<RssItem> list = new List<RssItem>();
            // An item takes its URL from "url" or, if that is missing, from "link". Items with
            // neither are skipped, and the title falls back to the URL.
            foreach (object raw in Json.GetArr(j, "feeds") ?? new object[0])
            {
                Dictionary<string, object> o = Json.Obj(raw); if (o == null) continue;
                string url = Json.GetStr(o, "url") ?? Json.GetStr(o, "link");
                if (string.IsNullOrEmpty(url)) continue;
                list.Add(new RssItem { Title = Json.GetStr(o, "title") ?? url, Url = url, Size = Json.GetNum(o, "size"), Time = ParseTime(Json.Get(o, "time")) });
            }
            return list;
        }

        public async Task RssRefresh(string siteId)
        {
            await Call("SYNO.DownloadStation.RSS.Site", "refresh", 1, new Dictionary<string, string> { { "id", siteId } }, true);
        }

        // Prenos URL-ja (magnet ali http .torrent)
        public async Task AddUrl(string url, string destination)
        {
            Dictionary<string, string> p = new Dictionary<string, string> { { "uri", url } };
            // The destination parameter is left out entirely when it is null or empty.
            if (!string.IsNullOrEmpty(destination)) p["destination"] = destination;
            await Call("SYNO.DownloadStation.Task", "create", 1, p, true);
        }

        public async Task ConfirmTorrentFiles(string listId, string fileName, string destination, Func<string, List<TorrentFile>, Task<List<int>>> choose)
        {
            // Reads the file list that the server holds under listId. A file without an "index"
            // uses its position in the list, so the third entry would get 2.
            Dictionary<string, object> q = await Call("SYNO.DownloadStation2.Task.List", "get",
                99, new Dictionary<string, string> { { "list_id", listId } }, true);
            List<TorrentFile> files = new List<TorrentFile>();
            foreach (object raw in Json.GetArr(q, "files") ?? new object[0])
            {
                Dictionary<string, object> o = Json.Obj(raw); if (o == null) continue;
                files.Add(new TorrentFile { Index = (int)Json.GetNum(o, "index", files.Count), Name = Json.GetStr(o, "name") ?? Json.GetStr(o, "filename") ?? ("#" + files.Count), Size = Json.GetNum(o, "size") });
            }
            // By default every file is selected. The chooser is only asked when there is more than
            // one file.
            List<int> indexes = files.Select(f => f.Index).ToList();
            if (choose != null && files.Count > 1)
            {
                string title = Json.GetStr(q, "title") ?? Path.GetFileNameWithoutExtension(fileName ?? "torrent");
                indexes = await choose(title, files);
                // A null or empty selection from the chooser cancels the whole confirmation, and
                // no download request is sent.
                if (indexes == null || indexes.Count == 0) throw new OperationCanceledException(Loc.L("Preklicano"));
            }
            List<string> strIdx = indexes.Select(i => i.ToString()).ToList();
            // If the list had no files, the index list is empty and "0" is sent in its place.
            // Subfolder creation is always requested.
            await Call("SYNO.DownloadStation2.Task.List.Polling", "download",
                99, new Dictionary<string, string> { { "list_id", listId }, { "file_indexes", strIdx.Count == 0 ? "0" : string.Join(",", strIdx) }, { "destination", destination }, { "create_subfolder", "true" } }, true);
        }

        public async Task<Dictionary<string, object>> UploadMultipart(string url, string fileField, string fileName, string contentType, byte[] data, List<KeyValuePair<string, string>> fields, bool useBulk)
        {
            // The boundary includes a fresh GUID, which makes it unlikely to appear in the torrent
            // bytes.
            string boundary = "----NASBarBoundary" + Guid.NewGuid().ToString("N");
            MemoryStream ms = new MemoryStream();
            Action<string> wr = delegate (string t) { byte[] b = System.Text.Encoding.UTF8.GetBytes(t); ms.Write(b, 0, b.Length); };
            foreach (KeyValuePair<string, string> kv in fields)
                wr("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + kv.Key + "\"\r\n\r\n" + kv.Value + "\r\n");
            // Double quotes in the file name are replaced with apostrophes so they cannot end the
            // quoted filename value early. A null name becomes "file.torrent".
            wr("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + fileField + "\"; filename=\"" + (fileName ?? "file.torrent").Replace("\"", "'") + "\"\r\n");
            wr("Content-Type: " + contentType + "\r\n\r\n");
            // The file bytes are written raw between the part headers and the closing boundary
            // line.
            ms.Write(data, 0, data.Length);
            wr("\r\n--" + boundary + "--\r\n");

            HttpRequestMessage req = MakeRequest(HttpMethod.Post, url);
            ByteArrayContent content = new ByteArrayContent(ms.ToArray());
            // The header is added without validation so that the boundary parameter is kept
            // exactly as written in the body.
            content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + boundary);
            req.Content = content;
            HttpResponseMessage r = await (useBulk ? bulk : http).SendAsync(req);
            // The body is read before the status check, but it is only parsed when the status is
            // 200.
            string body = await Json.ReadText(r);
            if (r.StatusCode != HttpStatusCode.OK) throw new DsmError((int)r.StatusCode, Loc.L("DSM je vrnil HTTP ") + (int)r.StatusCode);
            Dictionary<string, object> d = Json.Obj(Json.Parse(body));
            // A body that does not parse to a JSON object raises DsmError with code -2.
            if (d == null) throw new DsmError(-2, Loc.L("Neveljaven odgovor pri nalaganju torrenta"));
            return d;
        }
    }
}
