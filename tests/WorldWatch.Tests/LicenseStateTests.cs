/*
 * Exercises LicenseStateService.Evaluate at a fixed instant: a fresh trial, an expired one, a
 * clock earlier than the last one seen, activation, and when LastSeenUtc is written. Evaluate
 * takes the settings, the current time and a flag that decides whether the time is recorded as
 * last seen. It can change the settings object in place and returns a snapshot, so the tests check
 * both.
 */
using System.Text.Json;
using WorldWatch.Settings;
using Xunit;

namespace WorldWatch.Tests;

public class LicenseStateTests
{
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void FreshSettingsStartATrialThatIsKept()
    {
        var settings = new AppSettings();

        // The first call stores Now as TrialStartUtc on the settings object itself, and the second
        // call reads that stored start.
        var first = LicenseStateService.Evaluate(settings, Now, false);
        var later = LicenseStateService.Evaluate(settings, Now.AddDays(1), false);

        Assert.Equal(LicenseRuntimeMode.TrialActive, first.Mode);
        Assert.False(first.IsLimitedMode);
        Assert.Equal("trial_active", first.ReasonCode);
        Assert.Equal(Now, settings.TrialStartUtc);
        Assert.Equal(Now, later.TrialStartUtc);
        // One day has passed, so the remaining time is (TrialLengthDays - 1) * 86400 seconds.
        Assert.Equal((long)TimeSpan.FromDays(LicenseStateService.TrialLengthDays - 1).TotalSeconds, later.RemainingSeconds);
    }

    [Fact]
    public void PastTheTrialEndIsLimitedMode()
    {
        // Starting exactly TrialLengthDays ago puts Now on the end itself, which already counts as
        // expired with zero seconds left.
        var settings = new AppSettings { TrialStartUtc = Now.AddDays(-LicenseStateService.TrialLengthDays) };

        var snapshot = LicenseStateService.Evaluate(settings, Now, true);

        Assert.Equal(LicenseRuntimeMode.TrialExpiredLimited, snapshot.Mode);
        Assert.True(snapshot.IsLimitedMode);
        Assert.Equal("trial_expired", snapshot.ReasonCode);
        Assert.Equal(0, snapshot.RemainingSeconds);
    }

    [Fact]
    public void ClockEarlierThanLastSeenIsLimitedAndLastSeenStays()
    {
        var lastSeen = Now.AddHours(1);
        var settings = new AppSettings { TrialStartUtc = Now.AddDays(-1), LastSeenUtc = lastSeen };

        // Now is an hour before the stored LastSeenUtc, so the clock looks rolled back, and even
        // with the update flag set the later value is kept.
        var snapshot = LicenseStateService.Evaluate(settings, Now, true);

        Assert.True(snapshot.IsLimitedMode);
        Assert.True(snapshot.IsClockRollbackDetected);
        Assert.Equal("clock_rollback_detected", snapshot.ReasonCode);
        Assert.Equal(lastSeen, settings.LastSeenUtc);

        // A trial that starts after now never ends unless it counts as a rolled-back clock.
        var futureStart = LicenseStateService.Evaluate(new AppSettings { TrialStartUtc = Now.AddDays(1) }, Now, false);
        Assert.True(futureStart.IsLimitedMode);
        Assert.True(futureStart.IsClockRollbackDetected);
    }

    [Fact]
    public void OnlyACompletedActivationIsActivated()
    {
        var expired = Now.AddDays(-LicenseStateService.TrialLengthDays - 1);
        // The flag alone, with no ActivatedLicenseKey, leaves an expired trial limited.
        var flagOnly = new AppSettings { TrialStartUtc = expired, LicenseActivated = true };
        var activated = new AppSettings
        {
            TrialStartUtc = expired,
            LicenseActivated = true,
            ActivatedLicenseKey = "WM26-ABCD-EFGH-JKMN"
        };

        var flagOnlySnapshot = LicenseStateService.Evaluate(flagOnly, Now, false);
        var snapshot = LicenseStateService.Evaluate(activated, Now, false);

        Assert.True(flagOnlySnapshot.IsLimitedMode);
        Assert.Equal(LicenseRuntimeMode.Activated, snapshot.Mode);
        Assert.False(snapshot.IsLimitedMode);
        Assert.Equal("activated", snapshot.ReasonCode);
        // The mask hides every group except the last one.
        Assert.Equal("****-****-****-JKMN", snapshot.MaskedLicenseKey);
    }

    [Fact]
    public void LastSeenMovesOnlyWhenAsked()
    {
        var settings = new AppSettings { TrialStartUtc = Now.AddDays(-1) };
        // Serializing before and after compares every property at once, so any field the unasked
        // call touched would show up.
        var before = JsonSerializer.Serialize(settings);

        LicenseStateService.Evaluate(settings, Now, false);
        var afterUnasked = JsonSerializer.Serialize(settings);
        LicenseStateService.Evaluate(settings, Now, true);

        Assert.Equal(before, afterUnasked);
        Assert.Equal(Now, settings.LastSeenUtc);
    }
}
