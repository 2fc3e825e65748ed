/*
 * Runs a named-pipe server that answers one text command per connection, passing it to a supplied
 * async handler and writing back the handler's reply. Start launches the accept loop in the
 * background, and each connected pipe gets its own task so the loop can open the next server
 * instance at once. Dispose cancels the shared token, which stops the loop and closes a pipe still
 * waiting for a client.
 */
using System.IO.Pipes;
using System.Text;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost;

public sealed class HostControlPipeServer : IDisposable
{
    private readonly Func<string, Task<string>> _commandHandler;
    private readonly CancellationTokenSource _cts = new();

    public HostControlPipeServer(Func<string, Task<string>> commandHandler)
    {
        _commandHandler = commandHandler;
    }

    public void Start()
    {
        _ = Task.Run(() => RunAsync(_cts.Token));
    }

    public void Dispose()
    {
        _cts.Cancel();
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var server = new NamedPipeServerStream(HostControlCommands.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Disposing the server when the token is cancelled also ends a pending wait for a
                // client.
                using (cancellationToken.Register(server.Dispose)) await server.WaitForConnectionAsync(cancellationToken);
                // The connection task now owns the server and disposes it when done.
                _ = Task.Run(() => ProcessConnectionAsync(server, cancellationToken), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // After a failed create or accept, the loop waits half a second before trying
                // again.
                await Task.Delay(500, cancellationToken);
            }
        }
    }

    private async Task ProcessConnectionAsync(NamedPipeServerStream server, CancellationToken cancellationToken)
    {
        using (server)
        using (var reader = new StreamReader(server, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1024, leaveOpen: true))
        using (var writer = new StreamWriter(server, Encoding.UTF8, bufferSize: 1024, leaveOpen: true) { AutoFlush = true })
        {
            // A client that closes without sending a line yields an empty request, which still
            // goes to the handler.
            var request = await reader.ReadLineAsync(cancellationToken) ?? string.Empty;
            var response = await _commandHandler(request);
            // AutoFlush sends the reply before the pipe is disposed.
            await writer.WriteLineAsync(response);
        }
    }
}
