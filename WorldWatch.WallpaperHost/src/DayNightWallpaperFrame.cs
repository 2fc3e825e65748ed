/*
 * Immutable data bundling an output path, UTC minute, reference-times text and draw layout.
 */
namespace WorldWatch.WallpaperHost;

/// <summary>
/// Positional record, so two frames are equal when all four values match.
/// </summary>
internal sealed record DayNightWallpaperFrame(
    string OutputPath,
    DateTime UtcMinute,
    string ReferenceTimesText,
    DayNightWallpaperDrawLayout DrawLayout);
