/*
 * Checks two core behaviours. Settings written to disk and read back keep the password, the
 * profiles, the active profile and the account fields, while the password text never appears in
 * settings.json. AppState's health text and level name the most serious problem present, from a
 * disk overheating up to a needed 2FA code and the connection state.
 */
using System.IO;
using System.Linq;
using NASBar;
using Xunit;

public class CoreTests
{
    [Fact]
    public void SettingsSurviveSaveAndLoadWithSecretAndProfiles()
    {
        // Removing any earlier settings.json makes Load read back only what this test saves.
        File.Delete(Path.Combine(Settings.Dir, "settings.json"));
        var s = new Settings { NasName = "Doma", LocalHost = "10.0.0.5", Port = 5000, Https = false, User = "ana", Email = "a@b.si", LicenseTier = "pro" };
        s.Password = "skrivnost";
        s.StoreActive();
        var second = s.AddProfile("Vikend");
        second.LocalHost = "10.0.0.9";
        s.Save();

        Assert.DoesNotContain("skrivnost", File.ReadAllText(Path.Combine(Settings.Dir, "settings.json")));
        var l = Settings.Load();
        Assert.Equal("skrivnost", l.Password);
        Assert.Equal(new[] { "Doma", "Vikend" }, l.Profiles.Select(p => p.Name).ToArray());
        Assert.Equal("10.0.0.9", l.Profiles[1].LocalHost);
        Assert.Equal(s.ActiveProfile, l.ActiveProfile);
        Assert.Equal("http://10.0.0.5:5000", l.LocalBase);
        Assert.Equal("a@b.si", l.Email);
        Assert.Equal("pro", l.LicenseTier);
    }

    [Fact]
    public void HealthRulesPickTheWorstProblemFirst()
    {
        Loc.Use("en");
        var st = new AppState { Connection = AppState.Conn.Online, Ms = 12, Util = new Utilization(), Info = new NasInfo { Temperature = 40 } };
        Assert.StartsWith("All good · at home", st.HealthText);
        Assert.Equal(0, st.HealthLevel);

        st.Storage = new StorageInfo();
        st.Storage.Disks.Add(new DiskInfo { Name = "Disk 2", Status = "normal", Temp = 57 });
        // Problems are ranked: a failing SMART disk outranks a hot disk, and a degraded volume
        // outranks both, even when the failing disk sits first in the list.
        Assert.Equal("Disk 2 is overheating (57 °C)", st.HealthText);
        st.Storage.Disks.Insert(0, new DiskInfo { Name = "Disk 1", Status = "normal", Smart = "failing" });
        Assert.Equal("Disk 1: failing", st.HealthText);
        st.Storage.Volumes.Add(new VolumeInfo { Name = "Volume 1", Status = "degraded" });
        Assert.Equal("Volume 1: degraded", st.HealthText);
        Assert.Equal(1, st.HealthLevel);

        // With no utilization and an error text the level stays 1, and a generic kind still
        // reports the volume, until a needed 2FA code takes over the text.
        st.Util = null; st.Error = "timeout";
        Assert.Equal(1, st.HealthLevel);
        st.Kind = "generic";
        Assert.Equal("Volume 1: degraded", st.HealthText);
        st.AuthBlocked = true;
        Assert.Equal(1, st.HealthLevel);
        st.NeedsOtp = true;
        Assert.Equal(Loc.L("Vpiši 2FA kodo v nastavitvah"), st.HealthText);

        // Connection state decides the level last: Offline gives 2 and Checking gives 3.
        st.Connection = AppState.Conn.Offline;
        Assert.Equal(2, st.HealthLevel);
        st.Connection = AppState.Conn.Checking;
        Assert.Equal(3, st.HealthLevel);
    }
}
