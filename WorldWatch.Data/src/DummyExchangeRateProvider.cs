namespace WorldWatch.Data;

public sealed class DummyExchangeRateProvider : IExchangeRateProvider
{
    public Task<ExchangeRateSnapshot> GetLatestAsync(
        ExchangeRateRequest request,
        CancellationToken cancellationToken = default)
    {
        // Honours cancellation before building the snapshot; a token already cancelled makes the
        // call throw instead of returning data, as the method is not async.
        cancellationToken.ThrowIfCancellationRequested();

        // Fixed rates, each quoted as yen per one unit of the base currency, for example 1 USD =
        // 149.80 JPY.
        var values = new[]
        {
            new ExchangeRateValue("USD", "JPY", 149.80m),
            new ExchangeRateValue("GBP", "JPY", 191.25m),
            new ExchangeRateValue("EUR", "JPY", 161.40m),
            new ExchangeRateValue("CAD", "JPY", 110.10m),
            new ExchangeRateValue("AUD", "JPY", 97.65m)
        };

        return Task.FromResult(ExchangeRateSnapshot.Available(
            values,
            DateTimeOffset.Now,
            "dummy"));
    }
}
