/*
 * Checks OverlayWindowLayoutResolver and MofaRiskDataMapper on a 3840 by 2160 screen with a
 * taskbar at the bottom. Resolve fills every field of a layout request from fixed sample values,
 * so each test varies only the anchors, the visibility switches, the risk data and the clock bar's
 * height. The tests check that resolved rectangles stay inside the floating-window margins, don't
 * overlap, and are empty when hidden. Other tests follow the App's drag path from a preferred
 * rectangle through manual placement back to an anchor, and map a danger snapshot to risk panel
 * data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using WorldWatch.Data;
using WorldWatch.Settings;
using Xunit;

namespace WorldWatch.Tests;

public sealed class OverlayLayoutTests
{
    private static readonly Size Outer = new(3840, 2160);

    // A taskbar of 5% at the bottom, as the App derives the margins.
    private static readonly OverlaySafeMargins WorkMargins = OverlaySafeMargins.FromWorkAreaRatios(3840, 2160, 0, 0, 1, 0.95);
    /// <summary>
    /// Floating windows use margins derived from the work margins; the request takes both sets
    /// separately.
    /// </summary>
    private static readonly OverlaySafeMargins PlacementMargins = OverlayWindowLayoutResolver.ResolveFloatingSafeMargins(WorkMargins);

    /// <summary>
    /// CenterX and CenterY are fractions of the screen, from 0 to 1 in the theory data.
    /// </summary>
    private static WindowAnchorPosition Anchor(double x, double y) => new() { CenterX = x, CenterY = y };

    private static OverlayWindowLayoutResult Resolve(
        WindowAnchorPosition clock,
        WindowAnchorPosition risk,
        WindowAnchorPosition fx,
        bool showClock = true,
        bool showBar = true,
        bool showRisk = true,
        bool showFx = true,
        MofaRiskData? riskData = null,
        double clockBarY = 0.6)
    {
        // The clock bar's anchor is always at the horizontal centre, at the height the caller
        // gives.
        return OverlayWindowLayoutResolver.Resolve(new OverlayWindowLayoutRequest(
            Outer,
            "ja",
            new DateTime(2026, 12, 18, 3, 0, 0, DateTimeKind.Utc),
            ClockCityCatalog.ResolveEnabledCities(ClockCityCatalog.CreateDefaultSettings()),
            showClock,
            showBar,
            "large",
            showRisk,
            showFx,
            riskData ?? OverlayWindowLayoutResolver.CreateSampleRiskData(),
            clock,
            Anchor(0.5, clockBarY),
            risk,
            fx,
            false,
            PlacementMargins.Top,
            PlacementMargins.Bottom,
            PlacementMargins.Left,
            PlacementMargins.Right,
            WorkMargins.Top,
            WorkMargins.Bottom,
            WorkMargins.Left,
            WorkMargins.Right,
            2f));
    }

    /// <summary>
    /// The area inside the placement margins, which every floating window must fit in.
    /// </summary>
    private static Rectangle PlacementBounds => Rectangle.FromLTRB(
        PlacementMargins.Left,
        PlacementMargins.Top,
        Outer.Width - PlacementMargins.Right,
        Outer.Height - PlacementMargins.Bottom);

    /// <summary>
    /// The rows spread the windows apart, stack all three on one point, and push them into opposite
    /// corners, so the resolver has to separate them and keep them inside the margins.
    /// </summary>
    [Theory]
    [InlineData(0.85, 0.75, 0.85, 0.25, 0.65, 0.25)]
    [InlineData(0.5, 0.55, 0.5, 0.55, 0.5, 0.55)]
    [InlineData(0.0, 0.0, 1.0, 1.0, 0.0, 1.0)]
    public void Resolve_AllFourWindows_DoNotOverlapAndStayInsideMargins(double clockX, double clockY, double riskX, double riskY, double fxX, double fxY)
    {
        var layout = Resolve(Anchor(clockX, clockY), Anchor(riskX, riskY), Anchor(fxX, fxY));

        var floating = new[] { layout.ResolvedClockRect, layout.ResolvedRiskRect, layout.ResolvedFxRect };
        Assert.All(floating, rect => Assert.False(rect.IsEmpty));
        Assert.All(floating, rect => Assert.True(PlacementBounds.Contains(rect), $"{rect} outside {PlacementBounds}"));
        // The clock bar is held only to the work area, the screen minus the bottom work margin,
        // not to the placement margins.
        var workArea = new Rectangle(0, 0, Outer.Width, Outer.Height - WorkMargins.Bottom);
        Assert.True(workArea.Contains(layout.ResolvedClockBarRect));

        var all = floating.Append(layout.ResolvedClockBarRect).ToArray();
        // Checks every pair once, the bar included.
        for (var i = 0; i < all.Length; i++)
        {
            for (var j = i + 1; j < all.Length; j++)
            {
                Assert.False(all[i].IntersectsWith(all[j]), $"{all[i]} overlaps {all[j]}");
            }
        }

        // The clock entries are the cities in map order, west to east, with Tokyo as the reference.
        Assert.Equal(10, layout.ClockEntries.Count);
        Assert.Equal("ホノルル", layout.ClockEntries[0].CityName);
        Assert.Single(layout.ClockEntries, entry => entry.IsTokyoReference);
    }

    [Fact]
    public void Resolve_HiddenWindows_GetEmptyRectangles()
    {
        // showFx keeps its default of true, so only the fx window gets a rectangle.
        var layout = Resolve(Anchor(0.85, 0.75), Anchor(0.85, 0.25), Anchor(0.65, 0.25), showClock: false, showBar: false, showRisk: false);

        Assert.True(layout.ResolvedClockRect.IsEmpty);
        Assert.True(layout.PreferredClockRect.IsEmpty);
        Assert.True(layout.ResolvedClockBarRect.IsEmpty);
        Assert.True(layout.ResolvedRiskRect.IsEmpty);
        Assert.Null(layout.RiskLayout);
        Assert.False(layout.ResolvedFxRect.IsEmpty);
    }

    [Fact]
    public void Resolve_ClockBarAnchorIsAFractionOfTheWholeScreen()
    {
        // The App stores the bar's drop point against the outer size, taskbar included.
        var layout = Resolve(Anchor(0.85, 0.75), Anchor(0.85, 0.25), Anchor(0.65, 0.25), showClock: false, showRisk: false, showFx: false, clockBarY: 0.5);

        var bar = layout.ResolvedClockBarRect;
        // The bar's centre must land within one pixel of 1080, half the full height, taskbar
        // included.
        Assert.InRange(bar.Top + (bar.Height / 2d), (Outer.Height / 2d) - 1, (Outer.Height / 2d) + 1);
    }

    [Fact]
    public void AnchorToRectangleAndBack_GivesTheAnchor()
    {
        var anchor = Anchor(0.3, 0.2);
        // Only the fx window is shown, so its placement has nothing to avoid.
        var layout = Resolve(Anchor(0.85, 0.75), Anchor(0.85, 0.25), anchor, showClock: false, showBar: false, showRisk: false);

        // The App's drag path: the preferred rectangle, placed with no obstacles, converts back.
        var placed = OverlayWindowLayoutResolver.ResolveManualFloatingPlacement(
            Outer,
            layout.PreferredFxRect,
            new List<Rectangle>(),
            new List<Rectangle>(),
            PlacementMargins.Top,
            PlacementMargins.Bottom,
            PlacementMargins.Left,
            PlacementMargins.Right,
            2f);
        // Converting the placed centre back must give the anchor to three decimals, so the two
        // conversions undo each other within rounding.
        var back = OverlayWindowLayoutResolver.ConvertFloatingPlacementRectCenterToAnchor(
            placed,
            Outer,
            PlacementMargins.Top,
            PlacementMargins.Bottom,
            PlacementMargins.Left,
            PlacementMargins.Right);

        Assert.Equal(layout.ResolvedFxRect, placed);
        Assert.Equal(anchor.CenterX, back.CenterX, 3);
        Assert.Equal(anchor.CenterY, back.CenterY, 3);
    }

    [Fact]
    public void ResolveManualFloatingPlacement_PushesOffTheClockBarAndOtherWindows()
    {
        // The desired rectangle, 1800..2100 by 1150..1350, reaches into both the full-width bar at
        // 1200..1310 and the other window, which ends at 1180.
        var bar = new Rectangle(0, 1200, 3840, 110);
        var fixedObstacles = new List<Rectangle> { OverlayWindowLayoutResolver.BuildClockBarAvoidanceRect(bar) };
        var other = new Rectangle(1700, 900, 400, 280);
        var desired = new Rectangle(1800, 1150, 300, 200);

        // Margins of 24 on every side; only the position may change, and the size stays.
        var placed = OverlayWindowLayoutResolver.ResolveManualFloatingPlacement(
            Outer, desired, fixedObstacles, new List<Rectangle> { other }, 24, 24, 24, 24, 1f);

        Assert.False(placed.IntersectsWith(fixedObstacles[0]));
        Assert.False(placed.IntersectsWith(other));
        Assert.Equal(desired.Size, placed.Size);
        // An empty bar gives an empty avoidance rectangle, so a hidden bar blocks nothing.
        Assert.True(OverlayWindowLayoutResolver.BuildClockBarAvoidanceRect(Rectangle.Empty).IsEmpty);
    }

    [Fact]
    public void Resolve_ManyRiskCountries_AddsColumnsAndKeepsThePanelInside()
    {
        // Sixty countries with levels cycling through 2, 3 and 4 give twenty per level and no
        // level-1 group.
        var countries = Enumerable.Range(0, 60)
            .Select(index => new MofaRiskCountry($"C{index}", $"Country {index}", $"国{index}", 2 + (index % 3)))
            .ToList();
        var riskData = new MofaRiskData(countries, countries.ToDictionary(country => country.CountryCode), "2026/12/18 09:00");

        var layout = Resolve(Anchor(0.85, 0.75), Anchor(0.85, 0.25), Anchor(0.65, 0.25), riskData: riskData);

        // Groups run from the highest level down.
        Assert.Equal(new[] { "レベル4", "レベル3", "レベル2" }, layout.RiskGroups.Select(group => group.Label));
        Assert.Equal("更新 2026/12/18 09:00", layout.RiskUpdatedText);
        var riskLayout = Assert.IsType<OverlayRiskPanelLayout>(layout.RiskLayout);
        // With twenty names each, every group must spread over more than two columns.
        Assert.All(riskLayout.Groups, group => Assert.True(group.ColumnCount > 2));
        Assert.True(PlacementBounds.Contains(layout.ResolvedRiskRect));
        // The content ends at the top offset plus every section's height plus one gap between each
        // pair of sections, and it must fit the panel's height.
        var contentBottom = riskLayout.ContentTop
            + riskLayout.Groups.Sum(group => group.SectionHeight)
            + ((riskLayout.Groups.Count - 1) * riskLayout.SectionGap);
        Assert.True(contentBottom <= layout.ResolvedRiskRect.Height);
    }

    [Fact]
    public void FromSnapshot_KeepsHighestLevelPerCountry_AndNullWhenEmpty()
    {
        // Two countries appear several times at different levels, out of order.
        var snapshot = DangerCountrySnapshot.Available(
            new[]
            {
                Entry("0963", "シリア", 3),
                Entry("0033", "フランス", 1),
                Entry("0963", "シリア", 4),
                Entry("0033", "フランス", 2),
                Entry("0963", "シリア", 2)
            },
            new DateTimeOffset(2026, 12, 18, 0, 30, 0, TimeSpan.Zero));

        var data = MofaRiskDataMapper.FromSnapshot(snapshot);

        Assert.NotNull(data);
        // Each country keeps only its highest level, 4 and 2 here, and countries keep the order of
        // their first appearance.
        Assert.Equal(new[] { ("0963", 4), ("0033", 2) }, data!.Countries.Select(country => (country.CountryCode, country.MaxRiskLevel)));
        Assert.Equal("シリア", data.CountriesByCode["0963"].JapaneseName);
        // The displayed time is nine hours ahead of the UTC input: 00:30 becomes 09:30.
        Assert.Equal("2026/12/18 09:30", data.UpdatedAtDisplay);
        // An Unknown snapshot maps to null, not to empty data.
        Assert.Null(MofaRiskDataMapper.FromSnapshot(DangerCountrySnapshot.Unknown()));
    }

    private static DangerCountryEntry Entry(string code, string name, int level) =>
        new(code, name, name, level, null, string.Empty, string.Empty, string.Empty, string.Empty);
}
