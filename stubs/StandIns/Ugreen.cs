// Stand-in for a UGREEN NAS running UGOS: the /ugreen/v1|v2 REST calls NASBar's UgreenNas makes. Login: verify/check
// answers a known user with its public RSA key (a key pair made at start) in the x-rsa-token header; verify/login
// decrypts the RSA PKCS#1 v1.5 password and hands out a token, which every call carries as ?token= (unknown
// token: code 1024). Then sysinfo, taskmgr stats, storage pools and disks, reboot/poweroff and firmware status.
// Args: USER PASSWORD [data=DIR] [update=VERSION]. CPU, memory, temperature and disks come from this machine;
// the pool and its volume are the data folder (default: a new temp folder). A reboot drops the tokens and starts
// the uptime again; poweroff stops the stand-in.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class Ugreen
{
    public static async Task Run(int port, string[] args)
    {
        string user = args[0], pass = args[1], data = HostReadings.DataDir(args), update = HostReadings.Opt(args, "update") ?? "";
        var rsa = RSA.Create(2048);
        string key = Convert.ToBase64String(Encoding.ASCII.GetBytes(rsa.ExportSubjectPublicKeyInfoPem()));
        var tokens = new HashSet<string>();
        DateTime boot = DateTime.UtcNow.AddSeconds(-TrueNas.ProcUptime());
        var app = HostReadings.App(port);

        IResult Reply(int code, string msg, object body) => Results.Json(new Dictionary<string, object> { ["code"] = code, ["msg"] = msg, ["data"] = body });
        IResult Ok(object body) => Reply(200, "success", body);
        // Calls with a token this box did not hand out (or dropped at a reboot) get 1024.
        IResult Authed(HttpContext c, Func<object> body)
        {
            lock (tokens) if (!tokens.Contains(c.Request.Query["token"].ToString())) return Reply(1024, "token expired", null);
            return Ok(body());
        }
        async Task<JsonElement> Body(HttpContext c) => (await JsonDocument.ParseAsync(c.Request.Body)).RootElement;
        string Str(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        app.MapPost("/ugreen/v1/verify/check", async (HttpContext c) =>
        {
            if (Str(await Body(c), "username") != user) return Reply(1002, "user does not exist", null);
            c.Response.Headers["x-rsa-token"] = key;
            return Ok(null);
        });
        app.MapPost("/ugreen/v1/verify/login", async (HttpContext c) =>
        {
            var b = await Body(c);
            string pwd;
            try { pwd = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(Str(b, "password") ?? ""), RSAEncryptionPadding.Pkcs1)); }
            catch (Exception) { pwd = null; }
            if (Str(b, "username") != user || pwd != pass) return Reply(1001, "wrong username or password", new Dictionary<string, object> { ["enable_otp"] = false });
            string t = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            lock (tokens) tokens.Add(t);
            return Ok(new Dictionary<string, object> { ["token"] = t, ["enable_otp"] = false });
        });
        app.MapGet("/ugreen/v1/sysinfo/machine/common", (HttpContext c) => Authed(c, () => new Dictionary<string, object>
        {
            ["common"] = new Dictionary<string, object> { ["model"] = "DXP4800 Plus", ["system_version"] = "1.3.0.1234",
                ["nas_name"] = Environment.MachineName, ["run_time"] = (long)(DateTime.UtcNow - boot).TotalSeconds },
            ["hardware"] = new Dictionary<string, object> { ["ups"] = new object[0] }
        }));
        app.MapGet("/ugreen/v1/taskmgr/stat/get_all", (HttpContext c) => Authed(c, () =>
        {
            long[] mem = TrueNas.Memory();
            long total = mem[0], used = mem[0] - mem[1];
            return new Dictionary<string, object>
            {
                ["overview"] = new Dictionary<string, object>
                {
                    ["cpu"] = new[] { new Dictionary<string, object> { ["used_percent"] = HostReadings.CpuPercent(), ["temp"] = TrueNas.CpuTemp() } },
                    ["mem"] = new[] { new Dictionary<string, object> { ["used_percent"] = Math.Round(100.0 * used / total, 1) } }
                },
                ["mem"] = new Dictionary<string, object> { ["structure"] = new Dictionary<string, object> { ["total"] = total, ["used"] = used } }
            };
        }));
        app.MapGet("/ugreen/v1/storage/pool/list", (HttpContext c) => Authed(c, () =>
        {
            long total = new DriveInfo(data).TotalSize, used = HostReadings.DirSize(data);
            var vol = new Dictionary<string, object> { ["name"] = "volume1", ["label"] = "Volume 1", ["total"] = total, ["used"] = used, ["status"] = 0 };
            return new Dictionary<string, object> { ["result"] = new[] { new Dictionary<string, object>
                { ["name"] = "pool1", ["label"] = "Pool 1", ["total"] = total, ["used"] = used, ["status"] = 0, ["volumes"] = new[] { vol } } } };
        }));
        app.MapGet("/ugreen/v2/storage/disk/list", (HttpContext c) => Authed(c, () => new Dictionary<string, object>
        {
            ["result"] = HostReadings.Disks().Select(d => new Dictionary<string, object>
            {
                ["name"] = d.Name, ["label"] = d.Name, ["brand"] = "", ["model"] = d.Model, ["size"] = d.Size,
                ["temperature"] = 0, ["status"] = 1, ["type"] = d.Ssd ? 1 : 0
            }).ToList()
        }));
        app.MapGet("/ugreen/v1/firmware/status", (HttpContext c) => Authed(c, () => new Dictionary<string, object> { ["new_version"] = update }));
        foreach (var act in new[] { "reboot", "poweroff" })
            app.MapPost("/ugreen/v1/desktop/" + act, (HttpContext c) => Authed(c, () =>
            {
                Console.WriteLine("power: " + act);
                lock (tokens) tokens.Clear();
                if (act == "reboot") boot = DateTime.UtcNow;
                else _ = Task.Delay(300).ContinueWith(_ => app.StopAsync());
                return null;
            }));
        await app.RunAsync();
    }
}
