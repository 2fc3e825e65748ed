/*
 * Distinguishes an active trial, an activated license and an expired, limited trial.
 */
namespace WorldWatch.Settings;

public enum LicenseRuntimeMode
{
    TrialActive = 0,
    Activated = 1,
    TrialExpiredLimited = 2
}
