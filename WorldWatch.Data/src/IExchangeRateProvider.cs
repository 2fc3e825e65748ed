/*
 * Contract for asynchronously fetching the latest exchange-rate snapshot for a request.
 */
namespace WorldWatch.Data;

public interface IExchangeRateProvider
{
    Task<ExchangeRateSnapshot> GetLatestAsync(
        ExchangeRateRequest request,
        CancellationToken cancellationToken = default);
}
