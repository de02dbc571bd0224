/*
 * Runs the monitor's user-triggered actions (ending a session, uploading files, starting backups,
 * container commands, speed tests) and the throttled network and Home Assistant refreshes. Each
 * action writes its result or error into the shared State, never rethrowing, and calls Fire so the
 * window redraws. Several actions set a last-refresh timestamp to DateTime.MinValue so the
 * following Refresh refetches that data at once. RefreshNetwork probes every configured device,
 * keeps a per-name failure count, and sends notifications when a device's down status changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NASBar;

// ═══════════════ STANJE IN SAMODEJNO OSVEŽEVANJE ═══════════════
public partial class NasMonitor
{
    public async Task KillSession(SessionInfo s)
    {
        try
        {
            // The session is removed from the local list only after the server call succeeds, so
            // the window updates before the next poll.
            await Client!.KillSession(s);
            State.Sessions.RemoveAll(x => x.Id == s.Id);
            State.Notice = Loc.L("Seja uporabnika ") + s.User + Loc.L(" je odklopljena.");
        }
        catch (Exception e) { State.Error = Root(e).Message; }
        // Runs after failure too, so the slow extras are refetched on the next refresh either way.
        lastSlowExtras = DateTime.MinValue;
        Fire();
    }

    /// <summary>
    /// Files are uploaded one at a time; a failure sets UploadMessage and the loop moves on, so
    /// only the last file's message remains visible.
    /// </summary>
    public async Task UploadFiles(string[] paths, bool share)
    {
        // ciljna mapa: mapa za nalaganje, sicer mapa za prenose, sicer privzeta mapa NASa
        var folder = (Settings.UploadFolder ?? "").Trim();
        // The folder falls back from the upload folder to the download folder, then the NAS
        // default, and finally "home".
        if (folder.Length == 0) folder = (Settings.DownloadDestination ?? "").Trim();
        if (folder.Length == 0 && State.Limits != null) folder = State.Limits.DefaultDestination ?? "";
        if (folder.Length == 0) folder = "home";
        State.ShareUrl = null;
        State.UploadMessage = null;
        foreach (var path in paths)
        {
            try
            {
                var name = Path.GetFileName(path);
                State.UploadName = name;
                State.UploadPercent = 0;
                Fire();
                // The whole file is read into memory before sending, and progress jumps straight
                // from 0 to 100.
                var data = File.ReadAllBytes(path);
                var remote = await Client!.UploadFile(folder, name, data, null);
                State.UploadPercent = 100;
                Fire();
                if (share)
                {
                    var url = await Client.ShareLink(remote, 0);
                    State.ShareUrl = url;
                    // A clipboard failure is ignored; ShareUrl still holds the link.
                    try { Clipboard.SetText(url); } catch { }
                    State.UploadMessage = name + Loc.L(" naložena v ") + folder + Loc.L(" · povezava je v odložišču");
                }
                else State.UploadMessage = name + Loc.L(" naložena v ") + folder + " ✓";
            }
            catch (Exception e) { State.UploadMessage = Loc.L("Nalaganje ni uspelo: ") + Root(e).Message; }
        }
        State.UploadName = null;
        // -1 marks that no upload is in progress, outside the 0–100 range used during an upload.
        State.UploadPercent = -1;
        Fire();
    }

    public async Task RunBackup(BackupJob j)
    {
        // The job id stays in BackupBusy until after the 1.5 s pause, whether or not the start
        // succeeded.
        State.BackupBusy.Add(j.Id);
        Fire();
        try
        {
            await Client!.RunBackup(j);
            State.Notice = Loc.L("Varnostna kopija »") + j.Name + Loc.L("« se je začela.");
        }
        catch (Exception e) { State.BackupsError = Loc.L("Zagon ni uspel: ") + Root(e).Message; }
        await Task.Delay(1500);
        State.BackupBusy.Remove(j.Id);
        lastBackups = DateTime.MinValue;
        await Refresh(false);
    }

    public async Task ContainerAction(string action, ContainerInfo c)
    {
        // With a Backend, only the other extras are refreshed immediately; otherwise, after a 1.2
        // s pause, a full Refresh runs with lastExtras reset. Errors land in different State
        // fields on the two paths.
        if (Backend != null)
        {
            try
            {
                await Backend.ContainerAction(action, c);
                lastOtherExtras = DateTime.MinValue;
                await RefreshOtherExtras(true);
            }
            catch (Exception e) { State.Error = c.Name + ": " + Root(e).Message; }
            Fire();
            return;
        }
        try { await Client!.ContainerAction(action, c.Name); }
        catch (Exception e) { State.ContainersError = c.Name + ": " + Root(e).Message; }
        await Task.Delay(1200);
        lastExtras = DateTime.MinValue;
        await Refresh(false);
    }

    public async Task RunNasSpeed()
    {
        // A second call while a test is running returns at once.
        if (State.NasSpeedRunning) return;
        var folder = (Settings.DownloadDestination ?? "").Trim();
        if (folder.Length == 0 && State.Limits != null) folder = State.Limits.DefaultDestination ?? "";
        // Unlike uploads, there is no "home" fallback, so without a folder the test reports an
        // error instead of running.
        if (folder.Length == 0)
        {
            State.NasSpeedError = Loc.L("Test potrebuje mapo na NAS-u – nastavi mapo za prenose v Nastavitvah.");
            Fire();
            return;
        }
        State.NasSpeedRunning = true;
        State.NasSpeedError = null;
        Fire();
        try { State.NasSpeed = await Client!.TransferSpeedTest(folder, 64); }
        catch (Exception e) { State.NasSpeedError = Root(e).Message; }
        State.NasSpeedRunning = false;
        Fire();
    }

    public async Task RunNetSpeed()
    {
        if (State.NetSpeedRunning) return;
        State.NetSpeedRunning = true;
        State.NetSpeedError = null;
        NetSpeedPhase = Loc.L("Začenjam …");
        Fire();
        try { State.NetSpeed = await NetTools.InternetSpeed(ShowNetSpeedPhase); }
        catch (Exception e) { State.NetSpeedError = Loc.L("Test hitrosti ni uspel: ") + Root(e).Message; }
        State.NetSpeedRunning = false;
        Fire();
    }

    // Faza testa hitrosti interneta (odzivnost, prenos, pošiljanje) za prikaz v oknu.
    private void ShowNetSpeedPhase(string phase) { NetSpeedPhase = phase; Fire(); }

    public async Task RefreshNetwork(bool force)
    {
        var now = DateTime.UtcNow;
        // Throttled unless forced: a call 15 s after the last one runs while the popup is visible
        // (limit 10 s) but is skipped when hidden (limit 20 s).
        if (!force && (now - lastNet).TotalSeconds < (PopupVisible ? 10 : 20)) return;
        lastNet = now;
        NetTools.Gateway(out var gateway, out var localIp);
        State.Gateway = gateway;
        State.LocalIP = localIp;

        var devices = Settings.Network.ToList();
        var results = await Task.WhenAll(devices.Select(d =>
            NetTools.Probe(HostOf(d), d.Port > 0 ? d.Port : d.Kind == "nas" ? Settings.Port : 0)));
        var map = new Dictionary<string, double?>();
        // Results are keyed by device name, so a later device with the same name overwrites an
        // earlier one.
        for (int i = 0; i < devices.Count; i++) map[devices[i].Name] = results[i];
        State.NetStatus = map;

        if (force || PopupVisible || (now - lastWifi).TotalSeconds >= 60)
        {
            lastWifi = now;
            var pc = await Task.Run(NetTools.WifiLink);
            // A null Wi-Fi result is stored as a link with Wifi false.
            State.Pc = pc ?? new PcLink { Wifi = false };
        }

        // Routers of kind "ha" are refreshed from RefreshHa instead; otherwise the router also
        // refreshes when neither data nor an error exists yet.
        if (Settings.RouterActive && Settings.RouterKind != "ha"
            && ((now - lastRouter).TotalSeconds >= RouterInterval || (State.Router == null && State.RouterError == null)))
        {
            await RefreshRouter();
        }

        foreach (var kv in map)
            netFail[kv.Key] = kv.Value.HasValue ? 0 : (netFail.ContainsKey(kv.Key) ? netFail[kv.Key] : 0) + 1;

        // obvestilo šele po treh zaporednih neuspehih
        var down = new HashSet<string>(RootCauses().Where(d => NotifyKinds.Contains(d.Kind) && netFail.ContainsKey(d.Name) && netFail[d.Name] >= 3)
            .Select(d => d.Name));
        // netDown is null on the first run, so that run only records a baseline and sends nothing.
        if (netDown != null && Settings.NotifyNetwork)
        {
            foreach (var n in down.Where(n => !netDown.Contains(n)))
                Send(n + Loc.L(" ne odgovarja"), NetworkVerdict.Item2, "network");
            // A recovery notice needs a current probe result, not just absence from the down set.
            foreach (var n in netDown.Where(n => !down.Contains(n) && map.ContainsKey(n) && map[n].HasValue))
                Send(n + Loc.L(" spet deluje"), Loc.L("Naprava v omrežju je spet dosegljiva."), "network");
        }
        netDown = down;
    }

    public async Task RefreshHaIfDue(bool force)
    {
        if (!Settings.HaConfigured) return;
        // Throttled to 10 s while the popup is visible and 60 s otherwise.
        if (!force && (DateTime.UtcNow - lastHa).TotalSeconds < (PopupVisible ? 10 : 60)) return;
        await RefreshHa();
    }

    public async Task RefreshHa()
    {
        lastHa = DateTime.UtcNow;
        // Demo mode records the time and redraws without contacting Home Assistant.
        if (Settings.Demo) { Fire(); return; }
        try
        {
            State.HaStates = await HAClient.States(HAClient.Normalize(Settings.HaUrl), Settings.HaToken);
            State.HaError = null;
        }
        catch (Exception e) { State.HaError = Root(e).Message; }
        // HaLoaded becomes true even after a failed fetch, so the window can show the error.
        State.HaLoaded = true;
        if (Settings.RouterKind == "ha" && Settings.HaConfigured && State.HaError == null)
            await RefreshRouter();
        Fire();
    }
}
