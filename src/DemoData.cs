/*
 * Fills a monitor's state with invented values for demo mode. Each Apply call advances one shared
 * tick and derives the moving numbers from sine waves and a fixed-seed random generator. Most
 * lists are rebuilt on every call, while Info, Limits, Hardware, NetSpeed and the download task
 * list are created once and then kept or advanced. The first call, while history is nearly empty,
 * backfills a run of past samples, and every call then appends one live sample per metric.
 * Settings services and network devices are seeded through BeginDemoData only when those lists are
 * nearly empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NASBar
{
    /// <summary>Napolni stanje z izmišljenimi podatki za demo način.</summary>
    public static class DemoData
    {
        /// <summary>
        /// The fixed seed 7 gives the same random sequence on every run, so the demo behaves alike
        /// each launch.
        /// </summary>
        static readonly Random rnd = new Random(7);
        /// <summary>
        /// Tick counter read by Wave; it grows by one per Apply call, so wave periods are counted
        /// in calls, not in seconds.
        /// </summary>
        static double t;
        /// <summary>
        /// Sine of the tick with the period in ticks: with period 9 and amp 1.2 the result is +1.2
        /// at t = 2.25 and back to 0 at t = 9, so Ms swings between 1.3 and 3.7.
        /// </summary>
        static double Wave(double period, double amp, double phase = 0) => Math.Sin(t / period * Math.PI * 2 + phase) * amp;
        /// <summary>
        /// Kept across calls so download progress accumulates; it stays null until the first Apply
        /// builds it.
        /// </summary>
        static List<DlTask> tasks;

        public static void Apply(NasMonitor m)
        {
            // Incremented first, so the first call already computes its waves at t = 1.
            t++;
            var s = m.State; var set = m.Settings;
            // Connection, latency and error are overwritten on every call, so demo mode always
            // shows a healthy link.
            s.Connection = AppState.Conn.Online;
            s.Ms = 2.5 + Wave(9, 1.2);
            s.RouteLabel = null;
            s.Error = null;
            s.LastOk = DateTime.Now;

            // Info is created only once, which lets the uptime keep growing; the 20 added per call
            // matches the 20-second step the active download uses below.
            s.Info = s.Info ?? new NasInfo { Model = "DS923+", Version = "DSM 7.2.2-72806 Update 3", Hostname = "HomeNAS", Uptime = 1137600 };
            s.Info.Temperature = (int)Math.Round(41 + Wave(60, 2));
            s.Info.Uptime = s.Info.Uptime + 20;
            // With Wave(7, 5) the base of 6 can fall to 1, and the random part adds up to 3, so
            // CPU stays roughly between 1 and 14; Math.Max keeps it from going under 1.
            s.Util = new Utilization { Cpu = Math.Max(1, 6 + Wave(7, 5) + rnd.NextDouble() * 3), Memory = 31 + Wave(40, 3) };
            s.Storage = new StorageInfo {
                Volumes = { new VolumeInfo { Name = Loc.L("Volumen 1"), Total = 15.6e12, Used = 9.1e12, Status = "normal" } },
                Disks = { new DiskInfo { Name = "Disk 1", Model = "WD80EFZZ", Status = "normal", Temp = 37, Smart = "normal" },
                          new DiskInfo { Name = "Disk 2", Model = "WD80EFZZ", Status = "normal", Temp = 38, Smart = "normal" },
                          new DiskInfo { Name = "Disk 3", Model = "WD80EFZZ", Status = "normal", Temp = 36, Smart = "normal" },
                          new DiskInfo { Name = "M.2 Drive 1", Model = "WD SN700", Status = "normal", Temp = 44, Smart = "normal", M2 = true, IsSsd = true, Life = 91 } } };
            // Demo prenosi se ustvarijo enkrat in nato napredujejo.
            if (tasks == null) tasks = new List<DlTask>
            {
                new DlTask { Id="d1", Title="ubuntu-26.04-desktop-amd64.iso", Status="downloading", Size=5.9e9, Downloaded=2.1e9, Created=DateTime.Now.AddHours(-1), Destination="downloads" },
                new DlTask { Id="d2", Title=Loc.L("Dokumentarec – Alpe 4K"), Status="seeding", Size=12.4e9, Downloaded=12.4e9, Uploaded=3.2e9, Created=DateTime.Now.AddDays(-2), Destination="video" },
                new DlTask { Id="d3", Title="Fedora-Workstation-Live.iso", Status="paused", Size=2.3e9, Downloaded=0.4e9, Created=DateTime.Now.AddDays(-1), Destination="downloads" },
                new DlTask { Id="d4", Title="LibreOffice_26.2_Win_x86-64.msi", Status="finished", Size=0.35e9, Downloaded=0.35e9, Created=DateTime.Now.AddDays(-3), Destination="downloads" },
            };
            // Only the first task downloads; its progress is the speed times 20 per tick, capped
            // at Size.
            var active = tasks[0];
            // The speed swings between about 1.5e6 and 3.5e6 plus up to 2e5 of noise, so with
            // 3.8e9 left the task finishes after roughly 80 ticks.
            active.SpeedDown = Math.Max(0, 2.4e6 + Wave(12, 900000) + rnd.NextDouble() * 200000);
            active.Downloaded = Math.Min(active.Size, active.Downloaded + active.SpeedDown * 20);
            // Ko je prenos končan, preide v sejanje.
            if (active.Downloaded >= active.Size)
            {
                // This branch runs on every later tick too, because the speed is recomputed above
                // even after the task reaches Size, and here it is reset to 0.
                active.Status = "seeding";
                active.SpeedDown = 0;
            }
            // Only the seeding task uploads; its rate stays between 90000 and 230000, so the
            // Math.Max floor is not reached with these numbers.
            tasks[1].SpeedUp = Math.Max(0, 160000 + Wave(15, 70000));
            // The totals sum every task, and ToList hands the state a new list holding the same
            // task objects that the next call keeps advancing.
            s.Downloads = new Downloads { Down = tasks.Sum(x => x.SpeedDown), Up = tasks.Sum(x => x.SpeedUp), Tasks = tasks.ToList() };
            // Limits are created once, so values set later are kept.
            s.Limits = s.Limits ?? new SpeedLimits { DownKB = 0, UpKB = 500, DefaultDestination = "downloads" };

            s.Backups = new List<BackupJob> {
                new BackupJob { Id="a1", Kind="active", Name="Studio-PC", Detail="Windows 11 · 192.168.1.20", Online=true, Result="success", LastTime=DateTime.Today.AddHours(5.75), NextTime=DateTime.Today.AddDays(1).AddHours(5.75), CanRun=true },
                new BackupJob { Id="a2", Kind="active", Name="MacBook Air", Detail="macOS · 192.168.1.21", Online=false, Result="success", LastTime=DateTime.Now.AddDays(-1).AddHours(-3), CanRun=true },
                new BackupJob { Id="h1", Kind="hyper", Name="NAS → Backblaze B2", Detail=Loc.L("cilj: cloud"), Result="success", LastTime=DateTime.Today.AddHours(3.2), NextTime=DateTime.Today.AddDays(1).AddHours(3), CanRun=true },
                new BackupJob { Id="h2", Kind="hyper", Name=Loc.L("Fotografije → USB"), Detail=Loc.L("cilj: usb"), Result="partial", LastTime=DateTime.Now.AddDays(-6), CanRun=true },
            };
            // The Loaded flags tell consumers that the section has data even though nothing was
            // fetched.
            s.BackupsLoaded = true; s.BackupsError = null;
            s.Snapshots = new List<SnapshotInfo> { new SnapshotInfo { Share = "homes", Last = DateTime.Today.AddHours(3), Count = 14 }, new SnapshotInfo { Share = "photo", Last = DateTime.Now.AddDays(-1), Count = 30 } };
            s.SnapshotsLoaded = true;

            s.Containers = new List<ContainerInfo>
            {
                new ContainerInfo { Name = "homeassistant", Image = "ghcr.io/home-assistant/home-assistant", Running = true, Status = "running", Health = "healthy", Cpu = 3.1 + Wave(20, 1), MemoryPercent = 8.4, Ports = { 8123 } },
                new ContainerInfo { Name = "pihole", Image = "pihole/pihole", Running = true, Status = "running", Cpu = 0.4, MemoryPercent = 1.2, Ports = { 80 } },
                new ContainerInfo { Name = "portainer", Image = "portainer/portainer-ce", Running = false, Status = "exited", Ports = { 9000 } },
            };
            s.ContainersLoaded = true;
            s.Security = new SecurityInfo { BlockedCount = 0 };
            s.DsmUpdate = null;
            s.PackageUpdates = new List<PackageUpdate> { new PackageUpdate { Id = "Plex", Name = "Plex Media Server", Current = "1.40.2", Available = "1.41.0" } };
            s.Ups = new UpsInfo { Present = true, OnBattery = false, Charge = 100, RuntimeSeconds = 2040, Load = 21, Model = "APC Back-UPS 700" };
            s.Hardware = s.Hardware ?? new HardwareInfo { FanConfigurable = true, FanMode = "quiet", LedConfigurable = true, LedBrightness = 2, BeepOnFan = true, BeepOnVolume = true };
            s.Sessions = new List<SessionInfo> { new SessionInfo { Id = "1", User = "admin", From = "192.168.1.23", Service = "DSM", IsMe = true }, new SessionInfo { Id = "2", User = "ana", From = "192.168.1.31", Service = "SMB" } };
            // Seeds services only while at most one exists; the network list argument is null in
            // this call, as the services argument is in the network call below.
            if (set.Services.Count <= 1) set.BeginDemoData(null, new List<ServiceItem> { new ServiceItem { Name = Loc.L("Deljene mape (SMB)"), Port = 445, Kind = "smb" }, new ServiceItem { Name = "Home Assistant", Port = 8123 }, new ServiceItem { Name = "Pi-hole", Port = 80, Path = "/admin" }, new ServiceItem { Name = "Plex", Port = 32400, Path = "/web" } });
            // ToDictionary keys by service name, so two services with the same name would throw;
            // each value is a random number between 0.6 and 1.6.
            s.Services = set.Services.ToDictionary(x => x.Name, x => (double?)(0.6 + rnd.NextDouble()));
            s.Gateway = "192.168.1.1"; s.LocalIP = "192.168.1.23";
            if (set.Network.Count <= 3) set.BeginDemoData(new List<NetDevice>
            {
                new NetDevice { Name = "Internet", Host = "1.1.1.1", Port = 443, Kind = "internet" },
                new NetDevice { Name = Loc.L("Usmerjevalnik"), Host = "192.168.1.1", Kind = "router", Parent = "Internet" },
                new NetDevice { Name = Loc.L("Dnevna"), Host = "192.168.1.2", Kind = "mesh", Parent = Loc.L("Usmerjevalnik"), Link = "wifi" },
                new NetDevice { Name = "NAS", Host = "", Kind = "nas", Parent = Loc.L("Usmerjevalnik"), Link = "wired" },
                new NetDevice { Name = Loc.L("Tiskalnik"), Host = "192.168.1.40", Kind = "printer", Parent = Loc.L("Dnevna") },
            }, null);
            // The internet device gets 11 to 17 from a slow wave, and every other device gets a
            // random 1 to 3.
            s.NetStatus = set.Network.ToDictionary(d => d.Name, d => (double?)(d.Kind == "internet" ? 14 + Wave(8, 3) : 1 + rnd.NextDouble() * 2));
            s.Pc = new PcLink { Wifi = true, Ssid = Loc.L("Doma"), Band = "5 GHz", SignalPercent = 86, Channel = 44 };
            // Demo usmerjevalnik
            s.Router = new RouterSnapshot
            {
                Kind = "upnp",
                Title = "ASUS ZenWiFi XT8", WanUp = true, WanType = Loc.L("optika"), Uptime = 777600,
                ExternalIP = "203.0.113.45",
                LinkDown = 1000000000, LinkUp = 1000000000,
                RateDown = Math.Max(0, 1.9e6 + Wave(11, 1.2e6)), RateUp = 230000 + Wave(13, 100000),
                Clients = 23,
            };
            // Cleared each call so that an earlier router error does not remain next to the demo
            // snapshot.
            s.RouterError = null;
            // Izmišljen rezultat testa hitrosti, če ga še ni.
            if (s.NetSpeed == null)
                s.NetSpeed = new SpeedResult { Date = DateTime.Now.AddMinutes(-40), DownMbps = 912, UpMbps = 884, PingMs = 4 };

            // Demo Home Assistant
            s.HaStates = new List<HAEntity>
            {
                Ha("climate.toplotna_crpalka", "heat", Loc.L("Toplotna črpalka"), new[] { "current_temperature", (21.4+Wave(50,.4)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), "temperature", "22", "hvac_action", "heating" }),
                Ha("sensor.zunanja_temperatura", (8.2+Wave(80,1.5)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), Loc.L("Zunanja temperatura"), new[] { "unit_of_measurement", "°C" }, "°C"),
                Ha("light.dnevna", t % 40 < 20 ? "on" : "off", Loc.L("Dnevna soba")),
                Ha("light.kuhinja", "off", Loc.L("Kuhinja")),
                Ha("vacuum.roborock", "docked", Loc.L("Sesalnik")),
                Ha("switch.bojler", "on", Loc.L("Bojler")),
                Ha("cover.garaza", "closed", Loc.L("Garažna vrata")),
            };
            s.HaLoaded = true; s.HaError = null;

            // Ob prvem zagonu zgodovino napolnimo za zadnjih 24 ur.
            if (m.History.Points(History.M.Cpu) < 10)
            {
                // Steps from 287 slots back toward the present, so samples are added oldest first;
                // the live sample below makes 288 in total.
                for (int k = 287; k >= 1; k--)
                {
                    var time = DateTime.UtcNow.AddMinutes(-k * History.SlotMinutes);
                    // Fractional local hour, for example 02:30 gives 2.5, which falls inside the 2
                    // to 3.5 window of the CPU spike.
                    double h = time.ToLocalTime().Hour + time.Minute / 60.0;
                    // 6.28 is about 2π, so the temperature makes one full sine cycle over 24
                    // hours.
                    m.History.Add(History.M.Temp, 40 + 3 * Math.Sin(h / 24 * 6.28), time);
                    m.History.Add(History.M.Cpu, 5 + (h > 2 && h < 3.5 ? 55 : 0) + rnd.NextDouble() * 5, time);
                    m.History.Add(History.M.Ram, 30 + rnd.NextDouble() * 3, time);
                    // LAN download is high between 20:00 and 01:00, and WAN download between 19:00
                    // and 23:00; otherwise both stay low.
                    m.History.Add(History.M.Down, (h > 20 || h < 1 ? 2500000 : 80000) * (0.6 + rnd.NextDouble() * 0.6), time);
                    m.History.Add(History.M.Up, 150000 * (0.5 + rnd.NextDouble()), time);
                    m.History.Add(History.M.WanDown, (h > 19 && h < 23 ? 5000000 : 600000) * (0.5 + rnd.NextDouble()), time);
                    m.History.Add(History.M.WanUp, 150000 * (0.5 + rnd.NextDouble()), time);
                }
            }
            // Temperature was set above on this call, so reading .Value here does not fail.
            m.History.Add(History.M.Temp, s.Info.Temperature.Value);
            m.History.Add(History.M.Cpu, s.Util.Cpu);
            m.History.Add(History.M.Ram, s.Util.Memory);
            m.History.Add(History.M.Down, s.Downloads.Down);
            m.History.Add(History.M.Up, s.Downloads.Up);
            m.History.Add(History.M.WanDown, s.Router.RateDown);
            m.History.Add(History.M.WanUp, s.Router.RateUp);
        }

        /// <summary>
        /// Builds one Home Assistant entity, with attrs read as flat key and value pairs.
        /// </summary>
        static HAEntity Ha(string id, string state, string name, string[] attrs = null, string unit = null)
        {
            var e = new HAEntity { Id = id, State = state, Name = name, Unit = unit };
            // The j + 1 < Length test drops an unpaired last item: { "a", "1", "b" } sets only
            // "a".
            if (attrs != null) for (int j = 0; j + 1 < attrs.Length; j += 2) e.Attr[attrs[j]] = attrs[j + 1];
            return e;
        }
    }
}
