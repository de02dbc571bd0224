/*
 * Runs the QNAP and UGREEN servers through one shared check, StatusAndReboot. It tries a wrong and
 * a right password, then calls Backend's utilisation, info, storage, update and power, and signs
 * in with a fresh monitor after the reboot. The QNAP test takes the monitor that check returns and
 * drives its Torrents through add, pause, list and delete. The generic kind has no login, so its
 * test only opens and closes a TCP port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using NASBar;
using Xunit;

// QNAP (with its Download Station), UGREEN and the generic kind through NasMonitor (the wizard's TestLogin, then
// its Backend and Torrents) against the stand-ins of stubs/StandIns (Qnap.cs, QnapDownloadStation.cs, Ugreen.cs).
public class QnapUgreenTests
{
    /// <summary>
    /// Builds a new Settings and monitor on each call; the reboot check uses this to sign in
    /// afresh.
    /// </summary>
    static NasMonitor Monitor(string kind, int port, string pass) =>
        new NasMonitor(new Settings { Kind = kind, LocalHost = "127.0.0.1", Port = port, Https = false, User = "admin", Password = pass });

    /// <summary>
    /// The file's 123456 bytes are what the storage check expects as the volume's used size.
    /// </summary>
    static string Data() { string d = StandIn.TempDir(); File.WriteAllBytes(Path.Combine(d, "film.mkv"), new byte[123456]); return d; }

    // A wrong password is refused, the right one signs in; then the models fill from the stand-in, the update is
    // noticed, and a reboot starts the box's uptime again.
    static async Task<NasMonitor> StatusAndReboot(int port, string kind, string os, string refused)
    {
        // The refusal text is passed in because each vendor's message has its own wording.
        Assert.Equal(refused, await Monitor(kind, port, "narobe").TestLogin(""));
        var m = Monitor(kind, port, "geslo");
        // The success text names the vendor after the fixed prefix, for example the text for
        // NasKinds.Qnap.
        Assert.StartsWith(Loc.L("Prijava uspešna ✓ ") + NasKinds.Vendor(kind) + " ", await m.TestLogin(""));
        var b = m.Backend;
        var u = await b.Utilization();
        Assert.InRange(u.Cpu, 0, 100); Assert.InRange(u.Memory, 1, 100);
        var info = await b.Info();
        Assert.Equal(Environment.MachineName, info.Hostname);
        Assert.True(info.Uptime > 0);
        var st = await b.Storage();
        Assert.Equal(123456, st.Volumes.Single().Used);
        Assert.NotEmpty(st.Disks);
        // os is the system name the update string starts with; the server started with
        // update=9.9.9 gives "QTS 9.9.9" for QNAP.
        Assert.Equal(os + " 9.9.9", await b.UpdateAvailable());
        await b.Power("reboot");
        var again = Monitor(kind, port, "geslo");
        await again.TestLogin("");
        // GetValueOrDefault reads a missing uptime as 0.
        Assert.True((await again.Backend.Info()).Uptime.GetValueOrDefault() < info.Uptime);
        // A test right after that reply still signs in with what was typed.
        again.Settings.Password = "narobe";
        Assert.Equal(refused, await again.TestLogin(""));
        return m;
    }

    [Fact]
    public async Task QnapStatusRebootAndDownloads()
    {
        string data = Data();
        using (var qts = StandIn.Start("qnap", "admin", "geslo", "data=" + data, "update=9.9.9"))
        {
            var dl = (await StatusAndReboot(qts.Port, NasKinds.Qnap, "QTS",
                Loc.L("Prijava v QTS ni uspela – preveri uporabnika in geslo (nov račun se mora enkrat prijaviti v spletni vmesnik).")))
                .Torrents;
            await dl.AddUrl("magnet:?xt=urn:btih:" + new string('a', 40) + "&dn=Film", "");
            byte[] torrent = Encoding.ASCII.GetBytes("d4:infod6:lengthi5e4:name5:a.txt12:piece lengthi16384e6:pieces20:" + new string('x', 20) + "ee");
            // ParseTorrent gives the info hash, which is then used to pause and later delete the
            // uploaded task.
            TorrentClients.ParseTorrent(torrent, out string hash, out _, out _);
            await dl.AddTorrent(torrent, "a.torrent", "Download", null);
            await dl.SetPaused(new[] { hash }, true);
            var list = (await dl.GetDownloads()).Tasks;
            // The magnet's dn gives the title Film, and the torrent's name field gives a.txt, in
            // the order they were added.
            Assert.Equal(new[] { "Film", "a.txt" }, list.Select(t => t.Title));
            // The magnet stays waiting, while the torrent is paused by SetPaused with its hash.
            Assert.Equal(new[] { "waiting", "paused" }, list.Select(t => t.Status));
            await dl.Delete(new[] { hash });
            // Deleting by hash removes only the torrent task and leaves the magnet.
            Assert.Equal("Film", (await dl.GetDownloads()).Tasks.Single().Title);
        }
        // The temp data folder is removed once the server has been disposed.
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task UgreenStatusAndReboot()
    {
        string data = Data();
        using (var ug = StandIn.Start("ugreen", "admin", "geslo", "data=" + data, "update=9.9.9"))
            await StatusAndReboot(ug.Port, NasKinds.Ugreen, "UGOS",
                Loc.L("Prijava v UGOS ni uspela – preveri uporabnika in geslo (brez posebnih znakov, kot je §)."));
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task GenericIsReachableOnlyWhileItsPortAnswers()
    {
        // Port 0 lets the OS choose a free port; LocalEndpoint reports that number after Start.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        try { Assert.Equal(Loc.L("NAS je dosegljiv ✓ (splošni način – brez prijave)"), await Monitor(NasKinds.Generic, port, "").TestLogin("")); }
        finally { l.Stop(); }
        // After Stop nothing listens on that port, so the same check now reports the NAS as
        // unreachable.
        Assert.Equal(Loc.L("NAS ni dosegljiv – preveri naslov in vrata."), await Monitor(NasKinds.Generic, port, "").TestLogin(""));
    }
}
