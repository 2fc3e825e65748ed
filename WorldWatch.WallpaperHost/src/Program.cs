/*
 * Entry point of the wallpaper host. Command-line switches select one of three one-shot modes:
 * uninstall cleanup, restoring the saved wallpaper, or capturing a wallpaper backup. With none of
 * them, the process lowers its priority and runs a HostCoordinator until it ends. Uninstall
 * cleanup stops the app and host processes, clears the running and sign-in flags in saved
 * settings, and removes auto-start. It then restores the backed-up wallpaper, or falls back to the
 * Windows default, and writes a marker file only if a wallpaper ended up restored. Failures in
 * each cleanup step are logged as warnings and do not stop the later steps.
 */
using System.Diagnostics;
using System.Reflection;
using System.Drawing.Imaging;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using WorldWatch.Diagnostics;
using WorldWatch.Data;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost;

internal sealed record RiskPaintDebugInfo(
    int FinalDictionaryCount,
    int Level4Count,
    int Level3Count,
    int Level2Count,
    int AppliedCountryCount);

/// <summary>
/// A country outline as a name with polygons; each polygon is a list of rings, and each ring is a
/// list of longitude/latitude points.
/// </summary>
internal sealed record GeoCountryFeature(
    string Name,
    IReadOnlyList<GeoPolygon> Polygons);

internal sealed record GeoPolygon(
    IReadOnlyList<GeoRing> Rings);

internal sealed record GeoRing(
    IReadOnlyList<GeoPoint> Points);

internal sealed record GeoPoint(
    double Longitude,
    double Latitude);


internal static class Program
{
    [STAThread]
    static async Task<int> Main()
    {
        var logger = new FileLogger("wallpaper-host", RuntimePaths.LogsDirectoryPath);
        // GetCommandLineArgs puts the program path at index 0, so it is skipped and only the real
        // switches remain.
        var arguments = Environment.GetCommandLineArgs().Skip(1).ToArray();

        try
        {
            LogExecutableIdentity(logger, "Wallpaper host");

            // Switches are matched case-insensitively and checked in this order, so if several are
            // passed, uninstall cleanup wins over restore, and restore wins over capture.
            if (arguments.Any(arg => string.Equals(arg, "--uninstall-cleanup", StringComparison.OrdinalIgnoreCase)))
                return await RunUninstallCleanupAsync(logger);

            if (arguments.Any(arg => string.Equals(arg, "--restore-wallpaper", StringComparison.OrdinalIgnoreCase)))
            {
                using var manager = new DesktopWallpaperManager();
                WallpaperBackupStore.RestoreAndDelete(manager, logger);
                return 0;
            }

            if (arguments.Any(arg => string.Equals(arg, "--capture-wallpaper-backup", StringComparison.OrdinalIgnoreCase)))
            {
                using var manager = new DesktopWallpaperManager();
                var monitors = manager.GetMonitors();
                WallpaperBackupStore.CaptureIfMissing(manager, monitors, logger);
                return 0;
            }

            // Priority is lowered only in normal host mode, never for the one-shot maintenance
            // switches above.
            TryLowerProcessPriority(logger);

            using var coordinator = new HostCoordinator(logger);
            var started = await coordinator.StartAsync();
            // A coordinator that does not start is logged as a warning but still exits with code
            // 0; only an unhandled exception gives exit code 1.
            if (!started)
            {
                logger.Warn("Wallpaper host did not stay running.");
                return 0;
            }

            await coordinator.RunAsync();

            return 0;
        }
        catch (Exception ex)
        {
            logger.Error("Unhandled wallpaper host exception.", ex);
            return 1;
        }
    }

    static void LogExecutableIdentity(IAppLogger logger, string label)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The version falls back from the informational version to the assembly version and then
        // to "Unknown".
        var configuration = assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "Unknown";
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "Unknown";
        var processPath = Environment.ProcessPath;
        var lastWrite = "unknown";

        // lastWrite stays "unknown" when the process path is blank or the file is not found.
        if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath))
        {
            var writeTime = File.GetLastWriteTime(processPath);
            lastWrite = writeTime.ToString("yyyy-MM-dd HH:mm:ss zzz");
        }

        logger.Info($"{label} executable: path='{processPath ?? "unknown"}', lastWrite='{lastWrite}', configuration={configuration}, version={version}.");
    }

    static async Task<int> RunUninstallCleanupAsync(IAppLogger logger)
    {
        logger.Info("Uninstall cleanup started.");
        // The old marker is removed first, so a marker left after this run can only come from a
        // successful restore in this run.
        TryDeleteUninstallCleanupMarker(logger);

        try
        {
            // StopProcessByName skips the current process, so a cleanup run launched as
            // WorldWatch.WallpaperHost does not kill itself.
            StopProcessByName("WorldWatch.App", logger);
            StopProcessByName("WorldWatch.WallpaperHost", logger);

            var settingsStore = new JsonSettingsStore(RuntimePaths.SettingsFilePath);
            var settings = await settingsStore.LoadAsync();
            settings.WallpaperRunning = false;
            settings.LaunchWallpaperAtSignIn = false;
            // The auto-start preference is marked as initialized, so the disabled sign-in launch
            // is stored as a decision rather than left unset.
            settings.AutoStartPreferenceInitialized = true;
            await settingsStore.SaveAsync(settings);
            logger.Info("Uninstall cleanup persisted settings flags (WallpaperRunning=false, LaunchWallpaperAtSignIn=false).");
        }
        catch (Exception ex)
        {
            logger.Warn("Uninstall cleanup settings update failed: " + ex.Message);
        }

        try
        {
            AutoStartRegistration.SetEnabled(false);
            logger.Info("Uninstall cleanup removed auto-start registration.");
        }
        catch (Exception ex)
        {
            logger.Warn("Uninstall cleanup could not remove auto-start registration: " + ex.Message);
        }

        var restored = false;
        try
        {
            using var manager = new DesktopWallpaperManager();
            restored = WallpaperBackupStore.RestoreAndDelete(manager, logger);
        }
        catch (Exception ex)
        {
            logger.Warn("Uninstall cleanup wallpaper restore failed: " + ex.Message);
        }

        // The Windows default fallback runs both when the restore returns false and when it
        // throws, because restored is still false in either case.
        if (!restored)
            restored = WallpaperBackupStore.ApplyWindowsDefaultWallpaperFallback(logger);

        if (restored)
            TryWriteUninstallCleanupMarker(logger);

        logger.Info($"Uninstall cleanup completed. wallpaperRestored={restored}");
        // Cleanup always returns 0; the outcome is reported only in the log and through the marker
        // file.
        return 0;
    }

    static void TryDeleteUninstallCleanupMarker(IAppLogger logger)
    {
        try
        {
            if (File.Exists(RuntimePaths.UninstallWallpaperCleanupMarkerFilePath))
            {
                File.Delete(RuntimePaths.UninstallWallpaperCleanupMarkerFilePath);
                logger.Info("Removed stale uninstall wallpaper cleanup marker.");
            }
        }
        catch (Exception ex)
        {
            logger.Warn("Could not remove stale uninstall wallpaper cleanup marker: " + ex.Message);
        }
    }

    static void TryWriteUninstallCleanupMarker(IAppLogger logger)
    {
        try
        {
            // The app-data folder may not exist yet, so it is created before the marker is
            // written.
            Directory.CreateDirectory(RuntimePaths.AppDataRoot);
            File.WriteAllText(
                RuntimePaths.UninstallWallpaperCleanupMarkerFilePath,
                DateTimeOffset.UtcNow.ToString("O"));
            logger.Info("Uninstall wallpaper cleanup marker written: " + RuntimePaths.UninstallWallpaperCleanupMarkerFilePath);
        }
        catch (Exception ex)
        {
            logger.Warn("Could not write uninstall wallpaper cleanup marker: " + ex.Message);
        }
    }

    static void StopProcessByName(string processName, IAppLogger logger)
    {
        try
        {
            using var current = Process.GetCurrentProcess();
            foreach (var process in Process.GetProcessesByName(processName))
            {
                if (process.Id == current.Id)
                    continue;

                try
                {
                    // Killing the entire tree also stops any child processes; the wait then gives
                    // the process up to 4000 ms to exit.
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(4000);
                    logger.Info($"Uninstall cleanup terminated process '{processName}' pid={process.Id}.");
                }
                catch (Exception ex)
                {
                    logger.Warn($"Uninstall cleanup could not terminate process '{processName}' pid={process.Id}: {ex.Message}");
                }
                finally
                {
                    // Each Process returned by the scan is disposed here, whether or not the kill
                    // succeeded.
                    process.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            logger.Warn("Uninstall cleanup process scan failed for '" + processName + "': " + ex.Message);
        }
    }

    static void TryLowerProcessPriority(IAppLogger logger)
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // BelowNormal lets normal-priority processes be scheduled ahead of the host; if this
            // setting fails, it is only logged and the host keeps running.
            process.PriorityClass = ProcessPriorityClass.BelowNormal;
            logger.Info("Wallpaper host process priority set to BelowNormal.");
        }
        catch (Exception ex)
        {
            logger.Warn("Could not lower wallpaper host process priority: " + ex.Message);
        }
    }
}
