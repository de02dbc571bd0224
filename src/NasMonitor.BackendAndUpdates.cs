/*
 * Builds and caches per-settings sessions for a non-Synology NAS backend and for a download
 * client, and checks for and fetches NASBar updates. Backend and Torrents each rebuild their
 * object only when a key taken from Settings changes, and ResetOther drops both and clears alert
 * tracking. AppUpdateCheck gathers latest.json candidates from the web address and, on Synology,
 * from the folders in UpdateFolders. It keeps the newest one above AppVersion, and Announce stores
 * it in State.Update. FetchUpdate then downloads that candidate's installer and returns it only if
 * its SHA-256 matches and it starts with an MZ header.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace NASBar
{
    public partial class NasMonitor
    {
        /// <summary>
        /// HashSet uses the default string comparer, so membership checks are case-sensitive
        /// against these lowercase kinds.
        /// </summary>
        static readonly HashSet<string> NotifyKinds = new HashSet<string> { "internet", "modem", "router", "mesh", "switch", "nas" };

        /// <summary>
        /// Each entry holds lowercase aliases (Item1), a display label (Item2), a port (Item3) and
        /// a path suffix (Item4, empty where none). Several apps share a port, for example 8080 and
        /// 3000, so the port alone does not identify an app.
        /// </summary>
        static readonly Tuple<string[], string, int, string>[] KnownApps =
        {
            Tuple.Create(new[] { "homeassistant", "home-assistant", "hass" }, "Home Assistant", 8123, string.Empty),
            Tuple.Create(new[] { "pihole", "pi-hole" }, "Pi-hole", 80, "/admin"),
            Tuple.Create(new[] { "adguard" }, "AdGuard Home", 3000, string.Empty),
            Tuple.Create(new[] { "plex" }, "Plex", 32400, "/web"),
            Tuple.Create(new[] { "jellyfin" }, "Jellyfin", 8096, string.Empty),
            Tuple.Create(new[] { "emby" }, "Emby", 8096, string.Empty),
            Tuple.Create(new[] { "audiobookshelf" }, "Audiobookshelf", 13378, string.Empty),
            Tuple.Create(new[] { "minimserver" }, "MinimServer", 9790, string.Empty),
            Tuple.Create(new[] { "sabnzbd" }, "SABnzbd", 8080, string.Empty),
            Tuple.Create(new[] { "domoticz" }, "Domoticz", 8084, string.Empty),
            Tuple.Create(new[] { "portainer" }, "Portainer", 9000, string.Empty),
            Tuple.Create(new[] { "nextcloud" }, "Nextcloud", 80, string.Empty),
            Tuple.Create(new[] { "vaultwarden", "bitwarden" }, "Vaultwarden", 80, string.Empty),
            Tuple.Create(new[] { "immich" }, "Immich", 2283, string.Empty),
            Tuple.Create(new[] { "paperless" }, "Paperless", 8000, string.Empty),
            Tuple.Create(new[] { "node-red", "nodered" }, "Node-RED", 1880, string.Empty),
            Tuple.Create(new[] { "grafana" }, "Grafana", 3000, string.Empty),
            Tuple.Create(new[] { "uptime-kuma", "uptimekuma" }, "Uptime Kuma", 3001, string.Empty),
            Tuple.Create(new[] { "qbittorrent" }, "qBittorrent", 8080, string.Empty),
            Tuple.Create(new[] { "transmission" }, "Transmission", 9091, string.Empty),
            Tuple.Create(new[] { "sonarr" }, "Sonarr", 8989, string.Empty),
            Tuple.Create(new[] { "radarr" }, "Radarr", 7878, string.Empty),
            Tuple.Create(new[] { "prowlarr" }, "Prowlarr", 9696, string.Empty),
            Tuple.Create(new[] { "overseerr", "jellyseerr" }, "Overseerr", 5055, string.Empty),
            Tuple.Create(new[] { "zigbee2mqtt" }, "Zigbee2MQTT", 8080, string.Empty),
            Tuple.Create(new[] { "esphome" }, "ESPHome", 6052, string.Empty),
            Tuple.Create(new[] { "frigate" }, "Frigate", 5000, string.Empty),
            Tuple.Create(new[] { "homebridge" }, "Homebridge", 8581, string.Empty),
        };

        #region Generic backend (non-Synology)

        /// Ko se spremeni NAS Kind, je generična seja osvežena.
        public INasBackend Backend
        {
            get
            {
                // On Synology there is no generic backend, so callers must handle null here.
                if (Settings.IsSynology) return null;
                // A Kind change swaps in a fresh backend. Only ResetOther logs the previous
                // session out.
                if (backend == null || backendKind != Settings.Kind) { backend = NasKinds.Create(Settings.Kind); backendKind = Settings.Kind; }
                return backend;
            }
        }

        #endregion

        #region Prenosi (Download Station ali odjemalec qBittorrent/Transmission)

        /// Po spremembi vsaj enega polja za povezavo se seja odjemalca osveži.
        public ITorrentClient Torrents
        {
            get
            {
                // Demo mode returns no client and leaves the cached key untouched.
                if (Settings.Demo) return null;
                // The key joins every field the client depends on, including the encrypted
                // passwords. A change to any one of them, such as Port going from 5001 to 5000,
                // gives a different key and a new client.
                var k = Settings.Kind + "|" + Settings.DlKind + "|" + Settings.DlUrl + "|" + Settings.DlUser + "|" + Settings.DlPasswordEnc
                      + "|" + Settings.LocalHost + "|" + Settings.Port + "|" + Settings.Https
                      + "|" + Settings.User + "|" + Settings.PasswordEnc;
                // The Create result is cached even when null, so it is not retried until some
                // field in the key changes. HasDownloads relies on that null.
                if (k != torrentsKey) { torrents = TorrentClients.Create(Settings); torrentsKey = k; }
                return torrents;
            }
        }
        /// Ali naprava ima sploh vir prenosov (vgrajena DS ali odjemalec). Če ne: NIČ o njih.
        public bool HasDownloads { get { return Settings.IsSynology || Torrents != null; } }

        /// Kakšen sistem je na NAS-u.
        public string SystemName { get { return NasKinds.WebUi(Settings.Kind); } }

        /// Spletni vmesnik prenosov: qBittorrent in Transmission na svojih vratih,
        /// sicer Download Station v DSM ali spletni vmesnik NAS-a.
        public string DownloadsWebUrl
        {
            get
            {
                // The number passed to DlBase is the client's usual web port: 8080 for qBittorrent
                // and 9091 for Transmission.
                if (Settings.DlKind == "qbittorrent") return TorrentClients.DlBase(Settings, 8080) + "/";
                if (Settings.DlKind == "transmission") return TorrentClients.DlBase(Settings, 9091) + "/transmission/web/";
                var u = OpenUrl;
                if (string.IsNullOrEmpty(u)) return null;
                return Settings.IsSynology ? u.TrimEnd('/') + "/?launchApp=SYNO.SDS.DownloadStation.Application" : u;
            }
        }
        /// Ime programa, ki teče na povezavi – da se vidi, kaj se kaže.
        public string DownloadsName { get { return Torrents != null ? Torrents.Name : (Settings.IsSynology ? "Download Station" : Loc.L("Prenosi")); } }

        /// Ponastavi sejo generičnega NAS-a in odjemalca prenosov.
        void ResetOther()
        {
            // The old backend is captured before the fields are cleared, so Logout runs on that
            // instance in the background without delaying the reset.
            var old = backend;
            backend = null; backendKind = null;
            torrents = null; torrentsKey = null;
            if (old != null) Task.Run(() => old.Logout());
            // With MinValue, any elapsed-time comparison against this timestamp treats the extras
            // as due at once.
            lastOtherExtras = DateTime.MinValue;
            // Alerts seen under the previous connection are forgotten, and the initialized flag is
            // lowered with them.
            seenAlerts.Clear();
            alertsInitialized = false;
        }

        /// Naslov generičnega NAS-a: lokalni, sicer oddaljeni iz nastavitve "remote".
        string OtherBase(out bool remote)
        {
            // LocalBase wins whenever set, and the result is then not remote. With neither
            // LocalBase nor Remote, the result is null.
            remote = false;
            if (Settings.LocalBase != null) return Settings.LocalBase;
            var r = (Settings.Remote ?? string.Empty).Trim();
            if (r.Length == 0) return null;
            remote = true;
            return (r.Contains("://") ? r : "https://" + r).TrimEnd('/');
        }
        /// Rezervna vrata za generični NAS, če vrata niso podana ali so DSM-ova: 445.
        int GenericProbePort() { return Settings.Port > 0 && Settings.Port != 5001 && Settings.Port != 5000 ? Settings.Port : 445; }

        #endregion

        #region Preverjanje posodobitve NASBar

        /// <summary>
        /// Taken from the assembly's version attribute, so all four parts, including revision, are
        /// present.
        /// </summary>
        public static Version AppVersion { get { return typeof(NasMonitor).Assembly.GetName().Version; } }

        /// Mape na NAS-u, kjer se išče posodobitev: nastavljena mapa, sicer /home/NASBar
        /// in mapa NASBar v vrhnji mapi ciljev prenosov.
        public List<string> UpdateFolders()
        {
            var f = new List<string>();
            var set = (Settings.UpdateFolder ?? string.Empty).Trim().TrimEnd('/');
            // An explicit folder replaces every default and is made absolute. For example,
            // "NASBar/" becomes "/NASBar".
            if (set.Length > 0) { f.Add(set.StartsWith("/") ? set : "/" + set); return f; }
            f.Add("/home/NASBar");
            foreach (var d in new[] { Settings.DownloadDestination, State.Limits != null ? State.Limits.DefaultDestination : null })
            {
                // Only the first path segment counts. For example, "video/downloads" yields
                // "video", which becomes "/video/NASBar".
                var top = (d ?? string.Empty).Trim().Trim('/').Split('/')[0];
                // When both destinations share a top folder, the Contains check keeps it from
                // being listed twice.
                if (top.Length > 0 && !f.Contains("/" + top + "/NASBar")) f.Add("/" + top + "/NASBar");
            }
            return f;
        }
        static bool IsNewer(string ver)
        {
            Version v;
            if (ver == null || !Version.TryParse(ver, out v)) return false;
            var a = AppVersion;
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build)) > new Version(a.Major, a.Minor, Math.Max(0, a.Build));
        }
        void Announce(AppUpdate u)
        {
            State.Update = u;
            // State.Update is set whether or not a notification goes out. The notice is gated by
            // the key "app:" plus the version, so the gate applies per version.
            if (Settings.NotifyUpdates && Settings.FirstNotice("app:" + u.Version))
                Send(Loc.L("Na voljo je NASBar ") + u.Version, (string.IsNullOrEmpty(u.Notes) ? string.Empty : u.Notes + " ") + Loc.L("Klikni za posodobitev."), "update");
        }

        /// Preveri, ali je na voljo nova različica: latest.json na spletnem naslovu
        /// (Product.UpdateUrl) in v mapah UpdateFolders() na NAS-u.
        async Task AppUpdateCheck(bool manual)
        {
            var found = new List<AppUpdate>();
            // Failures of the web check are logged only for a manual check and never stop the NAS
            // folder check below.
            if (Product.SafeUrl(Product.UpdateUrl))
                try
                {
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                    {
                        var u = ParseUpdate(await http.GetStringAsync(Product.UpdateUrl));
                        // Namestitveni program leži poleg latest.json, če ta ne navede svojega naslova.
                        if (u != null && string.IsNullOrEmpty(u.Url) && !string.IsNullOrEmpty(u.File)) u.Url = new Uri(new Uri(Product.UpdateUrl), u.File).ToString();
                        // Web candidates are added before NAS ones, which matters for ties below.
                        if (u != null) found.Add(u);
                    }
                }
                catch (Exception e) { if (manual) Log.Write(Loc.L("Posodobitev ") + Product.UpdateUrl + ": " + Root(e).Message); }
            // Mapa na NAS-u deluje doma in zdoma (prek iste povezave kot ostalo).
            if (Settings.IsSynology && State.IsOnline && !State.AuthBlocked && !State.NeedsOtp)
                foreach (var dir in UpdateFolders())
                    try
                    {
                        // Each folder is tried in turn, and a failing folder is skipped silently.
                        var data = await Client.DownloadBytes(dir + "/latest.json");
                        var u = data != null ? ParseUpdate(System.Text.Encoding.UTF8.GetString(data)) : null;
                        // Url is cleared so that FetchUpdate reads this candidate through Client
                        // from Folder instead of the web.
                        if (u != null) { u.Folder = dir; u.Url = null; found.Add(u); }
                    }
                    catch { }
            // Version.Parse cannot throw here because IsNewer already parsed every kept version.
            // The sort is stable, so among equal versions the first one found wins.
            var best = found.Where(x => IsNewer(x.Version)).OrderByDescending(x => Version.Parse(x.Version)).FirstOrDefault();
            // When there is no newer candidate, State.Update is cleared, which drops any earlier
            // announcement.
            if (best != null) Announce(best);
            else State.Update = null;
        }

        static AppUpdate ParseUpdate(string text)
        {
            var d = Json.Obj(Json.Parse(text));
            // Text without a version string yields null. The other fields may still be null in a
            // returned object.
            if (d == null || string.IsNullOrEmpty(Json.GetStr(d, "version"))) return null;
            return new AppUpdate { Version = Json.GetStr(d, "version"), File = Json.GetStr(d, "file"), Notes = Json.GetStr(d, "notes"), Url = Json.GetStr(d, "url"), Sha256 = Json.GetStr(d, "sha256") };
        }

        /// Prenese namestitveni program s spletnega naslova ali iz mape na NAS-u; zavrne datoteko,
        /// katere SHA-256 se ne ujema, in datoteko, ki ni program za Windows.
        public async Task<byte[]> FetchUpdate(AppUpdate u)
        {
            // Without a file name, the default is built from the version. For example, 1.4 gives
            // "NASBar-Setup-1.4.exe".
            string f = string.IsNullOrEmpty(u.File) ? "NASBar-Setup-" + u.Version + ".exe" : u.File;
            byte[] data;
            // A NAS folder takes priority over any URL.
            if (!string.IsNullOrEmpty(u.Folder)) data = await Client.DownloadBytes(u.Folder.TrimEnd('/') + "/" + f);
            else
            {
                // An unsafe URL is rejected with the same message as a bad installer.
                if (!Product.SafeUrl(u.Url)) throw new Exception(Loc.L("Datoteka ") + f + Loc.L(" ni veljaven namestitveni program"));
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) }) data = await http.GetByteArrayAsync(u.Url);
            }
            // A null download becomes an empty array, so it reaches the hash check rather than
            // throwing on null.
            data = data ?? new byte[0];
            string sum;
            // The hash is uppercase hex with the dashes removed, 64 characters, and is compared
            // ignoring case. An empty or missing Sha256 therefore never matches.
            using (var sha = System.Security.Cryptography.SHA256.Create()) sum = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            // Brez kontrolne vsote v latest.json se program ne namesti.
            if (!sum.Equals((u.Sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                throw new Exception(Loc.L("Kontrolna vsota prenesenega programa se ne ujema – posodobitev je ustavljena"));
            // The MZ check runs after the hash check and also requires at least 64 bytes, the size
            // of the DOS header.
            if (data.Length < 64 || data[0] != (byte)'M' || data[1] != (byte)'Z')
                throw new Exception(Loc.L("Datoteka ") + f + Loc.L(" ni veljaven namestitveni program"));
            return data;
        }
        #endregion
    }
}
