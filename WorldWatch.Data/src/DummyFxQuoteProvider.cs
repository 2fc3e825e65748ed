/*
 * Returns a fixed USD/JPY quote stamped with local time, ignoring language and token.
 */
namespace WorldWatch.Data;

public sealed class DummyFxQuoteProvider : IFxQuoteProvider
{
    public Task<FxQuote> GetQuoteAsync(string language, CancellationToken cancellationToken) => Task.FromResult(new FxQuote(
        PairLabel: "USD/JPY",
        Rate: 149.20m,
        CapturedAt: DateTimeOffset.Now));
}
