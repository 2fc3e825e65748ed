/*
 * Draws two parts of the wallpaper overlay: the clock bar's city and time entries, and the travel
 * advisory panel. For the clock bar, ResolveClockBarEntryLayout splits the bar into date zones and
 * reserves width in each zone for its date chip, then places the entries that remain.
 * ResolveClockBarDateSafeTextLeftByGroup then finds, for each date group, a left edge that clears
 * that group's chip. DrawClockBarBubbleDynamicTimes uses both results to centre each entry's two
 * text rows and draw them with a shadow. The advisory panel is drawn as a frame holding stacked
 * coloured group sections, each with a grid of countries; it can also be rendered once into a
 * transparent bitmap, cached under a key built from every layout value and all group content.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Linq;
using System.Globalization;
using System.Text;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost;

internal static partial class DayNightWallpaperComposer
{
    /// <summary>
    /// Draws each entry as a city row above a time row. The horizontal slot comes from the entry
    /// layout and is narrowed only on its left side when the entry's date group has a chip-safe
    /// edge. The pair of rows is centred vertically in the render rectangle.
    /// </summary>
    private static void DrawClockBarBubbleDynamicTimes(
        Graphics graphics,
        Rectangle bubbleRect,
        IReadOnlyList<ClockBarEntry> entries,
        IReadOnlyList<ClockBarDateMarker> dateMarkers,
        Font cityFont,
        Font timeFont,
        ClockBarLayoutMetrics metrics)
    {
        using var textBrush = new SolidBrush(ClockBarTextColor);
        using var shadowBrush = new SolidBrush(ClockBarShadowColor);
        var renderRect = ResolveClockBarRenderRect(bubbleRect);
        var entryLayouts = ResolveClockBarEntryLayout(
            graphics,
            renderRect,
            entries,
            dateMarkers,
            cityFont,
            timeFont,
            metrics);
        // Runs after the entry layout because it needs each entry's final left edge and width to
        // rebuild the date zones.
        var dateSafeTextLeftByGroup = ResolveClockBarDateSafeTextLeftByGroup(
            graphics,
            renderRect,
            entries,
            dateMarkers,
            cityFont,
            timeFont,
            metrics,
            entryLayouts);

        // These clamps keep the gap from going negative and keep each row at least one pixel tall,
        // even when the metrics hold zero or negative values.
        var entryGap = Math.Max(0, (float)metrics.LineGap);
        var cityRowHeight = Math.Max(1, (float)metrics.CityRowHeight);
        var timeRowHeight = Math.Max(1, (float)metrics.TimeRowHeight);

        for (var index = 0; index < entries.Count; index++)
        {
            var entryLayout = entryLayouts[index];
            var cityText = entries[index].TopText;
            var timeText = entries[index].BottomText;
            var availableBlockHeight = Math.Max(1, (float)renderRect.Height);
            // The height is measured with unlimited width and typographic formatting, so it is the
            // single-line height of the text with no wrapping or extra padding.
            var naturalCityHeight = Math.Max(1, graphics.MeasureString(cityText, cityFont, int.MaxValue, StringFormat.GenericTypographic).Height);
            var naturalTimeHeight = Math.Max(1, graphics.MeasureString(timeText, timeFont, int.MaxValue, StringFormat.GenericTypographic).Height);
            var resolvedCityRowHeight = cityRowHeight;
            var resolvedTimeRowHeight = timeRowHeight;
            var resolvedEntryGap = entryGap;
            // The block uses whichever is taller, the metric rows or the measured text. Example:
            // rows of 20 and 24 with a gap of 4 give 48; measured text heights of 22 and 26 give
            // 52, so the block is 52.
            var resolvedBlockHeight = Math.Max(resolvedCityRowHeight + resolvedEntryGap + resolvedTimeRowHeight, naturalCityHeight + resolvedEntryGap + naturalTimeHeight);

            // When the block is taller than the bar, only the gap is reduced, down to zero at the
            // least; the text heights are never scaled. Example: an available height of 48 with
            // text heights 22 and 26 gives a gap of 0 and a block of 48.
            if (resolvedBlockHeight > availableBlockHeight)
            {
                resolvedEntryGap = Math.Max(0, availableBlockHeight - naturalCityHeight - naturalTimeHeight);
                resolvedBlockHeight = naturalCityHeight + resolvedEntryGap + naturalTimeHeight;
            }

            // Centres the block vertically. If the block is still taller than the bar, its top
            // stays at the bar's top and the text overflows downward.
            var blockTop = renderRect.Top + Math.Max(0, (availableBlockHeight - resolvedBlockHeight) / 2f);
            var textLeft = entryLayout.ContainerX;
            var containerWidth = entryLayout.ContainerWidth;
            // Moves the text right to clear the date chip while keeping the original right edge,
            // so the width shrinks but never drops below 1. Example: left 100 and width 120 with a
            // safe left of 130 give left 130 and width 90.
            if (dateSafeTextLeftByGroup.TryGetValue(entries[index].DateGroupIndex, out var groupSafeTextLeft))
            {
                var shiftedTextLeft = Math.Max(textLeft, groupSafeTextLeft);
                var fixedRight = textLeft + containerWidth;
                textLeft = shiftedTextLeft;
                containerWidth = Math.Max(1, fixedRight - shiftedTextLeft);
            }

            var cityRowRect = new RectangleF(
                textLeft,
                blockTop,
                containerWidth,
                Math.Max(resolvedCityRowHeight, naturalCityHeight));

            // The time row starts below the city row's effective height plus the gap, which
            // matches how the block height was calculated.
            var timeRowRect = new RectangleF(
                textLeft,
                blockTop + Math.Max(resolvedCityRowHeight, naturalCityHeight) + resolvedEntryGap,
                containerWidth,
                Math.Max(resolvedTimeRowHeight, naturalTimeHeight));

            var cityPoint = ResolveClockBarTextTopLeft(graphics, cityText, cityFont, cityRowRect, nudgeY: 0f);
            var timePoint = ResolveClockBarTextTopLeft(graphics, timeText, timeFont, timeRowRect, nudgeY: 0f);

            DrawShadowedText(
                graphics,
                cityText,
                cityFont,
                textBrush,
                shadowBrush,
                cityPoint.X,
                cityPoint.Y);

            DrawShadowedText(
                graphics,
                timeText,
                timeFont,
                textBrush,
                shadowBrush,
                timePoint.X,
                timePoint.Y);
        }
    }

    /// <summary>
    /// Returns, for each date group, the x position where entry text may start: the right edge of
    /// the group's date chip plus 10 pixels. Groups whose marker has blank top and bottom text are
    /// left out, so the drawing code keeps the unshifted layout position for them.
    /// </summary>
    private static IReadOnlyDictionary<int, float> ResolveClockBarDateSafeTextLeftByGroup(
        Graphics graphics,
        Rectangle renderRect,
        IReadOnlyList<ClockBarEntry> entries,
        IReadOnlyList<ClockBarDateMarker> dateMarkers,
        Font cityFont,
        Font timeFont,
        ClockBarLayoutMetrics metrics,
        IReadOnlyList<ClockBarEntryTextLayout> entryLayout)
    {
        // With no entries there are no zones, so the method returns an empty map and no entry is
        // shifted.
        if (entries.Count == 0)
        {
            return new Dictionary<int, float>();
        }

        var entryWidths = entryLayout.Select(layout => layout.EntryWidth).ToArray();
        var entryLefts = entryLayout.Select(layout => layout.EntryLeft).ToArray();
        var zones = ResolveClockBarDateZones(entries, renderRect, entryLefts, entryWidths);
        // If several markers share a date group, only the first one is used.
        var markerByGroup = dateMarkers
            .GroupBy(marker => marker.DateGroupIndex)
            .ToDictionary(group => group.Key, group => group.First());
        // For each group, this keeps the smallest text left among its entries, measured with the
        // sample time string. The chip resolver receives it as an optional hint.
        var entryLeftsByGroup = entries
            .Select((entry, index) => new
            {
                entry.DateGroupIndex,
                TextLeft = ResolveClockBarEntryTextLeft(
                    graphics,
                    entryLayout[index],
                    entry,
                    cityFont,
                    timeFont,
                    ClockTimeWidthSampleText)
            })
            .GroupBy(item => item.DateGroupIndex)
            .ToDictionary(group => group.Key, group => group.Min(item => item.TextLeft));
        var result = new Dictionary<int, float>();
        foreach (var zone in zones)
        {
            // A zone without a marker gets a made-up one that shows the date only and has an empty
            // bottom line, so its chip can still be placed.
            var marker = markerByGroup.TryGetValue(zone.DateGroupIndex, out var found)
                ? found
                : new ClockBarDateMarker(FormatClockBarDateOnly(zone.LocalDateKey), string.Empty, zone.LocalDateKey, zone.DateGroupIndex);
            // A marker with no visible text draws no chip, so it pushes nothing to the right.
            if (string.IsNullOrWhiteSpace(marker.TopText) && string.IsNullOrWhiteSpace(marker.BottomText))
            {
                continue;
            }

            var hasEntryLeft = entryLeftsByGroup.TryGetValue(zone.DateGroupIndex, out var safeEntryLeft);
            var chipRight = ResolveClockBarDateChipRight(
                graphics,
                marker,
                zone,
                hasEntryLeft ? safeEntryLeft : (float?)null,
                cityFont,
                timeFont,
                metrics);
            // The fixed 10-pixel margin keeps entry text from touching the chip's right edge.
            result[zone.DateGroupIndex] = chipRight + 10f;
        }

        return result;
    }

    /// <summary>
    /// The single place that maps the bubble to the area where text is drawn; at present it returns
    /// the bubble unchanged.
    /// </summary>
    private static Rectangle ResolveClockBarRenderRect(Rectangle bubbleRect)
    {
        return bubbleRect;
    }

    /// <summary>
    /// Lays out the entries in two passes. The first pass places all entries across the content
    /// width only to find the date zones. The second pass places each group's entries inside its
    /// zone, to the right of the width reserved for that zone's date chip. The result is indexed
    /// like the entries list.
    /// </summary>
    private static ClockBarEntryTextLayout[] ResolveClockBarEntryLayout(
        Graphics graphics,
        Rectangle bubbleRect,
        IReadOnlyList<ClockBarEntry> entries,
        IReadOnlyList<ClockBarDateMarker> dateMarkers,
        Font cityFont,
        Font timeFont,
        ClockBarLayoutMetrics metrics)
    {
        var horizontalPadding = metrics.HorizontalPadding;
        var contentLeft = bubbleRect.Left + horizontalPadding;
        var contentRight = bubbleRect.Right - horizontalPadding;
        var contentWidth = Math.Max(1, contentRight - contentLeft);
        // Splits the content width evenly, takes 6 pixels off each share, and uses 88 as the
        // minimum. Example: a width of 600 with 4 entries gives 144; with 10 entries the share is
        // 54, so 88 is used.
        var fallbackEntryWidth = Math.Max(88f, contentWidth / Math.Max(1f, entries.Count) - 6f);
        var desiredContainerWidth = Math.Min(metrics.CityTimeContainerWidth, fallbackEntryWidth);
        // Each entry is at least the desired container width and grows when its measured text is
        // wider.
        float[] widths = entries
            .Select(entry => Math.Max(desiredContainerWidth, MeasureClockBarEntryWidth(graphics, entry, cityFont, timeFont, entries.Count, ClockTimeWidthSampleText)))
            .ToArray();
        var entryGap = ResolveClockBarEntryGap(contentWidth, widths);
        float[] lefts = ResolveClockBarEntryLefts(entries, widths, contentLeft, contentRight, entryGap);
        // These zones come from the first-pass positions; they are used again below to set each
        // group's bounds.
        var zones = ResolveClockBarDateZones(entries, bubbleRect, lefts, widths);
        var zoneReserveWidths = BuildClockBarZoneReserveWidthMap(
            zones,
            dateMarkers,
            graphics,
            cityFont,
            timeFont,
            metrics);
        // The total chip reserve across all zones is taken out of the content width before the gap
        // is worked out again.
        var totalZoneReserveWidth = zoneReserveWidths.Values.Sum();
        var contentAvailableWidth = Math.Max(1, contentWidth - totalZoneReserveWidth);
        entryGap = ResolveClockBarEntryGap((int)Math.Round(contentAvailableWidth), widths);

        var layout = new ClockBarEntryTextLayout[entries.Count];
        // Groups are processed in ascending date-group order, and the original entry indices are
        // kept so results go back into the correct layout slots.
        foreach (var group in entries
                     .Select((entry, index) => new { entry, index })
                     .GroupBy(item => item.entry.DateGroupIndex)
                     .OrderBy(group => group.Key)
                     .ToList())
        {
            // First throws if a date group has no matching zone, so the zone builder must return a
            // zone for every group that appears in the entries.
            var zone = zones.First(zone => zone.DateGroupIndex == group.Key);
            // A zone without a measured reserve falls back to the side-column width from the
            // metrics.
            var reservedWidth = zoneReserveWidths.TryGetValue(group.Key, out var fixedReservedWidth)
                ? fixedReservedWidth
                : metrics.DateSideColumnWidth;
            var zoneContentLeft = zone.Left + reservedWidth;
            var zoneContentRight = zone.Right;
            var zoneEntries = group.OrderBy(item => item.index).Select(item => item.index).ToArray();
            var zoneWidths = zoneEntries.Select(index => widths[index]).ToArray();
            // The minimum width the group needs is the sum of its entry widths plus 2 pixels
            // between neighbours. Example: widths 100, 110 and 90 need 304.
            var zoneEntryTotal = zoneWidths.Sum() + Math.Max(0, zoneWidths.Length - 1) * 2f;
            // If the entries do not fit beside the reserve, the reserve is reduced to whatever
            // slack the zone has. Example: zone 0 to 350 with a reserve of 80 leaves 270, which is
            // less than 304; the slack is 46, so content starts at 46.
            if (zoneContentRight - zoneContentLeft < zoneEntryTotal)
            {
                var availableWidthForGroup = Math.Max(0f, zone.Right - zone.Left - zoneEntryTotal);
                var overlapWidth = Math.Min(reservedWidth, availableWidthForGroup);
                zoneContentLeft = zone.Left + overlapWidth;
                zoneContentRight = zone.Right;
            }

            // Large layouts always keep the full chip reserve, even when that leaves the entries
            // too little room.
            if (metrics.IsLarge)
            {
                zoneContentLeft = Math.Max(zoneContentLeft, zone.Left + reservedWidth);
            }

            // If the range is empty or inverted, the entries use the whole zone instead.
            if (zoneContentRight <= zoneContentLeft)
            {
                zoneContentLeft = zone.Left;
                zoneContentRight = zone.Right;
            }

            var zoneGap = ResolveClockBarEntryGap((int)Math.Round(zoneContentRight - zoneContentLeft), zoneWidths);
            float[] zoneLefts = ResolveClockBarEntryLefts(
                zoneEntries.Select(index => entries[index]).ToArray(),
                zoneWidths,
                zoneContentLeft,
                zoneContentRight,
                zoneGap);

            for (var zoneIndex = 0; zoneIndex < zoneEntries.Length; zoneIndex++)
            {
                var entryIndex = zoneEntries[zoneIndex];
                var entryWidth = zoneWidths[zoneIndex];
                // Clamping keeps each entry's left edge inside the zone range. When an entry is
                // wider than the range, drawRight falls to the range's left edge, so the entry
                // starts there.
                var drawRight = Math.Max(zoneContentLeft, zoneContentRight - entryWidth);
                var textLeft = Math.Clamp(
                    zoneLefts[zoneIndex],
                    zoneContentLeft,
                    drawRight);
                // The text container can be narrower than the entry slot; it is centred inside the
                // slot. Example: a slot of 140 with a desired width of 120 puts the container 10
                // pixels in from textLeft.
                var textWidth = Math.Min(desiredContainerWidth, entryWidth);
                var containerX = textLeft + (entryWidth - textWidth) / 2f;

                layout[entryIndex] = new ClockBarEntryTextLayout(
                    textLeft,
                    entryWidth,
                    textWidth,
                    containerX);
            }
        }

        return layout;
    }

    /// <summary>
    /// Measures how much width each zone's date chip needs, keyed by date group. A missing marker
    /// is replaced with a date-only one, as in the other methods here. Markers with blank text are
    /// still measured.
    /// </summary>
    private static Dictionary<int, float> BuildClockBarZoneReserveWidthMap(
        IReadOnlyList<ClockBarDateZone> zones,
        IReadOnlyList<ClockBarDateMarker> dateMarkers,
        Graphics graphics,
        Font cityFont,
        Font timeFont,
        ClockBarLayoutMetrics metrics)
    {
        var reserveWidths = new Dictionary<int, float>();
        var markerByGroup = dateMarkers
            .GroupBy(marker => marker.DateGroupIndex)
            .ToDictionary(group => group.Key, group => group.First());

        foreach (var zone in zones)
        {
            var marker = markerByGroup.TryGetValue(zone.DateGroupIndex, out var found)
                ? found
                : new ClockBarDateMarker(FormatClockBarDateOnly(zone.LocalDateKey), string.Empty, zone.LocalDateKey, zone.DateGroupIndex);

            var reserveWidth = ResolveClockBarDateEntryReserveWidth(graphics, marker, cityFont, timeFont, metrics);
            reserveWidths[zone.DateGroupIndex] = reserveWidth;
        }

        return reserveWidths;
    }

    private static void DrawTravelAdvisoryBubble(Graphics graphics, OverlayWindowLayoutResult overlayLayout, Rectangle bubbleRect)
    {
        var riskLayout = overlayLayout.RiskLayout;
        // Nothing is drawn without a rectangle, a computed layout, and at least one group.
        if (bubbleRect.IsEmpty || riskLayout == null || overlayLayout.RiskGroups.Count == 0)
        {
            return;
        }

        // Fonts use pixel units, so the sizes stored in the layout are pixel heights regardless of
        // the screen's DPI.
        using var titleFont = new Font("Segoe UI", riskLayout.TitleFontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var metaFont = new Font("Segoe UI", riskLayout.MetaFontSize, FontStyle.Regular, GraphicsUnit.Pixel);
        using var groupLabelFont = new Font("Segoe UI", riskLayout.GroupFontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var groupNoteFont = new Font("Segoe UI", riskLayout.GroupNoteFontSize, FontStyle.Regular, GraphicsUnit.Pixel);
        using var countryFont = new Font("Segoe UI", riskLayout.BodyFontSize, FontStyle.Regular, GraphicsUnit.Pixel);

        // Draws the panel frame with the title and updated text in its header; the bottom padding
        // is a fixed 12 pixels.
        DrawOverlayPanelFrame(
            graphics,
            bubbleRect,
            overlayLayout.RiskTitleText,
            overlayLayout.RiskUpdatedText,
            titleFont,
            metaFont,
            new OverlayPanelTheme(
                OverlayPanelBaseFillColor,
                OverlayPanelBaseBorderColor,
                OverlayPanelBaseInnerBorderColor,
                OverlayPanelRiskAccentColor),
            metaRightInset: riskLayout.MetaRightInset,
            metaTextColorOverride: OverlayPanelMutedMetaTextColor,
            metaStartRatioOverride: riskLayout.MetaStartRatio,
            innerPadding: riskLayout.InnerPadding,
            dividerTopSpacing: riskLayout.DividerTopSpacing,
            dividerBottomSpacing: riskLayout.DividerBottomSpacing,
            contentTopOverride: bubbleRect.Top + riskLayout.ContentTop,
            topPadding: riskLayout.HeaderTopPadding,
            bottomPadding: 12,
            headerMinGap: riskLayout.HeaderMinGap,
            dividerInset: riskLayout.DividerInset,
            cornerRadius: riskLayout.CornerRadius,
            borderWidth: riskLayout.BorderWidth,
            innerInset: riskLayout.InnerInset,
            innerBorderWidth: riskLayout.InnerBorderWidth);

        using var countryBrush = new SolidBrush(OverlayPanelBodyTextColor);
        using var shadowBrush = new SolidBrush(OverlayPanelShadowColor);

        // Content positions in the layout are offsets from the bubble's top-left corner, so the
        // same code can draw at a bitmap's origin or at a position on screen.
        var contentLeft = bubbleRect.Left + riskLayout.ContentLeft;
        var contentRight = bubbleRect.Left + riskLayout.ContentRight;
        var sectionTop = bubbleRect.Top + riskLayout.ContentTop;

        for (var groupIndex = 0; groupIndex < riskLayout.Groups.Count; groupIndex++)
        {
            var metrics = riskLayout.Groups[groupIndex];
            var isLastGroup = groupIndex == riskLayout.Groups.Count - 1;
            var sectionBottom = sectionTop + metrics.SectionHeight;
            // The last section is stretched down to near the bubble's bottom, stopping short by a
            // bias of at least 2. Example: an inner padding of 14 and an inset of 6 give a bias of
            // 8.
            if (isLastGroup)
            {
                var downwardBias = Math.Max(2, riskLayout.InnerPadding - riskLayout.SectionHorizontalInset);
                sectionBottom = Math.Max(sectionBottom, bubbleRect.Bottom - downwardBias);
            }

            // Sections extend past the content edges by the horizontal inset on each side, so
            // their borders sit outside the text.
            var sectionRect = Rectangle.FromLTRB(
                contentLeft - riskLayout.SectionHorizontalInset,
                sectionTop,
                contentRight + riskLayout.SectionHorizontalInset,
                sectionBottom);
            DrawOverlayPanelSection(
                graphics,
                sectionRect,
                metrics.Group.Color,
                riskLayout.SectionRadius,
                riskLayout.SectionBorderWidth);

            using var groupLabelBrush = new SolidBrush(metrics.Group.Color);
            var labelX = sectionRect.Left + riskLayout.SectionInnerPadding;
            var labelY = sectionRect.Top + riskLayout.SectionTopPadding;
            DrawShadowedText(
                graphics,
                metrics.Group.Label,
                groupLabelFont,
                groupLabelBrush,
                shadowBrush,
                labelX,
                labelY);

            if (!string.IsNullOrWhiteSpace(metrics.Group.Note))
            {
                using var noteBrush = new SolidBrush(OverlayPanelTitleTextColor);
                // The note sits after the label's rounded-up width plus a gap, and is centred
                // vertically within the header height. Example: a header of 20 and a note of 14
                // put the note 3 pixels below the label's top.
                var noteX = labelX + (int)Math.Ceiling(metrics.LabelWidth) + riskLayout.GroupNoteGap;
                var noteY = labelY + (int)Math.Round((metrics.HeaderHeight - metrics.NoteHeight) / 2f);
                DrawShadowedText(
                    graphics,
                    metrics.Group.Note,
                    groupNoteFont,
                    noteBrush,
                    shadowBrush,
                    noteX,
                    noteY);
            }

            // Country rows start below the section's top padding, the rounded-up header height,
            // and the header gap.
            var countryTop = sectionRect.Top + riskLayout.SectionTopPadding + (int)Math.Ceiling(metrics.HeaderHeight) + riskLayout.SectionHeaderGap;
            for (var row = 0; row < metrics.RowCount; row++)
            {
                var columnX = sectionRect.Left + riskLayout.SectionInnerPadding;
                for (var column = 0; column < metrics.ColumnCount; column++)
                {
                    // Countries fill the grid column by column. Example: 5 countries in 3 rows and
                    // 2 columns give column 0 indices 0, 1, 2 and column 1 indices 3, 4; row 2 of
                    // column 1 maps to index 5, which is empty.
                    var countryIndex = row + metrics.RowCount * column;
                    if (countryIndex >= metrics.Group.Countries.Count)
                    {
                        // An empty cell still moves columnX forward, so any later column in the
                        // row stays in place.
                        columnX += (int)Math.Ceiling(metrics.ColumnWidths[column]) + riskLayout.ColumnGap;
                        continue;
                    }

                    DrawRiskCountryItem(
                        graphics,
                        metrics.Group.Countries[countryIndex],
                        countryFont,
                        countryBrush,
                        shadowBrush,
                        groupLabelBrush,
                        columnX,
                        countryTop,
                        riskLayout.CountryMarkerSize,
                        riskLayout.CountryTextOffsetX);
                    columnX += (int)Math.Ceiling(metrics.ColumnWidths[column]) + riskLayout.ColumnGap;
                }

                countryTop += riskLayout.RowHeight;
            }

            // The next section starts below this section's actual bottom, including any stretch
            // applied to the last one, plus the section gap.
            sectionTop = sectionRect.Bottom + riskLayout.SectionGap;
        }
    }

    /// <summary>
    /// Draws the panel straight onto the given graphics at the layout's resolved rectangle, after
    /// the same checks for an empty rectangle, a missing layout, or no groups.
    /// </summary>
    private static void DrawTravelAdvisoryBubbleCached(Graphics graphics, OverlayWindowLayoutResult overlayLayout)
    {
        var bubbleRect = overlayLayout.ResolvedRiskRect;
        if (bubbleRect.IsEmpty || overlayLayout.RiskLayout == null || overlayLayout.RiskGroups.Count == 0)
        {
            return;
        }

        DrawTravelAdvisoryBubble(graphics, overlayLayout, bubbleRect);
    }

    /// <summary>
    /// Returns null for a size with no area. Otherwise it fetches or builds the bitmap for the
    /// content key; the static factory receives its inputs through the state tuple. It then stamps
    /// the key's last access time and passes the key to the cache pruning step.
    /// </summary>
    private static Bitmap? GetOrCreateTravelAdvisoryBubbleBitmap(OverlayWindowLayoutResult overlayLayout, Size bubbleSize)
    {
        if (bubbleSize.Width <= 0 || bubbleSize.Height <= 0)
        {
            return null;
        }

        var cacheKey = BuildTravelAdvisoryBubbleCacheKey(overlayLayout, bubbleSize);
        var bitmap = RenderedOverlayPanelBitmapCache.GetOrAdd(
            cacheKey,
            static (_, state) => CreateTravelAdvisoryBubbleBitmap(state.OverlayLayout, state.BubbleSize),
            (OverlayLayout: overlayLayout, BubbleSize: bubbleSize));

        RenderedOverlayPanelBitmapAccessTicks[cacheKey] = DateTime.UtcNow.Ticks;
        PruneRenderedOverlayPanelBitmapCache(cacheKey);
        return bitmap;
    }

    private static Bitmap CreateTravelAdvisoryBubbleBitmap(OverlayWindowLayoutResult overlayLayout, Size bubbleSize)
    {
        // The bitmap is 32-bit ARGB and cleared to transparent, so the area outside the rounded
        // frame stays see-through when the bitmap is composited.
        var bitmap = new Bitmap(bubbleSize.Width, bubbleSize.Height, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        graphics.Clear(Color.Transparent);
        // Drawing at the origin works because every content position is taken relative to the
        // bubble rectangle.
        DrawTravelAdvisoryBubble(graphics, overlayLayout, new Rectangle(Point.Empty, bubbleSize));
        return bitmap;
    }

    /// <summary>
    /// Builds a string that changes whenever anything that affects the rendered panel changes: the
    /// blend version, the size, the header text, every layout measurement, and each group's
    /// content.
    /// </summary>
    private static string BuildTravelAdvisoryBubbleCacheKey(
        OverlayWindowLayoutResult overlayLayout,
        Size bubbleSize)
    {
        var riskLayout = overlayLayout.RiskLayout;
        if (riskLayout == null)
        {
            // Without a layout the panel draws nothing, so the key only needs the version and the
            // size.
            return $"risk-window|{DayNightBlendVersion}|no-layout|{bubbleSize.Width}x{bubbleSize.Height}";
        }

        var builder = new StringBuilder();
        // Fractional values are written with two decimals in the invariant culture, so the key
        // does not depend on the current culture. Values that round to the same two decimals
        // produce the same key.
        builder.Append("risk-window|")
            .Append(DayNightBlendVersion)
            .Append('|')
            .Append(bubbleSize.Width)
            .Append('x')
            .Append(bubbleSize.Height)
            .Append('|')
            .Append(overlayLayout.RiskTitleText)
            .Append('|')
            .Append(overlayLayout.RiskUpdatedText)
            .Append('|')
            .Append("row:").Append(riskLayout.RowHeight)
            .Append("|gap:").Append(riskLayout.ColumnGap)
            .Append("|section:")
            .Append(riskLayout.SectionHorizontalInset).Append(',')
            .Append(riskLayout.SectionInnerPadding).Append(',')
            .Append(riskLayout.SectionTopPadding).Append(',')
            .Append(riskLayout.SectionHeaderGap).Append(',')
            .Append(riskLayout.SectionBottomPadding).Append(',')
            .Append(riskLayout.SectionGap)
            .Append("|country:")
            .Append(riskLayout.CountryMarkerSize).Append(',')
            .Append(riskLayout.CountryTextOffsetX.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
            .Append(riskLayout.CountryTrailingSafetyPadding.ToString("F2", CultureInfo.InvariantCulture))
            .Append("|frame:")
            .Append(riskLayout.HeaderTopPadding).Append(',')
            .Append(riskLayout.HeaderMinGap).Append(',')
            .Append(riskLayout.DividerInset.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
            .Append(riskLayout.CornerRadius).Append(',')
            .Append(riskLayout.BorderWidth.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
            .Append(riskLayout.InnerInset).Append(',')
            .Append(riskLayout.InnerBorderWidth.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
            .Append(riskLayout.SectionRadius.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
            .Append(riskLayout.SectionBorderWidth.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
            .Append(riskLayout.GroupNoteGap)
            .Append("|font:")
            .Append(riskLayout.TitleFontSize.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
            .Append(riskLayout.MetaFontSize.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
            .Append(riskLayout.GroupFontSize.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
            .Append(riskLayout.GroupNoteFontSize.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
            .Append(riskLayout.BodyFontSize.ToString("F2", CultureInfo.InvariantCulture))
            .Append("|content:")
            .Append(riskLayout.MetaRightInset).Append(',')
            .Append(riskLayout.MetaStartRatio.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
            .Append(riskLayout.InnerPadding).Append(',')
            .Append(riskLayout.DividerTopSpacing.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
            .Append(riskLayout.DividerBottomSpacing.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
            .Append(riskLayout.ContentTop).Append(',')
            .Append(riskLayout.ContentLeft).Append(',')
            .Append(riskLayout.ContentRight);

        // Every group's text, colour, grid shape, column widths and country list are included, so
        // any change to the advisory content produces a new key.
        foreach (var group in riskLayout.Groups)
        {
            // Fields inside a group are separated by colons; the country count comes before the
            // column widths and country names.
            builder.Append("|g:")
                .Append(group.Group.Label).Append(':')
                .Append(group.Group.Note).Append(':')
                .Append(group.Group.Color.ToArgb()).Append(':')
                .Append(group.RowCount).Append(':')
                .Append(group.ColumnCount).Append(':')
                .Append(group.SectionHeight).Append(':')
                .Append(group.Group.Countries.Count);

            foreach (var width in group.ColumnWidths)
            {
                builder.Append(':').Append(width.ToString("F2", CultureInfo.InvariantCulture));
            }

            foreach (var country in group.Group.Countries)
            {
                builder.Append(':').Append(country);
            }
        }

        return builder.ToString();
    }
}
