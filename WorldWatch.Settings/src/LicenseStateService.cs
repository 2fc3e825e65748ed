namespace WorldWatch.Settings;

/// <summary>
/// The licence rule: a completed activation wins; otherwise a trial runs from the first
/// evaluation for TrialLengthDays and then, or as soon as the clock is seen running backwards,
/// the program falls into limited mode.
/// </summary>
public static class LicenseStateService
{
    /// <summary>
    /// Length of the trial counted from TrialStartUtc.
    /// </summary>
    public const int TrialLengthDays = 30;

    /// <summary>
    /// Only the last characters of a stored key are shown; the rest are masked, hyphens kept.
    /// </summary>
    private const int VisibleLicenseKeyTailLength = 4;

    /// <summary>
    /// Changes the settings in place only to set TrialStartUtc on first use and, when
    /// updateLastSeenUtc is true, to move LastSeenUtc forward to utcNow. LastSeenUtc never moves
    /// backwards, so a rolled-back clock stays detected until it passes the last time seen. A trial
    /// start later than utcNow counts as a rolled-back clock too.
    /// </summary>
    public static LicenseStateSnapshot Evaluate(AppSettings settings, DateTimeOffset utcNow, bool updateLastSeenUtc)
    {
        settings.TrialStartUtc ??= utcNow;
        var trialStartUtc = settings.TrialStartUtc.Value;
        var trialEndUtc = trialStartUtc.AddDays(TrialLengthDays);

        var isClockRollbackDetected = utcNow < trialStartUtc || (settings.LastSeenUtc.HasValue && utcNow < settings.LastSeenUtc.Value);
        if (updateLastSeenUtc && !isClockRollbackDetected)
        {
            settings.LastSeenUtc = utcNow;
        }

        var storedKey = settings.ActivatedLicenseKey?.Trim() ?? string.Empty;
        var mode = settings.LicenseActivated && storedKey.Length > 0
            ? LicenseRuntimeMode.Activated
            : isClockRollbackDetected || utcNow >= trialEndUtc
                ? LicenseRuntimeMode.TrialExpiredLimited
                : LicenseRuntimeMode.TrialActive;
        var remainingSeconds = mode == LicenseRuntimeMode.TrialActive
            ? (long)(trialEndUtc - utcNow).TotalSeconds
            : 0L;

        return new LicenseStateSnapshot(
            mode,
            isClockRollbackDetected,
            trialStartUtc,
            trialEndUtc,
            settings.LastSeenUtc,
            remainingSeconds,
            storedKey.Length > 0 ? MaskLicenseKey(storedKey) : null);
    }

    /// <summary>
    /// "WM26-ABCD-EFGH-JKMN" becomes "****-****-****-JKMN"; a key no longer than the visible tail
    /// is masked whole.
    /// </summary>
    private static string MaskLicenseKey(string key)
    {
        var visibleFrom = key.Length > VisibleLicenseKeyTailLength ? key.Length - VisibleLicenseKeyTailLength : key.Length;
        var characters = key.ToCharArray();
        for (var index = 0; index < visibleFrom; index++)
        {
            if (characters[index] != '-')
            {
                characters[index] = '*';
            }
        }

        return new string(characters);
    }
}
