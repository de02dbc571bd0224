/*
 * Custom-drawn widgets for the popup window, its downloads task list, its page tables and an
 * accessibility tree built over what was painted. Each widget paints with GDI+, compares its
 * string key with hoverKey to pick a hover look, and calls AddHot with its rectangle, action and
 * name, so clicks, keyboard focus and screen readers all work from the hots list that the last
 * paint produced. Card calls its content twice and discards whatever the measuring pass added to
 * hots and pendingLabels. Confirmation flows such as deleting a task keep their state in fields
 * like confirmDelete and confirmClear and call Invalidate to redraw in the new state. ShowMenu and
 * RunModal set modalOpen while a menu or modal action is showing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NASBar
{
    public partial class PopupForm : Form
    {
        // MARK: - Gfx helpers

        float PrimaryButton(Graphics g, float x, float y, float w, string glyph, string text, string key, Action action)
        {
            // The button height is fixed at 36*s, and the method returns that height so the caller
            // can advance its layout cursor.
            var rect = new RectangleF(x, y, w, 36 * s);
            bool hot = hoverKey == key;
            if (hot)
                Gfx.Glow(g, new RectangleF(rect.X - 10 * s, rect.Y - 6 * s, rect.Width + 20 * s, rect.Height + 16 * s), Gfx.A(Theme.Accent, 80));
            using (var path = Gfx.Round(rect, 10 * s))
            using (var brush = new LinearGradientBrush(rect, hot ? ControlPaint.Light(Theme.Accent, 0.22f) : Theme.Accent,
                                                      hot ? ControlPaint.Light(Theme.Accent2, 0.22f) : Theme.Accent2, 20f))
                g.FillPath(brush, path);
            var font = F(13, true);
            float tw = Gfx.Measure(g, text, font).Width;
            // Glyph and label are centred as one group. For example, with s=1, w=200 and a
            // measured text width of 80, the group is 100 wide, so ix is x+50, the glyph sits at
            // x+50 and the text starts at x+70.
            float iw = (glyph != null ? 20 * s : 0) + tw;
            float ix = rect.X + (rect.Width - iw) / 2f;
            if (glyph != null) Icons.Draw(g, glyph, new RectangleF(ix, rect.Y, 14 * s, rect.Height), 12 * s, Color.White);
            // The text is raised by 1*s from the exact vertical centre. Its width limit is tw+6*s,
            // so it has a little slack beyond the measured width.
            Gfx.Text(g, text, font, Color.White, ix + (glyph != null ? 20 * s : 0), rect.Y + (rect.Height - font.GetHeight(g)) / 2f - 1 * s, tw + 6 * s);
            AddHot(rect, key, action, text);
            return rect.Height;
        }

        /// <summary>
        /// Pills have three looks: neutral is a translucent overlay; prominent or hovered is a
        /// solid tint with white text; otherwise there is a faint tint with a tinted outline. The
        /// return value is the width, so callers can place several pills side by side.
        /// </summary>
        float Pill(Graphics g, string text, float x, float y, Color tint, bool prominent, string key, Action action, bool neutral = false)
        {
            var font = F(11, true);
            // This width formula must stay identical to PillWidth, because TaskList right-aligns
            // pills using PillWidth before drawing them.
            float width = Gfx.Measure(g, text, font).Width + 22 * s;
            float h = 22 * s;
            bool hot = hoverKey == key;
            var rect = new RectangleF(x, y, width, h);
            if (neutral)
                Gfx.FillRound(g, rect, h / 2f, Gfx.A(Theme.Overlay, hot ? 44 : 22));
            else if (prominent || hot)
            {
                if (hot) Gfx.Glow(g, new RectangleF(rect.X - 6 * s, rect.Y - 4 * s, rect.Width + 12 * s, rect.Height + 10 * s), Gfx.A(tint, 70));
                // A prominent pill brightens by 15% only when it is also hovered; a plain pill
                // that is hovered gets the full tint.
                Gfx.FillRound(g, rect, h / 2f, hot && prominent ? ControlPaint.Light(tint, 0.15f) : tint);
            }
            else
            {
                Gfx.FillRound(g, rect, h / 2f, Gfx.A(tint, Theme.IsDark ? 36 : 26));
                Gfx.StrokeRound(g, rect, h / 2f, Gfx.A(tint, 80));
            }
            // When neutral is set it takes precedence, so a neutral pill keeps the theme text
            // colour even while hovered.
            Gfx.Text(g, text, font, neutral ? Theme.Text : (prominent || hot) ? Color.White : TextTint(tint),
                rect.X, rect.Y + (h - font.GetHeight(g)) / 2f - 1 * s, width, 1);
            AddHot(rect, key, action, text);
            return width;
        }

        /// <summary>
        /// This must match Pill's width formula, because callers use it to right-align pills before
        /// drawing them.
        /// </summary>
        float PillWidth(Graphics g, string text) => Gfx.Measure(g, text, F(11, true)).Width + 22 * s;

        /// <summary>Lays content out once off-screen (to learn the height) and then draws it
        /// inside a tinted card.</summary>
        float Card(Graphics g, float x, float y, float w, Func<Graphics, float, float> content, Color? tint = null)
        {
            // The counts are recorded before the measuring pass, so everything that pass adds to
            // hots and pendingLabels can be cut off afterwards. Otherwise each control would be
            // registered twice, once with the probe's hit area.
            int hotFrom = hots.Count, labelFrom = pendingLabels.Count;
            float h;
            using (var probe = new Bitmap(1, 1))
            using (var pg = Graphics.FromImage(probe))
            {
                // The probe copies the real text rendering hint, so text measured in the probe
                // gets the same width as in the real pass and both passes lay out alike.
                pg.TextRenderingHint = g.TextRenderingHint;
                h = content(pg, y + 12 * s);
            }
            hots.RemoveRange(hotFrom, hots.Count - hotFrom);
            pendingLabels.RemoveRange(labelFrom, pendingLabels.Count - labelFrom);
            // The card adds 12*s of padding above and below the content. For example, content that
            // reports 100 gives a card 100+24*s tall.
            var rect = new RectangleF(x, y, w, h + 24 * s);
            var fill = tint.HasValue ? Gfx.A(tint.Value, 22) : Theme.Card;
            var border = tint.HasValue ? Gfx.A(tint.Value, 70) : Gfx.A(Theme.Overlay, Theme.IsDark ? 16 : 20);
            Gfx.FillRound(g, rect, Pad * s, fill);
            Gfx.StrokeRound(g, rect, Pad * s, border);
            // The content delegate must produce the same layout on both passes; only this second
            // call leaves its hots and labels in place.
            content(g, y + 12 * s);
            return rect.Height;
        }

        /// <summary>
        /// The heading text is uppercased. When a glyph is given, the text starts 18*s to the right
        /// of it. The method always returns 18*s as the row height, whether or not right text is
        /// given.
        /// </summary>
        float CardTitle(Graphics g, float x, float y, float w, string glyph, string text, string right = null)
        {
            var font = F(10, true);
            float textX = x;
            if (glyph != null)
            {
                Icons.Draw(g, glyph, new RectangleF(x, y, 13 * s, Pad * s), 11 * s, Theme.Secondary);
                textX += 18 * s;
            }
            Gfx.Text(g, text.ToUpperInvariant(), font, Theme.Secondary, textX, y, w - (textX - x));
            if (right != null)
                Gfx.Text(g, right, F(10, true), Theme.Secondary, x, y, w, 2);
            return 18 * s;
        }

        // MARK: - Device visuals

        /// <summary>A centred Segoe icon, for any category heading or empty-state illustration.</summary>
        void HeroTile(Graphics g, float cx, float top, string glyph, Color color, bool active, bool dimmed, float bob = 0)
        {
            float tile = 124 * s;
            // The 124*s tile is centred in a 170*s band and lifted by 4*s. With s=1 its top is
            // top+23-4, that is top+19.
            float x = cx - tile / 2, y = top + (170 * s - tile) / 2 - 4 * s;
            if (!dimmed) Gfx.Glow(g, new RectangleF(cx - 90 * s, y - 10 * s, 180 * s, tile + 30 * s), Gfx.A(color, active ? 60 : 26));
            var rect = new RectangleF(x, y, tile, tile);
            using (var path = Gfx.Round(rect, 30 * s))
            using (var brush = new LinearGradientBrush(rect, Theme.TileTop, Theme.TileBottom, 90f))
            {
                g.FillPath(brush, path);
                using (var pen = new Pen(Theme.IsDark ? Gfx.A(Color.White, 50) : Gfx.A(Color.Black, 26), 1))
                    g.DrawPath(pen, path);
            }
            // The inner glow is fully transparent when dimmed, strong when active and faint
            // otherwise.
            Gfx.Glow(g, new RectangleF(cx - 56 * s, y + tile / 2 - 56 * s, 112 * s, 112 * s), Gfx.A(color, dimmed ? 0 : (active ? 100 : 36)));
            var shown = dimmed ? Gfx.A(Theme.Overlay, Theme.IsDark ? 90 : 70) : color;
            // bob moves only the glyph, not the tile, so callers can animate the icon inside a
            // fixed frame.
            Icons.Draw(g, glyph, new RectangleF(x, y + bob, tile, tile), 56 * s, shown);
        }

        float DrawSoonPage(Graphics g, float x, float w, string glyph, string title, Color color, string text)
        {
            float cx = x + w / 2, y = 4 * s;
            HeroTile(g, cx, y, glyph, color, false, false, 0);
            // The title is placed just below the 170*s band that HeroTile lays its tile out in,
            // plus a 4*s gap.
            y += 170 * s + 4 * s;
            Gfx.Text(g, title, F(17, true), Theme.Text, x, y, w, 1);
            y += 26 * s;
            string tag = Loc.L("V naslednji različici");
            var tagFont = F(10, true);
            float tagWidth = Gfx.Measure(g, tag, tagFont).Width + 18 * s;
            var tagRect = new RectangleF(cx - tagWidth / 2, y, tagWidth, 20 * s);
            Gfx.FillRound(g, tagRect, tagRect.Height / 2, Gfx.A(color, 34));
            Gfx.Text(g, tag, tagFont, TextTint(color), tagRect.X, tagRect.Y + (tagRect.Height - tagFont.GetHeight(g)) / 2 - 0.5f * s, tagRect.Width, 1);
            y += 30 * s;
            // The body text is wrapped and centred with a 20*s inset on each side. Its wrapped
            // height plus 16*s moves y down, and y is then returned as the page's total height.
            y += Gfx.Wrap(g, text, F(11.5f), Theme.Secondary, x + 20 * s, y, w - 40 * s, center: true) + 16 * s;
            return y;
        }

        /// <summary>A round icon button; tip is its accessible name and its hover label.</summary>
        void CircleButton(Graphics g, float cx, float cy, float r, string glyph, string key, Color tint, string tip, Action a,
                          bool filled = true, float glyphPt = 11f, bool active = false)
        {
            bool hot = hoverKey == key;
            // A solid fill when active takes precedence. Otherwise the circle is filled at alpha
            // 34, or 64 when hovered, and when neither filled nor hovered no background is drawn.
            if (active) Gfx.FillCircle(g, cx, cy, r, tint);
            else if (filled || hot) Gfx.FillCircle(g, cx, cy, r, Gfx.A(tint, hot ? 64 : 34));
            var rect = new RectangleF(cx - r, cy - r, 2 * r, 2 * r);
            Icons.Draw(g, glyph, rect, glyphPt * s, active ? Color.White : TextTint(tint));
            AddHot(rect, key, a, tip);
            // The hover label is queued with the tip text, the circle's lower-right corner offset
            // 4*s down, and the tint, instead of being drawn right away.
            if (hot && tip != null) pendingLabels.Add(Tuple.Create(tip, cx + r, cy + r + 4 * s, tint));
        }

        void CloseX(Graphics g, float cx, float cy, string key, Action a)
        {
            // The hit circle has radius 9*s, and each arm of the cross reaches 3.5*s from the
            // centre along both axes.
            float r = 9 * s, d = 3.5f * s;
            bool hot = hoverKey == key;
            if (hot) Gfx.FillCircle(g, cx, cy, r, Gfx.A(Theme.Overlay, 20));
            using (var pen = new Pen(hot ? Theme.Text : Theme.Secondary, 1.5f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLine(pen, cx - d, cy - d, cx + d, cy + d);
                g.DrawLine(pen, cx - d, cy + d, cx + d, cy - d);
            }
            // Registering the hot with a localised name gives screen readers a label for a button
            // that is drawn with no text.
            AddHot(new RectangleF(cx - r, cy - r, 2 * r, 2 * r), key, a, Loc.L("Zapri"));
        }

        void SoftButton(Graphics g, float x, float y, float w, string glyph, string text, string key, Action a)
        {
            var rect = new RectangleF(x, y, w, 30 * s);
            Gfx.FillRound(g, rect, 8 * s, Gfx.A(Theme.Accent, hoverKey == key ? 48 : 26));
            var font = F(11.5f, false, true);
            // The label width is capped at w-30*s, so the glyph, its 20*s offset and the text fit.
            // The group of glyph and text, tw+20*s wide, is then centred.
            float tw = Math.Min(Gfx.Measure(g, text, font).Width, w - 30 * s), ix = x + (w - tw - 20 * s) / 2;
            Icons.Draw(g, glyph, new RectangleF(ix, y, 14 * s, rect.Height), 11 * s, Theme.AccentText);
            Gfx.Text(g, text, font, Theme.AccentText, ix + 20 * s, y + (rect.Height - font.GetHeight(g)) / 2 - 1 * s, tw + 4 * s);
            AddHot(rect, key, a, text);
        }

        void Switch(Graphics g, float x, float y, bool on, string key, Action toggle, string accName = null)
        {
            var track = new RectangleF(x, y, 36 * s, 20 * s);
            bool hot = hoverKey == key;
            Gfx.FillRound(g, track, 10 * s, on ? (hot ? ControlPaint.Light(Theme.Accent, 0.15f) : Theme.Accent) : Gfx.A(Theme.Overlay, hot ? 60 : 40));
            // The knob is centred 10*s in from whichever end matches the state, the right end when
            // on. Its radius of 7*s leaves a 3*s margin inside the 20*s-high track.
            Gfx.FillCircle(g, on ? track.Right - 10 * s : x + 10 * s, y + 10 * s, 7 * s, Color.White);
            AddHot(track, key, toggle, accName);
        }

        /// <summary>A menu at the cursor with selected checked (-1 = none). The window stays open while it shows.</summary>
        void ShowMenu(string[] items, int selected, Action<int> pick)
        {
            var menu = new ContextMenuStrip();
            for (int i = 0; i < items.Length; i++)
            {
                // The loop index is copied into k, so each Click handler passes its own item's
                // index and not the loop variable.
                int k = i;
                var item = new ToolStripMenuItem(items[i]) { Checked = i == selected };
                item.Click += (o, e) => pick(k);
                menu.Items.Add(item);
            }
            modalOpen = true;
            // The flag is cleared when the menu closes. Disposal is queued with BeginInvoke rather
            // than done inside the menu's own Closed handler.
            menu.Closed += (o, e) => { modalOpen = false; BeginInvoke(new Action(menu.Dispose)); };
            menu.Show(Cursor.Position);
        }

        void RunModal(Action a)
        {
            modalOpen = true;
            // The finally block resets modalOpen even if the action throws, so the window cannot
            // be left thinking a modal is still open.
            try { a(); } finally { modalOpen = false; }
        }

        /// <summary>A readable text colour for the given fill colour.</summary>
        Color TextTint(Color tint)
        {
            // Exact theme colours map to their matching text colours. Any other tint is mixed 35%
            // toward white in dark mode or 30% toward black in light mode.
            if (tint == Theme.Good) return Theme.GoodText;
            if (tint == Theme.Bad) return Theme.BadText;
            if (tint == Theme.Warn) return Theme.WarnText;
            if (tint == Theme.Download) return Theme.DownloadText;
            if (tint == Theme.Upload) return Theme.UploadText;
            if (tint == Theme.Accent) return Theme.AccentText;
            return Theme.IsDark ? Gfx.Lerp(tint, Color.White, 0.35f) : Gfx.Lerp(tint, Color.Black, 0.3f);
        }

        /// <summary>The NASBar mark: a NAS with two bays in a rounded box of the accent colour.</summary>
        public static void DrawAppMarkStatic(Graphics g, float x, float y, float size)
        {
            var box = new RectangleF(x, y, size, size);
            using (var path = Gfx.Round(box, size * 0.26f))
            using (var br = new LinearGradientBrush(box, Theme.Accent, Theme.Accent2, 45f))
                g.FillPath(br, path);
            // The body is 48% of the mark's width and 64% of its height, set 26% in from the left
            // and 18% down from the top.
            var body = new RectangleF(x + size * 0.26f, y + size * 0.18f, size * 0.48f, size * 0.64f);
            Gfx.FillRound(g, body, size * 0.08f, Color.White);
            for (int i = 0; i < 2; i++)
            {
                // The two bays start at 16% and 56% of the body's width and are each 28% wide,
                // which leaves equal 16% margins on the outside.
                var bay = new RectangleF(body.X + body.Width * (0.16f + i * 0.4f), body.Y + body.Height * 0.12f, body.Width * 0.28f, body.Height * 0.62f);
                Gfx.FillRound(g, bay, size * 0.03f, Gfx.A(Theme.Accent2, 200));
            }
            // A small dot in the Good colour sits centred near the bottom of the body, 12% of its
            // height above the bottom edge.
            Gfx.FillCircle(g, body.X + body.Width / 2, body.Bottom - body.Height * 0.12f, size * 0.035f, Theme.Good);
        }

        // MARK: - Task card body

        /// <summary>The downloads task list: a title row with sort and search, the search
        /// field, one row per task and the control that clears finished tasks.</summary>
        float TaskList(Graphics cg, float cy, float x, float w, Downloads d, int sortIdx, Settings settings, List<DlTask> tasks, int completed, Action clearCompleted)
        {
            float y = cy;
            float left = x + 12 * s;
            float width = w - 24 * s;
            float right = left + width;
            // The heading count is the total d.Tasks.Count, while the rows below come from the
            // tasks list that was passed in.
            CardTitle(cg, left, y, width, "\uE8FD", Loc.L("Opravila"), d.Tasks.Count.ToString());

            string sortText = "⇅ " + TaskSort.Labels[sortIdx];
            var sortFont = F(10, true);
            float sortWidth = Gfx.Measure(cg, sortText, sortFont).Width + Pad * s;
            // The sort pill is placed right after the heading text: 18*s for the heading glyph,
            // plus the measured width of the uppercased title, plus an 8*s gap.
            float sortX = left + 18 * s + Gfx.Measure(cg, Loc.L("OPRAVILA"), F(10, true)).Width + 8 * s;
            var sortRect = new RectangleF(sortX, y - 2 * s, sortWidth, 18 * s);
            Gfx.FillRound(cg, sortRect, 9 * s, Gfx.A(Theme.Accent, hoverKey == "sort" ? 70 : 40));
            Gfx.Text(cg, sortText, sortFont, Theme.AccentText, sortRect.X, sortRect.Y + 2 * s, sortRect.Width, 1);
            AddHot(sortRect, "sort", () =>
            {
                // Each click moves to the next sort key and wraps from the last back to the first.
                // The choice is saved to settings before the repaint.
                settings.TaskSort = TaskSort.Keys[(sortIdx + 1) % TaskSort.Keys.Length];
                settings.Save();
                Invalidate();
            }, null);

            float countWidth = Gfx.Measure(cg, d.Tasks.Count.ToString(), F(10, true)).Width;
            // The search button is centred just left of the right-aligned count text, by measuring
            // that text with the same font CardTitle uses.
            CircleButton(cg, right - countWidth - 18 * s, y + 6 * s, 9 * s, "\uE721", "search", Theme.Accent, Loc.L("Išči (ali kar tipkaj)"), () =>
            {
                searchActive = !searchActive;
                // Turning search off also clears the query, so the field doesn't stay visible
                // because of leftover text.
                if (!searchActive) taskSearch = string.Empty;
                Invalidate();
            }, true, 8, searchActive);
            y += 24 * s;

            // The field stays visible while a query exists even if search has been toggled off, so
            // the filter that is in effect is always shown.
            if (searchActive || !string.IsNullOrEmpty(taskSearch))
            {
                var box = new RectangleF(left, y, width, 28 * s);
                Gfx.FillRound(cg, box, 8 * s, Theme.IsDark ? Gfx.A(Color.White, 12) : Theme.Bg);
                Gfx.StrokeRound(cg, box, 8 * s, Gfx.A(Theme.Accent, 150), 1.5f);
                Icons.Draw(cg, "\uE721", new RectangleF(box.X + 4 * s, box.Y, 22 * s, box.Height), 10 * s, Theme.Secondary);
                var font = F(12);
                bool empty = string.IsNullOrEmpty(taskSearch);
                string shown = empty ? Loc.L("Išči po imenu …") : taskSearch;
                Gfx.Text(cg, shown, font, empty ? Theme.Tertiary : Theme.Text, box.X + 28 * s, box.Y + (box.Height - font.GetHeight(cg)) / 2f - 1 * s, box.Width - 60 * s);
                // The caret shows during alternate 530 ms periods of Environment.TickCount, and
                // only when the query is not empty. It sits just past the measured width of the
                // query text.
                if (!empty && Environment.TickCount / 530 % 2 == 0)
                {
                    float caret = box.X + 28 * s + Gfx.Measure(cg, taskSearch, font).Width + 1 * s;
                    using (var pen = new Pen(Theme.Accent, 1.5f))
                        cg.DrawLine(pen, caret, box.Y + 7 * s, caret, box.Bottom - 7 * s);
                }
                if (!empty)
                    CloseX(cg, box.Right - Pad * s, box.Y + box.Height / 2f, "searchClear", () =>
                    {
                        taskSearch = string.Empty;
                        Invalidate();
                    });
                y += box.Height + 10 * s;
                // A query that matches no task gets a message that quotes it, instead of an empty
                // list.
                if (tasks.Count == 0)
                {
                    Gfx.Text(cg, Loc.L("Ni zadetkov za »") + taskSearch + "«.", F(11), Theme.Secondary, left, y, width);
                    y += 22 * s;
                }
            }

            var meta = F(11);
            foreach (var task in tasks)
            {
                // A task awaiting confirmation draws a red-tinted band with two pills in place of
                // its normal row, and continue skips the rest of the row.
                if (confirmDelete == task.Id)
                {
                    var band = new RectangleF(left - 4 * s, y - 4 * s, width + 8 * s, 56 * s);
                    Gfx.FillRound(cg, band, 8 * s, Gfx.A(Theme.Bad, 22));
                    Gfx.Text(cg, Loc.L("Izbrišem »") + task.Title + "«?", F(11, false, true), Theme.Text, left + 4 * s, y, width - 8 * s);
                    Gfx.Text(cg, Loc.L("Datoteke na NAS-u ostanejo."), F(10), Theme.Secondary, left + 4 * s, y + 15 * s, width - 8 * s);
                    float deleteWidth = PillWidth(cg, Loc.L("Izbriši"));
                    float cancelWidth = PillWidth(cg, Loc.L("Prekliči"));
                    // The confirm pill clears confirmDelete before awaiting the delete, so the
                    // band is gone when the form next redraws.
                    Pill(cg, Loc.L("Izbriši"), right - deleteWidth, y + 26 * s, Theme.Bad, true, "del:" + task.Id, async () =>
                    {
                        confirmDelete = null;
                        await monitor.DeleteTask(task);
                    });
                    // The cancel pill is placed to the left of the confirm pill with a 6*s gap,
                    // using PillWidth so the two line up with the right edge.
                    Pill(cg, Loc.L("Prekliči"), right - deleteWidth - 6 * s - cancelWidth, y + 26 * s, Theme.Secondary, false, "cancel:" + task.Id, () =>
                    {
                        confirmDelete = null;
                        Invalidate();
                    }, true);
                    y += 62 * s;
                    continue;
                }

                float radius = 11 * s;
                // Row buttons are laid out from the right edge leftward. The delete button is
                // always there; the pause or resume button is added only for tasks whose status is
                // not finished.
                float buttonX = right - radius;
                float buttonY = y + 9 * s;
                CircleButton(cg, buttonX, buttonY, radius, "\uE711", "x:" + task.Id, Theme.Bad, Loc.L("Izbriši"), () =>
                {
                    confirmDelete = task.Id;
                    Invalidate();
                }, true, 8.5f, false);
                // buttons tracks how much width the circles take from the right. With s=1 and a
                // radius of 11 it is 28, or 56 when the pause button is also shown.
                float buttons = 2 * radius + 6 * s;
                if (task.Status != "finished")
                {
                    buttonX -= 2 * radius + 6 * s;
                    CircleButton(cg, buttonX, buttonY, radius, task.IsPaused ? "\uE768" : "\uE769", "p:" + task.Id, Theme.Download,
                        task.IsPaused ? Loc.L("Nadaljuj") : Loc.L("Ustavi"), async () => await monitor.SetPaused(task, !task.IsPaused), true, 9, false);
                    buttons += 2 * radius + 6 * s;
                }

                // Only downloading tasks add a percentage, taken by truncating Progress*100. For
                // example, 0.427 becomes 42 %.
                string status = task.StatusLabel + (task.Status == "downloading" ? " · " + (int)(task.Progress * 100) + " %" : string.Empty);
                float statusWidth = Gfx.Measure(cg, status, meta).Width;
                float statusX = right - buttons - statusWidth - 4 * s;
                Color statusColor = task.Status == "error" ? Theme.BadText
                    : task.Status == "downloading" ? Theme.DownloadText
                    : task.Status == "seeding" ? Theme.UploadText
                    : Theme.Secondary;
                Gfx.Text(cg, status, meta, statusColor, statusX, y + 1 * s, statusWidth + 6 * s);
                // The title gets the space left of the status text minus a gap, but never less
                // than 40*s, so a very long status cannot squeeze it out completely.
                Gfx.Text(cg, task.Title, F(11.5f, false, true), Theme.Text, left, y, Math.Max(40 * s, statusX - left - Pad * s));
                y += 20 * s;

                var track = new RectangleF(left, y, width - buttons, 4 * s);
                Gfx.FillRound(cg, track, 2 * s, Gfx.A(Theme.Overlay, 20));
                var bar = track;
                // The bar is at least 4*s wide, so a task at 0% still shows a small rounded mark.
                bar.Width = Math.Max(4 * s, track.Width * (float)task.Progress);
                // The checks run in order: seeding or finished is green first, then paused, then
                // error, then the download colour.
                Color barColor = task.Status == "seeding" || task.Status == "finished" ? Theme.Good
                    : task.IsPaused ? Theme.Tertiary
                    : task.Status == "error" ? Theme.Bad
                    : Theme.Download;
                Gfx.FillRound(cg, bar, 2 * s, barColor);
                y += 8 * s;

                string info = Fmt.Bytes(task.Size)
                    + (task.SpeedDown > 0 ? " · ↓ " + Fmt.Speed(task.SpeedDown) : string.Empty)
                    + (task.SpeedUp > 0 ? " · ↑ " + Fmt.Speed(task.SpeedUp) : string.Empty)
                    + (task.Uploaded > 0 && task.Downloaded > 0 ? Loc.L(" · razmerje ") + (task.Uploaded / task.Downloaded).ToString("0.00") : string.Empty);
                string added = task.Created.HasValue ? Loc.L("dodano ") + task.Created.Value.ToString(Loc.L("")) : string.Empty;
                float addedWidth = Gfx.Measure(cg, added, F(10)).Width;
                // The info text's width is reduced by the width of the added-date text plus 8*s,
                // so the two on the same line don't run into each other.
                Gfx.Text(cg, info, F(10), Theme.Tertiary, left, y, width - addedWidth - 8 * s);
                if (added.Length > 0)
                    Gfx.Text(cg, added, F(10), Theme.Tertiary, left, y, width, 2);
                y += 22 * s;
            }

            // The clear-finished control is hidden while a search query is set.
            if (completed > 0 && string.IsNullOrEmpty(taskSearch))
            {
                y += 2 * s;
                // Clearing takes two steps: the first pill sets confirmClear, and only the confirm
                // pill in the band calls clearCompleted.
                if (confirmClear)
                {
                    var band = new RectangleF(left - 4 * s, y - 4 * s, width + 8 * s, 58 * s);
                    Gfx.FillRound(cg, band, 8 * s, Gfx.A(Theme.Bad, 22));
                    Gfx.Text(cg, Loc.L("Odstranim ") + completed + Loc.L(" dokončanih torrentov?"), F(11, false, true), Theme.Text, left + 4 * s, y, width - 8 * s);
                    Gfx.Text(cg, Loc.L("Tudi tiste, ki še delijo. Datoteke na NAS-u ostanejo."), F(10), Theme.Secondary, left + 4 * s, y + 15 * s, width - 8 * s);
                    float okWidth = PillWidth(cg, Loc.L("Odstrani"));
                    float noWidth = PillWidth(cg, Loc.L("Prekliči"));
                    Pill(cg, Loc.L("Odstrani"), right - okWidth, y + 28 * s, Theme.Bad, true, "clearOk", clearCompleted);
                    Pill(cg, Loc.L("Prekliči"), right - okWidth - 6 * s - noWidth, y + 28 * s, Theme.Secondary, false, "clearNo", () =>
                    {
                        confirmClear = false;
                        Invalidate();
                    }, true);
                    y += 64 * s;
                }
                else
                {
                    string label = Loc.L("Počisti dokončane (") + completed + ")";
                    float labelWidth = PillWidth(cg, label);
                    Pill(cg, label, left + (width - labelWidth) / 2f, y, Theme.Secondary, false, "clear", () =>
                    {
                        confirmClear = true;
                        Invalidate();
                    }, true);
                    y += 32 * s;
                }
            }
            // The height returned is the distance y moved, minus 8*s, which trims part of the
            // spacing after the last element.
            return y - cy - 8 * s;
        }

        static readonly Color Warm = Color.FromArgb(255, 199, 64);

        static readonly double[] IntroDur = { 3.4, 4.4, 4.6, 4.8, 4.4, 600 };

        // Test hooks — inert unless the variable is set, so production is unaffected.
        static readonly int DebugFocus = int.TryParse(Environment.GetEnvironmentVariable("NASBAR_DEBUG_FOCUS"), out DebugFocusTmp) ? DebugFocusTmp : 0;
        /// <summary>
        /// The value is parsed with the invariant culture, so a dot decimal works on any system
        /// locale. It is null when the variable is missing or can't be parsed.
        /// </summary>
        static readonly float? DebugScroll = ParseEnvFloat("NASBAR_DEBUG_SCROLL");
        static readonly Tuple<string, float> DebugHover = ParseHover(Environment.GetEnvironmentVariable("NASBAR_DEBUG_HOVER"));

        // MARK: - Pages

        public static readonly string[] Pages = { "nas", "downloads", "backups", "network", "home" };
        /// <summary>
        /// Pages, PageTitles and PageGlyphs are parallel arrays indexed by the same page number, so
        /// an entry added to one must be added to all three in the same position.
        /// </summary>
        static readonly string[] PageTitles = { "NAS", Loc.L("Prenosi"), "Backup", Loc.L("Omrežje"), Loc.L("Dom") };
        static readonly string[] PageGlyphs = { "\uEDA2", "\uE896", "\uE81C", "\uE774", "\uE80F" };

        class CardDef
        {
            public string Id;
            public string Title;
            public string Glyph;
            public Func<float, float> Draw;
            public bool NoHint;
        }

        // MARK: - Accessibility tree

        protected override AccessibleObject CreateAccessibilityInstance() => new PopupAcc(this);

        /// <summary>The hots that do something, in drawing order, each key once.</summary>
        List<Hot> AccItems()
        {
            var seen = new HashSet<string>();
            // seen.Add returns false for a key that has already been seen, so the first hot drawn
            // with each key is kept and later ones are dropped. Hots without an action or key are
            // left out.
            return hots.Where(h => h.A != null && h.Key != null && seen.Add(h.Key)).ToList();
        }

        string AccName(Hot h)
        {
            if (!string.IsNullOrEmpty(h.Name)) return h.Name;
            // With no explicit name, the part of the key after the first colon is used. For
            // example "x:42" gives "42", and a key with no colon is returned as it is.
            int i = h.Key.IndexOf(':');
            return i >= 0 ? h.Key.Substring(i + 1) : h.Key;
        }

        string PageSummary()
        {
            if (IntroActive) return "NASBar";
            if (monitor.LicenseBlocked) return Loc.L("Preizkusno obdobje je poteklo");
            // The summary is the page title plus a status: the network verdict text on the network
            // page, the health text otherwise. It is replaced by fixed text during the intro or
            // when the license is blocked.
            return PageTitles[page] + " – " + (Pages[page] == "network" ? monitor.NetworkVerdict.Item2 : monitor.State.HealthText);
        }

        void ScrollIntoView(Hot h)
        {
            if (h.InContent)
            {
                // The visible band runs from 6*s below ContentTop to 6*s above the footer.
                float top = ContentTop + 6 * s, bottom = ClientSize.Height - FooterH * s - 6 * s;
                // For example, with top=100 and a hot whose top is 80, scrollY drops by 20. Below
                // the band, scrolling is limited by the hot's distance from the top, so a hot
                // taller than the view keeps its top edge visible.
                if (h.R.Top < top) scrollY -= top - h.R.Top;
                else if (h.R.Bottom > bottom) scrollY += Math.Min(h.R.Bottom - bottom, h.R.Top - top);
                // The result is clamped to 0..maxScroll. Hots in the header don't scroll at all
                // and only trigger a repaint.
                scrollY = Math.Max(0, Math.Min(maxScroll, scrollY));
            }
            Invalidate();
        }

        static float? ParseEnvFloat(string envVar)
        {
            float v;
            return float.TryParse(Environment.GetEnvironmentVariable(envVar), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : (float?)null;
        }

        /// <summary>"key" or "key@x": what is under the mouse and where (x in window pixels).</summary>
        static Tuple<string, float> ParseHover(string value)
        {
            if (string.IsNullOrEmpty(value)) return null;
            // The last '@' is used as the split point, and a key is required before it. "x:3@120"
            // gives ("x:3", 120), while "sort" or "a@bad" are kept whole with x = 0.
            int at = value.LastIndexOf('@');
            float x;
            if (at > 0 && float.TryParse(value.Substring(at + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out x))
                return Tuple.Create(value.Substring(0, at), x);
            return Tuple.Create(value, 0f);
        }

        /// <summary>A node in the network map.</summary>
        class MapNode
        {
            public NetDevice D;
            public string Name;
            public string Glyph;
            public string Caption;
            public Color CaptionColor = Theme.Secondary;
            public string Link;
            public string Help;
            public double? Ms;
            public bool Known;
            public bool Hero;
            public bool IsPc;
            public RectangleF R;
        }

        /// <summary>An AccessibleObject for NASBar's own drawing. GDI+ leaves a custom-drawn
        /// window with one leaf node and nothing but its caption, so every control would
        /// otherwise be unreachable by touch/Narrator navigation. One child per Hot, plus a
        /// page summary.</summary>
        class PopupAcc : Control.ControlAccessibleObject
        {
            readonly PopupForm f;
            public PopupAcc(PopupForm f) : base(f) { this.f = f; }

            public override string Name { get => "NASBar"; set { } }
            public override AccessibleRole Role => AccessibleRole.Window;

            /// <summary>
            /// The summary takes child slot 0, so the hots are numbered from 1.
            /// </summary>
            public override int GetChildCount() => f.AccItems().Count + 1;

            public override AccessibleObject GetChild(int index)
            {
                if (index == 0) return new SummaryAcc(f, this);
                var items = f.AccItems();
                // A new wrapper is made on every call over a freshly computed AccItems list, so
                // indexes follow whatever was last painted. An index past the end returns null.
                return index - 1 < items.Count ? new HotAcc(f, this, items[index - 1]) : null;
            }

            public override AccessibleObject GetFocused()
            {
                var items = f.AccItems();
                // Focus is looked up by key rather than by object, because the hots are rebuilt on
                // every paint. If nothing matches focusKey, the base control's focus is reported.
                var h = items.FirstOrDefault(x => x.Key == f.focusKey);
                return h != null ? new HotAcc(f, this, h) : base.GetFocused();
            }
        }

        class SummaryAcc : AccessibleObject
        {
            readonly PopupForm f;
            readonly AccessibleObject parent;
            public SummaryAcc(PopupForm f, AccessibleObject parent) { this.f = f; this.parent = parent; }
            public override string Name { get => f.PageSummary(); set { } }
            public override AccessibleRole Role => AccessibleRole.StaticText;
            public override AccessibleObject Parent => parent;
            public override AccessibleStates State => AccessibleStates.ReadOnly;
            /// <summary>
            /// The summary's bounds are the header strip from the top of the client area down to
            /// ContentTop, converted to screen coordinates.
            /// </summary>
            public override Rectangle Bounds => f.RectangleToScreen(new Rectangle(0, 0, f.ClientSize.Width, (int)f.ContentTop));
        }

        class HotAcc : AccessibleObject
        {
            readonly PopupForm f;
            readonly AccessibleObject parent;
            readonly Hot h;
            public HotAcc(PopupForm f, AccessibleObject parent, Hot h) { this.f = f; this.parent = parent; this.h = h; }

            public override string Name { get => f.AccName(h); set { } }
            /// <summary>
            /// Keys that begin with "tab" are reported as page tabs; every other hot is reported as
            /// a push button.
            /// </summary>
            public override AccessibleRole Role => h.Key != null && h.Key.StartsWith("tab", StringComparison.Ordinal) ? AccessibleRole.PageTab : AccessibleRole.PushButton;
            public override AccessibleObject Parent => parent;
            public override string DefaultAction => Loc.L("Pritisni");
            public override Rectangle Bounds => f.RectangleToScreen(Rectangle.Round(h.R));

            public override AccessibleStates State
            {
                get
                {
                    var st = AccessibleStates.Focusable;
                    if (f.focusKey == h.Key) st |= AccessibleStates.Focused;
                    // Off-screen scrolled-away content is reported as such, so a reader
                    // doesn't announce the settings a user scrolled past.
                    if (h.InContent && (h.R.Bottom < f.ContentTop || h.R.Top > f.ClientSize.Height - 34 * f.s)) st |= AccessibleStates.Offscreen;
                    return st;
                }
            }

            public override void DoDefaultAction()
            {
                // Deferred: the action may close the window.
                var a = h.A;
                // The action comes from the hot this wrapper was built with, so a repaint in the
                // meantime doesn't change which action runs.
                if (a != null) f.BeginInvoke(a);
            }

            public override void Select(AccessibleSelection flags)
            {
                // Only the TakeFocus or TakeSelection flags move the keyboard focus. That focus is
                // then scrolled into view and redrawn.
                if ((flags & (AccessibleSelection.TakeFocus | AccessibleSelection.TakeSelection)) != 0)
                {
                    f.focusKey = h.Key;
                    f.ScrollIntoView(h);
                    f.Invalidate();
                }
            }
        }

        /// <summary>
        /// Hot is one clickable region from the last paint: R is its rectangle, A its action, and
        /// Key identifies it across repaints for hoverKey and focusKey.
        /// </summary>
        class Hot
        {
            public RectangleF R;
            public Action A;
            public string Key;
            public string Name;        // accessible name
            public bool InContent;     // scrolls with the content, not frozen in the header
        }
    }
}
