/*
 * Network side of the monitor: it builds short labels for torrent reports, sends Wake-on-LAN
 * packets, turns containers and packages into service links, polls the router, and works out which
 * device in the chain has failed and how this computer is attached. All of it reads and writes the
 * shared State and Settings, and each step that changes visible state ends in Fire, which raises
 * Updated. RefreshRouter must run before LinkOf and PcAttachment can use mesh data, because it is
 * what copies the router's Asus block into State.Asus. Router notices are deduplicated through
 * keys in notifiedRouter, so each condition is announced once until it clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace NASBar
{
    public partial class NasMonitor
    {
        /// <summary>
        /// A magnet link yields its dn value up to the next '&amp;', with '+' read as a space and
        /// percent-escapes decoded; if decoding throws, the raw value is used. So
        /// "magnet:?xt=…&amp;dn=My+File&amp;tr=…" becomes "My File".
        /// </summary>
        static string ShortName(string url)
        {
            int i = url.IndexOf("dn=", StringComparison.OrdinalIgnoreCase);
            if (url.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase) && i >= 0)
            {
                string n = url.Substring(i + 3);
                int amp = n.IndexOf('&');
                if (amp >= 0) n = n.Substring(0, amp);
                try { return Uri.UnescapeDataString(n.Replace('+', ' ')); } catch { return n; }
            }
            // Any other text longer than 60 characters is cut to 57 characters plus an ellipsis,
            // so an 80-character URL comes back as 58 characters.
            return url.Length > 60 ? url.Substring(0, 57) + "…" : url;
        }

        // show what the NAS actually answered
        void Reported(List<string> added, List<string> failed)
        {
            // One added torrent gets the singular text; two or more get the count in front. The
            // popup notification depends on NotifyDownloads, but failures are always notified.
            if (added.Count > 0)
            {
                State.Notice = (added.Count == 1 ? Loc.L("Torrent dodan na NAS ✓ ") : added.Count + Loc.L(" torrentov dodanih na NAS ✓ ")) + string.Join(", ", added);
                if (Settings.NotifyDownloads) Send(Loc.L("Torrent dodan na NAS"), string.Join(", ", added), "downloads");
            }
            if (failed.Count > 0)
            {
                State.Error = Loc.L("Torrenta ni bilo mogoče dodati: ") + string.Join("; ", failed);
                Send(Loc.L("Torrenta ni bilo mogoče dodati"), string.Join("\n", failed), "downloads");
            }
            // The refresh is started and not awaited, so fresh NAS data arrives later, while Fire
            // updates the UI with the new notice or error right away.
            Task _ = Refresh(false); Fire();
        }

        // MAC address of a device on this network
        static string ResolveMac(string host)
        {
            try
            {
                // Only an IPv4 address is used, because its four bytes are passed to SendARP as
                // one 32-bit integer; a host with no IPv4 address yields null.
                var addr = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                if (addr == null) return null;
                var mac = new byte[6]; uint len = 6;
                // A nonzero result or fewer than six returned bytes counts as failure. Any
                // exception, including a failed DNS lookup, also ends in null.
                if (SendARP(BitConverter.ToInt32(addr.GetAddressBytes(), 0), 0, mac, ref len) != 0 || len < 6) return null;
                // Formatted as six upper-case hex pairs joined by colons, which is a form Wake
                // accepts again after stripping.
                return string.Join(":", mac.Take(6).Select(b => b.ToString("X2")));
            }
            catch { return null; }
        }

        /// <summary>Wake the NAS from another machine – plain Wake-on-LAN magic
        /// packet.</summary>
        public string Wake()
        {
            // Accepts "AA:BB:CC:DD:EE:FF", "AA-BB-…", "AA BB …" or bare hex. Anything that isn't 12
            // characters after stripping is rejected before parsing.
            string hex = (Settings.NasMac ?? "").Replace(":", "").Replace("-", "").Replace(" ", "").Trim();
            // An empty or malformed setting is rejected here, and the returned text tells the user
            // how to supply the address.
            if (hex.Length != 12)
                return Loc.L("MAC naslov NAS-a še ni znan – aplikacija ga zazna doma, ko je NAS prižgan (ali ga vpiši v Nastavitvah).");
            try
            {
                // Each pair of characters is parsed as hex. A non-hex character throws inside
                // Convert.ToByte and is reported through the catch below.
                var mac = Enumerable.Range(0, 6).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
                // The magic packet is 6 bytes of 0xFF followed by the MAC repeated 16 times, so 6
                // + 16 × 6 = 102 bytes.
                var packet = new byte[102];
                for (int i = 0; i < 6; i++) packet[i] = 0xFF;
                for (int i = 0; i < 16; i++) Array.Copy(mac, 0, packet, 6 + i * 6, 6);
                using (var udp = new System.Net.Sockets.UdpClient { EnableBroadcast = true })
                {
                    udp.Send(packet, packet.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 9));
                    udp.Send(packet, packet.Length, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, 7));
                }
                State.WakeMessage = Loc.L("Signal za prebujanje poslan – NAS se zažene v 1–3 minutah.");
                Log.Write(Loc.L("Wake-on-LAN poslan na ") + Settings.NasMac);
                Fire();
                // Null means success; any non-null return is an error message for the caller to
                // show.
                return null;
            }
            catch (Exception e) { return Loc.L("Wake-on-LAN ni uspel: ") + e.Message; }
        }


        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot cause a null dereference.
        /// </summary>
        void Fire() { Action h = Updated; if (h != null) h(); }


        /// <summary>Web services recognised from the running containers and the installed packages.</summary>
        public List<ServiceItem> DetectServices()
        {
            // Each KnownApps entry is used as keywords (Item1), display name (Item2), default port
            // (Item3) and path (Item4). Containers are matched on name plus image, and the first
            // matching entry wins.
            var found = new List<ServiceItem>();
            foreach (ContainerInfo c in State.Containers ?? new List<ContainerInfo>())
            {
                string key = ((c.Name ?? "") + " " + (c.Image ?? "")).ToLowerInvariant();
                var app = KnownApps.FirstOrDefault(a => a.Item1.Any(k => key.Contains(k)));
                if (app == null) continue;
                int port = app.Item3;
                // If the container publishes ports and none of them is the default, its first
                // published port is used. Defaults 8080 with published ports [9000, 9001] give
                // 9000.
                if (c.Ports.Count > 0 && !c.Ports.Contains(app.Item3)) port = c.Ports[0];
                // A second service on a port or under a name that is already listed is skipped, so
                // the earliest container wins.
                if (found.Any(r => r.Port == port) || found.Any(r => r.Name == app.Item2)) continue;
                found.Add(new ServiceItem { Name = app.Item2, Port = port, Path = app.Item4, Kind = "web" });
            }
            foreach (Tuple<string, string, bool> pkg in State.Packages ?? new List<Tuple<string, string, bool>>())
            {
                // Spaces are removed from the package text and hyphens from the keywords, so a
                // hyphenated keyword still matches a package name written with a space.
                string key = (pkg.Item1 + " " + pkg.Item2).ToLowerInvariant().Replace(" ", "");
                var app = KnownApps.FirstOrDefault(a => a.Item1.Any(k => key.Contains(k.Replace("-", ""))));
                // Packages always get the default port, and are skipped if a container already
                // supplied that port or name.
                if (app == null || found.Any(r => r.Port == app.Item3 || r.Name == app.Item2)) continue;
                found.Add(new ServiceItem { Name = app.Item2, Port = app.Item3, Path = app.Item4, Kind = "web" });
            }
            return found;
        }

        // adds each newly detected service once; ones the user removed don't come back
        void LearnServices()
        {
            // A service is recorded in ServicesLearned as "Name|Port" even when a similar entry
            // prevents adding it. This is what stops a service the user deleted from being added
            // again.
            bool changed = false;
            foreach (ServiceItem it in DetectServices())
            {
                string seen = it.Name + "|" + it.Port;
                if (Settings.ServicesLearned.Contains(seen)) continue;
                Settings.ServicesLearned.Add(seen);
                if (!Settings.Services.Any(x => x.Port == it.Port || x.Name.Equals(it.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    Settings.Services.Add(it);
                    Log.Write(Loc.L("Samodejna storitev: ") + it);
                }
                changed = true;
            }
            // A failed save is ignored; the learned keys stay in memory and are saved with the
            // next successful save.
            if (changed) { try { Settings.Save(); } catch { } }
        }

        public string HostOf(NetDevice d)
        {
            // An empty host or "auto" is resolved from context: the NAS uses the trimmed
            // LocalHost, a router or modem uses the detected gateway, and anything else has no
            // host (null).
            string h = (d.Host ?? "").Trim();
            if (h.Length == 0 || h.Equals("auto", StringComparison.OrdinalIgnoreCase))
            {
                if (d.Kind == "nas") return Settings.LocalHost.Trim().Length > 0 ? Settings.LocalHost.Trim() : null;
            }
            if (h.Length == 0 || h.Equals("auto", StringComparison.OrdinalIgnoreCase)) return d.Kind == "router" || d.Kind == "modem" ? State.Gateway : null;
            return h;
        }

        double RouterInterval
        {
            get
            {
                // Seconds between router reads. An asus router is read every 600 s while the popup
                // is open and every 21600 s otherwise. After an error the interval is 120 s if a
                // router was explicitly chosen, else 1800 s. Otherwise it is 10 s visible and 60 s
                // hidden.
                if (Settings.RouterKind == "asus") return PopupVisible ? 600 : 21600;
                if (State.RouterError != null) return Settings.RouterChosen ? 120 : 1800;
                return PopupVisible ? 10 : 60;
            }
        }

        /// <summary>Reads the router now; the callers keep to its own schedule (60s normally, 10s with the window open).</summary>
        public async Task RefreshRouter()
        {
            // The timestamp is set before the busy check, so a call that finds a read already
            // running still counts as fresh for RouterIfStale.
            lastRouter = DateTime.UtcNow;
            // Branje, ki še teče, se ne podvoji.
            if (routerBusy) return;
            routerBusy = true;
            // Records whether the previous read had data, so the UPnP "lost" notice fires only
            // when a responding router stops answering.
            bool answered = State.Router != null;
            try
            {
                State.Router = await RouterTools.Read(Settings.RouterKind, Settings.RouterHost, Settings.RouterUser, Settings.RouterPassword,
                    State.Gateway, () => Task.FromResult(State.HaStates), Settings.RouterHaEntities);
                State.RouterError = null;
            }
            catch (Exception e) { State.Router = null; State.RouterError = Root(e).Message; }
            finally { routerBusy = false; }
            var r = State.Router;
            // LinkOf and PcAttachment read the AiMesh data from here.
            State.Asus = r != null ? r.Asus : null;
            // Traffic history gets a sample only from a successful read; failed reads leave a gap
            // instead of zeros.
            if (r != null) { History.Add(NASBar.History.M.WanDown, r.RateDown); History.Add(NASBar.History.M.WanUp, r.RateUp); }
            // Vsako obvestilo enkrat: ključ ostane v notifiedRouter, dokler stanje ne mine.
            if (r != null && r.WanUp == false && notifiedRouter.Add("wan") && Settings.NotifyNetwork) Send(Loc.L("Internet ni povezan"), r.Title ?? Loc.L("Usmerjevalnik"), "network");
            else if (r != null && r.WanUp == true && notifiedRouter.Remove("wan") && Settings.NotifyNetwork) Send(Loc.L("Internet povezan"), r.Title ?? Loc.L("Usmerjevalnik"), "network");
            // A firmware version is announced at most once per run through notifiedRouter, and it
            // also needs Settings.FirstNotice to accept the "router:" key.
            if (r != null && !string.IsNullOrEmpty(r.FirmwareAvailable) && notifiedRouter.Add("fw:" + r.FirmwareAvailable) && Settings.NotifyUpdates && Settings.FirstNotice("router:" + r.FirmwareAvailable))
                Send(Loc.L("Na voljo je firmware ") + r.FirmwareAvailable, r.Title ?? Loc.L("Usmerjevalnik"), "network");
            if (r != null) notifiedRouter.Remove("lost");
            else if (answered && Settings.RouterKind == "upnp" && notifiedRouter.Add("lost") && Settings.NotifyNetwork) Send(Loc.L("Usmerjevalnik"), Loc.L("Usmerjevalnik se je prenehal odzivati na UPnP."), "network");
            Fire();
            // RouterIfStale never reads again here, since lastRouter was just set and the
            // threshold is at least 10 s. It only reads when min(RouterInterval, 600) seconds have
            // passed, so even the 21600 s asus interval is capped at 10 minutes. It skips demo
            // mode and an inactive router, and on a remote connection it reads only an "ha"
            // router.
            RouterIfStale();
        }

        // at longer ping intervals the router data would be minutes old – refresh it right away if so
        // don't force the router to be reached when it's the only path to the NAS
        public void RouterIfStale() { if (Settings.Demo) return; if (!Settings.RouterActive || State.Connection == AppState.Conn.Remote && Settings.RouterKind != "ha") return; if ((DateTime.UtcNow - lastRouter).TotalSeconds >= Math.Min(RouterInterval, 600)) { var _ = RefreshRouter(); } }

        /// <summary>
        /// The parent is found by name, and the device itself is excluded, so a device naming
        /// itself as parent has none.
        /// </summary>
        public NetDevice ParentOf(NetDevice d) { return Settings.Network.FirstOrDefault(x => x.Name == d.Parent && !ReferenceEquals(x, d)); }
        /// <summary>
        /// A device counts as down only when it was probed (its key exists), got no answer (null
        /// value) and has a resolvable host; unprobed devices are never down.
        /// </summary>
        bool IsDown(NetDevice d) { double? v; return State.NetStatus.TryGetValue(d.Name, out v) && v == null && HostOf(d) != null; }
        public List<NetDevice> RootCauses()
        {
            // A down device is a root cause unless its direct parent is also down. Only one level
            // is checked, so with A ← B ← C all down, B and C are dropped and only A is reported.
            return Settings.Network.Where(d => IsDown(d) && !(ParentOf(d) != null && IsDown(ParentOf(d)))).ToList();
        }

        /// <summary>What is wrong – the highest point in the chain that doesn't answer.</summary>
        public Tuple<int, string> NetworkVerdict
        {
            get
            {
                // Severity codes: 3 while nothing has been probed yet, 0 all fine, 2 internet or
                // modem/router failure, 1 other devices. The healthy message counts only devices
                // that answered.
                if (State.NetStatus.Count == 0) return Tuple.Create(3, Loc.L("Preverjam omrežje …"));
                var roots = RootCauses();
                if (roots.Count == 0) return Tuple.Create(0, Loc.L("Vse naprave delujejo (") + State.NetStatus.Count(kv => kv.Value != null) + ")");
                var inet = roots.FirstOrDefault(d => d.Kind == "internet");
                if (inet != null)
                {
                    // The provider is blamed when a modem or router was probed and is not down.
                    bool modemUp = Settings.Network.Any(d => (d.Kind == "modem" || d.Kind == "router") && !IsDown(d) && State.NetStatus.ContainsKey(d.Name));
                    return Tuple.Create(2, modemUp ? inet.Name + Loc.L(" ne deluje – modem odgovarja, težava je verjetno pri ponudniku.") : inet.Name + Loc.L(" ne deluje."));
                }
                var modem = roots.FirstOrDefault(d => d.Kind == "modem" || d.Kind == "router");
                if (modem != null) return Tuple.Create(2, modem.Name + Loc.L(" ne odgovarja – preveri napajanje in kable."));
                return Tuple.Create(1, Loc.L("Ne odgovarja: ") + string.Join(", ", roots.Select(d => d.Name).ToArray()));
            }
        }

        // ---- how devices are attached: cable, Wi-Fi, fiber, mesh backhaul ----

        /// <summary>How a device is attached – from data already there (declared link, wireless AP backhaul), else from what we know about it.</summary>
        public string LinkOf(NetDevice d)
        {
            // An explicitly declared link always wins over anything inferred.
            if (d.Link == "wired") return Loc.L("kabel"); if (d.Link == "wifi") return "Wi-Fi"; if (d.Link == "fiber") return Loc.L("optika");
            var a = State.Asus;
            // A mesh unit is matched to an AiMesh node by IP. A "wired" backhaul is shown as
            // cable; any other backhaul label is shown unchanged.
            if (a != null && d.Kind == "mesh") { string host = HostOf(d); var node = a.Nodes.FirstOrDefault(n => n.Ip == host); if (node != null && node.Backhaul != null) return node.Backhaul == "wired" ? Loc.L("kabel") : node.Backhaul; }
            // Infrastructure kinds are assumed cabled. Null means the link is unknown.
            if (d.Kind == "nas" || d.Kind == "router" || d.Kind == "modem" || d.Kind == "switch") return Loc.L("kabel");
            return null;
        }

        // where this computer is now: on the Wi-Fi of which unit, or wired into which port – the router answers with client list and backhaul, AiMesh with client list alone
        // cable trumps Wi-Fi – the router keeps a ghost Wi-Fi records for the port that's empty now
        public Tuple<string, string> PcAttachment()
        {
            var pc = State.Pc; var chosen = Settings.Network.Where(d => d.Kind == "router" || d.Kind == "mesh" || d.Kind == "modem").ToList();
            // The default is the first router, else the first mesh unit or modem, else the first
            // device of any kind.
            string attach = chosen.Where(d => d.Kind == "router").Select(d => d.Name).FirstOrDefault() ?? chosen.Select(d => d.Name).FirstOrDefault() ?? Settings.Network.Select(d => d.Name).FirstOrDefault();
            var a = State.Asus;
            if (a != null && pc != null)
            {
                AsusNode node = null; string band = null;
                // On Wi-Fi, the node is found by the BSSID among its AP MACs. Failing that, this
                // machine is looked up among the router's clients by local IP, which also gives
                // the band.
                if (pc.Wifi && pc.Bssid != null) node = a.Nodes.FirstOrDefault(n => n.ApMacs.Contains(pc.Bssid));
                if (node == null && State.LocalIP != null) { var me = State.Asus.Clients.Values.FirstOrDefault(x => x.Ip == State.LocalIP); if (me != null) { node = a.Nodes.FirstOrDefault(n => n.Mac == me.NodeMac); band = AsusClient.BandLabel(me.Band); } }
                if (node != null)
                {
                    var entry = chosen.FirstOrDefault(d => HostOf(d) == node.Ip); if (entry != null) attach = entry.Name;
                }
                // A client band labelled as cable overrides the PC's own Wi-Fi flag, following the
                // rule above that cable trumps Wi-Fi.
                if (band == Loc.L("kabel")) return Tuple.Create(attach, Loc.L("kabel"));
            }
            return Tuple.Create(attach, pc != null && pc.Wifi ? "Wi-Fi" : Loc.L("kabel"));
        }


        /// <summary>The chosen entities, in their order – empty when nothing has been chosen.</summary>
        public List<HAEntity> HaChosen
        {
            // Demo mode with nothing chosen shows every entity. Otherwise ids keep the user's
            // order, and ids with no current state are dropped.
            get { if (Settings.Demo && Settings.HaEntities.Count == 0) return State.HaStates.ToList();
                return Settings.HaEntities.Select(id => State.HaStates.FirstOrDefault(e => e.Id == id)).Where(e => e != null).ToList();
            }
        }
    }
}
