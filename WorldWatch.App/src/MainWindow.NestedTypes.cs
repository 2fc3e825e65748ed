/*
 * Declares three private helper types nested in the main window. One is a value record of a map
 * background's width, height and x/y offset. One pairs a cancelled flag with a normalized input
 * string. One bundles the layout and text controls of a clock bar preview.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System.Diagnostics;
using Microsoft.UI.Xaml.Markup;
using Microsoft.Web.WebView2.Core;
using System.IO.Pipes;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using Windows.Storage.Pickers;
using Windows.Graphics;
using WinRT.Interop;
using WorldWatch.Data;
using WorldWatch.Diagnostics;
using WorldWatch.Settings;
using Path = System.IO.Path;
using ShellProcess = System.Diagnostics.Process;

namespace WorldWatch.App;

/// <summary>
/// Handles the main UI and overall behavior.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// As a readonly record struct, two metrics are equal only when all four doubles match.
    /// </summary>
    private readonly record struct ClockCityMapProjectionMetrics(
        double BackgroundWidth,
        double BackgroundHeight,
        double OffsetX,
        double OffsetY) : IEquatable<ClockCityMapProjectionMetrics>;

    /// <summary>
    /// The record gives the cancelled flag and normalized input value equality.
    /// </summary>
    private readonly record struct LicensePromptResult(bool IsCancelled, string NormalizedInput) : IEquatable<LicensePromptResult>;

    /// <summary>
    /// Required init properties mean every control must be set when the object is built, and none
    /// can be swapped later.
    /// </summary>
    private sealed class ClockBarPreviewVisual
    {
        public required ColumnDefinition LeftColumn { get; init; }

        public required ColumnDefinition RightColumn { get; init; }

        public required Border DateArea { get; init; }

        public required Grid DateGrid { get; init; }

        public required Border DateDivider { get; init; }

        public required TextBlock DateText { get; init; }

        public required TextBlock WeekdayText { get; init; }

        public required Grid CenterGrid { get; init; }

        public required TextBlock LabelText { get; init; }

        /// <summary>
        /// City and time text blocks come in three pairs: primary, secondary and tertiary.
        /// </summary>
        public required TextBlock PrimaryCityText { get; init; }

        public required TextBlock PrimaryTimeText { get; init; }

        public required TextBlock SecondaryCityText { get; init; }

        public required TextBlock SecondaryTimeText { get; init; }

        public required TextBlock TertiaryCityText { get; init; }

        public required TextBlock TertiaryTimeText { get; init; }
    }
}
