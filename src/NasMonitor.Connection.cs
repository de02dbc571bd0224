/*
 * Chooses how to reach the NAS on each refresh and loads its status into the shared State. A local
 * host is tried first when it answers a TCP probe; otherwise a remote route is resolved through
 * QuickConnect or a direct address. The code then signs in with the stored account and fetches
 * utilization, info, storage and downloads. Each refresh pass carries a generation number, and
 * after each await it is compared with the current one so that results from a superseded pass are
 * dropped. Auth and OTP failures set flags that stop automatic logins until TestLogin clears them.
 * The pause and delete actions use Torrents when it is set, otherwise Client, and then start a
 * non-slow refresh.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace NASBar
{
    // Spremljanje stanja NAS-a in dejanja nad prenosi (pavza, odstranjevanje).
    public partial class NasMonitor
    {
        // Oddaljena pot: QuickConnect ID ali neposreden (ddns) naslov.
        private async Task<QcRoute> ResolveRemote()
        {
            // A non-null ID selects the QuickConnect branch; any other value is treated as a
            // direct address below.
            var qc = QuickConnect.ExtractId(Settings.Remote);
            if (qc != null)
            {
                // A resolved route is reused for 600 seconds, so a route resolved at 12:00:00
                // serves every call until 12:10:00.
                if (route != null && (DateTime.UtcNow - routeResolved).TotalSeconds < 600) return route;
                // Po neuspehu nekaj časa ne poskušamo znova.
                if (DateTime.UtcNow < retryAfter) return null;
                try
                {
                    // On success the error left by an earlier failed attempt is cleared.
                    route = await QuickConnect.Resolve(qc, Log.Write);
                    routeResolved = DateTime.UtcNow;
                    State.Error = null;
                    return route;
                }
                catch (Exception ex)
                {
                    route = null;
                    // Clearing the route and setting a 45-second window makes calls in that window
                    // return null at the check above, without any network traffic.
                    retryAfter = DateTime.UtcNow.AddSeconds(45);
                    State.Error = Root(ex).Message;
                    Log.Write("QuickConnect: " + Root(ex).Message);
                    return null;
                }
            }

            var raw = Settings.Remote.Trim();
            if (!raw.Contains("://")) raw = "https://" + raw;
            Uri uri;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out uri))
            {
                State.Error = Loc.L("Neveljaven oddaljeni naslov");
                return null;
            }
            // The probe has a 4000 ms limit, and its nullable result becomes the route's Ms. This
            // branch caches nothing, so every call probes again.
            var rms = await TcpProbe(uri.Host, uri.Port, 4000);
            if (rms == null) { route = null; return null; }
            // Base keeps the scheme and loses trailing slashes, so paths can be appended to it.
            route = new QcRoute { Base = raw.TrimEnd('/'), Kind = "ddns", Ms = rms.Value };
            return route;
        }

        // Po uspeli oddaljeni poti poišče NAS doma: LAN naslove, ki jih je sporočil QuickConnect.
        private async Task LearnLocal()
        {
            // The timestamp is set before the try, so a failed search also waits the full 10
            // minutes before the next attempt.
            if ((DateTime.UtcNow - lastLanLearn).TotalMinutes < 10) return;
            lastLanLearn = DateTime.UtcNow;
            try
            {
                // Item1 holds the announced addresses, Item2 the port probed as HTTPS and Item3
                // the port probed as HTTP. Only private IPv4 addresses are tried.
                var lan = QuickConnect.LastLan;
                if (lan == null) return;
                foreach (var ip in lan.Item1.Where(QuickConnect.IsPrivateIPv4))
                {
                    // HTTPS ima prednost; HTTP le, če ta ne odgovori.
                    bool https = await TcpProbe(ip, lan.Item2, 800) != null;
                    // An address is skipped when neither port answers within 800 ms.
                    if (!https && await TcpProbe(ip, lan.Item3, 800) == null) continue;
                    // The first address that answers is saved with its port and scheme, and the
                    // loop ends there.
                    Settings.LocalHost = ip;
                    Settings.Port = https ? lan.Item2 : lan.Item3;
                    Settings.Https = https;
                    Settings.Save();
                    Log.Write(Loc.L("Najden lokalni naslov NAS-a: ") + ip + Loc.L(" – doma se odslej povezujem neposredno"));
                    return;
                }
            }
            catch (Exception e) { Log.Write(Loc.L("Iskanje lokalnega naslova: ") + Root(e).Message); }
        }

        /// <summary>
        /// Runs one refresh pass. gen identifies the pass, and includeSlow forces Info and Storage
        /// to be reloaded.
        /// </summary>
        private async Task RefreshCore(bool includeSlow, int gen)
        {
            if (!Settings.IsConfigured)
            {
                State.Connection = AppState.Conn.NotConfigured;
                return;
            }
            // The names and kind are copied before the Synology branch, so other NAS kinds show
            // them too.
            State.SysName = SystemName;
            State.DlName = DownloadsName;
            State.Kind = Settings.Kind;

            if (!Settings.IsSynology)
            {
                await RefreshOther(includeSlow, gen);
                return;
            }

            String baseUrl = null;
            var tunnel = false;

            // Doma ima lokalni naslov prednost; ko smo zunaj, ga preverimo le vsako minuto,
            // sicer ostanemo na zadnji delujoči oddaljeni poti.
            var away = State.Connection == AppState.Conn.Remote;
            // The local host is probed when we are home, or at most once per 60 seconds when away.
            // When away and probed 30 seconds ago, the else branch reuses the cached remote route
            // instead.
            if (Settings.LocalBase != null && (!away || (DateTime.UtcNow - lastLocalProbe).TotalSeconds >= 60))
            {
                lastLocalProbe = DateTime.UtcNow;
                // If this probe fails, baseUrl stays null and the remote resolution below runs.
                var l = await TcpProbe(Settings.LocalHost.Trim(), Settings.Port, 2500);
                if (gen != generation) return; // smo medtem že preklopili drugam
                if (l != null)
                {
                    if (away)
                    {
                        Log.Write(Loc.L("Spet doma – uporabljam lokalni naslov"));
                        // Dropping the route forces a fresh resolution the next time we leave
                        // home.
                        route = null;
                    }
                    State.Connection = AppState.Conn.Online;
                    State.Ms = l.Value;
                    State.RouteLabel = null;
                    baseUrl = Settings.LocalBase;
                }
            }
            else if (away && route != null)
            {
                // The cached route is reused without probing or resolving it again.
                baseUrl = route.Base;
                tunnel = route.UsesTunnel;
            }

            if (baseUrl == null && !string.IsNullOrWhiteSpace(Settings.Remote))
            {
                var r = await ResolveRemote();
                if (gen != generation) return;
                if (r != null)
                {
                    State.Connection = AppState.Conn.Remote;
                    State.Ms = r.Ms;
                    State.RouteLabel = r.KindLabel;
                    baseUrl = r.Base;
                    tunnel = r.UsesTunnel;
                }
                // LearnLocal runs only when no local base is configured.
                if (r != null && Settings.LocalBase == null) await LearnLocal();
            }

            if (baseUrl == null)
            {
                State.Connection = AppState.Conn.Offline;
                State.Util = null; State.Downloads = null;
                // An error already set, for example by ResolveRemote, is kept. The hint appears
                // only when no local address exists.
                if (State.Error == null)
                    State.Error = (Settings.LocalBase == null) ? Loc.L("Vpiši lokalni naslov ali QuickConnect ID.") : null;
                return;
            }
            // The credentials are checked after the route is chosen, so the connection state is
            // already set.
            if (!Settings.HasCredentials)
            {
                State.Error = Loc.L("Vpiši uporabnika in geslo DSM v nastavitvah.");
                return;
            }
            // After an auth failure or an OTP request, refreshes stop sending the stored
            // credentials. TestLogin clears both flags before it tries again.
            if (State.AuthBlocked || State.NeedsOtp) return; // ne potiskamo računa v zaklep

            // The client is configured on every pass with the current route. The user name is
            // trimmed, the password is not.
            Client.Configure(baseUrl, Settings.User.Trim(), Settings.Password, Settings.DeviceToken, tunnel);
            try
            {
                try
                {
                    // Code 105 marks an account without admin rights. In a stale pass the filter
                    // fails, and the outer catch returns on the generation check.
                    State.Util = await Client.GetUtilization();
                    State.Limited = false;
                }
                catch (DsmError e) when (e.Code == 105 && gen == generation)
                {
                    // Račun brez skrbniških pravic: prikažemo le prenose in prostor.
                    if (!State.Limited) Log.Write(Loc.L("Prijava brez skrbniških pravic – prikazujem samo prenose in prostor"));
                    State.Limited = true;
                    State.Util = null;
                }
                if (gen != generation) return;
                // Info loads only when slow data is requested or none is cached. A 105 error
                // leaves the previous value in place.
                if (includeSlow || State.Info == null)
                {
                    try { State.Info = await Client.Info(); }
                    catch (DsmError e) when (e.Code == 105) { }
                }
                if (gen != generation) return;
                if (includeSlow || State.Storage == null)
                {
                    // Limited accounts read share space, and any DSM error just clears it.
                    // GetStorage errors go to the outer catch.
                    if (State.Limited)
                    {
                        try { State.Storage = await Client.ShareSpace(); }
                        catch (DsmError) { State.Storage = null; }
                    }
                    else State.Storage = await Client.GetStorage();
                }
                if (gen != generation) return;
                if (Torrents != null) await TorrentRefresh();
                else
                {
                    // Code 102 clears Downloads but lets the pass finish successfully.
                    try { State.Downloads = await Client.GetDownloads(); }
                    catch (DsmError e) when (e.Code == 102)
                    {
                        State.Downloads = null;
                    }
                }
                if (gen != generation) return;
                // The error is cleared only after every step has succeeded in the current pass.
                State.Error = null;
                State.LastOk = DateTime.Now;
                StoreToken();
            }
            catch (DsmError e)
            {
                if (gen != generation) return;
                // These flags make later passes return at the AuthBlocked/NeedsOtp check.
                if (e.NeedsOtp) State.NeedsOtp = true;
                else if (e.IsAuth) State.AuthBlocked = true;
                State.Error = e.Message;
                Log.Write("DSM " + e.Code + ": " + e.Message);
                // For code -2 or any code of 500 and above, InvalidateRoute is called; other DSM
                // codes leave the route alone.
                if (e.Code == -2 || e.Code >= 500) InvalidateRoute();
            }
            catch (Exception ex)
            {
                if (gen != generation) return;
                // A pending certificate mismatch takes precedence, and the message asks the user
                // to confirm it.
                State.Error = CertPins.MismatchKey != null
                    ? Loc.L("Certifikat ") + CertPins.MismatchKey + Loc.L(" se je spremenil – potrdi ga v oknu.")
                    : Loc.L("Povezava z DSM ni uspela: ") + Root(ex).Message;
                Log.Write(Loc.L("Povezava: ") + Root(ex).Message);
                InvalidateRoute();
            }
        }

        /// <summary>
        /// Clears both block flags and picks a route like RefreshCore, but without generation
        /// checks, throttling or the cached-route shortcut. It logs in with the optional OTP and
        /// returns a message instead of throwing.
        /// </summary>
        public async Task<string> TestLogin(String otp)
        {
            State.AuthBlocked = false;
            State.NeedsOtp = false;

            if (!Settings.IsSynology) return await TestOther();

            try
            {
                var baseUrl = Settings.LocalBase;
                var tunnel = false;
                if (baseUrl != null)
                {
                    var l = await TcpProbe(Settings.LocalHost.Trim(), Settings.Port, 2500);
                    if (l == null) baseUrl = null;
                }
                if (baseUrl == null)
                {
                    var r = await ResolveRemote();
                    if (r == null)
                        return Loc.L("NAS ni dosegljiv (ne doma ne prek oddaljenega naslova).") +
                               (State.Error != null ? " " + State.Error : string.Empty);
                    baseUrl = r.Base;
                    tunnel = r.UsesTunnel;
                }

                Client.Configure(baseUrl, Settings.User.Trim(), Settings.Password, Settings.DeviceToken, tunnel);
                await Client.Login(otp);
                StoreToken();
                try
                {
                    // This call only detects limited accounts. DSM errors other than 105 are
                    // ignored and the login still counts as successful.
                    await Client.GetUtilization();
                }
                catch (DsmError e)
                {
                    if (e.Code == 105)
                        return Loc.L("Prijava uspešna ✓ – brez skrbniških pravic: vidiš prenose in prostor");
                }
                return string.IsNullOrEmpty(otp)
                    ? Loc.L("Prijava uspešna ✓")
                    : Loc.L("Prijava uspešna ✓ – DSM si ta računalnik zapomni");
            }
            catch (DsmError e)
            {
                // The same flag rules as in RefreshCore apply, so a failed test keeps automatic
                // refreshes blocked.
                if (e.NeedsOtp) State.NeedsOtp = true;
                else if (e.IsAuth) State.AuthBlocked = true;
                return e.Message;
            }
            catch (Exception ex)
            {
                return Loc.L("Povezava ni uspela: ") + Root(ex).Message;
            }
        }

        // --- dejanja -------------------------------------------------

        public async Task SetPaused(DlTask t, bool paused)
        {
            try
            {
                // Torrents takes an array of ids, and Client takes one id.
                if (Torrents != null) await Torrents.SetPaused(new[] { t.Id }, paused);
                else await Client.SetPaused(paused, t.Id);
            }
            catch (Exception ex) { State.Error = DownloadsName + ": " + Root(ex).Message; Log.Write(Loc.L("Pavza: ") + Root(ex).Message); }
            // The refresh runs whether or not the action failed.
            await Refresh(false);
        }

        // Odstrani končana opravila; datoteke ostanejo na NAS-u.
        public async Task<int> RemoveCompleted()
        {
            var downloads = State.Downloads;
            if (downloads == null) return 0;
            // Tasks with status "finished" or "seeding" are selected; from finished, seeding and
            // downloading tasks, two ids result.
            var finished = downloads.Tasks.Where(t => t.Status == "finished" || t.Status == "seeding").Select(t => t.Id).ToList();
            if (finished.Count == 0) return 0;
            try
            {
                if (Torrents != null) await Torrents.Delete(finished);
                else await Client.DeleteTask(string.Join(",", finished));
                State.Notice = Loc.L("Odstranjenih opravil: ") + finished.Count + Loc.L(" ✓ (datoteke ostanejo)");
            }
            // A failed delete returns 0 and skips the refresh, which would clear State.Error.
            catch (Exception ex) { State.Error = DownloadsName + ": " + Root(ex).Message; return 0; }
            await Refresh(false);
            // The count is the number of ids sent for removal.
            return finished.Count;
        }

        public async Task DeleteTask(DlTask t)
        {
            try
            {
                if (Torrents != null) await Torrents.Delete(new[] { t.Id });
                else await Client.DeleteTask(t.Id);
            }
            catch (Exception ex) { State.Error = DownloadsName + ": " + Root(ex).Message; Log.Write(Loc.L("Brisanje: ") + Root(ex).Message); }
            // The refresh runs after the delete attempt, whether it succeeded or not.
            await Refresh(false);
        }
    }
}
