/*
 * Builds one wallpaper frame in a fixed order. First it loads or draws the blended day/night map,
 * keyed by a hash of its inputs and cached as a BMP on disk. Then it paints the travel-advisory
 * layer, itself cached as a PNG, and draws the clock, advisory and FX overlays at the rectangles
 * OverlayWindowLayoutResolver picks. Last it saves the result under a name made from the time slot
 * and a hash of every setting that changes pixels. Static concurrent dictionaries hold rendered
 * panel bitmaps and their access ticks between frames, and MofaRiskPaintCache keeps the parsed
 * country outlines until the GeoJSON file's fingerprint changes.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WorldWatch.Data;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost;

/// <summary>
/// Where one clock bar entry sits: the entry's left edge and width, and the narrower text container
/// centred inside it.
/// </summary>
internal readonly record struct ClockBarEntryTextLayout(
    float EntryLeft,
    float EntryWidth,
    float ContainerWidth,
    float ContainerX);

/// <summary>
/// The area inside an overlay panel's frame where its rows are laid out, in canvas pixels.
/// </summary>
internal readonly record struct OverlayPanelLayout(
    int ContentLeft,
    int ContentRight,
    int ContentTop,
    int BubbleBottom);

/// <summary>
/// The colours one overlay panel is framed with: background fill, outer and inner border, and the
/// accent.
/// </summary>
internal sealed record OverlayPanelTheme(
    Color FillColor,
    Color BorderColor,
    Color InnerBorderColor,
    Color AccentColor);

internal static partial class DayNightWallpaperComposer
{
    private const int SharedOverlayTopPadding = 16;
    private const int SharedOverlayHorizontalPadding = 28;
    private const int OverlayPanelHeaderMinGap = 18;
    private const float OverlayPanelDividerInset = 20f;
    private const float ClockBarDateChipTextShadowOffsetY = 1f;
    private const float ClockBarJapaneseDateChipHorizontalPadding = 14f;
    private const float ClockBarJapaneseDateChipMinimumWidth = 56f;
    private const float ClockBarDateChipMinimumWidth = 72f;
    private const string ClockBarDateChipFontFamilyName = "Segoe UI";
    private const string ClockTimeWidthSampleText = "00:00";
    private const string ClockCityWidthSampleText = "Los Angeles";
    /// <summary>
    /// Part of both the base background key and the risk paint key, so changing this string gives
    /// new names to both disk caches and forces a redraw.
    /// </summary>
    private const string DayNightBlendVersion = "daynight-v1";
    /// <summary>
    /// 24 bands of 15 degrees, one per hour of offset from UTC.
    /// </summary>
    private const int TimeZoneBandCount = 24;
    private const int LongitudeSegmentCount = 360;
    private const int DaySeaBlueLeadMin = 40;
    private const int DayCoastlineHighlightColorSpreadMax = 24;
    private const float DayCoastlineSeaBlendStrength = 0.6f;
    private const string NightCoastlineOverlayFileName = "world-map-night-coastline-overlay.png";
    private const float BeringCoastRepairStartXRatio = 0.010f;
    private const float BeringCoastRepairEndXRatio = 0.060f;
    private const float BeringCoastRepairStartYRatio = 0.105f;
    private const float BeringCoastRepairEndYRatio = 0.180f;
    /// <summary>
    /// Kept rendered panels; the least recently drawn ones beyond this count are disposed.
    /// </summary>
    private const int RenderedOverlayPanelBitmapCacheLimit = 32;

    /// <summary>
    /// The dawn clock runs half an hour ahead and the dusk clock half an hour behind, so with the
    /// windows below dawn spans local 04:30-06:30 and dusk 17:30-19:30, evenly around noon.
    /// </summary>
    private static readonly TimeSpan DawnBandTimeOffset = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan DuskBandTimeOffset = TimeSpan.FromMinutes(-30);
    private static readonly TimeSpan DawnStart = TimeSpan.FromHours(5);
    private static readonly TimeSpan DawnEnd = TimeSpan.FromHours(7);
    private static readonly TimeSpan DuskStart = TimeSpan.FromHours(17);
    private static readonly TimeSpan DuskEnd = TimeSpan.FromHours(19);
    private static readonly TimeSpan BaseBackgroundReuseInterval = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Holds the rendered panel bitmaps, which are disposed when evicted; the access ticks beside
    /// it decide which panels are evicted first.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Bitmap> RenderedOverlayPanelBitmapCache = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, long> RenderedOverlayPanelBitmapAccessTicks = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by file path with case ignored, so two spellings of one Windows path share an entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (long, string)> FileHashCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Color.FromArgb takes alpha first, so this fill at 184 of 255 is about 72% opaque and lets
    /// the map show through.
    /// </summary>
    private static readonly Color OverlayPanelBaseFillColor = Color.FromArgb(184, 14, 22, 36);
    private static readonly Color OverlayPanelBaseBorderColor = Color.FromArgb(120, 214, 228, 245);
    private static readonly Color OverlayPanelBaseInnerBorderColor = Color.FromArgb(38, 255, 255, 255);
    private static readonly Color OverlayPanelAccentColor = Color.FromArgb(255, 96, 178, 255);
    private static readonly Color OverlayPanelRiskAccentColor = Color.FromArgb(255, 255, 122, 92);
    private static readonly Color OverlayPanelTitleTextColor = Color.FromArgb(255, 244, 247, 252);
    private static readonly Color OverlayPanelMetaTextColor = Color.FromArgb(224, 198, 210, 226);
    private static readonly Color OverlayPanelMutedMetaTextColor = Color.FromArgb(196, 168, 180, 196);
    private static readonly Color OverlayPanelBodyTextColor = Color.FromArgb(255, 236, 241, 248);
    private static readonly Color OverlayPanelValueTextColor = Color.FromArgb(255, 255, 226, 142);
    private static readonly Color OverlayPanelShadowColor = Color.FromArgb(150, 0, 0, 0);
    private static readonly Color OverlayPanelDividerColor = Color.FromArgb(96, 214, 228, 245);
    private static readonly Color OverlayPanelRowDividerColor = Color.FromArgb(44, 214, 228, 245);
    private static readonly Color SummaryPrimaryDateTextColor = Color.FromArgb(255, 158, 208, 255);
    private static readonly Color SummarySecondaryDateTextColor = Color.FromArgb(255, 255, 198, 122);
    private static readonly Color ClockBarBaseFillColor = Color.FromArgb(176, 12, 18, 30);
    private static readonly Color ClockBarBorderColor = Color.FromArgb(112, 214, 228, 245);
    private static readonly Color ClockBarTextColor = Color.FromArgb(255, 244, 247, 252);
    private static readonly Color ClockBarShadowColor = Color.FromArgb(160, 0, 0, 0);
    private static readonly Color ClockBarDateChipTextColor = Color.FromArgb(255, 255, 255, 255);
    private static readonly Color ClockBarZoneDividerShadowColor = Color.FromArgb(140, 0, 0, 0);
    private static readonly Color ClockBarZoneDividerHighlightColor = Color.FromArgb(92, 255, 255, 255);
    /// <summary>
    /// Each date group (earlier, middle, latest) has a zone colour at alpha 72 and an isolated-zone
    /// colour with the same RGB at alpha 96, so isolated zones stand out a little more.
    /// </summary>
    private static readonly Color ClockBarEarlierDateZoneColor = Color.FromArgb(72, 84, 120, 196);
    private static readonly Color ClockBarEarlierIsolatedDateZoneColor = Color.FromArgb(96, 84, 120, 196);
    private static readonly Color ClockBarEarlierAccentColor = Color.FromArgb(255, 132, 168, 240);
    private static readonly Color ClockBarEarlierDateChipFillColor = Color.FromArgb(224, 46, 70, 128);
    private static readonly Color ClockBarEarlierDateChipBorderColor = Color.FromArgb(255, 132, 168, 240);
    private static readonly Color ClockBarMiddleDateZoneColor = Color.FromArgb(72, 60, 150, 150);
    private static readonly Color ClockBarMiddleIsolatedDateZoneColor = Color.FromArgb(96, 60, 150, 150);
    private static readonly Color ClockBarMiddleAccentColor = Color.FromArgb(255, 110, 210, 200);
    private static readonly Color ClockBarMiddleDateChipFillColor = Color.FromArgb(224, 30, 96, 96);
    private static readonly Color ClockBarMiddleDateChipBorderColor = Color.FromArgb(255, 110, 210, 200);
    private static readonly Color ClockBarLatestDateZoneColor = Color.FromArgb(72, 196, 140, 60);
    private static readonly Color ClockBarLatestIsolatedDateZoneColor = Color.FromArgb(96, 196, 140, 60);
    private static readonly Color ClockBarLatestAccentColor = Color.FromArgb(255, 250, 190, 100);
    private static readonly Color ClockBarLatestDateChipFillColor = Color.FromArgb(224, 128, 84, 28);
    private static readonly Color ClockBarLatestDateChipBorderColor = Color.FromArgb(255, 250, 190, 100);

    /// <summary>
    /// Composes one wallpaper frame for utcNow (to the minute) at renderSize and writes it into
    /// RuntimePaths.GeneratedWallpapersDirectoryPath. In limited mode (licence expired) only the
    /// day/night map is drawn: no overlay window and no risk paint.
    /// </summary>
    internal static DayNightWallpaperFrame ComposeFrame(
        AppSettings settings,
        Size renderSize,
        OverlaySafeMargins safeMargins,
        ExchangeRateSnapshot? exchangeRates,
        MofaRiskData? riskData,
        DateTime utcNow,
        bool limitedMode)
    {
        // This one rounded value drives the layout, the clocks, the file name slot and the
        // reference-times text, so every part of the frame agrees on the same minute.
        var roundedUtc = RoundRenderTimestamp(utcNow);
        var language = settings.Language;
        var windowSizeMode = AppSettings.NormalizeWindowSizeMode(settings.ClockCityWindowSizeMode);
        var cities = ClockCityCatalog.ResolveEnabledCities(settings.ClockCities);
        // Limited mode turns off every overlay and the risk paint whatever the settings say, which
        // leaves only the map.
        var showClockSummaryWindow = !limitedMode && settings.ShowClockSummaryWindow;
        var showClockCityWindows = !limitedMode && settings.ShowClockCityWindows;
        var showRiskWindow = !limitedMode && settings.ShowRiskWindow;
        var showRiskPaint = !limitedMode && settings.ShowRiskPaint;
        var showFxWindow = !limitedMode && settings.ShowFxPanel;
        // These anchors go to both the layout and the render variant, so moving a window changes
        // the output file name too.
        var clockAnchor = AppSettings.ResolveAnchorWithLegacyFallback(settings.ClockWindowAnchor, settings.ClockWindowPosition, AppSettings.CreateDefaultClockWindowAnchor());
        var clockBarAnchor = AppSettings.ResolveAnchorWithLegacyFallback(settings.ClockBarWindowAnchor, settings.ClockBarWindowPosition, AppSettings.CreateDefaultClockBarWindowAnchor());
        var riskAnchor = AppSettings.ResolveAnchorWithLegacyFallback(settings.RiskWindowAnchor, settings.RiskWindowPosition, AppSettings.CreateDefaultRiskWindowAnchor());
        var fxAnchor = AppSettings.ResolveAnchorWithLegacyFallback(settings.FxWindowAnchor, settings.FxWindowPosition, AppSettings.CreateDefaultFxWindowAnchor());

        var lightMapPath = RuntimePaths.ResolveContentPath(settings.LightMapPath);
        var darkMapPath = RuntimePaths.ResolveContentPath(settings.DarkMapPath);
        // The key covers the blend version, size, both map files, the night coastline overlay and
        // the city bands. The time is not part of it but goes into the cache file name, so one key
        // is reused across time buckets.
        var baseBackgroundKey = BuildHashKey(
            $"{DayNightBlendVersion}|{renderSize.Width}x{renderSize.Height}|{ComputeOptionalFileHash(lightMapPath)}|{ComputeOptionalFileHash(darkMapPath)}|{ComputeOptionalFileHash(ResolveNightCoastlineOverlayPath(lightMapPath))}|{BuildCityBandSignature(cities)}");
        // The canvas is disposed when this method returns; only the saved file's path leaves it.
        using var canvas = LoadOrCreateBaseBackground(lightMapPath, darkMapPath, renderSize, ResolveBaseBackgroundTimestamp(roundedUtc), cities, baseBackgroundKey);

        // Risk paint goes onto the map before any overlay is drawn, so panels cover painted
        // countries and not the other way round.
        if (showRiskPaint && riskData is not null)
        {
            MofaRiskPaintCache.Paint(canvas, riskData);
        }

        // The layout gets empty risk data rather than none, so a missing feed shows no panel
        // instead of sample countries.
        var layoutRiskData = riskData ?? new MofaRiskData([], new Dictionary<string, MofaRiskCountry>(), string.Empty);
        // Scale relative to 1920x1080, limited by the tighter axis: 3840x2160 gives 2.0, 1280x720
        // gives about 0.667, and 800x600 gives min(0.417, 0.556) = 0.417, which is clamped up to
        // 0.55.
        var overlayUiScale = Math.Clamp(Math.Min(renderSize.Width / 1920f, renderSize.Height / 1080f), 0.55f, 2.5f);
        // The adjusted margins are used for placement, while the raw margins are passed as well in
        // the last four margin arguments.
        var placementSafeMargins = OverlayWindowLayoutResolver.ResolveFloatingSafeMargins(safeMargins);
        var layout = OverlayWindowLayoutResolver.Resolve(new OverlayWindowLayoutRequest(
            renderSize,
            language,
            roundedUtc,
            cities,
            showClockSummaryWindow,
            showClockCityWindows,
            windowSizeMode,
            showRiskWindow,
            showFxWindow,
            layoutRiskData,
            clockAnchor,
            clockBarAnchor,
            riskAnchor,
            fxAnchor,
            false,
            placementSafeMargins.Top,
            placementSafeMargins.Bottom,
            placementSafeMargins.Left,
            placementSafeMargins.Right,
            safeMargins.Top,
            safeMargins.Bottom,
            safeMargins.Left,
            safeMargins.Right,
            overlayUiScale));

        // Clocks draw straight onto the canvas at the resolved clock and clock-bar rectangles,
        // before the bubbles below.
        DrawClockOverlays(
            canvas,
            language,
            roundedUtc,
            cities,
            showClockSummaryWindow,
            showClockCityWindows,
            windowSizeMode,
            overlayUiScale,
            false,
            layout.ResolvedClockRect,
            layout.ResolvedClockBarRect);

        // High-quality antialiasing, bicubic scaling and ClearType text apply only to the advisory
        // and FX bubbles drawn through this Graphics.
        using (var graphics = Graphics.FromImage(canvas))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

            if (showRiskWindow)
            {
                DrawTravelAdvisoryBubbleCached(graphics, layout);
            }

            if (showFxWindow)
            {
                DrawFxBubble(graphics, canvas.Size, language, windowSizeMode, overlayUiScale, false, layout.ResolvedFxRect, roundedUtc, exchangeRates);
            }
        }

        // The variant hashes everything except the time that changes the pixels. Null exchange
        // rates are replaced by the Unknown snapshot, and the base background key is included so a
        // new map file also gives a new name.
        var renderVariant = ComputeRenderVariant(
            renderSize.Width,
            renderSize.Height,
            language,
            cities,
            showClockSummaryWindow,
            showClockCityWindows,
            windowSizeMode,
            showRiskWindow,
            showRiskPaint,
            showFxWindow,
            exchangeRates ?? ExchangeRateSnapshot.Unknown(),
            riskData,
            clockAnchor,
            clockBarAnchor,
            riskAnchor,
            fxAnchor,
            safeMargins.Top,
            safeMargins.Bottom,
            safeMargins.Left,
            safeMargins.Right,
            baseBackgroundKey);
        var outputDirectoryPath = RuntimePaths.GeneratedWallpapersDirectoryPath;
        // Two frames with the same slot and variant get the same file name.
        var outputPath = Path.Combine(outputDirectoryPath, $"moving-daynight-{ComputeGeneratedWallpaperSlot(roundedUtc)}-{renderVariant}.bmp");
        SaveBitmap(canvas, outputPath);
        PruneGeneratedWallpapers(outputDirectoryPath, outputPath);

        return new DayNightWallpaperFrame(
            outputPath,
            roundedUtc,
            BuildReferenceTimesText(roundedUtc, language, cities),
            DayNightWallpaperDrawLayout.From(layout));
    }

    /// <summary>
    /// Returns the blended day/night map for the background bucket, from the cache folder when it
    /// was already drawn, else drawn from the two maps and stored there.
    /// </summary>
    private static Bitmap LoadOrCreateBaseBackground(
        string lightMapPath,
        string darkMapPath,
        Size renderSize,
        DateTime backgroundUtc,
        IReadOnlyList<ClockCityDefinition> cities,
        string baseBackgroundKey)
    {
        // The timestamp is formatted with the invariant culture, so the digits in the file name do
        // not depend on the system locale.
        var cacheDirectoryPath = RuntimePaths.BaseBackgroundCacheDirectoryPath;
        var cachePath = Path.Combine(
            cacheDirectoryPath,
            $"base-background-{backgroundUtc.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture)}-{baseBackgroundKey}.bmp");
        // On a cache hit none of the blend or artifact steps below run again.
        if (File.Exists(cachePath))
        {
            // The copy releases the file at once, so a later prune can delete it.
            using var stored = new Bitmap(cachePath);
            // Copying into a new Bitmap lets the file-backed one be disposed at once, so the cache
            // file is not held open.
            return NormalizeToArgb(new Bitmap(stored));
        }

        using var day = CreateDaySourceForBlend(lightMapPath, renderSize.Width, renderSize.Height);
        using var night = CreateNightSourceForBlend(darkMapPath, renderSize.Width, renderSize.Height);
        // The fresh canvas is premultiplied ARGB, the same format the returned copy has after
        // NormalizeToArgb on the cache-hit path.
        var canvas = new Bitmap(renderSize.Width, renderSize.Height, PixelFormat.Format32bppPArgb);
        // The opacity map is built per column from the background time and the cities, so the
        // terminator and the city bands are placed for that moment.
        BlendImages(day, night, canvas, BuildLongitudeOpacityMap(renderSize.Width, backgroundUtc, cities));
        // Artifact cleanup runs before saving, so the cached file already holds the cleaned map
        // and later hits need no repair.
        RemoveTopRegionVerticalArtifacts(canvas);
        RemoveKnownNorthArtifact(canvas);
        SaveBitmap(canvas, cachePath);
        PruneBaseBackgroundCache(cacheDirectoryPath, cachePath);
        // The caller owns the returned bitmap; ComposeFrame disposes it with using.
        return canvas;
    }

    private static string BuildHashKey(string text)
    {
        // SHA-256 gives 32 bytes, which is 64 hex characters; only the first 16 lowercase
        // characters (64 bits) are kept, enough to tell keys apart in file names.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant()[..16];
    }

    /// <summary>
    /// Disposes the least recently drawn panel bitmaps beyond the cache limit; the bitmap of
    /// currentKey, just handed out, is never removed.
    /// </summary>
    private static void PruneRenderedOverlayPanelBitmapCache(string currentKey)
    {
        // For example, 35 cached panels against a limit of 32 give an excess of 3, so three
        // entries are removed.
        var excess = RenderedOverlayPanelBitmapCache.Count - RenderedOverlayPanelBitmapCacheLimit;
        if (excess <= 0)
        {
            return;
        }

        // Keys with no recorded tick sort as 0, so they are evicted first. The current key is left
        // out, so it survives even when it is among the oldest.
        var staleKeys = RenderedOverlayPanelBitmapCache.Keys
            .Where(key => !string.Equals(key, currentKey, StringComparison.Ordinal))
            .OrderBy(key => RenderedOverlayPanelBitmapAccessTicks.TryGetValue(key, out var ticks) ? ticks : 0L)
            .Take(excess)
            .ToList();
        foreach (var key in staleKeys)
        {
            // The tick entry is dropped even if another thread already took the bitmap; only a
            // bitmap this call removed itself is disposed.
            RenderedOverlayPanelBitmapAccessTicks.TryRemove(key, out _);
            if (RenderedOverlayPanelBitmapCache.TryRemove(key, out var bitmap))
            {
                bitmap.Dispose();
            }
        }
    }

    /// <summary>
    /// Paints the countries of the travel advisory onto the map in their level's colour. The
    /// painted layer is kept as a PNG in RuntimePaths.RiskPaintCacheDirectoryPath, keyed by size,
    /// countries and the GeoJSON file, so it is drawn again only when one of those changes.
    /// </summary>
    private static class MofaRiskPaintCache
    {
        /// <summary>
        /// The relative path is resolved through RuntimePaths.ResolveContentPath each time it is
        /// used.
        /// </summary>
        private const string GeoJsonPath = @"assets\geo\world-countries.geojson";

        /// <summary>
        /// This field and _featuresByKey are replaced together by LoadFeatures and stay in place
        /// across Paint calls.
        /// </summary>
        private static string? _loadedFingerprint;
        private static Dictionary<string, GeoCountryFeature> _featuresByKey = new(StringComparer.OrdinalIgnoreCase);

        public static string GetGeoJsonFingerprint()
        {
            return ComputeOptionalFileHash(RuntimePaths.ResolveContentPath(GeoJsonPath));
        }

        public static void Paint(Bitmap canvas, MofaRiskData riskData)
        {
            var fingerprint = GetGeoJsonFingerprint();
            var keyBuilder = new StringBuilder()
                .Append(DayNightBlendVersion).Append('|')
                .Append(canvas.Width).Append('x').Append(canvas.Height).Append('|')
                .Append(fingerprint);
            // Each country adds its code, both names and its level, in list order, so the same
            // countries in another order give a different key and a new PNG.
            foreach (var country in riskData.Countries)
            {
                keyBuilder.Append('|').Append(country.CountryCode).Append(':').Append(country.EnglishName)
                    .Append(':').Append(country.JapaneseName).Append(':').Append(country.MaxRiskLevel);
            }

            var cachePath = Path.Combine(RuntimePaths.RiskPaintCacheDirectoryPath, $"risk-paint-{BuildHashKey(keyBuilder.ToString())}.png");
            // The GeoJSON is parsed and the layer rendered only on a cache miss. CreateDirectory
            // does nothing if the folder already exists.
            if (!File.Exists(cachePath))
            {
                using var layer = RenderLayer(canvas.Size, riskData, LoadFeatures(fingerprint));
                Directory.CreateDirectory(RuntimePaths.RiskPaintCacheDirectoryPath);
                layer.Save(cachePath, ImageFormat.Png);
            }

            // The stored layer's transparency lets it blend over the map, and it is stretched to
            // the canvas rectangle.
            using var stored = new Bitmap(cachePath);
            using var graphics = Graphics.FromImage(canvas);
            graphics.DrawImage(stored, new Rectangle(0, 0, canvas.Width, canvas.Height));
        }

        /// <summary>
        /// Lower levels are painted first, so a higher level's outline stays on top where two
        /// countries meet. Countries without a paint colour (level 1 or below) or without an outline
        /// in the GeoJSON are skipped.
        /// </summary>
        private static Bitmap RenderLayer(Size size, MofaRiskData riskData, IReadOnlyDictionary<string, GeoCountryFeature> featuresByKey)
        {
            // The layer starts fully transparent, so countries that are not painted leave the map
            // unchanged when it is drawn on.
            var layer = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using var graphics = Graphics.FromImage(layer);
            graphics.Clear(Color.Transparent);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // OrderBy is stable, so countries at the same level keep their list order.
            foreach (var country in riskData.Countries.OrderBy(country => country.MaxRiskLevel))
            {
                var level = country.MaxRiskLevel;
                var fillAlpha = RiskVisualPalette.GetPaintFillAlpha(level);
                var feature = FindFeature(featuresByKey, country);
                // A level whose fill alpha is 0 or less, or a country with no matching outline,
                // adds nothing to the layer.
                if (fillAlpha <= 0 || feature is null)
                {
                    continue;
                }

                var color = RiskVisualPalette.GetLevelColor(level);
                using var path = BuildCountryPath(feature, size);
                using var fillBrush = new SolidBrush(Color.FromArgb(fillAlpha, color));
                // Outline alpha and width come from the level too, so higher levels can be drawn
                // with a stronger border.
                using var outlinePen = new Pen(Color.FromArgb(RiskVisualPalette.GetPaintOutlineAlpha(level), color), RiskVisualPalette.GetPaintOutlineWidth(level));
                graphics.FillPath(fillBrush, path);
                graphics.DrawPath(outlinePen, path);
            }

            return layer;
        }

        private static GeoCountryFeature? FindFeature(IReadOnlyDictionary<string, GeoCountryFeature> featuresByKey, MofaRiskCountry country)
        {
            // The code is tried first, then the English name, then the Japanese name. Blank keys
            // are skipped, and matching ignores case through the dictionary's comparer.
            foreach (var key in new[] { country.CountryCode, country.EnglishName, country.JapaneseName })
            {
                if (!string.IsNullOrWhiteSpace(key) && featuresByKey.TryGetValue(key.Trim(), out var feature))
                {
                    return feature;
                }
            }

            return null;
        }

        /// <summary>
        /// Each ring is a closed figure in the wallpaper's equirectangular projection; the
        /// alternate fill mode leaves a polygon's holes unpainted.
        /// </summary>
        private static GraphicsPath BuildCountryPath(GeoCountryFeature feature, Size size)
        {
            var path = new GraphicsPath(FillMode.Alternate);
            foreach (var ring in feature.Polygons.SelectMany(polygon => polygon.Rings))
            {
                // A ring with fewer than three points cannot enclose an area and is dropped.
                if (ring.Points.Count < 3)
                {
                    continue;
                }

                // Each point is projected from longitude and latitude to canvas pixels at this
                // size, so the layer lines up with the map.
                path.AddPolygon(ring.Points
                    .Select(point => ClockCityMapLayout.ProjectWallpaperGeoPoint(point.Longitude, point.Latitude, size.Width, size.Height))
                    .Select(point => new PointF((float)point.X, (float)point.Y))
                    .ToArray());
            }

            return path;
        }

        /// <summary>
        /// Reads a FeatureCollection of Polygon and MultiPolygon features. Every string property
        /// of a feature (names, ISO codes, ...) becomes a lookup key for it; the first feature to
        /// claim a key keeps it. The result is kept until the file's fingerprint changes.
        /// </summary>
        private static IReadOnlyDictionary<string, GeoCountryFeature> LoadFeatures(string fingerprint)
        {
            // If the file has not changed, the dictionary parsed before is returned without
            // reading the file again.
            if (string.Equals(_loadedFingerprint, fingerprint, StringComparison.Ordinal))
            {
                return _featuresByKey;
            }

            var featuresByKey = new Dictionary<string, GeoCountryFeature>(StringComparer.OrdinalIgnoreCase);
            var geoJsonPath = RuntimePaths.ResolveContentPath(GeoJsonPath);
            // A missing file leaves an empty dictionary, which is still stored with its
            // fingerprint, so no country is painted until the file changes.
            if (File.Exists(geoJsonPath))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(geoJsonPath));
                // GetProperty throws KeyNotFoundException when the root has no features array, and
                // the exception leaves before the cached state is replaced.
                foreach (var featureElement in document.RootElement.GetProperty("features").EnumerateArray())
                {
                    // Features whose geometry is null or not an object are skipped.
                    if (!featureElement.TryGetProperty("geometry", out var geometry) || geometry.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    var coordinates = geometry.GetProperty("coordinates");
                    // Geometry types other than Polygon and MultiPolygon give an empty list, and
                    // the check below then drops the feature.
                    var polygons = geometry.GetProperty("type").GetString() switch
                    {
                        "Polygon" => new List<GeoPolygon> { ReadPolygon(coordinates) },
                        "MultiPolygon" => coordinates.EnumerateArray().Select(ReadPolygon).ToList(),
                        _ => new List<GeoPolygon>()
                    };
                    // Only string properties become keys, trimmed and non-empty; numeric
                    // properties are ignored.
                    var keys = featureElement.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object
                        ? properties.EnumerateObject()
                            .Where(property => property.Value.ValueKind == JsonValueKind.String)
                            .Select(property => property.Value.GetString()!.Trim())
                            .Where(key => key.Length > 0)
                            .ToList()
                        : [];
                    if (polygons.Count == 0 || keys.Count == 0)
                    {
                        continue;
                    }

                    // The feature takes its first key as its name.
                    var feature = new GeoCountryFeature(keys[0], polygons);
                    // A key already taken by an earlier feature keeps pointing to that earlier
                    // feature.
                    foreach (var key in keys.Where(key => !featuresByKey.ContainsKey(key)))
                    {
                        featuresByKey[key] = feature;
                    }
                }
            }

            // The shared state changes only after a full parse, so a parse error leaves the
            // previous dictionary and fingerprint in place.
            _featuresByKey = featuresByKey;
            _loadedFingerprint = fingerprint;
            return featuresByKey;
        }

        private static GeoPolygon ReadPolygon(JsonElement polygonCoordinates)
        {
            // GeoJSON positions are longitude then latitude. In a polygon the first ring is the
            // outline and any later rings are holes, which the alternate fill mode leaves
            // unpainted.
            return new GeoPolygon(polygonCoordinates.EnumerateArray()
                .Select(ring => new GeoRing(ring.EnumerateArray()
                    .Select(position => new GeoPoint(position[0].GetDouble(), position[1].GetDouble()))
                    .ToList()))
                .ToList());
        }
    }
}
