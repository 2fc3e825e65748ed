/*
 * Immutable records holding a list of country entries, a string-keyed lookup of the same entry
 * type, and preformatted update text.
 */
using System.Collections.Generic;

namespace WorldWatch.Settings;

public sealed record MofaRiskData(
    IReadOnlyList<MofaRiskCountry> Countries,
    IReadOnlyDictionary<string, MofaRiskCountry> CountriesByCode,
    string UpdatedAtDisplay
);

public sealed record MofaRiskCountry(
    string CountryCode,
    string EnglishName,
    string JapaneseName,
    int MaxRiskLevel
);
