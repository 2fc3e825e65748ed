/*
 * Defines immutable records for a currency rate, a rate request in a given language with an
 * optional list of pairs, and a snapshot of one fetch result. Snapshots are built through three
 * factories: Available for a successful fetch, Unavailable for a failure that may still carry
 * older rates, and Unknown for when no result exists yet. Each snapshot can link to an earlier one
 * through PreviousSnapshot.
 */
namespace WorldWatch.Data;

public sealed record ExchangeRateValue(
    string BaseCurrency,
    string QuoteCurrency,
    decimal Rate)
{
    /// <summary>
    /// For base USD and quote EUR this yields "USD/EUR".
    /// </summary>
    public string Pair => $"{BaseCurrency}/{QuoteCurrency}";
}

public sealed record ExchangeRateRequest(
    string Language,
    IReadOnlyList<string>? RequestedPairs = null);

public sealed record ExchangeRateSnapshot(
    IReadOnlyList<ExchangeRateValue> Rates,
    DateTimeOffset? LastUpdatedAt,
    DateTimeOffset FetchedAt,
    ExchangeRateAvailability Availability,
    bool IsSuccess,
    string? ErrorMessage = null,
    string? StatusMessage = null,
    ExchangeRateSnapshot? PreviousSnapshot = null)
{
    /// <summary>
    /// Takes the first rate in list order, or null when Rates is empty.
    /// </summary>
    public ExchangeRateValue? PrimaryRate => Rates.FirstOrDefault();

    /// <summary>
    /// Counts rates only, so a Stale snapshot with fallback rates reports true even though
    /// IsSuccess is false.
    /// </summary>
    public bool IsAvailable => Rates.Count > 0;

    public static ExchangeRateSnapshot Available(
        IEnumerable<ExchangeRateValue> rates,
        DateTimeOffset? lastUpdatedAt = null,
        string? statusMessage = null,
        DateTimeOffset? fetchedAt = null,
        ExchangeRateSnapshot? previousSnapshot = null)
    {
        // One resolved time feeds both FetchedAt and the default LastUpdatedAt, so they match when
        // lastUpdatedAt is omitted.
        var resolvedFetchedAt = fetchedAt ?? DateTimeOffset.Now;
        // A null sequence becomes an empty array, yet the availability is still Available.
        var rateArray = rates?.ToArray() ?? [];

        return new ExchangeRateSnapshot(
            rateArray,
            lastUpdatedAt ?? resolvedFetchedAt,
            resolvedFetchedAt,
            ExchangeRateAvailability.Available,
            IsSuccess: true,
            StatusMessage: statusMessage,
            PreviousSnapshot: previousSnapshot);
    }

    public static ExchangeRateSnapshot Unavailable(
        string? errorMessage = null,
        DateTimeOffset? lastUpdatedAt = null,
        IEnumerable<ExchangeRateValue>? fallbackRates = null,
        DateTimeOffset? fetchedAt = null,
        ExchangeRateSnapshot? previousSnapshot = null)
    {
        var resolvedFallbackRates = fallbackRates?.ToArray() ?? [];
        // Any fallback rate turns the result into Stale instead of Unavailable; for example, two
        // cached rates give Stale with IsSuccess false.
        var availability = resolvedFallbackRates.Length > 0
            ? ExchangeRateAvailability.Stale
            : ExchangeRateAvailability.Unavailable;

        // LastUpdatedAt stays as passed, possibly null, unlike Available, which falls back to the
        // fetch time.
        return new ExchangeRateSnapshot(
            resolvedFallbackRates,
            lastUpdatedAt,
            fetchedAt ?? DateTimeOffset.Now,
            availability,
            IsSuccess: false,
            errorMessage,
            StatusMessage: null,
            previousSnapshot);
    }

    /// <summary>
    /// Carries no rates, no last-updated time and no error message.
    /// </summary>
    public static ExchangeRateSnapshot Unknown(
        string? statusMessage = null,
        DateTimeOffset? fetchedAt = null) =>
        new(
            [],
            null,
            fetchedAt ?? DateTimeOffset.Now,
            ExchangeRateAvailability.Unknown,
            IsSuccess: false,
            StatusMessage: statusMessage);
}
