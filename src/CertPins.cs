using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;

namespace NASBar
{
    /// <summary>
    /// Hrani SHA-256 prstne odtise certifikatov ("pin") za gostitelje NAS-a s self-signed certifikatom.
    /// Ob prvem stiku se odtis shrani (TOFU). Če se certifikat kasneje spremeni, se povezava zavrne,
    /// nov odtis se shrani kot čakajoč in uporabnik ga lahko potrdi.
    /// </summary>
    public static class CertPins
    {
        /// <summary>Nastavitve, v katerih so shranjeni odtisi certifikatov.</summary>
        public static Settings Settings;
        /// <summary>
        /// Raised when a pin mismatch is first recorded for a key and after a pending pin is
        /// accepted, so the UI can show or clear the warning.
        /// </summary>
        public static event Action Changed;

        static bool installed;
        static RemoteCertificateValidationCallback previousCallback;

        /// <summary>
        /// Host:port key of the last rejected certificate; TrustPending acts on this key only, so a
        /// newer mismatch replaces the earlier one.
        /// </summary>
        public static string MismatchKey;

        /// <summary>
        /// A chain without errors passes at once. Otherwise the pin key is "host:port" from the
        /// request, for example "nas.local:5001", falling back to the certificate subject when
        /// there is no URI.
        /// </summary>
        public static bool Validate(System.Net.Http.HttpRequestMessage req, X509Certificate2 cert, X509Chain chain,
            SslPolicyErrors errors) =>
            errors == SslPolicyErrors.None || ValidateKey(
                (req?.RequestUri != null ? $"{req.RequestUri.Host.ToLowerInvariant()}:{req.RequestUri.Port}" : null)
                ?? cert?.Subject ?? string.Empty, cert, errors);

        // Globalno preverjanje certifikatov za HttpWebRequest.
        public static void InstallGlobal()
        {
            // The handler is added with +=, so a second call would register it twice; the flag
            // keeps it to one.
            if (installed) return;
            installed = true;
            ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, errors) =>
            {
                if (errors == SslPolicyErrors.None)
                    return true;
                var req = sender as HttpWebRequest;
                var uri = req?.RequestUri;
                var s = Settings;
                // A mismatch on a request that is not an HttpWebRequest, or before Settings is
                // set, is always rejected.
                if (uri == null || s == null)
                    return false;
                string host = uri.Host.ToLowerInvariant();
                // The remote address is read as ResolveRemote reads it (https:// when no scheme is given),
                // so only its exact host counts, not any host that is part of its text.
                string remote = (s.Remote ?? string.Empty).Trim();
                Uri remoteUri;
                // Pin velja samo za gostitelje NAS-a; drugi strežniki z neveljavnim certifikatom so zavrnjeni.
                bool nasHost = s.Profiles.Any(p =>
                    string.Equals((p.LocalHost ?? string.Empty).Trim(), host, StringComparison.OrdinalIgnoreCase)) ||
                    string.Equals((s.LocalHost ?? string.Empty).Trim(), host, StringComparison.OrdinalIgnoreCase) ||
                    Uri.TryCreate(remote.Contains("://") ? remote : "https://" + remote, UriKind.Absolute, out remoteUri) &&
                    string.Equals(remoteUri.Host, host, StringComparison.OrdinalIgnoreCase);
                if (!nasHost)
                    return false;
                // Hashing needs RawData from an X509Certificate2, so a plain X509Certificate is
                // wrapped first.
                var c2 = cert as X509Certificate2 ?? (cert != null ? new X509Certificate2(cert) : null);
                return ValidateKey(host + ":" + uri.Port, c2, errors);
            };
        }

        /// <summary>
        /// Trust on first use: an unknown key is pinned and accepted. A known key passes only if
        /// the SHA-256 hex of the raw certificate matches exactly. Nothing is accepted when
        /// TrustSelfSigned is off.
        /// </summary>
        static bool ValidateKey(string key, X509Certificate2 cert, SslPolicyErrors errors)
        {
            var s = Settings;
            if (s == null || !s.TrustSelfSigned || cert == null) return false;
            string fp;
            using (var sha = SHA256.Create())
                fp = BitConverter.ToString(sha.ComputeHash(cert.RawData)).Replace("-", string.Empty).ToLowerInvariant();
            // Validation callbacks can run on several threads at once, so reads and writes of Pins
            // and PendingPins are serialized on the settings object.
            lock (s)
            {
                if (s.Pins.TryGetValue(key, out string prev))
                {
                    if (prev == fp) return true;
                    // Odtis se ne ujema: nov odtis shranimo kot čakajoč, povezavo pa zavrnemo.
                    if (!s.PendingPins.TryGetValue(key, out string pendingFp) || pendingFp != fp)
                    {
                        s.PendingPins[key] = fp;
                        s.Save();
                    }
                    // The log entry and event fire once per key, not once per rejected request.
                    if (MismatchKey != key)
                    {
                        MismatchKey = key;
                        Log.Write(Loc.L("TLS: certifikat za ") + key + Loc.L(" se je spremenil"));
                        Changed?.Invoke();
                    }
                    return false;
                }
                s.Pins[key] = fp;
                s.Save();
                return true;
            }
        }

        /// <summary>Sprejme čakajoči odtis za zadnji gostitelj, pri katerem se certifikat ni ujemal.</summary>
        public static void TrustPending()
        {
            var s = Settings;
            string key = MismatchKey;
            if (s == null || key == null)
                return;
            lock (s)
            {
                // With no pending fingerprint the pin stays as it was, but the mismatch is still
                // cleared.
                if (s.PendingPins.TryGetValue(key, out string fp))
                {
                    s.Pins[key] = fp;
                    s.PendingPins.Remove(key);
                    s.Save();
                }
            }
            MismatchKey = null;
            Changed?.Invoke();
        }
    }
}
