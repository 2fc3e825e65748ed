using System.Runtime.InteropServices;

namespace WorldWatch.WallpaperHost;

/// <summary>
/// The Windows shell's DesktopWallpaper COM class; builds for other systems compile
/// stubs/DesktopWallpaper.cs in its place.
/// </summary>
[ComImport]
[Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD")]
internal class DesktopWallpaper
{
}
