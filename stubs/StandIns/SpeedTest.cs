// Stand-in for the internet speed-test server NASBar's NetTools.InternetSpeed measures against (by default
// Cloudflare's): GET /__down?bytes=N sends N bytes (0 for the latency probes), POST /__up takes the body and
// answers with the number of bytes it read. Args: none. The bytes are random, streamed as they are written.
using System.Security.Cryptography;

public static class SpeedTest
{
    public static async Task Run(int port, string[] args)
    {
        var app = HostReadings.App(port);
        app.MapGet("/__down", async (HttpContext c) =>
        {
            long n = long.TryParse(c.Request.Query["bytes"], out long b) ? Math.Max(0, b) : 0;
            c.Response.ContentType = "application/octet-stream";
            c.Response.ContentLength = n;
            var buf = RandomNumberGenerator.GetBytes(65536);
            for (long left = n; left > 0; left -= buf.Length) await c.Response.Body.WriteAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)));
        });
        app.MapPost("/__up", async (HttpContext c) =>
        {
            long n = 0; var buf = new byte[65536]; int r;
            while ((r = await c.Request.Body.ReadAsync(buf)) > 0) n += r;
            await c.Response.WriteAsync(n.ToString());
        });
        await app.RunAsync();
    }
}
