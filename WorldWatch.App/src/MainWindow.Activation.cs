/*
 * Runs the window's one-time startup on its first activation: it unsubscribes itself, initializes
 * the window, then awaits the data load, tracing entry and exit. Any exception from these steps is
 * logged, written as a startup failure, shown in a dialog, and ends the application with exit code
 * 1.
 */
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WorldWatch.Data;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;
using Windows.Graphics;

namespace WorldWatch.App;

public sealed partial class MainWindow : Window
{
    private async void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        App.WriteStartupTrace("MAINWINDOW_ON_ACTIVATED_ENTER", "activation handler entered");
        _logger.Info("MainWindow OnActivated started.");
        try
        {
            // Removing the handler before any await means later activations, such as refocusing
            // the window, never repeat setup or reloading.
            Activated -= OnActivated;
            EnsureWindowInitialized();
            await LoadAsync();
            _logger.Info("MainWindow OnActivated completed.");
            App.WriteStartupTrace("MAINWINDOW_ON_ACTIVATED_EXIT", "activation handler completed");
        }
        catch (Exception ex)
        {
            _logger.Error("MainWindow activation flow failed.", ex);
            App.WriteStartupFailure("MainWindow.OnActivated", ex);
            App.ShowStartupFailureDialog(
                "The settings app failed during MainWindow activation.",
                ex);
            App.WriteStartupTrace("MAINWINDOW_ON_ACTIVATED_EXCEPTION", ex.GetType().Name);
            // The exit code is set before Exit so the process reports failure when it ends.
            Environment.ExitCode = 1;
            Microsoft.UI.Xaml.Application.Current.Exit();
        }
    }
}
