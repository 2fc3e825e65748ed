using System.Collections.Generic;
using System.Drawing;

namespace WorldWatch.Settings;

/// <summary>
/// One risk level's group of countries in the travel-risk panel.
/// </summary>
/// <param name="Label">
/// Group header, e.g. "Level 4".
/// </param>
/// <param name="Color">
/// Tint of the group's section, and colour of its header and country markers.
/// </param>
/// <param name="Note">
/// Advisory text drawn beside the header, e.g. "Evacuate".
/// </param>
/// <param name="Countries">
/// Country names in the display language, in data order.
/// </param>
public sealed record OverlayRiskGroup(
    string Label,
    Color Color,
    string Note,
    IReadOnlyList<string> Countries);
