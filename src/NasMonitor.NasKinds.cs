/*
 * Covers app self-update plus the per-vendor NAS plumbing around it. RefreshUpdateOnly and
 * RunUpdate drive State.UpdateStatus and call Fire() after every change. NasKinds turns a
 * free-text kind into labels, default ports, capabilities and a backend from Create. NasHttp
 * builds clients whose certificates go through CertPins and which stop at redirects, and it parses
 * numbers. GenericNas must get Configure before Storage; it reads capacity through SmbSpace.
 * NetDevice round-trips one comma-separated line, and PcLink and FoundNas derive display text from
 * their fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NASBar
{
    public partial class NasMonitor
    {
        /// <summary>
        /// Packaged builds skip the check: a fixed message shows for 8 seconds, then clears.
        /// Otherwise a checking message shows while AppUpdateCheck(manual: true) runs. If
        /// State.Update is still null afterwards, an up-to-date message is shown; if an update was
        /// found, the status is cleared at once.
        /// </summary>
        public async Task RefreshUpdateOnly()
        {
            if (Product.IsPackaged)
            {
                State.UpdateStatus = Loc.L("Posodobitve prinese Microsoft Store.");
                Fire();
                await Task.Delay(8000);
                State.UpdateStatus = null;
                Fire();
                return;
            }
            State.UpdateStatus = Loc.L("Preverjam posodobitve …");
            Fire();
            await AppUpdateCheck(manual: true);
            State.UpdateStatus = State.Update != null ? null :
                "NASBar " + AppVersion.Major + "." + AppVersion.Minor + "." + AppVersion.Build +
                Loc.L(" je najnovejši ✓");
            Fire();
            // Only a non-null message waits 8 seconds. After the wait the status is set to null
            // unconditionally, which also overwrites any status written in the meantime.
            if (State.UpdateStatus != null) { await Task.Delay(8000); State.UpdateStatus = null; Fire(); }
        }

        /// <summary>
        /// Installs a found update: downloads the setup .exe into the temp folder and starts it
        /// silently (/S).
        /// </summary>
        public async Task<bool> RunUpdate()
        {
            // State.Update is read once, so the version used for the message and the file name
            // stays fixed across the await.
            AppUpdate u = State.Update;
            if (u == null) return false;
            State.UpdateStatus = Loc.L("Prenašam NASBar ") + u.Version + " …"; Fire();
            try
            {
                byte[] bytes = await FetchUpdate(u);
                // The file name carries the version, so a second run for the same version
                // overwrites the same temp file.
                string path = Path.Combine(Path.GetTempPath(), "NASBar-Setup-" + u.Version + ".exe");
                File.WriteAllBytes(path, bytes);
                State.UpdateStatus = Loc.L("Nameščam … NASBar se bo sam znova odprl."); Fire();
                Log.Write(Loc.L("Posodobitev: zaganjam ") + path);
                // The method returns true as soon as the installer has been launched with "/S"; it
                // does not wait for the installer to exit.
                Process.Start(new ProcessStartInfo(path, "/S") { UseShellExecute = true });
                return true;
            }
            catch (Exception e)
            {
                // A failure in download, write or launch ends here. The status shows
                // Root(e).Message and the method returns false.
                State.UpdateStatus = Loc.L("Posodobitev ni uspela: ") + Root(e).Message; Fire();
                return false;
            }
        }
    }

    // =====================================================================================
    //  NAS KINDS
    // =====================================================================================
    /// <summary>
    /// The kind of NAS to talk to. This is the one place where Synology, QNAP and TrueNAS
    /// differ, so everything else – tray, alerts, Start, settings – stays shared.
    /// </summary>
    public static class NasKinds
    {
        /// <summary>
        /// The values are lowercase because Normalize lowercases its input before comparing with
        /// them.
        /// </summary>
        public const string Synology = "synology";
        public const string Qnap = "qnap";
        public const string TrueNas = "truenas";
        public const string Unraid = "unraid";
        public const string Ugreen = "ugreen";
        public const string Generic = "generic";
        /// <summary>
        /// All is the whitelist for Normalize; a kind missing from it is treated as Synology.
        /// </summary>
        public static readonly string[] All = { Synology, Qnap, TrueNas, Unraid, Ugreen, Generic };

        /// <summary>
        /// Null becomes "", then the text is trimmed and lowercased. " QNAP " gives "qnap", while
        /// "" or "foo" gives "synology".
        /// </summary>
        public static string Normalize(string k)
        {
            k = (k ?? "").Trim().ToLowerInvariant();
            return All.Contains(k) ? k : Synology;
        }
        /// <summary>
        /// Every lookup here goes through Normalize first, so an unknown kind takes the default
        /// branch, the Synology answer.
        /// </summary>
        public static string Label(string k)
        {
            switch (Normalize(k))
            {
                case Qnap: return "QNAP (QTS / QuTS hero)";
                case TrueNas: return "TrueNAS (SCALE / Community)";
                case Unraid: return "Unraid 7";
                case Ugreen: return "UGREEN (UGOS Pro)";
                case Generic: return Loc.L("Drug NAS (Asustor, TerraMaster, OMV …)");
                default: return "Synology (DSM)";
            }
        }
        public static string Vendor(string k)
        {
            switch (Normalize(k))
            {
                case Qnap: return "QNAP";
                case TrueNas: return "TrueNAS";
                case Unraid: return "Unraid";
                case Ugreen: return "UGREEN";
                // The Generic vendor is empty, so FoundNas.ToString for it starts with " – ".
                case Generic: return "";
                default: return "Synology";
            }
        }
        /// <summary>The name of the NAS's own web UI.</summary>
        public static string WebUi(string k)
        {
            switch (Normalize(k))
            {
                case Qnap: return "QTS";
                case TrueNas: return "TrueNAS";
                case Unraid: return "Unraid";
                case Ugreen: return "UGOS";
                case Generic: return Loc.L("spletni vmesnik");
                default: return "DSM";
            }
        }
        /// <summary>TrueNAS and Unraid authenticate with an API key.</summary>
        public static bool UsesApiKey(string k) { k = Normalize(k); return k == TrueNas || k == Unraid; }
        /// <summary>
        /// Each result depends on kind and scheme. For example, qnap over plain HTTP gives 8080,
        /// and an unknown kind over HTTPS gives 5001.
        /// </summary>
        public static int DefaultPort(string k, bool https)
        {
            switch (Normalize(k))
            {
                case Qnap: return https ? 443 : 8080;
                case Ugreen: return https ? 9443 : 9999;
                case TrueNas: case Unraid: return https ? 443 : 80;
                case Generic: return https ? 443 : 80;
                default: return https ? 5001 : 5000;
            }
        }
        /// <summary>Vendors whose API can power the box off and back on.</summary>
        public static bool CanPower(string k) { k = Normalize(k); return k == Synology || k == Qnap || k == TrueNas || k == Ugreen; }

        /// <summary>
        /// The Generic kind, and any normalized kind without its own case here, gets a GenericNas.
        /// </summary>
        public static INasBackend Create(string k)
        {
            switch (Normalize(k))
            {
                case Qnap: return new QnapNas();
                case TrueNas: return new TrueNasClient();
                case Unraid: return new UnraidNas();
                case Ugreen: return new UgreenNas();
                default: return new GenericNas();
            }
        }
    }

    /// <summary>
    /// IsAuth can only be set through the constructor and defaults to false.
    /// </summary>
    public class NasError : Exception
    {
        public readonly bool IsAuth;
        public NasError(string message, bool isAuth = false) : base(message) { IsAuth = isAuth; }
    }

    public static class NasHttp
    {
        /// <summary>
        /// Each call builds a new handler and client. Redirects are off by default so
        /// ThrowIfRedirect can see a 3xx response instead of having it followed.
        /// </summary>
        public static HttpClient Create(System.Net.CookieContainer cookies = null, int timeoutSec = 15, bool redirects = false)
        {
            var h = new HttpClientHandler
            {
                AllowAutoRedirect = redirects,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            };
            // Without a container, cookies are turned off entirely, so no session cookie survives
            // between requests on this client.
            if (cookies != null) { h.UseCookies = true; h.CookieContainer = cookies; }
            else h.UseCookies = false;
            // Server certificates are checked through CertPins.
            h.ServerCertificateCustomValidationCallback = CertPins.Validate;
            // timeoutSec applies to the whole request; the default is 15 seconds.
            var c = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(timeoutSec) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("NASBar-Windows/2");
            // Requests are sent without the Expect: 100-continue handshake.
            c.DefaultRequestHeaders.ExpectContinue = false;
            return c;
        }

        public static string Base(string url) { return (url ?? "").TrimEnd('/'); }

        /// <summary>
        /// Percent signs are removed first. Invariant parsing is tried, then again with commas
        /// turned into dots: "12,5%" fails the first try and gives 12.5 on the second. Unparseable
        /// text gives 0, which cannot be told apart from a real zero.
        /// </summary>
        public static double ParseDouble(string s)
        {
            s = (s ?? "").Replace("%", "").Trim();
            double d;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            if (double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return 0;
        }
        public static int? ParseInt(string s)
        {
            int v;
            // Parsing uses the current culture; null, empty or non-numeric text gives null rather
            // than 0.
            return int.TryParse((s ?? "").Trim(), out v) ? (int?)v : null;
        }

        /// <summary>The device at the configured address answered with a redirect, e.g. HTTPS
        /// configured as plain HTTP; the redirect target is named in the error.</summary>
        public static void ThrowIfRedirect(HttpResponseMessage r)
        {
            // Every status from 300 to 399 throws, 304 included. Without a Location header the
            // message names an empty target.
            int c = (int)r.StatusCode;
            if (c >= 300 && c < 400)
            {
                string loc = r.Headers.Location != null ? r.Headers.Location.ToString() : "";
                throw new NasError(Loc.L("NAS preusmerja na ") + loc + Loc.L(" – v nastavitvah vklopi HTTPS ali popravi vrata."));
            }
        }
    }

    // =====================================================================================
    //  GENERIC NAS (ASUSTOR ADM, TERRAMASTER TOS, OPENMEDIAVAULT, …)
    // =====================================================================================
    /// <summary>
    /// Whatever other NAS runs. It almost always speaks SMB, so the one thing worth knowing
    /// is how full it is; the rest is not supported.
    /// </summary>
    public class GenericNas : INasBackend
    {
        /// <summary>
        /// host is null until Configure runs, and Storage returns null while it is null or empty.
        /// </summary>
        private string host;

        /// <summary>
        /// baseUrl is ignored; only the saved local host is used.
        /// </summary>
        public void Configure(string baseUrl, Settings s)
        {
            // The SMB host is the saved local host name or IP.
            host = (s.LocalHost ?? "").Trim();
        }
        public Task<string> Test()
        {
            // The result is fixed and no network contact is made.
            return Task.FromResult(Loc.L("NAS je dosegljiv ✓ (splošni način – brez prijave)"));
        }
        public Task<NasInfo> Info()
        {
            return Task.FromResult(new NasInfo { Model = null, Hostname = host });
        }
        public Task<Utilization> Utilization() { return Task.FromResult<Utilization>(null); }
        public async Task<StorageInfo> Storage()
        {
            if (string.IsNullOrEmpty(host)) return null;
            // Task.Run keeps the blocking native share and disk calls off the caller's thread.
            return await Task.Run(() => SmbSpace.Read(host));
        }

        public Task<List<ContainerInfo>> Containers() { return Task.FromResult<List<ContainerInfo>>(null); }
        /// <summary>
        /// These are not async methods, so the NasError is thrown at call time rather than returned
        /// as a faulted task.
        /// </summary>
        public Task ContainerAction(string action, ContainerInfo c) { throw new NasError(Loc.L("Ni podprto za ta NAS.")); }
        public Task Power(string action) { throw new NasError(Loc.L("Izklop in ponovni zagon nista podprta za ta NAS.")); }
        /// <summary>
        /// Features this path lacks answer with null, or with an empty list for alerts.
        /// </summary>
        public Task<string> UpdateAvailable() { return Task.FromResult<string>(null); }
        public Task<List<string>> Alerts() { return Task.FromResult(new List<string>()); }
        public Task<UpsInfo> Ups() { return Task.FromResult<UpsInfo>(null); }
        public Task Logout() { return Task.FromResult(0); }
    }

    /// <summary>Shared browsing of a Windows host's shares, used by the generic NAS path.</summary>
    public static class SmbSpace
    {
        /// <summary>
        /// The layout must match the native level-1 share record; the Unicode strings are
        /// marshalled from pointers.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private struct SHARE_INFO_1 { public string shi1_netname; public uint shi1_type; public string shi1_remark; }

        [System.Runtime.InteropServices.DllImport("netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int NetShareEnum(string server, int level, out IntPtr buf, int prefmaxlen,
            out int entriesread, out int totalentries, ref int resume);

        [System.Runtime.InteropServices.DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buf);

        /// <summary>Free and total space of the volume behind a path.</summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string dir, out ulong freeForUser,
            out ulong total, out ulong totalFree);

        /// <summary>The host's disk shares, hidden ($) ones excluded. A printer or IPC share
        /// has no disk behind it, so it's skipped by type as well as by name.</summary>
        public static List<string> Shares(string host)
        {
            List<string> names = new List<string>();
            IntPtr buf;
            int read, total, resume = 0;
            // Level 1 asks for name, type and remark. A prefmaxlen of -1 asks for every entry in
            // one buffer, so resume is never reused. Any nonzero return gives an empty list.
            int rc = NetShareEnum(host, 1, out buf, -1, out read, out total, ref resume);
            if (rc != 0) return names;
            try
            {
                // Records sit back to back, so record i starts at buf plus i times the struct
                // size.
                int sz = System.Runtime.InteropServices.Marshal.SizeOf(typeof(SHARE_INFO_1));
                for (int i = 0; i < read; i++)
                {
                    SHARE_INFO_1 s = (SHARE_INFO_1)System.Runtime.InteropServices.Marshal.PtrToStructure(
                        new IntPtr(buf.ToInt64() + i * sz), typeof(SHARE_INFO_1));
                    // A masked low byte of 0 is the disk-share type, so printer and IPC shares
                    // fail it. Names ending in "$" are hidden shares.
                    if ((s.shi1_type & 0xFF) == 0 && !s.shi1_netname.EndsWith("$"))
                        names.Add(s.shi1_netname);
                }
            }
            finally { NetApiBufferFree(buf); }
            return names;
        }

        /// <summary>
        /// Capacity over SMB (\\host\share\): each disk share's volume is queried through its
        /// UNC path. Shares on the same volume are reported once.
        /// </summary>
        public static StorageInfo Read(string host)
        {
            StorageInfo store = new StorageInfo();
            List<string> shares;
            // A failed enumeration returns null, the same result as finding no usable volume.
            try { shares = Shares(host); }
            catch { return null; }
            // Several shares can live on the same volume; one line per volume is kept.
            var seen = new HashSet<string>();
            // At most the first 24 shares are queried.
            foreach (string name in shares.Take(24))
            {
                // A failed call, an exception or a zero total skips the share.
                ulong total, free, avail;
                try
                {
                    // Trailing backslash on purpose: this is the root of the share's volume.
                    if (!GetDiskFreeSpaceEx(@"\\" + host + @"\" + name + @"\", out avail, out total, out free)
                        || total == 0) continue;
                }
                catch { continue; }
                // Two shares reporting the same total and free bytes count as one volume:
                // 4000/1000 seen twice keeps one line.
                string sig = total + "/" + free;
                if (!seen.Add(sig))
                {
                    // Same volume, different share: mark the existing line instead of adding another.
                    VolumeInfo last = store.Volumes.FirstOrDefault(v => v.Total == total);
                    // The marker is appended once only: "media" becomes "media, …", and later
                    // duplicates leave it unchanged.
                    if (last != null && !last.Name.Contains("…")) last.Name += ", …";
                    continue;
                }
                // Used comes from the volume's total free bytes, not from avail, which is the
                // caller's quota-limited free space.
                store.Volumes.Add(new VolumeInfo { Name = name, Total = total, Used = total - free, Status = "normal" });
            }
            return store.Volumes.Count > 0 ? store : null;
        }
    }

    // =====================================================================================
    //  NETWORK DEVICES
    // =====================================================================================
    /// <summary>
    /// A device on the home network, stored as one comma-separated line:
    /// name, host[:port], kind, parent, link.
    /// </summary>
    public class NetDevice
    {
        /// <summary>
        /// Empty Host is written out as "auto" by ToString; Port 0 means no port was given.
        /// </summary>
        public string Name = "", Host = "";
        public int Port;
        public string Kind = "other", Parent = "";
        /// <summary>How it connects: "auto", "wired", "wifi" or "fiber". Optional.</summary>
        public string Link = "auto";

        public static readonly string[] Kinds = { "internet", "modem", "router", "mesh", "switch", "nas", "pc", "tv", "phone", "printer", "camera", "other" };

        /// <summary>
        /// Example: "Box, box:8080, NAS, Router, wifi" gives Name Box, Host box, Port 8080, Kind
        /// nas, Parent Router, Link wifi.
        /// </summary>
        public static NetDevice Parse(string line)
        {
            string[] pts = line.Split(',').Select(x => x.Trim()).ToArray();
            // A line with fewer than three fields, or an empty name, gives null.
            if (pts.Length < 3 || pts[0].Length == 0) return null;
            // The kind is lowercased; a value not in Kinds becomes "other".
            var d = new NetDevice { Name = pts[0], Kind = Kinds.Contains(pts[2].ToLowerInvariant()) ? pts[2].ToLowerInvariant() : "other" };
            string hp = pts[1];
            int colon = hp.LastIndexOf(':');
            int port;
            // Only text after the last colon is tried as a port, and only when that colon is not
            // the first character. Otherwise the whole field stays the host.
            if (colon > 0 && int.TryParse(hp.Substring(colon + 1), out port)) { d.Port = port; hp = hp.Substring(0, colon); }
            d.Host = hp;
            if (pts.Length > 3) d.Parent = pts[3];
            // "kab…", "cab…" or "wired" gives wired, "wi…" gives wifi, and "opt…" or "fiber" gives
            // fiber; anything else is auto. "wired" is tested first, so it is never caught by the
            // "wi" prefix.
            if (pts.Length > 4) { string L = pts[4].ToLowerInvariant(); d.Link = L.StartsWith("kab") || L.StartsWith("cab") || L == "wired" ? "wired" : L.StartsWith("wi") ? "wifi" : L.StartsWith("opt") || L == "fiber" ? "fiber" : "auto"; }
            return d;
        }

        public override string ToString()
        {
            // The Link word that ToString appends must keep a prefix that Parse recognizes, or the
            // link reads back as auto.
            string s = Name + ", " + (Host.Length == 0 ? "auto" : Host) + (Port > 0 ? ":" + Port : "") + ", " + Kind + ", " + Parent;
            if (Link == "wired") s += Loc.L(", kabel");
            else if (Link == "wifi") s += ", wifi";
            else if (Link == "fiber") s += Loc.L(", optika");
            // Trailing spaces and commas are trimmed, so an empty Parent with an auto link leaves
            // no dangling separator.
            return s.TrimEnd(' ', ',');
        }

        /// <summary>
        /// The chain is linked by name: the NAS's Parent uses the same text as the router's Name,
        /// so the two must stay identical.
        /// </summary>
        public static List<NetDevice> Defaults()
        {
            return new List<NetDevice>
            {
                new NetDevice { Name = "Internet", Host = "1.1.1.1", Port = 443, Kind = "internet" },
                new NetDevice { Name = Loc.L("Usmerjevalnik"), Host = "auto", Kind = "router", Parent = "Internet" },
                new NetDevice { Name = "NAS", Host = "", Kind = "nas", Parent = Loc.L("Usmerjevalnik"), Link = "wired" },
            };
        }

        public string Glyph
        {
            get
            {
                // modem, router and mesh share one glyph, and any unmatched kind uses the default
                // glyph.
                switch (Kind)
                {
                    case "internet": return "\uE774";
                    case "modem": case "router": case "mesh": return "\uE701";
                    case "switch": return "\uE839";
                    case "nas": return "\uEDA2";
                    case "pc": return "\uE977";
                    case "tv": return "\uE7F4";
                    case "phone": return "\uE8EA";
                    case "printer": return "\uE749";
                    case "camera": return "\uE722";
                    default: return "\uE946";
                }
            }
        }
    }

    /// <summary>How THIS computer is connected: wired or Wi-Fi, and how strong the signal is.</summary>
    public class PcLink
    {
        /// <summary>
        /// When Wifi is false, Caption ignores every other field.
        /// </summary>
        public bool Wifi;
        public string Ssid, Bssid, Band, Adapter;
        public int? SignalPercent;
        public int? Channel;
        public double? RateMbps;

        /// <summary>
        /// Integer division halves the percentage before subtracting 100: 80 gives -60, 75 gives
        /// 37-100 = -63, 0 gives -100.
        /// </summary>
        public int? Dbm { get { return SignalPercent.HasValue ? (int?)(SignalPercent.Value / 2 - 100) : null; } }
        public string Caption
        {
            get
            {
                if (!Wifi) return Loc.L("kabel");
                var parts = new List<string>();
                if (Dbm.HasValue) parts.Add(Dbm + " dBm");
                if (!string.IsNullOrEmpty(Band)) parts.Add(Band);
                // Parts are joined with " · ", as in "-60 dBm · 5 GHz". With neither dBm nor band,
                // the caption is "Wi-Fi".
                return parts.Count > 0 ? string.Join(" · ", parts) : "Wi-Fi";
            }
        }
    }

    /// <summary>A NAS found on the LAN.</summary>
    public class FoundNas
    {
        public string Ip;
        public string Name;
        public int Port;
        public bool Https;
        /// <summary>
        /// A new instance counts as the Synology kind until Kind is set.
        /// </summary>
        public string Kind = NasKinds.Synology;
        public override string ToString()
        {
            // Kind qnap, Name "box", Ip x and Port 8080 give "QNAP – box – x:8080"; a null Name
            // drops the middle part.
            return NasKinds.Vendor(Kind) + " – " + (Name != null ? Name + " – " : "") + Ip + ":" + Port;
        }
    }
}
