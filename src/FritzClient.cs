/*
 * Reads a FRITZ!Box over TR-064 and turns it into one RouterSnapshot, and also parses its mesh
 * table. Snapshot fetches the device description, checks the Digest login with GetInfo, lets
 * IgdClient.Fill add WAN status, address, link speed and traffic, then counts active hosts from
 * the box's XML host list. The static meter keeps its state between calls, so successive snapshots
 * feed the same throughput history. ParseMesh works on a JSON string on its own and returns the
 * master first, then the slaves with their IP and backhaul.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace NASBar {
    // FRITZ!Box TR-064 client, runs on THIS PC over HTTP :49000 with SOAP Digest auth.
    // Connection state and traffic counters are read through the IGD module's code.
    public static class FritzClient {
        public static async Task<RouterSnapshot> Snapshot(string host, int port, string user, string password) {
            var root = "http://" + host + ":" + port;
            var http = IgdClient.NewHttp();
            Upnp.Device d = null;
            // Any failure to fetch or parse the description is swallowed, so the caller gets a
            // single "not found" error that names host and port.
            try { d = await Upnp.Describe(http, root + "/tr64desc.xml"); } catch {}
            if (d == null) throw new Exception(Loc.L("FRITZ!Box ni najden na ") + host + ":" + port + " (TR-064)");
            var auth = new Upnp.Digest(host + ":" + port, user, password);
            var snap = new RouterSnapshot { Kind = "fritz", Title = IgdClient.Vendor(d.Manufacturer) ?? "FRITZ!Box" };
            // podatki o napravi zahtevajo prijavo: zavrnjena prijava je napaka te vrste, ne »ni podatkov«
            try {
                // Only a 401 turns into a login error that stops the snapshot; any other failure
                // just leaves Model and Firmware unset.
                var info = await Upnp.Call(http, auth, d.Find("DeviceInfo:1"), "GetInfo");
                snap.Model = Upnp.V(info, "NewModelName"); snap.Firmware = Upnp.V(info, "NewSoftwareVersion");
            } catch (Upnp.SoapError e) when (e.Http == 401) {
                throw new Exception(Loc.L("FRITZ!Box je zavrnil prijavo – preveri uporabnika in geslo."));
            } catch {}
            // Not wrapped in a try, so an exception thrown by Fill, including its own no-data
            // error, ends the snapshot here.
            await IgdClient.Fill(http, d, snap, meter, auth);
            // Devices the box currently lists as active, from its XML host list.
            try {
                // The Hosts service is built from a fixed control path and type rather than looked
                // up in the description.
                var hosts = new Upnp.Service {
                    Control = root + "/upnp/control/hosts",
                    Type = "urn:dslforum-org:service:Hosts:1" };
                var hl = await Upnp.TryCall(http, hosts, "X_AVM-DE_GetHostListPath", auth);
                string path;
                if (hl != null && hl.TryGetValue("NewX_AVM-DE_HostListPath", out path)) {
                    // The returned path is relative to the box root; elements are matched by local
                    // name, so XML namespaces do not affect the count.
                    var doc = XDocument.Parse(await http.GetStringAsync(root + path));
                    int active = doc.Descendants().Where(e => e.Name.LocalName == "Item")
                        .Count(it => it.Elements().Any(c => c.Name.LocalName == "Active" && c.Value.Trim() == "1"));
                    snap.Rows.Add(Tuple.Create(Loc.L("Naprave"), active.ToString()));
                }
            } catch {}
            // Failures in the steps above are swallowed, so this is the only place an empty result
            // becomes an error.
            if (snap.Rows.Count == 0 && snap.WanUp == null && snap.ExternalIP == null) throw new Exception("TR-064: no data");
            return snap;
        }

        /// <summary>
        /// One instance serves every FRITZ!Box snapshot, separate from the meter IgdClient uses for
        /// plain UPnP gateways.
        /// </summary>
        static readonly RateMeter meter = new RateMeter();

        internal static string ShortOs(string v) {
            var p = v.Split('.');
            // Three or more dot-separated parts with a first part of at least three characters
            // drop that part and the leading zeros of the second: "113.07.57" becomes "7.57",
            // while "7.57" is returned unchanged.
            return p.Length >= 3 && p[0].Length >= 3 ? p[1].TrimStart('0') + "." + p[2] : v;
        }

        // FRITZ!Box mesh table: nodes with mesh_role master|slave|none. For a slave the
        // backhaul is the interface whose connected link leads to another meshed node.
        public static List<RouterNode> ParseMesh(string json) {
            var list = new List<RouterNode>();
            var root = Json.Obj(Json.Parse(json));
            if (root == null) return list;
            // A missing nodes array gives an empty list, and entries that are not JSON objects are
            // dropped.
            var nodes = (Json.GetArr(root, "nodes") ?? new object[0]).Select(Json.Obj).Where(n => n != null).ToList();
            // Nodes whose role is none, or that are not flagged as meshed, never appear in the
            // result.
            var meshed = nodes.Where(n => Json.GetBool(n, "is_meshed") && (Json.GetStr(n, "mesh_role") == "master" || Json.GetStr(n, "mesh_role") == "slave")).ToList();
            var meshedUids = new HashSet<string>(meshed.Select(n => Json.GetStr(n, "uid") ?? string.Empty));
            // Ordering on role puts the master first and the slaves after it.
            foreach (var n in meshed.OrderBy(n => Json.GetStr(n, "mesh_role") == "master" ? 0 : 1)) {
                var fw = Json.GetStr(n, "device_firmware_version");
                var node = new RouterNode { Name = Json.GetStr(n, "device_name"), Model = Json.GetStr(n, "device_model"),
                    Current = fw == null ? null : ShortOs(fw) };
                var uid = Json.GetStr(n, "uid");
                if (Json.GetStr(n, "mesh_role") == "slave") {
                    foreach (var i in (Json.GetArr(n, "node_interfaces") ?? new object[0]).Select(Json.Obj).Where(x => x != null)) {
                        // The IP is taken from the first interface with a non-empty address, and
                        // only slaves get one.
                        if (node.Ip == null) { var ip = Json.GetStr(i, "ip"); if (!string.IsNullOrEmpty(ip)) node.Ip = ip; }
                        foreach (var l in (Json.GetArr(i, "node_links") ?? new object[0]).Select(Json.Obj).Where(x => x != null)) {
                            if (Json.GetStr(l, "state") != "CONNECTED") continue;
                            // The link can list this node on either side, so the uid on the other
                            // side is taken.
                            var other = Json.GetStr(l, "node_1_uid") == uid ? Json.GetStr(l, "node_2_uid") : Json.GetStr(l, "node_1_uid");
                            // Only links to another meshed node count, and the first one found
                            // fixes the backhaul.
                            if (other == null || !meshedUids.Contains(other) || node.Backhaul != null) continue;
                            var ty = Json.GetStr(i, "type") ?? string.Empty;
                            if (ty == "LAN") node.Backhaul = "wired";
                            else if (ty == "WLAN") {
                                int ch = (int)Json.GetNum(i, "current_channel", 0);
                                // A channel of 0 or a missing channel gives a plain Wi-Fi label;
                                // for example, channel 6 gives 2.4 GHz and channel 36 gives 5 GHz.
                                node.Backhaul = ch == 0 ? "Wi-Fi" : (ch <= 14 ? Loc.L("2,4 GHz") : "5 GHz");
                            } else node.Backhaul = ty;
                        }
                    }
                }
                list.Add(node);
            }
            return list;
        }
    }
}
