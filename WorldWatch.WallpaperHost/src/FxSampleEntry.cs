/*
 * Pairs a base label and a quote label with a sample rate kept as text.
 */
namespace WorldWatch.WallpaperHost;

internal sealed record FxSampleEntry(
    string BaseLabel,
    string QuoteLabel,
    string SampleRate);
