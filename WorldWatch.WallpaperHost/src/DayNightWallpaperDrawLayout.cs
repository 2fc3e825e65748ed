/*
 * Holds the four rectangles used to draw the day-night wallpaper, taken from an overlay layout's
 * resolved results.
 */
using System.Drawing;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost;

internal sealed record DayNightWallpaperDrawLayout(
    Rectangle ClockRect,
    Rectangle ClockBarRect,
    Rectangle RiskRect,
    Rectangle FxRect)
{
    /// <summary>
    /// Reads only the resolved rectangles, in clock, clock bar, risk, FX order.
    /// </summary>
    public static DayNightWallpaperDrawLayout From(OverlayWindowLayoutResult layout) =>
        new(
            layout.ResolvedClockRect,
            layout.ResolvedClockBarRect,
            layout.ResolvedRiskRect,
            layout.ResolvedFxRect);
}
