/*
 * Carries what one preview tile needs to draw a placement target: its bounds, label and styling,
 * state flags, and clock summary entries, which default to null.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using WorldWatch.Settings;

namespace WorldWatch.App;

public sealed record WindowLayoutPreviewItem(
    WindowPlacementTarget Target,
    global::Windows.Foundation.Rect Rect,
    string Label,
    Brush BackgroundBrush,
    Brush BorderBrush,
    Thickness BorderThickness,
    Brush TextBrush,
    bool IsEnabled,
    bool IsActive,
    IReadOnlyList<OverlayClockSummaryEntry>? ClockEntries = null);
