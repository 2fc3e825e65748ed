/*
 * A per-city entry holding an identifier and an enabled flag, which is on by default.
 */
namespace WorldWatch.Settings;

public sealed class ClockCitySetting
{
    public string CityId { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
}
