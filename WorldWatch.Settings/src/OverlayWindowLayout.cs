using System.Drawing;

namespace WorldWatch.Settings;

/// <summary>
/// Pixel margins of the outer canvas that windows keep clear of, e.g. the taskbar band.
/// </summary>
public readonly record struct OverlaySafeMargins(int Left, int Top, int Right, int Bottom)
{
    /// <summary>
    /// Margins around a work area given as fractions of the outer size; ratios are clamped to
    /// 0..1 and no margin is negative. Example: 3840x2160 with top 0 and height 0.95 gives bottom
    /// 108.
    /// </summary>
    public static OverlaySafeMargins FromWorkAreaRatios(int outerWidth, int outerHeight, double left, double top, double width, double height)
    {
        var safeWidth = Math.Max(1, outerWidth);
        var safeHeight = Math.Max(1, outerHeight);
        var leftRatio = Math.Clamp(left, 0d, 1d);
        var topRatio = Math.Clamp(top, 0d, 1d);
        var rightRatio = Math.Clamp(leftRatio + Math.Clamp(width, 0d, 1d), 0d, 1d);
        var bottomRatio = Math.Clamp(topRatio + Math.Clamp(height, 0d, 1d), 0d, 1d);

        return new OverlaySafeMargins(
            (int)Math.Round(leftRatio * safeWidth),
            (int)Math.Round(topRatio * safeHeight),
            Math.Max(0, safeWidth - (int)Math.Round(rightRatio * safeWidth)),
            Math.Max(0, safeHeight - (int)Math.Round(bottomRatio * safeHeight)));
    }
}

/// <summary>
/// Everything the layout of the four overlay windows depends on. The placement margins frame the
/// floating windows' anchors; the work-area margins frame the clock bar. FullHdCompactLayout
/// selects the compact frame and FX metrics the composer uses on full-HD canvases.
/// </summary>
public sealed record OverlayWindowLayoutRequest(
    Size OuterSize,
    string Language,
    DateTime UtcNow,
    IReadOnlyList<ClockCityDefinition> Cities,
    bool ShowClockSummaryWindow,
    bool ShowClockCityWindows,
    string WindowSizeMode,
    bool ShowRiskWindow,
    bool ShowFxWindow,
    MofaRiskData RiskData,
    WindowAnchorPosition ClockAnchor,
    WindowAnchorPosition ClockBarAnchor,
    WindowAnchorPosition RiskAnchor,
    WindowAnchorPosition FxAnchor,
    bool FullHdCompactLayout,
    int PlacementTopMargin,
    int PlacementBottomMargin,
    int PlacementLeftMargin,
    int PlacementRightMargin,
    int WorkAreaTopMargin,
    int WorkAreaBottomMargin,
    int WorkAreaLeftMargin,
    int WorkAreaRightMargin,
    float UiScale);

/// <summary>
/// Preferred rectangles are where the anchors alone put the windows; resolved rectangles are where
/// they end up after avoiding the clock bar and each other. A window that is not shown has empty
/// rectangles, and the risk layout is null when the risk window is not shown.
/// </summary>
public sealed record OverlayWindowLayoutResult(
    Rectangle ResolvedClockRect,
    Rectangle ResolvedClockBarRect,
    Rectangle ResolvedRiskRect,
    Rectangle ResolvedFxRect,
    Rectangle PreferredClockRect,
    Rectangle PreferredClockBarRect,
    Rectangle PreferredRiskRect,
    Rectangle PreferredFxRect,
    IReadOnlyList<OverlayClockSummaryEntry> ClockEntries,
    OverlayRiskPanelLayout? RiskLayout,
    IReadOnlyList<OverlayRiskGroup> RiskGroups,
    string RiskTitleText,
    string RiskUpdatedText);

/// <summary>
/// Fonts, spacings and measured groups of the travel-risk panel. Offsets (ContentTop, ContentLeft,
/// ContentRight) are relative to the panel rectangle; fonts are in pixels.
/// </summary>
public sealed record OverlayRiskPanelLayout(
    float TitleFontSize,
    float MetaFontSize,
    float GroupFontSize,
    float GroupNoteFontSize,
    float BodyFontSize,
    int MetaRightInset,
    float MetaStartRatio,
    int InnerPadding,
    float DividerTopSpacing,
    float DividerBottomSpacing,
    int ContentTop,
    int ContentLeft,
    int ContentRight,
    int HeaderTopPadding,
    int HeaderMinGap,
    float DividerInset,
    int CornerRadius,
    float BorderWidth,
    int InnerInset,
    float InnerBorderWidth,
    int SectionHorizontalInset,
    int SectionInnerPadding,
    int SectionTopPadding,
    int SectionHeaderGap,
    int SectionBottomPadding,
    int SectionGap,
    float SectionRadius,
    float SectionBorderWidth,
    int ColumnGap,
    int RowHeight,
    int CountryMarkerSize,
    float CountryTextOffsetX,
    float CountryTrailingSafetyPadding,
    int GroupNoteGap,
    IReadOnlyList<OverlayRiskGroupLayout> Groups);
