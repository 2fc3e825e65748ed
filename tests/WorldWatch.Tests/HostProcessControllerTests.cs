using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;
using Xunit;

namespace WorldWatch.Tests;

/// <summary>
/// These tests change this process's environment, which the started host inherits, and use the
/// host's one control pipe, so nothing else runs beside them.
/// </summary>
[CollectionDefinition(nameof(HostProcessControllerTests), DisableParallelization = true)]
public sealed class HostProcessControllerCollection
{
}

[Collection(nameof(HostProcessControllerTests))]
public sealed class HostProcessControllerTests : IDisposable
{
    private static readonly string[] IsolatedVariables = { "XDG_DATA_HOME", "WORLDWATCH_FX_BASE_URL", "WORLDWATCH_MOFA_SOURCE_URL" };
    private readonly Dictionary<string, string?> _savedVariables = IsolatedVariables.ToDictionary(name => name, Environment.GetEnvironmentVariable);
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "worldwatch-host-controller-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The started host inherits these: Mono reads the local application data folder from
    /// XDG_DATA_HOME, so its settings, logs and wallpaper state land in the temp folder, and its
    /// live-data providers are pointed at a closed port on 127.0.0.1.
    /// </summary>
    public HostProcessControllerTests()
    {
        Directory.CreateDirectory(_dataHome);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("WORLDWATCH_FX_BASE_URL", closedUrl);
        Environment.SetEnvironmentVariable("WORLDWATCH_MOFA_SOURCE_URL", closedUrl + "/mofa.xml");
    }

    public void Dispose()
    {
        foreach (var variable in _savedVariables)
        {
            Environment.SetEnvironmentVariable(variable.Key, variable.Value);
        }

        Directory.Delete(_dataHome, recursive: true);
    }

    [Fact]
    public async Task ReloadFailsWithoutHostAndSucceedsOnceStartAsyncStartedIt()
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
