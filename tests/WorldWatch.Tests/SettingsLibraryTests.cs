/*
 * Covers the settings layer: JsonSettingsStore's save and load with the upgrade done on load, the
 * city catalog's defaults and normalisation, city local time, the map projection, the Run-key
 * auto-start entry and content path lookup. Each test builds what it needs from scratch. The store
 * test writes under a GUID temp folder that Dispose removes, and the auto-start test writes back
 * any Run entry that existed before it ran. The assembly attribute turns off parallel runs for
 * every test class in the assembly.
 */
using System.IO;
using WorldWatch.Settings;
using Xunit;

// The host tests, the live data tests and the composer tests move process-wide environment
// variables and share one control pipe name, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorldWatch.Tests;

public sealed class SettingsLibraryTests : IDisposable
{
    /// <summary>
    /// Only the store creates this folder, so Dispose checks that it exists first.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "worldwatch-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
    }

    [Fact]
    public async Task SettingsRoundTripThroughStoreAndUpgradeOnLoad()
    {
        var store = new JsonSettingsStore(Path.Combine(_folder, "nested", "settings.json"));
        // Loading from a path with no file still gives settings at the current preset version.
        var missing = await store.LoadAsync();
        Assert.Equal(AppSettings.CurrentClockCityWindowSizePresetVersion, missing.ClockCityWindowSizePresetVersion);

        var settings = new AppSettings
        {
            Language = "en",
            ClockCityWindowSizeMode = AppSettings.WindowSizeModeSmall,
            ClockCityWindowSizePresetVersion = 0,
            ShowClockCityWindows = true,
            ShowClockSummaryWindow = true
        };
        await store.SaveAsync(settings);
        // Saving twice over the same file must leave only settings.json in the folder, as the last
        // assertion checks.
        await store.SaveAsync(settings);

        var loaded = await store.LoadAsync();
        Assert.Equal("en", loaded.Language);
        // Version 0 is older than current, so on load the small size mode becomes large, the
        // version is raised, and the summary window is turned off.
        Assert.Equal(AppSettings.WindowSizeModeLarge, loaded.ClockCityWindowSizeMode);
        Assert.Equal(AppSettings.CurrentClockCityWindowSizePresetVersion, loaded.ClockCityWindowSizePresetVersion);
        Assert.False(loaded.ShowClockSummaryWindow);
        // The loaded settings have ten enabled cities although no cities were set before saving.
        Assert.Equal(10, loaded.ClockCities.Count(city => city.Enabled));
        Assert.Equal(["settings.json"], Directory.GetFiles(Path.Combine(_folder, "nested")).Select(Path.GetFileName));
    }

    [Fact]
    public void CatalogDefaultsAndNormalize()
    {
        var defaults = ClockCityCatalog.CreateDefaultSettings();
        Assert.Equal(30, defaults.Count);
        Assert.Equal("tokyo", defaults[0].CityId);
        Assert.Equal(10, defaults.Count(city => city.Enabled));

        // Normalize drops the unknown id and keeps the first of the two london entries. It returns
        // the whole catalog in default order, with cities missing from the input disabled; tokyo
        // still ends up enabled although its entry says false.
        var normalized = ClockCityCatalog.Normalize(
        [
            new ClockCitySetting { CityId = "atlantis", Enabled = true },
            new ClockCitySetting { CityId = "london", Enabled = true },
            new ClockCitySetting { CityId = "london", Enabled = false },
            new ClockCitySetting { CityId = "tokyo", Enabled = false }
        ]);
        Assert.Equal(defaults.Select(city => city.CityId), normalized.Select(city => city.CityId));
        Assert.Equal(["tokyo", "london"], normalized.Where(city => city.Enabled).Select(city => city.CityId));
        // An unknown id falls back to Tokyo's definition.
        Assert.Equal("Tokyo", ClockCityCatalog.GetDefinition("atlantis").EnglishName);
        Assert.Equal("ロンドン", ClockCityCatalog.GetDisplayName("london", "ja"));
    }

    [Fact]
    public void CityLocalTimeFollowsItsZoneOrFixedOffset()
    {
        var utcNow = new DateTime(2026, 1, 15, 23, 30, 0, DateTimeKind.Utc);
        var tokyo = ClockTimeResolver.GetLocalTime(utcNow, ClockCityCatalog.GetDefinition("tokyo"));
        // 23:30 UTC plus nine hours crosses midnight to 08:30 the next day.
        Assert.Equal(new DateTime(2026, 1, 16, 8, 30, 0), tokyo.DateTime);
        Assert.Equal(TimeSpan.FromHours(9), tokyo.Offset);

        // An unknown zone id falls back to the fixed offset: 23:30 plus 5.5 hours is 05:00 the
        // next day.
        var unknownZone = ClockTimeResolver.GetLocalTime(utcNow, "No Such Zone", 5.5);
        Assert.Equal(new DateTime(2026, 1, 16, 5, 0, 0), unknownZone.DateTime);
    }

    [Fact]
    public void MapProjectionAndBack()
    {
        var sydney = ClockCityCatalog.GetDefinition("sydney");
        // On a 3600 by 1800 map each degree is ten pixels, so x is (longitude + 180) * 10 and y is
        // (90 - latitude) * 10.
        var point = ClockCityMapLayout.ProjectWallpaperGeoPoint(sydney.Longitude, sydney.Latitude, 3600, 1800);
        Assert.Equal((sydney.Longitude + 180) * 10, point.X, 6);
        Assert.Equal((90 - sydney.Latitude) * 10, point.Y, 6);
        // Converting the truncated x back gives the longitude to the nearest whole degree.
        Assert.Equal(sydney.Longitude, ClockCityMapLayout.WallpaperScreenXToLongitude((int)point.X, 3600), 0);
        // A longitude past 180 wraps by 360, so 190 becomes -170.
        Assert.Equal(-170d, ClockCityMapLayout.NormalizeLongitudeForMap(190d), 6);
        // An outline point on the 180° meridian stays at the right edge.
        Assert.Equal(3600d, ClockCityMapLayout.ProjectWallpaperGeoPoint(180d, 0d, 3600, 1800).X, 6);
    }

    [Fact]
    public void AutoStartRegistrationOnThenOff()
    {
        const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // Reads the WorldWatchWallpaper value under the current user's Run key, or null when the
        // key or the value is missing.
        static object? ReadEntry()
        {
            using var runKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKeyPath);
            return runKey?.GetValue("WorldWatchWallpaper");
        }

        var before = ReadEntry();
        try
        {
            // A path with a space is stored inside double quotes.
            AutoStartRegistration.SetEnabled(true, "/opt/world watch/host.exe");
            Assert.Equal("\"/opt/world watch/host.exe\"", ReadEntry());
            AutoStartRegistration.SetEnabled(false);
            Assert.Null(ReadEntry());
        }
        finally
        {
            // Only an entry that existed before is written back; otherwise the test leaves no
            // entry.
            if (before is not null)
            {
                using var runKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath);
                runKey.SetValue("WorldWatchWallpaper", before);
            }
        }
    }

    [Fact]
    public void ContentPathWithBackslashesIsFound()
    {
        // The relative path uses backslashes while the file is created with the platform
        // separator, so ResolveContentPath must map one to the other.
        var relative = @"worldwatch-test-assets\" + Guid.NewGuid().ToString("N") + @"\map.png";
        var file = Path.Combine(AppContext.BaseDirectory, relative.Replace('\\', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "map");
        try
        {
            Assert.Equal(file, RuntimePaths.ResolveContentPath(relative));
        }
        finally
        {
            // Removes the whole test asset folder, not only the GUID subfolder.
            Directory.Delete(Path.Combine(AppContext.BaseDirectory, "worldwatch-test-assets"), true);
        }
    }
}
