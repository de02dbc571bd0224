/*
 * Holds one service entry with its name, port, HTTPS flag, optional path and kind. Parse reads a
 * comma-separated line into an item, ToString writes the same format back, and Clone copies all
 * five fields.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using System.IO;

namespace NASBar
{
    /// <summary>One service as parsed from a userconf file, or learned from a NAS.</summary>
    public class ServiceItem
    {
        public string Name = "";
        public int Port;
        public bool Https;
        public string Path = "";
        public string Kind = "web";

        public ServiceItem() { }

        /// <summary>Parses Windows userconf.txt / learned lines: "Name, Port[, https][, /path]".</summary>
        public static ServiceItem Parse(string line) {
            var parts = line.Split(',');
            if (parts.Length < 2) return null;
            int port;
            // Lines whose port isn't a number from 1 to 65535 are rejected with null.
            if (!int.TryParse(parts[1].Trim(), out port) || port <= 0 || port > 65535) return null;
            var s = new ServiceItem { Name = parts[0].Trim(), Port = port, Kind = port == 445 ? "smb" : "web" };
            // Fields after the port are matched loosely: "https" in any case sets Https, and a
            // field starting with "/" becomes Path. So "Files, 5001, https, /web" yields Https
            // true and Path "/web".
            for (int i = 2; i < parts.Length; i++) {
                string p = parts[i].Trim();
                if (p.Equals("https", StringComparison.OrdinalIgnoreCase)) s.Https = true;
                else if (p.StartsWith("/")) s.Path = p;
            }
            return s.Name.Length == 0 ? null : s;
        }

        /// <summary>
        /// Kind isn't written out, so Parse derives it again from the port.
        /// </summary>
        public override string ToString() {
            return Name + ", " + Port + (Https ? ", https" : "")
                 + (string.IsNullOrEmpty(Path) ? "" : ", " + Path);
        }

        public ServiceItem Clone() {
            return new ServiceItem { Name = Name, Port = Port, Https = Https, Path = Path, Kind = Kind };
        }
    }
}
