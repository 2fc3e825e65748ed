using System.Drawing;

namespace WorldWatch.Settings;

/// <summary>
/// Sizes and places the four overlay windows (summary clock, clock bar, travel-risk panel, FX
/// panel) for both the wallpaper composer and the App's layout preview.
/// </summary>
public static class OverlayWindowLayoutResolver
{
    public static float ResolveClockSummaryOverlayUiScale(Size canvasSize, float overlayUiScale) => throw new NotImplementedException();

    public static float GetClockSummaryOverlayWindowTextSize(string windowSizeMode, float uiScale) => throw new NotImplementedException();

    public static float GetClockSummaryOverlayBodyTextSize(string windowSizeMode, float uiScale) => throw new NotImplementedException();

    public static int GetClockSummaryOverlayRowGap(string windowSizeMode, float uiScale) => throw new NotImplementedException();

    public static int GetClockSummaryOverlayColumnGap(string windowSizeMode, float uiScale) => throw new NotImplementedException();

    public static int GetClockSummaryOverlayInnerPadding(string windowSizeMode, float uiScale) => throw new NotImplementedException();

    public static int GetClockSummaryOverlayTopPadding(string windowSizeMode, float uiScale) => throw new NotImplementedException();

    public static int GetClockSummaryOverlayBottomPadding(string windowSizeMode, float uiScale) => throw new NotImplementedException();

    public static float GetClockSummaryOverlayDividerTopSpacing(string windowSizeMode, float uiScale) => throw new NotImplementedException();

    public static float GetClockSummaryOverlayDividerBottomSpacing(string windowSizeMode, float uiScale) => throw new NotImplementedException();

    public static int GetSharedOverlayCornerRadius(float uiScale, bool fullHdCompactLayout) => throw new NotImplementedException();

    public static float GetSharedOverlayBorderWidth(bool fullHdCompactLayout) => throw new NotImplementedException();

    public static float GetSharedOverlayInnerBorderWidth(bool fullHdCompactLayout) => throw new NotImplementedException();

    public static int GetSharedOverlayInnerInset(bool fullHdCompactLayout) => throw new NotImplementedException();

    public static float GetFxOverlayWindowTextSize(string windowSizeMode, float uiScale, bool fullHdCompactLayout) => throw new NotImplementedException();

    public static float GetFxOverlayTitleTextSize(float windowTextSize) => throw new NotImplementedException();

    public static float GetFxOverlayMetaTextSize(float windowTextSize, bool fullHdCompactLayout) => throw new NotImplementedException();

    public static float GetFxOverlayBodyTextSize(float windowTextSize, bool fullHdCompactLayout) => throw new NotImplementedException();

    public static float GetFxOverlayValueTextSize(float windowTextSize, bool fullHdCompactLayout) => throw new NotImplementedException();

    public static int GetFxOverlayInnerPadding(string windowSizeMode, float uiScale, bool fullHdCompactLayout) => throw new NotImplementedException();

    public static float GetFxOverlayDividerTopSpacing(bool fullHdCompactLayout) => throw new NotImplementedException();

    public static float GetFxOverlayDividerBottomSpacing(bool fullHdCompactLayout) => throw new NotImplementedException();

    public static int GetFxOverlayHeaderTopPadding(bool fullHdCompactLayout) => throw new NotImplementedException();

    public static int GetFxOverlayBottomPadding(bool fullHdCompactLayout) => throw new NotImplementedException();

    public static int GetFxOverlayHeaderLineGap() => throw new NotImplementedException();

    public static int GetFxOverlayColumnGap(string windowSizeMode, float uiScale, bool fullHdCompactLayout) => throw new NotImplementedException();

    public static int GetFxOverlayRowPadding(string windowSizeMode, float uiScale, bool fullHdCompactLayout) => throw new NotImplementedException();

    public static int GetFxOverlayRowMinHeight(string windowSizeMode, float uiScale, bool fullHdCompactLayout) => throw new NotImplementedException();

    public static OverlayWindowLayoutResult Resolve(OverlayWindowLayoutRequest request) => throw new NotImplementedException();

    public static OverlaySafeMargins ResolveFloatingSafeMargins(OverlaySafeMargins safeMargins) => throw new NotImplementedException();

    public static Rectangle ResolveManualFloatingPlacement(
        Size canvasSize,
        Rectangle desiredRect,
        List<Rectangle> fixedObstacles,
        List<Rectangle> windowObstacles,
        int topMargin,
        int bottomMargin,
        int leftMargin,
        int rightMargin,
        float uiScale) => throw new NotImplementedException();

    public static WindowAnchorPosition ConvertFloatingPlacementRectCenterToAnchor(
        Rectangle rect,
        Size canvasSize,
        int topMargin,
        int bottomMargin,
        int leftMargin,
        int rightMargin) => throw new NotImplementedException();

    public static Rectangle BuildClockBarAvoidanceRect(Rectangle clockBarRect) => throw new NotImplementedException();

    public static MofaRiskData CreateSampleRiskData() => throw new NotImplementedException();
}
