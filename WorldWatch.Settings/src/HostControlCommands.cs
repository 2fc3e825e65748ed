namespace WorldWatch.Settings;

public static class HostControlCommands
{
    /// <summary>
    /// Host and clients must use this exact pipe name and these command strings.
    /// </summary>
    public const string PipeName = "WorldWatch.WallpaperHost.Control";
    public const string Shutdown = "shutdown";
    public const string Reload = "reload";
    public const string Ping = "ping";

    /// <summary>
    /// The host's answer to Reload when the reload succeeded; a failed one answers "error: ...".
    /// </summary>
    public const string Reloaded = "reloaded";

    /// <summary>
    /// Command-line switch the host's "open settings" passes when it starts the settings App.
    /// </summary>
    public const string LaunchedFromHostArgument = "--launched-from-host";
}
