// Stand-in for the Windows shell's DesktopWallpaper COM object (CLSID C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD,
// interface IDesktopWallpaper), compiled into WorldWatch.WallpaperHost in place of
// WorldWatch.WallpaperHost/src/DesktopWallpaper.cs on builds for systems other than Windows.
// It lists the monitors WinForms reports (Screen.AllScreens, the device name as monitor id) and keeps
// each monitor's wallpaper path, the position and the background colour in a small JSON state file,
// desktop-wallpaper-stand-in.json in the user's local application data folder, so that another
// process (restore, uninstall clean-up) sees what was set. Nothing is drawn on the desktop.
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace WorldWatch.WallpaperHost;

internal sealed class DesktopWallpaper : IDesktopWallpaper
{
    private static readonly object StateFileLock = new();

    public static string StateFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "desktop-wallpaper-stand-in.json");

    public void SetWallpaper(string monitorID, string wallpaper)
    {
        FindScreen(monitorID);
        UpdateState(state => state.Wallpapers[monitorID] = wallpaper);
    }

    /// <summary>
    /// A monitor that was never given a wallpaper has an empty path.
    /// </summary>
    public string GetWallpaper(string monitorID)
    {
        FindScreen(monitorID);
        return ReadState().Wallpapers.TryGetValue(monitorID, out var wallpaper) ? wallpaper : string.Empty;
    }

    public string GetMonitorDevicePathAt(uint monitorIndex) => Screen.AllScreens[monitorIndex].DeviceName;

    public uint GetMonitorDevicePathCount() => (uint)Screen.AllScreens.Length;

    public DesktopWallpaperRect GetMonitorRECT(string monitorID)
    {
        var bounds = FindScreen(monitorID).Bounds;
        return new DesktopWallpaperRect { Left = bounds.Left, Top = bounds.Top, Right = bounds.Right, Bottom = bounds.Bottom };
    }

    public void SetBackgroundColor(uint color) => UpdateState(state => state.BackgroundColor = color);

    public uint GetBackgroundColor() => ReadState().BackgroundColor;

    public void SetPosition(DesktopWallpaperPosition position) => UpdateState(state => state.Position = position);

    /// <summary>
    /// An unknown monitor id fails, as the shell rejects it.
    /// </summary>
    private static Screen FindScreen(string monitorID) =>
        Screen.AllScreens.FirstOrDefault(screen => screen.DeviceName == monitorID)
        ?? throw new ArgumentException("Unknown monitor: " + monitorID, nameof(monitorID));

    private static StandInState ReadState()
    {
        lock (StateFileLock)
        {
            return File.Exists(StateFilePath)
                ? JsonSerializer.Deserialize<StandInState>(File.ReadAllText(StateFilePath)) ?? new StandInState()
                : new StandInState();
        }
    }

    private static void UpdateState(Action<StandInState> change)
    {
        lock (StateFileLock)
        {
            var state = ReadState();
            change(state);
            Directory.CreateDirectory(Path.GetDirectoryName(StateFilePath)!);
            File.WriteAllText(StateFilePath, JsonSerializer.Serialize(state));
        }
    }

    private sealed class StandInState
    {
        public Dictionary<string, string> Wallpapers { get; set; } = new();
        public DesktopWallpaperPosition Position { get; set; } = DesktopWallpaperPosition.Fill;
        public uint BackgroundColor { get; set; }
    }
}
