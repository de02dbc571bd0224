/*
 * Reads home routers of several kinds into one shared RouterSnapshot. Detect probes the gateway in
 * parallel (UPnP discovery, a device description fetch and the gateway's web page) and settles on
 * a kind string. Read branches on that same string ("asus", "fritz", "upnp", "ha"), uses SplitHost
 * to parse the entered host with a per-kind default port, and hands off to the matching client.
 * Summary turns a snapshot into a single status line; an unknown kind in Read gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace NASBar {
    /// Enotno branje usmerjevalnika v skupni RouterSnapshot (ločeno od vmesnika).
    public static class RouterTools {

        /// Samodejno zaznaj prehod: preišči UPnP IGD (FRITZ!Box in večina ASUS-a) in preberi
        /// prodajalca; ASUS se zazna tudi brez UPnP. Brez zadetka vrne kind="none".
        public static async Task<RouterGuess> Detect(string gateway) {
            RouterGuess res = new RouterGuess();
            // All three probes start before any await. The already-completed placeholder tasks let
            // the awaits below run unchanged when the gateway is empty.
            Task<Upnp.Device> findTask = IgdClient.Find(gateway, true);
            Task<Upnp.Device> xmlTask = Task.FromResult<Upnp.Device>(null);
            Task<string> htmlTask = Task.FromResult(string.Empty);
            if (!string.IsNullOrEmpty(gateway)) {
                xmlTask = Task.Run(delegate { return IgdClient.FetchDevice(gateway, 1900, 80); });
                htmlTask = Task.Run(async delegate {
                    // 401, 404 ali pretečen čas pomenijo le, da strani ni: prazno, da se zaznavanje ne ustavi
                    try {
                        using (HttpClient cl = IgdClient.NewHttp(3)) {
                            return await cl.GetStringAsync("http://" + gateway).ConfigureAwait(false) ?? string.Empty;
                        }
                    } catch { return string.Empty; }
                });
            }
            // Awaiting only after every probe has started makes the total wait the slowest probe
            // rather than the sum of all three.
            Upnp.Device found = await findTask;
            Upnp.Device gatewayDevice = await xmlTask;
            string html = await htmlTask ?? string.Empty;
            // The device description outranks discovery, so an AVM manufacturer or a FRITZ model
            // returns "fritz" at once, with vendor forced to "AVM".
            if (gatewayDevice != null && ((gatewayDevice.Manufacturer ?? "").Contains("AVM") || (gatewayDevice.Model ?? "").Contains("FRITZ"))) {
                res.Kind = "fritz"; res.Vendor = "AVM"; res.Model = gatewayDevice.Model;
                return res;
            }
            // An empty page (no gateway, or a failed request) never matches. Otherwise either
            // marker is enough, e.g. "<title>ASUS RT-AX</title>".
            bool asusPage = html.IndexOf("ASUSWRT", StringComparison.OrdinalIgnoreCase) >= 0
                || Regex.IsMatch(html, "<title>[^<]*ASUS", RegexOptions.IgnoreCase);
            if (found != null) {
                res.Vendor = IgdClient.Vendor(found.Manufacturer);
                res.Model = found.Model;
                // The ASUS page overrides any other discovered vendor. A device reporting vendor
                // "Foo" whose page title contains ASUS still ends up as kind "asus", vendor
                // "ASUS".
                if ((res.Vendor ?? "") == "ASUS" || asusPage) {
                    res.Kind = "asus"; res.Vendor = "ASUS";
                } else if ((res.Vendor ?? "") == "FRITZ!Box") {
                    res.Kind = "fritz";
                } else {
                    res.Kind = "upnp";
                }
                return res;
            }
            // An ASUS page is reached here only when discovery found nothing.
            if (asusPage) {
                res.Kind = "asus"; res.Vendor = "ASUS";
                return res;
            }
            res.Kind = "none";
            return res;
        }

        /// Razreže vneseno vrednost na gostitelja in vrata; privzeto vrednost vrne, če je vnos
        /// prazen, in dopusti tudi polna URL naslova, ki jih lahko kdo vnese iz navade.
        public static void SplitHost(string text, string fallback, int defPort, out string host, out int port) {
            // A null or blank entry takes the fallback unparsed and keeps the default port.
            host = (text ?? string.Empty).Trim();
            port = defPort;
            if (host.Length == 0) { host = fallback ?? string.Empty; return; }
            host = Regex.Replace(host, @"^https?://", string.Empty, RegexOptions.IgnoreCase).TrimEnd('/');
            int at = host.LastIndexOf(':');
            int p;
            // at > 0 ignores a leading colon. A suffix that is not a number leaves the whole text
            // as host and keeps the default port.
            if (at > 0 && int.TryParse(host.Substring(at + 1), out p)) { port = p; host = host.Substring(0, at); }
        }

        /// Prebere usmerjevalnik glede na izbrani tip.
        public static async Task<RouterSnapshot> Read(string kind, string hostText, string user, string password,
                                                string gateway, Func<Task<List<HAEntity>>> haStates, List<string> haChosen = null) {
            if (kind == "asus") {
                string host;
                int port;
                SplitHost(hostText, gateway, 80, out host, out port);
                AsusSnapshot snap = await AsusClient.Snapshot(host,
                    port, string.IsNullOrWhiteSpace(user) ? "admin" : user.Trim(), password);
                // The node whose IP equals the entered host is treated as the current router;
                // otherwise the first node is used, and with no nodes the result is null.
                AsusNode current = snap.Nodes.FirstOrDefault(delegate(AsusNode n) { return n.Ip == host; })
                    ?? snap.Nodes.FirstOrDefault();
                RouterSnapshot asusSnap = new RouterSnapshot();
                asusSnap.Kind = "asus";
                asusSnap.Asus = snap;
                // More than one node gives "ASUS AiMesh". A single node with a model gives "ASUS "
                // plus that model; otherwise just "ASUS".
                asusSnap.Title = snap.Nodes.Count > 1 ? "ASUS AiMesh"
                    : (current != null && !string.IsNullOrEmpty(current.Model)) ? "ASUS " + current.Model : "ASUS";
                // A count of zero is stored as null so that Summary leaves the device count out.
                asusSnap.Clients = snap.Clients.Count > 0 ? (int?)snap.Clients.Count : null;
                // Firmware fields stay unset when there is no current node.
                if (current != null) { asusSnap.Firmware = current.Current; asusSnap.FirmwareAvailable = current.Available; }
                foreach (AsusNode n in snap.Nodes) {
                    asusSnap.Nodes.Add(new RouterNode {
                        Name = n.Name, Ip = n.Ip, Model = n.Model, Current = n.Current,
                        Available = n.Available, Backhaul = n.Backhaul, Online = n.Online, Rssi = n.Rssi
                    });
                }
                return asusSnap;
            }
            if (kind == "fritz") {
                string host;
                int port;
                // An empty entry defaults to host "fritz.box" on port 49000.
                SplitHost(hostText, "fritz.box", 49000, out host, out port);
                return await FritzClient.Snapshot(host, port,
                    user, password);
            }
            if (kind == "upnp") {
                string host;
                int port;
                SplitHost(hostText, gateway, 0, out host, out port);
                return await IgdClient.Snapshot(host);
            }
            if (kind == "ha") {
                // The haStates callback runs only for this kind; haChosen is passed through as
                // given, including null.
                List<HAEntity> all = await haStates();
                return HaRouter.Snapshot(all, haChosen);
            }
            return null;
        }

        /// Kratek povzetek stanja usmerjevalnika v eni vrstici.
        public static string Summary(RouterSnapshot r) {
            // A null snapshot yields an empty string rather than the "connected" text.
            if (r == null) return string.Empty;
            List<string> parts = new List<string>();
            parts.Add(Loc.L("Povezano ✓"));
            parts.Add(r.Title);
            if (r.Nodes.Count > 1) parts.Add(Loc.L("vozlišč: ") + r.Nodes.Count);
            if (r.Clients != null) parts.Add(Loc.L("naprav: ") + r.Clients);
            if (r.ExternalIP != null) parts.Add(Loc.L("javni IP ") + r.ExternalIP);
            if (r.Rows.Count > 0) parts.Add(Loc.L("senzorjev: ") + r.Rows.Count);
            // Empty parts, such as a null Title, are dropped before joining, so the separators
            // never double up.
            return string.Join(" · ", parts.Where(delegate(string p) { return !string.IsNullOrEmpty(p); }).ToArray());
        }
    }
}
