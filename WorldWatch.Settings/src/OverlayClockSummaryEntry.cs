/*
 * Immutable records holding preformatted display text for overlay clock rows and currency-pair
 * sample rows.
 */
namespace WorldWatch.Settings;

public sealed record OverlayClockSummaryEntry(
    string CityName,
    string DayText,
    string TimeText,
    string LocalDateKey,
    bool IsTokyoReference,
    bool ShowDayText);

/// <summary>
/// SampleRate is stored as text, not a number.
/// </summary>
public sealed record OverlayFxSampleEntry(
    string BaseLabel,
    string QuoteLabel,
    string SampleRate);
