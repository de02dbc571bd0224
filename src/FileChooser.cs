/*
 * Shows a modal, themed file picker for a torrent's files and returns the chosen files' Index
 * values, or null if the dialog ends any way other than OK. Every size is multiplied by the scale
 * factor s. Each file becomes a checked row in a CheckedListBox. A shared update action recomputes
 * the footer summary and enables OK whenever the check state changes or the All/None buttons run.
 * The dialog reads the checked rows only after ShowDialog returns OK, before the using block
 * disposes the form.
 */
namespace NASBar
{
    using System.Windows.Forms;
    using System.Drawing;
    using System.Linq;
    using System.Collections.Generic;
    using System;

    public static class FileChooser
    {
        public static List<int> Show(IWin32Window owner, float s, string title, List<TorrentFile> files)
        {
            // Scaling truncates toward zero; with s = 1.5 the 560 × 460 client area becomes 840 ×
            // 690.
            Func<float, int> scale = v => (int)(v * s);
            using (var form = new Form())
            {
                form.Text = Loc.L("Izberi datoteke") + " – " + title;
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.TopMost = true;
                form.ShowInTaskbar = true;
                form.FormBorderStyle = FormBorderStyle.SizableToolWindow;
                form.ClientSize = new Size(scale(560f), scale(460f));
                form.MinimumSize = new Size(scale(380f), scale(260f));
                form.BackColor = Theme.Bg;
                form.ForeColor = Theme.Text;
                form.Font = new Font("Segoe UI", 9.5f);
                // The title bar can only be themed once a window handle exists, so this waits for
                // HandleCreated.
                form.HandleCreated += (o, e) => Theme.TitleBar(form.Handle);

                var header = new Label
                {
                    Dock = DockStyle.Top,
                    Height = scale(40f),
                    Padding = new Padding(scale(12f), scale(8f), scale(12f), 0),
                    ForeColor = Theme.Text,
                    BackColor = Theme.Bg,
                    Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                    AutoEllipsis = true,
                    Text = title
                };

                var listBox = new CheckedListBox
                {
                    Dock = DockStyle.Fill,
                    CheckOnClick = true,
                    BackColor = Theme.Card,
                    ForeColor = Theme.Text,
                    BorderStyle = BorderStyle.None,
                    IntegralHeight = false,
                    HorizontalScrollbar = true
                };
                listBox.AccessibleName = Loc.L("Datoteke v torrentu");

                // The footer is given the form's width before its buttons are added, so the
                // right-anchored OK and Cancel keep their 12-unit right margin (438 + 110 = 548 of
                // 560) when the form is resized.
                var footer = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = scale(50f),
                    Width = form.ClientSize.Width,
                    BackColor = Theme.Footer
                };

                Button allButton = SettingsForm.Btn(Loc.L("Vse"), Theme.Card, Theme.Text);
                allButton.SetBounds(scale(12f), scale(9f), scale(60f), scale(32f));
                Button noneButton = SettingsForm.Btn(Loc.L("Nič"), Theme.Card, Theme.Text);
                noneButton.SetBounds(scale(78f), scale(9f), scale(60f), scale(32f));

                var info = new Label
                {
                    AutoSize = false,
                    ForeColor = Theme.Secondary,
                    BackColor = Theme.Footer,
                    Font = new Font("Segoe UI", 8.5f),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                info.SetBounds(scale(146f), scale(9f), scale(170f), scale(32f));
                // The three fonts made here go with the form.
                Font[] fonts = { form.Font, header.Font, info.Font };
                form.Disposed += (o, e) => { foreach (Font f in fonts) f.Dispose(); };

                Button ok = SettingsForm.Btn(Loc.L("Prenesi"), Theme.Accent, Color.White);
                ok.SetBounds(scale(320f), scale(9f), scale(110f), scale(32f));
                Button cancel = SettingsForm.Btn(Loc.L("Prekliči"), Theme.Card, Theme.Text);
                cancel.SetBounds(scale(438f), scale(9f), scale(110f), scale(32f));
                ok.Anchor = cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;

                footer.Controls.AddRange(new Control[] { allButton, noneButton, info, ok, cancel });
                // Docking is laid out from the last-added control backwards, so the footer and
                // header claim their edges first and the list, added first, fills what remains.
                form.Controls.Add(listBox);
                form.Controls.Add(header);
                form.Controls.Add(footer);

                foreach (TorrentFile file in files)
                {
                    // Every row starts checked, so accepting straight away selects all files.
                    listBox.Items.Add(new Row { File = file }, true);
                }

                // The footer reads "checked / total", followed by the summed size of the checked
                // files when at least one is checked; OK is enabled only while something is
                // checked.
                Action update = () =>
                {
                    List<Row> chosen = listBox.CheckedItems.Cast<Row>().ToList();
                    info.Text = chosen.Count + " / " + files.Count + (chosen.Count > 0 ? "  ·  " + Fmt.Bytes(chosen.Sum(r => r.File.Size)) : string.Empty);
                    ok.Enabled = chosen.Count > 0;
                };

                // ItemCheck fires before the state changes, so refresh afterwards
                listBox.ItemCheck += (o, e) => form.BeginInvoke(update);

                // Each SetItemChecked raises ItemCheck and queues a deferred update; the direct
                // update call refreshes the summary at once.
                allButton.Click += (o, e) =>
                {
                    for (int i = 0; i < listBox.Items.Count; i++)
                    {
                        listBox.SetItemChecked(i, true);
                    }

                    update();
                };

                noneButton.Click += (o, e) =>
                {
                    for (int i = 0; i < listBox.Items.Count; i++)
                    {
                        listBox.SetItemChecked(i, false);
                    }

                    update();
                };

                ok.Click += (o, e) =>
                {
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                };

                cancel.Click += (o, e) =>
                {
                    form.DialogResult = DialogResult.Cancel;
                    form.Close();
                };

                form.AcceptButton = ok;
                form.CancelButton = cancel;
                update();

                // With an owner the dialog is modal to that window; without one it centres on the
                // screen.
                DialogResult result = owner != null ? form.ShowDialog(owner) : form.ShowDialog();
                if (result != DialogResult.OK) return null;

                // This returns each file's own Index, not its row position, in list order.
                return listBox.CheckedItems.Cast<Row>().Select(r => r.File.Index).ToList();
            }
        }

        /// <summary>
        /// A list row wrapping one file; the CheckedListBox shows its ToString text.
        /// </summary>
        private class Row
        {
            public TorrentFile File;

            /// <summary>
            /// The size suffix appears only for positive sizes, so zero-size entries show just the
            /// name.
            /// </summary>
            public override string ToString() => this.File.Name + (this.File.Size > 0.0 ? "   ·   " + Fmt.Bytes(this.File.Size) : string.Empty);
        }
    }
}
