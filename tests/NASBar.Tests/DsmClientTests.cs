using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using NASBar;
using Xunit;

// The Synology jobs through the DsmClient a NasMonitor makes from its Settings (signed in by TestLogin, as the
// settings window does), against the DSM stand-in (stubs/StandIns/Dsm.cs) over https with its self-signed certificate.
public class DsmClientTests
{
    static StandIn Dsm(out int https, params string[] args)
    {
        https = StandIn.FreePort();
        return StandIn.Start("dsm", new[] { "https=" + https, "user=admin", "pass=geslo" }.Concat(args).ToArray());
    }

    static NasMonitor Monitor(int https, string pass = "geslo", string token = "") =>
        new NasMonitor(new Settings { LocalHost = "127.0.0.1", Port = https, User = "admin", Password = pass, DeviceToken = token });

    /// <summary>
    /// TestLogin with an empty code must report plain success; the monitor's Client then holds the
    /// session for the job calls.
    /// </summary>
    static async Task<DsmClient> SignedIn(int https)
    {
        var m = Monitor(https);
        Assert.Equal(Loc.L("Prijava uspešna ✓"), await m.TestLogin(""));
        return m.Client;
    }

    [Fact]
    public async Task LoginWrongPasswordTwoFactorAndDeviceToken()
    {
        // With otp=123456 the account asks for a 2FA code after a correct password.
        using (Dsm(out int https, "otp=123456"))
        {
            var bad = Monitor(https, "narobe");
            Assert.Equal(Loc.L("Napačno uporabniško ime ali geslo"), await bad.TestLogin(""));
            // A wrong password blocks sign-in, while a missing code only sets NeedsOtp and leaves
            // AuthBlocked false.
            Assert.True(bad.State.AuthBlocked);
            var m = Monitor(https);
            Assert.Equal(Loc.L("Vnesi 2FA kodo iz aplikacije za preverjanje"), await m.TestLogin(""));
            Assert.True(m.State.NeedsOtp && !m.State.AuthBlocked);
            Assert.Equal(Loc.L("2FA koda ni pravilna"), await m.TestLogin("654321"));
            Assert.Equal(Loc.L("Prijava uspešna ✓ – DSM si ta računalnik zapomni"), await m.TestLogin("123456"));
            // The remembered device signs in without a code.
            Assert.NotEmpty(m.Settings.DeviceToken);
            // A fresh monitor holding only the stored device token signs in with no code.
            Assert.Equal(Loc.L("Prijava uspešna ✓"), await Monitor(https, token: m.Settings.DeviceToken).TestLogin(""));
        }
    }

    [Fact]
    public async Task StatusStorageAndLimitedAccount()
    {
        string data = StandIn.TempDir();
        Directory.CreateDirectory(Path.Combine(data, "home"));
        // These 123456 bytes are exactly what the volume must report as used, as 123456.0 in
        // GetStorage and again through ShareSpace.
        File.WriteAllBytes(Path.Combine(data, "home", "a.bin"), new byte[123456]);
        // Disks become Disk 1 and Disk 2 in argument order; the one at 61 °C reads as hot and the
        // one at 38 does not, and only the second is marked ssd.
        using (Dsm(out int https, "data=" + data, "disk=sata1:WD Red:38", "disk=nvme0n1:Samsung 980:61:ssd"))
        {
            var c = await SignedIn(https);
            var u = await c.GetUtilization();
            Assert.InRange(u.Cpu, 0, 100); Assert.InRange(u.Memory, 1, 100);
            var info = await c.Info();
            Assert.Equal(("DS-StandIn", "DSM 7.2.1-69057"), (info.Model, info.Version));
            Assert.True(info.Uptime > 0);
            Assert.Equal(Environment.MachineName, await c.Hostname());
            var st = await c.GetStorage();
            Assert.Equal(("volume_1", "normal", 123456.0), (st.Volumes.Single().Name, st.Volumes[0].Status, st.Volumes[0].Used));
            Assert.Equal(new[] { "Disk 1", "Disk 2" }, st.Disks.Select(d => d.Name));
            Assert.Equal(new[] { false, true }, st.Disks.Select(d => d.IsHot));
            Assert.True(st.Disks.All(d => d.IsHealthy) && st.Disks[1].IsSsd && st.Disks[1].M2);
        }
        using (Dsm(out int https, "data=" + data, "admin=no"))
        {
            var m = Monitor(https);
            Assert.Equal(Loc.L("Prijava uspešna ✓ – brez skrbniških pravic: vidiš prenose in prostor"), await m.TestLogin(""));
            var e = await Assert.ThrowsAsync<DsmError>(() => m.Client.Info());
            Assert.Equal((105, Loc.L("Ni dovoljenja – uporabnik mora biti v skupini administrators"), false), (e.Code, e.Message, e.IsAuth));
            var vol = (await m.Client.ShareSpace()).Volumes.Single();
            Assert.Equal(("/volume1", 123456.0), (vol.Name, vol.Used));
        }
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task DownloadTasksLimitsAndRss()
    {
        string data = StandIn.TempDir();
        Directory.CreateDirectory(Path.Combine(data, "downloads"));
        File.WriteAllBytes(Path.Combine(data, "downloads", "old.iso"), new byte[10]);
        using (Dsm(out int https, "data=" + data))
        {
            var c = await SignedIn(https);
            await c.AddUrl("magnet:?xt=urn:btih:" + new string('a', 40) + "&dn=Film", "");
            // Bencoded torrent named Demo with two files, a.txt of 100 bytes and sub/b.txt of 200;
            // the callback keeps only index 1, so Demo's size becomes 200.
            byte[] torrent = Encoding.ASCII.GetBytes("d4:infod5:filesld6:lengthi100e4:pathl5:a.txteed6:lengthi200e4:pathl3:sub5:b.txteee"
                + "4:name4:Demo12:piece lengthi16384e6:pieces20:" + new string('x', 20) + "ee");
            string asked = null;
            await c.AddTorrent(torrent, "demo.torrent", "downloads", (t, files) =>
            {
                asked = t + ": " + string.Join(", ", files.Select(f => f.Index + " " + f.Name + " " + f.Size));
                return Task.FromResult(new[] { 1 }.ToList());
            });
            Assert.Equal("Demo: 0 a.txt 100, 1 sub/b.txt 200", asked);
            var tasks = (await c.GetDownloads()).Tasks;
            Assert.Equal(new[] { "Demo", "Film" }, tasks.Select(t => t.Title));
            Assert.Equal(new[] { 200.0, 0 }, tasks.Select(t => t.Size));
            // Pausing the second task, Film, leaves Demo waiting and Film paused.
            await c.SetPaused(true, tasks[1].Id);
            Assert.Equal(new[] { "waiting", "paused" }, (await c.GetDownloads()).Tasks.Select(t => t.Status));
            // Ids joined with commas delete both tasks in one call.
            await c.DeleteTask(string.Join(",", tasks.Select(t => t.Id)));
            Assert.Empty((await c.GetDownloads()).Tasks);

            await c.SetSpeedLimits(500, 100);
            var l = await c.GetSpeedLimits();
            Assert.Equal((500, 100, "downloads"), (l.DownKB, l.UpKB, l.DefaultDestination));

            var site = (await c.RssSites()).Single();
            await c.RssRefresh(site.Id);
            // The one item expected is old.iso, the file written to downloads at the start.
            Assert.Equal(new[] { "old.iso" }, (await c.RssItems(site.Id, 10)).Select(i => i.Title));
        }
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task UploadShareLinkAndSpeedTest()
    {
        string data = StandIn.TempDir();
        Directory.CreateDirectory(Path.Combine(data, "home"));
        using (Dsm(out int https, "data=" + data))
        {
            var c = await SignedIn(https);
            byte[] bytes = Encoding.UTF8.GetBytes("pozdrav z računalnika");
            string remote = await c.UploadFile("home", "a.txt", bytes, null);
            Assert.Equal("/home/a.txt", remote);
            string url = await c.ShareLink(remote, 7);
            var h = new HttpClientHandler { ServerCertificateCustomValidationCallback = (r, cert, ch, e) => true };
            using (var http = new HttpClient(h))
                Assert.Equal(bytes, await http.GetByteArrayAsync(url));
            // The share nima was never created, so the upload fails with code 408.
            var e2 = await Assert.ThrowsAsync<DsmError>(() => c.UploadFile("nima", "a.txt", bytes, null));
            Assert.Equal(408, e2.Code);

            var speed = await c.TransferSpeedTest("home", 1);
            Assert.True(speed.UpMbps > 0 && speed.DownMbps > 0);
            // Only a.txt may remain in home, so the speed test must leave no file of its own
            // behind.
            Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(Path.Combine(data, "home")).Select(Path.GetFileName));
        }
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task BackupRun()
    {
        // runtime=3 sets how long a run lasts; the 3500 ms wait below is set just past it.
        using (Dsm(out int https, "hyper=Nočna kopija", "abb=PC1", "runtime=3"))
        {
            var c = await SignedIn(https);
            // Active Backup jobs come first, so PC1 precedes the Hyper Backup job.
            var jobs = (await c.ActiveBackupJobs()).Concat(await c.HyperBackupJobs()).ToList();
            Assert.Equal(new[] { "PC1", "Nočna kopija" }, jobs.Select(j => j.Name));
            Assert.All(jobs, j => Assert.True(j.Result == "none" && j.CanRun && j.LastTime == null));
            foreach (var j in jobs) await c.RunBackup(j);
            jobs = (await c.ActiveBackupJobs()).Concat(await c.HyperBackupJobs()).ToList();
            Assert.All(jobs, j => Assert.True(j.Result == "running" && !j.CanRun));
            await Task.Delay(3500);
            jobs = (await c.ActiveBackupJobs()).Concat(await c.HyperBackupJobs()).ToList();
            Assert.All(jobs, j => Assert.True(j.Result == "success" && j.CanRun && j.LastTime > DateTime.Now.AddMinutes(-1)));
        }
    }

    [Fact]
    public async Task ContainerAction()
    {
        using (Dsm(out int https, "container=web:nginx:latest:running:8080", "container=db:postgres:16:stopped"))
        {
            var c = await SignedIn(https);
            var list = await c.Containers();
            Assert.Equal(new[] { "web", "db" }, list.Select(x => x.Name));
            Assert.Equal(("nginx:latest", true, 8080), (list[0].Image, list[0].Running, list[0].Ports.Single()));
            Assert.NotNull(list[0].Cpu);
            await c.ContainerAction("start", "db");
            await c.ContainerAction("stop", "web");
            list = await c.Containers();
            // After db starts and web stops, the list order follows the new states: db first and
            // running, web second and stopped.
            Assert.Equal(new[] { "db", "web" }, list.Select(x => x.Name));
            Assert.Equal(new[] { true, false }, list.Select(x => x.Running));
        }
    }

    // Packages and their updates, the DSM update, sessions, the security log, hardware settings and snapshots.
    [Fact]
    public async Task PackagesSessionsSecurityHardwareSnapshots()
    {
        using (Dsm(out int https, "package=Foo:1.0-1:1.1-2", "update=7.3-80000", "snapshot=home"))
        {
            // A failed sign-in made here supplies the single failed-login entry checked below.
            await Monitor(https, "narobe").TestLogin("");   // for the connection log
            var other = await SignedIn(https);
            var c = await SignedIn(https);
            var up = (await c.PackageUpdates()).Single();
            Assert.Equal(("Foo", "1.0-1", "1.1-2"), (up.Id, up.Current, up.Available));
            await c.UpdatePackage(up.Id);
            Assert.Empty(await c.PackageUpdates());
            Assert.Equal("7.3-80000", await c.DsmUpdate());

            var sessions = await c.Sessions();
            // Two sign-ins give two sessions; this client's own comes first, so killing the second
            // leaves one.
            Assert.Equal(new[] { true, false }, sessions.Select(s => s.IsMe));
            await c.KillSession(sessions[1]);
            Assert.Single(await c.Sessions());
            Assert.Contains("failed to log in", (await c.Security()).FailedLogins.Single().Item2);

            await c.SetFan("cool");
            await c.SetLed(1);
            var hw = await c.Hardware();
            // BeepOnFan reads true although this test never sets it.
            Assert.Equal(("cool", (int?)1, (bool?)true), (hw.FanMode, hw.LedBrightness, hw.BeepOnFan));
            var snap = (await c.Snapshots()).Single();
            Assert.Equal(("home", 1), (snap.Share, snap.Count));
            Assert.InRange(snap.Last.Value, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }
    }

    // An expired session costs one new sign-in; a missing app says it is not installed (and is no sign-in fault).
    [Fact]
    public async Task SessionExpiryAndMissingApps()
    {
        // ttl=2 ends a session after two seconds, and the two without= arguments remove the Docker
        // and backup APIs.
        using (var s = Dsm(out int https, "ttl=2", "without=SYNO.Docker", "without=SYNO.Backup"))
        {
            var c = await SignedIn(https);
            await c.GetUtilization();
            await Task.Delay(2500);
            await c.GetUtilization();
            // Two logins in all, one from SignedIn and one after the 2.5 s wait, so the expired
            // session costs exactly one sign-in.
            Assert.Equal(2, s.Seen("login admin", 2));
            var e = await Assert.ThrowsAsync<DsmError>(() => c.Containers());
            Assert.Equal((102, Loc.L("Container Manager (Docker) ni nameščen na NAS-u"), false), (e.Code, e.Message, e.IsAuth));
            e = await Assert.ThrowsAsync<DsmError>(() => c.HyperBackupJobs());
            Assert.Equal(Loc.L("Hyper Backup ni nameščen na NAS-u"), e.Message);
        }
    }

    // A new certificate after a restart is refused and shown until the user trusts it.
    [Fact]
    public async Task NewCertificateRaisesPinWarning()
    {
        int port = StandIn.FreePort(), https;
        var m = Monitor(0);
        using (Dsm(out https))
        {
            m.Settings.Port = https;
            Assert.Equal(Loc.L("Prijava uspešna ✓"), await m.TestLogin(""));
        }
        using (StandIn.StartOn(port, "dsm", "https=" + https, "user=admin", "pass=geslo"))
        {
            Assert.StartsWith(Loc.L("Povezava ni uspela: "), await m.TestLogin(""));
            string key = "127.0.0.1:" + https;
            Assert.Equal(key, CertPins.MismatchKey);
            Assert.True(m.Settings.PendingPins.ContainsKey(key));
            CertPins.TrustPending();
            Assert.Null(CertPins.MismatchKey);
            Assert.Equal(Loc.L("Prijava uspešna ✓"), await m.TestLogin(""));
        }
    }

    [Fact]
    public async Task QuickConnectFindsTheBox()
    {
        string old = QuickConnect.ServUrl;
        using (var s = Dsm(out int https, "qc=mojnas"))
            try
            {
                QuickConnect.ServUrl = s.Url + "/Serv.php";
                // The Remote id MojNas, in mixed case, still signs in against qc=mojnas.
                var m = new NasMonitor(new Settings { Remote = "quickconnect.to/MojNas", User = "admin", Password = "geslo" });
                Assert.Equal(Loc.L("Prijava uspešna ✓"), await m.TestLogin(""));
                var r = await QuickConnect.Resolve("mojnas", x => { });
                Assert.Equal(("https://127.0.0.1:" + https, "fqdn"), (r.Base, r.Kind));
                await Assert.ThrowsAsync<QcException>(() => QuickConnect.Resolve("drugnas", x => { }));
            }
            finally { QuickConnect.ServUrl = old; }
    }
}
