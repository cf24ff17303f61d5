/*
 * Checks licensing rules as pure functions with no I/O or server: key normalization, plan lookup
 * with a fallback, the trial plan's limits, extra users added to a plan, and whether a record
 * counts as active at a fixed instant.
 */
using RemoteDesk.Common.Licensing;
using Xunit;

namespace RemoteDesk.Tests;

public class LicensingTests
{
    /// <summary>
    /// Normalize ignores case, spaces and dashes and adds a missing UCD prefix; too few groups or a
    /// character outside letters and digits yields an empty string rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("UCD-AB12-CD34-EF56-GH78", "UCD-AB12-CD34-EF56-GH78")]
    [InlineData(" ucd ab12 cd34ef56-gh78 ", "UCD-AB12-CD34-EF56-GH78")]
    [InlineData("ab12cd34ef56gh78", "UCD-AB12-CD34-EF56-GH78")]
    [InlineData("UCD-AB12-CD34-EF56", "")]
    [InlineData("UCD-AB12-CD34-EF56-GH7*", "")]
    public void NormalizeKey(string text, string expected)
        => Assert.Equal(expected, LicenseKey.Normalize(text));

    /// <summary>
    /// An unknown plan code falls back to free.
    /// </summary>
    [Theory]
    [InlineData("pro", "pro")]
    [InlineData("free", "free")]
    [InlineData("yok", "free")]
    public void GetPlan(string code, string expected)
        => Assert.Equal(expected, Plans.Get(code).Code);

    [Fact]
    public void TrialHasProLimits()
    {
        var pro = Plans.Get("pro");
        var trial = Plans.Get("trial");
        Assert.Equal("trial", trial.Code);
        Assert.Equal((pro.Users, pro.Sessions, pro.UnattendedHosts), (trial.Users, trial.Sessions, trial.UnattendedHosts));
    }

    /// <summary>
    /// Two extra users on pro give 5, so pro itself includes 3; int.MaxValue extra stays at
    /// int.MaxValue, so the sum must clamp instead of overflowing.
    /// </summary>
    [Theory]
    [InlineData(2, 5)]
    [InlineData(int.MaxValue, int.MaxValue)]
    public void ExtraUsersAddUp(int extra, int expected)
    {
        var r = new LicenseRecord { Plan = "pro", ExtraUsers = extra };
        Assert.Equal(expected, r.Limits.Users);
    }

    [Theory]
    [InlineData(true, 10, false)]
    [InlineData(false, 0, false)]
    [InlineData(false, 10, true)]
    public void Active(bool revoked, int days, bool expected)
    {
        // A fixed UTC instant keeps the result independent of the clock. Revocation wins over
        // remaining days, and an expiry exactly at now counts as inactive.
        var now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);
        var r = new LicenseRecord { Revoked = revoked, Expires = now.AddDays(days) };
        Assert.Equal(expected, r.Active(now));
    }
}
