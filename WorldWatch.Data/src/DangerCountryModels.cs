/*
 * Immutable records hold a country risk list and one snapshot of fetching it. The three factories
 * (Available, Unavailable, Unknown) derive the per-level name lists from the entries, so those
 * lists always match Countries. A snapshot can link to an earlier one through PreviousSnapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WorldWatch.Data;

/// <summary>
/// RiskLevel is grouped only for the values 1 to 4. An entry with any other level stays in
/// Countries but appears in no level list.
/// </summary>
public sealed record DangerCountryEntry(
    string CountryCode,
    string CountryName,
    string DisplayName,
    int RiskLevel,
    DateTimeOffset? LeaveDate,
    string AreaName,
    string InfoUrl,
    string InfoType,
    string InfoNameLong);

public sealed record DangerCountrySnapshot(
    IReadOnlyList<DangerCountryEntry> Countries,
    IReadOnlyList<string> Level4Countries,
    IReadOnlyList<string> Level3Countries,
    IReadOnlyList<string> Level2Countries,
    IReadOnlyList<string> Level1Countries,
    DateTimeOffset? LastUpdatedAt,
    DateTimeOffset FetchedAt,
    bool IsSuccess,
    string SourceUrl,
    int TotalMailCount,
    string? ErrorMessage = null,
    DangerCountrySnapshot? PreviousSnapshot = null)
{
    /// <summary>
    /// Used by every factory when sourceUrl is null.
    /// </summary>
    internal const string DefaultSourceUrl = "https://www.ezairyu.mofa.go.jp/opendata/area/00.xml";

    /// <summary>
    /// Depends only on having entries, not on IsSuccess. An Unavailable snapshot built with
    /// fallback entries still reports true here.
    /// </summary>
    public bool IsAvailable => Countries.Count > 0;

    public static DangerCountrySnapshot Available(
        IEnumerable<DangerCountryEntry>? countries,
        DateTimeOffset? lastUpdatedAt,
        DateTimeOffset? fetchedAt = null,
        string? sourceUrl = null,
        int totalMailCount = 0,
        DangerCountrySnapshot? previousSnapshot = null)
    {
        // A null input becomes empty. ToArray enumerates the input once, so the four level filters
        // and the stored list all see the same items.
        var resolvedCountries = (countries ?? Array.Empty<DangerCountryEntry>()).ToArray();
        // Names keep input order, and duplicates are kept. For example, entries at levels 4, 2, 4
        // give two names in level4 and one in level2.
        var level4 = resolvedCountries.Where(country => country.RiskLevel == 4).Select(country => country.DisplayName).ToArray();
        var level3 = resolvedCountries.Where(country => country.RiskLevel == 3).Select(country => country.DisplayName).ToArray();
        var level2 = resolvedCountries.Where(country => country.RiskLevel == 2).Select(country => country.DisplayName).ToArray();
        var level1 = resolvedCountries.Where(country => country.RiskLevel == 1).Select(country => country.DisplayName).ToArray();
        // The time is read once, so a missing lastUpdatedAt equals FetchedAt exactly rather than
        // differing by a few ticks.
        var resolvedFetchedAt = fetchedAt ?? DateTimeOffset.Now;

        return new DangerCountrySnapshot(
            resolvedCountries,
            level4,
            level3,
            level2,
            level1,
            lastUpdatedAt ?? resolvedFetchedAt,
            resolvedFetchedAt,
            true,
            sourceUrl ?? DefaultSourceUrl,
            totalMailCount,
            ErrorMessage: null,
            PreviousSnapshot: previousSnapshot);
    }

    /// <summary>
    /// IsSuccess is false, but the level lists are still built from the fallback entries.
    /// lastUpdatedAt stays null when not given, unlike in Available.
    /// </summary>
    public static DangerCountrySnapshot Unavailable(
        string? errorMessage = null,
        DateTimeOffset? lastUpdatedAt = null,
        IEnumerable<DangerCountryEntry>? fallbackCountries = null,
        DateTimeOffset? fetchedAt = null,
        string? sourceUrl = null,
        int totalMailCount = 0,
        DangerCountrySnapshot? previousSnapshot = null)
    {
        var resolvedFallbackCountries = (fallbackCountries ?? Array.Empty<DangerCountryEntry>()).ToArray();

        return new DangerCountrySnapshot(
            resolvedFallbackCountries,
            resolvedFallbackCountries.Where(country => country.RiskLevel == 4).Select(country => country.DisplayName).ToArray(),
            resolvedFallbackCountries.Where(country => country.RiskLevel == 3).Select(country => country.DisplayName).ToArray(),
            resolvedFallbackCountries.Where(country => country.RiskLevel == 2).Select(country => country.DisplayName).ToArray(),
            resolvedFallbackCountries.Where(country => country.RiskLevel == 1).Select(country => country.DisplayName).ToArray(),
            lastUpdatedAt,
            fetchedAt ?? DateTimeOffset.Now,
            false,
            sourceUrl ?? DefaultSourceUrl,
            totalMailCount,
            errorMessage,
            previousSnapshot);
    }

    /// <summary>
    /// Every list is empty, TotalMailCount is 0, and there is no error message or previous
    /// snapshot.
    /// </summary>
    public static DangerCountrySnapshot Unknown(string? sourceUrl = null, DateTimeOffset? fetchedAt = null)
    {
        return new DangerCountrySnapshot(
            Array.Empty<DangerCountryEntry>(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            Array.Empty<string>(),
            null,
            fetchedAt ?? DateTimeOffset.Now,
            false,
            sourceUrl ?? DefaultSourceUrl,
            0,
            null);
    }
}
