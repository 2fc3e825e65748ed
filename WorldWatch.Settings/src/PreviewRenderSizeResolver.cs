using System.Text.Json;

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
/// Shape of RuntimePaths.DesktopMonitorCacheFilePath, which the wallpaper host writes with
/// System.Text.Json default options: the primary monitor's outer size and its work area in pixels,
/// the work area relative to the monitor's top-left corner, e.g.
/// {"OuterWidth":3840,"OuterHeight":2160,"WorkAreaLeft":0,"WorkAreaTop":0,"WorkAreaWidth":3840,"WorkAreaHeight":2088}.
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
    private static readonly JsonSerializerOptions CacheJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Null when the cache file is missing, unreadable or holds no positive outer size. A work
    /// area without a positive size counts as the whole monitor; ratios are clamped to 0..1.
    /// </summary>
    public static SharedRenderViewport? TryResolveSharedRenderViewport()
    {
        DesktopMonitorCache? cache;
        try
        {
            var path = RuntimePaths.DesktopMonitorCacheFilePath;
            if (!File.Exists(path))
            {
                return null;
            }

            cache = JsonSerializer.Deserialize<DesktopMonitorCache>(File.ReadAllText(path), CacheJsonOptions);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }

        if (cache is null || cache.OuterWidth <= 0 || cache.OuterHeight <= 0)
        {
            return null;
        }

        if (cache.WorkAreaWidth <= 0 || cache.WorkAreaHeight <= 0)
        {
            return new SharedRenderViewport(cache.OuterWidth, cache.OuterHeight, 0d, 0d, 1d, 1d);
        }

        return new SharedRenderViewport(
            cache.OuterWidth,
            cache.OuterHeight,
            Math.Clamp((double)cache.WorkAreaLeft / cache.OuterWidth, 0d, 1d),
            Math.Clamp((double)cache.WorkAreaTop / cache.OuterHeight, 0d, 1d),
            Math.Clamp((double)cache.WorkAreaWidth / cache.OuterWidth, 0d, 1d),
            Math.Clamp((double)cache.WorkAreaHeight / cache.OuterHeight, 0d, 1d));
    }
}
