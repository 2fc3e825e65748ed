/*
 * Repairs thin vertical streaks and a set of fixed spots near the top of a rendered wallpaper
 * bitmap, then draws the clock bar and the clock summary overlays onto it. Each pixel pass locks
 * the bitmap as 32-bit premultiplied ARGB, copies it into a pooled byte array, edits that array in
 * place and copies it back before unlocking. The repair helpers share one layout of four bytes per
 * pixel (blue, green, red, alpha) at offset y * stride + x * 4. They change a pixel only when its
 * sample pixels pass the blue-dominant sea test. The overlay path opens one Graphics on the
 * canvas, draws the bar and then the summary, and keys cached summary backgrounds by every layout
 * input while recording when each key was last used.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using WorldWatch.Data;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost;

internal static partial class DayNightWallpaperComposer
{
    /// <summary>
    /// Finds columns in the top band whose pixels stand out from two matching neighbours, then
    /// replaces the flagged pixels with the average of those neighbours. Detection scans the
    /// unmodified buffer before any repair is made. Repairs then run column by column, left to
    /// right, so a repaired column becomes the left neighbour that the next flagged column reads.
    /// </summary>
    private static void RemoveTopRegionVerticalArtifacts(Bitmap canvas)
    {
        // The band is a quarter of the height, capped at 360 rows. A height of 1080 gives 270
        // rows, and a height of 2160 gives 360 rather than 540.
        var analysisHeight = Math.Min(canvas.Height / 4, 360);

        // There is nothing to scan when the image is narrower than 4 pixels or shorter than 96
        // rows, since 96 / 4 = 24.
        if (canvas.Width < 4 || analysisHeight < 24)
        {
            return;
        }

        var rect = new Rectangle(0, 0, canvas.Width, canvas.Height);
        // Asking for Format32bppPArgb makes each pixel 4 bytes in the order blue, green, red,
        // alpha, whatever the bitmap's own format is.
        var bitmapData = canvas.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);

        try
        {
            // The stride can include row padding, so the byte count is stride times height rather
            // than width times 4 times height.
            var byteCount = bitmapData.Stride * canvas.Height;
            // The rented array may be longer than byteCount. Only the first byteCount bytes are
            // copied in and out.
            var pixels = ArrayPool<byte>.Shared.Rent(byteCount);

            try
            {
                Marshal.Copy(bitmapData.Scan0, pixels, 0, byteCount);
                var artifactColumns = new List<int>();

                // Columns start at 1 and stop one short of the right edge, so every column has a
                // left and a right neighbour.
                for (var x = 1; x < canvas.Width - 1; x++)
                {
                    var artifactLikeRows = 0;

                    for (var y = 0; y < analysisHeight; y++)
                    {
                        var offset = y * bitmapData.Stride + x * 4;
                        var leftOffset = offset - 4;
                        var rightOffset = offset + 4;
                        // Brightness is the plain mean of blue, green and red. Alpha is ignored
                        // and never written.
                        var leftBrightness = (pixels[leftOffset] + pixels[leftOffset + 1] + pixels[leftOffset + 2]) / 3f;
                        var rightBrightness = (pixels[rightOffset] + pixels[rightOffset + 1] + pixels[rightOffset + 2]) / 3f;
                        var centerBrightness = (pixels[offset] + pixels[offset + 1] + pixels[offset + 2]) / 3f;
                        var neighborDelta = Math.Abs(leftBrightness - rightBrightness);
                        var localPeak = Math.Abs(centerBrightness - ((leftBrightness + rightBrightness) * 0.5f));

                        // A row counts when the neighbours agree within 6, the centre differs from
                        // their mean by at least 3.6, and the centre is not brighter than 170. For
                        // example, left 100, right 104 and centre 108 give a delta of 4 and a peak
                        // of 6, so the row counts.
                        if (neighborDelta <= 6f && localPeak >= 3.6f && centerBrightness <= 170f)
                        {
                            artifactLikeRows++;
                        }
                    }

                    // A column is flagged when at least 10 rows in the band match, wherever those
                    // rows lie.
                    if (artifactLikeRows >= 10)
                    {
                        artifactColumns.Add(x);
                    }
                }

                if (artifactColumns.Count == 0)
                {
                    return;
                }

                foreach (var artifactColumn in artifactColumns)
                {
                    for (var y = 0; y < analysisHeight; y++)
                    {
                        var offset = y * bitmapData.Stride + artifactColumn * 4;
                        var leftOffset = offset - 4;
                        var rightOffset = offset + 4;
                        var leftBrightness = (pixels[leftOffset] + pixels[leftOffset + 1] + pixels[leftOffset + 2]) / 3f;
                        var rightBrightness = (pixels[rightOffset] + pixels[rightOffset + 1] + pixels[rightOffset + 2]) / 3f;
                        var centerBrightness = (pixels[offset] + pixels[offset + 1] + pixels[offset + 2]) / 3f;
                        var neighborDelta = Math.Abs(leftBrightness - rightBrightness);
                        var localPeak = Math.Abs(centerBrightness - ((leftBrightness + rightBrightness) * 0.5f));

                        // Repair uses a looser peak threshold of 3.2 with no brightness cap, so
                        // weaker pixels in a flagged column are also smoothed. Rows where the
                        // neighbours disagree by more than 6 keep their value.
                        if (neighborDelta > 6f || localPeak < 3.2f)
                        {
                            continue;
                        }

                        // Each channel becomes the integer mean of the left and right pixels,
                        // rounded down by integer division.
                        pixels[offset] = (byte)((pixels[leftOffset] + pixels[rightOffset]) / 2);
                        pixels[offset + 1] = (byte)((pixels[leftOffset + 1] + pixels[rightOffset + 1]) / 2);
                        pixels[offset + 2] = (byte)((pixels[leftOffset + 2] + pixels[rightOffset + 2]) / 2);
                    }
                }

                Marshal.Copy(pixels, 0, bitmapData.Scan0, byteCount);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(pixels);
            }
        }
        finally
        {
            canvas.UnlockBits(bitmapData);
        }
    }

    /// <summary>
    /// Applies a fixed sequence of repairs at positions given as fractions of the canvas size, plus
    /// two columns at absolute pixel positions. Every step edits the same buffer, so each later
    /// step reads what the earlier ones wrote. The spot repairs run after the column overwrites
    /// near the same x.
    /// </summary>
    private static void RemoveKnownNorthArtifact(Bitmap canvas)
    {
        var rect = new Rectangle(0, 0, canvas.Width, canvas.Height);
        var bitmapData = canvas.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);

        try
        {
            var byteCount = bitmapData.Stride * canvas.Height;
            var pixels = ArrayPool<byte>.Shared.Rent(byteCount);

            try
            {
                Marshal.Copy(bitmapData.Scan0, pixels, 0, byteCount);
                // On a 3840 by 2160 canvas, this step targets column round(913.92) = 914 and rows
                // 30 to 186, from round(30.24) and round(185.76).
                BlendKnownNorthSeaColumn(pixels, bitmapData.Stride, canvas.Width, canvas.Height, 0.2380f, 0.0140f, 0.0860f, halfWidth: 1, sampleOffset: 8);
                BlendKnownNorthSeaColumn(pixels, bitmapData.Stride, canvas.Width, canvas.Height, 0.2395f, 0.0140f, 0.0860f, halfWidth: 1, sampleOffset: 8);
                OverwriteKnownSeaColumnFromNeighbors(pixels, bitmapData.Stride, canvas.Width, canvas.Height, 0.5824f, 0.0500f, 0.1040f, halfWidth: 1, sampleOffset: 10);
                // These two steps use absolute coordinates that do not scale with the canvas. On a
                // canvas 1920 wide, x = 2238 is not below width - sampleOffset (1910), so both
                // calls return without changing anything.
                OverwriteKnownSeaPixelsAtFixedColumn(pixels, bitmapData.Stride, canvas.Width, canvas.Height, x: 2238, startY: 149, endY: 211, sampleOffset: 10);
                OverwriteKnownSeaPixelsAtFixedColumn(pixels, bitmapData.Stride, canvas.Width, canvas.Height, x: 2239, startY: 204, endY: 211, sampleOffset: 10);
                BlendKnownSeaSpot(pixels, bitmapData.Stride, canvas.Width, canvas.Height, 0.5818f, 0.0694f, halfWidth: 2, halfHeight: 3, sampleOffset: 10, strengthScale: 1.0f);
                BlendKnownSeaSpot(pixels, bitmapData.Stride, canvas.Width, canvas.Height, 0.5824f, 0.0832f, halfWidth: 1, halfHeight: 6, sampleOffset: 10, strengthScale: 0.92f);
                BlendKnownSeaSpot(pixels, bitmapData.Stride, canvas.Width, canvas.Height, 0.5831f, 0.0963f, halfWidth: 2, halfHeight: 4, sampleOffset: 10, strengthScale: 1.0f);
                Marshal.Copy(pixels, 0, bitmapData.Scan0, byteCount);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(pixels);
            }
        }
        finally
        {
            canvas.UnlockBits(bitmapData);
        }
    }

    /// <summary>
    /// Blends a narrow vertical strip toward the mean of the pixels sampleOffset columns to its
    /// left and right. The strength fades in and out along y and falls off with distance from the
    /// centre column. A pixel changes only if it and both samples pass the sea-neighbourhood test.
    /// </summary>
    private static void BlendKnownNorthSeaColumn(
        byte[] pixels,
        int stride,
        int width,
        int height,
        float relativeCenterX,
        float startYRatio,
        float endYRatio,
        int halfWidth,
        int sampleOffset)
    {
        var centerX = (int)Math.Round(width * relativeCenterX);
        // The row range keeps 8 rows clear of the top and bottom edges. A range that collapses to
        // a single row or less is skipped.
        var startY = Math.Max(8, (int)Math.Round(height * startYRatio));
        var endY = Math.Min(height - 8, (int)Math.Round(height * endYRatio));

        if (endY <= startY)
        {
            return;
        }

        for (var y = startY; y <= endY; y++)
        {
            var fade = ComputeArtifactFade(y, startY, endY);

            for (var x = centerX - halfWidth; x <= centerX + halfWidth; x++)
            {
                var leftX = x - sampleOffset;
                var rightX = x + sampleOffset;

                // A column whose samples would fall outside the image is skipped rather than
                // clamped.
                if (leftX < 0 || rightX >= width)
                {
                    continue;
                }

                var targetOffset = (y * stride) + (x * 4);
                var leftOffset = (y * stride) + (leftX * 4);
                var rightOffset = (y * stride) + (rightX * 4);

                if (!IsLikelyOpenSeaNeighborhood(pixels, targetOffset, leftOffset, rightOffset))
                {
                    continue;
                }

                // The fill is the mean of the two samples with a small per-channel bias: blue
                // +1.2, green +0.2 and red -0.6. The result is rounded and clamped to a byte.
                var filledBlue = (byte)Math.Clamp(Math.Round(((pixels[leftOffset] + pixels[rightOffset]) * 0.5) + 1.2), 0, 255);
                var filledGreen = (byte)Math.Clamp(Math.Round(((pixels[leftOffset + 1] + pixels[rightOffset + 1]) * 0.5) + 0.2), 0, 255);
                var filledRed = (byte)Math.Clamp(Math.Round(((pixels[leftOffset + 2] + pixels[rightOffset + 2]) * 0.5) - 0.6), 0, 255);
                // With halfWidth 1, the centre column gets weight 1 and the two side columns get 1
                // - 1/2 = 0.5.
                var distanceWeight = 1f - (float)Math.Abs(x - centerX) / (halfWidth + 1);
                var blend = Math.Clamp(fade * distanceWeight, 0f, 1f);

                pixels[targetOffset] = LerpByte(pixels[targetOffset], filledBlue, blend);
                pixels[targetOffset + 1] = LerpByte(pixels[targetOffset + 1], filledGreen, blend);
                pixels[targetOffset + 2] = LerpByte(pixels[targetOffset + 2], filledRed, blend);
            }
        }
    }

    /// <summary>
    /// Fills a strip mostly from one fixed row above it. The fill is 92% the upper pixel and 8% the
    /// mean of the pixels 4 columns to either side, so the colour of row startY - upperSampleOffset
    /// is carried down the whole strip. All four pixels, including the target, must pass the
    /// sea-neighbourhood test.
    /// </summary>
    private static void BlendKnownCurtainSeaPatch(
        byte[] pixels,
        int stride,
        int width,
        int height,
        float relativeCenterX,
        float startYRatio,
        float endYRatio,
        int halfWidth,
        int upperSampleOffset)
    {
        var centerX = (int)Math.Round(width * relativeCenterX);
        var startY = Math.Max(8, (int)Math.Round(height * startYRatio));
        var endY = Math.Min(height - 8, (int)Math.Round(height * endYRatio));

        if (endY <= startY)
        {
            return;
        }

        var upperY = Math.Max(0, startY - upperSampleOffset);

        for (var y = startY; y <= endY; y++)
        {
            var fade = ComputeArtifactFade(y, startY, endY);

            for (var x = centerX - halfWidth; x <= centerX + halfWidth; x++)
            {
                // The horizontal samples are clamped to the image edge rather than skipped, so
                // near an edge a sample can be the edge pixel itself.
                var leftX = Math.Max(0, x - 4);
                var rightX = Math.Min(width - 1, x + 4);
                var targetOffset = (y * stride) + (x * 4);
                var leftOffset = (y * stride) + (leftX * 4);
                var rightOffset = (y * stride) + (rightX * 4);
                var upperOffset = (upperY * stride) + (x * 4);

                if (!IsLikelyOpenSeaNeighborhood(pixels, targetOffset, leftOffset, rightOffset, upperOffset))
                {
                    continue;
                }

                var filledBlue = (byte)Math.Clamp(Math.Round((pixels[upperOffset] * 0.92) + (((pixels[leftOffset] + pixels[rightOffset]) * 0.5) * 0.08)), 0, 255);
                var filledGreen = (byte)Math.Clamp(Math.Round((pixels[upperOffset + 1] * 0.92) + (((pixels[leftOffset + 1] + pixels[rightOffset + 1]) * 0.5) * 0.08)), 0, 255);
                var filledRed = (byte)Math.Clamp(Math.Round((pixels[upperOffset + 2] * 0.92) + (((pixels[leftOffset + 2] + pixels[rightOffset + 2]) * 0.5) * 0.08)), 0, 255);
                var distanceWeight = 1f - (float)Math.Abs(x - centerX) / (halfWidth + 1);
                // The extra 1.08 factor lets the blend reach 1 slightly before the fade does, and
                // the clamp keeps it at or below 1.
                var blend = Math.Clamp(fade * distanceWeight * 1.08f, 0f, 1f);

                pixels[targetOffset] = LerpByte(pixels[targetOffset], filledBlue, blend);
                pixels[targetOffset + 1] = LerpByte(pixels[targetOffset + 1], filledGreen, blend);
                pixels[targetOffset + 2] = LerpByte(pixels[targetOffset + 2], filledRed, blend);
            }
        }
    }

    /// <summary>
    /// Replaces a narrow strip with the mean of the pixels sampleOffset columns away. Only the two
    /// samples are checked, not the target, so darker or off-colour target pixels are still
    /// overwritten.
    /// </summary>
    private static void OverwriteKnownSeaColumnFromNeighbors(
        byte[] pixels,
        int stride,
        int width,
        int height,
        float relativeCenterX,
        float startYRatio,
        float endYRatio,
        int halfWidth,
        int sampleOffset)
    {
        var centerX = (int)Math.Round(width * relativeCenterX);
        // The margins here are 2 rows at the top and 3 at the bottom, narrower than the 8 used by
        // the blend routines.
        var startY = Math.Max(2, (int)Math.Round(height * startYRatio));
        var endY = Math.Min(height - 3, (int)Math.Round(height * endYRatio));

        if (endY <= startY)
        {
            return;
        }

        for (var y = startY; y <= endY; y++)
        {
            var fade = ComputeArtifactFade(y, startY, endY);

            for (var x = centerX - halfWidth; x <= centerX + halfWidth; x++)
            {
                var leftX = x - sampleOffset;
                var rightX = x + sampleOffset;

                if (leftX < 0 || rightX >= width)
                {
                    continue;
                }

                var leftOffset = (y * stride) + (leftX * 4);
                var rightOffset = (y * stride) + (rightX * 4);

                if (!IsLikelyOpenSeaNeighborhood(pixels, leftOffset, rightOffset))
                {
                    continue;
                }

                var targetOffset = (y * stride) + (x * 4);
                var filledBlue = (byte)Math.Clamp(Math.Round((pixels[leftOffset] + pixels[rightOffset]) * 0.5), 0, 255);
                var filledGreen = (byte)Math.Clamp(Math.Round((pixels[leftOffset + 1] + pixels[rightOffset + 1]) * 0.5), 0, 255);
                var filledRed = (byte)Math.Clamp(Math.Round((pixels[leftOffset + 2] + pixels[rightOffset + 2]) * 0.5), 0, 255);
                var distanceWeight = 1f - (float)Math.Abs(x - centerX) / (halfWidth + 1);
                // The blend never drops below 0.88 times the distance weight, even where the fade
                // is 0. With halfWidth 1, the centre column goes from 0.88 at the ends to 1.0 in
                // the middle, and the side columns go from 0.44 to 0.5.
                var blend = Math.Clamp((0.88f + (fade * 0.12f)) * distanceWeight, 0f, 1f);

                pixels[targetOffset] = LerpByte(pixels[targetOffset], filledBlue, blend);
                pixels[targetOffset + 1] = LerpByte(pixels[targetOffset + 1], filledGreen, blend);
                pixels[targetOffset + 2] = LerpByte(pixels[targetOffset + 2], filledRed, blend);
            }
        }
    }

    /// <summary>
    /// Hard-replaces one column, over an absolute row range, with the rounded mean of the pixels
    /// sampleOffset columns to each side, with no blending. It returns early when either sample
    /// column would leave the image.
    /// </summary>
    private static void OverwriteKnownSeaPixelsAtFixedColumn(
        byte[] pixels,
        int stride,
        int width,
        int height,
        int x,
        int startY,
        int endY,
        int sampleOffset)
    {
        if (x < sampleOffset || x >= width - sampleOffset)
        {
            return;
        }

        // Rows are clamped to the range 1 to height - 2. An inverted range after clamping does
        // nothing.
        startY = Math.Max(1, startY);
        endY = Math.Min(height - 2, endY);

        if (endY < startY)
        {
            return;
        }

        for (var y = startY; y <= endY; y++)
        {
            var leftOffset = (y * stride) + ((x - sampleOffset) * 4);
            var rightOffset = (y * stride) + ((x + sampleOffset) * 4);

            if (!IsLikelyOpenSeaNeighborhood(pixels, leftOffset, rightOffset))
            {
                continue;
            }

            var targetOffset = (y * stride) + (x * 4);
            pixels[targetOffset] = (byte)Math.Clamp(Math.Round((pixels[leftOffset] + pixels[rightOffset]) * 0.5), 0, 255);
            pixels[targetOffset + 1] = (byte)Math.Clamp(Math.Round((pixels[leftOffset + 1] + pixels[rightOffset + 1]) * 0.5), 0, 255);
            pixels[targetOffset + 2] = (byte)Math.Clamp(Math.Round((pixels[leftOffset + 2] + pixels[rightOffset + 2]) * 0.5), 0, 255);
        }
    }

    /// <summary>
    /// Blends a small rectangle toward its horizontal neighbours, using a tent weight along both
    /// axes scaled by strengthScale. With halfHeight 3, rows at distance 0, 1, 2 and 3 from the
    /// centre get weights 1, 0.75, 0.5 and 0.25.
    /// </summary>
    private static void BlendKnownSeaSpot(
        byte[] pixels,
        int stride,
        int width,
        int height,
        float relativeCenterX,
        float relativeCenterY,
        int halfWidth,
        int halfHeight,
        int sampleOffset,
        float strengthScale)
    {
        // On a 3840 by 2160 canvas, the first call places the spot at x = round(2234.1) = 2234 and
        // y = round(149.9) = 150.
        var centerX = (int)Math.Round(width * relativeCenterX);
        var centerY = (int)Math.Round(height * relativeCenterY);
        // There is no early return. Ranges that end up empty simply skip the loops.
        var startY = Math.Max(1, centerY - halfHeight);
        var endY = Math.Min(height - 2, centerY + halfHeight);

        for (var y = startY; y <= endY; y++)
        {
            var verticalWeight = 1f - (float)Math.Abs(y - centerY) / (halfHeight + 1);

            // Target columns stay at least one pixel inside each edge, while the samples are
            // clamped to the edges.
            for (var x = Math.Max(1, centerX - halfWidth); x <= Math.Min(width - 2, centerX + halfWidth); x++)
            {
                var leftX = Math.Max(0, x - sampleOffset);
                var rightX = Math.Min(width - 1, x + sampleOffset);
                var targetOffset = (y * stride) + (x * 4);
                var leftOffset = (y * stride) + (leftX * 4);
                var rightOffset = (y * stride) + (rightX * 4);

                if (!IsLikelyOpenSeaNeighborhood(pixels, leftOffset, rightOffset))
                {
                    continue;
                }

                var filledBlue = (byte)Math.Clamp(Math.Round((pixels[leftOffset] + pixels[rightOffset]) * 0.5), 0, 255);
                var filledGreen = (byte)Math.Clamp(Math.Round((pixels[leftOffset + 1] + pixels[rightOffset + 1]) * 0.5), 0, 255);
                var filledRed = (byte)Math.Clamp(Math.Round((pixels[leftOffset + 2] + pixels[rightOffset + 2]) * 0.5), 0, 255);
                var horizontalWeight = 1f - (float)Math.Abs(x - centerX) / (halfWidth + 1);
                var blend = Math.Clamp(verticalWeight * horizontalWeight * strengthScale, 0f, 1f);

                pixels[targetOffset] = LerpByte(pixels[targetOffset], filledBlue, blend);
                pixels[targetOffset + 1] = LerpByte(pixels[targetOffset + 1], filledGreen, blend);
                pixels[targetOffset + 2] = LerpByte(pixels[targetOffset + 2], filledRed, blend);
            }
        }
    }

    /// <summary>
    /// Returns true only when every given pixel passes IsLikelySeaPixel and their brightnesses lie
    /// within 44 of each other. It stops at the first pixel that fails. An empty list returns
    /// false.
    /// </summary>
    private static bool IsLikelyOpenSeaNeighborhood(byte[] pixels, params int[] offsets)
    {
        if (offsets.Length == 0)
        {
            return false;
        }

        var minBrightness = float.MaxValue;
        var maxBrightness = float.MinValue;

        foreach (var offset in offsets)
        {
            if (!IsLikelySeaPixel(pixels, offset, out var brightness))
            {
                return false;
            }

            minBrightness = Math.Min(minBrightness, brightness);
            maxBrightness = Math.Max(maxBrightness, brightness);
        }

        return (maxBrightness - minBrightness) <= 44f;
    }

    /// <summary>
    /// Classifies one BGRA pixel and always outputs its mean brightness, even when the result is
    /// false. Bright, nearly gray pixels fail first. Otherwise blue must be at least green and at
    /// least 10 above red.
    /// </summary>
    private static bool IsLikelySeaPixel(byte[] pixels, int offset, out float brightness)
    {
        var blue = pixels[offset];
        var green = pixels[offset + 1];
        var red = pixels[offset + 2];
        brightness = (blue + green + red) / 3f;

        var max = Math.Max(blue, Math.Max(green, red));
        var min = Math.Min(blue, Math.Min(green, red));

        // For example, B=230, G=225, R=220 gives brightness 225 and a channel spread of 10, so the
        // pixel is rejected.
        if (brightness >= 205f && (max - min) <= 28)
        {
            return false;
        }

        // For example, B=120, G=90, R=60 passes. B=100, G=80, R=95 fails because blue is only 5
        // above red. The byte addition is done in int, so red + 10 cannot wrap.
        return blue >= green && blue >= red + 10;
    }

    /// <summary>
    /// Ramps smoothly from 0 to 1 over the first 40 rows and back to 0 over the last
    /// 40 rows, taking the lower of the two ramps. If the span is shorter than twice
    /// that length, the peak stays below 1.
    /// </summary>
    private static float ComputeArtifactFade(int y, int startY, int endY)
    {
        // Both ramps are measured from the ends of the range. For rows 30 to 186, the fade is
        // fully 1 from row 70 through row 146.
        var riseBlend = SmoothStep(startY, startY + 40, y);
        var fallBlend = 1f - SmoothStep(endY - 40, endY, y);
        return Math.Clamp(Math.Min(riseBlend, fallBlend), 0f, 1f);
    }

    /// <summary>
    /// Interpolates and rounds back to a byte. For left 100, right 200 and blend 0.25, the result
    /// is 125. Math.Round with no mode rounds midpoints to even, so 12.5 becomes 12.
    /// </summary>
    private static byte LerpByte(byte left, byte right, float blend)
    {
        return (byte)Math.Clamp(Math.Round(left + ((right - left) * Math.Clamp(blend, 0f, 1f))), 0, 255);
    }

    /// <summary>
    /// Draws onto the canvas with anti-aliased, high-quality settings. The clock bar is drawn
    /// before the summary, so the summary paints over any overlap. It returns the summary
    /// rectangle, which is unchanged unless the summary is drawn.
    /// </summary>
    private static Rectangle DrawClockOverlays(
        Bitmap canvas,
        string language,
        DateTime utcNow,
        IReadOnlyList<ClockCityDefinition> cities,
        bool showClockSummaryWindow,
        bool showClockCityWindows,
        string clockCityWindowSizeMode,
        float overlayUiScale,
        bool fullHdCompactLayout,
        Rectangle summaryRect,
        Rectangle clockBarRect)
    {
        using var graphics = Graphics.FromImage(canvas);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        var resolvedSummaryRect = summaryRect;
        // The summary gets its own scale derived from the canvas size, while the clock bar uses
        // overlayUiScale directly.
        var summaryUiScale = OverlayWindowLayoutResolver.ResolveClockSummaryOverlayUiScale(canvas.Size, overlayUiScale);

        if (showClockCityWindows && cities.Count > 0)
        {
            // The rectangle that the bar routine returns is not needed here.
            DrawClockBarBubble(
                graphics,
                canvas.Size,
                cities,
                language,
                utcNow,
                clockCityWindowSizeMode,
                overlayUiScale,
                clockBarRect);
        }

        if (showClockSummaryWindow && cities.Count > 0)
        {
            // DrawSummaryBubble returns Rectangle.Empty when it is given an empty rectangle, and
            // that empty value is passed back to the caller.
            resolvedSummaryRect = DrawSummaryBubble(
                graphics,
                cities,
                language,
                utcNow,
                clockCityWindowSizeMode,
                summaryUiScale,
                fullHdCompactLayout,
                resolvedSummaryRect);
        }

        return resolvedSummaryRect;
    }

    /// <summary>
    /// Builds one bar entry per city, sorted by map order, with its x from the wallpaper
    /// projection. It inserts a date marker wherever the local date changes from the previous city,
    /// then hands everything to the drawing routine. An empty bubbleRect draws nothing and returns
    /// Rectangle.Empty.
    /// </summary>
    private static Rectangle DrawClockBarBubble(
        Graphics graphics,
        Size canvasSize,
        IReadOnlyList<ClockCityDefinition> cities,
        string language,
        DateTime utcNow,
        string windowSizeMode,
        float overlayUiScale,
        Rectangle bubbleRect)
    {
        if (bubbleRect.IsEmpty)
        {
            return Rectangle.Empty;
        }

        var resolvedWindowSizeMode = AppSettings.NormalizeWindowSizeMode(windowSizeMode);

        var orderedCities = cities
            .OrderBy(GetMapOrderKey)
            .ToList();
        // The summary entries are read by index alongside orderedCities, so the builder must
        // return one entry per city in the same order.
        var orderedSummaryEntries = BuildOrderedClockSummaryEntries(orderedCities, language, utcNow);

        // SpecifyKind relabels the value without converting it. The ticks are treated as UTC,
        // which lets the DateTimeOffset below accept a zero offset.
        var normalizedUtc = utcNow.Kind == DateTimeKind.Utc
            ? utcNow
            : DateTime.SpecifyKind(utcNow, DateTimeKind.Utc);
        // Each local time is UTC shifted by the city's offset. For example, 23:30 UTC with an
        // offset of 9 gives 08:30 on the next day.
        var localTimes = orderedCities
            .Select(city => new DateTimeOffset(normalizedUtc, TimeSpan.Zero).ToOffset(TimeSpan.FromHours(city.UtcOffsetHours)))
            .ToArray();
        var localDateKeys = orderedSummaryEntries
            .Select(entry => entry.LocalDateKey)
            .ToArray();
        var localDisplayDateKeys = localTimes
            .Select(localTime => localTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            .ToArray();
        // This is true when the summary entries all share one date key but the recomputed local
        // dates differ. In that case the per-city dates and times computed here replace the
        // summary's values. With no cities it is false.
        var normalizeDisplayedReferenceDate = localDateKeys
            .Distinct(StringComparer.Ordinal)
            .Count() <= 1
            && localDisplayDateKeys.Distinct(StringComparer.Ordinal).Count() > 1;

        var clockBarEntries = new List<ClockBarEntry>();
        var clockBarDateMarkers = new List<ClockBarDateMarker>();
        string? previousDateKey = null;
        var currentDayIndex = -1;

        for (var i = 0; i < orderedCities.Count; i++)
        {
            var city = orderedCities[i];
            var summaryEntry = orderedSummaryEntries[i];
            var dateKey = normalizeDisplayedReferenceDate
                ? localDisplayDateKeys[i]
                : summaryEntry.LocalDateKey;
            var localTime = normalizeDisplayedReferenceDate
                ? localTimes[i]
                : summaryEntry.LocalTime;
            var projected = ClockCityMapLayout.ProjectWallpaperGeoPoint(
                city.Longitude,
                city.Latitude,
                canvasSize.Width,
                canvasSize.Height);

            // A new marker starts whenever the date differs from the previous city's, not only
            // when it is first seen. Dates in the order A, B, A give three markers with day
            // indexes 0, 1 and 2.
            if (!string.Equals(previousDateKey, dateKey, StringComparison.Ordinal))
            {
                currentDayIndex += 1;
                clockBarDateMarkers.Add(BuildClockBarDateMarker(localTime, language, dateKey, currentDayIndex, false));
                previousDateKey = dateKey;
            }

            clockBarEntries.Add(new ClockBarEntry(
                summaryEntry.CityName,
                BuildClockBarDayTimeText(summaryEntry),
                projected.X,
                dateKey,
                currentDayIndex));
        }

        var metrics = ClockBarLayoutMetricsResolver.Resolve(resolvedWindowSizeMode, overlayUiScale);
        // Font sizes are held to a minimum of 8 pixels whatever the metrics resolve to.
        var cityFontSize = Math.Max(8f, metrics.CityTextSize);
        var timeFontSize = Math.Max(8f, metrics.TimeTextSize);

        // The fonts are disposed when the method returns. The drawing call below uses them before
        // that.
        using var cityFont = new Font("Segoe UI", cityFontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var timeFont = new Font("Segoe UI", timeFontSize, FontStyle.Bold, GraphicsUnit.Pixel);

        DrawClockBarBubbleCached(
            graphics,
            bubbleRect,
            language,
            resolvedWindowSizeMode,
            clockBarEntries,
            clockBarDateMarkers,
            metrics,
            cityFont,
            timeFont);

        return bubbleRect;
    }

    /// <summary>
    /// Measures the summary columns from the visible entries and the reference entry, then forwards
    /// all measurements and fonts to the drawing routine. An empty bubbleRect draws nothing.
    /// </summary>
    private static Rectangle DrawSummaryBubble(
        Graphics graphics,
        IReadOnlyList<ClockCityDefinition> cities,
        string language,
        DateTime utcNow,
        string windowSizeMode,
        float overlayUiScale,
        bool fullHdCompactLayout,
        Rectangle bubbleRect)
    {
        if (bubbleRect.IsEmpty)
        {
            return Rectangle.Empty;
        }

        var resolvedWindowSizeMode = AppSettings.NormalizeWindowSizeMode(windowSizeMode);

        var summaryEntries = BuildOrderedClockSummaryEntries(cities, language, utcNow);
        // The reference entry may be null, in which case the header's day and time texts are
        // empty.
        var referenceEntry = ApplySummaryReferenceVisibility(summaryEntries);
        var orderedEntries = BuildVisibleSummaryEntries(summaryEntries);
        var titleText = BuildSummaryHeaderTitleText(language, referenceEntry);
        var dayText = referenceEntry?.DayText ?? string.Empty;
        var timeText = referenceEntry?.TimeText ?? string.Empty;
        var titleTextSize = OverlayWindowLayoutResolver.GetClockSummaryOverlayWindowTextSize(
            resolvedWindowSizeMode,
            overlayUiScale);
        var bodyTextSize = OverlayWindowLayoutResolver.GetClockSummaryOverlayBodyTextSize(
            resolvedWindowSizeMode,
            overlayUiScale);

        using var titleFont = new Font("Segoe UI", titleTextSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var cityFont = new Font("Segoe UI", bodyTextSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var dayFont = new Font("Segoe UI", bodyTextSize, FontStyle.Regular, GraphicsUnit.Pixel);
        using var timeFont = new Font("Segoe UI", bodyTextSize, FontStyle.Bold, GraphicsUnit.Pixel);

        var rowGap = OverlayWindowLayoutResolver.GetClockSummaryOverlayRowGap(
            resolvedWindowSizeMode,
            overlayUiScale);
        // Max throws on an empty sequence, so at least one visible entry is required here.
        var cityColumnWidth = orderedEntries.Max(entry => MeasureTextWidth(graphics, entry.CityName, cityFont));
        // The day column fits the reference day text and the day text of entries that show it.
        // Hidden day texts are measured as an empty string.
        var dayColumnWidth = Math.Max(
            MeasureTextWidth(graphics, dayText, dayFont),
            orderedEntries.Max(entry => MeasureTextWidth(graphics, entry.ShowDayText ? entry.DayText : string.Empty, dayFont)));
        var timeColumnWidth = Math.Max(
            MeasureTextWidth(graphics, timeText, timeFont),
            orderedEntries.Max(entry => MeasureTextWidth(graphics, entry.TimeText, timeFont)));
        var columnGap = OverlayWindowLayoutResolver.GetClockSummaryOverlayColumnGap(
            resolvedWindowSizeMode,
            overlayUiScale);

        DrawSummaryBubbleCached(
            graphics,
            bubbleRect,
            language,
            resolvedWindowSizeMode,
            overlayUiScale,
            titleText,
            referenceEntry,
            orderedEntries,
            titleFont,
            dayFont,
            cityFont,
            timeFont,
            rowGap,
            cityColumnWidth,
            dayColumnWidth,
            timeColumnWidth,
            columnGap,
            fullHdCompactLayout);

        return bubbleRect;
    }

    /// <summary>
    /// Passes every argument straight to DrawSummaryBubbleContent. The language argument is not
    /// forwarded.
    /// </summary>
    private static void DrawSummaryBubbleCached(
        Graphics graphics,
        Rectangle bubbleRect,
        string language,
        string windowSizeMode,
        float overlayUiScale,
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
        int columnGap,
        bool fullHdCompactLayout)
    {
        DrawSummaryBubbleContent(
            graphics,
            bubbleRect,
            windowSizeMode,
            overlayUiScale,
            fullHdCompactLayout,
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
    }

    /// <summary>
    /// Returns a background bitmap for the summary, creating it only when the composite key built
    /// from every layout input is not yet in the cache. The static factory receives its inputs
    /// through the state tuple, so it cannot capture locals. The key's last-access time is then
    /// recorded and pruning runs.
    /// </summary>
    private static Bitmap GetOrCreateSummaryBubbleBackgroundBitmap(
        string language,
        string windowSizeMode,
        Size bubbleSize,
        string titleText,
        ClockSummaryEntry? referenceEntry,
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
        var cacheKey = BuildSummaryBubbleBackgroundCacheKey(
            language,
            windowSizeMode,
            bubbleSize,
            titleText,
            referenceEntry,
            entries,
            titleFontSize,
            dayFontSize,
            cityFontSize,
            timeFontSize,
            rowGap,
            cityColumnWidth,
            dayColumnWidth,
            timeColumnWidth,
            columnGap);

        // The returned bitmap belongs to the shared cache.
        var cachedBitmap = RenderedOverlayPanelBitmapCache.GetOrAdd(
            cacheKey,
            static (key, state) => CreateSummaryBubbleBackgroundBitmap(
                state.WindowSizeMode,
                state.TitleText,
                state.ReferenceEntry,
                state.Entries,
                state.BubbleSize,
                state.TitleFontSize,
                state.DayFontSize,
                state.CityFontSize,
                state.TimeFontSize,
                state.RowGap,
                state.CityColumnWidth,
                state.DayColumnWidth,
                state.TimeColumnWidth,
                state.ColumnGap),
            (
                TitleText: titleText,
                WindowSizeMode: windowSizeMode,
                ReferenceEntry: referenceEntry,
                Entries: entries,
                BubbleSize: bubbleSize,
                TitleFontSize: titleFontSize,
                DayFontSize: dayFontSize,
                CityFontSize: cityFontSize,
                TimeFontSize: timeFontSize,
                RowGap: rowGap,
                CityColumnWidth: cityColumnWidth,
                DayColumnWidth: dayColumnWidth,
                TimeColumnWidth: timeColumnWidth,
                ColumnGap: columnGap));

        // The access time is stamped after the lookup, so the key just used carries the newest
        // time when pruning runs.
        RenderedOverlayPanelBitmapAccessTicks[cacheKey] = DateTime.UtcNow.Ticks;
        PruneRenderedOverlayPanelBitmapCache(cacheKey);
        return cachedBitmap;
    }
}
