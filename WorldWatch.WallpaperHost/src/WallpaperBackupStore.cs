using System.Text.Json;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost;

/// <summary>
/// One monitor's wallpaper as it was before this program first set its own.
/// </summary>
internal sealed record WallpaperBackupEntry(
    string MonitorId,
    string WallpaperPath);

/// <summary>
/// Keeps the user's own wallpapers in RuntimePaths.WallpaperBackupFilePath, so that uninstall or
/// --restore-wallpaper can put them back.
/// </summary>
internal static class WallpaperBackupStore
{
    /// <summary>
    /// Writes the backup only when there is none, so a later run never overwrites the user's
    /// wallpapers with this program's own frames.
    /// </summary>
    public static void CaptureIfMissing(DesktopWallpaperManager manager, IReadOnlyList<DesktopMonitor> monitors, IAppLogger logger)
    {
        if (File.Exists(RuntimePaths.WallpaperBackupFilePath))
        {
            logger.Info("Wallpaper backup already exists: " + RuntimePaths.WallpaperBackupFilePath);
            return;
        }

        var entries = monitors
            .Select(monitor => new WallpaperBackupEntry(monitor.MonitorId, manager.GetWallpaper(monitor.MonitorId)))
            .ToList();
        Directory.CreateDirectory(RuntimePaths.AppDataRoot);
        File.WriteAllText(RuntimePaths.WallpaperBackupFilePath, JsonSerializer.Serialize(entries));
        logger.Info($"Wallpaper backup captured for {entries.Count} monitor(s): " + RuntimePaths.WallpaperBackupFilePath);
    }

    /// <summary>
    /// Returns true only when at least one wallpaper was set back. A monitor that had no wallpaper
    /// is left as it is.
    /// </summary>
    public static bool RestoreAndDelete(DesktopWallpaperManager manager, IAppLogger logger)
    {
        if (!File.Exists(RuntimePaths.WallpaperBackupFilePath))
        {
            logger.Info("No wallpaper backup to restore.");
            return false;
        }

        var entries = JsonSerializer.Deserialize<List<WallpaperBackupEntry>>(File.ReadAllText(RuntimePaths.WallpaperBackupFilePath)) ?? [];
        var restoredEntries = entries.Where(entry => !string.IsNullOrWhiteSpace(entry.WallpaperPath)).ToList();
        foreach (var entry in restoredEntries)
        {
            manager.SetWallpaper(entry.MonitorId, entry.WallpaperPath);
        }

        File.Delete(RuntimePaths.WallpaperBackupFilePath);
        logger.Info($"Wallpaper backup restored for {restoredEntries.Count} monitor(s) and deleted.");
        return restoredEntries.Count > 0;
    }

    /// <summary>
    /// Sets the Windows default wallpaper on every monitor; false when that file does not exist.
    /// </summary>
    public static bool ApplyWindowsDefaultWallpaperFallback(IAppLogger logger)
    {
        var defaultWallpaperPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "Web",
            "Wallpaper",
            "Windows",
            "img0.jpg");
        if (!File.Exists(defaultWallpaperPath))
        {
            logger.Warn("Windows default wallpaper not found: " + defaultWallpaperPath);
            return false;
        }

        using var manager = new DesktopWallpaperManager();
        foreach (var monitor in manager.GetMonitors())
        {
            manager.SetWallpaper(monitor.MonitorId, defaultWallpaperPath);
        }

        logger.Info("Windows default wallpaper applied: " + defaultWallpaperPath);
        return true;
    }
}
