using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace NASBar
{
    /// <summary>
    /// One saved device: how to reach it on the home LAN or remotely, the account and
    /// the "remember me" device token that lets future logins skip 2FA.
    /// </summary>
    public class NasProfile
    {
        /// <summary>Filled once a login succeeds, so the profile's label is the NAS's own
        /// name from then on.</summary>
        public string LearnedName = "";
        public string Id = "";
        public string Name = "";
        public string LocalHost = "";
        public string Remote = "";
        public string User = "";
        public string PasswordEnc = ""; // DPAPI blob, Base64
        public string DeviceToken = ""; // "remember me" token from a previous sign-in
        /// <summary>The NAS's MAC address.</summary>
        public string NasMac = "";
        /// <summary>Where new downloads are saved (DSM's own destination format, e.g.
        /// "downloads"). Empty means whatever Download Station has as its default.</summary>
        public string DownloadDestination = "";
        /// <summary>The download client paired with this NAS: "auto" to discover what is
        /// installed, or a named client.</summary>
        public string DlKind = "auto";
        public string DlUrl = "";
        public string DlUser = "";
        public string DlPasswordEnc = "";
        /// <summary>Upload button target folder (DSM destination format,
        /// e.g. Downloads/Incoming). Empty uses the default downloads folder.</summary>
        public string UploadFolder = "";
        public int Color;
        public List<ServiceItem> Services = new List<ServiceItem>();
        public List<string> ServicesLearned = new List<string>();
        public int Port = 5001;
        public bool Https = true;
        /// <summary>NAS type, normalised when loaded.</summary>
        public string Kind = "synology";
        /// <summary>Encrypted API key.</summary>
        public string ApiKeyEnc = "";

        /// <summary>True once setup has been completed (a host is filled in).</summary>
        public bool IsConfigured { get { return !string.IsNullOrWhiteSpace(LocalHost) || !string.IsNullOrWhiteSpace(Remote); } }

        public Dictionary<string, object> ToJson() {
            // These keys must match the names FromJson reads. A new field has to be added in both
            // places or it is lost on reload.
            return new Dictionary<string, object> {
                { "Id", Id }, { "Name", Name }, { "LearnedName", LearnedName }, { "LocalHost", LocalHost }, { "Remote", Remote },
                { "User", User }, { "PasswordEnc", PasswordEnc }, { "DeviceToken", DeviceToken },
                { "NasMac", NasMac }, { "DownloadDestination", DownloadDestination }, { "UploadFolder", UploadFolder },
                { "Port", Port }, { "Color", Color }, { "Https", Https }, { "Kind", Kind }, { "ApiKeyEnc", ApiKeyEnc },
                { "DlKind", DlKind }, { "DlUrl", DlUrl }, { "DlUser", DlUser }, { "DlPasswordEnc", DlPasswordEnc },
                { "ServicesLearned", ServicesLearned.ConvertAll(x => (object)x) },
                { "Services", Services.ConvertAll(x => (object)new Dictionary<string, object> {
                    { "Name", x.Name }, { "Port", x.Port }, { "Https", x.Https }, { "Path", x.Path }, { "Kind", x.Kind } }) }
            };
        }

        public static NasProfile FromJson(Dictionary<string, object> d) {
            if (d == null) return null;
            var p = new NasProfile {
                Id = Json.GetStr(d, "Id") ?? "",
                Name = Json.GetStr(d, "Name") ?? "", LearnedName = Json.GetStr(d, "LearnedName") ?? "", LocalHost = Json.GetStr(d, "LocalHost") ?? "", Remote = Json.GetStr(d, "Remote") ?? "",
                User = Json.GetStr(d, "User") ?? "", PasswordEnc = Json.GetStr(d, "PasswordEnc") ?? "", DeviceToken = Json.GetStr(d, "DeviceToken") ?? "",
                NasMac = Json.GetStr(d, "NasMac") ?? "",
                DownloadDestination = Json.GetStr(d, "DownloadDestination") ?? "",
                UploadFolder = Json.GetStr(d, "UploadFolder") ?? "",
                Port = (int)Json.GetNum(d, "Port", 5001), Color = (int)Json.GetNum(d, "Color", 0),
                Https = Json.Get(d, "Https") == null || Json.GetBool(d, "Https"),
                Kind = NasKinds.Normalize(Json.GetStr(d, "Kind")), ApiKeyEnc = Json.GetStr(d, "ApiKeyEnc") ?? "",
                DlKind = Json.GetStr(d, "DlKind") ?? "auto",
                DlUrl = Json.GetStr(d, "DlUrl") ?? "", DlUser = Json.GetStr(d, "DlUser") ?? "", DlPasswordEnc = Json.GetStr(d, "DlPasswordEnc") ?? ""
            };
            // A profile without an Id is discarded entirely, even if its other fields loaded.
            if (p.Id.Length == 0) return null;
            var learned = Json.GetArr(d, "ServicesLearned");
            // Null and empty entries are dropped from the learned list.
            if (learned != null) p.ServicesLearned = learned.Select<object, string>(Json.Str).Where(x => !string.IsNullOrEmpty(x)).ToList();
            foreach (var item in (Json.GetArr(d, "Services") ?? new object[0])) {
                // Array entries that are not objects are skipped.
                var sd = Json.Obj(item); if (sd == null) continue;
                p.Services.Add(new ServiceItem {
                    Name = Json.GetStr(sd, "Name") ?? Loc.L("Storitev"), Port = (int)Json.GetNum(sd, "Port", 80),
                    Https = Json.GetBool(sd, "Https"), Path = Json.GetStr(sd, "Path") ?? "", Kind = Json.GetStr(sd, "Kind") ?? "web"
                });
            }
            return p;
        }
    }
}
