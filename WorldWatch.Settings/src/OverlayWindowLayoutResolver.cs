/*
 * Fits the summary clock, clock bar, risk panel and FX panel onto one canvas by measuring text
 * with GDI+ and sliding rectangles between margins and obstacles. Resolve runs one pass: it builds
 * the clock entries and risk groups, fixes the clock bar first, then measures and anchors each
 * floating window in turn. Each placed window is appended to a shared obstacle list, so a later
 * window moves around the earlier ones. ResolveManualFloatingPlacement does the moving by
 * searching positions beside obstacles breadth first. The public Get methods hand out the scaled
 * fonts, paddings and gaps that the measuring code here also uses, so drawn and measured sizes
 * come from the same numbers.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;

namespace WorldWatch.Settings;

/// <summary>
/// Sizes and places the four overlay windows (summary clock, clock bar, travel-risk panel, FX
/// panel) for both the wallpaper composer and the App's layout preview. Sizes are given for a
/// 1920x1080 canvas and scaled by uiScale; text is measured in the fonts the composer draws with.
/// </summary>
public static class OverlayWindowLayoutResolver
{
    /// <summary>
    /// Every measuring font below is built in this family, so changing it changes every measured
    /// width and height and therefore every window size.
    /// </summary>
    private const string OverlayFontFamilyName = "Segoe UI";

    /// <summary>
    /// Floating windows keep this gap from the work-area edges.
    /// </summary>
    private const int FloatingEdgeGap = 24;

    /// <summary>
    /// Floating windows keep this much space above and below the clock bar.
    /// </summary>
    private const int ClockBarAvoidanceGap = 16;

    /// <summary>
    /// Unscaled space between two floating windows.
    /// </summary>
    private const int FloatingWindowGap = 12;

    /// <summary>
    /// The composer passes bottomPadding: 12 when it draws the risk panel's header.
    /// </summary>
    private const int RiskHeaderBottomExtra = 12;

    /// <summary>
    /// Measured in place of real country names, so every risk row gets the same height whatever the
    /// data; it mixes a CJK glyph with Latin letters that reach above and below the baseline.
    /// </summary>
    private const string RiskRowHeightSampleText = "国Agy";

    /// <summary>
    /// Upper limit for the risk panel's column search; BuildRiskPanelLayout also stops at the
    /// largest group's country count, but never below two.
    /// </summary>
    private const int MaxRiskColumns = 8;

    public static float ResolveClockSummaryOverlayUiScale(Size canvasSize, float overlayUiScale)
    {
        // The canvas gives its own scale against 1920x1080; a larger given scale is capped by it
        // so the summary never outgrows its canvas, and a scale that is not a positive number is
        // replaced by it.
        var canvasScale = Math.Min(Math.Max(1, canvasSize.Width) / 1920f, Math.Max(1, canvasSize.Height) / 1080f);
        // Example: a 3840x2160 canvas gives canvasScale min(2, 2) = 2. A given scale of 1.5 stays
        // 1.5, 2.5 is cut to 2, and 0, a negative value, NaN or infinity all fail this test and
        // take 2.
        var scale = overlayUiScale > 0f && !float.IsInfinity(overlayUiScale)
            ? Math.Min(overlayUiScale, canvasScale)
            : canvasScale;
        return ClockBarLayoutMetricsResolver.NormalizeUiScale(scale);
    }

    public static float GetClockSummaryOverlayWindowTextSize(string windowSizeMode, float uiScale)
    {
        // Like the other summary getters, this picks a base value for Large or for any other mode,
        // then scales it with a minimum passed as the last argument; any mode that does not
        // normalize to Large gets the smaller base.
        return ScaleFloat(IsLarge(windowSizeMode) ? 20f : 17f, uiScale, 10f);
    }

    public static float GetClockSummaryOverlayBodyTextSize(string windowSizeMode, float uiScale)
    {
        return ScaleFloat(IsLarge(windowSizeMode) ? 17f : 15f, uiScale, 9f);
    }

    public static int GetClockSummaryOverlayRowGap(string windowSizeMode, float uiScale)
    {
        return ScaleInt(IsLarge(windowSizeMode) ? 8 : 6, uiScale, 3);
    }

    public static int GetClockSummaryOverlayColumnGap(string windowSizeMode, float uiScale)
    {
        return ScaleInt(IsLarge(windowSizeMode) ? 18 : 14, uiScale, 8);
    }

    public static int GetClockSummaryOverlayInnerPadding(string windowSizeMode, float uiScale)
    {
        return ScaleInt(IsLarge(windowSizeMode) ? 16 : 13, uiScale, 8);
    }

    public static int GetClockSummaryOverlayTopPadding(string windowSizeMode, float uiScale)
    {
        return ScaleInt(IsLarge(windowSizeMode) ? 12 : 10, uiScale, 6);
    }

    public static int GetClockSummaryOverlayBottomPadding(string windowSizeMode, float uiScale)
    {
        return ScaleInt(IsLarge(windowSizeMode) ? 12 : 10, uiScale, 6);
    }

    public static float GetClockSummaryOverlayDividerTopSpacing(string windowSizeMode, float uiScale)
    {
        return ScaleFloat(IsLarge(windowSizeMode) ? 6f : 5f, uiScale, 3f);
    }

    public static float GetClockSummaryOverlayDividerBottomSpacing(string windowSizeMode, float uiScale)
    {
        return ScaleFloat(IsLarge(windowSizeMode) ? 8f : 6f, uiScale, 4f);
    }

    public static int GetSharedOverlayCornerRadius(float uiScale, bool fullHdCompactLayout)
    {
        // The compact full-HD frame uses a 10 px base radius, other layouts 12, both scaled; the
        // risk panel takes its CornerRadius from here.
        return ScaleInt(fullHdCompactLayout ? 10 : 12, uiScale, 6);
    }

    /// <summary>
    /// Frame widths depend only on the compact flag, so the hairlines stay thin on large canvases.
    /// </summary>
    public static float GetSharedOverlayBorderWidth(bool fullHdCompactLayout)
    {
        return fullHdCompactLayout ? 1f : 1.5f;
    }

    public static float GetSharedOverlayInnerBorderWidth(bool fullHdCompactLayout)
    {
        return fullHdCompactLayout ? 0.8f : 1f;
    }

    public static int GetSharedOverlayInnerInset(bool fullHdCompactLayout)
    {
        return fullHdCompactLayout ? 5 : 8;
    }

    public static float GetFxOverlayWindowTextSize(string windowSizeMode, float uiScale, bool fullHdCompactLayout)
    {
        var baseSize = IsLarge(windowSizeMode) ? 19f : 16f;
        // The compact layout takes 1 px off the base before scaling, so a non-Large mode starts
        // from 15 instead of 16.
        return ScaleFloat(fullHdCompactLayout ? baseSize - 1f : baseSize, uiScale, 10f);
    }

    public static float GetFxOverlayTitleTextSize(float windowTextSize)
    {
        // The title is the window text size unchanged. The risk panel takes its title size from
        // this method too, so a change here moves both panels.
        return windowTextSize;
    }

    /// <summary>
    /// About three quarters of the window text; the floors match the composer's fitting floor of
    /// 12 px in the compact layout.
    /// </summary>
    public static float GetFxOverlayMetaTextSize(float windowTextSize, bool fullHdCompactLayout)
    {
        // Example: a window text of 16 gives 16 × 0.72 = 11.52, raised to 13; in the compact
        // layout 15 gives 11.4, raised to 12.
        return fullHdCompactLayout
            ? Math.Max(12f, windowTextSize * 0.76f)
            : Math.Max(13f, windowTextSize * 0.72f);
    }

    public static float GetFxOverlayBodyTextSize(float windowTextSize, bool fullHdCompactLayout)
    {
        // Example: 16 gives 15, or 14 in the compact layout; the result never drops below 10.
        return Math.Max(10f, windowTextSize - (fullHdCompactLayout ? 2f : 1f));
    }

    public static float GetFxOverlayValueTextSize(float windowTextSize, bool fullHdCompactLayout)
    {
        // Rates are drawn 1 px larger than the window text, except in the compact layout where
        // they match it.
        return fullHdCompactLayout ? windowTextSize : windowTextSize + 1f;
    }

    public static int GetFxOverlayInnerPadding(string windowSizeMode, float uiScale, bool fullHdCompactLayout)
    {
        var basePadding = IsLarge(windowSizeMode) ? 16 : 13;
        // As with the text size, the compact layout takes 2 px off the base before scaling.
        return ScaleInt(fullHdCompactLayout ? basePadding - 2 : basePadding, uiScale, 8);
    }

    public static float GetFxOverlayDividerTopSpacing(bool fullHdCompactLayout)
    {
        // This spacing and the header and bottom paddings below are plain pixel counts that ignore
        // uiScale; the risk panel reuses them, so a change here alters both panels.
        return fullHdCompactLayout ? 6f : 8f;
    }

    public static float GetFxOverlayDividerBottomSpacing(bool fullHdCompactLayout)
    {
        return fullHdCompactLayout ? 8f : 11f;
    }

    public static int GetFxOverlayHeaderTopPadding(bool fullHdCompactLayout)
    {
        return fullHdCompactLayout ? 10 : 14;
    }

    public static int GetFxOverlayBottomPadding(bool fullHdCompactLayout)
    {
        return fullHdCompactLayout ? 10 : 12;
    }

    public static int GetFxOverlayHeaderLineGap()
    {
        return 2;
    }

    /// <summary>
    /// The composer draws with this gap less 4 px, at least 6 px.
    /// </summary>
    public static int GetFxOverlayColumnGap(string windowSizeMode, float uiScale, bool fullHdCompactLayout)
    {
        // In the compact layout the size mode is ignored and the base is 14; otherwise Large takes
        // 18 and every other mode 16.
        return ScaleInt(fullHdCompactLayout ? 14 : IsLarge(windowSizeMode) ? 18 : 16, uiScale, 10);
    }

    public static int GetFxOverlayRowPadding(string windowSizeMode, float uiScale, bool fullHdCompactLayout)
    {
        return ScaleInt(fullHdCompactLayout ? 4 : IsLarge(windowSizeMode) ? 6 : 5, uiScale, 2);
    }

    public static int GetFxOverlayRowMinHeight(string windowSizeMode, float uiScale, bool fullHdCompactLayout)
    {
        var baseHeight = IsLarge(windowSizeMode) ? 28 : 24;
        // The minimum row height is the floor in MeasureFxSize; rows only grow past it when the
        // value font plus row padding is taller.
        return ScaleInt(fullHdCompactLayout ? baseHeight - 2 : baseHeight, uiScale, 16);
    }

    /// <summary>
    /// The clock bar spans the work area and sits where its anchor's Y puts it; the summary clock,
    /// the risk panel and the FX panel, in that order, are each placed at their anchors within the
    /// placement margins and pushed off the clock bar and the windows placed before them.
    /// </summary>
    public static OverlayWindowLayoutResult Resolve(OverlayWindowLayoutRequest request)
    {
        // Zero or negative canvas sizes become 1 px, so the bounds, anchor arithmetic and clamps
        // below always work with a positive area.
        var outerSize = new Size(Math.Max(1, request.OuterSize.Width), Math.Max(1, request.OuterSize.Height));
        var windowSizeMode = AppSettings.NormalizeWindowSizeMode(request.WindowSizeMode);
        // Only the exact code "ja", in any case, selects Japanese; a tag such as "ja-JP" gets the
        // English texts.
        var isJapanese = IsJapanese(request.Language);
        var clockEntries = BuildClockEntries(request.Cities, request.Language, request.UtcNow);
        var riskGroups = BuildRiskGroups(request.RiskData, isJapanese);
        var riskTitleText = isJapanese ? "海外安全情報" : "Overseas Safety Info";
        // A blank update time leaves the text empty, which also removes the meta line from the
        // risk header's width and height in BuildRiskPanelLayout.
        var riskUpdatedText = string.IsNullOrWhiteSpace(request.RiskData.UpdatedAtDisplay)
            ? string.Empty
            : (isJapanese ? "更新 " : "Updated ") + request.RiskData.UpdatedAtDisplay.Trim();

        // The bar exists only when city windows are on and at least one city is given; otherwise
        // there is no bar and no zone to avoid.
        var clockBarRect = request.ShowClockCityWindows && request.Cities.Count > 0
            ? ResolveClockBarRect(outerSize, request, windowSizeMode)
            : Rectangle.Empty;
        var fixedObstacles = new List<Rectangle>();
        if (!clockBarRect.IsEmpty)
        {
            // The grown avoidance rectangle, not the bar itself, becomes the obstacle, so floating
            // windows stay ClockBarAvoidanceGap above or below it; fixed obstacles get no further
            // gap during placement.
            fixedObstacles.Add(BuildClockBarAvoidanceRect(clockBarRect));
        }

        // Shared and growing: PlaceFloatingWindow appends each resolved window here, so the call
        // order below (clock, risk, FX) decides who yields. A later window moves around an earlier
        // one, never the other way.
        var windowObstacles = new List<Rectangle>();
        // These bounds serve only as the size limit for the risk panel's column search; each
        // placement recomputes the same bounds from the request.
        var placementBounds = ResolvePlacementBounds(
            outerSize,
            request.PlacementTopMargin,
            request.PlacementBottomMargin,
            request.PlacementLeftMargin,
            request.PlacementRightMargin);

        // One measuring surface serves the whole pass; GDI+ objects are not shared between calls.
        using var measureBitmap = new Bitmap(1, 1);
        // A 1x1 bitmap is enough, since the graphics object is used only to measure text, never to
        // draw.
        using var graphics = Graphics.FromImage(measureBitmap);
        // Set before any measurement, as the rendering hint can change the widths MeasureString
        // reports.
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // The summary is measured at ResolveClockSummaryOverlayUiScale, which caps request.UiScale
        // by the canvas scale, while the risk and FX panels use request.UiScale directly.
        var preferredClockRect = request.ShowClockSummaryWindow && clockEntries.Count > 0
            ? PlaceAtAnchor(
                MeasureClockSummarySize(graphics, clockEntries, windowSizeMode, ResolveClockSummaryOverlayUiScale(outerSize, request.UiScale)),
                request.ClockAnchor,
                AppSettings.CreateDefaultClockWindowAnchor(),
                outerSize,
                request)
            : Rectangle.Empty;
        // An empty preferred rectangle comes back empty and is not added to the window obstacles,
        // so a hidden clock does not push the other windows.
        var resolvedClockRect = PlaceFloatingWindow(preferredClockRect, outerSize, fixedObstacles, windowObstacles, request);

        // The groups must be non-empty here because the column search takes a Max over them; the
        // result is a nullable tuple of layout and pixel size.
        var riskLayout = request.ShowRiskWindow && riskGroups.Count > 0
            ? BuildRiskPanelLayout(graphics, riskGroups, riskTitleText, riskUpdatedText, windowSizeMode, request.UiScale, request.FullHdCompactLayout, placementBounds.Size)
            : null;
        var preferredRiskRect = riskLayout is null
            ? Rectangle.Empty
            : PlaceAtAnchor(riskLayout.Value.Size, request.RiskAnchor, AppSettings.CreateDefaultRiskWindowAnchor(), outerSize, request);
        var resolvedRiskRect = PlaceFloatingWindow(preferredRiskRect, outerSize, fixedObstacles, windowObstacles, request);

        // The FX window needs no live data: MeasureFxSize sizes it from fixed sample labels and
        // rates, so it is placed whenever ShowFxWindow is on.
        var preferredFxRect = request.ShowFxWindow
            ? PlaceAtAnchor(
                MeasureFxSize(graphics, isJapanese, request.UtcNow, windowSizeMode, request.UiScale, request.FullHdCompactLayout),
                request.FxAnchor,
                AppSettings.CreateDefaultFxWindowAnchor(),
                outerSize,
                request)
            : Rectangle.Empty;
        var resolvedFxRect = PlaceFloatingWindow(preferredFxRect, outerSize, fixedObstacles, windowObstacles, request);

        // The clock bar fills both its preferred and resolved slots, because it is never moved;
        // the risk tuple is unwrapped to its layout, as its size is already in the risk
        // rectangles.
        return new OverlayWindowLayoutResult(
            resolvedClockRect,
            clockBarRect,
            resolvedRiskRect,
            resolvedFxRect,
            preferredClockRect,
            clockBarRect,
            preferredRiskRect,
            preferredFxRect,
            clockEntries,
            riskLayout?.Layout,
            riskGroups,
            riskTitleText,
            riskUpdatedText);
    }

    /// <summary>
    /// Floating windows keep a fixed gap inside the work-area margins; negative margins count as
    /// 0. Example: a 40 px taskbar at the bottom gives a bottom margin of 64.
    /// </summary>
    public static OverlaySafeMargins ResolveFloatingSafeMargins(OverlaySafeMargins safeMargins)
    {
        // Each side is raised to 0 before the gap is added, so a margin of -10 gives 24, not 14.
        return new OverlaySafeMargins(
            Math.Max(0, safeMargins.Left) + FloatingEdgeGap,
            Math.Max(0, safeMargins.Top) + FloatingEdgeGap,
            Math.Max(0, safeMargins.Right) + FloatingEdgeGap,
            Math.Max(0, safeMargins.Bottom) + FloatingEdgeGap);
    }

    /// <summary>
    /// Moves the desired rectangle inside the canvas less the margins, then, when it meets an
    /// obstacle, to the nearest place beside the obstacles that meets none. Window obstacles are
    /// kept a scaled gap away; fixed obstacles already carry their own gap. When no such place
    /// exists, the nearest place clear of the fixed obstacles with the least window overlap wins.
    /// </summary>
    public static Rectangle ResolveManualFloatingPlacement(
        Size canvasSize,
        Rectangle desiredRect,
        List<Rectangle> fixedObstacles,
        List<Rectangle> windowObstacles,
        int topMargin,
        int bottomMargin,
        int leftMargin,
        int rightMargin,
        float uiScale)
    {
        var bounds = ResolvePlacementBounds(canvasSize, topMargin, bottomMargin, leftMargin, rightMargin);
        // The desired rectangle is first slid fully inside the bounds; this clamped start, not
        // desiredRect, is what candidates are compared to by distance.
        var start = ClampInto(desiredRect, bounds);
        // The window gap scales with uiScale, with 6 passed as the minimum; it applies only to
        // window obstacles.
        var windowGap = ScaleInt(FloatingWindowGap, uiScale, 6);
        // Empty rectangles are dropped, so hidden windows and a missing clock bar block nothing.
        var hardObstacles = fixedObstacles.Where(rect => !rect.IsEmpty).ToList();
        // Window obstacles grow by the gap on every side, so a candidate that only touches the
        // grown rectangle still keeps the full gap from the real window.
        var softObstacles = windowObstacles
            .Where(rect => !rect.IsEmpty)
            .Select(rect => Rectangle.Inflate(rect, windowGap, windowGap))
            .ToList();
        var allObstacles = hardObstacles.Concat(softObstacles).ToList();
        // When the clamped start meets nothing, it is returned unchanged and no search runs.
        if (!allObstacles.Any(start.IntersectsWith))
        {
            return start;
        }

        // Candidates are built breadth first: every obstacle a candidate meets offers the four
        // places just beside it, three rounds deep, each clamped back inside the bounds.
        var candidates = new List<Rectangle> { start };
        // The frontier holds only the candidates added in the last round; earlier ones are not
        // expanded again.
        var frontier = new List<Rectangle> { start };
        // Three rounds bound the search: each candidate offers at most four places per obstacle it
        // meets, so the list stays small even with several windows.
        for (var round = 0; round < 3 && frontier.Count > 0; round++)
        {
            var next = new List<Rectangle>();
            foreach (var candidate in frontier)
            {
                foreach (var obstacle in allObstacles.Where(candidate.IntersectsWith))
                {
                    // Example: candidate (100,100,200,100) meeting obstacle (250,50,100,300)
                    // offers x = 250 - 200 = 50, x = 350, y = 50 - 100 = -50 and y = 350; the
                    // clamp then pulls y = -50 up to the bounds' top.
                    foreach (var moved in new[]
                    {
                        new Rectangle(obstacle.Left - candidate.Width, candidate.Top, candidate.Width, candidate.Height),
                        new Rectangle(obstacle.Right, candidate.Top, candidate.Width, candidate.Height),
                        new Rectangle(candidate.Left, obstacle.Top - candidate.Height, candidate.Width, candidate.Height),
                        new Rectangle(candidate.Left, obstacle.Bottom, candidate.Width, candidate.Height)
                    })
                    {
                        // Clamping can push a moved candidate back into the obstacle it left, for
                        // instance when that obstacle touches the bounds edge; such a candidate
                        // stays in the list but fails the clear test below.
                        var clamped = ClampInto(moved, bounds);
                        // Rectangle equality compares position and size, so a spot reached from
                        // two obstacles is kept once and not expanded twice.
                        if (!candidates.Contains(clamped))
                        {
                            candidates.Add(clamped);
                            next.Add(clamped);
                        }
                    }
                }
            }

            frontier = next;
        }

        // Clear means touching none of the fixed or grown window obstacles, which includes the
        // start only if it was already clear, and that case returned earlier.
        var clear = candidates.Where(candidate => !allObstacles.Any(candidate.IntersectsWith)).ToList();
        if (clear.Count > 0)
        {
            // Distance is between top-left corners; in the earlier example the left candidate at x
            // = 50 is 50² = 2500 from the start and beats the right one at 250² = 62500. OrderBy
            // is stable, so ties keep discovery order.
            return clear.OrderBy(candidate => DistanceSquared(candidate, start)).First();
        }

        // Staying off the clock bar ranks above avoiding other windows: only when every candidate
        // meets a fixed obstacle does the whole list become the pool.
        var clearOfFixed = candidates.Where(candidate => !hardObstacles.Any(candidate.IntersectsWith)).ToList();
        var pool = clearOfFixed.Count > 0 ? clearOfFixed : candidates;
        // Within the pool the least total overlap with the grown window obstacles wins, then the
        // nearest to the start.
        return pool
            .OrderBy(candidate => softObstacles.Sum(obstacle => OverlapArea(candidate, obstacle)))
            .ThenBy(candidate => DistanceSquared(candidate, start))
            .First();
    }

    /// <summary>
    /// The inverse of placing a window at an anchor: the rectangle's centre as fractions of the
    /// canvas less the margins, clamped to 0..1.
    /// </summary>
    public static WindowAnchorPosition ConvertFloatingPlacementRectCenterToAnchor(
        Rectangle rect,
        Size canvasSize,
        int topMargin,
        int bottomMargin,
        int leftMargin,
        int rightMargin)
    {
        var left = Math.Max(0, leftMargin);
        var top = Math.Max(0, topMargin);
        // Computed in doubles and at least 1, so the division below never divides by zero and
        // keeps fractions.
        var width = Math.Max(1d, canvasSize.Width - left - Math.Max(0, rightMargin));
        var height = Math.Max(1d, canvasSize.Height - top - Math.Max(0, bottomMargin));

        // Example: bounds from left and top margins of 24 on a 1920x1080 canvas with right 24 and
        // bottom 64 are 1872 by 992; a rect (810,420,300,200) has centre (960,520) and gives ((960
        // - 24) / 1872, (520 - 24) / 992) = (0.5, 0.5).
        return new WindowAnchorPosition
        {
            CenterX = Math.Clamp((rect.Left + (rect.Width / 2d) - left) / width, 0d, 1d),
            CenterY = Math.Clamp((rect.Top + (rect.Height / 2d) - top) / height, 0d, 1d)
        };
    }

    /// <summary>
    /// The bar grown by a fixed gap above and below; an empty bar gives an empty rectangle.
    /// </summary>
    public static Rectangle BuildClockBarAvoidanceRect(Rectangle clockBarRect)
    {
        // Example: bar (0,942,1920,60) becomes (0,926,1920,92); only the height grows, as the bar
        // already spans the work area.
        return clockBarRect.IsEmpty
            ? Rectangle.Empty
            : Rectangle.Inflate(clockBarRect, 0, ClockBarAvoidanceGap);
    }

    /// <summary>
    /// A few countries per drawn level, so the risk panel has content to size by before any
    /// advisory data has been fetched.
    /// </summary>
    public static MofaRiskData CreateSampleRiskData()
    {
        // Four countries at level 4, five at level 3 and six at level 2, so every group
        // BuildRiskGroups makes has content and the column search has more than two columns to
        // try.
        var countries = new[]
        {
            new MofaRiskCountry("AF", "Afghanistan", "アフガニスタン", 4),
            new MofaRiskCountry("SY", "Syria", "シリア", 4),
            new MofaRiskCountry("YE", "Yemen", "イエメン", 4),
            new MofaRiskCountry("UA", "Ukraine", "ウクライナ", 4),
            new MofaRiskCountry("IQ", "Iraq", "イラク", 3),
            new MofaRiskCountry("LY", "Libya", "リビア", 3),
            new MofaRiskCountry("SO", "Somalia", "ソマリア", 3),
            new MofaRiskCountry("SD", "Sudan", "スーダン", 3),
            new MofaRiskCountry("ML", "Mali", "マリ", 3),
            new MofaRiskCountry("IL", "Israel", "イスラエル", 2),
            new MofaRiskCountry("LB", "Lebanon", "レバノン", 2),
            new MofaRiskCountry("MM", "Myanmar", "ミャンマー", 2),
            new MofaRiskCountry("NG", "Nigeria", "ナイジェリア", 2),
            new MofaRiskCountry("PK", "Pakistan", "パキスタン", 2),
            new MofaRiskCountry("VE", "Venezuela", "ベネズエラ", 2)
        };

        // Keyed case-insensitively like MofaRiskDataMapper's dictionary; the blank update time
        // means the sample panel shows no update text.
        return new MofaRiskData(
            countries,
            countries.ToDictionary(country => country.CountryCode, StringComparer.OrdinalIgnoreCase),
            string.Empty);
    }

    private static Rectangle ResolveClockBarRect(Size outerSize, OverlayWindowLayoutRequest request, string windowSizeMode)
    {
        // The bar spans the work area, since its entries sit under their cities' map positions.
        var workArea = ResolvePlacementBounds(
            outerSize,
            request.WorkAreaTopMargin,
            request.WorkAreaBottomMargin,
            request.WorkAreaLeftMargin,
            request.WorkAreaRightMargin);
        // The bar height comes from the clock bar metrics for the mode and scale, so the bar and
        // the clock bar drawing share one height.
        var height = ClockBarLayoutMetricsResolver.Resolve(windowSizeMode, request.UiScale).BubbleHeight;
        var anchor = AppSettings.NormalizeAnchor(request.ClockBarAnchor, AppSettings.CreateDefaultClockBarWindowAnchor());
        // The anchor's CenterY is a fraction of the whole canvas height, not of the work area.
        // Example: 0.9 × 1080 = 972, less half a 60 px bar gives top 942.
        var top = (int)Math.Round((anchor.CenterY * outerSize.Height) - (height / 2d));
        // The upper limit is kept at least workArea.Top, because Math.Clamp throws when its
        // minimum exceeds its maximum; a bar taller than the work area therefore sits at the work
        // area's top.
        top = Math.Clamp(top, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - height));
        return new Rectangle(workArea.Left, top, workArea.Width, height);
    }

    private static Rectangle PlaceAtAnchor(
        Size size,
        WindowAnchorPosition anchor,
        WindowAnchorPosition fallbackAnchor,
        Size outerSize,
        OverlayWindowLayoutRequest request)
    {
        var bounds = ResolvePlacementBounds(
            outerSize,
            request.PlacementTopMargin,
            request.PlacementBottomMargin,
            request.PlacementLeftMargin,
            request.PlacementRightMargin);
        // The window's own default anchor is handed in as the fallback for NormalizeAnchor.
        var normalized = AppSettings.NormalizeAnchor(anchor, fallbackAnchor);
        // Example: bounds (24,24,1872,992) and anchor (0.5,0.5) give centre (960,520); a 300x200
        // window then starts at (810,420), the inverse of
        // ConvertFloatingPlacementRectCenterToAnchor.
        var centerX = bounds.Left + (normalized.CenterX * bounds.Width);
        var centerY = bounds.Top + (normalized.CenterY * bounds.Height);
        return ClampInto(
            new Rectangle(
                (int)Math.Round(centerX - (size.Width / 2d)),
                (int)Math.Round(centerY - (size.Height / 2d)),
                size.Width,
                size.Height),
            bounds);
    }

    private static Rectangle PlaceFloatingWindow(
        Rectangle preferredRect,
        Size outerSize,
        List<Rectangle> fixedObstacles,
        List<Rectangle> windowObstacles,
        OverlayWindowLayoutRequest request)
    {
        if (preferredRect.IsEmpty)
        {
            return Rectangle.Empty;
        }

        var resolved = ResolveManualFloatingPlacement(
            outerSize,
            preferredRect,
            fixedObstacles,
            windowObstacles,
            request.PlacementTopMargin,
            request.PlacementBottomMargin,
            request.PlacementLeftMargin,
            request.PlacementRightMargin,
            request.UiScale);
        // The resolved rectangle, not the preferred one, becomes an obstacle, so later windows
        // avoid where this one actually ended up.
        windowObstacles.Add(resolved);
        return resolved;
    }

    /// <summary>
    /// The canvas less the margins, at least 1 px each way; negative margins count as 0.
    /// </summary>
    private static Rectangle ResolvePlacementBounds(Size canvasSize, int topMargin, int bottomMargin, int leftMargin, int rightMargin)
    {
        var left = Math.Max(0, leftMargin);
        var top = Math.Max(0, topMargin);
        // Example: a 1920x1080 canvas with margins top 24, bottom 64, left 24, right 24 gives
        // (24,24,1872,992); margins wider than the canvas leave a 1 px strip.
        var width = Math.Max(1, canvasSize.Width - left - Math.Max(0, rightMargin));
        var height = Math.Max(1, canvasSize.Height - top - Math.Max(0, bottomMargin));
        return new Rectangle(left, top, width, height);
    }

    /// <summary>
    /// Slides the rectangle inside the bounds; one larger than the bounds starts at their left or
    /// top edge.
    /// </summary>
    private static Rectangle ClampInto(Rectangle rect, Rectangle bounds)
    {
        // Example: (1900,10,100,50) in (0,0,1920,1080) gives x = max(0, min(1900, 1820)) = 1820. A
        // 2000 px wide rectangle gives min(…, -80) and then max(0, -80) = 0, so it starts at the
        // left edge and overhangs the right.
        var x = Math.Max(bounds.Left, Math.Min(rect.Left, bounds.Right - rect.Width));
        var y = Math.Max(bounds.Top, Math.Min(rect.Top, bounds.Bottom - rect.Height));
        return new Rectangle(x, y, rect.Width, rect.Height);
    }

    private static long DistanceSquared(Rectangle left, Rectangle right)
    {
        // Computed in long, since squaring pixel differences near the int range would overflow
        // int.
        long dx = left.X - right.X;
        long dy = left.Y - right.Y;
        return (dx * dx) + (dy * dy);
    }

    private static long OverlapArea(Rectangle left, Rectangle right)
    {
        // Rectangle.Intersect returns an empty rectangle when the two do not meet, so the area is
        // then 0; the cast to long comes before the multiply.
        var overlap = Rectangle.Intersect(left, right);
        return (long)overlap.Width * overlap.Height;
    }

    /// <summary>
    /// One entry per city in map order, west to east, as the clock bar shows them. The reference
    /// city is Tokyo, or the first city without it; an entry shows its day text only when its
    /// local date differs from the reference city's.
    /// </summary>
    private static List<OverlayClockSummaryEntry> BuildClockEntries(IReadOnlyList<ClockCityDefinition> cities, string language, DateTime utcNow)
    {
        var isJapanese = IsJapanese(language);
        // Sorted by normalized map longitude so the summary lists cities in the same left-to-right
        // order as the clock bar.
        var entries = cities
            .OrderBy(city => ClockCityMapLayout.NormalizeLongitudeForMap(city.Longitude))
            .Select(city =>
            {
                var localTime = ClockTimeResolver.GetLocalTime(utcNow, city);
                // Japanese day text indexes the weekday string by DayOfWeek, where Sunday is 0,
                // giving text such as "4/7(火)"; English uses the en-US culture for names such as
                // "Tue". LocalDateKey is a yyyy-MM-dd key compared below.
                return new OverlayClockSummaryEntry(
                    isJapanese ? city.JapaneseName : city.EnglishName,
                    isJapanese
                        ? $"{localTime.ToString("M/d", CultureInfo.InvariantCulture)}({"日月火水木金土"[(int)localTime.DayOfWeek]})"
                        : localTime.ToString("ddd, MMM d", CultureInfo.GetCultureInfo("en-US")),
                    localTime.ToString("HH:mm", CultureInfo.InvariantCulture),
                    localTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    string.Equals(city.JapaneseName, "東京", StringComparison.Ordinal)
                        || string.Equals(city.EnglishName, "Tokyo", StringComparison.OrdinalIgnoreCase),
                    false);
            })
            .ToList();
        // An empty city list returns early, because the reference lookup below reads entries[0].
        if (entries.Count == 0)
        {
            return entries;
        }

        // Only the first Tokyo entry counts if there are several. Example: with Tokyo on one date
        // and a western city still on the previous day, that city gets ShowDayText while cities
        // sharing Tokyo's date do not.
        var referenceDateKey = (entries.FirstOrDefault(entry => entry.IsTokyoReference) ?? entries[0]).LocalDateKey;
        return entries
            .Select(entry => entry with { ShowDayText = !string.Equals(entry.LocalDateKey, referenceDateKey, StringComparison.Ordinal) })
            .ToList();
    }

    /// <summary>
    /// Groups for levels 4, 3 and 2, in that order, each with its countries in data order; a level
    /// without countries gets no group.
    /// </summary>
    private static List<OverlayRiskGroup> BuildRiskGroups(MofaRiskData riskData, bool isJapanese)
    {
        var groups = new List<OverlayRiskGroup>();
        foreach (var level in new[] { 4, 3, 2 })
        {
            // A country's name falls back to the other language when blank, so mapper data that
            // has only Japanese names still shows names in English mode.
            var countries = riskData.Countries
                .Where(country => country.MaxRiskLevel == level)
                .Select(country => isJapanese
                    ? (string.IsNullOrWhiteSpace(country.JapaneseName) ? country.EnglishName : country.JapaneseName)
                    : (string.IsNullOrWhiteSpace(country.EnglishName) ? country.JapaneseName : country.EnglishName))
                .ToList();
            if (countries.Count == 0)
            {
                continue;
            }

            // The level-4 and level-3 notes are matched exactly; level 2 falls into the default
            // note, the only level left in the loop.
            groups.Add(new OverlayRiskGroup(
                isJapanese ? $"レベル{level}" : $"Level {level}",
                RiskVisualPalette.GetLevelColor(level),
                level switch
                {
                    4 => isJapanese ? "退避勧告" : "Evacuate",
                    3 => isJapanese ? "渡航中止勧告" : "Do not travel",
                    _ => isJapanese ? "不要不急の渡航中止" : "Avoid non-essential travel"
                },
                countries));
        }

        return groups;
    }

    /// <summary>
    /// The size the composer's summary panel needs: city, day and time columns under a header with
    /// the reference city, one row per city other than the reference city.
    /// </summary>
    private static Size MeasureClockSummarySize(Graphics graphics, IReadOnlyList<OverlayClockSummaryEntry> entries, string windowSizeMode, float uiScale)
    {
        // Callers pass a non-empty list, since this reads entries[0] and takes Max over the
        // visible entries.
        var referenceEntry = entries.FirstOrDefault(entry => entry.IsTokyoReference) ?? entries[0];
        var visibleEntries = entries.Where(entry => !entry.IsTokyoReference).ToList();
        // With the reference city alone, it is shown as a row as well, so the panel never has zero
        // rows.
        if (visibleEntries.Count == 0)
        {
            visibleEntries = entries.ToList();
        }

        var titleTextSize = GetClockSummaryOverlayWindowTextSize(windowSizeMode, uiScale);
        var bodyTextSize = GetClockSummaryOverlayBodyTextSize(windowSizeMode, uiScale);
        using var titleFont = new Font(OverlayFontFamilyName, titleTextSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var cityFont = new Font(OverlayFontFamilyName, bodyTextSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var dayFont = new Font(OverlayFontFamilyName, bodyTextSize, FontStyle.Regular, GraphicsUnit.Pixel);
        using var timeFont = new Font(OverlayFontFamilyName, bodyTextSize, FontStyle.Bold, GraphicsUnit.Pixel);

        var cityColumnWidth = visibleEntries.Max(entry => MeasureTextWidth(graphics, entry.CityName, cityFont));
        // The reference entry's day and time widths count even though its row is hidden; day text
        // of other rows counts only where ShowDayText is set.
        var dayColumnWidth = Math.Max(
            MeasureTextWidth(graphics, referenceEntry.DayText, dayFont),
            visibleEntries.Max(entry => entry.ShowDayText ? MeasureTextWidth(graphics, entry.DayText, dayFont) : 0f));
        var timeColumnWidth = Math.Max(
            MeasureTextWidth(graphics, referenceEntry.TimeText, timeFont),
            visibleEntries.Max(entry => MeasureTextWidth(graphics, entry.TimeText, timeFont)));
        var columnGap = GetClockSummaryOverlayColumnGap(windowSizeMode, uiScale);
        var columnsWidth = cityColumnWidth + columnGap + timeColumnWidth;
        // The day column and its gap are added only when some day text has width.
        if (dayColumnWidth > 0f)
        {
            columnsWidth += columnGap + dayColumnWidth;
        }

        // The header is measured with the reference city's name in the title font, plus the two
        // divider spacings below it.
        var contentTop = (int)Math.Ceiling(
            GetClockSummaryOverlayTopPadding(windowSizeMode, uiScale)
            + MeasureTextHeight(graphics, referenceEntry.CityName, titleFont)
            + GetClockSummaryOverlayDividerTopSpacing(windowSizeMode, uiScale)
            + GetClockSummaryOverlayDividerBottomSpacing(windowSizeMode, uiScale));
        // Row height comes from fixed sample texts, so it does not change with the cities chosen.
        var rowHeight = Math.Max(
            MeasureTextHeight(graphics, "東京", cityFont),
            Math.Max(MeasureTextHeight(graphics, "4/7(火)", dayFont), MeasureTextHeight(graphics, "00:00", timeFont)));
        var rowGap = GetClockSummaryOverlayRowGap(windowSizeMode, uiScale);

        // Example: four visible rows add four row heights and three row gaps to contentTop and the
        // bottom padding.
        return new Size(
            (int)Math.Ceiling(columnsWidth) + (GetClockSummaryOverlayInnerPadding(windowSizeMode, uiScale) * 2),
            contentTop
                + (visibleEntries.Count * rowHeight)
                + ((visibleEntries.Count - 1) * rowGap)
                + GetClockSummaryOverlayBottomPadding(windowSizeMode, uiScale));
    }

    /// <summary>
    /// The size the composer's FX panel needs for five rates: a title with the update time below it
    /// right-aligned, then a label column and a right-aligned rate column, sized by sample rates.
    /// </summary>
    private static Size MeasureFxSize(Graphics graphics, bool isJapanese, DateTime utcNow, string windowSizeMode, float uiScale, bool fullHdCompactLayout)
    {
        // The Kind is forced to UTC before adding nine hours, so the meta text shows Japan time
        // whatever Kind the request carried.
        var updateTokyo = DateTime.SpecifyKind(utcNow, DateTimeKind.Utc).AddHours(9);
        var metaText = isJapanese
            ? $"更新 {updateTokyo.ToString("M月d日 HH:mm", CultureInfo.GetCultureInfo("ja-JP"))}"
            : $"Updated {updateTokyo.ToString("MMM d, HH:mm", CultureInfo.InvariantCulture)}";
        var labels = isJapanese
            ? new[] { "1米ドル", "1英ポンド", "1ユーロ", "1カナダドル", "1豪ドル" }
            : new[] { "1 USD", "1 GBP", "1 EUR", "1 CAD", "1 AUD" };
        // Fixed sample rates size the columns, so the panel keeps one size when live rates change.
        var values = isJapanese
            ? new[] { "149.80円", "191.25円", "161.40円", "110.10円", "97.65円" }
            : new[] { "149.80 JPY", "191.25 JPY", "161.40 JPY", "110.10 JPY", "97.65 JPY" };

        var windowTextSize = GetFxOverlayWindowTextSize(windowSizeMode, uiScale, fullHdCompactLayout);
        using var titleFont = new Font(OverlayFontFamilyName, GetFxOverlayTitleTextSize(windowTextSize), FontStyle.Regular, GraphicsUnit.Pixel);
        using var metaFont = new Font(OverlayFontFamilyName, GetFxOverlayMetaTextSize(windowTextSize, fullHdCompactLayout), FontStyle.Regular, GraphicsUnit.Pixel);
        using var labelFont = new Font(OverlayFontFamilyName, GetFxOverlayBodyTextSize(windowTextSize, fullHdCompactLayout), FontStyle.Regular, GraphicsUnit.Pixel);
        using var valueFont = new Font(OverlayFontFamilyName, GetFxOverlayValueTextSize(windowTextSize, fullHdCompactLayout), FontStyle.Regular, GraphicsUnit.Pixel);

        // The gap is narrowed by 4 px with a floor of 6, the same as the comment on
        // GetFxOverlayColumnGap describes for the composer.
        var columnGap = Math.Max(6f, GetFxOverlayColumnGap(windowSizeMode, uiScale, fullHdCompactLayout) - 4f);
        var tableWidth = labels.Max(label => MeasureTextWidth(graphics, label, labelFont))
            + columnGap
            + values.Max(value => MeasureTextWidth(graphics, value, valueFont));
        // The update time sits 2 px in from the right content edge and must fit at its full size.
        var titleText = isJapanese ? "参考為替" : "FX";
        // The panel is as wide as the wider of the table and the header.
        var headerWidth = Math.Max(
            MeasureTextWidth(graphics, titleText, titleFont),
            MeasureTextWidth(graphics, metaText, metaFont) + 4f);
        var headerHeight = MeasureTextHeight(graphics, titleText, titleFont)
            + GetFxOverlayHeaderLineGap()
            + MeasureTextHeight(graphics, "00:00", metaFont);
        var contentTop = (int)Math.Ceiling(
            GetFxOverlayHeaderTopPadding(fullHdCompactLayout)
            + headerHeight
            + GetFxOverlayDividerTopSpacing(fullHdCompactLayout)
            + GetFxOverlayDividerBottomSpacing(fullHdCompactLayout));
        // The row is the value font's line height plus row padding, but not below the minimum row
        // height.
        var rowHeight = Math.Max(
            (int)Math.Ceiling(valueFont.GetHeight(graphics)) + GetFxOverlayRowPadding(windowSizeMode, uiScale, fullHdCompactLayout),
            GetFxOverlayRowMinHeight(windowSizeMode, uiScale, fullHdCompactLayout));

        // Height is the header block plus five rows, one per sample label, plus the bottom
        // padding.
        return new Size(
            (int)Math.Ceiling(Math.Max(tableWidth, headerWidth)) + (GetFxOverlayInnerPadding(windowSizeMode, uiScale, fullHdCompactLayout) * 2),
            contentTop + (labels.Length * rowHeight) + GetFxOverlayBottomPadding(fullHdCompactLayout));
    }

    /// <summary>
    /// Lays the risk groups out in a common number of columns: starting from two, up to eight,
    /// columns are added until the panel is no taller than 60% of the placement area, or until one
    /// more would make it wider than half of it.
    /// </summary>
    private static (OverlayRiskPanelLayout Layout, Size Size)? BuildRiskPanelLayout(
        Graphics graphics,
        IReadOnlyList<OverlayRiskGroup> groups,
        string titleText,
        string updatedText,
        string windowSizeMode,
        float uiScale,
        bool fullHdCompactLayout,
        Size placementSize)
    {
        (OverlayRiskPanelLayout Layout, Size Size)? chosen = null;
        // Example: groups of 4, 5 and 6 countries try two to six columns; groups of one country
        // still try two.
        var maxColumns = Math.Min(MaxRiskColumns, Math.Max(2, groups.Max(group => group.Countries.Count)));
        for (var columnLimit = 2; columnLimit <= maxColumns; columnLimit++)
        {
            var candidate = BuildRiskPanelLayout(graphics, groups, titleText, updatedText, windowSizeMode, uiScale, fullHdCompactLayout, columnLimit);
            // The first candidate is always accepted, even when too wide, so the method returns a
            // layout whenever it is called.
            if (chosen is not null && candidate.Size.Width > placementSize.Width / 2)
            {
                break;
            }

            chosen = candidate;
            // Example: a placement area 992 px tall allows 595.2 px, so the first layout at or
            // under that height ends the search.
            if (candidate.Size.Height <= placementSize.Height * 0.6)
            {
                break;
            }
        }

        return chosen;
    }

    private static (OverlayRiskPanelLayout Layout, Size Size) BuildRiskPanelLayout(
        Graphics graphics,
        IReadOnlyList<OverlayRiskGroup> groups,
        string titleText,
        string updatedText,
        string windowSizeMode,
        float uiScale,
        bool fullHdCompactLayout,
        int columnLimit)
    {
        var isLarge = IsLarge(windowSizeMode);
        // The title and meta sizes are the FX panel's, so both panel headers match.
        var titleFontSize = GetFxOverlayTitleTextSize(GetFxOverlayWindowTextSize(windowSizeMode, uiScale, fullHdCompactLayout));
        var metaFontSize = GetFxOverlayMetaTextSize(titleFontSize, fullHdCompactLayout);
        var groupFontSize = ScaleFloat(isLarge ? 15f : 13f, uiScale, 9f);
        var groupNoteFontSize = ScaleFloat(isLarge ? 13f : 11.5f, uiScale, 8f);
        var bodyFontSize = ScaleFloat(isLarge ? 14f : 12.5f, uiScale, 8f);
        var innerPadding = GetFxOverlayInnerPadding(windowSizeMode, uiScale, fullHdCompactLayout);
        var headerTopPadding = GetFxOverlayHeaderTopPadding(fullHdCompactLayout);
        var headerMinGap = ScaleInt(12, uiScale, 8);
        var metaRightInset = 2;
        var dividerTopSpacing = GetFxOverlayDividerTopSpacing(fullHdCompactLayout);
        var dividerBottomSpacing = GetFxOverlayDividerBottomSpacing(fullHdCompactLayout);
        var sectionHorizontalInset = ScaleInt(6, uiScale, 3);
        var sectionInnerPadding = ScaleInt(10, uiScale, 6);
        var sectionTopPadding = ScaleInt(6, uiScale, 4);
        var sectionHeaderGap = ScaleInt(4, uiScale, 2);
        var sectionBottomPadding = ScaleInt(6, uiScale, 4);
        var sectionGap = ScaleInt(8, uiScale, 4);
        var columnGap = ScaleInt(14, uiScale, 8);
        var countryMarkerSize = ScaleInt(8, uiScale, 5);
        var countryTextOffsetX = countryMarkerSize + ScaleFloat(6f, uiScale, 4f);
        var countryTrailingSafetyPadding = ScaleFloat(4f, uiScale, 2f);
        var groupNoteGap = ScaleInt(8, uiScale, 4);

        using var titleFont = new Font(OverlayFontFamilyName, titleFontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var metaFont = new Font(OverlayFontFamilyName, metaFontSize, FontStyle.Regular, GraphicsUnit.Pixel);
        using var groupFont = new Font(OverlayFontFamilyName, groupFontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var groupNoteFont = new Font(OverlayFontFamilyName, groupNoteFontSize, FontStyle.Regular, GraphicsUnit.Pixel);
        using var countryFont = new Font(OverlayFontFamilyName, bodyFontSize, FontStyle.Regular, GraphicsUnit.Pixel);

        // Country rows are at least as tall as the text the composer centres the marker against.
        var rowHeight = Math.Max(
            ScaleInt(20, uiScale, 14),
            MeasureRiskTextHeight(graphics, RiskRowHeightSampleText, countryFont) + ScaleInt(2, uiScale, 1));
        var groupLayouts = new List<OverlayRiskGroupLayout>();
        var sectionsWidth = 0f;
        foreach (var group in groups)
        {
            // Example: 5 countries with a limit of 4 take 4 columns and ceil(5 / 4) = 2 rows, and
            // the line below reduces that to ceil(5 / 2) = 3 columns.
            var columnCount = Math.Max(1, Math.Min(columnLimit, group.Countries.Count));
            var rowCount = Math.Max(1, (int)Math.Ceiling(group.Countries.Count / (double)columnCount));
            // With the rows fixed, the columns are filled column-major, so fewer may be needed.
            columnCount = Math.Max(1, (int)Math.Ceiling(group.Countries.Count / (double)rowCount));
            var columnWidths = new float[columnCount];
            for (var index = 0; index < group.Countries.Count; index++)
            {
                // Countries fill columns top to bottom: with 2 rows, indices 0 and 1 go to column
                // 0, 2 and 3 to column 1, and 4 to column 2.
                var column = index / rowCount;
                // A column is as wide as its widest entry, counting the marker offset and the
                // trailing padding.
                columnWidths[column] = Math.Max(
                    columnWidths[column],
                    countryTextOffsetX + MeasureTextWidth(graphics, group.Countries[index], countryFont) + countryTrailingSafetyPadding);
            }

            var labelWidth = MeasureTextWidth(graphics, group.Label, groupFont);
            var hasNote = !string.IsNullOrWhiteSpace(group.Note);
            var noteHeight = hasNote ? MeasureTextHeight(graphics, group.Note, groupNoteFont) : 0f;
            // A header without a note has a note height of 0, so the label alone sets its height.
            var headerHeight = Math.Max(MeasureTextHeight(graphics, group.Label, groupFont), noteHeight);
            // The composer starts the note at the rounded-up label width plus the note gap.
            var headerWidth = hasNote
                ? (float)Math.Ceiling(labelWidth) + groupNoteGap + MeasureTextWidth(graphics, group.Note, groupNoteFont)
                : labelWidth;
            // Each column is rounded up before summing, and columnCount - 1 gaps separate them.
            var columnsWidth = columnWidths.Sum(width => (float)Math.Ceiling(width)) + ((columnCount - 1) * columnGap);
            var totalWidth = Math.Max(columnsWidth, headerWidth);
            // The section height depends on its own row count only, so groups in one panel can
            // differ in height.
            var sectionHeight = sectionTopPadding + (int)Math.Ceiling(headerHeight) + sectionHeaderGap + (rowCount * rowHeight) + sectionBottomPadding;
            // All sections share the widest group's width.
            sectionsWidth = Math.Max(sectionsWidth, totalWidth);
            groupLayouts.Add(new OverlayRiskGroupLayout(
                group,
                columnCount,
                rowCount,
                totalWidth,
                sectionHeight,
                headerHeight,
                labelWidth,
                noteHeight,
                columnWidths));
        }

        // Sections reach SectionHorizontalInset past the content edges on both sides.
        var contentWidth = (int)Math.Ceiling(sectionsWidth) + (sectionInnerPadding * 2) - (sectionHorizontalInset * 2);
        // The update text adds the minimum gap and the right inset to the title width only when it
        // is present.
        var headerContentWidth = MeasureTextWidth(graphics, titleText, titleFont)
            + (string.IsNullOrWhiteSpace(updatedText) ? 0f : headerMinGap + MeasureTextWidth(graphics, updatedText, metaFont) + metaRightInset);
        contentWidth = Math.Max(contentWidth, (int)Math.Ceiling(headerContentWidth));
        var headerHeightTotal = Math.Max(
            MeasureTextHeight(graphics, titleText, titleFont),
            string.IsNullOrWhiteSpace(updatedText) ? 0 : MeasureTextHeight(graphics, "00:00", metaFont));
        // RiskHeaderBottomExtra is added to the header block here, matching the extra bottom
        // padding the composer uses for the header.
        var contentTop = (int)Math.Ceiling(headerTopPadding + headerHeightTotal + RiskHeaderBottomExtra + dividerTopSpacing + dividerBottomSpacing);
        var width = contentWidth + (innerPadding * 2);
        // The composer stretches the last section down to the bottom less this bias.
        var bottomBias = Math.Max(2, innerPadding - sectionHorizontalInset);
        // Sections are stacked with SectionGap between neighbours, none after the last, then the
        // bottom bias.
        var height = contentTop
            + groupLayouts.Sum(group => group.SectionHeight)
            + (Math.Max(0, groupLayouts.Count - 1) * sectionGap)
            + bottomBias;

        // ContentLeft and ContentRight are offsets from the panel's left edge; MetaStartRatio is
        // always 1 from this method.
        var layout = new OverlayRiskPanelLayout(
            TitleFontSize: titleFontSize,
            MetaFontSize: metaFontSize,
            GroupFontSize: groupFontSize,
            GroupNoteFontSize: groupNoteFontSize,
            BodyFontSize: bodyFontSize,
            MetaRightInset: metaRightInset,
            MetaStartRatio: 1f,
            InnerPadding: innerPadding,
            DividerTopSpacing: dividerTopSpacing,
            DividerBottomSpacing: dividerBottomSpacing,
            ContentTop: contentTop,
            ContentLeft: innerPadding,
            ContentRight: width - innerPadding,
            HeaderTopPadding: headerTopPadding,
            HeaderMinGap: headerMinGap,
            DividerInset: ScaleFloat(8f, uiScale, 4f),
            CornerRadius: GetSharedOverlayCornerRadius(uiScale, fullHdCompactLayout),
            BorderWidth: GetSharedOverlayBorderWidth(fullHdCompactLayout),
            InnerInset: GetSharedOverlayInnerInset(fullHdCompactLayout),
            InnerBorderWidth: GetSharedOverlayInnerBorderWidth(fullHdCompactLayout),
            SectionHorizontalInset: sectionHorizontalInset,
            SectionInnerPadding: sectionInnerPadding,
            SectionTopPadding: sectionTopPadding,
            SectionHeaderGap: sectionHeaderGap,
            SectionBottomPadding: sectionBottomPadding,
            SectionGap: sectionGap,
            SectionRadius: ScaleFloat(8f, uiScale, 4f),
            SectionBorderWidth: 1f,
            ColumnGap: columnGap,
            RowHeight: rowHeight,
            CountryMarkerSize: countryMarkerSize,
            CountryTextOffsetX: countryTextOffsetX,
            CountryTrailingSafetyPadding: countryTrailingSafetyPadding,
            GroupNoteGap: groupNoteGap,
            Groups: groupLayouts);
        return (layout, new Size(width, height));
    }

    private static bool IsLarge(string? windowSizeMode)
    {
        // The mode is normalized first, so any value that normalizes to Large counts, whatever its
        // case.
        return string.Equals(AppSettings.NormalizeWindowSizeMode(windowSizeMode), AppSettings.WindowSizeModeLarge, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsJapanese(string? language)
    {
        return string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase);
    }

    private static int ScaleInt(int value, float uiScale, int minimum)
    {
        // The scale is normalized before each use, so callers may pass a raw uiScale.
        return ClockBarLayoutMetricsResolver.ScaleInt(value, ClockBarLayoutMetricsResolver.NormalizeUiScale(uiScale), minimum);
    }

    private static float ScaleFloat(float value, float uiScale, float minimum)
    {
        return ClockBarLayoutMetricsResolver.ScaleFloat(value, ClockBarLayoutMetricsResolver.NormalizeUiScale(uiScale), minimum);
    }

    /// <summary>
    /// The composer's measures: typographic width and rounded-up typographic height of one line.
    /// </summary>
    private static float MeasureTextWidth(Graphics graphics, string text, Font font)
    {
        // GenericTypographic leaves out the padding MeasureString otherwise adds, and an
        // int.MaxValue width keeps the text on one line.
        return graphics.MeasureString(text, font, int.MaxValue, StringFormat.GenericTypographic).Width;
    }

    private static int MeasureTextHeight(Graphics graphics, string text, Font font)
    {
        return (int)Math.Ceiling(graphics.MeasureString(text, font, int.MaxValue, StringFormat.GenericTypographic).Height);
    }

    private static int MeasureRiskTextHeight(Graphics graphics, string text, Font font)
    {
        // Unlike MeasureTextHeight, this uses the default string format, so the height includes
        // GDI+'s extra padding and risk rows come out somewhat taller.
        return (int)Math.Ceiling(graphics.MeasureString(text, font).Height);
    }
}
