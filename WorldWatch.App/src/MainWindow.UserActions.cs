/*
 * Carries the settings window's user actions into saved settings and a refreshed wallpaper host.
 * Most edits go into the view model and trigger a debounced autosave; window layout edits take an
 * immediate path that copies the view model into `_settings`, saves a JSON-cloned snapshot on the
 * thread pool and then reloads or starts the host. A fingerprint of the last saved settings lets
 * both paths skip writes that change nothing. `_saveSemaphore` runs one immediate save at a time,
 * and `_hostRefreshSemaphore` with the `_pendingImmediateHostRefreshRequested` flag folds bursts
 * of host refresh requests into at most one running pass plus one follow-up pass. Licence
 * activation records its result in settings, saves, re-evaluates licence state and on success
 * reuses the immediate save and refresh path. View model property change notifications restyle
 * buttons and queue coalesced re-renders on the UI dispatcher.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;
using Windows.UI;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;
using WorldWatch.Data;

namespace WorldWatch.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Reuses the cached `_licenseState` when one exists. Only when it is null is the state
    /// evaluated from the current settings at the current UTC time, so the pushed state matches
    /// settings only if the cache was refreshed after they changed.
    /// </summary>
    private void ApplyLicenseStateToViewModel()
    {
        _licenseState ??= LicenseStateService.Evaluate(_settings, DateTimeOffset.UtcNow, false);
        ViewModel.SetLicenseState(_licenseState, _settings);
    }

    /// <summary>
    /// Shows `busyStatus`, runs the action and turns every failure into a status instead of an
    /// exception, so callers can fire and forget it. On success the status is left at `busyStatus`,
    /// so any completion status has to be set by the action itself.
    /// </summary>
    private async Task RunBusyAsync(Func<Task> action, StatusMessageKey busyStatus, TimeSpan? timeout = null)
    {
        try
        {
            ViewModel.SetStatus(busyStatus);

            // Without a timeout the action is awaited directly, and any exception it throws
            // reaches the general catch below.
            if (timeout is null)
            {
                await action();
                return;
            }

            // The action is started before the race. If the delay wins, the action is not
            // cancelled: it keeps running, and its later result or exception is not observed here.
            Task actionTask = action();
            Task completedTask = await Task.WhenAny(
                actionTask,
                Task.Delay(timeout.Value));

            // `WhenAny` returns the task that finished first, so a reference comparison tells
            // which one won. For example, with the 8-second timeout and an action needing 10
            // seconds, the delay wins and a `TimeoutException` is thrown into the catch below.
            if (!ReferenceEquals(completedTask, actionTask))
            {
                throw new TimeoutException(
                    $"The operation did not complete within {timeout.Value.TotalSeconds:0} seconds.");
            }

            // The action has already finished at this point; awaiting it rethrows its exception if
            // it faulted, routing that to the general catch.
            await actionTask;
        }
        catch (TimeoutException exception)
        {
            // This catches the `TimeoutException` thrown above, which gets its own status separate
            // from other failures.
            _logger.Error("Settings UI operation timed out.", exception);
            ViewModel.SetStatus(StatusMessageKey.Timeout);
        }
        catch (Exception exception)
        {
            _logger.Error("Settings UI operation failed.", exception);
            ViewModel.SetStatus(StatusMessageKey.OperationFailed);
        }
    }

    /// <summary>
    /// Debounces autosave. Each call cancels the pending save and starts a new wait, so three edits
    /// 100 ms apart produce only one save, after the last edit.
    /// </summary>
    private void ScheduleAutoSave()
    {
        // Cancelling before disposing lets the earlier `Task.Delay` observe the cancellation and
        // end quietly in its catch.
        _autoSaveDebounceCts?.Cancel();
        _autoSaveDebounceCts?.Dispose();

        CancellationTokenSource debounceCts = new();
        _autoSaveDebounceCts = debounceCts;
        // The task is discarded because `DebouncedAutoSaveAsync` handles cancellation itself and
        // `RunBusyAsync` absorbs save failures.
        _ = DebouncedAutoSaveAsync(debounceCts.Token);
    }

    /// <summary>
    /// Waits for `AutoSaveDebounceDelay` and then saves under `RunBusyAsync` with an 8-second
    /// limit. The token is only honoured during the delay; once the save has started, a newer edit
    /// does not stop it.
    /// </summary>
    private async Task DebouncedAutoSaveAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation here throws `OperationCanceledException`, which the catch below treats
            // as "superseded" rather than as a failure.
            await Task.Delay(AutoSaveDebounceDelay, cancellationToken);

            await RunBusyAsync(
                async () =>
                {
                    await SaveAndReflectAsync();
                },
                StatusMessageKey.Saving,
                TimeSpan.FromSeconds(8));
        }
        catch (OperationCanceledException)
        {
            // A newer edit replaced this pending save.
        }
    }

    /// <summary>
    /// Saves at once instead of debouncing. It drops any pending autosave and pending host refresh,
    /// copies the view model into `_settings`, and either skips the write when the fingerprint is
    /// unchanged or hands a snapshot to a background save. Both branches end in a host refresh.
    /// </summary>
    private void RequestImmediateSaveAndHostRefresh()
    {
        // Window layout edits must take effect immediately, without waiting
        // for the normal autosave debounce.
        _autoSaveDebounceCts?.Cancel();
        // The field is cleared after disposal because `Cancel` on a disposed source throws
        // `ObjectDisposedException`; leaving it null makes later null-conditional calls do
        // nothing.
        _autoSaveDebounceCts?.Dispose();
        _autoSaveDebounceCts = null;
        _immediateHostRefreshDebounceCts?.Cancel();
        _immediateHostRefreshDebounceCts?.Dispose();
        _immediateHostRefreshDebounceCts = null;

        // The view model is applied before fingerprinting so the fingerprint reflects the latest
        // edits.
        ViewModel.ApplyTo(_settings);
        // `WallpaperRunning` is set before the fingerprint is computed, so it takes part in the
        // comparison and is included in the saved snapshot.
        _settings.WallpaperRunning = true;

        string fingerprint = ComputeSettingsFingerprint(_settings);

        // Equal fingerprints mean the settings match what was last written, so only the theme,
        // status and host refresh run.
        if (string.Equals(
                _lastSavedSettingsFingerprint,
                fingerprint,
                StringComparison.Ordinal))
        {
            ApplyTheme();
            ViewModel.SetStatus(StatusMessageKey.Saved);
            ScheduleImmediateHostRefresh();
            return;
        }

        ViewModel.SetStatus(StatusMessageKey.Saving);

        // A JSON round-trip copy lets the background save work on an object that later UI edits to
        // `_settings` cannot change mid-write.
        AppSettings settingsSnapshot = CloneSettings(_settings);
        // Read here on the UI thread and passed by value, so the background task does not touch
        // the view model.
        bool launchWallpaperAtSignIn = ViewModel.LaunchWallpaperAtSignIn;

        // The save runs on the thread pool to keep the UI responsive. Its task is discarded
        // because the called method catches and reports its own failures.
        _ = Task.Run(async () =>
        {
            await SaveImmediateSnapshotAndQueueHostRefreshAsync(
                settingsSnapshot,
                fingerprint,
                launchWallpaperAtSignIn);
        });
    }


    /// <summary>
    /// Runs off the UI thread. It serialises writes through `_saveSemaphore` and marshals every UI
    /// update through `DispatcherQueue`. It schedules the host refresh only after a successful or
    /// skipped save, and only once the semaphore is released.
    /// </summary>
    private async Task SaveImmediateSnapshotAndQueueHostRefreshAsync(
        AppSettings settingsSnapshot,
        string fingerprint,
        bool launchWallpaperAtSignIn)
    {
        bool saveSucceeded = false;

        // Waits without a timeout, so queued immediate saves run one after another in arrival
        // order of acquiring the semaphore.
        await _saveSemaphore.WaitAsync();

        try
        {
            // Checked again after acquiring the semaphore. If two identical requests queue up, the
            // second finds the fingerprint already recorded by the first and skips the disk write.
            if (string.Equals(
                    _lastSavedSettingsFingerprint,
                    fingerprint,
                    StringComparison.Ordinal))
            {
                saveSucceeded = true;
                _ = DispatcherQueue.TryEnqueue(() =>
                {
                    // The UI's `_settings` reference is replaced by the snapshot object, so later
                    // edits are applied to that instance.
                    _settings = settingsSnapshot;
                    ApplyTheme();
                    ViewModel.SetStatus(StatusMessageKey.Saved);
                });
                return;
            }

            // Auto-start registration is updated before the settings write. If it throws, nothing
            // is saved, the fingerprint stays unchanged and the status becomes `OperationFailed`.
            string hostPath = _hostController.ResolveHostExecutablePath();
            _autoStartService.SetEnabled(launchWallpaperAtSignIn, hostPath);

            await _settingsStore.SaveAsync(settingsSnapshot);
            _logger.Info("Settings saved.");
            saveSucceeded = true;
            // The fingerprint is recorded only after `SaveAsync` returns. A failed write therefore
            // leaves the old fingerprint in place, and the next request writes again.
            _lastSavedSettingsFingerprint = fingerprint;

            _ = DispatcherQueue.TryEnqueue(() =>
            {
                _settings = settingsSnapshot;
                ApplyTheme();
                ViewModel.SetStatus(StatusMessageKey.Saved);
            });
        }
        catch (Exception exception)
        {
            _logger.Error("Immediate window layout save failed.", exception);
            _ = DispatcherQueue.TryEnqueue(() =>
            {
                ViewModel.SetStatus(StatusMessageKey.OperationFailed);
            });
        }
        finally
        {
            // Released on every path, including the early return for an unchanged fingerprint.
            _saveSemaphore.Release();
        }

        // The refresh is scheduled outside the semaphore so a slow host reload never holds up the
        // next save, and on the UI thread, which alone replaces the debounce token source.
        if (saveSucceeded)
        {
            _ = DispatcherQueue.TryEnqueue(ScheduleImmediateHostRefresh);
        }
    }

    /// <summary>
    /// Debounces host refreshes in the same way `ScheduleAutoSave` debounces saves, using
    /// `ImmediateHostRefreshDebounceDelay`.
    /// </summary>
    private void ScheduleImmediateHostRefresh()
    {
        _immediateHostRefreshDebounceCts?.Cancel();
        _immediateHostRefreshDebounceCts?.Dispose();

        CancellationTokenSource debounceCts = new();
        _immediateHostRefreshDebounceCts = debounceCts;
        _ = DebouncedImmediateHostRefreshAsync(debounceCts.Token);
    }

    /// <summary>
    /// Once the delay passes uncancelled, the request is handed to the queued processor; a
    /// cancelled delay means a newer request has taken its place.
    /// </summary>
    private async Task DebouncedImmediateHostRefreshAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(ImmediateHostRefreshDebounceDelay, cancellationToken);
            QueueImmediateHostRefresh();
        }
        catch (OperationCanceledException)
        {
            // A newer window layout edit replaced this pending host refresh.
        }
    }

    /// <summary>
    /// The flag is set before the processor starts. If another pass already holds the semaphore,
    /// this call's processor exits at once, and the running loop still sees the flag and performs
    /// one more pass.
    /// </summary>
    private void QueueImmediateHostRefresh()
    {
        Interlocked.Exchange(ref _pendingImmediateHostRefreshRequested, 1);
        _ = ProcessQueuedImmediateHostRefreshAsync();
    }

    /// <summary>
    /// Single-runner loop. `WaitAsync(0)` tries to enter without waiting and returns false if a
    /// pass is already running. Example: while pass A runs, requests B and C both set the flag and
    /// their processors exit; A then finds the flag set and runs one extra pass covering both.
    /// </summary>
    private async Task ProcessQueuedImmediateHostRefreshAsync()
    {
        if (!await _hostRefreshSemaphore.WaitAsync(0))
        {
            return;
        }

        try
        {
            while (true)
            {
                // The flag is cleared before the work starts, so requests arriving during this
                // pass are detected by the check at the bottom.
                Interlocked.Exchange(ref _pendingImmediateHostRefreshRequested, 0);

                try
                {
                    // A running host is told to reload; otherwise it is started. Failures in
                    // either case are only logged.
                    if (_hostController.IsHostProcessRunning())
                    {
                        bool reloaded = await _hostController.ReloadAsync();

                        if (!reloaded)
                        {
                            _logger.Warn("Wallpaper host reload failed after immediate window layout save.");
                        }
                    }
                    else
                    {
                        bool started = await _hostController.StartAsync();

                        if (!started)
                        {
                            _logger.Warn("Wallpaper host start failed after immediate window layout save.");
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Exceptions are logged and swallowed so the loop can still check for queued
                    // requests and the semaphore is always released.
                    _logger.Error(
                        "Immediate wallpaper host refresh failed.",
                        exception);
                }

                // `Exchange` reads and clears the flag in one atomic step. A zero result means no
                // request arrived during the pass.
                if (Interlocked.Exchange(ref _pendingImmediateHostRefreshRequested, 0) == 0)
                {
                    break;
                }

                _logger.Info("Processing queued immediate wallpaper host refresh.");
            }
        }
        finally
        {
            // Releasing lets a later `QueueImmediateHostRefresh` call start a new pass.
            _hostRefreshSemaphore.Release();
        }

        // A request that came after the last check found the semaphore still held and its
        // processor exited, so a new pass is started for it here.
        if (Volatile.Read(ref _pendingImmediateHostRefreshRequested) != 0)
        {
            _ = ProcessQueuedImmediateHostRefreshAsync();
        }
    }

    /// <summary>
    /// Deep-copies by serialising and deserialising, so only what `System.Text.Json` serialises is
    /// copied. A null result falls back to a default `AppSettings`.
    /// </summary>
    private static AppSettings CloneSettings(AppSettings settings)
    {
        string json = System.Text.Json.JsonSerializer.Serialize(settings);
        return System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json)
            ?? new AppSettings();
    }

    /// <summary>
    /// On close, detaches the window handlers, cancels both debounces and stops the host-alive
    /// timer. An edit still inside its autosave delay is therefore not written by this window.
    /// </summary>
    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        try
        {
            // Unsubscribing keeps later window events from reaching a closing window.
            sender.Changed -= OnAppWindowChanged;
            sender.Closing -= OnAppWindowClosing;
        }
        catch
        {
            // The AppWindow may already be gone if closing races with teardown.
        }

        _autoSaveDebounceCts?.Cancel();
        _autoSaveDebounceCts?.Dispose();
        _autoSaveDebounceCts = null;

        _immediateHostRefreshDebounceCts?.Cancel();
        _immediateHostRefreshDebounceCts?.Dispose();
        _immediateHostRefreshDebounceCts = null;

        // The timer is stopped and its `Tick` handler removed before the reference is dropped.
        if (_hostAliveMonitorTimer is not null)
        {
            _hostAliveMonitorTimer.Stop();
            _hostAliveMonitorTimer.Tick -= OnHostAliveMonitorTick;
            _hostAliveMonitorTimer = null;
        }
    }

    /// <summary>
    /// Treats minimizing as closing. `Close` is queued on the dispatcher instead of being called
    /// inside the `Changed` event.
    /// </summary>
    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Changes can fire repeatedly while the window is minimized; the flag makes sure only one
        // close is queued. Windows not using an overlapped presenter are ignored.
        if (_closeScheduledFromMinimize || sender.Presenter is not OverlappedPresenter presenter)
        {
            return;
        }

        if (presenter.State != OverlappedPresenterState.Minimized)
        {
            return;
        }

        _closeScheduledFromMinimize = true;
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                Close();
            }
            finally
            {
                // The flag is reset in `finally` so a failed `Close` does not block a later
                // minimize from closing the window.
                _closeScheduledFromMinimize = false;
            }
        });
    }

    private void OnGeneralSectionClicked(object sender, RoutedEventArgs e)
    {
        ViewModel.SelectGeneralSection();
    }

    private void OnClockSectionClicked(object sender, RoutedEventArgs e)
    {
        // An unavailable section falls back to the General section instead of leaving the
        // selection unchanged.
        if (!ViewModel.IsClockSectionAvailable)
        {
            ViewModel.SelectGeneralSection();
            return;
        }

        ViewModel.SelectClockSection();
    }

    private void OnRiskMapSectionClicked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsRiskMapSectionAvailable)
        {
            ViewModel.SelectGeneralSection();
            return;
        }

        ViewModel.SelectRiskMapSection();
    }

    private void OnSelectClockWindowPlacementClicked(object sender, RoutedEventArgs e)
    {
        // Placement targets can be chosen only in full mode; in other modes the click does
        // nothing.
        if (!ViewModel.IsFullMode)
        {
            return;
        }

        ViewModel.SelectClockWindowPlacementTarget();
    }

    private void OnSelectClockBarWindowPlacementClicked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            return;
        }

        ViewModel.SelectClockBarWindowPlacementTarget();
    }

    private void OnSelectRiskWindowPlacementClicked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            return;
        }

        ViewModel.SelectRiskWindowPlacementTarget();
    }

    private void OnSelectFxWindowPlacementClicked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            return;
        }

        ViewModel.SelectFxWindowPlacementTarget();
    }

    private void OnClockDisplayModeCityChecked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            // Keep the initial demo/ended value visible. Do not expose this as
            // an editable option outside full mode.
            return;
        }

        // Returning when the option is already active means a repeated `Checked` event schedules
        // no save.
        if (ViewModel.IsCityClockDisplayMode)
        {
            return;
        }

        ViewModel.ClockDisplayMode = "city";
        ScheduleAutoSave();
    }

    private void OnClockDisplayModeSummaryChecked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            // Keep the initial demo/ended value visible. Do not expose this as
            // an editable option outside full mode.
            return;
        }

        if (ViewModel.IsSummaryClockDisplayMode)
        {
            return;
        }

        // Same pattern as the city handler: gated on full mode, skipped when already selected,
        // then debounced.
        ViewModel.ClockDisplayMode = "summary";
        ScheduleAutoSave();
    }

    private void OnFxDisplayOnChecked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            return;
        }

        if (ViewModel.IsFxWindowEnabled)
        {
            return;
        }

        // The FX on/off pair is gated on full mode and skips redundant checks in the same way.
        ViewModel.ShowFxWindow = true;
        ScheduleAutoSave();
    }

    private void OnFxDisplayOffChecked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            return;
        }

        if (ViewModel.IsFxWindowDisabled)
        {
            return;
        }

        ViewModel.ShowFxWindow = false;
        ScheduleAutoSave();
    }

    /// <summary>
    /// Language is editable in every licence mode. Changing it also resizes the window before the
    /// save is scheduled.
    /// </summary>
    private void OnLanguageJapaneseChecked(object sender, RoutedEventArgs e)
    {
        // The case-insensitive comparison treats "JA" as already Japanese, so no resize or save
        // happens for it.
        if (!string.Equals(ViewModel.Language, "ja", StringComparison.OrdinalIgnoreCase))
        {
            ViewModel.Language = "ja";
            ApplySettingsWindowSizeForLanguage();
            ScheduleAutoSave();
        }
    }

    private void OnLanguageEnglishChecked(object sender, RoutedEventArgs e)
    {
        if (!string.Equals(ViewModel.Language, "en", StringComparison.OrdinalIgnoreCase))
        {
            ViewModel.Language = "en";
            ApplySettingsWindowSizeForLanguage();
            ScheduleAutoSave();
        }
    }

    private void OnWindowSizeSmallChecked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            // Keep the displayed value, but do not expose it as an editable
            // option while the app is in demo/ended mode.
            return;
        }

        if (ViewModel.IsSmallWindowSizeMode)
        {
            return;
        }

        // Window size mode, like the other layout selectors, is editable only in full mode.
        ViewModel.ClockCityWindowSizeMode = "small";
        ScheduleAutoSave();
    }

    private void OnWindowSizeLargeChecked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            // Keep the displayed value, but do not expose it as an editable
            // option while the app is in demo/ended mode.
            return;
        }

        if (ViewModel.IsLargeWindowSizeMode)
        {
            return;
        }

        ViewModel.ClockCityWindowSizeMode = "large";
        ScheduleAutoSave();
    }

    private void OnRiskDisplayPaintOnlyChecked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            // Keep the displayed value, but do not expose it as an editable
            // option while the app is in demo/ended mode.
            return;
        }

        if (ViewModel.IsRiskDisplayPaintOnly)
        {
            return;
        }

        // Each risk display option writes its own mode string and is skipped when that mode is
        // already active.
        ViewModel.RiskDisplayMode = "paint_only";
        ScheduleAutoSave();
    }

    private void OnRiskDisplayPaintAndWindowChecked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            // Keep the displayed value, but do not expose it as an editable
            // option while the app is in demo/ended mode.
            return;
        }

        if (ViewModel.IsRiskDisplayPaintAndWindow)
        {
            return;
        }

        ViewModel.RiskDisplayMode = "paint_and_window";
        ScheduleAutoSave();
    }

    private void OnRiskDisplayWindowOnlyChecked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            // Keep the displayed value, but do not expose it as an editable
            // option while the app is in demo/ended mode.
            return;
        }

        if (ViewModel.IsRiskDisplayWindowOnly)
        {
            return;
        }

        ViewModel.RiskDisplayMode = "window_only";
        ScheduleAutoSave();
    }

    private void OnRiskDisplayNoneChecked(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            // Keep the displayed value, but do not expose it as an editable
            // option while the app is in demo/ended mode.
            return;
        }

        if (ViewModel.IsRiskDisplayNone)
        {
            return;
        }

        ViewModel.RiskDisplayMode = "none";
        ScheduleAutoSave();
    }

    /// <summary>
    /// Auto-start can be toggled in every licence mode; the change travels with the next debounced
    /// save.
    /// </summary>
    private void OnAutoStartOnChecked(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsAutoStartEnabled)
        {
            return;
        }

        ViewModel.LaunchWallpaperAtSignIn = true;
        ScheduleAutoSave();
    }

    private void OnAutoStartOffChecked(object sender, RoutedEventArgs e)
    {
        if (ViewModel.IsAutoStartDisabled)
        {
            return;
        }

        ViewModel.LaunchWallpaperAtSignIn = false;
        ScheduleAutoSave();
    }

    /// <summary>
    /// Because this is an `async void` handler, the whole flow sits inside try/catch so no
    /// exception escapes it. The flow is: show the activated dialog, or prompt for a key; on cancel
    /// show the debug popup; on blank input stop; otherwise activate, persist the result,
    /// re-evaluate licence state and report the outcome.
    /// </summary>
    private async void OnLicenseKeyInputClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // The debug panel is hidden first so it never stays open during a new activation
            // attempt.
            ViewModel.SetLicenseDebugPanelVisible(false);

            if (ViewModel.IsLicenseActivated)
            {
                await ShowActivatedLicenseDialogAsync();
                return;
            }

            LicensePromptResult promptResult = await PromptLicenseKeyAsync();

            if (promptResult.IsCancelled)
            {
                await ShowLicenseDebugPopupAsync();
                return;
            }

            string input = promptResult.NormalizedInput;
            if (string.IsNullOrWhiteSpace(input))
            {
                return;
            }

            // Passing `CancellationToken.None` means the activation request cannot be cancelled
            // from this window.
            LicenseActivationResult activationResult =
                await _licenseActivationService.ActivateAsync(input, CancellationToken.None);

            // The last result and error are stored whether or not activation succeeded, so the
            // latest attempt is always persisted.
            _settings.LastActivationResult = activationResult.LastResult;
            _settings.LastActivationError = activationResult.LastError;

            if (activationResult.IsSuccess)
            {
                _settings.LicenseActivated = true;
                _settings.ActivatedLicenseKey = activationResult.NormalizedLicenseKey;
                _settings.ActivatedAtUtc = DateTimeOffset.UtcNow;
                _settings.LicenseSource = activationResult.LicenseSource;
            }

            // Saved directly from this handler, outside the debounce and outside `_saveSemaphore`.
            await _settingsStore.SaveAsync(_settings);
            // Recording the fingerprint lets the immediate save triggered below skip a second
            // write when nothing else changed, while the host refresh still runs.
            _lastSavedSettingsFingerprint = ComputeSettingsFingerprint(_settings);

            EvaluateLicenseState(updateLastSeenUtc: false);
            ApplyLicenseStateToViewModel();

            if (activationResult.IsSuccess)
            {
                ViewModel.SetStatus(StatusMessageKey.Saved);
                RequestClockCitySelectionRender();
                RequestWindowLayoutPreviewRender();
                // This pushes the new licence state through the immediate save path and then
                // reloads or starts the host.
                RequestImmediateSaveAndHostRefresh();
                await ShowMessageDialogAsync(ViewModel.LicenseActivatedMessageText);
                return;
            }

            // On failure the message is chosen from the error kind; the settings were still saved
            // above.
            await ShowMessageDialogAsync(ResolveLicenseActivationErrorMessage(activationResult.ErrorKind));
        }
        catch (Exception exception)
        {
            // Only the exception message is logged. The user sees the generic activation failure
            // text.
            _logger.Warn("License activation flow failed: " + exception.Message);
            ViewModel.SetStatus(StatusMessageKey.OperationFailed);
            await ShowMessageDialogAsync(ViewModel.LicenseActivationFailedErrorText);
        }
    }

    private void OnLicensePurchaseClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // `UseShellExecute` is required to open a URL in the default browser, because .NET
            // defaults it to false.
            _ = Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.vector.co.jp/",
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            _logger.Warn("Failed to launch Vector purchase page: " + exception.Message);
            ViewModel.SetStatus(StatusMessageKey.OperationFailed);
        }
    }

    /// <summary>
    /// Maps the three known error kinds to their texts. Any other kind, including ones added later,
    /// gets the generic activation failure text.
    /// </summary>
    private string ResolveLicenseActivationErrorMessage(
        LicenseActivationErrorKind errorKind)
    {
        return errorKind switch
        {
            LicenseActivationErrorKind.InvalidFormat =>
                ViewModel.LicenseFormatErrorText,
            LicenseActivationErrorKind.NotFound =>
                ViewModel.LicenseNotFoundErrorText,
            LicenseActivationErrorKind.Network =>
                ViewModel.LicenseNetworkErrorText,
            _ =>
                ViewModel.LicenseActivationFailedErrorText
        };
    }

    /// <summary>
    /// Routes property change notifications to refresh methods. One name can match several groups;
    /// for example `IsJapaneseLanguage` refreshes section buttons, selector buttons, the city
    /// selection view and the layout preview. The two render requests are coalesced, so a burst of
    /// notifications yields one render each.
    /// </summary>
    private void OnViewModelPropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.WindowTitle))
        {
            ApplyWindowText();
        }

        if (e.PropertyName == nameof(MainWindowViewModel.SelectedSection) ||
            e.PropertyName == nameof(MainWindowViewModel.IsJapaneseLanguage) ||
            e.PropertyName == nameof(MainWindowViewModel.IsEnglishLanguage) ||
            e.PropertyName == nameof(MainWindowViewModel.IsClockSectionAvailable) ||
            e.PropertyName == nameof(MainWindowViewModel.IsRiskMapSectionAvailable))
        {
            ApplySectionButtonStates();
        }

        if (e.PropertyName == nameof(MainWindowViewModel.SelectedSection) ||
            e.PropertyName == nameof(MainWindowViewModel.IsCityClockDisplayMode) ||
            e.PropertyName == nameof(MainWindowViewModel.IsSummaryClockDisplayMode) ||
            e.PropertyName == nameof(MainWindowViewModel.IsFxWindowEnabled) ||
            e.PropertyName == nameof(MainWindowViewModel.IsFxWindowDisabled) ||
            e.PropertyName == nameof(MainWindowViewModel.IsAutoStartEnabled) ||
            e.PropertyName == nameof(MainWindowViewModel.IsAutoStartDisabled) ||
            e.PropertyName == nameof(MainWindowViewModel.IsRiskDisplayPaintOnly) ||
            e.PropertyName == nameof(MainWindowViewModel.IsRiskDisplayPaintAndWindow) ||
            e.PropertyName == nameof(MainWindowViewModel.IsRiskDisplayWindowOnly) ||
            e.PropertyName == nameof(MainWindowViewModel.IsRiskDisplayNone) ||
            e.PropertyName == nameof(MainWindowViewModel.IsSmallWindowSizeMode) ||
            e.PropertyName == nameof(MainWindowViewModel.IsLargeWindowSizeMode) ||
            e.PropertyName == nameof(MainWindowViewModel.IsLimitedMode) ||
            e.PropertyName == nameof(MainWindowViewModel.IsFullMode) ||
            e.PropertyName == nameof(MainWindowViewModel.IsJapaneseLanguage) ||
            e.PropertyName == nameof(MainWindowViewModel.IsEnglishLanguage) ||
            e.PropertyName == nameof(MainWindowViewModel.IsRiskDisplayPaintOnlyAvailable) ||
            e.PropertyName == nameof(MainWindowViewModel.IsRiskDisplayPaintAndWindowAvailable) ||
            e.PropertyName == nameof(MainWindowViewModel.IsRiskDisplayWindowOnlyAvailable) ||
            e.PropertyName == nameof(MainWindowViewModel.IsRiskDisplayNoneAvailable))
        {
            ApplySelectorButtonStates();
        }

        // `nameof(ViewModel.ClockSectionVisibility)` yields only the final identifier, so it
        // matches the same string as `nameof(MainWindowViewModel.ClockSectionVisibility)`.
        if (e.PropertyName == nameof(ViewModel.ClockSectionVisibility) ||
            e.PropertyName == nameof(MainWindowViewModel.ClockCitiesSelectionCountText) ||
            e.PropertyName == nameof(MainWindowViewModel.ClockCitiesSelectedSummaryText) ||
            e.PropertyName == nameof(MainWindowViewModel.IsLimitedMode) ||
            e.PropertyName == nameof(MainWindowViewModel.IsJapaneseLanguage) ||
            e.PropertyName == nameof(MainWindowViewModel.IsEnglishLanguage))
        {
            RequestClockCitySelectionRender();
        }

        if (e.PropertyName == nameof(MainWindowViewModel.WindowLayoutStateToken) ||
            e.PropertyName == nameof(MainWindowViewModel.ClockBarWindowPlacementButtonText) ||
            e.PropertyName == nameof(MainWindowViewModel.IsClockBarWindowPlacementSelected) ||
            e.PropertyName == nameof(MainWindowViewModel.ClockWindowPlacementButtonText) ||
            e.PropertyName == nameof(MainWindowViewModel.IsClockWindowPlacementSelected) ||
            e.PropertyName == nameof(MainWindowViewModel.RiskWindowPlacementButtonText) ||
            e.PropertyName == nameof(MainWindowViewModel.IsRiskWindowPlacementSelected) ||
            e.PropertyName == nameof(MainWindowViewModel.FxWindowPlacementButtonText) ||
            e.PropertyName == nameof(MainWindowViewModel.IsFxWindowPlacementSelected) ||
            e.PropertyName == nameof(MainWindowViewModel.ClockBarWindowPlacementText) ||
            e.PropertyName == nameof(MainWindowViewModel.CurrentWindowPlacementStatusText) ||
            e.PropertyName == nameof(MainWindowViewModel.ClockWindowPlacementText) ||
            e.PropertyName == nameof(MainWindowViewModel.RiskWindowPlacementText) ||
            e.PropertyName == nameof(MainWindowViewModel.WindowLayoutHeadingText) ||
            e.PropertyName == nameof(MainWindowViewModel.ClockCityWindowSizeMode) ||
            e.PropertyName == nameof(MainWindowViewModel.FxWindowPlacementText) ||
            e.PropertyName == nameof(MainWindowViewModel.IsSmallWindowSizeMode) ||
            e.PropertyName == nameof(MainWindowViewModel.IsLargeWindowSizeMode) ||
            e.PropertyName == nameof(MainWindowViewModel.WindowLayoutHintText) ||
            e.PropertyName == nameof(MainWindowViewModel.IsLimitedMode) ||
            e.PropertyName == nameof(MainWindowViewModel.IsFullMode) ||
            e.PropertyName == nameof(MainWindowViewModel.IsJapaneseLanguage) ||
            e.PropertyName == nameof(MainWindowViewModel.IsEnglishLanguage))
        {
            // Button styles are applied at once, while the preview re-render is queued and
            // coalesced.
            ApplyWindowPlacementButtonStates();
            RequestWindowLayoutPreviewRender();
        }
    }

    /// <summary>
    /// Coalesces renders. While one is queued, further requests return immediately. The flag is
    /// cleared inside the callback before rendering, so a request made during a render queues
    /// another one. If the dispatcher refuses the item, the map and list render synchronously
    /// instead.
    /// </summary>
    private void RequestClockCitySelectionRender()
    {
        if (_clockCitySelectionRenderQueued)
        {
            return;
        }

        _clockCitySelectionRenderQueued = true;

        if (!DispatcherQueue.TryEnqueue(() =>
        {
            _clockCitySelectionRenderQueued = false;
            RenderClockCitySelectionMap();
            RenderClockCitySelectionList();
        }))
        {
            _clockCitySelectionRenderQueued = false;
            RenderClockCitySelectionMap();
            RenderClockCitySelectionList();
        }
    }

    /// <summary>
    /// Same coalescing as the city selection render. While a placement target is being dragged, the
    /// whole preview tree is not rebuilt, and the skipped render is not re-queued here.
    /// </summary>
    private void RequestWindowLayoutPreviewRender()
    {
        if (_windowLayoutPreviewRenderQueued)
        {
            return;
        }

        _windowLayoutPreviewRenderQueued = true;

        if (!DispatcherQueue.TryEnqueue(() =>
        {
            _windowLayoutPreviewRenderQueued = false;

            // While the user is actively dragging the preview, never replace
            // the whole preview tree.
            if (!_draggingWindowPlacementTarget.HasValue)
            {
                RenderWindowLayoutPreview();
            }
        }))
        {
            _windowLayoutPreviewRenderQueued = false;

            if (!_draggingWindowPlacementTarget.HasValue)
            {
                RenderWindowLayoutPreview();
            }
        }
    }

    private void ApplyWindowText()
    {
        Title = ViewModel.WindowTitle;
    }

    /// <summary>
    /// Only "en", compared case-insensitively, selects the English height; every other language
    /// value gets the Japanese height. The width is the same for both.
    /// </summary>
    private void ApplySettingsWindowSizeForLanguage()
    {
        int targetHeight = string.Equals(
            ViewModel.Language,
            "en",
            StringComparison.OrdinalIgnoreCase)
            ? SettingsWindowHeightEnglish
            : SettingsWindowHeightJapanese;

        SetWindowSize(SettingsWindowWidth, targetHeight);
    }

    /// <summary>
    /// The language buttons use the compact style pair; every other selector uses the standard
    /// pair.
    /// </summary>
    private void ApplySelectorButtonStates()
    {
        ApplySelectorButtonState(LanguageJapaneseButton, ViewModel.IsJapaneseLanguage, compact: true);
        ApplySelectorButtonState(LanguageEnglishButton, ViewModel.IsEnglishLanguage, compact: true);

        ApplySelectorButtonState(ClockDisplayModeCityButton, ViewModel.IsCityClockDisplayMode);
        ApplySelectorButtonState(ClockDisplayModeSummaryButton, ViewModel.IsSummaryClockDisplayMode);
        ApplySelectorButtonState(FxDisplayOnButton, ViewModel.IsFxWindowEnabled);
        ApplySelectorButtonState(FxDisplayOffButton, ViewModel.IsFxWindowDisabled);
        ApplySelectorButtonState(AutoStartOnButton, ViewModel.IsAutoStartEnabled);
        ApplySelectorButtonState(AutoStartOffButton, ViewModel.IsAutoStartDisabled);
        ApplySelectorButtonState(WindowSizeSmallButton, ViewModel.IsSmallWindowSizeMode);
        ApplySelectorButtonState(WindowSizeLargeButton, ViewModel.IsLargeWindowSizeMode);
        ApplySelectorButtonState(RiskDisplayPaintOnlyButton, ViewModel.IsRiskDisplayPaintOnly);
        ApplySelectorButtonState(RiskDisplayPaintAndWindowButton, ViewModel.IsRiskDisplayPaintAndWindow);
        ApplySelectorButtonState(RiskDisplayWindowOnlyButton, ViewModel.IsRiskDisplayWindowOnly);
        ApplySelectorButtonState(RiskDisplayNoneButton, ViewModel.IsRiskDisplayNone);
    }

    /// <summary>
    /// Highlights whichever placement target the view model marks as selected.
    /// </summary>
    private void ApplyWindowPlacementButtonStates()
    {
        ApplyWindowPlacementButtonState(FxWindowPlacementButton, ViewModel.IsFxWindowPlacementSelected);
        ApplyWindowPlacementButtonState(ClockBarWindowPlacementButton, ViewModel.IsClockBarWindowPlacementSelected);
        ApplyWindowPlacementButtonState(ClockWindowPlacementButton, ViewModel.IsClockWindowPlacementSelected);
        ApplyWindowPlacementButtonState(RiskWindowPlacementButton, ViewModel.IsRiskWindowPlacementSelected);
    }

    /// <summary>
    /// Exactly one section button is styled as selected, matching `SelectedSection`.
    /// </summary>
    private void ApplySectionButtonStates()
    {
        ApplySectionButtonState(GeneralSectionButton, ViewModel.SelectedSection == SettingsSection.General);
        ApplySectionButtonState(ClockSectionButton, ViewModel.SelectedSection == SettingsSection.Clock);
        ApplySectionButtonState(RiskMapSectionButton, ViewModel.SelectedSection == SettingsSection.RiskMap);
    }

    /// <summary>
    /// Returns quietly if the named button is null. The style is looked up in
    /// `RootLayout.Resources`; if the key is missing or not a `Style`, the button keeps its current
    /// style.
    /// </summary>
    private void ApplySectionButtonState(Button button, bool isSelected)
    {
        if (button is null)
        {
            return;
        }

        string? resourceKey = isSelected
            ? "SectionTabButtonSelectedStyle"
            : "SectionTabButtonStyle";

        if (RootLayout.Resources.TryGetValue(resourceKey, out object? resource)
            && resource is Style style)
        {
            button.Style = style;
        }
    }

    /// <summary>
    /// Chooses among four style keys by `compact` and `isSelected`. A missing or non-`Style`
    /// resource leaves the button unchanged, as in `ApplySectionButtonState`.
    /// </summary>
    private void ApplySelectorButtonState(Button button, bool isSelected, bool compact = false)
    {
        if (button is null)
        {
            return;
        }

        string? resourceKey;

        if (compact)
        {
            resourceKey = isSelected
                ? "CompactSelectorButtonSelectedStyle"
                : "CompactSelectorButtonStyle";
        }
        else
        {
            resourceKey = isSelected
                ? "SelectorButtonSelectedStyle"
                : "SelectorButtonStyle";
        }

        if (RootLayout.Resources.TryGetValue(resourceKey, out object? resource)
            && resource is Style style)
        {
            button.Style = style;
        }
    }
}
