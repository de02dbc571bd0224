using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using NASBar;
using Xunit;

// NasMonitor, the program's engine, against the DSM stand-in (stubs/StandIns/Dsm.cs).
public class NasMonitorTests
{
    static Settings Nas(StandIn dsm) => new Settings
    {
        LocalHost = "127.0.0.1", Port = dsm.Port, Https = false, User = "admin", Password = "geslo",
        Network = new List<NetDevice>(), RouterKind = "none", Services = new List<ServiceItem>(), ActiveProfile = Guid.NewGuid().ToString("N").Substring(0, 8)
    };

    static StandIn Dsm(params string[] args) => StandIn.Start("dsm", new[] { "user=admin", "pass=geslo" }.Concat(args).ToArray());

    // Refreshes until the condition holds (an action's own refresh may still be running).
    static async Task Until(NasMonitor m, Func<bool> ok)
    {
        for (int i = 0; i < 50 && !ok(); i++) { await Task.Delay(100); await m.Refresh(false); }
        Assert.True(ok());
    }

    [Fact]
    public async Task OneRefreshFillsStateAndHistory()
    {
        using (var dsm = Dsm("model=DS920+"))
        {
            var m = new NasMonitor(Nas(dsm));
            await m.Refresh(true);
            Assert.Equal(AppState.Conn.Online, m.State.Connection);
            Assert.Equal("DS920+", m.State.Info.Model);
            Assert.InRange(m.State.Util.Cpu, 0, 100);
            Assert.True(m.State.Storage.Volumes.Single().Total > 0);
            Assert.NotNull(m.State.Downloads);
            Assert.True(m.State.BackupsLoaded);
            Assert.NotNull(m.State.Rss);
            Assert.Equal(1, m.History.Points(History.M.Cpu));
            Assert.Equal(1, m.History.Points(History.M.Ram));
            // No device token (""): the next refresh keeps the session.
            await m.Refresh(true);
            Assert.Equal(1, dsm.Seen("login admin", 2));
        }
    }

    // A filling volume, a full one and a hot disk each notify once; quiet hours hold back only the non-urgent one;
    // a NAS that stops answering is announced.
    [Fact]
    public async Task StorageAndOfflineNotices()
    {
        string data = StandIn.TempDir();
        using (var dsm = Dsm("data=" + data, "disk=sata1:WD Red:38"))
        {
            var s = Nas(dsm);
            s.QuietHours = true; s.QuietFrom = DateTime.Now.Hour; s.QuietTo = (DateTime.Now.Hour + 2) % 24;
            var m = new NasMonitor(s);
            var notes = new List<string>();
            m.Notify += (title, body, page) => notes.Add(title);
            await m.Refresh(true);
            double total = m.State.Storage.Volumes[0].Total;
            using (var f = File.Create(Path.Combine(data, "home", "big.bin"))) f.SetLength((long)(total * 0.91));
            await m.Refresh(true);
            Assert.Empty(notes);   // "Prostor se polni" is held in quiet hours
            using (var f = File.OpenWrite(Path.Combine(data, "home", "big.bin"))) f.SetLength((long)(total * 0.96));
            await m.Refresh(true);
            m.State.Storage.Disks[0].Temp = 60;   // the stand-in's disk is at 38 °C
            await m.Refresh(false);
            await m.Refresh(false);
            Assert.Equal(2, notes.Count);
            Assert.StartsWith(Loc.L("Skoraj ni več prostora"), notes[0]);
            Assert.Equal(Loc.L("Disk se pregreva"), notes[1]);
            File.Delete(Path.Combine(data, "home", "big.bin"));

            s.QuietHours = false;
            dsm.Dispose();
            await m.Refresh(false);
            Assert.Equal(AppState.Conn.Offline, m.State.Connection);
            Assert.Equal(new[] { m.NasName + Loc.L(" ni dosegljiv") }, notes.Skip(2));
        }
    }

    // An http task on the stand-in waits in its queue, then really downloads: the finish is announced once.
    [Fact]
    public async Task AFinishedDownloadNotifiesOnce()
    {
        using (var dsm = Dsm("queue=4"))
        {
            var m = new NasMonitor(Nas(dsm));
            var notes = new List<string>();
            m.Notify += (title, body, page) => notes.Add(title + "|" + page);
            await m.Refresh(true);
            await m.AddLink(dsm.Url + "/webapi/query.cgi?api=SYNO.API.Info&version=1&method=query");
            await Until(m, () => m.State.Downloads.Tasks.Count == 1);
            Assert.Equal("waiting", m.State.Downloads.Tasks[0].Status);
            // A refresh asked for while another runs returns at once: wait for the notice the running one sends.
            await Until(m, () => m.State.Downloads.Tasks.Single().Status == "finished" && notes.Count > 1);
            await m.Refresh(false);
            Assert.Equal(new[] { Loc.L("Torrent dodan na NAS"), Loc.L("Prenos končan ✓") }.Select(t => t + "|downloads"), notes);
        }
    }

    // A backup run that ends failed (fail= on the stand-in) is announced once, while it stays failed.
    [Fact]
    public async Task AFailedBackupNotifiesOnce()
    {
        using (var dsm = Dsm("hyper=Nightly", "fail=Nightly", "runtime=1"))
        {
            var m = new NasMonitor(Nas(dsm));
            var notes = new List<string>();
            m.Notify += (title, body, page) => notes.Add(title + "|" + page);
            await m.Refresh(true);
            Assert.Equal("none", m.State.Backups.Single().Result);
            await m.RunBackup(m.State.Backups.Single());   // refreshes 1.5 s later, when the run has ended
            await m.Refresh(true);
            Assert.Equal("failed", m.State.Backups.Single().Result);
            Assert.Equal(new[] { Loc.L("Varnostna kopija ni uspela") + "|backups" }, notes);
        }
    }

    // The switch comes while a refresh still waits for the old NAS (DSM measures the CPU for 200 ms, this TrueNAS
    // answers system.info a second late): nothing of that refresh reaches the new profile's state.
    [Fact]
    public async Task SwitchingProfilesResetsState()
    {
        using (var dsm = Dsm())
        using (var tn = StandIn.Start("truenas", "key=k1", "slow=system.info"))
        {
            var truenas = Nas(tn);
            truenas.Kind = NasKinds.TrueNas; truenas.ApiKey = "k1";
            foreach (var s in new[] { Nas(dsm), truenas })
            {
                s.StoreActive();
                s.Profiles.Add(new NasProfile { Id = "drugi", LocalHost = "127.0.0.1", Port = StandIn.FreePort(), Https = false });
                var m = new NasMonitor(s);
                await m.Refresh(true);
                Assert.NotNull(m.State.Info);
                var old = m.Refresh(true);
                await Task.Delay(100);
                m.SwitchProfile("drugi");
                await old;
                Assert.Equal("drugi", s.ActiveProfile);
                Assert.Equal((null, null, null, null), (m.State.Info, m.State.Storage, m.State.Downloads, m.State.Error));
                Assert.Equal(0, m.History.Points(History.M.Cpu));
            }
        }
    }

    // The actions of the downloads page and the power menu reach the NAS.
    [Fact]
    public async Task ActionsReachTheNas()
    {
        using (var dsm = Dsm())
        {
            var m = new NasMonitor(Nas(dsm));
            await m.Refresh(true);
            await m.AddLink("magnet:?xt=urn:btih:" + new string('a', 40) + "&dn=Film");
            string torrent = Path.Combine(StandIn.TempDir(), "a.torrent");
            File.WriteAllBytes(torrent, Encoding.ASCII.GetBytes("d4:infod6:lengthi5e4:name5:a.txt12:piece lengthi16384e6:pieces20:" + new string('x', 20) + "ee"));
            await m.AddTorrentFiles(new[] { torrent });
            Assert.Contains(Loc.L("Torrent dodan na NAS ✓ "), m.State.Notice);
            await Until(m, () => m.State.Downloads.Tasks.Count == 2);
            Assert.Equal(new[] { "Film", "a.txt" }, m.State.Downloads.Tasks.Select(t => t.Title).OrderBy(t => t, StringComparer.Ordinal));
            await m.DeleteTask(m.State.Downloads.Tasks.First(t => t.Title == "Film"));
            await Until(m, () => m.State.Downloads.Tasks.Count == 1);
            await m.NasPower("reboot");
            Assert.Null(m.State.Error);
            Assert.Equal(1, dsm.Seen("reboot"));
        }
    }

    // With a download client of its own, a NAS that answers is enough for a link, NAS credentials or not (nothing
    // listens for Transmission here, so the client's own failure is announced).
    [Fact]
    public async Task ALinkGoesToTheDownloadClientWithoutNasCredentials()
    {
        using (var dsm = Dsm())
        {
            var s = Nas(dsm);
            s.User = ""; s.DlKind = TorrentClients.Transmission; s.DlUrl = "127.0.0.1:" + StandIn.FreePort();
            var m = new NasMonitor(s);
            var notes = new List<string>();
            m.Notify += (title, body, page) => notes.Add(title);
            await m.AddLink("magnet:?xt=urn:btih:" + new string('a', 40));
            Assert.Equal(new[] { Loc.L("Torrenta ni bilo mogoče dodati") }, notes);
        }
    }

    [Fact]
    public async Task DemoModeFillsStateWithoutANas()
    {
        var m = new NasMonitor(new Settings { Demo = true, Network = new List<NetDevice>(), ActiveProfile = Guid.NewGuid().ToString("N").Substring(0, 8) });
        await m.Refresh(false);
        Assert.Equal(AppState.Conn.Online, m.State.Connection);
        Assert.Equal("DS923+", m.State.Info.Model);
        Assert.Equal(4, m.State.Downloads.Tasks.Count);
        Assert.True(m.History.Points(History.M.Cpu) > 10);
    }
}
