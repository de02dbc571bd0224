/*
 * Draws the popup's main device page and the cards and helpers it uses, all in one paint pass.
 * IntroAway paints an animated intro frame for a time value t. DrawNasPage stacks sections from
 * the top, adds each section's height to a running y and returns the final y as the page height.
 * The Docker, security, power-confirm and certificate helpers return their own heights for that
 * sum. Clicks are registered as hotspots while drawing (AddHot, Pill, CircleButton), and the
 * handlers change fields such as confirmPower or confirmStop and then call Invalidate so the next
 * paint shows the new state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace NASBar
{
    public partial class PopupForm : Form
    {
        /// <summary>
        /// Paints one intro frame at time t: three icon tiles joined by dashed connectors, a
        /// caption, a title block and, when settings are not yet configured, a setup hint; every
        /// element whose computed alpha is zero or less is skipped, so early frames show nothing.
        /// </summary>
        private void IntroAway(Graphics g, float cx, float top, double t) {
            float cy = top + 70 * s;
            // Tile centres sit 120 units left of, on and right of cx; each tile is 64 units wide,
            // so a connector inset 36 units from each centre leaves a 4-unit gap at either tile
            // edge.
            float[] xs = { cx - 120 * s, cx, cx + 120 * s };
            string[] ic = { "\uE7F8", "\uE753", "\uEDA2" };
            Color[] col = { Theme.PurpleText, Theme.DownloadText, Theme.AccentText };
            // pikčasta vez med krogci, ki »teče«
            for (int k = 0; k < 2; k++) {
                // Connector k joins tile k to tile k+1, and its start argument grows by 0.4 per
                // connector (0.5, then 0.9), so the right connector appears after the left one.
                float a = Ap(t, 0.5 + k * 0.4, .5f);
                if (a <= 0) continue;
                using (var p = new Pen(Gfx.A(Theme.Download, (int)(255 * a)), 2.5f * s) {
                    // DashOffset moves with -t*6, so redrawing at increasing t shifts the dashes
                    // along the line and makes the link look like it is flowing.
                    DashPattern = new float[] { 3, 3 }, DashOffset = (float)(-t * 6) })
                    g.DrawLine(p, xs[k] + 36 * s, cy, xs[k + 1] - 36 * s, cy);
            }
            for (int i = 0; i < 3; i++) {
                // The start arguments 0.1, 0.4 and 0.7 stagger the tiles left to right, and
                // EaseOut shapes each tile's alpha before it is applied to the fill and the icon
                // colour.
                float a = EaseOut(Ap(t, 0.1 + i * 0.3, .5f));
                if (a <= 0) continue;
                var r = new RectangleF(xs[i] - 32 * s, cy - 32 * s, 64 * s, 64 * s);
                Gfx.FillRound(g, r, 16 * s, Gfx.A(Theme.Raised, (int)(255 * a)));
                Icons.Draw(g, ic[i], r, 26 * s, Gfx.A(col[i], (int)(255 * a)));
            }
            float ah = Ap(t, .9, .5f);
            Gfx.Text(g, "QuickConnect", F(10.5f, true), Gfx.A(Theme.DownloadText, (int)(255 * ah)),
                0, cy + 44 * s, ClientSize.Width, 1);
            IntroTitle(g, cx, cy + 90 * s, t, Loc.L("Doma in zdoma"),
                Loc.L("Doma po lokalnem omrežju, zdoma prek QuickConnecta, DDNS ali VPN-ja – samodejno, z isto prijavo."), .6);
            // The hint is added only for unconfigured settings and starts last (1.4), after the
            // title block.
            if (!monitor.Settings.IsConfigured) {
                float a = Ap(t, 1.4, .5f);
                Gfx.Text(g, Loc.L("Traja dve minuti: naslov, uporabnik in geslo."), F(11.5f), Gfx.A(Theme.Secondary, (int)(255 * a)),
                    0, cy + 190 * s, ClientSize.Width, 1);
            }
        }

        /// <summary>
        /// Lays out the device page top-down from y = 4 units and returns the bottom y. Sections
        /// are drawn in a fixed order and each adds its height, so moving a block moves everything
        /// below it.
        /// </summary>
        private float DrawNasPage(Graphics g, float x, float w)
        {
            var st = monitor.State; var cfg = monitor.Settings;
            float cx = x + w / 2f;
            float y = 4 * s;

            // Without configuration and outside demo mode, only a welcome illustration, text and a
            // setup button are drawn, and the method returns early; none of the state below is
            // read.
            if (!cfg.IsConfigured && !cfg.Demo) {
                DrawNasIllustration(g, cx, y, false, 3, false); y += 176 * s;
                Gfx.Text(g, Loc.L("Dobrodošel v NASBar"), F(18f, true), Theme.Text, x, y, w, 1);
                y += 30 * s;
                y += Gfx.Wrap(g, Loc.L("Poveži svoj NAS – Synology, QNAP, TrueNAS, Unraid, UGREEN ali drugega: videl boš, ali vse deluje, spremljal prenose in imel domače omrežje pod nadzorom."),
                    F(12f), Theme.Secondary, x + 16 * s, y, w - 32 * s, true) + 16 * s;
                y += PrimaryButton(g, x + 30 * s, y, w - 60 * s, null, Loc.L("Nastavi NAS"), "setup", () => RequestWizard()) + 12 * s;
                return y;
            }

            bool online = st.IsOnline;
            int level = st.HealthLevel;
            // Transfer activity counts only while online and when either the down or the up rate
            // is positive; it is passed to the illustration.
            bool transferring = online && st.Downloads != null && (st.Downloads.Down > 0 || st.Downloads.Up > 0);

            // Power controls need every listed condition together: online, stored credentials, no
            // auth block, not limited, and a device kind that CanPower accepts.
            bool canPower = online && cfg.HasCredentials && !st.AuthBlocked && !st.Limited && NasKinds.CanPower(cfg.Kind);

            bool heroHidden = cfg.CardHidden.Contains("nas:hero");
            // Hiding the hero card shrinks it to 55 % instead of removing it; the graphics state
            // is saved so the scale applies only to the illustration and the badge.
            float heroScale = heroHidden ? 0.55f : 1f; System.Drawing.Drawing2D.GraphicsState sv = g.Save();
            // Translating to (cx, y), scaling, then translating back scales around the hero's top
            // centre, so the shrunken image stays centred and anchored to the same top edge.
            if (heroScale < 1f) { g.TranslateTransform(cx, y); g.ScaleTransform(heroScale, heroScale); g.TranslateTransform(-cx, -y); }
            DrawNasIllustration(g, cx, y, online, level, transferring);
            DrawStatusBadge(g, cx + 76 * s, y + 137 * s, 19 * s, level);
            g.Restore(sv);
            // The badge centre is recomputed by hand because the transform was restored: at scale
            // 0.55 the 76-unit offset becomes 41.8 units, and the uptime text is placed from this
            // point.
            float baseCx = cx + 76 * s * heroScale, baseCy = y + 137 * s * heroScale; // težišče manjše znački
            // Urin čas pod značko, povsem tiho (brez ikon in okvirčkov).
            if (online && st.Info != null && st.Info.Uptime.HasValue && st.Info.Uptime.Value > 0)
                Gfx.Text(g, Fmt.UptimeShort(st.Info.Uptime.Value), F(10.5f, true), Theme.Secondary,
                    baseCx + 25 * s * heroScale + (heroScale < 1 ? 4 * s : 0), baseCy - 8 * s, 80 * s);
            // Klik na NAS odpre njegovo omrežno mapo.
            var heroRect = new RectangleF(cx - 85 * s * heroScale, y, 170 * s * heroScale, 170 * s * heroScale);
            // The hotspot is registered only when LocalBase is set, and the UNC path is built from
            // the trimmed LocalHost.
            if (cfg.LocalBase != null) AddHot(heroRect, "hero", () => { OpenFolder("\\\\" + cfg.LocalHost.Trim()); });
            // Gumba za izklop in ponovni zagon v vogalu ilustracije.
            if (canPower && confirmPower == null) {
                float ps = 13 * s, px = x + w - ps, py = y + 4 * s + ps;
                CircleButton(g, px, py, ps, "\uE7E8", "power", Theme.Bad, Loc.L("Izklopi NAS"), () => { confirmPower = "shutdown"; Invalidate(); }, true, 11, false);
                CircleButton(g, px - 2 * ps - 6 * s, py, ps, "\uE72C", "reboot", Theme.Bad, Loc.L("Ponovni zagon NAS-a"), () => { confirmPower = "reboot"; Invalidate(); }, true, 11, false);
            }
            // Advances past the hero by its scaled height: 170 units at full size, 93.5 at 0.55.
            y += 170 * s * heroScale + 4 * s;

            Gfx.Text(g, NasName(), F(17f, true), Theme.Text, x, y, w, 1); y += 26 * s;
            string health = st.HealthText;
            var sub = F(12f, false, true);
            // The health line's width is measured and widened by Pad, then capped at w, so the dot
            // plus text block is centred while short and starts at the left edge when it is wider
            // than the page.
            float plate = Gfx.Measure(g, health, sub).Width + Pad * s;
            float dotX = cx - Math.Min(plate, w) / 2;
            Gfx.FillCircle(g, dotX + 4 * s, y + 9 * s, 3.5f * s, Theme.Level(level));
            // Health level 2 switches the text to the bad colour; every other level uses the
            // secondary colour, while the dot colour comes from Theme.Level.
            Gfx.Text(g, health, sub, level == 2 ? Theme.BadText : Theme.Secondary, dotX + 13 * s, y, w - (dotX - x) - 13 * s);
            y += 21 * s;

            if (st.Info != null && (!string.IsNullOrEmpty(st.Info.Model) || !string.IsNullOrEmpty(st.Info.Version) || !string.IsNullOrEmpty(st.Info.Hostname))) {
                var parts = new List<string>();
                // The hostname is left out when it matches the displayed name ignoring case, so
                // the name is not repeated; the remaining parts are joined with middle dots.
                if (!string.IsNullOrEmpty(st.Info.Hostname) && !NasName().Equals(st.Info.Hostname, StringComparison.OrdinalIgnoreCase)) parts.Add(st.Info.Hostname);
                if (!string.IsNullOrEmpty(st.Info.Model)) parts.Add(st.Info.Model);
                if (!string.IsNullOrEmpty(st.Info.Version)) parts.Add(st.Info.Version);
                Gfx.Text(g, string.Join(" · ", parts), F(10.5f), Theme.Secondary, x, y, w, 1);
                y += 17 * s;
            }

            // The update pill is shown only while online; its click opens the monitor URL with a
            // trailing slash removed plus an app-launch query, then hides the popup.
            if (online && st.DsmUpdate != null) {
                string label = Loc.L("Na voljo je ") + st.DsmUpdate;
                float pw = PillWidth(g, label);
                y += 3 * s;
                Pill(g, label, cx - pw / 2, y, Theme.Accent, false, "dsmUpdate", () => {
                    OpenUrl(monitor.OpenUrl.TrimEnd('/') + "/?launchApp=SYNO.SDS.AdminCenter.Application"); Hide();
                });
                y += 26 * s;
            }

            // vrstice
            if (online && cfg.HasCredentials) {
                // Free space is summed across all volumes and clamped at zero. For example,
                // volumes of 4 TB and 2 TB with 3 TB used give 3 TB free of 6 TB. If the total is
                // zero, the line is skipped.
                if (st.Storage != null) { double tot = 0, used = 0; foreach (var v in st.Storage.Volumes) { tot += v.Total; used += v.Used; }
                    if (tot > 0) { Gfx.Text(g, Fmt.Bytes(Math.Max(0, tot - used)) + Loc.L(" prosto od ") + Fmt.Bytes(tot), F(10.5f), Theme.Secondary, x, y, w, 1); y += 16 * s; } }
                // The temperature is appended only when the info block has a value, so the line
                // may be just RAM and CPU.
                if (st.Util != null) { string line = "RAM " + Fmt.Percent(st.Util.Memory) + Loc.L(" · CPU ") + Fmt.Percent(st.Util.Cpu);
                    if (st.Info != null && st.Info.Temperature.HasValue) line += " · " + st.Info.Temperature.Value + " °C";
                    Gfx.Text(g, line, F(10.5f), Theme.Secondary, x, y, w, 1); y += 16 * s; }
                // The disk line is drawn only when at least one disk is listed; DrawDisksLine
                // itself does not advance y, so the 16 units are added here.
                if (st.Storage != null && st.Storage.Disks.Count > 0) { DrawDisksLine(g, x, y, w, st.Storage.Disks); y += 16 * s; }
                if (st.Limited) { y += 4 * s; y += Gfx.Wrap(g, Loc.L("Prijavljen si kot navaden uporabnik: vidiš prenose in prostor. Za procesor, diske, varnostne kopije in Docker se prijavi kot skrbnik."), F(10f), Theme.Tertiary, x + 8 * s, y, w - 16 * s, true) + 2 * s; }
            }

            y += TabsGap * s;
            // The confirm bar needs both a pending choice and canPower, so a pending choice draws
            // nothing once the device goes offline or loses power rights.
            if (confirmPower != null && canPower) y += PowerConfirmBar(g, x, y, w) + TabsGap * s;
            if (!string.IsNullOrEmpty(st.PowerMessage)) { y += Gfx.Wrap(g, st.PowerMessage, F(10.5f), Theme.Secondary, x + 4 * s, y, w - 8 * s) + TabsGap * s; }

            y += PrimaryButton(g, x, y, w, "\uE8A7", Loc.L("Odpri ") + monitor.SystemName, "dsm", () => { OpenUrl(monitor.OpenUrl); Hide(); }) + 12 * s;
            // Only alerts after the first are listed, at most three of them: the second, third and
            // fourth.
            if (online && st.SystemAlerts != null && st.SystemAlerts.Count > 1)
                foreach (var a in st.SystemAlerts.Skip(1).Take(3)) y += Gfx.Wrap(g, "⚠ " + a, F(10.5f), Theme.WarnText, x + 4 * s, y, w - 8 * s) + 6 * s;
            // novo ali spremenjeno potrdilo s potrditvijo namesto nasilnega prestrezanja povezave
            if (CertPins.MismatchKey != null) y += CertCard(g, x, y, w) + 12 * s;
            // Blocks from here to the upload bar stack only when their condition holds; each adds
            // its height plus a gap.
            if (st.Connection == AppState.Conn.Offline) y += OfflineCard(g, x, y, w) + 12 * s;
            if (!string.IsNullOrEmpty(st.Error)) y += Gfx.Wrap(g, st.Error, F(10.5f), Theme.WarnText, x + 4 * s, y, w - 8 * s) + TabsGap * s;
            if (!string.IsNullOrEmpty(actionMessage)) y += Gfx.Wrap(g, actionMessage, F(10.5f), Theme.GoodText, x + 4 * s, y, w - 8 * s) + TabsGap * s;

            y += UploadBar(g, x, y, w);

            // Cards are built in a fixed order, and each is added only when online and its data
            // exists; the lambdas receive the y that Cards assigns, not the current y.
            var cards = new List<CardDef>();
            if (online && st.Ups != null && st.Ups.Present) cards.Add(Def("ups", "UPS", "\uE7E8", cy => UpsCard(g, x, cy, w)));
            if (online && st.PackageUpdates != null && st.PackageUpdates.Count > 0) cards.Add(Def("packages", Loc.L("Posodobitve paketov"), "\uE896", cy => PackagesCard(g, x, cy, w)));
            if (online && cfg.Services.Count > 0) cards.Add(Def("services", Loc.L("Storitve"), "\uE8FD", cy => ServicesCard(g, x, cy, w)));
            if (online && st.ContainersLoaded && st.Containers.Count > 0) cards.Add(Def("docker", "Docker", "\uE7B8", cy => DockerCard(g, x, cy, w)));
            if (online && st.Sessions != null && st.Sessions.Count > 0) cards.Add(Def("sessions", Loc.L("Prijavljeni"), "\uE77B", cy => SessionsCard(g, x, cy, w)));
            if (online && st.Security != null) cards.Add(Def("security", Loc.L("Varnost"), "\uE83D", cy => SecurityCard(g, x, cy, w)));
            // The hardware card needs at least one configurable fan or LED setting, or a fan-beep
            // value.
            if (online && st.Hardware != null && (st.Hardware.FanConfigurable || st.Hardware.LedConfigurable || st.Hardware.BeepOnFan.HasValue)) cards.Add(Def("hardware", Loc.L("Strojna oprema"), "\uE713", cy => HardwareCard(g, x, cy, w)));
            if (online && st.Util != null) cards.Add(Def("history", Loc.L("Zadnjih 24 ur"), "\uE81C", cy => HistoryCard(g, x, cy, w)));
            y = Cards(g, "nas", x, y, w, cards);
            return y;
        }
        // ---- Docker

        private float DockerCard(Graphics g, float x, float y, float w)
        {
            var st = monitor.State;
            // The running count is taken once, before the card lambda runs, and feeds the "running
            // / total" title.
            int running = st.Containers.Count(c => c.Running);
            return Card(g, x, y, w, (cg, cy) =>
            {
                float cy0 = cy; float px = x + 12 * s, pw = w - 24 * s;
                cy0 += CardTitle(cg, px, cy0, pw, "\uE7B8", "Docker", running + " / " + st.Containers.Count + Loc.L(" teče")) + 6 * s;
                if (st.ContainersError != null) cy0 += Gfx.Wrap(cg, st.ContainersError, F(10.5f), Theme.WarnText, px, cy0, pw) + 6 * s;
                // Running containers are listed first, then all rows are sorted by name; each row
                // is 36 units tall.
                foreach (var c in st.Containers.OrderByDescending(z => z.Running).ThenBy(z => z.Name))
                {
                    // cc is the container the button handlers below act on.
                    var cc = c;
                    bool unhealthy = c.Health == "unhealthy";
                    var dot = !c.Running ? Theme.Tertiary : (unhealthy ? Theme.Warn : Theme.Good);
                    Gfx.FillCircle(cg, px + 5 * s, cy0 + 10 * s, 4 * s, dot);
                    // Running rows reserve room for two buttons (60 units) and stopped rows for
                    // one (30), so the name and state text never run under them.
                    float btns = c.Running ? 60 * s : 30 * s;
                    Gfx.Text(cg, c.Name, F(12f, false, true), Theme.Text, px + 16 * s, cy0, pw - 16 * s - btns - 70 * s);
                    string state;
                    if (!c.Running) state = Loc.L("ustavljen");
                    else {
                        var info = new List<string>();
                        if (c.Cpu.HasValue) info.Add("CPU " + Fmt.Percent(c.Cpu.Value));
                        if (c.MemoryPercent.HasValue) info.Add("RAM " + Fmt.Percent(c.MemoryPercent.Value));
                        // The unhealthy label is inserted at index 0 so it comes before CPU and
                        // RAM; if a running container has none of the three, plain "running" text
                        // is shown.
                        if (unhealthy) info.Insert(0, Loc.L("nezdrav"));
                        state = info.Count > 0 ? string.Join(" · ", info) : Loc.L("teče");
                    }
                    Gfx.Text(cg, state, F(10.5f),
                        unhealthy ? Theme.WarnText : Theme.Secondary, px + 16 * s, cy0 + 16 * s, pw - 16 * s - btns);
                    float bs = 11 * s, bx0 = px + pw - bs, by = cy0 + 14 * s;
                    // A stop needs a second click: the stop button only sets confirmStop to the
                    // name, and this row then shows Stop and Cancel pills in place of the round
                    // buttons.
                    if (confirmStop == c.Name)
                    {
                        float stopW = PillWidth(cg, Loc.L("Ustavi"));
                        // The container action's task is discarded, so the click returns at once
                        // and the row shows no progress.
                        Pill(cg, Loc.L("Ustavi"), px + pw - stopW, cy0 + 3 * s, Theme.Bad, true, "dkStopOk" + c.Name, () => { confirmStop = null; _ = monitor.ContainerAction("stop", cc); Invalidate(); });
                        float cancelW = PillWidth(cg, Loc.L("Prekliči"));
                        Pill(cg, Loc.L("Prekliči"), px + pw - stopW - 6 * s - cancelW, cy0 + 3 * s, Theme.Secondary, false, "dkStopNo" + c.Name, () => { confirmStop = null; Invalidate(); }, true);
                    }
                    else if (c.Running) {
                        CircleButton(cg, bx0, by, bs, "\uE71A", "dkStop" + c.Name, Theme.Bad, Loc.L("Ustavi"), () => { confirmStop = cc.Name; Invalidate(); }, true, 9, false);
                        CircleButton(cg, bx0 - 2 * bs - 6 * s, by, bs, "\uE72C", "dkRestart" + c.Name, Theme.Download, Loc.L("Znova zaženi"), () => { _ = monitor.ContainerAction("restart", cc); }, true, 9, false); }
                    else
                        CircleButton(cg, bx0, by, bs, "\uE768", "dkStart" + c.Name, Theme.Good, Loc.L("Zaženi"), () => { _ = monitor.ContainerAction("start", cc); }, true, 9, false);
                    cy0 += 36 * s;
                }
                // Subtracts the final 4 units so the card does not end with a trailing gap after
                // the last row.
                return cy0 - cy - 4 * s;
            });
        }
        // ---- varnost

        private float SecurityCard(Graphics g, float x, float y, float w)
        {
            // The alert flag depends only on failed logins; blocked IPs alone change the layout
            // but not the warning colour.
            var sec = monitor.State.Security; bool alert = sec.FailedLogins.Count > 0;
            return Card(g, x, y, w, (cg, cy) =>
            {
                float cy0 = cy; float px = x + 12 * s, pw = w - 24 * s;
                cy0 += CardTitle(cg, px, cy0, pw, "\uE83D", Loc.L("Varnost"), null) + 6 * s;
                // With no failed logins and no blocked IPs, a single all-clear line is drawn and
                // the card returns early, without the open link.
                if (!alert && sec.BlockedCount == 0) { Icons.Draw(cg, "\uE73E", new RectangleF(px, cy0, 14 * s, 16 * s), 10 * s, Theme.GoodText);
                    Gfx.Text(cg, Loc.L("Ni neuspelih prijav · ni blokiranih IP-jev"), F(11.5f), Theme.Secondary, px + 20 * s, cy0, pw - 20 * s); return cy0 + 18 * s - cy; }
                Gfx.Text(cg, Loc.L("Neuspele prijave: ") + sec.FailedLogins.Count + Loc.L("   ·   Blokirani IP-ji: ") + sec.BlockedCount, F(11.5f, false, true), alert ? Theme.WarnText : Theme.Text, px, cy0, pw); cy0 += 20 * s;
                // At most three failed logins are listed, each with a short time in an 84-unit
                // column and wrapped text to its right.
                foreach (var f in sec.FailedLogins.Take(3)) { Gfx.Text(cg, ShortLogTime(f.Item1), F(10f), Theme.Tertiary, px, cy0 + 1 * s, 84 * s);
                    cy0 += Gfx.Wrap(cg, ShortLogText(f.Item2), F(10.5f), Theme.Secondary, px + 88 * s, cy0, pw - 88 * s) + 4 * s; }
                // At most four blocked addresses are listed, with an ellipsis when there are more.
                if (sec.BlockedIPs.Count > 0) { cy0 += 2 * s; cy0 += Gfx.Wrap(cg, Loc.L("Blokirani: ") + string.Join(", ", sec.BlockedIPs.Take(4)) + (sec.BlockedIPs.Count > 4 ? " …" : ""), F(10.5f), Theme.Secondary, px, cy0, pw) + 2 * s; }
                string openLabel = Loc.L("Odpri Varnostni svetovalec"); bool openHot = hoverKey == "secOpen";
                Gfx.Text(cg, openLabel + "  ›", F(10.5f, true), openHot ? Theme.Text : Theme.DownloadText, px, cy0 + 4 * s, pw);
                // The hotspot is the measured link width plus 4 units on each side and 22 units
                // tall; clicking opens a URL and hides the popup.
                AddHot(new RectangleF(px - 4 * s, cy0, Gfx.Measure(cg, openLabel + "  ›", F(10.5f, true)).Width + 8 * s, 22 * s), "secOpen", () => { OpenUrl(monitor.OpenUrl.TrimEnd('/') + "/?launchApp=SYNO.SDS.SecurityScan.Instance"); Hide(); });
                cy0 += 24 * s; return cy0 - cy;
            });
        }

        // Čas iz dnevnika je Unix čas ali besedilni datum; za današnje dogodke pokažemo samo uro.
        private static string ShortLogTime(string raw)
        {
            // Values above 1000000000 that parse as a whole number are read as Unix seconds;
            // smaller numbers such as 12345 fall through to date-text parsing.
            DateTime dt;
            long epoch;
            if (long.TryParse(raw, out epoch) && epoch > 1000000000L) dt = DateTimeOffset.FromUnixTimeSeconds(epoch).LocalDateTime;
            else if (!DateTime.TryParse((raw ?? string.Empty).Replace('/', '-'), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return raw;
            // Dates from today show only the hour and minutes after a localized prefix; other
            // dates use a localized day-month format.
            return dt.Date == DateTime.Today ? Loc.L("danes ") + dt.ToString("HH:mm") : dt.ToString(Loc.L("d.M. HH:mm"));
        }

        // DSM-jevo angleško sporočilo o neuspeli prijavi skrajšamo na uporabnika, naslov in način prijave;
        // drugo besedilo ostane, kot je.
        internal static string ShortLogText(string text)
        {
            // Case-insensitive match for failed-login lines; the "via [...]" group is optional.
            // For example, "User [u] from [h] failed to sign in via [x]" becomes "Neuspela
            // prijava: u z h · x".
            var loginFail = System.Text.RegularExpressions.Regex.Match(text ?? string.Empty,
                @"User \[(.*?)\] from \[(.*?)\] failed to (?:log|sign) in(?: via \[(.*?)\])?",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (loginFail.Success) {
                // The method suffix is added only when group 3 matched and is not empty.
                string via = loginFail.Groups[3].Success && loginFail.Groups[3].Value.Length > 0 ? " · " + loginFail.Groups[3].Value : string.Empty;
                return Loc.L("Neuspela prijava: ") + loginFail.Groups[1].Value + " z " + loginFail.Groups[2].Value + via;
            }
            return text;
        }

        /// <summary>
        /// Uses the name from settings, trimmed, when it holds any non-space character; otherwise
        /// it falls back to ModelName.
        /// </summary>
        private string NasName()
        {
            if (!string.IsNullOrWhiteSpace(monitor.Settings.NasName)) return monitor.Settings.NasName.Trim();
            return monitor.ModelName;
        }

        /// <summary>
        /// Draws one centred line of disk labels separated by middle dots, coloured by health. It
        /// does not return or advance y.
        /// </summary>
        private void DrawDisksLine(Graphics g, float x, float y, float w, List<DiskInfo> disks)
        {
            var f = F(10.5f);
            var parts = new List<Tuple<string, Color>>(); int n = 1;
            foreach (var d in disks) {
                // Keeps only the digits of the name; if there are none, the 1-based position n is
                // used instead.
                string num = new string(Array.FindAll((d.Name ?? "").ToCharArray(), char.IsDigit));
                bool m2 = d.M2;
                // For M.2 disks whose name contains "M.2", a leading 2 is dropped when more digits
                // follow: a name with the digits 21 gets number 1.
                if (m2 && (d.Name ?? "").Contains("M.2") && num.StartsWith("2") && num.Length > 1) num = num.Substring(1);
                string lb = (m2 ? "M.2 " : "Disk ") + (num.Length > 0 ? num : n.ToString()) + (d.Temp.HasValue ? " " + d.Temp + "°" : "");
                if (d.Life.HasValue && d.IsSsd) lb += " · " + d.Life + " %";
                // An unhealthy SMART state wins over everything else; next comes SSD life at or
                // below 10, then the hot flag, and otherwise the secondary colour.
                if (!d.IsHealthy) parts.Add(Tuple.Create(lb + " SMART!", Theme.BadText));
                else if (d.Life.HasValue && d.Life.Value <= 10) parts.Add(Tuple.Create(lb, Theme.WarnText));
                else parts.Add(Tuple.Create(lb, d.IsHot ? Theme.WarnText : Theme.Secondary));
                n++;
            }
            // če se oznake podvajajo, diske oštevilčimo po vrsti
            var labels = parts.Select(p => p.Item1.Split(' ')[0] + " " + p.Item1.Split(' ')[1]).ToList();
            if (labels.Distinct().Count() < labels.Count) for (int i = 0; i < parts.Count; i++)
                { var src = parts[i].Item1.Split(new[] { ' ' }, 3); parts[i] = Tuple.Create(src[0] + " " + (i + 1) + (src.Length > 2 ? " " + src[2] : ""), parts[i].Item2); }
            float total = 0; string sep = " · "; float sw = Gfx.Measure(g, sep, f).Width;
            foreach (var p in parts) total += Gfx.Measure(g, p.Item1, f).Width; total += sw * (parts.Count - 1);
            // Total width is every label's width plus a separator between each pair; the line
            // starts at the left edge when it is wider than w.
            float px = x + Math.Max(0, (w - total) / 2);
            for (int i = 0; i < parts.Count; i++) {
                float pw2 = Gfx.Measure(g, parts[i].Item1, f).Width;
                Gfx.Text(g, parts[i].Item1, f, parts[i].Item2, px, y, pw2 + 4 * s); px += pw2;
                if (i < parts.Count - 1) { Gfx.Text(g, sep, f, Theme.Secondary, px, y, sw + 4 * s); px += sw; }
            }
        }

        /// <summary>
        /// Draws the fixed 38-unit confirm bar for the pending reboot or shutdown and returns its
        /// height.
        /// </summary>
        private float PowerConfirmBar(Graphics g, float x, float y, float w)
        {
            bool reboot = confirmPower == "reboot";
            var r = new RectangleF(x, y, w, 38 * s);
            Gfx.FillRound(g, r, TabsGap * s, Gfx.A(Theme.Bad, 22));
            Gfx.StrokeRound(g, r, TabsGap * s, Gfx.A(Theme.Bad, 70), 1);
            Icons.Draw(g, reboot ? "\uE72C" : "\uE7E8", new RectangleF(x + 8 * s, y, 16 * s, r.Height), 11 * s, Theme.BadText);
            Gfx.Text(g, reboot ? Loc.L("Ponovno zaženem NAS?") : Loc.L("Izklopim NAS?"), F(11.5f, false, true), Theme.Text, x + 28 * s, y + 11 * s, w - 200 * s);
            string yes = reboot ? Loc.L("Ponovni zagon") : Loc.L("Izklopi");
            float pwy = PillWidth(g, yes), pwn = PillWidth(g, Loc.L("Prekliči"));
            float xx = x + w - 8 * s - pwy;
            // The confirming click awaits the power call before clearing confirmPower, so the bar
            // stays visible until the call finishes.
            Pill(g, yes, xx, y + 8 * s, Theme.Bad, true, "powerYes", async () => { await monitor.NasPower(reboot ? "reboot" : "shutdown"); confirmPower = null; Invalidate(); });
            // Cancel only clears the pending choice; the corner power buttons then reappear on the
            // next paint.
            Pill(g, Loc.L("Prekliči"), xx - 6 * s - pwn, y + 8 * s, Theme.Secondary, false, "powerNo", () => { confirmPower = null; Invalidate(); }, true);
            return r.Height;
        }

        /// <summary>
        /// Warns that the stored certificate no longer matches and offers to trust the new one; it
        /// is drawn only while CertPins.MismatchKey is set.
        /// </summary>
        private float CertCard(Graphics g, float x, float y, float w)
        {
            return Card(g, x, y, w, (cg, cy) => {
                float cy0 = cy;
                cy0 += CardTitle(cg, x + 12 * s, cy0, w - 24 * s, "\uE7BA", Loc.L("Certifikat se je spremenil"), null);
                cy0 += Gfx.Wrap(cg, Loc.L("Certifikat ") + CertPins.MismatchKey + Loc.L(" ni enak tistemu ob prvi povezavi. Če si ga obnovil ali zamenjal sam, mu zaupaj; sicer bi lahko kdo prestrezal povezavo."), F(11f), Theme.Secondary, x + 12 * s, cy0, w - 24 * s) + 8 * s;
                // Trusting calls TrustPending first and then starts a forced refresh without
                // awaiting it.
                Pill(cg, Loc.L("Zaupaj novemu certifikatu"), x + 12 * s, cy0, Theme.Warn, false, "trust",
                    () => { CertPins.TrustPending(); _ = monitor.Refresh(true); });
                cy0 += 22 * s;
                return cy0 - cy;
            }, tint: Theme.Warn);
        }
    }
}
