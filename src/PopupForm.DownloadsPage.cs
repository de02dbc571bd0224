/*
 * Draws the downloads page of the popup and handles its clicks and keys. DrawDownloadsPage stacks
 * a hero tile, a status pill, the live rates and an optional limit line, then either a setup
 * prompt or the open button, at most one toggled panel (add, limit or chart) and the task and RSS
 * cards. It returns the y where drawing stopped. Interactive parts register a hit rectangle and
 * callback with AddHot. Callbacks change fields such as dlPanel, the rss sets, taskSearch or the
 * settings, then call Invalidate so the next paint shows the change. Typed keys build taskSearch,
 * which TasksCard uses to filter tasks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NASBar {
    public partial class PopupForm : Form {
        /// <summary>
        /// Each block adds its scaled height to y, and the final y is returned as the content
        /// bottom. There are three early exits: not signed in (settings button), no downloads
        /// program (explanation and setup button), and not configured (only hero, name and status).
        /// The cards list is built last, so tasks always come before RSS.
        /// </summary>
        private float DrawDownloadsPage(Graphics g, float x, float w) {
            AppState st = monitor.State;
            Settings set = monitor.Settings;
            float cx = x + w / 2f;
            float y = 4f * s;
            // signedIn is also true in demo mode without credentials. configured also needs the
            // NAS online and gates every action below.
            bool signedIn = set.HasCredentials || set.Demo, configured = st.IsOnline && signedIn, installed = monitor.HasDownloads;
            // Only in this case are the limit button, limit card and RSS card shown.
            bool classicDs = set.IsSynology && monitor.Torrents == null; // klasičen Download Station

            Downloads d0 = st.Downloads;
            // moving needs a nonzero rate in either direction. It drives both the tile's active
            // flag and the pulse.
            bool moving = configured && d0 != null && (d0.Down > 0 || d0.Up > 0);
            // The sine, in -1..1, is mapped to 0..1 and scaled to 0..5 pixels times s. A sine of 0
            // gives 2.5*s. With no traffic the pulse stays 0.
            float pulse = moving ? (float)((Math.Sin(Phase(2600.0) * Math.PI * 2) + 1) / 2f) * 5f * s : 0f;
            HeroTile(g, cx, y, "\uE896", Theme.Download, moving, !configured, pulse);
            // The hot area is 140 by 170 scaled pixels centred on cx, the same 170 that y advances
            // by after the buttons.
            AddHot(new RectangleF(cx - 70f * s, y, 140f * s, 170f * s), "dsHero", new Action(delegate { OpenDownloadStation(); }));
            if (configured && d0 != null) {
                // Buttons go right to left from bx, which is one radius inside the right edge.
                // Each step left is one diameter plus 6 scaled pixels. With classicDs the limit
                // button takes bx, add moves one step left and chart two. Otherwise add sits at bx
                // and chart one step left. The last argument is true while that button's panel is
                // open.
                float cs = 13f * s, bx = x + w - cs, by = y + 4f * s + cs;
                if (classicDs) CircleButton(g, bx, by, cs, "\uEC4A", "limitBtn", Theme.Download, Loc.L("Omejitev hitrosti"),
                    new Action(delegate { TogglePanel("limit"); }), true, 11f, dlPanel == "limit");
                CircleButton(g, classicDs ? bx - 2f * cs - 6f * s : bx, by, cs, "\uE710", "addBtn", Theme.Download, Loc.L("Dodaj torrent"),
                    new Action(delegate { TogglePanel("add"); }), true, 11f, dlPanel == "add");
                CircleButton(g, bx - (classicDs ? 2 : 1) * (2f * cs + 6f * s), by, cs, "\uE81C", "chartBtn", Theme.Download, Loc.L("Hitrost – zadnjih 24 ur"),
                    new Action(delegate { TogglePanel("chart"); }), true, 11f, dlPanel == "chart");
            }
            y += 170f * s + 4f * s;

            Gfx.Text(g, monitor.DownloadsName, F(17f, true, false), Theme.Text, x, y, w, 1);
            y += 26f * s;

            string stateText; Color stateColor;
            // Missing setup is checked before offline, and offline before missing data. With no
            // data yet it shows a checking text, unless a downloads or general error is recorded.
            if (!signedIn || !installed) { stateText = Loc.L("Ni nastavljeno"); stateColor = Theme.Tertiary; }
            else if (!st.IsOnline) { stateText = Loc.L("NAS ni dosegljiv"); stateColor = Theme.Bad; }
            else if (d0 == null) {
                stateText = (st.DownloadsError != null || st.Error != null) ? monitor.DownloadsName + Loc.L(" ni na voljo") : Loc.L("Preverjam …");
                stateColor = Theme.Tertiary;
            } else {
                // Tasks with any other status string count in none of these four but still make
                // Tasks.Count nonzero.
                int nd = d0.Tasks.Count(delegate(DlTask t) { return t.Status == "downloading"; }),
                    ns = d0.Tasks.Count(delegate(DlTask t) { return t.Status == "seeding"; }),
                    nf = d0.Tasks.Count(delegate(DlTask t) { return t.Status == "finished"; }),
                    ne = d0.Tasks.Count(delegate(DlTask t) { return t.Status == "error"; });
                stateText = d0.Tasks.Count == 0 ? Loc.L("Ni opravil") : (nd + Loc.L(" se prenaša · ") + ns + Loc.L(" deli"));
                // Colour priority: any error task makes the dot bad even while others download.
                // Then comes downloading, then seeding, else tertiary.
                stateColor = ne > 0 ? Theme.Bad : nd > 0 ? Theme.Download : ns > 0 ? Theme.Upload : Theme.Tertiary;
            }
            Font subF = F(12f, false, true);
            // The pill is centred on cx using its measured width plus Pad. The width is capped at
            // w, so long text starts no further left than x. The dot sits 4 pixels and the text 13
            // pixels to the right of px.
            float pillW = Gfx.Measure(g, stateText, subF).Width + Pad * s;
            float px = cx - Math.Min(pillW, w) / 2f;
            Gfx.FillCircle(g, px + 4f * s, y + 9f * s, 3.5f * s, stateColor);
            Gfx.Text(g, stateText, subF, Theme.Secondary, px + 13f * s, y, w - (px - x) - 13f * s, 0);
            y += 24f * s;

            if (configured && d0 != null) {
                Font rateF = F(22f, true, false);
                string downV = Fmt.Speed(d0.Down), upV = Fmt.Speed(d0.Up);
                float downW = Gfx.Measure(g, downV, rateF).Width, upW = Gfx.Measure(g, upV, rateF).Width;
                // The whole row width is computed first so it can be centred. At s = 1 with values
                // 40 and 30 wide, the total is 16+40+28+16+30 = 130, so rx starts 65 left of cx.
                float arrW = 16f * s, gap = 28f * s, total = arrW + downW + gap + arrW + upW;
                float rx = cx - total / 2f;
                Gfx.Text(g, "↓", F(15f, true, false), Theme.DownloadText, rx, y + 5f * s, arrW, 0); rx += arrW;
                // The extra 6 scaled pixels of box width keep the measured text from being
                // clipped.
                Gfx.Text(g, downV, rateF, Theme.Text, rx, y, downW + 6f * s, 0); rx += downW + gap;
                Gfx.Text(g, "↑", F(15f, true, false), Theme.UploadText, rx, y + 5f * s, arrW, 0); rx += arrW;
                Gfx.Text(g, upV, rateF, Theme.Text, rx, y, upW + 6f * s, 0);
                y += 34f * s;
                SpeedLimits lim0 = st.Limits;
                // A value of 0 in both directions counts as no limit and hides the line. A
                // positive value in either direction shows both directions.
                if (lim0 != null && (lim0.DownKB > 0 || lim0.UpKB > 0)) {
                    string limLine = Loc.L("omejitev ↓ ") + SpeedPreset.Label(lim0.DownKB) + " · ↑ " + SpeedPreset.Label(lim0.UpKB) + (set.LimitSchedule ? Loc.L(" · urnik") : String.Empty);
                    Font limF = F(10.5f, false, false);
                    float limW = Gfx.Measure(g, limLine, limF).Width;
                    // The text colour follows hoverKey for this line's own hot key. The hot area
                    // is the measured text width plus 4 scaled pixels on each side, centred like
                    // the text.
                    Gfx.Text(g, limLine, limF, hoverKey == "limitLine" ? Theme.Text : Theme.Secondary, x, y, w, 1);
                    AddHot(new RectangleF(cx - limW / 2f - 4f * s, y - 2f * s, limW + 8f * s, 18f * s), "limitLine",
                        new Action(delegate { TogglePanel("limit"); }));
                    y += 18f * s;
                }
                y += 4f * s;
            } else y += 6f * s;

            // Each setup state returns right after its button, so nothing below is drawn.
            if (!signedIn) {
                y += PrimaryButton(g, x, y, w, "\uE713", Loc.L("Vpiši prijavo v nastavitvah"), "dsSetup",
                    new Action(delegate { if (OpenSettingsRequested != null) OpenSettingsRequested(); })) + 12f * s; return y;
            }
            if (!installed) {
                y += Gfx.Wrap(g, Loc.L("Na tem NAS-u ni Download Station. Če uporabljaš qBittorrent ali Transmission (npr. v Dockerju), ga nastavi in NASBar bo prikazoval prenose, dodajal torrente in magnet povezave."), F(11f, false, false), Theme.Secondary, x + 8f * s, y, w - 16f * s, true) + 12f * s;
                y += PrimaryButton(g, x, y, w, "\uE713", Loc.L("Nastavi program za prenose"), "dlSetup",
                    new Action(delegate { RequestSettingsPage("downloads"); })) + 12f * s;
                return y;
            }
            // Signed in and installed but offline: the page stops after the status pill.
            if (!configured) return y;
            y += PrimaryButton(g, x, y, w, "\uE8A7", Loc.L("Odpri ") + monitor.DownloadsName, "dsOpen",
                new Action(delegate { OpenDownloadStation(); })) + 12f * s;
            // DownloadsError, Notice and Error are each drawn only when non-empty. Each adds its
            // wrapped height plus TabsGap.
            if (!String.IsNullOrEmpty(st.DownloadsError))
                y += Gfx.Wrap(g, st.DownloadsError, F(10.5f, false, false), Theme.WarnText, x + 4f * s, y, w - 8f * s, false) + TabsGap * s;
            // dlPanel holds one key, so at most one of these panels is drawn. The limit card also
            // needs classicDs.
            if (dlPanel == "add") y += AddCard(g, x, y, w) + 12f * s;
            if (dlPanel == "limit" && classicDs) y += LimitCard(g, x, y, w) + 12f * s;
            if (dlPanel == "chart") y += TransferHistoryCard(g, x, y, w) + 12f * s;
            if (!String.IsNullOrEmpty(st.Notice))
                y += Gfx.Wrap(g, st.Notice, F(10.5f, true, false), Theme.GoodText, x + 4f * s, y, w - 8f * s, false) + TabsGap * s;
            if (!String.IsNullOrEmpty(st.Error))
                y += Gfx.Wrap(g, st.Error, F(10.5f, false, false), Theme.WarnText, x + 4f * s, y, w - 8f * s, false) + TabsGap * s;
            List<CardDef> defs = new List<CardDef>();
            // The tasks card is added only when tasks exist, and its NoHint flag is set before it
            // is added.
            if (d0 != null && d0.Tasks.Count > 0) { CardDef t = Def("tasks", Loc.L("Opravila"), "\uE8FD", delegate(float cy) { return TasksCard(g, x, cy, w, d0); }); t.NoHint = true; defs.Add(t); }
            if (classicDs && st.Rss != null && st.Rss.Count > 0) defs.Add(Def("rss", "RSS", "\uE774", delegate(float cy) { return RssCard(g, x, cy, w, st.Rss); }));
            return Cards(g, "downloads", x, y, w, defs);
        }

        /// <summary>
        /// Draws one collapsible group per site, with a header row, a refresh button and up to 5 or
        /// 15 items, each with a download pill. Returns the content height for Card.
        /// </summary>
        float RssCard(Graphics g, float x, float y, float w, List<RssSite> sites) {
            return Card(g, x, y, w, delegate(Graphics cg, float cy) {
                float cy0 = cy, ix = x + 12f * s, iw = w - 24f * s;
                CardTitle(cg, ix, cy, iw, "\uE774", "RSS", sites.Count.ToString());
                cy += 24f * s;
                foreach (RssSite site in sites) {
                    // A site is open if rssOpen holds its id, or if it is the first site and
                    // rssClosed doesn't. So the first site starts open and the others start
                    // closed.
                    bool openSite = rssOpen.Contains(site.Id) || (site == sites[0] && !rssClosed.Contains(site.Id));
                    RectangleF titleR = new RectangleF(ix, cy, iw - 26f * s, 20f * s);
                    if (hoverKey == ("rss:" + site.Id)) Gfx.FillRound(cg, new RectangleF(titleR.X - 4f * s, titleR.Y - 1f * s, titleR.Width + 8f * s, titleR.Height + 2f * s), 6f * s, Gfx.A(Theme.Overlay, 18));
                    Icons.Draw(cg, openSite ? "\uE70D" : "\uE76C", new RectangleF(ix, cy + 2f * s, 12f * s, Pad * s), 8f * s, Theme.Secondary);
                    Gfx.Text(cg, site.Title, F(11.5f, true, false), Theme.Text, ix + 18f * s, cy, iw - 50f * s, 0);
                    // sid is copied for the delegate. openSite is captured at draw time, so a
                    // click flips the state that was shown, moving the id between rssOpen and
                    // rssClosed.
                    string sid = site.Id; AddHot(titleR, "rss:" + sid, new Action(delegate {
                        if (openSite) { rssOpen.Remove(sid); rssClosed.Add(sid); } else { rssOpen.Add(sid); rssClosed.Remove(sid); }
                        Invalidate(); }));
                    // The refresh task is started and not awaited. site.Updating goes in as the
                    // button's last flag.
                    CircleButton(cg, ix + iw - 9f * s, cy + 9f * s, 9f * s, "\uE72C", "rssr:" + sid, Theme.Accent, Loc.L("Osveži vir"),
                        new Action(delegate { Task ign = monitor.RssRefresh(site); }), false, 8f, site.Updating);
                    cy += 24f * s;
                    if (!openSite) continue;
                    if (site.Items.Count == 0) {
                        Gfx.Text(cg, Loc.L("Ni elementov."), F(10.5f, false, false), Theme.Secondary, ix + 18f * s, cy, iw - 18f * s, 0); cy += 22f * s;
                        continue;
                    } else {
                        bool more = rssMore.Contains(sid);
                        // Expanded sites show 15 items, others 5. Items past the 15th are not
                        // shown.
                        foreach (RssItem it in site.Items.Take(more ? 15 : 5)) {
                            // rssAdded is keyed by URL. Once clicked, the pill shows a check and
                            // its action does nothing, so this card won't send the link again
                            // while the URL stays in the set. The URL is added before AddLink
                            // finishes, whatever its result.
                            bool done = rssAdded.Contains(it.Url);
                            string label = done ? "✓" : Loc.L("Prenesi");
                            float pw = PillWidth(cg, label);
                            Gfx.Text(cg, it.Title, F(10.5f, false, false), Theme.Text, ix + 18f * s, cy, iw - 18f * s - pw - 8f * s, 0);
                            List<string> meta = new List<string>();
                            if (it.Size > 0) meta.Add(Fmt.Bytes(it.Size));
                            if (it.Time.HasValue) meta.Add(it.Time.Value.ToString(Loc.L("")));
                            if (meta.Count > 0) Gfx.Text(cg, String.Join(" · ", meta.ToArray()), F(9.5f, false, false), Theme.Tertiary, ix + 18f * s, cy + 16f * s, iw - 18f * s - pw - 8f * s, 0);
                            string link = it.Url;
                            Pill(cg, label, ix + iw - pw, cy + 4f * s, Theme.Download, false, "rssi:" + link,
                                done ? new Action(delegate { }) : new Action(delegate { rssAdded.Add(link); Invalidate(); Task ign = monitor.AddLink(link); }), false);
                            cy += 36f * s;
                        }
                        // The toggle pill appears only above 5 items. Its expand label carries the
                        // total item count.
                        if (site.Items.Count > 5) {
                            string moreLabel = more ? Loc.L("Manj") : Loc.L("Pokaži več") + " (" + site.Items.Count + ")";
                            Pill(cg, moreLabel, ix + 18f * s, cy, Theme.Accent, false, "rssm:" + sid,
                                delegate { if (rssMore.Contains(sid)) rssMore.Remove(sid); else rssMore.Add(sid); Invalidate(); }, true);
                            cy += 28f * s;
                        }
                    }
                    cy += 4f * s;
                }
                // The 4 pixels added after the last site are subtracted from the height.
                return cy - cy0 - 4f * s;
            });
        }

        /// <summary>
        /// Clicking the open panel's key closes it; any other key replaces it. Clearing Notice
        /// drops an old success message. Opening the add panel re-reads the clipboard for its
        /// preview.
        /// </summary>
        void TogglePanel(string p) {
            dlPanel = dlPanel == p ? null : p; monitor.State.Notice = null;
			if (dlPanel == "add") RefreshClipboardLink();
            Invalidate();
        }
        /// <summary>
        /// Does nothing without a web URL. Otherwise opens the URL and hides the popup.
        /// </summary>
        void OpenDownloadStation() {
            string url = monitor.DownloadsWebUrl;
            if (String.IsNullOrEmpty(url)) return;
            OpenUrl(url);
            Hide();
        }
        void RefreshClipboardLink() {
            clipboardLink = null;
            try {
                if (!Clipboard.ContainsText()) return;
                string t = Clipboard.GetText().Trim();
                if (t.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase) ||
                    ((t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) && !t.Contains(" ")))
                    clipboardLink = t;
            } catch { }
        }
        /// <summary>
        /// Order: the trimmed DownloadDestination setting, then the default destination reported
        /// with the limits, then a localized default-folder label.
        /// </summary>
        string DestinationLabel {
            get {
                string d = (monitor.Settings.DownloadDestination ?? String.Empty).Trim();
                if (d.Length > 0) return d;
                SpeedLimits l = monitor.State.Limits;
                return l != null && !String.IsNullOrEmpty(l.DefaultDestination) ? l.DefaultDestination : Loc.L("privzeta mapa");
            }
        }
        /// <summary>
        /// The two buttons split the inner width with an 8-pixel gap. The paste button re-reads the
        /// clipboard at click time rather than trusting the preview. On success it clears the
        /// preview and starts AddLink. Otherwise it sets State.Error and repaints.
        /// </summary>
        float AddCard(Graphics g, float x, float y, float w) {
            return Card(g, x, y, w, delegate(Graphics cg, float cy) {
                float cy0 = cy, ix = x + 12f * s, iw = w - 24f * s;
                cy += CardTitle(cg, ix, cy, iw - 26f * s, "\uE710", Loc.L("Dodaj torrent"), "→ " + DestinationLabel);
                CloseX(cg, ix + iw - 9f * s, cy0 + 7f * s, "addClose", delegate { TogglePanel("add"); });
                cy += 6f * s;
                float bw = (iw - 8f * s) / 2f;
                SoftButton(cg, ix, cy, bw, "\uE8B7", Loc.L("Izberi .torrent"), "pickTorrent", new Action(PickTorrentFiles));
                SoftButton(cg, ix + bw + 8f * s, cy, bw, "\uE710", Loc.L("Prilepi povezavo"), "pasteLink", delegate {
                    RefreshClipboardLink();
                    if (clipboardLink != null) {
                        string link = clipboardLink; clipboardLink = null;
                        Task ign = monitor.AddLink(link);
                    } else { monitor.State.Error = Loc.L("V odložišču ni magnet: ali http povezave – najprej jo kopiraj (Ctrl+C)."); Invalidate(); }
                });
                cy += 34f * s;
                if (clipboardLink != null) {
                    cy += 2f * s;
                    // Text over 70 characters becomes its first 67 plus an ellipsis, 68 characters
                    // in all.
                    string prev = clipboardLink.Length > 70 ? clipboardLink.Substring(0, 67) + "…" : clipboardLink;
                    Gfx.Text(cg, Loc.L("V odložišču: ") + prev, F(10f, false, false), Theme.Secondary, ix, cy, iw, 0);
                    cy += 16f * s;
                }
                cy += 4f * s;
                cy += Gfx.Wrap(cg, Loc.L("Namig: .torrent datoteko lahko povlečeš v to okno ali jo v Raziskovalcu odpreš z NASBar (dvoklik) – gre naravnost na NAS."), F(10f, false, false), Theme.Tertiary, ix, cy, iw, false);
                return cy - cy0;
            });
        }
        /// <summary>
        /// files stays null if the dialog is cancelled. Only a non-empty selection is passed to
        /// AddTorrentFiles, which is not awaited.
        /// </summary>
        void PickTorrentFiles() {
            string[] files = null;
            RunModal(delegate {
                using (OpenFileDialog dlg = new OpenFileDialog()) {
                    dlg.Title = Loc.L("Izberi .torrent datoteke");
                    dlg.Filter = Loc.L("Torrent (*.torrent)|*.torrent|Vse datoteke|*.*");
                    dlg.Multiselect = true;
                    if (dlg.ShowDialog(this) == DialogResult.OK) files = dlg.FileNames;
                }
            });
            if (files != null && files.Length > 0) { Task ign = monitor.AddTorrentFiles(files); }
        }
        /// <summary>
        /// lim is read once, before the card delegate. While it is null the card shows a reading
        /// message and returns early. Each picker sends both values and keeps the other direction
        /// from lim. The day/night switch saves the settings and calls ScheduleChanged before
        /// repainting.
        /// </summary>
        float LimitCard(Graphics g, float x, float y, float w) {
            Settings set = monitor.Settings;
            SpeedLimits lim = monitor.State.Limits;
            return Card(g, x, y, w, delegate(Graphics cg, float cy) {
                float cy0 = cy, ix = x + 12f * s, iw = w - 24f * s;
                cy += CardTitle(cg, ix, cy, iw - 26f * s, "\uEC4A", Loc.L("Omejitev za vse torrente"), null);
                CloseX(cg, ix + iw - 9f * s, cy0 + 7f * s, "limClose", delegate { TogglePanel("limit"); });
                cy += 6f * s;
                if (lim == null) { cy += Gfx.Wrap(cg, Loc.L("Berem nastavitve Download Station …"), F(11f, false, false), Theme.Secondary, ix, cy, iw, false); return cy - cy0; }
                float half = (iw - 8f * s) / 2f;
                LimitPicker(cg, ix, cy, half, true, lim.DownKB, "limDown", delegate(int v) { Task ign = monitor.SetLimits(v, lim.UpKB); });
                LimitPicker(cg, ix + half + 8f * s, cy, half, false, lim.UpKB, "limUp", delegate(int v) { Task ign = monitor.SetLimits(lim.DownKB, v); });
                cy += 34f * s;
                cy += Gfx.Wrap(cg, set.LimitSchedule ? Loc.L("Ročna sprememba velja do naslednjega preklopa dan/noč.") : Loc.L("Velja v Download Station za vse torrente skupaj."), F(10f, false, false), Theme.Tertiary, ix, cy, iw, false) + 8f * s;
                using (Pen div = new Pen(Gfx.A(Theme.Overlay, 16))) cg.DrawLine(div, ix, cy, ix + iw, cy);
                cy += TabsGap * s;
                Gfx.Text(cg, Loc.L("Samodejno: dan / noč"), F(12f, false, true), Theme.Text, ix, cy, iw - 50f * s, 0);
                // With the schedule on, the text follows set.IsNight for the current local hour.
                // Off, it shows a fixed description.
                string info = set.LimitSchedule ? (set.IsNight(DateTime.Now.Hour) ? Loc.L("Zdaj velja nočna omejitev") : Loc.L("Zdaj velja dnevna omejitev")) : Loc.L("Podnevi omejeno, ponoči polna hitrost");
                Gfx.Text(cg, info, F(10f, false, false), Theme.Secondary, ix, cy + 17f * s, iw - 50f * s, 0);
                Switch(cg, ix + iw - 36f * s, cy + 6f * s, set.LimitSchedule, "schedSw",
                    delegate { set.LimitSchedule = !set.LimitSchedule; set.Save(); monitor.ScheduleChanged(); Invalidate(); });
                cy += 38f * s;
                if (set.LimitSchedule) {
                    cy += ScheduleRow(cg, ix, cy, iw, true) + 6f * s;
                    cy += ScheduleRow(cg, ix, cy, iw, false) + 6f * s;
                    cy += Gfx.Wrap(cg, Loc.L("Urnik izvaja ta računalnik – deluje, dokler je prižgan in NASBar teče."), F(10f, false, false), Theme.Tertiary, ix, cy, iw, false);
                }
                return cy - cy0;
            });
        }
        /// <summary>
        /// Always returns 56 scaled pixels: 26 for the hour row and 30 for the pickers, whatever
        /// day is. The hour menu lists 00:00 to 23:00, so the menu index equals the hour stored on
        /// pick. The d and n prefixes keep the day and night picker keys distinct for hovering.
        /// Every change saves, calls ScheduleChanged and repaints.
        /// </summary>
        float ScheduleRow(Graphics g, float x, float y, float w, bool day) {
            Settings set = monitor.Settings;
            int hour = day ? set.DayStartHour : set.NightStartHour;
            Icons.Draw(g, day ? "\uE706" : "\uE708", new RectangleF(x, y, 16f * s, 20f * s), 12f * s, day ? Theme.Warn : Theme.PurpleText);
            Gfx.Text(g, day ? Loc.L("Dan") : Loc.L("Noč"), F(11.5f, true, false), Theme.Text, x + 20f * s, y + 1f * s, 40f * s, 0);
            Gfx.Text(g, Loc.L("od"), F(10.5f, false, false), Theme.Secondary, x + 58f * s, y + 2f * s, 20f * s, 0);
            string key = day ? "dayHour" : "nightHour";
            string v = hour.ToString("00") + ":00 ▾";
            float vw = Gfx.Measure(g, v, F(11.5f, true, false)).Width + 8f * s;
            RectangleF vr = new RectangleF(x + 78f * s, y - 1f * s, vw, 22f * s);
            if (hoverKey == key) Gfx.FillRound(g, vr, 6f * s, Gfx.A(Theme.Overlay, 18));
            Gfx.Text(g, v, F(11.5f, true, false), Theme.Text, vr.X + 4f * s, y + 1f * s, vw, 0);
            AddHot(vr, key, new Action(delegate {
                ShowMenu(Enumerable.Range(0, 24).Select(delegate(int h) { return h.ToString("00") + ":00"; }).ToArray(), hour, delegate(int i) {
                    if (day) set.DayStartHour = i; else set.NightStartHour = i;
                    set.Save(); monitor.ScheduleChanged(); Invalidate();
                });
            }));
            y += 26f * s;
            float cw = (w - 8f * s) / 2f;
            int dn = day ? set.DayDownKB : set.NightDownKB, up = day ? set.DayUpKB : set.NightUpKB;
            LimitPicker(g, x, y, cw, true, dn, (day ? "d" : "n") + "Down", delegate(int val) {
                if (day) set.DayDownKB = val; else set.NightDownKB = val; set.Save(); monitor.ScheduleChanged(); Invalidate();
            });
            LimitPicker(g, x + cw + 8f * s, y, cw, false, up, (day ? "d" : "n") + "Up", delegate(int val) {
                if (day) set.DayUpKB = val; else set.NightUpKB = val; set.Save(); monitor.ScheduleChanged(); Invalidate();
            });
            return 26f * s + 30f * s;
        }
        /// <summary>
        /// The background alpha rises from 28 to 50 on hover. The callback receives the chosen
        /// value, not its index.
        /// </summary>
        void LimitPicker(Graphics g, float x, float y, float w, bool down, int value, string key, Action<int> pick) {
            Color tint = down ? Theme.Download : Theme.Upload;
            RectangleF r = new RectangleF(x, y, w, 28f * s);
            Gfx.FillRound(g, r, 8f * s, Gfx.A(tint, hoverKey == key ? 50 : 28));
            Gfx.Text(g, down ? "↓" : "↑", F(12f, true, false), TextTint(tint), r.X + TabsGap * s, r.Y + 5f * s, 14f * s, 0);
            Gfx.Text(g, SpeedPreset.Label(value), F(11.5f, true, false), Theme.Text, r.X + 26f * s, r.Y + 6f * s, w - 44f * s, 0);
            Gfx.Text(g, "▾", F(11f, false, false), Theme.Secondary, r.Right - 18f * s, r.Y + 6f * s, 12f * s, 0);
            // A value missing from the presets is merged in and sorted so the menu can still mark
            // it. If the presets were 0, 100, 500 and the value 250, the menu would be 0, 100,
            // 250, 500 with index 2 selected.
            int[] values = SpeedPreset.List.Contains(value) ? SpeedPreset.List : SpeedPreset.List.Concat(new[] { value }).OrderBy(delegate(int v) { return v; }).ToArray();
            AddHot(r, key, new Action(delegate {
                ShowMenu(values.Select(SpeedPreset.Label).ToArray(), Array.IndexOf(values, value), delegate(int i) { pick(values[i]); });
            }));
        }
        /// <summary>
        /// A null sort setting means "status". An unknown key gives IndexOf -1, which Math.Max
        /// turns into index 0. The search is case-insensitive and also matches titles with dots
        /// read as spaces, so "my show" matches "My.Show.S01". completed counts all tasks, not just
        /// the filtered ones. The clear callback resets confirmClear, awaits RemoveCompleted and
        /// then repaints.
        /// </summary>
        float TasksCard(Graphics g, float x, float y, float w, Downloads d) {
            Settings settings = monitor.Settings;
            int sortIdx = Math.Max(0, Array.IndexOf(TaskSort.Keys, settings.TaskSort ?? "status"));
            List<DlTask> tasks = TaskSort.Apply(d.Tasks, TaskSort.Keys[sortIdx]);
            if (!String.IsNullOrEmpty(taskSearch)) {
                string q = taskSearch.ToLowerInvariant();
                tasks = tasks.Where(delegate (DlTask t) {
                    string tl = (t.Title ?? String.Empty).ToLowerInvariant();
                    return tl.Replace('.', ' ').Contains(q) || tl.Contains(q);
                }).ToList();
            }
            int completed = d.Tasks.Count(delegate(DlTask t) { return t.Status == "finished" || t.Status == "seeding"; });
            return Card(g, x, y, w, delegate(Graphics cg, float cy) {
                return TaskList(cg, cy, x, w, d, sortIdx, settings, tasks, completed,
                    async delegate { confirmClear = false; await monitor.RemoveCompleted(); Invalidate(); });
            });
        }

        /// <summary>
        /// Ignored during the intro or on other pages. Printable characters are appended until the
        /// search holds 40, with the scroll reset to the top.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e) {
            base.OnKeyPress(e);
            if (IntroActive || Pages[page] != "downloads") return;
            if (!char.IsControl(e.KeyChar) && taskSearch.Length < 40) {
                this.searchActive = true;
                this.taskSearch += e.KeyChar; this.scrollY = 0; UpdateAnimation(); Invalidate();
                e.Handled = true;
            }
        }
        /// <summary>
        /// Returns true when the key is consumed. Ctrl+F only turns search on. Backspace and Escape
        /// count only while search is active or text remains. Backspace removes one character, and
        /// on empty text still consumes the key. Escape clears the text and turns search off.
        /// </summary>
        bool SearchKey(Keys k) {
            if (Pages[page] != "downloads") return false;
            if (k == (Keys.Control | Keys.F)) {
                this.searchActive = true; UpdateAnimation(); Invalidate();
                return true;
            }
            if (!searchActive && String.IsNullOrEmpty(taskSearch)) return false;
            if (k == Keys.Back) {
                if (taskSearch.Length > 0) taskSearch = taskSearch.Substring(0, taskSearch.Length - 1);
                Invalidate();
                return true;
            }
            if (k == Keys.Escape) {
                this.taskSearch = String.Empty; this.searchActive = false;
                this.Invalidate();
                return true;
            }
            return false;
        }
    }
}
