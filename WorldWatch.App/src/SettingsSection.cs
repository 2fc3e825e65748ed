/*
 * Names the settings sections; General is the zero value and so the default.
 */
namespace WorldWatch.App;

/// <summary>
/// Left-hand settings tabs.
/// </summary>
public enum SettingsSection
{
    General,
    Clock,
    RiskMap,
}
