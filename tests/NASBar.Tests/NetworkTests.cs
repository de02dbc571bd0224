/*
 * Tests NASBar's network code against helper processes that StandIn starts on loopback. Each test
 * starts a helper, points the code at it through a host, URL, port or environment variable, runs
 * one read, and checks the parsed result. Environment variables and listeners the test changes are
 * put back in finally blocks, because every test shares the same process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using NASBar;
using Xunit;

// The home network: each router kind through RouterTools.Read as NasMonitor.RefreshRouter calls it, against the
// stand-ins of stubs/StandIns (Igd.cs, Fritz.cs, Asus.cs, HomeAssistant.cs); Home Assistant through HAClient; the
// device probes and the verdict rules through NasMonitor.RefreshNetwork.
public class NetworkTests
{
    /// <summary>
    /// Gives an already completed empty entity list, for router kinds that read no Home Assistant
    /// sensors.
    /// </summary>
    static readonly Func<Task<List<HAEntity>>> NoHa = () => Task.FromResult(new List<HAEntity>());

    // The router is found by an M-SEARCH sent where NASBAR_SSDP points; a second read 2 s later has the traffic.
    [Fact]
    public async Task UpnpRouterGivesWanStateAndTraffic()
    {
        // Keeps the previous value so the finally block can restore it; restoring null removes the
        // variable again.
        string ssdp = Environment.GetEnvironmentVariable("NASBAR_SSDP");
        using (var igd = StandIn.Start("igd", "ip=198.51.100.9"))
        {
            Environment.SetEnvironmentVariable("NASBAR_SSDP", "127.0.0.1:" + igd.Port);
            try
            {
                var r = await RouterTools.Read("upnp", "", "", "", "127.0.0.1", NoHa);
                Assert.Equal(true, r.WanUp);
                Assert.Equal("198.51.100.9", r.ExternalIP);
                Assert.Equal("Ethernet", r.WanType);
                Assert.Equal(1e9, r.LinkDown);
                Assert.Equal(5e8, r.LinkUp);
                // Waiting a little more than 2 s keeps the second read past the 2 s gap even with
                // timer jitter.
                await Task.Delay(2200);
                r = await RouterTools.Read("upnp", "", "", "", "127.0.0.1", NoHa);
                Assert.True(r.RateDown > 0 && r.RateUp > 0);
                // The wizard's detection finds it too, though nothing answers on the gateway's web page.
                Assert.Equal("upnp", (await RouterTools.Detect("127.0.0.1")).Kind);
            }
            finally { Environment.SetEnvironmentVariable("NASBAR_SSDP", ssdp); }
        }
    }

    // An empty user is the box's default TR-064 user; a wrong password is the FRITZ!Box's own error.
    [Fact]
    public async Task FritzBoxReadsOverTr064WithDigestLogin()
    {
        // There are three host= entries and two of them are active, so the devices row checked
        // below reads "2".
        using (var box = StandIn.Start("fritz", "dslf-config", "geslo", "ip=198.51.100.20", "host=192.168.178.20:pc:active:3C:7C:3F:11:22:33",
            "host=192.168.178.30:nas:active:00:11:32:AA:BB:CC", "host=192.168.178.41:phone:inactive:A4:83:E7:01:02:03"))
        {
            string host = "127.0.0.1:" + box.Port;
            var r = await RouterTools.Read("fritz", host, "", "geslo", null, NoHa);
            Assert.Equal(true, r.WanUp);
            Assert.Equal("198.51.100.20", r.ExternalIP);
            Assert.Equal(5e8, r.LinkUp);
            // The model is not passed in here, so it comes from the box's own reply.
            Assert.Equal("FRITZ!Box 7590", r.Model);
            Assert.Contains(Tuple.Create(Loc.L("Naprave"), "2"), r.Rows);
            // ThrowsAnyAsync accepts any derived exception type. The message is compared through
            // Loc.L, so the check holds whatever the current language is.
            var e = await Assert.ThrowsAnyAsync<Exception>(() => RouterTools.Read("fritz", host, "", "narobe", null, NoHa));
            Assert.Equal(Loc.L("FRITZ!Box je zavrnil prijavo – preveri uporabnika in geslo."), e.Message);
        }
    }

    [Fact]
    public async Task AsusRouterGivesMeshNodesAndClients()
    {
        // Trace: the first node has no name and uses the router's own address, so it gets no
        // backhaul. The node with field 4 and -58 becomes "5 GHz" with Rssi -58, and the node with
        // field 1 becomes "wired". The two client= entries give Clients = 2.
        using (var asus = StandIn.Start("asus", "admin", "geslo", "newfw=3004_388.9_0", "node=:ZenWiFi XT8:127.0.0.1:3004_388.8_4:0:0:04:D9:F5:10:00:01",
            "node=Living room:ZenWiFi XT8:192.168.50.2:3004_388.8_4:4:-58:04:D9:F5:20:00:01", "node=Office:RT-AX58U:192.168.50.3:3004_388.8_2:1:0:04:D9:F5:30:00:01",
            "client=192.168.50.20:192.168.50.2:5G:-61:3C:7C:3F:11:22:33", "client=192.168.50.30:127.0.0.1:wired_mac:0:00:11:32:AA:BB:CC"))
        {
            string host = "127.0.0.1:" + asus.Port;
            var r = await RouterTools.Read("asus", host, "", "geslo", null, NoHa);
            Assert.Equal("ASUS AiMesh", r.Title);
            Assert.Equal(2, r.Clients);
            Assert.Equal(new[] { null, "5 GHz", "wired" }, r.Nodes.Select(n => n.Backhaul));
            Assert.Equal(-58, r.Nodes[1].Rssi);
            // The newer firmware 3004_388.9_0 is shown as 3.0.0.4.388.9_0. The installed version
            // in Firmware keeps the raw form from the first node.
            Assert.Equal("3.0.0.4.388.9_0", r.Nodes[0].Available);
            Assert.Equal(("3.0.0.4.388.9_0", "3004_388.8_4"), (r.FirmwareAvailable, r.Firmware));
            // The client's MAC is sent in upper case, but it is looked up by its lower-case form.
            Assert.Equal("5G", r.Asus.Clients["3c:7c:3f:11:22:33"].Band);
            // User "admin" is given here, while the read above used an empty user; both reach the
            // password check.
            var e = await Assert.ThrowsAnyAsync<Exception>(() => RouterTools.Read("asus", host, "admin", "narobe", null, NoHa));
            Assert.Equal(Loc.L("ASUS je zavrnil prijavo – preveri uporabnika in geslo"), e.Message);
        }
    }

    // States with units, a toggle that the server keeps, a call whose text holds a line break and "\u000a", the router kind "ha" from its sensors, a refused token.
    [Fact]
    public async Task HomeAssistantStatesToggleAndRouterSensors()
    {
        using (var ha = StandIn.Start("homeassistant", "zeton", "entity=switch.garden_pump:off:Garden pump",
            "entity=binary_sensor.router_wan_connected:on:Router WAN", "entity=sensor.router_external_ip:198.51.100.30:Router external IP"))
        {
            string url = HAClient.Normalize(ha.Url);
            var all = await HAClient.States(url, "zeton");
            // sensor.processor_use is not among the entity= arguments, so it is checked against
            // what the server supplies by default.
            Assert.Equal("%", all.Single(x => x.Id == "sensor.processor_use").Unit);
            Assert.False(all.Single(x => x.Id == "switch.garden_pump").IsOn);
            await HAClient.Call(url, "zeton", "switch", "toggle", new Dictionary<string, object> { { "entity_id", "switch.garden_pump" } });
            // The state is read back from the server, so this shows the toggle was kept there, not
            // just in the client.
            Assert.True((await HAClient.States(url, "zeton")).Single(x => x.Id == "switch.garden_pump").IsOn);
            // The C# literal holds a real newline followed by the six characters backslash-u000a.
            // The test only needs the call to complete without an exception.
            await HAClient.Call(url, "zeton", "switch", "turn_on", new Dictionary<string, object> { { "entity_id", "switch.garden_pump" }, { "message", "a\nb \\u000a" } });
            // The "ha" kind gets no host or credentials. It reads the router from entities through
            // the delegate: binary_sensor.router_wan_connected "on" gives WanUp, and
            // sensor.router_external_ip gives ExternalIP.
            var r = await RouterTools.Read("ha", null, null, null, null, () => HAClient.States(url, "zeton"));
            Assert.Equal(true, r.WanUp);
            Assert.Equal("198.51.100.30", r.ExternalIP);
            var e = await Assert.ThrowsAnyAsync<Exception>(() => HAClient.States(url, "narobe"));
            // The wrong token is refused, and the HTTP status 401 appears in the exception
            // message.
            Assert.Contains("401", e.Message);
        }
    }

    [Fact]
    public async Task InternetSpeedMeasuresAgainstTheSetServer()
    {
        string url = Environment.GetEnvironmentVariable("NASBAR_SPEEDTEST_URL");
        using (var srv = StandIn.Start("speedtest"))
        {
            Environment.SetEnvironmentVariable("NASBAR_SPEEDTEST_URL", srv.Url);
            try
            {
                var phases = new List<string>();
                // phases.Add acts as the progress callback, so the list records each phase text in
                // order.
                var r = await NetTools.InternetSpeed(phases.Add);
                Assert.NotNull(r.PingMs);
                Assert.True(r.DownMbps > 0 && r.UpMbps > 0);
                Assert.Equal(new[] { Loc.L("Merim odzivnost …"), Loc.L("Merim prenos …"), Loc.L("Merim pošiljanje …") }, phases);
            }
            finally { Environment.SetEnvironmentVariable("NASBAR_SPEEDTEST_URL", url); }
        }
    }

    // The LAN search: a port that takes the connection but never answers does not hide the NAS on its next port.
    [Fact]
    public async Task LanSearchGoesPastAPortThatDoesNotAnswer()
    {
        // The fixed ports 5000 and 5001 must be free on this machine. This listener accepts
        // connections but never reads or writes.
        var silent = new TcpListener(IPAddress.Loopback, 5001);
        silent.Start();
        try
        {
            using (StandIn.StartOn(5000, "dsm", "user=admin", "pass=geslo"))
                Assert.Contains(await NetTools.FindNas(), f => f.Ip == "127.0.0.1" && f.Port == 5000 && f.Kind == "synology");
        }
        finally { silent.Stop(); }
    }

    // A device whose address is only part of the remote NAS address is not the NAS: its self-signed certificate is refused.
    [Fact]
    public void SelfSignedCertificateOfAnotherHostIsRefused()
    {
        int https = StandIn.FreePort();
        using (StandIn.Start("dsm", "https=" + https, "user=admin", "pass=geslo"))
        {
            CertPins.Settings = new Settings { Remote = "127.0.0.10" };
            // The validation is installed for the whole process, so it affects every later
            // WebRequest as well.
            CertPins.InstallGlobal();
            Assert.Throws<WebException>(() => WebRequest.Create("https://127.0.0.1:" + https + "/webman/pingpong.cgi").GetResponse().Dispose());
        }
    }

    // Ping (port 0) and TCP probes fill NetStatus; the highest device down in each branch is the root cause.
    [Fact]
    public async Task NetworkProbesAndVerdict()
    {
        // Port 0 lets the system choose; connections to this listener succeed and mark a device as
        // up.
        var open = new TcpListener(IPAddress.Loopback, 0);
        open.Start();
        try
        {
            // down is free when chosen and nothing listens on it, so probes there fail.
            int up = ((IPEndPoint)open.LocalEndpoint).Port, down = StandIn.FreePort();
            // RouterKind "none" keeps the router out of this refresh, and NotifyNetwork is set to
            // false.
            var s = new Settings { RouterKind = "none", NotifyNetwork = false };
            s.Network = new List<NetDevice>
            {
                new NetDevice { Name = "Internet", Host = "127.0.0.1", Port = down, Kind = "internet" },
                new NetDevice { Name = "Router", Host = "127.0.0.1", Kind = "router", Parent = "Internet" },
                new NetDevice { Name = "Switch", Host = "127.0.0.1", Port = down, Kind = "switch", Parent = "Router" },
                new NetDevice { Name = "Camera", Host = "127.0.0.1", Port = down, Kind = "camera", Parent = "Switch" },
                new NetDevice { Name = "NAS", Host = "127.0.0.1", Port = up, Kind = "nas", Parent = "Router" },
                new NetDevice { Name = "TV", Host = "", Kind = "tv", Parent = "Router" },
            };
            var m = new NasMonitor(s);
            await m.RefreshNetwork(true);
            Assert.NotNull(m.State.NetStatus["Router"]);
            Assert.NotNull(m.State.NetStatus["NAS"]);
            // TV has an empty host, so it is not probed and its status stays null.
            Assert.Null(m.State.NetStatus["TV"]);
            // Internet is down at the top of the tree. Switch is down while its parent Router is
            // up. Camera is also down, but its parent Switch is down too, so Camera is not a root
            // cause.
            Assert.Equal(new[] { "Internet", "Switch" }, m.RootCauses().Select(d => d.Name));
            Assert.Equal(Tuple.Create(2, "Internet" + Loc.L(" ne deluje – modem odgovarja, težava je verjetno pri ponudniku.")), m.NetworkVerdict);
            // Opening the Internet port leaves Switch as the only root cause, and the verdict
            // drops to level 1.
            s.Network[0].Port = up;
            await m.RefreshNetwork(true);
            Assert.Equal(Tuple.Create(1, Loc.L("Ne odgovarja: ") + "Switch"), m.NetworkVerdict);
        }
        finally { open.Stop(); }
    }
}
