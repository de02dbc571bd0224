using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NASBar
{
    /// <summary>Okno z nastavitvami ter gradniki, ki jih uporabljata tudi čarovnik in izbira datotek.</summary>
    public class SettingsForm : Form
    {
        // ---- skupni gradniki -------------------------------------------

        /// <summary>Raven gumb v barvah teme; velikost, sidro in klik nastavi klicatelj.</summary>
        public static Button Btn(string text, Color back, Color fore)
        {
            var b = new Button { Text = text, BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, UseVisualStyleBackColor = false };
            b.FlatAppearance.BorderSize = 0;
            return b;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        const int EM_SETCUEBANNER = 0x1501;
        static readonly bool NoCue = Type.GetType("Mono.Runtime") != null;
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
                if (first) t.HandleCreated += (o, e) => Cue(t, h[0]);
                if (t.IsHandleCreated) Cue(t, h[0]);
                return;
            }
            var cue = t.Controls["cue"] as Label;
            if (cue == null)
            {
                cue = new Label { Name = "cue", AutoSize = false, Cursor = Cursors.IBeam, Location = new Point(2, 1), ForeColor = Theme.Tertiary };
                cue.Click += (o, e) => t.Focus();
                Action show = () =>
                {
                    cue.BackColor = t.BackColor; cue.Font = t.Font;
                    cue.Size = new Size(Math.Max(0, t.ClientSize.Width - 4), Math.Max(0, t.ClientSize.Height - 2));
                    cue.Visible = t.TextLength == 0 && !t.Focused && cue.Text.Length > 0;
                };
                t.TextChanged += (o, e) => show(); t.Enter += (o, e) => show(); t.Leave += (o, e) => show(); t.Resize += (o, e) => show();
                cue.Tag = show;
                t.Controls.Add(cue);
            }
            cue.Text = h[0];
            ((Action)cue.Tag)();
        }

        static void Cue(TextBox t, string hint)
        {
            try { SendMessage(t.Handle, EM_SETCUEBANNER, (IntPtr)1, hint); } catch { }
        }

        /// <summary>Izbira entitet Home Assistanta z iskanjem; vrne izbrane entity_id ali null ob preklicu.</summary>
        public static List<string> PickEntities(IWin32Window owner, float scale, List<HAEntity> all, List<string> chosen)
        {
            Func<float, int> S = v => (int)(v * scale);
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

                var items = (all ?? new List<HAEntity>()).OrderBy(e => e.Id).ToList();
                bool filling = false;
                Action fill = () =>
                {
                    filling = true;
                    string q = search.Text.Trim();
                    list.BeginUpdate(); list.Items.Clear();
                    foreach (var e in items.Where(e => q.Length == 0 || e.Id.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                      (e.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0))
                        list.Items.Add(new Row { E = e }, picked.Contains(e.Id));
                    if (list.Items.Count == 0) list.Items.Add(Loc.L("(prazno)"));
                    list.EndUpdate();
                    filling = false;
                };
                list.ItemCheck += (o, e) =>
                {
                    if (filling) return;
                    if (!(list.Items[e.Index] is Row r)) { e.NewValue = CheckState.Unchecked; return; }
                    if (e.NewValue == CheckState.Checked) picked.Add(r.E.Id); else picked.Remove(r.E.Id);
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
            public HAEntity E;
            public override string ToString() => (string.IsNullOrEmpty(E.Name) || E.Name == E.Id ? E.Id : E.Name + "   ·   " + E.Id);
        }
    }
}
