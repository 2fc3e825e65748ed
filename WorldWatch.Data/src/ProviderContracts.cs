/*
 * Contracts for the clock, FX quote and notice sources; quote and notice calls take a language.
 */
namespace WorldWatch.Data;

public interface IClockProvider
{
    DateTimeOffset GetNow();
}

public interface IFxQuoteProvider
{
    Task<FxQuote> GetQuoteAsync(string language, CancellationToken cancellationToken);
}

public interface INoticeProvider
{
    Task<NoticeItem> GetNoticeAsync(string language, CancellationToken cancellationToken);
}
