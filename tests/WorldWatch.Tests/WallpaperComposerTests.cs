/*
 * Composes real wallpaper frames and checks their pixels to test the day/night shading, the FX
 * panel, risk painting and the clock windows. Each test calls Compose, which renders at 1920x1080
 * for one fixed instant and loads the written PNG back into memory. It then compares two renders,
 * or one render against reference colours, with an RGB distance. CountChangedPixels samples every
 * second pixel to estimate how much of a rectangle differs from a baseline render.
 */
using System.Drawing;
using System.IO;
using WorldWatch.Data;
using WorldWatch.Settings;
using WorldWatch.WallpaperHost;
using Xunit;

namespace WorldWatch.Tests;

/// <summary>
/// Composes real frames from the shipped placeholder maps and GeoJSON.
/// </summary>
public sealed class WallpaperComposerTests : IsolatedAppDataTest
{
    private static readonly Size RenderSize = new(1920, 1080);
    /// <summary>
    /// Thirty seconds past noon, so the frame's UtcMinute can be checked for truncation to the
    /// whole minute.
    /// </summary>
    private static readonly DateTime UtcNow = new(2026, 6, 21, 12, 0, 30, DateTimeKind.Utc);

    [Fact]
    public void FrameIsWrittenAtRenderSizeWithDayWhereItIsNoon()
    {
        var frame = Compose(new AppSettings { Language = "en" }, null, out var pixels);

        Assert.True(File.Exists(frame.OutputPath));
        Assert.StartsWith(RuntimePaths.GeneratedWallpapersDirectoryPath, frame.OutputPath);
        Assert.Equal(RenderSize, pixels.Size);
        Assert.Equal(new DateTime(2026, 6, 21, 12, 0, 0, DateTimeKind.Utc), frame.UtcMinute);
        Assert.Contains("Tokyo=21:00", frame.ReferenceTimesText);

        // Longitude 0 is at noon, the left edge (longitude -180) at midnight.
        var light = Color.FromArgb(104, 160, 214);
        var dark = Color.FromArgb(16, 26, 46);
        // The centre column is longitude 0 and y = 40 is near the top edge.
        var noon = pixels.GetPixel(RenderSize.Width / 2, 40);
        var midnight = pixels.GetPixel(2, 40);
        Assert.True(Distance(noon, light) < Distance(noon, dark));
        Assert.True(Distance(midnight, dark) < Distance(midnight, light));
        pixels.Dispose();
    }

    [Fact]
    public async Task FxPanelIsDrawnOverTheMap()
    {
        // Both renders use the same snapshot, so only the ShowFxPanel flag differs between them.
        var rates = await new DummyExchangeRateProvider().GetLatestAsync(new ExchangeRateRequest("en"));
        Compose(new AppSettings { Language = "en", ShowFxPanel = false }, rates, out var background);
        var frame = Compose(new AppSettings { Language = "en", ShowFxPanel = true }, rates, out var pixels);

        Assert.False(frame.DrawLayout.FxRect.IsEmpty);
        // CountChangedPixels weights each sampled hit by 4, so its result estimates an area in
        // pixels. More than a quarter of the panel's area must differ from the panel-less render.
        Assert.True(CountChangedPixels(frame.DrawLayout.FxRect, pixels, background) > frame.DrawLayout.FxRect.Width * frame.DrawLayout.FxRect.Height / 4);
        pixels.Dispose();
        background.Dispose();
    }

    [Fact]
    public void RiskPaintFillsLevelFourCountryAndSkipsLevelOne()
    {
        var countries = new[]
        {
            new MofaRiskCountry("0967", "イエメン", "イエメン", 4),
            new MofaRiskCountry("0066", "タイ", "タイ", 1)
        };
        // The lookup is keyed by CountryCode.
        var riskData = new MofaRiskData(countries, countries.ToDictionary(country => country.CountryCode), "2026/12/10 15:00");
        // The baseline has risk display off, so any difference in the painted render comes from
        // the paint.
        Compose(new AppSettings { ShowFxPanel = false, RiskDisplayMode = "none" }, null, out var background, riskData);
        Compose(new AppSettings { ShowFxPanel = false, RiskDisplayMode = "paint_only" }, null, out var painted, riskData);

        // Sanaa area (44E 15.5N) and central Thailand (101E 15.5N), projected equirectangularly.
        var yemen = new Point((int)((44 + 180) / 360d * RenderSize.Width), (int)((90 - 15.5) / 180d * RenderSize.Height));
        var thailand = new Point((int)((101 + 180) / 360d * RenderSize.Width), yemen.Y);
        var under = background.GetPixel(yemen.X, yemen.Y);
        var fill = RiskVisualPalette.GetLevelColor(4);
        var alpha = RiskVisualPalette.GetPaintFillAlpha(4) / 255d;
        // Expected colour is the level-4 fill alpha-blended over the unpainted pixel, channel by
        // channel. The tolerance of 4 below absorbs rounding.
        var expected = Color.FromArgb(
            (int)Math.Round(under.R + ((fill.R - under.R) * alpha)),
            (int)Math.Round(under.G + ((fill.G - under.G) * alpha)),
            (int)Math.Round(under.B + ((fill.B - under.B) * alpha)));
        Assert.True(Distance(painted.GetPixel(yemen.X, yemen.Y), expected) < 4, $"{painted.GetPixel(yemen.X, yemen.Y)} vs {expected}");
        // A level-1 country must leave its pixel exactly unchanged.
        Assert.Equal(background.GetPixel(thailand.X, thailand.Y), painted.GetPixel(thailand.X, thailand.Y));
        // Exactly one cached risk-paint layer file exists after both renders.
        Assert.Single(Directory.GetFiles(RuntimePaths.RiskPaintCacheDirectoryPath, "risk-paint-*.png"));
        painted.Dispose();
        background.Dispose();
    }

    [Fact]
    public void SummaryAndClockBarModesEachDrawOnlyTheirOwnRectangle()
    {
        // Limited mode serves as the map-only baseline. The zero-change assertions below need it
        // to show no clock window.
        Compose(new AppSettings { ShowFxPanel = false, RiskDisplayMode = "none" }, null, out var background, limitedMode: true);
        var summary = Compose(new AppSettings { ShowFxPanel = false, RiskDisplayMode = "none" }, null, out var summaryPixels);
        var bar = Compose(
            new AppSettings { ShowFxPanel = false, RiskDisplayMode = "none", ShowClockCityWindows = true, ShowClockSummaryWindow = false },
            null,
            out var barPixels);

        // Default settings give the summary window and no bar, and the bar settings give the
        // reverse.
        Assert.True(summary.DrawLayout.ClockBarRect.IsEmpty);
        Assert.True(bar.DrawLayout.ClockRect.IsEmpty);
        Assert.True(CountChangedPixels(summary.DrawLayout.ClockRect, summaryPixels, background) > 0);
        Assert.True(CountChangedPixels(bar.DrawLayout.ClockBarRect, barPixels, background) > 0);
        // The two windows may overlap; only the part outside the drawn window has to stay map.
        Assert.Equal(0, CountChangedPixels(bar.DrawLayout.ClockBarRect, summaryPixels, background, Rectangle.Inflate(summary.DrawLayout.ClockRect, 2, 2)));
        Assert.Equal(0, CountChangedPixels(summary.DrawLayout.ClockRect, barPixels, background, Rectangle.Inflate(bar.DrawLayout.ClockBarRect, 2, 2)));
        summaryPixels.Dispose();
        barPixels.Dispose();
        background.Dispose();
    }

    /// <summary>
    /// Caller owns and must dispose pixels. The loaded bitmap is copied into a new Bitmap and the
    /// file-backed one is disposed at once, because GDI+ keeps a file locked while a Bitmap made
    /// from it is alive.
    /// </summary>
    private static DayNightWallpaperFrame Compose(AppSettings settings, ExchangeRateSnapshot? rates, out Bitmap pixels, MofaRiskData? riskData = null, bool limitedMode = false)
    {
        var frame = DayNightWallpaperComposer.ComposeFrame(settings, RenderSize, new OverlaySafeMargins(0, 0, 0, 48), rates, riskData, UtcNow, limitedMode);
        using (var stored = new Bitmap(frame.OutputPath))
        {
            pixels = new Bitmap(stored);
        }

        return frame;
    }

    /// <summary>
    /// Samples on a 2-pixel grid and counts each hit as 4, so a 100x100 rect yields at most 2500
    /// samples, or 10000. A sample counts when its RGB distance exceeds 6. The default except
    /// rectangle is empty and contains no point, so nothing is excluded.
    /// </summary>
    private static int CountChangedPixels(Rectangle rect, Bitmap pixels, Bitmap background, Rectangle except = default)
    {
        var changed = 0;
        for (var y = rect.Top; y < rect.Bottom; y += 2)
        {
            for (var x = rect.Left; x < rect.Right; x += 2)
            {
                changed += !except.Contains(x, y) && Distance(pixels.GetPixel(x, y), background.GetPixel(x, y)) > 6 ? 4 : 0;
            }
        }

        return changed;
    }

    /// <summary>
    /// Euclidean distance over R, G and B only; alpha is ignored. The maximum is about 441.7 (black
    /// to white).
    /// </summary>
    private static double Distance(Color a, Color b)
    {
        return Math.Sqrt(Math.Pow(a.R - b.R, 2) + Math.Pow(a.G - b.G, 2) + Math.Pow(a.B - b.B, 2));
    }
}
