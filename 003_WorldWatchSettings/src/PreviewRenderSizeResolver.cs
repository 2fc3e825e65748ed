namespace WorldWatch.Settings;

/// <summary>
/// Outer pixel size of the primary monitor and its work area as fractions of that size.
/// </summary>
public readonly record struct SharedRenderViewport(
    int OuterWidth,
    int OuterHeight,
    double WorkLeftRatio,
    double WorkTopRatio,
    double WorkWidthRatio,
    double WorkHeightRatio);

/// <summary>
/// Shape of RuntimePaths.DesktopMonitorCacheFilePath, written by the wallpaper host with
/// System.Text.Json default options: the primary monitor's outer bounds and work area in pixels,
/// e.g. {"OuterWidth":3840,"OuterHeight":2160,"WorkAreaLeft":0,"WorkAreaTop":0,"WorkAreaWidth":3840,"WorkAreaHeight":2088}.
/// Work-area coordinates are relative to the monitor's top-left corner.
/// </summary>
public sealed record DesktopMonitorCache(
    int OuterWidth,
    int OuterHeight,
    int WorkAreaLeft,
    int WorkAreaTop,
    int WorkAreaWidth,
    int WorkAreaHeight);

public static class PreviewRenderSizeResolver
{
    /// <summary>
    /// Null when the cache file is missing or unreadable.
    /// </summary>
    public static SharedRenderViewport? TryResolveSharedRenderViewport() => throw new NotImplementedException();
}
