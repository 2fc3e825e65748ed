/*
 * Draws the clock overlay panels in two layers: a background bitmap holding everything that stays
 * the same from minute to minute, and the live time text painted over it on each draw. For the
 * summary bubble, a background bitmap is built from a string key covering every input that affects
 * its pixels, the static frame, city names, day labels and dividers are drawn into it, and a
 * separate pass draws the times with the same row geometry. For the clock bar,
 * DrawClockBarBubbleCached fetches or builds the background through the shared
 * RenderedOverlayPanelBitmapCache, records the access time, prunes the cache, blits the bitmap and
 * then draws the times. Static and dynamic passes must measure rows and columns the same way, or
 * the times drift off their rows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Text;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost
{
    internal static partial class DayNightWallpaperComposer
    {
        /// <summary>
        /// Renders the summary background into a new transparent premultiplied-ARGB bitmap the size
        /// of the bubble, drawing at the origin rather than at the bubble's screen position. It
        /// passes a UI scale of 1 and turns the compact layout off, so insets and frame metrics
        /// here do not follow the overlay scale. The Graphics and fonts are disposed before
        /// returning; the bitmap itself goes to the caller.
        /// </summary>
        private static Bitmap CreateSummaryBubbleBackgroundBitmap(
            string windowSizeMode,
            string titleText,
            ClockSummaryEntry referenceEntry,
            IReadOnlyList<ClockSummaryEntry> entries,
            Size bubbleSize,
            float titleFontSize,
            float dayFontSize,
            float cityFontSize,
            float timeFontSize,
            int rowGap,
            float cityColumnWidth,
            float dayColumnWidth,
            float timeColumnWidth,
            int columnGap)
        {
            var bitmap = new Bitmap(
                bubbleSize.Width,
                bubbleSize.Height,
                PixelFormat.Format32bppPArgb);

            using var graphics = Graphics.FromImage(bitmap);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // The static pass draws text into this bitmap, so the text hint is set before any text
            // is drawn.
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            graphics.Clear(Color.Transparent);

            // Font sizes are taken in pixels (GraphicsUnit.Pixel), so they do not change with the
            // DPI of the Graphics.
            using var titleFont = new Font(
                "Segoe UI",
                titleFontSize,
                FontStyle.Bold,
                GraphicsUnit.Pixel);
            using var dayFont = new Font(
                "Segoe UI",
                dayFontSize,
                FontStyle.Regular,
                GraphicsUnit.Pixel);
            using var cityFont = new Font(
                "Segoe UI",
                cityFontSize,
                FontStyle.Bold,
                GraphicsUnit.Pixel);
            using var timeFont = new Font(
                "Segoe UI",
                timeFontSize,
                FontStyle.Bold,
                GraphicsUnit.Pixel);

            DrawSummaryBubbleStaticContent(
                graphics,
                new Rectangle(Point.Empty, bubbleSize),
                windowSizeMode,
                1f,
                false,
                titleText,
                referenceEntry,
                entries,
                titleFont,
                dayFont,
                cityFont,
                timeFont,
                rowGap,
                cityColumnWidth,
                dayColumnWidth,
                timeColumnWidth,
                columnGap);

            return bitmap;
        }

        /// <summary>
        /// Builds the cache key for the summary background from every value that changes its
        /// pixels, joined with '|' and ':' separators. Entry times are left out, so the changing
        /// clock never invalidates the cached background. Adding a new input to the static drawing
        /// without adding it here would keep serving a stale bitmap.
        /// </summary>
        private static string BuildSummaryBubbleBackgroundCacheKey(
            string language,
            string windowSizeMode,
            Size bubbleSize,
            string titleText,
            ClockSummaryEntry referenceEntry,
            IReadOnlyList<ClockSummaryEntry> entries,
            float titleFontSize,
            float dayFontSize,
            float cityFontSize,
            float timeFontSize,
            int rowGap,
            float cityColumnWidth,
            float dayColumnWidth,
            float timeColumnWidth,
            int columnGap)
        {
            // The mode is normalized first, so spellings that normalize to the same mode share one
            // cache entry.
            var normalizedWindowSizeMode =
                AppSettings.NormalizeWindowSizeMode(windowSizeMode);
            var builder = new StringBuilder();
            // DayNightBlendVersion comes first, so changing that value gives every summary
            // background a new key. A null referenceEntry appends nothing for its two fields,
            // leaving empty slots between separators.
            builder
                .Append("summary-bg|")
                .Append(DayNightBlendVersion)
                .Append('|')
                .Append(language)
                .Append('|')
                .Append(normalizedWindowSizeMode)
                .Append('|')
                .Append(bubbleSize.Width)
                .Append('x')
                .Append(bubbleSize.Height)
                .Append('|')
                .Append(titleText)
                .Append('|')
                .Append(referenceEntry?.LocalDateKey)
                .Append('|')
                .Append(referenceEntry?.DayText)
                .Append('|')
                .Append(titleFontSize.ToString("F2", CultureInfo.InvariantCulture))
                .Append('|')
                .Append(dayFontSize.ToString("F2", CultureInfo.InvariantCulture))
                .Append('|')
                .Append(cityFontSize.ToString("F2", CultureInfo.InvariantCulture))
                .Append('|')
                .Append(timeFontSize.ToString("F2", CultureInfo.InvariantCulture))
                .Append('|')
                .Append(rowGap)
                .Append('|')
                .Append(cityColumnWidth.ToString("F2", CultureInfo.InvariantCulture))
                .Append('|')
                .Append(dayColumnWidth.ToString("F2", CultureInfo.InvariantCulture))
                .Append('|')
                .Append(timeColumnWidth.ToString("F2", CultureInfo.InvariantCulture))
                .Append('|')
                .Append(columnGap);

            // Per-entry values are appended in list order, so the same cities in a different order
            // produce a different key. ShowDayText is appended as the bool's text form. The
            // entries list must not be null.
            foreach (var entry in entries)
            {
                builder
                    .Append('|')
                    .Append(entry.CityName)
                    .Append(':')
                    .Append(entry.LocalDateKey)
                    .Append(':')
                    .Append(entry.DayText)
                    .Append(':')
                    .Append(entry.ShowDayText);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Draws the frame, title, reference day label, city names, per-row day labels and row
        /// dividers. The times are left to DrawSummaryBubbleDynamicTimes. The five paddings come
        /// from the layout resolver for this mode and scale and are handed to
        /// DrawOverlayPanelFrame. The layout it returns supplies the content edges that everything
        /// below is placed against.
        /// </summary>
        private static void DrawSummaryBubbleStaticContent(
            Graphics graphics,
            Rectangle bubbleRect,
            string windowSizeMode,
            float overlayUiScale,
            bool fullHdCompactLayout,
            string titleText,
            ClockSummaryEntry referenceEntry,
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
            var contentLeftInset = OverlayWindowLayoutResolver.GetClockSummaryOverlayInnerPadding(
                windowSizeMode,
                overlayUiScale);
            var contentTopInset = OverlayWindowLayoutResolver.GetClockSummaryOverlayTopPadding(
                windowSizeMode,
                overlayUiScale);
            var contentBottomInset = OverlayWindowLayoutResolver.GetClockSummaryOverlayBottomPadding(
                windowSizeMode,
                overlayUiScale);
            var dividerTopSpacing = OverlayWindowLayoutResolver
                .GetClockSummaryOverlayDividerTopSpacing(
                    windowSizeMode,
                    overlayUiScale);
            var dividerBottomSpacing = OverlayWindowLayoutResolver
                .GetClockSummaryOverlayDividerBottomSpacing(
                    windowSizeMode,
                    overlayUiScale);

            // The meta text slot of the frame is passed an empty string, so the frame draws only
            // the title. The reference day label is drawn separately below.
            var layout = DrawOverlayPanelFrame(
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
                2,
                metaTextColorOverride: SummaryPrimaryDateTextColor,
                innerPadding: contentLeftInset,
                dividerTopSpacing: dividerTopSpacing,
                dividerBottomSpacing: dividerBottomSpacing,
                topPadding: contentTopInset,
                bottomPadding: contentBottomInset,
                headerMinGap: OverlayPanelHeaderMinGap,
                dividerInset: OverlayPanelDividerInset,
                cornerRadius: OverlayWindowLayoutResolver.GetSharedOverlayCornerRadius(
                    overlayUiScale,
                    fullHdCompactLayout),
                borderWidth: OverlayWindowLayoutResolver.GetSharedOverlayBorderWidth(
                    fullHdCompactLayout),
                innerInset: OverlayWindowLayoutResolver.GetSharedOverlayInnerInset(
                    fullHdCompactLayout),
                innerBorderWidth: OverlayWindowLayoutResolver.GetSharedOverlayInnerBorderWidth(
                    fullHdCompactLayout));
            using var bodyBrush = new SolidBrush(OverlayPanelBodyTextColor);
            using var primaryDateBrush = new SolidBrush(SummaryPrimaryDateTextColor);
            using var secondaryDateBrush = new SolidBrush(SummarySecondaryDateTextColor);
            using var shadowBrush = new SolidBrush(OverlayPanelShadowColor);

            // A null reference entry turns into empty strings. The day label at the top is then
            // skipped, and every entry with a non-empty date key takes the secondary date colour.
            var referenceDateKey = referenceEntry?.LocalDateKey ?? string.Empty;
            var referenceDayText = referenceEntry?.DayText ?? string.Empty;
            // A day column width of zero or less hides all per-row day labels, even for entries
            // that ask for them.
            var showDayColumn = dayColumnWidth > 0f;
            var contentLeft = layout.ContentLeft;
            var dayX = contentLeft + cityColumnWidth + columnGap;

            // The reference day label sits level with the title. Its top is shifted down by half
            // the height difference between the title and the label, clamped at zero. For example,
            // a 24px title and an 18px label give an offset of 3px. The label is right-aligned to
            // the end of the day column.
            if (!string.IsNullOrWhiteSpace(referenceDayText))
            {
                var referenceDayY =
                    bubbleRect.Top
                    + SharedOverlayTopPadding
                    + Math.Max(
                        0,
                        (MeasureTextHeight(graphics, titleText, titleFont)
                    - MeasureTextHeight(graphics, referenceDayText, dayFont)) / 2f);
                var referenceDayRightEdge = dayX + dayColumnWidth;
                var referenceDayLeft =
                    referenceDayRightEdge
                    - MeasureTextWidth(graphics, referenceDayText, dayFont);
                DrawShadowedText(
                    graphics,
                    referenceDayText,
                    dayFont,
                    primaryDateBrush,
                    shadowBrush,
                    referenceDayLeft,
                    referenceDayY);
            }

            var contentTop = layout.ContentTop;
            var row = 0;
            // The row height is the tallest of three fixed sample strings measured in the city,
            // day and time fonts. It does not depend on the actual row text, so every row is the
            // same height. DrawSummaryBubbleDynamicTimes uses the same formula, and the two must
            // stay identical for the times to sit on these rows.
            var rowHeight =
                Math.Max(
                    MeasureTextHeight(graphics, "東京", cityFont),
                    Math.Max(
                        MeasureTextHeight(graphics, "4/7(火)", dayFont),
                        MeasureTextHeight(graphics, ClockTimeWidthSampleText, timeFont)));

            for (var index = 0; index < entries.Count; index++)
            {
                var entry = entries[index];
                // Rows stack at a fixed pitch of rowHeight plus rowGap. With a 20px row and an 8px
                // gap, the third row (row 2) starts 56px below contentTop.
                var rowTop = contentTop + row * (rowHeight + rowGap);

                DrawShadowedText(
                    graphics,
                    entry.CityName,
                    cityFont,
                    bodyBrush,
                    shadowBrush,
                    contentLeft,
                    rowTop);

                // An entry's day label uses the primary colour when its date key matches the
                // reference entry's date key (ordinal comparison), and the secondary colour
                // otherwise. Cities on another calendar day from the reference stand out this way.
                var dateBrush = string.Equals(
                    entry.LocalDateKey,
                    referenceDateKey,
                    StringComparison.Ordinal)
                    ? primaryDateBrush
                    : secondaryDateBrush;

                if (entry.ShowDayText && showDayColumn)
                {
                    // Each row's day label is centred vertically within the row height and
                    // right-aligned to the end of the day column. That is the same right edge the
                    // reference day label uses.
                    var rowDayY =
                        rowTop + Math.Max(
                            0,
                            (rowHeight - MeasureTextHeight(graphics, entry.DayText, dayFont)) / 2f);
                    var rowDayRightEdge = dayX + dayColumnWidth;
                    var rowDayLeft =
                        rowDayRightEdge - MeasureTextWidth(graphics, entry.DayText, dayFont);
                    DrawShadowedText(
                        graphics,
                        entry.DayText,
                        dayFont,
                        dateBrush,
                        shadowBrush,
                        rowDayLeft,
                        rowDayY);
                }

                // A divider goes between rows only, never after the last one. It sits midway in
                // the gap below the row, inset 6px from each content edge.
                if (index < entries.Count - 1)
                {
                    var dividerY = rowTop + rowHeight + (rowGap * 0.5f);
                    DrawOverlayRowDivider(
                        graphics,
                        layout.ContentLeft + 6f,
                        layout.ContentRight - 6f,
                        dividerY);
                }

                row += 1;
            }
        }

        /// <summary>
        /// Draws only the live times over the cached background, each right-aligned to the end of
        /// the time column. The right edge is built from the fixed SharedOverlayHorizontalPadding left
        /// offset plus the column widths and gaps; a day column of zero width or less is dropped with
        /// its gap. It must land where the static layout's columns end for the times to line up.
        /// </summary>
        private static void DrawSummaryBubbleDynamicTimes(
            Graphics graphics,
            Rectangle bubbleRect,
            ClockSummaryEntry referenceEntry,
            IReadOnlyList<ClockSummaryEntry> entries,
            string titleText,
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
            // Brushes are created and disposed on each call, because this runs on every redraw and
            // not only when the background is rebuilt.
            using var bodyBrush = new SolidBrush(OverlayPanelBodyTextColor);
            using var shadowBrush = new SolidBrush(OverlayPanelShadowColor);

            // When the reference entry is null or its time is blank, the time next to the title is
            // skipped.
            var referenceTime = referenceEntry?.TimeText ?? string.Empty;
            var contentTop = GetOverlayPanelContentTop(
                graphics,
                titleText,
                string.Empty,
                titleFont,
                dayFont);
            // For example, a padding of 12, a city column of 100, a gap of 10, a day column of 60
            // and a time column of 70 put the right edge 262px from the bubble's left. With the
            // day column at 0, it falls at 192px.
            var timeRightEdge =
                bubbleRect.Left + SharedOverlayHorizontalPadding + cityColumnWidth + columnGap
                + (dayColumnWidth > 0f ? dayColumnWidth + columnGap : 0f)
                + timeColumnWidth;

            if (!string.IsNullOrWhiteSpace(referenceTime))
            {
                // The reference time is right-aligned to the same edge as the row times and drawn
                // at the bubble's top padding, on the title line.
                var referenceTimeX = timeRightEdge - MeasureTextWidth(graphics, referenceTime, timeFont);
                DrawShadowedText(
                    graphics,
                    referenceTime,
                    timeFont,
                    bodyBrush,
                    shadowBrush,
                    referenceTimeX,
                    bubbleRect.Top + SharedOverlayTopPadding);
            }

            var row = 0;
            var rowHeight =
                Math.Max(
                    MeasureTextHeight(graphics, "東京", cityFont),
                    Math.Max(
                        MeasureTextHeight(graphics, "4/7(火)", dayFont),
                        MeasureTextHeight(graphics, ClockTimeWidthSampleText, timeFont)));

            for (var index = 0; index < entries.Count; index++)
            {
                var entry = entries[index];
                // Unlike the static pass, contentTop here is added to bubbleRect.Top. Every
                // entry's time is drawn, whatever its ShowDayText value.
                var rowTop = bubbleRect.Top + contentTop + row * (rowHeight + rowGap);

                var timeX = timeRightEdge - MeasureTextWidth(graphics, entry.TimeText, timeFont);

                DrawShadowedText(
                    graphics,
                    entry.TimeText,
                    timeFont,
                    bodyBrush,
                    shadowBrush,
                    timeX,
                    rowTop);

                row += 1;
            }
        }

        /// <summary>
        /// Draws the clock bar in two steps: first the cached static background is copied unscaled
        /// at the bubble's location, then the live times are painted on top. Drawing the times
        /// first would let the opaque parts of the background cover them. The bitmap is drawn
        /// unscaled, so it must already be the bubble's exact size, which the cache key guarantees
        /// by including that size.
        /// </summary>
        private static void DrawClockBarBubbleCached(
            Graphics graphics,
            Rectangle bubbleRect,
            string language,
            string windowSizeMode,
            IReadOnlyList<ClockBarEntry> entries,
            IReadOnlyList<ClockBarDateMarker> dateMarkers,
            ClockBarLayoutMetrics metrics,
            Font cityFont,
            Font timeFont)
        {
            var cachedBitmap = GetOrCreateClockBarBackgroundBitmap(
                language,
                windowSizeMode,
                bubbleRect.Size,
                entries,
                dateMarkers,
                metrics);

            graphics.DrawImageUnscaled(cachedBitmap, bubbleRect.Location);

            DrawClockBarBubbleDynamicTimes(
                graphics,
                bubbleRect,
                entries,
                dateMarkers,
                cityFont,
                timeFont,
                metrics);
        }

        /// <summary>
        /// Returns the background bitmap stored under the key, building it only when the key is
        /// absent. The instance stays in the cache and is returned again for the same key, so the
        /// caller must not dispose it.
        /// </summary>
        private static Bitmap GetOrCreateClockBarBackgroundBitmap(
            string language,
            string windowSizeMode,
            Size bubbleSize,
            IReadOnlyList<ClockBarEntry> entries,
            IReadOnlyList<ClockBarDateMarker> dateMarkers,
            ClockBarLayoutMetrics metrics)
        {
            var cacheKey = BuildClockBarBackgroundCacheKey(
                language,
                windowSizeMode,
                bubbleSize,
                entries,
                dateMarkers,
                metrics);

            // A static lambda with a state tuple passes the arguments without capturing locals.
            // Item1 to Item4 are the bubble size, entries, date markers and metrics, in that
            // order. Language and window size mode affect only the key, not the drawing.
            var bitmap = RenderedOverlayPanelBitmapCache.GetOrAdd(
                cacheKey,
                static (key, state) => CreateClockBarBackgroundBitmap(
                    state.Item1,
                    state.Item2,
                    state.Item3,
                    state.Item4),
                (bubbleSize, entries, dateMarkers, metrics));

            // The access time in UTC ticks is stored on every fetch, hits included, for use by the
            // pruning step.
            RenderedOverlayPanelBitmapAccessTicks[cacheKey] = DateTime.UtcNow.Ticks;
            // The current key is passed in, so pruning does not remove the bitmap just fetched and
            // about to be returned.
            PruneRenderedOverlayPanelBitmapCache(cacheKey);

            return bitmap;
        }

        /// <summary>
        /// Builds the clock bar background at the origin of a new transparent premultiplied-ARGB
        /// bitmap. The fonts are created here from the metrics' pixel sizes and disposed once
        /// drawing ends. The bitmap is returned to the cache that requested it.
        /// </summary>
        private static Bitmap CreateClockBarBackgroundBitmap(
            Size bubbleSize,
            IReadOnlyList<ClockBarEntry> entries,
            IReadOnlyList<ClockBarDateMarker> dateMarkers,
            ClockBarLayoutMetrics metrics)
        {
            var bitmap = new Bitmap(
                bubbleSize.Width,
                bubbleSize.Height,
                PixelFormat.Format32bppPArgb);

            using var graphics = Graphics.FromImage(bitmap);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            graphics.Clear(Color.Transparent);

            using var cityFont = new Font(
                "Segoe UI",
                metrics.CityTextSize,
                FontStyle.Bold,
                GraphicsUnit.Pixel);
            using var timeFont = new Font(
                "Segoe UI",
                metrics.TimeTextSize,
                FontStyle.Bold,
                GraphicsUnit.Pixel);

            DrawClockBarBubbleStaticContent(
                graphics,
                new Rectangle(Point.Empty, bubbleSize),
                entries,
                dateMarkers,
                cityFont,
                timeFont,
                metrics);

            return bitmap;
        }

        /// <summary>
        /// Builds the cache key for the clock bar background: a prefix, the blend version,
        /// language, normalized mode, size and every layout metric, followed by one segment per
        /// entry and per date marker in list order. Float sizes and screen positions use invariant
        /// "F2", so the key is culture-independent and sub-hundredth differences share an entry.
        /// Changing any listed value, including an entry's ScreenX, creates a new bitmap.
        /// </summary>
        private static string BuildClockBarBackgroundCacheKey(
            string language,
            string windowSizeMode,
            Size bubbleSize,
            IReadOnlyList<ClockBarEntry> entries,
            IReadOnlyList<ClockBarDateMarker> dateMarkers,
            ClockBarLayoutMetrics metrics)
        {
            var normalizedWindowSizeMode =
                AppSettings.NormalizeWindowSizeMode(windowSizeMode);
            var builder = new StringBuilder();
            builder
                .Append("clock-bar-bg|")
                .Append(DayNightBlendVersion)
                .Append('|')
                .Append(language)
                .Append('|')
                .Append(normalizedWindowSizeMode)
                .Append('|')
                .Append(bubbleSize.Width)
                .Append('x')
                .Append(bubbleSize.Height)
                .Append('|')
                .Append(metrics.CityTextSize.ToString("F2", CultureInfo.InvariantCulture))
                .Append('|')
                .Append(metrics.TimeTextSize.ToString("F2", CultureInfo.InvariantCulture))
                .Append('|')
                .Append(metrics.CityRowHeight)
                .Append('|')
                .Append(metrics.TimeRowHeight)
                .Append('|')
                .Append(metrics.BubbleTopPadding)
                .Append('|')
                .Append(metrics.BubbleBottomPadding)
                .Append('|')
                .Append(metrics.HorizontalPadding)
                .Append('|')
                .Append(metrics.LineGap)
                .Append('|')
                .Append(metrics.DateChipHeight)
                .Append('|')
                .Append(metrics.DateChipWidth)
                .Append('|')
                .Append(metrics.DateChipSingleLineFontMaxSize.ToString(
                    "F2",
                    CultureInfo.InvariantCulture))
                .Append('|')
                .Append(metrics.DateChipTopFontMaxSize.ToString(
                    "F2",
                    CultureInfo.InvariantCulture))
                .Append('|')
                .Append(metrics.DateChipBottomFontMaxSize.ToString(
                    "F2",
                    CultureInfo.InvariantCulture));

            // Entries and markers are appended in two separate loops, with the same '|' lead
            // separator.
            foreach (var entry in entries)
            {
                builder
                    .Append('|')
                    .Append(entry.TopText)
                    .Append(':')
                    .Append(entry.BottomText)
                    .Append(':')
                    .Append(entry.ScreenX.ToString("F2", CultureInfo.InvariantCulture))
                    .Append(':')
                    .Append(entry.LocalDateKey)
                    .Append(':')
                    .Append(entry.DateGroupIndex);
            }

            foreach (var dateMarker in dateMarkers)
            {
                builder
                    .Append('|')
                    .Append(dateMarker.TopText)
                    .Append(':')
                    .Append(dateMarker.BottomText)
                    .Append(':')
                    .Append(dateMarker.LocalDateKey)
                    .Append(':')
                    .Append(dateMarker.DateGroupIndex);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Draws the non-time layers of the clock bar in a fixed order: base fill, date-zone fills,
        /// date badges, and the top border last, so the border sits above the fills. A corner
        /// radius of 0 gives the bar square corners. The path is also passed on to
        /// DrawClockBarDateZones.
        /// </summary>
        private static void DrawClockBarBubbleStaticContent(
            Graphics graphics,
            Rectangle bubbleRect,
            IReadOnlyList<ClockBarEntry> entries,
            IReadOnlyList<ClockBarDateMarker> dateMarkers,
            Font cityFont,
            Font timeFont,
            ClockBarLayoutMetrics metrics)
        {
            var renderRect = ResolveClockBarRenderRect(bubbleRect);
            using var bubblePath = BuildRoundedRectanglePath(renderRect, 0);

            using var bubbleBrush = new SolidBrush(ClockBarBaseFillColor);
            graphics.FillPath(bubbleBrush, bubblePath);

            // entryLayout is indexed in step with entries. The lookup below reads
            // entryLayout[index] for each entry, so the two lists must match in length and order.
            var entryLayout = ResolveClockBarEntryLayout(
                graphics,
                renderRect,
                entries,
                dateMarkers,
                cityFont,
                timeFont,
                metrics);
            var entryWidths = entryLayout
                .Select(layout => layout.EntryWidth)
                .ToArray();
            var entryLefts = entryLayout
                .Select(layout => layout.EntryLeft)
                .ToArray();

            // Finds, for each date group, the left-most text start among its entries, as the
            // minimum value. For example, text lefts of 140 and 310 in group 1 give 140. Widths
            // are measured with the fixed time sample text instead of the live bottom text, so
            // this position does not move as the digits change.
            var firstTextLeftByGroup = entries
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
                .ToDictionary(
                    group => group.Key,
                    group => group.Min(item => item.TextLeft));

            var dateZones = ResolveClockBarDateZones(
                entries,
                renderRect,
                entryLefts,
                entryWidths);
            // When several markers share a group index, only the first one in list order is used.
            var dateMarkerLookup = dateMarkers
                .GroupBy(marker => marker.DateGroupIndex)
                .ToDictionary(group => group.Key, group => group.First());
            var dateStyleLookup = ResolveClockBarDateStyles(dateZones);

            DrawClockBarDateZones(
                graphics,
                bubblePath,
                renderRect,
                dateZones,
                dateStyleLookup);

            foreach (var dateZone in dateZones)
            {
                // A date zone with no matching marker gets one made up from its own date key, with
                // an empty bottom line.
                var dateMarker = dateMarkerLookup.TryGetValue(
                    dateZone.DateGroupIndex,
                    out var matchedMarker)
                    ? matchedMarker
                    : new ClockBarDateMarker(
                        FormatClockBarDateOnly(dateZone.LocalDateKey),
                        string.Empty,
                        dateZone.LocalDateKey,
                        dateZone.DateGroupIndex);

                // Zones whose marker has blank top and bottom text draw no badge. Their zone fill
                // has already been painted.
                if (string.IsNullOrWhiteSpace(dateMarker.TopText)
                    && string.IsNullOrWhiteSpace(dateMarker.BottomText))
                {
                    continue;
                }

                DrawClockBarDateBadge(
                    graphics,
                    renderRect,
                    dateMarker.TopText,
                    dateMarker.BottomText,
                    cityFont,
                    timeFont,
                    dateZone,
                    firstTextLeftByGroup.TryGetValue(dateZone.DateGroupIndex, out var firstTextLeft)
                        ? firstTextLeft
                        : null,
                    dateStyleLookup,
                    metrics);
            }

            DrawClockBarTopBorder(graphics, renderRect);
        }

        /// <summary>
        /// Only the top one-pixel edge is painted.
        /// </summary>
        private static void DrawClockBarTopBorder(
            Graphics graphics,
            Rectangle renderRect)
        {
            using var borderBrush = new SolidBrush(ClockBarBorderColor);
            graphics.FillRectangle(
                borderBrush,
                renderRect.Left,
                renderRect.Top,
                renderRect.Width,
                1);
        }

        /// <summary>
        /// Picks the largest city/time font pair whose stacked height fits. It scales both
        /// preferred sizes down together in 0.02 steps while the scale is at least 0.68. Each size
        /// is clamped between its preferred value and 10px below it, and neither goes below 8px.
        /// For example, preferred sizes of 20 and 24 give bounds of 10–20 and 14–24, and a scale of
        /// 0.8 tries 16 and 19.2. If no step fits, the minimum pair is returned without being
        /// checked.
        /// </summary>
        private static (float CitySize, float TimeSize) ResolveClockBarTextFontSizes(
            Graphics graphics,
            float preferredCitySize,
            float preferredTimeSize,
            float availableHeight,
            float lineGap)
        {
            var maxCity = Math.Max(8f, preferredCitySize);
            var maxTime = Math.Max(8f, preferredTimeSize);
            var minCity = Math.Max(8f, preferredCitySize - 10f);
            var minTime = Math.Max(8f, preferredTimeSize - 10f);
            // The available height is floored at 1 and the line gap at 0, so zero or negative
            // inputs still give a defined comparison.
            var resolvedHeight = Math.Max(1f, availableHeight);
            var resolvedLineGap = Math.Max(0f, lineGap);

            for (var scale = 1f; scale >= 0.68f; scale -= 0.02f)
            {
                var candidateCitySize =
                    Math.Clamp(maxCity * scale, minCity, maxCity);
                var candidateTimeSize =
                    Math.Clamp(maxTime * scale, minTime, maxTime);

                // Each step creates and disposes a pair of fonts, so the fit is checked against
                // real measured heights and not estimated from the point size.
                using var candidateCityFont = new Font(
                    "Segoe UI",
                    candidateCitySize,
                    FontStyle.Bold,
                    GraphicsUnit.Pixel);
                using var candidateTimeFont = new Font(
                    "Segoe UI",
                    candidateTimeSize,
                    FontStyle.Bold,
                    GraphicsUnit.Pixel);

                // Heights are measured from fixed sample strings, not the real city and time text,
                // so the chosen sizes depend only on the inputs.
                var candidateCityHeight =
                    MeasureTextHeight(graphics, ClockCityWidthSampleText, candidateCityFont);
                var candidateTimeHeight =
                    MeasureTextHeight(graphics, ClockTimeWidthSampleText, candidateTimeFont);
                var totalHeight =
                    candidateCityHeight + resolvedLineGap + candidateTimeHeight;

                if (totalHeight <= resolvedHeight)
                {
                    return (candidateCitySize, candidateTimeSize);
                }
            }

            return (minCity, minTime);
        }

        /// <summary>
        /// Returns the x position that centres the wider of the top and bottom text inside the
        /// entry's container. For example, a container at x 100 that is 80px wide, with 50px of
        /// content, gives 115. When the content is as wide as the container or wider, the text is
        /// pinned to the container's left edge and not centred into negative space.
        /// </summary>
        private static float ResolveClockBarEntryTextLeft(
            Graphics graphics,
            ClockBarEntryTextLayout layout,
            ClockBarEntry entry,
            Font cityFont,
            Font timeFont,
            string timeTextOverride = null)
        {
            var cityWidth = MeasureTextWidth(graphics, entry.TopText, cityFont);
            var timeWidth = MeasureTextWidth(
                graphics,
                timeTextOverride ?? entry.BottomText,
                timeFont);
            // The content width is floored at 1, so empty text still gives a positive width.
            var contentWidth = Math.Max(1f, Math.Max(cityWidth, timeWidth));

            if (contentWidth >= layout.ContainerWidth)
            {
                return layout.ContainerX;
            }

            return layout.ContainerX
                + ((layout.ContainerWidth - contentWidth) / 2f);
        }
    }
}
