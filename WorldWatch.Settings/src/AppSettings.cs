/*
 * Holds the user's preferences with their defaults, plus the static helpers that keep layout
 * values usable after loading. Each floating window's position is kept in two forms: a cell on a
 * 6-row by 10-column grid, and an anchor giving the window centre as a fraction of the screen. The
 * anchor helpers convert a grid cell to an anchor, clamp anchors into 0..1, and fall back to a
 * legacy grid cell or a default anchor. A set of normalising methods rewrites the clock and
 * size-mode fields in place, so values that were stored earlier come back to a state the UI
 * understands.
 */
namespace WorldWatch.Settings;

public sealed class WindowGridPosition
{
    public int Row { get; set; }
    public int Column { get; set; }
}

public sealed class WindowAnchorPosition
{
    public double CenterX { get; set; }
    public double CenterY { get; set; }
}

public sealed class AppSettings
{
    /// <summary>
    /// Grid dimensions used by CreateAnchorFromGrid, which clamps rows to 0..5 and columns to 0..9.
    /// </summary>
    public const int WindowLayoutRows = 6;
    public const int WindowLayoutColumns = 10;
    public const int PreferredRenderWidth = 2048;
    public const int PreferredRenderHeight = 1024;
    public const string WindowSizeModeSmall = "small";
    public const string WindowSizeModeLarge = "large";
    public const int CurrentClockCityWindowSizePresetVersion = 2;
    /// <summary>
    /// An older stored mode value that NormalizeWindowSizeMode maps to large. It is private, so
    /// callers only ever see "small" or "large".
    /// </summary>
    private const string LegacyWindowSizeModeCurrent = "current";

    public bool ShowClock { get; set; } = true;
    public bool ShowClockCityWindows { get; set; }
    public bool ShowClockSummaryWindow { get; set; } = true;
    public bool WallpaperRunning { get; set; }
    public bool LaunchWallpaperAtSignIn { get; set; }
    public bool AutoStartPreferenceInitialized { get; set; }
    public bool ShowFxPanel { get; set; } = true;
    public bool ShowAlertPanel { get; set; } = true;
    public bool ShowInfectiousDiseaseAdvisory { get; set; }
    public bool ShowSeconds { get; set; }
    public string Language { get; set; } = "ja";
    public string Theme { get; set; } = "system";
    public string TimeFormat { get; set; } = "24h";
    public bool ShowTravelAdvisory { get; set; } = true;
    public string RiskDisplayMode { get; set; } = "window_only";
    public bool RestorePreviousViewOnStartup { get; set; } = true;
    public string ClockCityWindowSizeMode { get; set; } = WindowSizeModeLarge;
    /// <summary>
    /// Left at 0 unless it was loaded, which MigrateClockCityWindowSizePreset treats as predating
    /// every preset and eligible for promotion from small to large.
    /// </summary>
    public int ClockCityWindowSizePresetVersion { get; set; }
    public List<ClockCitySetting> ClockCities { get; set; } = ClockCityCatalog.CreateDefaultSettings();
    public int RefreshIntervalSeconds { get; set; } = 60;
    public string ActivatedLicenseKey { get; set; } = string.Empty;
    public string LastActivationResult { get; set; } = string.Empty;
    public string LastActivationError { get; set; } = string.Empty;
    public string LicenseSource { get; set; } = string.Empty;
    public DateTimeOffset? TrialStartUtc { get; set; }
    public DateTimeOffset? LastSeenUtc { get; set; }
    public bool LicenseActivated { get; set; }
    public DateTimeOffset? ActivatedAtUtc { get; set; }
    public string LightMapPath { get; set; } = @"assets\images\world-map-light.png";
    public string DarkMapPath { get; set; } = @"assets\images\world-map-dark-lite.jpg";
    public string SettingsMapPath { get; set; } = @"assets\images\world-map-widget-dark-600.jpg";
    public string WidgetMapPath { get; set; } = @"assets\images\world-map-widget-dark-600.jpg";
    public int LightMapPixelWidth { get; set; } = PreferredRenderWidth;
    public int LightMapPixelHeight { get; set; } = PreferredRenderHeight;
    public string FxSymbol { get; set; } = "USD/JPY";
    public string DummyAlertJa { get; set; } = "ダミー注意情報: 実データ連携は今後追加予定です。";
    public string DummyAlertEn { get; set; } = "Dummy advisory: Live data integration will be added later.";
    /// <summary>
    /// Every default comes from a factory call, so each AppSettings instance gets its own position
    /// and anchor objects rather than shared ones.
    /// </summary>
    public WindowGridPosition ClockWindowPosition { get; set; } = CreateDefaultClockWindowPosition();
    public WindowGridPosition ClockBarWindowPosition { get; set; } = CreateDefaultClockBarWindowPosition();
    public WindowGridPosition RiskWindowPosition { get; set; } = CreateDefaultRiskWindowPosition();
    public WindowGridPosition FxWindowPosition { get; set; } = CreateDefaultFxWindowPosition();
    /// <summary>
    /// Default anchors are derived from the default grid cells. For example, the clock's row 4,
    /// column 8 becomes centre (0.85, 0.75).
    /// </summary>
    public WindowAnchorPosition ClockWindowAnchor { get; set; } = CreateDefaultClockWindowAnchor();
    public WindowAnchorPosition ClockBarWindowAnchor { get; set; } = CreateDefaultClockBarWindowAnchor();
    public WindowAnchorPosition RiskWindowAnchor { get; set; } = CreateDefaultRiskWindowAnchor();
    public WindowAnchorPosition FxWindowAnchor { get; set; } = CreateDefaultFxWindowAnchor();

    public bool HasActiveClockDisplay
    {
        get
        {
            return this.ShowClockSummaryWindow || this.ShowClockCityWindows;
        }
    }

    public bool ShowRiskWindow
    {
        get
        {
            // The comparison ignores case. "paint_and_window" enables both this and ShowRiskPaint,
            // and any unrecognised mode enables neither.
            return string.Equals(this.RiskDisplayMode, "window_only", StringComparison.OrdinalIgnoreCase)
                || string.Equals(this.RiskDisplayMode, "paint_and_window", StringComparison.OrdinalIgnoreCase);
        }
    }

    public bool ShowRiskPaint
    {
        get
        {
            return string.Equals(this.RiskDisplayMode, "paint_only", StringComparison.OrdinalIgnoreCase)
                || string.Equals(this.RiskDisplayMode, "paint_and_window", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static string NormalizeWindowSizeMode(string? windowSizeMode)
    {
        // The match ignores case, and the method always returns one of the two constants. Null,
        // empty and unknown values all become small, while "Large" becomes "large".
        if (string.Equals(windowSizeMode, WindowSizeModeLarge, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(windowSizeMode, LegacyWindowSizeModeCurrent, StringComparison.OrdinalIgnoreCase))
        {
            return WindowSizeModeLarge;
        }

        return WindowSizeModeSmall;
    }

    public void NormalizeWindowSizeModeSetting()
    {
        ClockCityWindowSizeMode = NormalizeWindowSizeMode(ClockCityWindowSizeMode);
    }

    /// <summary>
    /// Returns true only when an unversioned (0 or negative) setting that normalises to small is
    /// promoted to large. For example, version 1 with "small" keeps small, and version 0 with
    /// "current" becomes large; both return false, although the version is stamped to 2 and the
    /// mode is rewritten to its normalised constant.
    /// </summary>
    public bool MigrateClockCityWindowSizePreset()
    {
        var normalized = NormalizeWindowSizeMode(ClockCityWindowSizeMode);
        var changed = false;
        if (ClockCityWindowSizePresetVersion < CurrentClockCityWindowSizePresetVersion)
        {
            if (ClockCityWindowSizePresetVersion <= 0 &&
                string.Equals(normalized, WindowSizeModeSmall, StringComparison.OrdinalIgnoreCase))
            {
                normalized = WindowSizeModeLarge;
                changed = true;
            }

            ClockCityWindowSizePresetVersion = CurrentClockCityWindowSizePresetVersion;
        }

        // The mode is always written back, so casing and the legacy value are normalised even when
        // the version is already current.
        ClockCityWindowSizeMode = normalized;
        return changed;
    }

    public static WindowGridPosition CreateDefaultClockWindowPosition()
    {
        return new WindowGridPosition
        {
            Row = 4,
            Column = 8
        };
    }

    public static WindowGridPosition CreateDefaultClockBarWindowPosition()
    {
        return new WindowGridPosition
        {
            Row = 3,
            Column = 5
        };
    }

    public static WindowGridPosition CreateDefaultRiskWindowPosition()
    {
        return new WindowGridPosition
        {
            Row = 1,
            Column = 8
        };
    }

    public static WindowGridPosition CreateDefaultFxWindowPosition()
    {
        return new WindowGridPosition
        {
            Row = 1,
            Column = 6
        };
    }

    public static WindowAnchorPosition CreateDefaultClockWindowAnchor()
    {
        return CreateAnchorFromGrid(CreateDefaultClockWindowPosition());
    }

    public static WindowAnchorPosition CreateDefaultClockBarWindowAnchor()
    {
        return CreateAnchorFromGrid(CreateDefaultClockBarWindowPosition());
    }

    public static WindowAnchorPosition CreateDefaultRiskWindowAnchor()
    {
        return CreateAnchorFromGrid(CreateDefaultRiskWindowPosition());
    }

    public static WindowAnchorPosition CreateDefaultFxWindowAnchor()
    {
        return CreateAnchorFromGrid(CreateDefaultFxWindowPosition());
    }

    /// <summary>
    /// Out-of-range cells are clamped to the grid edge first, and the result is the centre of that
    /// cell. Row 9, column -2 clamps to row 5, column 0, giving X = 0.5/10 = 0.05 and Y = 5.5/6 ≈
    /// 0.917.
    /// </summary>
    public static WindowAnchorPosition CreateAnchorFromGrid(WindowGridPosition position)
    {
        var row = Math.Clamp(position.Row, 0, WindowLayoutRows - 1);
        var column = Math.Clamp(position.Column, 0, WindowLayoutColumns - 1);
        return new WindowAnchorPosition
        {
            CenterX = (column + 0.5) / WindowLayoutColumns,
            CenterY = (row + 0.5) / WindowLayoutRows
        };
    }

    /// <summary>
    /// The grid fallback is turned into an anchor first, then handled like any other fallback
    /// anchor.
    /// </summary>
    public static WindowAnchorPosition NormalizeAnchor(WindowAnchorPosition? anchor, WindowGridPosition fallbackPosition)
    {
        return NormalizeAnchor(anchor, CreateAnchorFromGrid(fallbackPosition));
    }

    /// <summary>
    /// Priority order is a stored anchor, then a legacy grid cell, then the fallback anchor. A
    /// stored anchor with NaN or infinite parts still goes to the fallback, not to the legacy cell.
    /// </summary>
    public static WindowAnchorPosition ResolveAnchorWithLegacyFallback(
        WindowAnchorPosition? anchor,
        WindowGridPosition? legacyPosition,
        WindowAnchorPosition fallbackAnchor)
    {
        if (anchor != null)
        {
            return NormalizeAnchor(anchor, fallbackAnchor);
        }

        if (legacyPosition != null)
        {
            return CreateAnchorFromGrid(legacyPosition);
        }

        return NormalizeAnchor(null, fallbackAnchor);
    }

    /// <summary>
    /// Always returns a new object with both coordinates in 0..1, and neither argument is changed.
    /// An anchor that is null, or that has any NaN or infinite coordinate, is replaced entirely by
    /// the clamped fallback. A finite out-of-range value such as 1.4 is clamped to 1.0 instead.
    /// </summary>
    public static WindowAnchorPosition NormalizeAnchor(WindowAnchorPosition? anchor, WindowAnchorPosition fallbackAnchor)
    {
        if (anchor == null ||
            double.IsNaN(anchor.CenterX) ||
            double.IsNaN(anchor.CenterY) ||
            double.IsInfinity(anchor.CenterX) ||
            double.IsInfinity(anchor.CenterY))
        {
            return new WindowAnchorPosition
            {
                CenterX = Math.Clamp(fallbackAnchor.CenterX, 0.0, 1.0),
                CenterY = Math.Clamp(fallbackAnchor.CenterY, 0.0, 1.0)
            };
        }

        return new WindowAnchorPosition
        {
            CenterX = Math.Clamp(anchor.CenterX, 0.0, 1.0),
            CenterY = Math.Clamp(anchor.CenterY, 0.0, 1.0)
        };
    }

    /// <summary>
    /// Leaves exactly one clock display on, with city windows winning when set, so
    /// HasActiveClockDisplay is true afterwards. ShowClock is also forced on regardless of its
    /// stored value.
    /// </summary>
    public void NormalizeClockDisplayMode()
    {
        if (this.ShowClockCityWindows)
        {
            this.ShowClockCityWindows = true;
            this.ShowClockSummaryWindow = false;
        }
        else
        {
            this.ShowClockCityWindows = false;
            this.ShowClockSummaryWindow = true;
        }

        this.ShowClock = true;
    }
}
