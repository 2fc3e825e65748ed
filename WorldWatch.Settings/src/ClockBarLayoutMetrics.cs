/*
 * Produces the font sizes and pixel dimensions used to lay out the clock bar, from one of two
 * fixed presets. Large applies only when the mode normalises to "large", so null or unknown modes
 * get the small preset. CreateMetrics derives the vertical padding and the bubble height from the
 * row heights. The scaled overload then multiplies each preset value by a clamped UI scale,
 * applying a minimum floor to each one.
 */
namespace WorldWatch.Settings;

public readonly record struct ClockBarLayoutMetrics(
    bool IsLarge,
    float CityTextSize,
    float TimeTextSize,
    float DateChipSingleLineFontMaxSize,
    float DateChipTopFontMaxSize,
    float DateChipBottomFontMaxSize,
    int BubbleHeight,
    int BubbleTopPadding,
    int BubbleBottomPadding,
    int HorizontalPadding,
    int CityRowHeight,
    int TimeRowHeight,
    int LineGap,
    int DateSideColumnWidth,
    int DateChipWidth,
    int DateChipHeight,
    int DateChipHostHeight,
    float CityTimeContainerWidth);

public static class ClockBarLayoutMetricsResolver
{
    public static ClockBarLayoutMetrics Resolve(string? windowSizeMode)
    {
        if (string.Equals(AppSettings.NormalizeWindowSizeMode(windowSizeMode), AppSettings.WindowSizeModeLarge, StringComparison.OrdinalIgnoreCase))
        {
            return CreateMetrics(
                isLarge: true,
                cityTextSize: 18.5f,
                timeTextSize: 18.5f,
                dateChipSingleLineFontMaxSize: 18f,
                dateChipTopFontMaxSize: 10f,
                dateChipBottomFontMaxSize: 9f,
                horizontalPadding: 14,
                cityRowHeight: 22,
                timeRowHeight: 22,
                lineGap: 1,
                dateSideColumnWidth: 112,
                dateChipWidth: 108,
                dateChipHeight: 46,
                dateChipHostHeight: 50,
                cityTimeContainerWidth: 86f);
        }

        return CreateMetrics(
            isLarge: false,
            cityTextSize: 16f,
            timeTextSize: 16.5f,
            dateChipSingleLineFontMaxSize: 15.5f,
            dateChipTopFontMaxSize: 9f,
            dateChipBottomFontMaxSize: 8f,
            horizontalPadding: 11,
            cityRowHeight: 18,
            timeRowHeight: 18,
            lineGap: 1,
            dateSideColumnWidth: 98,
            dateChipWidth: 94,
            dateChipHeight: 38,
            dateChipHostHeight: 41,
            cityTimeContainerWidth: 76f);
    }

    /// <summary>
    /// A scale within 0.001 of 1 returns the preset unchanged. For large at 0.6, each row computes
    /// 22×0.6 ≈ 13, which is raised to the floor of 18. The padding computes 4×0.6 ≈ 2, which
    /// already meets its floor of 2. The bubble computes 53×0.6 ≈ 32 and is raised to its floor of
    /// 36, but the content height 18+1+18+2×2 = 41 wins.
    /// </summary>
    public static ClockBarLayoutMetrics Resolve(string? windowSizeMode, float uiScale)
    {
        var metrics = Resolve(windowSizeMode);
        var normalizedScale = NormalizeUiScale(uiScale);
        if (Math.Abs(normalizedScale - 1f) < 0.001f)
        {
            return metrics;
        }

        var cityRowHeight = ScaleInt(metrics.CityRowHeight, normalizedScale, 18);
        var timeRowHeight = ScaleInt(metrics.TimeRowHeight, normalizedScale, 18);
        var lineGap = ScaleInt(metrics.LineGap, normalizedScale, 1);
        var bubbleTopPadding = ScaleInt(metrics.BubbleTopPadding, normalizedScale, 2);
        // The content height is built from the already-floored values, so the bubble can never be
        // shorter than the rows and padding it contains, even when the floors push the rows up.
        var contentHeight = cityRowHeight + lineGap + timeRowHeight + (bubbleTopPadding * 2);

        return new ClockBarLayoutMetrics(
            metrics.IsLarge,
            ScaleFloat(metrics.CityTextSize, normalizedScale, 8f),
            ScaleFloat(metrics.TimeTextSize, normalizedScale, 8f),
            ScaleFloat(metrics.DateChipSingleLineFontMaxSize, normalizedScale, 8f),
            ScaleFloat(metrics.DateChipTopFontMaxSize, normalizedScale, 7f),
            ScaleFloat(metrics.DateChipBottomFontMaxSize, normalizedScale, 7f),
            Math.Max(ScaleInt(metrics.BubbleHeight, normalizedScale, 36), contentHeight),
            bubbleTopPadding,
            bubbleTopPadding,
            ScaleInt(metrics.HorizontalPadding, normalizedScale, 10),
            cityRowHeight,
            timeRowHeight,
            lineGap,
            ScaleInt(metrics.DateSideColumnWidth, normalizedScale, 64),
            ScaleInt(metrics.DateChipWidth, normalizedScale, 60),
            ScaleInt(metrics.DateChipHeight, normalizedScale, 28),
            ScaleInt(metrics.DateChipHostHeight, normalizedScale, 34),
            ScaleFloat(metrics.CityTimeContainerWidth, normalizedScale, 62f));
    }

    private static ClockBarLayoutMetrics CreateMetrics(
        bool isLarge,
        float cityTextSize,
        float timeTextSize,
        float dateChipSingleLineFontMaxSize,
        float dateChipTopFontMaxSize,
        float dateChipBottomFontMaxSize,
        int horizontalPadding,
        int cityRowHeight,
        int timeRowHeight,
        int lineGap,
        int dateSideColumnWidth,
        int dateChipWidth,
        int dateChipHeight,
        int dateChipHostHeight,
        float cityTimeContainerWidth)
    {
        // Large: rows 22+22 plus gap 1 gives padding 4 and a bubble of 22+1+22+8 = 53. Small:
        // 18+18+1 = 37 gives padding 3 and a bubble of 43.
        var cityTimeVerticalPadding = ResolveBalancedVerticalPadding(cityRowHeight, timeRowHeight, lineGap);
        var bubbleHeight = cityRowHeight + lineGap + timeRowHeight + (cityTimeVerticalPadding * 2);

        return new ClockBarLayoutMetrics(
            IsLarge: isLarge,
            CityTextSize: cityTextSize,
            TimeTextSize: timeTextSize,
            DateChipSingleLineFontMaxSize: dateChipSingleLineFontMaxSize,
            DateChipTopFontMaxSize: dateChipTopFontMaxSize,
            DateChipBottomFontMaxSize: dateChipBottomFontMaxSize,
            BubbleHeight: bubbleHeight,
            BubbleTopPadding: cityTimeVerticalPadding,
            BubbleBottomPadding: cityTimeVerticalPadding,
            HorizontalPadding: horizontalPadding,
            CityRowHeight: cityRowHeight,
            TimeRowHeight: timeRowHeight,
            LineGap: lineGap,
            DateSideColumnWidth: dateSideColumnWidth,
            DateChipWidth: dateChipWidth,
            DateChipHeight: dateChipHeight,
            DateChipHostHeight: dateChipHostHeight,
            CityTimeContainerWidth: cityTimeContainerWidth);
    }

    private static int ResolveBalancedVerticalPadding(int cityRowHeight, int timeRowHeight, int lineGap)
    {
        // The inner height is at least 1, and a negative gap counts as 0. The padding is 8% of the
        // inner height, rounded, but never below 3.
        var innerHeight = Math.Max(1, cityRowHeight + timeRowHeight + Math.Max(0, lineGap));
        return Math.Max(3, (int)Math.Round(innerHeight * 0.08f));
    }

    internal static float NormalizeUiScale(float uiScale)
    {
        // NaN or infinite scales fall back to 1, so they take the unscaled shortcut in Resolve.
        // Finite values are clamped to 0.55..2.5.
        if (float.IsNaN(uiScale) || float.IsInfinity(uiScale))
        {
            return 1f;
        }

        return Math.Clamp(uiScale, 0.55f, 2.5f);
    }

    internal static int ScaleInt(int value, float scale, int minimum)
    {
        // The scaled value is rounded to the nearest integer and then raised to the given minimum.
        return Math.Max(minimum, (int)Math.Round(value * scale));
    }

    internal static float ScaleFloat(float value, float scale, float minimum)
    {
        return Math.Max(minimum, value * scale);
    }
}
