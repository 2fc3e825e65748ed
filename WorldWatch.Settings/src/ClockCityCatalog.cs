namespace WorldWatch.Settings;

public sealed record ClockCityDefinition(
    string CityId,
    string JapaneseName,
    string EnglishName,
    string WindowsTimeZoneId,
    double UtcOffsetHours,
    double Latitude,
    double Longitude);

public readonly record struct ClockMapPoint(double X, double Y);

/// <summary>
/// Tokyo is the fixed reference city; up to nine of the other cities can be shown beside it.
/// </summary>
public static class ClockCityCatalog
{
    public const string ReferenceCityId = "tokyo";

    private static readonly string[] DefaultEnabledCityIds =
    [
        "tokyo", "london", "rome", "dubai", "singapore", "sydney", "honolulu", "los_angeles", "new_york", "sao_paulo"
    ];

    public static IReadOnlyList<ClockCityDefinition> Cities { get; } =
    [
        new("tokyo", "東京", "Tokyo", "Tokyo Standard Time", 9, 35.6762, 139.6503),
        new("london", "ロンドン", "London", "GMT Standard Time", 0, 51.5074, -0.1278),
        new("paris", "パリ", "Paris", "Romance Standard Time", 1, 48.8566, 2.3522),
        new("rome", "ローマ", "Rome", "W. Europe Standard Time", 1, 41.9028, 12.4964),
        new("berlin", "ベルリン", "Berlin", "W. Europe Standard Time", 1, 52.5200, 13.4050),
        new("moscow", "モスクワ", "Moscow", "Russian Standard Time", 3, 55.7558, 37.6173),
        new("istanbul", "イスタンブール", "Istanbul", "Turkey Standard Time", 3, 41.0082, 28.9784),
        new("cairo", "カイロ", "Cairo", "Egypt Standard Time", 2, 30.0444, 31.2357),
        new("johannesburg", "ヨハネスブルグ", "Johannesburg", "South Africa Standard Time", 2, -26.2041, 28.0473),
        new("nairobi", "ナイロビ", "Nairobi", "E. Africa Standard Time", 3, -1.2921, 36.8219),
        new("dubai", "ドバイ", "Dubai", "Arabian Standard Time", 4, 25.2048, 55.2708),
        new("new_delhi", "ニューデリー", "New Delhi", "India Standard Time", 5.5, 28.6139, 77.2090),
        new("bangkok", "バンコク", "Bangkok", "SE Asia Standard Time", 7, 13.7563, 100.5018),
        new("singapore", "シンガポール", "Singapore", "Singapore Standard Time", 8, 1.3521, 103.8198),
        new("hong_kong", "香港", "Hong Kong", "China Standard Time", 8, 22.3193, 114.1694),
        new("shanghai", "上海", "Shanghai", "China Standard Time", 8, 31.2304, 121.4737),
        new("seoul", "ソウル", "Seoul", "Korea Standard Time", 9, 37.5665, 126.9780),
        new("sydney", "シドニー", "Sydney", "AUS Eastern Standard Time", 10, -33.8688, 151.2093),
        new("auckland", "オークランド", "Auckland", "New Zealand Standard Time", 12, -36.8485, 174.7633),
        new("honolulu", "ホノルル", "Honolulu", "Hawaiian Standard Time", -10, 21.3069, -157.8583),
        new("anchorage", "アンカレッジ", "Anchorage", "Alaskan Standard Time", -9, 61.2181, -149.9003),
        new("los_angeles", "ロサンゼルス", "Los Angeles", "Pacific Standard Time", -8, 34.0522, -118.2437),
        new("vancouver", "バンクーバー", "Vancouver", "Pacific Standard Time", -8, 49.2827, -123.1207),
        new("denver", "デンバー", "Denver", "Mountain Standard Time", -7, 39.7392, -104.9903),
        new("chicago", "シカゴ", "Chicago", "Central Standard Time", -6, 41.8781, -87.6298),
        new("mexico_city", "メキシコシティ", "Mexico City", "Central Standard Time (Mexico)", -6, 19.4326, -99.1332),
        new("new_york", "ニューヨーク", "New York", "Eastern Standard Time", -5, 40.7128, -74.0060),
        new("toronto", "トロント", "Toronto", "Eastern Standard Time", -5, 43.6532, -79.3832),
        new("sao_paulo", "サンパウロ", "São Paulo", "E. South America Standard Time", -3, -23.5505, -46.6333),
        new("buenos_aires", "ブエノスアイレス", "Buenos Aires", "Argentina Standard Time", -3, -34.6037, -58.3816)
    ];

    public static List<ClockCitySetting> CreateDefaultSettings()
    {
        return Cities
            .Select(city => new ClockCitySetting
            {
                CityId = city.CityId,
                Enabled = DefaultEnabledCityIds.Contains(city.CityId)
            })
            .ToList();
    }

    /// <summary>
    /// An unknown or missing id gives the reference city.
    /// </summary>
    public static ClockCityDefinition GetDefinition(string? cityId)
    {
        return Cities.FirstOrDefault(city => string.Equals(city.CityId, cityId, StringComparison.OrdinalIgnoreCase))
            ?? Cities[0];
    }

    public static string GetDisplayName(string cityId, string language)
    {
        var definition = GetDefinition(cityId);
        return string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase)
            ? definition.JapaneseName
            : definition.EnglishName;
    }

    /// <summary>
    /// One setting per catalog city, in catalog order: unknown ids are dropped, the first of
    /// duplicate ids wins, a city missing from the list is off, and the reference city is always
    /// on.
    /// </summary>
    public static List<ClockCitySetting> Normalize(IEnumerable<ClockCitySetting>? settings)
    {
        var enabledById = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var setting in settings ?? [])
        {
            if (setting?.CityId is { } cityId && !enabledById.ContainsKey(cityId))
            {
                enabledById[cityId] = setting.Enabled;
            }
        }

        return Cities
            .Select(city => new ClockCitySetting
            {
                CityId = city.CityId,
                Enabled = city.CityId == ReferenceCityId
                    || (enabledById.TryGetValue(city.CityId, out var enabled) && enabled)
            })
            .ToList();
    }

    public static IReadOnlyList<ClockCityDefinition> ResolveEnabledCities(IEnumerable<ClockCitySetting>? settings)
    {
        return Normalize(settings)
            .Where(setting => setting.Enabled)
            .Select(setting => GetDefinition(setting.CityId))
            .ToList();
    }
}

public static class ClockTimeResolver
{
    public static DateTimeOffset GetLocalTime(DateTime utcNow, ClockCityDefinition city)
    {
        return GetLocalTime(utcNow, city.WindowsTimeZoneId, city.UtcOffsetHours);
    }

    /// <summary>
    /// Uses the time zone's own rules, daylight saving included; where the id is unknown, as
    /// Windows ids may be outside Windows, the fixed offset applies.
    /// </summary>
    public static DateTimeOffset GetLocalTime(DateTime utcNow, string windowsTimeZoneId, double utcOffsetHours)
    {
        var utc = new DateTimeOffset(DateTime.SpecifyKind(utcNow, DateTimeKind.Utc));
        try
        {
            return TimeZoneInfo.ConvertTime(utc, TimeZoneInfo.FindSystemTimeZoneById(windowsTimeZoneId));
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
        {
            return utc.ToOffset(TimeSpan.FromHours(utcOffsetHours));
        }
    }
}

/// <summary>
/// Equirectangular projection of the world map: longitude -180 at the left edge, latitude 90 at
/// the top.
/// </summary>
public static class ClockCityMapLayout
{
    /// <summary>
    /// Nudges for the markers of cities that lie close to a neighbour, as fractions of the map
    /// size, so that their selection markers do not cover each other.
    /// </summary>
    private static readonly Dictionary<string, (double X, double Y)> SelectionMarkerOffsets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["paris"] = (-0.012, 0.0),
        ["berlin"] = (0.008, -0.012),
        ["london"] = (-0.008, -0.006),
        ["hong_kong"] = (-0.008, 0.012),
        ["shanghai"] = (0.008, -0.006),
        ["vancouver"] = (-0.008, -0.012),
        ["toronto"] = (0.008, -0.008),
        ["new_york"] = (0.010, 0.008)
    };

    public static double NormalizeLongitudeForMap(double longitude)
    {
        return ((longitude + 180d) % 360d + 360d) % 360d - 180d;
    }

    /// <summary>
    /// Outline points at longitude 180 stay at the right edge rather than wrap to x = 0.
    /// </summary>
    public static ClockMapPoint ProjectWallpaperGeoPoint(double longitude, double latitude, int width, int height)
    {
        return Project(Math.Clamp(longitude, -180d, 180d), latitude, width, height);
    }

    public static ClockMapPoint ProjectWallpaperCityPoint(ClockCityDefinition city, double width, double height)
    {
        return Project(NormalizeLongitudeForMap(city.Longitude), city.Latitude, width, height);
    }

    /// <summary>
    /// Longitude at the centre of the pixel column x.
    /// </summary>
    public static double WallpaperScreenXToLongitude(int x, int width)
    {
        return width <= 0 ? 0d : ((x + 0.5d) / width * 360d) - 180d;
    }

    public static ClockMapPoint GetSelectionMarkerOffset(string cityId, double width, double height)
    {
        return SelectionMarkerOffsets.TryGetValue(cityId, out var offset)
            ? new ClockMapPoint(offset.X * width, offset.Y * height)
            : new ClockMapPoint(0d, 0d);
    }

    private static ClockMapPoint Project(double longitude, double latitude, double width, double height)
    {
        var x = (longitude + 180d) / 360d * width;
        var y = (90d - Math.Clamp(latitude, -90d, 90d)) / 180d * height;
        return new ClockMapPoint(x, y);
    }
}
