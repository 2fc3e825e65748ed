using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Xml.Linq;

namespace WorldWatch.Data;

/// <summary>
/// Downloads the MOFA open-data XML and reads one entry per country and risk level of each mail.
/// The WORLDWATCH_MOFA_SOURCE_URL environment variable points it at another server, such as the
/// stand-in described in stubs/. Each successful download is kept as a cache file, which
/// GetCachedSnapshot reads and a failed fetch falls back to.
/// </summary>
public sealed class MofaDangerInfoProvider : IMofaDangerInfoProvider
{
    // Dates in the feed are Japan time.
    private static readonly TimeSpan JapanUtcOffset = TimeSpan.FromHours(9);

    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly string _sourceUrl;
    private readonly string _cacheFilePath;
    private readonly Action<string>? _logAction;

    /// <summary>
    /// The cache file defaults to LocalApplicationData/WorldWatch, the folder RuntimePaths.AppDataRoot
    /// names; RuntimePaths lives in WorldWatch.Settings, which references this project, so it cannot
    /// be called here.
    /// </summary>
    public MofaDangerInfoProvider(string? sourceUrl = null, string? cacheFilePath = null, Action<string>? logAction = null)
    {
        _sourceUrl = sourceUrl ?? Environment.GetEnvironmentVariable("WORLDWATCH_MOFA_SOURCE_URL") ?? DangerCountrySnapshot.DefaultSourceUrl;
        _cacheFilePath = cacheFilePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WorldWatch",
            "mofa-danger-cache.xml");
        _logAction = logAction;
    }

    /// <summary>
    /// No cache file gives Unknown and an unreadable one Unavailable; this never throws, as the App
    /// calls it unguarded at startup.
    /// </summary>
    public DangerCountrySnapshot GetCachedSnapshot(DangerCountryRequest request)
    {
        if (!File.Exists(_cacheFilePath))
        {
            return DangerCountrySnapshot.Unknown(_sourceUrl);
        }

        try
        {
            return ReadSnapshot(XDocument.Load(_cacheFilePath), new DateTimeOffset(File.GetLastWriteTimeUtc(_cacheFilePath)));
        }
        catch (Exception ex)
        {
            _logAction?.Invoke($"MOFA cache {_cacheFilePath} unreadable: {ex.Message}");
            return DangerCountrySnapshot.Unavailable(ex.Message, sourceUrl: _sourceUrl);
        }
    }

    /// <summary>
    /// A failed fetch returns Unavailable with the cached entries as fallback; only cancellation by
    /// the caller's token is thrown.
    /// </summary>
    public async Task<DangerCountrySnapshot> GetLatestAsync(
        DangerCountryRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _httpClient.GetAsync(_sourceUrl, cancellationToken);
            response.EnsureSuccessStatusCode();
            // Bytes, not text, so the XML declaration decides the encoding.
            var content = await response.Content.ReadAsByteArrayAsync();
            var snapshot = ReadSnapshot(XDocument.Load(new MemoryStream(content)), DateTimeOffset.Now);
            _logAction?.Invoke($"MOFA danger info fetched from {_sourceUrl}: {snapshot.Countries.Count} entries in {snapshot.TotalMailCount} mails.");
            WriteCache(content);
            return snapshot;
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logAction?.Invoke($"MOFA danger info fetch from {_sourceUrl} failed: {ex.Message}");
            var previous = GetCachedSnapshot(request);
            return DangerCountrySnapshot.Unavailable(
                ex.Message,
                previous.LastUpdatedAt,
                previous.Countries,
                sourceUrl: _sourceUrl,
                totalMailCount: previous.TotalMailCount,
                previousSnapshot: previous);
        }
    }

    private void WriteCache(byte[] content)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_cacheFilePath))!);
            File.WriteAllBytes(_cacheFilePath, content);
        }
        catch (Exception ex)
        {
            _logAction?.Invoke($"MOFA cache {_cacheFilePath} not written: {ex.Message}");
        }
    }

    /// <summary>
    /// A mail flags the levels it covers with riskLevel1 to riskLevel4 set to 1, so a country with
    /// areas at two levels gives two entries; mails with no level flag count but give none.
    /// </summary>
    private DangerCountrySnapshot ReadSnapshot(XDocument document, DateTimeOffset fetchedAt)
    {
        var mails = document.Descendants("mail").ToArray();
        var entries = (
            from mail in mails
            from level in new[] { 1, 2, 3, 4 }
            where (string?)mail.Element("riskLevel" + level) == "1"
            from country in mail.Elements("country")
            select new DangerCountryEntry(
                (string?)country.Element("cd") ?? string.Empty,
                (string?)country.Element("name") ?? string.Empty,
                (string?)country.Element("name") ?? string.Empty,
                level,
                ParseLeaveDate((string?)mail.Element("leaveDate")),
                (string?)mail.Element("area")?.Element("name") ?? string.Empty,
                (string?)mail.Element("infoUrl") ?? string.Empty,
                (string?)mail.Element("infoType") ?? string.Empty,
                (string?)mail.Element("infoNameLong") ?? string.Empty)).ToArray();

        return DangerCountrySnapshot.Available(entries, entries.Max(entry => entry.LeaveDate), fetchedAt, _sourceUrl, mails.Length);
    }

    private static DateTimeOffset? ParseLeaveDate(string? text)
    {
        return DateTime.TryParseExact(text, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var leaveDate)
            ? new DateTimeOffset(leaveDate, JapanUtcOffset)
            : null;
    }
}
