/*
 * Table-driven xUnit cases pin down UpdatePolicy's two decisions: when an automatic check runs and
 * when an update is offered.
 */
using Dalvidex.WinUI.Updates;

namespace Dalvidex.Tests.Updates;

public sealed class UpdatePolicyTests
{
    /// <summary>
    /// A fixed instant keeps results independent of the real clock.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Boundaries: 59 minutes ago is too soon, 60 suffices, and a last check in the future still
    /// passes.
    /// </summary>
    [Theory]
    [InlineData(false, null, false)]
    [InlineData(true, null, true)]
    [InlineData(true, -59, false)]
    [InlineData(true, -60, true)]
    [InlineData(true, 30, true)]
    public void AutoCheckRunsWhenEnabledAndAnHourHasPassed(bool enabled, int? lastMinutesFromNow, bool expected)
    {
        DateTimeOffset? last = lastMinutesFromNow is { } minutes ? Now.AddMinutes(minutes) : null;

        Assert.Equal(expected, UpdatePolicy.ShouldAutoCheck(enabled, Now, last));
    }

    [Theory]
    [InlineData(true, "1.4.2", "1.5.0", true)]
    [InlineData(false, "1.4.2", "1.5.0", false)]
    [InlineData(true, "1.5.0", "1.5", false)]
    [InlineData(true, "1.5.0.0", "1.10", true)]
    [InlineData(true, "1.4.2", "next", false)]
    public void OnlyAPublicEditionIsOfferedANewerVersion(bool isPublic, string installed, string offered, bool expected)
    {
        Assert.Equal(expected, UpdatePolicy.ShouldOfferUpdate(isPublic, installed, offered));
    }
}
