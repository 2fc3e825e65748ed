/*
 * Checks that HostProcessController refuses a reload while no host runs and accepts one once
 * StartAsync has launched it, then stops that host over the control pipe. The base class keeps the
 * host's data folder and data sources away from the user's own. The shutdown helper polls
 * IsHostProcessRunning so the next test does not meet a host still holding the pipe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;
using Xunit;

namespace WorldWatch.Tests;

public sealed class HostProcessControllerTests : IsolatedAppDataTest
{
    [Fact]
    public async Task ReloadFailsWithoutHostAndSucceedsOnceStartAsyncStartedIt()
    {
        var controller = new HostProcessController(new FileLogger("host-controller-test", Root));
        // Before StartAsync there is no host to take the command, so ReloadAsync returns false
        // instead of throwing.
        Assert.False(await controller.ReloadAsync());

        try
        {
            Assert.True(await controller.StartAsync());
            Assert.True(controller.IsHostProcessRunning());
            Assert.True(await controller.ReloadAsync());
        }
        finally
        {
            // Runs even when an assertion fails, so a started host is not left running.
            await ShutdownHostAsync(controller);
        }
    }

    private static async Task ShutdownHostAsync(HostProcessController controller)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", HostControlCommands.PipeName, PipeDirection.InOut);
            // Waits at most 2000 ms; a timeout means nothing listens on the pipe, and the helper
            // returns at once.
            client.Connect(2000);
            using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, leaveOpen: true);
            using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(HostControlCommands.Shutdown);
            // Reading one reply line waits for the host's answer before the polling starts.
            await reader.ReadLineAsync();
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            return;
        }

        var stopwatch = Stopwatch.StartNew();
        // Polls every 200 ms for up to 20 seconds; after that the test ends without failing even
        // if the process still runs.
        while (controller.IsHostProcessRunning() && stopwatch.Elapsed < TimeSpan.FromSeconds(20))
        {
            await Task.Delay(200);
        }
    }
}
