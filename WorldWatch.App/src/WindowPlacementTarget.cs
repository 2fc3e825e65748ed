/*
 * Names the windows whose position is remembered; Fx is the zero value and so the default.
 */
namespace WorldWatch.App;

/// <summary>Which webview’s work area to look up for remembered bottom-left position.</summary>
public enum WindowPlacementTarget
{
    Fx,
    ClockBar,
    Clock,
    Risk,
}
