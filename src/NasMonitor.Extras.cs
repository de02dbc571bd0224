/*
 * Refreshes the slower-changing NAS data (backup jobs, containers, packages, security events, DSM
 * and package updates, UPS and hardware) into State, and sends notifications when something
 * changes. Each group has its own timestamp gate, with shorter intervals while the popup is
 * visible, and force bypasses most of them. RefreshExtras is the entry point and calls
 * NasHardwareExtras from inside its container block. The public setters call Client, mirror a
 * successful change into State and then call Fire so listeners see the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NASBar
{
    public partial class NasMonitor
    {
        private async Task RefreshExtras(bool force)
        {
            // Limited sessions get empty lists with the loaded flags set, so the UI shows the
            // admin-only message instead of waiting. No timestamp is touched, so the first full
            // call after the limit lifts runs every block.
            if (State.Limited)
            {
                State.Backups = new List<BackupJob>();
                State.BackupsLoaded = true;
                State.BackupsError = Loc.L("Varnostne kopije vidi samo skrbnik. V Nastavitve → NAS se prijavi z uporabnikom iz skupine administrators.");
                State.Containers = new List<ContainerInfo>();
                State.ContainersLoaded = true;
                State.ContainersError = null;
                State.Security = null;
                State.DsmUpdate = null;
                return;
            }

            DateTime now = DateTime.UtcNow;
            // Backups refresh every 15 s with the popup open and every 120 s otherwise. The
            // timestamp is set before the awaits, so an overlapping call does not fetch them a
            // second time.
            if (force || (now - lastBackups).TotalSeconds >= (PopupVisible ? 15 : 120))
            {
                lastBackups = now;
                List<BackupJob> jobs = new List<BackupJob>();
                List<string> errors = new List<string>();
                bool anyLoaded = false;
                try
                {
                    jobs.AddRange(await Client.ActiveBackupJobs());
                    anyLoaded = true;
                }
                catch (DsmError ex)
                {
                    // Code 102 is left out of the error text and also leaves anyLoaded false, so
                    // that source counts as absent rather than failed.
                    if (ex.Code != 102)
                    {
                        errors.Add(ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(Root(ex).Message);
                }
                try
                {
                    jobs.AddRange(await Client.HyperBackupJobs());
                    anyLoaded = true;
                }
                catch (DsmError ex)
                {
                    if (ex.Code != 102)
                    {
                        errors.Add(ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(Root(ex).Message);
                }
                State.Backups = jobs;
                State.BackupsLoaded = true;
                // Errors win over the absence message. For example, if Active Backup throws 102
                // and Hyper Backup succeeds, anyLoaded is true and the error is null. Only when
                // neither source loads and neither reports another error does the not-installed
                // text appear.
                State.BackupsError = (errors.Count > 0) ? string.Join("\n", errors) : (anyLoaded ? null : Loc.L("Na NAS-u ni nameščen ne Hyper Backup ne Active Backup for Business."));
                HashSet<string> failed = new HashSet<string>(Enumerable.Select(Enumerable.Where(jobs, (BackupJob j) => j.Result == "failed"), (BackupJob j) => j.Id));
                if (Settings.NotifyBackup)
                {
                    // A notification goes out only for a failed job that was not already failed on
                    // the previous pass.
                    foreach (BackupJob job in Enumerable.Where(jobs, (BackupJob j) => failed.Contains(j.Id) && !failedBackupsNotified.Contains(j.Id)))
                    {
                        Send(Loc.L("Varnostna kopija ni uspela"), job.Name + " – " + job.Detail, "backups");
                    }
                }
                // The notified set is replaced with the current failures even when notifications
                // are off. A job that recovers and later fails again therefore notifies again, and
                // turning the setting on does not replay old failures.
                failedBackupsNotified.Clear();
                foreach (string id in failed)
                {
                    failedBackupsNotified.Add(id);
                }
            }

            // This block runs on its own 20 s (popup) or 120 s gate, separate from the backup
            // gate.
            if (force || (now - lastExtras).TotalSeconds >= (PopupVisible ? 20 : 120))
            {
                lastExtras = now;
                try
                {
                    State.Containers = await Client.Containers();
                    State.ContainersError = null;
                }
                catch (Exception ex)
                {
                    State.Containers = new List<ContainerInfo>();
                    State.ContainersError = Root(ex).Message;
                }
                State.ContainersLoaded = true;
                try
                {
                    // If the package fetch fails, State.Packages keeps its previous value.
                    State.Packages = await Client.Packages();
                }
                catch
                {
                }
                LearnServices();
                await NasHardwareExtras();
                try
                {
                    SecurityInfo security = await Client.Security();
                    State.Security = security;
                    // Each failed login is keyed as Item1 and Item2 joined by a pipe, which is the
                    // same key IsUnseenLogin checks.
                    HashSet<string> seen = new HashSet<string>(Enumerable.Select(security.FailedLogins, (Tuple<string, string> x) => x.Item1 + "|" + x.Item2));
                    if (seenSecurity != null && Settings.NotifySecurity)
                    {
                        // The first pass only records what it sees, so logins already on the NAS
                        // at start do not raise a notification.
                        List<Tuple<string, string>> fresh = Enumerable.ToList(Enumerable.Where(security.FailedLogins, IsUnseenLogin));
                        if (fresh.Count > 0)
                        {
                            // The title carries the count, but the body shows only the first new
                            // entry's text.
                            Send((fresh.Count == 1) ? Loc.L("Neuspela prijava v DSM") : (fresh.Count + Loc.L(" neuspelih prijav v DSM")), PopupForm.ShortLogText(fresh[0].Item2), "nas");
                        }
                        // lastBlocked is null on the first pass, so a rise in the blocked count is
                        // only reported relative to an earlier reading. The body names the last IP
                        // in the list, or falls back to the count.
                        if (lastBlocked.HasValue && security.BlockedCount > lastBlocked.Value)
                        {
                            Send(Loc.L("DSM je blokiral IP naslov"), (security.BlockedIPs.Count > 0) ? (Loc.L("Blokiran: ") + Enumerable.Last(security.BlockedIPs)) : (Loc.L("Število blokiranih: ") + security.BlockedCount), "nas");
                        }
                    }
                    // Both baselines are updated whatever the notify setting is, so enabling it
                    // later compares against current data. After a failure they stay unchanged.
                    seenSecurity = seen;
                    lastBlocked = security.BlockedCount;
                }
                catch
                {
                    State.Security = null;
                }
            }

            // A forced check still needs 5 minutes since the last one; otherwise it runs every 6
            // hours. For example, a force 3 minutes after a check is skipped.
            if ((force && (now - lastUpdateCheck).TotalMinutes >= 5.0) || (now - lastUpdateCheck).TotalHours >= 6.0)
            {
                lastUpdateCheck = now;
                try
                {
                    State.DsmUpdate = await Client.DsmUpdate();
                    // Both the in-memory notifiedDsmUpdate and Settings.FirstNotice, called with a
                    // key prefixed by "dsm:", have to let a version through before anything is
                    // sent.
                    if (State.DsmUpdate != null && notifiedDsmUpdate != State.DsmUpdate && Settings.NotifyUpdates && Settings.FirstNotice("dsm:" + State.DsmUpdate))
                    {
                        notifiedDsmUpdate = State.DsmUpdate;
                        Send(Loc.L("Na voljo je posodobitev DSM"), State.DsmUpdate + Loc.L(" – DSM → Nadzorna plošča → Posodobitev in obnovitev."), "nas");
                    }
                }
                catch
                {
                }
            }
        }

        // Neuspela prijava, ki je prejšnje branje še ni videlo.
        Func<Tuple<string, string>, bool> IsUnseenLogin { get { return x => !seenSecurity.Contains(x.Item1 + "|" + x.Item2); } }

        /// <summary>
        /// This has its own 30 s or 120 s gate and is only reached from the extras block. If that
        /// block runs at 0, 20 and 40 s with the popup open, this method runs at 0 and 40 s.
        /// </summary>
        private async Task NasHardwareExtras()
        {
            DateTime now = DateTime.UtcNow;
            if ((now - lastSlowExtras).TotalSeconds < (PopupVisible ? 30 : 120))
            {
                return;
            }
            lastSlowExtras = now;
            // A null Hostname means it has not been looked up yet. Storing an empty string, even
            // on failure, stops later passes from retrying.
            if (State.Info != null && State.Info.Hostname == null)
            {
                try
                {
                    State.Info.Hostname = (await Client.Hostname()) ?? string.Empty;
                }
                catch
                {
                    State.Info.Hostname = string.Empty;
                }
            }
            try
            {
                State.Ups = await Client.Ups();
            }
            catch
            {
                State.Ups = null;
            }
            try
            {
                State.Hardware = await Client.Hardware();
            }
            catch
            {
                State.Hardware = null;
            }
            try
            {
                State.Sessions = await Client.Sessions();
            }
            catch
            {
                State.Sessions = new List<SessionInfo>();
            }
            // A null PackageUpdates forces the first fetch. A failed fetch stores an empty list,
            // so the next try waits the full 6 hours.
            if ((now - lastPackageCheck).TotalHours >= 6.0 || State.PackageUpdates == null)
            {
                lastPackageCheck = now;
                try
                {
                    State.PackageUpdates = await Client.PackageUpdates();
                    if (State.PackageUpdates.Count > 0 && Settings.NotifyUpdates)
                    {
                        // The key joins each id with its available version. A new version or a
                        // changed set of packages produces a new key, which can trigger a fresh
                        // notice.
                        string key = "pkg:" + string.Join(",", Enumerable.Select(State.PackageUpdates, (PackageUpdate p) => p.Id + "@" + p.Available));
                        if (Settings.FirstNotice(key))
                        {
                            // The body lists at most the first four packages.
                            Send((State.PackageUpdates.Count == 1) ? Loc.L("Posodobitev paketa") : (State.PackageUpdates.Count + Loc.L(" posodobitve paketov")), string.Join(", ", Enumerable.Select(Enumerable.Take(State.PackageUpdates, 4), (PackageUpdate p) => p.Name + " " + p.Available)), "nas");
                        }
                    }
                }
                catch
                {
                    State.PackageUpdates = new List<PackageUpdate>();
                }
            }
            // SnapshotsLoaded is set even when the fetch fails, leaving Snapshots null, so the UI
            // can tell "failed" apart from "not yet loaded".
            if ((now - lastSnapshots).TotalMinutes >= 10.0 || !State.SnapshotsLoaded)
            {
                lastSnapshots = now;
                try
                {
                    State.Snapshots = await Client.Snapshots();
                }
                catch
                {
                    State.Snapshots = null;
                }
                State.SnapshotsLoaded = true;
            }
            // upsNotified gives one message when the NAS switches to battery and one when mains
            // power returns. While Ups is null, absent or the setting is off, the flag does not
            // change.
            if (State.Ups != null && State.Ups.Present && Settings.NotifyNAS)
            {
                if (State.Ups.OnBattery && !upsNotified)
                {
                    upsNotified = true;
                    Send(Loc.L("NAS je na bateriji UPS"), (State.Ups.Charge.HasValue ? (Loc.L("Baterija ") + State.Ups.Charge + " %") : Loc.L("Izpad elektrike")) + (State.Ups.RuntimeSeconds.HasValue ? (Loc.L(" · še ") + Fmt.UptimeShort(State.Ups.RuntimeSeconds.Value)) : string.Empty), "nas");
                }
                else if (!State.Ups.OnBattery && upsNotified)
                {
                    upsNotified = false;
                    Send(Loc.L("Elektrika je nazaj"), Loc.L("NAS spet deluje iz omrežja."), "nas");
                }
            }
        }

        /// <summary>
        /// The setters below change State.Hardware only after the client call succeeds, so the UI
        /// reflects the new value without a refetch. On failure they set State.Error instead, and
        /// both paths end with Fire.
        /// </summary>
        public async Task SetFan(string mode)
        {
            try
            {
                await Client.SetFan(mode);
                if (State.Hardware != null)
                {
                    State.Hardware.FanMode = mode;
                }
            }
            catch (Exception ex)
            {
                State.Error = Root(ex).Message;
            }
            Fire();
        }

        public async Task SetLed(int brightness)
        {
            try
            {
                await Client.SetLed(brightness);
                if (State.Hardware != null)
                {
                    State.Hardware.LedBrightness = brightness;
                }
            }
            catch (Exception ex)
            {
                State.Error = Root(ex).Message;
            }
            Fire();
        }

        public async Task SetBeep(bool on)
        {
            try
            {
                // One flag is passed for both beep options, and both local fields are set to
                // match.
                await Client.SetBeep(on, on);
                if (State.Hardware != null)
                {
                    State.Hardware.BeepOnFan = on;
                    State.Hardware.BeepOnVolume = on;
                }
            }
            catch (Exception ex)
            {
                State.Error = Root(ex).Message;
            }
            Fire();
        }

        public async Task MuteBeep()
        {
            try
            {
                await Client.MuteBeep();
                State.Notice = Loc.L("Pisk utišan.");
            }
            catch (Exception ex)
            {
                State.Error = Root(ex).Message;
            }
            Fire();
        }

        /// <summary>
        /// PackageBusy marks the package and Fire runs before the await, so the UI can show it as
        /// busy during the call. The mark is removed whether the call succeeds or fails, and only
        /// success drops the entry from PackageUpdates.
        /// </summary>
        public async Task UpdatePackage(PackageUpdate p)
        {
            State.PackageBusy.Add(p.Id);
            Fire();
            try
            {
                await Client.UpdatePackage(p.Id);
                State.Notice = Loc.L("Posodobitev paketa ") + p.Name + Loc.L(" se je začela.");
                State.PackageUpdates.RemoveAll((PackageUpdate x) => x.Id == p.Id);
            }
            catch (Exception ex)
            {
                State.Error = Loc.L("Posodobitev ") + p.Name + ": " + Root(ex).Message;
            }
            State.PackageBusy.Remove(p.Id);
            Fire();
        }
    }
}
