/*
 * Describes one resolved QuickConnect route: the chosen base URL, its kind and the measured ping
 * time, with a localized label per kind and the exception type used when resolution fails.
 */
using System;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace NASBar
{
    public class QcRoute
    {
        public string Base;
        public string Kind;   // ddns | external | fqdn | relay
        public double Ms;
        /// <summary>
        /// Only relay routes carry the tunnel cookie on their requests; the other kinds are reached
        /// directly.
        /// </summary>
        public bool UsesTunnel { get { return Kind == "relay"; } }
        public string KindLabel
        {
            get
            {
                // fqdn and ddns share one label, and an unknown kind falls back to its raw string.
                switch (Kind)
                {
                    case "fqdn":
                    case "ddns":
                        return Loc.L("DDNS naslov");
                    case "external":
                        return Loc.L("javni IP naslov");
                    case "relay":
                        return Loc.L("Synologyjev posrednik");
                    default:
                        return Kind;
                }
            }
        }
    }

    public class QcException : Exception
    {
        public QcException(string m)
            : base(m)
        {
        }
    }
}
