/*
 * Computes the geometry and text of the clock bar drawn over the day/night wallpaper, and blends
 * the day and night map images by longitude. Date chip widths are measured only for Japanese
 * labels; other languages take a fixed target width, and the result feeds both the chip position
 * and the space reserved before the first city entry. City entries are ordered by map longitude,
 * their font size is shrunk until all of them fit, and their left edges are packed around each
 * city's screen x. For the background, a per-column opacity array is built from the local time of
 * the longitude band under each column and box-smoothed with wraparound. BlendImages then uses it
 * to mix two 32bpp premultiplied bitmaps of the output's size and to add a twilight tint.
 */
using System.Buffers;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost;

internal static partial class DayNightWallpaperComposer
{
    /// <summary>
    /// Returns the chip width for a date marker. Non-Japanese markers always get the fixed target
    /// width. Japanese ones are measured and shrunk to text width plus padding, never below the
    /// Japanese minimum and never above the target. Example with a target of 60, a minimum of 30,
    /// padding of 12 and a measured text width of 20: Max(30, 32) = 32, then Min(60, 32) = 32.
    /// </summary>
    private static float ResolveClockBarDateBadgeWidth(
        Graphics graphics,
        string topText,
        string bottomText,
        Font topFont,
        Font bottomFont,
        ClockBarLayoutMetrics metrics)
    {
        // An empty or whitespace bottom line means a one-line marker, which is measured with the
        // chip font family rather than the caller's top font family.
        if (string.IsNullOrWhiteSpace(bottomText))
        {
            var singleLineTargetWidth = ResolveClockBarDateChipTargetWidth(metrics);
            if (!IsJapaneseClockBarDateMarker(topText, bottomText))
            {
                return singleLineTargetWidth;
            }

            // Clamps the measuring size to at least 8 and at most the single-line maximum. With a
            // top font of 14 and a maximum of 11 it measures at 11, and with a font of 5 it
            // measures at 8.
            var singleLineSize = Math.Max(8f, Math.Min(metrics.DateChipSingleLineFontMaxSize, Math.Max(8f, topFont.Size)));
            using var singleLineMeasureFont = new Font(ClockBarDateChipFontFamilyName, singleLineSize, topFont.Style, GraphicsUnit.Pixel);
            var singleLineTextSize = graphics.MeasureString(topText, singleLineMeasureFont, int.MaxValue, StringFormat.GenericTypographic);
            return Math.Min(
                singleLineTargetWidth,
                Math.Max(ClockBarJapaneseDateChipMinimumWidth, singleLineTextSize.Width + ClockBarJapaneseDateChipHorizontalPadding));
        }

        var targetWidth = ResolveClockBarDateChipTargetWidth(metrics);
        if (!IsJapaneseClockBarDateMarker(topText, bottomText))
        {
            return targetWidth;
        }

        // Two-line markers are measured one pixel smaller than the given fonts, within floors of 7
        // and 6 and the metrics maxima, and the wider of the two lines decides the width.
        var topMeasureSize = Math.Clamp(topFont.Size - 1f, 7f, metrics.DateChipTopFontMaxSize);
        var bottomMeasureSize = Math.Clamp(bottomFont.Size - 1f, 6f, metrics.DateChipBottomFontMaxSize);
        using var topMeasureFont = new Font(topFont.FontFamily, topMeasureSize, topFont.Style, GraphicsUnit.Pixel);
        using var bottomMeasureFont = new Font(bottomFont.FontFamily, bottomMeasureSize, bottomFont.Style, GraphicsUnit.Pixel);
        var topTextSize = graphics.MeasureString(topText, topMeasureFont, int.MaxValue, StringFormat.GenericTypographic);
        var bottomTextSize = graphics.MeasureString(bottomText, bottomMeasureFont, int.MaxValue, StringFormat.GenericTypographic);
        var textWidth = Math.Max(topTextSize.Width, bottomTextSize.Width);
        return Math.Min(
            targetWidth,
            Math.Max(ClockBarJapaneseDateChipMinimumWidth, textWidth + ClockBarJapaneseDateChipHorizontalPadding));
    }

    private static float ResolveClockBarDateChipDrawWidth(float availableWidth, ClockBarLayoutMetrics metrics)
    {
        return ResolveClockBarDateChipDrawWidth(availableWidth, ResolveClockBarDateChipTargetWidth(metrics));
    }

    /// <summary>
    /// Caps the draw width at the target and at the available width, and never returns less than 1,
    /// even when the available width is zero or negative: availableWidth -3 with target 40 gives 1,
    /// and availableWidth 50 gives 40.
    /// </summary>
    private static float ResolveClockBarDateChipDrawWidth(float availableWidth, float targetWidth)
    {
        return Math.Max(1f, Math.Min(targetWidth, Math.Max(1f, availableWidth)));
    }

    private static float ResolveClockBarDateBadgeHostWidth(
        float badgeTargetWidth,
        ClockBarLayoutMetrics metrics)
    {
        // Adds 2 pixels of margin to the badge but never exceeds the side column. With a 60-pixel
        // column, a 40-pixel badge gets a 42-pixel host, and a 70-pixel badge is held to 60.
        return Math.Max(1f, Math.Min(metrics.DateSideColumnWidth, badgeTargetWidth + 2f));
    }

    /// <summary>
    /// Returns the x of the chip's right edge inside the date zone. The host box starts at
    /// zone.Left and may be narrowed by the first city entry, and the chip is centred in the host
    /// with 1 pixel of inset on each side.
    /// </summary>
    private static float ResolveClockBarDateChipRight(
        Graphics graphics,
        ClockBarDateMarker marker,
        ClockBarDateZone zone,
        float? firstEntryLeft,
        Font topFont,
        Font bottomFont,
        ClockBarLayoutMetrics metrics)
    {
        var dateBadgeWidth = ResolveClockBarDateBadgeWidth(graphics, marker.TopText, marker.BottomText, topFont, bottomFont, metrics);
        var sideLeft = zone.Left;
        var sideRight = zone.Left + ResolveClockBarDateBadgeHostWidth(dateBadgeWidth, metrics);
        var right = sideRight;
        // A null or NaN first entry position means there is no entry to avoid, so the full host
        // width is kept.
        if (firstEntryLeft is { } actualFirstEntryLeft && !float.IsNaN(actualFirstEntryLeft))
        {
            // Keeps a 10-pixel gap before the first entry, but applies that limit only when it
            // still leaves at least max(18, host width) from the zone's left edge.
            var maxRight = actualFirstEntryLeft - 10f;
            var minHostWidth = Math.Max(18f, ResolveClockBarDateBadgeHostWidth(dateBadgeWidth, metrics));
            if (maxRight >= sideLeft + minHostWidth)
            {
                right = Math.Min(right, maxRight);
            }
        }

        // A host of 4 pixels or less falls back to the unclipped side width.
        if (right <= sideLeft + 4f)
        {
            right = sideRight;
        }

        // Worked example: zone.Left 100, badge 40 and host 42, so right is 142. drawWidth is
        // min(40, 40) = 40, and the result is 100 + (42 - 40) / 2 + 40 = 141.
        var hostWidth = Math.Max(1f, right - sideLeft);
        var drawWidth = ResolveClockBarDateChipDrawWidth(hostWidth - 2f, dateBadgeWidth);
        return sideLeft + (hostWidth - drawWidth) / 2f + drawWidth;
    }

    /// <summary>
    /// Returns how far city entries must start after the date zone's left edge. For normal metrics
    /// this is the host width plus a 10-pixel gap. For large metrics it is the chip's centred right
    /// edge plus 10, matching the placement in ResolveClockBarDateChipRight. A 40-pixel badge with
    /// a 42-pixel host reserves 52 normally and 1 + 40 + 10 = 51 when large.
    /// </summary>
    private static float ResolveClockBarDateEntryReserveWidth(
        Graphics graphics,
        ClockBarDateMarker marker,
        Font topFont,
        Font bottomFont,
        ClockBarLayoutMetrics metrics)
    {
        var dateBadgeWidth = ResolveClockBarDateBadgeWidth(graphics, marker.TopText, marker.BottomText, topFont, bottomFont, metrics);
        var hostWidth = ResolveClockBarDateBadgeHostWidth(dateBadgeWidth, metrics);
        if (!metrics.IsLarge)
        {
            return hostWidth + 10f;
        }

        var innerWidth = Math.Max(1f, hostWidth - 2f);
        var drawWidth = ResolveClockBarDateChipDrawWidth(innerWidth, dateBadgeWidth);
        var drawLeft = (hostWidth - drawWidth) / 2f;
        return drawLeft + drawWidth + 10f;
    }

    /// <summary>
    /// Both branches floor the metrics chip width at ClockBarDateChipMinimumWidth, so a zero or
    /// negative DateChipWidth still yields the minimum.
    /// </summary>
    private static float ResolveClockBarDateChipTargetWidth(ClockBarLayoutMetrics metrics)
    {
        if (metrics.IsLarge)
        {
            return Math.Max(ClockBarDateChipMinimumWidth, metrics.DateChipWidth);
        }

        return Math.Max(
            ClockBarDateChipMinimumWidth,
            metrics.DateChipWidth * 1.00f);
    }

    /// <summary>
    /// A marker counts as Japanese when either line holds a Japanese weekday character; that alone
    /// switches width measurement on.
    /// </summary>
    private static bool IsJapaneseClockBarDateMarker(string topText, string bottomText)
    {
        return ContainsJapaneseWeekday(topText) || ContainsJapaneseWeekday(bottomText);
    }

    private static bool ContainsJapaneseWeekday(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // A single weekday kanji anywhere in the text is enough; the text need not follow any
        // particular date shape.
        foreach (var ch in text)
        {
            if (ch is '土' or '日' or '月' or '木' or '水' or '火' or '金')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Starts at the base size clamped to 6..maxFontSize and steps down by 0.5 until the text fits
    /// the bounds. If no size down to 6 fits, fontSize keeps its clamped starting value. With base
    /// 12 and a maximum of 10, it tries 10, 9.5, 9 and so on. The returned font is new and must be
    /// disposed by the caller.
    /// </summary>
    private static Font CreateClockBarDateChipFont(
        Graphics graphics,
        string text,
        Font baseFont,
        string fontFamilyName,
        float maxFontSize,
        SizeF bounds)
    {
        var minFontSize = 6f;
        var fontSize = Math.Clamp(baseFont.Size, minFontSize, maxFontSize);
        for (var candidateSize = fontSize; candidateSize >= minFontSize; candidateSize -= 0.5f)
        {
            // Each trial font is disposed at the end of its iteration; only the chosen size is
            // created again below.
            using var candidateFont = new Font(
                fontFamilyName,
                candidateSize,
                baseFont.Style,
                GraphicsUnit.Pixel);
            if (DoesClockBarDateChipTextFit(graphics, text, candidateFont, bounds))
            {
                fontSize = candidateSize;
                break;
            }
        }

        return new Font(
            fontFamilyName,
            fontSize,
            baseFont.Style,
            GraphicsUnit.Pixel);
    }

    private static bool DoesClockBarDateChipTextFit(
        Graphics graphics,
        string text,
        Font font,
        SizeF bounds)
    {
        // Blank text always fits, so a blank line keeps the starting size.
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        // Requires a margin of 0.4 in width and 0.6 in height, so text measured exactly at the
        // bounds does not fit.
        var measured = graphics.MeasureString(text, font, int.MaxValue, StringFormat.GenericTypographic);
        return measured.Width + 0.4f <= bounds.Width
            && measured.Height + 0.6f <= bounds.Height;
    }

    /// <summary>
    /// Sort key for summary entries: the city's longitude normalised by the map layout, so the
    /// order follows position along the map.
    /// </summary>
    private static double GetMapOrderKey(ClockCityDefinition city)
    {
        return NormalizeLongitudeForMap(city.Longitude);
    }

    /// <summary>
    /// Finds the largest whole-pixel city font, from baseTextSize down to max(10, baseTextSize -
    /// 14), at which all entries fit with their padding and gaps inside the bubble less 56 pixels.
    /// For baseTextSize 20 and bubbleWidth 400 it tries 20, 19 and so on down to 10 against an
    /// inner width of 344. If no size fits, it returns the minimum anyway.
    /// </summary>
    private static float ResolveClockBarCityFontSize(
        Graphics graphics,
        IReadOnlyList<ClockBarEntry> entries,
        int bubbleWidth,
        float baseTextSize)
    {
        var minimumTextSize = Math.Max(10f, baseTextSize - 14f);
        var innerWidth = Math.Max(1, bubbleWidth - 56);
        for (var textSize = baseTextSize; textSize >= minimumTextSize; textSize -= 1f)
        {
            using var cityFont = new Font("Segoe UI", textSize, FontStyle.Bold, GraphicsUnit.Pixel);
            // Time text uses a bold font 2 pixels smaller than the city name, but not below 10.
            using var timeFont = new Font("Segoe UI", Math.Max(10f, textSize - 2f), FontStyle.Bold, GraphicsUnit.Pixel);
            var widths = entries
                .Select(entry => MeasureClockBarEntryWidth(graphics, entry, cityFont, timeFont, entries.Count))
                .ToArray();
            // The fit test uses the gap that would be chosen minus 1, floored at 2, so a candidate
            // size is accepted only when at least that much spacing remains.
            var gap = Math.Max(2f, ResolveClockBarEntryGap(innerWidth, widths) - 1f);
            if (widths.Sum() + Math.Max(0, widths.Length - 1) * gap <= innerWidth)
            {
                return textSize;
            }
        }

        return minimumTextSize;
    }

    /// <summary>
    /// An entry's width is the wider of its two lines plus a padding that shrinks as the entry
    /// count grows. timeTextOverride replaces the bottom text for measuring only.
    /// </summary>
    private static float MeasureClockBarEntryWidth(
        Graphics graphics,
        ClockBarEntry entry,
        Font cityFont,
        Font timeFont,
        int entryCount,
        string? timeTextOverride = null)
    {
        return Math.Max(
            MeasureTextWidth(graphics, entry.TopText, cityFont),
            MeasureTextWidth(graphics, timeTextOverride ?? entry.BottomText, timeFont))
            + ResolveClockBarEntryPadding(entryCount);
    }

    /// <summary>
    /// Padding steps: 20 for fewer than 10 entries, 14 from 10, 10 from 16 and 6 from 24.
    /// </summary>
    private static float ResolveClockBarEntryPadding(int entryCount)
    {
        if (entryCount >= 24)
        {
            return 6f;
        }

        if (entryCount >= 16)
        {
            return 10f;
        }

        if (entryCount >= 10)
        {
            return 14f;
        }

        return 20f;
    }

    /// <summary>
    /// Spreads the spare width evenly across the gaps, clamped to 2..24. Example: an inner width of
    /// 300 with three 80-pixel entries leaves 60, and 60 / 2 = 30 is clamped to 24. A single entry
    /// needs no gap and returns 0; no spare width returns the minimum of 2.
    /// </summary>
    private static float ResolveClockBarEntryGap(int innerWidth, IReadOnlyList<float> widths)
    {
        if (widths.Count <= 1)
        {
            return 0f;
        }

        var totalWidth = innerWidth - widths.Sum();
        if (totalWidth <= 0f)
        {
            return 2f;
        }

        return Math.Clamp(totalWidth / (widths.Count - 1), 2f, 24f);
    }

    /// <summary>
    /// Places each entry centred on its city's ScreenX when it can, keeping entryGap between
    /// neighbours and trying to stay within innerLeft..innerRight. Later entries are only ever
    /// pushed to the right of earlier ones, so the output keeps the input order. widths must hold
    /// one value per entry.
    /// </summary>
    private static float[] ResolveClockBarEntryLefts(
        IReadOnlyList<ClockBarEntry> entries,
        IReadOnlyList<float> widths,
        float innerLeft,
        float innerRight,
        float entryGap)
    {
        var lefts = new float[entries.Count];
        if (entries.Count == 0)
        {
            return lefts;
        }

        for (var index = 0; index < entries.Count; index++)
        {
            var halfWidth = widths[index] / 2f;
            var lower = innerLeft + halfWidth;
            var upper = innerRight - halfWidth;
            // When an entry is wider than the inner area, lower exceeds upper, and the entry is
            // centred on the area instead of on its city.
            var cityCenter = lower <= upper
                ? Math.Clamp((float)entries[index].ScreenX, lower, upper)
                : (innerLeft + innerRight) / 2f;
            var maxLeft = Math.Max(innerLeft, innerRight - widths[index]);
            var left = Math.Clamp(cityCenter - halfWidth, innerLeft, maxLeft);
            if (index > 0)
            {
                // Forward pass: each entry is pushed to the right of its predecessor plus the gap,
                // which may move it past innerRight.
                left = Math.Max(left, lefts[index - 1] + widths[index - 1] + entryGap);
            }

            lefts[index] = left;
        }

        // Backward pass: each entry is pulled left so that it ends at least entryGap before its
        // right neighbour, undoing pushes wherever there is room on the left.
        for (var index = entries.Count - 2; index >= 0; index--)
        {
            var allowedLeftFromRight = lefts[index + 1] - widths[index] - entryGap;
            lefts[index] = Math.Min(lefts[index], allowedLeftFromRight);
        }

        // If the backward pass moved the first entry before innerLeft, the whole row shifts right
        // as a block.
        if (lefts[0] < innerLeft)
        {
            var shift = innerLeft - lefts[0];
            for (var index = 0; index < lefts.Length; index++)
            {
                lefts[index] += shift;
            }
        }

        // Any remaining right overflow is taken back by shifting everything left, but only by the
        // first entry's distance from innerLeft. When the row is wider than the area, the first
        // entry stays at innerLeft and the last one overflows. Example: area 0..100, widths 40 and
        // 40, gap 10, both cities at x 90. The passes give 60 and 110, the overflow is 50, the
        // shift is min(50, 60), and the final lefts are 10 and 60.
        var rightOverflow = lefts[^1] + widths[^1] - innerRight;
        if (rightOverflow > 0f)
        {
            var shiftLeft = Math.Max(0f, lefts[0] - innerLeft);
            var shift = Math.Min(rightOverflow, shiftLeft);
            if (shift <= 0f)
            {
                return lefts;
            }

            for (var index = 0; index < lefts.Length; index++)
            {
                lefts[index] -= shift;
            }
        }

        return lefts;
    }

    private static string BuildClockBarDayTimeText(ClockSummaryEntry summaryEntry)
    {
        return summaryEntry.TimeText;
    }

    /// <summary>
    /// Orders the cities by map longitude before building entries, so summary order matches
    /// position on the map; every entry is built from the same utcNow.
    /// </summary>
    private static List<ClockSummaryEntry> BuildOrderedClockSummaryEntries(
        IEnumerable<ClockCityDefinition> cities,
        string language,
        DateTime utcNow)
    {
        return cities
            .OrderBy(GetMapOrderKey)
            .Select(city => BuildClockSummaryEntry(city, language, utcNow))
            .ToList();
    }

    private static ClockSummaryEntry BuildClockSummaryEntry(
        ClockCityDefinition city,
        string language,
        DateTime utcNow)
    {
        // The date key is an invariant yyyy-MM-dd string, which MarkSummaryDayVisibility compares
        // ordinally to decide whether a city shows its day text.
        var localTime = ClockTimeResolver.GetLocalTime(utcNow, city);
        var isTokyoReference = IsTokyoReferenceCity(city);
        return new ClockSummaryEntry(
            string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase) ? city.JapaneseName : city.EnglishName,
            BuildSummaryDayText(localTime, language, useEnglishParentheses: false),
            localTime.ToString("HH:mm", CultureInfo.InvariantCulture),
            localTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            localTime,
            isTokyoReference,
            false);
    }

    /// <summary>
    /// Japanese yields month/day followed by the weekday in parentheses; any other language uses
    /// the English "ddd, MMM d" form.
    /// </summary>
    private static string BuildSummaryDayText(DateTimeOffset localTime, string language, bool useEnglishParentheses)
    {
        var weekday = string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase)
            ? GetJapaneseWeekday(localTime.DayOfWeek)
            : localTime.ToString("ddd", CultureInfo.GetCultureInfo("en-US"));
        var month = localTime.ToString("M/d", CultureInfo.InvariantCulture);
        if (string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase))
        {
            return $"{month}({weekday})";
        }

        return FormatEnglishClockDate(localTime);
    }

    /// <summary>
    /// Tokyo is recognised by an exact match of its Japanese name or a case-insensitive match of
    /// its English name.
    /// </summary>
    private static bool IsTokyoReferenceCity(ClockCityDefinition city)
    {
        return string.Equals(city.JapaneseName, "東京", StringComparison.Ordinal)
            || string.Equals(city.EnglishName, "Tokyo", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Picks the reference entry and rewrites every entry's ShowDayText in place. An empty list
    /// returns null and is left untouched.
    /// </summary>
    private static ClockSummaryEntry? ApplySummaryReferenceVisibility(List<ClockSummaryEntry> entries)
    {
        var referenceEntry = ResolveSummaryReferenceEntry(entries);
        if (referenceEntry is null)
        {
            return null;
        }

        return MarkSummaryDayVisibility(entries, referenceEntry);
    }

    private static ClockSummaryEntry? ResolveSummaryReferenceEntry(IReadOnlyList<ClockSummaryEntry> entries)
    {
        if (entries.Count == 0)
        {
            return null;
        }

        // Prefers the first Tokyo entry; without one, the first entry in map order becomes the
        // reference.
        return entries.FirstOrDefault(entry => entry.IsTokyoReference)
            ?? entries[0];
    }

    /// <summary>
    /// Drops Tokyo entries from the visible list unless that would leave nothing, in which case the
    /// full list is returned.
    /// </summary>
    private static IReadOnlyList<ClockSummaryEntry> BuildVisibleSummaryEntries(IReadOnlyList<ClockSummaryEntry> entries)
    {
        var visibleEntries = entries
            .Where(entry => !entry.IsTokyoReference)
            .ToList();
        return visibleEntries.Count > 0
            ? visibleEntries
            : entries;
    }

    /// <summary>
    /// Each record is replaced through a with-expression, so ShowDayText is true exactly when an
    /// entry's local date differs from the reference's. The reference itself and any city on the
    /// same local date get false.
    /// </summary>
    private static ClockSummaryEntry MarkSummaryDayVisibility(
        List<ClockSummaryEntry> entries,
        ClockSummaryEntry referenceEntry)
    {
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            entries[index] = entry with
            {
                ShowDayText = !string.Equals(entry.LocalDateKey, referenceEntry.LocalDateKey, StringComparison.Ordinal)
            };
        }

        return referenceEntry;
    }

    /// <summary>
    /// Builds the chip text for four cases. Two-line Japanese puts M/d on top and the weekday
    /// below, and two-line English puts the weekday on top and "MMM d" below. One-line Japanese
    /// joins M/d, a space and the weekday. One-line English uses "ddd, MMM d" with an empty bottom
    /// line, which the width code treats as single-line.
    /// </summary>
    private static ClockBarDateMarker BuildClockBarDateMarker(
        DateTimeOffset localTime,
        string language,
        string dateKey,
        int dateGroupIndex,
        bool useTwoLineLabel)
    {
        var weekday = string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase)
            ? GetJapaneseWeekday(localTime.DayOfWeek)
            : localTime.ToString("ddd", CultureInfo.GetCultureInfo("en-US"));
        var isJapanese = string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase);
        var topLabel = useTwoLineLabel
            ? isJapanese
                ? localTime.ToString("M/d", CultureInfo.InvariantCulture)
                : weekday
            : isJapanese
                ? localTime.ToString("M/d", CultureInfo.InvariantCulture) + " " + weekday
                : FormatEnglishClockDate(localTime);
        var bottomLabel = useTwoLineLabel
            ? isJapanese
                ? weekday
                : localTime.ToString("MMM d", CultureInfo.GetCultureInfo("en-US"))
            : string.Empty;
        return new ClockBarDateMarker(topLabel, bottomLabel, dateKey, dateGroupIndex);
    }

    private static string FormatEnglishClockDate(DateTimeOffset localTime)
    {
        return localTime.ToString("ddd, MMM d", CultureInfo.GetCultureInfo("en-US"));
    }

    /// <summary>
    /// Converts a yyyy-MM-dd key to M/d; a key that fails to parse is returned unchanged instead of
    /// throwing.
    /// </summary>
    private static string FormatClockBarDateOnly(string localDateKey)
    {
        if (!DateTime.TryParseExact(
            localDateKey,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsedDate))
        {
            return localDateKey;
        }

        return parsedDate.ToString("M/d", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds a closed rounded rectangle from four quarter arcs, clockwise from the top-left
    /// corner; consecutive arcs in one figure are joined by straight edges. A radius of zero or
    /// less gives a plain rectangle. The caller owns the path and must dispose it.
    /// </summary>
    private static GraphicsPath BuildRoundedRectanglePath(
        Rectangle bounds,
        int radius)
    {
        var path = new GraphicsPath();
        if (radius <= 0)
        {
            path.AddRectangle(bounds);
            path.CloseFigure();
            return path;
        }

        var diameter = radius * 2;
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Produces one opacity per pixel column from the band local time at that column's longitude: 1
    /// for full day, 0 for night, and eased values in between. BlendImages indexes the array by x,
    /// so width must equal the output bitmap's width. A zero or negative width gives an empty
    /// array.
    /// </summary>
    private static float[] BuildLongitudeOpacityMap(int width, DateTime utcNow, IReadOnlyList<ClockCityDefinition> cities)
    {
        if (width <= 0)
        {
            return [];
        }

        var samples = new float[width];
        for (var x = 0; x < width; x++)
        {
            var longitude = XToLongitude(x, width);
            var localTime = ResolveBandLocalTime(utcNow, longitude);
            samples[x] = (float)ResolveLightOpacity(localTime.TimeOfDay);
        }

        return SmoothOpacityMap(samples, width);
    }

    /// <summary>
    /// Snaps the longitude to a fixed-width band and uses the band centre's solar offset at 15
    /// degrees per hour, not real time zones. If TimeZoneBandCount were 24, bands would be 15
    /// degrees wide: longitude 100 normalises to 280 and falls in band 18, whose centre is 97.5,
    /// giving an offset of 6.5 hours.
    /// </summary>
    private static DateTime ResolveBandLocalTime(DateTime utcNow, double longitude)
    {
        var bandWidthDegrees = 360d / TimeZoneBandCount;
        // The double modulo keeps negative longitudes positive; 180 normalises to 0 and lands in
        // band 0 together with -180.
        var normalizedLongitude = ((longitude + 180d) % 360d + 360d) % 360d;
        var bandIndex = (int)Math.Floor(normalizedLongitude / bandWidthDegrees);
        // The clamp keeps a floating-point result that reaches the band count inside the last
        // band.
        bandIndex = Math.Clamp(bandIndex, 0, TimeZoneBandCount - 1);
        var bandCenter = (-180d + (bandIndex + 0.5d) * bandWidthDegrees);
        var offset = TimeSpan.FromHours(bandCenter / 15d);
        return utcNow + offset;
    }

    /// <summary>
    /// Takes a circular moving average over a window of 2 * radius + 1 columns. Indices wrap, so
    /// the left and right edges of the map blend into each other. The radius is width * 0.020833...
    /// rounded, but at least 8: a width of 1920 gives 40 and an 81-column window.
    /// </summary>
    private static float[] SmoothOpacityMap(float[] values, int width)
    {
        if (values.Length <= 2)
        {
            return values;
        }

        var radius = Math.Max(8, (int)Math.Round(width * 0.020833333333333332d));
        if (radius <= 1)
        {
            return values;
        }

        var smoothed = new float[values.Length];
        var windowSize = radius * 2 + 1;
        for (var index = 0; index < values.Length; index++)
        {
            double sum = 0;
            for (var offset = -radius; offset <= radius; offset++)
            {
                var sampleIndex = (index + offset + values.Length) % values.Length;
                sum += values[sampleIndex];
            }

            smoothed[index] = (float)(sum / windowSize);
        }

        return smoothed;
    }

    private static double XToLongitude(int x, int width)
    {
        return ClockCityMapLayout.WallpaperScreenXToLongitude(x, width);
    }

    private static double NormalizeLongitudeForMap(double longitude)
    {
        return ClockCityMapLayout.NormalizeLongitudeForMap(longitude);
    }

    /// <summary>
    /// Shifts local time by the dawn and dusk offsets, then returns an eased ramp from 0 up to 1
    /// across the dawn window, a ramp from 1 down to 0 across the dusk window, 1 between the two
    /// windows and 0 otherwise. Dawn is checked first, so it takes precedence if the windows
    /// overlap. Example: halfway through dawn gives 0.5 cubed = 0.125.
    /// </summary>
    private static double ResolveLightOpacity(TimeSpan localTime)
    {
        var dawnBandTime = localTime + DawnBandTimeOffset;
        var duskBandTime = localTime + DuskBandTimeOffset;
        if (dawnBandTime >= DawnStart && dawnBandTime < DawnEnd)
        {
            var progress = (dawnBandTime - DawnStart).TotalMinutes / (DawnEnd - DawnStart).TotalMinutes;
            return EaseDawnProgress(progress);
        }

        if (duskBandTime >= DuskStart && duskBandTime < DuskEnd)
        {
            var progress = (duskBandTime - DuskStart).TotalMinutes / (DuskEnd - DuskStart).TotalMinutes;
            return 1d - EaseDuskProgress(progress);
        }

        if (dawnBandTime >= DawnEnd && duskBandTime < DuskStart)
        {
            return 1d;
        }

        return 0d;
    }

    /// <summary>
    /// Cubic curve clamped to 0..1. Dawn therefore stays mostly dark until late in its window, and
    /// because the dusk caller subtracts the same curve from 1, dusk stays mostly light (0.875 at
    /// its halfway point).
    /// </summary>
    private static double EaseDawnProgress(double progress)
    {
        var clamped = Math.Clamp(progress, 0d, 1d);
        return clamped * clamped * clamped;
    }

    private static double EaseDuskProgress(double progress)
    {
        return EaseDawnProgress(progress);
    }

    /// <summary>
    /// Mixes the two sources column by column. Each channel is light * opacity + dark * (1 -
    /// opacity), then nudged toward a twilight colour chosen from the darkness. All three bitmaps
    /// are locked as 32bpp premultiplied ARGB over the output's size, and one stride indexes all
    /// three buffers, since they share width and pixel format. Example with opacity 0.25: light 200
    /// and dark 40 give 50 + 30 = 80.
    /// </summary>
    private static void BlendImages(Bitmap light, Bitmap dark, Bitmap output, float[] opacities)
    {
        var rect = new Rectangle(0, 0, output.Width, output.Height);
        var lightData = light.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        var darkData = dark.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        var outputData = output.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);

        try
        {
            var stride = outputData.Stride;
            var bufferLength = stride * output.Height;
            // Rented arrays may be longer than bufferLength; only the first bufferLength bytes are
            // copied and read.
            var lightBuffer = ArrayPool<byte>.Shared.Rent(bufferLength);
            var darkBuffer = ArrayPool<byte>.Shared.Rent(bufferLength);
            var outputBuffer = ArrayPool<byte>.Shared.Rent(bufferLength);

            try
            {
                Marshal.Copy(lightData.Scan0, lightBuffer, 0, bufferLength);
                Marshal.Copy(darkData.Scan0, darkBuffer, 0, bufferLength);

                for (var y = 0; y < output.Height; y++)
                {
                    var rowOffset = y * stride;
                    for (var x = 0; x < output.Width; x++)
                    {
                        var opacity = opacities[x];
                        var invert = 1f - opacity;
                        // Each pixel is laid out in memory as B, G, R, A, hence the offsets 0, 1,
                        // 2 and 3.
                        var offset = rowOffset + x * 4;

                        // 最初にライト/ダーク両面を同じ経度の明暗ウェイトで合成し、欠けや境界を作らない。
                        var b = BlendChannel(lightBuffer[offset], darkBuffer[offset], opacity, invert);
                        var g = BlendChannel(lightBuffer[offset + 1], darkBuffer[offset + 1], opacity, invert);
                        var r = BlendChannel(lightBuffer[offset + 2], darkBuffer[offset + 2], opacity, invert);

                        // Darkness is 1 - opacity, so full day passes 0 and gets no tint, while
                        // full night passes 1.
                        var (tintR, tintG, tintB, tintStrength) = ResolveTwilightTint(1f - opacity);
                        if (tintStrength > 0.001f)
                        {
                            // 薄明・夕暮れの時間帯だけ朝夕の雰囲気を足す。
                            b = BlendTowardTint(b, tintB, tintStrength);
                            g = BlendTowardTint(g, tintG, tintStrength);
                            r = BlendTowardTint(r, tintR, tintStrength);
                        }
                        outputBuffer[offset] = b;
                        outputBuffer[offset + 1] = g;
                        outputBuffer[offset + 2] = r;
                        // Alpha is forced opaque; at alpha 255 the premultiplied channel values
                        // equal the plain colour.
                        outputBuffer[offset + 3] = 255;
                    }
                }

                Marshal.Copy(outputBuffer, 0, outputData.Scan0, bufferLength);
            }
            finally
            {
                // The buffers go back to the pool on both normal and exceptional exits, before the
                // bitmaps are unlocked.
                ArrayPool<byte>.Shared.Return(outputBuffer);
                ArrayPool<byte>.Shared.Return(darkBuffer);
                ArrayPool<byte>.Shared.Return(lightBuffer);
            }
        }
        finally
        {
            // Unlocking in finally releases the locked bits even when blending throws.
            light.UnlockBits(lightData);
            dark.UnlockBits(darkData);
            output.UnlockBits(outputData);
        }
    }

    /// <summary>
    /// The weights are opacity and 1 - opacity, so the weighted sum stays within the range of the
    /// two inputs before clamping.
    /// </summary>
    private static byte BlendChannel(byte light, byte dark, float lightWeight, float darkWeight)
    {
        return (byte)Math.Clamp(Math.Round(light * lightWeight + dark * darkWeight), 0, 255);
    }

    private static byte MultiplyChannel(byte value, float multiplier)
    {
        return (byte)Math.Clamp(Math.Round(value * multiplier), 0, 255);
    }

    /// <summary>
    /// Sums five peaked bands and one rising smooth step over darkness, each scaled by its own
    /// weight. The strength is their total, and the colour is the average of fixed RGB triples
    /// weighted by those terms. The strength is then reduced by up to 30% around darkness 0.5 and
    /// capped at 0.092. Example at darkness 1: only the magenta term (0.058) and the blueViolet
    /// term (0.052) are non-zero, giving strength 0.11 and a colour of about (15, 29, 71), and the
    /// applied strength is capped at 0.092.
    /// </summary>
    private static (byte R, byte G, byte B, float Strength) ResolveTwilightTint(float darkness)
    {
        var pre = EvaluateBand(darkness, 0.18f, 0.10f) * 0.008f;
        var ripe = EvaluateBand(darkness, 0.34f, 0.13f) * 0.022f;
        var apricot = EvaluateBand(darkness, 0.52f, 0.15f) * 0.046f;
        var vermillion = EvaluateBand(darkness, 0.68f, 0.12f) * 0.036f;
        var magenta = EvaluateBand(darkness, 1f, 0.14f) * 0.058f;
        var blueViolet = SmoothStep(0.78f, 1f, darkness) * 0.052f;
        var strength = pre + ripe + apricot + vermillion + magenta + blueViolet;
        // Below this total every band is effectively off, and returning zero here also avoids
        // dividing by zero in the averages.
        if (strength <= 0.0001f)
        {
            return (0, 0, 0, 0f);
        }

        var r = (108f * pre + 72f * ripe + 46f * apricot + 34f * vermillion + 18f * magenta + 12f * blueViolet) / strength;
        var g = (136f * pre + 96f * ripe + 70f * apricot + 52f * vermillion + 34f * magenta + 24f * blueViolet) / strength;
        var b = (198f * pre + 156f * ripe + 124f * apricot + 106f * vermillion + 80f * magenta + 60f * blueViolet) / strength;

        var maxStrength = EvaluateBand(darkness, 0.50f, 0.18f) * 0.30f;
        var appliedStrength = strength * (1f - maxStrength);

        return (
            (byte)Math.Clamp(Math.Round(r), 0, 255),
            (byte)Math.Clamp(Math.Round(g), 0, 255),
            (byte)Math.Clamp(Math.Round(b), 0, 255),
            Math.Clamp(appliedStrength, 0f, 0.092f));
    }

    /// <summary>
    /// Peaks at 1 when value equals center and falls smoothly to 0 at halfWidth away, by applying
    /// the smoothstep polynomial to the proximity; halfway out gives 0.5. A non-positive halfWidth
    /// disables the band.
    /// </summary>
    private static float EvaluateBand(float value, float center, float halfWidth)
    {
        if (halfWidth <= 0f)
        {
            return 0f;
        }

        var distance = Math.Abs(value - center) / halfWidth;
        if (distance >= 1f)
        {
            return 0f;
        }

        var proximity = 1f - distance;
        return proximity * proximity * (3f - 2f * proximity);
    }

    /// <summary>
    /// Standard smoothstep between the two edges; reversed or equal edges reduce to a hard step at
    /// edge1.
    /// </summary>
    private static float SmoothStep(float edge0, float edge1, float value)
    {
        if (edge1 <= edge0)
        {
            return value >= edge1 ? 1f : 0f;
        }

        var t = Math.Clamp((value - edge0) / (edge1 - edge0), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>
    /// Linear interpolation toward the tint: source 200, tint 100 and strength 0.1 give 190.
    /// </summary>
    private static byte BlendTowardTint(byte source, byte tint, float tintStrength)
    {
        return (byte)Math.Clamp(Math.Round(source + ((tint - source) * tintStrength)), 0, 255);
    }

    /// <summary>
    /// Same interpolation as BlendTowardTint, toward an arbitrary target.
    /// </summary>
    private static byte BlendTowardSample(byte source, byte target, float strength)
    {
        return (byte)Math.Clamp(Math.Round(source + ((target - source) * strength)), 0, 255);
    }

    /// <summary>
    /// Builds the key from constants alone, so it changes only when the band count, the smoothing
    /// label or the segment count changes. The 7.5 is formatted with the current culture.
    /// </summary>
    private static string BuildCityBandSignature(IReadOnlyList<ClockCityDefinition> cities)
    {
        return $"longitude-bands-{TimeZoneBandCount}-smooth-{7.5:0.##}-x-{LongitudeSegmentCount}";
    }

    /// <summary>
    /// Takes ownership of source. When conversion is needed, the original is disposed and a new
    /// premultiplied copy is returned; otherwise the same instance comes back. Callers must use
    /// only the returned bitmap afterward.
    /// </summary>
    private static Bitmap NormalizeToArgb(Bitmap source)
    {
        if (source.PixelFormat == PixelFormat.Format32bppPArgb)
        {
            return source;
        }

        var converted = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(converted);
        graphics.DrawImage(source, 0, 0, source.Width, source.Height);
        source.Dispose();
        return converted;
    }

    /// <summary>
    /// Loads the day map, then converts and resizes it before the coastline passes, so those passes
    /// run in target pixel dimensions; the path is also passed on to the gap repair.
    /// </summary>
    private static Bitmap CreateDaySourceForBlend(string lightMapPath, int targetWidth, int targetHeight)
    {
        var light = ResizeIfNeeded(NormalizeToArgb(new Bitmap(lightMapPath)), targetWidth, targetHeight);
        SoftenDayCoastlineHighlights(light);
        RepairKnownBeringDayCoastlineGap(light, lightMapPath);
        return light;
    }

    /// <summary>
    /// The night map gets only format conversion and resizing, with no further passes.
    /// </summary>
    private static Bitmap CreateNightSourceForBlend(string darkMapPath, int targetWidth, int targetHeight)
    {
        return ResizeIfNeeded(NormalizeToArgb(new Bitmap(darkMapPath)), targetWidth, targetHeight);
    }
}
