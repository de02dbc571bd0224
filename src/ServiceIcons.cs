using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Reflection;
using System.Media;
using System.Threading;

namespace NASBar
{
    /// <summary>
    /// Real per-service icons, resolved the way app launchers do it: download a site's own
    /// favicon / apple-touch-icon over HTTP, cache it, and draw that instead of a letter tile.
    /// System services with no web icon still get recognisable artwork (SMB -> the Explorer
    /// folder), so no placeholder boxes.
    /// </summary>
    public static class ServiceIcons
    {
        /// <summary>Raised from a background thread when a downloaded icon has landed.</summary>
        public static event System.Action Loaded;

        private static Image explorer;
        private static Image pihole;
        private static bool explorerTried;
        private static bool piholeTried;

        private static readonly Dictionary<string, Image> mem = new Dictionary<string, Image>();
        private static readonly HashSet<string> inFlight = new HashSet<string>();
        private static readonly Dictionary<string, DateTime> failed = new Dictionary<string, DateTime>();
        private static readonly object gate = new object();
        private static readonly Dictionary<string, Image> userCache = new Dictionary<string, Image>();

        private static string CacheDir {
            get {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NASBar", "icons");
                // The directory is created on every access, so callers can write to it without
                // checking first.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string UserDir { get { return System.IO.Path.Combine(Settings.Dir, "icons"); } }

        private static string Slug(string name) {
            // For example, "Pi-hole 5" becomes "pihole5". The same slug is used for the file names
            // in UserDir.
            return new string((name ?? string.Empty).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        public static System.Drawing.Image For(ServiceItem svc, string host) {
            // file shares have no web page of their own
            if (svc.Kind == "smb" || svc.Port == 445) return Explorer();

            // A user-supplied icon wins over both the built-in Pi-hole art and any downloaded
            // icon.
            Image user = UserIcon(svc.Name);
            if (user != null) return user;

            if (Slug(svc.Name).Contains("pihole")) {
                Image ph = Pihole();
                if (ph != null) return ph;
            }

            if (string.IsNullOrWhiteSpace(host)) return null;

            string url = (svc.Https ? "https" : "http") + "://" + host.Trim() + ":" + svc.Port + (svc.Path ?? string.Empty);
            // The key covers scheme, host, port and path, so the same service on another host or
            // path is cached separately. The first 12 hash bytes give a 24-character hex file
            // name.
            string key = Hash(url);
            lock (gate) {
                Image img;
                if (mem.TryGetValue(key, out img)) return img;
                img = FromDisk(key);
                if (img != null) { mem[key] = img; return img; }
                // don't hammer a service that just failed
                DateTime when;
                // A failed fetch blocks retries for 10 minutes. After that the next call starts a
                // fresh download.
                if (failed.TryGetValue(key, out when) && (DateTime.UtcNow - when).TotalMinutes < 10) return null;
                // Add returns false while a fetch for this key is already running, so concurrent
                // callers get null instead of starting a duplicate download.
                if (!inFlight.Add(key)) return null;
            }

            Task.Run(async () => {
                Image got = null;
                try { got = await Fetch(new Uri(url)); } catch { }
                lock (gate) {
                    inFlight.Remove(key);
                    // The image stored in memory is the same instance written to the disk cache.
                    // Save errors are swallowed, so the icon still shows for this session.
                    if (got != null) { mem[key] = got; Save(got, key); }
                    else failed[key] = DateTime.UtcNow;
                }
                if (got != null) {
                    // The handler is copied first so an unsubscribe between the check and the call
                    // cannot leave it null. It runs on a thread-pool thread, so subscribers must
                    // marshal to the UI thread themselves.
                    var handler = Loaded;
                    if (handler != null) handler();
                }
            });
            // The first request for an icon always returns null here. The caller redraws on Loaded
            // and calls again, and the memory cache answers then.
            return null;
        }

        private static Image Explorer() {
            // The flag is set before the attempt, so a failed extraction is not retried and later
            // calls keep returning null.
            if (!explorerTried) {
                explorerTried = true;
                try {
                    string exe = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                    if (File.Exists(exe)) {
                        using (Icon ico = Icon.ExtractAssociatedIcon(exe))
                            explorer = ico.ToBitmap();
                    }
                } catch { }
            }
            return explorer;
        }

        private static Image Pihole() {
            if (!piholeTried) {
                piholeTried = true;
                try {
                    using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("pihole.png")) {
                        // The Bitmap copy keeps the image valid after the resource stream is
                        // disposed.
                        if (s != null) pihole = new Bitmap(Image.FromStream(s));
                    }
                } catch { }
            }
            return pihole;
        }

        // Icons the user dropped into UserDir, named after the service (png, jpg or ico).
        private static Image UserIcon(string name) {
            string slug = Slug(name);
            // A name with no letters or digits, such as "--", gives an empty slug and gets no user
            // icon.
            if (slug.Length == 0) return null;
            Image img;
            lock (gate) {
                if (userCache.TryGetValue(slug, out img)) return img;
            }
            img = null;
            foreach (string ext in new[] { ".png", ".jpg", ".ico" }) {
                string file = System.IO.Path.Combine(UserDir, slug + ext);
                if (!File.Exists(file)) continue;
                // A file that fails to decode leaves img null, and the next extension is tried.
                try { img = Decode(File.ReadAllBytes(file)); } catch { }
                if (img != null) break;
            }
            lock (gate) {
                // Misses are cached as null too, so a file added later is not picked up until the
                // process restarts.
                userCache[slug] = img;
            }
            return img;
        }

        // ---------------- HTTP fetching ----------------

        // Fallback when the page declares no <link rel="icon">.
        private static readonly string[] Candidates = {
            "/apple-touch-icon.png", "/apple-touch-icon-180x180.png", "/static/icons/favicon-192x192.png",
            "/favicon-196x196.png", "/favicon-192x192.png", "/favicon-96x96.png", "/favicon.png", "/favicon.ico"
        };

        private static HttpClient NewHttp() {
            var h = new HttpClientHandler { AllowAutoRedirect = true, UseProxy = false };
            h.ServerCertificateCustomValidationCallback = (m, cert, ch, e) => true;
            // The 5-second timeout applies to each request. One Fetch can issue the page request,
            // one per declared link, and up to 8 candidates per base.
            var c = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(5) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("NASBar-Windows/1.3");
            return c;
        }

        private static async Task<Image> Fetch(Uri baseUrl) {
            using var http = NewHttp();
            // what the page itself says its icon is
            Image fromHtml = await FromHtml(http, baseUrl);
            if (fromHtml != null) return fromHtml;

            var bases = new List<Uri> { baseUrl };
            // the service path itself often fails (a login page instead), but the
            // app is usually served at its own root
            if (!"/".Equals(baseUrl.AbsolutePath)) bases.Add(new Uri(baseUrl.GetLeftPart(UriPartial.Authority)));
            foreach (var b in bases)
                foreach (var path in Candidates) {
                    Image img = await Get(http, new Uri(b, path));
                    if (img != null) return img;
                }
            return null;
        }

        private static async Task<Image> FromHtml(HttpClient http, Uri page) {
            string html;
            HttpResponseMessage r = null;
            try { r = await http.GetAsync(page); html = r.IsSuccessStatusCode ? await r.Content.ReadAsStringAsync() : null; }
            catch { html = null; }
            finally { if (r != null) r.Dispose(); }
            if (string.IsNullOrEmpty(html)) return null;

            // each link tag is matched whole and cannot span past its own '>',
            // so matches cannot run away on a malformed page
            var links = IconLinks(html);
            // apple-touch-icons are high-resolution artwork kept specifically for installed
            // icons, whereas a declared favicon is routinely tiny, so IconLinks puts them first
            foreach (string href in links) {
                Uri u;
                // A relative href resolves against the page URL. Absolute and protocol-relative
                // hrefs are used as they stand.
                if (!Uri.TryCreate(page, href, out u)) continue;
                Image img = await Get(http, u);
                if (img != null) return img;
            }
            return null;
        }

        // Declared icon links, best first: the artwork meant for home screens and launchers,
        // then anything labelled as an icon. SVGs are skipped since they cannot be decoded.
        public static List<string> IconLinks(string html) {
            var apple = new List<string>(); var plain = new List<string>();
            // "[^>]*" keeps each match inside one tag. A tag qualifies if "icon" appears anywhere
            // in it, including rel="shortcut icon".
            foreach (Match tag in Regex.Matches(html ?? string.Empty, "<link[^>]*>",
                     RegexOptions.IgnoreCase)) {
                string t = tag.Value, lower = t.ToLowerInvariant();
                if (!lower.Contains("icon")) continue;
                // The href value can be in double quotes (group 1), single quotes (group 2) or
                // unquoted (group 3). Only one group succeeds.
                Match hm = Regex.Match(t, "href\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))",
                    RegexOptions.IgnoreCase);
                if (!hm.Success) continue;
                string href = hm.Groups[1].Success ? hm.Groups[1].Value
                            : hm.Groups[2].Success ? hm.Groups[2].Value : hm.Groups[3].Value;
                if (href.Length == 0) continue;
                // This is a substring test, so ".svg" inside a query string also drops the link.
                if (href.ToLowerInvariant().Contains(".svg")) continue;
                (lower.Contains("apple-touch-icon") ? apple : plain).Add(href);
            }
            // Apple touch icons come first, then the others. Each group keeps the order it had in
            // the document.
            return apple.Concat(plain).ToList();
        }

        private static async Task<Image> Get(HttpClient http, Uri u) {
            try {
                HttpResponseMessage r;
                using (r = await http.GetAsync(u)) {
                    if (!r.IsSuccessStatusCode) return null;
                    byte[] data = await r.Content.ReadAsByteArrayAsync();
                    return Decode(data);
                }
            } catch { return null; }
        }

        public static Image Decode(byte[] data) {
            try {
                using (var ms = new MemoryStream(data)) {
                    // ICO: take the biggest frame, not the first
                    if (data.Length > 4 && data[0] == 0 && data[1] == 0 && data[2] == 1 && data[3] == 0) {
                        // Asking for 256x256 makes Icon choose the frame nearest that size instead
                        // of the first frame.
                        using (var ico = new Icon(ms, new Size(256, 256)))
                            return ico.ToBitmap();
                    }
                    using (var img = Image.FromStream(ms))
                        return new Bitmap(img);      // detach from the stream
                }
            } catch { return null; }
        }

        // ---------------- disk cache ----------------

        private static string Hash(string s) {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(s)).Take(12).Select(b => b.ToString("x2")));
        }

        private static Image FromDisk(string key) {
            try {
                string file = System.IO.Path.Combine(CacheDir, key + ".png");
                // cached icons go stale after two weeks
                if (!File.Exists(file) || (DateTime.Now - File.GetLastWriteTime(file)).TotalDays > 14) return null;
                return Decode(File.ReadAllBytes(file));
            } catch { return null; }
        }

        private static void Save(Image img, string key) {
            try { img.Save(System.IO.Path.Combine(CacheDir, key + ".png"), System.Drawing.Imaging.ImageFormat.Png); }
            catch { }
        }
    }
}
