/*
 * Contract pairing a synchronous cached danger-country snapshot with an asynchronous fetch of the
 * latest.
 */
namespace WorldWatch.Data;

public interface IMofaDangerInfoProvider
{
    DangerCountrySnapshot GetCachedSnapshot(DangerCountryRequest request);

    Task<DangerCountrySnapshot> GetLatestAsync(
        DangerCountryRequest request,
        CancellationToken cancellationToken = default);
}
