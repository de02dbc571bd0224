using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using NASBar;
using Xunit;

// QNAP (with its Download Station), UGREEN and the generic kind, each through the object the program makes
// from its settings, against the stand-ins of stubs/StandIns (Qnap.cs, QnapDownloadStation.cs, Ugreen.cs).
public class QnapUgreenTests
{
    static Settings Nas(string kind, int port) =>
        new Settings { Kind = kind, LocalHost = "127.0.0.1", Port = port, Https = false, User = "admin", DlKind = TorrentClients.Auto };

    // As NasMonitor does: NasKinds.Create, then Configure with the reachable base.
    static INasBackend Backend(Settings s) { var b = NasKinds.Create(s.Kind); b.Configure(s.LocalBase, s); return b; }

    // Wrong password: an auth error; right one: Test, the models filled from the stand-in, the update notice,
    // and a reboot that starts the box's uptime again.
    static async Task StatusAndReboot(Settings s, string vendor, string os, string data)
    {
        s.Password = "narobe";
        Assert.True((await Assert.ThrowsAsync<NasError>(() => Backend(s).Test())).IsAuth);
        s.Password = "geslo";
        var b = Backend(s);
        Assert.Contains(vendor + " ", await b.Test());
        var u = await b.Utilization();
        Assert.InRange(u.Cpu, 0, 100); Assert.InRange(u.Memory, 1, 100);
        var info = await b.Info();
        Assert.Equal(Environment.MachineName, info.Hostname);
        Assert.True(info.Uptime > 0);
        var st = await b.Storage();
        Assert.Equal(123456, st.Volumes.Single().Used);
        Assert.NotEmpty(st.Disks);
        Assert.Equal(os + " 9.9.9", await b.UpdateAvailable());
        await b.Power("reboot");
        Assert.True((await Backend(s).Info()).Uptime.GetValueOrDefault() < info.Uptime);
        Directory.Delete(data, true);
    }

    static string Data() { string d = StandIn.TempDir(); File.WriteAllBytes(Path.Combine(d, "film.mkv"), new byte[123456]); return d; }

    [Fact]
    public async Task QnapStatusRebootAndDownloads()
    {
        string data = Data();
        using (var qts = StandIn.Start("qnap", "admin", "geslo", "data=" + data, "update=9.9.9"))
        {
            var s = Nas(NasKinds.Qnap, qts.Port);
            s.Password = "geslo";
            var dl = TorrentClients.Create(s);
            Assert.Equal("Download Station ✓", await dl.Test());
            await dl.AddUrl("magnet:?xt=urn:btih:" + new string('a', 40) + "&dn=Film", "");
            byte[] torrent = Encoding.ASCII.GetBytes("d4:infod6:lengthi5e4:name5:a.txt12:piece lengthi16384e6:pieces20:" + new string('x', 20) + "ee");
            TorrentClients.ParseTorrent(torrent, out string hash, out _, out _);
            await dl.AddTorrent(torrent, "a.torrent", "Download", null);
            await dl.SetPaused(new[] { hash }, true);
            var list = (await dl.GetDownloads()).Tasks;
            Assert.Equal(new[] { "Film", "a.txt" }, list.Select(t => t.Title));
            Assert.Equal(new[] { "waiting", "paused" }, list.Select(t => t.Status));
            await dl.Delete(new[] { hash });
            Assert.Equal("Film", (await dl.GetDownloads()).Tasks.Single().Title);
            await StatusAndReboot(s, "QNAP", "QTS", data);
        }
    }

    [Fact]
    public async Task UgreenStatusAndReboot()
    {
        string data = Data();
        using (var ug = StandIn.Start("ugreen", "admin", "geslo", "data=" + data, "update=9.9.9"))
            await StatusAndReboot(Nas(NasKinds.Ugreen, ug.Port), "UGREEN", "UGOS", data);
    }

    [Fact]
    public async Task GenericIsReachableOnlyWhileItsPortAnswers()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var s = Nas(NasKinds.Generic, ((IPEndPoint)l.LocalEndpoint).Port);
        try { Assert.Equal(Loc.L("NAS je dosegljiv ✓ (splošni način – brez prijave)"), await new NasMonitor(s).TestConnection()); }
        finally { l.Stop(); }
        Assert.Equal(Loc.L("NAS ni dosegljiv – preveri naslov in vrata."), await new NasMonitor(s).TestConnection());
    }
}
