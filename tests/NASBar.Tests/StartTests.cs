/*
 * Tests that build a Tray from in-memory Settings in demo mode, drive it by pumping the WinForms
 * message loop until a condition holds, and then check what its monitor reports. One calls the
 * monitor's private Send by reflection and expects the tray to remember the page of that
 * notification, then checks that a timer tick fills State.Info. The other passes a torrent path to
 * Start after a 15-day-old first run and expects no notification and no error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using NASBar;
using Xunit;

public class StartTests
{
    /// <summary>
    /// Returns when done() holds or after 60 s, without failing on its own; the asserts that follow
    /// decide. DoEvents lets the tray's timer ticks and posted work run on this thread.
    /// </summary>
    static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(60);   // the demo's first refresh alone takes ~10 s here
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
    }

    [Fact]
    public void TrayShowsNotificationsWithTheirPageAndTheTimerRefreshes()
    {
        var s = new Settings { Demo = true, IntroSeen = true, WizardDone = true, Notifications = true };
        var tray = new Tray(s);
        try
        {
            // Send is non-public, so it is reached by name: renaming it or changing its three
            // string parameters fails only at run time.
            typeof(NasMonitor).GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(tray.Monitor, new object[] { "Prenos končan", "ubuntu.iso", "downloads" });
            Pump(() => tray.BalloonPage != null);
            Assert.Equal("downloads", tray.BalloonPage);

            Assert.Null(tray.Monitor.State.Info);
            // State.Info is null until a refresh runs, so a 50 ms interval makes the first tick
            // come quickly and proves the timer drives the refresh.
            tray.Timer.Interval = 50;
            tray.Timer.Start();
            Pump(() => tray.Monitor.State.Info != null);
            Assert.NotNull(tray.Monitor.State.Info);
        }
        finally { tray.Timer.Stop(); tray.Icon.Visible = false; tray.Popup.Dispose(); }
    }

    // Demo mode is never blocked, but after the trial a .torrent on the command line still waits behind the licence.
    [Fact]
    public void DemoAfterTheTrialAddsNoCommandLineTorrent()
    {
        string torrent = Path.Combine(StandIn.TempDir(), "a.torrent");
        File.WriteAllText(torrent, "d4:infod4:name1:aee");
        // FirstRun 15 days back, written invariant as yyyy-MM-dd, puts the run past the trial.
        var s = new Settings { Demo = true, IntroSeen = true, WizardDone = true, FirstRun = DateTime.Today.AddDays(-15).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) };
        var tray = new Tray(s);
        var notes = new List<string>();
        tray.Monitor.Notify += (title, body, page) => notes.Add(title);
        try
        {
            tray.Start(new[] { torrent });
            Pump(() => tray.Monitor.State.Info != null);
            // Pumping 3 s more after the info arrives gives a late add or notice time to appear,
            // so the empty check below means something.
            var until = DateTime.UtcNow.AddSeconds(3);
            Pump(() => DateTime.UtcNow > until);
            Assert.Equal("DS923+", tray.Monitor.State.Info.Model);
            Assert.Empty(notes);
            Assert.Null(tray.Monitor.State.Error);
        }
        finally { tray.Timer.Stop(); tray.Icon.Visible = false; tray.Popup.Dispose(); }
    }
}
