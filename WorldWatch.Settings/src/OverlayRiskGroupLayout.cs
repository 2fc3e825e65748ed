/*
 * Immutable record pairing an OverlayRiskGroup with its column and row counts, section sizes and a
 * list of column widths.
 */
using System.Collections.Generic;

namespace WorldWatch.Settings;

public sealed record OverlayRiskGroupLayout(
    OverlayRiskGroup Group,
    int ColumnCount,
    int RowCount,
    float TotalWidth,
    int SectionHeight,
    float HeaderHeight,
    float LabelWidth,
    float NoteHeight,
    IReadOnlyList<float> ColumnWidths
);
