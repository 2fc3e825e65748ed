/*
 * Builds per-user storage paths under a WorldWatch folder in local application data, and resolves
 * configured content paths. A relative path is looked up under the application base directory,
 * each of its ancestors, and a WallpaperHostDirect folder in each ancestor. Among the existing
 * files found, the one most recently written wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WorldWatch.Settings;

public static class RuntimePaths
{
    /// <summary>
    /// Every path below is rebuilt from this root each time it is read.
    /// </summary>
    public static string AppDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WorldWatch");

    public static string SettingsFilePath => Path.Combine(AppDataRoot, "settings.json");

    public static string LogsDirectoryPath => Path.Combine(AppDataRoot, "logs");

    public static string GeneratedWallpapersDirectoryPath => Path.Combine(AppDataRoot, "generated-wallpapers");

    public static string BaseBackgroundCacheDirectoryPath => Path.Combine(AppDataRoot, "base-background-cache");

    public static string RiskPaintCacheDirectoryPath => Path.Combine(AppDataRoot, "risk-paint-cache");

    public static string DesktopMonitorCacheFilePath => Path.Combine(AppDataRoot, "desktop-monitors.json");

    public static string WallpaperBackupFilePath => Path.Combine(AppDataRoot, "wallpaper-backup.json");

    public static string UninstallWallpaperCleanupMarkerFilePath => Path.Combine(AppDataRoot, "uninstall-wallpaper-cleanup-ok.flag");

    /// <summary>
    /// Returns the newest existing match, or the path under the base directory when no file is
    /// found, so the result may not exist.
    /// </summary>
    public static string ResolveContentPath(string configuredPath)
    {
        // Backslashes become the platform separator so Windows-style configured paths also work
        // where the separator is '/'.
        configuredPath = configuredPath.Replace('\\', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(configuredPath))
        {
            return configuredPath;
        }

        var runtimeRoot = Path.GetFullPath(AppContext.BaseDirectory);
        var localPath = Path.GetFullPath(Path.Combine(runtimeRoot, configuredPath));
        var candidates = new List<string>();

        // The loop checks the base directory again on its first pass; the duplicate check in
        // AddIfExists lists it once.
        AddIfExistsWithinRoot(candidates, runtimeRoot, localPath);

        var current = new DirectoryInfo(runtimeRoot);
        while (current is not null)
        {
            var currentRootCandidate = Path.GetFullPath(Path.Combine(current.FullName, configuredPath));
            AddIfExistsWithinRoot(candidates, current.FullName, currentRootCandidate);

            var directBundleRoot = Path.Combine(current.FullName, "WallpaperHostDirect");
            var directBundleCandidate = Path.GetFullPath(Path.Combine(directBundleRoot, configuredPath));
            // The root check rejects a configured path such as ../x that would resolve outside the
            // bundle folder.
            AddIfExistsWithinRoot(candidates, directBundleRoot, directBundleCandidate);

            current = current.Parent;
        }

        if (candidates.Count > 0)
        {
            // Example: if the file exists under the base directory and also two levels up, the
            // copy with the later UTC write time is returned.
            return candidates
                .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
                .First();
        }

        return localPath;
    }

    private static void AddIfExistsWithinRoot(List<string> candidates, string rootPath, string candidatePath)
    {
        if (!IsWithinRoot(rootPath, candidatePath))
        {
            return;
        }

        AddIfExists(candidates, candidatePath);
    }

    private static bool IsWithinRoot(string rootPath, string candidatePath)
    {
        // The trailing separator stops a sibling folder such as C:\AppX from counting as inside
        // C:\App.
        var normalizedRoot = EnsureTrailingSeparator(Path.GetFullPath(rootPath));
        return Path.GetFullPath(candidatePath).StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static string EnsureTrailingSeparator(string path)
    {
        return path.EndsWith(Path.DirectorySeparatorChar) || path.EndsWith(Path.AltDirectorySeparatorChar)
            ? path
            : path + Path.DirectorySeparatorChar;
    }

    private static void AddIfExists(List<string> candidates, string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        // Paths that differ only in letter case are listed once.
        if (!candidates.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            candidates.Add(path);
        }
    }
}
