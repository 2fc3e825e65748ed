/*
 * Draws the foreign-exchange overlay panel onto a wallpaper graphics surface and provides a
 * general rounded panel frame routine with many optional layout parameters. DrawFxBubble picks
 * localized title and "updated" meta text and builds up to five rate rows from an exchange-rate
 * snapshot, or placeholder rows when none is available. It sizes fonts through
 * OverlayWindowLayoutResolver, then calls DrawOverlayPanelFrame, which paints background, header
 * and divider and returns the content area the rows are laid out in. Timestamps are shown at a
 * fixed UTC+9 offset, formatted for Japanese or invariant English. Helpers parse loosely formatted
 * update stamps, and FitFontSizeToWidth bisects a font size that fits a width.
 */
using System.Globalization;
using WorldWatch.Data;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost;

internal static partial class DayNightWallpaperComposer
{
    /// <summary>
    /// Renders the FX panel inside bubbleRect. Column widths are the widest text in each column
    /// across all rows, and the table is centred in the frame's content width. Rows are stacked
    /// from layout.ContentTop at one fixed row height, with a thin divider between neighbouring
    /// rows.
    /// </summary>
    private static void DrawFxBubble(
        Graphics graphics,
        Size canvasSize,
        string language,
        string windowSizeMode,
        float overlayUiScale,
        bool fullHdCompactLayout,
        Rectangle bubbleRect,
        DateTime utcNow,
        ExchangeRateSnapshot? exchangeRateSnapshot)
    {
        // Rectangle.IsEmpty is true only for the all-zero default rectangle, so a zero-size
        // rectangle at a nonzero position still goes on to draw.
        if (bubbleRect.IsEmpty)
        {
            return;
        }

        var normalizedWindowSizeMode = AppSettings.NormalizeWindowSizeMode(windowSizeMode);
        // The comparison ignores case, and any other value, including null, selects English text.
        var isJapanese = string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase);
        var titleText = isJapanese ? "参考為替" : "FX";
        // The meta text is built before the fonts because its fitted size depends on the width
        // that text needs.
        var metaText = BuildFxUpdatedText(isJapanese, utcNow, exchangeRateSnapshot);
        var entries = BuildFxEntries(isJapanese, exchangeRateSnapshot);
        var overlayTextSize = OverlayWindowLayoutResolver.GetFxOverlayWindowTextSize(
            normalizedWindowSizeMode,
            overlayUiScale,
            fullHdCompactLayout);
        var titleSize = OverlayWindowLayoutResolver.GetFxOverlayTitleTextSize(overlayTextSize);
        var metaSize = OverlayWindowLayoutResolver.GetFxOverlayMetaTextSize(overlayTextSize, fullHdCompactLayout);
        var bodySize = OverlayWindowLayoutResolver.GetFxOverlayBodyTextSize(overlayTextSize, fullHdCompactLayout);
        var valueSize = OverlayWindowLayoutResolver.GetFxOverlayValueTextSize(overlayTextSize, fullHdCompactLayout);
        var innerPaddingValue = OverlayWindowLayoutResolver.GetFxOverlayInnerPadding(
            normalizedWindowSizeMode,
            overlayUiScale,
            fullHdCompactLayout);
        // The extra 2 pixels match metaRightInset: 2 passed to the frame below. For example, a
        // 300-pixel bubble with 16-pixel padding leaves 300 - 32 - 2 = 266 pixels. The floor of 1
        // keeps the width positive on tiny bubbles.
        var metaMaxWidth = Math.Max(1f, bubbleRect.Width - (innerPaddingValue * 2f) - 2f);
        // The meta line is shrunk to fit that width, with a floor of 12 pixels in the compact
        // layout and 14 pixels otherwise.
        var fittedMetaSize = FitFontSizeToWidth(
            graphics,
            metaText,
            "Segoe UI",
            FontStyle.Regular,
            metaSize,
            fullHdCompactLayout ? 12f : 14f,
            metaMaxWidth);
        // Fonts use GraphicsUnit.Pixel so their sizes map directly to canvas pixels rather than
        // points.
        using var titleFont = new Font("Segoe UI", titleSize, FontStyle.Regular, GraphicsUnit.Pixel);
        using var metaFont = new Font("Segoe UI", fittedMetaSize, FontStyle.Regular, GraphicsUnit.Pixel);
        using var labelFont = new Font("Segoe UI", bodySize, FontStyle.Regular, GraphicsUnit.Pixel);
        using var valueFont = new Font("Segoe UI", valueSize, FontStyle.Regular, GraphicsUnit.Pixel);

        using var labelBrush = new SolidBrush(OverlayPanelBodyTextColor);
        using var valueBrush = new SolidBrush(OverlayPanelValueTextColor);
        using var shadowBrush = new SolidBrush(OverlayPanelShadowColor);
        // With metaBelowTitleRightAligned set, the frame stacks the meta line under the title,
        // right-aligned. metaStartRatioOverride is read only on the side-by-side path, so it has
        // no effect here. The frame is drawn first because the rows are painted over it inside the
        // returned content area.
        var layout = DrawOverlayPanelFrame(
            graphics,
            bubbleRect,
            titleText,
            metaText,
            titleFont,
            metaFont,
            new OverlayPanelTheme(
                OverlayPanelBaseFillColor,
                OverlayPanelBaseBorderColor,
                OverlayPanelBaseInnerBorderColor,
                OverlayPanelAccentColor),
            metaRightInset: 2,
            metaStartRatioOverride: 1f,
            innerPadding: innerPaddingValue,
            dividerTopSpacing: OverlayWindowLayoutResolver.GetFxOverlayDividerTopSpacing(fullHdCompactLayout),
            dividerBottomSpacing: OverlayWindowLayoutResolver.GetFxOverlayDividerBottomSpacing(fullHdCompactLayout),
            topPadding: OverlayWindowLayoutResolver.GetFxOverlayHeaderTopPadding(fullHdCompactLayout),
            bottomPadding: OverlayWindowLayoutResolver.GetFxOverlayBottomPadding(fullHdCompactLayout),
            headerMinGap: OverlayPanelHeaderMinGap,
            dividerInset: OverlayPanelDividerInset,
            cornerRadius: OverlayWindowLayoutResolver.GetSharedOverlayCornerRadius(overlayUiScale, fullHdCompactLayout),
            borderWidth: OverlayWindowLayoutResolver.GetSharedOverlayBorderWidth(fullHdCompactLayout),
            innerInset: OverlayWindowLayoutResolver.GetSharedOverlayInnerInset(fullHdCompactLayout),
            innerBorderWidth: OverlayWindowLayoutResolver.GetSharedOverlayInnerBorderWidth(fullHdCompactLayout),
            metaBelowTitleRightAligned: true,
            headerLineGap: OverlayWindowLayoutResolver.GetFxOverlayHeaderLineGap());

        // Enumerable.Max needs at least one entry. The placeholder list always has five.
        var baseColumnWidth = entries.Max(entry => MeasureTextWidth(graphics, entry.BaseLabel, labelFont));
        var rateColumnWidth = entries.Max(entry => MeasureTextWidth(graphics, entry.SampleRate, valueFont));
        // Every entry built in this file has an empty QuoteLabel, so for them hasQuoteColumn is
        // false and the table has only base and rate columns.
        var quoteColumnWidth = entries.Max(entry => string.IsNullOrWhiteSpace(entry.QuoteLabel) ? 0f : MeasureTextWidth(graphics, entry.QuoteLabel, labelFont));
        var hasQuoteColumn = quoteColumnWidth > 0f;
        // The resolver's gap is reduced by 4 with a floor of 6. For example, 14 becomes 10, and 8
        // becomes 6.
        var columnGap = Math.Max(6f, OverlayWindowLayoutResolver.GetFxOverlayColumnGap(normalizedWindowSizeMode, overlayUiScale, fullHdCompactLayout) - 4f);
        var contentWidth = Math.Max(1f, layout.ContentRight - layout.ContentLeft);
        var totalTableWidth = baseColumnWidth + columnGap + rateColumnWidth;
        if (hasQuoteColumn)
        {
            totalTableWidth += columnGap + quoteColumnWidth;
        }

        // Half the spare width goes on the left. For example, 260 pixels of content and a
        // 200-pixel table give an offset of 30. A table wider than the content starts at
        // ContentLeft and extends to the right.
        var tableLeft = layout.ContentLeft + Math.Max(0f, (contentWidth - totalTableWidth) / 2f);
        // Rates are right-aligned to this edge, so values of different lengths share a right edge.
        var rateRight = tableLeft + baseColumnWidth + columnGap + rateColumnWidth;
        // Quote labels start one column gap after the rate column and are left-aligned there.
        var quoteRight = rateRight + columnGap;
        var rowTop = layout.ContentTop;
        var rowPadding = OverlayWindowLayoutResolver.GetFxOverlayRowPadding(
            normalizedWindowSizeMode,
            overlayUiScale,
            fullHdCompactLayout);
        var minRowHeight = OverlayWindowLayoutResolver.GetFxOverlayRowMinHeight(
            normalizedWindowSizeMode,
            overlayUiScale,
            fullHdCompactLayout);
        // The row height is the value font's line height rounded up, plus padding, but at least
        // the minimum. For example, a height of 27.3 becomes 28, plus 6 padding gives 34, and a
        // minimum of 36 then gives 36.
        var rowHeight = Math.Max((int)Math.Ceiling(valueFont.GetHeight(graphics)) + rowPadding, minRowHeight);
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            var baseLabelWidth = MeasureTextWidth(graphics, entry.BaseLabel, labelFont);
            var rateWidth = MeasureTextWidth(graphics, entry.SampleRate, valueFont);
            var quoteLabelWidth = hasQuoteColumn && !string.IsNullOrWhiteSpace(entry.QuoteLabel)
                ? MeasureTextWidth(graphics, entry.QuoteLabel, labelFont)
                : 0f;
            var baseLabelLeft = tableLeft;
            var rateLeft = rateRight - rateWidth;

            // Labels sit 3 pixels below the row top, while the value is drawn at the row top.
            DrawShadowedText(graphics, entry.BaseLabel, labelFont, labelBrush, shadowBrush, baseLabelLeft, rowTop + 3);
            DrawShadowedText(graphics, entry.SampleRate, valueFont, valueBrush, shadowBrush, rateLeft, rowTop);
            if (quoteLabelWidth > 0f)
            {
                DrawShadowedText(graphics, entry.QuoteLabel, labelFont, labelBrush, shadowBrush, quoteRight, rowTop + 3);
            }

            // Dividers go only between rows, never after the last one. Each sits 4 pixels above
            // the next row's top and spans the table, clamped to 4 pixels inside the content
            // edges.
            if (index < entries.Count - 1)
            {
                DrawOverlayRowDivider(graphics, Math.Max(layout.ContentLeft + 4f, tableLeft), Math.Min(layout.ContentRight - 4f, tableLeft + totalTableWidth), rowTop + rowHeight - 4f);
            }

            rowTop += rowHeight;
        }
    }

    /// <summary>
    /// A snapshot that exists but is unavailable and has never been updated shows a "--"
    /// placeholder. Otherwise LastUpdatedAt is shown at UTC+9. When there is no snapshot or no
    /// stamp, the text falls back to utcNow plus nine hours, which assumes utcNow really is UTC.
    /// </summary>
    private static string BuildFxUpdatedText(bool isJapanese, DateTime utcNow, ExchangeRateSnapshot? exchangeRateSnapshot)
    {
        if (exchangeRateSnapshot is not null && !exchangeRateSnapshot.IsAvailable && exchangeRateSnapshot.LastUpdatedAt is null)
        {
            return isJapanese ? "更新 --" : "Updated --";
        }

        var updateTokyo = exchangeRateSnapshot?.LastUpdatedAt is { } lastUpdatedAt
            ? lastUpdatedAt.ToOffset(TimeSpan.FromHours(9)).DateTime
            : utcNow.AddHours(9);

        // Japanese shows month, day and 24-hour time with the ja-JP culture. English uses
        // FormatEnglishUpdatedAt.
        return isJapanese
            ? $"更新 {updateTokyo.ToString("M月d日 HH:mm", CultureInfo.GetCultureInfo("ja-JP"))}"
            : $"Updated {FormatEnglishUpdatedAt(updateTokyo)}";
    }

    /// <summary>
    /// Turns a free-form update stamp into display text. Blank input gives an empty string. If the
    /// text parses after its "Updated" prefix is removed, it is re-emitted at UTC+9 without that
    /// prefix, with the year in Japanese and without it in English. Unparsed text is returned
    /// trimmed, prefix included.
    /// </summary>
    private static string NormalizeRiskUpdatedDisplay(string? rawText, bool isJapanese)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return string.Empty;
        }

        var stripped = rawText.Trim();
        if (TryParseRiskUpdatedAt(StripUpdatedPrefix(stripped), out var parsed))
        {
            // Stamps without an offset were parsed as machine-local time, so the shift depends on
            // the machine's zone. For example, a bare "12:30" on a UTC+0 machine becomes 21:30.
            var localTime = parsed.ToOffset(TimeSpan.FromHours(9));
            return isJapanese
                ? localTime.ToString("yyyy年M月d日 HH:mm", CultureInfo.GetCultureInfo("ja-JP"))
                : FormatEnglishUpdatedAt(localTime.DateTime);
        }

        return stripped;
    }

    /// <summary>
    /// The invariant culture keeps month abbreviations in English whatever the system culture is.
    /// </summary>
    private static string FormatEnglishUpdatedAt(DateTime dateTime)
    {
        return dateTime.ToString("MMM d, HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Removes at most one leading prefix and trims what follows. The English prefix matches in any
    /// case, while the Japanese prefix matches ordinally.
    /// </summary>
    private static string StripUpdatedPrefix(string text)
    {
        if (text.StartsWith("Updated", StringComparison.OrdinalIgnoreCase))
        {
            return text["Updated".Length..].Trim();
        }

        if (text.StartsWith("更新", StringComparison.Ordinal))
        {
            return text["更新".Length..].Trim();
        }

        return text;
    }

    /// <summary>
    /// Exact formats are tried first, in list order and under ja-JP before the invariant culture,
    /// and the first match wins. Loose culture parsing is only a fallback. Formats without a year
    /// take the current year. "MMM" reads Japanese month names under ja-JP and English
    /// abbreviations under the invariant culture, which is one reason both cultures are tried.
    /// </summary>
    private static bool TryParseRiskUpdatedAt(string text, out DateTimeOffset parsed)
    {
        string[] explicitFormats =
        [
            "yyyy/MM/dd HH:mm",
            "yyyy-MM-dd HH:mm",
            "M/d HH:mm",
            "MM/dd HH:mm",
            "M/d H:mm",
            "MM/dd H:mm",
            "MMM d, HH:mm",
            "MMM d HH:mm",
            "yyyy年M月d日 HH:mm",
            "yyyy年MM月dd日 HH:mm",
            "yyyy年M年d HH:mm",
            "yyyy年MM年dd HH:mm",
            "M年d HH:mm",
            "MM年dd HH:mm",
            "M年dd HH:mm",
            "MM年d HH:mm",
            "yyyy-MM-ddTHH:mm:ssK",
            "yyyy-MM-ddTHH:mm:sszzz",
            "yyyy-MM-ddTHH:mm:ss"
        ];

        foreach (var culture in new[] { CultureInfo.GetCultureInfo("ja-JP"), CultureInfo.InvariantCulture })
        {
            foreach (var format in explicitFormats)
            {
                if (DateTimeOffset.TryParseExact(text, format, culture, DateTimeStyles.AssumeLocal, out parsed))
                {
                    return true;
                }
            }
        }

        // The loose parse accepts shapes not in the list, such as full ISO stamps with fractional
        // seconds, still assuming local time when no offset is given.
        foreach (var culture in new[] { CultureInfo.GetCultureInfo("ja-JP"), CultureInfo.InvariantCulture })
        {
            if (DateTimeOffset.TryParse(text, culture, DateTimeStyles.AssumeLocal, out parsed))
            {
                return true;
            }
        }

        // On failure the out value is reset to default, so callers must check the return value
        // before using it.
        parsed = default;
        return false;
    }

    /// <summary>
    /// Uses the reference entry's city name when both the entry and its name are non-null, and a
    /// localized generic heading otherwise.
    /// </summary>
    private static string BuildSummaryHeaderTitleText(string language, ClockSummaryEntry? referenceEntry)
    {
        return referenceEntry?.CityName
            ?? (string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase) ? "都市まとめ" : "City Times");
    }

    /// <summary>
    /// IsAvailable == true also covers a null snapshot. Available rates are taken in snapshot
    /// order, at most five, each labelled as one unit of its base currency with an empty quote
    /// label. Anything else yields the placeholder rows.
    /// </summary>
    private static IReadOnlyList<FxSampleEntry> BuildFxEntries(bool isJapanese, ExchangeRateSnapshot? exchangeRateSnapshot)
    {
        if (exchangeRateSnapshot?.IsAvailable == true)
        {
            return exchangeRateSnapshot.Rates
                .Take(5)
                .Select(rate => new FxSampleEntry(
                    isJapanese ? $"1{GetJapaneseCurrencyLabel(rate.BaseCurrency)}" : $"1 {rate.BaseCurrency}",
                    string.Empty,
                    FormatFxRateValue(rate, isJapanese)))
                .ToArray();
        }

        return BuildUnavailableFxEntries(isJapanese);
    }

    /// <summary>
    /// Returns fixed rate strings for the same five currencies, in the same order as the
    /// placeholder list, in the requested language.
    /// </summary>
    private static IReadOnlyList<FxSampleEntry> BuildSampleFxEntries(bool isJapanese)
    {
        return isJapanese
            ? new[]
            {
                new FxSampleEntry("1米ドル", string.Empty, "149.80円"),
                new FxSampleEntry("1英ポンド", string.Empty, "191.25円"),
                new FxSampleEntry("1ユーロ", string.Empty, "161.40円"),
                new FxSampleEntry("1カナダドル", string.Empty, "110.10円"),
                new FxSampleEntry("1豪ドル", string.Empty, "97.65円")
            }
            : new[]
            {
                new FxSampleEntry("1 USD", string.Empty, "149.80 JPY"),
                new FxSampleEntry("1 GBP", string.Empty, "191.25 JPY"),
                new FxSampleEntry("1 EUR", string.Empty, "161.40 JPY"),
                new FxSampleEntry("1 CAD", string.Empty, "110.10 JPY"),
                new FxSampleEntry("1 AUD", string.Empty, "97.65 JPY")
            };
    }

    /// <summary>
    /// Rates are shown with two decimals, and the interpolation uses the current culture's decimal
    /// separator. In Japanese, a JPY quote gets the yen suffix with no space. Every other case
    /// appends the quote code after a space, so 149.8 becomes "149.80 JPY".
    /// </summary>
    private static string FormatFxRateValue(ExchangeRateValue rate, bool isJapanese)
    {
        if (isJapanese && string.Equals(rate.QuoteCurrency, "JPY", StringComparison.OrdinalIgnoreCase))
        {
            return $"{rate.Rate:0.00}円";
        }

        return $"{rate.Rate:0.00} {rate.QuoteCurrency}";
    }

    /// <summary>
    /// Currency codes are matched in any case. Unknown codes are returned unchanged, not
    /// upper-cased.
    /// </summary>
    private static string GetJapaneseCurrencyLabel(string currencyCode)
    {
        return currencyCode.ToUpperInvariant() switch
        {
            "USD" => "米ドル",
            "GBP" => "英ポンド",
            "EUR" => "ユーロ",
            "CAD" => "カナダドル",
            "AUD" => "豪ドル",
            _ => currencyCode
        };
    }

    /// <summary>
    /// Uses the same five labels as live data with "--" values, so the panel keeps its row count
    /// and column layout when no rates are available.
    /// </summary>
    private static IReadOnlyList<FxSampleEntry> BuildUnavailableFxEntries(bool isJapanese)
    {
        return isJapanese
            ? new[]
            {
                new FxSampleEntry("1米ドル", string.Empty, "--"),
                new FxSampleEntry("1英ポンド", string.Empty, "--"),
                new FxSampleEntry("1ユーロ", string.Empty, "--"),
                new FxSampleEntry("1カナダドル", string.Empty, "--"),
                new FxSampleEntry("1豪ドル", string.Empty, "--")
            }
            : new[]
            {
                new FxSampleEntry("1 USD", string.Empty, "--"),
                new FxSampleEntry("1 GBP", string.Empty, "--"),
                new FxSampleEntry("1 EUR", string.Empty, "--"),
                new FxSampleEntry("1 CAD", string.Empty, "--"),
                new FxSampleEntry("1 AUD", string.Empty, "--")
            };
    }

    /// <summary>
    /// Paints the outer rounded fill and border, an inset inner border, the title at the top left,
    /// the optional meta text and a full-width divider. It returns the content bounds callers draw
    /// into. The meta text is either stacked under the title and right-aligned, or placed beside
    /// the title and vertically centred in the header. ContentTop comes from contentTopOverride
    /// when one is given.
    /// </summary>
    private static OverlayPanelLayout DrawOverlayPanelFrame(
        Graphics graphics,
        Rectangle bubbleRect,
        string titleText,
        string? metaText,
        Font titleFont,
        Font metaFont,
        OverlayPanelTheme theme,
        int metaRightInset = 12,
        Color? metaTextColorOverride = null,
        float? metaStartRatioOverride = null,
        int innerPadding = SharedOverlayHorizontalPadding,
        float dividerTopSpacing = 8f,
        float dividerBottomSpacing = 11f,
        int? contentTopOverride = null,
        int topPadding = SharedOverlayTopPadding,
        int bottomPadding = 12,
        int headerMinGap = OverlayPanelHeaderMinGap,
        float dividerInset = OverlayPanelDividerInset,
        int cornerRadius = 24,
        float borderWidth = 1.5f,
        int innerInset = 8,
        float innerBorderWidth = 1f,
        bool metaBelowTitleRightAligned = false,
        int headerLineGap = 0)
    {
        using var path = BuildRoundedRectanglePath(bubbleRect, cornerRadius);
        using var fillBrush = new SolidBrush(theme.FillColor);
        using var borderPen = new Pen(theme.BorderColor, borderWidth);
        // The inner radius shrinks by the inset so the two outlines stay concentric, with a floor
        // of 4. For example, a radius of 24 with an inset of 8 gives 16.
        using var innerPath = BuildRoundedRectanglePath(Rectangle.Inflate(bubbleRect, -innerInset, -innerInset), Math.Max(4, cornerRadius - innerInset));
        using var innerBorderPen = new Pen(theme.InnerBorderColor, innerBorderWidth);
        // The fill goes first so that both borders are painted over it.
        graphics.FillPath(fillBrush, path);
        graphics.DrawPath(borderPen, path);
        graphics.DrawPath(innerBorderPen, innerPath);

        using var titleBrush = new SolidBrush(OverlayPanelTitleTextColor);
        using var metaBrush = new SolidBrush(metaTextColorOverride ?? OverlayPanelMetaTextColor);
        using var shadowBrush = new SolidBrush(OverlayPanelShadowColor);
        using var dividerPen = new Pen(OverlayPanelDividerColor, 1f);
        var left = bubbleRect.Left + innerPadding;
        var top = bubbleRect.Top + topPadding;
        // The header height is measured before drawing because the side-by-side meta is centred
        // within it and the divider sits below it.
        var headerHeight = GetOverlayPanelHeaderHeight(graphics, titleText, metaText, titleFont, metaFont, metaBelowTitleRightAligned, headerLineGap);
        DrawShadowedText(graphics, titleText, titleFont, titleBrush, shadowBrush, left, top);
        if (!string.IsNullOrWhiteSpace(metaText))
        {
            var metaBlockWidth = MeasureTextBlockWidth(graphics, metaText, metaFont);
            if (metaBelowTitleRightAligned)
            {
                // The meta's right edge sits innerPadding plus metaRightInset inside the bubble,
                // and its top follows the title height plus headerLineGap.
                var metaLeft = bubbleRect.Right - innerPadding - metaRightInset - metaBlockWidth;
                var metaTop = top + MeasureTextHeight(graphics, titleText, titleFont) + headerLineGap;
                DrawShadowedTextRightAlignedBlock(graphics, metaText, metaFont, metaBrush, shadowBrush, metaLeft, metaTop, metaBlockWidth);
            }
            else
            {
                // The preferred start is either just past the title plus headerMinGap, or a ratio
                // of the content width. It is raised to at least the title's end plus the gap,
                // then capped at the right-aligned position, and the cap wins when the two
                // conflict. A ratio of 1 therefore always lands on the right-aligned position.
                var contentWidth = bubbleRect.Width - (innerPadding * 2);
                var preferredSplitX = left + (MeasureTextWidth(graphics, titleText, titleFont) + headerMinGap);
                if (metaStartRatioOverride.HasValue)
                {
                    preferredSplitX = bubbleRect.Left + innerPadding + (contentWidth * metaStartRatioOverride.Value);
                }

                var titleSafeEndX = left + MeasureTextWidth(graphics, titleText, titleFont) + headerMinGap;
                var metaLeft = Math.Min(bubbleRect.Right - innerPadding - metaRightInset - metaBlockWidth, Math.Max(titleSafeEndX, preferredSplitX));
                var metaBlockHeight = MeasureTextBlockHeight(graphics, metaText, metaFont);
                // The meta block is centred vertically in the header, rounded to whole pixels.
                var metaTop = top + (int)Math.Round((headerHeight - metaBlockHeight) / 2f);
                DrawShadowedTextRightAlignedBlock(graphics, metaText, metaFont, metaBrush, shadowBrush, metaLeft, metaTop, metaBlockWidth);
            }
        }

        // The divider spans the bubble minus dividerInset on each side, independent of
        // innerPadding.
        var lineY = top + headerHeight + dividerTopSpacing;
        graphics.DrawLine(dividerPen, bubbleRect.Left + dividerInset, lineY, bubbleRect.Right - dividerInset, lineY);

        // Rounds up to a whole pixel. For example, a line at 60.5 with 11 pixels of spacing gives
        // 72.
        var contentTop = contentTopOverride ?? (int)Math.Ceiling(lineY + dividerBottomSpacing);
        return new OverlayPanelLayout(
            ContentLeft: bubbleRect.Left + innerPadding,
            ContentRight: bubbleRect.Right - innerPadding,
            ContentTop: contentTop,
            BubbleBottom: bubbleRect.Bottom - bottomPadding);
    }

    /// <summary>
    /// Stacked headers add title height, line gap and meta height. Side-by-side headers take the
    /// taller of title and meta. The result is rounded up, and blank meta contributes nothing.
    /// </summary>
    private static int GetOverlayPanelHeaderHeight(Graphics graphics, string titleText, string? metaText, Font titleFont, Font metaFont, bool metaBelowTitleRightAligned = false, int headerLineGap = 0)
    {
        var titleHeight = MeasureTextHeight(graphics, titleText, titleFont);
        if (metaBelowTitleRightAligned && !string.IsNullOrWhiteSpace(metaText))
        {
            return (int)Math.Ceiling((double)titleHeight + headerLineGap + MeasureTextBlockHeight(graphics, metaText, metaFont));
        }

        return (int)Math.Ceiling(Math.Max(titleHeight, string.IsNullOrWhiteSpace(metaText) ? 0f : MeasureTextBlockHeight(graphics, metaText, metaFont)));
    }

    /// <summary>
    /// Repeats the frame's default arithmetic, with top padding plus header plus the default
    /// divider spacings 8 and 11. It matches only a frame drawn with those defaults and
    /// side-by-side meta. The result is relative to the bubble's top, since bubbleRect.Top is not
    /// added.
    /// </summary>
    private static int GetOverlayPanelContentTop(Graphics graphics, string titleText, string? metaText, Font titleFont, Font metaFont)
    {
        var headerHeight = GetOverlayPanelHeaderHeight(graphics, titleText, metaText, titleFont, metaFont);
        return SharedOverlayTopPadding + headerHeight + (int)Math.Ceiling(8f + 11f);
    }

    private static void DrawOverlayRowDivider(Graphics graphics, float left, float right, float y)
    {
        using var dividerPen = new Pen(OverlayPanelRowDividerColor, 1f);
        graphics.DrawLine(dividerPen, left, y, right, y);
    }

    /// <summary>
    /// Fills and outlines a rounded section rectangle tinted from tintColor's RGB, with the radius
    /// rounded to whole pixels.
    /// </summary>
    private static void DrawOverlayPanelSection(
        Graphics graphics,
        Rectangle sectionRect,
        Color tintColor,
        float sectionRadius = 16f,
        float sectionBorderWidth = 1f)
    {
        using var sectionPath = BuildRoundedRectanglePath(sectionRect, (int)Math.Round(sectionRadius));
        // The section fill always uses alpha 40 and the border alpha 28 over the tint colour,
        // whatever alpha the tint carries.
        using var sectionBrush = new SolidBrush(Color.FromArgb(40, tintColor.R, tintColor.G, tintColor.B));
        using var borderPen = new Pen(Color.FromArgb(28, tintColor.R, tintColor.G, tintColor.B), sectionBorderWidth);
        graphics.FillPath(sectionBrush, sectionPath);
        graphics.DrawPath(borderPen, sectionPath);
    }

    /// <summary>
    /// Two pixels smaller than the overlay text, with a floor of 20. For example, 26 gives 24 and
    /// 21 gives 20.
    /// </summary>
    private static float GetOverlayBodyTextSize(float overlayTextSize)
    {
        return Math.Max(20f, overlayTextSize - 2f);
    }

    /// <summary>
    /// The same body size raised to at least 24, so 21 gives 24.
    /// </summary>
    private static float GetOverlayBodyReferenceTextSize(float overlayTextSize)
    {
        return Math.Max(24f, GetOverlayBodyTextSize(overlayTextSize));
    }

    /// <summary>
    /// Returns preferredSize when the text is blank, maxWidth is not positive, or the text already
    /// fits. Otherwise eight bisection steps between the two bounds keep the largest tested size
    /// that fits, narrowing the range to 1/256. For example, 18 down to 14 ends within about 0.016
    /// pixels. If no tested size fits, the result is minimumSize, even though that size may still
    /// be too wide.
    /// </summary>
    private static float FitFontSizeToWidth(Graphics graphics, string text, string fontFamilyName, FontStyle fontStyle, float preferredSize, float minimumSize, float maxWidth)
    {
        if (string.IsNullOrWhiteSpace(text) || maxWidth <= 0)
        {
            return preferredSize;
        }

        using (var preferredFont = new Font(fontFamilyName, preferredSize, fontStyle, GraphicsUnit.Pixel))
        {
            if (MeasureTextBlockWidth(graphics, text, preferredFont) <= maxWidth)
            {
                return preferredSize;
            }
        }

        var low = Math.Min(minimumSize, preferredSize);
        var high = Math.Max(minimumSize, preferredSize);
        for (var iteration = 0; iteration < 8; iteration++)
        {
            var mid = (low + high) / 2f;
            using (var candidateFont = new Font(fontFamilyName, mid, fontStyle, GraphicsUnit.Pixel))
            {
                if (MeasureTextBlockWidth(graphics, text, candidateFont) <= maxWidth)
                {
                    low = mid;
                }
                else
                {
                    high = mid;
                }
            }
        }

        return Math.Max(minimumSize, low);
    }
}
