/*
 * Handles the download-related work of the monitor: throttled fetching of speed limits and RSS
 * feeds, a day/night limit schedule, adding links and torrent files, probing service ports,
 * learning the NAS MAC address, power commands and logout on shutdown. Throttling depends on
 * timestamp fields shared between calls (lastLimitsFetch, lastRss, lastServiceCheck, lastMacLearn)
 * and on the nullable lastPeriodNight. Results and errors go into State, and the public methods
 * call Fire() or Reported() to publish them. Adding downloads first calls EnsureConnected, then
 * prefers Torrents and falls back to Client only for a Synology NAS.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Net;
using System.Net.Sockets; using System.Threading; using System.Threading.Tasks;
using System.Windows.Forms;

namespace NASBar
{
    public partial class NasMonitor
    {
        private async Task DownloadExtras(bool force)
        {
            // Without download state, neither RSS nor limits are fetched or scheduled.
            if (State.Downloads == null) return;
            await RssExtras(force);
            // Omejitve na 120 s: NAS SDK klicev ne kliči ob vsakem osveževanju
            if (force || State.Limits == null || (DateTime.UtcNow - lastLimitsFetch).TotalSeconds >= 120)
            {
                // The timestamp is set before the call, so a failed fetch also waits 120 s before
                // the next try.
                lastLimitsFetch = DateTime.UtcNow;
                try { State.Limits = await Client.GetSpeedLimits(); } catch (Exception e) { Log.Write(Loc.L("Omejitve: ") + Root(e).Message); }
            }
            // Urnik omejitev: dnevna/nočna po polni uri.
            if (Settings.LimitSchedule)
            {
                // Because the non-schedule branch resets lastPeriodNight to null, turning the
                // schedule back on applies the current period on the next pass.
                bool night = Settings.IsNight(DateTime.Now.Hour);
                // Limits are sent only when the period changes; on the first pass lastPeriodNight
                // is null, so any hour counts as a change.
                if (lastPeriodNight != night)
                {
                    lastPeriodNight = night;
                    int wantDown = night ? Settings.NightDownKB : Settings.DayDownKB,
                        wantUp = night ? Settings.NightUpKB : Settings.DayUpKB;
                    // Skips the NAS call when the cached limits already equal the wanted ones, but
                    // the period is still recorded as applied.
                    if (!(State.Limits != null && State.Limits.DownKB == wantDown && State.Limits.UpKB == wantUp))
                        try
                        {
                            await Client.SetSpeedLimits(wantDown, wantUp);
                            // A missing Limits object is not created here; the next periodic fetch
                            // fills it.
                            if (State.Limits != null) { State.Limits.DownKB = wantDown; State.Limits.UpKB = wantUp; }
                            Log.Write(Loc.L("Urnik: ") + (night ? Loc.L("nočna") : "dnevna") + Loc.L(" omejitev ↓") + SpeedPreset.Label(wantDown) + " ↑" + SpeedPreset.Label(wantUp));
                        }
                        catch (Exception e)
                        {
                            Log.Write(Loc.L("Urnik omejitve: ") + Root(e).Message);
                            // Clearing the period makes the next pass see a change again and retry
                            // the set.
                            lastPeriodNight = null;
                        }
                }
            }
            else lastPeriodNight = null;
        }

        // Ročna nastavitev omejitev (Posodi -> Omejitve).
        public async Task SetLimits(int downKB, int upKB)
        {
            // Unlike the schedule, a manual set creates Limits when missing so the UI shows the
            // new values; on failure only State.Error changes, and Fire runs either way.
            try { await Client.SetSpeedLimits(downKB, upKB); if (State.Limits == null) State.Limits = new SpeedLimits(); State.Limits.DownKB = downKB; State.Limits.UpKB = upKB; }
            catch (Exception e) { State.Error = Loc.L("Omejitev: ") + Root(e).Message; }
            Fire();
        }

        // Ali je NAS še dosegljiv in pripravljen?
        private async Task<bool> EnsureConnected()
        {
            // Ready means online plus either a torrent client or stored credentials; otherwise one
            // forced Refresh runs and the same condition is checked again.
            if (Torrents != null && State.IsOnline) return true;
            if (State.IsOnline && Settings.HasCredentials) return true;
            await Refresh(true);
            return State.IsOnline && (Torrents != null || Settings.HasCredentials);
        }

        // Ročno osveževanje enega RSS vira.
        public async Task RssRefresh(RssSite site)
        {
            try
            {
                await Client.RssRefresh(site.Id);
                // Updating is set only after the request succeeds, and the 4 s wait gives the NAS
                // time before the feed is read back.
                site.Updating = true;
                Fire();
                await Task.Delay(4000);
            }
            catch (Exception e) { State.Error = "RSS: " + Root(e).Message; }
            lastRss = DateTime.MinValue;
            // The feeds are re-read even when the refresh request failed, since force bypasses the
            // throttle.
            await RssExtras(true);
            Fire();
        }

        // Dodajanje povezave za prenos.
        public async Task AddLink(string url)
        {
            // Null is treated as empty, so null or whitespace-only input returns without touching
            // State.
            url = (url ?? string.Empty).Trim();
            if (url.Length == 0) return;
            if (!await EnsureConnected())
            {
                State.Error = Loc.L("NAS ni dosegljiv – povezave ni bilo mogoče dodati.");
                Fire();
                return;
            }
            try
            {
                // The Torrents client takes precedence; without it only a Synology NAS can add
                // links through Client, and any other NAS gets a NasError.
                if (Torrents != null) await Torrents.AddUrl(url, Destination);
                else
                {
                    if (!Settings.IsSynology) throw new NasError(Loc.L("Za ta NAS ni nastavljen program za prenose (Nastavitve → Prenosi)."), false);
                    await Client.AddUrl(url, Destination);
                }
                // The result is reported as one added name or one failure message.
                Reported(new List<string> { ShortName(url) }, new List<string>());
            }
            catch (Exception e) { Reported(new List<string>(), new List<string> { Root(e).Message }); }
        }

        // RSS viri Download Station in njihove zadnje novice; z odprtim oknom največ na minuto, sicer na 5 minut.
        private async Task RssExtras(bool force)
        {
            // Throttle of 60 s while the popup is visible, otherwise 300 s; for example, 90 s
            // after the last fetch with the popup hidden it returns at once.
            if (!force && (DateTime.UtcNow - lastRss).TotalSeconds < (PopupVisible ? 60 : 300)) return;
            // Stamped before fetching, so a failure also waits out the interval.
            lastRss = DateTime.UtcNow;
            try
            {
                var sites = await Client.RssSites();
                // Sites are read one after another with up to 15 items each, and State.Rss is
                // replaced only after all have loaded.
                foreach (var site in sites) site.Items = await Client.RssItems(site.Id, 15);
                State.Rss = sites;
            }
            // Brez RSS (ali brez pravic) se kartica skrije.
            catch { State.Rss = null; }
        }

        // Dodajanje datotek .torrent (spuščenih na okno ali izbranih).
        public async Task AddTorrentFiles(string[] paths)
        {
            if (paths == null || paths.Length == 0) return;
            if (!await EnsureConnected())
            {
                State.Error = Loc.L("NAS ni dosegljiv – torrenta ni bilo mogoče dodati.");
                Fire();
                return;
            }
            var added = new List<string>();
            var failed = new List<string>();
            // With file choosing turned off, null is passed as the chooser.
            var chooser = Settings.ChooseFiles ? ChooseFiles : null;
            foreach (var path in paths)
            {
                string name = System.IO.Path.GetFileName(path);
                try
                {
                    // Each file is read and sent on its own, so one unreadable file or rejected
                    // torrent does not stop the rest.
                    byte[] data = System.IO.File.ReadAllBytes(path);
                    if (Torrents != null) await Torrents.AddTorrent(data, name, Destination, chooser);
                    else
                    {
                        if (!Settings.IsSynology) throw new NasError(Loc.L("Za ta NAS ni nastavljen program za prenose (Nastavitve → Prenosi)."), false);
                        await Client.AddTorrent(data, name, Destination, chooser);
                    }
                    added.Add(name);
                }
                // Preklicana izbira datotek ni napaka.
                catch (OperationCanceledException) { State.Notice = Loc.L("Torrent preklican: ") + name; }
                catch (Exception e) { failed.Add(name + ": " + Root(e).Message); }
            }
            // One combined report covers every file in the batch.
            Reported(added, failed);
        }

        // Preverjanje storitev na 60 s in učenje MAC naslova NAS-a.
        private async Task CheckServices(bool force)
        {
            if (force || (DateTime.UtcNow - lastServiceCheck).TotalSeconds >= 60)
            {
                lastServiceCheck = DateTime.UtcNow;
                string host = Settings.LocalHost.Trim();
                var services = Settings.Services.ToList();
                // All ports are probed in parallel with a 1500 ms timeout; WhenAll keeps results
                // in the order of services, so index i matches services[i], and a repeated name
                // keeps the later result.
                double?[] results = await Task.WhenAll(services.Select(x => TcpProbe(host, x.Port, 1500)));
                var map = new Dictionary<string, double?>();
                for (int i = 0; i < services.Count; i++) map[services[i].Name] = results[i];
                State.Services = map;
            }
            // The MAC is re-learned every 6 hours, or at once while none is stored, but never more
            // often than every 5 minutes; with no MAC and 3 minutes since the last try, nothing
            // happens.
            if (((DateTime.UtcNow - lastMacLearn).TotalHours >= 6 || string.IsNullOrEmpty(Settings.NasMac))
                && (DateTime.UtcNow - lastMacLearn).TotalMinutes >= 5)
            {
                lastMacLearn = DateTime.UtcNow;
                // The lookup runs on the thread pool so it does not block the caller.
                string mac = await Task.Run(new Func<string>(ReadNasMac));
                // Settings are saved and logged only when a new, different address is found.
                if (mac != null && mac != Settings.NasMac)
                {
                    Settings.NasMac = mac;
                    Settings.Save();
                    Log.Write(Loc.L("MAC NAS-a: ") + mac);
                }
            }
        }

        // Ponovni zagon ali izklop NAS-a.
        public async Task NasPower(string action)
        {
            try
            {
                // Backend is used when present, otherwise Client.
                if (Backend != null) await Backend.Power(action);
                else await Client.Power(action);
                // Any action other than "reboot" gets the power-off messages.
                State.PowerMessage = action == "reboot" ? Loc.L("NAS se znova zaganja … (navadno 2–5 minut)") : Loc.L("NAS se izklaplja … Prižgeš ga z gumbom ali z »Prebudi NAS«.");
                Log.Write(action == "reboot" ? Loc.L("Ukaz: ponovni zagon") : Loc.L("Ukaz: izklop"));
            }
            catch (Exception e)
            {
                State.Error = (action == "reboot" ? Loc.L("Ponovni zagon") : Loc.L("Izklop")) + Loc.L(" ni uspel: ") + Root(e).Message;
            }
            Fire();
        }

        // MAC naslov NAS-a v domačem omrežju.
        private string ReadNasMac() { return ResolveMac(Settings.LocalHost.Trim()); }

        // Shrani zgodovino in se odjavi.
        public async Task Shutdown()
        {
            // History is saved first; errors from either logout are swallowed so shutdown always
            // continues.
            History.Save();
            try { await Client.Logout(); } catch { }
            try { if (backend != null) await backend.Logout(); } catch { }
        }
    }
}
