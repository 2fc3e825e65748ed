/*
 * Cleans up day-map bitmaps and provides the caching, naming, text and cleanup helpers used around
 * wallpaper rendering. Two pixel passes work on the day map. One pulls bright, near-neutral pixels
 * that border sea toward the average colour of their sea neighbours. The other copies bright
 * overlay lines from a night coastline image into sea pixels that sit inside a rectangle set by
 * ratio constants and lie next to existing coastline. The remaining helpers build hash keys for
 * renders and source files, round timestamps into minute and reuse buckets, pick output slots,
 * prune old output files, and measure and draw text with a 2-pixel drop shadow.
 */
using System.Buffers;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using WorldWatch.Data;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost;

internal static partial class DayNightWallpaperComposer
{
    /// <summary>
    /// Rewrites the colour channels of edge highlights in place and leaves alpha untouched; the
    /// bitmap must stay unlocked by other code while this runs.
    /// </summary>
    private static void SoftenDayCoastlineHighlights(Bitmap bitmap)
    {
        // Locking as 32bppPArgb means the loops read premultiplied B, G, R, A bytes in that order,
        // 4 bytes per pixel.
        BitmapData bitmapData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);

        try
        {
            // Rented arrays can be longer than requested, so every copy and loop below stays
            // within this length rather than the array length.
            int length = Math.Abs(bitmapData.Stride) * bitmap.Height;
            byte[] pixels = ArrayPool<byte>.Shared.Rent(length);
            byte[] original = ArrayPool<byte>.Shared.Rent(length);
            try
            {
                Marshal.Copy(bitmapData.Scan0, pixels, 0, length);
                // Neighbour tests read from pixels while results go into the copy named original,
                // so a pixel changed earlier in the scan never affects the test of a later pixel
                // and the result does not depend on scan order.
                Buffer.BlockCopy(pixels, 0, original, 0, length);

                // Starting at 1 and stopping one short of each edge keeps the 3x3 neighbourhood
                // below inside the buffer.
                for (int y = 1; y < bitmap.Height - 1; y++)
                {
                    int rowOffset = y * bitmapData.Stride;

                    for (int x = 1; x < bitmap.Width - 1; x++)
                    {
                        int offset = rowOffset + (x * 4);
                        byte blue = pixels[offset];
                        byte green = pixels[offset + 1];
                        byte red = pixels[offset + 2];
                        byte alpha = pixels[offset + 3];
                        // Nearly transparent pixels are skipped; their premultiplied channels are
                        // too dark to matter.
                        if (alpha < 16)
                        {
                            continue;
                        }

                        byte max = Math.Max(red, Math.Max(green, blue));
                        byte min = Math.Min(red, Math.Min(green, blue));
                        // Only bright (brightest channel at least 220), low-spread pixels qualify;
                        // for example (240, 235, 230) has max 240 and spread 10, so it passes
                        // whenever the spread limit is at least 10.
                        if (max < 220 || max - min > DayCoastlineHighlightColorSpreadMax)
                        {
                            continue;
                        }

                        int seaNeighborCount = 0;
                        int nonSeaNeighborCount = 0;
                        float seaRedSum = 0f;
                        float seaGreenSum = 0f;
                        float seaBlueSum = 0f;
                        for (int ny = y - 1; ny <= y + 1; ny++)
                        {
                            int neighborRowOffset = ny * bitmapData.Stride;
                            for (int nx = x - 1; nx <= x + 1; nx++)
                            {
                                if (nx == x && ny == y)
                                {
                                    continue;
                                }

                                int neighborOffset = neighborRowOffset + (nx * 4);
                                byte neighborBlue = pixels[neighborOffset];
                                byte neighborGreen = pixels[neighborOffset + 1];
                                byte neighborRed = pixels[neighborOffset + 2];
                                if (IsLikelyDaySeaPixel(neighborRed, neighborGreen, neighborBlue))
                                {
                                    seaNeighborCount++;
                                    seaRedSum += neighborRed;
                                    seaGreenSum += neighborGreen;
                                    seaBlueSum += neighborBlue;
                                }
                                else
                                {
                                    nonSeaNeighborCount++;
                                }
                            }
                        }

                        // The pixel must touch at least two sea pixels and at least one non-sea
                        // pixel among its 8 neighbours, so it sits on a boundary; a bright speck
                        // surrounded entirely by sea has no non-sea neighbour and stays unchanged.
                        if (seaNeighborCount < 2 || nonSeaNeighborCount < 1)
                        {
                            continue;
                        }

                        // The averages use only sea neighbours, and each stays within 0 to 255
                        // because it is an average of bytes, so the byte casts after rounding
                        // cannot overflow.
                        float averageSeaRed = seaRedSum / seaNeighborCount;
                        float averageSeaGreen = seaGreenSum / seaNeighborCount;
                        float averageSeaBlue = seaBlueSum / seaNeighborCount;
                        original[offset] = BlendTowardTint(blue, (byte)Math.Round(averageSeaBlue), DayCoastlineSeaBlendStrength);
                        original[offset + 1] = BlendTowardTint(green, (byte)Math.Round(averageSeaGreen), DayCoastlineSeaBlendStrength);
                        original[offset + 2] = BlendTowardTint(red, (byte)Math.Round(averageSeaRed), DayCoastlineSeaBlendStrength);
                    }
                }

                // Only the first length bytes are written back; alpha bytes in the copy still hold
                // their original values.
                Marshal.Copy(original, 0, bitmapData.Scan0, length);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(original);
                ArrayPool<byte>.Shared.Return(pixels);
            }
        }
        finally
        {
            bitmap.UnlockBits(bitmapData);
        }
    }

    /// <summary>
    /// Does nothing when no overlay file sits next to the light map; otherwise it edits only pixels
    /// inside the repair rectangle.
    /// </summary>
    private static void RepairKnownBeringDayCoastlineGap(Bitmap dayBitmap, string lightMapPath)
    {
        // The overlay is looked up in the light map's directory, so moving the light map without
        // the overlay silently disables this repair.
        string nightCoastlineOverlayPath = ResolveNightCoastlineOverlayPath(lightMapPath);
        if (string.IsNullOrWhiteSpace(nightCoastlineOverlayPath) || !File.Exists(nightCoastlineOverlayPath))
        {
            return;
        }

        using Bitmap overlay = ResizeIfNeeded(NormalizeToArgb(new Bitmap(nightCoastlineOverlayPath)), dayBitmap.Width, dayBitmap.Height);
        // The overlay is resized to the day size and both bitmaps are locked as 32bppPArgb at that
        // width, so they share a stride and one offset indexes both buffers.
        BitmapData dayData = dayBitmap.LockBits(new Rectangle(0, 0, dayBitmap.Width, dayBitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
        BitmapData overlayData = overlay.LockBits(new Rectangle(0, 0, overlay.Width, overlay.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);

        try
        {
            int length = Math.Abs(dayData.Stride) * dayBitmap.Height;
            byte[] pixels = ArrayPool<byte>.Shared.Rent(length);
            byte[] overlayPixels = ArrayPool<byte>.Shared.Rent(length);
            try
            {
                Marshal.Copy(dayData.Scan0, pixels, 0, length);
                Marshal.Copy(overlayData.Scan0, overlayPixels, 0, length);

                // Each bound is the image size times a ratio constant, clamped to 1 through size
                // minus 2; for example a width of 4000 and a ratio of 0.9 gives column 3600.
                int repairStartX = Math.Clamp((int)Math.Round(dayBitmap.Width * BeringCoastRepairStartXRatio), 1, dayBitmap.Width - 2);
                int repairEndX = Math.Clamp((int)Math.Round(dayBitmap.Width * BeringCoastRepairEndXRatio), 1, dayBitmap.Width - 2);
                int repairStartY = Math.Clamp((int)Math.Round(dayBitmap.Height * BeringCoastRepairStartYRatio), 1, dayBitmap.Height - 2);
                int repairEndY = Math.Clamp((int)Math.Round(dayBitmap.Height * BeringCoastRepairEndYRatio), 1, dayBitmap.Height - 2);
                // A collapsed rectangle returns here, and the finally blocks still return both
                // arrays and unlock both bitmaps.
                if (repairEndX <= repairStartX || repairEndY <= repairStartY)
                {
                    return;
                }

                for (int y = repairStartY; y <= repairEndY; y++)
                {
                    int rowOffset = y * dayData.Stride;

                    for (int x = repairStartX; x <= repairEndX; x++)
                    {
                        int offset = rowOffset + (x * 4);
                        byte overlayBlue = overlayPixels[offset];
                        byte overlayGreen = overlayPixels[offset + 1];
                        byte overlayRed = overlayPixels[offset + 2];
                        byte overlayAlpha = overlayPixels[offset + 3];
                        byte max = Math.Max(overlayRed, Math.Max(overlayGreen, overlayBlue));
                        byte min = Math.Min(overlayRed, Math.Min(overlayGreen, overlayBlue));
                        // Overlay pixels count as coastline only when visible (alpha at least 24),
                        // reasonably bright (max at least 92) and near-neutral (spread at most
                        // 84).
                        if (overlayAlpha < 24 || max < 92 || max - min > 84)
                        {
                            continue;
                        }

                        byte blue = pixels[offset];
                        byte green = pixels[offset + 1];
                        byte red = pixels[offset + 2];
                        // Only sea pixels are filled, so land already drawn on the day map is
                        // never overwritten.
                        if (!IsLikelyDaySeaPixel(red, green, blue))
                        {
                            continue;
                        }

                        // A 7x7 window (radius 3) must already contain a day coastline pixel, so
                        // only short gaps next to existing coastline are filled. Because writes go
                        // into the same buffer, a pixel filled earlier can count as coastline for
                        // later pixels.
                        if (!HasNearbyDayCoastline(pixels, dayData.Stride, dayBitmap.Width, dayBitmap.Height, x, y, 3))
                        {
                            continue;
                        }

                        // The target brightens the overlay colour by 88 red, 92 green and 96 blue,
                        // capped at 255; an overlay of (100, 100, 100) gives the target (188, 192,
                        // 196).
                        byte coastBlue = (byte)Math.Clamp(overlayBlue + 96, 0, 255);
                        byte coastGreen = (byte)Math.Clamp(overlayGreen + 92, 0, 255);
                        byte coastRed = (byte)Math.Clamp(overlayRed + 88, 0, 255);
                        pixels[offset] = BlendTowardTint(blue, coastBlue, 0.74f);
                        pixels[offset + 1] = BlendTowardTint(green, coastGreen, 0.74f);
                        pixels[offset + 2] = BlendTowardTint(red, coastRed, 0.74f);
                    }
                }

                Marshal.Copy(pixels, 0, dayData.Scan0, length);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(overlayPixels);
                ArrayPool<byte>.Shared.Return(pixels);
            }
        }
        finally
        {
            // Both bitmaps are unlocked before the using declaration disposes the overlay at the
            // end of the method.
            dayBitmap.UnlockBits(dayData);
            overlay.UnlockBits(overlayData);
        }
    }

    /// <summary>
    /// Sea means strongly blue: for example (60, 140, 200) passes the blue, green and red limits,
    /// with a blue lead of 140 that must also reach DaySeaBlueLeadMin.
    /// </summary>
    private static bool IsLikelyDaySeaPixel(byte red, byte green, byte blue)
    {
        return blue >= 150 && green >= 110 && red <= 150 && blue - red >= DaySeaBlueLeadMin;
    }

    /// <summary>
    /// The window is clamped to the image interior and, unlike the two sea/non-sea scans, includes
    /// the centre pixel; it returns on the first match, so at radius 3 it checks at most 49 pixels.
    /// </summary>
    private static bool HasNearbyDayCoastline(byte[] pixels, int stride, int width, int height, int centerX, int centerY, int radius)
    {
        int minX = Math.Max(1, centerX - radius);
        int maxX = Math.Min(width - 2, centerX + radius);
        int minY = Math.Max(1, centerY - radius);
        int maxY = Math.Min(height - 2, centerY + radius);
        for (int y = minY; y <= maxY; y++)
        {
            int rowOffset = y * stride;
            for (int x = minX; x <= maxX; x++)
            {
                int offset = rowOffset + (x * 4);
                byte blue = pixels[offset];
                byte green = pixels[offset + 1];
                byte red = pixels[offset + 2];
                if (IsLikelyDayCoastlinePixel(red, green, blue))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Same clamped window as the coastline scan but skips the centre pixel, so the result
    /// describes only the surroundings.
    /// </summary>
    private static bool HasNearbyDaySeaPixel(byte[] pixels, int stride, int width, int height, int centerX, int centerY, int radius)
    {
        int minX = Math.Max(1, centerX - radius);
        int maxX = Math.Min(width - 2, centerX + radius);
        int minY = Math.Max(1, centerY - radius);
        int maxY = Math.Min(height - 2, centerY + radius);
        for (int y = minY; y <= maxY; y++)
        {
            int rowOffset = y * stride;
            for (int x = minX; x <= maxX; x++)
            {
                if (x == centerX && y == centerY)
                {
                    continue;
                }

                int offset = rowOffset + (x * 4);
                byte blue = pixels[offset];
                byte green = pixels[offset + 1];
                byte red = pixels[offset + 2];
                if (IsLikelyDaySeaPixel(red, green, blue))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Inverse of the sea scan: true as soon as any neighbour, excluding the centre, fails the sea
    /// test.
    /// </summary>
    private static bool HasNearbyNonSeaPixel(byte[] pixels, int stride, int width, int height, int centerX, int centerY, int radius)
    {
        int minX = Math.Max(1, centerX - radius);
        int maxX = Math.Min(width - 2, centerX + radius);
        int minY = Math.Max(1, centerY - radius);
        int maxY = Math.Min(height - 2, centerY + radius);
        for (int y = minY; y <= maxY; y++)
        {
            int rowOffset = y * stride;
            for (int x = minX; x <= maxX; x++)
            {
                if (x == centerX && y == centerY)
                {
                    continue;
                }

                int offset = rowOffset + (x * 4);
                byte blue = pixels[offset];
                byte green = pixels[offset + 1];
                byte red = pixels[offset + 2];
                if (!IsLikelyDaySeaPixel(red, green, blue))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the same brightness floor of 220 as the highlight pass, with a fixed spread of 58; for
    /// example (230, 228, 225) qualifies, while a bright pixel that also passes the sea test is
    /// excluded.
    /// </summary>
    private static bool IsLikelyDayCoastlinePixel(byte red, byte green, byte blue)
    {
        byte max = Math.Max(red, Math.Max(green, blue));
        byte min = Math.Min(red, Math.Min(green, blue));
        return max >= 220 && max - min <= 58 && !IsLikelyDaySeaPixel(red, green, blue);
    }

    /// <summary>
    /// The source bitmap is consumed in every case: it is either returned as is or disposed after
    /// copying, so callers must only use the returned bitmap.
    /// </summary>
    private static Bitmap ResizeIfNeeded(Bitmap source, int width, int height)
    {
        return ResizeIfNeeded(source, width, height, InterpolationMode.HighQualityBicubic, PixelOffsetMode.HighQuality);
    }

    private static Bitmap ResizeIfNeeded(Bitmap source, int width, int height, InterpolationMode interpolationMode, PixelOffsetMode pixelOffsetMode)
    {
        // When the size already matches, the same instance comes back unchanged, so its pixel
        // format is not converted.
        if (source.Width == width && source.Height == height)
        {
            return source;
        }

        var resized = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using Graphics graphics = Graphics.FromImage(resized);
        graphics.InterpolationMode = interpolationMode;
        graphics.PixelOffsetMode = pixelOffsetMode;
        graphics.DrawImage(source, 0, 0, width, height);
        // The source is disposed here, which is why callers can wrap the call directly around a
        // new Bitmap without leaking it.
        source.Dispose();
        return resized;
    }

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the file contents, 64 characters long, and reuses the
    /// cached value while the file's last-write time in UTC ticks is unchanged.
    /// </summary>
    private static string ComputeFileHash(string sourcePath)
    {
        long currentWriteTime = File.GetLastWriteTimeUtc(sourcePath).Ticks;
        if (FileHashCache.TryGetValue(sourcePath, out var cached) && cached.Item1 == currentWriteTime)
        {
            return cached.Item2;
        }
        using FileStream stream = File.OpenRead(sourcePath);
        string hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        // The cache entry is stored with the write time read before hashing, so a later write to
        // the file misses the cache on the next call.
        FileHashCache[sourcePath] = (currentWriteTime, hash);
        return hash;
    }

    /// <summary>
    /// Returns the literal "none" for a blank or missing path; it can never equal a real
    /// 64-character hex hash, so keys built from it still change when the file appears.
    /// </summary>
    private static string ComputeOptionalFileHash(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return "none";
        }

        return ComputeFileHash(sourcePath);
    }

    /// <summary>
    /// With no directory part, the bare overlay file name is returned and resolves against the
    /// current directory.
    /// </summary>
    private static string ResolveNightCoastlineOverlayPath(string lightMapPath)
    {
        string? directory = Path.GetDirectoryName(lightMapPath);
        return string.IsNullOrWhiteSpace(directory)
            ? NightCoastlineOverlayFileName
            : Path.Combine(directory, NightCoastlineOverlayFileName);
    }

    /// <summary>
    /// Joins every input that changes the rendered output into one pipe-separated string and hashes
    /// it with BuildHashKey, so any change to these values yields a different key.
    /// </summary>
    private static string ComputeRenderVariant(
        int renderWidth,
        int renderHeight,
        string language,
        IReadOnlyList<ClockCityDefinition> cities,
        bool showClockSummaryWindow,
        bool showClockCityWindows,
        string clockCityWindowSizeMode,
        bool showRiskWindow,
        bool showRiskPaint,
        bool showFxWindow,
        ExchangeRateSnapshot exchangeRateSnapshot,
        MofaRiskData? riskData,
        WindowAnchorPosition clockWindowAnchor,
        WindowAnchorPosition clockBarWindowAnchor,
        WindowAnchorPosition riskWindowAnchor,
        WindowAnchorPosition fxWindowAnchor,
        int overlayTopSafeMargin,
        int overlayBottomSafeMargin,
        int overlayLeftSafeMargin,
        int overlayRightSafeMargin,
        string renderKey)
    {
        StringBuilder builder = new();
        // The blend version comes first, so changing it changes every key.
        builder.Append(DayNightBlendVersion);
        builder.Append('|');
        builder.Append(renderWidth);
        builder.Append('x');
        builder.Append(renderHeight);
        builder.Append('|');
        builder.Append(language);
        builder.Append('|');
        builder.Append(showClockSummaryWindow);
        builder.Append('|');
        builder.Append(showClockCityWindows);
        builder.Append('|');
        builder.Append(clockCityWindowSizeMode);
        builder.Append('|');
        builder.Append(showRiskWindow);
        builder.Append('|');
        builder.Append(showRiskPaint);
        builder.Append('|');
        builder.Append(showFxWindow);
        builder.Append('|');
        builder.Append((int)exchangeRateSnapshot.Availability);
        builder.Append('|');
        // A snapshot with no update time contributes 0 instead of failing.
        builder.Append(exchangeRateSnapshot.LastUpdatedAt?.UtcTicks ?? 0);
        builder.Append('|');
        // Anchors use four fixed decimals with the invariant culture, so the key is the same under
        // any locale and moves smaller than 0.0001 do not change it.
        builder.Append(clockWindowAnchor.CenterX.ToString("F4", CultureInfo.InvariantCulture));
        builder.Append(',');
        builder.Append(clockWindowAnchor.CenterY.ToString("F4", CultureInfo.InvariantCulture));
        builder.Append('|');
        builder.Append(clockBarWindowAnchor.CenterX.ToString("F4", CultureInfo.InvariantCulture));
        builder.Append(',');
        builder.Append(clockBarWindowAnchor.CenterY.ToString("F4", CultureInfo.InvariantCulture));
        builder.Append('|');
        builder.Append(riskWindowAnchor.CenterX.ToString("F4", CultureInfo.InvariantCulture));
        builder.Append(',');
        builder.Append(riskWindowAnchor.CenterY.ToString("F4", CultureInfo.InvariantCulture));
        builder.Append('|');
        builder.Append(fxWindowAnchor.CenterX.ToString("F4", CultureInfo.InvariantCulture));
        builder.Append(',');
        builder.Append(fxWindowAnchor.CenterY.ToString("F4", CultureInfo.InvariantCulture));
        builder.Append('|');
        builder.Append(overlayTopSafeMargin);
        builder.Append(',');
        builder.Append(overlayBottomSafeMargin);
        builder.Append(',');
        builder.Append(overlayLeftSafeMargin);
        builder.Append(',');
        builder.Append(overlayRightSafeMargin);
        builder.Append('|');
        builder.Append(renderKey);
        // City IDs are appended in list order, so reordering the same cities produces a different
        // key.
        foreach (ClockCityDefinition city in cities)
        {
            builder.Append('|');
            builder.Append(city.CityId);
        }

        // Only the first five rates take part; changes to rates past the fifth do not alter the
        // key.
        foreach (ExchangeRateValue rate in exchangeRateSnapshot.Rates.Take(5))
        {
            builder.Append('|');
            builder.Append(rate.BaseCurrency);
            builder.Append('/');
            builder.Append(rate.QuoteCurrency);
            builder.Append('=');
            builder.Append(rate.Rate.ToString("0.0000", CultureInfo.InvariantCulture));
        }

        // Risk data is included only when a risk window or risk paint is shown, so risk updates do
        // not change the key for renders that do not show them.
        if ((showRiskWindow || showRiskPaint) && riskData is not null)
        {
            builder.Append('|');
            builder.Append(riskData.UpdatedAtDisplay);
            foreach (MofaRiskCountry country in riskData.Countries)
            {
                builder.Append('|');
                builder.Append(country.MaxRiskLevel);
                builder.Append(':');
                builder.Append(country.EnglishName);
                builder.Append(':');
                builder.Append(country.JapaneseName);
            }
        }

        if (showRiskPaint)
        {
            builder.Append('|');
            // The GeoJSON fingerprint matters only for risk painting, so it is added only when
            // painting is on.
            builder.Append(MofaRiskPaintCache.GetGeoJsonFingerprint());
        }

        return BuildHashKey(builder.ToString());
    }

    /// <summary>
    /// Drops seconds and fractions and marks the result as UTC; for example 12:34:56.789 becomes
    /// 12:34:00.
    /// </summary>
    private static DateTime RoundRenderTimestamp(DateTime utcNow)
    {
        return new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, utcNow.Hour, utcNow.Minute, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Floors to a multiple of the reuse interval counted from tick zero, which is midnight, so any
    /// interval that divides a day aligns to clock boundaries; with a 10-minute interval 12:34
    /// becomes 12:30.
    /// </summary>
    private static DateTime ResolveBaseBackgroundTimestamp(DateTime roundedUtc)
    {
        long bucketTicks = BaseBackgroundReuseInterval.Ticks;
        return new DateTime(roundedUtc.Ticks - (roundedUtc.Ticks % bucketTicks), DateTimeKind.Utc);
    }

    /// <summary>
    /// Counts whole minutes since tick zero and takes the remainder by 4, so consecutive minutes
    /// cycle through slots 0, 1, 2 and 3.
    /// </summary>
    private static int ComputeGeneratedWallpaperSlot(DateTime roundedUtc)
    {
        return (int)Math.Abs((roundedUtc.Ticks / TimeSpan.FromMinutes(1).Ticks) % 4);
    }

    /// <summary>
    /// Turns a suffix into a file-name-safe tag with a leading dash; for example "main monitor"
    /// becomes "-main-monitor". Non-ASCII letters are also replaced by dashes.
    /// </summary>
    private static string ResolveGeneratedWallpaperNameSuffix(string outputNameSuffix)
    {
        if (string.IsNullOrWhiteSpace(outputNameSuffix))
        {
            return string.Empty;
        }

        StringBuilder builder = new(outputNameSuffix.Length);
        foreach (char ch in outputNameSuffix)
        {
            builder.Append(char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '-');
        }

        // Any suffix that reaches this point has at least one character, so it is always prefixed
        // with a dash.
        return builder.Length > 0 ? $"-{builder}" : string.Empty;
    }

    /// <summary>
    /// The output path must include a directory part for the null-forgiving call. FileMode.Create
    /// truncates an existing file, and FileShare.Read lets readers open it while it is being
    /// written.
    /// </summary>
    private static void SaveBitmap(Bitmap bitmap, string outputPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        using FileStream stream = new(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read);
        bitmap.Save(stream, ImageFormat.Bmp);
    }

    /// <summary>
    /// GenericTypographic drops GDI+ padding, and the int.MaxValue width prevents wrapping, so
    /// widths match text drawn by DrawShadowedText with the same format.
    /// </summary>
    private static float MeasureTextWidth(Graphics graphics, string text, Font font)
    {
        return graphics.MeasureString(text, font, int.MaxValue, StringFormat.GenericTypographic).Width;
    }

    private static int MeasureTextHeight(Graphics graphics, string text, Font font)
    {
        return (int)Math.Ceiling(graphics.MeasureString(text, font, int.MaxValue, StringFormat.GenericTypographic).Height);
    }

    /// <summary>
    /// Returns the width of the widest line, or 0 for blank text.
    /// </summary>
    private static float MeasureTextBlockWidth(Graphics graphics, string text, Font font)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0f;
        }

        return SplitTextBlockLines(text).Max(line => MeasureTextWidth(graphics, line, font));
    }

    /// <summary>
    /// Every line gets the height measured for the sample "00:00", with a 2-pixel gap between lines
    /// to match the drawing loop; three lines of 20 pixels give 60 + 4 = 64.
    /// </summary>
    private static int MeasureTextBlockHeight(Graphics graphics, string text, Font font)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        string[] lines = SplitTextBlockLines(text);
        int lineHeight = MeasureTextHeight(graphics, "00:00", font);
        float lineGap = lines.Length > 1 ? 2f : 0f;
        return (int)Math.Ceiling((lines.Length * lineHeight) + ((lines.Length - 1) * lineGap));
    }

    /// <summary>
    /// Only CRLF is normalised; a trailing newline produces an empty last line that still counts
    /// toward block height.
    /// </summary>
    private static string[] SplitTextBlockLines(string text)
    {
        return text.Replace("\r\n", "\n").Split('\n');
    }

    /// <summary>
    /// Uses the default StringFormat, which includes GDI+ padding, so it can return a taller value
    /// than MeasureTextHeight for the same text.
    /// </summary>
    private static int MeasureRiskTextHeight(Graphics graphics, string text, Font font)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        return (int)Math.Ceiling(graphics.MeasureString(text, font).Height);
    }

    /// <summary>
    /// The shadow is drawn first, 2 pixels lower, so the main text ends up on top of it.
    /// </summary>
    private static void DrawShadowedText(Graphics graphics, string text, Font font, Brush textBrush, Brush shadowBrush, float x, float y)
    {
        graphics.DrawString(text, font, shadowBrush, x, y + 2f, StringFormat.GenericTypographic);
        graphics.DrawString(text, font, textBrush, x, y, StringFormat.GenericTypographic);
    }

    /// <summary>
    /// Each line's right edge lands at x + width; lines advance by the sample line height plus 2,
    /// the same spacing MeasureTextBlockHeight assumes.
    /// </summary>
    private static void DrawShadowedTextRightAlignedBlock(Graphics graphics, string text, Font font, Brush textBrush, Brush shadowBrush, float x, float y, float width)
    {
        string[] lines = SplitTextBlockLines(text);
        int lineHeight = MeasureTextHeight(graphics, "00:00", font);
        float currentY = y;
        foreach (string line in lines)
        {
            float lineWidth = MeasureTextWidth(graphics, line, font);
            DrawShadowedText(graphics, line, font, textBrush, shadowBrush, x + width - lineWidth, currentY);
            currentY += lineHeight + 2f;
        }
    }

    private static void DrawShadowedTextCenteredInRect(Graphics graphics, string text, Font font, Brush textBrush, Brush shadowBrush, RectangleF layoutRect, bool allowWrap, float verticalAlignmentRatio = 0.5f)
    {
        // Text wider than the rectangle gets a negative offset and overhangs both sides equally.
        float x = layoutRect.Left + ((layoutRect.Width - MeasureTextWidth(graphics, text, font)) / 2f);
        int lineHeight = MeasureTextHeight(graphics, text, font);
        float extraHeight = Math.Max(0f, layoutRect.Height - lineHeight);
        // The ratio is clamped to 0 through 1, where 0 pins the text to the top and 1 to the
        // bottom; with a 40-pixel rect, a 20-pixel line and a ratio of 0.25, y is top + 5.
        float alignment = Math.Max(0f, Math.Min(1f, verticalAlignmentRatio));
        float y = layoutRect.Top + (extraHeight * alignment);
        DrawShadowedText(graphics, text, font, textBrush, shadowBrush, x, y);
    }

    private static void DrawShadowedMultilineTextCenteredInRect(Graphics graphics, string text, Font font, Brush textBrush, Brush shadowBrush, RectangleF layoutRect)
    {
        using StringFormat format = (StringFormat)StringFormat.GenericDefault.Clone();
        format.Alignment = StringAlignment.Center;
        format.LineAlignment = StringAlignment.Near;
        // Measures the wrapped height at the rectangle's width, so centring uses the real number
        // of wrapped lines.
        SizeF textSize = graphics.MeasureString(text, font, new SizeF(layoutRect.Width, float.MaxValue), format);
        // Text taller than the rectangle starts at its top and runs past the bottom instead of
        // moving upward.
        float y = layoutRect.Y + Math.Max(0f, (layoutRect.Height - textSize.Height) / 2f);
        RectangleF centeredRect = new RectangleF(layoutRect.X, y, layoutRect.Width, textSize.Height);
        RectangleF shadowRect = new RectangleF(centeredRect.X, centeredRect.Y + 2f, centeredRect.Width, centeredRect.Height);
        graphics.DrawString(text, font, shadowBrush, shadowRect, format);
        graphics.DrawString(text, font, textBrush, centeredRect, format);
    }

    /// <summary>
    /// Vertically centred like DrawShadowedTextCenteredInRect with ratio 0.5; text taller than the
    /// rectangle starts at its top.
    /// </summary>
    private static void DrawShadowedTextCentered(Graphics graphics, string text, Font font, Brush textBrush, Brush shadowBrush, RectangleF layoutRect)
    {
        float x = layoutRect.Left + ((layoutRect.Width - MeasureTextWidth(graphics, text, font)) / 2f);
        int lineHeight = MeasureTextHeight(graphics, text, font);
        float y = layoutRect.Top + Math.Max(0f, (layoutRect.Height - lineHeight) / 2f);
        DrawShadowedText(graphics, text, font, textBrush, shadowBrush, x, y);
    }

    private static void DrawRiskCountryItem(Graphics graphics, string countryName, Font font, Brush textBrush, Brush shadowBrush, Brush markerBrush, int x, int y, int markerSize, float textOffsetX)
    {
        int textHeight = MeasureRiskTextHeight(graphics, countryName, font);
        // The marker is centred on the padded text height; for text 18 pixels tall and a 10-pixel
        // marker, markerY is y + 4, and a marker taller than the text stays at y.
        int markerY = y + (int)Math.Max(0, Math.Round((textHeight - markerSize) / 2f));
        graphics.FillRectangle(markerBrush, x, markerY, markerSize, markerSize);
        DrawShadowedText(graphics, countryName, font, textBrush, shadowBrush, x + textOffsetX, y);
    }

    /// <summary>
    /// Produces entries such as "Tokyo=09:30, London=01:30". A language of "ja", in any letter
    /// case, selects Japanese names, and an empty list gives an empty string.
    /// </summary>
    private static string BuildReferenceTimesText(DateTime utcNow, string language, IReadOnlyList<ClockCityDefinition> referenceCities)
    {
        return string.Join(", ", referenceCities.Select(city =>
        {
            DateTimeOffset localTime = ClockTimeResolver.GetLocalTime(utcNow, city);
            string cityName = string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase) ? city.JapaneseName : city.EnglishName;
            return $"{cityName}={localTime:HH:mm}";
        }));
    }

    private static string GetJapaneseWeekday(DayOfWeek dayOfWeek)
    {
        // The fallback arm returns Saturday's character for Saturday and for any value outside the
        // named days.
        return dayOfWeek switch
        {
            DayOfWeek.Sunday => "日",
            DayOfWeek.Monday => "月",
            DayOfWeek.Tuesday => "火",
            DayOfWeek.Wednesday => "水",
            DayOfWeek.Thursday => "木",
            DayOfWeek.Friday => "金",
            _ => "土"
        };
    }

    /// <summary>
    /// Keeps the 24 most recently written matching files, with ties broken by name in descending
    /// order, plus the current output, and deletes the rest. Any failure is swallowed, so stale
    /// files wait for a later run.
    /// </summary>
    private static void PruneGeneratedWallpapers(string outputDirectoryPath, string currentOutputPath)
    {
        if (!Directory.Exists(outputDirectoryPath))
        {
            return;
        }

        try
        {
            HashSet<string> keepPaths = Directory
                .EnumerateFiles(outputDirectoryPath, "moving-daynight-*.*", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ThenByDescending(file => file.Name, StringComparer.OrdinalIgnoreCase)
                .Take(24)
                .Select(file => file.FullName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The current output is kept even when its write time would rank it outside the newest
            // 24.
            keepPaths.Add(currentOutputPath);

            foreach (string path in Directory.EnumerateFiles(outputDirectoryPath, "moving-daynight-*.*", SearchOption.TopDirectoryOnly))
            {
                if (keepPaths.Contains(path))
                {
                    continue;
                }

                try
                {
                    File.Delete(path);
                }
                catch
                {
                    // Ignore prune failures for in-use wallpaper files.
                }
            }
        }
        catch
        {
            // Ignore cleanup failures so stale wallpapers can be deleted on a later pass.
        }
    }

    /// <summary>
    /// Keeps the six newest cached base backgrounds plus the latest one and deletes the other
    /// matching files; errors are ignored in the same way as for wallpaper pruning.
    /// </summary>
    private static void PruneBaseBackgroundCache(string cacheDirectoryPath, string latestPath)
    {
        if (!Directory.Exists(cacheDirectoryPath))
        {
            return;
        }

        try
        {
            HashSet<string> keepPaths = Directory
                .EnumerateFiles(cacheDirectoryPath, "base-background-*.bmp", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ThenByDescending(file => file.Name, StringComparer.OrdinalIgnoreCase)
                .Take(6)
                .Select(file => file.FullName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The latest path is made absolute so it can match the full names held in keepPaths.
            keepPaths.Add(Path.GetFullPath(latestPath));

            foreach (string path in Directory.EnumerateFiles(cacheDirectoryPath, "base-background-*.bmp", SearchOption.TopDirectoryOnly))
            {
                if (keepPaths.Contains(path))
                {
                    continue;
                }

                try
                {
                    File.Delete(path);
                }
                catch
                {
                    // Ignore prune failures for cache files still in use.
                }
            }
        }
        catch
        {
            // Cleanup is best-effort.
        }
    }
}
