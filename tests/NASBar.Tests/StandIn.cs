using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The tests share one process (settings folder, language): run them one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts one stand-in of stubs/StandIns (a separate .NET process) on 127.0.0.1 and stops it on Dispose.
public sealed class StandIn : IDisposable
{
    public readonly int Port;
    readonly Process proc;
    readonly StringBuilder output = new StringBuilder();

    public string Url => "http://127.0.0.1:" + Port;
    public string Output { get { lock (output) return output.ToString(); } }

    // How often the stand-in has written TEXT, waiting (at most 10 s) until it is at least N: its output arrives late.
    public int Seen(string text, int n = 1)
    {
        for (var until = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(50))
        {
            string o = Output;
            int c = 0;
            for (int i = o.IndexOf(text, StringComparison.Ordinal); i >= 0; i = o.IndexOf(text, i + text.Length, StringComparison.Ordinal)) c++;
            if (c >= n || DateTime.UtcNow > until) return c;
        }
    }

    StandIn(string kind, int port, string[] args)
    {
        Port = port;
        string dll = Path.Combine(RepoRoot, "stubs", "StandIns", "bin", "Debug", "net10.0", "StandIns.dll");
        var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + kind + " " + port + " " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        proc = Process.Start(psi);
        proc.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        proc.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
    }

    // Starts the stand-in KIND on a free port (passed as its first argument, then ARGS) and waits until it listens.
    public static StandIn Start(string kind, params string[] args) => StartOn(FreePort(), kind, args);

    public static StandIn StartOn(int port, string kind, params string[] args)
    {
        var s = new StandIn(kind, port, args);
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until)
        {
            if (s.proc.HasExited) throw new Exception("stand-in " + kind + " exited: " + s.Output);
            try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, port); return s; } }
            catch (SocketException) { Thread.Sleep(100); }
        }
        s.Dispose();
        throw new TimeoutException("stand-in " + kind + " did not listen: " + s.Output);
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return p;
    }

    public static string RepoRoot
    {
        get
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
            return d?.FullName ?? throw new DirectoryNotFoundException("stubs/");
        }
    }

    public static string TempDir()
    {
        string p = Path.Combine(Path.GetTempPath(), "nasbar-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(p);
        return p;
    }

    public void Dispose()
    {
        try { if (!proc.HasExited) { proc.Kill(); proc.WaitForExit(5000); } } catch { }
    }
}
