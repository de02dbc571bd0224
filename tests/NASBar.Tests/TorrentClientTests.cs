/*
 * Drives qBittorrent and Transmission through the same Exercise sequence. Daemon writes a config
 * into its own temp folder, starts the program and waits for its port. Exercise checks the good
 * and bad logins, builds a .torrent with MakeTorrent and Bencode, adds it while choosing files,
 * and polls with Until after every step because the daemons apply changes asynchronously. It ends
 * by adding a magnet link.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NASBar;
using Xunit;

// qBittorrent and Transmission through the client TorrentClients.Create makes from the settings the wizard
// writes, against the real daemons from Debian (qbittorrent-nox, transmission-daemon) on 127.0.0.1, each
// with its config in a temp folder, no DHT/LSD/PeX/port mapping. Nothing seeds, so tasks stay unfinished.
public class TorrentClientTests
{
    /// <summary>
    /// Port and Dir are field initializers, so both are set before the constructor calls configure,
    /// which writes the config that uses them.
    /// </summary>
    sealed class Daemon : IDisposable
    {
        readonly Process p;
        public readonly int Port = StandIn.FreePort();
        public readonly string Dir = StandIn.TempDir();

        public Daemon(Action<Daemon> configure, string exe, Func<Daemon, string> args)
        {
            configure(this);
            // Output is redirected and read into empty handlers so a full pipe cannot stall the
            // daemon.
            p = Process.Start(new ProcessStartInfo(exe, args(this)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            p.OutputDataReceived += (s, e) => { }; p.ErrorDataReceived += (s, e) => { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            // Polls every 100 ms; a successful connect returns, while a refused one throws once
            // the process has exited or 30 s have passed.
            for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
            {
                try { using (var c = new TcpClient()) { c.Connect(IPAddress.Loopback, Port); return; } }
                catch (SocketException) { if (p.HasExited || DateTime.UtcNow > until) throw new Exception(exe + " did not listen"); }
            }
        }

        /// <summary>
        /// Errors are swallowed, e.g. when the process has already exited.
        /// </summary>
        public void Dispose() { try { p.Kill(); p.WaitForExit(5000); } catch { } }
    }

    // qBittorrent: web UI account (PBKDF2-SHA512 hash as qBittorrent stores it) and the legal notice accepted.
    static Daemon QBittorrent() => new Daemon(d =>
    {
        // A new 16-byte salt from a Guid for each run; 100000 iterations of SHA-512 give the
        // 64-byte hash written below.
        byte[] salt = Guid.NewGuid().ToByteArray(), hash;
        using (var k = new Rfc2898DeriveBytes("geslo123", salt, 100000, HashAlgorithmName.SHA512)) hash = k.GetBytes(64);
        string conf = Path.Combine(d.Dir, "qBittorrent", "config");
        Directory.CreateDirectory(conf);
        // The web UI listens on d.Port, which Daemon waits for; the peer port is a separate free
        // port, and the trailing empty string ends the file with a newline.
        File.WriteAllText(Path.Combine(conf, "qBittorrent.conf"), string.Join("\n",
            "[LegalNotice]", "Accepted=true", "[BitTorrent]", @"Session\DHTEnabled=false", @"Session\LSDEnabled=false",
            @"Session\PeXEnabled=false", @"Session\Interface=lo", @"Session\InterfaceName=lo", @"Session\Port=" + StandIn.FreePort(),
            "[Network]", "PortForwardingEnabled=false", "[Preferences]", @"WebUI\Address=127.0.0.1", @"WebUI\Port=" + d.Port,
            @"WebUI\UseUPnP=false", @"WebUI\Username=admin",
            @"WebUI\Password_PBKDF2=""@ByteArray(" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash) + @")""", ""));
    }, "qbittorrent-nox", d => "--profile=" + d.Dir);

    // Transmission: RPC only for 127.0.0.1, with an account (the daemon hashes the password on start).
    static Daemon Transmission() => new Daemon(d =>
    {
        // rpc-port is d.Port, so Daemon's wait is for the RPC listener; the password is written in
        // plain text.
        File.WriteAllText(Path.Combine(d.Dir, "settings.json"), "{\"rpc-bind-address\":\"127.0.0.1\",\"rpc-port\":" + d.Port +
            ",\"rpc-whitelist\":\"127.0.0.1\",\"rpc-whitelist-enabled\":true,\"rpc-authentication-required\":true," +
            "\"rpc-username\":\"admin\",\"rpc-password\":\"geslo123\",\"dht-enabled\":false,\"lpd-enabled\":false,\"pex-enabled\":false," +
            "\"utp-enabled\":false,\"port-forwarding-enabled\":false,\"bind-address-ipv4\":\"127.0.0.1\",\"bind-address-ipv6\":\"::1\"," +
            "\"peer-port\":" + StandIn.FreePort() + "}");
    }, "transmission-daemon", d => "-f -g \"" + d.Dir + "\"");

    /// <summary>
    /// The client is made only from these settings, as the wizard would store them; DlUrl carries
    /// no scheme.
    /// </summary>
    static ITorrentClient Client(string kind, Daemon d, string password) =>
        TorrentClients.Create(new Settings { DlKind = kind, DlUrl = "127.0.0.1:" + d.Port, DlUser = "admin", DlPassword = password });

    // Bencode: strings, byte strings, numbers, lists and (sorted) dictionaries.
    static void Bencode(Stream o, object v)
    {
        void W(string s) { var b = Encoding.UTF8.GetBytes(s); o.Write(b, 0, b.Length); }
        // Case order matters: string and byte[] are both IEnumerable and SortedDictionary is too,
        // so each must come before the list case. Numbers must be long, which is why sizes is
        // long[] and the piece length is 16384L.
        switch (v)
        {
            // The length prefix counts bytes, not characters, so the string is turned into UTF-8
            // first; "é" is written as 2: followed by two bytes.
            case string s: Bencode(o, Encoding.UTF8.GetBytes(s)); break;
            case byte[] b: W(b.Length + ":"); o.Write(b, 0, b.Length); break;
            case long n: W("i" + n + "e"); break;
            // Keys come out in the dictionary's order; callers pass StringComparer.Ordinal so they
            // sort by code unit, matching bencode's byte order for these ASCII keys.
            case SortedDictionary<string, object> m: W("d"); foreach (var kv in m) { Bencode(o, kv.Key); Bencode(o, kv.Value); } W("e"); break;
            case IEnumerable l: W("l"); foreach (var x in l) Bencode(o, x); W("e"); break;
        }
    }

    // A three-file .torrent (one, two and one 16 KiB pieces) for files written into a temp folder.
    static byte[] MakeTorrent(string dir)
    {
        // 16384 + 32768 + 16384 = 65536 bytes, four pieces, with each file starting on a piece
        // boundary: file 0 is piece 0, file 1 pieces 1–2, file 2 piece 3. Choosing files 0 and 2
        // thus leaves 2 × 16384 = 32768 bytes, the size Exercise waits for.
        var sizes = new long[] { 16384, 32768, 16384 };
        var all = new MemoryStream();
        var files = new List<object>();
        for (int i = 0; i < sizes.Length; i++)
        {
            // Each file gets different content (byte x·(i+7), truncated), so the piece hashes
            // differ.
            var data = Enumerable.Range(0, (int)sizes[i]).Select(x => (byte)(x * (i + 7))).ToArray();
            File.WriteAllBytes(Path.Combine(dir, "del" + i + ".bin"), data);
            all.Write(data, 0, data.Length);
            files.Add(new SortedDictionary<string, object>(StringComparer.Ordinal) { { "length", sizes[i] }, { "path", new List<object> { "del" + i + ".bin" } } });
        }
        byte[] bytes = all.ToArray(), pieces;
        using (var sha = SHA1.Create())
            pieces = Enumerable.Range(0, bytes.Length / 16384).SelectMany(i => sha.ComputeHash(bytes, i * 16384, 16384)).ToArray();
        var info = new SortedDictionary<string, object>(StringComparer.Ordinal)
            { { "files", files }, { "name", "paket" }, { "piece length", 16384L }, { "pieces", pieces } };
        var o = new MemoryStream();
        Bencode(o, new SortedDictionary<string, object>(StringComparer.Ordinal) { { "created by", "NASBar test" }, { "info", info } });
        return o.ToArray();
    }

    /// <summary>
    /// Checks at once, then up to 99 more times 200 ms apart (about 20 s). ok sees null while the
    /// task is absent, so conditions that run before it exists must allow for that; on timeout the
    /// last status and size go into the message.
    /// </summary>
    static async Task<DlTask> Until(ITorrentClient c, string id, Func<DlTask, bool> ok)
    {
        DlTask t = null;
        for (int i = 0; i < 100; i++, await Task.Delay(200))
            if (ok(t = (await c.GetDownloads()).Tasks.FirstOrDefault(x => x.Id == id))) return t;
        throw new Exception(c.Name + ": " + id + " is " + (t == null ? "missing" : t.Status + ", " + t.Size));
    }

    static async Task Exercise(string kind, Daemon d, string badLogin)
    {
        var c = Client(kind, d, "geslo123");
        // The good login must return a name, a version and a trailing check mark.
        Assert.Matches(@"^\w+ v?\d+\.\d+.* ✓$", await c.Test());
        // A wrong password must be a NasError whose message is the localised badLogin text.
        var e = await Assert.ThrowsAsync<NasError>(() => Client(kind, d, "napacno").Test());
        Assert.Equal(Loc.L(badLogin), e.Message);

        string src = StandIn.TempDir(), dest = StandIn.TempDir();
        byte[] torrent = MakeTorrent(src);
        // The info hash from ParseTorrent is the task id every later call and poll uses.
        TorrentClients.ParseTorrent(torrent, out string hash, out _, out _);
        List<TorrentFile> offered = null;
        // The chooser gets every file and answers with indexes 0 and 2; offered keeps the list to
        // check the names under the torrent's folder.
        await c.AddTorrent(torrent, "paket.torrent", dest, (name, files) => { offered = files; return Task.FromResult(new List<int> { 0, 2 }); });
        Assert.Equal(new[] { "paket/del0.bin", "paket/del1.bin", "paket/del2.bin" }, offered.Select(f => f.Name));
        // Only the chosen files' pieces count; Transmission restarts a task stopped while it is still checking.
        var t = await Until(c, hash, x => x != null && x.Size == 32768 && x.Status != "hash_checking");
        Assert.Equal("paket", t.Title);
        // Pause, resume and delete are each confirmed by polling, since the change shows only on a
        // later GetDownloads.
        await c.SetPaused(new[] { hash }, true);
        await Until(c, hash, x => x.IsPaused);
        await c.SetPaused(new[] { hash }, false);
        await Until(c, hash, x => !x.IsPaused);
        await c.Delete(new[] { hash });
        await Until(c, hash, x => x == null);

        // 16 Guid bytes plus 4 zero bytes make 20 bytes, 40 hex digits, the length of a v1 info
        // hash; lower case because Until compares ids with ==.
        string magnet = BitConverter.ToString(Guid.NewGuid().ToByteArray().Concat(new byte[4]).ToArray()).Replace("-", "").ToLowerInvariant();
        await c.AddUrl("magnet:?xt=urn:btih:" + magnet + "&dn=iz-povezave", dest);
        // Nothing seeds, so the magnet never gets its metadata; only its presence is checked.
        await Until(c, magnet, x => x != null);
    }

    // A .torrent cut short anywhere (a partly downloaded file) is a FormatException.
    [Fact]
    public void ATruncatedTorrentIsAFormatError()
    {
        // Every prefix from the empty array up to one byte short of the whole file must throw
        // FormatException.
        byte[] t = MakeTorrent(StandIn.TempDir());
        for (int n = 0; n < t.Length; n++)
            Assert.Throws<FormatException>(() => TorrentClients.ParseTorrent(t.Take(n).ToArray(), out _, out _, out _));
    }

    [Fact]
    public async Task QBittorrent_AddChoosePauseResumeDelete()
    {
        // using kills the daemon after Exercise finishes, also when an assert fails.
        using (var d = QBittorrent())
            await Exercise(TorrentClients.QBittorrent, d, "Prijava v qBittorrent ni uspela – preveri uporabnika in geslo spletnega vmesnika.");
    }

    [Fact]
    public async Task Transmission_AddChoosePauseResumeDelete()
    {
        using (var d = Transmission())
            await Exercise(TorrentClients.Transmission, d, "Prijava v Transmission ni uspela – preveri uporabnika in geslo.");
    }
}
