/*
 * Draws two overlay pieces onto a wallpaper Graphics: a clock-summary panel of city rows with
 * right-aligned day and time columns, and a clock bar split into tinted date zones, each with a
 * date chip. ResolveClockBarDateZones turns entry positions into one horizontal span per date
 * group, and ResolveClockBarDateStyles maps each distinct date key to an earlier, middle or latest
 * colour set. DrawClockBarDateZones and DrawClockBarDateBadge then paint from those results, so
 * zones and styles are resolved before drawing. ResolveClockBarDateMarkerForZone uses
 * WillClockBarDateBadgeIntrudeIntoEntry to shrink a chip from two lines to date only, then to
 * nothing, when it would run into the zone's first entry.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Globalization;
using WorldWatch.Diagnostics;
using WorldWatch.Data;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost;

internal static partial class DayNightWallpaperComposer
{
    /// <summary>
    /// Draws the panel frame first, then the reference entry's day and time on the title line, then
    /// one row per entry below the divider. Each text is right-aligned in its column by subtracting
    /// its measured width from the column's right edge.
    /// </summary>
    private static void DrawSummaryBubbleContent(
        Graphics graphics,
        Rectangle bubbleRect,
        string windowSizeMode,
        float overlayUiScale,
        bool fullHdCompactLayout,
        string titleText,
        ClockSummaryEntry? referenceEntry,
        IReadOnlyList<ClockSummaryEntry> entries,
        Font titleFont,
        Font dayFont,
        Font cityFont,
        Font timeFont,
        int rowGap,
        float cityColumnWidth,
        float dayColumnWidth,
        float timeColumnWidth,
        int columnGap)
    {
        // Each padding value is derived from the window size mode and UI scale. topPadding is used
        // both by the frame and by the header text placed below, which keeps them on the same
        // baseline.
        int horizontalPadding = OverlayWindowLayoutResolver.GetClockSummaryOverlayInnerPadding(windowSizeMode, overlayUiScale);
        int topPadding = OverlayWindowLayoutResolver.GetClockSummaryOverlayTopPadding(windowSizeMode, overlayUiScale);
        int bottomPadding = OverlayWindowLayoutResolver.GetClockSummaryOverlayBottomPadding(windowSizeMode, overlayUiScale);
        float dividerTopSpacing = OverlayWindowLayoutResolver.GetClockSummaryOverlayDividerTopSpacing(windowSizeMode, overlayUiScale);
        float dividerBottomSpacing = OverlayWindowLayoutResolver.GetClockSummaryOverlayDividerBottomSpacing(windowSizeMode, overlayUiScale);

        // The frame gets an empty meta text because the header day and time are drawn separately
        // below. The returned layout supplies the content left, right and top used for the rows.
        OverlayPanelLayout layout = DrawOverlayPanelFrame(
            graphics,
            bubbleRect,
            titleText,
            string.Empty,
            titleFont,
            dayFont,
            new OverlayPanelTheme(
                OverlayPanelBaseFillColor,
                OverlayPanelBaseBorderColor,
                OverlayPanelBaseInnerBorderColor,
                OverlayPanelAccentColor),
            metaTextColorOverride: SummaryPrimaryDateTextColor,
            innerPadding: horizontalPadding,
            dividerTopSpacing: dividerTopSpacing,
            dividerBottomSpacing: dividerBottomSpacing,
            topPadding: topPadding,
            bottomPadding: bottomPadding,
            headerMinGap: OverlayPanelHeaderMinGap,
            dividerInset: OverlayPanelDividerInset,
            cornerRadius: OverlayWindowLayoutResolver.GetSharedOverlayCornerRadius(overlayUiScale, fullHdCompactLayout),
            borderWidth: OverlayWindowLayoutResolver.GetSharedOverlayBorderWidth(fullHdCompactLayout),
            innerInset: OverlayWindowLayoutResolver.GetSharedOverlayInnerInset(fullHdCompactLayout),
            innerBorderWidth: OverlayWindowLayoutResolver.GetSharedOverlayInnerBorderWidth(fullHdCompactLayout));

        using SolidBrush bodyBrush = new(OverlayPanelBodyTextColor);
        // A null reference entry yields empty strings. That skips the header day and time, and
        // every row's date key is then compared against an empty key.
        string referenceDateKey = referenceEntry?.LocalDateKey ?? string.Empty;
        string referenceDayText = referenceEntry?.DayText ?? string.Empty;
        string referenceTimeText = referenceEntry?.TimeText ?? string.Empty;
        using SolidBrush primaryDateBrush = new(SummaryPrimaryDateTextColor);
        using SolidBrush secondaryDateBrush = new(SummarySecondaryDateTextColor);
        using SolidBrush shadowBrush = new(OverlayPanelShadowColor);
        // A day column width of zero or less turns the day column off, both for the header and for
        // every row.
        bool includeDayColumn = dayColumnWidth > 0f;
        // Adds the day column and its extra gap only when that column is present. For example,
        // city 120, gap 8 and time 60 give 188, or 256 with a 60-wide day column.
        float columnsWidth = cityColumnWidth + columnGap + timeColumnWidth;
        if (includeDayColumn)
        {
            columnsWidth += columnGap + dayColumnWidth;
        }

        int contentLeft = layout.ContentLeft;
        float dayColumnLeft = contentLeft + cityColumnWidth + columnGap;
        // Without a day column, the time column starts one gap after the city column. With one,
        // the day column takes that slot and time moves right by the day width plus a gap. For
        // example, with contentLeft 10, city 120, gap 8 and day 60, day starts at 138 and time at
        // 206.
        float timeColumnLeft = contentLeft + cityColumnWidth + columnGap;
        if (includeDayColumn)
        {
            dayColumnLeft = contentLeft + cityColumnWidth + columnGap;
            timeColumnLeft = dayColumnLeft + dayColumnWidth + columnGap;
        }

        if (!string.IsNullOrWhiteSpace(referenceDayText))
        {
            // Centres the day text vertically against the title's measured height so it sits on
            // the title line. Math.Max stops it from rising above the top padding when the day
            // text is taller than the title.
            float referenceDayTop = bubbleRect.Top + topPadding + Math.Max(0f, (MeasureTextHeight(graphics, titleText, titleFont) - MeasureTextHeight(graphics, referenceDayText, dayFont)) / 2f);
            // When there is no day column, the width is zero, so the text's right edge lands on
            // the time column's left edge.
            float referenceDayLeft = dayColumnLeft + dayColumnWidth - MeasureTextWidth(graphics, referenceDayText, dayFont);
            DrawShadowedText(graphics, referenceDayText, dayFont, primaryDateBrush, shadowBrush, referenceDayLeft, referenceDayTop);
        }

        if (!string.IsNullOrWhiteSpace(referenceTimeText))
        {
            float referenceTimeLeft = timeColumnLeft + timeColumnWidth - MeasureTextWidth(graphics, referenceTimeText, timeFont);
            // The header time is top-aligned to the padding rather than centred like the day text.
            DrawShadowedText(graphics, referenceTimeText, timeFont, bodyBrush, shadowBrush, referenceTimeLeft, bubbleRect.Top + topPadding);
        }

        int rowTop = layout.ContentTop;
        // Row height is the tallest of three fixed sample strings, measured in the city, day and
        // time fonts. Every row therefore has the same height whatever its content, which keeps
        // the dividers evenly spaced.
        int rowHeight = Math.Max(
            MeasureTextHeight(graphics, "東京", cityFont),
            Math.Max(
                MeasureTextHeight(graphics, "4/7(火)", dayFont),
                MeasureTextHeight(graphics, ClockTimeWidthSampleText, timeFont)));
        for (int index = 0; index < entries.Count; index++)
        {
            ClockSummaryEntry entry = entries[index];
            DrawShadowedText(graphics, entry.CityName, cityFont, bodyBrush, shadowBrush, contentLeft, rowTop);
            float timeLeft = timeColumnLeft + timeColumnWidth - MeasureTextWidth(graphics, entry.TimeText, timeFont);
            // Uses an ordinal date-key match with the reference entry to pick the primary colour.
            // Any other key, which marks a city on a different local date, gets the secondary
            // colour.
            SolidBrush dayBrush = string.Equals(entry.LocalDateKey, referenceDateKey, StringComparison.Ordinal)
                ? primaryDateBrush
                : secondaryDateBrush;
            // Day text is drawn only when the entry asks for it and the column exists. It is
            // centred vertically within the shared row height, while city and time are
            // top-aligned.
            if (entry.ShowDayText && includeDayColumn)
            {
                float dayTop = rowTop + Math.Max(0f, (rowHeight - MeasureTextHeight(graphics, entry.DayText, dayFont)) / 2f);
                float dayLeft = dayColumnLeft + dayColumnWidth - MeasureTextWidth(graphics, entry.DayText, dayFont);
                DrawShadowedText(graphics, entry.DayText, dayFont, dayBrush, shadowBrush, dayLeft, dayTop);
            }

            DrawShadowedText(graphics, entry.TimeText, timeFont, bodyBrush, shadowBrush, timeLeft, rowTop);
            // Dividers go between rows only, never after the last one. Each sits halfway through
            // the row gap and is inset 6 px from both content edges.
            if (index < entries.Count - 1)
            {
                float dividerY = rowTop + rowHeight + rowGap * 0.5f;
                DrawOverlayRowDivider(graphics, layout.ContentLeft + 6f, layout.ContentRight - 6f, dividerY);
            }

            // For example, with rowHeight 20 and rowGap 10, rows start at top, top+30 and top+60,
            // and dividers sit at top+25 and top+55.
            rowTop += rowGap + rowHeight;
        }
    }

    /// <summary>
    /// Fills each zone with its date style's zone colour at 74% of its alpha, clipped to the bubble
    /// path. It then draws a dark line plus a highlight one pixel to its right at every zone
    /// boundary after the first.
    /// </summary>
    private static void DrawClockBarDateZones(
        Graphics graphics,
        GraphicsPath bubblePath,
        Rectangle bubbleRect,
        IReadOnlyList<ClockBarDateZone> zones,
        IReadOnlyDictionary<string, ClockBarDateStyle> dateStyles)
    {
        if (zones.Count == 0)
        {
            return;
        }

        // Leaves 1 px free at the top and bottom, and draws nothing when the remaining height is 1
        // px or less.
        float top = bubbleRect.Top + 1f;
        float bottom = bubbleRect.Bottom - 1f;
        if (bottom - top <= 1f)
        {
            return;
        }

        // The clip is set after saving state and undone in the finally block. Because of that, the
        // early return when dividers do not fit still restores the clip for later drawing.
        GraphicsState state = graphics.Save();
        try
        {
            graphics.SetClip(bubblePath);
            for (int index = 0; index < zones.Count; index++)
            {
                ClockBarDateZone zone = zones[index];
                Color fillColor = ScaleAlpha(ResolveClockBarDateStyle(dateStyles, zone.LocalDateKey).ZoneFillColor, 0.74f);
                float edgeInset = 4f;
                // Inner zone edges are inset 4 px, but the outer edges of the first and last zones
                // are not. Adjacent fills therefore leave an 8 px gap around each divider. A zone
                // narrower than 1 px after insetting is skipped.
                float leftInset = index == 0 ? 0f : edgeInset;
                float rightInset = index == zones.Count - 1 ? 0f : edgeInset;
                float left = Math.Max(bubbleRect.Left, zone.Left + leftInset);
                float right = Math.Min(bubbleRect.Right, zone.Right - rightInset);
                if (right - left <= 1f)
                {
                    continue;
                }

                using SolidBrush fillBrush = new(fillColor);
                graphics.FillRectangle(fillBrush, left, top, right - left, bottom - top);
            }

            // Dividers stop 8 px short of each end. On a bar too short for them, only the fills
            // already drawn remain.
            float dividerTop = top + 8f;
            float dividerBottom = bottom - 8f;
            if (dividerBottom - dividerTop <= 1f)
            {
                return;
            }

            using Pen shadowPen = new(ScaleAlpha(ClockBarZoneDividerShadowColor, 0.90f), 1f);
            using Pen highlightPen = new(ScaleAlpha(ClockBarZoneDividerHighlightColor, 0.92f), 1f);
            for (int index = 1; index < zones.Count; index++)
            {
                // The upper clamp bound is Right - 2, so the highlight line at x + 1 still lands
                // inside the bubble.
                float x = Math.Clamp(zones[index].Left, bubbleRect.Left + 1f, bubbleRect.Right - 2f);
                graphics.DrawLine(shadowPen, x, dividerTop, x, dividerBottom);
                graphics.DrawLine(highlightPen, x + 1f, dividerTop, x + 1f, dividerBottom);
            }
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// Groups entries by DateGroupIndex in ascending key order and gives each group a horizontal
    /// span. The outer edges of the first and last groups run to the bubble edges. Inner boundaries
    /// sit midway between the end of one group's last entry and the start of the next entry. lefts
    /// and widths are indexed in step with entries.
    /// </summary>
    private static IReadOnlyList<ClockBarDateZone> ResolveClockBarDateZones(
        IReadOnlyList<ClockBarEntry> entries,
        Rectangle bubbleRect,
        IReadOnlyList<float> lefts,
        IReadOnlyList<float> widths)
    {
        List<ClockBarDateZone> zones = [];
        if (entries.Count == 0)
        {
            return zones;
        }

        // GroupBy keeps list order within each group, but only each group's first and last entry
        // indexes are used for its span. So spans match the drawn entries when each group's
        // entries are adjacent in the list.
        List<IGrouping<int, (ClockBarEntry entry, int index)>> groups =
        [
            .. entries
                .Select((entry, index) => (entry, index))
                .GroupBy(item => item.entry.DateGroupIndex)
                .OrderBy(group => group.Key)
        ];

        float leftEdge = bubbleRect.Left + 0f;
        float rightEdge = bubbleRect.Right - 0f;
        for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            List<(ClockBarEntry entry, int index)> group = groups[groupIndex].ToList();
            int firstEntryIndex = group[0].index;
            int lastEntryIndex = group[^1].index;
            // For example, if the previous entry has left 100 and width 80, it ends at 180. With
            // the next entry at left 220, the boundary falls at 200.
            float zoneLeft = groupIndex == 0
                ? leftEdge
                : (lefts[firstEntryIndex - 1] + widths[firstEntryIndex - 1] + lefts[firstEntryIndex]) / 2f;
            float zoneRight = groupIndex == groups.Count - 1
                ? rightEdge
                : (lefts[lastEntryIndex] + widths[lastEntryIndex] + lefts[lastEntryIndex + 1]) / 2f;
            // The zone takes its date key from the group's first entry and records how many
            // entries the group holds.
            zones.Add(new ClockBarDateZone(group[0].entry.DateGroupIndex, group[0].entry.LocalDateKey, zoneLeft, zoneRight, group.Count));
        }

        return zones;
    }

    /// <summary>
    /// Ranks distinct date keys chronologically: the earliest gets the earlier style, the latest
    /// gets the latest style, and any in between get the middle style. Keys that do not parse as
    /// yyyy-MM-dd sort after every parsed date, then by ordinal key, so they still get a style.
    /// </summary>
    private static IReadOnlyDictionary<string, ClockBarDateStyle> ResolveClockBarDateStyles(
        IReadOnlyList<ClockBarDateZone> zones)
    {
        Dictionary<string, ClockBarDateStyle> result = new(StringComparer.Ordinal);
        if (zones.Count == 0)
        {
            return result;
        }

        List<(string LocalDateKey, DateTime? ParsedDate)> orderedDates =
        [
            .. zones
                .Select(zone => zone.LocalDateKey)
                .Distinct(StringComparer.Ordinal)
                .Select(localDateKey => (
                    LocalDateKey: localDateKey,
                    ParsedDate: DateTime.TryParseExact(
                        localDateKey,
                        "yyyy-MM-dd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out DateTime parsedDate)
                        ? parsedDate.Date
                        : (DateTime?)null))
                .OrderBy(item => item.ParsedDate ?? DateTime.MaxValue)
                .ThenBy(item => item.LocalDateKey, StringComparer.Ordinal)
        ];

        // With only two dates, they get the earlier and latest styles. A single date gets the
        // latest style.
        for (int index = 0; index < orderedDates.Count; index++)
        {
            string localDateKey = orderedDates[index].LocalDateKey;
            int visualRank = ResolveClockBarDateVisualRankByDate(index, orderedDates.Count);
            result[localDateKey] = ResolveClockBarDateStyleByRank(visualRank);
        }

        return result;
    }

    /// <summary>
    /// Places a chip from the zone's left edge, limited by the host width. It can also be limited
    /// to 10 px before the zone's first entry when enough room remains. Without bottom text it
    /// draws a single-line chip; otherwise it draws two stacked lines.
    /// </summary>
    private static void DrawClockBarDateBadge(
        Graphics graphics,
        Rectangle bubbleRect,
        string topText,
        string bottomText,
        Font topFont,
        Font bottomFont,
        ClockBarDateZone zone,
        float? firstEntryLeft,
        IReadOnlyDictionary<string, ClockBarDateStyle> dateStyles,
        ClockBarLayoutMetrics metrics)
    {
        ClockBarDateStyle style = ResolveClockBarDateStyle(dateStyles, zone.LocalDateKey);
        Color chipFill = style.DateChipFillColor;
        Color chipBorder = style.DateChipBorderColor;

        float chipWidth = ResolveClockBarDateBadgeWidth(
            graphics,
            topText,
            bottomText,
            topFont,
            bottomFont,
            metrics);
        float zoneLeft = zone.Left;
        float hostWidth = ResolveClockBarDateBadgeHostWidth(chipWidth, metrics);
        float clipRight = zone.Left + hostWidth;

        // Keep the chip inside the same date zone as all related entries,
        // clipping against the first same-date entry when space is tight.
        // Choose a single-line chip when only one line is present.
        float clipAnchorX = clipRight;
        if (firstEntryLeft.HasValue)
        {
            float firstEntryStart = firstEntryLeft.Value;
            if (!float.IsNaN(firstEntryStart))
            {
                float clearedDateLeft = firstEntryStart - 10f;
                float chipMinWidth = Math.Max(18f, ResolveClockBarDateBadgeHostWidth(chipWidth, metrics));
                // The first entry narrows the area only when at least chipMinWidth, which is the
                // host width but never under 18, remains between the zone's left edge and 10 px
                // before the entry. Math.Min then applies that limit only if it lies left of the
                // host-width limit. A NaN entry position leaves the limit unchanged.
                if (clearedDateLeft >= zoneLeft + chipMinWidth)
                {
                    clipAnchorX = Math.Min(clipAnchorX, clearedDateLeft);
                }
            }
        }

        // If the anchor ends up within 4 px of the zone's left edge, it falls back to the
        // host-width limit. If even that is too narrow, no chip is drawn.
        if (clipAnchorX <= zoneLeft + 4f)
        {
            clipAnchorX = clipRight;
        }

        if (clipAnchorX <= zoneLeft + 4f)
        {
            return;
        }

        float availableWidth = Math.Max(1f, clipAnchorX - zoneLeft);
        float badgeAreaHeight = Math.Max(1f, bubbleRect.Height);
        // Badge height is the metric host height, capped at the floored bubble height, and the
        // badge is centred vertically in the bubble.
        float badgeHeight = Math.Max(1f, Math.Min(metrics.DateChipHostHeight, (int)Math.Floor(badgeAreaHeight)));
        RectangleF badgeAreaRect = new(
            zoneLeft,
            bubbleRect.Top + ((badgeAreaHeight - badgeHeight) / 2f),
            availableWidth,
            badgeHeight);

        // Reserves 2 px of the badge height, caps the chip at the metric chip height and centres
        // it. It is then pulled up so its bottom stays 4 px above the bubble bottom, but never
        // above the badge area's top.
        float chipHeightArea = Math.Max(1f, badgeAreaRect.Height - 2f);
        float chipHeight = Math.Max(1f, Math.Min(metrics.DateChipHeight, chipHeightArea));
        float chipTop = badgeAreaRect.Top + ((chipHeightArea - chipHeight) / 2f);
        float bubbleBottomSafeTop = bubbleRect.Bottom - 4f;
        if (chipTop + chipHeight > bubbleBottomSafeTop)
        {
            chipTop = Math.Max(badgeAreaRect.Top, bubbleBottomSafeTop - chipHeight);
        }

        // Uses the badge width minus 2 px as the available room, and the chip is centred
        // horizontally within the badge area.
        float chipDrawWidth = ResolveClockBarDateChipDrawWidth(badgeAreaRect.Width - 2f, chipWidth);
        bool isSingleLineChip = string.IsNullOrWhiteSpace(bottomText);
        if (isSingleLineChip)
        {
            Rectangle chipRect = Rectangle.Round(new RectangleF(badgeAreaRect.Left + (badgeAreaRect.Width - chipDrawWidth) / 2f, chipTop, chipDrawWidth, chipHeight));
            // Text is inset 2 px horizontally and 1 px vertically. The bound size also subtracts
            // the shadow offset plus 1 px so the shifted shadow glyphs still fit.
            RectangleF textRect = new(chipRect.Left + 2f, chipRect.Top + 1f, Math.Max(1f, chipRect.Width - 4f), Math.Max(1f, chipRect.Height - 2f));
            SizeF topBoundSize = new(Math.Max(1f, textRect.Width - 1f), Math.Max(1f, textRect.Height - ClockBarDateChipTextShadowOffsetY - 1f));
            // The font cap is the metric maximum, lowered to the incoming font size but never
            // below 8. For example, font 11 with a metric maximum of 10 gives 10, while font 6
            // gives 8.
            float topFontMaxSize = Math.Max(8f, Math.Min(metrics.DateChipSingleLineFontMaxSize, Math.Max(8f, topFont.Size)));
            using Font singleTopFont = CreateClockBarDateChipFont(graphics, topText, topFont, ClockBarDateChipFontFamilyName, topFontMaxSize, topBoundSize);

            using GraphicsPath chipPath = BuildRoundedRectanglePath(chipRect, 0);
            using Pen borderPen = new(chipBorder, 1f);
            using SolidBrush fillBrush = new(chipFill);
            using SolidBrush textBrush = new(ClockBarDateChipTextColor);
            using SolidBrush textShadowBrush = new(Color.FromArgb(64, 0, 0, 0));

            // The -0.5 nudge lifts the text half a pixel. ResolveClockBarTextTopLeft never lets it
            // rise above the text rectangle's top.
            PointF singleTopPoint = ResolveClockBarTextTopLeft(graphics, topText, singleTopFont, textRect, -0.5f);
            PointF singleTopShadowPoint = new(singleTopPoint.X, singleTopPoint.Y + ClockBarDateChipTextShadowOffsetY);

            graphics.FillPath(fillBrush, chipPath);
            graphics.DrawPath(borderPen, chipPath);

            // The 64-alpha black shadow is drawn first so the text paints over it.
            // GenericTypographic matches the format used when measuring for placement.
            graphics.DrawString(topText, singleTopFont, textShadowBrush, singleTopShadowPoint, StringFormat.GenericTypographic);
            graphics.DrawString(topText, singleTopFont, textBrush, singleTopPoint, StringFormat.GenericTypographic);
            return;
        }

        Rectangle fullChipRect = Rectangle.Round(new RectangleF(badgeAreaRect.Left + (badgeAreaRect.Width - chipDrawWidth) / 2f, chipTop, chipDrawWidth, chipHeight));
        using GraphicsPath fullChipPath = BuildRoundedRectanglePath(fullChipRect, 0);
        using Pen fullBorderPen = new(chipBorder, 1f);
        using SolidBrush fullFillBrush = new(chipFill);
        using SolidBrush dualTextBrush = new(ClockBarDateChipTextColor);
        using SolidBrush dualTextShadowBrush = new(Color.FromArgb(64, 0, 0, 0));

        float dualInnerLeft = fullChipRect.Left + 2f;
        float dualInnerWidth = Math.Max(1f, fullChipRect.Width - 4f);
        float dualInnerPad = 0f;
        float dualInnerTop = fullChipRect.Top + 1f;
        float dualInnerHeight = Math.Max(1f, fullChipRect.Height - 2f);
        // Splits the inner height into two equal halves with no gap between them. For example, a
        // 24 px chip gives 22 px inside, with halves of 11 starting at +1 and +12.
        float dualHalfSize = Math.Max(1f, (dualInnerHeight - dualInnerPad) / 2f);
        RectangleF dualTopTextRect = new(dualInnerLeft, dualInnerTop, dualInnerWidth, dualHalfSize);
        RectangleF dualBottomTextRect = new(dualInnerLeft, dualInnerTop + dualHalfSize + dualInnerPad, dualInnerWidth, dualHalfSize);
        SizeF topBoundSizeMulti = new(Math.Max(1f, dualTopTextRect.Width - 1f), Math.Max(1f, dualTopTextRect.Height - ClockBarDateChipTextShadowOffsetY - 1f));
        SizeF bottomBoundSizeMulti = new(Math.Max(1f, dualBottomTextRect.Width - 1f), Math.Max(1f, dualBottomTextRect.Height - ClockBarDateChipTextShadowOffsetY - 1f));

        using Font dualTopFont = CreateClockBarDateChipFont(graphics, topText, topFont, ClockBarDateChipFontFamilyName, metrics.DateChipTopFontMaxSize, topBoundSizeMulti);
        using Font dualBottomFont = CreateClockBarDateChipFont(graphics, bottomText, bottomFont, ClockBarDateChipFontFamilyName, metrics.DateChipBottomFontMaxSize, bottomBoundSizeMulti);

        PointF dualTopPoint = ResolveClockBarTextTopLeft(graphics, topText, dualTopFont, dualTopTextRect, -0.5f);
        PointF dualBottomPoint = ResolveClockBarTextTopLeft(graphics, bottomText, dualBottomFont, dualBottomTextRect, -0.5f);
        PointF dualTopShadowPoint = new(dualTopPoint.X, dualTopPoint.Y + ClockBarDateChipTextShadowOffsetY);
        PointF dualBottomShadowPoint = new(dualBottomPoint.X, dualBottomPoint.Y + ClockBarDateChipTextShadowOffsetY);

        graphics.FillPath(fullFillBrush, fullChipPath);
        graphics.DrawPath(fullBorderPen, fullChipPath);

        // Both shadows are drawn before either text line, so no shadow can cover the other line's
        // text.
        graphics.DrawString(topText, dualTopFont, dualTextShadowBrush, dualTopShadowPoint, StringFormat.GenericTypographic);
        graphics.DrawString(bottomText, dualBottomFont, dualTextShadowBrush, dualBottomShadowPoint, StringFormat.GenericTypographic);
        graphics.DrawString(topText, dualTopFont, dualTextBrush, dualTopPoint, StringFormat.GenericTypographic);
        graphics.DrawString(bottomText, dualBottomFont, dualTextBrush, dualBottomPoint, StringFormat.GenericTypographic);
    }

    /// <summary>
    /// Centres the measured text within bounds but never starts left of or above them when the text
    /// is larger. The nudge is applied after centring, and only an upward overshoot is clamped
    /// back. Empty text returns the top-left corner.
    /// </summary>
    private static PointF ResolveClockBarTextTopLeft(
        Graphics graphics,
        string text,
        Font font,
        RectangleF bounds,
        float nudgeY = 0f)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new PointF(bounds.Left, bounds.Top);
        }

        // An int.MaxValue layout width keeps the text on one unwrapped line for measuring.
        SizeF measured = graphics.MeasureString(text, font, int.MaxValue, StringFormat.GenericTypographic);
        float textLeft = bounds.Left + Math.Max(0f, (bounds.Width - measured.Width) / 2f);
        float textTop = bounds.Top + Math.Max(0f, (bounds.Height - measured.Height) / 2f) + nudgeY;
        if (textTop < bounds.Top)
        {
            textTop = bounds.Top;
        }

        return new PointF(textLeft, textTop);
    }

    /// <summary>
    /// A date key with no style falls back to the middle style.
    /// </summary>
    private static ClockBarDateStyle ResolveClockBarDateStyle(
        IReadOnlyDictionary<string, ClockBarDateStyle> dateStyles,
        string localDateKey)
    {
        return dateStyles.TryGetValue(localDateKey, out ClockBarDateStyle style)
            ? style
            : ResolveClockBarDateStyleByRank(1);
    }

    /// <summary>
    /// Spreads group positions evenly from rank 2 down to rank 0, the reverse of the date-based
    /// ranking. With three groups, positions 0, 1 and 2 give ranks 2, 1 and 0. With four, positions
    /// 0, 0.67, 1.33 and 2 round to 0, 1, 1 and 2, giving ranks 2, 1, 1 and 0.
    /// </summary>
    private static int ResolveClockBarDateVisualRank(int groupIndex, int groupCount)
    {
        if (groupCount <= 1)
        {
            return 2;
        }

        double position = (double)(groupIndex * 2) / Math.Max(1, groupCount - 1);
        int visualRank = 2 - (int)Math.Round(position, MidpointRounding.AwayFromZero);
        return Math.Clamp(visualRank, 0, 2);
    }

    /// <summary>
    /// Ascending dates map to ranks: the first gets 0, the last gets 2, and every date between gets
    /// 1. A single date gets 2.
    /// </summary>
    private static int ResolveClockBarDateVisualRankByDate(int dateIndexAscending, int dateCount)
    {
        if (dateCount <= 1)
        {
            return 2;
        }

        if (dateCount == 2)
        {
            return dateIndexAscending == 0 ? 0 : 2;
        }

        if (dateIndexAscending == 0)
        {
            return 0;
        }

        if (dateIndexAscending == dateCount - 1)
        {
            return 2;
        }

        return 1;
    }

    /// <summary>
    /// Rank 0 or below picks the earlier colours and 1 picks the middle colours. Any rank from 2 up
    /// falls to the latest colours.
    /// </summary>
    private static ClockBarDateStyle ResolveClockBarDateStyleByRank(int visualRank)
    {
        return visualRank switch
        {
            <= 0 => new ClockBarDateStyle(
                ClockBarEarlierDateZoneColor,
                ClockBarEarlierIsolatedDateZoneColor,
                ClockBarEarlierAccentColor,
                ClockBarEarlierDateChipFillColor,
                ClockBarEarlierDateChipBorderColor),
            1 => new ClockBarDateStyle(
                ClockBarMiddleDateZoneColor,
                ClockBarMiddleIsolatedDateZoneColor,
                ClockBarMiddleAccentColor,
                ClockBarMiddleDateChipFillColor,
                ClockBarMiddleDateChipBorderColor),
            _ => new ClockBarDateStyle(
                ClockBarLatestDateZoneColor,
                ClockBarLatestIsolatedDateZoneColor,
                ClockBarLatestAccentColor,
                ClockBarLatestDateChipFillColor,
                ClockBarLatestDateChipBorderColor)
        };
    }

    /// <summary>
    /// Falls back in steps: a two-line marker that would intrude is reduced to the date-only text
    /// from FormatClockBarDateOnly. If that still intrudes, both texts are blanked so no chip
    /// shows. Markers without bottom text are returned unchanged. Edge zones require 6 px of
    /// clearance and inner zones 4 px.
    /// </summary>
    private static ClockBarDateMarker ResolveClockBarDateMarkerForZone(
        Graphics graphics,
        ClockBarDateMarker marker,
        ClockBarDateZone zone,
        float firstEntryLeft,
        Font cityFont,
        Font timeFont,
        ClockBarLayoutMetrics metrics,
        Rectangle bubbleRect,
        bool isEdgeZone)
    {
        if (string.IsNullOrWhiteSpace(marker.BottomText))
        {
            return marker;
        }

        float clearance = isEdgeZone ? 6f : 4f;
        ClockBarDateMarker resolved = marker;
        if (WillClockBarDateBadgeIntrudeIntoEntry(graphics, resolved, zone, firstEntryLeft, cityFont, timeFont, metrics, bubbleRect, clearance))
        {
            resolved = resolved with
            {
                TopText = FormatClockBarDateOnly(resolved.LocalDateKey),
                BottomText = string.Empty
            };
        }

        if (WillClockBarDateBadgeIntrudeIntoEntry(graphics, resolved, zone, firstEntryLeft, cityFont, timeFont, metrics, bubbleRect, clearance))
        {
            resolved = resolved with
            {
                TopText = string.Empty,
                BottomText = string.Empty
            };
        }

        return resolved;
    }

    /// <summary>
    /// The factor is clamped to 0 through 1, so this can only lower alpha. For example, alpha 200
    /// at 0.74 becomes 148.
    /// </summary>
    private static Color ScaleAlpha(Color color, double factor)
    {
        double normalized = Math.Clamp(factor, 0d, 1d);
        return Color.FromArgb(
            Math.Clamp((int)Math.Round(color.A * normalized), 0, 255),
            color.R,
            color.G,
            color.B);
    }

    /// <summary>
    /// Repeats the badge's horizontal layout and reports an intrusion when there is no usable room
    /// or the centred chip's right edge passes firstEntryLeft minus the clearance. Unlike drawing,
    /// the 10 px cut before the entry is applied whenever firstEntryLeft is a number. When
    /// firstEntryLeft is NaN, the final comparison is false.
    /// </summary>
    private static bool WillClockBarDateBadgeIntrudeIntoEntry(
        Graphics graphics,
        ClockBarDateMarker marker,
        ClockBarDateZone zone,
        float firstEntryLeft,
        Font topFont,
        Font bottomFont,
        ClockBarLayoutMetrics metrics,
        Rectangle bubbleRect,
        float clearance)
    {
        if (string.IsNullOrWhiteSpace(marker.TopText) &&
            string.IsNullOrWhiteSpace(marker.BottomText))
        {
            return false;
        }

        float chipWidth = ResolveClockBarDateBadgeWidth(
            graphics,
            marker.TopText,
            marker.BottomText,
            topFont,
            bottomFont,
            metrics);

        float zoneLeft = zone.Left;
        float hostWidth = ResolveClockBarDateBadgeHostWidth(chipWidth, metrics);
        float clipRight = zone.Left + hostWidth;
        if (!float.IsNaN(firstEntryLeft))
        {
            float clearedDateLeft = firstEntryLeft - 10f;
            clipRight = Math.Min(clipRight, clearedDateLeft);
        }

        if (clipRight <= zoneLeft + 4f)
        {
            return true;
        }

        float availableWidth = Math.Max(1f, clipRight - zoneLeft);
        float chipAreaWidth = availableWidth - 2f;

        float minChipDrawWidth = ResolveClockBarDateChipDrawWidth(chipAreaWidth, chipWidth);
        // For example, with zoneLeft 100, availableWidth 60 and a 40 px chip, the right edge is
        // 100 + 10 + 40 = 150. With the first entry at 160 and clearance 4, the boundary is 156,
        // so nothing intrudes.
        float textRightBoundary = zoneLeft + (availableWidth - minChipDrawWidth) / 2f + minChipDrawWidth;
        float firstEntryLeftBoundary = firstEntryLeft - clearance;
        if (textRightBoundary > firstEntryLeftBoundary)
        {
            return true;
        }

        return false;
    }
}
