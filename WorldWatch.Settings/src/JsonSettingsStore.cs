using System.IO;
using System.Text.Json;

namespace WorldWatch.Settings;

public sealed class JsonSettingsStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly string _path;

    public JsonSettingsStore(string path)
    {
        _path = path;
    }

    /// <summary>
    /// A missing file gives the defaults; either way the stored values are upgraded to the current
    /// window size preset and a single clock display mode.
    /// </summary>
    public async Task<AppSettings> LoadAsync()
    {
        var settings = new AppSettings();
        if (File.Exists(_path))
        {
            using var stream = File.OpenRead(_path);
            settings = await JsonSerializer.DeserializeAsync<AppSettings>(stream, SerializerOptions) ?? new AppSettings();
        }

        settings.MigrateClockCityWindowSizePreset();
        settings.NormalizeClockDisplayMode();
        return settings;
    }

    /// <summary>
    /// Writes a temporary file beside the target and swaps it in, so a reader never sees half a
    /// file.
    /// </summary>
    public async Task SaveAsync(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporaryPath = _path + ".tmp";
        using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions);
        }

        if (File.Exists(_path))
        {
            File.Replace(temporaryPath, _path, null);
        }
        else
        {
            File.Move(temporaryPath, _path);
        }
    }
}
