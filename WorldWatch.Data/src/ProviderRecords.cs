namespace WorldWatch.Data;

public sealed record FxQuote(string PairLabel, decimal Rate, DateTimeOffset CapturedAt);

public sealed record NoticeItem(string Text, DateTimeOffset CapturedAt);

/// <summary>
/// ForceRefresh asks for a live fetch even when a recent result is cached.
/// </summary>
public sealed record DangerCountryRequest(string? Language, bool ForceRefresh);
