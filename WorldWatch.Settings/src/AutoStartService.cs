using System.Runtime.Versioning;

namespace WorldWatch.Settings;

/// <summary>
/// The settings App's handle on the per-user sign-in start of the wallpaper host.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AutoStartService
{
    /// <summary>
    /// A blank host path removes the entry even when enabled is true.
    /// </summary>
    public void SetEnabled(bool enabled, string hostExecutablePath)
    {
        AutoStartRegistration.SetEnabled(enabled, hostExecutablePath);
    }
}
