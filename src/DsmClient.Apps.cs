/*
 * Wraps Synology DSM web API calls for Download Station speed limits, Hyper Backup and Active
 * Backup tasks, DSM update checks, packages and containers, and turns loosely shaped JSON
 * dictionaries into app models. Every method goes through the shared Call helper with an API name,
 * method and version, then reads fields with Json helpers, often trying several alternative keys
 * in turn. The backup list methods build BackupJob records whose Kind ("hyper" or "active") and
 * TaskId are later fed back into RunBackup, so those strings must match in both places. Containers
 * joins the container list with a second, optional resource query by container name before
 * sorting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace NASBar
{
    public partial class DsmClient
    {
        public async Task<SpeedLimits> GetSpeedLimits()
        {
            // Both limits come from one config read and are cast with (int), so any fractional
            // value is truncated; a missing default destination becomes an empty string.
            var cfg = await Call("SYNO.DownloadStation.Info", "getconfig", 2);
            return new SpeedLimits
            {
                DownKB = (int)Json.GetNum(cfg, "bt_max_download"),
                UpKB = (int)Json.GetNum(cfg, "bt_max_upload"),
                DefaultDestination = Json.GetStr(cfg, "default_destination") ?? string.Empty,
            };
        }

        public async Task SetSpeedLimits(int downKB, int upKB)
        {
            // Negative inputs are clamped to zero before sending, so SetSpeedLimits(-5, 200) sends
            // "0" and "200".
            await Call("SYNO.DownloadStation.Info", "setserverconfig", 2, new Dictionary<string, string>
            {
                ["bt_max_download"] = Math.Max(0, downKB).ToString(),
                ["bt_max_upload"] = Math.Max(0, upKB).ToString(),
            });
        }

        /// <summary>Opravila Hyper Backup.</summary>
        public async Task<List<BackupJob>> HyperBackupJobs()
        {
            // Hyper Backup: task_list vsebuje kratek povzetek. Podrobnosti prinese
            // status za posamezno opravilo.
            var hb = await Call("SYNO.Backup.Task", "list", 0);
            // Accepts the array under either "task_list" or "tasks"; if neither is present, the
            // loop runs over an empty array and returns an empty list instead of throwing.
            var hbTasks = Json.GetArr(hb, "task_list") ?? Json.GetArr(hb, "tasks") ?? new object?[0];
            var jobs = new List<BackupJob>();
            foreach (var item in hbTasks)
            {
                var t = Json.Obj(item);
                // Entries that are not objects or lack task_id are skipped, because the id drives
                // both the status request and the job Id.
                if (t == null || Json.Get(t, "task_id") == null) continue;
                int id = (int)Json.GetNum(t, "task_id");
                Dictionary<string, object?>? ti = null;
                try
                {
                    // One status request is made per task and awaited in sequence, so N tasks cost
                    // N+1 round trips; a failure only loses the details for that task.
                    ti = await Call("SYNO.Backup.Task", "status", 0, new Dictionary<string, string>
                    {
                        ["task_id"] = id.ToString(),
                        ["blOnline"] = "false",
                        ["additional"] = "[\"last_bkp_time\",\"next_bkp_time\",\"last_bkp_result\",\"is_modified\",\"last_bkp_progress\"]",
                    });
                }
                catch
                {
                    // status vraca razlicne podrobnosti po modelu; seznamski povzetek sam nosi rezultat
                }
                // Substituting an empty dictionary lets every lookup below fall back to the list
                // summary t without null checks.
                ti ??= new Dictionary<string, object?>();
                string progressState = (Json.GetStr(ti, "status") ?? Json.GetStr(t, "status") ?? string.Empty).ToLowerInvariant();
                string stageState = (Json.GetStr(ti, "state") ?? Json.GetStr(t, "state") ?? string.Empty).ToLowerInvariant();
                // The "none" guard applies only to the status text, not to the stage test. For
                // example, status "preparing" counts as running via "prepar", and status "none"
                // with state "backuping" still counts as running.
                bool running = (progressState != "none" &&
                        (progressState.Contains("backup") || progressState.Contains("running") || progressState.Contains("prepar")))
                    || stageState.Contains("backuping") || stageState.Contains("running");
                double? progress = null;
                // Progress is either a nested object (tried under "progress", then "percent", with
                // -1 meaning absent) or a flat number on the status object; a negative nested
                // value leaves Progress null.
                var prog = Json.GetObj(ti, "progress");
                if (prog != null)
                {
                    double percent = Json.GetNum(prog, "progress", -1);
                    if (percent < 0) percent = Json.GetNum(prog, "percent", -1);
                    if (percent >= 0) progress = percent;
                }
                else if (Json.Get(ti, "progress") != null)
                    progress = Json.GetNum(ti, "progress");
                // Without a target type, Detail falls back to the plain label "Hyper Backup".
                string targetType = Json.GetStr(t, "target_type");
                // While the task is running, Result is forced to "running" and CanRun is false, so
                // the UI cannot start a second run; LastTime prefers the end time over the
                // start-style time.
                jobs.Add(new BackupJob
                {
                    Id = "hb-" + id,
                    TaskId = id,
                    Kind = "hyper",
                    Name = Json.GetStr(t, "name") ?? Json.GetStr(ti, "name") ?? (Loc.L("Opravilo ") + id),
                    Detail = targetType != null ? Loc.L("cilj: ") + targetType : "Hyper Backup",
                    Result = running ? "running" : BackupJob.FromHyper(Json.GetStr(ti, "last_bkp_result")),
                    LastTime = ParseTime(Json.Get(ti, "last_bkp_end_time") ?? Json.Get(ti, "last_bkp_time")),
                    NextTime = ParseTime(Json.Get(ti, "next_bkp_time")),
                    Progress = progress,
                    CanRun = !running,
                });
            }
            return jobs;
        }

        /// <summary>Opravila Active Backup for Business.</summary>
        public async Task<List<BackupJob>> ActiveBackupJobs()
        {
            // Active Backup for Business: vsa opravila z eno zahtevo
            var ab = await Call("SYNO.ActiveBackup.Task", "list", 1, new Dictionary<string, string>
            {
                ["load_status"] = "true",
                ["load_result"] = "true",
                ["load_devices"] = "true",
                ["load_versions"] = "false",
                ["filter"] = "{}",
            });
            var jobs = new List<BackupJob>();
            // A single list request with load_status, load_result and load_devices returns
            // everything needed, so no per-task calls are made.
            foreach (var item in Json.GetArr(ab, "tasks") ?? new object?[0])
            {
                var t = Json.Obj(item);
                if (t == null || Json.Get(t, "task_id") == null) continue;
                int id = (int)Json.GetNum(t, "task_id");
                var devices = Json.GetArr(t, "devices") ?? new object?[0];
                // Only the first device supplies the name, OS, IP and agent state; the other
                // devices only add to a count.
                var dev = devices.Length > 0 ? (Json.Obj(devices[0]) ?? new Dictionary<string, object?>()) : new Dictionary<string, object?>();
                var last = Json.GetObj(t, "last_result") ?? new Dictionary<string, object?>();

                string status = (Json.GetStr(t, "status") ?? string.Empty).ToLowerInvariant();
                // lastStatus stays null when the last result has no status, so
                // BackupJob.FromActive receives null rather than zero; a value of 1 is treated as
                // running.
                int? lastStatus = Json.Get(last, "status") != null ? (int?)Json.GetNum(last, "status") : null;
                bool running = status.Contains("backing") || status.Contains("running") || lastStatus == 1;

                var parts = new List<string>();
                string os = Json.GetStr(dev, "os_name"); if (!string.IsNullOrEmpty(os)) parts.Add(os);
                string ip = Json.GetStr(dev, "host_ip"); if (!string.IsNullOrEmpty(ip)) parts.Add(ip);
                // With three devices running Windows, Detail would read like "Windows · <ip> · 3
                // naprav", using the localized suffix.
                if (devices.Length > 1) parts.Add(devices.Length + Loc.L(" naprav"));
                string agent = (Json.GetStr(dev, "agent_status") ?? string.Empty).ToLowerInvariant();
                // A task that does not report allow_manual_backup is treated as allowing manual
                // runs.
                bool allowManual = Json.Get(t, "allow_manual_backup") == null || Json.GetBool(t, "allow_manual_backup");

                jobs.Add(new BackupJob
                {
                    Id = "ab-" + id,
                    TaskId = id,
                    Kind = "active",
                    Name = Json.GetStr(dev, "host_name") ?? Json.GetStr(t, "task_name") ?? (Loc.L("Opravilo ") + id),
                    Detail = parts.Count > 0 ? string.Join(" · ", parts) : (Json.GetStr(t, "task_name") ?? "Active Backup"),
                    Online = agent.Length > 0 ? (bool?)(agent == "online") : null,
                    Result = running ? "running" : BackupJob.FromActive(lastStatus),
                    LastTime = ParseTime(Json.Get(last, "time_end") ?? Json.Get(last, "time_start")),
                    NextTime = ParseTime(Json.Get(t, "next_trigger_time")),
                    CanRun = !running && allowManual,
                });
            }
            return jobs;
        }

        /// <summary>DSM nadgradnja: null, če nova različica ni na voljo.</summary>
        public async Task<string?> DsmUpdate()
        {
            var resp = await Call("SYNO.Core.Upgrade.Server", "check", 99);
            // The update details may be nested under "update" or sit directly in the response, so
            // both shapes are read.
            var upd = Json.GetObj(resp, "update") ?? resp;
            var avail = Json.Get(upd, "available");
            // "available" may arrive as a bool or as a number, and a number counts as available
            // only when above zero.
            if (!(avail is bool ? (bool)avail : Json.GetNum(upd, "available") > 0)) return null;
            string? ver = Json.GetStr(upd, "version");
            if (ver == null) ver = Json.GetStr(upd, "version_string");
            if (ver == null) ver = Json.GetStr(Json.GetObj(upd, "version_info"), "version");
            // A blank or missing version still returns a localized generic label, so a non-null
            // result always means an update exists.
            return string.IsNullOrWhiteSpace(ver) ? Loc.L("nova verzija DSM") : ver;
        }

        /// <summary>Seznam paketov (id, ime, ali deluje).</summary>
        public async Task<List<Tuple<string, string, bool>>> Packages()
        {
            var resp = await Call("SYNO.Core.Package", "list", 99, new Dictionary<string, string>
            {
                ["additional"] = "[\"status\"]",
            });
            var list = new List<Tuple<string, string, bool>>();
            foreach (var item in Json.GetArr(resp, "packages") ?? new object?[0])
            {
                var p = Json.Obj(item);
                if (p == null) continue;
                string id = Json.GetStr(p, "id") ?? string.Empty;
                string name = Json.GetStr(p, "name") ?? id;
                var add = Json.GetObj(p, "additional");
                string status = (Json.GetStr(add, "status") ?? string.Empty).ToLowerInvariant();
                // A package without a status field is reported as running, not stopped.
                list.Add(Tuple.Create(id, name, status == "running" || status == string.Empty));
            }
            return list;
        }

        /// <summary>Seznam zabojnikov (Synology Container Manager).</summary>
        public async Task<List<ContainerInfo>> Containers()
        {
            var resp = await Call("SYNO.Docker.Container", "list", 99, new Dictionary<string, string>
            {
                ["limit"] = "-1", ["offset"] = "0", ["type"] = "all",
            });
            // Container arrays are read from either "containers" or "items".
            var items = Json.GetArr(resp, "containers") ?? Json.GetArr(resp, "items") ?? new object?[0];

            // Še procesorski in pomnilniški odstotek pri delujočih — en sam klic za vse.
            var metrics = new Dictionary<string, Dictionary<string, object?>>();
            // Resource stats are optional: if this call fails, the dictionary stays empty and
            // every container gets null Cpu and MemoryPercent.
            try
            {
                var stats = await Call("SYNO.Docker.Container.Resource", "get", 99);
                foreach (var s in Json.GetArr(stats, "resources") ?? new object?[0])
                {
                    var st = Json.Obj(s);
                    string? nm = Json.GetStr(st, "name");
                    // When the same name appears twice, the later entry overwrites the earlier
                    // one.
                    if (nm != null) metrics[nm] = st;
                }
            }
            catch { }

            var list = new List<ContainerInfo>();
            foreach (var item in items)
            {
                var c = Json.Obj(item);
                if (c == null) continue;
                // Containers without a name under either key are dropped, since the name keys the
                // metrics lookup and identifies the container for ContainerAction.
                string name = Json.GetStr(c, "name") ?? Json.GetStr(c, "Name");
                if (name == null) continue;
                var state = Json.GetObj(c, "State") ?? Json.GetObj(c, "state") ?? new Dictionary<string, object?>();
                string status = (Json.GetStr(c, "status") ?? Json.GetStr(state, "Status") ?? string.Empty).ToLowerInvariant();
                // A Running flag in the state object takes precedence over the status text.
                bool running = Json.Get(state, "Running") != null ? Json.GetBool(state, "Running") : status == "running";
                // The lookup uses the raw name, while the stored Name has its leading '/' trimmed.
                metrics.TryGetValue(name, out var m);

                var info = new ContainerInfo
                {
                    Name = name.TrimStart('/'),
                    Image = Json.GetStr(c, "image") ?? Json.GetStr(c, "Image") ?? string.Empty,
                    Running = running,
                    Status = status,
                    Health = Json.GetStr(Json.GetObj(state, "Health"), "Status"),
                    Cpu = m != null && Json.Get(m, "cpu") != null ? (double?)Json.GetNum(m, "cpu") : null,
                    MemoryPercent = m != null && Json.Get(m, "memoryPercent") != null ? (double?)Json.GetNum(m, "memoryPercent") : null,
                };
                foreach (var p in Json.GetArr(c, "ports") ?? Json.GetArr(c, "Ports") ?? new object?[0])
                {
                    var pr = Json.Obj(p);
                    if (pr == null) continue;
                    string proto = (Json.GetStr(pr, "type") ?? Json.GetStr(pr, "Type") ?? "tcp").ToLowerInvariant();
                    // The fallbacks are nested: host_port, else PublicPort, else public_port. Only
                    // TCP ports above zero are kept, so an entry {"Type":"UDP","PublicPort":53} is
                    // skipped.
                    int host = (int)Json.GetNum(pr, "host_port", Json.GetNum(pr, "PublicPort", Json.GetNum(pr, "public_port")));
                    if (proto == "tcp" && host > 0) info.Ports.Add(host);
                }
                list.Add(info);
            }
            // Running containers are listed first, then all containers are sorted by name,
            // ignoring case.
            return list.OrderBy(x => x.Running ? 0 : 1)
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>start / stop / restart zabojnika (ali Mount Profile pri tipu mount).</summary>
        public async Task ContainerAction(string action, string name)
        {
            // The action "mount" is routed to the mount profile API; any other action string is
            // sent unchanged as the container method name.
            string api = action == "mount" ? "SYNO.Core.MountProfile" : "SYNO.Docker.Container";
            await Call(api, action, 1, new Dictionary<string, string> { ["name"] = name });
        }

        /// <summary>Ročni zagon obstoječega Hyper Backup ali Active Backup opravila.</summary>
        public async Task RunBackup(BackupJob j)
        {
            // Any Kind other than "hyper" goes to Active Backup, which takes the id wrapped in a
            // JSON array, e.g. task 7 becomes "[7]".
            if (j.Kind == "hyper")
                await Call("SYNO.Backup.Task", "backup", 0, new Dictionary<string, string> {
                    ["task_id"] = j.TaskId.ToString() });
            else
                await Call("SYNO.ActiveBackup.Task", "backup", 1, new Dictionary<string, string> {
                    ["task_ids"] = "[" + j.TaskId + "]", ["trigger_type"] = "1" });
        }
    }
}
