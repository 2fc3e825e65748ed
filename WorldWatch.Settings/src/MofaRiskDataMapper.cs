using System.Globalization;

using WorldWatch.Data;

namespace WorldWatch.Settings;

public static class MofaRiskDataMapper
{
    /// <summary>
    /// One country per country code (or name, where the code is blank), in first-seen order, at
    /// the highest level any of its entries has. The advisory data names countries in Japanese
    /// only, so that name serves as the English name too. The update time is shown in Japan time
    /// (UTC+9), e.g. "2026/12/18 09:30". Null when the snapshot holds no country, so the caller
    /// falls back to sample data.
    /// </summary>
    public static MofaRiskData? FromSnapshot(DangerCountrySnapshot? snapshot)
    {
        if (snapshot is null || snapshot.Countries.Count == 0)
        {
            return null;
        }

        var countries = new List<MofaRiskCountry>();
        var indexByCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in snapshot.Countries)
        {
            var japaneseName = FirstNonBlank(entry.CountryName, entry.DisplayName, entry.CountryCode);
            var code = FirstNonBlank(entry.CountryCode, japaneseName);
            if (indexByCode.TryGetValue(code, out var index))
            {
                if (entry.RiskLevel > countries[index].MaxRiskLevel)
                {
                    countries[index] = countries[index] with { MaxRiskLevel = entry.RiskLevel };
                }

                continue;
            }

            indexByCode[code] = countries.Count;
            countries.Add(new MofaRiskCountry(code, japaneseName, japaneseName, entry.RiskLevel));
        }

        return new MofaRiskData(
            countries,
            countries.ToDictionary(country => country.CountryCode, StringComparer.OrdinalIgnoreCase),
            snapshot.LastUpdatedAt?.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture) ?? string.Empty);
    }

    private static string FirstNonBlank(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }
}
