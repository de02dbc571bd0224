using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NASBar
{
    /// <summary>Okno z nastavitvami ter gradniki, ki jih uporabljata tudi čarovnik in izbira datotek.</summary>
    public class SettingsForm : Form
    {
        readonly NasMonitor monitor;
        readonly Settings settings;
        readonly float s;
        // razdelki v vrstnem redu seznama; ime strani je tisto, ki ga poda odpiralec
        static readonly string[] Pages = { "nas", "downloads", "notifications", "network", "router", "ha", "general", "license" };
        /// <summary>
        /// panels, titles and Pages share one order: Pages[i] opens panels[i].
        /// </summary>
        readonly Panel[] panels;
        readonly ListBox nav;
        readonly List<Action> fills = new List<Action>(), applies = new List<Action>();
        /// <summary>
        /// This is true while FillAll runs. Handlers that switch profile or preview the theme check
        /// it, so they ignore changes made by filling.
        /// </summary>
        bool filling;

        /// <summary>True, ko je bilo shranjeno; sicer zapiranje vrne nastavitve iz datoteke.</summary>
        public bool Saved { get; private set; }
        /// <summary>Po Shrani: zagon uporabi spremembe (bližnjica, videz, zagon, osveževanje …).</summary>
        public event Action SettingsSaved;

        /// <summary>
        /// Every builder registers a fill (settings to control) and an apply (control to settings).
        /// This form edits the same Settings object the monitor holds, so applied edits are undone
        /// on close unless Save ran.
        /// </summary>
        public SettingsForm(NasMonitor m, string page = null)
        {
            monitor = m; settings = m.Settings;
            // All sizes are scaled by hand through S, which is why AutoScaleMode is None.
            s = Theme.DpiScale(this);
            Text = Loc.L("NASBar – nastavitve");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = true;
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            Font = new Font("Segoe UI", 9.5f); AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(S(660), S(600));
            try { Icon = Program.AppIcon; } catch { }

            var bar = new Panel { Dock = DockStyle.Bottom, Height = S(60), BackColor = Theme.Footer };
            nav = new ListBox { Dock = DockStyle.Left, Width = S(170), BackColor = Theme.Footer, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10.5f), IntegralHeight = false };
            var body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            // The fill panel is added first. Controls added later dock first, so the bottom bar
            // and left list take their space and the body gets the rest.
            Controls.Add(body); Controls.Add(nav); Controls.Add(bar);
            var save = Btn(Loc.L("Shrani"), Theme.Accent, Color.White); save.Name = "save";
            var cancel = Btn(Loc.L("Prekliči"), Theme.Card, Theme.Text);
            save.SetBounds(S(404), S(13), S(120), S(34)); cancel.SetBounds(S(532), S(13), S(112), S(34));
            bar.Controls.AddRange(new Control[] { save, cancel });
            save.Click += (o, e) => SaveAll();
            cancel.Click += (o, e) => Close();
            // Escape clicks Cancel, which closes the form and runs the revert in FormClosed.
            CancelButton = cancel;

            string[] titles = { "NAS", Loc.L("Prenosi"), Loc.L("Obvestila"), Loc.L("Domače omrežje"), Loc.L("Usmerjevalnik"), "Home Assistant", Loc.L("Splošno"), Loc.L("Licenca") };
            panels = titles.Select(t => { var p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, AutoScroll = true, Visible = false }; body.Controls.Add(p); return p; }).ToArray();
            nav.Items.AddRange(titles);
            // Only the selected panel is visible.
            nav.SelectedIndexChanged += (o, e) => { for (int i = 0; i < panels.Length; i++) panels[i].Visible = i == nav.SelectedIndex; };
            BuildNas(panels[0]); BuildDownloads(panels[1]); BuildNotifications(panels[2]); BuildNetwork(panels[3]);
            BuildRouter(panels[4]); BuildHa(panels[5]); BuildGeneral(panels[6]); BuildLicense(panels[7]);
            FillAll();
            ShowPage(page);

            // Prekliči ali zapri brez shranjevanja: kot čarovnik vrni, kar je v datoteki
            FormClosed += (o, e) =>
            {
                // SaveAll sets Saved before Close, so a saved form skips the revert.
                if (Saved) return;
                Log.Write(Loc.L("Nastavitve – preklic: ") + monitor.ActiveLabel);
                // The file is loaded into the existing object, so the instance the monitor holds
                // is refilled in place. A failed load is ignored and leaves the edits as they are.
                try { settings.CopyFrom(Settings.Load()); } catch { }
                // The Appearance combo previews themes live, so the theme is applied again from
                // the restored value.
                Theme.Apply(settings.Appearance);
            };
        }

        /// <summary>
        /// This truncates: at scale 1.25, S(170) = 212.
        /// </summary>
        int S(float v) => (int)(v * s);
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.TitleBar(Handle); }

        /// <summary>Odpre razdelek: nas, downloads, notifications, network, router, ha (ali home), general, license.</summary>
        public void ShowPage(string page)
            => nav.SelectedIndex = Math.Max(0, Array.IndexOf(Pages, page == "home" ? "ha" : page));

        void FillAll() { filling = true; foreach (var f in fills) f(); filling = false; }
        void ApplyAll() { foreach (var a in applies) a(); }

        void SaveAll()
        {
            // Applies run first so Save writes the edited values.
            ApplyAll();
            // kot čarovnik: nova prijava in usmerjevalnik začneta brez starega stanja
            monitor.State.AuthBlocked = false; monitor.State.NeedsOtp = false; monitor.State.Error = null;
            // Cached router and network results belong to the old settings and are dropped before
            // the next refresh.
            monitor.State.Router = null; monitor.State.Asus = null; monitor.State.NetStatus.Clear();
            monitor.State.HaError = monitor.State.RouterError = null;
            settings.Save();
            Log.Write(Loc.L("Nastavitve – aktivni NAS: ") + monitor.ActiveLabel);
            // This is set before the event and Close, because both close handlers (here and in the
            // tray) read it.
            Saved = true;
            SettingsSaved?.Invoke();
            DialogResult = DialogResult.OK;
            Close();
        }

        // ---- razdelki ---------------------------------------------------

        void BuildNas(Panel p)
        {
            int y = S(16);
            // The combo's items come from the fill inserted below. Its apply does nothing, because
            // choosing a profile switches at once.
            var profile = Combo(p, ref y, Loc.L("Izbira NAS-a"), new string[0], () => settings.Profiles.FindIndex(x => x.Id == settings.ActiveProfile), i => { }, "Profiles");
            // This fill is inserted at the front so the names are in place before the combo's own
            // fill picks an index. With no items, that fill would select nothing.
            fills.Insert(0, () =>
            {
                profile.Items.Clear();
                profile.Items.AddRange(settings.Profiles.Select(x => (object)settings.ProfileLabel(x)).ToArray());
            });
            profile.SelectedIndexChanged += (o, e) =>
            {
                // This is ignored while filling, since refilling the items clears and re-sets the
                // selection.
                if (filling || profile.SelectedIndex < 0) return;
                // Edits are applied to the current profile before switching, then the form is
                // refilled from the new profile. Nothing is saved yet.
                ApplyAll(); monitor.SwitchProfile(settings.Profiles[profile.SelectedIndex].Id); FillAll();
            };
            var add = Btn(Loc.L("Dodaj NAS"), Theme.Card, Theme.Text); add.Name = "addProfile";
            var remove = Btn(Loc.L("Odstrani"), Theme.Card, Theme.Text); remove.Name = "removeProfile";
            add.SetBounds(S(20), y, S(140), S(30)); remove.SetBounds(S(168), y, S(140), S(30));
            p.Controls.Add(add); p.Controls.Add(remove); y += S(42);
            add.Click += (o, e) => { ApplyAll(); monitor.SwitchProfile(settings.AddProfile(Loc.L("Nov NAS")).Id); FillAll(); };
            remove.Click += (o, e) =>
            {
                // The last profile cannot be removed.
                if (settings.Profiles.Count <= 1) { MessageBox.Show(this, Loc.L("Zadnjega NAS-a ni mogoče odstraniti."), Text); return; }
                var cur = settings.Profiles.First(x => x.Id == settings.ActiveProfile);
                if (MessageBox.Show(this, Loc.L("Odstranim NAS »") + settings.ProfileLabel(cur) + Loc.L("« iz NASBar-a?"), Text, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // Removal is saved at once. Cancel reloads the file, so it does not bring the
                // profile back.
                ApplyAll(); settings.RemoveProfile(cur.Id); settings.Save();
                monitor.ResetForProfile(); _ = monitor.Refresh(true); FillAll();
            };

            Field(p, ref y, Loc.L("Ime (neobvezno)"), () => settings.NasName, v => settings.NasName = v.Trim(), Loc.L("kot ga pove NAS, če pustiš prazno"), "NasName");
            Combo(p, ref y, Loc.L("Barva (pri več NAS-ih)"), Settings.ProfileColorNames, () => settings.Color, i => settings.Color = i, "Color");
            var kind = Combo(p, ref y, Loc.L("Vrsta NAS-a"), NasKinds.All.Select(NasKinds.Label).ToArray(),
                () => Array.IndexOf(NasKinds.All, NasKinds.Normalize(settings.Kind)), i => settings.Kind = NasKinds.All[i], "Kind");
            Field(p, ref y, Loc.L("Lokalni naslov NAS-a (doma)"), () => settings.LocalHost, v => settings.LocalHost = v.Trim(), Loc.L("npr. 192.168.1.50"), "LocalHost");
            var https = Check(p, ref y, "HTTPS", () => settings.Https, v => settings.Https = v, "Https");
            // The kind is read from the combo rather than settings, so port defaults follow
            // unsaved choices. No selection counts as the first kind.
            Func<string> k = () => NasKinds.All[Math.Max(0, kind.SelectedIndex)];
            // vrata kot v čarovniku: neveljavna postanejo privzeta za vrsto NAS-a
            var port = Field(p, ref y, "", () => settings.Port.ToString(),
                v => settings.Port = int.TryParse(v.Trim(), out int n) && n > 0 && n < 65536 ? n : NasKinds.DefaultPort(k(), https.Checked), "", "Port");
            // Field adds its label before its text box, so the label is the second-to-last
            // control.
            var portLbl = (Label)p.Controls[p.Controls.Count - 2];
            string shown = null;
            Action kindUi = () =>
            {
                string now = k(), prev = shown; shown = now;
                portLbl.Text = now == "generic" ? Loc.L("Vrata za preverjanje (prazno = SMB 445)") : Loc.L("Vrata ") + NasKinds.WebUi(now);
                int.TryParse(port.Text.Trim(), out int cur);
                // The port follows a kind change only when it is empty, zero or still the previous
                // kind's default. A custom port is kept.
                if (prev != null && prev != now && (cur == 0 || cur == NasKinds.DefaultPort(prev, https.Checked)))
                    port.Text = NasKinds.DefaultPort(now, https.Checked).ToString();
            };
            kind.SelectedIndexChanged += (o, e) => kindUi();
            // shown is cleared on fill, so loading a profile sets the label without overwriting
            // that profile's port.
            fills.Add(() => { shown = null; kindUi(); });
            https.CheckedChanged += (o, e) =>
            {
                // Toggling HTTPS swaps only an empty port or the other scheme's default, so a
                // custom port stays.
                if (port.Text.Trim() == string.Empty || port.Text.Trim() == NasKinds.DefaultPort(k(), !https.Checked).ToString())
                    port.Text = NasKinds.DefaultPort(k(), https.Checked).ToString();
            };
            Field(p, ref y, Loc.L("Zdoma: QuickConnect ID ali DDNS naslov"), () => settings.Remote, v => settings.Remote = v.Trim(), Loc.L("npr. mojnas  ali  https://ime.synology.me:5001"), "Remote");
            Field(p, ref y, Loc.L("Uporabnik"), () => settings.User, v => settings.User = v.Trim(), "admin", "User");
            Field(p, ref y, Loc.L("Geslo"), () => settings.Password, v => settings.Password = v, "", "Password").UseSystemPasswordChar = true;
            Field(p, ref y, Loc.L("API ključ"), () => settings.ApiKey, v => settings.ApiKey = v.Trim(), "", "ApiKey").UseSystemPasswordChar = true;
            Check(p, ref y, Loc.L("Sprejmi samopodpisan certifikat NAS-a"), () => settings.TrustSelfSigned, v => settings.TrustSelfSigned = v, "TrustSelfSigned");
            Field(p, ref y, Loc.L("MAC naslov za Wake-on-LAN"), () => settings.NasMac, v => settings.NasMac = v.Trim(), Loc.L("samodejno, ko je NAS doma prižgan"), "NasMac");
            // This value is read only by the test button and never stored in settings.
            var otp = Field(p, ref y, Loc.L("2FA koda (samo, če jo DSM zahteva)"), () => "", v => { }, "123456", "otp");
            var test = Btn(Loc.L("Preveri povezavo"), Theme.Card, Theme.Text);
            test.SetBounds(S(20), y, S(160), S(32)); p.Controls.Add(test);
            var status = Small(p, S(188), y, S(260));
            y += S(56);
            test.Click += async (o, e) =>
            {
                // Unsaved fields are applied so the test uses them. Cancel later reloads the file.
                ApplyAll();
                monitor.State.AuthBlocked = false; monitor.State.NeedsOtp = false; monitor.State.Error = null;
                test.Enabled = false; status.ForeColor = Theme.Secondary; status.Text = Loc.L("Preverjam …");
                string r = await monitor.TestLogin(otp.Text.Trim());
                // Success is recognised by the ✓ in the returned message.
                status.ForeColor = r.Contains("✓") ? Theme.GoodText : Theme.WarnText; status.Text = r; test.Enabled = true;
            };
        }

        void BuildDownloads(Panel p)
        {
            int y = S(16);
            Combo(p, ref y, Loc.L("Program"), TorrentClients.Kinds.Select(TorrentClients.Label).ToArray(),
                () => Array.IndexOf(TorrentClients.Kinds, settings.DlKind ?? "auto"), i => settings.DlKind = TorrentClients.Kinds[i], "DlKind");
            Field(p, ref y, Loc.L("Naslov spletnega vmesnika (neobvezno)"), () => settings.DlUrl, v => settings.DlUrl = v.Trim(), Loc.L("prazno = NAS + privzeta vrata (qBittorrent 8080, Transmission 9091)"), "DlUrl");
            Field(p, ref y, Loc.L("Uporabnik"), () => settings.DlUser, v => settings.DlUser = v.Trim(), "admin", "DlUser");
            Field(p, ref y, Loc.L("Geslo"), () => settings.DlPassword, v => settings.DlPassword = v, "", "DlPassword").UseSystemPasswordChar = true;
            y = Note(p, y, Loc.L("Samodejno: Synology in QNAP uporabljata Download Station. Za TrueNAS, Unraid, UGREEN in druge NAS-e izberi qBittorrent ali Transmission (npr. v Dockerju). qBittorrent: Orodja → Možnosti → Spletni vmesnik."));
            // Slashes at both ends are stripped: "/downloads/Films/" is stored as
            // "downloads/Films".
            Field(p, ref y, Loc.L("Mapa za nove torrente na NAS-u"), () => settings.DownloadDestination, v => settings.DownloadDestination = v.Trim().Trim('/'), Loc.L("prazno = privzeta mapa programa za prenose (npr. downloads)"), "DownloadDestination");
            y = Note(p, y, Loc.L("Pot v deljeni mapi brez začetne poševnice, npr. »downloads/Filmi«. Omejitev hitrosti in urnik dan/noč nastaviš v oknu na zavihku Prenosi (ikona merilnika)."));
            Field(p, ref y, Loc.L("Mapa za datoteke, povlečene v okno NASBar"), () => settings.UploadFolder, v => settings.UploadFolder = v.Trim(), Loc.L("prazno = mapa za torrente · npr. home/Drive/Upload"), "UploadFolder");
            y = Note(p, y, Loc.L("Povleci katerokoli datoteko v okno NASBar: naloži se v to mapo, NASBar pa lahko skopira povezavo za deljenje v odložišče."));
            Check(p, ref y, Loc.L("Pred prenosom izberi datoteke (torrenti z več datotekami)"), () => settings.ChooseFiles, v => settings.ChooseFiles = v, "ChooseFiles");
        }

        void BuildNotifications(Panel p)
        {
            int y = S(16);
            var all = Check(p, ref y, Loc.L("Obvestila Windows"), () => settings.Notifications, v => settings.Notifications = v, "Notifications");
            var groups = new[]
            {
                Check(p, ref y, Loc.L("    NAS dosegljiv / ni dosegljiv, UPS"), () => settings.NotifyNAS, v => settings.NotifyNAS = v, "NotifyNAS"),
                Check(p, ref y, Loc.L("    Diski in prostor (SMART, pregrevanje, nad 90 % poln)"), () => settings.NotifyStorage, v => settings.NotifyStorage = v, "NotifyStorage"),
                Check(p, ref y, Loc.L("    Končani in dodani prenosi"), () => settings.NotifyDownloads, v => settings.NotifyDownloads = v, "NotifyDownloads"),
                Check(p, ref y, Loc.L("    Varnostne kopije (neuspele, končane)"), () => settings.NotifyBackup, v => settings.NotifyBackup = v, "NotifyBackup"),
                Check(p, ref y, Loc.L("    Varnost (neuspele prijave, blokirani IP-ji, Docker)"), () => settings.NotifySecurity, v => settings.NotifySecurity = v, "NotifySecurity"),
                Check(p, ref y, settings.IsSynology ? Loc.L("    Posodobitve DSM, paketov in usmerjevalnika") : Loc.L("    Posodobitve sistema NAS, paketov in usmerjevalnika"),
                      () => settings.NotifyUpdates, v => settings.NotifyUpdates = v, "NotifyUpdates"),
                Check(p, ref y, Loc.L("    Izpadi v domačem omrežju"), () => settings.NotifyNetwork, v => settings.NotifyNetwork = v, "NotifyNetwork"),
                Check(p, ref y, Loc.L("    Tedenski povzetek (ponedeljek ob 9h)"), () => settings.NotifyWeekly, v => settings.NotifyWeekly = v, "NotifyWeekly"),
            };
            // The group boxes are usable only while notifications are on. They keep their own
            // values either way.
            all.CheckedChanged += (o, e) => { foreach (var c in groups) c.Enabled = all.Checked; };
            // This is repeated on fill because CheckedChanged does not fire when the filled value
            // equals the current one.
            fills.Add(() => { foreach (var c in groups) c.Enabled = all.Checked; });
            y = Note(p, y, Loc.L("Klik na obvestilo odpre NASBar na pravem zavihku. Če obvestil ne vidiš, preveri Nastavitve sistema Windows → Sistem → Obvestila."));

            y = Heading(p, y, Loc.L("Tihe ure"));
            Check(p, ref y, Loc.L("Ponoči brez obvestil"), () => settings.QuietHours, v => settings.QuietHours = v, "QuietHours");
            // Index i is hour i, so QuietFrom and QuietTo hold 0 to 23.
            var hours = Enumerable.Range(0, 24).Select(h => h.ToString("00") + ":00").ToArray();
            Combo(p, ref y, Loc.L("Od"), hours, () => settings.QuietFrom, i => settings.QuietFrom = i, "QuietFrom");
            Combo(p, ref y, Loc.L("Do"), hours, () => settings.QuietTo, i => settings.QuietTo = i, "QuietTo");
            Note(p, y, Loc.L("Med tihimi urami pridejo samo nujna obvestila: izpad elektrike (UPS), pregrevanje in okvara diska, skoraj poln disk, neuspela varnostna kopija. Ostala se zapišejo v dnevnik."));
        }

        void BuildNetwork(Panel p)
        {
            int y = S(16);
            y = Note(p, y, Loc.L("Ena naprava na vrstico: Ime, naslov[:vrata], vrsta, nadrejena[, kabel|wifi|optika]. Vrste: internet, modem, router, mesh, switch, nas, pc, tv, phone, printer, camera, other. ") +
                           Loc.L("Naslov »auto« pri usmerjevalniku = privzeti prehod, prazen naslov pri NAS-u = naslov iz razdelka NAS. Primer: »Mesh dnevna, 192.168.50.2, mesh, Usmerjevalnik, wifi«."));
            // vrstice, ki jih NetDevice.Parse zavrne, izpadejo (kot pri Settings.Load)
            var devices = Lines(p, ref y, S(130), () => settings.Network.Select(d => d.ToString()),
                l => settings.Network = l.Select(NetDevice.Parse).Where(d => d != null).ToList(), "Network");
            var defaults = Btn(Loc.L("Privzeti seznam"), Theme.Card, Theme.Text);
            defaults.SetBounds(S(20), y, S(160), S(30)); p.Controls.Add(defaults); y += S(44);
            // This replaces the text only. Nothing reaches settings until Save.
            defaults.Click += (o, e) => devices.Lines = NetDevice.Defaults().Select(d => d.ToString()).ToArray();

            y = Heading(p, y, Loc.L("Storitve"));
            y = Note(p, y, Loc.L("Ena storitev na vrstico: Ime, vrata[, https][, /pot] – npr. »Plex, 32400, /web« ali »Pi-hole, 80, /admin«. Vrata 445 odprejo deljene mape v Raziskovalcu. Preverjajo se samo doma. Aplikacije v Dockerju in paketi DSM (Home Assistant, Pi-hole, Plex, Emby …) se dodajo sami."));
            var services = Lines(p, ref y, S(110), () => settings.Services.Select(x => x.ToString()),
                l => settings.Services = l.Select(ServiceItem.Parse).Where(x => x != null).ToList(), "Services");
            var docker = Btn(Loc.L("Dodaj iz Dockerja"), Theme.Card, Theme.Text);
            docker.SetBounds(S(20), y, S(160), S(30)); p.Controls.Add(docker);
            var status = Small(p, S(188), y + S(6), S(260));
            docker.Click += (o, e) =>
            {
                // Detection needs the container list from a refresh.
                if (!monitor.State.ContainersLoaded) { status.Text = Loc.L("Docker še ni prebran – poskusi čez nekaj sekund."); return; }
                var have = services.Lines.Select(ServiceItem.Parse).Where(x => x != null).ToList();
                // A detected service is skipped if any existing line has the same port or the same
                // name.
                var add = monitor.DetectServices().Where(n => !have.Any(h => h.Port == n.Port || h.Name == n.Name)).ToList();
                // Blank lines are dropped and the new services are appended.
                services.Lines = services.Lines.Where(l => l.Trim().Length > 0).Concat(add.Select(x => x.ToString())).ToArray();
                status.Text = add.Count == 0 ? Loc.L("Ni novih storitev v Dockerju.") : Loc.L("Dodanih: ") + add.Count;
            };
        }

        TextBox haUrl, haToken;
        /// <summary>
        /// This uses the text boxes, not saved settings, so the router and HA pages can test
        /// unsaved values. It works only once BuildHa has run, and it is called only from click
        /// handlers.
        /// </summary>
        Task<List<HAEntity>> HaStates() => HAClient.States(HAClient.Normalize(haUrl.Text.Trim()), haToken.Text.Trim());

        void BuildRouter(Panel p)
        {
            int y = S(16);
            var kind = Combo(p, ref y, Loc.L("Vrsta usmerjevalnika (neobvezno)"), RouterKinds.Labels, () => RouterKinds.Index(settings.RouterKind),
                i => { settings.RouterKind = RouterKinds.Ids[i]; settings.RouterChosen = true; }, "RouterKind");
            var detect = Btn(Loc.L("Prepoznaj samodejno"), Theme.Card, Theme.Text);
            detect.SetBounds(S(20), y, S(160), S(30)); p.Controls.Add(detect);
            var found = Small(p, S(188), y + S(6), S(260)); y += S(42);
            var host = Field(p, ref y, Loc.L("Naslov usmerjevalnika"), () => settings.RouterHost, v => settings.RouterHost = v.Trim(), "", "RouterHost");
            var user = Field(p, ref y, Loc.L("Uporabnik"), () => settings.RouterUser, v => settings.RouterUser = v.Trim(), "", "RouterUser");
            var pass = Field(p, ref y, Loc.L("Geslo"), () => settings.RouterPassword, v => settings.RouterPassword = v, "", "RouterPassword");
            pass.UseSystemPasswordChar = true;
            var note = Small(p, S(20), y, S(428)); note.Height = S(48); note.ForeColor = Theme.Tertiary; y += S(52);
            Action kindUi = () =>
            {
                string k = RouterKinds.Ids[Math.Max(0, kind.SelectedIndex)];
                SetPlaceholder(host, RouterKinds.HostHint(k));
                SetPlaceholder(user, k == "asus" ? "admin" : k == "fritz" ? Loc.L("prazno = samodejno") : "");
                note.Text = RouterKinds.Note(k);
            };
            kind.SelectedIndexChanged += (o, e) => kindUi();
            fills.Add(kindUi);
            detect.Click += async (o, e) =>
            {
                detect.Enabled = false; found.ForeColor = Theme.Secondary; found.Text = Loc.L("Prepoznavam usmerjevalnik …");
                NetTools.Gateway(out string gw, out _);
                // Without a default gateway, no detection is tried.
                var guess = gw == null ? null : await RouterTools.Detect(gw);
                if (guess == null || guess.Kind == "none") { found.ForeColor = Theme.WarnText; found.Text = Loc.L("Samodejna prepoznava ni uspela – izberi vrsto ročno (ali Brez)."); }
                else { found.ForeColor = Theme.GoodText; found.Text = Loc.L("Prepoznan: ") + guess.Label + " ✓"; kind.SelectedIndex = RouterKinds.Index(guess.Kind); }
                detect.Enabled = true;
            };

            // senzorji HA za usmerjevalnik »prek Home Assistanta«; prazno = HaRouter.Suggest
            var chosen = new List<string>();
            var pick = Btn("", Theme.Card, Theme.Text);
            pick.SetBounds(S(20), y, S(210), S(30)); p.Controls.Add(pick);
            var picked = Small(p, S(238), y + S(6), S(210)); y += S(42);
            Action show = () =>
            {
                pick.Text = chosen.Count == 0 ? Loc.L("Izberi senzorje (samodejno) …") : Loc.L("Izberi senzorje …");
                picked.Text = chosen.Count == 0 ? "" : Loc.L("Izbranih senzorjev: ") + chosen.Count;
            };
            // The list is copied, so picking sensors does not touch settings until the apply.
            fills.Add(() => { chosen = settings.RouterHaEntities.ToList(); show(); });
            applies.Add(() => settings.RouterHaEntities = chosen.ToList());
            pick.Click += async (o, e) =>
            {
                pick.Enabled = false; picked.ForeColor = Theme.Secondary; picked.Text = Loc.L("Nalagam entitete …");
                // A cancelled picker returns null and keeps the earlier choice.
                try { var sel = PickEntities(this, s, await HaStates(), chosen); if (sel != null) chosen = sel; picked.ForeColor = Theme.Secondary; show(); }
                catch (Exception ex) { picked.ForeColor = Theme.WarnText; picked.Text = ex.Message; }
                pick.Enabled = true;
            };

            var test = Btn(Loc.L("Preveri"), Theme.Card, Theme.Text);
            test.SetBounds(S(20), y, S(120), S(30)); p.Controls.Add(test);
            var status = Small(p, S(148), y + S(2), S(300)); status.Height = S(48);
            test.Click += async (o, e) =>
            {
                test.Enabled = false; status.ForeColor = Theme.Secondary; status.Text = Loc.L("Preverjam …");
                try
                {
                    NetTools.Gateway(out string gw, out _);
                    // This reads with the values in the boxes and the sensors picked so far,
                    // without saving.
                    var snap = await RouterTools.Read(RouterKinds.Ids[Math.Max(0, kind.SelectedIndex)], host.Text, user.Text, pass.Text, gw, HaStates, chosen);
                    status.ForeColor = Theme.GoodText; status.Text = RouterTools.Summary(snap);
                }
                catch (Exception ex) { status.ForeColor = Theme.WarnText; status.Text = ex.Message; }
                test.Enabled = true;
            };
        }

        void BuildHa(Panel p)
        {
            int y = S(16);
            haUrl = Field(p, ref y, Loc.L("Naslov Home Assistanta (neobvezno)"), () => settings.HaUrl, v => settings.HaUrl = v.Trim(), Loc.L("npr. http://homeassistant.local:8123"), "HaUrl");
            haToken = Field(p, ref y, Loc.L("Dolgotrajni žeton (Long-lived access token)"), () => settings.HaToken, v => settings.HaToken = v, Loc.L("profil v HA → Varnost → Dolgotrajni žetoni"), "HaToken");
            haToken.UseSystemPasswordChar = true;
            y = Heading(p, y, Loc.L("Entitete na zavihku Dom (ena na vrstico)"));
            var list = Lines(p, ref y, S(170), () => settings.HaEntities,
                l => settings.HaEntities = l.Select(x => x.Trim()).Where(x => x.Length > 0).ToList(), "HaEntities");
            var show = Btn(Loc.L("Prikaži entitete …"), Theme.Card, Theme.Text);
            show.SetBounds(S(20), y, S(160), S(30)); p.Controls.Add(show);
            var status = Small(p, S(188), y + S(6), S(260)); y += S(42);
            show.Click += async (o, e) =>
            {
                show.Enabled = false; status.ForeColor = Theme.Secondary; status.Text = Loc.L("Nalagam entitete …");
                try
                {
                    var all = await HaStates();
                    status.ForeColor = Theme.GoodText; status.Text = Loc.L("Povezano ✓ · entitet: ") + all.Count;
                    // Lines already in the box come first in the result. Cancelling leaves the box
                    // unchanged.
                    var sel = PickEntities(this, s, all, list.Lines.Select(x => x.Trim()).Where(x => x.Length > 0).ToList());
                    if (sel != null) list.Lines = sel.ToArray();
                }
                catch (Exception ex) { status.ForeColor = Theme.WarnText; status.Text = ex.Message; }
                show.Enabled = true;
            };
            Note(p, y, Loc.L("Npr. climate.toplotna_crpalka, light.dnevna, vacuum.roborock. Žeton je shranjen šifrirano (DPAPI)."));
        }

        static readonly string[] Looks = { "system", "dark", "light" }, Languages = { "auto", "sl", "en" };

        void BuildGeneral(Panel p)
        {
            int y = S(16);
            var look = Combo(p, ref y, Loc.L("Videz"), new[] { Loc.L("Kot Windows"), Loc.L("Temni"), Loc.L("Svetli") },
                () => Math.Max(0, Array.IndexOf(Looks, settings.Appearance ?? "system")), i => settings.Appearance = Looks[i], "Appearance");
            // This previews the theme at once and is ignored while filling. Cancel restores the
            // saved theme.
            look.SelectedIndexChanged += (o, e) => { if (!filling) Theme.Switch(Looks[Math.Max(0, look.SelectedIndex)], this); };
            Combo(p, ref y, Loc.L("Jezik"), new[] { Loc.L("Kot Windows"), "Slovenščina", "English" },
                () => Math.Max(0, Array.IndexOf(Languages, settings.Language ?? "auto")), i => settings.Language = Languages[i], "Language");
            Combo(p, ref y, Loc.L("Zavihki v oknu"), new[] { Loc.L("Ikone"), Loc.L("Napisi") }, () => settings.TabStyle == "labels" ? 1 : 0,
                i => settings.TabStyle = i == 1 ? "labels" : "icons", "TabStyle");
            Combo(p, ref y, Loc.L("Bližnjica za odpiranje od kjerkoli"), HotKeyWindow.Labels, () => settings.Hotkey, i => settings.Hotkey = i, "Hotkey");
            var start = Check(p, ref y, Loc.L("Zaženi NASBar ob prijavi v Windows"), () => settings.StartWithWindows, v => settings.StartWithWindows = v, "StartWithWindows");
            // Packaged installs show this box disabled, and the tray does not write startup for
            // them.
            if (Product.IsPackaged) { start.Enabled = false; y = Note(p, y, Loc.L("Zagon ob prijavi vklopiš ali izklopiš v Nastavitvah Windows → Aplikacije → Zagon.")); }
            // Settings.Load ne sprejme manj kot 10 s
            var refresh = new NumericUpDown { Minimum = 10, Maximum = int.MaxValue, Name = "RefreshSeconds", BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
            Caption(p, y, Loc.L("Osveževanje v ozadju") + " (s)");
            refresh.SetBounds(S(288), y, S(160), S(24)); p.Controls.Add(refresh); y += S(36);
            // The value is clamped because setting a value below Minimum makes NumericUpDown
            // throw.
            fills.Add(() => refresh.Value = Math.Max(10, settings.RefreshSeconds));
            applies.Add(() => settings.RefreshSeconds = (int)refresh.Value);
            Check(p, ref y, Loc.L("Demo način – izmišljeni podatki (brez NAS-a)"), () => settings.Demo, v => settings.Demo = v, "Demo");

            y = Heading(p, y, Loc.L("Posodobitve NASBar"));
            Check(p, ref y, Loc.L("Samodejno preverjaj posodobitve"), () => settings.AutoUpdate, v => settings.AutoUpdate = v, "AutoUpdate");
            Field(p, ref y, Loc.L("Mapa s posodobitvami na NAS-u"), () => settings.UpdateFolder, v => settings.UpdateFolder = v.Trim(), Loc.L("prazno = /home/NASBar ali <mapa prenosov>/NASBar"), "UpdateFolder");
            Note(p, y, Loc.L("Nove verzije NASBar (latest.json + NASBar-Setup-x.y.z.exe) daš v to mapo na NAS-u; NASBar jih najde doma in zdoma in se posodobi z enim klikom."));
        }

        void BuildLicense(Panel p)
        {
            int y = S(16);
            var state = Small(p, S(20), y, S(428)); state.ForeColor = Theme.Text; y += S(30);
            fills.Add(() => state.Text = string.IsNullOrEmpty(settings.LicenseKey) ? "" : Loc.L("Licenca: ") + settings.LicenseTier);
            // ključ shrani samo uspešna aktivacija
            var key = Field(p, ref y, Loc.L("Licenčni ključ"), () => settings.LicenseKey, v => { }, "", "LicenseKey");
            var act = Btn(Loc.L("Aktiviraj"), Theme.Accent, Color.White); act.Name = "activate";
            act.SetBounds(S(20), y, S(140), S(32)); p.Controls.Add(act);
            var status = Small(p, S(168), y, S(280)); status.Height = S(48); status.Name = "licenseStatus"; y += S(56);
            act.Click += async (o, e) =>
            {
                act.Enabled = false; act.Text = Loc.L("Aktiviram …"); status.Text = "";
                string old = settings.LicenseKey;
                // The key is written to settings because Validate reads it there. Any result other
                // than "valid", or an exception, puts the old key back.
                settings.LicenseKey = key.Text.Trim();
                try
                {
                    var r = await License.Validate(settings, "activate");
                    // Save writes the whole object, including fields applied earlier by a test,
                    // profile switch or removal.
                    if (r.Result == "valid") { settings.Save(); monitor.RefreshLicense(); status.ForeColor = Theme.GoodText; status.Text = Loc.L("Licenca: ") + settings.LicenseTier + " ✓"; }
                    else { settings.LicenseKey = old; status.ForeColor = Theme.WarnText; status.Text = r.Message; }
                }
                catch (Exception ex) { settings.LicenseKey = old; status.ForeColor = Theme.WarnText; status.Text = ex.Message; }
                act.Enabled = true; act.Text = Loc.L("Aktiviraj");
            };
            Note(p, y, Loc.L("Ključ dobiš po nakupu po e-pošti. Prilepi ga v polje in klikni Aktiviraj – ob aktivaciji se enkrat preveri prek interneta, nato NASBar deluje tudi brez povezave. Ena licenca velja za vse tvoje računalnike."));
        }

        // ---- gradniki (kot v čarovniku), vezani na polja nastavitev ----

        void Caption(Panel p, int y, string text)
        {
            var l = new Label { Text = text, AutoSize = false, ForeColor = Theme.Text, BackColor = Theme.Bg };
            l.SetBounds(S(20), y + S(4), S(260), S(20)); p.Controls.Add(l);
        }

        int Heading(Panel p, int y, string text)
        {
            var l = new Label { Text = text, AutoSize = false, ForeColor = Theme.Text, BackColor = Theme.Bg, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
            l.SetBounds(S(20), y + S(6), S(428), S(24)); p.Controls.Add(l);
            return y + S(34);
        }

        TextBox Field(Panel p, ref int y, string label, Func<string> get, Action<string> set, string hint, string name)
        {
            var l = new Label { Text = label, AutoSize = false, ForeColor = Theme.Secondary, BackColor = Theme.Bg, Font = new Font("Segoe UI", 8.5f) };
            l.SetBounds(S(20), y, S(428), S(18)); p.Controls.Add(l);
            var t = new TextBox { Name = name, AccessibleName = label, BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10.5f) };
            t.SetBounds(S(20), y + S(19), S(428), S(28)); p.Controls.Add(t);
            if (!string.IsNullOrEmpty(hint)) SetPlaceholder(t, hint);
            // A null value shows as empty text.
            fills.Add(() => t.Text = get() ?? ""); applies.Add(() => set(t.Text));
            y += S(56);
            return t;
        }

        TextBox Lines(Panel p, ref int y, int height, Func<IEnumerable<string>> get, Action<IEnumerable<string>> set, string name)
        {
            var t = new TextBox { Name = name, Multiline = true, ScrollBars = ScrollBars.Vertical, WordWrap = false, BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) };
            t.SetBounds(S(20), y, S(428), height); p.Controls.Add(t);
            // Whitespace-only lines are dropped before the setter sees them.
            fills.Add(() => t.Lines = get().ToArray()); applies.Add(() => set(t.Lines.Where(l => l.Trim().Length > 0)));
            y += height + S(8);
            return t;
        }

        CheckBox Check(Panel p, ref int y, string label, Func<bool> get, Action<bool> set, string name)
        {
            var c = new CheckBox { Name = name, Text = label, AutoSize = false, ForeColor = Theme.Text, BackColor = Theme.Bg, Font = new Font("Segoe UI", 9.75f) };
            c.SetBounds(S(20), y, S(428), S(24)); p.Controls.Add(c);
            fills.Add(() => c.Checked = get()); applies.Add(() => set(c.Checked));
            y += S(30);
            return c;
        }

        ComboBox Combo(Panel p, ref int y, string label, string[] items, Func<int> get, Action<int> set, string name)
        {
            Caption(p, y, label);
            var cb = new ComboBox { Name = name, AccessibleName = label, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card, ForeColor = Theme.Text };
            cb.Items.AddRange(items);
            cb.SetBounds(S(288), y, S(160), S(24)); p.Controls.Add(cb);
            // The stored index is clamped into range: −1 selects the first item and a too-large
            // index the last. An empty list is left alone.
            fills.Add(() => { if (cb.Items.Count > 0) cb.SelectedIndex = Math.Max(0, Math.Min(cb.Items.Count - 1, get())); });
            // Nothing is written while no item is selected.
            applies.Add(() => { if (cb.SelectedIndex >= 0) set(cb.SelectedIndex); });
            y += S(36);
            return cb;
        }

        Label Small(Panel p, int x, int y, int w)
        {
            var l = new Label { AutoSize = false, ForeColor = Theme.Secondary, BackColor = Theme.Bg, Font = new Font("Segoe UI", 8.75f) };
            l.SetBounds(x, y, w, S(34)); p.Controls.Add(l);
            return l;
        }

        int Note(Panel p, int y, string text)
        {
            var l = new Label { Text = text, AutoSize = false, ForeColor = Theme.Tertiary, BackColor = Theme.Bg, Font = new Font("Segoe UI", 8.5f) };
            int h;
            // The height is that of the text wrapped at the label width, rounded up, plus a small
            // margin. The next control starts 8 scaled px lower.
            using (var g = CreateGraphics()) h = (int)Math.Ceiling(g.MeasureString(text, l.Font, S(428)).Height) + S(4);
            l.SetBounds(S(20), y, S(428), h); p.Controls.Add(l);
            return y + h + S(8);
        }

        // ---- skupni gradniki -------------------------------------------

        /// <summary>Raven gumb v barvah teme; velikost, sidro in klik nastavi klicatelj.</summary>
        public static Button Btn(string text, Color back, Color fore)
        {
            // UseVisualStyleBackColor is off so that BackColor is painted.
            var b = new Button { Text = text, BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        const int EM_SETCUEBANNER = 0x1501;
        /// <summary>
        /// Mono is detected by its runtime type. Under Mono, EM_SETCUEBANNER is not used.
        /// </summary>
        static readonly bool NoCue = Type.GetType("Mono.Runtime") != null;
        /// <summary>
        /// Entries are keyed weakly by text box, so they go away with the box. The one-item array
        /// lets the handler added once read the latest hint.
        /// </summary>
        static readonly ConditionalWeakTable<TextBox, string[]> hints = new ConditionalWeakTable<TextBox, string[]>();

        /// <summary>
        /// Siv namig v praznem polju (Windows: EM_SETCUEBANNER). Ponovni klic zamenja namig, "" ga odstrani.
        /// Kjer sporočila ni (Mono), namig pokaže oznaka v polju.
        /// </summary>
        public static void SetPlaceholder(TextBox t, string hint)
        {
            bool first = !hints.TryGetValue(t, out var h);
            if (first) hints.Add(t, h = new string[1]);
            h[0] = hint ?? "";
            if (!NoCue)
            {
                // The handler is added once per box. It sends the hint again whenever the native
                // handle is recreated.
                if (first) t.HandleCreated += (o, e) => Cue(t, h[0]);
                if (t.IsHandleCreated) Cue(t, h[0]);
                return;
            }
            // The fallback is a label laid over the box.
            var cue = t.Controls["cue"] as Label;
            if (cue == null)
            {
                cue = new Label { Name = "cue", AutoSize = false, Cursor = Cursors.IBeam, Location = new Point(2, 1), ForeColor = Theme.Tertiary };
                cue.Click += (o, e) => t.Focus();
                Action show = () =>
                {
                    cue.BackColor = t.BackColor; cue.Font = t.Font;
                    cue.Size = new Size(Math.Max(0, t.ClientSize.Width - 4), Math.Max(0, t.ClientSize.Height - 2));
                    // The label shows only when the box is empty, unfocused and has a hint.
                    cue.Visible = t.TextLength == 0 && !t.Focused && cue.Text.Length > 0;
                };
                t.TextChanged += (o, e) => show(); t.Enter += (o, e) => show(); t.Leave += (o, e) => show(); t.Resize += (o, e) => show();
                // The action is kept in Tag, so later calls refresh the label without adding
                // handlers again.
                cue.Tag = show;
                t.Controls.Add(cue);
            }
            cue.Text = h[0];
            ((Action)cue.Tag)();
        }

        static void Cue(TextBox t, string hint)
        {
            // wParam 1 keeps the banner visible while the box has focus. Failures are ignored.
            try { SendMessage(t.Handle, EM_SETCUEBANNER, (IntPtr)1, hint); } catch { }
        }

        /// <summary>Izbira entitet Home Assistanta z iskanjem; vrne izbrane entity_id ali null ob preklicu.</summary>
        public static List<string> PickEntities(IWin32Window owner, float scale, List<HAEntity> all, List<string> chosen)
        {
            // A local S is used because the method is static and works with the caller's scale.
            Func<float, int> S = v => (int)(v * scale);
            // Checked ids are kept here, not in the list, so they survive filtering.
            var picked = new HashSet<string>(chosen ?? new List<string>());
            using (var form = new Form())
            {
                form.Text = Loc.L("Entitete iz Home Assistanta");
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.TopMost = true; form.ShowInTaskbar = false;
                form.FormBorderStyle = FormBorderStyle.SizableToolWindow;
                form.ClientSize = new Size(S(520), S(520)); form.MinimumSize = new Size(S(360), S(300));
                form.BackColor = Theme.Bg; form.ForeColor = Theme.Text; form.Font = new Font("Segoe UI", 9.5f);
                form.HandleCreated += (o, e) => Theme.TitleBar(form.Handle);

                var search = new TextBox { Dock = DockStyle.Top, BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10.5f) };
                SetPlaceholder(search, Loc.L("Išči (ime ali entity_id) …"));
                var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.None, IntegralHeight = false };
                var footer = new Panel { Dock = DockStyle.Bottom, Height = S(50), Width = form.ClientSize.Width, BackColor = Theme.Footer };
                var ok = Btn(Loc.L("Dodaj izbrane"), Theme.Accent, Color.White);
                ok.SetBounds(S(280), S(9), S(120), S(32));
                var cancel = Btn(Loc.L("Prekliči"), Theme.Card, Theme.Text);
                cancel.SetBounds(S(408), S(9), S(100), S(32));
                ok.Anchor = cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                footer.Controls.AddRange(new Control[] { ok, cancel });
                form.Controls.Add(list); form.Controls.Add(search); form.Controls.Add(footer);

                // Null input counts as empty. Rows are sorted by entity id.
                var items = (all ?? new List<HAEntity>()).OrderBy(e => e.Id).ToList();
                bool filling = false;
                Action fill = () =>
                {
                    filling = true;
                    string q = search.Text.Trim();
                    list.BeginUpdate(); list.Items.Clear();
                    // Matching is case-insensitive on id or name. An empty search shows every
                    // entity.
                    foreach (var e in items.Where(e => q.Length == 0 || e.Id.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                      (e.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                        list.Items.Add(new Row { Entity = e }, picked.Contains(e.Id));
                    // A placeholder row appears when nothing matches. ItemCheck keeps it
                    // unchecked.
                    if (list.Items.Count == 0) list.Items.Add(Loc.L("(prazno)"));
                    list.EndUpdate();
                    filling = false;
                };
                list.ItemCheck += (o, e) =>
                {
                    // Adding rows with a check state raises ItemCheck, and filling keeps those
                    // events from changing picked.
                    if (filling) return;
                    if (!(list.Items[e.Index] is Row r)) { e.NewValue = CheckState.Unchecked; return; }
                    if (e.NewValue == CheckState.Checked) picked.Add(r.Entity.Id); else picked.Remove(r.Entity.Id);
                };
                search.TextChanged += (o, e) => fill();
                ok.Click += (o, e) => { form.DialogResult = DialogResult.OK; form.Close(); };
                cancel.Click += (o, e) => { form.DialogResult = DialogResult.Cancel; form.Close(); };
                form.AcceptButton = ok; form.CancelButton = cancel;
                fill();

                var result = owner != null ? form.ShowDialog(owner) : form.ShowDialog();
                if (result != DialogResult.OK) return null;
                // vrstni red: najprej že izbrane, nato nove po abecedi
                var keep = (chosen ?? new List<string>()).Where(picked.Contains).ToList();
                return keep.Concat(items.Select(e => e.Id).Where(id => picked.Contains(id) && !keep.Contains(id))).ToList();
            }
        }

        class Row
        {
            public HAEntity Entity;
            /// <summary>
            /// Only the id is shown when the name is empty or equal to it. Otherwise the row shows
            /// the name, then the id.
            /// </summary>
            public override string ToString() => (string.IsNullOrEmpty(Entity.Name) || Entity.Name == Entity.Id ? Entity.Id : Entity.Name + "   ·   " + Entity.Id);
        }
    }
}
