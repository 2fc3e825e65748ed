using System.Drawing;
using System.Runtime.InteropServices;

namespace WorldWatch.WallpaperHost;

/// <summary>
/// The Windows shell's per-monitor wallpaper interface, declared up to the last slot this program
/// calls; the slot order must stay as the shell defines it.
/// </summary>
[ComImport]
[Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDesktopWallpaper
{
    void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);

    [return: MarshalAs(UnmanagedType.LPWStr)]
    string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID);

    [return: MarshalAs(UnmanagedType.LPWStr)]
    string GetMonitorDevicePathAt(uint monitorIndex);

    uint GetMonitorDevicePathCount();

    DesktopWallpaperRect GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorID);

    void SetBackgroundColor(uint color);

    uint GetBackgroundColor();

    void SetPosition(DesktopWallpaperPosition position);
}

[StructLayout(LayoutKind.Sequential)]
internal struct DesktopWallpaperRect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}

internal enum DesktopWallpaperPosition
{
    Center = 0,
    Tile = 1,
    Stretch = 2,
    Fit = 3,
    Fill = 4,
    Span = 5
}

/// <summary>
/// MonitorId is the shell's device path for the monitor; Bounds is its rectangle in desktop
/// coordinates.
/// </summary>
internal sealed record DesktopMonitor(
    string MonitorId,
    Rectangle Bounds);

/// <summary>
/// The program's own wrapper over the shell's DesktopWallpaper object: the monitors, the wallpaper
/// of each monitor, and the fill position.
/// </summary>
internal sealed class DesktopWallpaperManager : IDisposable
{
    private readonly IDesktopWallpaper _desktopWallpaper = (IDesktopWallpaper)new DesktopWallpaper();

    public IReadOnlyList<DesktopMonitor> GetMonitors()
    {
        var monitors = new List<DesktopMonitor>();
        var count = _desktopWallpaper.GetMonitorDevicePathCount();
        for (uint index = 0; index < count; index++)
        {
            var monitorId = _desktopWallpaper.GetMonitorDevicePathAt(index);
            var rect = _desktopWallpaper.GetMonitorRECT(monitorId);
            monitors.Add(new DesktopMonitor(monitorId, Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom)));
        }

        return monitors;
    }

    public string GetWallpaper(string monitorId) => _desktopWallpaper.GetWallpaper(monitorId);

    public void SetWallpaper(string monitorId, string wallpaperPath) => _desktopWallpaper.SetWallpaper(monitorId, wallpaperPath);

    /// <summary>
    /// The position applies to every monitor: the image is scaled to cover each one, cropping as
    /// needed.
    /// </summary>
    public void SetFillPosition() => _desktopWallpaper.SetPosition(DesktopWallpaperPosition.Fill);

    public void Dispose()
    {
        // Only the shell's COM object holds a reference to release.
        if (Marshal.IsComObject(_desktopWallpaper))
        {
            Marshal.ReleaseComObject(_desktopWallpaper);
        }
    }
}
