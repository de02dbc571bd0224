/*
 * Holds product-wide settings: a URL scheme check, a cached test of whether the process runs with
 * package identity, store and update addresses, and network targets that environment variables can
 * override.
 */
namespace NASBar
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public static class Product
    {
        public static bool SafeUrl(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url ?? string.Empty, UriKind.Absolute, out uri) == false) return false;
            // Only absolute URLs pass: https to any host, or plain http to a loopback host. Null
            // or relative input returns false.
            return uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref int length, StringBuilder name);

        private static bool? packaged;

        public static bool IsPackaged
        {
            get
            {
                if (packaged.HasValue) return packaged.Value;
                try
                {
                    int length = 0;
                    // With a zero length and no buffer, the call only reports a status code; any
                    // result other than 15700 counts as packaged. The answer is cached after the
                    // first read.
                    packaged = GetCurrentPackageFullName(ref length, null) != 15700;
                }
                catch
                {
                    packaged = false;
                }

                return packaged.Value;
            }
        }

        public const string BuyUrl = "https://vendor.example/buy";
        public const int TrialDays = 14;

        /// <summary>
        /// Unlike the property getters below, this value is read once when the type is initialised,
        /// so later changes to the variable are not seen.
        /// </summary>
        public static readonly string UpdateUrl = Environment.GetEnvironmentVariable("NASBAR_UPDATE_URL") ?? "https://vendor.example/windows/latest.json";

        public static string LsApi { get { return Environment.GetEnvironmentVariable("NASBAR_LS_API") ?? "https://api.lemonsqueezy.com/v1/licenses/"; } }   // ob vsaki rabi

        // Omrežni naslovi, ki jih okolje lahko preusmeri (testi na 127.0.0.1): cilj iskanja SSDP (host:vrata),
        // prehod namesto prehoda OS, podomrežje iskanja NAS-a (npr. "127.0.0.") in strežnik testa hitrosti. Berejo se ob vsaki rabi.
        public static string SsdpTarget { get { return Environment.GetEnvironmentVariable("NASBAR_SSDP") ?? "239.255.255.250:1900"; } }
        /// <summary>
        /// There is no default, so null means no override is set.
        /// </summary>
        public static string GatewayOverride { get { return Environment.GetEnvironmentVariable("NASBAR_GATEWAY"); } }
        public static string ScanSubnet { get { return Environment.GetEnvironmentVariable("NASBAR_SCAN_SUBNET"); } }
        public static string SpeedTestUrl { get { return Environment.GetEnvironmentVariable("NASBAR_SPEEDTEST_URL") ?? "https://speed.cloudflare.com"; } }

        public const long LsStoreId = 0L; // placeholder: store id

        public const long LsProductId = 0L; // placeholder: product id

        public const string LicensePublicKey = "<RSAKeyValue><Modulus>pM8nhwmWdb2PpP709mjRJB+GT7kVKTKt2D3EytbUqRPpa70eYnX0v2faG7AbkRwGxcjkTzpBrC8Ey0HAd0gTrqyeoIQvUJNN6ZEp6HPQ3qot8OSyrxDBRoXpzoqRSnn4DOhQ94Ml59NPQSdqddu99Bd/F7pY9Y/KHfjcwAkVW7aEPFYYyfvaG2c5poGbC/DnoI15F2JlaQ5L/lOyaSiWOaS96sJkm+z2Eit4yeZkWcwdYnIHKJdAq9qPfK2ub9mtaBIIySBZpZOZ8T6ljD1bc4Qgu3LjxHxGmv/83gcs1gz/77xZfzW322XA7fBoKS6smEbDy2lQFQOf1VivcqpbNw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    }
}
