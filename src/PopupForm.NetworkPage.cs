/*
 * Draws the popup's network page and reads what the user drops onto the window. DrawNetworkPage
 * lays the page out top to bottom by carrying a running y. When the PC is not remote, action
 * buttons and the topology map from DrawTopology come first; otherwise a globe tile is drawn. Then
 * come the status line or verdict, the stat tiles and the LAN line, and finally a list of CardDef
 * entries handed to Cards. Each card method wraps its drawing in a Card lambda that returns the
 * height it used. Everything is read from monitor.State and monitor.Settings at draw time, and
 * clicks are wired through CircleButton and AddHot callbacks that call back into monitor or
 * OpenDevice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NASBar
{
    public partial class PopupForm : Form
    {
        /// <summary>
        /// Asks with a modal Yes/No/Cancel box. Cancel aborts, Yes uploads and asks for a share
        /// link, and No only uploads. The choice is captured by the closure because RunModal takes
        /// an action rather than returning a result. Page 0 is selected before the upload task is
        /// started, and the task is not awaited.
        /// </summary>
        private void OfferUpload(string[] files)
        {
            // For example, one file "C:\a\b.txt" shows "b.txt", while three files show "3"
            // followed by the localized word for files.
            string name = files.Length == 1 ? Path.GetFileName(files[0]) : files.Length + Loc.L(" datotek");
            // Starts as Cancel, so if the lambda never assigns it, the method returns without
            // uploading.
            DialogResult choice = DialogResult.Cancel;
            RunModal(() => choice = MessageBox.Show(this,
                Loc.L("Naložim ") + name + Loc.L(" na NAS in ustvarim povezavo za deljenje?\n\nDa = naloži in skopiraj povezavo\nNe = samo naloži"),
                Loc.L("NASBar – nalaganje na NAS"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question));
            if (choice == DialogResult.Cancel) return;
            SelectPage(0);
            Task t = monitor.UploadFiles(files, choice == DialogResult.Yes);
        }

        /// <summary>Povlečeno v okno: Item1 = poti .torrent, Item2 = magnet ali http povezave iz besedila ali URL-ja.</summary>
        private static Tuple<string[], string[]> DroppedItems(IDataObject d)
        {
            // Matches the .torrent suffix without regard to case and, unlike OtherFiles, does not
            // check that the file exists.
            string[] torrents = DroppedFiles(d).Where(f => f.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase)).ToArray();
            var links = new List<string>();
            // Formats are tried in this order, URL formats before plain text. Because of the break
            // below, the text formats are only read when the earlier formats produced no usable
            // link.
            foreach (string fmt in new[] { "UniformResourceLocatorW", "UniformResourceLocator", DataFormats.UnicodeText, DataFormats.Text })
            {
                if (!d.GetDataPresent(fmt)) continue;
                object o = d.GetData(fmt);
                var ms = o as MemoryStream;
                // Stream data is decoded as UTF-16 when the format name ends in "W" and with the
                // system default code page otherwise. Non-stream data is taken as a string, and
                // any other object type gives null.
                string text = ms != null ? (fmt.EndsWith("W") ? System.Text.Encoding.Unicode : System.Text.Encoding.Default).GetString(ms.ToArray()) : o as string;
                // Splitting on CR, LF and NUL turns multi-line text and NUL-terminated buffers
                // into separate candidates. A null text yields no lines.
                foreach (string line in (text ?? "").Split(new[] { '\r', '\n', '\0' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string t = line.Trim();
                    if (t.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase) ||
                        ((t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) && !t.Contains(" ")))
                        if (!links.Contains(t)) links.Add(t);
                }
                if (links.Count > 0) break;
            }
            // Either array may be empty; callers get empty arrays, never null.
            return Tuple.Create(torrents, links.ToArray());
        }

        /// <summary>Povlečene datoteke, ki niso .torrent – te se ponudijo za nalaganje na NAS.</summary>
        private static string[] OtherFiles(IDataObject d)
            => DroppedFiles(d).Where(f => !f.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) && File.Exists(f)).ToArray();

        /// <summary>
        /// Returns an empty array when there is no file-drop data or when that data is not a string
        /// array.
        /// </summary>
        private static string[] DroppedFiles(IDataObject d)
            => (d.GetDataPresent(DataFormats.FileDrop) ? d.GetData(DataFormats.FileDrop) as string[] : null) ?? new string[0];

        /// <summary>
        /// Returns the y coordinate below the last card, so the caller can size or scroll the page.
        /// </summary>
        private float DrawNetworkPage(Graphics g, float x, float w)
        {
            AppState st = monitor.State; Settings cfg = monitor.Settings;
            float cx = x + w / 2;
            float y = 4 * s;
            // Decides both the top section and which cards are offered further down.
            bool remote = st.Connection == AppState.Conn.Remote;

            if (!remote)
            {
                // Na vrhu gumba za hitrost in urejanje naprav.
                float circ = 13 * s;
                // Buttons are placed by their centres near the right edge. The edit button sits
                // 2*circ + 6*s to the left of the speed button; with s = 1 that is 32 units.
                float right = x + w - circ;
                float row = y + 4 * s + circ;
                // While a speed test runs, a spinner takes the place of the button, so the test
                // cannot be started again from here.
                if (st.NetSpeedRunning) Spinner(g, right, row, 8 * s, Theme.Download);
                else CircleButton(g, right, row, circ, "\uEC4A", "netSpeed", Theme.Download,
                                  Loc.L("Izmeri hitrost interneta"), () => { var t = monitor.RunNetSpeed(); });
                CircleButton(g, right - 2 * circ - 6 * s, row, circ, "\uE70F", "netEdit", Theme.Accent,
                             Loc.L("Uredi naprave"), () => { Action a = OpenSettingsRequested; if (a != null) a(); });
                y = DrawTopology(g, x, y, w);
            }
            else
            {
                // Zdoma ima hero ikono globus, ne prehoda.
                HeroTile(g, cx, y, "\uE774", Theme.Download, false, true);
                // The globe tile has no layout result, so a fixed 174*s advance reserves its
                // height.
                y += 174 * s;
            }

            // Pod zemljevidom karte (vključno s hitrostjo v karti) pridejo ne glede na omrežje.
            Gfx.Text(g, Loc.L("Domače omrežje"), F(17, true), Theme.Text, x, y, w, 1); y += 26 * s;

            if (remote)
            {
                // Appends the route label to the away-from-home status only when one is known.
                StatusLine(g, x, y, w, st.RouteLabel != null ? Loc.L("Zdoma · ") + st.RouteLabel : Loc.L("Zdoma"), Theme.Download); y += 26 * s;
                y += Gfx.Wrap(g, Loc.L("Ta računalnik ni v domačem omrežju, zato domačih naprav ni mogoče preveriti. Zemljevid in obvestila o napravah se vrnejo, ko si spet doma."),
                    F(11.5f), Theme.Secondary, x + 12 * s, y, w - 24 * s, true) + Pad * s;
            }
            else
            {
                // Verdikt.
                const float StatusInset = 16f;   // zamik pike v vrstici stanja
                const float Spacer = 6f;         // presledek po verdiktu
                // Item1 is the level and Item2 the text. The wrapped branch colours level 2 as bad
                // and level 1 as warning, and uses secondary text for anything else.
                var verdict = monitor.NetworkVerdict;
                Color vc = Theme.Level(verdict.Item1);
                Font verdictFont = F(12, false, true);
                // If the text plus Pad*s fits the width, one status line is used and level 0 is
                // shown in the good colour. Otherwise the text is wrapped next to its own dot,
                // which always uses the level colour.
                if (Gfx.Measure(g, verdict.Item2, verdictFont).Width + Pad * s <= w)
                {
                    StatusLine(g, x, y, w, verdict.Item2, verdict.Item1 == 0 ? Theme.Good : vc);
                    y += 26 * s;
                }
                else
                {
                    float vh = Gfx.WrapHeight(g, verdict.Item2, verdictFont, w - 40 * s);
                    Gfx.FillCircle(g, x + StatusInset * s, y + 9 * s, 3.5f * s, vc);
                    Gfx.Wrap(g, verdict.Item2, verdictFont,
                        verdict.Item1 == 2 ? Theme.BadText : verdict.Item1 == 1 ? Theme.WarnText : Theme.Secondary,
                        x + 26 * s, y, w - 40 * s);
                    // The minimum of 20*s keeps room for the dot even when the wrapped text is
                    // shorter.
                    y += Math.Max(20 * s, vh) + Spacer * s;
                }

                // The gateway is the first configured device whose Kind is "internet"; it may be
                // null.
                NetDevice gw = cfg.Network.FirstOrDefault(d => d.Kind == "internet");
                double? gMs; gMs = null; if (gw != null) st.NetStatus.TryGetValue(gw.Name, out gMs);
                // Down only when the gateway has a NetStatus entry whose value is null. With no
                // entry at all it has not been measured yet, so it shows "–" in the secondary
                // colour rather than the bad one.
                bool down = gw != null && st.NetStatus.ContainsKey(gw.Name) && gMs == null;

                // Tuple fields are unused (null), value text, label and colour. With a speed
                // result the tiles are down, up and internet (three in all); without one they are
                // internet and devices (two).
                var stats = new List<Tuple<string, string, string, Color>>();
                if (st.NetSpeed != null)
                {
                    stats.Add(Tuple.Create((string)null, "↓ " + Mbps(st.NetSpeed.DownMbps), "Mbit/s", Theme.DownloadText));
                    stats.Add(Tuple.Create((string)null, "↑ " + Mbps(st.NetSpeed.UpMbps), "Mbit/s", Theme.UploadText));
                }
                stats.Add(Tuple.Create((string)null, down ? "–" : gMs != null ? Fmt.Ms(gMs.Value) : "–", "Internet",
                          down ? Theme.BadText : Theme.Secondary));
                if (st.NetSpeed == null)
                {
                    // ok counts devices that answered and all counts configured devices. The
                    // warning colour needs both a shortfall and at least one recorded status. For
                    // example, 3/5 with statuses present shows warning, while 0/5 with an empty
                    // NetStatus stays secondary.
                    int ok = st.NetStatus.Count(kv => kv.Value != null), all = cfg.Network.Count;
                    stats.Add(Tuple.Create((string)null, ok + "/" + all, Loc.L("Naprave"), ok < all && st.NetStatus.Count > 0 ? Theme.WarnText : Theme.Secondary));
                }
                y += HeroStats(g, x, y, w, stats.ToArray());

                var lan = new List<string>();
                if (st.LocalIP != null) lan.Add(st.LocalIP);
                if (st.Gateway != null) lan.Add(Loc.L("prehod ") + st.Gateway);
                if (lan.Count > 0)
                {
                    // Local IP and gateway are joined with " · ". The line is skipped when neither
                    // is known.
                    Gfx.Text(g, string.Join(" · ", lan), F(10.5f), Theme.Secondary, x, y, w, 1); y += 18 * s;
                }
                y += 8 * s;
            }

            // Card order is fixed. Internet speed always appears; the NAS, router and WAN history
            // cards appear only at home.
            var defs = new List<CardDef>();
            defs.Add(Def("netspeed", Loc.L("Hitrost interneta"), "\uEC4A", cy0 => NetSpeedCard(g, x, cy0, w)));
            if (!remote) defs.Add(Def("nasspeed", Loc.L("Hitrost računalnik ↔ NAS"), "\uEDA2", cy0 => NasSpeedCard(g, x, cy0, w)));
            if (!remote && ShowRouterCard)
                defs.Add(Def("router", RouterTitle, "\uE701", cy0 => RouterCard(g, x, cy0, w)));
            // The WAN history card needs a router kind other than "none", plus either at least
            // three WanDown points in history or a current download rate from the router.
            if (!remote && cfg.RouterKind != "none" &&
                (monitor.History.Points(History.M.WanDown) >= 3 || (st.Router != null && st.Router.RateDown != null)))
                defs.Add(Def("wan", Loc.L("Promet interneta – 24 ur"), "\uEC4A", cy0 => WanHistoryCard(g, x, cy0, w)));
            y = Cards(g, "network", x, y, w, defs);
            return y;
        }

        /// <summary>
        /// Converts bits per second to Mbit/s. At 10 or more it is rounded to a whole number, below
        /// that one optional decimal is kept. For example, 1.25e8 gives "125", 4.5e6 gives "4.5"
        /// and 4e6 gives "4".
        /// </summary>
        private static string LinkMbps(double bps) { double m = bps / 1e6; return m >= 10 ? ((int)Math.Round(m)).ToString() : m.ToString("0.#"); }

        /// <summary>
        /// The input is already in Mbit/s. At 100 or more it is rounded to a whole number, below
        /// that one decimal is always shown. For example, 312.4 gives "312" and 95 gives "95.0".
        /// </summary>
        private static string Mbps(double v) { return v >= 100 ? ((int)Math.Round(v)).ToString() : v.ToString("0.0"); }

        // --- Zemljevid omrežja -----------------------------------------------------------

        private float DrawTopology(Graphics g, float x, float top, float w)
        {
            // Builds one MapNode per configured device plus one for this PC, and groups them into
            // rows by following parent names breadth-first. It gives each node a rectangle, draws
            // the connecting curves first and the icons over them, then returns the y below the
            // map plus TabsGap.
            AppState st = monitor.State; Settings cfg = monitor.Settings;
            var nodes = new List<MapNode>();
            foreach (NetDevice d in cfg.Network)
            {
                double? ms; bool known = st.NetStatus.TryGetValue(d.Name, out ms);
                string host = monitor.HostOf(d);
                // A node counts as Known only when it has a status entry and a resolved host. A
                // device without a host is never drawn as down.
                var node = new MapNode { D = d, Name = d.Name, Glyph = d.Glyph, Ms = ms, Known = known && host != null, Link = monitor.LinkOf(d) };
                // The caption is the IP prompt when there is no host, the not-responding text when
                // the device was measured without a reply, and otherwise the host. Only the
                // not-responding case gets the bad colour.
                node.Caption = host == null ? Loc.L("vpiši IP") : (known && ms == null ? Loc.L("ne odgovarja") : host);
                if (known && ms == null) node.CaptionColor = Theme.BadText;
                node.Help = d.Name + (host != null ? " – " + host : "") + (ms != null ? " – " + Fmt.Ms(ms.Value) : (known && host != null ? Loc.L(" – ne odgovarja") : ""));
                nodes.Add(node);
            }
            // Ta računalnik je naprava kot vsaka – visi pod tem, kar dejansko uporablja.
            Tuple<string, string> attach = monitor.PcAttachment();
            PcLink pc = st.Pc;
            // The PC node's parent comes from PcAttachment. Its glyph and link label depend on
            // whether it uses Wi-Fi, with the band falling back to "Wi-Fi". Ms = 0 with Known =
            // true makes it count as answering.
            var me = new MapNode { D = new NetDevice { Name = PcNode, Kind = "pc", Parent = attach.Item1 },
                Name = Loc.L("Ta računalnik"), Glyph = pc != null && pc.Wifi ? "\uE7F8" : "\uE977",
                Ms = 0, Known = true, IsPc = true, Link = pc != null && pc.Wifi ? (pc.Band ?? "Wi-Fi") : Loc.L("kabel"),
                Caption = pc == null ? (st.LocalIP ?? string.Empty) : pc.Caption };
            // Signal thresholds in dBm: -75 is bad, -68 is a warning and -60 is normal.
            if (pc != null && pc.Dbm != null)
                me.CaptionColor = pc.Dbm.Value <= -72 ? Theme.BadText : pc.Dbm.Value <= -65 ? Theme.WarnText : Theme.Secondary;
            me.Help = Loc.L("Ta računalnik") + (st.LocalIP != null ? " – " + st.LocalIP : "") +
                    (pc != null && pc.Wifi ? Loc.L(" – Wi-Fi ") + pc.Ssid + (pc.SignalPercent != null ? Loc.L(" · signal ") + pc.SignalPercent + " %" : "") + (pc.RateMbps != null ? " · " + pc.RateMbps + " Mbit/s" : "") : Loc.L(" – kabel"));
            // The PC joins the map only when PcAttachment named a parent.
            if (attach.Item1 != null) nodes.Add(me);

            var names = new HashSet<string>(nodes.Select(n => n.D.Name));
            var rows = new List<List<MapNode>>();
            // The first row holds the roots: nodes with no parent, or whose parent name matches no
            // node.
            List<MapNode> row = nodes.Where(n => string.IsNullOrEmpty(n.D.Parent) || !names.Contains(n.D.Parent)).ToList();
            var placed = new HashSet<MapNode>(row);
            // Each pass takes unplaced nodes whose parent is in the previous row. The placed set
            // ensures a node is used once, so the loop ends when a pass finds no new node.
            while (row.Count > 0)
            {
                rows.Add(row);
                var parents = new HashSet<string>(row.Select(n => n.D.Name));
                row = nodes.Where(n => !placed.Contains(n) && parents.Contains(n.D.Parent)).ToList();
                foreach (MapNode n in row) placed.Add(n);
            }
            List<MapNode> orphan = nodes.Where(n => !placed.Contains(n)).ToList();
            // Nodes never reached from a root, such as two devices naming each other as parent,
            // are drawn together in one extra last row.
            if (orphan.Count > 0) rows.Add(orphan);

            float y = top;
            float cx = x + w / 2;
            float circleD = 50 * s;   // velikost ikone naprave
            float pitch = 28 * s;     // navpični razmik med ravnmi
            for (int r = 0; r < rows.Count; r++)
            {
                List<MapNode> list = rows[r];
                // The hero globe is used only when the first row is exactly one "internet" device.
                // Otherwise that device is laid out as an ordinary icon.
                bool gateway = r == 0 && list.Count == 1 && list[0].D.Kind == "internet";
                if (gateway)
                {
                    MapNode gw = list[0]; gw.Hero = true;
                    bool gwDown = gw.Known && gw.Ms == null;
                    HeroTile(g, cx, y, "\uE774", Color.FromArgb(120, 190, 255), false, gwDown);
                    if (gwDown) DrawBang(g, cx + 52 * s, y + 30 * s, 11 * s);
                    // Zadetek se začne pri ikoni globusa, ne pri okraju okna.
                    gw.R = new RectangleF(cx - 62 * s, y + 19 * s, 124 * s, 124 * s);
                    AddHot(gw.R, "node:" + gw.Name, () => { });

                    y += 150 * s;
                    continue;
                }
                // Each cell is at most 78*s wide and otherwise an equal share of the width after
                // 4*s gaps. With s = 1 and w = 300, four nodes get (300 - 12) / 4 = 72, while two
                // nodes get 78. The row is then centred.
                float cell = Math.Min(78 * s, (w - (list.Count - 1) * 4 * s) / Math.Max(1, list.Count));
                float rowW = list.Count * cell + (list.Count - 1) * 4 * s;
                float rx = x + (w - rowW) / 2;
                y += pitch;
                for (int i = 0; i < list.Count; i++)
                {
                    MapNode n = list[i];
                    // The cell height circleD + 34*s leaves room for the name and caption drawn
                    // 3*s and 17*s below the icon.
                    n.R = new RectangleF(rx + i * (cell + 4 * s), y, cell, circleD + 34 * s);
                }
                y += circleD + 34 * s;
            }

            // Povezave: od sredine ikone starša do sredine ikone otroka, z oznako na krivulji.
            foreach (MapNode n in nodes)
            {
                // Excluding the node itself stops a device that names itself as parent from
                // linking to itself.
                MapNode par = nodes.FirstOrDefault(p => p.D.Name == n.D.Parent && p != n);
                // Curves are skipped for any node or parent that was given no rectangle.
                if (par == null || n.R.Width == 0 || par.R.Width == 0) continue;
                // A link is good when both ends answered, and down when either end was measured
                // without a reply. Otherwise (not yet measured) it is gray. Both non-good cases
                // are drawn thinner and dashed.
                bool good = par.Ms != null && n.Ms != null;
                bool down = par.Known && par.Ms == null || n.Known && n.Ms == null;
                Color lc = good ? Color.FromArgb(13, 173, 92) : down ? Color.FromArgb(235, 51, 56) : Gfx.A(Theme.Secondary, 150);
                // A hero parent's curve starts at the bottom of its hit rectangle, any other at
                // the bottom of its icon circle. Both control points at mid-height give an
                // S-shaped vertical curve into the top of the child.
                PointF a = new PointF(par.R.X + par.R.Width / 2, par.Hero ? par.R.Bottom - 4 * s : par.R.Y + circleD);
                PointF b = new PointF(n.R.X + n.R.Width / 2, n.R.Y);
                float midY = (a.Y + b.Y) / 2;
                PointF c1 = new PointF(a.X, midY), c2 = new PointF(b.X, midY);
                using (var pen = new Pen(lc, down || !good ? 2f * s : 3f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    if (down || !good) pen.DashPattern = new float[] { 2.5f, 2f };   // pikčaste = povezava pada ali ju ne morem izmeriti
                    g.DrawBezier(pen, a, c1, c2, b);
                }
                if (n.Link != null)
                {
                    const float LabelPosition = 0.78f; // kje ob povezavi je oznaka hitrosti, bliže otroku (spodnjemu)
                    // Evaluates the same cubic curve at t = 0.78 so the pill sits on the drawn
                    // line.
                    PointF lp = Bezier(a, c1, c2, b, LabelPosition);
                    Font lf = F(8.5f, true);
                    string lab = n.Link;
                    float lw = Gfx.Measure(g, lab, lf).Width + 10 * s;
                    RectangleF pill = new RectangleF(lp.X - lw / 2, lp.Y - 7 * s, lw, 14 * s);
                    Gfx.FillRound(g, pill, 7 * s,
                        good ? Color.FromArgb(5, 140, 74) : down ? Color.FromArgb(204, 31, 41) : Color.FromArgb(110, 115, 125));
                    Gfx.Text(g, lab, lf, Color.White, pill.X, pill.Y + (pill.Height - lf.GetHeight(g)) / 2 - 0.5f * s, pill.Width, 1);
                }
            }

            // Ikone naprav z imenom in napisom pod njimi.
            foreach (MapNode n in nodes.Where(n => !n.Hero && n.R.Width > 0))
            {
                string key = "node:" + n.Name;
                // The node matching hoverKey gets stronger fill and stroke alpha and shows its
                // help label.
                bool hov = hoverKey == key;
                bool down = n.Known && n.Ms == null;
                RectangleF cr = new RectangleF(n.R.X + (n.R.Width - circleD) / 2, n.R.Y, circleD, circleD);
                Gfx.FillRound(g, cr, 13 * s, Gfx.A(Theme.Overlay, hov ? 26 : 16));
                Gfx.StrokeRound(g, cr, 13 * s, down ? Gfx.A(Theme.Bad, 160) : Gfx.A(Theme.Overlay, hov ? 64 : 26), 1f);
                Icons.Draw(g, n.Glyph, cr, 20 * s, n.IsPc ? Theme.PurpleText : n.D.Kind == "nas" ? Theme.AccentText : Theme.Text);
                // A bang mark means measured without a reply, a green dot means it answered, and
                // unmeasured nodes get no mark.
                if (down) DrawBang(g, cr.Right - 1 * s, cr.Y + 1 * s, 8 * s);
                else if (n.Known && n.Ms != null) Gfx.FillCircle(g, cr.Right - 2 * s, cr.Y + 2 * s, 4 * s, Theme.Good);
                Gfx.Text(g, Loc.Shown(n.Name), F(10.5f, true), Theme.Text, n.R.X - 2 * s, cr.Bottom + 3 * s, n.R.Width + 4 * s, 1);
                Gfx.Text(g, n.Caption ?? string.Empty, F(9.5f), n.CaptionColor, n.R.X - 2 * s, cr.Bottom + 17 * s, n.R.Width + 4 * s, 1);
                NetDevice dev = n.D; bool pcNode = n.IsPc;
                // The click handler captures the device and PC flag and goes through OpenDevice.
                AddHot(n.R, key, () => OpenDevice(dev, pcNode));
                if (hov && n.Help != null)
                    pendingLabels.Add(Tuple.Create(n.Help, Math.Min(x + w, n.R.Right + 60 * s), n.R.Bottom + 2 * s, Theme.Accent));
            }
            return y + TabsGap * s;
        }

        /// <summary>
        /// Cubic Bezier point in Bernstein form: t = 0 gives p0, t = 1 gives p3, and p1 and p2 only
        /// pull the curve.
        /// </summary>
        private static PointF Bezier(PointF p0, PointF p1, PointF p2, PointF p3, float t)
        {
            float u = 1 - t;
            return new PointF(u * u * u * p0.X + 3 * u * u * t * p1.X + 3 * u * t * t * p2.X + t * t * t * p3.X,
                              u * u * u * p0.Y + 3 * u * u * t * p1.Y + 3 * u * t * t * p2.Y + t * t * t * p3.Y);
        }

        /// <summary>
        /// Red disc with a white ring and a "!" whose font size scales with r divided by s, so the
        /// mark keeps its proportions at any size.
        /// </summary>
        private void DrawBang(Graphics g, float cx, float cy, float r)
        {
            Gfx.FillCircle(g, cx, cy, r, Color.FromArgb(204, 31, 41));
            using (var p = new Pen(Color.White, 1.5f * s)) g.DrawEllipse(p, cx - r, cy - r, 2 * r, 2 * r);
            Gfx.Text(g, "!", F(r / s * 1.3f, true), Color.White, cx - r, cy - r * 0.95f, 2 * r, 1);
        }

        private void OpenDevice(NetDevice d, bool isPc)
        {
            if (isPc) { try { Process.Start("ms-settings:network-status"); } catch { } Hide(); return; }
            if (d.Kind == "nas") { OpenUrl(monitor.OpenUrl); Hide(); return; }
            if (d.Kind == "internet") return;
            string host = monitor.HostOf(d);
            if (host == null) return;
            OpenUrl("http://" + host + (d.Port > 0 && d.Port != 80 ? ":" + d.Port : ""));
            Hide();
        }

        // --- Hitrost interneta -----------------------------------------------------------

        private float NetSpeedCard(Graphics g, float x, float y, float w)
        {
            AppState st = monitor.State;
            // The lambda returns cur - cy, the height the card content used.
            return Card(g, x, y, w, (cg, cy) =>
            {
                float cur = cy; float cx = x + 12 * s, cw = w - 24 * s;
                CardTitle(cg, cx, cur, cw - 30 * s, "\uEC4A", Loc.L("Hitrost interneta"), null);
                // The play button is hidden while a test runs, so a second run cannot be started
                // from the card.
                if (!st.NetSpeedRunning) CircleButton(cg, cx + cw - 11 * s, cur + 7 * s, 11 * s, "\uE768", "netPlay",
                                                      Theme.Download, null, () => { var t = monitor.RunNetSpeed(); }, false, 9f);
                cur += 26 * s;
                if (st.NetSpeedRunning)
                {
                    Spinner(cg, cx + 8 * s, cur + 8 * s, 6 * s, Theme.Download);
                    // Shows the monitor's current phase text, or a generic measuring text when
                    // there is none.
                    Gfx.Text(cg, monitor.NetSpeedPhase ?? Loc.L("Merim …"), F(11.5f, false, true), Theme.Text, cx + 22 * s, cur, cw - 22 * s);
                    cur += 20 * s;
                    cur += Gfx.Wrap(cg, Loc.L("Traja okoli 20 sekund. Med merjenjem je internetna povezava bolj zasedena."), F(10), Theme.Tertiary, cx, cur, cw);
                }
                else if (st.NetSpeed != null)
                {
                    float colW = (cw - 8 * s) / 2;
                    BigValue(cg, cx, cur, colW, Loc.L("↓ Prenos"), Mbps(st.NetSpeed.DownMbps), Theme.Download);
                    BigValue(cg, cx + colW + 8 * s, cur, colW, Loc.L("↑ Pošiljanje"), Mbps(st.NetSpeed.UpMbps), Theme.Upload);
                    cur += 58 * s;
                    if (st.NetSpeed.PingMs != null)
                    {
                        Gfx.Text(cg, "ping " + Fmt.Ms(st.NetSpeed.PingMs.Value) + " · " + When(st.NetSpeed.Date), F(10.5f), Theme.Secondary, cx, cur, cw);
                        cur += 16 * s;
                    }
                }
                else
                {
                    cur += Gfx.Wrap(cg, Loc.L("Izmeri dejansko hitrost prenosa in pošiljanja (strežnik Cloudflare). Klikni ▶."), F(11), Theme.Secondary, cx, cur, cw);
                }
                // Any error is appended below whatever state is shown, including an old result.
                if (st.NetSpeedError != null) cur += 4 * s + Gfx.Wrap(cg, st.NetSpeedError, F(10.5f), Theme.WarnText, cx, cur + 4 * s, cw);
                return cur - cy;
            });
        }

        // --- NAS hitrost -----------------------------------------------------------------

        private float NasSpeedCard(Graphics g, float x, float y, float w)
        {
            AppState st = monitor.State;
            // Computed once per draw. Without a connection or stored credentials the play button
            // is not offered.
            bool canRun = st.IsOnline && monitor.Settings.HasCredentials;
            return Card(g, x, y, w, (cg, cy) =>
            {
                float cur = cy; float cx = x + 12 * s, cw = w - 24 * s;
                CardTitle(cg, cx, cur, cw - 30 * s, "\uE839", Loc.L("Hitrost računalnik ↔ NAS"), null);
                if (!st.NasSpeedRunning && canRun)
                    CircleButton(cg, cx + cw - 11 * s, cur + 7 * s, 11 * s, "\uE768", "nasPlay", Theme.Download, null,
                                 () => { var t = monitor.RunNasSpeed(); }, false, 9f);
                cur += 26 * s;
                if (st.NasSpeedRunning)
                {
                    Spinner(cg, cx + 8 * s, cur + 8 * s, 6 * s, Theme.Download);
                    Gfx.Text(cg, Loc.L("Nalagam in prenašam 64 MB …"), F(11.5f, false, true), Theme.Text, cx + 22 * s, cur, cw - 22 * s);
                    cur += 20 * s;
                }
                else if (st.NasSpeed != null)
                {
                    float colW = (cw - 8 * s) / 2;
                    BigValue(cg, cx, cur, colW, Loc.L("↓ Z NAS-a"), Mbps(st.NasSpeed.DownMbps), Theme.Download);
                    BigValue(cg, cx + colW + 8 * s, cur, colW, Loc.L("↑ Na NAS"), Mbps(st.NasSpeed.UpMbps), Theme.Upload);
                    cur += 58 * s;
                    // The hint follows the slower direction with thresholds of 700, 250 and 80
                    // Mbit/s. For example, 900 down and 200 up uses 200, which is below 250 but at
                    // least 80, so the third hint is shown.
                    double slow = Math.Min(st.NasSpeed.DownMbps, st.NasSpeed.UpMbps);
                    string hint = slow >= 700 ? Loc.L("Odlično – žična gigabitna hitrost.")
                                 : slow >= 250 ? Loc.L("Dobro – hiter Wi-Fi ali kabel.")
                                 : slow >= 80 ? Loc.L("Zmerno – računalnik je verjetno na Wi-Fi daleč od dostopne točke ali za mesh vozliščem.")
                                 : Loc.L("Počasi – preveri signal Wi-Fi, povezavo med vozlišči ali kabel do NAS-a.");
                    cur += Gfx.Wrap(cg, hint, F(10.5f), Theme.Secondary, cx, cur, cw);
                }
                else
                {
                    cur += Gfx.Wrap(cg, Loc.L("Pokaže, kako hitro ta računalnik kopira datoteke na NAS in z njega (Wi-Fi ali kabel). Testna datoteka se nato izbriše."), F(11), Theme.Secondary, cx, cur, cw);
                }
                if (st.NasSpeedError != null) cur += 4 * s + Gfx.Wrap(cg, st.NasSpeedError, F(10.5f), Theme.WarnText, cx, cur + 4 * s, cw);
                return cur - cy;
            });
        }

        /// <summary>
        /// Measures the value so the "Mbit/s" unit can follow it at 4*s past its end. The title is
        /// tinted from the same colour as the box fill.
        /// </summary>
        private void BigValue(Graphics g, float x, float y, float w, string title, string value, Color c)
        {
            RectangleF box = new RectangleF(x, y, w, 50 * s);
            Gfx.FillRound(g, box, 12 * s, Gfx.A(c, 26));
            Gfx.Text(g, title.ToUpperInvariant(), F(9.5f, true), TextTint(c), x + 10 * s, y + 6 * s, w - 20 * s);
            Font big = F(20, true); float vw = Gfx.Measure(g, value, big).Width;
            Gfx.Text(g, value, big, Theme.Text, x + 10 * s, y + 20 * s, vw + 4 * s);
            Gfx.Text(g, "Mbit/s", F(10), Theme.Secondary, x + 14 * s + vw, y + 28 * s, 60 * s);
        }

        // --- Router commons ------------------------------------------------------------

        /// <summary>
        /// Usmerjevalnik: stanje interneta, javni IP, linija, trenutni promet, vozlišča mesh,
        /// dodatne vrstice proizvajalca in nov firmware.
        /// </summary>
        private float RouterCard(Graphics g, float x, float y, float w)
        {
            // Snapshot and error are read once, before the Card lambda runs.
            RouterSnapshot r = monitor.State.Router; string err = monitor.State.RouterError;
            return Card(g, x, y, w, (cg, cy) =>
            {
                float cur = cy; float cx = x + 12 * s, cw = w - 24 * s;
                cur += CardTitle(cg, cx, cur, cw, "\uE701", RouterTitle, r != null ? r.Model : null) + 6 * s;
                // Without a snapshot the card shows only the error, or a reading-in-progress text,
                // and ends early.
                if (r == null)
                {
                    cur += Gfx.Wrap(cg, err ?? Loc.L("Berem podatke z usmerjevalnika …"), F(11), err != null ? Theme.WarnText : Theme.Secondary, cx, cur, cw);
                    return cur - cy;
                }
                if (r.WanUp.HasValue)
                {
                    var parts = new List<string> { r.WanUp.Value ? Loc.L("Internet povezan") : Loc.L("Internet ni povezan") };
                    if (!string.IsNullOrEmpty(r.WanType)) parts.Add(r.WanType);
                    // Uptime is shown only while the WAN is up and positive, and is clamped to
                    // int.MaxValue before the cast so it cannot overflow.
                    if (r.WanUp.Value && r.Uptime.HasValue && r.Uptime.Value > 0) parts.Add(Fmt.UptimeShort((int)Math.Min(int.MaxValue, r.Uptime.Value)));
                    Gfx.FillCircle(cg, cx + 5 * s, cur + 9 * s, 3.5f * s, r.WanUp.Value ? Theme.Good : Theme.Bad);
                    Gfx.Text(cg, string.Join(" · ", parts), F(11.5f, false, true), r.WanUp.Value ? Theme.Text : Theme.BadText, cx + 16 * s, cur, cw - 16 * s);
                    cur += 22 * s;
                }
                var info = new List<string>();
                if (!string.IsNullOrEmpty(r.ExternalIP)) info.Add(Loc.L("javni IP ") + r.ExternalIP);
                // Line speeds are in bits per second and pass through LinkMbps. A missing
                // direction shows "–".
                if (r.LinkDown.HasValue || r.LinkUp.HasValue)
                    info.Add(Loc.L("linija ") + "↓ " + (r.LinkDown.HasValue ? LinkMbps(r.LinkDown.Value) : "–") + " ↑ " + (r.LinkUp.HasValue ? LinkMbps(r.LinkUp.Value) : "–") + " Mbit/s");
                if (r.Clients.HasValue) info.Add(Loc.L("naprav: ") + r.Clients.Value);
                if (info.Count > 0) cur += Gfx.Wrap(cg, string.Join(" · ", info), F(10.5f), Theme.Secondary, cx, cur, cw) + 6 * s;
                // Rate boxes appear when either direction is known; RateBox shows "–" for the
                // other.
                if (r.RateDown.HasValue || r.RateUp.HasValue)
                {
                    float colW = (cw - 8 * s) / 2;
                    RateBox(cg, cx, cur, colW, Loc.L("↓ Promet zdaj"), r.RateDown, Theme.Download);
                    RateBox(cg, cx + colW + 8 * s, cur, colW, Loc.L("↑ Promet zdaj"), r.RateUp, Theme.Upload);
                    cur += 50 * s;
                }
                foreach (RouterNode n in r.Nodes)
                {
                    Gfx.FillCircle(cg, cx + 5 * s, cur + 9 * s, 3.5f * s, n.Online ? Theme.Good : Theme.Bad);
                    // A node without a name falls back to its IP. The link details share the same
                    // line, drawn across the full width.
                    Gfx.Text(cg, n.Name ?? n.Ip, F(11.5f, false, true), Theme.Text, cx + 16 * s, cur, cw * 0.5f);
                    string link = string.Join(" · ", new[] { n.Current, n.Backhaul, n.Model }.Where(z => !string.IsNullOrEmpty(z)));
                    Gfx.Text(cg, link, F(10f), Theme.Secondary, cx, cur + 2 * s, cw, 2);
                    cur += 22 * s;
                }
                // Extra label/value rows are drawn with the label on the left and the value in
                // bold over the same line.
                foreach (var row in r.Rows)
                {
                    Gfx.Text(cg, row.Item1, F(10.5f), Theme.Secondary, cx, cur, cw * 0.55f);
                    Gfx.Text(cg, row.Item2, F(10.5f, false, true), Theme.Text, cx, cur, cw, 2);
                    cur += 18 * s;
                }
                // Announces the new firmware and adds the installed version in parentheses when it
                // is known.
                if (!string.IsNullOrEmpty(r.FirmwareAvailable))
                    cur += 2 * s + Gfx.Wrap(cg, Loc.L("Na voljo je firmware ") + r.FirmwareAvailable + (string.IsNullOrEmpty(r.Firmware) ? "" : " (" + r.Firmware + ")"), F(10.5f, true), Theme.AccentText, cx, cur + 2 * s, cw);
                if (err != null) cur += 4 * s + Gfx.Wrap(cg, err, F(10.5f), Theme.WarnText, cx, cur + 4 * s, cw);
                return cur - cy;
            });
        }

        /// <summary>
        /// The value is in bytes per second and formatted by Fmt.Speed; null shows "–".
        /// </summary>
        private void RateBox(Graphics g, float x, float y, float w, string title, double? bytesPerSec, Color c)
        {
            Gfx.FillRound(g, new RectangleF(x, y, w, 42 * s), 12 * s, Gfx.A(c, 26));
            Gfx.Text(g, title.ToUpperInvariant(), F(9.5f, true), TextTint(c), x + 10 * s, y + 5 * s, w - 20 * s);
            Gfx.Text(g, bytesPerSec.HasValue ? Fmt.Speed(bytesPerSec.Value) : "–", F(15, true), Theme.Text, x + 10 * s, y + 19 * s, w - 20 * s);
        }

        /// <summary>
        /// Kind "none" always hides the card. Otherwise an existing snapshot shows it, and without
        /// a snapshot RouterChosen decides.
        /// </summary>
        private bool ShowRouterCard
        {
            get
            {
                Settings cfg = monitor.Settings; AppState st = monitor.State;
                if (cfg.RouterKind == "none") return false;
                if (st.Router != null) return true;            // podatki usmerjevalnika že so
                return cfg.RouterChosen;                        // izbrali smo, poskus poteka
            }
        }

        /// <summary>
        /// A snapshot title wins. Otherwise the name comes from the configured kind, and unknown
        /// kinds get the generic router label.
        /// </summary>
        private string RouterTitle
        {
            get
            {
                RouterSnapshot r = monitor.State.Router;
                if (r != null && !string.IsNullOrEmpty(r.Title)) return r.Title;
                switch (monitor.Settings.RouterKind) { case "asus": return "ASUS"; case "fritz": return "FRITZ!Box"; default: return Loc.L("Usmerjevalnik"); }
            }
        }
    }
}
