using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NASBar
{
    /// <summary>
    /// Entry point. The app has no main window, only the tray icon, and it keeps running until Exit
    /// calls Application.Exit.
    /// </summary>
    static class Program
    {
        // --console: vrstice dnevnika gredo tudi na standardni izhod
        public static bool LogToConsole;

        static Icon appIcon;
        // Ikona programa: znak aplikacije, narisan v kodi (datoteke z ikono ni).
        public static Icon AppIcon
        {
            get
            {
                // The icon is built once and cached. GetHicon makes an icon handle apart from the
                // bitmap, so the bitmap can be disposed right after.
                if (appIcon == null)
                    using (var b = new Bitmap(32, 32))
                    {
                        using (var g = Graphics.FromImage(b))
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            PopupForm.DrawAppMarkStatic(g, 0, 0, 32);
                        }
                        appIcon = Icon.FromHandle(b.GetHicon());
                    }
                return appIcon;
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            LogToConsole = args.Contains("--console");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += (o, e) => Log.Write(Loc.L("Napaka vmesnika: ") + e.Exception.Message);
            AppDomain.CurrentDomain.UnhandledException += (o, e) => Log.Write(Loc.L("NAPAKA: ") + e.ExceptionObject);
            // Jezik vmesnika se določi, preden statična polja nastavitev pokličejo Loc.L.
            Log.Write("NASBar " + NasMonitor.AppVersion + (Loc.English ? " (en)" : " (sl)"));
            var settings = Settings.Load();
            // The theme is applied before the tray builds the popup, so the first windows already
            // use the saved appearance.
            Theme.Apply(settings.Appearance);
            // This is installed before the tray exists, so it is in place before Start triggers
            // the first refresh.
            CertPins.InstallGlobal();
            var tray = new Tray(settings);
            // "--console" is stripped here, so Start sees only torrent paths and links.
            tray.Start(args.Where(a => a != "--console").ToArray());
            // This runs the message loop with no main form.
            Application.Run();
        }
    }

    // Ikona v območju obvestil: meni, obvestila, osveževanje, bližnjica in okna, ki jih odpre.
    public class Tray
    {
        public readonly Settings Settings;
        public readonly NasMonitor Monitor;
        public readonly PopupForm Popup;
        public readonly NotifyIcon Icon;
        public readonly Timer Timer;
        readonly Control ui = new Control();
        readonly HotKeyWindow hot;
        SettingsForm settingsForm;
        bool wizardOpen;
        public string BalloonPage;

        public Tray(Settings settings)
        {
            Settings = settings;
            Monitor = new NasMonitor(settings);
            Popup = new PopupForm(Monitor);
            // This forces a window handle on the UI thread, so OnUi can marshal Monitor events
            // from other threads. Without a handle, OnUi drops every call.
            ui.CreateControl();
            var menu = new ContextMenuStrip();
            // The menu is rebuilt on every opening, so the checkmarks, profiles and update entry
            // match the current state. Cancel is cleared because an empty strip sets it on
            // opening.
            menu.Opening += (o, e) => { menu.Items.Clear(); FillMenu(menu); e.Cancel = false; };
            // This placeholder keeps the strip from being empty before the first Opening. FillMenu
            // replaces it.
            menu.Items.Add("NASBar");
            Icon = new NotifyIcon { Icon = Program.AppIcon, Text = "NASBar", ContextMenuStrip = menu, Visible = true };
            Icon.MouseClick += (o, e) => { if (e.Button == MouseButtons.Left) Toggle(); };
            Icon.BalloonTipClicked += (o, e) => BalloonClicked();
            Monitor.Notify += (title, body, page) => OnUi(() => ShowBalloon(title, body, page));
            Monitor.Updated += () => OnUi(UpdateTip);
            Popup.OpenSettingsRequested += () => OpenSettings(null);
            Popup.SettingsPageRequested += p => OpenSettings(p);
            Popup.WizardRequested += OpenWizard;
            // The refresh period is in milliseconds, with a floor of 10 s: 30 gives 30000, and 0
            // or 5 gives 10000.
            Timer = new Timer { Interval = Math.Max(10, settings.RefreshSeconds) * 1000 };
            Timer.Tick += (o, e) => Tick();
            hot = new HotKeyWindow(() => OnUi(Toggle));
            SetHotkey();
            // Ob izhodu (tudi iz okna, ko se zažene posodobitev) ikona izgine, nastavitve in zgodovina se shranijo.
            Application.ApplicationExit += (o, e) => { Icon.Visible = false; hot.Set(0); Monitor.History.Save(); Settings.Save(); };
        }

        // Prvi zagon, osvežitev in datoteke .torrent / povezave magnet iz ukazne vrstice.
        public async void Start(string[] args)
        {
            Timer.Start();
            // OpenWizard shows a modal dialog. So when the wizard is unfinished, the first refresh
            // below starts only after that dialog closes.
            if (!Settings.IntroSeen) ShowPopup();
            else if (!Settings.WizardDone) OpenWizard();
            await Monitor.Refresh(true);
            // Command-line torrents and links are handed on only after the first refresh, and only
            // with a usable licence.
            if (!Monitor.Lic.Usable) return;
            // Only existing .torrent files are taken. Any argument starting with "magnet:" or
            // "http" (https included) is sent as a link.
            var files = args.Where(a => a.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) && File.Exists(a)).ToArray();
            if (files.Length > 0) await Monitor.AddTorrentFiles(files);
            foreach (var link in args.Where(a => a.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase) || a.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
                await Monitor.AddLink(link);
        }

        /// <summary>
        /// The refresh task is discarded, so a tick never waits for the previous refresh.
        /// </summary>
        public void Tick() { _ = Monitor.Refresh(false); }

        void OnUi(Action a)
        {
            // BeginInvoke queues the action on the UI thread and returns at once. If posting
            // fails, the error is logged rather than thrown into the caller's thread.
            try { if (ui.IsHandleCreated) ui.BeginInvoke(a); } catch (Exception e) { Log.Write(Loc.L("Napaka vmesnika: ") + e.Message); }
        }

        void SetHotkey()
        {
            string err = hot.Set(Settings.Hotkey);
            if (err != null) Log.Write(Loc.L("Bližnjica: ") + err);
        }

        public void ShowBalloon(string title, string body, string page)
        {
            // The page is remembered so a balloon click opens the page it was about. It stays set
            // until the next balloon.
            BalloonPage = page;
            Icon.ShowBalloonTip(6000, title, body, ToolTipIcon.Info);
        }

        public void BalloonClicked()
        {
            // An "update" balloon starts the update instead of opening the popup.
            if (BalloonPage == "update") { RunUpdate(); return; }
            ShowPopup();
            if (!string.IsNullOrEmpty(BalloonPage)) Popup.ShowPage(BalloonPage);
        }

        void UpdateTip()
        {
            var st = Monitor.State;
            string text = Monitor.ActiveLabel + " · " + (st.IsOnline ? st.HealthText : Loc.L("ni dosegljiv"));
            // HealthText may hold line breaks, but the tooltip is shown as one line.
            text = text.Replace("\n", " ");
            // NotifyIcon.Text takes at most 63 characters. Longer text is cut to 62 characters
            // plus "…", which makes exactly 63.
            Icon.Text = text.Length > 63 ? text.Substring(0, 62) + "…" : text;
        }

        public void Toggle()
        {
            // A click that the popup's Deactivate has just handled must not reopen it.
            if (Popup.Visible) { Popup.Hide(); return; }
            // Isti klik je okno pravkar skril (Deactivate) — ne odpri ga znova.
            if ((DateTime.UtcNow - Popup.LastDeactivated).TotalMilliseconds < 400) return;
            ShowPopup();
        }

        public void ShowPopup()
        {
            // Okno v kot ob območju obvestil (ob opravilni vrstici, kjer koli že je).
            var scr = Screen.FromPoint(Cursor.Position);
            Rectangle wa = scr.WorkingArea, b = scr.Bounds;
            // The popup goes to the corner next to the taskbar. A working area starting right of
            // the screen edge means a left taskbar, and a lower top means a top one; otherwise it
            // goes bottom right. On a 1920×1080 screen with a 40 px bottom taskbar, x = 1920 −
            // Width − 8 and y = 1040 − Height − 8.
            int x = wa.Left > b.Left ? wa.Left + 8 : wa.Right - Popup.Width - 8;
            int y = wa.Top > b.Top ? wa.Top + 8 : wa.Bottom - Popup.Height - 8;
            Popup.Location = new Point(x, y);
            Popup.Show();
            Popup.Activate();
        }

        void FillMenu(ContextMenuStrip m)
        {
            Add(m.Items, Loc.L("Odpri NASBar"), ShowPopup);
            Add(m.Items, Loc.L("Osveži"), () => _ = Monitor.Refresh(true));
            // The profile submenu appears only when there are two or more profiles.
            if (Settings.Profiles.Count > 1)
            {
                var nas = new ToolStripMenuItem(Loc.L("Izbira NAS-a"));
                foreach (var p in Settings.Profiles)
                {
                    string id = p.Id;
                    // id is copied per profile, so each item switches to its own profile. The
                    // active profile is checked.
                    Add(nas.DropDownItems, Settings.ProfileLabel(p), () => Monitor.SwitchProfile(id)).Checked = id == Settings.ActiveProfile;
                }
                m.Items.Add(nas);
            }
            if (Settings.IsConfigured) Add(m.Items, Loc.L("Odpri DSM v brskalniku"), () => Open(Monitor.OpenUrl));
            if (Monitor.DownloadsWebUrl != null) Add(m.Items, Loc.L("Odpri Download Station"), () => Open(Monitor.DownloadsWebUrl));
            m.Items.Add(new ToolStripSeparator());
            Add(m.Items, Loc.L("Demo način (izmišljeni podatki)"), ToggleDemo).Checked = Settings.Demo;
            Add(m.Items, Loc.L("Nastavitve …"), () => OpenSettings(null));
            Add(m.Items, Loc.L("Čarovnik za nastavitev …"), OpenWizard);
            Add(m.Items, Loc.L("Pokaži predstavitev"), () => { ShowPopup(); Popup.ShowIntro(); });
            if (Monitor.State.Update != null) Add(m.Items, Loc.L("Posodobi na ") + Monitor.State.Update.Version, RunUpdate);
            else Add(m.Items, Loc.L("Preveri posodobitve"), () => _ = Monitor.RefreshUpdateOnly());
            m.Items.Add(new ToolStripSeparator());
            Add(m.Items, Loc.L("Izhod"), Exit);
        }

        static ToolStripMenuItem Add(ToolStripItemCollection items, string text, Action a)
        {
            var it = new ToolStripMenuItem(text);
            // Exceptions from menu actions are logged here and never reach
            // Application.ThreadException.
            it.Click += (o, e) => { try { a(); } catch (Exception x) { Log.Write(Loc.L("Meni: ") + x.Message); } };
            items.Add(it);
            return it;
        }

        static void Open(string url)
        {
            // UseShellExecute lets the shell open the URL in the default browser. An empty or null
            // URL is ignored.
            if (!string.IsNullOrEmpty(url)) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        void ToggleDemo()
        {
            Settings.Demo = !Settings.Demo;
            // Leaving demo mode is recorded in settings before the monitor is reset, saved and
            // refreshed.
            if (!Settings.Demo) Settings.EndDemo();
            Monitor.ResetForProfile();
            Settings.Save();
            _ = Monitor.Refresh(true);
        }

        async void RunUpdate()
        {
            // The app exits only when the update run reports success.
            if (await Monitor.RunUpdate()) Exit();
        }

        public void OpenWizard()
        {
            // This guards against a second wizard. ShowDialog keeps pumping messages, so the menu
            // or popup can ask for it again while it is open.
            if (wizardOpen) return;
            wizardOpen = true;
            Popup.Hide();
            try
            {
                using (var w = new SetupWizard(Monitor))
                    if (w.ShowDialog() == DialogResult.OK)
                    {
                        Apply();
                        Monitor.ResetForProfile();
                        _ = Monitor.Refresh(true);
                        ShowPopup();
                    }
            }
            finally { wizardOpen = false; }
        }

        public void OpenSettings(string page)
        {
            Popup.Hide();
            // Only one settings window exists. A second request moves it to the asked page and
            // brings it forward.
            if (settingsForm != null && !settingsForm.IsDisposed) { if (page != null) settingsForm.ShowPage(page); settingsForm.Activate(); return; }
            // The connection and language are captured before editing, so the close handler can
            // tell what changed.
            string before = Connection(), language = Settings.Language;
            settingsForm = new SettingsForm(Monitor, page);
            settingsForm.FormClosed += (o, e) =>
            {
                if (!settingsForm.Saved) return;
                Apply();
                // Loc reads the language once, at start: a new one needs a new start.
                if (Settings.Language != language && MessageBox.Show(Loc.L("NASBar se mora znova zagnati, da uporabi nov jezik. Zaženem ga znova zdaj?"),
                        "NASBar", MessageBoxButtons.YesNo) == DialogResult.Yes) { Restart(); return; }
                // Monitor state is reset only when a connection field changed. Any other saved
                // edit just triggers a refresh.
                if (Connection() != before) Monitor.ResetForProfile();
                _ = Monitor.Refresh(true);
            };
            settingsForm.Show();
        }

        string Connection()
        {
            // A change to the profile, kind, addresses, credentials, download client or demo flag
            // changes this string. The password is part of it, so a new password counts as a new
            // connection.
            return string.Join("|", Settings.ActiveProfile, Settings.Kind, Settings.LocalBase, Settings.Remote, Settings.User, Settings.Password, Settings.DlKind, Settings.DlUrl, Settings.Demo);
        }

        // Kar sta čarovnik ali nastavitve shranila, začne veljati.
        void Apply()
        {
            SetHotkey();
            Theme.Apply(Settings.Appearance);
            // Packaged installs leave sign-in start to Windows, so the setting is not written for
            // them.
            if (!Product.IsPackaged) Settings.Startup.Set(Settings.StartWithWindows);
            // This is the same 10 s floor as in the constructor.
            Timer.Interval = Math.Max(10, Settings.RefreshSeconds) * 1000;
            Monitor.RefreshLicense();
        }

        void Restart()
        {
            // The new process starts before this one exits and receives only "--console". Torrent
            // and link arguments are not passed on.
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, Program.LogToConsole ? "--console" : "") { UseShellExecute = false });
            Exit();
        }

        public async void Exit()
        {
            // The timer stops first so no tick starts a refresh during shutdown. The icon hides
            // before the awaited shutdown, so it disappears at once.
            Timer.Stop();
            Icon.Visible = false;
            // If shutdown fails, the error is logged and the app still exits.
            try { await Monitor.Shutdown(); } catch (Exception e) { Log.Write(e.Message); }
            Application.Exit();
        }
    }
}
