using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace WorldWatch.Data;

/// <summary>
/// Reads the latest ECB reference rates from the Frankfurter service, one request per pair, and
/// quotes each as yen per one unit of the base currency. The WORLDWATCH_FX_BASE_URL environment
/// variable points it at another server, such as the stand-in in stubs/.
/// </summary>
public sealed class FrankfurterExchangeRateProvider : IExchangeRateProvider
{
    private const string DefaultBaseUrl = "https://api.frankfurter.app";

    // The order of DummyExchangeRateProvider and the FX panel.
    private static readonly string[] DefaultPairs = ["USD/JPY", "GBP/JPY", "EUR/JPY", "CAD/JPY", "AUD/JPY"];

    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _baseUrl;
    private readonly Action<string>? _logAction;
    private ExchangeRateSnapshot? _lastSuccessfulSnapshot;

    public FrankfurterExchangeRateProvider(string? baseUrl = null, Action<string>? logAction = null)
    {
        _baseUrl = (baseUrl ?? Environment.GetEnvironmentVariable("WORLDWATCH_FX_BASE_URL") ?? DefaultBaseUrl).TrimEnd('/');
        _logAction = logAction;
    }

    /// <summary>
    /// A failed fetch returns Unavailable carrying the last good rates, which makes it Stale; only
    /// cancellation by the caller's token is thrown.
    /// </summary>
    public async Task<ExchangeRateSnapshot> GetLatestAsync(
        ExchangeRateRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var rates = new List<ExchangeRateValue>();
            DateTimeOffset? lastUpdatedAt = null;
            foreach (var pair in request.RequestedPairs ?? DefaultPairs)
            {
                var currencies = pair.Split('/');
                using var response = await _httpClient.GetAsync($"{_baseUrl}/latest?from={currencies[0]}&to={currencies[1]}", cancellationToken);
                response.EnsureSuccessStatusCode();
                using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var root = document.RootElement;
                rates.Add(new ExchangeRateValue(currencies[0], currencies[1], root.GetProperty("rates").GetProperty(currencies[1]).GetDecimal()));
                // The service gives a plain date; the latest one of all pairs is kept.
                var date = DateTimeOffset.ParseExact(root.GetProperty("date").GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
                lastUpdatedAt = lastUpdatedAt > date ? lastUpdatedAt : date;
            }

            _lastSuccessfulSnapshot = ExchangeRateSnapshot.Available(rates, lastUpdatedAt, "frankfurter");
            _logAction?.Invoke($"Exchange rates fetched from {_baseUrl}: {rates.Count} rates dated {lastUpdatedAt:yyyy-MM-dd}.");
            return _lastSuccessfulSnapshot;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logAction?.Invoke($"Exchange rate fetch from {_baseUrl} failed: {ex.Message}");
            return ExchangeRateSnapshot.Unavailable(
                ex.Message,
                _lastSuccessfulSnapshot?.LastUpdatedAt,
                _lastSuccessfulSnapshot?.Rates,
                previousSnapshot: _lastSuccessfulSnapshot);
        }
    }
}
