/*
 * Draws a popup's stat rows, a busy spinner, cards the user can reorder, collapse and hide, and
 * 24-hour line charts, and handles the mouse drag that reorders cards. Cards lays out card
 * definitions in the order stored in monitor.Settings.CardOrder, skips hidden ones, and rebuilds
 * cardsPage and cardSlots on every paint. CardMenu, MoveCard and the mouse handlers read those
 * fields, so they act on whatever the last Cards call laid out. A drag is armed in OnMouseDown,
 * becomes active in DragMove and is committed in OnMouseUp through SaveOrder. Each settings change
 * is saved with its exceptions swallowed and is followed by Invalidate, which repaints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NASBar
{
    public partial class PopupForm : Form
    {
        #region Pravi, kar je videti
        /// <summary>
        /// Each stat tuple holds an optional icon glyph, the value text, a label and a colour. The
        /// columns are at most 110*s wide and are centred as a group within w. For example, with
        /// s=1, w=400 and three stats, each is min(110, 133.3)=110, total is 330 and the first
        /// column starts at x+35. The method returns 0 for an empty array and a fixed 48*s
        /// otherwise.
        /// </summary>
        private float HeroStats(Graphics g, float x, float y, float w, Tuple<string, string, string, Color>[] stats)
        {
            if (stats.Length == 0)
                return 0;
            float each = Math.Min(110 * s, w / stats.Length);
            float total = each * stats.Length;
            float sx = x + (w - total) / 2f;
            Font numF = F(21f, true);
            Font labF = F(9.5f, true);
            for (int i = 0; i < stats.Length; i++)
            {
                var st = stats[i];
                float cx = sx + each * i + each / 2f;
                // The width includes the 18*s icon offset, so the icon and the number are centred
                // together on cx rather than the number alone.
                float valW = Gfx.Measure(g, st.Item2, numF).Width + (st.Item1 != null ? 18 * s : 0);
                float vx = cx - valW / 2f;
                if (st.Item1 != null)
                {
                    Icons.Draw(g, st.Item1, new RectangleF(vx, y + 2 * s, Pad * s, 24 * s), 11 * s, st.Item4);
                    vx += 18 * s;
                }
                // A value coloured Theme.Secondary is drawn in Theme.Text, so only its icon keeps
                // the secondary colour.
                Gfx.Text(g, st.Item2, numF, st.Item4 == Theme.Secondary ? Theme.Text : st.Item4, vx, y, valW + 4 * s);
                Gfx.Text(g, st.Item3.ToUpperInvariant(), labF, Theme.Secondary, cx - each / 2f, y + 29 * s, each, 1);
            }
            return 48 * s;
        }
        #endregion Pravi, kar je videti

        private void Spinner(Graphics g, float cx, float cy, float r, Color c)
        {
            // The arc's start angle follows Phase(900) scaled to 360 degrees, and its sweep is
            // fixed at 270 degrees.
            float start = (float)(Phase(900) * 360);
            using (var pen = new Pen(c, 2.2f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(pen, cx - r, cy - r, r * 2, r * 2, start, 270f);
            // Records in spinning that a spinner was drawn during this paint.
            spinning = true;
        }

        #region Zložljivi okvirčki
        /// <summary>
        /// NoHint is left at its default, so the expand hint is shown on hover for cards built
        /// here.
        /// </summary>
        private CardDef Def(string id, string title, string glyph, Func<float, float> draw)
            => new CardDef { Id = id, Title = title, Glyph = glyph, Draw = draw };

        /// <summary>
        /// TryGetValue leaves raw null when the page has no entry, which gives an empty list.
        /// RemoveEmptyEntries drops gaps, so "cpu,,ram" yields [cpu, ram].
        /// </summary>
        private System.Collections.Generic.List<string> OrderFor(string pageId)
        {
            string raw;
            monitor.Settings.CardOrder.TryGetValue(pageId, out raw);
            return (raw ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Stored ids that match no definition are dropped. Definitions missing from the stored
        /// order are inserted at their own index in defs, clamped to the list end. Example: defs
        /// [a,b,c] with stored "c,a" gives [c,a], then b goes in at min(2,1)=1, which yields
        /// [c,b,a].
        /// </summary>
        private System.Collections.Generic.List<CardDef> Ordered(string pageId, System.Collections.Generic.List<CardDef> defs)
        {
            var order = OrderFor(pageId);
            var list = order.Select(id => defs.FirstOrDefault(d => d.Id == id)).Where(d => d != null).ToList();
            foreach (var d in defs)
                if (!list.Contains(d))
                    list.Insert(Math.Min(list.Count, defs.IndexOf(d)), d); // novi
            return list;
        }

        /// <summary>
        /// Collapsed and hidden state is kept per page as "pageId:cardId" keys.
        /// </summary>
        private bool IsCollapsed(string pageId, string id) => monitor.Settings.CardCollapsed.Contains(pageId + ":" + id);
        private bool IsHidden(string pageId, string id) => monitor.Settings.CardHidden.Contains(pageId + ":" + id);

        /// <summary>
        /// ids holds only the visible cards, taken from cardSlots. Stored ids not among them, such
        /// as hidden cards, are appended at the end. Example: stored "a,b,c" with b hidden and a
        /// new visible order [c,a] saves "c,a,b". If Save throws, the in-memory order is still
        /// changed.
        /// </summary>
        private void SaveOrder(string pageId, System.Collections.Generic.List<string> ids)
        {
            var full = new System.Collections.Generic.List<string>(ids);
            foreach (var existing in OrderFor(pageId))
                if (!full.Contains(existing))
                    full.Add(existing); // skriti ohranijo svoj položaj, če se vrnejo
            monitor.Settings.CardOrder[pageId] = string.Join(",", full);
            try { monitor.Settings.Save(); } catch { }
        }

        /// <summary>
        /// Flips the card's key in or out of CardCollapsed and repaints whether or not the save
        /// succeeded.
        /// </summary>
        private void ToggleCollapsed(string pageId, string id)
        {
            string key = pageId + ":" + id;
            var list = monitor.Settings.CardCollapsed;
            if (list.Contains(key))
                list.Remove(key);
            else
                list.Add(key);
            try { monitor.Settings.Save(); } catch { }
            Invalidate();
        }

        /// <summary>
        /// Returns the y just below the last card, or below the show-hidden pill when there is one.
        /// cardSlots is cleared and refilled here, so drag and menu actions use this layout.
        /// </summary>
        private float Cards(Graphics g, string pageId, float x, float y, float w, System.Collections.Generic.List<CardDef> defs)
        {
            cardsPage = pageId;
            cardSlots.Clear();
            var visible = Ordered(pageId, defs).Where(d => !IsHidden(pageId, d.Id)).ToList();
            foreach (var def in visible)
            {
                string id = def.Id;
                var start = y;
                float ch;
                bool collapsed = IsCollapsed(pageId, def.Id);
                // The header hot spot is 34*s tall. A click is ignored while suppressClick is set,
                // which happens during and right after a drag.
                AddHot(new RectangleF(x, y, w, 34f * s), "cardhead:" + def.Id, () => { if (!suppressClick) ToggleCollapsed(pageId, id); }, def.Title + " – " + Loc.L("zloži ali razširi"));
                if (collapsed)
                {
                    // A collapsed card never calls def.Draw. It draws only the title plus an icon
                    // right after the title text, highlighted while the header is hovered.
                    ch = Card(g, x, y, w, (cg, cy) =>
                    {
                        CardTitle(cg, x + 12f * s, cy, w - 40f * s, def.Glyph, def.Title);
                        float end = TitleEnd(cg, x, def.Title);
                        Icons.Draw(cg, "\uE76C", new RectangleF(end, cy - 2f * s, 16 * s, 18 * s), 8f * s, hoverKey == "cardhead:" + def.Id ? Theme.Text : Theme.Tertiary);
                        return Pad * s;
                    });
                }
                else
                {
                    // def.Draw receives the top y and returns the card's total height.
                    ch = def.Draw(y);
                    if (hoverKey == "cardhead:" + def.Id && !dragging && !def.NoHint)
                        Icons.Draw(g, "\uE70D", new RectangleF(TitleEnd(g, x, def.Title), y + TabsGap * s, 16 * s, 18 * s), 8f * s, Theme.Text);
                }
                // The card being dragged stays in its current slot and gets a translucent
                // background and an accent outline on top.
                if (dragging && dragCard == def.Id)
                {
                    var rect = new RectangleF(x, start, w, ch);
                    Gfx.FillRound(g, rect, Pad * s, Gfx.A(Theme.Bg, 150));
                    Gfx.StrokeRound(g, rect, Pad * s, Gfx.A(Theme.Accent, 200), 2f);
                }
                // Each slot stores the id, top and bottom in content coordinates. Cards are
                // separated by a 12*s gap.
                cardSlots.Add(Tuple.Create(def.Id, start, start + ch));
                y += ch + 12f * s;
            }
            if (dragging && cardSlots.Count > 1)
            {
                // Subtracting hotDy turns the pointer y into the coordinates cardSlots uses, which
                // OnMouseUp also does, so the drawn line matches the actual drop.
                float curY = dragY - hotDy;
                int di = DropIndex(curY);
                // The indicator sits 6*s above slot di, or 6*s below the last slot when di equals
                // the slot count.
                float lineY = di < cardSlots.Count ? cardSlots[di].Item2 - 6f * s : cardSlots[cardSlots.Count - 1].Item3 + 6f * s;
                Gfx.FillRound(g, new RectangleF(x + 6 * s, lineY - 1.5f * s, w - 12 * s, 3 * s), 1.5f * s, Theme.Accent);
                Gfx.FillCircle(g, x + 6 * s, lineY, 4f * s, Theme.Accent);
            }
            // Only hidden keys that match a current definition are counted.
            int hidden = defs.Count(d => IsHidden(pageId, d.Id));
            if (hidden > 0)
            {
                string label = Loc.L("Pokaži skrite okvirčke (") + hidden + ")";
                float bw = PillWidth(g, label);
                Pill(g, label, x + (w - bw) / 2f, y, Theme.Secondary, false, "cardsShow", () => ShowAllCards(pageId), true);
                y += 34 * s;
            }
            return y;
        }

        /// <summary>
        /// The result is x plus 12*s padding, 18*s for the glyph, the uppercase title width and a
        /// 4*s gap. The hint icons are drawn at this x.
        /// </summary>
        private float TitleEnd(Graphics g, float x, string title)
            => x + 12f * s + 18f * s + Gfx.Measure(g, title.ToUpperInvariant(), F(10f, true)).Width + 4f * s;

        /// <summary>
        /// Returns the first slot whose midpoint lies below contentY, or the slot count when there
        /// is none. Example: with slots [0,100] and [112,200], y=40 gives 0, y=60 gives 1 and y=170
        /// gives 2.
        /// </summary>
        private int DropIndex(float contentY)
        {
            for (int i = 0; i < cardSlots.Count; i++)
                if (contentY < (cardSlots[i].Item2 + cardSlots[i].Item3) / 2f)
                    return i;
            return cardSlots.Count;
        }

        private void ShowAllCards(string pageId)
        {
            // Clears every hidden key for this page at once, so all of its cards come back.
            monitor.Settings.CardHidden.RemoveAll(k => k.StartsWith(pageId + ":"));
            try { monitor.Settings.Save(); } catch { }
            Invalidate();
        }

        /// <summary>
        /// Moves within the visible order only, and the target index is clamped. Moving the last
        /// card down, or the first card up, does nothing and saves nothing.
        /// </summary>
        private void MoveCard(string id, int delta)
        {
            var ids = cardSlots.Select(c => c.Item1).ToList();
            int i = ids.IndexOf(id);
            if (i < 0) return;
            int j = Math.Max(0, Math.Min(ids.Count - 1, i + delta));
            if (i == j) return;
            ids.RemoveAt(i);
            ids.Insert(j, id);
            SaveOrder(cardsPage, ids);
            Invalidate();
        }

        private void CardMenu(string id)
        {
            string pageId = cardsPage;
            var ids = cardSlots.Select(c => c.Item1).ToList();
            int i = ids.IndexOf(id);
            bool collapsed = IsCollapsed(pageId, id);
            var items = new System.Collections.Generic.List<string> { Loc.L("Premakni gor"), Loc.L("Premakni dol"), collapsed ? Loc.L("Razširi") : Loc.L("Zloži"), Loc.L("Skrij okvirček") };
            // Menu indexes 0 to 3 follow the items list: up, down, collapse or expand, and hide.
            // pageId is captured when the menu opens, so a later layout change does not redirect
            // the action.
            ShowMenu(items.ToArray(), -1, k =>
            {
                if (k == 0) MoveCard(id, -1);
                else if (k == 1) MoveCard(id, 1);
                else if (k == 2) ToggleCollapsed(pageId, id);
                else
                {
                    monitor.Settings.CardHidden.Add(pageId + ":" + id);
                    try { monitor.Settings.Save(); } catch { }
                    Invalidate();
                }
            });
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Reset on every press, so a click after a finished drag works again.
            suppressClick = false;
            if (e.Button != MouseButtons.Left) return;
            var hit = HitTest(e.Location);
            if (hit != null && hit.Key.StartsWith("cardhead:"))
            {
                // Substring(9) removes the nine-character "cardhead:" prefix and leaves the card
                // id. The drag is only armed here; it becomes active in DragMove.
                dragCard = hit.Key.Substring(9);
                dragStartY = e.Y;
                dragY = e.Y;
            }
            else
                dragCard = null;
        }

        /// <summary>
        /// Returns true only while an active drag handles the move. A drag starts once the vertical
        /// distance from the press exceeds 6*s.
        /// </summary>
        private bool DragMove(MouseEventArgs e)
        {
            if (dragCard == null || (e.Button & MouseButtons.Left) == 0) return false;
            if (!dragging && Math.Abs(e.Y - dragStartY) > 6f * s)
            {
                dragging = true;
                suppressClick = true;
                Cursor = Cursors.SizeNS;
            }
            if (!dragging) return false;
            dragY = e.Y;
            // Near the top, or within 24*s of the bottom limit, each move event scrolls by
            // TabsGap*s, clamped to the range 0 to maxScroll. Scrolling happens only while the
            // mouse keeps moving.
            float vTop = ContentTop, vBot = ClientSize.Height - 34f * s;
            if (e.Y < vTop + 24f * s)
                scrollY = Math.Max(0f, scrollY - TabsGap * s);
            else if (e.Y > vBot - 24f * s)
                scrollY = Math.Min(maxScroll, scrollY + TabsGap * s);
            Invalidate();
            return true;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (dragging && dragCard != null)
            {
                var ids = cardSlots.Select(c => c.Item1).ToList();
                int from = ids.IndexOf(dragCard);
                // Uses the same hotDy conversion as the indicator drawn in Cards.
                int to = DropIndex(e.Y - hotDy);
                if (from >= 0)
                {
                    ids.RemoveAt(from);
                    // Removing the card shifts later indexes down by one. Example: with [a,b,c,d],
                    // dragging a to drop index 3 removes it to give [b,c,d], to becomes 2, and the
                    // result is [b,c,a,d].
                    if (to > from) to--;
                    ids.Insert(Math.Max(0, Math.Min(ids.Count, to)), dragCard);
                    SaveOrder(cardsPage, ids);
                }
                suppressClick = true; // odmev klika po spustitvi ne sme zložiti/razširiti
                Cursor = Cursors.Default;
            }
            // Drag state is cleared on every release, including a plain click that never became a
            // drag.
            dragging = false;
            dragCard = null;
            Invalidate();
        }

        private float HistoryCard(Graphics g, float x, float y, float w)
        {
            var history = monitor.History;
            return Card(g, x, y, w, (cg, top) =>
            {
                float cy = top;
                float ix = x + 12 * s, iw = w - 24 * s;
                cy += CardTitle(cg, ix, cy, iw, "\uE81C", Loc.L("Zadnjih 24 ur")) + 6 * s;
                // Fewer than three CPU points hides all rows, temperature included, and shows a
                // message instead.
                if (history.Points(History.M.Cpu) < 3)
                {
                    cy += Gfx.Wrap(cg, Loc.L("Zbiram podatke – grafi temperature, procesorja in pomnilnika se napolnijo v naslednjih urah (tudi ko je okno zaprto)."), F(11f), Theme.Secondary, ix, cy, iw, false) + 4 * s;
                    return cy - top;
                }
                var temp = history.Series(History.M.Temp);
                // The temperature row appears only if some value exists. Its range comes from
                // RangeOf with a padding of 4 and a minimum span of 10, while CPU and memory use a
                // fixed 0 to 100.
                if (temp.Any(v => v.HasValue))
                    cy += MetricRow(cg, ix, cy, iw, Loc.L("Temperatura"), temp, v => (int)Math.Round(v) + " °C", RangeOf(temp, 4, 10), "chart:temp");
                cy += MetricRow(cg, ix, cy, iw, Loc.L("Procesor"), history.Series(History.M.Cpu), Fmt.Percent, Tuple.Create(0d, 100d), "chart:cpu");
                cy += MetricRow(cg, ix, cy, iw, Loc.L("Pomnilnik"), history.Series(History.M.Ram), Fmt.Percent, Tuple.Create(0d, 100d), "chart:ram");
                cy += TimeAxis(cg, ix, cy, iw);
                return cy - top;
            });
        }

        /// <summary>
        /// Network-speed variant. It has a close button that calls TogglePanel("chart").
        /// </summary>
        private float TransferHistoryCard(Graphics g, float x, float y, float w)
            => TransferHistoryCard(g, x, y, w, Loc.L("Hitrost – zadnjih 24 ur"), History.M.Down, History.M.Up, "chart:dl",
                Loc.L("Zbiram podatke – graf prenosa in pošiljanja se napolni v naslednjih urah."), () => TogglePanel("chart"));

        /// <summary>
        /// Internet-traffic variant. It passes no close action, so no close button is drawn.
        /// </summary>
        private float WanHistoryCard(Graphics g, float x, float y, float w)
            => TransferHistoryCard(g, x, y, w, Loc.L("Promet interneta – 24 ur"), History.M.WanDown, History.M.WanUp, "chart:wan",
                Loc.L("Zbiram podatke – graf prometa vse hiše se napolni v naslednjih urah (tudi ko je okno zaprto)."), null);

        private float TransferHistoryCard(Graphics g, float x, float y, float w, string title, History.M mDown, History.M mUp, string key, string empty, Action close = null)
        {
            var history = monitor.History;
            return Card(g, x, y, w, (cg, top) =>
            {
                float cy = top;
                float ix = x + 12 * s, iw = w - 24 * s;
                // When the card has a close button, the title width shrinks by 26*s to leave room
                // for it.
                if (close != null)
                    CloseX(cg, ix + iw - 9 * s, top + 7 * s, key + ":close", close);
                cy += CardTitle(cg, ix, cy, close != null ? iw - 26 * s : iw, "\uEC4A", title) + 6 * s;
                var down = history.Series(mDown);
                var up = history.Series(mUp);
                // Only the download series decides whether there is enough data.
                if (history.Points(mDown) < 3)
                {
                    cy += Gfx.Wrap(cg, empty, F(11f), Theme.Secondary, ix, cy, iw, false) + 4 * s;
                    return cy - top;
                }
                float lx = ix;
                lx += LegendItem(cg, lx, cy, Loc.L("↓ Prenos"), Last(down), Theme.ChartDown) + 16 * s;
                LegendItem(cg, lx, cy, Loc.L("↑ Pošiljanje"), Last(up), Theme.ChartUp);
                cy += 22 * s;
                // The scale is the larger maximum of the two series, at least 1024, plus 15%
                // headroom. Example: download max 5000 and upload max 800 give peak 5750.
                double peak = Math.Max(1024, Math.Max((down.Where(v => v.HasValue).Select(v => v.Value).DefaultIfEmpty(0).Max()), (up.Where(v => v.HasValue).Select(v => v.Value).DefaultIfEmpty(0).Max()))) * 1.15;
                var rect = new RectangleF(ix, cy, iw, 56 * s);
                Spark(cg, rect, new[] { Tuple.Create(down, Theme.ChartDown), Tuple.Create(up, Theme.ChartUp) }, 0, peak, key, i => TimeLabel(i) + "   ↓ " + (down[i].HasValue ? Fmt.Speed(down[i].Value) : "–") + "   ↑ " + (up[i].HasValue ? Fmt.Speed(up[i].Value) : "–"));
                cy += rect.Height + 4 * s;
                // Dividing by 1.15 shows the real maximum, or 1024 when both series stay below it.
                Gfx.Text(cg, Loc.L("vrh ") + Fmt.Speed(peak / 1.15), F(9.5f), Theme.Tertiary, ix, rect.Y - 1 * s, iw, 2);
                cy += TimeAxis(cg, ix, cy, iw);
                return cy - top;
            });
        }

        /// <summary>
        /// Returns null when the array is empty or holds only nulls.
        /// </summary>
        private static double? Last(double?[] a)
        {
            for (int i = a.Length - 1; i >= 0; i--)
                if (a[i].HasValue)
                    return a[i];
            return null;
        }

        /// <summary>
        /// Returns the drawn width, a 12*s line plus a gap plus the text width, to which the caller
        /// adds its own spacing.
        /// </summary>
        private float LegendItem(Graphics g, float x, float y, string label, double? last, Color c)
        {
            using (var p = new Pen(c, 2f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(p, x, y + 9 * s, x + 12 * s, y + 9 * s);
            Font f = F(11f, false, true);
            string t = label + (last.HasValue ? " " + Fmt.Speed(last.Value) : string.Empty);
            float tw = Gfx.Measure(g, t, f).Width;
            Gfx.Text(g, t, f, Theme.Text, x + 17 * s, y + 1 * s, tw + 4 * s);
            return 17 * s + tw;
        }

        /// <summary>
        /// Example: values 40 to 43 with pad 4 give 36 to 47; that span of 11 is at least 10, so it
        /// is kept. A constant 50 gives 46 to 54, and its span of 8 is widened around mid 50 to 45
        /// to 55. No values gives 0 to 100. The bounds are rounded outward to whole numbers.
        /// </summary>
        private static Tuple<double, double> RangeOf(double?[] a, double pad, double minSpan)
        {
            var v = a.Where(x => x.HasValue).Select(x => x.Value).ToList();
            if (v.Count == 0) return Tuple.Create(0.0, 100.0);
            double lo = v.Min() - pad, hi = v.Max() + pad;
            if (hi - lo < minSpan)
            {
                double mid = (hi + lo) / 2;
                lo = mid - minSpan / 2;
                hi = mid + minSpan / 2;
            }
            return Tuple.Create(Math.Floor(lo), Math.Ceiling(hi));
        }

        private float MetricRow(Graphics g, float x, float y, float w, string label, double?[] data, Func<double, string> fmt, Tuple<double, double> range, string key)
        {
            Gfx.Text(g, label, F(11f, false, true), Theme.Secondary, x, y, w / 2f);
            var last = Last(data);
            // While the chart is hovered, the current value is hidden because Spark writes the
            // hover text at r.Y-21*s, which is the same line.
            if (hoverKey != key)
                Gfx.Text(g, last.HasValue ? fmt(last.Value) : "–", F(12f, true), Theme.Text, x, y - 1 * s, w, 2);
            var rect = new RectangleF(x, y + 20 * s, w, 32 * s);
            Spark(g, rect, new[] { Tuple.Create(data, Theme.ChartDown) }, range.Item1, range.Item2, key, i => TimeLabel(i) + "  ·  " + (data[i].HasValue ? fmt(data[i].Value) : Loc.L("ni podatka")), true);
            // The row is 64*s tall: 20*s for the label, 32*s for the chart and a 12*s gap.
            return 20 * s + rect.Height + 12 * s;
        }

        private static string TimeLabel(int i)
        {
            // Index 287 maps to the current slot and index 0 to the slot 287 earlier, matching
            // Spark's 288 points.
            long abs = History.SlotOf(DateTime.UtcNow) - 287L + i;
            return History.TimeOf(abs).ToString("HH:mm");
        }

        private float TimeAxis(Graphics g, float x, float y, float w)
        {
            Font f = F(9.5f);
            Gfx.Text(g, Loc.L("pred 24 h"), f, Theme.Tertiary, x, y, w / 3f, 0);
            Gfx.Text(g, Loc.L("pred 12 h"), f, Theme.Tertiary, x, y, w, 1);
            Gfx.Text(g, Loc.L("zdaj"), f, Theme.Tertiary, x, y, w, 2);
            return 16 * s;
        }

        private void Spark(Graphics g, RectangleF r, Tuple<double?[], Color>[] series, double lo, double hi, string key, Func<int, string> tip, bool tipInRow = false)
        {
            // n is fixed at 288, so every series must have at least 288 entries.
            int n = 288;
            Func<int, float> tx = i => r.X + i * r.Width / (n - 1);
            // Values are clamped to [lo, hi], and a span of zero is replaced by 1e-9 to avoid
            // dividing by zero. Example: lo 0, hi 100, v 25 and height 32 give r.Bottom-8.
            Func<double, float> ty = v => r.Bottom - (float)((Math.Max(lo, Math.Min(hi, v)) - lo) / Math.Max(1e-9, hi - lo)) * r.Height;
            using (var ax = new Pen(Gfx.A(Theme.Overlay, Theme.IsDark ? 34 : 40), 1f))
                g.DrawLine(ax, r.X, r.Bottom, r.Right, r.Bottom);
            using (var grid = new Pen(Gfx.A(Theme.Overlay, Theme.IsDark ? 14 : 16), 1f) { DashPattern = new float[] { 2f, 3f } })
                g.DrawLine(grid, r.X, r.Y, r.Right, r.Y);
            // The graphics state is restored at the end, so the antialiasing set here does not
            // carry over to later drawing.
            var gs = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool single = series.Length == 1;
            foreach (var ser in series)
            {
                var data = ser.Item1;
                var col = ser.Item2;
                var seg = new List<PointF>();
                // Draws one unbroken run of non-null points. A single point becomes a dot. A
                // gradient fill down to the baseline is added only when just one series is drawn.
                Action flush = () =>
                {
                    if (seg.Count == 0) return;
                    if (seg.Count == 1)
                    {
                        Gfx.FillCircle(g, seg[0].X, seg[0].Y, 1.5f * s, col);
                        seg.Clear();
                        return;
                    }
                    if (single)
                    {
                        using (var path = new GraphicsPath())
                        {
                            path.AddLines(seg.ToArray());
                            path.AddLine(seg[seg.Count - 1], new PointF(seg[seg.Count - 1].X, r.Bottom));
                            path.AddLine(new PointF(seg[seg.Count - 1].X, r.Bottom), new PointF(seg[0].X, r.Bottom));
                            path.CloseFigure();
                            using (var fb = new LinearGradientBrush(new RectangleF(r.X, r.Y - 1, r.Width, r.Height + 2), Gfx.A(col, Theme.IsDark ? 70 : 50), Gfx.A(col, 0), 90f))
                                g.FillPath(fb, path);
                        }
                    }
                    using (var pen = new Pen(col, 2f * s) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                        g.DrawLines(pen, seg.ToArray());
                    seg.Clear();
                };
                // A null value ends the current run, so gaps in the data appear as gaps in the
                // line.
                for (int i = 0; i < n; i++)
                    if (data[i].HasValue)
                        seg.Add(new PointF(tx(i), ty(data[i].Value)));
                    else
                        flush();
                flush();
                // The newest point gets a marker with a card-coloured ring.
                int last = Array.FindLastIndex(data, v => v.HasValue);
                if (last >= 0)
                {
                    Gfx.FillCircle(g, tx(last), ty(data[last].Value), 4f * s, Theme.Card);
                    Gfx.FillCircle(g, tx(last), ty(data[last].Value), 2.6f * s, col);
                }
            }
            var band = new RectangleF(r.X - 4 * s, r.Y - 6 * s, r.Width + 8 * s, r.Height + TabsGap * s);
            // The hot area is larger than the chart. Its action does nothing, so it only drives
            // hover.
            AddHot(band, key, () => { }, null);
            if (hoverKey == key)
            {
                // Maps the mouse x to the nearest sample. Example: r.X 10, width 287 and mouseX
                // 110 give index 100.
                int ix = (int)Math.Round((mouseX - r.X) / r.Width * (n - 1));
                ix = Math.Max(0, Math.Min(n - 1, ix));
                float x = tx(ix);
                using (var cross = new Pen(Gfx.A(Theme.Overlay, 90), 1f))
                    g.DrawLine(cross, x, r.Y - 2 * s, x, r.Bottom);
                foreach (var ser in series)
                    if (ser.Item1[ix].HasValue)
                    {
                        Gfx.FillCircle(g, x, ty(ser.Item1[ix].Value), 4.5f * s, Theme.Card);
                        Gfx.FillCircle(g, x, ty(ser.Item1[ix].Value), 3f * s, ser.Item2);
                    }
                string t = tip(ix);
                if (tipInRow)
                    Gfx.Text(g, t, F(11f, true), Theme.Text, r.X, r.Y - 21 * s, r.Width, 2);
                else
                {
                    Font f = F(10.5f, true);
                    float tw = Gfx.Measure(g, t, f).Width + 16 * s;
                    // The tooltip is centred on the crosshair but kept inside the chart's
                    // horizontal bounds.
                    float bx = Math.Max(r.X, Math.Min(r.Right - tw, x - tw / 2f));
                    var tipRect = new RectangleF(bx, r.Y - 4 * s, tw, 20 * s);
                    Gfx.FillRound(g, tipRect, 6 * s, Theme.IsDark ? Color.FromArgb(245, 52, 56, 68) : Color.FromArgb(245, 255, 255, 255));
                    Gfx.StrokeRound(g, tipRect, 6 * s, Gfx.A(Theme.Overlay, 40), 1f);
                    Gfx.Text(g, t, f, Theme.Text, tipRect.X, tipRect.Y + (tipRect.Height - f.GetHeight(g)) / 2f - 0.5f * s, tipRect.Width, 1);
                }
            }
            g.Restore(gs);
        }
        #endregion Zložljivi okvirčki
    }
}
