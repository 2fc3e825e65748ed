/*
 * Declares immutable records with value equality that group two text lines, a local date key and a
 * date group index, plus a horizontal position, zone bounds with a city count, and System.Drawing
 * colours.
 */
using System.Drawing;

namespace WorldWatch.WallpaperHost;

internal sealed record ClockBarEntry(
    string TopText,
    string BottomText,
    double ScreenX,
    string LocalDateKey,
    int DateGroupIndex);

internal sealed record ClockBarDateMarker(
    string TopText,
    string BottomText,
    string LocalDateKey,
    int DateGroupIndex);

/// <summary>
/// Left and Right are float while ClockBarEntry.ScreenX is double, so moving positions between them
/// needs a conversion.
/// </summary>
internal sealed record ClockBarDateZone(
    int DateGroupIndex,
    string LocalDateKey,
    float Left,
    float Right,
    int CityCount);

internal sealed record ClockBarDateStyle(
    Color ZoneFillColor,
    Color IsolatedZoneFillColor,
    Color AccentColor,
    Color DateChipFillColor,
    Color DateChipBorderColor);
