/*
 * Draws the popup's NAS cards, the NAS picture and the status badge from monitor.State and
 * monitor.Settings, read fresh on every paint. Each card hands a delegate to Card and returns the
 * content height measured from cy, so the caller can stack the next block below. Clickable areas
 * are registered with AddHot, Pill, CircleButton or Segments under string keys, and hoverKey is
 * compared with those keys to highlight rows. Click handlers change shared state (confirmKill,
 * State fields) or start monitor operations, then call Invalidate so the next paint shows the
 * result.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NASBar
{
    public partial class PopupForm : Form
    {
        float OfflineCard(Graphics g, float x, float y, float w)
        {
            // Settings and State are captured once here and read by the delegate when Card invokes
            // it.
            var set = monitor.Settings; var st = monitor.State;
            return Card(g, x, y, w, delegate(Graphics cg, float cy)
            {
                float yy = cy;
                // Every y step adds the height returned by the drawing helper plus a fixed gap, so
                // later content starts below text of any wrapped length.
                yy += CardTitle(cg, x + 12 * s, yy, w - 24 * s, "\uE7BA", Loc.L("NAS ni dosegljiv"), null) + 4 * s;
                var lines = new System.Collections.Generic.List<string> { Loc.L("• Preveri, ali je NAS prižgan (modra lučka na gumbu).") };
                // This line is added only when LocalBase is non-null, but its text is built from
                // LocalHost and Port.
                if (set.LocalBase != null) lines.Add(Loc.L("• Naslov doma: ") + set.LocalHost.Trim() + ":" + set.Port);
                if (!string.IsNullOrWhiteSpace(set.Remote)) lines.Add(Loc.L("• Zdoma: ") + set.Remote.Trim());
                // The hints are collected first and then wrapped one by one. Gfx.Wrap returns the
                // height it used, so a hint that wraps onto two rows pushes the next hint down by
                // both rows plus 2*s.
                foreach (var ln in lines)
                    yy += Gfx.Wrap(cg, ln, F(11f), Theme.Secondary, x + 12 * s, yy, w - 24 * s) + 2 * s;
                yy += 8 * s;
                // A wake button appears only when the stored MAC has exactly 12 hex digits once
                // colons, dashes and spaces are removed; "00:11:22:33:44:55" counts, a partial,
                // non-hex or empty value does not. A null MAC counts as empty.
                bool canWake = System.Text.RegularExpressions.Regex.IsMatch((set.NasMac ?? "").Replace(":", "").Replace("-", "").Replace(" ", "").Trim(), "^[0-9A-Fa-f]{12}$");
                if (canWake)
                {
                    yy += PrimaryButton(cg, x + 12 * s, yy, w - 24 * s, "\uE7E8", Loc.L("Prebudi NAS (Wake-on-LAN)"), "wake", delegate
                    {
                        // A non-null result from Wake is stored in State.Error so it can be shown
                        // elsewhere; the form repaints in either case.
                        var err = monitor.Wake(); if (err != null) monitor.State.Error = err; Invalidate();
                    }) + 6 * s;
                    // The note after the MAC depends on IsSynology; both variants are appended to
                    // the stored MAC text as it was entered, not the stripped form used by the
                    // regex.
                    yy += Gfx.Wrap(cg, "MAC: " + set.NasMac + (set.IsSynology ? Loc.L(" · Deluje doma. V DSM vklopi: Nadzorna plošča → Strojna oprema in napajanje → Omogoči WOL.") : Loc.L(" · Deluje doma, če je na NAS-u vklopljen Wake-on-LAN.")),
                        F(10f), Theme.Tertiary, x + 12 * s, yy, w - 24 * s);
                }
                else
                    yy += Gfx.Wrap(cg, Loc.L("MAC naslov NAS-a še ni znan – aplikacija ga zazna doma, ko je NAS prižgan. Potem bo tu gumb za prebujanje."), F(10f), Theme.Tertiary, x + 12 * s, yy, w - 24 * s);
                // The wake result gets an extra 4*s gap, which is added both to yy and to the draw
                // position, so the text and the returned height stay in step.
                if (!string.IsNullOrEmpty(st.WakeMessage))
                    yy += 4 * s + Gfx.Wrap(cg, st.WakeMessage, F(10.5f, true), Theme.GoodText, x + 12 * s, yy + 4 * s, w - 24 * s);
                return yy - cy;
            });
        }

        /// <summary>
        /// Lists each configured service with an icon, status dot and response time, but only while
        /// the connection is Online. In any other state it draws one explanatory line, and the
        /// title gets a side label. Each row is a hot area that opens the service.
        /// </summary>
        float ServicesCard(Graphics g, float x, float y, float w)
        {
            var set = monitor.Settings; var st = monitor.State;
            bool home = st.Connection == AppState.Conn.Online;
            return Card(g, x, y, w, delegate(Graphics cg, float cy)
            {
                float yy = cy;
                yy += CardTitle(cg, x + 12 * s, yy, w - 24 * s, "\uE8FD", Loc.L("Storitve"), home ? null : Loc.L("zdoma")) + 4 * s;
                if (!home)
                {
                    yy += Gfx.Wrap(cg, Loc.L("Storitve v domačem omrežju se preverjajo samo doma."), F(11f), Theme.Secondary, x + 12 * s, yy, w - 24 * s);
                    return yy - cy;
                }
                foreach (var svc in set.Services)
                {
                    // A per-iteration copy that the click delegate below captures, so each row
                    // opens its own service.
                    var item = svc;
                    // There are three cases: no key means no result yet ("…", Tertiary dot); a key
                    // with a null value means no reply (Bad dot and BadText); a key with a value
                    // shows Fmt.Ms of it with a Good dot.
                    double? ms; bool hasVal = st.Services.TryGetValue(svc.Name, out ms);
                    // The row rectangle starts 4*s above yy and is 28*s tall, the same as the row
                    // step. Rows therefore tile without gaps, and one rectangle serves as both the
                    // hover fill and the hit area.
                    var rowR = new RectangleF(x + 6 * s, yy - 4 * s, w - 12 * s, 28 * s);
                    if (hoverKey == "svc:" + svc.Name) Gfx.FillRound(cg, rowR, 8 * s, Gfx.A(Theme.Overlay, 14));
                    Color dot = !hasVal ? Theme.Tertiary : (ms.HasValue ? Theme.Good : Theme.Bad);
                    ServiceIcon(cg, svc, new RectangleF(x + 12 * s, yy - 1 * s, 22 * s, 22 * s), dot);
                    Gfx.Text(cg, Loc.Shown(svc.Name), F(12f, false, true), Theme.Text, x + 42 * s, yy + 1 * s, w - 142 * s);
                    string val = !hasVal ? "…" : (ms.HasValue ? Fmt.Ms(ms.Value) : Loc.L("ne odgovarja"));
                    Gfx.Text(cg, val, F(10.5f), ms.HasValue || !hasVal ? Theme.Secondary : Theme.BadText, x + 12 * s, yy + 3 * s, w - 24 * s - 16 * s, 2);
                    Icons.Draw(cg, "\uE8A7", new RectangleF(x + w - 26 * s, yy, Pad * s, 20 * s), 9f * s, Theme.Tertiary);
                    AddHot(rowR, "svc:" + svc.Name, delegate { OpenService(item); });
                    yy += 28 * s;
                }
                // The last row's rectangle ends at yy - 4*s (it starts 4*s above its own yy and
                // spans 28*s), so the extra 4*s is trimmed from the reported height.
                return yy - cy - 4 * s;
            });
        }

        /// <summary>
        /// Draws the service image when ServiceIcons.For returns one, clipped to a rounded square.
        /// Otherwise it draws an accent-tinted square holding the first letter of the name in upper
        /// case, or "?" when the name is null or empty. Both paths end with the status dot at the
        /// bottom-right corner.
        /// </summary>
        void ServiceIcon(Graphics g, ServiceItem svc, RectangleF r, Color dot)
        {
            var img = ServiceIcons.For(svc, monitor.Settings.LocalHost);
            if (img != null)
            {
                // The Graphics object is shared with the rest of the paint, so its quality modes
                // are saved here and restored after the image is drawn.
                var prevI = g.InterpolationMode; var prevP = g.PixelOffsetMode;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                using (var path = Gfx.Round(r, 5 * s))
                {
                    // The rounded path is intersected with the existing clip. g.Clip hands back a
                    // Region copy, so the saved copy is put back afterwards and then disposed.
                    var oldClip = g.Clip; g.SetClip(path, CombineMode.Intersect);
                    g.DrawImage(img, r);
                    g.Clip = oldClip; oldClip.Dispose();
                }
                g.InterpolationMode = prevI; g.PixelOffsetMode = prevP;
            }
            else
            {
                Gfx.FillRound(g, r, 5 * s, Gfx.A(Theme.Accent, 40));
                string initial = string.IsNullOrEmpty(svc.Name) ? "?" : svc.Name.Substring(0, 1).ToUpperInvariant();
                var fInit = F(10.5f, true);
                Gfx.Text(g, initial, fInit, Theme.AccentText, r.X, r.Y + (r.Height - fInit.GetHeight(g)) / 2, r.Width, 1);
            }
            float dr = 4.5f * s;
            // A Card-coloured disc 1.5*s wider than the dot is drawn first, so the dot shows a
            // ring that separates it from the icon beneath.
            Gfx.FillCircle(g, r.Right - 1 * s, r.Bottom - 1 * s, dr + 1.5f * s, Theme.Card);
            Gfx.FillCircle(g, r.Right - 1 * s, r.Bottom - 1 * s, dr, dot);
        }

        void OpenService(ServiceItem svc)
        {
            var host = monitor.Settings.LocalHost.Trim();
            // SMB services, or any service on port 445, open Explorer at the host's UNC root
            // instead of a browser.
            if (svc.Kind == "smb" || svc.Port == 445) { OpenFolder(@"\\" + host); return; }
            OpenUrl((svc.Https ? "https" : "http") + "://" + host + ":" + svc.Port + (svc.Path ?? ""));
        }

        void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return;
            // Exceptions from Process.Start are caught and logged with the URL, so a failed launch
            // doesn't escape the click handler.
            try { System.Diagnostics.Process.Start(url); } catch (Exception e) { Log.Write(Loc.L("Odpri ") + url + ": " + e.Message); }
        }

        void OpenFolder(string unc)
        {
            // The popup hides only if Explorer starts without throwing, because Hide follows
            // Process.Start inside the try.
            try { System.Diagnostics.Process.Start("explorer.exe", unc); Hide(); }
            catch (Exception e) { Log.Write(Loc.L("Raziskovalec: ") + e.Message); }
        }

        // ---- Illustration -----------------------------------------------
        void DrawNasIllustration(Graphics g, float cx, float top, bool online, int level, bool activity)
        {
            // All vertical positions derive from base0. The body spans base0 - 73*s to base0 +
            // 73*s, which is top + 12*s to top + 158*s.
            float base0 = top + 85 * s;
            if (online) Gfx.Glow(g, new RectangleF(cx - 95 * s, base0 - 92 * s, 190 * s, 190 * s), Gfx.A(Theme.Accent, 30));
            
            var body = new RectangleF(cx - 66 * s, base0 - 73 * s, 132 * s, 146 * s);
            using (var p = Gfx.Round(body, 18 * s))
            {
                using (var br = new LinearGradientBrush(body, Color.FromArgb(66, 66, 68), Color.FromArgb(15, 15, 16), 90f))
                {
                    // The three-stop blend replaces the brush's two constructor colours, so the
                    // body darkens mostly within its top 55%.
                    var cb = new ColorBlend { Positions = new[] { 0f, .55f, 1f }, Colors = new[] { Color.FromArgb(66, 66, 68), Color.FromArgb(26, 26, 27), Color.FromArgb(15, 15, 16) } };
                    br.InterpolationColors = cb;
                    g.FillPath(br, p);
                }
                // The 1-pixel rim fades from a brighter top edge to a faint bottom edge, using the
                // same vertical gradient angle as the fill.
                using (var pb = new LinearGradientBrush(body, Gfx.A(Color.White, 80), Gfx.A(Color.White, 8), 90f))
                using (var pen = new Pen(pb, 1f))
                    g.DrawPath(pen, p);
            }

            Color def = Gfx.A(Color.White, 30);
            // When online, level 1 turns this LED Warn and every other level turns it Good; when
            // offline it shows a dim white. The drive LEDs below follow the same rule.
            Color alive = online ? (level == 1 ? Theme.Warn : Theme.Good) : def;
            // The three status LEDs and the power ring share this x, and the LEDs sit 13*s apart.
            float ledX = body.X + 8 * s + 7 * s;
            Led(g, ledX, body.Y + 16.5f * s, alive, online, 2.5f);
            Led(g, ledX, body.Y + 29.5f * s, online ? Theme.Good : def, online, 2.5f);
            Led(g, ledX, body.Y + 42.5f * s, online ? Theme.Good : def, online, 2.5f);

            // The power ring's centre is (Pad + 6.5)*s above the body's bottom, so its
            // 6.5*s-radius backing disc ends Pad*s above that edge.
            float powerY = body.Bottom - Pad * s - 6.5f * s;
            Gfx.FillCircle(g, ledX, powerY, 6.5f * s, Color.FromArgb(20, 20, 21));
            if (online) Gfx.Glow(g, new RectangleF(ledX - 11 * s, powerY - 11 * s, 22 * s, 22 * s), Gfx.A(Theme.Accent, 110));
            using (var pen = new Pen(online ? Theme.Accent : Gfx.A(Color.White, 38), 1.5f * s))
                g.DrawEllipse(pen, ledX - 5.8f * s, powerY - 5.8f * s, 11.6f * s, 11.6f * s);

            // tickA flips with Phase(900). Bay 0 is dimmed while it is true and bay 1 while it is
            // false, so during activity the two drive LEDs alternate.
            bool tickA = activity && Phase(900) < .5;
            for (int i = 0; i < 2; i++)
            {
                // The bays are 44*s wide with a 51*s stride, leaving a 7*s gap between the two.
                var frontX = body.X + 8 * s + Pad * s + 7 * s + i * 51 * s;
                var bay = new RectangleF(frontX, body.Y + 13 * s, 44 * s, 120 * s);
                using (var p = Gfx.Round(bay, 7 * s))
                {
                    using (var br = new LinearGradientBrush(bay, Color.FromArgb(10, 10, 11), Color.FromArgb(23, 23, 24), 90f))
                        g.FillPath(br, p);
                    using (var pen = new Pen(Gfx.A(Color.White, 18))) g.DrawPath(pen, p);
                }
                Color drv = online ? (level == 1 ? Theme.Warn : Theme.Good) : def;
                int da = 255;
                // A dimmed LED uses alpha 70 and gets no glow, because glow also requires da to be
                // 255.
                if (activity && ((i == 0 && tickA) || (i == 1 && !tickA))) da = 70;
                Led(g, bay.X + bay.Width / 2, bay.Y + 10 * s, Gfx.A(drv, da), online && da == 255, 2f);
                // There are eleven vent slots at a 7.5*s pitch starting 17*s down. The last one
                // starts at 92*s and ends at 94.5*s, inside the 120*s bay.
                for (int k = 0; k < 11; k++) Gfx.FillRound(g, new RectangleF(bay.X + 9 * s, bay.Y + 17 * s + k * 7.5f * s, 26 * s, 2.5f * s), 1.25f * s, Gfx.A(Color.White, 16));
            }
        }

        void Led(Graphics g, float x, float y, Color c, bool glow, float radius = 2.5f)
        {
            // The glow square is 12*s on each side and does not depend on radius; only the dot
            // itself scales with radius*s.
            if (glow) Gfx.Glow(g, new RectangleF(x - 6 * s, y - 6 * s, 12 * s, 12 * s), Gfx.A(c, 150));
            Gfx.FillCircle(g, x, y, radius * s, c);
        }

        void DrawStatusBadge(Graphics g, float cx, float cy, float r, int level)
        {
            // The badge colour comes from Theme.Level(level). The glow extends to 1.6 times the
            // radius on each side.
            var c = Theme.Level(level);
            Gfx.Glow(g, new RectangleF(cx - r * 1.6f, cy - r * 1.6f, r * 3.2f, r * 3.2f), Gfx.A(c, 110));
            using (var path = new GraphicsPath())
            {
                path.AddEllipse(cx - r, cy - r, 2 * r, 2 * r);
                using (var pg = new PathGradientBrush(path))
                {
                    pg.CenterColor = Gfx.A(c, 250);
                    // The edge colour is the level colour moved 18% toward black, while the centre
                    // stays almost opaque, giving a radial shading.
                    pg.SurroundColors = new[] { Gfx.Lerp(c, Color.Black, .18f) };
                    g.FillPath(pg, path);
                }
            }
            Gfx.FillCircle(g, cx, cy, r * .56f, Gfx.A(Color.White, 56));
            using (var pen = new Pen(Color.White, 2.6f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                // The glyph size is tied to the radius through d = 0.3r, so the glyphs scale with
                // the badge.
                float d = r * .3f;
                switch (level)
                {
                    // Level 0 draws a three-point check stroke, level 1 a vertical bar with a dot,
                    // level 2 two crossing diagonals, and any other value three dots in a row.
                    case 0: g.DrawLines(pen, new[] { new PointF(cx - d, cy + d * .05f), new PointF(cx - d * .25f, cy + d * .75f), new PointF(cx + d * 1.05f, cy - d * .7f) }); break;
                    case 1: g.DrawLine(pen, cx, cy - d, cx, cy + d * .25f); Gfx.FillCircle(g, cx, cy + d * .95f, 1.6f * s, Color.White); break;
                    case 2: g.DrawLine(pen, cx - d * .8f, cy - d * .8f, cx + d * .8f, cy + d * .8f); g.DrawLine(pen, cx - d * .8f, cy + d * .8f, cx + d * .8f, cy - d * .8f); break;
                    default: for (int i = -1; i <= 1; i++) Gfx.FillCircle(g, cx + i * d * 0.85f, cy, 1.6f * s, Color.White); break;
                }
            }
        }

        // ---- Cards ------------------------------------------------------
        float UpsCard(Graphics g, float x, float y, float w)
        {
            // Shows mains or battery status, a charge bar when Charge is known, and one line of
            // optional extras. The title's side label also reflects OnBattery.
            var u = monitor.State.Ups;
            return Card(g, x, y, w, delegate(Graphics cg, float cy)
            {
                float yy = cy;
                float cx = x + 12 * s, ww = w - 24 * s;
                yy += CardTitle(cg, cx, yy, ww, "\uE7E8", "UPS", u.OnBattery ? Loc.L("NA BATERIJI") : Loc.L("omrežje")) + 6 * s;

                Color dot = u.OnBattery ? Theme.Bad : Theme.Good;
                Gfx.FillCircle(cg, cx + 5 * s, yy + 9 * s, 3.5f * s, dot);
                string line1 = u.OnBattery ? Loc.L("Izpad elektrike – NAS teče na bateriji") : Loc.L("Elektrika je v redu, baterija pripravljena");
                Gfx.Text(cg, line1, F(11.5f, false, true), u.OnBattery ? Theme.BadText : Theme.Text, cx + 16 * s, yy, ww - 16 * s);
                yy += 22 * s;

                if (u.Charge.HasValue)
                {
                    var bar = new RectangleF(cx, yy + 4 * s, ww - 60 * s, 8 * s);
                    Gfx.FillRound(cg, bar, 4 * s, Gfx.A(Theme.Overlay, 24));
                    // The fill width is Width * Charge / 100. For Charge 40, the bar is 40% filled
                    // and coloured Warn, because 40 is not below 25 but is below 50.
                    Gfx.FillRound(cg, new RectangleF(bar.X, bar.Y, bar.Width * u.Charge.Value / 100, bar.Height), 4 * s,
                        u.Charge.Value < 25 ? Theme.Bad : u.Charge.Value < 50 ? Theme.Warn : Theme.Good);
                    Gfx.Text(cg, u.Charge + " %", F(11f, true), Theme.Text, bar.Right + 8 * s, yy, 52 * s, 2);
                    yy += 20 * s;
                }
                // Runtime, load and model are added only when present and then joined with " · ".
                // With none present, the line and its 16*s are skipped.
                var extras = new System.Collections.Generic.List<string>();
                if (u.RuntimeSeconds.HasValue) extras.Add(Loc.L("avtonomija ") + Fmt.UptimeShort(u.RuntimeSeconds.Value));
                if (u.Load.HasValue) extras.Add(Loc.L("obremenitev ") + u.Load + " %");
                if (!string.IsNullOrEmpty(u.Model)) extras.Add(u.Model);
                if (extras.Count > 0)
                {
                    Gfx.Text(cg, string.Join(" · ", extras), F(10.5f), Theme.Secondary, cx, yy, ww);
                    yy += 16 * s;
                }
                return yy - cy;
            });
        }

        float HardwareCard(Graphics g, float x, float y, float w)
        {
            // Each row appears only for a capability the hardware reports; each row is a label
            // plus a Segments control whose height advances yy.
            var h = monitor.State.Hardware;
            return Card(g, x, y, w, delegate(Graphics cg, float cy)
            {
                float yy = cy;
                float cx = x + 12 * s, ww = w - 24 * s;
                yy += CardTitle(cg, cx, yy, ww, "\uE713", Loc.L("Strojna oprema"), null) + 8 * s;

                if (h.FanConfigurable)
                {
                    Gfx.Text(cg, Loc.L("Ventilator"), F(11f), Theme.Secondary, cx, yy + 6 * s, 90 * s);
                    // The value returned by SetFan is discarded, so the click handler doesn't wait
                    // for it. The selected segment matches h.FanMode against "quiet", "cool" and
                    // "full".
                    yy += Segments(cg, cx + 90 * s, yy, ww - 90 * s, new[] { Loc.L("Tiho"), Loc.L("Hladno"), Loc.L("Polno") }, new[] { "quiet", "cool", "full" }, h.FanMode, "fan", delegate(string v) { _ = monitor.SetFan(v); }) + 8 * s;
                }
                if (h.LedConfigurable)
                {
                    Gfx.Text(cg, Loc.L("Lučke LED"), F(11f), Theme.Secondary, cx, yy + 6 * s, 90 * s);
                    // A null LedBrightness selects "3". The chosen segment's value string is
                    // parsed back to an int for SetLed.
                    yy += Segments(cg, cx + 90 * s, yy, ww - 90 * s, new[] { Loc.L("Ugasni"), Loc.L("Šibko"), Loc.L("Srednje"), Loc.L("Polno") }, new[] { "0", "1", "2", "3" }, (h.LedBrightness ?? 3).ToString(), "led", delegate(string v) { _ = monitor.SetLed(int.Parse(v)); }) + 8 * s;
                }
                // The beep row appears when either flag is known. It shows on when either flag is
                // true, and a pick sends a single bool for both.
                bool beepOn = h.BeepOnFan == true || h.BeepOnVolume == true;
                if (h.BeepOnFan.HasValue || h.BeepOnVolume.HasValue)
                {
                    Gfx.Text(cg, Loc.L("Pisk ob napaki"), F(11f), Theme.Secondary, cx, yy + 6 * s, 90 * s);
                    yy += Segments(cg, cx + 90 * s, yy, ww - 90 * s, new[] { Loc.L("Izklopljen"), Loc.L("Vklopljen") }, new[] { "0", "1" }, beepOn ? "1" : "0", "beep", delegate(string v) { _ = monitor.SetBeep(v == "1"); }) + 8 * s;
                    string muteLabel = Loc.L("Utišaj pisk zdaj");
                    // The mute pill sits under the beep segments, and the fixed 30*s step covers
                    // its height.
                    Pill(cg, muteLabel, cx, yy, Theme.Secondary, false, "mute", delegate { _ = monitor.MuteBeep(); }, true);
                    yy += 30 * s;
                }
                return yy - cy;
            });
        }

        /// <summary>
        /// Draws a row of equal cells, one per label, highlights the cell whose value equals
        /// current, and registers each cell as key:value. The values array must be at least as long
        /// as labels. The height returned is always 26*s. For example, w = 180*s with three labels
        /// gives 60*s cells whose inner rectangles are 56*s wide.
        /// </summary>
        float Segments(Graphics g, float x, float y, float w, string[] labels, string[] values, string current, string key, Action<string> pick)
        {
            const float h = 26f;
            var trackR = new RectangleF(x, y, w, h * s);
            Gfx.FillRound(g, trackR, 8 * s, Gfx.A(Theme.Overlay, 14));
            float cell = w / labels.Length;
            for (int i = 0; i < labels.Length; i++)
            {
                var v = values[i];
                var r = new RectangleF(x + i * cell + 2 * s, y + 2 * s, cell - 4 * s, (h - 4) * s);
                bool on = v == current;
                bool hover = hoverKey == key + ":" + v;
                if (on) Gfx.FillRound(g, r, 6 * s, Gfx.A(Theme.Accent, 200));
                else if (hover) Gfx.FillRound(g, r, 6 * s, Gfx.A(Theme.Overlay, 20));
                var font = F(10.5f, on);
                Gfx.Text(g, labels[i], font, on ? Color.White : Theme.Text, r.X, r.Y + (r.Height - font.GetHeight(g)) / 2, r.Width, 1);
                // Clicking the already selected cell does nothing; only a different value reaches
                // pick.
                AddHot(r, key + ":" + v, delegate { if (v != current) pick(v); });
            }
            return h * s;
        }

        /// <summary>
        /// Lists pending package updates, each with a spinner while its Id is in PackageBusy or
        /// else an update button, followed by a centred pill that opens the package manager.
        /// </summary>
        float PackagesCard(Graphics g, float x, float y, float w)
        {
            var st = monitor.State;
            var list = st.PackageUpdates;
            return Card(g, x, y, w, delegate(Graphics cg, float cy)
            {
                float yy = cy;
                float cx = x + 12 * s, ww = w - 24 * s;
                yy += CardTitle(cg, cx, yy, ww, "\uE896", Loc.L("Posodobitve paketov"), list.Count.ToString()) + 6 * s;

                foreach (var pkg in list)
                {
                    bool busy = st.PackageBusy.Contains(pkg.Id);
                    Gfx.Text(cg, pkg.Name, F(11.5f, false, true), Theme.Text, cx, yy, ww * 0.5f);
                    // An empty Current version shows only the Available version; otherwise the
                    // text reads "current → available".
                    string meta = (pkg.Current.Length > 0 ? pkg.Current + " → " : "") + pkg.Available;
                    Gfx.Text(cg, meta, F(10f), Theme.Secondary, cx, yy + 2 * s, ww - 34 * s, 2);
                    if (busy) Spinner(cg, cx + ww - 11 * s, yy + 9 * s, 6 * s, Theme.Download);
                    else
                    {
                        CircleButton(cg, cx + ww - 11 * s, yy + 9 * s, 11f * s, "\uE896", "pkg:" + pkg.Id, Theme.Download, null, delegate { _ = monitor.UpdatePackage(pkg); }, false, 9f);
                    }
                    yy += 26 * s;
                }
                string openL = Loc.L("Odpri Package Center");
                float openW = PillWidth(cg, openL);
                Pill(cg, openL, cx + (ww - openW) / 2, yy, Theme.Secondary, false, "pkgCenter", delegate { OpenUrl(monitor.OpenUrl.TrimEnd('/') + "/?launchApp=SYNO.SDS.PkgManApp.Instance"); Hide(); }, true);
                yy += 30 * s;
                return yy - cy;
            });
        }

        /// <summary>
        /// Disconnecting takes two clicks. The first click stores the session Id in confirmKill,
        /// and the row then swaps its meta text for a confirm pill and a cancel cross. Confirm
        /// clears confirmKill and calls KillSession; cancel only clears it. Because confirmKill
        /// holds one Id, at most one row asks at a time.
        /// </summary>
        float SessionsCard(Graphics g, float x, float y, float w)
        {
            var st = monitor.State;
            var list = st.Sessions;
            return Card(g, x, y, w, delegate(Graphics cg, float cy)
            {
                float yy = cy;
                float cx = x + 12 * s, ww = w - 24 * s;
                yy += CardTitle(cg, cx, yy, ww, "\uE77B", Loc.L("Prijavljeni"), list.Count.ToString()) + 6 * s;
                // At most 8 sessions are listed. The line after the loop counts the rest, so 11 sessions show 8
                // rows and "… in še 3".
                foreach (var sess in System.Linq.Enumerable.Take(list, 8))
                {
                    bool confirming = confirmKill == sess.Id;
                    Gfx.Text(cg, sess.User + (sess.IsMe ? Loc.L("  (ta računalnik)") : ""), F(11.5f, false, true), Theme.Text, cx, yy, ww * 0.55f);
                    // Only the non-empty parts among Service and From are joined, so a missing
                    // source leaves no dangling separator.
                    string meta = string.Join(" · ", new[] { sess.Service, sess.From }.Where(z => !string.IsNullOrEmpty(z)));
                    if (confirming)
                    {
                        float yw = PillWidth(cg, Loc.L("Odklopi"));
                        Pill(cg, Loc.L("Odklopi"), cx + ww - yw, yy - 4 * s, Theme.Bad, true, "killYes:" + sess.Id, delegate { confirmKill = null; _ = monitor.KillSession(sess); }, false);
                        CloseX(cg, cx + ww - yw - Pad * s, yy + 5 * s, "killNo:" + sess.Id, delegate { confirmKill = null; Invalidate(); });
                    }
                    else
                    {
                        Gfx.Text(cg, meta, F(10f), Theme.Secondary, cx, yy + 2 * s, ww - 30 * s, 2);
                        // The session marked IsMe never gets a disconnect button.
                        if (!sess.IsMe)
                        {
                            CircleButton(cg, cx + ww - 11 * s, yy + 9 * s, 11f * s, "\uE711", "kill:" + sess.Id, Theme.Bad, null, delegate { confirmKill = sess.Id; Invalidate(); }, false, 8f);
                        }
                    }
                    yy += 26 * s;
                }
                if (list.Count > 8) { Gfx.Text(cg, Loc.L("… in še ") + (list.Count - 8), F(10.5f), Theme.Tertiary, cx, yy, ww); yy += 16 * s; }
                return yy - cy;
            });
        }

        float SnapshotsCard(Graphics g, float x, float y, float w)
        {
            // A null Snapshots list is treated as empty, so the card draws just its title.
            var list = monitor.State.Snapshots ?? new System.Collections.Generic.List<SnapshotInfo>();
            return Card(g, x, y, w, delegate(Graphics cg, float cy)
            {
                float yy = cy;
                float cx = x + 12 * s, ww = w - 24 * s;
                yy += CardTitle(cg, cx, yy, ww, "\uE81C", Loc.L("Posnetki map (Snapshot)"), null) + 6 * s;
                foreach (var sn in System.Linq.Enumerable.Take(list, 8))
                {
                    // A share is stale when its last snapshot is more than two days old by local
                    // time. A Last three days ago gives TotalDays of about 3, so the Warn dot and
                    // WarnText are used; a null Last uses Tertiary and the no-snapshots text.
                    bool stale = sn.Last != null && (DateTime.Now - sn.Last.Value).TotalDays > 2;
                    Gfx.FillCircle(cg, cx + 5 * s, yy + 9 * s, 3.5f * s, sn.Last == null ? Theme.Tertiary : (stale ? Theme.Warn : Theme.Good));
                    Gfx.Text(cg, sn.Share, F(11.5f, false, true), Theme.Text, cx + 16 * s, yy, ww * 0.5f);
                    string meta = (sn.Last != null ? When(sn.Last.Value) + " · " + sn.Count : Loc.L("ni posnetkov"));
                    Gfx.Text(cg, meta, F(10f), stale ? Theme.WarnText : Theme.Secondary, cx, yy + 2 * s, ww, 2);
                    yy += 22 * s;
                }
                return yy - cy;
            });
        }

        /// <summary>
        /// Unlike the cards, this draws straight onto g and returns its own height, which is 0 when
        /// there is neither an upload in progress nor a message.
        /// </summary>
        float UploadBar(Graphics g, float x, float y, float w)
        {
            var st = monitor.State;
            float yy = y;
            if (st.UploadName != null)
            {
                Spinner(g, x + Pad * s, yy + 9 * s, 6 * s, Theme.Download);
                Gfx.Text(g, Loc.L("Nalagam ") + st.UploadName + " …", F(11f, false, true), Theme.Text, x + 28 * s, yy, w - 28 * s);
                yy += 22 * s;
            }
            if (!string.IsNullOrEmpty(st.UploadMessage))
            {
                // The warning colour is chosen by comparing the start of the message with the
                // localised prefix, so failure messages must be built from that same Loc.L text.
                yy += Gfx.Wrap(g, st.UploadMessage, F(10.5f, true), st.UploadMessage.StartsWith(Loc.L("Nalaganje ni")) ? Theme.WarnText : Theme.GoodText, x + 4 * s, yy, w - 8 * s) + 4 * s;
                if (st.ShareUrl != null)
                {
                    string cpL = Loc.L("Kopiraj povezavo");
                    float cpW = PillWidth(g, cpL);
                    // The three pills are laid out left to right. Each x adds the previous pill
                    // widths from PillWidth plus 8*s gaps.
                    Pill(g, cpL, x + 4 * s, yy, Theme.Accent, false, "copyShare", delegate
                    {
                        // Clipboard failures are swallowed and leave the message unchanged; on
                        // success the message is replaced with the copied notice.
                        try { System.Windows.Forms.Clipboard.SetText(st.ShareUrl); st.UploadMessage = Loc.L("Povezava skopirana ✓"); } catch { }
                        Invalidate();
                    }, false);
                    string openL = Loc.L("Odpri");
                    Pill(g, openL, x + 4 * s + cpW + 8 * s, yy, Theme.Secondary, false, "openShare", delegate { OpenUrl(st.ShareUrl); }, true);
                    string hideL = Loc.L("Skrij");
                    // Hiding clears both ShareUrl and UploadMessage, so unless an upload is still
                    // running the bar's height drops to 0 on the next paint.
                    Pill(g, hideL, x + 4 * s + cpW + 8 * s + PillWidth(g, openL) + 8 * s, yy, Theme.Secondary, false, "hideShare", delegate { st.ShareUrl = null; st.UploadMessage = null; Invalidate(); }, true);
                    yy += 32 * s;
                }
            }
            return yy - y;
        }
    }
}
