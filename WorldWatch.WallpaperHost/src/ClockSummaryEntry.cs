/*
 * Immutable positional record bundling one city's formatted day and time text, its local date key
 * and time, and two display flags, with value equality across all seven.
 */
namespace WorldWatch.WallpaperHost;

internal sealed record ClockSummaryEntry(
    string CityName,
    string DayText,
    string TimeText,
    string LocalDateKey,
    DateTimeOffset LocalTime,
    bool IsTokyoReference,
    bool ShowDayText);
