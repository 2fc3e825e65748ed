using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using WorldWatch.Diagnostics;

namespace WorldWatch.Settings;

/// <summary>
/// Finds, starts and reloads the wallpaper host process for the settings App. Commands go over
/// the host's control pipe as one line each, and the host answers with one line.
/// </summary>
public sealed class HostProcessController
{
    private const string HostProcessName = "WorldWatch.WallpaperHost";
    private const string HostExecutableFileName = HostProcessName + ".exe";
    private const int PipeConnectTimeoutMilliseconds = 2000;
    private const int StartPollDelayMilliseconds = 250;
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

    private readonly IAppLogger _logger;

    public HostProcessController(IAppLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The host executable is found the way RuntimePaths finds content: beside the App, in an
    /// ancestor folder or its WallpaperHostDirect subfolder. The returned path may not exist.
    /// </summary>
    public string ResolveHostExecutablePath()
    {
        return RuntimePaths.ResolveContentPath(HostExecutableFileName);
    }

    /// <summary>
    /// Checked by process name, so a host started by the tray, by sign-in or by this class counts
    /// alike. Mono runs the host as "mono WorldWatch.WallpaperHost.exe": there the process carries
    /// mono's name and the host shows only on its command line.
    /// </summary>
    public bool IsHostProcessRunning()
    {
        var processes = Process.GetProcessesByName(HostProcessName);
        var running = processes.Length > 0;
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return running || IsHostRunningUnderMono();
    }

    /// <summary>
    /// True only when the host answers the reload command with HostControlCommands.Reloaded.
    /// </summary>
    public async Task<bool> ReloadAsync()
    {
        return await SendCommandAsync(HostControlCommands.Reload) == HostControlCommands.Reloaded;
    }

    /// <summary>
    /// Starts the host executable and waits until it answers ping. False when the executable is
    /// missing, when the process ends first, or when it does not answer within the start timeout.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        var hostExecutablePath = ResolveHostExecutablePath();
        if (!File.Exists(hostExecutablePath))
        {
            _logger.Warn("Wallpaper host executable not found: " + hostExecutablePath);
            return false;
        }

        // Mono starts a .exe through its own runtime, so the same call serves Windows and Mono.
        using var process = Process.Start(new ProcessStartInfo(hostExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(hostExecutablePath)!
        });
        _logger.Info("Wallpaper host started: " + hostExecutablePath);

        var stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < StartTimeout)
        {
            if (await SendCommandAsync(HostControlCommands.Ping) is not null)
            {
                return true;
            }

            if (process is null || process.HasExited)
            {
                _logger.Warn("Wallpaper host exited before it answered ping.");
                return false;
            }

            await Task.Delay(StartPollDelayMilliseconds);
        }

        _logger.Warn("Wallpaper host did not answer ping in time.");
        return false;
    }

    private async Task<string?> SendCommandAsync(string command)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", HostControlCommands.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(PipeConnectTimeoutMilliseconds);
            using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, leaveOpen: true);
            using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(command);
            var response = await reader.ReadLineAsync();
            _logger.Info($"Wallpaper host answered '{command}': {response ?? "(no answer)"}");
            return response;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            _logger.Info($"Wallpaper host did not take '{command}': {ex.Message}");
            return null;
        }
    }

    private static bool IsHostRunningUnderMono()
    {
        if (Environment.OSVersion.Platform != PlatformID.Unix)
        {
            return false;
        }

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (process.ProcessName.StartsWith("mono", StringComparison.Ordinal) &&
                        File.ReadAllText($"/proc/{process.Id}/cmdline")
                            .Split('\0')
                            .Any(argument => string.Equals(Path.GetFileName(argument), HostExecutableFileName, StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException)
                {
                    // The process ended between the listing and the read.
                }
            }
        }

        return false;
    }
}
