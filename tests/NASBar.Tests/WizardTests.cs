/*
 * Drives SetupWizard from the test thread by setting its private controls, which F reads by
 * reflection, and clicking its buttons. Fresh removes the settings file and points the LAN scan at
 * 127.0.0. before loading. Every test runs inside a UiLoop: the wizard's await continuations are
 * queued there and run only while Pump turns, together with the message loop, so each click is
 * followed by a Pump that waits for the flag or step that shows the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NASBar;
using Xunit;

// The setup wizard (SetupWizard.cs) driven through its own steps and buttons, against the DSM stand-in (found by
// the LAN search pointed at loopback) and the Home Assistant stand-in; Finish saves the choices, closing without
// Finish gives back what the settings file holds.
public class WizardTests
{
    /// <summary>
    /// Field names are strings, so renaming a field in SetupWizard fails here at run time, not at
    /// compile time.
    /// </summary>
    static T F<T>(SetupWizard w, string name) => (T)typeof(SetupWizard).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w);

    static void Pump(Func<bool> until = null) => UiLoop.Pump(until);

    static Settings Fresh()
    {
        // Deleting the file first makes Load return defaults, so a test does not depend on what an
        // earlier one saved.
        File.Delete(Path.Combine(Settings.Dir, "settings.json"));
        Environment.SetEnvironmentVariable("NASBAR_SCAN_SUBNET", "127.0.0.");
        return Settings.Load();
    }

    [Fact]
    public void FinishSavesWhatWasChosen()
    {
        var settings = Fresh();
        using (new UiLoop())
        using (var dsm = StandIn.StartOn(5000, "dsm", "user=admin", "pass=geslo1"))
        using (var ha = StandIn.Start("homeassistant", "zeton", "entity=switch.garden_pump:off:Garden pump"))
        using (var w = new SetupWizard(new NasMonitor(settings)))
        {
            w.Show(); Pump();
            var next = F<Button>(w, "next");
            Func<int> step = () => F<int>(w, "index");
            F<RadioButton[]>(w, "looks")[2].Checked = true;                       // videz: svetli, takoj
            Assert.False(Theme.IsDark);
            next.PerformClick(); Pump(() => F<ListBox>(w, "found").Items.Count > 0);   // iskanje v omrežju (loopback)
            Assert.Equal("127.0.0.1", F<TextBox>(w, "local").Text);                 // prvi zadetek se izbere sam
            Assert.Equal("5000", F<TextBox>(w, "port").Text);
            next.PerformClick(); Pump();                                          // dostop od zunaj
            next.PerformClick(); Pump();                                          // prijava
            F<TextBox>(w, "user").Text = "admin";
            F<TextBox>(w, "password").Text = "narobe";
            // Waits on the wizard's loginTried flag rather than a fixed time, so the step check
            // runs after the login attempt ends.
            next.PerformClick(); Pump(() => F<bool>(w, "loginTried"));
            Assert.Equal(3, step());                                              // napačno geslo: ostane
            Assert.DoesNotContain("✓", F<Label>(w, "loginStatus").Text);
            F<TextBox>(w, "password").Text = "geslo1";
            F<Button>(w, "loginBtn").PerformClick(); Pump(() => F<bool>(w, "loginOk"));
            next.PerformClick(); Pump();
            Assert.Equal(4, step());
            // Leading and trailing slashes are trimmed on save: the file must hold
            // "downloads/Filmi".
            F<TextBox>(w, "dest").Text = "/downloads/Filmi/";
            F<CheckBox>(w, "nBackup").Checked = false;
            next.PerformClick(); Pump();                                          // domače omrežje
            F<ComboBox>(w, "routerKind").SelectedIndex = 0;
            next.PerformClick(); Pump();                                          // Home Assistant
            F<TextBox>(w, "haUrl").Text = ha.Url;
            F<TextBox>(w, "haToken").Text = "zeton";
            // izbira entitet: odkljukaj prvo in potrdi
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (o, e) =>
            {
                var pick = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.AcceptButton != null && f.Controls.OfType<CheckedListBox>().Any());
                if (pick == null) return;
                t.Stop(); pick.Controls.OfType<CheckedListBox>().First().SetItemChecked(0, true); ((Button)pick.AcceptButton).PerformClick();
            };
            t.Start();
            F<Button>(w, "haBtn").PerformClick(); Pump(() => F<System.Collections.Generic.List<string>>(w, "haChosen").Count == 1);
            t.Dispose();
            next.PerformClick(); Pump();                                          // podrobnosti
            F<ComboBox>(w, "tabs").SelectedIndex = 1;
            F<ComboBox>(w, "hotkey").SelectedIndex = 2;
            next.PerformClick(); Pump();                                          // povzetek
            // The last click finishes; the wait ends once the wizard is hidden or disposed.
            next.PerformClick(); Pump(() => w.IsDisposed || !w.Visible);
            Assert.Equal(DialogResult.OK, w.DialogResult);
        }
        // Loaded again from disk, so these checks prove Finish wrote the file.
        var s = Settings.Load();
        Assert.Equal("light", s.Appearance);
        Assert.Equal("127.0.0.1", s.LocalHost);
        Assert.Equal(5000, s.Port);
        Assert.False(s.Https);
        Assert.Equal("geslo1", s.Password);
        Assert.Equal("downloads/Filmi", s.DownloadDestination);
        Assert.False(s.NotifyBackup);
        Assert.Equal("none", s.RouterKind);
        Assert.Single(s.HaEntities);
        // Tabs index 1 is saved as "labels"; hotkey index 2 is saved as 2.
        Assert.Equal("labels", s.TabStyle);
        Assert.Equal(2, s.Hotkey);
        Assert.True(s.WizardDone);
    }

    [Fact]
    public void ClosingWithoutFinishRestoresTheFile()
    {
        var settings = Fresh();
        // Saved before the wizard opens, so these are the values closing must bring back.
        settings.LocalHost = "nas.doma"; settings.Appearance = "light"; settings.Save();
        Theme.Apply("light");
        using (new UiLoop())
        {
            var w = new SetupWizard(new NasMonitor(settings));
            w.Show(); Pump();
            // Picking look 1 switches the theme to dark at once, before any Finish.
            F<RadioButton[]>(w, "looks")[1].Checked = true;
            Assert.True(Theme.IsDark);
            F<Button>(w, "next").PerformClick(); Pump();
            F<TextBox>(w, "local").Text = "drug.nas";
            F<Button>(w, "next").PerformClick(); Pump();
            w.Close(); Pump();
        }
        // The same in-memory Settings object must again hold the file's values, the theme must be
        // light again, and WizardDone must still be false in the file.
        Assert.Equal("nas.doma", settings.LocalHost);
        Assert.Equal("light", settings.Appearance);
        Assert.False(Theme.IsDark);
        Assert.False(Settings.Load().WizardDone);
    }
}

// The forms' await continuations run on the test's thread while Pump turns: Mono's WindowsFormsSynchronizationContext
// posts to the thread that first created it, which may be another test's.
sealed class UiLoop : SynchronizationContext, IDisposable
{
    /// <summary>
    /// Pump is static and drains this instance's queue, so it needs a live UiLoop; Dispose clears
    /// it.
    /// </summary>
    static UiLoop loop;
    /// <summary>
    /// The context current at construction, put back on Dispose.
    /// </summary>
    readonly SynchronizationContext before = Current;
    readonly System.Collections.Concurrent.ConcurrentQueue<Tuple<SendOrPostCallback, object>> queue = new System.Collections.Concurrent.ConcurrentQueue<Tuple<SendOrPostCallback, object>>();

    /// <summary>
    /// With AutoInstall off, WinForms controls created later do not replace this context with their
    /// own.
    /// </summary>
    public UiLoop() { loop = this; WindowsFormsSynchronizationContext.AutoInstall = false; SetSynchronizationContext(this); }
    public void Dispose() { SetSynchronizationContext(before); WindowsFormsSynchronizationContext.AutoInstall = true; loop = null; }
    /// <summary>
    /// Post only queues; nothing runs until Pump drains the queue on the test thread.
    /// </summary>
    public override void Post(SendOrPostCallback d, object state) { queue.Enqueue(Tuple.Create(d, state)); }

    // Turns the message loop and the continuations for 0.3 s, or until UNTIL holds (at most 20 s).
    public static void Pump(Func<bool> until = null)
    {
        // Without a condition it pumps 0.3 s; with one, up to 20 s, returning early once it holds.
        var end = DateTime.UtcNow.AddSeconds(until == null ? 0.3 : 20);
        while (DateTime.UtcNow < end && (until == null || !until()))
        {
            Application.DoEvents();
            while (loop.queue.TryDequeue(out var t)) t.Item1(t.Item2);
            Thread.Sleep(10);
        }
    }
}
