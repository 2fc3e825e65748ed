/*
 * Backs the settings window: it mirrors an AppSettings object through LoadFrom and ApplyTo,
 * exposes localized texts read from UiTextCatalog for the current Language, and raises
 * PropertyChanged for every dependent property whenever a source value changes. License state
 * arrives only through SetLicenseState, which switches between full and limited mode, and limited
 * mode gates the Clock and RiskMap sections, the placement buttons and every window in the
 * preview. The layout half keeps four normalized window anchors. Drops in the preview are turned
 * into outer-canvas anchors, and floating windows are pushed off each other through
 * OverlayWindowLayoutResolver. The resolved rectangles are then projected back into
 * preview-viewport rectangles. A version counter is bumped by every layout-affecting change; it
 * invalidates the cached preview items and is published as WindowLayoutStateToken, so the view
 * knows when to call GetWindowLayoutPreviewItems again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using WorldWatch.Data;
using WorldWatch.Settings;
using Windows.Foundation;
using Windows.UI;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;

namespace WorldWatch.App
{
    /// <summary>
    /// WinUI settings window view-model.
    /// Holds the settings values.
    /// </summary>
    public sealed class MainWindowViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Language code driving Text and all hard-coded labels; the formatting helpers here single
        /// out only "ja" (case-insensitive) and treat every other value as English.
        /// </summary>
        private string _language = "ja";
        /// <summary>
        /// Stored and round-tripped only; LoadFrom and ApplyTo force it to "system", and
        /// GetRequestedTheme ignores it.
        /// </summary>
        private string _theme = "system";
        /// <summary>
        /// The single source for which clock window is shown; its setter rewrites the two show
        /// flags below and forces any value other than "city" to "summary".
        /// </summary>
        private string _clockDisplayMode = "summary"; // "city" or "summary", default summary only
        private bool _showClockSummaryWindow = true; // guard flag for ShowClockSummaryWindow settings property
        private bool _launchWallpaperAtSignIn;
        private bool _showClockCityWindows = false;
        private bool _showFxWindow = true;
        /// <summary>
        /// Holds the value after AppSettings.NormalizeWindowSizeMode; BuildOverlayLayout passes
        /// "large" when it reads "large" and "small" for anything else.
        /// </summary>
        private string _clockCityWindowSizeMode = "large";
        /// <summary>
        /// Compared case-insensitively against "paint_only", "paint_and_window", "window_only" and
        /// "none". The setter does not normalize, so an unknown string leaves all four radio flags
        /// false and keeps the risk window out of the preview.
        /// </summary>
        private string _riskDisplayMode = "window_only";
        private bool _restorePreviousViewOnStartup = true;
        private SettingsSection _selectedSection = SettingsSection.General;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// Kept as a key rather than as text so that a language change can render it again in the
        /// new language through RefreshStatusMessage.
        /// </summary>
        private StatusMessageKey _statusKey = StatusMessageKey.Ready;
        /// <summary>
        /// Written only by SetLicenseState and never raised by itself; the license panel texts read
        /// it when they are refreshed.
        /// </summary>
        private LicenseRuntimeMode _licenseRuntimeMode = LicenseRuntimeMode.TrialActive;
        /// <summary>
        /// When true, IsFullMode is false, which disables the Clock and RiskMap sections, placement
        /// editing, drag moves, and every window in the preview.
        /// </summary>
        private bool _isLimitedMode = false;
        private bool _isLicenseActivated = false;
        private bool _isTrialExpired = false;
        private bool _isClockRollbackDetected = false;
        private bool _isLicenseDebugVisible = false;
        /// <summary>
        /// Never null: SetExchangeRateSnapshot and SetDangerCountrySnapshot replace a null argument
        /// with Unknown().
        /// </summary>
        private ExchangeRateSnapshot _exchangeRateSnapshot = ExchangeRateSnapshot.Unknown();
        private DangerCountrySnapshot _dangerCountrySnapshot = DangerCountrySnapshot.Unknown();
        private bool _isTrialActive = true;
        private string _licenseReasonCode = string.Empty;
        private string _licensePanelStatusText = string.Empty;
        private string _licensePanelHelperText = string.Empty;
        private string _licenseDebugText = string.Empty;
        /// <summary>
        /// Copies of the AppSettings license fields, taken in SetLicenseState with null mapped to
        /// empty, so the debug text can be rebuilt later (for example on a language change) without
        /// the settings object.
        /// </summary>
        private string _latestActivatedLicenseKey = string.Empty;
        private string _latestActivationResult = string.Empty;
        private string _latestActivationError = string.Empty;
        private string _latestLicenseSource = string.Empty;
        /// <summary>
        /// Null until the first SetLicenseState; RefreshLicenseDebugText does nothing while it is
        /// null, so the debug text stays empty.
        /// </summary>
        private LicenseStateSnapshot? _latestLicenseSnapshot;
        private DateTimeOffset? _latestActivatedAtUtc;
        /// <summary>
        /// The same instance is exposed as ClockCities and is only cleared and refilled, never
        /// replaced, so the view's binding to the collection survives LoadClockCities.
        /// </summary>
        private readonly ObservableCollection<ClockCityOptionViewModel> _clockCities = new();
        /// <summary>
        /// The window the placement buttons and TryMoveActiveWindowPlacementTarget act on; it
        /// starts on the summary clock.
        /// </summary>
        private WindowPlacementTarget _activeWindowPlacementTarget = WindowPlacementTarget.Clock;
        /// <summary>
        /// Anchors are window centers as 0..1 fractions of the placement area. The clock bar anchor
        /// is kept with X pinned to 0.5 by NormalizeClockBarAnchor wherever it is loaded, moved or
        /// saved.
        /// </summary>
        private WindowAnchorPosition _clockWindowAnchor = AppSettings.CreateDefaultClockWindowAnchor();
        private WindowAnchorPosition _clockBarWindowAnchor = AppSettings.CreateDefaultClockBarWindowAnchor();
        private WindowAnchorPosition _riskWindowAnchor = AppSettings.CreateDefaultRiskWindowAnchor();
        private WindowAnchorPosition _fxWindowAnchor = AppSettings.CreateDefaultFxWindowAnchor();
        /// <summary>
        /// Preview size in view units. The defaults are replaced by SetWindowLayoutPreviewViewport;
        /// the outer size below is the pixel canvas the resolver lays the windows out on.
        /// </summary>
        private double _previewViewportWidth = 760d;
        private double _previewViewportHeight = 456d;
        private int _previewOuterWidth = 3840;
        private int _previewOuterHeight = 2160;
        /// <summary>
        /// Work area given as fractions of the outer canvas; the defaults (0, 0, 1, 1) make the
        /// work area cover the whole canvas.
        /// </summary>
        private double _previewWorkLeftRatio = 0d;
        private double _previewWorkTopRatio = 0d;
        private double _previewWorkWidthRatio = 1d;
        private double _previewWorkHeightRatio = 1d;
        /// <summary>
        /// Counter that only ever increases, bumped by every change that can alter the preview. The
        /// cache version starts at -1, so the first GetWindowLayoutPreviewItems call always builds.
        /// </summary>
        private int _windowLayoutStateVersion;
        private int _windowLayoutPreviewItemsCacheStateVersion = -1;
        /// <summary>
        /// Stays false until the first build; after that the version comparison alone decides
        /// whether the cached list is reused.
        /// </summary>
        private bool _windowLayoutPreviewItemsCacheValid;
        private IReadOnlyList<WindowLayoutPreviewItem> _windowLayoutPreviewItemsCache = Array.Empty<WindowLayoutPreviewItem>();

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Language
        {
            get => _language;
            set
            {
                // Reassigning the same code returns here, so no localization storm and no status
                // refresh happen.
                if (!SetField(ref _language, value))
                {
                    return;
                }

                // All text properties, the option lists, the city labels and the placement texts
                // are announced again before the status line is rendered in the new language.
                RaiseLocalizationChanged();
                RefreshStatusMessage();
            }
        }

        public string Theme
        {
            get => _theme;
            set
            {
                SetField(ref _theme, value);
            }
        }

        /// <summary>
        /// "city" = show per-city clock windows; "summary" = show the summary clock only.
        /// UI renders one radio selection; both flags are derived.
        /// </summary>
        public string ClockDisplayMode
        {
            get => _clockDisplayMode;
            set
            {
                // Same string again: the flags are left as they are and nothing is raised.
                if (!SetField(ref _clockDisplayMode, value)) return;
                // The comparison is case-insensitive, so "City" also selects per-city windows, and
                // the field keeps the spelling that was set.
                var showCities = string.Equals(value, "city", StringComparison.OrdinalIgnoreCase);
                // Update guard fields directly to avoid triggering derived-property setters.
                _showClockCityWindows = showCities;
                _showClockSummaryWindow = !showCities;
                // Any other value, for example "bogus" or an empty string, ends up stored as
                // "summary", with the summary flag true and the city flag false.
                if (!showCities) _clockDisplayMode = "summary"; // normalize invalid values
                NotifyPropertyChanged(nameof(ShowClockCityWindows));
                NotifyPropertyChanged(nameof(ShowClockSummaryWindow));
                NotifyPropertyChanged(nameof(IsCityClockDisplayMode));
                NotifyPropertyChanged(nameof(IsSummaryClockDisplayMode));
                // The placement texts and the preview's clock and bar visibility depend on the
                // mode, so the layout token is bumped through the availability raiser.
                RaiseClockWindowAvailabilityChanged();
            }
        }

        public bool LaunchWallpaperAtSignIn
        {
            get => _launchWallpaperAtSignIn;
            set
            {
                // Only a real change re-announces the ON/OFF radio mirrors IsAutoStartEnabled and
                // IsAutoStartDisabled.
                if (!SetField(ref _launchWallpaperAtSignIn, value))
                {
                    return;
                }

                NotifyPropertyChanged(nameof(IsAutoStartEnabled));
                NotifyPropertyChanged(nameof(IsAutoStartDisabled));
            }
        }

        /// <summary>Derived from ClockDisplayMode; do not set directly from UI.</summary>
        public bool ShowClockCityWindows
        {
            get => _showClockCityWindows;
            set
            {
                // Writes only the flag. ClockDisplayMode is left alone, and ApplyTo saves flags
                // derived from the mode rather than from this field.
                SetField(ref _showClockCityWindows, value);
            }
        }

        /// <summary>Derived from ClockDisplayMode; do not set directly from UI.</summary>
        public bool ShowClockSummaryWindow
        {
            get => _showClockSummaryWindow;
            set
            {
                SetField(ref _showClockSummaryWindow, value);
            }
        }

        public string ClockCityWindowSizeMode
        {
            get => _clockCityWindowSizeMode;
            set
            {
                // Normalization happens before the comparison, so two inputs that normalize to the
                // same mode raise nothing.
                var normalized = AppSettings.NormalizeWindowSizeMode(value);
                if (!SetField(ref _clockCityWindowSizeMode, normalized))
                {
                    return;
                }

                NotifyPropertyChanged(nameof(IsSmallWindowSizeMode));
                NotifyPropertyChanged(nameof(IsLargeWindowSizeMode));
                // The size mode changes the clock rectangles the resolver produces, so the cached
                // preview items must be rebuilt.
                BumpWindowLayoutStateToken();
            }
        }

        public bool ShowFxWindow
        {
            get => _showFxWindow;
            set
            {
                if (!SetField(ref _showFxWindow, value))
                {
                    return;
                }

                // Notify type-safe FX display-state properties directly;
                // the ON/OFF radio visual state must reflect ShowFxWindow, not placement target.
                NotifyPropertyChanged(nameof(IsFxWindowEnabled));
                NotifyPropertyChanged(nameof(IsFxWindowDisabled));
                // The preview shows the FX window exactly when ShowFxWindow is true (or it is the
                // active ghost), so the layout token is bumped.
                RaiseFxWindowAvailabilityChanged();
            }
        }

        public string RiskDisplayMode
        {
            get => _riskDisplayMode;
            set
            {
                if (!SetField(ref _riskDisplayMode, value))
                {
                    return;
                }

                // The four radio mirrors and the placement flag are raised first; the availability
                // raiser then bumps the layout token, since the preview shows the risk window only
                // for the window-bearing modes.
                NotifyPropertyChanged(nameof(IsRiskDisplayPaintOnly));
                NotifyPropertyChanged(nameof(IsRiskDisplayPaintAndWindow));
                NotifyPropertyChanged(nameof(IsRiskDisplayWindowOnly));
                NotifyPropertyChanged(nameof(IsRiskDisplayNone));
                NotifyPropertyChanged(nameof(IsRiskWindowPlacementEnabled));
                RaiseRiskWindowAvailabilityChanged();
            }
        }

        public bool RestorePreviousViewOnStartup
        {
            get => _restorePreviousViewOnStartup;
            set
            {
                SetField(ref _restorePreviousViewOnStartup, value);
            }
        }

        public SettingsSection SelectedSection
        {
            get => _selectedSection;
            set
            {
                // Only a real change re-announces the three section visibilities; exactly one of
                // them is Visible while full mode holds.
                if (!SetField(ref _selectedSection, value))
                {
                    return;
                }

                NotifyPropertyChanged(nameof(GeneralSectionVisibility));
                NotifyPropertyChanged(nameof(ClockSectionVisibility));
                NotifyPropertyChanged(nameof(RiskMapSectionVisibility));
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            // Private setter: callers change the status through SetStatus, which keeps the key and
            // the text in step.
            private set => SetField(ref _statusMessage, value);
        }

        /// <summary>
        /// Looked up again on every read from the current Language. The text getters below read
        /// through it, so the view only picks up new texts when RaiseLocalizationChanged announces
        /// them.
        /// </summary>
        public UiTextSet Text => UiTextCatalog.ForLanguage(Language);

        /// <summary>
        /// Each read builds a fresh collection from the current texts; RaiseLocalizationChanged
        /// announces these option lists so bound controls re-read them.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<SelectionOption> LanguageOptions =>
            UiTextCatalog.CreateLanguageOptions(Text);
        public System.Collections.ObjectModel.ReadOnlyCollection<SelectionOption> ThemeOptions =>
            UiTextCatalog.CreateThemeOptions(Text);
        public System.Collections.ObjectModel.ReadOnlyCollection<SelectionOption> ClockDisplayModeOptions =>
            UiTextCatalog.CreateClockDisplayModeOptions(Text);
        public System.Collections.ObjectModel.ReadOnlyCollection<SelectionOption> ClockCityWindowSizeOptions =>
            UiTextCatalog.CreateClockCityWindowSizeOptions(Text);
        public ObservableCollection<ClockCityOptionViewModel> ClockCities => _clockCities;

        public string WindowTitle => Text.WindowTitle;
        public string AppTitle => Text.AppTitle;
        public string AppSubtitle => Text.AppSubtitle;
        public string GeneralCategoryText => Text.GeneralCategory;
        public string ClockCategoryText => Text.ClockCategory;
        public string RiskMapCategoryText => Text.RiskMapCategory;
        public string GeneralHeadingText => Text.GeneralHeading;
        public string ClockHeadingText => Text.ClockHeading;
        public string RiskMapHeadingText => Text.RiskMapHeading;
        public string LanguageLabelText => Text.LanguageLabel;
        public string LanguageJapaneseText => Text.LanguageJapanese;
        public string LanguageEnglishText => Text.LanguageEnglish;
        public string ThemeLabelText => Text.ThemeLabel;
        public string ClockDisplayModeLabelText => Text.ClockDisplayModeLabel;
        public string ClockDisplayModeHintText => Text.ClockDisplayModeHint;
        public string ClockDisplayModeCityText => Text.ClockDisplayModeCity;
        public string ClockDisplayModeSummaryText => Text.ClockDisplayModeSummary;
        public string ShowClockCityWindowsLabelText => Text.ShowClockCityWindowsLabel;
        public string ShowClockSummaryWindowLabelText => Text.ShowClockSummaryWindowLabel;
        public string ClockCityWindowSizeLabelText => Text.ClockCityWindowSizeLabel;
        public string ClockCityWindowSizeHintText => Text.ClockCityWindowSizeHint;
        public string ClockCityWindowSizeSmallText => Text.ClockCityWindowSizeSmall;
        public string ClockCityWindowSizeLargeText => Text.ClockCityWindowSizeLarge;
        public string ClockCitiesLabelText => Text.ClockCitiesLabel;
        public string ClockCitiesHintText => Text.ClockCitiesHint;
        /// <summary>
        /// Counts only enabled cities that are not fixed and inserts that count into the catalog
        /// format string.
        /// </summary>
        public string ClockCitiesSelectionCountText => string.Format(Text.ClockCitiesSelectionCount, SelectedAdditionalClockCityCount);
        public string ClockCitiesMapHintText => Text.ClockCitiesMapHint;
        /// <summary>
        /// Display names of all enabled cities, the fixed one included, joined with " / " in
        /// collection order; with none enabled the catalog format gets an empty string.
        /// </summary>
        public string ClockCitiesSelectedSummaryText =>
            string.Format(
                Text.ClockCitiesSelectedSummary,
                string.Join(" / ", _clockCities.Where(city => city.Enabled).Select(city => city.DisplayName)));
        public string FixedCityBadgeText => Text.FixedCityBadge;
        public string FxDisplayLabelText => Text.FxDisplayLabel;
        public string FxDisplayHintText => Text.FxDisplayHint;
        public string FxDisplayOnText => Text.FxDisplayOn;
        public string FxDisplayOffText => Text.FxDisplayOff;
        public string ShowTravelAdvisoryLabelText => Text.ShowTravelAdvisoryLabel;
        public string ShowTravelAdvisoryHintText => Text.ShowTravelAdvisoryHint;
        // AutoStart section TextBlock bindings
        public string AutoStartPanelTitleText => Text.AutoStartPanelTitle;
        public string AutoStartPanelHintText => Text.AutoStartPanelHint;
        public string AutoStartPanelOnText => Text.AutoStartPanelOn;
        public string AutoStartPanelOffText => Text.AutoStartPanelOff;
        // License panel text bindings
        public string LicensePanelTitleText => Text.LicensePanelTitle;
        public string LicensePanelHintText => Text.LicensePanelHint;
        /// <summary>
        /// In Activated mode the action slot shows the activated status text instead of the action
        /// label.
        /// </summary>
        public string LicensePanelActionText => _licenseRuntimeMode == LicenseRuntimeMode.Activated ? Text.LicenseStatusActivated : Text.LicensePanelAction;
        public string LicensePanelProductTitleText => Text.LicensePanelProductTitle;
        /// <summary>
        /// Falls back to the catalog text while the field is blank, which is the case until
        /// RefreshLicensePanelDisplayText first runs.
        /// </summary>
        public string LicensePanelStatusText => string.IsNullOrWhiteSpace(_licensePanelStatusText)
            ? Text.LicensePanelStatusText
            : _licensePanelStatusText;
        public string LicensePanelHelperText => _licensePanelHelperText;
        /// <summary>
        /// The helper text is set only in Expired mode, so the helper line is collapsed in Trial
        /// and Activated modes.
        /// </summary>
        public Visibility LicensePanelHelperVisibility =>
            string.IsNullOrWhiteSpace(_licensePanelHelperText) ? Visibility.Collapsed : Visibility.Visible;
        public string LicenseDebugText => _licenseDebugText;
        /// <summary>
        /// Both the debug switch from SetLicenseDebugPanelVisible and a non-blank debug text are
        /// needed; before the first license snapshot the text is empty, so the panel stays hidden.
        /// </summary>
        public Visibility LicenseDebugVisibility =>
            _isLicenseDebugVisible && !string.IsNullOrWhiteSpace(_licenseDebugText) ? Visibility.Visible : Visibility.Collapsed;
        public string LicenseStatusTrialText => Text.LicenseStatusTrial;
        public string LicenseStatusActivatedText => Text.LicenseStatusActivated;
        public string LicenseStatusExpiredText => Text.LicenseStatusExpired;
        public string LicenseExpiredHelperText => Text.LicenseExpiredHelper;
        public string LicenseInputDialogTitleText => Text.LicenseInputDialogTitle;
        public string LicenseInputDialogPlaceholderText => Text.LicenseInputDialogPlaceholder;
        public string LicenseInputDialogConfirmText => Text.LicenseInputDialogConfirm;
        public string LicenseInputDialogCancelText => Text.LicenseInputDialogCancel;
        public string LicenseFormatErrorText => Text.LicenseFormatError;
        public string LicenseNotFoundErrorText => Text.LicenseNotFoundError;
        public string LicenseNetworkErrorText => Text.LicenseNetworkError;
        public string LicenseActivationFailedErrorText => Text.LicenseActivationFailedError;
        public string LicenseActivatedMessageText => Text.LicenseActivatedMessage;
        public string LicensePanelPurchaseText => Text.LicensePanelPurchaseText;
        public string RiskDisplayModePaintOnlyText => Text.RiskDisplayModePaintOnly;
        public string RiskDisplayModePaintAndWindowText => Text.RiskDisplayModePaintAndWindow;
        public string RiskDisplayModeWindowOnlyText => Text.RiskDisplayModeWindowOnly;
        public string RiskDisplayModeNoneText => Text.RiskDisplayModeNone;
        public string RestorePreviousViewLabelText => Text.RestorePreviousViewLabel;
        public string WindowLayoutHeadingText => Text.WindowLayoutHeading;
        public string WindowLayoutHintText => Text.WindowLayoutHint;
        public string SaveButtonText => Text.SaveButton;
        public string StartButtonText => Text.StartButton;
        public string StopButtonText => Text.StopButton;
        // Credits section bindings
        public string CreditsHeaderText => Text.CreditsHeader;
        public string MapCreditText => Text.MapCreditText;
        public string SafetyCreditText => Text.SafetyCreditText;
        public string SyneRioCreditText => Text.SyneRioCreditText;
        public string SafetyInfoPanelTitleText => Text.SafetyInfoPanelTitle;
        public string SafetyInfoPanelBodyText => Text.SafetyInfoPanelBody;
        public ExchangeRateSnapshot ExchangeRateSnapshot => _exchangeRateSnapshot;
        public DangerCountrySnapshot DangerCountrySnapshot => _dangerCountrySnapshot;
        public ExchangeRateValue? CurrentExchangeRate => _exchangeRateSnapshot.PrimaryRate;
        public DateTimeOffset? ExchangeRateLastUpdatedAt => _exchangeRateSnapshot.LastUpdatedAt;
        public ExchangeRateAvailability ExchangeRateAvailability => _exchangeRateSnapshot.Availability;
        public bool IsExchangeRateAvailable => _exchangeRateSnapshot.IsAvailable;
        /// <summary>
        /// Counted on every read by walking the collection; RefreshClockCitySelectionState
        /// announces both counts after any toggle.
        /// </summary>
        public int SelectedClockCityCount => _clockCities.Count(city => city.Enabled);
        public int SelectedAdditionalClockCityCount => _clockCities.Count(city => city.Enabled && !city.IsFixed);

        // Section visibility values for WinUI DataTemplate bindings.
        // Visibility must be Microsoft.UI.Xaml.Visibility.
        public Visibility GeneralSectionVisibility =>
            SelectedSection == SettingsSection.General ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// A section must be selected and allowed. In limited mode SetLicenseState moves the
        /// selection back to General, so the window never ends with every section collapsed.
        /// </summary>
        public Visibility ClockSectionVisibility =>
            IsClockSectionAvailable && SelectedSection == SettingsSection.Clock
                ? Visibility.Visible : Visibility.Collapsed;
        public Visibility RiskMapSectionVisibility =>
            IsRiskMapSectionAvailable && SelectedSection == SettingsSection.RiskMap
                ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// True when language is Japanese.
        /// </summary>
        public bool IsJapaneseLanguage =>
            string.Equals(Language, "ja", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True when language is English.
        /// </summary>
        public bool IsEnglishLanguage =>
            string.Equals(Language, "en", StringComparison.OrdinalIgnoreCase);
        public bool IsLimitedMode => _isLimitedMode;
        /// <summary>
        /// The inverse of the limited flag. Nearly every editing and placement flag below derives
        /// from it, so SetLicenseState re-announces them all.
        /// </summary>
        public bool IsFullMode => !_isLimitedMode;
        public bool IsClockSectionAvailable => !_isLimitedMode;
        public bool IsRiskMapSectionAvailable => !_isLimitedMode;

        /// <summary>
        /// True when ClockDisplayMode is "city" — show per-city clock windows.
        /// </summary>
        public bool IsCityClockDisplayMode =>
            string.Equals(ClockDisplayMode, "city", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True when ClockDisplayMode is "summary" — show the summary clock only.
        /// </summary>
        public bool IsSummaryClockDisplayMode =>
            string.Equals(ClockDisplayMode, "summary", StringComparison.OrdinalIgnoreCase);

        public bool IsSmallWindowSizeMode =>
            string.Equals(ClockCityWindowSizeMode, "small", StringComparison.OrdinalIgnoreCase);

        public bool IsLargeWindowSizeMode =>
            string.Equals(ClockCityWindowSizeMode, "large", StringComparison.OrdinalIgnoreCase);

        // Compact FX panel setting display properties.
        public bool IsFxWindowEnabled => IsFullMode && ShowFxWindow;

        public bool IsFxWindowDisabled => !IsFxWindowEnabled;

        /// <summary>
        /// True when LaunchWallpaperAtSignIn is true — auto-start ON.
        /// </summary>
        public bool IsAutoStartEnabled => LaunchWallpaperAtSignIn;

        /// <summary>
        /// True when LaunchWallpaperAtSignIn is false — auto-start OFF.
        /// </summary>
        public bool IsAutoStartDisabled => !LaunchWallpaperAtSignIn;

        // Explicit risk display radio properties avoid WinUI
        // RadioButton.IsChecked numeric mapping failures for RiskDisplayMode changes.
        public bool IsRiskDisplayPaintOnlyAvailable => IsFullMode;

        public bool IsRiskDisplayPaintAndWindowAvailable => IsFullMode;

        public bool IsRiskDisplayWindowOnlyAvailable => IsFullMode;

        public bool IsRiskDisplayNoneAvailable => IsFullMode;

        /// <summary>
        /// Each mirror compares case-insensitively with one fixed mode string, so at most one of
        /// the four is true at a time.
        /// </summary>
        public bool IsRiskDisplayPaintOnly =>
            string.Equals(RiskDisplayMode, "paint_only", StringComparison.OrdinalIgnoreCase);

        public bool IsRiskDisplayPaintAndWindow =>
            string.Equals(RiskDisplayMode, "paint_and_window", StringComparison.OrdinalIgnoreCase);

        public bool IsRiskDisplayWindowOnly =>
            string.Equals(RiskDisplayMode, "window_only", StringComparison.OrdinalIgnoreCase);

        public bool IsRiskDisplayNone =>
            string.Equals(RiskDisplayMode, "none", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Depends only on the license mode, not on RiskDisplayMode; the risk button stays usable
        /// in "paint_only" and "none", where the preview shows the window as a ghost while it is
        /// active.
        /// </summary>
        public bool IsRiskWindowPlacementEnabled => IsFullMode;

        public bool IsLicenseActivated => _isLicenseActivated;
        public bool IsTrialActive => _isTrialActive;
        public bool IsTrialExpired => _isTrialExpired;
        public bool IsClockRollbackDetected => _isClockRollbackDetected;
        public string LicenseReasonCode => _licenseReasonCode;

        /// <summary>Select General section (called by the section tab handlers).</summary>
        public void SelectGeneralSection() => SelectedSection = SettingsSection.General;
        /// <summary>Select Clock section (called by the section tab handlers).</summary>
        public void SelectClockSection() => SelectedSection = IsClockSectionAvailable ? SettingsSection.Clock : SettingsSection.General;
        /// <summary>Select RiskMap section (called by the section tab handlers).</summary>
        public void SelectRiskMapSection() => SelectedSection = IsRiskMapSectionAvailable ? SettingsSection.RiskMap : SettingsSection.General;
        /// <summary>
        /// Order matters. Language is set first, so the city names and time cultures that
        /// LoadClockCities builds use the loaded language. Each setter raises its own
        /// notifications, so loading fires a burst of change events and several layout token bumps.
        /// </summary>
        public void LoadFrom(AppSettings settings)
        {
            Language = settings.Language;
            // The saved theme is not read back; the view-model always starts with "system".
            Theme = "system";
            LaunchWallpaperAtSignIn = settings.LaunchWallpaperAtSignIn;
            // The mode is derived from the saved ShowClockCityWindows flag alone;
            // ShowClockSummaryWindow in the file plays no part in loading.
            ClockDisplayMode = settings.ShowClockCityWindows ? "city" : "summary";
            ShowFxWindow = settings.ShowFxPanel;
            ClockCityWindowSizeMode = AppSettings.NormalizeWindowSizeMode(settings.ClockCityWindowSizeMode);
            // Rebuilds the city option list from the saved entries through the catalog's
            // normalization.
            LoadClockCities(settings.ClockCities);
            RiskDisplayMode = settings.RiskDisplayMode;
            RestorePreviousViewOnStartup = settings.RestorePreviousViewOnStartup;
            // Runs last, so anchors load after the display modes and the resulting layout
            // notifications see the final modes.
            LoadWindowLayout(settings);
        }

        /// <summary>
        /// Several fields are written as constants regardless of what the settings held: theme
        /// "system", 24-hour time, no seconds, and no infectious-disease advisory.
        /// </summary>
        public void ApplyTo(AppSettings settings)
        {
            settings.Language = Language;
            settings.Theme = "system";
            settings.TimeFormat = "24h";
            settings.ShowSeconds = false;
            settings.LaunchWallpaperAtSignIn = LaunchWallpaperAtSignIn;
            // Derive flags from single ClockDisplayMode source of truth
            // Default (summary): ShowClockSummaryWindow=true, ShowClockCityWindows=false
            settings.ShowClockCityWindows = string.Equals(ClockDisplayMode, "city", StringComparison.OrdinalIgnoreCase);
            // The summary flag is always the negation of the city flag, so ShowClock below always
            // comes out true.
            settings.ShowClockSummaryWindow = !settings.ShowClockCityWindows;
            settings.ShowFxPanel = ShowFxWindow;
            settings.ClockCityWindowSizeMode = AppSettings.NormalizeWindowSizeMode(ClockCityWindowSizeMode);
            settings.ShowClock = settings.ShowClockSummaryWindow || settings.ShowClockCityWindows;
            // A new list is built on each save with one fresh setting per option in collection
            // order, so later toggles in the view do not reach the saved object.
            settings.ClockCities = ClockCities
                .Select(city => new ClockCitySetting
                {
                    CityId = city.CityId,
                    Enabled = city.Enabled,
                })
                .ToList();
            settings.RiskDisplayMode = RiskDisplayMode;
            // Both advisory flags copy settings.ShowRiskWindow as it stands on the settings object
            // at this point, after RiskDisplayMode has been written above.
            settings.ShowTravelAdvisory = settings.ShowRiskWindow;
            settings.ShowInfectiousDiseaseAdvisory = false;
            settings.RestorePreviousViewOnStartup = RestorePreviousViewOnStartup;
            // Anchors are written here, before the alert flag is copied from ShowRiskWindow on the
            // next line.
            ApplyWindowLayout(settings);
            settings.ShowAlertPanel = settings.ShowRiskWindow;
        }

        public void SetLicenseState(LicenseStateSnapshot snapshot, AppSettings settings)
        {
            // Assigned without notification because the panel refresh below reads it and raises
            // the affected texts itself.
            _licenseRuntimeMode = snapshot.Mode;
            // Explicit property names are passed because CallerMemberName would otherwise supply
            // "SetLicenseState", which no binding listens for.
            SetField(ref _isLimitedMode, snapshot.IsLimitedMode, nameof(IsLimitedMode));
            SetField(ref _isLicenseActivated, snapshot.IsActivated, nameof(IsLicenseActivated));
            SetField(ref _isTrialActive, snapshot.IsTrialActive, nameof(IsTrialActive));
            SetField(ref _isTrialExpired, snapshot.IsTrialExpired, nameof(IsTrialExpired));
            SetField(ref _isClockRollbackDetected, snapshot.IsClockRollbackDetected, nameof(IsClockRollbackDetected));
            SetField(ref _licenseReasonCode, snapshot.ReasonCode, nameof(LicenseReasonCode));
            // The snapshot and the settings fields are cached so the debug text can be rebuilt
            // later, for example after a language change.
            _latestLicenseSnapshot = snapshot;
            _latestActivatedAtUtc = settings.ActivatedAtUtc;
            _latestActivatedLicenseKey = settings.ActivatedLicenseKey ?? string.Empty;
            _latestActivationResult = settings.LastActivationResult ?? string.Empty;
            _latestActivationError = settings.LastActivationError ?? string.Empty;
            _latestLicenseSource = settings.LicenseSource ?? string.Empty;
            // Runs after the mode and the cached fields are updated, since both refreshes read
            // them.
            RefreshLicensePanelDisplayText();
            RefreshLicenseDebugText();
            // The derived gates are raised unconditionally, even when the limited flag did not
            // change, so the view always re-reads them after a license update.
            NotifyPropertyChanged(nameof(IsFullMode));
            NotifyPropertyChanged(nameof(IsClockSectionAvailable));
            NotifyPropertyChanged(nameof(IsRiskMapSectionAvailable));
            NotifyPropertyChanged(nameof(GeneralSectionVisibility));
            NotifyPropertyChanged(nameof(ClockSectionVisibility));
            NotifyPropertyChanged(nameof(RiskMapSectionVisibility));
            NotifyPropertyChanged(nameof(IsRiskDisplayPaintOnlyAvailable));
            NotifyPropertyChanged(nameof(IsRiskDisplayPaintAndWindowAvailable));
            NotifyPropertyChanged(nameof(IsRiskDisplayWindowOnlyAvailable));
            NotifyPropertyChanged(nameof(IsRiskDisplayNoneAvailable));
            NotifyPropertyChanged(nameof(IsRiskWindowPlacementEnabled));
            NotifyPropertyChanged(nameof(IsFxWindowEnabled));
            NotifyPropertyChanged(nameof(IsFxWindowDisabled));
            // Each availability raiser also bumps the layout token, so the preview is rebuilt with
            // the windows the new mode allows.
            RaiseClockWindowAvailabilityChanged();
            RaiseFxWindowAvailabilityChanged();
            RaiseRiskWindowAvailabilityChanged();
            // In limited mode the Clock and RiskMap sections are collapsed; moving the selection
            // to General keeps one section visible.
            if (snapshot.IsLimitedMode && SelectedSection != SettingsSection.General)
            {
                SelectedSection = SettingsSection.General;
            }
        }

        public void SetLicenseDebugPanelVisible(bool visible)
        {
            // An unchanged value returns early; a change raises LicenseDebugVisibility, whose
            // result also needs a non-blank debug text.
            if (!SetField(ref _isLicenseDebugVisible, visible))
            {
                return;
            }

            NotifyPropertyChanged(nameof(LicenseDebugVisibility));
        }

        public void SetStatus(StatusMessageKey key)
        {
            // The key is stored first so that RefreshStatusMessage, and any later language change,
            // renders this status.
            _statusKey = key;
            RefreshStatusMessage();
        }

        public void SetExchangeRateSnapshot(ExchangeRateSnapshot? snapshot)
        {
            // Null becomes Unknown(). SetField then compares with the type's default equality; an
            // equal snapshot raises nothing and leaves the derived exchange properties
            // unannounced.
            snapshot ??= ExchangeRateSnapshot.Unknown();
            if (!SetField(ref _exchangeRateSnapshot, snapshot, nameof(ExchangeRateSnapshot)))
            {
                return;
            }

            // The derived properties read straight through the stored snapshot, so each one is
            // announced once the snapshot is replaced.
            NotifyPropertyChanged(nameof(CurrentExchangeRate));
            NotifyPropertyChanged(nameof(ExchangeRateLastUpdatedAt));
            NotifyPropertyChanged(nameof(ExchangeRateAvailability));
            NotifyPropertyChanged(nameof(IsExchangeRateAvailable));
        }

        public void SetDangerCountrySnapshot(DangerCountrySnapshot? snapshot)
        {
            snapshot ??= DangerCountrySnapshot.Unknown();
            // A null argument is treated as Unknown(); an equal snapshot stops here without
            // touching the layout.
            if (!SetField(ref _dangerCountrySnapshot, snapshot, nameof(DangerCountrySnapshot)))
            {
                return;
            }

            // BuildOverlayLayout feeds this snapshot to the resolver as risk data, and the risk
            // window's rectangle can change with it, so the preview cache is invalidated.
            BumpWindowLayoutStateToken();
        }

        /// <summary>
        /// Returns Dark regardless of the Theme property.
        /// </summary>
        public ElementTheme GetRequestedTheme() => ElementTheme.Dark;

        private void RefreshStatusMessage()
        {
            // Unmapped keys fall back to the ready text; the assignment raises StatusMessage only
            // when the resulting text differs.
            StatusMessage = _statusKey switch
            {
                StatusMessageKey.Ready => Text.ReadyStatus,
                StatusMessageKey.Saving => Text.SavingStatus,
                StatusMessageKey.Saved => Text.SavedStatus,
                StatusMessageKey.Starting => Text.StartingStatus,
                StatusMessageKey.Started => Text.StartedStatus,
                StatusMessageKey.StartFailed => Text.StartFailedStatus,
                StatusMessageKey.Stopping => Text.StoppingStatus,
                StatusMessageKey.Stopped => Text.StoppedStatus,
                StatusMessageKey.StopFailed => Text.StopFailedStatus,
                StatusMessageKey.Timeout => Text.TimeoutStatus,
                StatusMessageKey.OperationFailed => Text.OperationFailedStatus,
                StatusMessageKey.Minimized => Text.MinimizedStatus,
                _ => Text.ReadyStatus
            };
        }

        /// <summary>
        /// Every localized property must be listed here, or it keeps showing the old language in
        /// the view until something else raises it. A new text property needs a line in this
        /// method.
        /// </summary>
        private void RaiseLocalizationChanged()
        {
            NotifyPropertyChanged(nameof(Text));
            NotifyPropertyChanged(nameof(WindowTitle));
            NotifyPropertyChanged(nameof(AppTitle));
            NotifyPropertyChanged(nameof(AppSubtitle));
            NotifyPropertyChanged(nameof(GeneralCategoryText));
            NotifyPropertyChanged(nameof(ClockCategoryText));
            NotifyPropertyChanged(nameof(RiskMapCategoryText));
            NotifyPropertyChanged(nameof(GeneralHeadingText));
            NotifyPropertyChanged(nameof(ClockHeadingText));
            NotifyPropertyChanged(nameof(RiskMapHeadingText));
            NotifyPropertyChanged(nameof(LanguageLabelText));
            NotifyPropertyChanged(nameof(LanguageJapaneseText));
            NotifyPropertyChanged(nameof(LanguageEnglishText));
            NotifyPropertyChanged(nameof(ThemeLabelText));
            NotifyPropertyChanged(nameof(ClockDisplayModeLabelText));
            NotifyPropertyChanged(nameof(ClockDisplayModeHintText));
            NotifyPropertyChanged(nameof(ClockDisplayModeCityText));
            NotifyPropertyChanged(nameof(ClockDisplayModeSummaryText));
            NotifyPropertyChanged(nameof(ShowClockCityWindowsLabelText));
            NotifyPropertyChanged(nameof(ShowClockSummaryWindowLabelText));
            NotifyPropertyChanged(nameof(ClockCityWindowSizeLabelText));
            NotifyPropertyChanged(nameof(ClockCityWindowSizeHintText));
            NotifyPropertyChanged(nameof(ClockCityWindowSizeSmallText));
            NotifyPropertyChanged(nameof(ClockCityWindowSizeLargeText));
            NotifyPropertyChanged(nameof(AutoStartPanelTitleText));
            NotifyPropertyChanged(nameof(AutoStartPanelHintText));
            NotifyPropertyChanged(nameof(AutoStartPanelOnText));
            NotifyPropertyChanged(nameof(AutoStartPanelOffText));
            NotifyPropertyChanged(nameof(LicensePanelTitleText));
            NotifyPropertyChanged(nameof(LicensePanelHintText));
            NotifyPropertyChanged(nameof(LicensePanelActionText));
            NotifyPropertyChanged(nameof(LicensePanelProductTitleText));
            NotifyPropertyChanged(nameof(LicensePanelStatusText));
            NotifyPropertyChanged(nameof(LicensePanelHelperText));
            NotifyPropertyChanged(nameof(LicensePanelHelperVisibility));
            NotifyPropertyChanged(nameof(LicenseDebugText));
            NotifyPropertyChanged(nameof(LicenseDebugVisibility));
            NotifyPropertyChanged(nameof(LicensePanelPurchaseText));
            NotifyPropertyChanged(nameof(LicenseStatusTrialText));
            NotifyPropertyChanged(nameof(LicenseStatusActivatedText));
            NotifyPropertyChanged(nameof(LicenseStatusExpiredText));
            NotifyPropertyChanged(nameof(LicenseExpiredHelperText));
            NotifyPropertyChanged(nameof(LicenseInputDialogTitleText));
            NotifyPropertyChanged(nameof(LicenseInputDialogPlaceholderText));
            NotifyPropertyChanged(nameof(LicenseInputDialogConfirmText));
            NotifyPropertyChanged(nameof(LicenseInputDialogCancelText));
            NotifyPropertyChanged(nameof(LicenseFormatErrorText));
            NotifyPropertyChanged(nameof(LicenseNotFoundErrorText));
            NotifyPropertyChanged(nameof(LicenseNetworkErrorText));
            NotifyPropertyChanged(nameof(LicenseActivationFailedErrorText));
            NotifyPropertyChanged(nameof(LicenseActivatedMessageText));
            NotifyPropertyChanged(nameof(ClockCitiesLabelText));
            NotifyPropertyChanged(nameof(ClockCitiesHintText));
            NotifyPropertyChanged(nameof(ClockCitiesSelectionCountText));
            NotifyPropertyChanged(nameof(ClockCitiesMapHintText));
            NotifyPropertyChanged(nameof(ClockCitiesSelectedSummaryText));
            NotifyPropertyChanged(nameof(FixedCityBadgeText));
            NotifyPropertyChanged(nameof(FxDisplayLabelText));
            NotifyPropertyChanged(nameof(FxDisplayHintText));
            NotifyPropertyChanged(nameof(FxDisplayOnText));
            NotifyPropertyChanged(nameof(FxDisplayOffText));
            NotifyPropertyChanged(nameof(ShowTravelAdvisoryLabelText));
            NotifyPropertyChanged(nameof(ShowTravelAdvisoryHintText));
            NotifyPropertyChanged(nameof(RiskDisplayModePaintOnlyText));
            NotifyPropertyChanged(nameof(RiskDisplayModePaintAndWindowText));
            NotifyPropertyChanged(nameof(RiskDisplayModeWindowOnlyText));
            NotifyPropertyChanged(nameof(RiskDisplayModeNoneText));
            NotifyPropertyChanged(nameof(RestorePreviousViewLabelText));
            NotifyPropertyChanged(nameof(WindowLayoutHeadingText));
            NotifyPropertyChanged(nameof(WindowLayoutHintText));
            NotifyPropertyChanged(nameof(SaveButtonText));
            NotifyPropertyChanged(nameof(StartButtonText));
            NotifyPropertyChanged(nameof(StopButtonText));
            NotifyPropertyChanged(nameof(CreditsHeaderText));
            NotifyPropertyChanged(nameof(MapCreditText));
            NotifyPropertyChanged(nameof(SafetyCreditText));
            NotifyPropertyChanged(nameof(SyneRioCreditText));
            NotifyPropertyChanged(nameof(SafetyInfoPanelTitleText));
            NotifyPropertyChanged(nameof(SafetyInfoPanelBodyText));
            NotifyPropertyChanged(nameof(LanguageOptions));
            NotifyPropertyChanged(nameof(ThemeOptions));
            NotifyPropertyChanged(nameof(ClockDisplayModeOptions));
            NotifyPropertyChanged(nameof(IsJapaneseLanguage));
            NotifyPropertyChanged(nameof(IsEnglishLanguage));
            NotifyPropertyChanged(nameof(IsLimitedMode));
            NotifyPropertyChanged(nameof(IsFullMode));
            NotifyPropertyChanged(nameof(IsClockSectionAvailable));
            NotifyPropertyChanged(nameof(IsRiskMapSectionAvailable));
            NotifyPropertyChanged(nameof(IsLicenseActivated));
            NotifyPropertyChanged(nameof(IsTrialActive));
            NotifyPropertyChanged(nameof(IsTrialExpired));
            NotifyPropertyChanged(nameof(IsClockRollbackDetected));
            NotifyPropertyChanged(nameof(LicenseReasonCode));
            NotifyPropertyChanged(nameof(IsCityClockDisplayMode));
            NotifyPropertyChanged(nameof(IsSummaryClockDisplayMode));
            NotifyPropertyChanged(nameof(ClockCityWindowSizeOptions));
            NotifyPropertyChanged(nameof(IsSmallWindowSizeMode));
            NotifyPropertyChanged(nameof(IsLargeWindowSizeMode));
            NotifyPropertyChanged(nameof(IsFxWindowEnabled));
            NotifyPropertyChanged(nameof(IsFxWindowDisabled));
            NotifyPropertyChanged(nameof(IsAutoStartEnabled));
            NotifyPropertyChanged(nameof(IsAutoStartDisabled));
            NotifyPropertyChanged(nameof(IsRiskDisplayPaintOnly));
            NotifyPropertyChanged(nameof(IsRiskDisplayPaintAndWindow));
            NotifyPropertyChanged(nameof(IsRiskDisplayWindowOnly));
            NotifyPropertyChanged(nameof(IsRiskDisplayNone));
            NotifyPropertyChanged(nameof(IsRiskWindowPlacementEnabled));
            // These values live in fields or per-city objects rather than being read from Text, so
            // they must be recomputed, not just announced again.
            RefreshLicensePanelDisplayText();
            RefreshLicenseDebugText();
            RefreshClockCityLabels();
            // Also bumps the layout token, because the preview labels and the resolver request
            // both depend on the language.
            RaiseWindowLayoutLocalizationChanged();
        }

        /// <summary>
        /// The catalog's Normalize decides which cities appear and in what order, whatever the
        /// saved list contains; each option takes its time zone and offset from the catalog
        /// definition.
        /// </summary>
        private void LoadClockCities(IEnumerable<ClockCitySetting> settings)
        {
            _clockCities.Clear();
            foreach (var normalized in ClockCityCatalog.Normalize(settings))
            {
                var definition = ClockCityCatalog.GetDefinition(normalized.CityId);
                // The city id "tokyo" (case-insensitive) is marked fixed. Each option receives a
                // veto callback that is consulted before a toggle and a refresh callback run after
                // one.
                var city = new ClockCityOptionViewModel(
                    normalized.CityId,
                    ClockCityCatalog.GetDisplayName(normalized.CityId, Language),
                    definition.WindowsTimeZoneId,
                    definition.UtcOffsetHours,
                    normalized.Enabled,
                    string.Equals(normalized.CityId, "tokyo", StringComparison.OrdinalIgnoreCase),
                    HandleClockCityToggleRequested,
                    RefreshClockCitySelectionState);
                _clockCities.Add(city);
            }

            // CanEnable, the time texts and the counts depend on the whole list, so they are
            // computed once after the refill rather than per city.
            RefreshClockCitySelectionState();
        }

        private void RefreshClockCityLabels()
        {
            foreach (var city in _clockCities)
            {
                // Display name and badge follow the current language. The time text is a snapshot
                // taken at this call and does not tick on its own.
                city.DisplayName = ClockCityCatalog.GetDisplayName(city.CityId, Language);
                city.FixedLabel = city.IsFixed ? Text.FixedCityBadge : string.Empty;
                city.CurrentTimeText = FormatClockCityTime(city.WindowsTimeZoneId, city.UtcOffsetHours);
            }

            NotifyPropertyChanged(nameof(ClockCitiesSelectionCountText));
            NotifyPropertyChanged(nameof(ClockCitiesSelectedSummaryText));
        }

        /// <summary>
        /// A fixed city can be toggled neither on nor off, and turning any other city off is always
        /// allowed.
        /// </summary>
        private bool HandleClockCityToggleRequested(ClockCityOptionViewModel city, bool nextValue)
        {
            if (city.IsFixed)
            {
                return false;
            }

            if (!nextValue)
            {
                return true;
            }

            // The count is taken before the toggle. With 8 additional cities on, a ninth is
            // accepted; with 9 on, a tenth is refused, so at most nine cities join the fixed one.
            return SelectedAdditionalClockCityCount < 9;
        }

        private void RefreshClockCitySelectionState()
        {
            var selectedAdditionalCount = SelectedAdditionalClockCityCount;
            foreach (var city in _clockCities)
            {
                // A city stays enableable if it is fixed, already on, or the cap is not reached.
                // With 9 additional cities selected, every unselected city gets CanEnable false.
                city.CanEnable = city.IsFixed || city.Enabled || selectedAdditionalCount < 9;
                city.CurrentTimeText = FormatClockCityTime(city.WindowsTimeZoneId, city.UtcOffsetHours);
                city.FixedLabel = city.IsFixed ? Text.FixedCityBadge : string.Empty;
            }

            NotifyPropertyChanged(nameof(SelectedClockCityCount));
            NotifyPropertyChanged(nameof(SelectedAdditionalClockCityCount));
            NotifyPropertyChanged(nameof(ClockCitiesSelectionCountText));
            NotifyPropertyChanged(nameof(ClockCitiesSelectedSummaryText));
            // The preview's clock windows are built from the enabled cities, so a toggle rebuilds
            // them.
            BumpWindowLayoutStateToken();
        }

        private string FormatClockCityTime(string windowsTimeZoneId, double utcOffsetHours)
        {
            // The local time comes from the city's Windows time zone id, with the stored UTC
            // offset passed alongside, and is evaluated at the current UTC instant.
            var localTime = ClockTimeResolver.GetLocalTime(DateTime.UtcNow, windowsTimeZoneId, utcOffsetHours);
            // A fixed 24-hour "HH:mm" pattern is used; only the culture switches, ja-JP for "ja"
            // and en-US for everything else.
            return localTime.ToString(
                "HH:mm",
                string.Equals(Language, "ja", StringComparison.OrdinalIgnoreCase)
                    ? CultureInfo.GetCultureInfo("ja-JP")
                    : CultureInfo.GetCultureInfo("en-US"));
        }

        private void RefreshLicensePanelDisplayText()
        {
            // Activated and Expired have their own status texts; Trial and any other mode show the
            // trial text.
            var statusText = _licenseRuntimeMode switch
            {
                LicenseRuntimeMode.Activated => Text.LicenseStatusActivated,
                LicenseRuntimeMode.TrialExpiredLimited => Text.LicenseStatusExpired,
                _ => Text.LicenseStatusTrial,
            };

            // Only Expired mode gets a helper line, which makes LicensePanelHelperVisibility
            // Visible.
            var helperText = _licenseRuntimeMode switch
            {
                LicenseRuntimeMode.Activated => string.Empty,
                LicenseRuntimeMode.TrialExpiredLimited => Text.LicenseExpiredHelper,
                _ => string.Empty,
            };
            // Explicit names route the change events to the public properties; visibility is
            // raised unconditionally because it derives from the helper field.
            SetField(ref _licensePanelStatusText, statusText, nameof(LicensePanelStatusText));
            SetField(ref _licensePanelHelperText, helperText, nameof(LicensePanelHelperText));
            NotifyPropertyChanged(nameof(LicensePanelHelperVisibility));
        }

        private void RefreshLicenseDebugText()
        {
            // Before the first SetLicenseState there is no snapshot, so the debug text stays empty
            // and hidden.
            if (_latestLicenseSnapshot == null)
            {
                return;
            }

            SetField(
                ref _licenseDebugText,
                BuildLicenseDebugText(
                    _latestLicenseSnapshot,
                    _latestActivatedAtUtc,
                    _latestActivationResult,
                    _latestActivationError,
                    _latestLicenseSource,
                    IsJapaneseLanguage),
                nameof(LicenseDebugText));
            NotifyPropertyChanged(nameof(LicenseDebugVisibility));
        }

        /// <summary>
        /// Static: it gets every input as a parameter and reads no instance state. It builds 15
        /// "label: value" lines in either Japanese or English, with every time shown in Japan time.
        /// </summary>
        private static string BuildLicenseDebugText(
            LicenseStateSnapshot snapshot,
            DateTimeOffset? activatedAtUtc,
            string lastActivationResult,
            string lastActivationError,
            string licenseSource,
            bool isJapanese)
        {
            // Looks up the Windows time zone id "Tokyo Standard Time" and falls back to UTC when
            // it is missing or invalid, so building the text never throws on a machine without it.
            var jstZone = ResolveJstTimeZone();

            TimeZoneInfo ResolveJstTimeZone()
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById("Tokyo Standard Time");
                }
                catch (TimeZoneNotFoundException)
                {
                    return TimeZoneInfo.Utc;
                }
                catch (InvalidTimeZoneException)
                {
                    return TimeZoneInfo.Utc;
                }
            }

            string FormatJst(DateTimeOffset value)
            {
                // The value is normalized to UTC first, so the conversion does not depend on the
                // offset the caller's value carries.
                var jst = TimeZoneInfo.ConvertTime(value.ToUniversalTime(), jstZone);
                return $"{jst:yyyy-MM-dd HH:mm:ss} JST";
            }

            string FormatJstNullable(DateTimeOffset? value) => value.HasValue ? FormatJst(value.Value) : "-";

            // Non-positive input gives "-". Example: 90061 s gives 1 day (86400), remainder 3661
            // gives 1 hour, remainder 61 gives 1 minute, rendered as the day, hour and minute
            // form. Under an hour, only minutes are shown and raised to at least 1.
            string FormatRemainingDetailJapanese(long remainingSeconds)
            {
                if (remainingSeconds <= 0)
                {
                    return "-";
                }

                var total = (int)Math.Max(0L, remainingSeconds);
                var totalDays = total / 86400;
                var hourRemainder = total % 86400;
                var hours = hourRemainder / 3600;
                var minutesRemainder = hourRemainder % 3600;
                var minutes = minutesRemainder / 60;

                if (totalDays > 0)
                {
                    return $"残り{totalDays}日{hours}時間{minutes}分";
                }

                if (hours > 0)
                {
                    return $"残り{hours}時間{minutes}分";
                }

                return $"残り{Math.Max(1, minutes)}分";
            }

            // Non-positive input gives "-", and minutes are raised to at least 1. Example: 90061 s
            // gives "1d 1h 1m remaining"; 30 s gives "1m remaining".
            string FormatRemainingDetailEnglish(long remainingSeconds)
            {
                if (remainingSeconds <= 0)
                {
                    return "-";
                }

                var total = (int)Math.Max(0L, remainingSeconds);
                var totalDays = total / 86400;
                var afterDays = total % 86400;
                var hours = afterDays / 3600;
                var afterHours = afterDays % 3600;
                var minutes = Math.Max(1, afterHours / 60);

                if (totalDays > 0)
                {
                    return $"{totalDays}d {hours}h {minutes}m remaining";
                }

                if (hours > 0)
                {
                    return $"{hours}h {minutes}m remaining";
                }

                return $"{minutes}m remaining";
            }

            // Known reason codes map to fixed phrases; an unknown non-blank code is shown as it is
            // and a blank one as "-". The English table below mirrors this one.
            string ResolveReasonTextJapanese(string reasonCode) => reasonCode switch
            {
                "trial_active" => "試用中です",
                "trial_expired" => "通常の期限切れ",
                "clock_rollback_detected" => "時刻戻し検出による期限切れ",
                "activated" => "認証済み",
                _ => string.IsNullOrWhiteSpace(reasonCode) ? "-" : reasonCode,
            };

            string ResolveReasonTextEnglish(string reasonCode) => reasonCode switch
            {
                "trial_active" => "Trial in progress",
                "trial_expired" => "Expired normally",
                "clock_rollback_detected" => "Expired by clock rollback",
                "activated" => "Activated",
                _ => string.IsNullOrWhiteSpace(reasonCode) ? "-" : reasonCode,
            };

            // Both network codes share one label; "-" (what DashIfEmpty produces for a blank
            // result) passes through, and unknown codes are shown raw.
            string ResolveResultTextJapanese(string resultCode) => resultCode switch
            {
                "activated" => "成功",
                "invalid_format" => "形式エラー",
                "license_not_found" => "キー未検出",
                "network_error" => "通信エラー",
                "network_timeout" => "通信エラー",
                "unexpected_response" => "応答内容不一致",
                "unexpected_exception" => "サーバーエラー",
                "-" => "-",
                _ => string.IsNullOrWhiteSpace(resultCode) ? "-" : resultCode,
            };

            string ResolveResultTextEnglish(string resultCode) => resultCode switch
            {
                "activated" => "Success",
                "invalid_format" => "Invalid format",
                "license_not_found" => "Key not found",
                "network_error" => "Network error",
                "network_timeout" => "Network error",
                "unexpected_response" => "Response mismatch",
                "unexpected_exception" => "Server error",
                "-" => "-",
                _ => string.IsNullOrWhiteSpace(resultCode) ? "-" : resultCode,
            };

            // Local helper for the yes/no fields, localized by the flag passed in rather than by
            // the outer isJapanese.
            string YesNo(bool value, bool japanese) =>
                japanese ? (value ? "はい" : "いいえ") : (value ? "Yes" : "No");

            var isActivated = snapshot.IsActivated;
            var statusLabelJapanese = snapshot.Mode switch
            {
                LicenseRuntimeMode.Activated => "認証済み",
                LicenseRuntimeMode.TrialExpiredLimited => "試用期限切れ",
                _ => "試用中です",
            };
            var statusLabelEnglish = snapshot.Mode switch
            {
                LicenseRuntimeMode.Activated => "Activated",
                LicenseRuntimeMode.TrialExpiredLimited => "Trial expired",
                _ => "Trial in progress",
            };
            var statusLabel = isJapanese ? statusLabelJapanese : statusLabelEnglish;

            // Remaining time is reported only in Trial mode; Activated and Expired show "-".
            var remainingDetail = snapshot.Mode == LicenseRuntimeMode.TrialActive
                ? (isJapanese ? FormatRemainingDetailJapanese(snapshot.RemainingSeconds) : FormatRemainingDetailEnglish(snapshot.RemainingSeconds))
                : "-";

            var reasonLabel = isJapanese
                ? ResolveReasonTextJapanese(snapshot.ReasonCode)
                : ResolveReasonTextEnglish(snapshot.ReasonCode);

            // When activated, the trial dates are hidden as "-" and the remaining seconds are
            // reported as "0". Otherwise negative remaining seconds are floored to 0.
            var trialStartText = isActivated ? "-" : FormatJst(snapshot.TrialStartUtc);
            var trialEndText = isActivated ? "-" : FormatJst(snapshot.TrialEndUtc);
            var remainingSecondsText = isActivated ? "0" : Math.Max(0L, snapshot.RemainingSeconds).ToString();
            var activationStatusLabel = isJapanese
                ? (isActivated ? "認証済み" : "未認証")
                : (isActivated ? "Activated" : "Not activated");
            // The activation time is shown only when activated, and "-" if the settings held none.
            var activatedAtText = isActivated ? FormatJstNullable(activatedAtUtc) : "-";

            // Only the snapshot's masked key is printed; the raw key copied in SetLicenseState
            // does not go into this text.
            var savedKeyMasked = DashIfEmpty(snapshot.MaskedLicenseKey);
            var lastActivationResultLabel = isJapanese
                ? ResolveResultTextJapanese(DashIfEmpty(lastActivationResult))
                : ResolveResultTextEnglish(DashIfEmpty(lastActivationResult));

            var lastActivationErrorLabel = DashIfEmpty(lastActivationError);
            // The source string is normalized so that several spellings of one provider collapse
            // into a single label.
            var licenseSourceLabel = FormatLicenseSource(licenseSource);
            // The last-seen time is printed in both languages, or "-" when the snapshot has none.
            var lastSeenText = FormatJstNullable(snapshot.LastSeenUtc);

            var builder = new StringBuilder();
            if (isJapanese)
            {
                builder.AppendLine($"状態: {statusLabel}");
                builder.AppendLine($"詳細: {remainingDetail}");
                builder.AppendLine($"判定理由: {reasonLabel}");
                builder.AppendLine($"時刻改ざん検出: {YesNo(snapshot.IsClockRollbackDetected, true)}");
                builder.AppendLine($"試用開始(JST): {trialStartText}");
                builder.AppendLine($"試用終了(JST): {trialEndText}");
                builder.AppendLine($"最終確認(JST): {lastSeenText}");
                builder.AppendLine($"残り秒数: {remainingSecondsText}");
                builder.AppendLine($"ライセンスキー入力済み: {YesNo(snapshot.HasStoredLicenseKey, true)}");
                builder.AppendLine($"認証状態: {activationStatusLabel}");
                builder.AppendLine($"認証日時(JST): {activatedAtText}");
                builder.AppendLine($"保存済みライセンスキー (masked): {savedKeyMasked}");
                builder.AppendLine($"最終認証結果: {lastActivationResultLabel}");
                builder.AppendLine($"最終認証エラー: {lastActivationErrorLabel}");
                builder.AppendLine($"ライセンス情報ソース: {licenseSourceLabel}");
            }
            else
            {
                builder.AppendLine($"Status: {statusLabel}");
                builder.AppendLine($"Detail: {remainingDetail}");
                builder.AppendLine($"Reason: {reasonLabel}");
                builder.AppendLine($"Clock rollback detected: {YesNo(snapshot.IsClockRollbackDetected, false)}");
                builder.AppendLine($"Trial start (JST): {trialStartText}");
                builder.AppendLine($"Trial end (JST): {trialEndText}");
                builder.AppendLine($"Last checked (JST): {lastSeenText}");
                builder.AppendLine($"Remaining seconds: {remainingSecondsText}");
                builder.AppendLine($"License key entered: {YesNo(snapshot.HasStoredLicenseKey, false)}");
                builder.AppendLine($"Activation status: {activationStatusLabel}");
                builder.AppendLine($"Activated at (JST): {activatedAtText}");
                builder.AppendLine($"Saved license key (masked): {savedKeyMasked}");
                builder.AppendLine($"Last activation result: {lastActivationResultLabel}");
                builder.AppendLine($"Last activation error: {lastActivationErrorLabel}");
                builder.AppendLine($"License source: {licenseSourceLabel}");
            }

            // TrimEnd drops the newline left by the final AppendLine, so the text ends on its last
            // line.
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Blank and whitespace-only values both become "-"; anything else is returned unchanged
        /// and untrimmed.
        /// </summary>
        internal static string DashIfEmpty(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        /// <summary>
        /// Blank gives "-". Otherwise the value is trimmed, and any value containing the provider
        /// name in Latin or katakana script, in any case for the Latin form, is reported under one
        /// fixed label; all other values come back trimmed.
        /// </summary>
        internal static string FormatLicenseSource(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "-";
            }

            var normalized = value.Trim();
            if (string.Equals(normalized, "cloudflare_worker", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "cloudflare", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("cloudflare", StringComparison.OrdinalIgnoreCase) ||
                normalized.Contains("クラウドフレア", StringComparison.Ordinal))
            {
                return "Cloudflare";
            }

            return normalized;
        }

        /// <summary>
        /// Returns true only when the value actually changed, so setters can skip follow-up work on
        /// no-ops. CallerMemberName fills in the name for property setters; calls from methods must
        /// pass the property name explicitly.
        /// </summary>
        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            NotifyPropertyChanged(propertyName);
            return true;
        }

        private void NotifyPropertyChanged(string? propertyName)
        {
            // Raised on the calling thread with whatever name was given, a null name included.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// The counter rendered as invariant text. Bindings watch it and re-query
        /// GetWindowLayoutPreviewItems whenever it changes.
        /// </summary>
        public string WindowLayoutStateToken => _windowLayoutStateVersion.ToString(CultureInfo.InvariantCulture);
        public WindowPlacementTarget ActiveWindowPlacementTarget => _activeWindowPlacementTarget;
        public WindowAnchorPosition ClockWindowAnchor => _clockWindowAnchor;
        public WindowAnchorPosition ClockBarWindowAnchor => _clockBarWindowAnchor;
        public WindowAnchorPosition RiskWindowAnchor => _riskWindowAnchor;
        public WindowAnchorPosition FxWindowAnchor => _fxWindowAnchor;

        public string FxWindowPlacementButtonText => GetWindowPlacementDisplayName(WindowPlacementTarget.Fx);
        public string ClockBarWindowPlacementButtonText => GetWindowPlacementDisplayName(WindowPlacementTarget.ClockBar);
        public string ClockWindowPlacementButtonText => GetWindowPlacementDisplayName(WindowPlacementTarget.Clock);
        public string RiskWindowPlacementButtonText => GetWindowPlacementDisplayName(WindowPlacementTarget.Risk);
        /// <summary>
        /// Prefix and target name both follow the language; RaiseWindowLayoutSelectionChanged
        /// announces it when the active target moves.
        /// </summary>
        public string CurrentWindowPlacementStatusText =>
            (IsJapaneseLanguage ? "現在編集中: " : "Now editing: ")
            + GetWindowPlacementDisplayName(_activeWindowPlacementTarget);

        /// <summary>
        /// The placement texts use only the label and the language; every window reads as placed
        /// whatever its anchor.
        /// </summary>
        public string FxWindowPlacementText => FormatPlacementText(IsJapaneseLanguage ? "為替" : "FX", _fxWindowAnchor);
        public string ClockBarWindowPlacementText => FormatPlacementText(IsJapaneseLanguage ? "都市バー時計" : "City bar clock", _clockBarWindowAnchor);
        public string ClockWindowPlacementText => FormatPlacementText(IsJapaneseLanguage ? "都市まとめ時計" : "Summary clock", _clockWindowAnchor);
        public string RiskWindowPlacementText => FormatPlacementText(IsJapaneseLanguage ? "海外安全情報" : "Safety Info", _riskWindowAnchor);
        /// <summary>
        /// These buttons follow the license gate only; whether the window is currently shown does
        /// not disable them.
        /// </summary>
        public bool IsFxWindowPlacementEnabled => IsFullMode;
        public bool IsClockBarWindowPlacementEnabled => IsFullMode;
        public bool IsClockWindowPlacementEnabled => IsFullMode;
        public bool IsFxWindowPlacementSelected => _activeWindowPlacementTarget == WindowPlacementTarget.Fx;
        public bool IsClockBarWindowPlacementSelected => _activeWindowPlacementTarget == WindowPlacementTarget.ClockBar;
        public bool IsClockWindowPlacementSelected => _activeWindowPlacementTarget == WindowPlacementTarget.Clock;
        public bool IsRiskWindowPlacementSelected => _activeWindowPlacementTarget == WindowPlacementTarget.Risk;

        /// <summary>
        /// Each anchor comes from the new-style field or, failing that, from the stored window
        /// position, with a default as the last fallback. The bar anchor is re-pinned to X 0.5. The
        /// active placement target is left unchanged.
        /// </summary>
        public void LoadWindowLayout(AppSettings settings)
        {
            _clockWindowAnchor = AppSettings.ResolveAnchorWithLegacyFallback(settings.ClockWindowAnchor, settings.ClockWindowPosition, AppSettings.CreateDefaultClockWindowAnchor());
            _clockBarWindowAnchor = NormalizeClockBarAnchor(AppSettings.ResolveAnchorWithLegacyFallback(settings.ClockBarWindowAnchor, settings.ClockBarWindowPosition, AppSettings.CreateDefaultClockBarWindowAnchor()));
            _riskWindowAnchor = AppSettings.ResolveAnchorWithLegacyFallback(settings.RiskWindowAnchor, settings.RiskWindowPosition, AppSettings.CreateDefaultRiskWindowAnchor());
            _fxWindowAnchor = AppSettings.ResolveAnchorWithLegacyFallback(settings.FxWindowAnchor, settings.FxWindowPosition, AppSettings.CreateDefaultFxWindowAnchor());
            // Raises the anchor and placement text properties and bumps the layout token so the
            // preview is rebuilt.
            NotifyWindowLayoutChanged();
        }

        /// <summary>
        /// Writes new anchor values holding only the two center coordinates for each window. The
        /// bar anchor is normalized again, so the saved bar always has X 0.5 and Y within 0..1.
        /// </summary>
        public void ApplyWindowLayout(AppSettings settings)
        {
            settings.ClockWindowAnchor = new WindowAnchorPosition
            {
                CenterX = _clockWindowAnchor.CenterX,
                CenterY = _clockWindowAnchor.CenterY,
            };
            var normalizedClockBarAnchor = NormalizeClockBarAnchor(_clockBarWindowAnchor);
            settings.ClockBarWindowAnchor = new WindowAnchorPosition
            {
                CenterX = normalizedClockBarAnchor.CenterX,
                CenterY = normalizedClockBarAnchor.CenterY,
            };
            settings.RiskWindowAnchor = new WindowAnchorPosition
            {
                CenterX = _riskWindowAnchor.CenterX,
                CenterY = _riskWindowAnchor.CenterY,
            };
            settings.FxWindowAnchor = new WindowAnchorPosition
            {
                CenterX = _fxWindowAnchor.CenterX,
                CenterY = _fxWindowAnchor.CenterY,
            };
        }

        /// <summary>
        /// In limited mode the selection stays where it was. A target whose window is hidden can
        /// still be selected; the preview then draws it as an active ghost.
        /// </summary>
        public void SelectFxWindowPlacementTarget()
        {
            if (!IsFullMode)
            {
                return;
            }

            _activeWindowPlacementTarget = WindowPlacementTarget.Fx;
            RaiseWindowLayoutSelectionChanged();
        }

        public void SelectClockWindowPlacementTarget()
        {
            if (!IsFullMode)
            {
                return;
            }

            _activeWindowPlacementTarget = WindowPlacementTarget.Clock;
            RaiseWindowLayoutSelectionChanged();
        }

        public void SelectClockBarWindowPlacementTarget()
        {
            if (!IsFullMode)
            {
                return;
            }

            _activeWindowPlacementTarget = WindowPlacementTarget.ClockBar;
            RaiseWindowLayoutSelectionChanged();
        }

        public void SelectRiskWindowPlacementTarget()
        {
            if (!IsFullMode)
            {
                return;
            }

            _activeWindowPlacementTarget = WindowPlacementTarget.Risk;
            RaiseWindowLayoutSelectionChanged();
        }


        public bool TryMoveActiveWindowPlacementTarget(double normalizedPreviewCenterX, double normalizedPreviewCenterY)
        {
            // Moves whichever window the placement buttons last selected; returns the result of
            // the general move.
            return TryMoveWindowPlacementTarget(_activeWindowPlacementTarget, normalizedPreviewCenterX, normalizedPreviewCenterY);
        }

        public bool TryMoveWindowPlacementTarget(WindowPlacementTarget target, double normalizedPreviewCenterX, double normalizedPreviewCenterY)
        {
            // Limited mode refuses every move and returns false; in full mode the method always
            // returns true.
            if (!IsFullMode)
            {
                return false;
            }

            // Drop positions outside the preview are clamped onto its edge, so the stored anchors
            // never leave 0..1.
            var normalizedPreviewAnchor = new WindowAnchorPosition
            {
                CenterX = Math.Clamp(normalizedPreviewCenterX, 0d, 1d),
                CenterY = Math.Clamp(normalizedPreviewCenterY, 0d, 1d),
            };

            // Preview overlay uses the actual wallpaper work area.  The resolver
            // uses top/bottom as fixed obstacle safety lines and left/right as
            // ordinary free-floating constraints.  Keep the preview aligned with
            // that core instead of shrinking free-floating windows a second time.
            var desiredOuterAnchor = target == WindowPlacementTarget.ClockBar
                ? ConvertPreviewWorkAnchorToOuter(normalizedPreviewAnchor)
                : normalizedPreviewAnchor;

            // Preview-side D&D must also follow the core rule:
            // Clock/FX/Risk are free-floating windows and must push each other
            // away, while the top city clock bar is a fixed obstacle.
            if (target != WindowPlacementTarget.ClockBar)
            {
                // The resolver turns the center of its final placement rectangle back into an
                // anchor, so the stored anchor can differ from the drop point when the window
                // would have overlapped the bar or another window.
                desiredOuterAnchor = ResolveMovedWindowAnchorAvoidingOtherWindows(target, desiredOuterAnchor);
            }

            // Only the dragged window's anchor changes; the others keep their anchors and served
            // only as obstacles above.
            switch (target)
            {
                case WindowPlacementTarget.Fx:
                    _fxWindowAnchor = desiredOuterAnchor;
                    break;
                case WindowPlacementTarget.Clock:
                    _clockWindowAnchor = desiredOuterAnchor;
                    break;
                case WindowPlacementTarget.ClockBar:
                    _clockBarWindowAnchor = NormalizeClockBarAnchor(desiredOuterAnchor);
                    break;
                case WindowPlacementTarget.Risk:
                    _riskWindowAnchor = desiredOuterAnchor;
                    break;
            }

            // Announces all anchors and placement texts and bumps the token, so the next preview
            // query rebuilds from the new anchor.
            NotifyWindowLayoutChanged();
            return true;
        }

        /// <summary>
        /// Sizes are floored at 1 and the ratios clamped; work width and height are held at 0.01 or
        /// more so later divisions by them stay finite.
        /// </summary>
        public void SetWindowLayoutPreviewViewport(
            double width,
            double height,
            int outerWidth,
            int outerHeight,
            double workLeftRatio,
            double workTopRatio,
            double workWidthRatio,
            double workHeightRatio)
        {
            var nextViewportWidth = Math.Max(1d, width);
            var nextViewportHeight = Math.Max(1d, height);
            var nextOuterWidth = Math.Max(1, outerWidth);
            var nextOuterHeight = Math.Max(1, outerHeight);
            var nextWorkLeftRatio = Math.Clamp(workLeftRatio, 0d, 1d);
            var nextWorkTopRatio = Math.Clamp(workTopRatio, 0d, 1d);
            var nextWorkWidthRatio = Math.Clamp(workWidthRatio, 0.01d, 1d);
            var nextWorkHeightRatio = Math.Clamp(workHeightRatio, 0.01d, 1d);

            // Tolerances of 0.01 view units and 0.0001 in ratio let repeated layout passes with
            // tiny jitter go by without rebuilding the preview.
            var changed =
                Math.Abs(_previewViewportWidth - nextViewportWidth) > 0.01d ||
                Math.Abs(_previewViewportHeight - nextViewportHeight) > 0.01d ||
                _previewOuterWidth != nextOuterWidth ||
                _previewOuterHeight != nextOuterHeight ||
                Math.Abs(_previewWorkLeftRatio - nextWorkLeftRatio) > 0.0001d ||
                Math.Abs(_previewWorkTopRatio - nextWorkTopRatio) > 0.0001d ||
                Math.Abs(_previewWorkWidthRatio - nextWorkWidthRatio) > 0.0001d ||
                Math.Abs(_previewWorkHeightRatio - nextWorkHeightRatio) > 0.0001d;

            // The new values are stored even when nothing counted as changed; only the token bump
            // depends on the comparison.
            _previewViewportWidth = nextViewportWidth;
            _previewViewportHeight = nextViewportHeight;
            _previewOuterWidth = nextOuterWidth;
            _previewOuterHeight = nextOuterHeight;
            _previewWorkLeftRatio = nextWorkLeftRatio;
            _previewWorkTopRatio = nextWorkTopRatio;
            _previewWorkWidthRatio = nextWorkWidthRatio;
            _previewWorkHeightRatio = nextWorkHeightRatio;

            if (changed)
            {
                BumpWindowLayoutStateToken();
            }
        }

        public IReadOnlyList<WindowLayoutPreviewItem> GetWindowLayoutPreviewItems()
        {
            // While no layout-affecting change has bumped the version, the same list instance is
            // returned without asking the resolver again.
            if (_windowLayoutPreviewItemsCacheValid && _windowLayoutPreviewItemsCacheStateVersion == _windowLayoutStateVersion)
            {
                return _windowLayoutPreviewItemsCache;
            }

            var utcNow = DateTime.UtcNow;
            // The baseline layout contains only the windows the current settings would really
            // show, so the ghost of a hidden active target does not push the real windows around.
            var visibleState = ResolvePreviewWindowVisibility(includeActivePlacementGhost: false);
            var baselineLayout = BuildOverlayLayout(utcNow, visibleState);

            var items = new List<WindowLayoutPreviewItem>();
            OverlayWindowLayoutResult? layoutWithGhosts = null;

            // Items are produced in a fixed order: FX, clock bar, summary clock, risk.
            foreach (var target in new[] { WindowPlacementTarget.Fx, WindowPlacementTarget.ClockBar, WindowPlacementTarget.Clock, WindowPlacementTarget.Risk })
            {
                var isVisible = IsWindowVisibleInPreview(visibleState, target);
                var isActive = _activeWindowPlacementTarget == target;
                // A window that is neither shown nor being edited gets no item.
                if (!isVisible && !isActive)
                {
                    continue;
                }

                // A hidden but active target is taken from a second layout that includes it as a
                // ghost; that layout is built at most once per call and only when needed.
                var layoutForTarget = isVisible
                    ? baselineLayout
                    : (layoutWithGhosts ??= BuildOverlayLayout(utcNow, ResolvePreviewWindowVisibility(includeActivePlacementGhost: true)));
                var rect = GetResolvedRect(layoutForTarget, target);
                // An empty rectangle means the resolver placed nothing for this target, so no item
                // is drawn for it.
                if (rect.IsEmpty)
                {
                    continue;
                }

                // Only the bar item carries the resolver's clock entries, so the view can draw the
                // city labels inside the bar.
                var clockEntries = target == WindowPlacementTarget.ClockBar
                    ? layoutForTarget.ClockEntries
                    : null;
                items.Add(ProjectPreviewItem(target, rect, GetPreviewLabel(target), isVisible || isActive, isActive, clockEntries));
            }

            // Cached together with the version it was built for; callers share this instance until
            // the next bump.
            _windowLayoutPreviewItemsCache = items;
            _windowLayoutPreviewItemsCacheStateVersion = _windowLayoutStateVersion;
            _windowLayoutPreviewItemsCacheValid = true;
            return _windowLayoutPreviewItemsCache;
        }

        /// <summary>
        /// Placement labels are hard-coded per language, so they are announced again here and the
        /// preview is rebuilt with the new preview labels.
        /// </summary>
        public void RaiseWindowLayoutLocalizationChanged()
        {
            NotifyPropertyChanged(nameof(FxWindowPlacementButtonText));
            NotifyPropertyChanged(nameof(ClockBarWindowPlacementButtonText));
            NotifyPropertyChanged(nameof(ClockWindowPlacementButtonText));
            NotifyPropertyChanged(nameof(RiskWindowPlacementButtonText));
            NotifyPropertyChanged(nameof(CurrentWindowPlacementStatusText));
            NotifyPropertyChanged(nameof(FxWindowPlacementText));
            NotifyPropertyChanged(nameof(ClockBarWindowPlacementText));
            NotifyPropertyChanged(nameof(ClockWindowPlacementText));
            NotifyPropertyChanged(nameof(RiskWindowPlacementText));
            BumpWindowLayoutStateToken();
        }

        /// <summary>
        /// Called after the active target changes. The selection flags flip, and the preview is
        /// rebuilt because the active item and any ghost change.
        /// </summary>
        public void RaiseWindowLayoutSelectionChanged()
        {
            NotifyPropertyChanged(nameof(FxWindowPlacementButtonText));
            NotifyPropertyChanged(nameof(ClockBarWindowPlacementButtonText));
            NotifyPropertyChanged(nameof(ClockWindowPlacementButtonText));
            NotifyPropertyChanged(nameof(RiskWindowPlacementButtonText));
            NotifyPropertyChanged(nameof(CurrentWindowPlacementStatusText));
            NotifyPropertyChanged(nameof(IsFxWindowPlacementSelected));
            NotifyPropertyChanged(nameof(IsClockBarWindowPlacementSelected));
            NotifyPropertyChanged(nameof(IsClockWindowPlacementSelected));
            NotifyPropertyChanged(nameof(IsRiskWindowPlacementSelected));
            BumpWindowLayoutStateToken();
        }

        /// <summary>
        /// The three availability raisers re-announce a window's button, texts and enable flag,
        /// then bump the token so the preview reflects the new visibility.
        /// </summary>
        public void RaiseRiskWindowAvailabilityChanged()
        {
            NotifyPropertyChanged(nameof(IsRiskWindowPlacementEnabled));
            NotifyPropertyChanged(nameof(RiskWindowPlacementButtonText));
            NotifyPropertyChanged(nameof(RiskWindowPlacementText));
            BumpWindowLayoutStateToken();
        }

        public void RaiseFxWindowAvailabilityChanged()
        {
            NotifyPropertyChanged(nameof(IsFxWindowPlacementEnabled));
            NotifyPropertyChanged(nameof(FxWindowPlacementButtonText));
            NotifyPropertyChanged(nameof(FxWindowPlacementText));
            BumpWindowLayoutStateToken();
        }

        public void RaiseClockWindowAvailabilityChanged()
        {
            NotifyPropertyChanged(nameof(IsClockBarWindowPlacementEnabled));
            NotifyPropertyChanged(nameof(IsClockWindowPlacementEnabled));
            NotifyPropertyChanged(nameof(ClockBarWindowPlacementButtonText));
            NotifyPropertyChanged(nameof(ClockWindowPlacementButtonText));
            NotifyPropertyChanged(nameof(ClockBarWindowPlacementText));
            NotifyPropertyChanged(nameof(ClockWindowPlacementText));
            BumpWindowLayoutStateToken();
        }

        /// <summary>
        /// Anchors changed wholesale (load or drag): every anchor and placement text is
        /// re-announced and the token bumped.
        /// </summary>
        public void NotifyWindowLayoutChanged()
        {
            NotifyPropertyChanged(nameof(ClockWindowAnchor));
            NotifyPropertyChanged(nameof(ClockBarWindowAnchor));
            NotifyPropertyChanged(nameof(RiskWindowAnchor));
            NotifyPropertyChanged(nameof(FxWindowAnchor));
            NotifyPropertyChanged(nameof(FxWindowPlacementText));
            NotifyPropertyChanged(nameof(ClockBarWindowPlacementText));
            NotifyPropertyChanged(nameof(ClockWindowPlacementText));
            NotifyPropertyChanged(nameof(RiskWindowPlacementText));
            BumpWindowLayoutStateToken();
        }

        /// <summary>
        /// Button captions and the status line use these names; an unknown target falls back to a
        /// generic window label.
        /// </summary>
        private string GetWindowPlacementDisplayName(WindowPlacementTarget target)
        {
            if (IsJapaneseLanguage)
            {
                return target switch
                {
                    WindowPlacementTarget.Fx => "為替",
                    WindowPlacementTarget.ClockBar => "都市バー時計",
                    WindowPlacementTarget.Clock => "都市まとめ時計",
                    WindowPlacementTarget.Risk => "海外安全情報",
                    _ => "ウィンドウ",
                };
            }

            return target switch
            {
                WindowPlacementTarget.Fx => "FX",
                WindowPlacementTarget.ClockBar => "City bar clock",
                WindowPlacementTarget.Clock => "Summary clock",
                WindowPlacementTarget.Risk => "Overseas Safety Info",
                _ => "Window",
            };
        }

        /// <summary>
        /// Returns the label followed by a fixed placed-suffix in the current language.
        /// </summary>
        private string FormatPlacementText(string label, WindowAnchorPosition anchor)
        {
            return IsJapaneseLanguage
                ? label + ": 配置済み"
                : label + ": placed";
        }

        /// <summary>
        /// The bar always sits at the horizontal center and only Y is kept. Example: (0.2, 1.3)
        /// becomes (0.5, 1.0).
        /// </summary>
        private static WindowAnchorPosition NormalizeClockBarAnchor(WindowAnchorPosition anchor)
        {
            return new WindowAnchorPosition
            {
                CenterX = 0.5,
                CenterY = Math.Clamp(anchor.CenterY, 0d, 1d),
            };
        }

        private WindowAnchorPosition ResolveMovedWindowAnchorAvoidingOtherWindows(WindowPlacementTarget target, WindowAnchorPosition desiredAnchor)
        {
            // The city clock bar is the preview/core fixed obstacle.  Its
            // normalizer pins X to the work-area center, so the vertical
            // direction is the only meaningful movement axis.
            if (target == WindowPlacementTarget.ClockBar)
            {
                return NormalizeClockBarAnchor(desiredAnchor);
            }

            // The ghost of the active target is included so that a hidden window being dragged
            // still gets a rectangle to size from.
            var visibleState = ResolvePreviewWindowVisibility(includeActivePlacementGhost: true);
            var currentLayout = BuildOverlayLayout(DateTime.UtcNow, visibleState);
            // The preferred rectangle, where the resolver wanted the window before moving it,
            // provides the size. If it is empty the resolved rectangle is used; if both are empty
            // the drop anchor is returned untouched.
            var movingRect = GetPreferredRect(currentLayout, target);
            if (movingRect.IsEmpty)
            {
                movingRect = GetResolvedRect(currentLayout, target);
                if (movingRect.IsEmpty)
                {
                    return desiredAnchor;
                }
            }

            // Raw margins come from the work-area ratios; the resolver then derives the
            // floating-window margins that the anchor is interpreted in.
            var safeMargins = GetPreviewSafeMargins();
            var placementSafeMargins = OverlayWindowLayoutResolver.ResolveFloatingSafeMargins(safeMargins);
            var outerSize = new DrawingSize(_previewOuterWidth, _previewOuterHeight);
            // The anchor becomes a pixel center inside the margins, and a rectangle of the moving
            // window's size is centered on it.
            var desiredOuterPoint = ResolveOuterPointFromWorkAnchor(desiredAnchor, outerSize, placementSafeMargins);
            var desiredPlacementRect = new DrawingRectangle(
                (int)Math.Round(desiredOuterPoint.X - (movingRect.Width / 2d)),
                (int)Math.Round(desiredOuterPoint.Y - (movingRect.Height / 2d)),
                movingRect.Width,
                movingRect.Height);

            // The bar's avoidance rectangle is a fixed obstacle; the other floating windows, at
            // their current resolved places, are obstacles the moving window is pushed off.
            var fixedObstacles = BuildPlacementFixedObstacles(currentLayout);
            var windowObstacles = BuildPlacementWindowObstacles(currentLayout, target);
            // The resolver gets the same margins and the UI scale used for the full layout, so the
            // preview drag follows the same rules as the real overlay.
            var placementRect = OverlayWindowLayoutResolver.ResolveManualFloatingPlacement(
                outerSize,
                desiredPlacementRect,
                fixedObstacles,
                windowObstacles,
                placementSafeMargins.Top,
                placementSafeMargins.Bottom,
                placementSafeMargins.Left,
                placementSafeMargins.Right,
                ResolvePreviewLayoutUiScale(outerSize.Width, outerSize.Height));

            // Converted back with the same four margins used for the forward conversion, so an
            // unobstructed drop returns close to the anchor it came from.
            return OverlayWindowLayoutResolver.ConvertFloatingPlacementRectCenterToAnchor(
                placementRect,
                outerSize,
                placementSafeMargins.Top,
                placementSafeMargins.Bottom,
                placementSafeMargins.Left,
                placementSafeMargins.Right);
        }

        private static List<DrawingRectangle> BuildPlacementFixedObstacles(OverlayWindowLayoutResult layout)
        {
            var obstacles = new List<DrawingRectangle>();
            // Only the clock bar is treated as fixed; its avoidance rectangle is built from the
            // bar's resolved rectangle and skipped when empty.
            AddPlacementObstacle(obstacles, OverlayWindowLayoutResolver.BuildClockBarAvoidanceRect(layout.ResolvedClockBarRect));
            return obstacles;
        }

        /// <summary>
        /// The moving window's own rectangle is left out, so it does not collide with the place it
        /// is leaving.
        /// </summary>
        private List<DrawingRectangle> BuildPlacementWindowObstacles(OverlayWindowLayoutResult layout, WindowPlacementTarget movingTarget)
        {
            var obstacles = new List<DrawingRectangle>();

            if (movingTarget != WindowPlacementTarget.Clock)
            {
                AddPlacementObstacle(obstacles, layout.ResolvedClockRect);
            }

            if (movingTarget != WindowPlacementTarget.Risk)
            {
                AddPlacementObstacle(obstacles, layout.ResolvedRiskRect);
            }

            if (movingTarget != WindowPlacementTarget.Fx)
            {
                AddPlacementObstacle(obstacles, layout.ResolvedFxRect);
            }

            return obstacles;
        }

        private static void AddPlacementObstacle(List<DrawingRectangle> obstacles, DrawingRectangle rect)
        {
            // Hidden windows resolve to empty rectangles, and skipping them keeps invisible
            // windows from blocking a drop.
            if (!rect.IsEmpty)
            {
                obstacles.Add(rect);
            }
        }

        /// <summary>
        /// Negative margins count as 0, and the inner area is at least 1 unit each way. Example: a
        /// 3840x2160 canvas with margins left 0, top 100, right 0, bottom 60 gives 3840x2000, and
        /// anchor (0.5, 0.5) maps to (1920, 1100).
        /// </summary>
        private static Point ResolveOuterPointFromWorkAnchor(WindowAnchorPosition anchor, DrawingSize canvasSize, OverlaySafeMargins safeMargins)
        {
            var left = Math.Max(0, safeMargins.Left);
            var top = Math.Max(0, safeMargins.Top);
            var right = Math.Max(0, safeMargins.Right);
            var bottom = Math.Max(0, safeMargins.Bottom);
            var width = Math.Max(1d, canvasSize.Width - left - right);
            var height = Math.Max(1d, canvasSize.Height - top - bottom);

            return new Point(
                left + (Math.Clamp(anchor.CenterX, 0d, 1d) * width),
                top + (Math.Clamp(anchor.CenterY, 0d, 1d) * height));
        }

        private OverlaySafeMargins GetPreviewSafeMargins()
        {
            // Turns the stored work-area ratios and the outer pixel size into margins around the
            // work area.
            return OverlaySafeMargins.FromWorkAreaRatios(
                _previewOuterWidth,
                _previewOuterHeight,
                _previewWorkLeftRatio,
                _previewWorkTopRatio,
                _previewWorkWidthRatio,
                _previewWorkHeightRatio);
        }

        private void BumpWindowLayoutStateToken()
        {
            // Every bump invalidates the preview cache; the token announcement tells the view to
            // fetch the items again.
            _windowLayoutStateVersion++;
            NotifyPropertyChanged(nameof(WindowLayoutStateToken));
        }

        private (bool Clock, bool ClockBar, bool Risk, bool Fx) ResolvePreviewWindowVisibility(bool includeActivePlacementGhost)
        {
            // Limited mode hides every window, ghosts included, so the preview comes out empty.
            if (!IsFullMode)
            {
                return (false, false, false, false);
            }

            // The summary clock follows "summary" mode and the bar follows "city" mode, so at most
            // one of them is shown unless the active target adds a ghost.
            var clockVisible = string.Equals(ClockDisplayMode, "summary", StringComparison.OrdinalIgnoreCase)
                || (includeActivePlacementGhost && _activeWindowPlacementTarget == WindowPlacementTarget.Clock);
            var clockBarVisible = string.Equals(ClockDisplayMode, "city", StringComparison.OrdinalIgnoreCase)
                || (includeActivePlacementGhost && _activeWindowPlacementTarget == WindowPlacementTarget.ClockBar);
            // The risk window shows only in the two window-bearing modes; "paint_only" and "none"
            // show it only as an active ghost.
            var riskVisible = string.Equals(RiskDisplayMode, "window_only", StringComparison.OrdinalIgnoreCase)
                || string.Equals(RiskDisplayMode, "paint_and_window", StringComparison.OrdinalIgnoreCase)
                || (includeActivePlacementGhost && _activeWindowPlacementTarget == WindowPlacementTarget.Risk);
            var fxVisible = ShowFxWindow || (includeActivePlacementGhost && _activeWindowPlacementTarget == WindowPlacementTarget.Fx);

            return (clockVisible, clockBarVisible, riskVisible, fxVisible);
        }

        /// <summary>
        /// Picks one flag out of the visibility tuple; an unknown target counts as hidden.
        /// </summary>
        private bool IsWindowVisibleInPreview((bool Clock, bool ClockBar, bool Risk, bool Fx) visibleState, WindowPlacementTarget target)
        {
            return target switch
            {
                WindowPlacementTarget.Fx => visibleState.Fx,
                WindowPlacementTarget.ClockBar => visibleState.ClockBar,
                WindowPlacementTarget.Clock => visibleState.Clock,
                WindowPlacementTarget.Risk => visibleState.Risk,
                _ => false,
            };
        }

        /// <summary>
        /// Shorter labels than the placement buttons, drawn inside the preview rectangles.
        /// </summary>
        private string GetPreviewLabel(WindowPlacementTarget target)
        {
            return target switch
            {
                WindowPlacementTarget.Fx => IsJapaneseLanguage ? "為替" : "FX",
                WindowPlacementTarget.ClockBar => IsJapaneseLanguage ? "都市バー" : "City bar",
                WindowPlacementTarget.Clock => IsJapaneseLanguage ? "時計" : "Clock",
                WindowPlacementTarget.Risk => IsJapaneseLanguage ? "海外安全情報" : "Safety Info",
                _ => IsJapaneseLanguage ? "ウィンドウ" : "Window",
            };
        }

        /// <summary>
        /// Where the resolver finally put each window after avoiding obstacles; unknown targets
        /// give an empty rectangle.
        /// </summary>
        private static DrawingRectangle GetResolvedRect(OverlayWindowLayoutResult layout, WindowPlacementTarget target)
        {
            return target switch
            {
                WindowPlacementTarget.Fx => layout.ResolvedFxRect,
                WindowPlacementTarget.ClockBar => layout.ResolvedClockBarRect,
                WindowPlacementTarget.Clock => layout.ResolvedClockRect,
                WindowPlacementTarget.Risk => layout.ResolvedRiskRect,
                _ => DrawingRectangle.Empty,
            };
        }

        /// <summary>
        /// Where each window would sit from its anchor alone, before avoidance;
        /// ResolveMovedWindowAnchorAvoidingOtherWindows sizes the moving window from it.
        /// </summary>
        private static DrawingRectangle GetPreferredRect(OverlayWindowLayoutResult layout, WindowPlacementTarget target)
        {
            return target switch
            {
                WindowPlacementTarget.Fx => layout.PreferredFxRect,
                WindowPlacementTarget.ClockBar => layout.PreferredClockBarRect,
                WindowPlacementTarget.Clock => layout.PreferredClockRect,
                WindowPlacementTarget.Risk => layout.PreferredRiskRect,
                _ => DrawingRectangle.Empty,
            };
        }

        private OverlayWindowLayoutResult BuildOverlayLayout(DateTime utcNow, (bool Clock, bool ClockBar, bool Risk, bool Fx) visibleState)
        {
            // Enabled cities are taken from the live options, not from the saved settings, so
            // unsaved toggles show in the preview at once.
            IReadOnlyList<ClockCityDefinition> cities = ClockCityCatalog.ResolveEnabledCities(
                _clockCities.Select(city => new ClockCitySetting
                {
                    CityId = city.CityId,
                    Enabled = city.Enabled,
                }));
            var safeMargins = GetPreviewSafeMargins();
            var placementSafeMargins = OverlayWindowLayoutResolver.ResolveFloatingSafeMargins(safeMargins);
            // UI scale comes from the outer canvas size, so a larger canvas draws proportionally
            // larger windows.
            var uiScale = ResolvePreviewLayoutUiScale(_previewOuterWidth, _previewOuterHeight);

            // Risk data comes from the current danger snapshot, or from the resolver's sample data
            // when mapping yields null, so the risk window always has content to size by. Both the
            // floating-placement margins and the raw work-area margins are passed.
            return OverlayWindowLayoutResolver.Resolve(new OverlayWindowLayoutRequest(
                new DrawingSize(_previewOuterWidth, _previewOuterHeight),
                Language,
                utcNow,
                cities,
                visibleState.Clock,
                visibleState.ClockBar,
                IsLargeWindowSizeMode ? "large" : "small",
                visibleState.Risk,
                visibleState.Fx,
                MofaRiskDataMapper.FromSnapshot(_dangerCountrySnapshot) ?? OverlayWindowLayoutResolver.CreateSampleRiskData(),
                _clockWindowAnchor,
                NormalizeClockBarAnchor(_clockBarWindowAnchor),
                _riskWindowAnchor,
                _fxWindowAnchor,
                false,
                placementSafeMargins.Top,
                placementSafeMargins.Bottom,
                placementSafeMargins.Left,
                placementSafeMargins.Right,
                safeMargins.Top,
                safeMargins.Bottom,
                safeMargins.Left,
                safeMargins.Right,
                uiScale));
        }



        /// <summary>
        /// Uses the smaller of the two ratios to 1920x1080, clamped to 0.55..2.5. Examples:
        /// 3840x2160 gives 2.0; 1280x1024 gives about 0.667; 800x600 gives 0.417, raised to 0.55.
        /// </summary>
        private static float ResolvePreviewLayoutUiScale(int outerWidth, int outerHeight)
        {
            var safeWidth = Math.Max(1, outerWidth);
            var safeHeight = Math.Max(1, outerHeight);

            var widthScale = safeWidth / 1920f;
            var heightScale = safeHeight / 1080f;
            var referenceScale = Math.Min(widthScale, heightScale);

            return Math.Clamp(referenceScale, 0.55f, 2.5f);
        }

        private WindowLayoutPreviewItem ProjectPreviewItem(
            WindowPlacementTarget target,
            DrawingRectangle rect,
            string previewText,
            bool isEnabled,
            bool isActive,
            IReadOnlyList<OverlayClockSummaryEntry>? clockEntries = null)
        {
            // The outer pixel rectangle is mapped into the preview first; the bar is then clamped
            // once more to keep its frame inside the viewport.
            var previewRect = ConvertOuterRectToPreviewRect(rect);
            var x1 = previewRect.X;
            var y1 = previewRect.Y;
            var width = previewRect.Width;
            var height = previewRect.Height;

            if (target == WindowPlacementTarget.ClockBar)
            {
                // The preview square uses the work-area ratio.  Do not clamp
                // ClockBar through the expanded avoidance rect, otherwise the
                // selection frame can hide the actual Tokyo/Los Angeles gap.
                var clampedX1 = Math.Clamp(x1, 0d, Math.Max(0d, _previewViewportWidth - width));
                var clampedY1 = Math.Clamp(y1, 0d, Math.Max(0d, _previewViewportHeight - height));
                return CreatePreviewItem(target, clampedX1, clampedY1, width, height, previewText, isEnabled, isActive, clockEntries);
            }

            return CreatePreviewItem(target, x1, y1, width, height, previewText, isEnabled, isActive, clockEntries);
        }

        /// <summary>
        /// Maps a canvas pixel rectangle into the work-area preview and keeps it inside the
        /// viewport with a size of at least 1.
        /// </summary>
        private Rect ConvertOuterRectToPreviewRect(DrawingRectangle rect)
        {
            var outerWidth = Math.Max(1d, _previewOuterWidth);
            var outerHeight = Math.Max(1d, _previewOuterHeight);
            var workLeft = Math.Clamp(_previewWorkLeftRatio, 0d, 1d);
            var workTop = Math.Clamp(_previewWorkTopRatio, 0d, 1d);
            var workWidth = Math.Clamp(_previewWorkWidthRatio, 0.0001d, 1d);
            var workHeight = Math.Clamp(_previewWorkHeightRatio, 0.0001d, 1d);

            // Example on a 3840x2160 canvas with work top 0.05 and height 0.9 in a 760x456
            // viewport: a rectangle at (1920, 108) sized 384x216 gives ratios 0.5, 0.05, 0.1 and
            // 0.1. Those become left 380, top 0, width 76 and height about 50.7.
            var rectLeftRatio = rect.Left / outerWidth;
            var rectTopRatio = rect.Top / outerHeight;
            var rectWidthRatio = rect.Width / outerWidth;
            var rectHeightRatio = rect.Height / outerHeight;

            var workRectLeft = ((rectLeftRatio - workLeft) / workWidth) * _previewViewportWidth;
            var workRectTop = ((rectTopRatio - workTop) / workHeight) * _previewViewportHeight;
            var workRectWidth = (rectWidthRatio / workWidth) * _previewViewportWidth;
            var workRectHeight = (rectHeightRatio / workHeight) * _previewViewportHeight;

            var width = Math.Clamp(workRectWidth, 1d, _previewViewportWidth);
            var height = Math.Clamp(workRectHeight, 1d, _previewViewportHeight);
            // A rectangle partly outside the work area is slid back in rather than cut, so its
            // preview size stays true while its position is clamped.
            var x1 = Math.Clamp(workRectLeft, 0d, Math.Max(0d, _previewViewportWidth - width));
            var y1 = Math.Clamp(workRectTop, 0d, Math.Max(0d, _previewViewportHeight - height));

            return new Rect(x1, y1, width, height);
        }

        /// <summary>
        /// Six fixed ARGB colors: one border, fill and text triple for enabled items and one for
        /// disabled items.
        /// </summary>
        private static readonly Windows.UI.Color PreviewWindowEnabledBorderColor = Windows.UI.Color.FromArgb(0xD4, 0x8E, 0xA8, 0xD0);
        private static readonly Windows.UI.Color PreviewWindowEnabledFillColor = Windows.UI.Color.FromArgb(0x30, 0x48, 0x5A, 0x76);
        private static readonly Windows.UI.Color PreviewWindowEnabledTextColor = Windows.UI.Color.FromArgb(0xF8, 0xF4, 0xF7, 0xFC);
        private static readonly Windows.UI.Color PreviewWindowDisabledBorderColor = Windows.UI.Color.FromArgb(0x6C, 0x52, 0x60, 0x76);
        private static readonly Windows.UI.Color PreviewWindowDisabledFillColor = Windows.UI.Color.FromArgb(0x18, 0x22, 0x2C, 0x3A);
        private static readonly Windows.UI.Color PreviewWindowDisabledTextColor = Windows.UI.Color.FromArgb(0xB0, 0xC8, 0xD1, 0xDE);

        private static WindowLayoutPreviewItem CreatePreviewItem(
            WindowPlacementTarget target,
            double x,
            double y,
            double width,
            double height,
            string previewText,
            bool isEnabled,
            bool isActive,
            IReadOnlyList<OverlayClockSummaryEntry>? clockEntries = null)
        {
            // SolidColorBrush is a XAML object, so preview items must be created on the UI thread;
            // each call makes new brushes.
            var borderBrush = new SolidColorBrush(isEnabled ? PreviewWindowEnabledBorderColor : PreviewWindowDisabledBorderColor);
            var fillBrush = new SolidColorBrush(isEnabled ? PreviewWindowEnabledFillColor : PreviewWindowDisabledFillColor);
            var textBrush = new SolidColorBrush(isEnabled ? PreviewWindowEnabledTextColor : PreviewWindowDisabledTextColor);

            return new WindowLayoutPreviewItem(
                target,
                new Rect(x, y, width, height),
                previewText,
                fillBrush,
                borderBrush,
                new Thickness(isEnabled ? 2d : 1.5d),
                textBrush,
                isEnabled,
                isActive,
                clockEntries);
        }

        /// <summary>
        /// Maps an outer-canvas fraction into work-area fractions. A work width or height of 0.0001
        /// or less gives 0.5 on that axis. Example: top 0.05, height 0.9, outer Y 0.5 gives 0.5.
        /// </summary>
        private WindowAnchorPosition ConvertOuterAnchorToPreviewWork(WindowAnchorPosition outerAnchor)
        {
            var workCenterX = _previewWorkWidthRatio <= 0.0001d
                ? 0.5d
                : ((outerAnchor.CenterX - _previewWorkLeftRatio) / _previewWorkWidthRatio);
            var workCenterY = _previewWorkHeightRatio <= 0.0001d
                ? 0.5d
                : ((outerAnchor.CenterY - _previewWorkTopRatio) / _previewWorkHeightRatio);

            return new WindowAnchorPosition
            {
                CenterX = Math.Clamp(workCenterX, 0d, 1d),
                CenterY = Math.Clamp(workCenterY, 0d, 1d),
            };
        }

        /// <summary>
        /// Maps a preview (work-area) fraction to an outer-canvas fraction. Example: work top 0.05
        /// and height 0.9 turn preview Y 0 into 0.05 and preview Y 1 into 0.95; X is unchanged when
        /// the work area spans the full width.
        /// </summary>
        private WindowAnchorPosition ConvertPreviewWorkAnchorToOuter(WindowAnchorPosition previewAnchor)
        {
            var outerCenterX = _previewWorkLeftRatio + (previewAnchor.CenterX * _previewWorkWidthRatio);
            var outerCenterY = _previewWorkTopRatio + (previewAnchor.CenterY * _previewWorkHeightRatio);
            return new WindowAnchorPosition
                {
                    CenterX = Math.Clamp(outerCenterX, 0d, 1d),
                    CenterY = Math.Clamp(outerCenterY, 0d, 1d),
            };
        }
    }
}
