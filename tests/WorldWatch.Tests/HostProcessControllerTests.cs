using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;
using Xunit;

namespace WorldWatch.Tests;

/// <summary>
/// The host tests change this process's data folder, which the started host inherits, so nothing
/// else runs beside them.
/// </summary>
[CollectionDefinition(nameof(HostProcessControllerTests), DisableParallelization = true)]
public sealed class HostProcessControllerCollection
{
}

[Collection(nameof(HostProcessControllerTests))]
public sealed class HostProcessControllerTests : IDisposable
{
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "worldwatch-host-test-" + Guid.NewGuid().ToString("N"));
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public HostProcessControllerTests()
    {
        // Mono reads the local application data folder from XDG_DATA_HOME, so the host's settings,
        // logs and wallpaper state land in the temp folder.
        Directory.CreateDirectory(_dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_dataHome, recursive: true);
    }

    [Fact]
    public async Task StartAsync_StartsTheHost_WhichThenAnswersReload()
    {
        var controller = new HostProcessController(new FileLogger("host-controller-test", _dataHome));
        Assert.False(await controller.ReloadAsync());

        try
        {
            Assert.True(await controller.StartAsync());
            Assert.True(controller.IsHostProcessRunning());
            Assert.True(await controller.ReloadAsync());
        }
        finally
        {
            await ShutdownHostAsync(controller);
        }

        Assert.False(controller.IsHostProcessRunning());
        Assert.False(await controller.ReloadAsync());
    }

    private static async Task ShutdownHostAsync(HostProcessController controller)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", HostControlCommands.PipeName, PipeDirection.InOut);
            client.Connect(2000);
            using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, leaveOpen: true);
            using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(HostControlCommands.Shutdown);
            await reader.ReadLineAsync();
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        while (controller.IsHostProcessRunning() && stopwatch.Elapsed < TimeSpan.FromSeconds(20))
        {
            await Task.Delay(200);
        }
    }
}
