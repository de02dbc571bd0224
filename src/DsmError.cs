using System;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NASBar
{
    // Napaka, ki jo vrne DSM API, s kodo napake in oznako, ali gre za napako prijave.
    public class DsmError : Exception
    {
        public readonly int Code;
        public readonly bool IsAuth;
        public DsmError(int code, string message, bool isAuth) : base(message) { Code = code; IsAuth = isAuth; }
        public DsmError(int code, string message) : this(code, message, false) { }
        /// <summary>
        /// Only auth errors with code 403 or 404 are taken as asking for a one-time code; any other
        /// code, or a non-auth error, returns false.
        /// </summary>
        public bool NeedsOtp => IsAuth && (Code == 403 || Code == 404);
    }
}
