/*
 * Runs the exchange-rate and danger-information providers against python3 servers started from the
 * repository's stubs folder, each on a port the server picks itself. StartStandIn launches a
 * server, reads its port from the first output line and records the process so that Dispose kills
 * it. A test can also kill a server early through Stop to see how a provider behaves when its
 * source vanishes. A provider gets its URL either from an environment variable that
 * WithEnvironment sets only while it is built, or as a constructor argument.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using WorldWatch.Data;
using Xunit;

namespace WorldWatch.Tests;

/// <summary>
/// Runs the providers against the stand-ins in stubs/ on 127.0.0.1, each on a free port.
/// </summary>
public sealed class LiveDataTests : IDisposable
{
    private static readonly DangerCountryRequest DangerRequest = new(null, false);

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own GUID folder for its
    /// cache file.
    /// </summary>
    private readonly string _tempDirectory = Path.Combine(Path.GetTempPath(), "worldwatch-live-" + Guid.NewGuid().ToString("N"));
    private readonly List<Process> _standIns = [];

    public LiveDataTests()
    {
        Directory.CreateDirectory(_tempDirectory);
    }

    private string CachePath => Path.Combine(_tempDirectory, "mofa-danger-cache.xml");

    public void Dispose()
    {
        // Stop accepts processes a test has already killed, so every process is ended and disposed
        // here.
        foreach (var standIn in _standIns)
        {
            Stop(standIn);
            standIn.Dispose();
        }

        Directory.Delete(_tempDirectory, recursive: true);
    }

    [Fact]
    public async Task FxRatesComeBackAsYenPerUnitInPanelOrderWithServiceDate()
    {
        var baseUrl = StartStandIn("stubs/fx_rates_server.py", "--rates", "stubs/fx-rates.json");
        // The variable is put back before GetLatestAsync runs, so the provider has to take the URL
        // while it is being built.
        var provider = WithEnvironment("WORLDWATCH_FX_BASE_URL", baseUrl, () => new FrankfurterExchangeRateProvider(logAction: _ => { }));

        var snapshot = await provider.GetLatestAsync(new ExchangeRateRequest("ja"));

        Assert.Equal(ExchangeRateAvailability.Available, snapshot.Availability);
        Assert.Equal(new[] { "USD/JPY", "GBP/JPY", "EUR/JPY", "CAD/JPY", "AUD/JPY" }, snapshot.Rates.Select(rate => rate.Pair));
        // Rates are compared after rounding to two places, so small differences past the second
        // decimal don't matter.
        Assert.Equal(new[] { 154.57m, 192.76m, 162.30m, 109.81m, 98.24m }, snapshot.Rates.Select(rate => Math.Round(rate.Rate, 2)));
        Assert.Equal(new DateTimeOffset(2026, 12, 17, 0, 0, 0, TimeSpan.Zero), snapshot.LastUpdatedAt);
    }

    [Fact]
    public async Task FxServiceDownGivesStaleEarlierRatesOrUnavailableWithoutAny()
    {
        var baseUrl = StartStandIn("stubs/fx_rates_server.py", "--rates", "stubs/fx-rates.json");
        var provider = new FrankfurterExchangeRateProvider(baseUrl);
        var first = await provider.GetLatestAsync(new ExchangeRateRequest("en"));
        // Killing the server after one good fetch leaves this provider holding earlier rates.
        Stop(_standIns[0]);

        var stale = await provider.GetLatestAsync(new ExchangeRateRequest("en"));
        // A new provider has had no earlier fetch, so the same failure gives Unavailable with an
        // empty list instead of Stale.
        var none = await new FrankfurterExchangeRateProvider(baseUrl).GetLatestAsync(new ExchangeRateRequest("en"));

        Assert.Equal(ExchangeRateAvailability.Stale, stale.Availability);
        Assert.False(stale.IsSuccess);
        Assert.Equal(first.Rates, stale.Rates);
        Assert.Equal(first.LastUpdatedAt, stale.LastUpdatedAt);
        Assert.Equal(ExchangeRateAvailability.Unavailable, none.Availability);
        Assert.Empty(none.Rates);
    }

    [Fact]
    public async Task MofaExampleGivesEveryEntryWithItsLevelTheLevelListsAndMailCount()
    {
        // Python's http.server serves the stubs folder as plain files; port 0 lets it pick a free
        // port, which it prints on its first line.
        var sourceUrl = StartStandIn("-m", "http.server", "0", "--bind", "127.0.0.1", "--directory", "stubs/mofa-opendata") + "/area/00.xml";
        var provider = WithEnvironment("WORLDWATCH_MOFA_SOURCE_URL", sourceUrl, () => new MofaDangerInfoProvider(cacheFilePath: CachePath, logAction: _ => { }));

        var snapshot = await provider.GetLatestAsync(DangerRequest);

        Assert.True(snapshot.IsSuccess);
        // Entries keep their feed order, and one country can appear at more than one level, which
        // is why the level lists overlap.
        Assert.Equal(new[] { "0967:4", "0063:2", "0063:3", "0052:2", "0066:1" }, snapshot.Countries.Select(entry => $"{entry.CountryCode}:{entry.RiskLevel}"));
        Assert.Equal(
            new DangerCountryEntry("0967", "イエメン", "イエメン", 4, new DateTimeOffset(2026, 12, 10, 15, 0, 0, TimeSpan.FromHours(9)), "中東", "https://www.anzen.mofa.go.jp/example/yemen.html", "A", "危険情報【危険レベル継続】(内容の更新)"),
            snapshot.Countries[0]);
        Assert.Equal(new[] { "イエメン" }, snapshot.Level4Countries);
        Assert.Equal(new[] { "フィリピン" }, snapshot.Level3Countries);
        Assert.Equal(new[] { "フィリピン", "メキシコ" }, snapshot.Level2Countries);
        Assert.Equal(new[] { "タイ" }, snapshot.Level1Countries);
        Assert.Equal(5, snapshot.TotalMailCount);
        Assert.Equal(new DateTimeOffset(2026, 12, 16, 18, 30, 0, TimeSpan.FromHours(9)), snapshot.LastUpdatedAt);
        Assert.Equal(sourceUrl, snapshot.SourceUrl);
    }

    [Fact]
    public async Task MofaCacheServesLastFetchWithNoServerRunning()
    {
        var sourceUrl = StartStandIn("-m", "http.server", "0", "--bind", "127.0.0.1", "--directory", "stubs/mofa-opendata") + "/area/00.xml";
        var provider = new MofaDangerInfoProvider(sourceUrl, CachePath);
        // Before any fetch there is no cache file, so the cached snapshot is unavailable.
        Assert.False(provider.GetCachedSnapshot(DangerRequest).IsAvailable);
        var fetched = await provider.GetLatestAsync(DangerRequest);
        Stop(_standIns[0]);

        // A second provider on the same cache path, with the server gone, shows that the cache
        // outlives the provider that wrote it.
        var offline = new MofaDangerInfoProvider(sourceUrl, CachePath);
        var cached = offline.GetCachedSnapshot(DangerRequest);
        var failed = await offline.GetLatestAsync(DangerRequest);

        Assert.Equal(fetched.Countries, cached.Countries);
        Assert.Equal(fetched.TotalMailCount, cached.TotalMailCount);
        Assert.False(failed.IsSuccess);
        Assert.NotNull(failed.ErrorMessage);
        // A failed fetch still carries the cached countries along with its error message.
        Assert.Equal(fetched.Countries, failed.Countries);
    }

    private static T WithEnvironment<T>(string name, string value, Func<T> create)
    {
        var previous = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
        try
        {
            // The finally block restores the variable even when create throws.
            return create();
        }
        finally
        {
            Environment.SetEnvironmentVariable(name, previous);
        }
    }

    /// <summary>
    /// Starts python3 in the repository root with port 0 and reads the port from the first line the
    /// stand-in prints; returns the base URL.
    /// </summary>
    private string StartStandIn(params string[] arguments)
    {
        var root = AppContext.BaseDirectory;
        // Climbs from the test binaries' folder to the first ancestor that contains a stubs
        // folder.
        while (!Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        // Each argument is wrapped in double quotes before joining; -u turns off python's output
        // buffering so the port line arrives at once.
        var process = Process.Start(new ProcessStartInfo("python3", "-u " + string.Join(" ", arguments.Select(argument => $"\"{argument}\"")))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = root
        })!;
        _standIns.Add(process);
        // Standard error is read asynchronously so that a full error pipe cannot block the server.
        process.BeginErrorReadLine();
        var firstLine = process.StandardOutput.ReadLine() ?? string.Empty;
        // Takes the digits after "port " in that line; if the server printed nothing, the line is
        // empty.
        return "http://127.0.0.1:" + Regex.Match(firstLine, @"port (\d+)").Groups[1].Value;
    }

    private static void Stop(Process process)
    {
        if (!process.HasExited)
        {
            process.Kill();
        }

        // Waiting after Kill makes sure the process has ended before the test goes on.
        process.WaitForExit();
    }
}
