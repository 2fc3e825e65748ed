using System.IO;
using System.Net;
using System.Net.Sockets;

namespace WorldWatch.Tests;

/// <summary>
/// Points the local application data folder (XDG_DATA_HOME, which Mono reads at every call, and
/// which a started host inherits) at a temp folder, so settings, wallpapers and the shell
/// stand-in's state stay there, and points the live-data providers at a closed port on 127.0.0.1.
/// Everything is put back afterwards.
/// </summary>
public abstract class IsolatedAppDataTest : IDisposable
{
    private static readonly string[] IsolatedVariables = { "XDG_DATA_HOME", "WORLDWATCH_FX_BASE_URL", "WORLDWATCH_MOFA_SOURCE_URL" };
    private readonly Dictionary<string, string?> _savedVariables = IsolatedVariables.ToDictionary(name => name, Environment.GetEnvironmentVariable);

    protected IsolatedAppDataTest()
    {
        Root = Path.Combine(Path.GetTempPath(), "worldwatch-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("WORLDWATCH_FX_BASE_URL", closedUrl);
        Environment.SetEnvironmentVariable("WORLDWATCH_MOFA_SOURCE_URL", closedUrl + "/mofa.xml");
    }

    protected string Root { get; }

    public virtual void Dispose()
    {
        foreach (var variable in _savedVariables)
        {
            Environment.SetEnvironmentVariable(variable.Key, variable.Value);
        }

        Directory.Delete(Root, recursive: true);
    }
}
