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
        static readonly HashSet<string> NotifyKinds = new HashSet<string> { "internet", "modem", "router", "mesh", "switch", "nas" };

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
                if (Settings.IsSynology) return null;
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
                var k = Settings.Kind + "|" + Settings.DlKind + "|" + Settings.DlUrl + "|" + Settings.DlUser + "|" + Settings.DlPasswordEnc
                      + "|" + Settings.LocalHost + "|" + Settings.Port + "|" + Settings.Https
                      + "|" + Settings.User + "|" + Settings.PasswordEnc;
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
            var old = backend;
            backend = null; backendKind = null;
            torrents = null; torrentsKey = null;
            if (old != null) Task.Run(() => old.Logout());
            lastOtherExtras = DateTime.MinValue;
            seenAlerts.Clear();
            alertsInitialized = false;
        }

        /// Naslov generičnega NAS-a: lokalni, sicer oddaljeni iz nastavitve "remote".
        string OtherBase(out bool remote)
        {
            remote = false;
            if (Settings.LocalBase != null) return Settings.LocalBase;
            var r = (Settings.Remote ?? string.Empty).Trim();
            if (r.Length == 0) return null;
            remote = true;
            return (r.Contains("://") ? r : "https://" + r).TrimEnd('/');
        }
        /// Rezervna vrata za generični NAS, če vrata niso podana ali so DSM-ova: 445.
        int GenericProbePort() { return Settings.Port > 0 && Settings.Port != 5001 && Settings.Port != 5000 ? Settings.Port : 445; }

        /// Generična platforma: naprava, rezervni CPU, pomnilnik, temperatura, zasedenost
        /// in prenosi. Brez DSM RPC, SurveillanceStation ali DownloadStation metod.
        async Task RefreshOther(bool includeSlow, int gen)
        {
            bool remote;
            var url = OtherBase(out remote);
            if (url == null || string.IsNullOrWhiteSpace(Settings.User))
            {
                State.Data.IsLoading = false; State.Data.LastError = Loc.L("V nastavitvah manjka oddaljen naslov ali uporabniško ime.");
                State.Data.LastUpdate = DateTime.MinValue; State.File.IsLoading = false; Fire();
                return;
            }
            if (remote && Settings.LocalHost.Length > 0)
            {
                if (gen != configGen) return;
                if (await IsReachable(Settings.LocalHost, Settings.LocalPortValue, 900))
                    url = Settings.LocalBase;
            }

            var data = new DataInfo();
            data.Settings = new NasSettings { Kind = Settings.Kind, Host = Settings.LocalHost, Port = Settings.Port > 0 ? Settings.Port : GenericProbePort(), Name = Settings.DisplayOrDefault, Proto = Settings.Https ? "https" : "http" };
            data.Endpoint = url;
            try
            {
                var t0 = DateTime.UtcNow;
                var info = await Backend.GetInfo(url, Settings.User, Settings.Pin);
                data.PingMs = (int)((DateTime.UtcNow - t0).TotalMilliseconds + 0.5);
                var util = await Backend.GetUtilization(url, Settings.User, Settings.Pin);
                var storage = await Backend.GetStorage(url, Settings.User, Settings.Pin);
                if (gen != configGen) return;
                var h = info.Health;
                data.Model = info.Model;
                data.DsmVersion = info.DsmVersion;
                data.Security = info.Security;
                data.BackgroundTask = info.BackgroundTask;
                data.Uptime = info.Uptime;
                data.Vendor = string.IsNullOrEmpty(h.Vendor) ? Loc.L("Izvorni NAS") : h.Vendor;
                data.Health = string.IsNullOrEmpty(h.Status) ? Loc.L("Pripravljen") : h.Status;
                data.SystemCpu = util.SystemCpu;
                data.UserCpu = util.UserCpu;
                data.Cpu1 = h.CpuLoad;
                data.MemoryPercent = AppState.ClampPercent(h.MemoryPercent);
                if (h.MemoryTotalKb > 0) data.RamDetail = Loc.F("{0} za striženje od {1}", Human(h.MemoryAvailableKb * 1024.0), Human(h.MemoryTotalKb * 1024.0));
                data.Temperature = (double)h.TemperatureC;
                data.ThermalDetail = h.Temperature > 0 ? (Settings.TempFahrenheit ? TempF(h.Temperature) : h.Temperature + "°C") : Loc.L("ni podatka");
                if (!RaidStatus.IsEmpty(h.Controller))
                {
                    data.ControllerDetail = h.Controller.Status + (h.Controller.SmartOk ? string.Empty : ", SMART nujno preveri");
                    foreach (var c in h.Controller.Caches)
                    {
                        var name = string.IsNullOrEmpty(c.Label) ? Loc.L("Predpomnilnik") : c.Label;
                        data.ControllerDetail += Environment.NewLine + name + ": " + c.Status + " / " + c.BatteryStatus + (c.ChargePercent >= 0 ? ", " + c.ChargePercent + "%" : string.Empty) + (c.SpareOn ? ", SPARE " + c.SpareState : string.Empty);
                        if (c.BatteryOk == false || c.Status == "fail" || c.State == "critical"
                            || (c.BatteryStatus.Length > 0 && !c.BatteryStatus.Equals("Healthy", StringComparison.OrdinalIgnoreCase)))
                        {
                            data.IsHealthWarning = true;
                            data.HealthWarning = data.Vendor + " " + name + ": " + c.Status + " / " + c.BatteryStatus;
                        }
                    }
                }
                long total = 0, used = 0;
                foreach (var v in storage.Volumes)
                {
                    if (v.Percent >= 0) data.Volumes.Add(new VolumeInfo { Path = v.Path, Status = v.Status, Percent = v.Percent, Used = v.UsedString, Total = v.TotalString });
                    if (v.UsedBytes > 0 && v.TotalBytes > 0 && v.TotalBytes < (long)4e13) { used += v.UsedBytes; total += v.TotalBytes; }
                }
                foreach (var d in storage.Disks)
                {
                    var ok = d.Status == "normal" && d.SmartOk != false;
                    data.Disks.Add(new DiskInfo
                    {
                        Name = d.Name,
                        Status = (ok ? "✓" : "⚠") + " " + d.Status + (d.SmartOk == false ? " / SMART" : string.Empty) + (d.TemperatureC > 0 ? " / " + d.TemperatureC + "°C" : string.Empty),
                        Used = d.TotalString
                    });
                    if (!ok) { data.IsHealthWarning = true; data.HealthWarning = d.Name + ": " + d.Status + (d.SmartOk == false ? " / SMART" : string.Empty); }
                    if (Settings.DiskTempThreshold > 0 && d.TemperatureC > Settings.DiskTempThreshold)
                    {
                        data.IsHealthWarning = true;
                        if (string.IsNullOrEmpty(data.HealthWarning)) data.HealthWarning = d.Name + " je vroč: " + d.TemperatureC + " °C";
                        Notify(data.Vendor, WebUtility.HtmlEncode(d.Name + " ima " + d.TemperatureC + " °C"), "diskTemp", 1800);
                    }
                }
                if (total > 0) data.StoragePercent = AppState.Pct(used, total);

                var needExtras = data.StoragePercent < 0 && (data.Disks.Count == 0 || data.Volumes.Count == 0);
                var tasks = new List<Task> { OtherExtras(false) };
                if (Torrents != null) tasks.Add(TorrentRefresh());
                if (includeSlow) tasks.Add(Backend.ProbeExtras(url, Settings.User, Settings.Pin, data));
                else if (needExtras) tasks.Add(Backend.ProbeExtras(url, Settings.User, Settings.Pin, data));
                await Task.WhenAll(tasks);
                if (Settings.StorLimitGb > 0 && data.Volumes.Count == 0 && total > 0)
                {
                    foreach (var v in Pools.Build("", total, used, null, Settings.StorLimitGb))
                        data.Volumes.Add(new VolumeInfo { Path = v.Name, Status = v.Status, Percent = v.Percent, Used = v.Used, Total = v.Total, Bytes = v.TotalBytes, RealTotal = v.RealTotal, RealUsed = v.RealUsed });
                }
                LinkDisksToVolumes(data);
                if (gen != configGen) return;
                State.Data = data;
                var failure = HealthWarning(data);
                if (!string.IsNullOrEmpty(failure))
                {
                    data.IsHealthWarning = true;
                    data.HealthWarning = failure;
                }
                if (data.IsHealthWarning)
                    Notify(data.Vendor, WebUtility.HtmlEncode(data.HealthWarning), "health");
                bad = 0;
            }
            catch (Exception e)
            {
                if (gen != configGen) return;
                data.LastError = Loc.L("NAS ni dosegljiv: ") + Root(e).Message;
                data.LastUpdate = DateTime.UtcNow.AddMinutes(7);
                State.Data = data;
                bad += 1;
                if (bad == 3) Notify(data.Vendor, WebUtility.HtmlEncode(Loc.L("NAS ni več dosegljiv po treh zaporednih posodobitvah. Obvestilo se bo ponovilo po odmrzovanju.")), "down");
            }
            State.File.IsLoading = false; Fire();
        }


        /// Omrežje in varnost za vsako platformo
        /// + spremljanje odjemalca prenosov na ne-Synology.
        async Task OtherExtras(bool force)
        {
            if (!force && (DateTime.UtcNow - lastOtherExtras).TotalSeconds < 30) return;
            lastOtherExtras = DateTime.UtcNow;
            await LinkExtras();
            if (Settings.IsSynology) return;                   // vse spodaj je le za generični NAS
            try
            {
                var b = Backend; if (b == null) return;
                var net = await b.GetNetwork(State.Data.Endpoint, Settings.User, Settings.Pin);
                var sec = await b.GetSecurity(State.Data.Endpoint, Settings.User, Settings.Pin);
                State.Data.NetRxBytesPerSec = net.RxBytesPerSec; State.Data.NetTxBytesPerSec = net.TxBytesPerSec;
                State.Data.NetRxConnection = net.RxConnection; State.Data.NetTxConnection = net.TxConnection;
                State.Data.Attacks24h = sec.AttackCount; State.Data.NetworkProtection = sec.NetworkScore;
                State.Data.BlockedIps = sec.Blocked ?? new List<string>();
                State.Data.AlarmState = sec.Alarm;
                var prevStatus = State.Data.Status; var prevRx = State.Data.RxText; var prevTx = State.Data.TxText; var prevSec = State.Data.AttackInfo;
                State.Data.Status = net.Connected || net.RxKBps > 0 || net.TxKBps > 0 ? Loc.L("Povezano") : Loc.L("Ni povezave");
                State.Data.RxText = Kb(net.RxKBps); State.Data.TxText = Kb(net.TxKBps); State.Data.Ssid = net.Ssid ?? string.Empty;
                if (Settings.HistoryStor && State.Data.StoragePercent >= 0)
                {
                    StorHistory.Add(new StorSample { T = DateTime.UtcNow, Busy = State.Data.StoragePercent });
                    StorHistory.Save();
                }
                State.Data.AttackInfo = AttackInfo();
                if (prevStatus != State.Data.Status || prevRx != State.Data.RxText || prevTx != State.Data.TxText || prevSec != State.Data.AttackInfo)
                    Fire(AppState.RevSystem);

                // Generični dogodki varnostnega središča in odjemalec prenosov.
                var log = await b.GetSecurityLog(State.Data.Endpoint, Settings.User, Settings.Pin);
                if (!alertsInitialized) { seenAlerts.UnionWith(log.Identifiers()); alertsInitialized = true; }
                else
                {
                    var fresh = log.New(seenAlerts);
                    foreach (var ev in fresh.Take(4)) Notify(Loc.L("NAS obvestilo"), WebUtility.HtmlEncode(ev.Text), "ev");
                    while (seenAlerts.Count > 700) seenAlerts.Remove(seenAlerts.First());
                }
                var ts = Torrents;
                if (ts != null && ts.Downloads != null)
                {
                    foreach (var t in ts.Downloads)
                    {
                        if (t.Status != "error") continue;
                        var key = "torr:" + t.Id;
                        if (!Settings.FirstNotice(key)) continue;
                        Notify(Loc.L("Prenos odpovedal"), WebUtility.HtmlEncode(t.Name), "torr");
                        Settings.MarkNotice(key);
                    }
                }
            }
            catch { }
        }

        #endregion

        #region Preverjanje posodobitve NASBar

        public static Version AppVersion { get { return typeof(NasMonitor).Assembly.GetName().Version; } }

        /// Mape na NAS-u, kjer se išče posodobitev: nastavljena mapa, sicer /home/NASBar
        /// in mapa NASBar v vrhnji mapi ciljev prenosov.
        public List<string> UpdateFolders()
        {
            var f = new List<string>();
            var set = (Settings.UpdateFolder ?? string.Empty).Trim().TrimEnd('/');
            if (set.Length > 0) { f.Add(set.StartsWith("/") ? set : "/" + set); return f; }
            f.Add("/home/NASBar");
            foreach (var d in new[] { Settings.DownloadDestination, State.Limits != null ? State.Limits.DefaultDestination : null })
            {
                var top = (d ?? string.Empty).Trim().Trim('/').Split('/')[0];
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
            if (Settings.NotifyUpdates && Settings.FirstNotice("app:" + u.Version))
                Send(Loc.L("Na voljo je NASBar ") + u.Version, (string.IsNullOrEmpty(u.Notes) ? string.Empty : u.Notes + " ") + Loc.L("Klikni za posodobitev."), "update");
        }

        /// Ostane tih na MSI inačici: posodobitev tam nudi msiexec.
        async Task<bool> WebUpdateCheck()
        {
            try
            {
                if (Installer.MsiCode() != null) return true;
                byte[] dta = null; string dummy = null;
                foreach (var dir in UpdateFolders())
                    if (await Dsm.ReadIni(State.Data.Endpoint, Settings.User, Settings.Pin, "Web Station", dir.TrimEnd('/') + "/NASBar.dta", 0, dummy)) { dta = Dsm.LastFile; break; }
                if (dta == null || dta.Length == 0) return true;
                var u = AppUpdate.FromText(System.Text.Encoding.UTF8.GetString(dta));
                if (!IsNewer(u.Version)) return true;
                Announce(u); Fire();
                return true;
            }
            catch { return false; }
        }

        /// Preveri, ali je na voljo nova različica.
        async Task AppUpdateCheck(bool force)
        {
            if (!force && (Settings.IsSynology || (Settings.UpdateUrl ?? string.Empty).Length == 0
                && !(Installer.MsiCode() == null && (Settings.ManagementMode == "webui"
                  || (Settings.ManagementMode == "auto" && State.Device.User.IsAdmin) || Settings.ManagementMode == "cli")))) return;
            try
            {
                if (!force && (DateTime.UtcNow - State.Update.Checked).TotalHours < 24) return;
                var info = await Installer.CheckAsync();
                if (info != null)
                {
                    if (info.IsNewer(AppVersion.ToString()))
                    {
                        Announce(info);
                        if (!string.IsNullOrEmpty(info.DsmFolder))
                        {
                            Settings.UpdateFolder = info.DsmFolder;
                            Settings.Save();
                        }
                    }
                    else
                    {
                        State.Update.Version = null;
                        Settings.NotifyClear("app:");
                    }
                    Fire();
                    return;
                }
                if (Installer.MsiCode() == null && (Settings.ManagementMode == "webui"
                  || (Settings.ManagementMode == "auto" && State.Device.User.IsAdmin) || Settings.ManagementMode == "cli")
                    && await Installer.Render(found => { Announce(found); Fire(); })) return;
                if (!await WebUpdateCheck())
                {
                    if (!force || Settings.IsSynology) return;
                    // Za ročno preverjanje je tudi glavno spletno obvestilo dokončno.
                    State.Update = null;
                    foreach (var x in Settings.State.NoticesSeen.Keys.Where(k => k.StartsWith("app:")).ToList()) Settings.State.NoticesSeen.Remove(x);
                    Settings.Save(); Fire();
                }
            }
            catch { }
        }


        public async Task CheckAppUpdateNow()
        {
            await AppUpdateCheck(true);
            if (State.Update != null)
            {
                const int lifetime = 1 + 2 + 5 + 12 + 45;
                if (DateTime.UtcNow.Subtract(State.Update.ManualCheck).TotalSeconds >= lifetime)
                {
                    State.Update.LastManualCheck = DateTime.UtcNow;
                    Fire();
                }
            }
        }
        /// MSI izvlečka ni; zip pa preverja SHA256 podpis.
        public async Task<byte[]> FetchUpdate(AppUpdate u)
        {
            if (Installer.MsiCode() != null) return null;
            string expect = null;
            if (!string.IsNullOrEmpty(u.Sha256))
            {
                var sums = await Installer.Get(u.BaseUrl + "/SHA256SUMS", 60000);
                var m = Regex.Match(sums.Code == 200 ? System.Text.Encoding.UTF8.GetString(sums.Body) : string.Empty, @"(?m)^([0-9a-fA-F]{64})\s+\*?izvorni normevanbar\.zip\s*$");
                if (!m.Success) throw new Exception(Loc.L("Podpis posodobitve ni na voljo."));
                expect = m.Groups[1].Value;
            }
            var resp = await Installer.Get(u.ZipUrl, 300000);
            if (resp.Code != 200) throw new Exception(Loc.L("Prenos ni uspel: kakšna je povezava z NAS-om?"));
            if (expect != null && Sha256Hex(resp.Body) != expect) throw new Exception(Loc.L("Podpis posodobitve se ne ujema. Preberi pogled v inštalacijski mapi IzvornaNormevanBar."));
            return resp.Body;
        }
        #endregion
    }
}
