/*
 * Plain data models hold a snapshot of a NAS and its surroundings, such as storage, downloads,
 * backups, containers, network, router and UPS, along with a few derived properties that turn raw
 * status strings into ranks, labels and health verdicts. AppState gathers all of these into one
 * object. Its HealthText checks connection, login, volumes, disks, NAS temperature and system
 * alerts in a fixed order and returns the first problem it finds, and HealthLevel maps that
 * outcome to a number. FromHyper and FromActive convert backup results from two sources into one
 * shared set of result words, which ResultLabel turns into text. TaskSort orders download tasks by
 * one of its keys and falls back to SortRank.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NASBar
{
    public class Utilization { public double Cpu, Memory; }
    /// <summary>
    /// AppState.HealthText reads a null Status as "normal", so a volume without a status never
    /// raises a warning there.
    /// </summary>
    public class VolumeInfo { public string Name; public double Total, Used; public string Status; }
    public class DiskInfo
    {
        public string Name, Model, Status;
        public int? Temp;
        public string Smart;

        public bool IsSsd = false;
        public bool M2 = false;
        public int? Life;          // % preostale življenjske dobe SSD-ja, če je znana

        /// <summary>
        /// A disk is healthy only when Status is "normal" in any letter case and Smart is null,
        /// empty, "normal" or "safe". For example, Status "Normal" with Smart "warning" is
        /// unhealthy, and a null Status is always unhealthy.
        /// </summary>
        public bool IsHealthy {
            get {
                string s = (Status ?? "").ToLowerInvariant(), sm = (Smart ?? "").ToLowerInvariant();
                return s == "normal" && (sm == "" || sm == "normal" || sm == "safe");
            }
        }
        /// <summary>
        /// The disk threshold is 55 °C inclusive, below the 60 °C that HealthText uses for the NAS
        /// itself, and an unknown temperature is never hot.
        /// </summary>
        public bool IsHot { get { return Temp.HasValue && Temp.Value >= 55; } }
    }
    public class DlTask
    {
        public string Id, Title, Status, Destination;
        public double Size, Downloaded, Uploaded, SpeedDown, SpeedUp;
        public DateTime? Created;
        /// <summary>
        /// Progress is clamped to 0…1. A Size of 0 or less gives 0 rather than dividing by zero,
        /// and Downloaded 120 with Size 100 gives 1, not 1.2.
        /// </summary>
        public double Progress { get { return Size > 0 ? Math.Min(1, Downloaded / Size) : 0; } }
        public bool IsPaused { get { return Status == "paused"; } }
        /// <summary>
        /// Seeding counts as active alongside the in-progress states, while waiting, paused,
        /// finished and error do not. IsPaused matches only the exact lower-case "paused".
        /// </summary>
        public bool IsActive { get { return Status == "downloading" || Status == "seeding" || Status == "finishing" || Status == "hash_checking" || Status == "extracting"; } }
        public string StatusLabel
        {
            get
            {
                // An unlisted status is shown as it stands and a null status becomes an empty
                // string, so the label is never null.
                switch (Status)
                {
                    case "waiting": return Loc.L("Čaka");
                    case "downloading": return Loc.L("Prenaša");
                    case "paused": return Loc.L("Ustavljeno");
                    case "finishing": return Loc.L("Zaključuje");
                    case "finished": return Loc.L("Končano");
                    case "hash_checking": return Loc.L("Preverja");
                    case "seeding": return Loc.L("Deli");
                    case "filehosting_waiting": return Loc.L("Čaka na strežnik");
                    case "extracting": return Loc.L("Razširja");
                    case "error": return Loc.L("Napaka");
                    default: return Status ?? "";
                }
            }
        }
        // Vrstni red pri privzetem (Stanje) razvrščanju: kar je v teku, je gor; napake navzdol
        public int SortRank
        {
            get
            {
                // Ranks run from 0 to 6. Any status not listed here, including "finished" and
                // null, gets 6 and so sorts after errors.
                switch (Status)
                {
                    case "downloading": return 0;
                    case "finishing": case "hash_checking": case "extracting": return 1;
                    case "waiting": case "filehosting_waiting": return 2;
                    case "seeding": return 3;
                    case "paused": return 4;
                    case "error": return 5;
                    default: return 6;
                }
            }
        }
    }

    public class BackupJob
    {
        public string Id;
        public int TaskId;
        public string Kind;
        public string Name, Detail;
        public bool? Online;
        public string Result;              // success | partial | failed | cancelled | running | none | unknown
        public DateTime? LastTime, NextTime;
        public double? Progress;           // 0…1
        public bool CanRun;
        /// <summary>
        /// Input is lower-cased and the checks run in order, with the first match winning. For
        /// example, "Backup Failed" becomes "failed" because the failure check comes before the
        /// "backup" check. Null or empty input gives "none", and text that matches nothing gives
        /// "unknown".
        /// </summary>
        public static string FromHyper(string s)
        {
            string lo = (s ?? "").ToLowerInvariant();
            if (lo.Length == 0 || lo == "none") return "none";
            if (lo.Contains("done") || lo.Contains("success")) return "success";
            if (lo.Contains("partial") || lo.Contains("warn")) return "partial";
            if (lo.Contains("fail") || lo.Contains("error")) return "failed";
            if (lo.Contains("cancel") || lo.Contains("discard") || lo.Contains("suspend")) return "cancelled";
            if (lo.Contains("backup") || lo.Contains("running")) return "running";
            return "unknown";
        }
        /// <summary>
        /// A null code and code 6 both give "none", codes 1 to 5 give the named results, and any
        /// other number gives "unknown".
        /// </summary>
        public static string FromActive(int? code)
        {
            switch (code)
            {
                case 6: case null: return "none";      // 6 = še ni tekla
                case 1: return "running";
                case 2: return "success";
                case 3: return "partial";
                case 4: return "failed";
                case 5: return "cancelled";
                default: return "unknown";
            }
        }
        /// <summary>
        /// "unknown", null and any unrecognised Result all share the default label.
        /// </summary>
        public string ResultLabel
        {
            get
            {
                switch (Result)
                {
                    case "success": return Loc.L("Uspešno");
                    case "partial": return Loc.L("Delno uspešno");
                    case "failed": return Loc.L("Ni uspelo");
                    case "cancelled": return Loc.L("Preklicano");
                    case "none": return Loc.L("Še ni kopije");
                    case "running": return Loc.L("Teče …");
                    default: return Loc.L("Neznano");
                }
            }
        }
    }
    public class AppUpdate
    {
        public string Version, File, Notes, Folder, Url, Sha256;
    }
    public class ContainerInfo
    {
        public string Name, Image, Status, Health;
        public bool Running;
        public double? Cpu, MemoryPercent;
        public List<int> Ports = new List<int>();
    }
    public class SecurityInfo
    {
        public int BlockedCount;
        public List<Tuple<string, string>> FailedLogins = new List<Tuple<string, string>>();   // čas, kdo
        public List<string> BlockedIPs = new List<string>();
    }
    public class SpeedResult { public DateTime Date; public double DownMbps, UpMbps; public double? PingMs; }
    public class SpeedLimits
    {
        public int DownKB, UpKB;                          // 0 = brez
        public string DefaultDestination = "";
    }
    public static class SpeedPreset
    {
        /// <summary>
        /// Values are in KB/s, with 0 meaning no limit, and Label formats each of them.
        /// </summary>
        public static readonly int[] List = { 0, 100, 250, 500, 1000, 2000, 3000, 5000, 10000, 20000, 50000 };
        /// <summary>
        /// Zero or negative means no limit and values below 1000 stay in KB/s. Larger values are
        /// divided by 1000, not 1024, and shown as whole MB/s when exact or with one decimal
        /// otherwise: 2000 gives "2 MB/s" and 2500 gives "2.5 MB/s", with the decimal separator
        /// taken from the current culture.
        /// </summary>
        public static string Label(int kb)
        {
            if (kb <= 0) return Loc.L("Brez omejitve");
            if (kb < 1000) return kb + " KB/s";
            double mb = kb / 1000.0;
            return (mb == Math.Floor(mb) ? ((int)mb).ToString() : mb.ToString("0.0")) + " MB/s";
        }
    }

    public static class TaskSort
    {
        /// <summary>
        /// Keys and Labels are parallel arrays, so an entry and its label must stay at the same
        /// index. Labels is evaluated once, when the class is first initialised.
        /// </summary>
        public static readonly string[] Keys = { "status", "name", "size", "added", "downloaded" };
        public static readonly string[] Labels = { Loc.L("Stanje"), Loc.L("Ime"), Loc.L("Velikost"), Loc.L("Dodano"), Loc.L("Preneseno") };

        /// <summary>
        /// Returns a new list and leaves the input unchanged, and because LINQ ordering is stable,
        /// ties keep their input order. Size, added and downloaded sort largest or newest first,
        /// and tasks with no Created date use DateTime.MinValue, so they come last. Any other key,
        /// including "status" and null, orders by SortRank and then by title ignoring case.
        /// </summary>
        public static List<DlTask> Apply(List<DlTask> t, string key)
        {
            switch (key)
            {
                case "name": return t.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
                case "size": return t.OrderByDescending(x => x.Size).ToList();
                case "added": return t.OrderByDescending(x => x.Created ?? DateTime.MinValue).ToList();
                case "downloaded": return t.OrderByDescending(x => x.Downloaded).ToList();
                default: return t.OrderBy(x => x.SortRank).ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
        }
    }

    public class Downloads
    {
        public double Down, Up;
        public List<DlTask> Tasks = new List<DlTask>();
    }
    public class TorrentFile { public int Index; public string Name; public double Size; }
    public class RssSite
    {
        public string Id, Title, Url;
        public DateTime? Updated;
        public bool Updating;
        public List<RssItem> Items = new List<RssItem>();
    }
    public class RssItem { public string Title, Url; public double Size; public DateTime? Time; }

    public class StorageInfo
    {
        public List<VolumeInfo> Volumes = new List<VolumeInfo>();
        public List<DiskInfo> Disks = new List<DiskInfo>();
    }

    // Osnovni podatki o NAS-u: model, različica sistema, ime, čas delovanja (s) in temperatura (°C)
    public class NasInfo
    {
        public string Model, Version, Hostname;
        public int? Uptime;
        public int? Temperature;
    }

    // Celotno stanje
    public class AppState
    {
        public double Ms;
        public string RouteLabel;
        public NasInfo Info;
        public Utilization Util;
        public StorageInfo Storage;
        public Downloads Downloads;
        public string Error;                 // zadnje spodletele zahteve (prikaže se v pojasu napak)
        public DateTime? LastOk;             // zadnji neprazen odgovor
        public bool NeedsOtp;
        public bool AuthBlocked;             // prijava ni uspela
        public string PowerMessage;          // "reboot"/"shutdown" → zaslon čaka na svoj čas
        public string WakeMessage;           // WoL: sporočilo med čakanjem na prebujanje
        public SpeedLimits Limits;
        // Backup
        public List<BackupJob> Backups = new List<BackupJob>();
        public bool BackupsLoaded;
        public string BackupsError;
        public HashSet<string> BackupBusy = new HashSet<string>();
        public bool Limited;                 // omejen račun
        public string SysName = "DSM";
        public string DlName = "Download Station";
        public List<RssSite> Rss;
        public string DownloadsError;
        // Pregled
        public bool ContainersLoaded;
        public string ContainersError;
        public List<ContainerInfo> Containers = new List<ContainerInfo>();
        public Dictionary<string, double?> NetStatus = new Dictionary<string, double?>();
        public SecurityInfo Security;
        public List<Tuple<string, string, bool>> Packages = new List<Tuple<string, string, bool>>();   // ime, naslov, update
        public string DsmUpdate;
        public AppUpdate Update;             // nova različica aplikacije
        public string UpdateStatus;          // kaj pravi zadnja prenova
        public Dictionary<string, double?> Services = new Dictionary<string, double?>();
        // Internet
        public SpeedResult NasSpeed; public bool NasSpeedRunning; public string NasSpeedError;
        public SpeedResult NetSpeed; public bool NetSpeedRunning; public string NetSpeedError;
        public string Gateway, LocalIP;
        public PcLink Pc;                         // ta računalnik

        // Asus Merlin
        public AsusSnapshot Asus;
        public List<PackageUpdate> PackageUpdates = new List<PackageUpdate>();   // posodobljivi paketi
        public List<SessionInfo> Sessions = new List<SessionInfo>();             // prijave v DSM
        public HashSet<string> PackageBusy = new HashSet<string>();              // ime paketa med posodabljanjem
        public RouterSnapshot Router;
        public string RouterError;
        // Varovalka UPS
        public UpsInfo Ups;
        public HardwareInfo Hardware;
        // Moj oblak
        public List<SnapshotInfo> Snapshots;
        public bool SnapshotsLoaded;
        public int UploadPercent = -1;
        public string UploadName, ShareUrl, UploadMessage;
        // Domača avtomatizacija
        public bool HaLoaded;
        public string HaError;
        public List<HAEntity> HaStates = new List<HAEntity>();
        public HashSet<string> HaBusy = new HashSet<string>();

        public string Notice;                 // neobvezen podnaslov po glavi
        /// <summary>
        /// Online and Remote both count as online, and Remote changes only the closing words of the
        /// all-clear text. Connection starts as Checking, so a fresh state is not online and
        /// HealthLevel gives 3.
        /// </summary>
        public enum Conn { NotConfigured, Checking, Online, Remote, Offline }
        public Conn Connection = Conn.Checking;
        public string Kind = "synology";
        public bool IsOnline { get { return Connection == Conn.Online || Connection == Conn.Remote; } }
        public string HealthText
        {
            get
            {
                // The first matching case wins, in this order: not configured, checking, offline,
                // OTP needed, blocked login, then a failed connection, meaning no utilisation data
                // plus an error for any kind other than "generic". After those come the first
                // non-normal volume, the first unhealthy or hot disk in list order, a NAS
                // temperature of 60 °C or more, and the first system alert. Only when none applies
                // does it return the all-clear text, which HealthLevel recognises by its opening
                // words.
                switch (Connection)
                {
                    case Conn.NotConfigured: return Loc.L("Ni nastavljeno");
                    case Conn.Checking: return Loc.L("Preverjam …");
                    case Conn.Offline: return Loc.L("Ni dosegljiv");
                    default:
                        if (NeedsOtp) return Loc.L("Vpiši 2FA kodo v nastavitvah");
                        if (AuthBlocked) return Loc.L("Prijava v ") + SysName + Loc.L(" ni uspela – preveri nastavitve");
                        if (Util == null && Error != null && Kind != "generic") return Loc.L("Povezava z ") + SysName + Loc.L(" ni uspela");

                        if (Storage != null)
                        {
                            foreach (VolumeInfo v in Storage.Volumes) if ((v.Status ?? "normal") != "normal") return v.Name + ": " + v.Status;
                            // Each disk is checked for health before heat, so an unhealthy hot
                            // disk reports its health problem. The reported text uses Smart when
                            // it is non-empty and Status otherwise.
                            foreach (DiskInfo d in Storage.Disks)
                            {
                                if (!d.IsHealthy) return d.Name + ": " + (string.IsNullOrEmpty(d.Smart) ? d.Status : d.Smart);
                                if (d.IsHot) return d.Name + Loc.L(" se pregreva (") + d.Temp + " °C)";
                            }
                        }
                        if (Info != null && Info.Temperature.HasValue && Info.Temperature.Value >= 60) return Loc.L("Visoka temperatura ") + Info.Temperature + " °C";
                        // Alerts longer than 70 characters are cut to 67 plus an ellipsis, so a
                        // 100-character alert is shown as 68 characters. The null check lets
                        // SystemAlerts be replaced with null without breaking this property.
                        if (SystemAlerts != null && SystemAlerts.Count > 0) return SystemAlerts[0].Length > 70 ? SystemAlerts[0].Substring(0, 67) + "…" : SystemAlerts[0];
                        return Loc.L("Vse deluje · ") + (Connection == Conn.Remote ? Loc.L("zdoma") : Loc.L("doma")) + " · " + Fmt.Ms(Ms);
                }
            }
        }
        public List<string> SystemAlerts = new List<string>();    // opozorila, ki jih naznanja sistem
        /// <summary>
        /// Offline gives 2, NotConfigured and Checking give 3, login or connection problems give 1
        /// before HealthText is read, and any other text gives 1 unless it starts with the
        /// all-clear prefix, which gives 0. Because level 0 depends on that prefix, the all-clear
        /// wording in HealthText and the prefix tested here must stay in step.
        /// </summary>
        public int HealthLevel
        {
            get
            {
                if (Connection == Conn.Offline) return 2;
                if (!IsOnline) return 3;
                if (NeedsOtp || AuthBlocked || (Util == null && Error != null && Kind != "generic")) return 1;
                string h = HealthText;
                return h.StartsWith(Loc.L("Vse deluje")) ? 0 : 1;
            }
        }
    }
}
