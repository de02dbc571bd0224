/*
 * Keeps every user setting as a public field, reads it from a JSON file in the roaming AppData
 * folder with Load and writes it back with Save. Passwords, keys and tokens are kept only in their
 * *Enc form, produced by Protect with the current user's DPAPI scope and read back through
 * properties that call Unprotect. The flat NAS fields describe the active NAS. StoreActive copies
 * them into the matching NasProfile in Profiles, and LoadProfile copies a profile back. Save calls
 * StoreActive first, so the file always holds an up-to-date copy of the active profile. Demo mode
 * swaps in other network and service lists but keeps the real ones aside, so those are what Save
 * and StoreActive write.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace NASBar
{
    /// <summary>
    /// All state is in public mutable fields. The password-style properties hold no state of their
    /// own and always derive from the matching *Enc field.
    /// </summary>
    public class Settings
    {
        public string NasName = string.Empty;    // NAS name
        public string LocalHost = string.Empty;  // local address (IPv4, IPv6 or host name)
        /// <summary>
        /// Used together with Https by LocalBase to build the local address. Load falls back to
        /// 5001 when the key is absent.
        /// </summary>
        public int Port = 5001;
        public bool Https = true;
        public string Remote = string.Empty;     // QuickConnect id or host
        public string User = string.Empty;
        /// <summary>
        /// Holds Protect output, never the plain password. Read it through the Password property.
        /// </summary>
        public string PasswordEnc = string.Empty;
        public string DeviceToken = string.Empty;
        public bool StartWithWindows = false;

        // What kind of NAS it is. "synology" is the default.
        public string Kind = "synology";
        public string ApiKeyEnc = string.Empty;     // for kinds that sign in with an API key

        /// <summary>
        /// This is an exact, case-sensitive comparison. It depends on Load and LoadProfile passing
        /// Kind through NasKinds.Normalize.
        /// </summary>
        public bool IsSynology { get { return Kind == "synology"; } }
        // Where the download data comes from - not necessarily the same as how you sign in.
        public string DlKind = "auto";
        public string DlUrl = string.Empty;
        public string DlUser = string.Empty;
        public string DlPasswordEnc = string.Empty;
        // Accept a NAS with a self-signed certificate.
        public bool TrustSelfSigned = true;
        /// <summary>
        /// Load raises any stored value below 10 up to 10. Assigning the field directly is not
        /// checked.
        /// </summary>
        public int RefreshSeconds = 20;

        public bool HasCredentials
        {
            get
            {
                // The API-key check comes first. A kind that uses an API key but has none saved
                // falls through to the generic check and then to the user/password check. ApiKey
                // decrypts on every read.
                if (NasKinds.UsesApiKey(Kind) && !string.IsNullOrEmpty(ApiKey)) return true;
                // A generic NAS needs no sign-in.
                if (Kind == "generic") return true;
                // The user name must contain a non-whitespace character, while the password only
                // has to be non-empty. A password that fails to decrypt comes back empty and so
                // counts as missing.
                return !string.IsNullOrWhiteSpace(User) && !string.IsNullOrEmpty(Password);
            }
        }

        public string ApiKey
        {
            get { return Unprotect(ApiKeyEnc); }
            // The key is trimmed before it is encrypted. Null and empty input store an empty
            // string, because Protect returns empty for empty text.
            set { ApiKeyEnc = Protect((value ?? string.Empty).Trim()); }
        }
        public string DlPassword
        {
            get { return Unprotect(DlPasswordEnc); }
            // Unlike ApiKey and HaToken, the value is not trimmed, so leading and trailing spaces
            // are part of the password.
            set { DlPasswordEnc = Protect(value ?? string.Empty); }
        }
        // The MAC address of the NAS.
        public string NasMac = string.Empty;
        /// <summary>
        /// Both maps are stored as JSON objects. On Load, ReadMap keeps only the entries whose
        /// values are strings.
        /// </summary>
        public Dictionary<string, string> Pins = new Dictionary<string, string>();
        public Dictionary<string, string> PendingPins = new Dictionary<string, string>();

        // The tab we last had open.
        public string Page = "nas";

        // Downloads, remembered per NAS: where Download Station puts the files.
        public string DownloadDestination = string.Empty;
        public string TaskSort = "status";     // what's shown first in the task list
        public bool LimitSchedule = false;
        public bool ChooseFiles = true;
        /// <summary>
        /// Together with NightStartHour, this is read by IsNight. Unlike QuietFrom and QuietTo,
        /// these hours are loaded without clamping.
        /// </summary>
        public int DayStartHour = 7;           // when the day/night switch happens (local time)
        public int NightStartHour = 23;
        public int DayDownKB = 2000;           // day/night download/upload limits
        public int DayUpKB = 500;
        public int NightDownKB = 0;
        public int NightUpKB = 0;
        // Notifications - a master switch plus one per category.
        public bool Notifications = true;      // the master switch: if it's off, nobody gets through
        public bool NotifyNAS = true;
        public bool NotifyStorage = true;
        public bool NotifyDownloads = true;
        public bool NotifyBackup = true;
        public bool NotifySecurity = true;
        public bool NotifyUpdates = true;
        public bool NotifyNetwork = true;
        /// <summary>
        /// Stored and reloaded unchanged. Nothing in this class reads its contents.
        /// </summary>
        public string LastWeekly = string.Empty; // the weekly summary we've already shown
        public bool NotifyWeekly = true;
        public bool QuietHours = false;
        /// <summary>
        /// QuietFrom and QuietTo are hours. Load clamps both into 0..23, and IsQuietNow treats
        /// equal values as "never quiet".
        /// </summary>
        public int QuietFrom = 22;
        public int QuietTo = 7;
        /// <summary>
        /// When the file has a Network array, Load replaces these defaults entirely, even with an
        /// empty list.
        /// </summary>
        public List<NetDevice> Network = NetDevice.Defaults();
        public string RouterKind = "upnp";
        /// <summary>
        /// Load sets this to true for settings in the older router-only format, because that format
        /// implies a router was set up.
        /// </summary>
        public bool RouterChosen = false;   // whether the router question has been answered
        public string RouterHost = string.Empty;
        public string RouterUser = string.Empty;
        public string RouterPasswordEnc = string.Empty;
        public List<string> RouterHaEntities = new List<string>();
        public string HaUrl = string.Empty;        // Home Assistant
        public string HaTokenEnc = string.Empty;   // a long-lived access token
        public List<string> HaEntities = new List<string>();   // entity_ids that show up in the panel
        public int Hotkey = 1;                     // global shortcut; 0 - off
        public bool IntroSeen = false;
        /// <summary>
        /// When the key is absent, Load defaults this to IsConfigured, so an already configured
        /// install skips the wizard.
        /// </summary>
        public bool WizardDone = false;
        public string Appearance = "system";
        public string Language = "auto";           // auto = system, otherwise a language code
        public string UpdateFolder = string.Empty;
        public string LicenseKey = string.Empty;
        public string FirstRun = string.Empty;
        public string LicenseBlob = string.Empty;
        public string Email = string.Empty;
        public string LicenseTier = string.Empty;
        public string TabStyle = "icons";

        // Dashboard layout: card order, which cards are collapsed and which are hidden.
        public bool AutoUpdate = true;
        /// <summary>
        /// A string-to-string map, saved as a JSON object and read back through ReadMap.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> CardOrder = new System.Collections.Generic.Dictionary<string, string>();
        public List<string> CardCollapsed = new List<string>();
        public List<string> CardHidden = new List<string>();
        /// <summary>
        /// Keys separated by '|', oldest first. FirstNotice reads and rewrites this string.
        /// </summary>
        public string NotifiedUpdates = string.Empty; // which updates we've already told you about
        /// <summary>
        /// Example: with 30 keys stored, a new key makes 31, so Skip(1) drops the oldest one. A
        /// save failure is ignored and the method still returns true, with the key kept in memory
        /// for the rest of the session.
        /// </summary>
        public bool FirstNotice(string key)
        {
            // Returns whether it's new (and therefore worth a pop-up) - and remembers it, so we
            // never say it twice. We keep at most thirty.
            var list = (NotifiedUpdates ?? string.Empty).Split('|').Where(s => s.Length > 0).ToList();
            // List.Contains compares exactly, so keys that differ only in case count as different
            // notices.
            if (list.Contains(key)) return false;
            list.Add(key);
            if (list.Count > 30) list = list.Skip(list.Count - 30).ToList();
            NotifiedUpdates = string.Join("|", list);
            // Save already catches and logs its own exceptions, so this try only shields the
            // caller from anything else.
            try { Save(); } catch { }
            return true;
        }
        public bool IsQuietNow(DateTime now)
        {
            // When QuietFrom equals QuietTo, there is no quiet period at all, rather than a full
            // day.
            if (!QuietHours || QuietFrom == QuietTo) return false;
            int h = now.Hour;
            // When the range doesn't wrap, the test is from <= h < to. When it wraps past
            // midnight, it is h >= from or h < to. Example: 22 to 7 gives 23 → quiet, 3 → quiet, 7
            // → not quiet, 12 → not quiet.
            return QuietFrom < QuietTo ? h >= QuietFrom && h < QuietTo : h >= QuietFrom || h < QuietTo;
        }
        public string RouterPassword { get { return Unprotect(RouterPasswordEnc); } set { RouterPasswordEnc = Protect(value ?? string.Empty); } }
        public string HaToken { get { return Unprotect(HaTokenEnc); } set { HaTokenEnc = Protect((value ?? string.Empty).Trim()); } }
        /// <summary>
        /// Only the encrypted field is checked. A token that cannot be decrypted still counts as
        /// configured here.
        /// </summary>
        public bool HaConfigured { get { return !string.IsNullOrWhiteSpace(HaUrl) && !string.IsNullOrEmpty(HaTokenEnc); } }
        public bool RouterActive
        {
            get
            {
                // UPnP needs no credentials. The two login-based kinds need a stored password, and
                // "ha" relies on the Home Assistant settings. Any other id is inactive.
                switch (RouterKind)
                {
                    case "upnp":    return true;
                    case "asus":
                    case "fritz":   return !string.IsNullOrEmpty(RouterPasswordEnc);
                    case "ha":      return HaConfigured;
                    default:        return false;
                }
            }
        }
        // Whether the given hour falls into the night period, also when night wraps past midnight.
        public bool IsNight(int h)
        {
            // When the day and night hours are equal, the hour is never night.
            int a = DayStartHour, b = NightStartHour;
            if (a == b) return false;
            // Example with day 7 and night 23: h = 23 and h = 3 are night, and h = 12 is day. With
            // day 20 and night 8, night covers hours 8..19.
            return a < b ? h < a || h >= b : h >= b && h < a;
        }

        /// <summary>
        /// The default is one SMB entry on port 445. A Services array in the file replaces it
        /// completely.
        /// </summary>
        public List<ServiceItem> Services = new List<ServiceItem>
            { new ServiceItem { Name = Loc.L("Deljene mape (SMB)"), Port = 445, Kind = "smb" } };

        // Upload destination on the NAS.
        public string UploadFolder = string.Empty;
        public List<string> ServicesLearned = new List<string>();   // which ones we've already checked for a real web page

        // NAS profiles. The flat settings above are the one you're using right now;
        // the rest live in Profiles and are swapped with StoreActive/LoadProfile.
        public List<NasProfile> Profiles = new List<NasProfile>();
        /// <summary>
        /// Holds the Id of the profile that the flat fields belong to. StoreActive fills it with a
        /// new 8-character id when it is empty.
        /// </summary>
        public string ActiveProfile = string.Empty;
        /// <summary>
        /// Indexed by NasProfile.Color and the Color field. ProfileColorNames lists a name for each
        /// entry in the same order, six of each.
        /// </summary>
        public static readonly System.Drawing.Color[] ProfileColors = new System.Drawing.Color[]
        {
            System.Drawing.Color.FromArgb(99, 102, 241), System.Drawing.Color.FromArgb(16, 185, 129), System.Drawing.Color.FromArgb(245, 158, 11),
            System.Drawing.Color.FromArgb(236, 72, 153), System.Drawing.Color.FromArgb(14, 165, 233), System.Drawing.Color.FromArgb(239, 68, 68)
        };
        public static readonly string[] ProfileColorNames = { Loc.L("Vijolična"), Loc.L("Zelena"), Loc.L("Oranžna"), Loc.L("Roza"), Loc.L("Modra"), Loc.L("Rdeča") };

        // Demo mode - fake data instead of a real NAS.
        public bool Demo = false;
        // Mini: the small persistent widget.
        public bool Mini = false;
        /// <summary>
        /// -1 means no saved position. These two values are kept per install, not per profile.
        /// </summary>
        public int MiniX = -1, MiniY = -1;   // where it is the next time it opens - so it doesn't jump
        /// <summary>
        /// An index into ProfileColors. StoreActive copies it into the active profile, and Load
        /// does not range-check it.
        /// </summary>
        public int Color = 0;

        /// <summary>
        /// Resolves to the roaming AppData folder plus "NASBar". Save creates the folder when it is
        /// missing.
        /// </summary>
        public static string Dir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NASBar");
            }
        }
        static string FilePath { get { return Path.Combine(Dir, "settings.json"); } }

        /// <summary>
        /// Either a local host or a remote id is enough. Load also uses this to default WizardDone.
        /// </summary>
        public bool IsConfigured { get { return !string.IsNullOrWhiteSpace(LocalHost) || !string.IsNullOrWhiteSpace(Remote); } }

        public string Password
        {
            get
            {
                return Unprotect(PasswordEnc);
            }
            set
            {
                PasswordEnc = Protect(value ?? string.Empty);
            }
        }
        public string LocalBase
        {
            get
            {
                string h = (LocalHost ?? string.Empty).Trim();
                if (h.Length == 0) return null;
                return (Https ? "https" : "http") + "://" + h + ":" + Port;
            }
        }

        /// <summary>
        /// Reflection covers only public instance fields. Properties are skipped, since they derive
        /// from the *Enc fields, and so are the private demo lists and the static color arrays.
        /// Lists and dictionaries are assigned by reference, so both objects share them afterwards.
        /// </summary>
        public void CopyFrom(Settings o)
        {
            // Copies ALL the public fields in one shot - new ones are copied automatically, so we can't
            // forget one.
            foreach (System.Reflection.FieldInfo f in typeof(Settings).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
                if (!f.IsInitOnly) f.SetValue(this, f.GetValue(o));
        }

        /// <summary>
        /// Builds a fresh Settings from the file. A missing file, a root value that isn't an
        /// object, or any exception while reading all give the defaults. The order of the steps
        /// matters: the flat fields are read before WizardDone and the Profiles section, so
        /// IsConfigured and StoreActive at the end see the loaded values.
        /// </summary>
        public static Settings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var d = Json.Obj(Json.Parse(File.ReadAllText(FilePath, Encoding.UTF8)));
                    if (d != null)
                    {
                        var s = new Settings();
                        s.NasName = Json.GetStr(d, "NasName") ?? string.Empty;
                        s.LocalHost = Json.GetStr(d, "LocalHost") ?? string.Empty;
                        s.Port = (int)Json.GetNum(d, "Port", 5001);
                        // Booleans whose default is true check whether the key exists at all. An
                        // absent key then means true instead of false.
                        s.Https = Json.Get(d, "Https") != null ? Json.GetBool(d, "Https") : true;
                        s.Remote = Json.GetStr(d, "Remote") ?? string.Empty;
                        s.User = Json.GetStr(d, "User") ?? string.Empty;
                        s.PasswordEnc = Json.GetStr(d, "PasswordEnc") ?? string.Empty;
                        s.DeviceToken = Json.GetStr(d, "DeviceToken") ?? string.Empty;
                        s.Kind = NasKinds.Normalize(Json.GetStr(d, "Kind"));
                        s.ApiKeyEnc = Json.GetStr(d, "ApiKeyEnc") ?? string.Empty;
                        s.DlKind = Json.GetStr(d, "DlKind") ?? "auto";
                        s.DlUrl = Json.GetStr(d, "DlUrl") ?? string.Empty;
                        s.DlUser = Json.GetStr(d, "DlUser") ?? string.Empty;
                        s.DlPasswordEnc = Json.GetStr(d, "DlPasswordEnc") ?? string.Empty;
                        s.TrustSelfSigned = Json.Get(d, "TrustSelfSigned") != null ? Json.GetBool(d, "TrustSelfSigned") : true;
                        // Example: a stored 5 becomes 10, and a stored 30 stays 30.
                        s.RefreshSeconds = Math.Max(10, (int)Json.GetNum(d, "RefreshSeconds", 20));
                        // This value is overwritten from the registry just before Load returns.
                        s.StartWithWindows = Json.GetBool(d, "StartWithWindows");
                        s.Pins = ReadMap(Json.GetObj(d, "Pins"));
                        s.PendingPins = ReadMap(Json.GetObj(d, "PendingPins"));
                        s.NasMac = Json.GetStr(d, "NasMac") ?? string.Empty;
                        s.DownloadDestination = Json.GetStr(d, "DownloadDestination") ?? string.Empty;
                        s.TaskSort = Json.GetStr(d, "TaskSort") ?? "status";
                        s.LimitSchedule = Json.GetBool(d, "LimitSchedule");
                        s.ChooseFiles = Json.Get(d, "ChooseFiles") == null || Json.GetBool(d, "ChooseFiles");
                        s.DayStartHour = (int)Json.GetNum(d, "DayStartHour", 7);
                        s.NightStartHour = (int)Json.GetNum(d, "NightStartHour", 23);
                        s.DayDownKB = (int)Json.GetNum(d, "DayDownKB", 2000);
                        s.DayUpKB = (int)Json.GetNum(d, "DayUpKB", 500);
                        s.NightDownKB = (int)Json.GetNum(d, "NightDownKB", 0);
                        s.NightUpKB = (int)Json.GetNum(d, "NightUpKB", 0);
                        // Applies the same "absent key means on" rule to every notification
                        // switch.
                        Func<string, bool> onByDefault = k => Json.Get(d, k) == null || Json.GetBool(d, k);
                        s.Notifications = onByDefault("Notifications");
                        s.NotifyNAS = onByDefault("NotifyNAS");
                        s.NotifyStorage = onByDefault("NotifyStorage");
                        s.NotifyDownloads = onByDefault("NotifyDownloads");
                        s.NotifyBackup = onByDefault("NotifyBackup");
                        s.NotifySecurity = onByDefault("NotifySecurity");
                        s.NotifyUpdates = onByDefault("NotifyUpdates");
                        s.NotifyNetwork = onByDefault("NotifyNetwork");
                        // Each array element must be a string that NetDevice.Parse accepts. Other
                        // elements are dropped silently.
                        var netDev = Json.GetArr(d, "Network");
                        if (netDev != null)
                        {
                            s.Network = new List<NetDevice>();
                            foreach (var x in netDev)
                            {
                                string line = Json.Str(x);
                                NetDevice nd = line == null ? null : NetDevice.Parse(line);
                                if (nd != null) s.Network.Add(nd);
                            }
                        }
                        // When RouterKind is present, the current format is read. An id missing
                        // from RouterKinds.Ids falls back to "upnp".
                        if (Json.Get(d, "RouterKind") != null)
                        {
                            s.RouterKind = RouterKinds.Ids.Contains(Json.GetStr(d, "RouterKind")) ? Json.GetStr(d, "RouterKind") : "upnp";
                            s.RouterChosen = Json.GetBool(d, "RouterChosen");
                            s.RouterHost = Json.GetStr(d, "RouterHost") ?? string.Empty;
                            s.RouterUser = Json.GetStr(d, "RouterUser") ?? string.Empty;
                            s.RouterPasswordEnc = Json.GetStr(d, "RouterPasswordEnc") ?? string.Empty;
                            var hae = Json.GetArr(d, "RouterHaEntities");
                            if (hae != null) s.RouterHaEntities = hae.Select(x => Json.Str(x)).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                        }
                        else if (!string.IsNullOrEmpty(Json.GetStr(d, "AsusPasswordEnc")))
                        {
                            // Older settings had only the Asus router
                            int port = (int)Json.GetNum(d, "AsusPort", 80);
                            s.RouterKind = "asus";
                            s.RouterChosen = true;   // They had one set up, so it's not a question
                            s.RouterHost = (Json.GetStr(d, "AsusHost") ?? string.Empty).Trim();
                            if (s.RouterHost.Length > 0 && port != 80) s.RouterHost += ":" + port;
                            s.RouterUser = Json.GetStr(d, "AsusUser") ?? "admin";
                            // The value is already Protect output, so it moves into the new field
                            // unchanged.
                            s.RouterPasswordEnc = Json.GetStr(d, "AsusPasswordEnc");
                        }
                        s.HaUrl = Json.GetStr(d, "HaUrl") ?? string.Empty;
                        s.HaTokenEnc = Json.GetStr(d, "HaTokenEnc") ?? string.Empty;
                        var haEntities = Json.GetArr(d, "HaEntities");
                        if (haEntities != null) s.HaEntities = haEntities.Select(x => Json.Str(x)).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                        s.Hotkey = (int)Json.GetNum(d, "Hotkey", 1);
                        s.IntroSeen = Json.GetBool(d, "IntroSeen");
                        s.Appearance = Json.GetStr(d, "Appearance") ?? "system";
                        s.Language = Json.GetStr(d, "Language") ?? "auto";
                        s.UpdateFolder = Json.GetStr(d, "UpdateFolder") ?? string.Empty;
                        s.LicenseKey = Json.GetStr(d, "LicenseKey") ?? string.Empty;
                        s.LicenseBlob = Json.GetStr(d, "LicenseBlob") ?? string.Empty;
                        s.FirstRun = Json.GetStr(d, "FirstRun") ?? string.Empty;
                        s.Email = Json.GetStr(d, "Email") ?? string.Empty;
                        s.LicenseTier = Json.GetStr(d, "LicenseTier") ?? string.Empty;
                        s.AutoUpdate = Json.Get(d, "AutoUpdate") != null ? Json.GetBool(d, "AutoUpdate") : true;
                        s.LastWeekly = Json.GetStr(d, "LastWeekly") ?? string.Empty;
                        s.NotifyWeekly = Json.Get(d, "NotifyWeekly") != null ? Json.GetBool(d, "NotifyWeekly") : true;
                        s.QuietHours = Json.GetBool(d, "QuietHours");
                        // Example: a stored 25 becomes 23, and -3 becomes 0.
                        s.QuietFrom = Math.Max(0, Math.Min(23, (int)Json.GetNum(d, "QuietFrom", 22)));
                        s.QuietTo = Math.Max(0, Math.Min(23, (int)Json.GetNum(d, "QuietTo", 7)));
                        s.CardOrder = ReadMap(Json.GetObj(d, "CardOrder"));
                        var cc = Json.GetArr(d, "CardCollapsed"); if (cc != null) s.CardCollapsed = cc.Select(x => Json.Str(x)).Where(x => !string.IsNullOrEmpty(x)).ToList();
                        var ch = Json.GetArr(d, "CardHidden"); if (ch != null) s.CardHidden = ch.Select(x => Json.Str(x)).Where(x => !string.IsNullOrEmpty(x)).ToList();
                        // When the key is absent, this relies on LocalHost and Remote having been
                        // loaded above.
                        s.WizardDone = Json.Get(d, "WizardDone") != null ? Json.GetBool(d, "WizardDone") : s.IsConfigured;
                        s.NotifiedUpdates = Json.GetStr(d, "NotifiedUpdates") ?? string.Empty;
                        s.Page = Json.GetStr(d, "Page") ?? "nas";
                        s.TabStyle = Json.GetStr(d, "TabStyle") ?? "icons";
                        var svc = Json.GetArr(d, "Services");
                        if (svc != null)
                        {
                            s.Services = new List<ServiceItem>();
                            foreach (var x in svc)
                            {
                                // Array entries that aren't objects are skipped. Missing
                                // properties on an entry get the defaults shown below.
                                var m = Json.Obj(x);
                                if (m == null) continue;
                                s.Services.Add(new ServiceItem {
                                    Name = Json.GetStr(m, "Name") ?? Loc.L("Storitev"),
                                    Port = (int)Json.GetNum(m, "Port", 80),
                                    Https = Json.GetBool(m, "Https"),
                                    Path = Json.GetStr(m, "Path") ?? string.Empty,
                                    Kind = Json.GetStr(m, "Kind") ?? "web"});
                            }
                        }
                        s.UploadFolder = Json.GetStr(d, "UploadFolder") ?? string.Empty;
                        var sl = Json.GetArr(d, "ServicesLearned");
                        if (sl != null) s.ServicesLearned = sl.Select(x => Json.Str(x)).Where(x => !string.IsNullOrEmpty(x)).ToList();
                        s.Demo = Json.GetBool(d, "Demo");
                        s.Mini = Json.GetBool(d, "Mini");
                        s.MiniX = (int)Json.GetNum(d, "MiniX", -1);
                        s.MiniY = (int)Json.GetNum(d, "MiniY", -1);
                        s.Color = (int)Json.GetNum(d, "Color", 0);
                        s.ActiveProfile = Json.GetStr(d, "ActiveProfile") ?? string.Empty;
                        var profs = Json.GetArr(d, "Profiles");
                        // Entries for which NasProfile.FromJson returns null are dropped.
                        if (profs != null) foreach (var x in profs)
                        {
                            var p = NasProfile.FromJson(Json.Obj(x));
                            if (p != null) s.Profiles.Add(p);
                        }
                        // When no profile exists, or none matches ActiveProfile, the flat fields
                        // are stored as a profile. Example: a file without Profiles ends up with
                        // one profile built from its NAS fields. When ActiveProfile is empty,
                        // StoreActive first generates a new id.
                        if (s.Profiles.Count == 0 || s.Profiles.All(p => p.Id != s.ActiveProfile)) s.StoreActive();
                        // The registry, or packaging, decides this value rather than the file, so
                        // the setting reflects what actually runs at sign-in.
                        s.StartWithWindows = Startup.IsEnabled();
                        return s;
                    }
                }
            }
            catch {}
            return new Settings();
        }

        // Reads a JSON object into a string map, skipping values that aren't strings.
        static Dictionary<string, string> ReadMap(Dictionary<string, object> d)
        {
            var m = new Dictionary<string, string>();
            if (d == null) return m;
            foreach (var kv in d)
            {
                var s = Json.Str(kv.Value);
                if (s != null) m[kv.Key] = s;
            }
            return m;
        }

        /// <summary>
        /// Errors are logged and never thrown, so callers cannot tell whether the write succeeded.
        /// The whole file is rewritten from this object each time.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Dir);
                // Runs before the map is built, so the Profiles written below include the current
                // flat NAS fields.
                StoreActive();
                var m = new Dictionary<string, object>();
                m["NasName"] = NasName;
                m["LocalHost"] = LocalHost;
                m["Port"] = Port;
                m["Https"] = Https;
                m["Remote"] = Remote;
                m["User"] = User;
                m["PasswordEnc"] = PasswordEnc;
                m["DeviceToken"] = DeviceToken;
                m["Kind"] = Kind;
                m["ApiKeyEnc"] = ApiKeyEnc;
                m["DlKind"] = DlKind;
                m["DlUrl"] = DlUrl;
                m["DlUser"] = DlUser;
                m["DlPasswordEnc"] = DlPasswordEnc;
                m["TrustSelfSigned"] = TrustSelfSigned;
                m["RefreshSeconds"] = RefreshSeconds;
                m["StartWithWindows"] = StartWithWindows;
                m["Pins"] = Pins;
                m["PendingPins"] = PendingPins;
                m["NasMac"] = NasMac;
                m["Page"] = Page;
                m["TabStyle"] = TabStyle;
                m["DownloadDestination"] = DownloadDestination;
                m["TaskSort"] = TaskSort;
                m["LimitSchedule"] = LimitSchedule;
                m["ChooseFiles"] = ChooseFiles;
                m["DayStartHour"] = DayStartHour;
                m["NightStartHour"] = NightStartHour;
                m["DayDownKB"] = DayDownKB;
                m["DayUpKB"] = DayUpKB;
                m["NightDownKB"] = NightDownKB;
                m["NightUpKB"] = NightUpKB;
                m["NotifyBackup"] = NotifyBackup;
                m["NotifySecurity"] = NotifySecurity;
                m["NotifyUpdates"] = NotifyUpdates;
                m["NotifyNetwork"] = NotifyNetwork;
                // While demo data is active, the saved real list is written instead of the
                // fictional one.
                m["Network"] = (demoSavedNetwork ?? Network).ConvertAll<object>(x => x.ToString());
                m["RouterKind"] = RouterKind;
                m["RouterChosen"] = RouterChosen;
                m["RouterHost"] = RouterHost;
                m["RouterUser"] = RouterUser;
                m["RouterPasswordEnc"] = RouterPasswordEnc;
                m["RouterHaEntities"] = RouterHaEntities.ConvertAll<object>(x => x);
                m["HaUrl"] = HaUrl;
                m["HaTokenEnc"] = HaTokenEnc;
                // Just the ids - the states are live and a stored one would be stale on load.
                m["HaEntities"] = HaEntities.ConvertAll<object>(x => x);
                m["Hotkey"] = Hotkey;
                m["IntroSeen"] = IntroSeen;
                m["Appearance"] = Appearance;
                m["Language"] = Language;
                m["UpdateFolder"] = UpdateFolder;
                m["LicenseKey"] = LicenseKey;
                m["LicenseBlob"] = LicenseBlob;
                m["FirstRun"] = FirstRun;
                m["Email"] = Email;
                m["LicenseTier"] = LicenseTier;
                m["AutoUpdate"] = AutoUpdate;
                m["LastWeekly"] = LastWeekly;
                m["NotifyWeekly"] = NotifyWeekly;
                m["QuietHours"] = QuietHours; m["QuietFrom"] = QuietFrom; m["QuietTo"] = QuietTo;
                m["CardOrder"] = CardOrder;
                m["CardCollapsed"] = CardCollapsed.ConvertAll<object>(x => x);
                m["CardHidden"] = CardHidden.ConvertAll<object>(x => x);
                m["WizardDone"] = WizardDone;
                m["NotifiedUpdates"] = NotifiedUpdates;
                m["Notifications"] = Notifications;
                m["NotifyNAS"] = NotifyNAS;
                m["NotifyStorage"] = NotifyStorage;
                m["NotifyDownloads"] = NotifyDownloads;
                m["ServicesLearned"] = ServicesLearned.ConvertAll<object>(x => x);
                m["UploadFolder"] = UploadFolder;
                m["Demo"] = Demo;
                m["Mini"] = Mini;
                m["MiniX"] = MiniX;
                m["MiniY"] = MiniY;
                m["Color"] = Color;
                m["ActiveProfile"] = ActiveProfile;
                m["Profiles"] = Profiles.ConvertAll<object>(x => x.ToJson());
                m["Services"] = (demoSavedServices ?? Services).ConvertAll<object>(x =>
                    new Dictionary<string, object> { { "Name", x.Name }, { "Port", x.Port }, { "Https", x.Https },
                                                     { "Path", x.Path }, { "Kind", x.Kind } });
                // The file is rewritten in full as UTF-8 JSON.
                File.WriteAllText(FilePath, Json.Serialize(m), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log.Write("Settings save: " + ex.Message);
            }
        }

        // Demo mode swaps in fictional network and service lists; the real ones are kept
        // here and are what gets saved, so demo data never ends up in the settings file.
        List<NetDevice> demoSavedNetwork;
        List<ServiceItem> demoSavedServices;

        /// <summary>
        /// A null argument leaves that list alone. The real list is saved aside only on the first
        /// call, so a second call cannot overwrite it with demo data.
        /// </summary>
        public void BeginDemoData(List<NetDevice> network, List<ServiceItem> services)
        {
            if (network != null) { if (demoSavedNetwork == null) demoSavedNetwork = Network; Network = network; }
            if (services != null) { if (demoSavedServices == null) demoSavedServices = Services; Services = services; }
        }
        public void EndDemo()
        {
            // Calling this outside demo mode changes nothing.
            if (demoSavedNetwork != null) { Network = demoSavedNetwork; demoSavedNetwork = null; }
            if (demoSavedServices != null) { Services = demoSavedServices; demoSavedServices = null; }
        }

        // The current NAS goes into its profile.
        public void StoreActive()
        {
            // Guid "N" format is 32 hex digits, and the first 8 of them serve as the profile id.
            if (string.IsNullOrEmpty(ActiveProfile)) ActiveProfile = Guid.NewGuid().ToString("N").Substring(0, 8);
            var p = Profiles.FirstOrDefault(x => x.Id == ActiveProfile);
            if (p == null) { p = new NasProfile { Id = ActiveProfile }; Profiles.Add(p); }
            p.Name = NasName; p.LocalHost = LocalHost; p.Port = Port; p.Https = Https; p.Remote = Remote;
            p.User = User; p.PasswordEnc = PasswordEnc; p.DeviceToken = DeviceToken; p.NasMac = NasMac; p.Color = Color;
            p.DownloadDestination = DownloadDestination; p.UploadFolder = UploadFolder;
            p.Kind = Kind; p.ApiKeyEnc = ApiKeyEnc; p.DlKind = DlKind; p.DlUrl = DlUrl; p.DlUser = DlUser; p.DlPasswordEnc = DlPasswordEnc;
            // The items are cloned, so later edits to the live list don't change the profile.
            // During demo mode the real services are stored.
            p.Services = (demoSavedServices ?? Services).Select(x => x.Clone()).ToList();
            p.ServicesLearned = ServicesLearned.ToList();
        }
        // Returns false if there's no such NAS - then we leave everything as it is
        public bool LoadProfile(string id)
        {
            // Runs before the lookup, so demo lists are dropped even when the id is unknown.
            EndDemo();
            var p = Profiles.FirstOrDefault(x => x.Id == id);
            if (p == null) return false;
            ActiveProfile = id;
            // The flat fields are overwritten without calling StoreActive first. Edits to the
            // previous profile that were never stored are lost.
            NasName = p.Name; LocalHost = p.LocalHost; Port = p.Port; Https = p.Https; Remote = p.Remote;
            User = p.User; PasswordEnc = p.PasswordEnc; DeviceToken = p.DeviceToken; NasMac = p.NasMac; Color = p.Color;
            DownloadDestination = p.DownloadDestination; UploadFolder = p.UploadFolder;
            // Profile fields may be null, so each gets the same default that Load would use.
            Kind = NasKinds.Normalize(p.Kind); ApiKeyEnc = p.ApiKeyEnc ?? string.Empty; DlKind = p.DlKind ?? "auto"; DlUrl = p.DlUrl ?? string.Empty;
            DlUser = p.DlUser ?? string.Empty; DlPasswordEnc = p.DlPasswordEnc ?? string.Empty;
            // Cloned again, so the live list and the stored profile stay independent.
            Services = p.Services.Select(x => x.Clone()).ToList();
            ServicesLearned = p.ServicesLearned.ToList();
            return true;
        }
        public NasProfile AddProfile(string name)
        {
            // Stores the active NAS first, so its current flat fields are not lost.
            StoreActive();   // Active version - so as not to be lost
            var used = Profiles.Select(x => x.Color).ToList();
            // Picks the lowest color index no profile uses. Example: used {0, 1, 3} gives 2. When
            // all six are taken, FirstOrDefault returns 0.
            int c = Enumerable.Range(0, ProfileColors.Length).FirstOrDefault(z => !used.Contains(z));
            var p = new NasProfile {
                Id = Guid.NewGuid().ToString("N").Substring(0, 8), Name = name, Color = c,
                Services = new List<ServiceItem> { new ServiceItem { Name = Loc.L("Deljene mape (SMB)"), Port = 445, Kind = "smb" } }
            };
            // The new profile is added but not made active. Its NAS fields stay empty until they
            // are filled in.
            Profiles.Add(p);
            return p;
        }
        public void RemoveProfile(string id)
        {
            // With one profile or none, nothing is removed.
            if (Profiles.Count <= 1) return;   // There always has to be at least one NAS left
            Profiles.RemoveAll(x => x.Id == id);
            // Removing the active profile switches to whichever profile is now first. An unknown
            // id removes nothing.
            if (ActiveProfile == id) LoadProfile(Profiles[0].Id);
        }
        public string ProfileLabel(NasProfile p)
        {
            // Tries the user-given name first, then LearnedName, then the local host, then the
            // remote id, then the text "NAS".
            if (!string.IsNullOrWhiteSpace(p.Name)) return p.Name.Trim();
            if (!string.IsNullOrWhiteSpace(p.LearnedName)) return p.LearnedName.Trim();
            if (!string.IsNullOrWhiteSpace(p.LocalHost)) return p.LocalHost.Trim();
            if (!string.IsNullOrWhiteSpace(p.Remote)) return p.Remote.Trim();
            return "NAS";
        }

        /// <summary>
        /// Encrypts with DPAPI in the current-user scope without extra entropy, so only the same
        /// Windows user can decrypt it. When encryption throws, the text is only base64-encoded
        /// behind a "plain:" prefix, which Unprotect recognises.
        /// </summary>
        internal static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return string.Empty;
            try
            {
                byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(data);
            }
            catch
            {
                return "plain:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));
            }
        }

        /// <summary>
        /// Any failure, such as bad base64 or data protected for another user, gives an empty
        /// string, which callers then treat as "not set".
        /// </summary>
        internal static string Unprotect(string enc)
        {
            if (string.IsNullOrEmpty(enc)) return string.Empty;
            try
            {
                if (enc.StartsWith("plain:"))
                    return Encoding.UTF8.GetString(Convert.FromBase64String(enc.Substring(6)));
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(enc), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                return string.Empty;
            }
        }

        public static class Startup
        {
            /// <summary>
            /// This is the per-user Run key under HKEY_CURRENT_USER, so no administrator rights are
            /// needed.
            /// </summary>
            const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
            // Packaged builds: Windows handles startup itself, so the registry isn't touched there
            // and IsEnabled() reports true.
            public static bool IsEnabled()
            {
                if (Product.IsPackaged) return true;
                try
                {
                    // Only the presence of the value is checked, not whether its path matches the
                    // current executable.
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
                        return k != null && k.GetValue("NASBar") != null;
                }
                catch { return false; }
            }

            /// <summary>
            /// Writes the executable path in quotes, so paths with spaces still work. Turning it
            /// off deletes the value, and the false argument means a missing value doesn't throw. A
            /// missing Run key makes this do nothing, and errors are logged.
            /// </summary>
            public static void Set(bool on)
            {
                if (Product.IsPackaged) return;
                try
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key, true))
                    {
                        if (k == null) return;
                        if (on)
                            k.SetValue("NASBar", "\"" + System.Windows.Forms.Application.ExecutablePath + "\"");
                        else
                            k.DeleteValue("NASBar", false);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write(Loc.L("Zagon ob prijavi: ") + ex.Message);
                }
            }
        }
    }
}
