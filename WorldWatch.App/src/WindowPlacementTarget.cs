/*
 * Names the windows whose position is remembered; Fx is the zero value and so the default.
 */
namespace WorldWatch.App;

/// <summary>Which overlay window the layout preview and the placement buttons move.</summary>
public enum WindowPlacementTarget
{
    Fx,
    ClockBar,
    Clock,
    Risk,
}
