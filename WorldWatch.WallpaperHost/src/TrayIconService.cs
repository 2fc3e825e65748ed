/*
 * Runs a Windows Forms notification-area icon on its own STA background thread, so the host keeps
 * working without a message loop of its own. Start launches that thread, which builds the
 * application context, publishes it under a lock, signals readiness and then enters
 * Application.Run. Update and Dispose reach the context only through Post, which queues work onto
 * the tray thread through a hidden control, so no caller touches UI objects from another thread.
 * Menu items and double-click invoke the constructor's callbacks, and any exception they throw is
 * caught and logged.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;

namespace WorldWatch.WallpaperHost;

public sealed class TrayIconService : IDisposable
{
    private readonly IAppLogger _logger;
    private readonly Action _openSettingsRequested;
    private readonly Action _shutdownRequested;
    private readonly Action _shutdownAndDisableAutoStartRequested;
    /// <summary>
    /// Set by the tray thread once the context exists or its construction has failed, so Start
    /// stops waiting in either case.
    /// </summary>
    private readonly ManualResetEventSlim _ready = new(false);
    /// <summary>
    /// Guards _context, which is written on the tray thread and read from whatever thread calls
    /// Update or Dispose.
    /// </summary>
    private readonly object _sync = new();
    private Thread? _uiThread;
    private TrayIconApplicationContext? _context;
    private bool _disposed;

    public TrayIconService(
        IAppLogger logger,
        Action openSettingsRequested,
        Action shutdownRequested,
        Action shutdownAndDisableAutoStartRequested)
    {
        _logger = logger;
        _openSettingsRequested = openSettingsRequested;
        _shutdownRequested = shutdownRequested;
        _shutdownAndDisableAutoStartRequested = shutdownAndDisableAutoStartRequested;
    }

    public void Start(AppSettings initialSettings)
    {
        // Start is one-shot: a second call, or any call after Dispose, does nothing, and because
        // _uiThread is never cleared the tray cannot be restarted.
        if (_disposed || _uiThread is not null)
        {
            return;
        }

        _uiThread = new Thread(() => RunTrayThread(initialSettings))
        {
            IsBackground = true,
            Name = "WorldWatch.TrayIcon"
        };
        // Windows Forms needs a single-threaded apartment, and this must be set before the thread
        // starts.
        _uiThread.SetApartmentState(ApartmentState.STA);
        _uiThread.Start();

        // Waits 5 seconds, then 3 more, for at most 8 in all, and returns either way; if setup is
        // still pending, Update calls are dropped by Post until the context is published.
        if (!_ready.Wait(TimeSpan.FromSeconds(5)))
        {
            if (_ready.Wait(TimeSpan.FromSeconds(3)))
            {
                _logger.Info("Tray icon initialization completed after extended wait.");
            }
            else
            {
                _logger.Warn("Tray icon initialization timed out.");
            }
        }
    }

    public void Update(AppSettings settings)
    {
        Post(context => context.ApplySettings(settings));
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // ExitThread is queued so the icon is disposed on its own thread; if no context was
        // published, nothing is queued and the Join below only waits for the thread.
        Post(context => context.ExitThread());
        if (_uiThread is not null && _uiThread.IsAlive)
        {
            // The wait is capped at 2 seconds; being a background thread, it cannot keep the
            // process alive if it lags.
            _uiThread.Join(TimeSpan.FromSeconds(2));
        }

        _ready.Dispose();
    }

    private void RunTrayThread(AppSettings initialSettings)
    {
        try
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var context = new TrayIconApplicationContext(
                _logger,
                initialSettings,
                _openSettingsRequested,
                _shutdownRequested,
                _shutdownAndDisableAutoStartRequested);
            // Published before _ready is set, so once Start sees the signal, Post can already
            // reach the context.
            lock (_sync)
            {
                _context = context;
            }

            _ready.Set();
            // Blocks pumping messages until ExitThread runs; the finally block then clears
            // _context so later posts become no-ops.
            Application.Run(context);
        }
        catch (Exception exception)
        {
            _logger.Error("Tray icon initialization failed.", exception);
            // Still signals on failure so Start returns at once instead of waiting out its
            // timeouts.
            _ready.Set();
        }
        finally
        {
            lock (_sync)
            {
                _context = null;
            }
        }
    }

    private void Post(Action<TrayIconApplicationContext> action)
    {
        TrayIconApplicationContext? context;
        lock (_sync)
        {
            context = _context;
        }

        // The local copy taken under the lock is what the queued lambda uses; with no context, the
        // action is dropped.
        context?.Post(() => action(context));
    }

    private sealed class TrayIconApplicationContext : ApplicationContext
    {
        private readonly IAppLogger _logger;
        private readonly Action _openSettingsRequested;
        private readonly Action _shutdownRequested;
        private readonly Action _shutdownAndDisableAutoStartRequested;
        /// <summary>
        /// Hidden control whose handle, created on the tray thread, gives BeginInvoke a target on
        /// that thread.
        /// </summary>
        private readonly Control _dispatcher;
        private readonly NotifyIcon _notifyIcon;
        private readonly ToolStripMenuItem _openSettingsItem;
        private readonly ToolStripMenuItem _exitWallpaperItem;
        private readonly ToolStripMenuItem _exitAndDisableAutoStartItem;

        public TrayIconApplicationContext(
            IAppLogger logger,
            AppSettings initialSettings,
            Action openSettingsRequested,
            Action shutdownRequested,
            Action shutdownAndDisableAutoStartRequested)
        {
            _logger = logger;
            _openSettingsRequested = openSettingsRequested;
            _shutdownRequested = shutdownRequested;
            _shutdownAndDisableAutoStartRequested = shutdownAndDisableAutoStartRequested;
            _dispatcher = new Control();
            // Forces the handle into existence now, since BeginInvoke on a control without a
            // handle fails.
            _dispatcher.CreateControl();

            _openSettingsItem = new ToolStripMenuItem();
            _openSettingsItem.Click += (_, _) => RunSafely("open settings", _openSettingsRequested);
            _exitWallpaperItem = new ToolStripMenuItem();
            _exitAndDisableAutoStartItem = new ToolStripMenuItem();

            var contextMenu = new ContextMenuStrip();
            contextMenu.Items.Add(_openSettingsItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(_exitWallpaperItem);
            contextMenu.Items.Add(_exitAndDisableAutoStartItem);

            _notifyIcon = new NotifyIcon
            {
                ContextMenuStrip = contextMenu,
                Icon = ResolveTrayIcon(),
                Text = "World Clock Live Map 2026",
                Visible = true
            };
            // Double-clicking the icon does the same as the Open settings item.
            _notifyIcon.DoubleClick += (_, _) => RunSafely("open settings", _openSettingsRequested);
            _exitWallpaperItem.Click += (_, _) =>
            {
                // The icon is hidden first, so it disappears even if the shutdown callback is slow
                // or throws.
                _notifyIcon.Visible = false;
                RunSafely("shutdown wallpaper host", _shutdownRequested);
            };
            _exitAndDisableAutoStartItem.Click += (_, _) =>
            {
                _notifyIcon.Visible = false;
                RunSafely("shutdown wallpaper host and disable auto start", _shutdownAndDisableAutoStartRequested);
            };

            ApplySettings(initialSettings);
        }

        public void Post(Action action)
        {
            if (_dispatcher.IsDisposed)
            {
                return;
            }

            try
            {
                // Queues the action and returns without waiting; a failure, such as the handle
                // being destroyed after the check above, is only logged.
                _dispatcher.BeginInvoke(action);
            }
            catch (Exception exception)
            {
                _logger.Warn($"Tray action dispatch skipped: {exception.Message}");
            }
        }

        public void ApplySettings(AppSettings settings)
        {
            // Only "ja", in any letter case, selects Japanese; any other value falls back to
            // English.
            var useJapanese = string.Equals(settings.Language, "ja", StringComparison.OrdinalIgnoreCase);
            _openSettingsItem.Text = useJapanese ? "設定を開く" : "Open settings";
            _exitWallpaperItem.Text = useJapanese ? "壁紙を終了（今回のみ）" : "Exit wallpaper (this session)";
            _exitAndDisableAutoStartItem.Text = useJapanese ? "自動起動をオフにして終了" : "Exit and disable auto start";
        }

        /// <summary>
        /// Runs on the tray thread when ExitThread is called; the finally block ends the message
        /// loop even if disposing the icon or dispatcher throws.
        /// </summary>
        protected override void ExitThreadCore()
        {
            try
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
                _dispatcher.Dispose();
            }
            finally
            {
                base.ExitThreadCore();
            }
        }

        /// <summary>
        /// Catching here keeps a failing callback from escaping the event handler into the message
        /// loop.
        /// </summary>
        private void RunSafely(string actionName, Action action)
        {
            try
            {
                action();
                _logger.Info($"Tray action completed: {actionName}.");
            }
            catch (Exception exception)
            {
                _logger.Error($"Tray action failed: {actionName}.", exception);
            }
        }

        private static Icon ResolveTrayIcon()
        {
            // Uses the running executable's associated icon, and falls back to the stock
            // application icon when the path is blank or nothing is extracted.
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(processPath))
            {
                var extracted = Icon.ExtractAssociatedIcon(processPath);
                if (extracted is not null)
                {
                    return extracted;
                }
            }

            return SystemIcons.Application;
        }
    }
}
