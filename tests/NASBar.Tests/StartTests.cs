using System;
using System.Reflection;
using System.Windows.Forms;
using NASBar;
using Xunit;

public class StartTests
{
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
            typeof(NasMonitor).GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(tray.Monitor, new object[] { "Prenos končan", "ubuntu.iso", "downloads" });
            Pump(() => tray.BalloonPage != null);
            Assert.Equal("downloads", tray.BalloonPage);

            Assert.Null(tray.Monitor.State.Info);
            tray.Timer.Interval = 50;
            tray.Timer.Start();
            Pump(() => tray.Monitor.State.Info != null);
            Assert.NotNull(tray.Monitor.State.Info);
        }
        finally { tray.Timer.Stop(); tray.Icon.Visible = false; tray.Popup.Dispose(); }
    }
}
