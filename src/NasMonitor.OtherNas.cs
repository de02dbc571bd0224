/*
 * Keeps the shared State current for a NAS and for Home Assistant entities, and calls Fire after
 * the Home Assistant and demo paths change it. ReachableBase picks a route by TCP-probing the
 * local host first and the remote address second, and RefreshOther and TestOther pass that base to
 * Backend.Configure before asking it for data. After each await, RefreshOther compares its gen
 * with the generation field and drops the answer if they differ. RefreshOther ends with
 * TorrentRefresh. RefreshOtherExtras is throttled separately and does nothing until Info has been
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace NASBar {
public partial class NasMonitor {
    /// <summary>Pokliči storitev Home Assistanta za entiteto in počakaj na posodobljeno stanje.</summary>
    public async Task HaCall(HAEntity e, string service = "toggle", Dictionary<string, object> extra = null) {
        // In demo mode no request is sent: only "toggle" changes the local state, and any other
        // service just posts a notice.
        if (Settings.Demo) {
            if (service == "toggle") e.State = e.State == "on" ? "off" : "on";   // lažna izmenjava
            State.Notice = Loc.L("Demo: ukaz ") + service + Loc.L(" za ") + e.Name;
            Fire(); return;
        }
        // HaBusy holds the entity id until the call is done, and because exceptions are caught it
        // is removed even when the call fails.
        State.HaBusy.Add(e.Id); Fire();
        // When extra is given, entity_id is written into the caller's own dictionary.
        var data = extra != null ? extra : new Dictionary<string, object>();
        data["entity_id"] = e.Id;
        try {
            await HAClient.Call(HAClient.Normalize(Settings.HaUrl), Settings.HaToken,
                e.Domain, service, data);
        } catch (Exception ex) { State.HaError = Root(ex).Message; }
        // HaBusy stays set for at least 700 ms after the call, and only then does RefreshHa read
        // the states again.
        await Task.Delay(700);
        State.HaBusy.Remove(e.Id);
        await RefreshHa();
    }

    /// <summary>Najde NAS: najprej LAN (lokalni naslov), šele
    /// potem poskusi še oddaljeni naslov (privzeto HTTPS).</summary>
    public async Task<string> ReachableBase(int timeoutMs) {
        bool otherRemote;
        string otherBase = OtherBase(out otherRemote);
        // The local route is tried first, and for the "generic" kind the port to probe comes from
        // GenericProbePort.
        if (Settings.LocalBase != null) {
            string lh = Settings.LocalHost.Trim();
            int lp = Settings.Kind == "generic" ? GenericProbePort() : Settings.Port;
            double? ms = await TcpProbe(lh, lp, timeoutMs);
            // A null RouteLabel marks the local route, and the remote branch sets it to the host.
            if (ms != null) { State.Connection = AppState.Conn.Online; State.Ms = ms.Value; State.RouteLabel = null; return Settings.LocalBase; }
        }
        string rs = (Settings.Remote ?? "").Trim();
        if (rs.Length == 0) return null;
        string url = rs.Contains("://") ? rs : "https://" + rs;
        Uri u;
        if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return null;
        // The remote probe gets 1500 ms more, so a 2500 ms call waits up to 4000 ms.
        double? remoteMs = await TcpProbe(u.Host, u.Port, timeoutMs + 1500);
        if (remoteMs != null) { State.Connection = AppState.Conn.Remote; State.Ms = remoteMs.Value; State.RouteLabel = u.Host; return url.TrimEnd('/'); }
        return null;
    }

    /// <summary>Osveži stanje NAS-a. Generation preveri, da odgovor ne gre v zastaran NAS ali profil.</summary>
    async Task RefreshOther(bool includeSlow, int gen) {
        string active = await ReachableBase(2500);
        // The generation may have changed during the probe, and then the stale result is dropped.
        if (gen != generation) return;
        if (active == null) {
            State.Connection = AppState.Conn.Offline;
            State.Util = null; State.Downloads = null;
            // The setup hint is shown only when no other error is present and neither a local nor
            // a remote address is set.
            if (State.Error == null && Settings.LocalBase == null && string.IsNullOrWhiteSpace(Settings.Remote)) State.Error = Loc.L("Vpiši lokalni naslov NAS-a.");
            return;
        }
        INasBackend b = Backend;
        if (!Settings.HasCredentials) { State.Error = NasKinds.UsesApiKey(Settings.Kind) ? Loc.L("Vpiši API ključ v nastavitvah.") : Loc.L("Vpiši uporabnika in geslo v nastavitvah."); return; }
        // After an auth error no further logins are tried until TestLogin clears the flag.
        if (State.AuthBlocked) return;
        b.Configure(active, Settings);
        try {
            var u = await b.Utilization();
            if (gen != generation) return;   // med izracunom se je NAS menjal — odgovor ne sodi sem
            State.Util = u;
            // Info and Storage are fetched only on a slow pass or when they are still missing,
            // while Utilization is read on every pass.
            if (includeSlow || State.Info == null) State.Info = await b.Info();
            if (gen != generation) return;
            if (includeSlow || State.Storage == null) State.Storage = await b.Storage();
            if (gen != generation) return;
            State.Error = null;
            State.LastOk = DateTime.Now;
        } catch (NasError e) {
            if (gen != generation) return;
            // Once set, AuthBlocked stops every later RefreshOther before login until something
            // clears it, as TestOther does.
            if (e.IsAuth) State.AuthBlocked = true;
            State.Error = e.Message;
            Log.Write(SystemName + ": " + e.Message);
        } catch (Exception e) {
            if (gen != generation) return;
            // A pinned-certificate mismatch takes precedence over the generic connection message.
            State.Error = CertPins.MismatchKey != null
                ? Loc.L("Certifikat ") + CertPins.MismatchKey + Loc.L(" se je spremenil – potrdi ga v oknu.")
                : Loc.L("Povezava z NAS-om ni uspela: ") + Root(e).Message;
            Log.Write(Loc.L("Povezava: ") + Root(e).Message);
        }
        if (gen != generation) return;
        // Torrents are refreshed even after a backend error, because both catch blocks fall
        // through to here.
        await TorrentRefresh();
    }

    /// <summary>Osveži prenose iz torrent-klienta.</summary>
    public async Task TorrentRefresh() {
        ITorrentClient t = Torrents;
        // Without a torrent client, Downloads is cleared except on Synology, where it is left
        // untouched.
        if (t == null) { if (!Settings.IsSynology) State.Downloads = null; return; }
        try { State.Downloads = await t.GetDownloads(); State.DownloadsError = null; }
        catch (Exception e) { State.Downloads = null;
            string em = t.Name + ": " + Root(e).Message;
            // The error is logged only when its text changes, so a failure that keeps repeating is
            // logged once.
            if (State.DownloadsError != em) Log.Write(em);
            State.DownloadsError = em; }
    }

    /// <summary>Vsebniki, UPS, posodobitev in opozorila iz zaledja; največ na 1 min
    /// (odprto okno) oziroma 5 min, razen ob vsiljeni osvežitvi.</summary>
    public async Task RefreshOtherExtras(bool force) {
        INasBackend b = Backend;
        if (b == null || State.AuthBlocked || State.Info == null) return;
        // With the popup closed and the last run 3 minutes ago, 3 < 5 and the call returns.
        if (!force && (DateTime.UtcNow - lastOtherExtras).TotalMinutes < (PopupVisible ? 1 : 5)) return;
        // The timestamp is set before the calls, so a failing run also waits out the interval.
        lastOtherExtras = DateTime.UtcNow;
        try {
            var containers = await b.Containers();
            State.Containers = containers ?? new List<ContainerInfo>();
            // A null result becomes an empty list with ContainersLoaded false.
            State.ContainersLoaded = containers != null;
            State.ContainersError = null;
        } catch (Exception e) { State.ContainersError = Root(e).Message; State.ContainersLoaded = false; }
        // UPS errors are ignored, and State.Ups keeps its previous value.
        try { State.Ups = await b.Ups(); } catch {}
        try {
            string up = await b.UpdateAvailable();
            // A notice is sent only for an update string that differs from the stored one and
            // passes FirstNotice under the "sys:" key.
            if (up != null && up != State.DsmUpdate && Settings.NotifyUpdates && Settings.FirstNotice("sys:" + up))
                Send(Loc.L("Na voljo je posodobitev ") + SystemName, up, "nas");
            State.DsmUpdate = up;
        } catch (Exception e) { Log.Write(SystemName + Loc.L(" posodobitve: ") + Root(e).Message); }
        try {
            var alerts = await b.Alerts();
            State.SystemAlerts = alerts;
            // The first successful pass only records alerts in seenAlerts, and after that only
            // alerts not seen before trigger a notice.
            foreach (var a in alerts)
                if (seenAlerts.Add(a) && alertsInitialized && Settings.NotifyStorage)
                    Send(Loc.L("Opozorilo – ") + NasName, a, "nas");
            alertsInitialized = true;
        } catch (Exception e) { Log.Write(SystemName + Loc.L(" opozorila: ") + Root(e).Message); }
    }

    /// <summary>Preveri dostopnost aktivnega protokola.</summary>
    private async Task<string> TestOther() {
        // The test clears AuthBlocked, so a login is tried again even after an earlier auth error.
        State.AuthBlocked = false;
        string active = await ReachableBase(2500);
        if (active == null) return Loc.L("NAS ni dosegljiv – preveri naslov in vrata.");
        INasBackend b = Backend;
        b.Configure(active, Settings);
        try {
            var r = await b.Test();
            ITorrentClient t = Torrents;
            // A torrent test failure is added to the result text and does not fail the NAS test.
            if (t != null) try { r += " · " + await t.Test(); } catch (Exception e) { r += " · " + t.Name + ": " + Root(e).Message; }
            return r;
        } catch (NasError e) { return e.Message; }
        catch (Exception e) { return Loc.L("Povezava ni uspela: ") + Root(e).Message; }
    }
}
}
