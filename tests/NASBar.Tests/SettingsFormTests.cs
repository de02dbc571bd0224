/*
 * Tests SettingsForm by finding its controls by name, setting values and pressing save, then
 * reloading Settings from disk to see what was written. Fresh deletes the settings file and saves
 * the defaults, so each test starts from one known file. The licence test also points
 * NASBAR_LS_API at a local server and restores the variable in a finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NASBar;
using Xunit;

// The settings window (SettingsForm.cs): each control carries the name of the Settings field it edits.
public class SettingsFormTests
{
    /// <summary>
    /// Single throws unless exactly one control has that name; Find with true also searches nested
    /// containers.
    /// </summary>
    static T C<T>(Form f, string name) where T : Control => (T)f.Controls.Find(name, true).Single();

    static Settings Fresh()
    {
        File.Delete(Path.Combine(Settings.Dir, "settings.json"));
        // Saves the defaults and loads them back, so the form starts from a Settings read from the
        // file.
        var s = Settings.Load(); s.Save();
        return Settings.Load();
    }

    // One field of each section; lines that NetDevice.Parse or ServiceItem.Parse refuse are left out.
    [Fact]
    public void SaveWritesEachSection()
    {
        var settings = Fresh();
        bool raised = false;
        using (var f = new SettingsForm(new NasMonitor(settings), "downloads"))
        {
            f.Show();
            // Subscribed before save so that SettingsSaved firing is recorded in raised.
            f.SettingsSaved += () => raised = true;
            C<TextBox>(f, "NasName").Text = "Pisarna";
            C<TextBox>(f, "Port").Text = "99999";                                  // neveljavna → privzeta
            C<TextBox>(f, "UploadFolder").Text = "home/Upload";
            C<CheckBox>(f, "QuietHours").Checked = true;
            // Index 21 comes back as QuietFrom 21, so the items map index to hour.
            C<ComboBox>(f, "QuietFrom").SelectedIndex = 21;
            // The second line has only a name, so NetDevice.Parse refuses it and only Tiskalnik is
            // saved.
            C<TextBox>(f, "Network").Lines = new[] { "Tiskalnik, 10.0.0.9, printer, NAS", "samo ime" };
            // The second line is dropped, leaving Plex as the only saved service.
            C<TextBox>(f, "Services").Lines = new[] { "Plex, 32400, /web", "Brez, vrat" };
            C<ComboBox>(f, "RouterKind").SelectedIndex = RouterKinds.Index("fritz");
            // The blank line is dropped and the other two keep their order.
            C<TextBox>(f, "HaEntities").Lines = new[] { "light.dnevna", " ", "switch.crpalka" };
            C<NumericUpDown>(f, "RefreshSeconds").Value = 45;
            C<Button>(f, "save").PerformClick();
            Assert.True(f.Saved && raised);
        }
        var s = Settings.Load();
        Assert.Equal("Pisarna", s.NasName);
        // 99999 is above the highest TCP port, 65535, so 5001 is stored instead.
        Assert.Equal(5001, s.Port);
        Assert.Equal("home/Upload", s.UploadFolder);
        Assert.True(s.QuietHours);
        Assert.Equal(21, s.QuietFrom);
        // 23:00 counts as quiet with quiet hours on and a start of 21, whatever end hour the
        // form's default supplies.
        Assert.True(s.IsQuietNow(DateTime.Today.AddHours(23)));
        Assert.Equal(new[] { "Tiskalnik" }, s.Network.Select(d => d.Name));
        Assert.Equal(new[] { "Plex" }, s.Services.Select(x => x.Name));
        Assert.Equal("fritz", s.RouterKind);
        // Choosing a router kind in the form also sets RouterChosen.
        Assert.True(s.RouterChosen);
        Assert.Equal(new[] { "light.dnevna", "switch.crpalka" }, s.HaEntities);
        Assert.Equal(45, s.RefreshSeconds);
    }

    // A second NAS is added and becomes active with empty fields; choosing the first brings its fields back.
    [Fact]
    public void ProfilesAddAndSwitch()
    {
        var settings = Fresh();
        settings.NasName = "Prvi"; settings.LocalHost = "127.0.0.2"; settings.Network.Clear(); settings.Save();
        using (var f = new SettingsForm(new NasMonitor(settings)))
        {
            f.Show();
            // Adding creates a second profile and makes it active, so the host box shows its empty
            // field.
            C<Button>(f, "addProfile").PerformClick();
            Assert.Equal(2, settings.Profiles.Count);
            Assert.Equal("", C<TextBox>(f, "LocalHost").Text);
            C<TextBox>(f, "LocalHost").Text = "127.0.0.3";
            C<ComboBox>(f, "Profiles").SelectedIndex = 0;
            Assert.Equal("127.0.0.2", C<TextBox>(f, "LocalHost").Text);
            Assert.Equal("Prvi", C<TextBox>(f, "NasName").Text);
            C<Button>(f, "save").PerformClick();
        }
        var s = Settings.Load();
        Assert.Equal(new[] { "127.0.0.2", "127.0.0.3" }, s.Profiles.Select(p => p.LocalHost));
        // The profile selected last is the one saved as active.
        Assert.Equal(s.Profiles[0].Id, s.ActiveProfile);
    }

    // Aktiviraj sends the key to the licence server (its stand-in always refuses): the refusal is shown, no key is kept.
    [Fact]
    public void RefusedLicenceKeyIsNotKept()
    {
        var settings = Fresh();
        string api = Environment.GetEnvironmentVariable("NASBAR_LS_API");
        // UiLoop lets UiLoop.Pump below process messages while the activation waits for its
        // answer.
        using (new UiLoop())
        using (var ls = StandIn.Start("licenseserver"))
        using (var f = new SettingsForm(new NasMonitor(settings), "license"))
        {
            Environment.SetEnvironmentVariable("NASBAR_LS_API", ls.Url);
            try
            {
                f.Show();
                C<TextBox>(f, "LicenseKey").Text = "ABCD-1234-EFGH-5678";
                C<Button>(f, "activate").PerformClick();
                // Waits until the activation writes any status text.
                UiLoop.Pump(() => C<Label>(f, "licenseStatus").Text.Length > 0);
                Assert.Equal(Loc.L("Ključ ni veljaven – preveri, ali si ga kopiral v celoti."), C<Label>(f, "licenseStatus").Text);
                // The refused key stays in the text box but is not copied into Settings.
                Assert.Equal("", settings.LicenseKey);
                C<Button>(f, "save").PerformClick();
            }
            finally { Environment.SetEnvironmentVariable("NASBAR_LS_API", api); }
        }
        // Saving after the refusal still writes an empty key, as the reload shows.
        Assert.Equal("", Settings.Load().LicenseKey);
    }
}
