/*
 * Talks to a TrueNAS server over one WebSocket and turns its replies into the app's NAS models.
 * Connect reads the version over HTTP, picks the older DDP dialect or JSON-RPC, falls back to the
 * other dialect once on failure, logs in and subscribes to the realtime reporting stream. Requests
 * go out through CallRaw, and each one registers a completion source in the pending map under its
 * id. A background ReceiveLoop hands each message to Handle, which completes that source or stores
 * the latest realtime frame. Drop resets all connection state and fails every outstanding request,
 * so any change of settings or loss of the link forces a fresh connect and login on the next call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace NASBar
{
    /// <summary>
    /// Client for the TrueNAS JSON-RPC 2.0 API over WebSocket.
    ///
    /// TrueNAS 25.04 still speaks the classic DDP protocol; Fangtooth (25.10)
    /// switched to JSON-RPC. <see cref="Connect"/> decides which dialect to
    /// use per connection and falls back if the guess turns out to be wrong.
    /// </summary>
    public class TrueNasClient : INasBackend
    {
        string baseUrl;
        string user;
        string pass;
        string apiKey;

        ClientWebSocket ws;
        CancellationTokenSource cts;

        /// <summary>
        /// Outstanding requests keyed by their string id. The legacy handshake also uses the fixed
        /// key "__connect", which Handle resolves on the "connected" message.
        /// </summary>
        readonly ConcurrentDictionary<string, TaskCompletionSource<object>> pending =
            new ConcurrentDictionary<string, TaskCompletionSource<object>>();
        /// <summary>
        /// Serializes SendAsync, because ClientWebSocket allows only one send in progress and the
        /// ping replies from the receive loop can overlap caller sends.
        /// </summary>
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Lets only one caller build a connection at a time. Connect checks the open-and-logged-in
        /// state again after taking it, so callers that were waiting return without reconnecting.
        /// </summary>
        readonly SemaphoreSlim connectLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// True when the current connection speaks DDP, false for JSON-RPC. It chooses the socket
        /// path, the message format in CallRaw, the parsing in Handle and the field names in
        /// Utilization.
        /// </summary>
        bool legacy;
        bool loggedIn;
        int nextId;

        string versionShort;            // "25.04.2.3"
        /// <summary>
        /// The most recent "fields" object from the realtime stream. Each update replaces the whole
        /// object rather than merging into it, and realtimeAt records when it arrived.
        /// </summary>
        Dictionary<string, object> realtime;
        DateTime realtimeAt;

        public void Configure(string b, Settings s)
        {
            // The API key is kept only for kinds that use one. An empty key makes Connect fall
            // back to user and password login.
            b = NasHttp.Base(b);
            string key = NasKinds.UsesApiKey(s.Kind) ? s.ApiKey ?? string.Empty : string.Empty;
            string u = (s.User ?? string.Empty).Trim(), p = s.Password ?? string.Empty;
            // Never reconnect when nothing relevant changed; polling calls this constantly.
            if (b != baseUrl || u != user || p != pass || key != apiKey)
                Drop();
            baseUrl = b;
            user = u;
            pass = p;
            apiKey = key;
        }

        void Drop()
        {
            loggedIn = false;
            realtime = null;
            try { if (cts != null) cts.Cancel(); } catch { }
            try { if (ws != null) ws.Dispose(); } catch { }
            ws = null;
            foreach (TaskCompletionSource<object> tcs in pending.Values)
                tcs.TrySetException(new NasError(Loc.L("Povezava s TrueNAS je bila prekinjena."), false));
            pending.Clear();
        }

        Version Ver
        {
            get
            {
                Match m = Regex.Match(versionShort ?? string.Empty, @"^(\d+)\.(\d+)");
                return m.Success ? new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value)) : new Version(25, 4);
            }
        }

        // ------------------------------------------------------------------
        // Connection
        // ------------------------------------------------------------------

        async Task Connect()
        {
            // Fast path without the lock. The same check is repeated after the lock is taken,
            // because another caller may have connected in the meantime.
            if (ws != null && ws.State == WebSocketState.Open && loggedIn) return;
            await connectLock.WaitAsync();
            try
            {
                if (ws != null && ws.State == WebSocketState.Open && loggedIn) return;
                // Clears any half-open socket, stale login and old realtime frame before building
                // a new connection.
                Drop();

                // The version probe is a plain HTTP GET. If the request or JSON parsing throws,
                // Connect fails before any socket is opened.
                HttpClient httpClient = NasHttp.Create(null, 15, false);
                // TrueNAS reports its version on a well-known HTTP endpoint.
                using (HttpResponseMessage resp = await httpClient.GetAsync(baseUrl + "/api/versions"))
                {
                    string body = await resp.Content.ReadAsStringAsync();
                    string v = Json.GetStr(Json.Obj(Json.Parse(body)), "truenas_version");
                    if (!string.IsNullOrEmpty(v))
                        versionShort = v.Replace("TrueNAS-", string.Empty).Replace("SCALE-", string.Empty);
                }

                // Known dialect first; otherwise start with what the API version suggests.
                legacy = legacy || Ver < new Version(25, 10);
                // At most two attempts. The exception filter catches only attempt 0, so a second
                // failure propagates to the caller.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        CancellationTokenSource source = new CancellationTokenSource();
                        cts = source;
                        ClientWebSocket sock = new ClientWebSocket();
                        ws = sock;
                        // The regex turns http into ws and https into wss. Legacy servers are
                        // reached on /websocket and JSON-RPC servers on /api/current.
                        string wsUrl = Regex.Replace(baseUrl, "^http", "ws", RegexOptions.IgnoreCase) + (legacy ? "/websocket" : "/api/current");
                        await sock.ConnectAsync(new Uri(wsUrl), source.Token);
                        CancellationToken token = source.Token;
                        // Starts reading before any handshake is sent, so the "connected" reply
                        // can reach Handle. The loop captures this socket and token, which ties it
                        // to this one connection.
                        _ = Task.Run(() => ReceiveLoop(sock, token));

                        if (legacy)
                        {
                            TaskCompletionSource<object> hello = new TaskCompletionSource<object>();
                            pending["__connect"] = hello;
                            await SendRaw("{\"msg\":\"connect\",\"version\":\"1\",\"support\":[\"1\"]}");
                            // A legacy server must answer the connect message within 10 seconds. A
                            // timeout throws NasError, which the attempt-0 filter treats like any
                            // other failure.
                            await WithTimeout(hello.Task, 10);
                        }
                        break;
                    }
                    catch (Exception) when (attempt == 0)
                    {
                        // Drop also cancels the failed socket's receive loop and fails its pending
                        // "__connect" entry before the loop retries with the other dialect.
                        legacy = !legacy;          // the guess was wrong, try the other one
                        Drop();
                    }
                }

                // Login happens once per connection. Doing it inside Call() would recurse
                // and, worse, run on every call if the server signalled "not logged in".
                object ok = apiKey.Length > 0
                    ? await CallRaw("auth.login_with_api_key", apiKey)
                    : await CallRaw("auth.login", user, pass);
                // Only a boxed boolean true counts as success. A false, a null or any other result
                // is reported as a login failure.
                if (!true.Equals(ok))
                    throw new NasError(Loc.L("Prijava v TrueNAS ni uspela."), true);
                loggedIn = true;

                if (legacy)
                    await SendRaw("{\"msg\":\"sub\",\"id\":\"" + NewId() + "\",\"name\":\"reporting.realtime\"}");
                else
                    await CallRaw("core.subscribe", "reporting.realtime");
            }
            finally { connectLock.Release(); }
        }

        /// <summary>
        /// Atomic increment, so concurrent calls never share an id. The first id issued is "1".
        /// </summary>
        string NewId() { return Interlocked.Increment(ref nextId).ToString(); }

        static async Task<object> WithTimeout(Task<object> t, int sec)
        {
            // Races the task against a delay of sec seconds. If the delay wins, NasError is thrown
            // while the original task is left running.
            Task done = await Task.WhenAny(t, Task.Delay(TimeSpan.FromSeconds(sec)));
            if (done != t) throw new NasError(Loc.L("TrueNAS se ne odziva."), false);
            return await t;
        }

        async Task SendRaw(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            await sendLock.WaitAsync();
            // The send uses the current connection's token, so Drop's cancel also aborts a send in
            // progress.
            try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cts.Token); }
            finally { sendLock.Release(); }
        }

        async Task<object> CallRaw(string method, params object[] args)
        {
            string id = NewId();
            string payload;
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
            // Registered before sending, so a reply that comes back quickly still finds its entry
            // in pending.
            pending[id] = tcs;

            if (legacy)
                payload = "{\"msg\":\"method\",\"method\":" + Json.Quote(method) + ",\"id\":\"" + id + "\",\"params\":" + Json.Encode(args) + "}";
            else
                payload = "{\"jsonrpc\":\"2.0\",\"id\":\"" + id + "\",\"method\":" + Json.Quote(method) + ",\"params\":" + Json.Encode(args) + "}";

            await SendRaw(payload);
            // Every request waits up to 25 seconds. A reply with an error object makes Handle
            // fault the task with MakeError's exception.
            return await WithTimeout(tcs.Task, 25);
        }

        // ------------------------------------------------------------------
        // Robust calling
        // ------------------------------------------------------------------

        async Task<object> Call(string method, params object[] args)
        {
            await Connect();
            // Only a WebSocketException leads to the single reconnect and replay. A NasError, such
            // as a timeout or a server error, propagates to the caller unchanged.
            try { return await CallRaw(method, args); }
            catch (WebSocketException)
            {
                // Connection died mid-request; reconnect once and replay.
                Drop();
                await Connect();
                return await CallRaw(method, args);
            }
        }

        // ------------------------------------------------------------------
        // Incoming
        // ------------------------------------------------------------------

        async Task ReceiveLoop(ClientWebSocket sock, CancellationToken token)
        {
            // A 64 KB buffer receives one fragment at a time. The fragments are gathered in the
            // MemoryStream until EndOfMessage, so larger messages still arrive whole.
            byte[] buf = new byte[65536];
            try
            {
                while (!token.IsCancellationRequested && sock.State == WebSocketState.Open)
                {
                    MemoryStream ms = new MemoryStream();
                    while (true)
                    {
                        WebSocketReceiveResult r = await sock.ReceiveAsync(new ArraySegment<byte>(buf), token);
                        if (r.MessageType == WebSocketMessageType.Close)
                            throw new WebSocketException("closed");
                        ms.Write(buf, 0, r.Count);
                        if (r.EndOfMessage) break;
                    }
                    Handle(Encoding.UTF8.GetString(ms.ToArray()));
                }
            }
            catch (Exception ex)
            {
                // Nothing is logged when the token was cancelled, because that is how Drop stops
                // the loop on purpose.
                if (!token.IsCancellationRequested) Log.Write("TrueNAS: " + ex.Message);
                // A loop that belongs to a socket already replaced by a newer Connect must not
                // clear the login or fail the newer connection's requests, hence the identity
                // check.
                if (ws == sock)
                {
                    loggedIn = false;
                    foreach (TaskCompletionSource<object> tcs in pending.Values)
                        tcs.TrySetException(new NasError(Loc.L("Povezava s TrueNAS je bila prekinjena."), false));
                }
            }
        }

        void Handle(string text)
        {
            Dictionary<string, object> msg;
            // Text that does not parse, or that is not a JSON object, is ignored and does not end
            // the receive loop.
            try { msg = Json.Obj(Json.Parse(text)); } catch { return; }
            if (msg == null) return;
            TaskCompletionSource<object> tcs;

            if (legacy)
            {
                string m = Json.GetStr(msg, "msg");
                if (m == "connected")
                {
                    if (pending.TryRemove("__connect", out tcs)) tcs.TrySetResult(true);
                    return;
                }
                // The pong is sent without awaiting it, so the receive loop keeps reading while
                // the send waits for sendLock.
                if (m == "ping") { _ = SendRaw("{\"msg\":\"pong\"}"); return; }
                if ((m == "added" || m == "changed") && Json.GetStr(msg, "collection") == "reporting.realtime")
                {
                    // Both the first "added" frame and later "changed" frames replace the stored
                    // fields completely.
                    realtime = Json.GetObj(msg, "fields");
                    realtimeAt = DateTime.UtcNow;
                    return;
                }
                if (m == "result" || m == "failed")
                {
                    string id = Json.GetStr(msg, "id");
                    if (id != null && pending.TryRemove(id, out tcs))
                    {
                        Dictionary<string, object> err = Json.GetObj(msg, "error");
                        if (err != null) tcs.TrySetException(MakeError(err));
                        else tcs.TrySetResult(Json.Get(msg, "result"));
                    }
                }
            }
            else
            {
                // JSON-RPC notifications carry no id. Only collection updates whose name starts
                // with reporting.realtime are kept, and all other notifications are dropped.
                if (Json.Get(msg, "id") == null)
                {
                    if (Json.GetStr(msg, "method") == "collection_update")
                    {
                        Dictionary<string, object> p = Json.GetObj(msg, "params");
                        if (Json.GetStr(p, "collection") != null && Json.GetStr(p, "collection").StartsWith("reporting.realtime", StringComparison.Ordinal))
                        {
                            realtime = Json.GetObj(p, "fields");
                            realtimeAt = DateTime.UtcNow;
                        }
                    }
                    return;
                }
                // Replies whose id is not in pending, for example one that arrives after its
                // timeout, are ignored.
                string id = Json.Str(Json.Get(msg, "id"));
                if (id != null && pending.TryRemove(id, out tcs))
                {
                    Dictionary<string, object> err = Json.GetObj(msg, "error");
                    if (err != null) tcs.TrySetException(MakeError(err));
                    else tcs.TrySetResult(Json.Get(msg, "result"));
                }
            }
        }

        static Exception MakeError(Dictionary<string, object> err)
        {
            Dictionary<string, object> data = Json.GetObj(err, "data");
            // The reason is taken from the first non-null of data.reason, reason, message and
            // error, with "TrueNAS" as the last default.
            string reason = Json.GetStr(data, "reason") ?? Json.GetStr(err, "reason") ?? Json.GetStr(err, "message") ?? Json.GetStr(err, "error") ?? "TrueNAS";
            string name = Json.GetStr(data, "errname") ?? string.Empty;
            // The boolean flag that a failed login sets is also set for the ENOTAUTHENTICATED and
            // EACCES error names.
            return new NasError("TrueNAS: " + reason, name == "ENOTAUTHENTICATED" || name == "EACCES");
        }

        // ------------------------------------------------------------------
        // Queries
        // ------------------------------------------------------------------

        public async Task<string> Test()
        {
            // Drops first so that the test always opens a new connection and logs in with the
            // current settings.
            Drop();
            await Connect();
            NasInfo info = await Info();
            return Loc.L("Prijava uspešna ✓ ") + info.Model + " · " + info.Version;
        }

        public async Task<NasInfo> Info()
        {
            Dictionary<string, object> info = Json.Obj(await Call("system.info"));

            // Names like "PowerEdge T410 O.E.M." or "To Be Filled By O.E.M.".
            string raw = Json.GetStr(info, "system_product");
            // Blank product names, and names containing "O.E.M" or "System Product", are treated
            // as generic, and Model falls back to "TrueNAS".
            bool generic = string.IsNullOrWhiteSpace(raw)
                || raw.IndexOf("O.E.M", StringComparison.OrdinalIgnoreCase) >= 0
                || raw.IndexOf("System Product", StringComparison.OrdinalIgnoreCase) >= 0;

            int? temp = null;
            Dictionary<string, object> rt = realtime;
            if (rt != null)
            {
                // CPU temperature comes from the last realtime frame, not from system.info. For
                // example 47.6 becomes 48, and it stays null before the first frame arrives.
                Dictionary<string, object> cpu = Json.GetObj(Json.GetObj(rt, "cpu"), "cpu");
                double? t = Json.Num(Json.Get(cpu, "temp"));
                if (t.HasValue) temp = (int)Math.Round(t.Value);
            }

            // Version prefers the value read during Connect. The uptime cast truncates, so 3600.9
            // seconds becomes 3600.
            return new NasInfo
            {
                Model = generic ? "TrueNAS" : raw.Trim(),
                Version = "TrueNAS " + (versionShort ?? (Json.GetStr(info, "version") ?? string.Empty).Replace("TrueNAS-", string.Empty).Replace("SCALE-", string.Empty)),
                Hostname = Json.GetStr(info, "hostname"),
                Uptime = Json.Num(Json.Get(info, "uptime_seconds")) is double up ? (int?)up : null,
                Temperature = temp
            };
        }

        public async Task<Utilization> Utilization()
        {
            await Connect();

            // CPU/memory arrive over the realtime stream. It only sends deltas, so wait
            // for the first full frame instead of blocking on every call.
            Dictionary<string, object> rt = realtime;
            // Waits at most 16 × 250 ms, which is 4 seconds, for a first frame, and stops early if
            // the connection loses its login.
            for (int i = 0; i < 16 && rt == null && loggedIn; i++)
            {
                await Task.Delay(250);
                rt = realtime;
            }
            // A missing frame, or one older than 60 seconds, returns null rather than stale
            // numbers.
            if (rt == null || (DateTime.UtcNow - realtimeAt).TotalSeconds > 60) return null;

            // JSON-RPC frames and legacy frames place the CPU and memory figures under different
            // keys. A missing CPU usage counts as 0.
            double cpu, total, avail;
            if (!legacy)
            {
                cpu = Json.Num(Json.Get(Json.GetObj(Json.GetObj(rt, "cpu"), "cpu"), "usage")) ?? 0;
                Dictionary<string, object> mem = Json.GetObj(rt, "memory");
                total = Json.GetNum(mem, "physical_memory_total");
                avail = Json.GetNum(mem, "physical_memory_available");
            }
            else
            {
                cpu = Json.Num(Json.Get(Json.GetObj(Json.GetObj(rt, "cpu"), "average"), "usage")) ?? 0;
                Dictionary<string, object> mem = Json.GetObj(rt, "virtual_memory");
                total = Json.GetNum(mem, "total");
                avail = Json.GetNum(mem, "available");
            }
            // Memory is the used share of physical memory, e.g. total 16 and available 4 give (16
            // − 4) / 16 × 100 = 75. A total of 0 gives 0.
            return new Utilization
            {
                Cpu = Math.Round(cpu, 1),
                Memory = total > 0 ? Math.Round((total - avail) / total * 100) : 0
            };
        }

        public async Task<StorageInfo> Storage()
        {
            StorageInfo info = new StorageInfo();

            object[] pools = Json.Arr(await Call("pool.query")) ?? new object[0];
            foreach (object o in pools)
            {
                Dictionary<string, object> p = Json.Obj(o);
                if (p == null) continue;
                // A missing status counts as ONLINE and a missing healthy flag as healthy. Only
                // ONLINE and healthy maps to "normal", so an ONLINE pool that is unhealthy shows
                // "online".
                string status = (Json.GetStr(p, "status") ?? "ONLINE").ToUpperInvariant();
                bool healthy = Json.Get(p, "healthy") == null || Json.GetBool(p, "healthy");
                double size = Json.GetNum(p, "size");
                double alloc = Json.GetNum(p, "allocated");
                double free = Json.GetNum(p, "free");
                info.Volumes.Add(new VolumeInfo
                {
                    Name = Json.GetStr(p, "name") ?? "pool",
                    Total = size,
                    Used = alloc > 0 ? alloc : Math.Max(0, size - free),
                    Status = (status == "ONLINE" && healthy) ? "normal" : status.ToLowerInvariant()
                });
            }

            Dictionary<string, object> temps = null;
            try
            {
                // Sends a single parameter, an empty list. A failure here is logged, and the disks
                // are still listed without temperatures.
                temps = Json.Obj(await Call("disk.temperatures", new object[] { new object[0] }));
            }
            catch (Exception ex) { Log.Write("TrueNAS temperature: " + ex.Message); }

            object[] disks = Json.Arr(await Call("disk.query")) ?? new object[0];
            foreach (object o in disks)
            {
                Dictionary<string, object> d = Json.Obj(o);
                if (d == null) continue;

                string name = Json.GetStr(d, "name") ?? Json.GetStr(d, "devname") ?? "disk";
                int? temp = null;
                if (temps != null)
                {
                    object tv = Json.Get(temps, name);
                    object[] arr = Json.Arr(tv);
                    // A disk's temperature may come as an array, in which case its first element
                    // is used, or as a bare number. It is then rounded to an int.
                    double? t = arr != null && arr.Length > 0 ? Json.Num(arr[0]) : Json.Num(tv);
                    if (t.HasValue) temp = (int)Math.Round(t.Value);
                }

                string type = Json.GetStr(d, "type") ?? string.Empty;
                // Disk health is not queried here, so Status and Smart are always "normal". A name
                // starting with "nvme" marks the disk as M.2.
                info.Disks.Add(new DiskInfo
                {
                    Name = name,
                    Model = Json.GetStr(d, "model"),
                    Temp = temp,
                    Status = "normal",
                    Smart = "normal",
                    IsSsd = type == "SSD",
                    M2 = name.StartsWith("nvme", StringComparison.OrdinalIgnoreCase)
                });
            }
            return info;
        }

        public async Task<List<ContainerInfo>> Containers()
        {
            List<ContainerInfo> list = new List<ContainerInfo>();
            object raw;
            try { raw = await Call("app.query"); }
            catch (NasError ex)
            {
                // Returns null, not an empty list, when the server reports that the app service
                // does not exist. Any other error is rethrown.
                if (ex.Message.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0)
                    return null;            // apps are not installed
                throw;
            }

            object[] apps = Json.Arr(raw) ?? new object[0];
            foreach (object o in apps)
            {
                Dictionary<string, object> a = Json.Obj(o);
                if (a == null) continue;
                string state = (Json.GetStr(a, "state") ?? string.Empty).ToUpperInvariant();
                list.Add(new ContainerInfo
                {
                    Name = Json.GetStr(a, "name") ?? Json.GetStr(a, "id"),
                    Image = Json.GetStr(a, "id"),
                    Running = state == "RUNNING",
                    Status = state.ToLowerInvariant()
                });
            }
            return list;
        }

        public async Task ContainerAction(string action, ContainerInfo c)
        {
            string id = c.Image ?? c.Name;
            // Restart is a stop, a 3 second pause and a start. Any action other than "restart" or
            // "stop" starts the app.
            if (action == "restart")
            {
                await Call("app.stop", id);
                await Task.Delay(3000);
                await Call("app.start", id);
            }
            else
            {
                await Call(action == "stop" ? "app.stop" : "app.start", id);
            }
        }

        public async Task Power(string action)
        {
            // Calls CallRaw directly after Connect, so a WebSocketException is not followed by a
            // reconnect and a second send of the power command as Call would do.
            await Connect();
            string method = action == "reboot" ? "system.reboot" : "system.shutdown";
            try
            {
                // From 25.4 on, a reason string "NASBar" is sent ahead of the options object.
                // Older versions get only the options.
                if (Ver >= new Version(25, 4))
                    await CallRaw(method, new object[] { "NASBar", new Dictionary<string, object>() });
                else
                    await CallRaw(method, new object[] { new Dictionary<string, object>() });
            }
            catch (NasError ex)
            {
                // The connection may drop before the reply arrives; that is success.
                if (ex.Message != Loc.L("Povezava s TrueNAS je bila prekinjena.")) throw;
            }
            // Drops the connection afterwards, so the next call reconnects once the server is
            // back.
            Drop();
        }

        public async Task<string> UpdateAvailable()
        {
            if (Ver >= new Version(25, 10))
            {
                // Fangtooth: { status: { current_version, new_version: {version,...} } }
                Dictionary<string, object> st = Json.Obj(await Call("update.status"));
                Dictionary<string, object> nv = Json.GetObj(Json.GetObj(st, "status"), "new_version");
                string v = Json.GetStr(nv, "version");
                // Returns null when no new version is offered, otherwise the new version prefixed
                // with "TrueNAS".
                return string.IsNullOrEmpty(v) ? null : ("TrueNAS " + v);
            }
            // 25.04: { status: "AVAILABLE"|"UNAVAILABLE", version: "..." }
            Dictionary<string, object> r = Json.Obj(await Call("update.check_available"));
            return Json.GetStr(r, "status") == "AVAILABLE"
                ? "TrueNAS " + (Json.GetStr(r, "version") ?? string.Empty) : null;
        }

        public async Task<List<string>> Alerts()
        {
            List<string> list = new List<string>();
            object[] all = Json.Arr(await Call("alert.list")) ?? new object[0];
            foreach (object o in all)
            {
                Dictionary<string, object> a = Json.Obj(o);
                if (a == null || Json.GetBool(a, "dismissed")) continue;
                string level = (Json.GetStr(a, "level") ?? string.Empty).ToUpperInvariant();
                if (level == "INFO" || level == "NOTICE") continue;     // not worth the user's attention
                // Replaces HTML tags with spaces, and the next line collapses runs of whitespace.
                // Alerts that end up empty are skipped.
                string text = Regex.Replace(Json.GetStr(a, "formatted") ?? Json.GetStr(a, "text") ?? string.Empty, "<[^>]+>", " ");
                text = Regex.Replace(text, @"\s+", " ").Trim();
                if (text.Length > 0) list.Add(text);
            }
            return list;
        }

        /// <summary>
        /// Always returns null, meaning no UPS data from this backend.
        /// </summary>
        public Task<UpsInfo> Ups() { return Task.FromResult<UpsInfo>(null); }

        /// <summary>
        /// Drop clears the login and the socket, so the next call logs in again.
        /// </summary>
        public Task Logout() { Drop(); return Task.FromResult(0); }
    }
}
