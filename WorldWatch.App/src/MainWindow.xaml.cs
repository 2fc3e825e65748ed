/*
 * Loads, edits and saves the wallpaper settings, and keeps the separate wallpaper host process in
 * step with them. The first activation sizes and centres the window, hooks window events and, when
 * the window was opened from the host, starts a one-second liveness monitor. It then loads
 * settings, evaluates licence state and enables auto-start on first run before filling the view
 * model. Map, list and layout-preview rendering is queued on the dispatcher; host sync then runs
 * on a background task that reloads a running host or starts a new one. Saves are serialized by a
 * semaphore, and a JSON fingerprint of the settings makes sure that unchanged settings are never
 * rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using WorldWatch.Data;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;
using Path = System.IO.Path;

namespace WorldWatch.App;

public sealed partial class MainWindow : Window
{
    private const string WindowIconFileName = "worldwatch.ico";
    private const int SettingsWindowWidth = 1120;
    private const int SettingsWindowHeightJapanese = 880;
    private const int SettingsWindowHeightEnglish = 940;
    private const double ClockCityMapWidth = 560d;
    private const double ClockCityMapHeight = 315d;
    private const double WindowLayoutPreviewBaseWidth = 820d;
    /// <summary>
    /// 820 × 9 / 16 gives a 16:9 preview that is 461.25 units high.
    /// </summary>
    private const double WindowLayoutPreviewBaseHeight = WindowLayoutPreviewBaseWidth * 9d / 16d;
    private const double WindowLayoutPreviewFloatingCornerRadius = 10d;
    private const double WindowLayoutPreviewMinFontSize = 10d;
    private const double SettingsPreviewMapHorizontalTrimRatio = 0d;

    private readonly IAppLogger _logger;
    private readonly JsonSettingsStore _settingsStore;
    private readonly IExchangeRateProvider _exchangeRateProvider;
    private readonly IMofaDangerInfoProvider _mofaDangerInfoProvider;
    /// <summary>
    /// Lets only one SaveAndReflectAsync run at a time, so applying the view model, comparing
    /// fingerprints and writing the file cannot interleave between two callers.
    /// </summary>
    private readonly SemaphoreSlim _saveSemaphore = new(1, 1);
    private readonly SemaphoreSlim _hostRefreshSemaphore = new(1, 1);
    private readonly HostProcessController _hostController;
    private readonly AutoStartService _autoStartService;
    private readonly LicenseActivationService _licenseActivationService;
    private readonly bool _launchedFromHost;
    /// <summary>
    /// Keys are compared case-insensitively, so two city ids that differ only in letter case map to
    /// the same marker.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _clockCityMapMarkers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<WindowPlacementTarget, Border> _windowLayoutPreviewBlocks = new();
    private readonly Dictionary<WindowPlacementTarget, WindowLayoutPreviewItem> _windowLayoutPreviewItemsByTarget = new();
    private AppSettings _settings = new();
    private CancellationTokenSource? _autoSaveDebounceCts;
    private CancellationTokenSource? _immediateHostRefreshDebounceCts;
    private string? _hoveredClockCityId;
    private string? _clockCityMapBackgroundPath;
    private string? _windowLayoutPreviewBackgroundPath;
    /// <summary>
    /// Serialized settings as they stood after loading or after the last successful save. While it
    /// is still null, any comparison counts as a change.
    /// </summary>
    private string? _lastSavedSettingsFingerprint;
    private string? _lastWindowLayoutPreviewSignature;
    private WindowPlacementTarget? _draggingWindowPlacementTarget;
    private Point _draggingWindowPlacementOffset;
    private Point? _draggingWindowPlacementOriginalCenter;
    private Point? _draggingWindowPlacementPendingCenter;
    private bool _draggingWindowPlacementHasMoved;
    private bool _closeScheduledFromMinimize;
    private int _pendingImmediateHostRefreshRequested;
    private bool _windowInitialized;
    private bool _windowLayoutPreviewInitialized;
    private bool _clockCitySelectionRenderQueued;
    private bool _windowLayoutPreviewRenderQueued;
    private DispatcherQueueTimer? _hostAliveMonitorTimer;
    /// <summary>
    /// Time of the first monitor tick that found the host missing. It is cleared as soon as a tick
    /// sees the host running again.
    /// </summary>
    private DateTimeOffset? _hostMissingSinceUtc;
    private LicenseStateSnapshot? _licenseState;

    public MainWindowViewModel ViewModel { get; }

    /// <summary>
    /// Only builds services and hooks events here. Sizing, the icon, window-event hooks, the host
    /// monitor and settings loading all wait for the first Activated event.
    /// </summary>
    public MainWindow(
        IAppLogger logger,
        bool launchedFromHost = false)
    {
        _logger = logger;
        App.WriteStartupTrace("MAINWINDOW_CTOR_ENTER", $"launchedFromHost={launchedFromHost}");
        _logger.Info($"MainWindow constructor started. launchedFromHost={launchedFromHost}");
        _settingsStore = new JsonSettingsStore(RuntimePaths.SettingsFilePath);
        _exchangeRateProvider = new FrankfurterExchangeRateProvider(logAction: message => _logger.Info(message));
        _mofaDangerInfoProvider = new MofaDangerInfoProvider(logAction: message => _logger.Info(message));
        _hostController = new HostProcessController(logger);
        _autoStartService = new AutoStartService();
        _licenseActivationService = new LicenseActivationService();
        _launchedFromHost = launchedFromHost;
        ViewModel = new MainWindowViewModel();

        InitializeComponent();
        ExtendsContentIntoTitleBar = false;
        // Activated is raised on every focus change, so OnActivated unsubscribes itself and
        // EnsureWindowInitialized guards on _windowInitialized to make the setup run once.
        Activated += OnActivated;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        _logger.Info("MainWindow constructor completed.");
        App.WriteStartupTrace("MAINWINDOW_CTOR_EXIT", "MainWindow constructor completed");
    }

    /// <summary>
    /// Resizes the window, then centres it at the size clamped to the work area. Any failure is
    /// logged as a warning and never stops initialization.
    /// </summary>
    private void SetWindowSize(int width, int height)
    {
        try
        {
            var appWindow = AppWindow;
            if (appWindow is not null)
            {
                appWindow.Resize(new global::Windows.Graphics.SizeInt32(width, height));
                RestoreAndCenterAppWindow(appWindow, width, height);
            }
        }
        catch (Exception ex)
        {
            _logger.Warn("AppWindow resize skipped during initialization: " + ex.Message);
        }
    }

    private void RestoreAndCenterAppWindow(AppWindow appWindow, int width, int height)
    {
        try
        {
            if (appWindow.Presenter is OverlappedPresenter overlappedPresenter)
            {
                // Restoring first returns a maximized or minimized window to its normal state, so
                // the move below positions a normal window.
                overlappedPresenter.Restore();
            }

            // When the window is on no display, the primary display's work area is used.
            var displayArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
            if (displayArea is null)
            {
                return;
            }

            var workArea = displayArea.WorkArea;
            // Example: a 1920×1040 work area with a 1120×940 request gives x = X + 400 and y = Y +
            // 50. With a 1280×720 work area the height is capped at 720, which gives y = Y. The
            // Max with 640 or 480 raises the cap on very small work areas, and Max(0, …) keeps the
            // origin inside the work area.
            var clampedWidth = Math.Min(width, Math.Max(640, workArea.Width));
            var clampedHeight = Math.Min(height, Math.Max(480, workArea.Height));
            var x = workArea.X + Math.Max(0, (workArea.Width - clampedWidth) / 2);
            var y = workArea.Y + Math.Max(0, (workArea.Height - clampedHeight) / 2);

            appWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(x, y, clampedWidth, clampedHeight));
        }
        catch (Exception ex)
        {
            _logger.Warn("AppWindow restore/center skipped during initialization: " + ex.Message);
        }
    }

    private void EnsureWindowInitialized()
    {
        if (_windowInitialized)
        {
            return;
        }

        // The flag is set before any step that can throw, so a failed size, icon or hook step is
        // not retried on the next activation.
        _windowInitialized = true;
        ApplySettingsWindowSizeForLanguage();
        ApplyWindowIcon();

        try
        {
            AppWindow.Closing += OnAppWindowClosing;
            AppWindow.Changed += OnAppWindowChanged;
        }
        catch (Exception ex)
        {
            _logger.Warn("AppWindow event hook skipped during initialization: " + ex.Message);
        }

        // Does nothing unless the window was launched from the host.
        StartHostAliveMonitorIfNeeded();
    }

    private void ApplyWindowIcon()
    {
        try
        {
            // The icon is looked up next to the application binaries. If the file is missing, the
            // default icon is kept without any warning.
            var iconPath = Path.Combine(AppContext.BaseDirectory, WindowIconFileName);
            if (!File.Exists(iconPath))
            {
                return;
            }

            AppWindow.SetIcon(iconPath);
        }
        catch (Exception ex)
        {
            _logger.Warn("Window icon setup skipped during initialization: " + ex.Message);
        }
    }

    private async Task LoadAsync()
    {
        App.WriteStartupTrace("LOAD_ASYNC_ENTER", "LoadAsync started");
        _logger.Info("LoadAsync started.");
        _settings = await _settingsStore.LoadAsync();
        _logger.Info("Settings file loaded.");
        // True when licence evaluation changed any serialized setting, for example the last-seen
        // time, so that the change is written below.
        var needsLicenseStatePersist = EvaluateLicenseState(updateLastSeenUtc: true);
        // On first run this turns on start-at-sign-in, registers the host executable and saves. A
        // failure is logged and loading continues with the flags already set in memory.
        if (!_settings.AutoStartPreferenceInitialized)
        {
            try
            {
                _settings.LaunchWallpaperAtSignIn = true;
                _settings.AutoStartPreferenceInitialized = true;
                var hostExecutablePath = _hostController.ResolveHostExecutablePath();
                _autoStartService.SetEnabled(true, hostExecutablePath);
                await _settingsStore.SaveAsync(_settings);
                _logger.Info("Auto-start enabled on first launch.");
                // The save above already included the licence changes, so no second write is
                // needed.
                needsLicenseStatePersist = false;
            }
            catch (Exception ex)
            {
                _logger.Warn("Failed to initialize first-run auto-start: " + ex.Message);
            }
        }
        else if (needsLicenseStatePersist)
        {
            try
            {
                await _settingsStore.SaveAsync(_settings);
            }
            catch (Exception ex)
            {
                _logger.Warn("Startup settings persistence skipped: " + ex.Message);
            }
        }
        // Taken after the startup changes, so the first SaveAndReflectAsync writes only if the
        // view model's values or the forced WallpaperRunning flag differ from these.
        _lastSavedSettingsFingerprint = ComputeSettingsFingerprint(_settings);
        ViewModel.LoadFrom(_settings);
        ApplyLicenseStateToViewModel();
        ViewModel.SetLicenseDebugPanelVisible(false);
        // Called again because the first call, from EnsureWindowInitialized, ran before the saved
        // language was loaded.
        ApplySettingsWindowSizeForLanguage();
        // A cached risk snapshot appears at once; the network refresh below replaces it when it
        // finishes.
        PrimeDangerCountrySnapshotFromCache();
        _logger.Info("ViewModel populated from settings.");
        ApplyTheme();
        ApplyWindowText();
        ApplySelectorButtonStates();
        ApplySectionButtonStates();
        ViewModel.SetStatus(StatusMessageKey.Ready);
        _logger.Info("Initial window chrome prepared.");
        // Heavy rendering and host sync are queued, so this method returns and the window can show
        // first.
        ScheduleDeferredStartupWork();
        // Both refreshes run unawaited. Each catches its own exceptions, so the discarded tasks
        // never fault unobserved. The language is captured at call time.
        _ = RefreshExchangeRateSnapshotAsync(_settings.Language);
        _ = RefreshDangerCountrySnapshotAsync();
        _logger.Info("LoadAsync completed.");
        App.WriteStartupTrace("LOAD_ASYNC_EXIT", "LoadAsync completed");
    }

    private void PrimeDangerCountrySnapshotFromCache()
    {
        // A null or unavailable cache leaves the view model's risk snapshot untouched.
        var snapshot = _mofaDangerInfoProvider.GetCachedSnapshot(new DangerCountryRequest(null, false));
        if (snapshot is null || !snapshot.IsAvailable)
        {
            _logger.Info("Risk preview cache not available during startup.");
            return;
        }

        ViewModel.SetDangerCountrySnapshot(snapshot);
        _logger.Info($"Risk preview cache applied with {snapshot.Countries.Count} countries.");
    }

    private async Task RefreshExchangeRateSnapshotAsync(string language)
    {
        try
        {
            // Uses no cancellation token, so a fetch runs to completion even if the window closes.
            // On failure the snapshot is replaced by an Unavailable one that carries the message.
            var snapshot = await _exchangeRateProvider.GetLatestAsync(new ExchangeRateRequest(
                Language: language), CancellationToken.None);
            ViewModel.SetExchangeRateSnapshot(snapshot);
        }
        catch (Exception ex)
        {
            var message = DescribeException(ex);
            _logger.Warn("Exchange rate snapshot refresh skipped: " + message);
            ViewModel.SetExchangeRateSnapshot(ExchangeRateSnapshot.Unavailable(message));
        }
    }

    private async Task RefreshDangerCountrySnapshotAsync()
    {
        try
        {
            var snapshot = await _mofaDangerInfoProvider.GetLatestAsync(new DangerCountryRequest(null, false), CancellationToken.None);
            ViewModel.SetDangerCountrySnapshot(snapshot);
            // A snapshot that did not succeed is still shown, because it may hold fallback data.
            // Its error is only logged.
            if (!snapshot.IsSuccess && !string.IsNullOrWhiteSpace(snapshot.ErrorMessage))
            {
                _logger.Warn("Danger country refresh fallback: " + snapshot.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            var message = DescribeException(ex);
            _logger.Warn("Danger country snapshot refresh skipped: " + message);
            ViewModel.SetDangerCountrySnapshot(DangerCountrySnapshot.Unavailable(message));
        }
    }

    /// <summary>
    /// Some exceptions carry a blank message; in that case the type name, such as
    /// TaskCanceledException, is used instead.
    /// </summary>
    private static string DescribeException(Exception ex)
    {
        return string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
    }

    private void ScheduleDeferredStartupWork()
    {
        // TryEnqueue returns false when the queue can no longer accept work. Then neither the
        // previews nor the host sync ever run.
        if (!DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                _logger.Info("Deferred startup work started.");
                App.WriteStartupTrace("DEFERRED_STARTUP_ENTER", "Deferred startup work started");
                RenderClockCitySelectionMap();
                _logger.Info("Clock city map rendered.");
                RenderClockCitySelectionList();
                _logger.Info("Clock city list rendered.");
                RenderWindowLayoutPreview();
                _logger.Info("Window layout preview rendered.");
                _logger.Info("Deferred startup preview rendering completed.");
                App.WriteStartupTrace("DEFERRED_STARTUP_PREVIEW_DONE", "Initial preview rendering completed");
                // Host sync runs on the thread pool, so waiting for the host to start or reload
                // does not block the UI thread. Its failures are logged here instead of surfacing.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await EnsureWallpaperHostReflectsCurrentSettingsAsync();
                        _logger.Info("Wallpaper host synchronization completed.");
                        App.WriteStartupTrace("DEFERRED_STARTUP_HOST_SYNC_DONE", "Host synchronization completed");
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Wallpaper host synchronization failed after UI startup.", ex);
                        App.WriteStartupFailure("DeferredStartup.HostSync", ex);
                        App.WriteStartupTrace("DEFERRED_STARTUP_HOST_SYNC_EXCEPTION", ex.GetType().Name);
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.Error("Deferred startup work failed.", ex);
                App.WriteStartupFailure("DeferredStartup", ex);
                App.WriteStartupTrace("DEFERRED_STARTUP_EXCEPTION", ex.GetType().Name);
            }
        }))
        {
            _logger.Warn("Deferred startup work could not be scheduled.");
            App.WriteStartupTrace("DEFERRED_STARTUP_NOT_SCHEDULED", "DispatcherQueue.TryEnqueue returned false");
        }
    }

    private void StartHostAliveMonitorIfNeeded()
    {
        // Returns early unless launched from the host, and a second call does not create a second
        // timer.
        if (!_launchedFromHost || _hostAliveMonitorTimer is not null)
        {
            return;
        }

        _hostAliveMonitorTimer = DispatcherQueue.CreateTimer();
        _hostAliveMonitorTimer.Interval = TimeSpan.FromSeconds(1);
        _hostAliveMonitorTimer.IsRepeating = true;
        _hostAliveMonitorTimer.Tick += OnHostAliveMonitorTick;
        _hostAliveMonitorTimer.Start();
    }

    /// <summary>
    /// Example: the first tick without a host at t=0 records the time. The ticks at t=1, 2 and 3
    /// return. At t=4 the gap is no longer under 4 s, so the timer stops and the window closes. Any
    /// tick that sees the host running restarts the count.
    /// </summary>
    private void OnHostAliveMonitorTick(DispatcherQueueTimer sender, object args)
    {
        try
        {
            if (_hostController.IsHostProcessRunning())
            {
                _hostMissingSinceUtc = null;
                return;
            }

            var now = DateTimeOffset.UtcNow;
            _hostMissingSinceUtc ??= now;
            if (now - _hostMissingSinceUtc.Value < TimeSpan.FromSeconds(4))
            {
                return;
            }

            // The timer is stopped before Close so that no further tick can run while the window
            // closes.
            sender.Stop();
            _logger.Warn("Wallpaper host is no longer running. Closing settings UI opened from host.");
            Close();
        }
        catch (Exception ex)
        {
            _logger.Warn("Host alive monitor skipped: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns true only when the file was written. WallpaperRunning is forced to true on every
    /// save, so a later host sync never skips. The theme and the Saved status are applied even when
    /// nothing changed.
    /// </summary>
    private async Task<bool> SaveAndReflectAsync()
    {
        await _saveSemaphore.WaitAsync();
        try
        {
            ViewModel.ApplyTo(_settings);
            _settings.WallpaperRunning = true;
            var fingerprint = ComputeSettingsFingerprint(_settings);
            var settingsChanged = !string.Equals(
                _lastSavedSettingsFingerprint,
                fingerprint,
                StringComparison.Ordinal);
            if (settingsChanged)
            {
                await SaveInternalAsync();
                // The fingerprint is updated only after a successful write. If SaveInternalAsync
                // throws, the next call sees a difference and tries again.
                _lastSavedSettingsFingerprint = fingerprint;
            }
            ApplyTheme();
            ViewModel.SetStatus(StatusMessageKey.Saved);
            return settingsChanged;
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }

    private async Task SaveInternalAsync()
    {
        // The auto-start registration is updated from ViewModel.LaunchWallpaperAtSignIn before the
        // settings file is written.
        var hostExecutablePath = _hostController.ResolveHostExecutablePath();
        _autoStartService.SetEnabled(ViewModel.LaunchWallpaperAtSignIn, hostExecutablePath);
        await _settingsStore.SaveAsync(_settings);
        _logger.Info("Settings saved.");
    }

    private async Task EnsureWallpaperHostReflectsCurrentSettingsAsync()
    {
        App.WriteStartupTrace("HOST_SYNC_ENTER", $"wallpaperRunning={_settings.WallpaperRunning}");
        // With WallpaperRunning false, the host is neither started nor reloaded.
        if (!_settings.WallpaperRunning)
        {
            _logger.Info("Wallpaper host sync skipped because WallpaperRunning is false.");
            App.WriteStartupTrace("HOST_SYNC_SKIP_NOT_RUNNING", "WallpaperRunning=false");
            return;
        }

        // A running host gets a reload command, so a second instance is never started.
        if (_hostController.IsHostProcessRunning())
        {
            _logger.Info("Wallpaper host process detected. Sending reload command.");
            App.WriteStartupTrace("HOST_SYNC_RELOAD_BEGIN", "existing host detected");
            bool reloadSucceeded;
            try
            {
                reloadSucceeded = await _hostController.ReloadAsync();
            }
            catch (Exception ex)
            {
                _logger.Error("HostProcessController.ReloadAsync threw an exception.", ex);
                App.WriteStartupFailure("HostSync.ReloadAsync", ex);
                App.WriteStartupTrace("HOST_SYNC_RELOAD_EXCEPTION", ex.GetType().Name);
                // Rethrown after logging so that the caller's catch in the deferred startup task
                // also records it.
                throw;
            }

            _logger.Info($"Wallpaper host reload completed. success={reloadSucceeded}");
            App.WriteStartupTrace("HOST_SYNC_RELOAD_DONE", $"success={reloadSucceeded}");
            // A failed reload is only logged; there is no retry and no fallback to starting a new
            // host.
            if (!reloadSucceeded)
            {
                _logger.Warn("Wallpaper host reload failed during settings UI startup.");
            }

            return;
        }

        _logger.Info("Wallpaper host process not running. Starting host process.");
        App.WriteStartupTrace("HOST_SYNC_START_BEGIN", "calling HostProcessController.StartAsync");
        bool started;
        try
        {
            started = await _hostController.StartAsync();
        }
        catch (Exception ex)
        {
            _logger.Error("HostProcessController.StartAsync threw an exception.", ex);
            App.WriteStartupFailure("HostSync.StartAsync", ex);
            App.WriteStartupTrace("HOST_SYNC_START_EXCEPTION", ex.GetType().Name);
            throw;
        }

        _logger.Info($"HostProcessController.StartAsync completed. success={started}");
        App.WriteStartupTrace("HOST_SYNC_START_DONE", $"success={started}");
        if (!started)
        {
            _logger.Warn("Wallpaper host start failed during settings UI startup.");
        }
    }

    /// <summary>
    /// The fingerprint is the full JSON text. A change in any serialized property changes it, and
    /// the ordinal comparison then reports a difference.
    /// </summary>
    private static string ComputeSettingsFingerprint(AppSettings settings) =>
        JsonSerializer.Serialize(settings);

    /// <summary>
    /// LicenseStateService.Evaluate may change _settings in place. Comparing the serialized form
    /// before and after tells the caller whether those changes need saving.
    /// </summary>
    private bool EvaluateLicenseState(bool updateLastSeenUtc)
    {
        var beforeFingerprint = ComputeSettingsFingerprint(_settings);
        _licenseState = LicenseStateService.Evaluate(_settings, DateTimeOffset.UtcNow, updateLastSeenUtc);
        var afterFingerprint = ComputeSettingsFingerprint(_settings);
        return !string.Equals(beforeFingerprint, afterFingerprint, StringComparison.Ordinal);
    }
}
