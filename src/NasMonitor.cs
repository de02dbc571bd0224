/*
 * Polls one NAS and its surroundings in repeated refresh cycles and keeps the results in a shared
 * AppState, signalling changes through Fire and alerts through Notify. Refresh and RefreshInner
 * keep runs from overlapping: a call that arrives during a run sets one pending flag, and that
 * becomes a single rerun afterwards. A generation counter lets ResetForProfile invalidate work
 * still awaiting for the previous NAS. Each cycle checks the license, then the NAS,
 * vendor-specific extras, downloads and storage, services, network and Home Assistant, and finally
 * reachability changes, history samples and the weekly summary. Most periodic jobs are throttled
 * by their own timestamp fields, and notifications go through Send, which applies the global
 * switch and quiet hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace NASBar
{
    public partial class NasMonitor
    {
        public readonly Settings Settings;
        private QcRoute route;
        private bool busy;
        /// <summary>
        /// Incremented by ResetForProfile; refreshes capture it at start and stop publishing or
        /// continuing once it differs.
        /// </summary>
        private int generation;
        /// <summary>
        /// Set when a refresh arrives while another is busy; however many arrive, they collapse
        /// into one rerun.
        /// </summary>
        private bool pendingRefresh;
        public bool Paused;
        private int slowCounter;
        /// <summary>
        /// Null until the first configured refresh, so the first observed state raises no
        /// reachability notice.
        /// </summary>
        private bool? wasOnline;
        private bool? lastPeriodNight;
        public History History;
        public Func<string, List<TorrentFile>, Task<List<int>>> ChooseFiles;
        public bool PopupVisible;
        public string NetSpeedPhase;
        private INasBackend backend;
        private string backendKind;
        private ITorrentClient torrents;
        private string torrentsKey;
        private bool alertsInitialized;

        /// <summary>
        /// Every throttling stamp starts at MinValue, so each throttled job is due on the first
        /// refresh.
        /// </summary>
        private DateTime routeResolved = DateTime.MinValue;
        private DateTime retryAfter = DateTime.MinValue;
        private DateTime lastLocalProbe = DateTime.MinValue;
        private DateTime lastMacLearn = DateTime.MinValue;
        private DateTime lastServiceCheck = DateTime.MinValue;
        private DateTime lastLimitsFetch = DateTime.MinValue;
        private DateTime lastLanLearn = DateTime.MinValue;
        private DateTime lastRss = DateTime.MinValue;
        private DateTime lastBackups = DateTime.MinValue;
        private DateTime lastExtras = DateTime.MinValue;
        private DateTime lastUpdateCheck = DateTime.MinValue;
        private DateTime lastNet = DateTime.MinValue;
        private DateTime lastWifi = DateTime.MinValue;
        private DateTime lastRouter = DateTime.MinValue;
        private DateTime lastHa = DateTime.MinValue;
        private readonly HashSet<string> failedBackupsNotified = new HashSet<string>();
        private readonly HashSet<string> notifiedRouter = new HashSet<string>();
        private readonly Dictionary<string, int> netFail = new Dictionary<string, int>();
        private DateTime lastSlowExtras = DateTime.MinValue;
        private DateTime lastPackageCheck = DateTime.MinValue;
        private DateTime lastSnapshots = DateTime.MinValue;
        private DateTime lastOtherExtras = DateTime.MinValue;
        private readonly HashSet<string> seenAlerts = new HashSet<string>();
        private DateTime lastAppUpdate = DateTime.MinValue;

        /// <summary>
        /// CertPins receives the same Settings instance. Demo mode gets an empty in-memory History
        /// instead of the profile's stored one. The license is computed here so LicenseBlocked has
        /// a value before the first refresh.
        /// </summary>
        public NasMonitor(Settings s)
        {
            Settings = s;
            CertPins.Settings = s;
            History = s.Demo ? new History { Demo = true } : NASBar.History.Load(s.ActiveProfile);
            RefreshLicense();
        }

        public AppState State = new AppState();
        public DsmClient Client = new DsmClient();
        public event Action Updated;
        public event Action<string, string, string> Notify;
        public License.Info Lic { get; private set; }

        /// <summary>
        /// Recomputes Lic locally from settings and stamps licChecked, which RefreshInner uses to
        /// repeat this hourly.
        /// </summary>
        public void RefreshLicense()
        {
            Lic = License.Current(Settings);
            licChecked = DateTime.UtcNow;
        }

        /// <summary>
        /// Asks the server to recheck the stored key. On any result other than valid or empty, it
        /// clears the key, keeps the tier from the local check (or "-" when there is none), saves,
        /// recomputes Lic and fires so the UI reflects the downgrade.
        /// </summary>
        private async Task RevalidateLicense()
        {
            var r = await License.Validate(Settings, "recheck").ConfigureAwait(false);
            // RefreshInner already stamped this before starting the call; this records when the
            // call completed.
            licRevalidated = DateTime.UtcNow;
            if (r.Result == "valid" || r.Result == "") return;   // valid ali omrežna napaka (grace ostane veljaven)
            var key = (Settings.LicenseKey ?? "").Trim();
            if (string.IsNullOrEmpty(key)) return;
            var cur = License.Check(key, Settings.Email);
            if (Settings.LicenseKey != key) return;              // uporabnik je ključ spremenil med preverjanjem
            Settings.LicenseKey = "";
            Settings.LicenseTier = (cur != null && !string.IsNullOrEmpty(cur.Tier)) ? cur.Tier : "-";
            Settings.Save();
            RefreshLicense();
            Fire();
        }

        /// <summary>
        /// False when Lic is null and always false in demo mode, so only a known, unusable license
        /// blocks refreshing.
        /// </summary>
        public bool LicenseBlocked => Lic != null && !Lic.Usable && !Settings.Demo;

        private DateTime licChecked = DateTime.MinValue;
        private DateTime licRevalidated = DateTime.MinValue;

        /// <summary>
        /// Returns early for the active id. The current profile is stored before loading the new
        /// one, so switching back restores it. If loading fails, nothing is reset. The follow-up
        /// full refresh is not awaited.
        /// </summary>
        public void SwitchProfile(string id)
        {
            if (id == Settings.ActiveProfile) return;
            Settings.StoreActive();
            if (!Settings.LoadProfile(id)) return;
            Settings.Save();
            ResetForProfile();
            Log.Write(Loc.L("Preklop na NAS: ") + Settings.ProfileLabel(Settings.Profiles.First(p => p.Id == id)));
            _ = Refresh(true);
        }

        /// <summary>Počisti vse, kar je vezano na prejšnji NAS, da nov profil ne vidi starih podatkov.</summary>
        public void ResetForProfile()
        {
            // Bumped first, so any refresh still awaiting for the old NAS discards its results
            // instead of writing them into the new state.
            generation++;
            // The old profile's history is saved before being replaced; a failing save is ignored
            // so the switch still completes.
            try { History.Save(); } catch { }
            History = Settings.Demo ? new History { Demo = true } : NASBar.History.Load(Settings.ActiveProfile);
            try
            {
                var old = Client;
                // The old client logs out in the background with errors ignored, so switching
                // never waits on the old NAS.
                Task.Run(async () => { try { await old.Logout(); } catch { } });
            }
            catch { }
            Client = new DsmClient();
            ResetOther();
            State = new AppState();
            ResetTimers();
            // Makes the new NAS's first download snapshot only record statuses, without announcing
            // finished tasks.
            tasksInitialized = false;
            taskStatuses.Clear();
            storageWarned.Clear();
            seenSecurity = null;
            lastBlocked = null;
            upsNotified = false;
            Fire();
        }

        /// <summary>
        /// Clears the route and these throttling stamps so the next refresh re-resolves the
        /// connection and runs those jobs at once. Resetting wasOnline stops the new NAS's first
        /// state from being compared with the old one. The network, router, RSS and Home Assistant
        /// stamps are not touched here.
        /// </summary>
        private void ResetTimers()
        {
            route = null; routeResolved = DateTime.MinValue; retryAfter = DateTime.MinValue;
            lastLocalProbe = DateTime.MinValue; wasOnline = null;
            lastServiceCheck = lastLimitsFetch = lastBackups = lastExtras = lastUpdateCheck = lastSlowExtras = lastPackageCheck = lastSnapshots = DateTime.MinValue;
        }

        /// <summary>
        /// Stores a vendor-prefixed model name on the active profile. The vendor is not repeated
        /// when the model already starts with it (case-insensitive): vendor "X" with model "X100"
        /// stays "X100", while model "Y2" becomes "X Y2". It saves only when the name changed, and
        /// errors are swallowed.
        /// </summary>
        private void LearnProfileName()
        {
            try
            {
                if (State.Info == null || string.IsNullOrEmpty(State.Info.Model)) return;
                string vendor = NasKinds.Vendor(Settings.Kind);
                string model = State.Info.Model.Trim();
                string name = vendor.Length > 0 && !model.StartsWith(vendor, StringComparison.OrdinalIgnoreCase) ? vendor + " " + model : model;
                NasProfile p = Settings.Profiles.FirstOrDefault(x => x.Id == Settings.ActiveProfile);
                if (p == null || p.LearnedName == name) return;
                p.LearnedName = name;
                Settings.Save();
            }
            catch { }
        }

        /// <summary>
        /// Falls back to NasName when no profile matches. The host is appended in parentheses
        /// unless it is empty or equal to the label, e.g. label "Office" and host "h" give "Office
        /// (h)".
        /// </summary>
        public string ActiveLabel
        {
            get
            {
                NasProfile p = Settings.Profiles.FirstOrDefault(x => x.Id == Settings.ActiveProfile);
                if (p == null) return NasName;
                string label = Settings.ProfileLabel(p);
                string host = (Settings.LocalHost ?? "").Trim();
                return (host.Length == 0 || label == host) ? label : label + " (" + host + ")";
            }
        }

        /// <summary>
        /// Samples are taken only while online, and each metric is skipped when its source object
        /// is missing.
        /// </summary>
        private void RecordHistory()
        {
            if (!State.IsOnline) return;
            if (State.Info != null && State.Info.Temperature.HasValue) History.Add(NASBar.History.M.Temp, State.Info.Temperature.Value);
            if (State.Util != null) { History.Add(NASBar.History.M.Cpu, State.Util.Cpu); History.Add(NASBar.History.M.Ram, State.Util.Memory); }
            if (State.Downloads != null) { History.Add(NASBar.History.M.Down, State.Downloads.Down); History.Add(NASBar.History.M.Up, State.Downloads.Up); }
        }

        public string OpenUrl
        {
            get
            {
                if (State.Connection == AppState.Conn.Remote)
                {
                    string id = QuickConnect.ExtractId(Settings.Remote);
                    if (id != null) return "https://" + id + ".quickconnect.to";
                    string r = Settings.Remote.Trim();
                    return r.Contains("://") ? r : "https://" + r;
                }
                return Settings.LocalBase ?? "";
            }
        }

        /// <summary>
        /// Fires only when the profile did not change during the run. The queued rerun always
        /// includes slow jobs, whatever the original call asked for.
        /// </summary>
        public async Task Refresh(bool includeSlow)
        {
            int gen = generation;
            await RefreshInner(includeSlow, gen);
            if (gen == generation) Fire();
            // While another refresh is still running, the queued one is left to that refresh.
            if (pendingRefresh && !busy && gen == generation)
            {
                pendingRefresh = false;
                await Refresh(true);
            }
        }

        // Jedro osvežitve: licenca, NAS, dodatki, obvestila, omrežje, Home Assistant, zgodovina.
        private async Task RefreshInner(bool includeSlow, int gen)
        {
            // Osvežitev, ki pride med tekočo, se ne podvoji: Refresh jo ponovi enkrat na koncu.
            if (busy) { pendingRefresh = true; return; }
            // Set before the first await so a concurrent call sees it; the finally clears it on
            // every return or exception.
            busy = true;
            try
            {
                var now = DateTime.UtcNow;
                // Licenca: lokalno stanje vsako uro, ključ pri strežniku enkrat na dan.
                if ((now - licChecked).TotalHours >= 1) RefreshLicense();
                // The stamp is set before the unawaited call, so the daily check is not started
                // again while the server request is outstanding.
                if (!string.IsNullOrWhiteSpace(Settings.LicenseKey) && (now - licRevalidated).TotalDays >= 1) { licRevalidated = now; _ = RevalidateLicense(); }
                // Demo napolni stanje in zgodovino sam.
                if (Settings.Demo) { DemoData.Apply(this); return; }
                // Po izteku preizkusa NAS, prenosi in obvestila mirujejo.
                if (LicenseBlocked) return;

                await RefreshCore(includeSlow, gen);
                // After the await the profile may have switched; continuing would write the old
                // NAS's data into the new state.
                if (gen != generation) return;
                // Extras need a logged-in session, so they are skipped while authentication is
                // blocked or a one-time code is pending.
                if (State.IsOnline && !State.AuthBlocked && !State.NeedsOtp)
                {
                    if (Settings.IsSynology)
                    {
                        await RefreshExtras(includeSlow);
                        // The built-in download extras run only when downloads were loaded and no
                        // separate torrent client is configured.
                        if (State.Downloads != null && Torrents == null) await DownloadExtras(includeSlow);
                    }
                    else await RefreshOtherExtras(includeSlow);
                    if (gen != generation) return;
                    LearnProfileName();
                    CheckFinished();
                    CheckStorage();
                }
                // Storitve se preverjajo samo doma.
                if (State.Connection == AppState.Conn.Online) await CheckServices(includeSlow);
                if (State.Connection != AppState.Conn.Remote) await RefreshNetwork(includeSlow);
                await RefreshHaIfDue(includeSlow);
                if (gen != generation) return;

                if (State.Connection != AppState.Conn.NotConfigured)
                {
                    bool online = State.IsOnline;
                    // A notice needs a previous value that differs, so only real transitions
                    // announce anything.
                    if (wasOnline.HasValue && wasOnline.Value != online && Settings.NotifyNAS)
                    {
                        if (online) Send(NasName + Loc.L(" je spet dosegljiv"), Loc.L("Povezava z NAS-om je vzpostavljena."), "nas");
                        else Send(NasName + Loc.L(" ni dosegljiv"), Loc.L("NAS se ne odziva."), "nas");
                    }
                    // After a reboot or shutdown the notice stays until the NAS answers again.
                    if (online && wasOnline == false) State.PowerMessage = null;
                    wasOnline = online;
                }
                RecordHistory();
                WeeklySummary();
                // Posodobitev aplikacije: vsakih 6 ur, ko je samodejno preverjanje vklopljeno.
                if (Settings.AutoUpdate && !Product.IsPackaged && (now - lastAppUpdate).TotalHours >= 6)
                {
                    // Stamped before the await, so a failing check still waits six hours before
                    // the next try.
                    lastAppUpdate = now;
                    await AppUpdateCheck(manual: false);
                }
            }
            finally { busy = false; }
        }

        /// <summary>Čas vzpostavitve povezave TCP v ms ali null, če gostitelj ne odgovori v timeoutMs; nikoli ne vrže.</summary>
        public static async Task<double?> TcpProbe(string host, int port, int timeoutMs)
        {
            // Brackets are stripped so an IPv6 literal like "[::1]" parses as an address.
            host = (host ?? "").Trim().Trim('[', ']');
            if (host.Length == 0 || port <= 0 || port > 65535) return null;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            System.Net.Sockets.TcpClient c = null;
            var connect = Task.Run(async () =>
            {
                System.Net.IPAddress ip;
                if (!System.Net.IPAddress.TryParse(host, out ip))
                    ip = (await System.Net.Dns.GetHostAddressesAsync(host)).OrderBy(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 0 : 1).First();
                c = new System.Net.Sockets.TcpClient(ip.AddressFamily);
                await c.ConnectAsync(ip, port);
            });
            try
            {
                // The timeout races the whole task, including DNS resolution, and the measured
                // time also includes resolution for names.
                if (await Task.WhenAny(connect, Task.Delay(timeoutMs)) == connect)
                {
                    // Re-awaiting surfaces a faulted connect as an exception, which the catch
                    // turns into null.
                    await connect;
                    return sw.Elapsed.TotalMilliseconds;
                }
                return null;
            }
            catch { return null; }
            finally
            {
                // Povezava, ki še čaka, se zapre, ko se izteče; njena napaka se ne širi.
                _ = connect.ContinueWith(t => { var ignored = t.Exception; if (c != null) c.Close(); });
                // Closes the client straight away on success, timeout and failure; the
                // continuation covers a client created after this point.
                if (c != null) c.Close();
            }
        }

        /// <summary>
        /// Follows InnerException to the innermost exception; e itself must not be null.
        /// </summary>
        private static Exception Root(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            return e;
        }

        /// <summary>
        /// Persists a device token the client newly received, then clears it so it is not saved
        /// twice; a token equal to the stored one stays on the client.
        /// </summary>
        private void StoreToken()
        {
            string token = Client.NewDeviceToken;
            if (!string.IsNullOrEmpty(token) && token != Settings.DeviceToken)
            {
                Settings.DeviceToken = token;
                Settings.Save();
                Client.NewDeviceToken = null;
            }
        }

        void InvalidateRoute()
        {
            // Only remote routes are dropped, forcing the next refresh to resolve the route again.
            if (State.Connection == AppState.Conn.Remote) { route = null; routeResolved = DateTime.MinValue; }
        }

        /// <summary>
        /// Task id to status from the previous download snapshot, used to detect transitions.
        /// </summary>
        readonly Dictionary<string, string> taskStatuses = new Dictionary<string, string>();
        readonly HashSet<string> storageWarned = new HashSet<string>();
        bool tasksInitialized;

        /// <summary>
        /// Announces a task only when it moves from an active status to finished or seeding between
        /// two snapshots. For example, "downloading" then "seeding" notifies, but a task first seen
        /// as finished, or moving from a status outside the active set, does not. The snapshot is
        /// rebuilt each call, so removed tasks are forgotten.
        /// </summary>
        void CheckFinished()
        {
            var dl = State.Downloads; if (dl == null) return;
            var done = new HashSet<string> { "finished", "seeding" };
            var active = new HashSet<string> { "downloading", "waiting", "finishing", "hash_checking", "extracting", "filehosting_waiting" };
            if (tasksInitialized && Settings.NotifyDownloads)
            {
                foreach (var t in dl.Tasks)
                {
                    string before; if (done.Contains(t.Status) && taskStatuses.TryGetValue(t.Id, out before) && active.Contains(before))
                        Send(Loc.L("Prenos končan ✓"), t.Title + " · " + Fmt.Bytes(t.Size), "downloads");
                }
            }
            taskStatuses.Clear();
            foreach (var t in dl.Tasks) taskStatuses[t.Id] = t.Status;
            tasksInitialized = true;
        }

        void WeeklySummary()
        {
            if (!Settings.NotifyWeekly || !Settings.Notifications) return;
            var now = DateTime.Now;
            // Termin ponedeljka 9:00 in kasneje – tudi če računalnik tisto uro spi: povzetek se pošlje, ko se okno odpre (saj vsak cikel ponovimo klic, dokler ga v tem tednu nismo opravili).
            var week = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7));
            // Before Monday 09:00 the previous week's key still applies, so the summary for a new
            // week is due from 09:00 on.
            if (now < week.AddHours(9)) week = week.AddDays(-7);
            string key = week.ToString("yyyy-MM-dd");
            if (Settings.LastWeekly == key) return;
            if (string.IsNullOrEmpty(Settings.LastWeekly)) { Settings.LastWeekly = key; try { Settings.Save(); } catch { } return; } // prva zagon: nastavi zgolj znak brez pošiljanja, namesto da takoj pošlje star povzetek
            // Returns without marking the week, so the summary is retried every cycle until
            // storage and backups are loaded.
            if (State.Storage == null || !State.BackupsLoaded) return;
            // The week is marked before sending, so a summary held back by quiet hours is not sent
            // again that week.
            Settings.LastWeekly = key;
            try { Settings.Save(); } catch { }
            Send(Loc.L("Tedenski povzetek – ") + NasName, WeeklyText(), "nas");
        }

        /// <summary>
        /// Free space is truncated to a whole percent: 4 TB total with 3 TB used gives 25 %.
        /// Partial backups count as failures. New torrents are those created in the last seven
        /// local days. The temperature is the rounded maximum of the stored history.
        /// </summary>
        public string WeeklyText()
        {
            var parts = new List<string>();
            if (State.Storage != null)
            {
                double tot = State.Storage.Volumes.Sum(v => v.Total), used = State.Storage.Volumes.Sum(v => v.Used);
                if (tot > 0) parts.Add(Loc.L("Prosto ") + Fmt.Bytes(tot - used) + " (" + (int)((tot - used) / tot * 100) + " %)");
                int bad = State.Storage.Disks.Count(d => !d.IsHealthy);
                parts.Add(bad == 0 ? Loc.L("diski zdravi") : Loc.L("diskov z opozorilom: ") + bad);
            }
            if (State.Backups.Count > 0)
            {
                int ok = State.Backups.Count(b => b.Result == "success"), fail = State.Backups.Count(b => b.Result == "failed" || b.Result == "partial");
                parts.Add(Loc.L("kopije ") + ok + "/" + State.Backups.Count + Loc.L(" v redu") + (fail > 0 ? ", " + fail + Loc.L(" z napako") : ""));
            }
            if (State.Security != null) parts.Add(Loc.L("neuspele prijave: ") + State.Security.FailedLogins.Count);
            if (State.Downloads != null)
            {
                int launched = State.Downloads.Tasks.Count(t => t.Created.HasValue && t.Created.Value > DateTime.Now.AddDays(-7));
                parts.Add(Loc.L("novih torrentov: ") + launched);
            }
            var temps = History.Series(NASBar.History.M.Temp).Where(v => v.HasValue).Select(v => v.Value).ToList();
            if (temps.Count > 0) parts.Add(Loc.L("temperatura do ") + (int)Math.Round(temps.Max()) + " °C");
            return string.Join(" · ", parts) + ".";
        }

        HashSet<string> seenSecurity;
        int? lastBlocked;
        string notifiedDsmUpdate;
        bool upsNotified;
        bool routerBusy;
        HashSet<string> netDown;

        /// <summary>
        /// Builds one key per current problem and notifies each key once while it persists; a key
        /// that clears and returns notifies again. A volume going from 92 % to 96 % yields full95,
        /// a new key, so it warns a second time.
        /// </summary>
        void CheckStorage()
        {
            var st = State.Storage; if (st == null) return;
            var bad = new HashSet<string>();
            // A null volume status counts as normal.
            foreach (var v in st.Volumes) if ((v.Status ?? "normal") != "normal") bad.Add("vol:" + v.Name + ":" + v.Status);
            foreach (var v in st.Volumes) if (v.Total > 0) { double p = v.Used / v.Total * 100; if (p >= 95) bad.Add("full95:" + v.Name); else if (p >= 90) bad.Add("full90:" + v.Name); }
            foreach (var d in st.Disks) { if (!d.IsHealthy) bad.Add("disk:" + d.Name + ":" + (d.Smart ?? d.Status)); else if (d.IsHot) bad.Add("hot:" + d.Name); }

            if (Settings.NotifyStorage)
                foreach (var b in bad) if (!storageWarned.Contains(b))
                {
                    var p = b.Split(':');
                    if (p[0] == "hot") Send(Loc.L("Disk se pregreva"), p[1] + Loc.L(" je segret nad 55 °C."), "nas");
                    else if (p[0] == "full90" || p[0] == "full95")
                    {
                        var vol = st.Volumes.FirstOrDefault(x => x.Name == p[1]);
                        if (vol != null) Send((p[0] == "full95" ? Loc.L("Skoraj ni več prostora") : Loc.L("Prostor se polni")) + " – " + vol.Name, vol.Name + Loc.L(" je poln ") + (int)(vol.Used / vol.Total * 100) + Loc.L(" %, prosto še ") + Fmt.Bytes(Math.Max(0, vol.Total - vol.Used)) + ".", "nas");
                    }
                    else Send(Loc.L("Opozorilo za diske na ") + NasName, p[1] + ": " + p[2], "nas");
                }

            // The set is replaced even when storage notices are off, so enabling them later does
            // not replay problems that already exist.
            storageWarned.Clear();
            foreach (var b in bad) storageWarned.Add(b);
        }

        /// <summary>
        /// Clearing the last period makes the next refresh treat the day/night period as unknown;
        /// it then runs a full refresh.
        /// </summary>
        public void ScheduleChanged()
        {
            lastPeriodNight = null;
            _ = Refresh(true);
        }

        private string Destination
        {
            get
            {
                // Leading slashes are removed from the configured destination; when it is empty,
                // the NAS default from the limits is used, or an empty string when neither exists.
                string dest = (Settings.DownloadDestination ?? "").Trim().TrimStart('/');
                if (dest.Length == 0 && State.Limits != null) dest = State.Limits.DefaultDestination ?? "";
                return dest;
            }
        }

        public string NasName { get { return !string.IsNullOrWhiteSpace(Settings.NasName) ? Settings.NasName.Trim() : ModelName; } }
        public string ModelName
        {
            get
            {
                string vendor = NasKinds.Vendor(Settings.Kind), model = State.Info != null ? (State.Info.Model ?? "").Trim() : "";
                // Without a model this yields "vendor NAS", or just "NAS" when the vendor is
                // empty.
                return model.Length == 0 ? (vendor.Length > 0 ? vendor + " NAS" : "NAS") : (vendor.Length > 0 && !model.StartsWith(vendor, StringComparison.OrdinalIgnoreCase) ? vendor + " " + model : model);
            }
        }
        void Send(string title, string body, string page)
        {
            if (!Settings.Notifications) return;
            // During quiet hours non-urgent notices are only logged and dropped, not queued.
            if (Settings.IsQuietNow(DateTime.Now) && !IsUrgent(title)) { Log.Write(Loc.L("Tihe ure – obvestilo zadržano: ") + title); return; }
            if (Notify != null) Notify(title, body, page);
        }
        /// <summary>
        /// Uses ordinal prefix matching against localized titles, so titles with a volume or NAS
        /// name appended still count as urgent.
        /// </summary>
        static bool IsUrgent(string title)
        {
            if (title == null) return false;
            var urgent = new[] { Loc.L("NAS je na bateriji"), Loc.L("Disk se pregreva"), Loc.L("Skoraj ni več prostora"), Loc.L("Opozorilo za diske"), Loc.L("Varnostna kopija ni uspela") };
            foreach (string u in urgent)
                if (title.StartsWith(u, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Windows IP Helper call that resolves a MAC address for an IPv4 address through ARP; it
        /// returns zero on success.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern int SendARP(int destIp, int srcIp, byte[] macAddr, ref uint physicalAddrLen);
    }
}
