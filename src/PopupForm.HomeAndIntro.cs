/*
 * Draws two full-form views of the popup: the Home Assistant page and the animated six-scene
 * welcome tour. DrawHomePage stacks a hero tile, a status line, up to three stat tiles, buttons
 * and an entity card by adding each block's returned height to a running y. Entity rows send
 * actions through monitor.HaCall. The tour keeps its scene number and scene start time in
 * introScene and introStart. IntroT advances a scene once its time in IntroDur runs out. Every
 * scene animates from the elapsed seconds using Ap and EaseOut, so every frame is recomputed from
 * the clock rather than from stored progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace NASBar {
    public partial class PopupForm : Form {
        // Home Assistant page
        private float DrawHomePage(Graphics g, float x, float w) {
            // Reads shared monitor state each paint, so the page always reflects the latest poll.
            // It returns the y below the last drawn block, which the caller uses as the content
            // height.
            AppState st = monitor.State;
            Settings cfg = monitor.Settings;
            float cx = x + w / 2f;
            float y = 4 * s;
            // Demo mode counts as configured, so the demo shows the full page without a URL or
            // token.
            bool configured = cfg.HaConfigured || cfg.Demo;
            List<HAEntity> chosen = monitor.HaChosen;
            List<HAEntity> active = chosen.Where(e => e.Active).ToList();
            // The tile is lit when any chosen entity is active, and flagged when HA is
            // unconfigured or reports an error.
            HeroTile(g, cx, y, "\uE80F", Warm, active.Count > 0, !configured || st.HaError != null, 0);
            // The hero click target is only registered once a URL can exist; it opens the
            // normalized HA address and hides the popup.
            if (configured) AddHot(new RectangleF(cx - 70 * s, y, 140 * s, 170 * s), "haHero", () => { OpenUrl(HAClient.Normalize(cfg.HaUrl)); Hide(); }, null);
            y += 174 * s;
            Gfx.Text(g, "Home Assistant", F(17, true, false), Theme.Text, x, y, w, StringAlignment.Center);
            y += 26 * s;

            string status; Color statusColor;
            // Checks run in priority order: not configured, then error, then still loading, then
            // no entities, then all idle, then some active. An error therefore hides the counts
            // even when entities are loaded.
            if (!configured) { status = Loc.L("Ni nastavljeno"); statusColor = Theme.Tertiary; }
            else if (st.HaError != null) { status = Loc.L("Ni dosegljiv"); statusColor = Theme.Bad; }
            else if (!st.HaLoaded) { status = Loc.L("Preverjam …"); statusColor = Theme.Tertiary; }
            else if (chosen.Count == 0) { status = Loc.L("Ni izbranih entitet"); statusColor = Theme.Tertiary; }
            else if (active.Count == 0) { status = Loc.L("Vse mirno · entitet: ") + chosen.Count; statusColor = Theme.Good; }
            else { status = Loc.L("Aktivnih ") + active.Count + Loc.L(" od ") + chosen.Count; statusColor = Warm; }
            StatusLine(g, x, y, w, status, statusColor);
            y += 26 * s;

            // Stat tiles need loaded data and at least one chosen entity; otherwise the block is
            // skipped with no height added.
            if (configured && st.HaLoaded && chosen.Count > 0) {
                var stats = new List<Tuple<string, string, string, Color>>();
                foreach (HAEntity ent in chosen) {
                    // Only the first three qualifying entities, in chosen order, become tiles.
                    // Later ones are ignored even if more relevant.
                    if (stats.Count >= 3) break;
                    // Climate entities qualify only when they report a current temperature. The
                    // value colour follows hvac_action: orange for heating, download colour for
                    // cooling, neutral otherwise.
                    if (ent.Domain == "climate" && ent.Attribute("current_temperature") != null) {
                        string action = ent.Attribute("hvac_action");
                        stats.Add(Tuple.Create((string)null, ent.Attribute("current_temperature") + " °C", Short(ent.Name),
                            action == "heating" ? Color.FromArgb(242, 115, 51) : action == "cooling" ? Theme.DownloadText : Theme.Secondary));
                    } else if (ent.Domain == "sensor" || ent.Domain == "number" || ent.Domain == "input_number") {
                        double v;
                        // Numeric domains are used only when their state parses as a number. A
                        // comma becomes a dot first, so "21,5" parses as 21.5, while "unavailable"
                        // fails and the entity is skipped.
                        if (!double.TryParse(ent.State.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out v)) continue;
                        // A percent sign hugs the number ("45%"), while any other unit gets a
                        // space ("21,5 °C"). The shown text is the raw state, not the parsed
                        // value.
                        string unit = ent.Unit == null ? "" : ent.Unit == "%" ? ent.Unit : " " + ent.Unit;
                        stats.Add(Tuple.Create((string)null, ent.State + unit, Short(ent.Name), Theme.Secondary));
                    }
                }
                // Fallback when no entity yielded a number: a lit-lights count (only if any lights
                // are chosen) plus an active count, giving one or two tiles.
                if (stats.Count == 0) {
                    List<HAEntity> lights = chosen.Where(e => e.Domain == "light").ToList();
                    if (lights.Count > 0)
                        stats.Add(Tuple.Create((string)null, lights.Count(l => l.IsOn).ToString(), Loc.L("Prižganih luči"), lights.Any(l => l.IsOn) ? Warm : Theme.Secondary));
                    stats.Add(Tuple.Create((string)null, active.Count.ToString(), Loc.L("Aktivno"), Theme.Secondary));
                }
                y += HeroStats(g, x, y, w, stats.ToArray()) + 4 * s;
            }
            // The two return paths differ. Unconfigured shows setup help and a settings button and
            // stops. Configured shows an open button, any error text, an empty-selection hint,
            // then the entity card.
            y += 6 * s;

            if (!configured) {
                y += Gfx.Wrap(g, Loc.L("V Nastavitvah vpiši naslov Home Assistanta in dolgotrajni žeton (profil v HA → Varnost → Dolgotrajni žetoni), nato izberi entitete (toplotna črpalka, luči, sesalnik …)."),
                    F(11.5f, false, false), Theme.Secondary, x + 12 * s, y, w - 24 * s, true) + Pad * s;
                // The setup button raises OpenSettingsRequested, so opening the settings window is
                // left to whoever subscribes.
                y += PrimaryButton(g, x, y, w, "\uE713", Loc.L("Nastavi Home Assistant"), "haSetup", () => { OpenSettingsRequested?.Invoke(); }) + 12 * s;
                return y;
            }
            y += PrimaryButton(g, x, y, w, "\uE8A7", Loc.L("Odpri Home Assistant"), "haOpen", () => { OpenUrl(HAClient.Normalize(cfg.HaUrl)); Hide(); }) + 12 * s;
            if (st.HaError != null)
                y += Gfx.Wrap(g, st.HaError, F(10.5f, false, false), Theme.WarnText, x + 4 * s, y, w - 8 * s, false) + TabsGap * s;
            // The hint appears only after loading, and only when there are neither configured ids
            // nor chosen entities, so demo entities suppress it.
            if (st.HaLoaded && cfg.HaEntities.Count == 0 && chosen.Count == 0)
                y += Gfx.Wrap(g, Loc.L("Še ni izbranih entitet. V Nastavitve → Home Assistant klikni »Prikaži entitete« in jih dodaj."),
                    F(11, false, false), Theme.Secondary, x + 4 * s, y, w - 8 * s, false) + TabsGap * s;
            // The card is drawn if either list is non-empty. It can list configured ids that HA
            // has not returned yet.
            if (chosen.Count > 0 || cfg.HaEntities.Count > 0)
                y = Cards(g, "home", x, y, w, new List<CardDef> { Def("entities", Loc.L("Naprave"), "\uE80F", cy => EntitiesCard(g, x, cy, w)) });
            return y;
        }

        /// <summary>
        /// Names longer than 16 characters are cut to 15 plus an ellipsis, keeping 16 visible. For
        /// example, "Living room lamp 2" (18) becomes "Living room lam…". Null passes through
        /// unchanged.
        /// </summary>
        private static string Short(string n) { return n != null && n.Length > 16 ? n.Substring(0, 15) + "…" : n; }

        /// <summary>
        /// Builds the device list inside a card. The lambda draws the rows and returns their height
        /// so Card can size its background.
        /// </summary>
        private float EntitiesCard(Graphics g, float x, float y, float w) {
            AppState st = monitor.State;
            Settings cfg = monitor.Settings;
            return Card(g, x, y, w, (cg, cy) => {
                float ry = cy;
                float rx = x + 12 * s, rw = w - 24 * s;
                // With nothing chosen (demo) the rows are all the entities HaChosen returns.
                foreach (string id in cfg.HaEntities.Count > 0 ? cfg.HaEntities : monitor.HaChosen.Select(z => z.Id).ToList()) {
                    // Each id is looked up in the latest HaStates. An id that HA did not return
                    // gets a placeholder row instead of being dropped, so a mistyped or removed
                    // entity stays visible.
                    HAEntity ent = st.HaStates.FirstOrDefault(z => z.Id == id);
                    if (ent == null) {
                        Icons.Draw(cg, "\uE946", new RectangleF(rx, ry, 30 * s, 30 * s), 13 * s, Theme.Tertiary);
                        Gfx.Text(cg, id, F(11, false, false), Theme.Secondary, rx + 40 * s, ry + 7 * s, rw - 120 * s, StringAlignment.Near);
                        Gfx.Text(cg, Loc.L("ni v HA"), F(10.5f, false, false), Theme.WarnText, rx, ry + 8 * s, rw, StringAlignment.Far);
                        // Placeholder rows are 40 units tall and real rows 42, so the list height
                        // depends on how many ids resolved.
                        ry += 40 * s;
                        continue;
                    }
                    RectangleF icon = new RectangleF(rx, ry, 30 * s, 30 * s);
                    Gfx.FillRound(cg, icon, 8 * s, IconColor(ent));
                    Icons.Draw(cg, ent.Glyph, icon, 13 * s, Color.White);
                    // Reserves a fixed 90-unit strip on the right for controls; the name and state
                    // text are clipped to the width left over.
                    float ctl = 90 * s;
                    Gfx.Text(cg, ent.Name, F(12, false, true), Theme.Text, rx + 40 * s, ry, rw - 40 * s - ctl, StringAlignment.Near);
                    Gfx.Text(cg, ent.DisplayState, F(10.5f, false, false), Theme.Secondary, rx + 40 * s, ry + 16 * s, rw - 40 * s - ctl, StringAlignment.Near);
                    float right = rx + rw, my = ry + 15 * s;
                    // While a call for this entity is pending, a spinner replaces its controls, so
                    // a second click cannot be sent until HaBusy drops the id.
                    if (st.HaBusy.Contains(ent.Id)) Spinner(cg, right - TabsGap * s, my, 7 * s, Theme.Download);
                    else EntityControls(cg, ent, right, my);
                    ry += 42 * s;
                }
                // Subtracts TabsGap so the last row's trailing spacing is not counted in the card
                // height.
                return ry - cy - TabsGap * s;
            }, null);
        }

        /// <summary>
        /// Picks the row icon background from domain and state. Heating and cooling override the
        /// climate colour, on/off domains show the on colour only while IsOn, and unknown domains
        /// fall back to the accent colour.
        /// </summary>
        private static Color IconColor(HAEntity e) {
            switch (e.Domain) {
                case "climate":
                    string action = e.Attribute("hvac_action");
                    if (action == "heating") return Color.FromArgb(242, 115, 51);
                    if (action == "cooling") return Theme.Download;
                    return e.State == "off" ? Theme.Muted : Theme.Accent;
                case "light": return e.IsOn ? Warm : Theme.Muted;
                case "switch":
                case "input_boolean":
                case "fan":
                case "automation": return e.IsOn ? Theme.Good : Theme.Muted;
                case "vacuum": return e.State == "cleaning" ? Theme.Download : Theme.Muted;
                case "binary_sensor": return e.IsOn ? Theme.Warn : Theme.Muted;
                case "person":
                case "device_tracker": return e.State == "home" ? Theme.Good : Theme.Muted;
                default: return Theme.Accent;
            }
        }

        /// <summary>
        /// Draws controls right-aligned at x = right, vertically centred on my. Toggleable entities
        /// get a single switch, and all others get domain-specific round buttons.
        /// </summary>
        private void EntityControls(Graphics g, HAEntity e, float right, float my) {
            float r = 11 * s;
            // Each btn call draws one button and then moves right leftward by its diameter plus a
            // gap. The first call is therefore the rightmost button. The key is suffixed with the
            // entity id so hover and click targets stay distinct across rows.
            Action<string, string, string, Action> btn = (glyph, key, label, act) => {
                CircleButton(g, right - r, my, r, glyph, key + e.Id, Theme.Download, string.IsNullOrEmpty(label) ? null : label, act, true, 9, false);
                right -= 2 * r + 6 * s;
            };
            // Toggleable is checked before the domain switch, so any entity reporting it gets a
            // switch even if its domain has buttons below.
            if (e.Toggleable) {
                Switch(g, right - 36 * s, my - TabsGap * s, e.IsOn, "sw" + e.Id, () => { monitor.HaCall(e, "toggle", null); }, e.Name);
                return;
            }
            switch (e.Domain) {
                case "vacuum":
                    // A cleaning vacuum offers return-to-base and pause; in any other state only
                    // start is offered.
                    if (e.State == "cleaning") {
                        btn("\uE80F", "home", Loc.L("Na postajo"), () => { monitor.HaCall(e, "return_to_base", null); });
                        btn("\uE769", "pause", Loc.L("Ustavi"), () => { monitor.HaCall(e, "pause", null); });
                    } else {
                        btn("\uE768", "start", Loc.L("Začni čiščenje"), () => { monitor.HaCall(e, "start", null); });
                    }
                    break;
                case "climate":
                    // The climate buttons only nudge the target by half a degree each way;
                    // AdjustTemp does the arithmetic.
                    btn("\uE710", "plus", "+0,5 °C", () => AdjustTemp(e, 0.5));
                    btn("\uE738", "minus", "−0,5 °C", () => AdjustTemp(e, -0.5));
                    break;
                case "lock":
                    // Lock shows one button whose label and service both flip on the current
                    // state: "locked" sends unlock, anything else sends lock.
                    btn("\uE72E", "lock", e.State == "locked" ? Loc.L("Odkleni") : Loc.L("Zakleni"), () => { monitor.HaCall(e, e.State == "locked" ? "unlock" : "lock", null); });
                    break;
                case "cover":
                    btn("\uE70D", "down", Loc.L("Zapri"), () => { monitor.HaCall(e, "close_cover", null); });
                    btn("\uE70E", "up", Loc.L("Odpri"), () => { monitor.HaCall(e, "open_cover", null); });
                    break;
                case "script":
                case "scene":
                case "button":
                    // Buttons use the press service, while scripts and scenes are run with
                    // turn_on.
                    btn("\uE768", "run", Loc.L("Zaženi"), () => { monitor.HaCall(e, e.Domain == "button" ? "press" : "turn_on", null); });
                    break;
            }
        }

        /// <summary>
        /// Reads the current target from the "temperature" attribute, not current_temperature. A
        /// missing or non-numeric value makes the parse fail, and no call is sent.
        /// </summary>
        private void AdjustTemp(HAEntity e, double delta) {
            double cur;
            if (!double.TryParse((e.Attribute("temperature") ?? "").Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out cur)) return;
            // Snaps to the nearest half degree. For example, 21.3 + 0.5 = 21.8, doubled 43.6,
            // rounded 44, halved 22.0.
            double target = Math.Round((cur + delta) * 2) / 2;
            monitor.HaCall(e, "set_temperature", new Dictionary<string, object> { { "temperature", target } });
        }

        // Welcome tour
        private bool IntroActive { get { return introForced || !monitor.Settings.IntroSeen; } }
        /// <summary>
        /// Forces the tour even after it was seen. It restarts at scene 0 with a fresh clock and
        /// refreshes the animation state.
        /// </summary>
        public void ShowIntro() { introForced = true; introScene = 0; introStart = DateTime.UtcNow; UpdateAnimation(); Invalidate(); }
        /// <summary>
        /// Click handler: steps forward but stops at the last scene (5), which has no next target.
        /// </summary>
        private void IntroNext() {
            if (introScene < 5) { introScene++; introStart = DateTime.UtcNow; Invalidate(); }
        }
        /// <summary>
        /// Runs for both skip and finish. It marks the tour seen and saves, with a failed save
        /// ignored so closing still works. It then asks for the setup wizard while setup is
        /// incomplete.
        /// </summary>
        private void IntroFinish() {
            introForced = false;
            monitor.Settings.IntroSeen = true;
            try { monitor.Settings.Save(); } catch { }
            Invalidate();
            if (!monitor.Settings.WizardDone || !monitor.Settings.IsConfigured) RequestWizard();
        }
        /// <summary>
        /// Returns seconds into the current scene. When the scene's IntroDur has elapsed, it moves
        /// on and restarts at 0, but never past scene 5, so the last scene keeps counting.
        /// </summary>
        private double IntroT() {
            double t = (DateTime.UtcNow - introStart).TotalSeconds;
            if (t >= IntroDur[introScene] && introScene < 5) { introScene++; introStart = DateTime.UtcNow; t = 0; }
            return t;
        }
        /// <summary>
        /// Linear progress of a step starting at delay and lasting dur, clamped to 0..1. For
        /// example, Ap(1.2, 0.9, 0.5) = 0.6, and anything before 0.9 is 0.
        /// </summary>
        private static float Ap(double t, double delay, double dur = 0.5) { return (float)Math.Max(0, Math.Min(1, (t - delay) / dur)); }
        /// <summary>
        /// Cubic ease-out: fast start, slow finish. For example, p = 0.5 gives 1 − 0.125 = 0.875.
        /// </summary>
        private static float EaseOut(float p) { return 1f - (1f - p) * (1f - p) * (1f - p); }

        /// <summary>
        /// IntroT is called first so any scene change happens before the scene is chosen for this
        /// frame.
        /// </summary>
        private void DrawIntro(Graphics g) {
            int W = ClientSize.Width, H = ClientSize.Height;
            double t = IntroT();
            float cx = W / 2f;

            // ambient orbs that drift forever
            double mt = Phase(18000) * Math.PI * 2;
            Gfx.Glow(g, new RectangleF((float)(cx - 200 * s + Math.Sin(mt) * 80 * s), (float)(-80 * s + Math.Cos(mt) * 60 * s), 320 * s, 320 * s), Gfx.A(Theme.Accent, 70));
            Gfx.Glow(g, new RectangleF((float)(cx - 60 * s - Math.Cos(mt) * 90 * s), (float)(H - 260 * s + Math.Sin(mt) * 50 * s), 340 * s, 340 * s), Gfx.A(Theme.Accent2, 60));

            // The advance target covers everything below the top 40-unit strip, so clicks on the
            // dots and skip label do not also advance.
            if (introScene < 5) AddHot(new RectangleF(0, 40 * s, W, H - 40 * s), "introNext", IntroNext, null);

            // top bar: dots + skip / finish
            float dx = 18 * s, dy = 20 * s;
            // Six progress dots: the current one is wide and solid, earlier ones half-strength,
            // and later ones faint.
            for (int i = 0; i < 6; i++) {
                float w = i == introScene ? 18 * s : 6 * s;
                Gfx.FillRound(g, new RectangleF(dx, dy, w, 6 * s), 3 * s, i == introScene ? Theme.Accent : (i < introScene ? Gfx.A(Theme.Accent, 110) : Gfx.A(Theme.Overlay, 30)));
                dx += w + 6 * s;
            }
            // On the last scene the same corner label reads as close; both versions call
            // IntroFinish.
            string skip = introScene == 5 ? Loc.L("Zapri") : Loc.L("Preskoči");
            Font fs = F(11, false, true);
            float sw = Gfx.Measure(g, skip, fs).Width;
            RectangleF skipR = new RectangleF(W - 26 * s - sw, 8 * s, sw + 16 * s, 26 * s);
            Gfx.Text(g, skip, fs, hoverKey == "introSkip" ? Theme.Text : Theme.Secondary, W - 18 * s - sw - 4 * s, 15 * s, sw + 8 * s, StringAlignment.Near);
            AddHot(skipR, "introSkip", IntroFinish, null);

            // Each scene slides in from 40 units right over 0.45 s. The transform is saved and
            // restored so the footer and button are not shifted.
            float appear = EaseOut(Ap(t, 0, 0.45));
            var st = g.Save();
            g.TranslateTransform((1 - appear) * 40 * s, 0);
            float top = 60 * s;
            switch (introScene) {
                case 0: IntroWelcome(g, cx, top, t); break;
                case 1: IntroNas(g, cx, top, t); break;
                case 2: IntroDownloads(g, cx, top, t); break;
                case 3: IntroNetwork(g, cx, top, t); break;
                case 4: IntroBackupHome(g, cx, top, t); break;
                default: IntroAway(g, cx, top, t); break;
            }
            g.Restore(st);

            if (introScene < 5) {
                Gfx.Text(g, Loc.L("Klik za naprej"), F(10.5f, false, false), Theme.Secondary, 0, H - 30 * s, W, StringAlignment.Center);
            } else {
                // The final button appears only 0.6 s into the last scene. Its icon and label use
                // the same WizardDone and IsConfigured test that IntroFinish uses to decide
                // whether to open the wizard.
                float fin = Ap(t, 0.6, 0.5);
                if (fin > 0) PrimaryButton(g, 50 * s, H - 62 * s, W - 100 * s, monitor.Settings.WizardDone && monitor.Settings.IsConfigured ? "\uE73E" : "\uE713",
                    monitor.Settings.WizardDone && monitor.Settings.IsConfigured ? Loc.L("Zapri") : Loc.L("Začni nastavitev"), "introDone", IntroFinish);
            }
        }

        // ---- shared bits ----
        private void IntroTitle(Graphics g, float cx, float y, double t, string title, string sub, double delay) {
            // Fades the title and subtitle in together from delay over 0.5 s, while lifting them
            // 12 units into place. Nothing is drawn before the delay.
            float p = Ap(t, delay, 0.5f);
            if (p <= 0) return;
            int a = (int)(255 * p);
            float lift = (1 - EaseOut(p)) * 12 * s;
            Gfx.Text(g, title, F(20, true, false), Gfx.A(Theme.Text, a), 20 * s, y + lift, ClientSize.Width - 40 * s, StringAlignment.Center);
            Gfx.Wrap(g, sub, F(12.5f, false, false), Gfx.A(Theme.Secondary, a), 34 * s, y + 32 * s + lift, ClientSize.Width - 68 * s, true);
        }
        /// <summary>
        /// A pill centred on cx, sized to its text plus 20 units. Fill, border and text alphas all
        /// scale with progress, so the chip fades in as it rises 10 units.
        /// </summary>
        private void Chip(Graphics g, float cx, float y, string text, Color c, double t, double delay) {
            float p = Ap(t, delay, 0.5f);
            if (p <= 0) return;
            Font f = F(11, true, false);
            float w = Gfx.Measure(g, text, f).Width + 20 * s;
            RectangleF r = new RectangleF(cx - w / 2f, y + (1 - EaseOut(p)) * 10 * s, w, 24 * s);
            Gfx.FillRound(g, r, 12 * s, Gfx.A(c, (int)(36 * p)));
            Gfx.StrokeRound(g, r, 12 * s, Gfx.A(c, (int)(80 * p)), 1);
            Gfx.Text(g, text, f, Gfx.A(TextTint(c), (int)(255 * p)), r.X, r.Y + 4 * s, r.Width, StringAlignment.Center);
        }

        // sign of life: expanding rings behind the app mark
        private void IntroWelcome(Graphics g, float cx, float top, double t) {
            float cy = top + 130 * s;
            for (int i = 0; i < 2; i++) {
                // Each ring loops every 2.2 s, and the second is offset by 1.1 s, so the two are
                // always half a cycle apart.
                double k = ((t * 1000 + i * 1100) % 2200) / 2200.0;
                // The radius grows from 0.9 to 2.2 times 48 units per loop, while alpha falls from
                // 200 to 0. Each ring fades out as it reaches full size.
                float rr = (float)(48 * s * (0.9 + k * 1.3));
                using (Pen p = new Pen(Gfx.A(Theme.Accent, (int)(200 * (1 - k))), 2 * s)) g.DrawEllipse(p, cx - rr, cy - rr, 2 * rr, 2 * rr);
            }
            // The app mark grows from 70 % to full size between 0.1 and 0.7 s.
            float size = 92 * s * (0.7f + 0.3f * EaseOut(Ap(t, 0.1, 0.6)));
            var st = g.Save();
            DrawAppMarkStatic(g, cx - size / 2, cy - size / 2, size);
            g.Restore(st);
            float p2 = Ap(t, 0.5, 0.5);
            Gfx.Text(g, "NASBar", F(34, true, false), Gfx.A(Theme.Text, (int)(255 * p2)), 0, cy + 80 * s + (1 - p2) * 10 * s, ClientSize.Width, StringAlignment.Center);
            float p3 = Ap(t, 0.8, 0.5);
            Gfx.Text(g, Loc.L("Tvoj NAS v opravilni vrstici."), F(14, false, false), Gfx.A(Theme.Secondary, (int)(255 * p3)), 0, cy + 130 * s, ClientSize.Width, StringAlignment.Center);
        }

        private void IntroNas(Graphics g, float cx, float top, double t) {
            DrawNasIllustration(g, cx, top, true, 0, true);
            // The status badge pops in from zero radius starting at 1 s, after the illustration is
            // already on screen.
            float sp = EaseOut(Ap(t, 1.0, 0.4));
            if (sp > 0) DrawStatusBadge(g, cx + 76 * s, top + 137 * s, 19 * s * sp, 0);
            IntroTitle(g, cx, top + 190 * s, t, Loc.L("Vse na enem pogledu"), Loc.L("Stanje, prostor, diski in temperatura – en klik stran."), 0.5);
            Chip(g, cx, top + 270 * s, Loc.L("1,30 TB prosto od 3,90 TB"), Theme.Accent, t, 1.2);
            Chip(g, cx, top + 302 * s, "RAM 23 % · CPU 5 %", Theme.Accent2, t, 1.5);
            Chip(g, cx, top + 334 * s, "Disk 1 · 38 °C   Disk 2 · 39 °C", Theme.Good, t, 1.8);
        }

        private void IntroDownloads(Graphics g, float cx, float top, double t) {
            // Bobs the tile between 0 and 5 units with a sine of elapsed time, so the motion never
            // stops while the scene is shown.
            float wob = (float)((Math.Sin(t * 2.4) + 1) / 2 * 5 * s);
            HeroTile(g, cx, top - 10 * s, "\uE896", Theme.Download, true, false, wob);
            IntroTitle(g, cx, top + 165 * s, t, Loc.L("Prenosi v živo"), Loc.L("Hitrost, napredek in obvestilo, ko je torrent končan."), 0.4);
            float sp = Ap(t, 0.9);
            if (sp <= 0) return;
            // Both speeds count up from zero to their sample values over 1.6 s, starting at 0.9 s.
            double k = EaseOut(Ap(t, 0.9, 1.6));
            Font f = F(22, true, false);
            string d = "↓ " + Fmt.Speed(2_300_000 * k), u = "↑ " + Fmt.Speed(150_000 * k);
            Gfx.Text(g, d + "     " + u, f, Gfx.A(Theme.Text, (int)(255 * sp)), 0, top + 230 * s, ClientSize.Width, StringAlignment.Center);

            float cp = Ap(t, 1.2);
            if (cp <= 0) return;
            RectangleF card = new RectangleF(30 * s, top + 272 * s, ClientSize.Width - 60 * s, 46 * s);
            Gfx.FillRound(g, card, 12 * s, Gfx.A(Theme.Overlay, (int)(16 * cp)));
            Gfx.Text(g, "ubuntu-24.04-desktop.iso", F(11, false, true), Gfx.A(Theme.Text, (int)(255 * cp)), card.X + 12 * s, card.Y + 8 * s, card.Width - 24 * s, StringAlignment.Near);
            // The bar fills from 1.4 s to 3.6 s; at 1 it switches its label and colour to
            // completed.
            double pct = Math.Min(1, Ap(t, 1.4, 2.2));
            bool done = pct >= 1;
            Gfx.Text(g, done ? Loc.L("Končano") : Loc.L("Prenaša"), F(10.5f, true, false), Gfx.A(done ? Theme.GoodText : Theme.DownloadText, (int)(255 * cp)), card.X, card.Y + 8 * s, card.Width - 12 * s, StringAlignment.Far);
            RectangleF track = new RectangleF(card.X + 12 * s, card.Y + 30 * s, card.Width - 24 * s, 5 * s);
            Gfx.FillRound(g, track, 2.5f * s, Gfx.A(Theme.Overlay, 24));
            // The fill is never narrower than 5 units, so the rounded bar is visible even at 0 %.
            RectangleF fill = track; fill.Width = (float)Math.Max(5 * s, track.Width * pct);
            Gfx.FillRound(g, fill, 2.5f * s, done ? Theme.Good : Theme.Download);

            // The notification slides up from 3.7 s, just after the progress bar completes.
            float notifP = EaseOut(Ap(t, 3.7, 0.4));
            if (notifP <= 0) return;
            RectangleF notif = new RectangleF(30 * s, top + 330 * s + (1 - notifP) * 20 * s, ClientSize.Width - 60 * s, 46 * s);
            Gfx.FillRound(g, notif, 12 * s, Gfx.A(Theme.Raised, (int)(255 * notifP)));
            DrawAppMarkStatic(g, notif.X + 10 * s, notif.Y + 11 * s, 24 * s);
            Gfx.Text(g, Loc.L("Prenos končan ✓"), F(11, true, false), Gfx.A(Theme.Text, (int)(255 * notifP)), notif.X + 44 * s, notif.Y + 7 * s, notif.Width - 50 * s, StringAlignment.Near);
            Gfx.Text(g, Loc.L("ubuntu-24.04-desktop.iso · 5,70 GB"), F(10, false, false), Gfx.A(Theme.Secondary, (int)(255 * notifP)), notif.X + 44 * s, notif.Y + 24 * s, notif.Width - 50 * s, StringAlignment.Near);
        }

        private void IntroNetwork(Graphics g, float cx, float top, double t) {
            // Fixed layout: modem above router, laptop and NAS below it to the left and right.
            // Each line grows from its source node toward its target.
            PointF modem = new PointF(cx, top + 30 * s), router = new PointF(cx, top + 110 * s),
                   lap = new PointF(cx - 60 * s, top + 195 * s), nas = new PointF(cx + 60 * s, top + 195 * s);
            // Each connection starts just before the node it leads to appears, so the diagram
            // builds top-down.
            IntroLine(g, modem, router, Ap(t, 0.4, 0.7));
            IntroLine(g, router, lap, Ap(t, 1.0, 0.7));
            IntroLine(g, router, nas, Ap(t, 1.2, 0.7));
            IntroNode(g, modem, "\uE774", Theme.DownloadText, t, 0.1);
            IntroNode(g, router, "\uE701", Theme.Text, t, 0.7);
            IntroNode(g, lap, "\uEDA2", Theme.AccentText, t, 1.3);
            IntroNode(g, nas, "\uE7F8", Theme.PurpleText, t, 1.5);
            IntroTag(g, new PointF(cx - 40 * s, top + 160 * s), Loc.L("kabel"), t, 1.6);
            IntroTag(g, new PointF(cx + 40 * s, top + 160 * s), "Wi-Fi", t, 1.8);
            IntroTitle(g, cx, top + 245 * s, t, Loc.L("Tvoje domače omrežje"), Loc.L("Modem, usmerjevalnik, mesh vozlišča in NAS – in kdo ne odgovarja."), 0.5);
        }

        private void IntroLine(Graphics g, PointF a, PointF b, float p) {
            if (p <= 0) return;
            // Ends are pulled 24 units in from both centres. Nodes are at most 46 units wide, so
            // lines start and stop just outside the tiles. Nodes are drawn after the lines and
            // cover any overlap.
            PointF d0 = new PointF(a.X, a.Y + 24 * s), d1 = new PointF(b.X, b.Y - 24 * s);
            PointF draw = new PointF(d0.X + (d1.X - d0.X) * p, d0.Y + (d1.Y - d0.Y) * p);
            using (Pen pen = new Pen(Color.FromArgb(13, 173, 92), 3 * s) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(pen, d0, draw);
        }
        /// <summary>
        /// Grows the node from 80 % to full size while fading in. A green dot is added 0.5 s later
        /// to mark the device as reachable.
        /// </summary>
        private void IntroNode(Graphics g, PointF p, string glyph, Color c, double t, double delay) {
            float k = EaseOut(Ap(t, delay, 0.5));
            if (k <= 0) return;
            float size = 46 * s * (0.8f + 0.2f * k);
            RectangleF r = new RectangleF(p.X - size / 2, p.Y - size / 2, size, size);
            Gfx.FillRound(g, r, 12 * s, Gfx.A(Theme.Raised, (int)(255 * k)));
            Gfx.StrokeRound(g, r, 12 * s, Gfx.A(Theme.Overlay, (int)(30 * k)), 1);
            Icons.Draw(g, glyph, r, 19 * s, Gfx.A(c, (int)(255 * k)));
            if (Ap(t, delay + 0.5, 0.5) > 0) Gfx.FillCircle(g, r.Right - 2 * s, r.Y + 2 * s, 4.5f * s, Theme.Good);
        }
        /// <summary>
        /// A small filled label centred on p, fading in with its text.
        /// </summary>
        private void IntroTag(Graphics g, PointF p, string text, double t, double delay) {
            float k = Ap(t, delay, 0.5);
            if (k <= 0) return;
            Font f = F(8.5f, true, false);
            float w = Gfx.Measure(g, text, f).Width + 10 * s;
            RectangleF r = new RectangleF(p.X - w / 2, p.Y - 7 * s, w, 14 * s);
            Gfx.FillRound(g, r, 7 * s, Gfx.A(Color.FromArgb(5, 140, 74), (int)(255 * k)));
            Gfx.Text(g, text, f, Gfx.A(Color.White, (int)(255 * k)), r.X, r.Y + 1 * s, r.Width, StringAlignment.Center);
        }

        /// <summary>
        /// Draws two hero tiles at 70 % scale, each with its own saved and restored transform. The
        /// translation to each centre and the scale do not leak into the second tile or the title.
        /// </summary>
        private void IntroBackupHome(Graphics g, float cx, float top, double t) {
            var st = g.Save();
            g.TranslateTransform(cx - 75 * s, top + 10 * s);
            g.ScaleTransform(0.7f, 0.7f);
            HeroTile(g, 0, 0, "\uE81C", Theme.Good, true, false, 0);
            g.Restore(st);
            st = g.Save();
            g.TranslateTransform(cx + 75 * s, top + 10 * s);
            g.ScaleTransform(0.7f, 0.7f);
            HeroTile(g, 0, 0, "\uE80F", Warm, true, false, 0);
            g.Restore(st);

            // Both values count up together: the check count rises to 4 and the temperature to
            // 21.5 °C, starting at 0.8 and 1.0 s.
            float p = Ap(t, 0.8, 0.5);
            if (p > 0) {
                int v = (int)Math.Round(4 * EaseOut(Ap(t, 0.8, 1.0)));
                double temp = 21.5 * EaseOut(Ap(t, 1.0, 1.0));
                Gfx.Text(g, "✓ " + v, F(20, true, false), Gfx.A(Theme.GoodText, (int)(255 * p)), cx - 150 * s, top + 135 * s, 150 * s, StringAlignment.Center);
                Gfx.Text(g, temp.ToString("0.0") + " °C", F(20, true, false), Gfx.A(Theme.WarnText, (int)(255 * p)), cx, top + 135 * s, 150 * s, StringAlignment.Center);
                Gfx.Text(g, Loc.L("V REDU"), F(9.5f, true, false), Gfx.A(Theme.Secondary, (int)(255 * p)), cx - 150 * s, top + 163 * s, 150 * s, StringAlignment.Center);
                Gfx.Text(g, Loc.L("VSE MIRNO"), F(9.5f, true, false), Gfx.A(Theme.Secondary, (int)(255 * p)), cx, top + 163 * s, 150 * s, StringAlignment.Center);
            }
            // The title starts at 0.7 s, slightly before the numbers appear at 0.8 s.
            IntroTitle(g, cx, top + 205 * s, t, Loc.L("Varnostne kopije in dom"), Loc.L("Active Backup, Hyper Backup in Home Assistant – z gumbi za ukrepanje."), 0.7);
        }
    }
}
