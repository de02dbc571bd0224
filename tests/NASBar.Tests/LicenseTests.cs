using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using NASBar;
using Xunit;

// Trial and licence (src/License.cs) as NasMonitor joins them; the licence server is the stand-in
// stubs/StandIns/LicenseServer.cs, which refuses every key. No key or signed proof exists here.
public class LicenseTests
{
    static string DaysAgo(int n) => DateTime.Today.AddDays(-n).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    // A new install starts a 14-day trial (FirstRun saved); 15 days later it is blocked, except in demo mode.
    [Fact]
    public void TrialRunsFourteenDaysThenBlocksUnlessDemo()
    {
        var s = new Settings();
        var m = new NasMonitor(s);
        Assert.True(m.Lic.Usable && !m.Lic.Licensed);
        Assert.Equal(14, m.Lic.DaysLeft);
        Assert.False(m.LicenseBlocked);
        Assert.Equal(DaysAgo(0), Settings.Load().FirstRun);
        s.FirstRun = DaysAgo(15);
        m.RefreshLicense();
        Assert.True(m.LicenseBlocked);
        s.Demo = true;
        Assert.False(m.LicenseBlocked);
    }

    // A key counts only with a proof signed by the vendor: missing, malformed or badly signed proofs leave
    // the expired trial blocked, and a key that carries no valid signature is not accepted offline either.
    [Fact]
    public void KeyWithoutValidProofIsNotLicensed()
    {
        string payload = B64("{\"key\":\"NB-1234-5678\",\"email\":\"a@b.si\",\"tier\":\"poslovna\"}");
        var s = new Settings { FirstRun = DaysAgo(15), LicenseKey = "NB-1234-5678", Email = "a@b.si" };
        var m = new NasMonitor(s);
        foreach (string blob in new[] { "", "nesmisel", payload, payload + "." + Convert.ToBase64String(new byte[256]) })
        {
            s.LicenseBlob = blob;
            m.RefreshLicense();
            Assert.False(m.Lic.Licensed);
            Assert.True(m.LicenseBlocked);
        }
        Assert.Null(License.Check(s.LicenseBlob, s.Email));
    }

    // Activation at the stand-in is refused and stores nothing; with no server listening the answer is a
    // network failure ("") and the settings stay as they were.
    [Fact]
    public async Task OnlineCheckRefusedOrUnreachable()
    {
        string api = Environment.GetEnvironmentVariable("NASBAR_LS_API");
        try
        {
            using (var server = StandIn.Start("licenseserver"))
            {
                Environment.SetEnvironmentVariable("NASBAR_LS_API", server.Url + "/v1/licenses/");
                var s = new Settings { LicenseKey = "NB-1234-5678" };
                foreach (string mode in new[] { "activate", "recheck" })
                {
                    var r = await License.Validate(s, mode);
                    Assert.Equal("invalid", r.Result);
                    Assert.Equal(Loc.L("Ključ ni veljaven – preveri, ali si ga kopiral v celoti."), r.Message);
                }
                Assert.Equal("", s.LicenseBlob + s.LicenseTier + s.Email);
                Assert.False(new NasMonitor(s).Lic.Licensed);
            }
            Environment.SetEnvironmentVariable("NASBAR_LS_API", "http://127.0.0.1:" + StandIn.FreePort() + "/v1/licenses/");
            var kept = new Settings { LicenseKey = "NB-1234-5678", LicenseTier = "osebna", LicenseBlob = "a.b", Email = "a@b.si" };
            var net = await License.Validate(kept, "recheck");
            Assert.Equal("", net.Result);
            Assert.StartsWith(Loc.L("Aktivacija potrebuje internet: "), net.Message);
            Assert.Equal("NB-1234-5678|osebna|a.b|a@b.si", kept.LicenseKey + "|" + kept.LicenseTier + "|" + kept.LicenseBlob + "|" + kept.Email);
        }
        finally { Environment.SetEnvironmentVariable("NASBAR_LS_API", api); }
    }
}
