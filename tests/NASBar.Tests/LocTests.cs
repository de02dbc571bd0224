/*
 * Checks Loc's English lookup and Slovenian day forms, where the count picks the word (101 → dan,
 * 2 → dneva, 4 → dnevi, 11 → dni). Unknown text comes back unchanged. Loc's language is static, so
 * the finally restores English for later tests.
 */
using NASBar;
using Xunit;

public class LocTests
{
    [Fact]
    public void LooksUpEnglishOrKeepsSlovenian()
    {
        try
        {
            Loc.Use("en");
            Assert.Equal("day", Loc.L("dan"));
            Assert.Equal("days", Fmt.DayWord(3));
            Assert.Equal("brez prevoda xyz", Loc.L("brez prevoda xyz"));
            Assert.Equal("3 days", Fmt.UptimeShort(3 * 86400 + 5));
            Loc.Use("sl");
            Assert.Equal("dan", Loc.L("dan"));
            Assert.Equal("dan", Loc.Days(101));
            Assert.Equal("dneva", Loc.Days(2));
            Assert.Equal("dnevi", Loc.Days(4));
            Assert.Equal("dni", Loc.Days(11));
            Assert.Equal("dan", Loc.Shown("day"));
        }
        finally { Loc.Use("en"); }
    }
}
