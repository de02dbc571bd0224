/*
 * Runs a first-run setup wizard as a fixed-size dialog that moves through an ordered list of
 * steps, each one a hidden panel in the body plus a glyph, title and subtitle drawn in the header.
 * BuildSteps creates every panel and registers a Step record up front. Go shows one panel, updates
 * the footer buttons and runs that step's Enter hook. Next asks the step's Leave hook before it
 * advances, or calls Finish on the last step. Input stays in the controls; only the appearance
 * buttons and ApplyNas (run by the login test) write into the shared Settings object early. Finish
 * copies everything, saves and closes with OK, while closing any other way reloads settings from
 * disk and reapplies the stored theme.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NASBar
{
    /// <summary>
    /// Prvi zagon: nekaj korakov, da NAS-a ni treba nastavljati v JSON-u.
    /// Vsi podatki se shranijo na koncu (Končaj).
    /// </summary>
    public class SetupWizard : Form
    {
        /// <summary>
        /// Supplies the Settings object and the login test, and holds the runtime State flags that
        /// the wizard clears before testing and after finishing.
        /// </summary>
        readonly NasMonitor monitor;
        /// <summary>
        /// The same instance as monitor.Settings, edited in place, so anything written here is
        /// visible to the rest of the app before Save runs.
        /// </summary>
        readonly Settings settings;
        /// <summary>
        /// DPI scale factor, read once in the constructor; every pixel size and position in the
        /// layout goes through S so that it scales with it.
        /// </summary>
        readonly float s;

        // mere (logično, 100 % DPI)
        const int W = 470, H = 610, HeaderH = 168;

        /// <summary>
        /// header is custom-painted, body holds the step panels, and bar holds the three footer
        /// buttons.
        /// </summary>
        readonly Panel header, body, bar;
        readonly Button back, skip, next;
        /// <summary>
        /// The order of Add calls fixes each step's index; index is a position in this list, and Go
        /// treats index 3 as the login step.
        /// </summary>
        readonly List<Step> steps = new List<Step>();
        /// <summary>
        /// Position of the visible step in steps; changed only by Go.
        /// </summary>
        int index;
        /// <summary>
        /// Set only by Finish, just before Close, so that the FormClosed handler knows not to roll
        /// back the edits.
        /// </summary>
        bool finished;

        /// <summary>
        /// Input controls created in BuildSteps and read later by ApplyNas, FillSummary and Finish.
        /// </summary>
        TextBox local, port, remote, user, password, otp, dest, routerHost, routerUser, routerPass, haUrl, haToken, apiKey, dlUrl, dlUser, dlPass;
        ComboBox nasKind, dlKind;
        /// <summary>
        /// Labels whose text KindUi rewrites for each NAS kind; portLbl and remoteLbl are taken
        /// from their panel's Controls right after Field adds them.
        /// </summary>
        Label portLbl, remoteLbl, remoteNote, loginNote, dlNote;
        /// <summary>
        /// Sub-panels that KindUi and dlUi stack vertically; a hidden one takes no vertical space
        /// because only visible ones advance the running offset.
        /// </summary>
        Panel userBox, passBox, keyBox, otpBox, loginRest, dlBox;
        /// <summary>
        /// References to particular steps; KindUi rewrites the title and subtitle of stepLogin.
        /// </summary>
        Step stepNas, stepRemote, stepLogin;
        CheckBox https, notif, nNas, nDl, nBackup, nSec, startup;
        ListBox found;
        Label findStatus, loginStatus, netInfo, routerStatus, routerNote, haStatus, summary;
        Button findBtn, loginBtn, routerBtn, haBtn;
        ComboBox hotkey, tabs, routerKind;
        Panel routerBox;
        /// <summary>
        /// Makes gateway detection run at most once per wizard, even though the network step's
        /// Enter hook runs on every visit.
        /// </summary>
        bool routerDetected;
        /// <summary>
        /// Working copy of the chosen Home Assistant entities; it is written back to settings only
        /// in Finish.
        /// </summary>
        List<string> haChosen;
        /// <summary>
        /// loginOk and loginTried drive the login step's Leave hook and the Next button text, and
        /// are reset when the NAS kind changes; scanned stops the automatic scan from repeating.
        /// </summary>
        bool loginOk, loginTried, scanned;
        /// <summary>
        /// Layout action for the downloads step, assigned inside BuildSteps; KindUi calls it only
        /// once it has been assigned.
        /// </summary>
        Action dlUi;

        /// <summary>
        /// Sets up the window, footer navigation and every step, then opens on the first step.
        /// </summary>
        public SetupWizard(NasMonitor m)
        {
            monitor = m; settings = m.Settings;
            s = Theme.DpiScale(this);

            Text = Loc.L("NASBar – nastavitev");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true; TopMost = true;
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            // Scaling is done by hand through S, so automatic scaling is turned off to keep the
            // layout from being scaled a second time.
            Font = new Font("Segoe UI", 9.5f); AutoScaleMode = AutoScaleMode.None;
            // Logical size times the scale factor; for example at s = 1.5 the client area is 705 ×
            // 915.
            ClientSize = new Size(S(W), S(H));
            // A failure to set the icon is ignored and the window keeps its default icon.
            try { Icon = Program.AppIcon; } catch { }

            // ToList makes a separate list, so the entity picker can change the selection without
            // touching settings until Finish.
            haChosen = settings.HaEntities.ToList();

            // Double-buffered with ResizeRedraw, so the painted header redraws on resize without
            // flicker.
            header = new DoubleBufferedPanel { Dock = DockStyle.Top, Height = S(HeaderH), BackColor = Theme.Bg };
            header.Paint += PaintHeader;

            bar = new Panel { Dock = DockStyle.Bottom, Height = S(60), BackColor = Theme.Footer };
            body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            // The Fill panel is added first so that, in WinForms docking order, header and bar
            // claim their edges before body fills whatever space is left.
            Controls.Add(body); Controls.Add(bar); Controls.Add(header);

            back = SettingsForm.Btn(Loc.L("‹  Nazaj"), Theme.Card, Theme.Text);
            skip = SettingsForm.Btn(Loc.L("Preskoči"), Theme.Footer, Theme.Secondary);
            next = SettingsForm.Btn(Loc.L("Naprej  ›"), Theme.Accent, Color.White);
            // Absolute logical positions inside the 470-wide bar; Next spans 324 to 454, leaving a
            // 16 margin on the right to match Back on the left.
            back.SetBounds(S(16), S(13), S(100), S(34)); next.SetBounds(S(324), S(13), S(130), S(34));
            skip.SetBounds(S(216), S(13), S(100), S(34));
            bar.Controls.AddRange(new Control[] { back, skip, next });

            // Back and Skip call Go directly, so they bypass the current step's Leave hook; Go
            // ignores indices outside the list, so Back on the first step does nothing.
            back.Click += (o, e) => Go(index - 1);
            skip.Click += (o, e) => Go(index + 1);
            // Next runs through an async handler because the login step may await a test before it
            // moves on.
            next.Click += async (o, e) => await Next();

            // BuildSteps has to run before Go(0), since Go and PaintHeader index into steps.
            BuildSteps();
            Go(0);

            // Rolls back unsaved changes when the window closes without Finish, because earlier
            // edits went straight into the shared settings object.
            FormClosed += (o, e) =>
            {
                if (finished) return;
                // Copies the stored values back over the in-memory settings; if loading throws,
                // the exception is swallowed and settings stay as they are.
                try { settings.CopyFrom(Settings.Load()); } catch { }
                // Reapplies the stored appearance, since the appearance buttons switch the theme
                // live while the wizard is open.
                Theme.Apply(settings.Appearance);
            };
        }

        /// <summary>
        /// Scales a logical size and truncates toward zero; for example at s = 1.25, S(470) = 587
        /// and S(6) = 7.
        /// </summary>
        int S(float v) => (int)(v * s);
        /// <summary>
        /// Theme.TitleBar needs the native window handle, so it runs only after
        /// base.OnHandleCreated has created it.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Theme.TitleBar(Handle); }

        // ---- glava s pikami in ikono -----------------------------------

        void PaintHeader(object o, PaintEventArgs e)
        {
            // Paints progress dots for all steps, a gradient icon tile, and the title and subtitle
            // of steps[index]; Go invalidates the header so this reruns on every step change.
            var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var st = steps[index];

            // pike korakov
            int n = steps.Count;
            // Inactive dots are d wide, the current one is activeW wide, and gap separates them;
            // with 9 steps at s = 1 the row is 8 × 12 + 20 = 116 wide and starts at (470 − 116) /
            // 2 = 177.
            float d = 6 * s, gap = 6 * s, activeW = 20 * s;
            float total = (n - 1) * (d + gap) + activeW;
            float x = (header.Width - total) / 2f, y = 16 * s;
            for (int i = 0; i < n; i++)
            {
                // The current step is drawn as a wide pill in full accent, earlier steps as
                // semi-transparent accent dots, and later steps as faint overlay dots.
                float wd = i == index ? activeW : d;
                Gfx.FillRound(g, new RectangleF(x, y, wd, d), d / 2,
                    i == index ? Theme.Accent : i < index ? Gfx.A(Theme.Accent, 120) : Gfx.A(Theme.Overlay, 34));
                x += wd + gap;
            }

            // ikona v mehurčku
            float sz = 54 * s;
            // The icon tile is horizontally centred, 36 logical pixels below the top and 54
            // square.
            var box = new RectangleF((header.Width - sz) / 2, 36 * s, sz, sz);
            // The glow rectangle reaches 30 beyond the tile on each side and 10 above it, so the
            // halo shows around the tile.
            Gfx.Glow(g, new RectangleF(box.X - 30 * s, box.Y - 10 * s, sz + 60 * s, sz + 34 * s), Gfx.A(Theme.Accent, 60));
            using (var path = Gfx.Round(box, 15 * s))
            using (var lg = new LinearGradientBrush(box, Theme.Accent, Theme.Accent2, 45f))
                g.FillPath(lg, path);
            Icons.Draw(g, st.Glyph, box, 24 * s, Color.White);

            // Font sizes are given in pixels and multiplied by s because automatic scaling is off;
            // the title sits 10 below the tile.
            using (var title = new Font("Segoe UI", 17f * s, FontStyle.Bold, GraphicsUnit.Pixel))
                Gfx.Text(g, st.Title, title, Theme.Text, 0, 36 * s + sz + 10 * s, header.Width, 1);
            // The subtitle wraps inside 30-pixel side margins, 38 below the tile.
            using (var sub = new Font("Segoe UI", 12f * s, GraphicsUnit.Pixel))
                Gfx.Wrap(g, st.Sub, sub, Theme.Secondary, 30 * s, 36 * s + sz + 38 * s, header.Width - 60 * s, true);
        }

        // ---- koraki ------------------------------------------------------

        static readonly string[] Looks = { "system", "dark", "light" };
        /// <summary>
        /// The three appearance toggle buttons, in the same order as Looks.
        /// </summary>
        RadioButton[] looks;

        /// <summary>
        /// Builds every step in display order: each section creates a hidden panel, lays controls
        /// out with a running y offset that the helpers advance, and registers the panel with Add,
        /// which fixes its step index.
        /// </summary>
        void BuildSteps()
        {
            // --- videz
            var pAppear = NewPanel();
            int yA = 0;
            yA = Label(pAppear, yA, Loc.L("Videz aplikacije"));
            looks = new RadioButton[3];
            string[] names = { Loc.L("Kot Windows"), Loc.L("Temni"), Loc.L("Svetli") };
            // Splits the 422-wide row into three buttons with two 8-pixel gaps; at s = 1 each is
            // (422 − 16) / 3 = 135 wide.
            int appW = (S(422) - S(16)) / 3;
            for (int i = 0; i < 3; i++)
            {
                // Copies the loop variable, because a C# for loop shares one variable across
                // iterations and every closure would otherwise see 3.
                int idx = i;
                var rb = new RadioButton
                {
                    Text = names[i], Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter,
                    FlatStyle = FlatStyle.Flat, BackColor = Theme.Card, ForeColor = Theme.Text,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand
                };
                rb.FlatAppearance.BorderColor = Theme.Border;
                rb.FlatAppearance.CheckedBackColor = Theme.Accent;
                rb.SetBounds(S(24) + i * (appW + S(8)), yA, appW, S(36));
                // A missing appearance counts as "system", so a fresh install starts with the
                // first button selected.
                rb.Checked = (settings.Appearance ?? "system") == Looks[i];
                // CheckedChanged fires for the button being unchecked too, so only the newly
                // checked one acts; it switches the theme at once and writes settings.Appearance,
                // which the FormClosed handler rolls back if the wizard is cancelled.
                rb.CheckedChanged += (o, e) =>
                {
                    if (!rb.Checked) return;
                    settings.Appearance = Looks[idx];
                    Theme.Switch(Looks[idx], this);
                    StyleLooks();
                    header.Invalidate();
                };
                looks[i] = rb; pAppear.Controls.Add(rb);
            }
            // Applies the checked or unchecked colours once for the initial selection.
            StyleLooks();
            yA += S(50);
            yA = Note(pAppear, yA, Loc.L("V nekaj korakih povežeš NAS, nastaviš dostop od zunaj, obvestila, domače omrežje in Home Assistant. ") +
                                   Loc.L("Neobvezne korake lahko preskočiš, vse pa pozneje spremeniš v Nastavitvah (zobnik v oknu NASBar)."));
            Add("\uEDA2", Loc.L("Dobrodošel v NASBar"), Loc.L("Nastavitev traja približno dve minuti."), pAppear);

            // --- NAS doma
            var p1 = NewPanel();
            int y = 0;
            y = Label(p1, y, Loc.L("Vrsta NAS-a"));
            nasKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card, ForeColor = Theme.Text, Font = new Font("Segoe UI", 10f) };
            nasKind.Items.AddRange(NasKinds.All.Select(NasKinds.Label).ToArray());
            // An unknown kind makes IndexOf return −1, which Math.Max turns into the first entry.
            nasKind.SelectedIndex = Math.Max(0, Array.IndexOf(NasKinds.All, NasKinds.Normalize(settings.Kind)));
            // The combo is shifted up 3 to line up with the label row, and y then moves 36 down to
            // the next row.
            nasKind.SetBounds(S(24), y - S(3), S(422), S(28)); p1.Controls.Add(nasKind); y += S(36);

            findBtn = SettingsForm.Btn(Loc.L("Poišči NAS v omrežju"), Theme.Accent, Color.White);
            findBtn.SetBounds(S(24), y, S(190), S(32)); p1.Controls.Add(findBtn);
            findStatus = Small(p1, S(222), y + S(7), S(224), "");
            findStatus.Height = S(22);
            y += S(40);
            found = new ListBox { BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f), IntegralHeight = false };
            found.SetBounds(S(24), y, S(422), S(56)); p1.Controls.Add(found);
            y += S(64);

            local = Field(p1, ref y, Loc.L("Lokalni naslov NAS-a (IP ali ime)"), settings.LocalHost, "");
            https = Check(p1, ref y, Loc.L("HTTPS (vrata 5001, priporočeno)"), settings.Https);
            port = Field(p1, ref y, Loc.L("Vrata DSM"), settings.Port.ToString(), "5001");
            // Field adds a label and then a text box, so the second-to-last control is the port
            // field's label.
            portLbl = (Label)p1.Controls[p1.Controls.Count - 2];
            findBtn.Click += async (o, e) => await Scan();
            // Choosing a discovered NAS fills kind, address, HTTPS and port; the HTTPS change may
            // first adjust the port, but the port assignment comes last, so the discovered port
            // wins.
            found.SelectedIndexChanged += (o, e) =>
            {
                // Does nothing when the selection is cleared or the item is not a FoundNas.
                if (!(found.SelectedItem is FoundNas f)) return;
                nasKind.SelectedIndex = Math.Max(0, Array.IndexOf(NasKinds.All, f.Kind));
                local.Text = f.Ip; https.Checked = f.Https; port.Text = f.Port.ToString();
            };
            // Rewrites the port only while it is empty or still the default for the previous
            // protocol, so a hand-entered port survives toggling HTTPS.
            https.CheckedChanged += (o, e) =>
            {
                string k = Kind;
                if (port.Text.Trim() == string.Empty || port.Text.Trim() == NasKinds.DefaultPort(k, !https.Checked).ToString())
                    port.Text = NasKinds.DefaultPort(k, https.Checked).ToString();
            };
            // Changing the kind re-lays out the login fields and may suggest a new default port.
            nasKind.SelectedIndexChanged += (o, e) => KindUi();
            // The first visit with an empty address starts a background scan; the discarded task
            // lets Enter return at once.
            Add("\uEDA2", Loc.L("Tvoj NAS doma"), Loc.L("Poiščem NAS v domačem omrežju – ali izberi vrsto in vpiši njegov naslov. Če si zdaj zdoma, pusti prazno."), p1,
                onEnter: () => { if (!scanned && string.IsNullOrWhiteSpace(local.Text)) _ = Scan(); });
            // Keeps a handle on the step that Add just appended.
            stepNas = steps[steps.Count - 1];

            // --- dostop od zunaj
            var p2 = NewPanel();
            y = 0;
            remote = Field(p2, ref y, Loc.L("QuickConnect ID ali DDNS naslov"), settings.Remote, Loc.L("npr. mojnas  ali  https://ime.synology.me:5001"));
            // Same lookup as for the port label: the label added just before the text box.
            remoteLbl = (Label)p2.Controls[p2.Controls.Count - 2];
            // The two trailing newlines make Note measure extra height, so remoteNote has room for
            // the text KindUi swaps in, because remoteNote is not measured again.
            y = Note(p2, y, Loc.L("QuickConnect ID najdeš v DSM → Nadzorna plošča → Zunanji dostop → QuickConnect (tisti, ki ga v brskalniku uporabljaš kot ime.quickconnect.to). ") +
                            Loc.L("Na modemu ni treba nastaviti ničesar. NASBar doma sam uporabi lokalni naslov, zdoma pa QuickConnect.") + "\n\n");
            remoteNote = (Label)p2.Controls[p2.Controls.Count - 1];
            Add("\uE774", Loc.L("Dostop od zunaj"), Loc.L("Da NASBar dela tudi v službi ali na poti."), p2, optional: true);
            stepRemote = steps[steps.Count - 1];

            // --- login
            var p3 = NewPanel();
            y = 0;
            // The login step is built from separate sub-panels, each laid out with its own offset
            // k and sized to its content, so KindUi can show only the ones the selected kind uses
            // and stack them.
            keyBox = SubPanel(p3);
            { int k = 0; apiKey = Field(keyBox, ref k, Loc.L("API ključ"), settings.ApiKey, ""); apiKey.UseSystemPasswordChar = true; keyBox.Height = k; }
            userBox = SubPanel(p3);
            { int k = 0; user = Field(userBox, ref k, Loc.L("Uporabnik DSM"), settings.User, "admin"); userBox.Height = k; }
            passBox = SubPanel(p3);
            { int k = 0; password = Field(passBox, ref k, Loc.L("Geslo"), settings.Password, ""); password.UseSystemPasswordChar = true; passBox.Height = k; }
            otpBox = SubPanel(p3);
            { int k = 0; otp = Field(otpBox, ref k, Loc.L("2FA koda (samo, če jo DSM zahteva)"), "", "123456"); otpBox.Height = k; }
            loginRest = SubPanel(p3);
            { int k = 0;
              loginBtn = SettingsForm.Btn(Loc.L("Preveri povezavo"), Theme.Card, Theme.Text);
              loginBtn.SetBounds(S(24), k, S(160), S(32)); loginRest.Controls.Add(loginBtn);
              loginStatus = Small(loginRest, S(192), k, S(254), "");
              loginStatus.Height = S(48);
              k += S(56);
              // Note sizes loginNote for this default text; KindUi replaces it per kind and
              // measures it again.
              k = Note(loginRest, k, Loc.L("Geslo je shranjeno šifrirano z Windows DPAPI (vezano na tvoj Windows račun). Pri 2FA vpiši trenutno kodo – DSM si računalnik zapomni. Za vse podatke je potreben skrbnik; navaden uporabnik vidi prenose in prostor.") + "\n\n");
              loginNote = (Label)loginRest.Controls[loginRest.Controls.Count - 1];
              loginRest.Height = k; }
            loginBtn.Click += async (o, e) => await TestLogin();
            // The first Next press on this step, before any test, starts a login test and blocks;
            // once a test has run, pass or fail, Next moves on, and a passing test advances by
            // itself through TestLoginThenNext.
            Add("\uE77B", Loc.L("Prijava v DSM"), Loc.L("Za stanje diskov, prenose, kopije in ponovni zagon."), p3,
                leave: () =>
                {
                    if (loginOk || loginTried) return true;
                    _ = TestLoginThenNext();
                    return false;
                });
            stepLogin = steps[steps.Count - 1];

            // --- prenosi + obvestila
            var p4 = NewPanel();
            y = 0;
            // A missing download client counts as "auto"; an unknown one maps to index −1 and then
            // to the first entry.
            dlKind = Combo(p4, ref y, Loc.L("Program za prenose"), TorrentClients.Kinds.Select(TorrentClients.Label).ToArray(),
                Math.Max(0, Array.IndexOf(TorrentClients.Kinds, settings.DlKind ?? "auto")));
            // Widens the combo and moves it left so its right edge stays at 201 + 245 = 446, the
            // same edge Combo uses.
            dlKind.Width = S(245); dlKind.Left = S(201);
            dlBox = SubPanel(p4); dlBox.Top = y;
            { int k = 0;
              dlUrl = Field(dlBox, ref k, Loc.L("Naslov (neobvezno)"), settings.DlUrl, Loc.L("prazno = NAS + privzeta vrata (qBittorrent 8080, Transmission 9091)"));
              dlUser = Field(dlBox, ref k, Loc.L("Uporabnik"), settings.DlUser, "admin");
              dlPass = Field(dlBox, ref k, Loc.L("Geslo"), settings.DlPassword, "");
              dlPass.UseSystemPasswordChar = true; dlBox.Height = k; }
            // Top of the region under the combo whose contents dlUi arranges.
            int dlTop = y;
            dlNote = new Label { AutoSize = false, ForeColor = Theme.Tertiary, BackColor = Theme.Bg, Font = new Font("Segoe UI", 8.5f) };
            p4.Controls.Add(dlNote);
            var restBox = SubPanel(p4);
            { int k = 0;
              dest = Field(restBox, ref k, Loc.L("Mapa za nove torrente na NAS-u (neobvezno)"), settings.DownloadDestination,
                  Loc.L("prazno = privzeta mapa programa za prenose"));
              k += S(4);
              notif = Check(restBox, ref k, Loc.L("Obvestila Windows"), settings.Notifications);
              nNas = Check(restBox, ref k, Loc.L("    NAS ni dosegljiv / spet deluje, diski"), settings.NotifyNAS);
              nDl = Check(restBox, ref k, Loc.L("    Končani in dodani prenosi"), settings.NotifyDownloads);
              nBackup = Check(restBox, ref k, Loc.L("    Varnostne kopije"), settings.NotifyBackup);
              nSec = Check(restBox, ref k, Loc.L("    Varnost in posodobitve"), settings.NotifySecurity);
              restBox.Height = k; }
            // Re-lays out the downloads step: the address and login fields appear only for
            // qBittorrent or Transmission, the note text depends on the client and the NAS kind,
            // and the notification block is pushed below the measured note.
            dlUi = () =>
            {
                string client = TorrentClients.Kinds[Math.Max(0, dlKind.SelectedIndex)];
                bool manual = client == "qbittorrent" || client == "transmission";
                int yy = dlTop; dlBox.Visible = manual; if (manual) { dlBox.Top = yy; yy += dlBox.Height; }
                string kind = Kind;
                dlNote.Text = manual ? Loc.L("Spletni vmesnik programa mora biti vklopljen (qBittorrent: Orodja → Možnosti → Spletni vmesnik).") :
                    client == "none" ? Loc.L("Brez prenosov – zavihek Prenosi ostane prazen.") :
                    (kind == "synology" || kind == "qnap") ? Loc.L("Uporabi se Download Station na NAS-u.") :
                    Loc.L("Za ta NAS izberi qBittorrent ali Transmission (npr. v Dockerju) – sicer zavihek Prenosi ostane prazen.");
                int nh;
                // Measures the wrapped note at the 422 width and adds 4 of padding so the last
                // line is not clipped.
                using (var gg = CreateGraphics()) nh = (int)Math.Ceiling(gg.MeasureString(dlNote.Text, dlNote.Font, S(422)).Height) + S(4);
                dlNote.SetBounds(S(24), yy, S(422), nh); yy += nh + S(10);
                restBox.Top = yy;
            };
            dlKind.SelectedIndexChanged += (o, e) => dlUi();
            // The per-category notification boxes are enabled only while the main notification box
            // is checked.
            notif.CheckedChanged += (o, e) => { nSec.Enabled = nBackup.Enabled = nDl.Enabled = nNas.Enabled = notif.Checked; };
            // Enter reruns dlUi because the NAS kind chosen two steps earlier changes the note.
            Add("\uE896", Loc.L("Prenosi in obvestila"), Loc.L(".torrent datoteke lahko pozneje tudi povlečeš v okno NASBar."), p4,
                optional: true, onEnter: () => dlUi());

            // --- domače omrežje
            var p5 = NewPanel();
            y = 0;
            netInfo = Small(p5, S(24), y, S(422), "");
            netInfo.Height = S(40); netInfo.ForeColor = Theme.Text; netInfo.Font = new Font("Segoe UI", 9.5f); y += S(46);
            y = Note(p5, y, Loc.L("Zemljevid Internet → usmerjevalnik → NAS se naredi sam. Mesh vozlišča, tiskalnike, kamere … dodaš pozneje v Nastavitve → Domače omrežje."));
            y = Label(p5, y, Loc.L("Usmerjevalnik"));
            routerKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card, ForeColor = Theme.Text, Font = new Font("Segoe UI", 10f) };
            routerKind.Items.AddRange(RouterKinds.Labels);
            routerKind.SelectedIndex = RouterKinds.Index(settings.RouterKind);
            routerKind.SetBounds(S(24), y - S(3), S(422), S(28)); p5.Controls.Add(routerKind); y += S(30);
            routerStatus = Small(p5, S(24), y, S(422), "");
            routerStatus.Height = S(20); y += S(22);

            // Container for the router fields; routerUi replaces its initial 300 height with the
            // height of what it shows.
            routerBox = new Panel { BackColor = Theme.Bg };
            routerBox.SetBounds(0, y, S(446), S(300));
            p5.Controls.Add(routerBox);
            var hostBox = new Panel { BackColor = Theme.Bg };
            routerBox.Controls.Add(hostBox);
            { int k = 0;
              routerHost = Field(hostBox, ref k, Loc.L("Naslov usmerjevalnika"), settings.RouterHost, "");
              hostBox.SetBounds(0, 0, S(446), k); }
            var loginBox = new Panel { BackColor = Theme.Bg };
            routerBox.Controls.Add(loginBox);
            { int k = 0;
              routerUser = Field(loginBox, ref k, Loc.L("Uporabnik"), settings.RouterUser, "");
              routerPass = Field(loginBox, ref k, Loc.L("Geslo"), settings.RouterPassword, "");
              routerPass.UseSystemPasswordChar = true;
              loginBox.SetBounds(0, 0, S(446), k); }
            routerBtn = SettingsForm.Btn(Loc.L("Preveri"), Theme.Card, Theme.Text);
            routerBox.Controls.Add(routerBtn);
            // Placed by routerUi; it is shown only for router kinds that can be tested.
            var routerTestStatus = Small(routerBox, 0, 0, S(294), "");
            routerTestStatus.Height = S(36);
            routerNote = new Label { AutoSize = false, ForeColor = Theme.Tertiary, BackColor = Theme.Bg, Font = new Font("Segoe UI", 8.5f) };
            routerBox.Controls.Add(routerNote);

            // Stacks the host fields, login fields, test row and note for the selected router
            // kind; "none" and "ha" get no test button, and "ha" adds a hint about the next step.
            Action routerUi = () =>
            {
                string k = RouterKinds.Ids[Math.Max(0, routerKind.SelectedIndex)];
                int yy = 0;
                bool needHost = RouterKinds.UsesHost(k), needLogin = RouterKinds.UsesLogin(k);
                bool needTest = k != "none" && k != "ha";
                hostBox.Visible = needHost; if (needHost) { hostBox.Top = yy; yy += hostBox.Height; }
                loginBox.Visible = needLogin; if (needLogin) { loginBox.Top = yy; yy += loginBox.Height; }
                SettingsForm.SetPlaceholder(routerHost, RouterKinds.HostHint(k));
                // The user placeholder depends on the kind: a default name for "asus", an auto
                // hint for "fritz", and nothing otherwise.
                SettingsForm.SetPlaceholder(routerUser, k == "asus" ? "admin" : k == "fritz" ? Loc.L("prazno = samodejno") : "");
                routerBtn.Visible = routerTestStatus.Visible = needTest;
                if (needTest) { routerBtn.SetBounds(S(24), yy, S(120), S(30)); routerTestStatus.SetBounds(S(152), yy + S(2), S(270), S(36)); yy += S(40); }
                // Clears an earlier test result when the kind changes.
                routerTestStatus.Text = "";
                routerNote.Text = RouterKinds.Note(k) + (k == "ha" ? Loc.L(" Home Assistant povežeš v naslednjem koraku.") : "");
                int nh;
                using (var gg = CreateGraphics()) nh = (int)Math.Ceiling(gg.MeasureString(routerNote.Text, routerNote.Font, S(422 - 24)).Height) + S(4);
                routerNote.SetBounds(S(24), yy, S(422 - 24), nh); yy += nh;
                // Adds a small bottom margin after the note.
                routerBox.Height = yy + S(8);
            };
            // Runs once so the initial kind is laid out before the step is first shown.
            routerUi();
            routerKind.SelectedIndexChanged += (o, e) => routerUi();

            // Tests the router with the values in the form; the entity source passed in returns an
            // empty list; success shows the summary, any exception shows its message, and the
            // button is re-enabled either way.
            routerBtn.Click += async (o, e) =>
            {
                routerBtn.Enabled = false; routerTestStatus.ForeColor = Theme.Secondary; routerTestStatus.Text = Loc.L("Preverjam …");
                try
                {
                    // Only the gateway address is needed here, so the second out value is
                    // discarded.
                    NetTools.Gateway(out string gw, out _);
                    string kind = RouterKinds.Ids[Math.Max(0, routerKind.SelectedIndex)];
                    var snap = await RouterTools.Read(kind, routerHost.Text, routerUser.Text, routerPass.Text, gw, () => Task.FromResult(new List<HAEntity>()));
                    routerTestStatus.ForeColor = Theme.GoodText; routerTestStatus.Text = RouterTools.Summary(snap);
                }
                catch (Exception ex) { routerTestStatus.ForeColor = Theme.WarnText; routerTestStatus.Text = ex.Message; }
                routerBtn.Enabled = true;
            };
            // ob vstopu v korak pokaži naslove in prepoznaj usmerjevalnik
            Action showNet = () =>
            {
                // A null local address means no network connection; a null gateway is shown as
                // unknown.
                NetTools.Gateway(out string gw, out string me);
                netInfo.Text = me == null ? Loc.L("Ta računalnik ni povezan v omrežje.") : Loc.L("Ta računalnik: ") + me + Loc.L("\nUsmerjevalnik (prehod): ") + (gw ?? Loc.L("ni znan"));
                // Detection runs in the background the first time a gateway is known.
                if (!routerDetected && gw != null) _ = DetectRouter(gw);
            };
            Add("\uE701", Loc.L("Domače omrežje"), Loc.L("NASBar pokaže, katera naprava ne dela – in zakaj."), p5,
                optional: true, onEnter: showNet);

            // --- Home Assistant
            var pHa = NewPanel();
            y = 0;
            haUrl = Field(pHa, ref y, Loc.L("Naslov Home Assistanta"), settings.HaUrl, Loc.L("npr. http://homeassistant.local:8123"));
            haToken = Field(pHa, ref y, Loc.L("Dolgotrajni žeton (Long-lived access token)"), settings.HaToken, Loc.L("profil v HA → Varnost → Dolgotrajni žetoni"));
            haToken.UseSystemPasswordChar = true;
            haBtn = SettingsForm.Btn(Loc.L("Izberi naprave …"), Theme.Card, Theme.Text);
            haBtn.SetBounds(S(24), y, S(150), S(32));
            pHa.Controls.Add(haBtn);
            // Shows how many entities are already chosen when the wizard opens.
            haStatus = Small(pHa, S(182), y, S(264), haChosen.Count > 0 ? Loc.L("Izbranih: ") + haChosen.Count : "");
            haStatus.Height = S(40); y += S(46);
            y = Note(pHa, y, Loc.L("Žeton ustvariš v Home Assistantu: klikni svoje ime spodaj levo → zavihek Varnost → Dolgotrajni žetoni → Ustvari žeton. Nato izberi naprave (toplotna črpalka, luči, sesalnik …)."));
            haBtn.Click += async (o, e) => await PickHa();
            Add("\uE80F", "Home Assistant", Loc.L("Pametni dom na zavihku Dom – stikala in temperatura z enim klikom."), pHa, optional: true);

            // --- še nekaj malega
            var p6 = NewPanel();
            y = 0;
            // On first setup the startup box defaults to checked; otherwise it reflects whether
            // start with Windows is currently enabled.
            startup = Check(p6, ref y, Loc.L("Zaženi NASBar ob prijavi v Windows"), settings.IsConfigured ? Settings.Startup.IsEnabled() : true);
            // The box is disabled for the packaged build, but Finish still saves its value.
            if (Product.IsPackaged) { startup.Enabled = false; }
            y += S(6);
            // Combo clamps the stored hotkey index into range.
            hotkey = Combo(p6, ref y, Loc.L("Bližnjica za odpiranje od kjerkoli"), HotKeyWindow.Labels, settings.Hotkey);
            // Index 1 stands for "labels"; any other stored style selects icons.
            tabs = Combo(p6, ref y, Loc.L("Zavihki v oknu"), new[] { Loc.L("Ikone"), Loc.L("Napisi") }, settings.TabStyle == "labels" ? 1 : 0);
            y = Note(p6, y, Loc.L("Ikona NASBar je v opravilni vrstici ob uri. Na Windows 11 je nova ikona pogosto skrita pod puščico ^ – povleci jo ven, da bo vedno vidna."));
            Add("\uE713", Loc.L("Še nekaj podrobnosti"), Loc.L("Kako se NASBar zažene in odpre."), p6);

            // --- zaključek
            var pEnd = NewPanel();
            y = 0;
            summary = new Label { AutoSize = false, BackColor = Theme.Bg, ForeColor = Theme.Text, Font = new Font("Segoe UI", 10.5f) };
            summary.SetBounds(S(40), y, S(390), S(230)); pEnd.Controls.Add(summary);
            // FillSummary runs on each visit, so the summary reflects edits made on earlier steps.
            Add("\uE73E", Loc.L("Vse je pripravljeno"), Loc.L("Klikni Končaj – NASBar se odpre ob uri."), pEnd,
                onEnter: FillSummary);

            // Called once now that every control it touches exists; shownKind is still null, so no
            // port suggestion or login reset happens on this first run.
            KindUi();
        }

        /// <summary>
        /// NAS kind id for the current combo selection; no selection maps to the first kind.
        /// </summary>
        string Kind => NasKinds.All[Math.Max(0, nasKind.SelectedIndex)];

        /// <summary>
        /// Full-width empty sub-panel, 10 tall at first; the caller sets the height after laying
        /// out its fields.
        /// </summary>
        Panel SubPanel(Panel p) { var x = new Panel { BackColor = Theme.Bg }; x.SetBounds(0, 0, S(446), S(10)); p.Controls.Add(x); return x; }

        /// <summary>Prikaže samo polja izbrane vrste NAS-a.</summary>
        string shownKind;
        /// <summary>
        /// Adapts the NAS, remote and login steps to the selected kind: when the kind really
        /// changes it suggests a port and clears the login result, then rewrites labels,
        /// placeholders and the login note, measures the note, and stacks only the sub-panels the
        /// kind uses.
        /// </summary>
        void KindUi()
        {
            string kind = Kind;
            string prev = shownKind; shownKind = kind;
            // ob spremembi vrste predlagaj ustrezna vrata
            if (prev != null && prev != kind)
            {
                // A port that fails to parse leaves cur at 0, so it is treated like an empty
                // field.
                int.TryParse(port.Text.Trim(), out int cur);
                // Replaces the port only if it was empty or invalid or still the previous kind's
                // default, so a custom port is kept.
                if (cur == 0 || cur == NasKinds.DefaultPort(prev, https.Checked))
                    port.Text = NasKinds.DefaultPort(kind, https.Checked).ToString();
                // A login result obtained for another kind no longer applies.
                loginOk = false; loginTried = false; loginStatus.Text = "";
            }

            string ui = NasKinds.WebUi(kind);
            bool syn = kind == "synology", generic = kind == "generic";
            // The HTTPS label shows the kind's own HTTPS default port and recommends it only for
            // Synology.
            https.Text = Loc.L("HTTPS (vrata ") + NasKinds.DefaultPort(kind, true) + (syn ? Loc.L(", priporočeno)") : ")");
            portLbl.Text = generic ? Loc.L("Vrata za preverjanje (prazno = SMB 445)") : Loc.L("Vrata ") + ui;
            remoteLbl.Text = syn ? Loc.L("QuickConnect ID ali DDNS naslov") : Loc.L("DDNS ali VPN naslov");
            SettingsForm.SetPlaceholder(remote, syn ? Loc.L("npr. mojnas  ali  https://ime.synology.me:5001") : Loc.L("npr. https://moj-nas.ddns.net:443"));
            remoteNote.Text = syn
                ? Loc.L("QuickConnect ID najdeš v DSM → Nadzorna plošča → Zunanji dostop → QuickConnect (tisti, ki ga v brskalniku uporabljaš kot ime.quickconnect.to). ") +
                  Loc.L("Na modemu ni treba nastaviti ničesar. NASBar doma sam uporabi lokalni naslov, zdoma pa QuickConnect.")
                : Loc.L("Doma NASBar uporabi lokalni naslov, zdoma pa tega – npr. DDNS z odprtimi vrati na modemu ali naslov v VPN-ju (Tailscale, WireGuard). Brez tega NASBar zdoma pokaže, da NAS ni dosegljiv.");
            // The header reads these when it repaints, and KindUi invalidates it at the end.
            stepLogin.Title = generic ? Loc.L("Preverjanje NAS-a") : Loc.L("Prijava v ") + ui;
            stepLogin.Sub = generic ? Loc.L("Za drug NAS prijava ni potrebna.") : Loc.L("Za stanje diskov, prenose, kopije in ponovni zagon.");
            ((Label)userBox.Controls[0]).Text = syn ? Loc.L("Uporabnik DSM") : Loc.L("Uporabnik (skrbnik)");
            ((Label)keyBox.Controls[0]).Text = kind == "truenas" ? Loc.L("API ključ (ali uporabnik in geslo spodaj)") : Loc.L("API ključ");
            switch (kind)
            {
                case "qnap": loginNote.Text = Loc.L("Uporabi skrbniški račun brez dvostopenjskega preverjanja. Nov račun se mora enkrat prijaviti v QTS (sprejme pogoje). Geslo je shranjeno šifrirano (DPAPI)."); break;
                case "truenas": loginNote.Text = Loc.L("Priporočeno: API ključ (TrueNAS → Credentials → API Keys) in HTTPS – prek http TrueNAS ključ trajno prekliče. Lahko pa vpišeš uporabnika in geslo. Shranjeno šifrirano (DPAPI)."); break;
                case "unraid": loginNote.Text = Loc.L("Unraid 7.2+ (prej vtičnik Unraid Connect): Settings → Management Access → API Keys → Create, vloga Viewer (za vsebnike še Docker: Update). Ključ je shranjen šifrirano (DPAPI)."); break;
                case "ugreen": loginNote.Text = Loc.L("UGOS Pro: skrbnik brez dvostopenjskega preverjanja, geslo brez posebnih znakov (npr. §). V UGOS izklopi »preusmeri HTTP na HTTPS«. Vrata: 9999 (http) ali 9443 (https)."); break;
                case "generic": loginNote.Text = Loc.L("Brez prijave: NASBar preveri, ali je NAS dosegljiv, pokaže prosti prostor deljenih map (prek SMB, kot jih vidi Windows), prebudi NAS (Wake-on-LAN) in spremlja storitve, omrežje in Home Assistant."); break;
                default: loginNote.Text = Loc.L("Geslo je shranjeno šifrirano z Windows DPAPI (vezano na tvoj Windows račun). Pri 2FA vpiši trenutno kodo – DSM si računalnik zapomni. Za vse podatke je potreben skrbnik; navaden uporabnik vidi prenose in prostor."); break;
            }
            // Measures the replaced note at the 422 width, then grows loginRest so the note and an
            // 8 margin fit.
            int lh;
            using (var gg = CreateGraphics())
                lh = (int)Math.Ceiling(gg.MeasureString(loginNote.Text, loginNote.Font, S(422)).Height) + S(4);
            loginNote.Height = lh;
            loginRest.Height = loginNote.Top + lh + S(8);
            // samo polja te vrste
            int yy = 0; Action<Panel, bool> arrange = (p, vis) => { p.Visible = vis; if (vis) { p.Top = yy; yy += p.Height; } };
            // The API key is shown only for kinds that use one; user and password are hidden for
            // generic and unraid, and the 2FA field only for Synology.
            arrange(keyBox, NasKinds.UsesApiKey(kind));
            arrange(userBox, !generic && kind != "unraid");
            arrange(passBox, !generic && kind != "unraid");
            arrange(otpBox, syn);
            arrange(loginRest, true);
            // The downloads note depends on the NAS kind, so that step is laid out again.
            if (dlUi != null) dlUi();
            header.Invalidate();
        }

        /// <summary>
        /// Repaints the appearance buttons from their checked state, including the border and the
        /// checked back colour, which depend on Theme.Accent and change when Theme.Switch changes
        /// the theme; it does nothing before the button array exists.
        /// </summary>
        void StyleLooks()
        {
            if (looks == null) return;
            foreach (var b in looks)
            {
                b.BackColor = b.Checked ? Theme.Accent : Theme.Card;
                b.ForeColor = b.Checked ? Color.White : Theme.Text;
                b.FlatAppearance.BorderColor = b.Checked ? Theme.Accent : Theme.Border;
                b.FlatAppearance.CheckedBackColor = Theme.Accent;
            }
        }

        /// <summary>
        /// Appends a step; onEnter runs each time Go shows the step, and leave, when given, can
        /// block Next by returning false.
        /// </summary>
        void Add(string glyph, string title, string sub, Panel p, bool optional = false, Action onEnter = null, Func<bool> leave = null)
            => steps.Add(new Step { Glyph = glyph, Title = title, Sub = sub, Panel = p, Optional = optional, Enter = onEnter, Leave = leave });

        /// <summary>
        /// Each step panel fills the body, starts hidden and scrolls if its content is taller than
        /// the body.
        /// </summary>
        Panel NewPanel()
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false, AutoScroll = true, Padding = new Padding(0, S(4), 0, 0) };
            body.Controls.Add(p);
            return p;
        }

        /// <summary>
        /// Shows step i and hides all others; indices outside the list are ignored. Back is hidden
        /// on the first step, Skip shows only on optional steps, and the Next label reads start,
        /// next or finish according to position.
        /// </summary>
        void Go(int i)
        {
            if (i < 0 || i >= steps.Count) return;
            foreach (var other in steps) other.Panel.Visible = false;
            index = i;
            var st = steps[i];
            st.Panel.Visible = true;
            back.Visible = i > 0;
            skip.Visible = st.Optional;
            next.Text = i == steps.Count - 1 ? Loc.L("Končaj") : (i == 0 ? Loc.L("Začni  ›") : Loc.L("Naprej  ›"));
            // Index 3 is the login step; its label tells whether Next will test, skip past a
            // failed test, or simply continue.
            if (i == 3) next.Text = loginOk ? Loc.L("Naprej  ›") : loginTried ? Loc.L("Vseeno naprej  ›") : Loc.L("Preveri in naprej  ›");
            // Enter runs on every arrival, including the Go(index) refreshes that TestLogin uses
            // to update the button text.
            st.Enter?.Invoke();
            header.Invalidate();
        }

        /// <summary>
        /// Asks the current step's Leave hook first; a false result stops here. On the last step it
        /// finishes, otherwise it moves one step forward.
        /// </summary>
        async Task Next()
        {
            var st = steps[index];
            if (st.Leave != null && !st.Leave()) return; // korak zahteva akcijo (preverjanje prijave)
            if (index == steps.Count - 1)
                Finish();
            else
            {
                Go(index + 1);
                // Returns control to the message loop before the handler's task completes.
                await Task.Yield();
            }
        }

        /// <summary>
        /// Runs network discovery and fills the result list; the button is disabled while it runs,
        /// and any exception is shown in the status label.
        /// </summary>
        async Task Scan()
        {
            scanned = true; findBtn.Enabled = false; found.Items.Clear();
            findStatus.ForeColor = Theme.Secondary; findStatus.Text = Loc.L("Iščem …");
            try
            {
                var progress = new Action<int>(pct =>
                {
                    // Progress updates go through BeginInvoke so the callback can be raised from
                    // any thread; exceptions from posting are swallowed.
                    try { BeginInvoke(new Action(() => findStatus.Text = Loc.L("Iščem … ") + pct + " %")); } catch { }
                });
                var list = await NetTools.FindNas(progress);
                foreach (var f in list) found.Items.Add(f);
                if (list.Count == 0)
                {
                    findStatus.ForeColor = Theme.WarnText;
                    findStatus.Text = Loc.L("Ni najden – vpiši naslov ročno (si doma?).");
                }
                else
                {
                    findStatus.ForeColor = Theme.GoodText;
                    findStatus.Text = list.Count == 1 ? Loc.L("Najden ✓") : Loc.L("Najdenih: ") + list.Count + Loc.L(" – izberi");
                    // Selecting the first result raises SelectedIndexChanged, which copies that
                    // NAS into the form fields.
                    found.SelectedIndex = 0;
                }
            }
            catch (Exception ex) { findStatus.ForeColor = Theme.WarnText; findStatus.Text = ex.Message; }
            findBtn.Enabled = true;
        }

        /// <summary>
        /// Copies the NAS, download-client, remote and login fields into the in-memory settings and
        /// clears the monitor's auth, OTP and error flags, so a following test starts from a clean
        /// state.
        /// </summary>
        void ApplyNas()
        {
            settings.LocalHost = local.Text.Trim();
            settings.Https = https.Checked;
            settings.Kind = Kind;
            // A port that is not a number in 1 to 65535, such as "abc" or "70000", falls back to
            // the default for the kind and protocol.
            settings.Port = int.TryParse(port.Text.Trim(), out int p) && p > 0 && p < 65536 ? p : NasKinds.DefaultPort(Kind, https.Checked);
            settings.ApiKey = apiKey.Text.Trim();
            settings.DlKind = TorrentClients.Kinds[Math.Max(0, dlKind.SelectedIndex)];
            settings.DlUrl = dlUrl.Text.Trim();
            settings.DlUser = dlUser.Text.Trim();
            // Passwords are stored as typed, without trimming, so leading or trailing spaces are
            // kept.
            settings.DlPassword = dlPass.Text;
            settings.Remote = remote.Text.Trim();
            settings.User = user.Text.Trim();
            settings.Password = password.Text;
            monitor.State.AuthBlocked = false; monitor.State.NeedsOtp = false; monitor.State.Error = null;
        }

        /// <summary>
        /// Writes the form into settings first because the monitor's test reads them; with neither
        /// a local nor a remote address configured it reports which step to fill in and counts as
        /// tried. It returns whether the login succeeded.
        /// </summary>
        async Task<bool> TestLogin()
        {
            ApplyNas(); // preizkusi z obrazci, še preden je settings.Save zapisan
            if (!settings.IsConfigured)
            {
                loginStatus.ForeColor = Theme.WarnText;
                loginStatus.Text = Kind == "synology" ? Loc.L("Vpiši lokalni naslov (korak 2) ali QuickConnect (korak 3).") : Loc.L("Vpiši lokalni naslov (korak 2) ali oddaljeni naslov (korak 3).");
                loginTried = true; Go(index);
                return false;
            }
            // Both buttons are disabled so a second test or a step change cannot start while this
            // one awaits.
            loginBtn.Enabled = false; next.Enabled = false;
            loginStatus.ForeColor = Theme.Secondary; loginStatus.Text = Loc.L("Preverjam …");
            string r = await monitor.TestLogin(otp.Text.Trim());
            // Success is recognised by the check mark in the message the monitor returns.
            loginOk = r.Contains("✓"); loginTried = true;
            loginStatus.ForeColor = loginOk ? Theme.GoodText : Theme.WarnText;
            loginStatus.Text = r; loginBtn.Enabled = true; next.Enabled = true;
            // Go(index) refreshes the Next label for the new loginOk and loginTried values.
            Go(index);
            return loginOk;
        }

        async Task TestLoginThenNext()
        {
            // After a successful test it waits half a second, so the result is visible, then
            // advances; on failure it stays on the step.
            if (await TestLogin()) { await Task.Delay(500); Go(index + 1); }
        }

        /// <summary>Prepozna usmerjevalnik na prehodu in ga predizbere.</summary>
        async Task DetectRouter(string gw)
        {
            // Set before the await, so a second visit during detection does not start another one.
            routerDetected = true;
            routerStatus.ForeColor = Theme.Secondary; routerStatus.Text = Loc.L("Prepoznavam usmerjevalnik …");
            var guess = await RouterTools.Detect(gw);
            if (guess.Kind == "none")
            {
                routerStatus.ForeColor = Theme.WarnText;
                routerStatus.Text = Loc.L("Samodejna prepoznava ni uspela – izberi vrsto ročno (ali Brez).");
                return;
            }
            routerStatus.ForeColor = Theme.GoodText;
            routerStatus.Text = Loc.L("Prepoznan: ") + guess.Label + " ✓";
            // The detected kind replaces the selection only if the user never chose a router or
            // had chosen "upnp" or "none"; changing the index reruns routerUi through its handler.
            if (!settings.RouterChosen || settings.RouterKind == "upnp" || settings.RouterKind == "none")
                routerKind.SelectedIndex = RouterKinds.Index(guess.Kind);
        }

        /// <summary>
        /// Normalises the URL, loads all entity states with the token, then opens the picker; a
        /// null result means the picker was cancelled and the previous selection stays.
        /// </summary>
        async Task PickHa()
        {
            haBtn.Enabled = false; haStatus.ForeColor = Theme.Secondary; haStatus.Text = Loc.L("Povezujem …");
            try
            {
                var url = HAClient.Normalize(haUrl.Text.Trim());
                var all = await HAClient.States(url, haToken.Text.Trim());
                haStatus.ForeColor = Theme.GoodText; haStatus.Text = Loc.L("Povezano ✓");
                var sel = SettingsForm.PickEntities(this, s, all, haChosen);
                if (sel != null) haChosen = sel;
                haStatus.Text = Loc.L("Povezano ✓ · izbranih: ") + haChosen.Count;
            }
            catch (Exception ex) { haStatus.ForeColor = Theme.WarnText; haStatus.Text = ex.Message; }
            haBtn.Enabled = true;
        }

        /// <summary>
        /// Builds the summary from the current control values, not from settings, with a check mark
        /// or a dash before each line.
        /// </summary>
        void FillSummary()
        {
            var lines = new List<string>();
            Func<bool, string> mark = ok => ok ? "✓  " : "–  ";
            lines.Add(mark(!string.IsNullOrWhiteSpace(local.Text)) + Loc.L("NAS doma: ") + (string.IsNullOrWhiteSpace(local.Text) ? Loc.L("ni nastavljeno") : local.Text.Trim()));
            lines.Add(mark(!string.IsNullOrWhiteSpace(remote.Text)) + Loc.L("Zdoma: ") + (string.IsNullOrWhiteSpace(remote.Text) ? Loc.L("ni nastavljeno") : remote.Text.Trim()));
            lines.Add("✓  " + Loc.L("Vrsta: ") + NasKinds.Label(Kind));
            // Counts as having credentials when either a user name or an API key has been entered.
            bool hasCreds = !string.IsNullOrWhiteSpace(user.Text) || !string.IsNullOrWhiteSpace(apiKey.Text);
            // Generic NAS kinds need no login, so that line is omitted for them.
            if (Kind != "generic")
                lines.Add(mark(loginOk) + Loc.L("Prijava v ") + NasKinds.WebUi(Kind) + ": " +
                          (loginOk ? Loc.L("preverjena") : !hasCreds ? Loc.L("ni vpisana") : Loc.L("ni preverjena")));
            lines.Add(mark(notif.Checked) + Loc.L("Obvestila: ") + (notif.Checked ? Loc.L("vklopljena") : Loc.L("izklopljena")));
            string rk = RouterKinds.Ids[Math.Max(0, routerKind.SelectedIndex)];
            // Any router id other than none, upnp, asus or fritz is described as going through
            // Home Assistant.
            lines.Add(mark(rk != "none") + Loc.L("Usmerjevalnik: ") + (rk == "none" ? Loc.L("ne") : rk == "upnp" ? "UPnP" : rk == "asus" ? "ASUS" : rk == "fritz" ? "FRITZ!Box" : Loc.L("prek Home Assistanta")));
            lines.Add(mark(haUrl.Text.Trim().Length > 0 && haToken.Text.Trim().Length > 0) + "Home Assistant: " + (haUrl.Text.Trim().Length > 0 && haToken.Text.Trim().Length > 0 ? Loc.L("naprav ") + haChosen.Count : Loc.L("ne")));
            // A null label means no hotkey is set.
            string hk = HotKeyWindow.Label(Math.Max(0, hotkey.SelectedIndex));
            lines.Add(mark(hk != null) + Loc.L("Bližnjica: ") + (hk ?? Loc.L("brez")));
            summary.Text = string.Join("\n\n", lines);
        }

        /// <summary>
        /// Commits every step: ApplyNas, then notifications, router, Home Assistant and startup
        /// options. It clears cached router state and errors so the monitor reads them again, saves
        /// (ignoring save errors), applies the startup setting, and closes with OK.
        /// </summary>
        void Finish()
        {
            ApplyNas();
            // Trims spaces and then slashes at both ends, so "/volume1/torrents/" becomes
            // "volume1/torrents".
            settings.DownloadDestination = dest.Text.Trim().Trim('/');
            settings.Notifications = notif.Checked;
            // One checkbox drives two settings here, and the security box likewise drives two.
            settings.NotifyNAS = settings.NotifyStorage = nNas.Checked;
            settings.NotifyDownloads = nDl.Checked;
            settings.NotifyBackup = nBackup.Checked;
            settings.NotifySecurity = settings.NotifyUpdates = nSec.Checked;
            settings.RouterKind = RouterKinds.Ids[Math.Max(0, routerKind.SelectedIndex)];
            settings.RouterChosen = true;
            settings.RouterHost = routerHost.Text.Trim();
            settings.RouterUser = routerUser.Text.Trim();
            settings.RouterPassword = routerPass.Text;
            monitor.State.Router = null; monitor.State.Asus = null;
            settings.HaUrl = haUrl.Text.Trim();
            settings.HaToken = haToken.Text;
            settings.HaEntities = haChosen;
            settings.StartWithWindows = startup.Checked;
            settings.Hotkey = Math.Max(0, hotkey.SelectedIndex);
            settings.TabStyle = tabs.SelectedIndex == 1 ? "labels" : "icons";
            settings.WizardDone = true;
            try { settings.Save(); } catch { }
            Settings.Startup.Set(settings.StartWithWindows);
            monitor.State.NetStatus.Clear();
            monitor.State.HaError = monitor.State.RouterError = null;
            // Must be set before Close so the FormClosed handler does not roll back what was just
            // saved.
            finished = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        // ---- gradniki ----------------------------------------------------

        int Label(Panel p, int y, string text)
        {
            // Section caption across the standard 422 width; it returns the y where the next
            // control goes, 22 further down.
            var l = new Label { Text = text, AutoSize = false, ForeColor = Theme.Secondary, BackColor = Theme.Bg, Font = new Font("Segoe UI", 8.5f) };
            l.SetBounds(S(24), y, S(422), S(18)); p.Controls.Add(l);
            return y + S(22);
        }

        /// <summary>
        /// Adds a caption and then a text box below it, in that order, which the Controls[Count −
        /// 2] and Controls[0] lookups rely on; each field uses 22 + 36 = 58 of vertical space.
        /// </summary>
        TextBox Field(Panel p, ref int y, string label, string value, string hint)
        {
            y = Label(p, y, label);
            var t = new TextBox { Text = value ?? "", BackColor = Theme.Card, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10.5f) };
            // The box is shifted up 3 so it sits close under its caption.
            t.SetBounds(S(24), y - S(3), S(422), S(28));
            p.Controls.Add(t);
            if (!string.IsNullOrEmpty(hint)) SettingsForm.SetPlaceholder(t, hint);
            y += S(36);
            return t;
        }

        /// <summary>
        /// Full-width checkbox; it moves y down 30.
        /// </summary>
        CheckBox Check(Panel p, ref int y, string label, bool value)
        {
            var c = new CheckBox { Text = label, Checked = value, AutoSize = false, ForeColor = Theme.Text, BackColor = Theme.Bg, Font = new Font("Segoe UI", 9.75f) };
            c.SetBounds(S(24), y, S(422), S(24));
            p.Controls.Add(c);
            y += S(30);
            return c;
        }

        /// <summary>
        /// Caption on the left and a 160-wide combo on the right of the same row; the selection is
        /// clamped, so −1 becomes 0 and a too-large index becomes the last item.
        /// </summary>
        ComboBox Combo(Panel p, ref int y, string label, string[] items, int selected)
        {
            var l = new Label { Text = label, AutoSize = false, ForeColor = Theme.Text, BackColor = Theme.Bg };
            l.SetBounds(S(24), y + S(4), S(250), S(20)); p.Controls.Add(l);
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, BackColor = Theme.Card, ForeColor = Theme.Text };
            cb.Items.AddRange(items);
            cb.SelectedIndex = Math.Max(0, Math.Min(items.Length - 1, selected));
            cb.SetBounds(S(286), y, S(160), S(24)); p.Controls.Add(cb);
            y += S(36);
            return cb;
        }

        /// <summary>
        /// Status label with a fixed 34 height, which several callers replace right after creating
        /// it.
        /// </summary>
        Label Small(Control p, int x, int y, int w, string text)
        {
            var l = new Label { Text = text, AutoSize = false, ForeColor = Theme.Secondary, BackColor = Theme.Bg, Font = new Font("Segoe UI", 8.75f) };
            l.SetBounds(x, y, w, S(34)); p.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Wrapped hint text whose height is measured for the 422 width; it returns the y below the
        /// text plus an 8 margin.
        /// </summary>
        int Note(Panel p, int y, string text)
        {
            var l = new Label { Text = text, AutoSize = false, ForeColor = Theme.Tertiary, BackColor = Theme.Bg, Font = new Font("Segoe UI", 8.5f) };
            // višina glede na širino teksta, da se ne razleze čez gumbe
            int h;
            // For example, text measuring 30.2 high gives h = 31 + 4 = 35 at s = 1.
            using (var g = CreateGraphics()) h = (int)Math.Ceiling(g.MeasureString(text, l.Font, S(422)).Height) + S(4);
            l.SetBounds(S(24), y, S(422), h); p.Controls.Add(l);
            return y + h + S(8);
        }

        /// <summary>
        /// Step record: Enter runs each time Go shows the step, and Leave, when set, runs on Next
        /// and blocks the move by returning false.
        /// </summary>
        class Step { public string Glyph, Title, Sub; public Panel Panel; public bool Optional; public Action Enter; public Func<bool> Leave; }

        /// <summary>
        /// Panel with double buffering and ResizeRedraw turned on, used for the painted header.
        /// </summary>
        class DoubleBufferedPanel : Panel { public DoubleBufferedPanel() { DoubleBuffered = true; ResizeRedraw = true; } }
    }
}
