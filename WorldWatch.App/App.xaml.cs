/*
 * Starts the settings app: creates its file logger, reads from the command line whether the
 * wallpaper host opened it, then builds and activates the main window. A startup trace file under
 * the logs folder records each startup step and failure, and a failure that ends startup is shown
 * to the user in a blocking message box.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.UI.Xaml;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;

namespace WorldWatch.App;

public partial class App : Application
{
    private const string StartupTraceFileName = "settings-startup-trace.log";
    private const uint MessageBoxOkIconError = 0x00000010;
    private static readonly object StartupTraceSync = new();

    private readonly IAppLogger _logger;
    private Window? _window;

    public App()
    {
        _logger = new FileLogger("settings-app", RuntimePaths.LogsDirectoryPath);
        WriteStartupTrace("APP_CTOR_ENTER", "App constructor started");
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // LaunchActivatedEventArgs carries no arguments for an unpackaged app, so the process
        // command line is read instead.
        var launchedFromHost = Environment.GetCommandLineArgs()
            .Skip(1)
            .Any(arg => string.Equals(arg, HostControlCommands.LaunchedFromHostArgument, StringComparison.OrdinalIgnoreCase));
        WriteStartupTrace("APP_ON_LAUNCHED", $"launchedFromHost={launchedFromHost}");
        try
        {
            _window = new MainWindow(_logger, launchedFromHost);
            _window.Activate();
        }
        catch (Exception ex)
        {
            _logger.Error("Settings window could not be created.", ex);
            WriteStartupFailure("App.OnLaunched", ex);
            ShowStartupFailureDialog("The settings app failed while opening its window.", ex);
            Environment.ExitCode = 1;
            Exit();
        }
    }

    /// <summary>
    /// Appends one line to the startup trace. Called from background tasks too, so writes are
    /// serialized; a failed write is dropped so tracing never breaks startup.
    /// </summary>
    public static void WriteStartupTrace(string code, string detail)
    {
        AppendStartupTrace($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {code} {detail}");
    }

    public static void WriteStartupFailure(string context, Exception exception)
    {
        AppendStartupTrace($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} FAILURE {context}{Environment.NewLine}{exception}");
    }

    /// <summary>
    /// Blocks until the user closes the box, so a caller that exits right after still shows it.
    /// </summary>
    public static void ShowStartupFailureDialog(string message, Exception exception)
    {
        try
        {
            MessageBoxW(IntPtr.Zero, message + Environment.NewLine + Environment.NewLine + exception.Message, "WorldWatch", MessageBoxOkIconError);
        }
        catch (Exception ex)
        {
            WriteStartupFailure("App.ShowStartupFailureDialog", ex);
        }
    }

    private static void AppendStartupTrace(string line)
    {
        lock (StartupTraceSync)
        {
            try
            {
                Directory.CreateDirectory(RuntimePaths.LogsDirectoryPath);
                File.AppendAllText(Path.Combine(RuntimePaths.LogsDirectoryPath, StartupTraceFileName), line + Environment.NewLine, Encoding.UTF8);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
}
