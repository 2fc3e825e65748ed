/*
 * Runs the wallpaper host's jobs end to end through HostCoordinator, DesktopWallpaperManager and
 * the control pipe. StartAsync composes a frame, sets it on the single reported monitor and
 * persists the running flag and the monitor viewport. Later commands travel over the named pipe as
 * single text lines, each answered by one line. Other tests cover refusing a second host, the
 * overlay-free frame after an expired trial, the one-time wallpaper backup, and uninstall cleanup
 * run in a separate mono process.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;
using WorldWatch.WallpaperHost;
using Xunit;

namespace WorldWatch.Tests;

/// <summary>
/// The host's jobs through the real HostCoordinator, the shell stand-in and the control pipe.
/// </summary>
public sealed class WallpaperHostTests : IsolatedAppDataTest
{
    /// <summary>
    /// Discards every message, so host logging produces no output during tests.
    /// </summary>
    private readonly NullLogger _logger = new();

    [Fact]
    public async Task StartOnEmptySettingsSetsFrameOnStandInMonitorAndWritesMonitorCache()
    {
        using var host = new HostCoordinator(_logger);

        Assert.True(await host.StartAsync());

        using var manager = new DesktopWallpaperManager();
        // Assert.Single also enforces that exactly one monitor is reported.
        var monitor = Assert.Single(manager.GetMonitors());
        var wallpaper = manager.GetWallpaper(monitor.MonitorId);
        Assert.Equal(host.CurrentFrame!.OutputPath, wallpaper);
        Assert.StartsWith(RuntimePaths.GeneratedWallpapersDirectoryPath, wallpaper);
        Assert.True(File.Exists(wallpaper));
        // The settings are reloaded from disk, so this checks that StartAsync persisted the flag,
        // not just held it in memory.
        Assert.True((await new JsonSettingsStore(RuntimePaths.SettingsFilePath).LoadAsync()).WallpaperRunning);
        // The monitor cache is checked through the shared render viewport, whose outer width must
        // equal the monitor's width.
        Assert.Equal(monitor.Bounds.Width, PreviewRenderSizeResolver.TryResolveSharedRenderViewport()!.Value.OuterWidth);
    }

    [Fact]
    public async Task ReloadAfterSettingsChangeSetsNewDifferentFrame()
    {
        using var host = new HostCoordinator(_logger);
        Assert.True(await host.StartAsync());
        // The bytes are captured now, because the new frame may reuse the same path and a path
        // comparison could not show a change.
        var firstBytes = File.ReadAllBytes(host.CurrentFrame!.OutputPath);
        var store = new JsonSettingsStore(RuntimePaths.SettingsFilePath);
        var settings = await store.LoadAsync();
        // A different language changes the drawn text, so the next frame's bytes must differ.
        settings.Language = "en";
        await store.SaveAsync(settings);

        // The wallpaper is read right after this reply, so the reload must be complete before
        // "reloaded" is sent.
        Assert.Equal("reloaded", await SendCommandAsync(HostControlCommands.Reload));

        using var manager = new DesktopWallpaperManager();
        var wallpaper = manager.GetWallpaper(manager.GetMonitors()[0].MonitorId);
        Assert.Equal(host.CurrentFrame!.OutputPath, wallpaper);
        Assert.NotEqual(firstBytes, File.ReadAllBytes(wallpaper));
    }

    [Fact]
    public async Task ShutdownOverPipeEndsRunAsync()
    {
        using var host = new HostCoordinator(_logger);
        Assert.True(await host.StartAsync());
        // Not awaited, so commands can be sent while the run is in progress.
        var run = host.RunAsync();

        Assert.Equal("alive", await SendCommandAsync(HostControlCommands.Ping));
        Assert.Equal("shutting down", await SendCommandAsync(HostControlCommands.Shutdown));

        // WhenAny returns whichever task ends first. If shutdown fails, the 10-second delay wins,
        // Assert.Same fails, and the test does not hang.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(TimeSpan.FromSeconds(10))));
    }

    [Fact]
    public async Task SecondStartWhileHostRunsReturnsFalse()
    {
        using var first = new HostCoordinator(_logger);
        Assert.True(await first.StartAsync());

        using var second = new HostCoordinator(_logger);
        // While the first host runs, the second refuses to start and composes no frame.
        Assert.False(await second.StartAsync());
        Assert.Null(second.CurrentFrame);
    }

    [Fact]
    public async Task ExpiredTrialGivesFrameWithNoOverlayWindow()
    {
        var store = new JsonSettingsStore(RuntimePaths.SettingsFilePath);
        // Backdates the trial start to one day beyond the trial length.
        var settings = new AppSettings { TrialStartUtc = DateTimeOffset.UtcNow.AddDays(-(LicenseStateService.TrialLengthDays + 1)) };
        await store.SaveAsync(settings);
        using var host = new HostCoordinator(_logger);

        Assert.True(await host.StartAsync());

        var layout = host.CurrentFrame!.DrawLayout;
        Assert.True(layout.ClockRect.IsEmpty && layout.ClockBarRect.IsEmpty && layout.RiskRect.IsEmpty && layout.FxRect.IsEmpty);
    }

    [Fact]
    public void CaptureThenRestoreBringsFirstWallpaperBack()
    {
        using var manager = new DesktopWallpaperManager();
        var monitors = manager.GetMonitors();
        var monitorId = monitors[0].MonitorId;
        manager.SetWallpaper(monitorId, "/home/user/first.jpg");
        WallpaperBackupStore.CaptureIfMissing(manager, monitors, _logger);
        manager.SetWallpaper(monitorId, "/home/user/second.jpg");
        // A backup is taken once: a later capture keeps the first wallpaper.
        WallpaperBackupStore.CaptureIfMissing(manager, monitors, _logger);

        // Returns true only when a wallpaper was set back. It also deletes the backup file, so a
        // second call finds nothing and returns false.
        Assert.True(WallpaperBackupStore.RestoreAndDelete(manager, _logger));

        Assert.Equal("/home/user/first.jpg", manager.GetWallpaper(monitorId));
        Assert.False(File.Exists(RuntimePaths.WallpaperBackupFilePath));
        Assert.False(WallpaperBackupStore.RestoreAndDelete(manager, _logger));

        // A backup of a plain-colour desktop sets nothing back, so uninstall falls back.
        manager.SetWallpaper(monitorId, "");
        // The backup holds an empty path, so restoring has nothing to set and returns false.
        WallpaperBackupStore.CaptureIfMissing(manager, monitors, _logger);
        Assert.False(WallpaperBackupStore.RestoreAndDelete(manager, _logger));
    }

    /// <summary>
    /// Runs the switch in its own process with HOME in the temp folder, because Mono keeps the
    /// registry (the Run entry) under $HOME/.mono and reads HOME only once per process.
    /// </summary>
    [Fact]
    public async Task UninstallCleanupSavesFlagsRemovesRunEntryRestoresWallpaperAndWritesMarker()
    {
        var store = new JsonSettingsStore(RuntimePaths.SettingsFilePath);
        await store.SaveAsync(new AppSettings { WallpaperRunning = true, LaunchWallpaperAtSignIn = true });
        // Mirrors Mono's on-disk registry layout under the fake HOME, so the child process sees a
        // pre-existing Run value.
        var runKeyFolder = Path.Combine(Root, "home", ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run");
        Directory.CreateDirectory(runKeyFolder);
        File.WriteAllText(Path.Combine(runKeyFolder, "values.xml"), "<values><value name=\"WorldWatchWallpaper\" type=\"string\">host.exe</value></values>");
        using var manager = new DesktopWallpaperManager();
        var monitorId = manager.GetMonitors()[0].MonitorId;
        manager.SetWallpaper(monitorId, "/home/user/first.jpg");
        WallpaperBackupStore.CaptureIfMissing(manager, manager.GetMonitors(), _logger);
        manager.SetWallpaper(monitorId, "/generated/frame.png");

        // UseShellExecute must be false for EnvironmentVariables to apply to the child process.
        var startInfo = new ProcessStartInfo("mono", $"\"{Path.Combine(AppContext.BaseDirectory, "WorldWatch.WallpaperHost.exe")}\" --uninstall-cleanup") { UseShellExecute = false };
        startInfo.EnvironmentVariables["HOME"] = Path.Combine(Root, "home");
        using (var process = Process.Start(startInfo)!)
        {
            // WaitForExit returns false if the process is still running after 60 seconds, and the
            // assertion then fails.
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
        }

        var settings = await store.LoadAsync();
        Assert.False(settings.WallpaperRunning);
        Assert.False(settings.LaunchWallpaperAtSignIn);
        // Cleanup also marks the auto-start preference as initialized.
        Assert.True(settings.AutoStartPreferenceInitialized);
        Assert.DoesNotContain("WorldWatchWallpaper", File.ReadAllText(Path.Combine(runKeyFolder, "values.xml")));
        Assert.Equal("/home/user/first.jpg", manager.GetWallpaper(monitorId));
        Assert.True(File.Exists(RuntimePaths.UninstallWallpaperCleanupMarkerFilePath));
    }

    /// <summary>
    /// Sends one command line and returns the one-line reply, or null if the pipe closes first.
    /// ConnectAsync waits up to 5 seconds for the server. AutoFlush pushes the line out before the
    /// read, without which both sides would wait. The writer's UTF-8 encoding emits no byte-order
    /// mark ahead of the command. leaveOpen leaves disposal of the pipe to the client's using.
    /// </summary>
    private static async Task<string?> SendCommandAsync(string command)
    {
        using var client = new NamedPipeClientStream(".", HostControlCommands.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await client.ConnectAsync(5000);
        using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, leaveOpen: true);
        using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(command);
        return await reader.ReadLineAsync();
    }

    /// <summary>
    /// No-op IAppLogger, so host logging has no side effects in tests.
    /// </summary>
    private sealed class NullLogger : IAppLogger
    {
        public void Info(string message)
        {
        }

        public void Warn(string message)
        {
        }

        public void Error(string message, Exception exception)
        {
        }
    }
}
