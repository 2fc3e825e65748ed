/*
 * Returns a fixed placeholder notice stamped with the current local time.
 */
namespace WorldWatch.Data;

public sealed class DummyNoticeProvider : INoticeProvider
{
    /// <summary>
    /// Only "ja" in any letter case picks Japanese; other values, null included, get English.
    /// </summary>
    public Task<NoticeItem> GetNoticeAsync(string language, CancellationToken cancellationToken) => Task.FromResult(new NoticeItem(
        Text: string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase)
            ? "ダミー注意情報: 実データは今後追加します。"
            : "Dummy advisory: Live alerts will be added later.",
        CapturedAt: DateTimeOffset.Now));
}
