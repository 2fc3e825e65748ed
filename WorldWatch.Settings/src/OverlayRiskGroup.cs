using System.Collections.Generic;
using System.Drawing;

namespace WorldWatch.Settings;

/// <summary>
/// Describes one group of countries to colour on the overlay map.
/// </summary>
/// <param name="Label">
/// Short display label shown in the map legend.
/// </param>
/// <param name="Color">
/// Fill colour for countries in this group.
/// </param>
/// <param name="Note">
/// Tooltip text shown when hovering over a country in this group.
/// </param>
/// <param name="Countries">
/// Country names and/or ISO alpha-2 codes in this group.
/// </param>
public sealed record OverlayRiskGroup(
    string Label,
    Color Color,
    string Note,
    IReadOnlyList<string> Countries);
