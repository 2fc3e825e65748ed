namespace WorldWatch.Settings;

/// <summary>
/// The licence state at one evaluation. The flags and the reason code all follow from Mode and
/// IsClockRollbackDetected, so they never disagree with each other.
/// </summary>
public sealed record LicenseStateSnapshot(
    LicenseRuntimeMode Mode,
    bool IsClockRollbackDetected,
    DateTimeOffset TrialStartUtc,
    DateTimeOffset TrialEndUtc,
    DateTimeOffset? LastSeenUtc,
    long RemainingSeconds,
    string? MaskedLicenseKey)
{
    public bool IsActivated => this.Mode == LicenseRuntimeMode.Activated;
    public bool IsTrialActive => this.Mode == LicenseRuntimeMode.TrialActive;
    public bool IsTrialExpired => this.Mode == LicenseRuntimeMode.TrialExpiredLimited;

    /// <summary>
    /// Expired and not activated; the App then turns off the features it reserves for full mode.
    /// </summary>
    public bool IsLimitedMode => this.Mode == LicenseRuntimeMode.TrialExpiredLimited;

    /// <summary>
    /// A masked key exists exactly when the settings hold a non-blank key.
    /// </summary>
    public bool HasStoredLicenseKey => this.MaskedLicenseKey != null;

    /// <summary>
    /// One of trial_active, trial_expired, clock_rollback_detected or activated; an expiry caused by
    /// a clock rollback reports the rollback.
    /// </summary>
    public string ReasonCode => this.Mode switch
    {
        LicenseRuntimeMode.Activated => "activated",
        LicenseRuntimeMode.TrialActive => "trial_active",
        _ => this.IsClockRollbackDetected ? "clock_rollback_detected" : "trial_expired",
    };
}
