/*
 * Drives PopupForm in demo mode through reflection. Each test builds a demo monitor from a removed
 * settings file, then paints the form into a bitmap so that its private hots list holds the
 * clickable areas of that paint. It then calls the form's protected mouse and key handlers
 * directly. Click relies on Paint, because an area's rectangle is only known after a draw. The
 * drop test calls the static DroppedItems and OtherFiles helpers with no form at all.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NASBar;
using Xunit;

// The main window (PopupForm*.cs) as the start creates it, in demo mode: painted into a bitmap it lays out each
// page's clickable areas, and clicks, keys and the wheel reach the pages and the monitor.
public class PopupFormTests
{
    /// <summary>
    /// Covers private and protected members, instance and static, so one flag reaches hots,
    /// maxScroll, scrollY, the handlers and the static drop helpers.
    /// </summary>
    const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    /// <summary>
    /// A null target is passed for static methods. If the name is not found, GetMethod returns null
    /// and the call throws.
    /// </summary>
    static object Call(object o, string name, params object[] a) => typeof(PopupForm).GetMethod(name, Any).Invoke(o, a);
    static T Field<T>(PopupForm f, string name) => (T)typeof(PopupForm).GetField(name, Any).GetValue(f);

    static PopupForm Demo(out NasMonitor monitor)
    {
        // Removes the settings file earlier tests left behind before Load reads it.
        File.Delete(Path.Combine(Settings.Dir, "settings.json"));
        var settings = Settings.Load();
        settings.Demo = true; settings.IntroSeen = true; settings.WizardDone = true;
        settings.LocalHost = "127.0.0.1"; settings.User = "demo"; settings.Password = "demo";
        monitor = new NasMonitor(settings);
        // Wait blocks until the first refresh is done, so the form is built with demo data already
        // in the monitor.
        monitor.Refresh(true).Wait();
        return new PopupForm(monitor);
    }

    // Izris v sliko; vrne ključe in pravokotnike klikljivih področij tega izrisa.
    static (string Key, RectangleF R)[] Paint(PopupForm f)
    {
        // The bitmap is only a paint target and is thrown away; what matters is the hots list of
        // that paint.
        using (var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
            f.DrawToBitmap(bmp, new Rectangle(Point.Empty, bmp.Size));
        return Field<IList>(f, "hots").Cast<object>()
            .Select(h => ((string)h.GetType().GetField("Key").GetValue(h), (RectangleF)h.GetType().GetField("R").GetValue(h))).ToArray();
    }

    static void Click(PopupForm f, string key)
    {
        // Clicks the centre of the first area with that key; First throws when the current page
        // has no such area.
        var r = Paint(f).First(h => h.Key == key).R;
        Call(f, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, (int)(r.X + r.Width / 2), (int)(r.Y + r.Height / 2), 0));
    }

    /// <summary>
    /// Sends an empty Message; the bool returned tells whether the form used the key.
    /// </summary>
    static bool Key(PopupForm f, Keys k) => (bool)Call(f, "ProcessCmdKey", new Message(), k);

    [Fact]
    public void EachPageLaysOutItsActionsAndClicksReachTheMonitor()
    {
        using (var f = Demo(out var monitor))
        {
            // One row per page in PopupForm.Pages order. Each row lists areas that page must show,
            // in addition to the tabs and the header button checked on every page.
            var expected = new[] { new[] { "dsm", "cardhead:docker", "cardhead:history" }, new[] { "addBtn", "chartBtn", "p:d1" },
                                   new[] { "bkOpen", "cardhead:hyper" }, new[] { "netSpeed", "cardhead:router" }, new[] { "haOpen", "cardhead:entities" } };
            for (int i = 0; i < PopupForm.Pages.Length; i++)
            {
                f.SelectPage(i);
                var keys = Paint(f).Select(h => h.Key).ToList();
                Assert.All(expected[i].Concat(new[] { "tab0", "tab4", "hdrSettings" }), k => Assert.Contains(k, keys));
            }
            Click(f, "tab1");
            Assert.Equal("downloads", monitor.Settings.Page);
            var before = Log.Lines.ToArray();   // the log is shared with the tests before this one
            // Only log lines added after the click count, since the pause may finish after the
            // click returns.
            Func<bool> paused = () => Log.Lines.ToArray().Except(before).Any(l => l.Contains(Loc.L("Pavza: ")));
            Click(f, "p:d1");
            var end = DateTime.UtcNow.AddSeconds(10);
            // Pumps the message loop while waiting, for at most 10 seconds.
            while (!paused() && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(20); }
            Assert.True(paused());
        }
    }

    [Fact]
    public void KeysSwitchTabsAndFocusAndTheWheelStopsAtTheEnd()
    {
        using (var f = Demo(out var monitor))
        {
            // Paints first so that the areas are laid out before any key is sent.
            Paint(f);
            // Ctrl+4 selects the network page directly and returns true because the key was
            // handled; the Tab combinations then step between pages from there.
            Assert.True(Key(f, Keys.Control | Keys.D4));
            Assert.Equal("network", monitor.Settings.Page);
            Key(f, Keys.Control | Keys.Shift | Keys.Tab);
            Assert.Equal("backups", monitor.Settings.Page);
            Key(f, Keys.Control | Keys.Tab); Key(f, Keys.Control | Keys.Tab);
            Assert.Equal("home", monitor.Settings.Page);

            // Counts OpenSettingsRequested, so the assert shows that Enter on the focused button
            // raises it exactly once.
            int opened = 0;
            f.OpenSettingsRequested += () => opened++;
            Paint(f);
            Key(f, Keys.Tab);                                   // prvi gumb: nastavitve v glavi
            Assert.True(Key(f, Keys.Enter));
            Assert.Equal(1, opened);

            Paint(f);
            // A delta far larger than the content pins scrollY at maxScroll, and the opposite
            // delta pins it back at 0, so neither end overshoots.
            Call(f, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 100, 300, -100000));
            // A maxScroll above 0 shows the page is taller than the window, so the clamp is really
            // exercised.
            float max = Field<float>(f, "maxScroll");
            Assert.True(max > 0);
            Assert.Equal(max, Field<float>(f, "scrollY"));
            Call(f, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 100, 300, 100000));
            Assert.Equal(0f, Field<float>(f, "scrollY"));
        }
    }

    [Fact]
    public void DropSplitsTorrentsLinksAndFilesToUpload()
    {
        // A fixed folder under temp; CreateDirectory does nothing if the folder already exists.
        string dir = Path.Combine(Path.GetTempPath(), "popupdrop"); Directory.CreateDirectory(dir);
        string torrent = Path.Combine(dir, "a.torrent"), doc = Path.Combine(dir, "b.txt");
        File.WriteAllText(torrent, "x"); File.WriteAllText(doc, "y");
        var d = new DataObject();
        // The drop holds a torrent, another file and a path that does not exist; the missing path
        // shows up in neither result.
        d.SetData(DataFormats.FileDrop, new[] { torrent, doc, Path.Combine(dir, "missing.bin") });
        // Of these four lines, only the magnet and the https link are kept; the plain text and the
        // link containing a space are dropped.
        d.SetData(DataFormats.UnicodeText, "magnet:?xt=urn:btih:abc\r\nhttps://example.test/x.torrent\r\nnot a link\r\nhttp://a b");
        // Item1 holds the torrent files and Item2 the links.
        var items = (Tuple<string[], string[]>)Call(null, "DroppedItems", (IDataObject)d);
        Assert.Equal(new[] { torrent }, items.Item1);
        Assert.Equal(new[] { "magnet:?xt=urn:btih:abc", "https://example.test/x.torrent" }, items.Item2);
        // Existing files that are not torrents come back from OtherFiles, which the test name
        // calls files to upload.
        Assert.Equal(new[] { doc }, (string[])Call(null, "OtherFiles", (IDataObject)d));
    }
}
