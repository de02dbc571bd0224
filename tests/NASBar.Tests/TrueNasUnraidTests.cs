using System.Linq;
using System.Threading.Tasks;
using NASBar;
using Xunit;

// TrueNAS and Unraid through the backend NasKinds.Create makes, configured as NasMonitor configures it.
public class TrueNasUnraidTests
{
    /// <summary>
    /// Either key or user and password carry the login: one check passes an empty key with admin/pw
    /// and still expects the model.
    /// </summary>
    static INasBackend Backend(string kind, StandIn s, string key, string user = "", string pass = "")
    {
        var st = new Settings { Kind = kind, LocalHost = "127.0.0.1", Port = s.Port, Https = false, User = user };
        st.ApiKey = key; st.Password = pass;
        INasBackend b = NasKinds.Create(st.Kind);
        b.Configure(st.LocalBase, st);
        return b;
    }

    [Fact]
    public async Task TrueNasJsonRpc()
    {
        using (var s = StandIn.Start("truenas", "key=k1", "user=admin", "pass=pw", "version=25.10.1", "product=Mini R", "update=25.10.2",
            "pool=tank:1000:400", "disk=sda:HDD:WD Red:36", "disk=nvme0n1:SSD:Fast 1TB", "app=plex:RUNNING",
            "alert=WARNING:Pool <b>tank</b>  degraded", "alert=INFO:Scrub finished"))
        {
            // A wrong key must fail as a NasError with IsAuth set.
            Assert.True((await Assert.ThrowsAsync<NasError>(() => Backend(NasKinds.TrueNas, s, "wrong").Test())).IsAuth);
            Assert.Contains("Mini R", await Backend(NasKinds.TrueNas, s, "", "admin", "pw").Test());
            // Each poll configures the backend anew: a user name with spaces around it keeps the session, and a call
            // under way goes on.
            var poll = new Settings { Kind = NasKinds.TrueNas, LocalHost = "127.0.0.1", Port = s.Port, Https = false, User = " admin ", Password = "pw" };
            var tn = NasKinds.Create(poll.Kind);
            tn.Configure(poll.LocalBase, poll);
            await tn.Info();
            // A second Info call is started and Configure runs again while it is under way; the
            // pending call must still finish with the model.
            var running = tn.Info();
            tn.Configure(poll.LocalBase, poll);
            Assert.Equal("Mini R", (await running).Model);
            var b = Backend(NasKinds.TrueNas, s, "k1");
            Assert.Contains("Mini R", await b.Test());

            var u = await b.Utilization();
            Assert.InRange(u.Memory, 1, 100);
            var info = await b.Info();
            Assert.Equal("TrueNAS 25.10.1", info.Version);
            Assert.True(info.Uptime > 0);
            var st = await b.Storage();
            var pool = st.Volumes.Single();
            Assert.Equal(("tank", 1e12, 4e11, "normal"), (pool.Name, pool.Total, pool.Used, pool.Status));
            Assert.Equal(36, st.Disks.Single(d => d.Name == "sda").Temp);
            Assert.True(st.Disks.Single(d => d.Name == "nvme0n1").M2);

            var plex = (await b.Containers()).Single();
            Assert.True(plex.Running);
            await b.ContainerAction("stop", plex);
            Assert.False((await b.Containers()).Single().Running);

            // "Pool <b>tank</b>  degraded" comes back as "Pool tank degraded", without tags and
            // with the double space collapsed; the INFO alert is left out.
            Assert.Equal(new[] { "Pool tank degraded" }, await b.Alerts());
            Assert.Equal("TrueNAS 25.10.2", await b.UpdateAvailable());
        }
    }

    [Fact]
    public async Task TrueNasLegacyDdpAndReboot()
    {
        using (var s = StandIn.Start("truenas", "key=k1", "version=25.04.2", "update=25.04.3"))
        {
            var b = Backend(NasKinds.TrueNas, s, "k1");
            Assert.InRange((await b.Utilization()).Memory, 1, 100);
            Assert.Equal("TrueNAS 25.04.3", await b.UpdateAvailable());
            await b.Power("reboot");
            Assert.InRange((await b.Info()).Uptime ?? -1, 0, 10);
            Assert.Equal(1, s.Seen("system.reboot [\"NASBar\",{}]"));
        }
    }

    [Fact]
    public async Task Unraid()
    {
        using (var s = StandIn.Start("unraid", "key=k1", "hostname=tower", "unraid=7.1.2",
            "disk=parity:parity:sdb:4000:0:30", "disk=disk:disk1:sdc:4000:1000:31", "disk=disk:disk2:sdd:4000:3000:",
            "disk=disk:disk3::0:0::DISK_NP", "disk=cache:cache:nvme0n1:500:100:41",
            "container=web:nginx:latest:running", "alert=WARNING:Disk 1:is hot", "alert=INFO:Parity:check done",
            "ups=ups:Back-UPS 700:ONBATT on battery:90:1200:15"))
        {
            Assert.True((await Assert.ThrowsAsync<NasError>(() => Backend(NasKinds.Unraid, s, "wrong").Test())).IsAuth);
            var b = Backend(NasKinds.Unraid, s, "k1");
            Assert.Contains("tower", await b.Test());

            Assert.InRange((await b.Utilization()).Memory, 1, 100);
            var info = await b.Info();
            Assert.Equal(("tower", "Unraid 7.1.2"), (info.Model, info.Version));
            Assert.True(info.Uptime > 0);
            var st = await b.Storage();
            // Two volumes: the array, 8e9 × 1024 from disk1 and disk2 (4000 each, parity not
            // counted), and the cache, 5e8 × 1024 from 500. The array's used 4e9 × 1024 is 1000 +
            // 3000 at the same scale.
            Assert.Equal(new[] { 8e9 * 1024, 5e8 * 1024 }, st.Volumes.Select(v => v.Total));
            Assert.Equal(4e9 * 1024, st.Volumes[0].Used);
            // disk3, with no device and DISK_NP, is not listed; the others keep the argument
            // order.
            Assert.Equal(new[] { "parity", "disk1", "disk2", "cache" }, st.Disks.Select(d => d.Name));
            // disk2 was given an empty temperature and reports null.
            Assert.Equal(new int?[] { 30, 31, null, 41 }, st.Disks.Select(d => d.Temp));
            Assert.True(st.Disks[3].IsSsd && st.Disks[3].M2);

            var web = (await b.Containers()).Single();
            Assert.Equal(("web", "nginx:latest", true), (web.Name, web.Image, web.Running));
            await b.ContainerAction("stop", web);
            Assert.False((await b.Containers()).Single().Running);
            // Restart after stop must bring the container back to running.
            await b.ContainerAction("restart", web);
            Assert.True((await b.Containers()).Single().Running);

            // Only the WARNING alert remains, its two parts joined as "Disk 1 is hot".
            Assert.Equal(new[] { "Disk 1 is hot" }, await b.Alerts());
            var ups = await b.Ups();
            // "ONBATT on battery" gives OnBattery true; 90, 1200 and 15 become charge, runtime in
            // seconds and load.
            Assert.Equal(("Back-UPS 700", true, (int?)90, (int?)1200, (int?)15), (ups.Model, ups.OnBattery, ups.Charge, ups.RuntimeSeconds, ups.Load));
        }
    }
}
