using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace NASBar
{
    /// <summary>
    /// Licenca: 14-dnevni preizkus od prvega zagona, ključ s podpisanim dokazilom (RSA, Product.LicensePublicKey)
    /// in aktivacija/preverjanje ključa na strežniku licenc (Product.LsApi).
    /// </summary>
    public class License
    {
        public class Info
        {
            public bool Usable;          // program sme delati: veljavna licenca ali preizkus, ki še teče
            public bool Licensed;        // podpisano dokazilo velja
            public string Tier = string.Empty;
            public int DaysLeft;         // preostali dnevi preizkusa
        }

        public class Reply
        {
            public string Result = string.Empty;   // "valid"; "" = omrežna napaka (stanje ostane); drugo = zavrnitev
            public string Message = string.Empty;
        }

        /// <summary>Stanje brez interneta: licenca, če dokazilo velja za ključ, sicer preizkus od FirstRun.</summary>
        public static Info Current(Settings s)
        {
            string key = (s.LicenseKey ?? string.Empty).Trim();
            Info lic = key.Length == 0 ? null : Verify(s.LicenseBlob, key, s.Email);
            if (lic != null) return lic;
            DateTime first;
            if (!DateTime.TryParseExact(s.FirstRun ?? string.Empty, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out first))
            {
                first = DateTime.Today;
                s.FirstRun = first.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                s.Save();
            }
            // Cele dni od prvega zagona; premik ure nazaj preizkusa ne podaljša.
            int left = Math.Min(Product.TrialDays, Product.TrialDays - (int)(DateTime.Today - first.Date).TotalDays);
            return new Info { Usable = left > 0, DaysLeft = Math.Max(0, left) };
        }

        /// <summary>Preverjanje enega ključa brez interneta: ključ, ki nosi svoj podpis; null, če ne velja.</summary>
        public static Info Check(string key, string email) => Verify(key, null, email);

        // Dokazilo: base64(JSON {key, email, tier}) + "." + base64(podpis RSA-SHA256 nad tem JSON-om).
        // Brez podpisa, ki se ujema s Product.LicensePublicKey, ne velja nič.
        static Info Verify(string proof, string key, string email)
        {
            string[] parts = (proof ?? string.Empty).Trim().Split('.');
            if (parts.Length != 2) return null;
            try
            {
                byte[] data = Convert.FromBase64String(parts[0]), sig = Convert.FromBase64String(parts[1]);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(Product.LicensePublicKey);
                    if (!rsa.VerifyData(data, "SHA256", sig)) return null;
                }
                var d = Json.Obj(Json.Parse(Encoding.UTF8.GetString(data)));
                string k = Json.GetStr(d, "key") ?? string.Empty, e = Json.GetStr(d, "email") ?? string.Empty;
                if (key != null && k != key) return null;   // dokazilo velja le za svoj ključ
                if (e.Length > 0 && !string.Equals(e, (email ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) return null;
                return new Info { Usable = true, Licensed = true, Tier = Json.GetStr(d, "tier") ?? string.Empty };
            }
            catch { return null; }
        }

        /// <summary>
        /// "activate" aktivira ključ na tem računalniku, drugo ("recheck") ga le preveri. Ob uspehu shrani
        /// Email, LicenseTier in LicenseBlob; ob zavrnitvi nastavitev ne spremeni.
        /// </summary>
        public static async Task<Reply> Validate(Settings s, string mode)
        {
            string key = (s.LicenseKey ?? string.Empty).Trim();
            if (key.Length == 0) return new Reply { Result = "empty", Message = Loc.L("Najprej prilepi licenčni ključ.") };
            bool activate = mode == "activate";
            string url = Product.LsApi.TrimEnd('/') + (activate ? "/activate" : "/validate");
            if (!Product.SafeUrl(url)) return new Reply { Message = Loc.L("Aktivacija potrebuje internet: ") + url };
            var form = new Dictionary<string, string> { { "license_key", key } };
            if (activate) form["instance_name"] = Environment.MachineName;
            Dictionary<string, object> d;
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                {
                    http.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
                    var resp = await http.PostAsync(url, new FormUrlEncodedContent(form)).ConfigureAwait(false);
                    // Zavrnitev pride tudi s kodo 4xx; brez JSON-a ni odgovora o ključu.
                    d = Json.Obj(Json.Parse(await Json.ReadText(resp).ConfigureAwait(false)));
                    if (d == null) return new Reply { Message = Loc.L("Aktivacija potrebuje internet: ") + "HTTP " + (int)resp.StatusCode };
                }
            }
            catch (Exception e)
            {
                return new Reply { Message = Loc.L("Aktivacija potrebuje internet: ") + e.Message };
            }
            var lk = Json.GetObj(d, "license_key");
            var meta = Json.GetObj(d, "meta");
            if (!Json.GetBool(d, activate ? "activated" : "valid"))
            {
                string status = Json.GetStr(lk, "status");
                double limit = Json.GetNum(lk, "activation_limit"), used = Json.GetNum(lk, "activation_usage");
                if (status == "disabled" || status == "expired") return new Reply { Result = "disabled", Message = Loc.L("Ključ je onemogočen ali potekel.") };
                if (activate && limit > 0 && used >= limit) return new Reply { Result = "limit", Message = Loc.L("Ključ je aktiviran na največjem dovoljenem številu računalnikov.") };
                return new Reply { Result = "invalid", Message = Loc.L("Ključ ni veljaven – preveri, ali si ga kopiral v celoti.") };
            }
            if ((long)Json.GetNum(meta, "store_id", -1) != Product.LsStoreId || (long)Json.GetNum(meta, "product_id", -1) != Product.LsProductId)
                return new Reply { Result = "product", Message = Loc.L("Ta ključ ni za NASBar.") };
            s.Email = Json.GetStr(meta, "customer_email") ?? s.Email;
            s.LicenseTier = Json.GetStr(meta, "variant_name") ?? string.Empty;
            // Podpisano dokazilo, ki ga strežnik licenc doda odgovoru; brez njega ostane dosedanje.
            s.LicenseBlob = Json.GetStr(d, "blob") ?? s.LicenseBlob;
            s.Save();
            return new Reply { Result = "valid" };
        }
    }
}
