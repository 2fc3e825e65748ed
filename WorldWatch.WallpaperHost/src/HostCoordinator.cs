using System.Diagnostics;
using System.Drawing;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using WorldWatch.Data;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost;

/// <summary>
/// The running wallpaper host: composes a frame from the settings, the licence state and the live
/// data, sets it on every monitor, and answers the tray icon and the control pipe until shutdown.
/// </summary>
internal sealed class HostCoordinator : IDisposable
{
    private const string SettingsAppExecutableName = "WorldWatch.App.exe";
    private const int PingTimeoutMilliseconds = 1000;

    /// <summary>
    /// Exchange rates and travel advisories change slowly; the clock is redrawn far more often.
    /// </summary>
    private static readonly TimeSpan LiveDataRefreshInterval = TimeSpan.FromMinutes(30);

    private readonly IAppLogger _logger;
    private readonly JsonSettingsStore _settingsStore = new(RuntimePaths.SettingsFilePath);
    private readonly DesktopWallpaperManager _wallpaperManager = new();
    private readonly IExchangeRateProvider _exchangeRateProvider;
    private readonly IMofaDangerInfoProvider _mofaDangerInfoProvider;
    private readonly TrayIconService _trayIconService;
    private readonly HostControlPipeServer _pipeServer;
    private readonly CancellationTokenSource _shutdownCts = new();
    private readonly SemaphoreSlim _composeLock = new(1, 1);
    private AppSettings _settings = new();
    private ExchangeRateSnapshot? _exchangeRates;
    private MofaRiskData? _riskData;
    private DateTime _lastLiveDataRefreshUtc;

    public HostCoordinator(IAppLogger logger)
    {
        _logger = logger;
        _exchangeRateProvider = new FrankfurterExchangeRateProvider(logAction: logger.Info);
        _mofaDangerInfoProvider = new MofaDangerInfoProvider(logAction: logger.Info);
        _trayIconService = new TrayIconService(
            logger,
            OpenSettingsApp,
            () => ExitFromTray(disableAutoStart: false),
            () => ExitFromTray(disableAutoStart: true));
        _pipeServer = new HostControlPipeServer(HandleControlCommandAsync);
    }

    /// <summary>
    /// The frame last set on the monitors; null before the first one.
    /// </summary>
    public DayNightWallpaperFrame? CurrentFrame { get; private set; }

    /// <summary>
    /// Returns false without touching anything when another host answers on the control pipe.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        if (await PingRunningHostAsync())
        {
            _logger.Warn("Another wallpaper host answers on the control pipe; this one does not start.");
            return false;
        }

        await LoadSettingsAsync();
        // The tray thread goes first: under Mono only the first thread that uses WinForms can end
        // its message loop later, so it must start before the monitors are read through Screen.
        _trayIconService.Start(_settings);
        _pipeServer.Start();
        var monitors = _wallpaperManager.GetMonitors();
        WallpaperBackupStore.CaptureIfMissing(_wallpaperManager, monitors, _logger);
        WriteMonitorCache();
        await RefreshLiveDataAsync();
        await ComposeAndApplyAsync();
        _logger.Info($"Wallpaper host started on {monitors.Count} monitor(s).");
        return true;
    }

    /// <summary>
    /// Composes again every RefreshIntervalSeconds from the saved settings and returns once
    /// shutdown is requested.
    /// </summary>
    public async Task RunAsync()
    {
        while (!_shutdownCts.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_settings.RefreshIntervalSeconds), _shutdownCts.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (DateTime.UtcNow - _lastLiveDataRefreshUtc >= LiveDataRefreshInterval)
            {
                await RefreshLiveDataAsync();
            }

            try
            {
                // The settings App saves its routine edits without a reload command, so each frame
                // reads the saved settings again and hands them to the tray as well.
                _settings = await _settingsStore.LoadAsync();
                _trayIconService.Update(_settings);
                await ComposeAndApplyAsync();
            }
            catch (Exception ex)
            {
                _logger.Error("Wallpaper frame update failed.", ex);
            }
        }

        _logger.Info("Wallpaper host run loop ended.");
    }

    public void Dispose()
    {
        _shutdownCts.Cancel();
        _pipeServer.Dispose();
        _trayIconService.Dispose();
        _wallpaperManager.Dispose();
    }

    private async Task<string> HandleControlCommandAsync(string command)
    {
        _logger.Info("Control command received: " + command);
        switch (command.Trim())
        {
            case HostControlCommands.Ping:
                return "alive";
            case HostControlCommands.Reload:
                try
                {
                    await LoadSettingsAsync();
                    _trayIconService.Update(_settings);
                    await ComposeAndApplyAsync();
                    return HostControlCommands.Reloaded;
                }
                catch (Exception ex)
                {
                    _logger.Error("Reload failed.", ex);
                    return "error: " + ex.Message;
                }
            case HostControlCommands.Shutdown:
                RequestShutdown();
                return "shutting down";
            default:
                return "unknown command";
        }
    }

    /// <summary>
    /// Under Mono a second pipe server silently takes the name from the first, so a running host
    /// is found by asking it, not by failing to open the pipe.
    /// </summary>
    private static async Task<bool> PingRunningHostAsync()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", HostControlCommands.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(PingTimeoutMilliseconds);
            using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, leaveOpen: true);
            using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(HostControlCommands.Ping);
            return await reader.ReadLineAsync() is not null;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// A loaded host is a running one, so WallpaperRunning is set; the licence evaluation may stamp
    /// the trial start and last-seen time. The file is written only when one of these changed it.
    /// </summary>
    private async Task LoadSettingsAsync()
    {
        var settings = await _settingsStore.LoadAsync();
        var before = JsonSerializer.Serialize(settings);
        settings.WallpaperRunning = true;
        var licenseState = LicenseStateService.Evaluate(settings, DateTimeOffset.UtcNow, updateLastSeenUtc: true);
        if (!string.Equals(before, JsonSerializer.Serialize(settings), StringComparison.Ordinal))
        {
            await _settingsStore.SaveAsync(settings);
        }

        _settings = settings;
        _logger.Info($"Settings loaded. licence={licenseState.ReasonCode}, limitedMode={licenseState.IsLimitedMode}.");
    }

    /// <summary>
    /// The primary monitor's bounds and work area, read by the settings App's layout preview.
    /// </summary>
    private void WriteMonitorCache()
    {
        var screen = Screen.PrimaryScreen;
        var bounds = screen.Bounds;
        var workArea = screen.WorkingArea;
        var cache = new DesktopMonitorCache(
            bounds.Width,
            bounds.Height,
            workArea.Left - bounds.Left,
            workArea.Top - bounds.Top,
            workArea.Width,
            workArea.Height);
        Directory.CreateDirectory(RuntimePaths.AppDataRoot);
        File.WriteAllText(RuntimePaths.DesktopMonitorCacheFilePath, JsonSerializer.Serialize(cache));
    }

    /// <summary>
    /// A failed fetch keeps the data from before and is only logged.
    /// </summary>
    private async Task RefreshLiveDataAsync()
    {
        _lastLiveDataRefreshUtc = DateTime.UtcNow;
        try
        {
            _exchangeRates = await _exchangeRateProvider.GetLatestAsync(new ExchangeRateRequest(_settings.Language), _shutdownCts.Token);
        }
        catch (Exception ex)
        {
            _logger.Warn("Exchange rate refresh skipped: " + ex.Message);
        }

        try
        {
            var snapshot = await _mofaDangerInfoProvider.GetLatestAsync(new DangerCountryRequest(null, false), _shutdownCts.Token);
            _riskData = MofaRiskDataMapper.FromSnapshot(snapshot) ?? _riskData;
        }
        catch (Exception ex)
        {
            _logger.Warn("Danger country refresh skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// One frame at the primary monitor's size goes to every monitor. The licence is evaluated each
    /// time, so a trial that ends while the host runs turns the overlays off at the next frame.
    /// </summary>
    private async Task ComposeAndApplyAsync()
    {
        await _composeLock.WaitAsync();
        try
        {
            var limitedMode = LicenseStateService.Evaluate(_settings, DateTimeOffset.UtcNow, updateLastSeenUtc: false).IsLimitedMode;
            var screen = Screen.PrimaryScreen;
            var bounds = screen.Bounds;
            var workArea = screen.WorkingArea;
            var safeMargins = OverlaySafeMargins.FromWorkAreaRatios(
                bounds.Width,
                bounds.Height,
                (workArea.Left - bounds.Left) / (double)bounds.Width,
                (workArea.Top - bounds.Top) / (double)bounds.Height,
                workArea.Width / (double)bounds.Width,
                workArea.Height / (double)bounds.Height);
            var frame = DayNightWallpaperComposer.ComposeFrame(
                _settings,
                bounds.Size,
                safeMargins,
                _exchangeRates,
                _riskData,
                DateTime.UtcNow,
                limitedMode);
            foreach (var monitor in _wallpaperManager.GetMonitors())
            {
                _wallpaperManager.SetWallpaper(monitor.MonitorId, frame.OutputPath);
            }

            _wallpaperManager.SetFillPosition();
            CurrentFrame = frame;
            _logger.Info($"Wallpaper frame set: {frame.OutputPath} (limitedMode={limitedMode}).");
        }
        finally
        {
            _composeLock.Release();
        }
    }

    /// <summary>
    /// Starts WorldWatch.App.exe, found beside the host or the way RuntimePaths finds content.
    /// </summary>
    private void OpenSettingsApp()
    {
        var appPath = RuntimePaths.ResolveContentPath(SettingsAppExecutableName);
        if (!File.Exists(appPath))
        {
            _logger.Warn("Settings app not found: " + appPath);
            return;
        }

        using var process = Process.Start(new ProcessStartInfo(appPath, HostControlCommands.LaunchedFromHostArgument)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(appPath)!
        });
        _logger.Info("Settings app started: " + appPath);
    }

    /// <summary>
    /// Exiting from the tray clears WallpaperRunning, so the settings App does not start the host
    /// again until the user saves a setting. Disabling auto start also clears the sign-in launch,
    /// records it as the user's choice and removes the Run entry. Runs on the tray thread: the
    /// settings are saved on the thread pool so that their awaits do not wait for this thread.
    /// </summary>
    private void ExitFromTray(bool disableAutoStart)
    {
        try
        {
            Task.Run(async () =>
            {
                var settings = await _settingsStore.LoadAsync();
                settings.WallpaperRunning = false;
                if (disableAutoStart)
                {
                    settings.LaunchWallpaperAtSignIn = false;
                    settings.AutoStartPreferenceInitialized = true;
                }

                await _settingsStore.SaveAsync(settings);
            }).GetAwaiter().GetResult();

            if (disableAutoStart)
            {
                AutoStartRegistration.SetEnabled(false);
            }
        }
        finally
        {
            // The host ends even when the settings or the Run entry could not be written.
            RequestShutdown();
        }
    }

    /// <summary>
    /// Cancelling runs the whole wind-down (RunAsync's end, Program's dispose) on the cancelling
    /// thread, so it happens on the thread pool: the pipe answer is written first, and the tray
    /// thread is not left waiting for itself to exit.
    /// </summary>
    private void RequestShutdown()
    {
        _ = Task.Run(() => _shutdownCts.Cancel());
    }
}
