using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using NASBar;
using Xunit;

// Self-update through NasMonitor: latest.json and the setup file from the update-server stand-in
// (stubs/StandIns/UpdateServer.cs), which NASBAR_UPDATE_URL points at before Product is first read.
public class UpdateTests
{
    static NasMonitor Monitor() =>
        new NasMonitor(new Settings { Network = new List<NetDevice>(), RouterKind = "none", ActiveProfile = Guid.NewGuid().ToString("N") });

    static byte[] Exe(byte fill) => new byte[] { (byte)'M', (byte)'Z' }.Concat(Enumerable.Repeat(fill, 200)).ToArray();

    static string Next() { var v = NasMonitor.AppVersion; return v.Major + "." + v.Minor + "." + (v.Build + 1); }

    // Puts the setup file and a latest.json naming it (with its checksum, or the one given) into the folder.
    static void Publish(string dir, string version, byte[] setup, byte[] checksumOf = null)
    {
        string file = "NASBar-Setup-" + version + ".exe";
        File.WriteAllBytes(Path.Combine(dir, file), setup);
        string sha;
        using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(checksumOf ?? setup)).Replace("-", "").ToLowerInvariant();
        File.WriteAllText(Path.Combine(dir, "latest.json"),
            "{\"version\":\"" + version + "\",\"file\":\"" + file + "\",\"sha256\":\"" + sha + "\",\"notes\":\"Popravki.\"}");
    }

    // The check on the refresh's timer and the manual one: only a newer version is offered, and announced once.
    [Fact]
    public async Task OnlyANewerVersionIsOffered()
    {
        string dir = StandIn.TempDir();
        var v = NasMonitor.AppVersion;
        using (StandIn.StartOn(UpdateSite.Port, "updateserver", dir))
            foreach (var (ver, newer) in new[] { (Next(), true), (v.Major + "." + v.Minor + "." + v.Build, false), ((v.Major - 1) + ".9.9", false) })
            {
                Publish(dir, ver, Exe(1));
                var m = Monitor();
                var notes = new List<string>();
                m.Notify += (title, body, page) => notes.Add(title);
                await m.Refresh(false);
                if (newer) await m.RefreshUpdateOnly();   // the menu's "check for updates" finds it again, without a second notice
                Assert.Equal(newer ? ver : null, m.State.Update?.Version);
                Assert.Equal(newer ? 1 : 0, notes.Count(n => n.Contains(ver)));
            }
    }

    // "Update" downloads and verifies: the right file passes; a tampered one and one that is no Windows program are refused.
    [Fact]
    public async Task DownloadIsVerified()
    {
        string dir = StandIn.TempDir();
        using (StandIn.StartOn(UpdateSite.Port, "updateserver", dir))
        {
            Publish(dir, Next(), Exe(1));
            var m = Monitor();
            await m.Refresh(false);
            Assert.Equal(Exe(1), await m.FetchUpdate(m.State.Update));

            Publish(dir, Next(), Exe(2), checksumOf: Exe(1));
            m = Monitor();
            await m.Refresh(false);
            Assert.False(await m.RunUpdate());
            Assert.Contains(Loc.L("Kontrolna vsota prenesenega programa se ne ujema – posodobitev je ustavljena"), m.State.UpdateStatus);

            Publish(dir, Next(), Enumerable.Repeat((byte)'x', 200).ToArray());
            m = Monitor();
            await m.Refresh(false);
            Assert.False(await m.RunUpdate());
            Assert.Contains(Loc.L(" ni veljaven namestitveni program"), m.State.UpdateStatus);
        }
    }

    // The folder on the NAS (through the DSM stand-in's File Station) offers the update, and the file comes from there.
    [Fact]
    public async Task TheNasFolderOffersTheUpdate()
    {
        string data = StandIn.TempDir(), dir = Path.Combine(data, "home", "NASBar");
        Directory.CreateDirectory(dir);
        Publish(dir, Next(), Exe(3));
        using (var dsm = StandIn.Start("dsm", "user=admin", "pass=geslo", "data=" + data))
        {
            var m = new NasMonitor(new Settings { LocalHost = "127.0.0.1", Port = dsm.Port, Https = false, User = "admin", Password = "geslo",
                Network = new List<NetDevice>(), RouterKind = "none", ActiveProfile = Guid.NewGuid().ToString("N") });
            await m.Refresh(false);
            Assert.Equal("/home/NASBar", m.State.Update.Folder);
            Assert.Equal(Exe(3), await m.FetchUpdate(m.State.Update));
        }
    }
}

// NASBAR_UPDATE_URL is read once, when Product is first used: set it before any test runs.
static class UpdateSite
{
    public static readonly int Port = StandIn.FreePort();

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("NASBAR_UPDATE_URL", "http://127.0.0.1:" + Port + "/windows/latest.json");
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
