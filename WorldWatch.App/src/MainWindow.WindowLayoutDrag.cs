/*
 * Handles dragging of placement blocks on a layout preview canvas and builds tinted brushes for
 * those blocks from fixed selector colors. On press, the handler records the target, the grab
 * offset and the block's center as fractions of the canvas size, captures the pointer and selects
 * the target in the view model. On move, the handler clamps the block inside the canvas and
 * updates the pending center. On release, the pending center goes to the view model only if the
 * block moved; then the drag state is cleared, RenderWindowLayoutPreview runs and a save is
 * requested. The four drag fields are shared by the three handlers and are always reset together.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Globalization.NumberFormatting;
using WorldWatch.Diagnostics;
using WorldWatch.Data;
using WorldWatch.Settings;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using Path = System.IO.Path;

namespace WorldWatch.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The inactive and active background and border colors are the targets the layout brush
    /// helpers below blend toward; all are fully opaque.
    /// </summary>
    private static readonly global::Windows.UI.Color SegmentedSelectorInactiveBackgroundColor = global::Windows.UI.Color.FromArgb(255, 37, 43, 51);
    private static readonly global::Windows.UI.Color SegmentedSelectorInactiveBorderColor = global::Windows.UI.Color.FromArgb(255, 58, 65, 77);
    private static readonly global::Windows.UI.Color SegmentedSelectorInactiveForegroundColor = global::Windows.UI.Color.FromArgb(255, 229, 235, 245);
    private static readonly global::Windows.UI.Color SegmentedSelectorActiveBackgroundColor = global::Windows.UI.Color.FromArgb(255, 49, 70, 106);
    private static readonly global::Windows.UI.Color SegmentedSelectorActiveBorderColor = global::Windows.UI.Color.FromArgb(255, 140, 184, 255);
    private static readonly global::Windows.UI.Color SegmentedSelectorActiveForegroundColor = global::Windows.UI.Color.FromArgb(255, 255, 255, 255);
    /// <summary>
    /// The chip background alone has alpha 224, so it is slightly see-through.
    /// </summary>
    private static readonly global::Windows.UI.Color FixedCityChipBackgroundColor = global::Windows.UI.Color.FromArgb(224, 78, 58, 18);
    private static readonly global::Windows.UI.Color FixedCityChipBorderColor = global::Windows.UI.Color.FromArgb(255, 255, 214, 120);
    private static readonly global::Windows.UI.Color FixedCityChipForegroundColor = global::Windows.UI.Color.FromArgb(255, 255, 255, 255);
    /// <summary>
    /// The immediate refresh delay (120 ms) is shorter than the autosave delay (250 ms).
    /// </summary>
    private static readonly TimeSpan AutoSaveDebounceDelay = TimeSpan.FromMilliseconds(250d);
    private static readonly TimeSpan ImmediateHostRefreshDebounceDelay = TimeSpan.FromMilliseconds(120d);

    /// <summary>
    /// A press counts only in full mode and only on a Border whose Tag is a WindowPlacementTarget;
    /// any other press is left unhandled.
    /// </summary>
    private void OnWindowLayoutPreviewBlockPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            return;
        }

        if (WindowLayoutPreviewCanvas is null ||
            sender is not Border border ||
            border.Tag is not WindowPlacementTarget target)
        {
            return;
        }

        _draggingWindowPlacementTarget = target;
        var point = e.GetCurrentPoint(WindowLayoutPreviewCanvas).Position;
        // The offset is the pointer position minus the block's top-left corner, so moves keep the
        // grab point under the cursor: pointer X 130 on a block at left 100 gives offset 30, and a
        // later pointer X 200 puts the block at 170.
        _draggingWindowPlacementOffset = new Point(
            point.X - Canvas.GetLeft(border),
            point.Y - Canvas.GetTop(border));
        // The center is stored as a fraction of the canvas, such as left 100, width 80, canvas 400
        // giving (100 + 40) / 400 = 0.35.
        var dragStartCenter = new Point(
            (Canvas.GetLeft(border) + border.Width / 2d) / WindowLayoutPreviewCanvas.Width,
            (Canvas.GetTop(border) + border.Height / 2d) / WindowLayoutPreviewCanvas.Height);
        // Both centers start at the press point and the moved flag starts false, so a click
        // without a move saves nothing on release.
        _draggingWindowPlacementOriginalCenter = dragStartCenter;
        _draggingWindowPlacementPendingCenter = dragStartCenter;
        _draggingWindowPlacementHasMoved = false;
        _logger.Info(
            $"Window layout drag start: target={target}, dragStart={dragStartCenter.X:F4},{dragStartCenter.Y:F4}, " +
            $"left={Canvas.GetLeft(border):F1}, top={Canvas.GetTop(border):F1}.");

        // Capture keeps move and release events coming to this border even when the pointer leaves
        // it.
        border.CapturePointer(e.Pointer);

        switch (target)
        {
            case WindowPlacementTarget.ClockBar:
                ViewModel.SelectClockBarWindowPlacementTarget();
                break;
            case WindowPlacementTarget.Clock:
                ViewModel.SelectClockWindowPlacementTarget();
                break;
            case WindowPlacementTarget.Risk:
                ViewModel.SelectRiskWindowPlacementTarget();
                break;
            // Any target other than ClockBar, Clock or Risk selects the FX target.
            default:
                ViewModel.SelectFxWindowPlacementTarget();
                break;
        }
        e.Handled = true;
    }

    private void OnWindowLayoutPreviewBlockPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!ViewModel.IsFullMode)
        {
            return;
        }

        if (_draggingWindowPlacementTarget is not WindowPlacementTarget target ||
            WindowLayoutPreviewCanvas is null ||
            sender is not Border border)
        {
            return;
        }

        var currentPoint = e.GetCurrentPoint(WindowLayoutPreviewCanvas);
        // A move is ignored only when the left button is up and the border holds no capture;
        // either one is enough to go on.
        if (!currentPoint.Properties.IsLeftButtonPressed && border.PointerCaptures.Count == 0)
        {
            return;
        }

        var point = currentPoint.Position;
        // The clock bar keeps its horizontal position and drags only vertically. The upper bound
        // is floored at 0 because Math.Clamp throws when max is below min, which happens when a
        // block is wider than the canvas. For example, canvas 400, block 80, pointer 470 and
        // offset 30 give 440, which clamps to 320.
        var newLeft = target == WindowPlacementTarget.ClockBar
            ? Canvas.GetLeft(border)
            : Math.Clamp(
                point.X - _draggingWindowPlacementOffset.X,
                0d,
                Math.Max(0d, WindowLayoutPreviewCanvas.Width - border.Width));
        var newTop = Math.Clamp(
            point.Y - _draggingWindowPlacementOffset.Y,
            0d,
            Math.Max(0d, WindowLayoutPreviewCanvas.Height - border.Height));

        Canvas.SetLeft(border, newLeft);
        Canvas.SetTop(border, newTop);

        // The example above gives a center X of (320 + 40) / 400 = 0.9.
        _draggingWindowPlacementPendingCenter = new Point(
            (newLeft + border.Width / 2d) / WindowLayoutPreviewCanvas.Width,
            (newTop + border.Height / 2d) / WindowLayoutPreviewCanvas.Height);
        _draggingWindowPlacementHasMoved = true;
        _logger.Info(
            $"Window layout drag move: target={target}, dragMove={_draggingWindowPlacementPendingCenter.Value.X:F4},{_draggingWindowPlacementPendingCenter.Value.Y:F4}, " +
            $"left={newLeft:F1}, top={newTop:F1}.");
        e.Handled = true;
    }

    private void OnWindowLayoutPreviewBlockPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        // Outside full mode, the release only clears the drag fields so a later drag starts fresh.
        if (!ViewModel.IsFullMode)
        {
            _draggingWindowPlacementTarget = null;
            _draggingWindowPlacementOriginalCenter = null;
            _draggingWindowPlacementPendingCenter = null;
            _draggingWindowPlacementHasMoved = false;
            return;
        }

        // A release with no drag in progress is ignored and left unhandled.
        if (_draggingWindowPlacementTarget is not WindowPlacementTarget target)
        {
            return;
        }

        if (sender is UIElement element)
        {
            element.ReleasePointerCaptures();
        }

        // The flag is copied because it is read again after the fields are reset below.
        var hasMoved = _draggingWindowPlacementHasMoved;
        if (_draggingWindowPlacementTarget is WindowPlacementTarget releasedTarget &&
            _draggingWindowPlacementPendingCenter is Point center)
        {
            _logger.Info(
                $"Window layout mouse up: target={releasedTarget}, mouseUp={center.X:F4},{center.Y:F4}, changed={hasMoved}.");

            // Only a block that moved sends its fractional center to the view model, so a plain
            // click keeps the saved anchor.
            if (hasMoved)
            {
                ViewModel.TryMoveWindowPlacementTarget(releasedTarget, center.X, center.Y);
                _logger.Info(
                    $"Window layout saved anchors: target={releasedTarget}, " +
                    $"risk_window saved={ViewModel.RiskWindowAnchor.CenterX:F4},{ViewModel.RiskWindowAnchor.CenterY:F4}, " +
                    $"fx_window saved={ViewModel.FxWindowAnchor.CenterX:F4},{ViewModel.FxWindowAnchor.CenterY:F4}.");
            }
        }

        // All four drag fields are reset together so the next press starts from a clean state.
        _draggingWindowPlacementTarget = null;
        _draggingWindowPlacementOriginalCenter = null;
        _draggingWindowPlacementPendingCenter = null;
        _draggingWindowPlacementHasMoved = false;
        // The preview is rendered again after every release in full mode, whether or not the block
        // moved.
        RenderWindowLayoutPreview();
        // A save and host refresh are requested only when the block actually moved.
        if (hasMoved)
        {
            RequestImmediateSaveAndHostRefresh();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Each layout brush helper returns a non-solid brush unchanged (the same instance). A solid
    /// brush gets a new brush blended from its color toward a selector color by a fixed fraction;
    /// higher fractions come closer to the selector color. The hover helper blends 0.46 of the way
    /// toward the active background.
    /// </summary>
    private static Brush CreateWindowLayoutHoverBrush(Brush baseBrush)
    {
        if (baseBrush is not SolidColorBrush solid)
        {
            return baseBrush;
        }

        return new SolidColorBrush(BlendColor(solid.Color, SegmentedSelectorActiveBackgroundColor, 0.46d));
    }

    private static Brush CreateWindowLayoutHoverBorderBrush(Brush baseBrush)
    {
        if (baseBrush is not SolidColorBrush solid)
        {
            return baseBrush;
        }

        return new SolidColorBrush(BlendColor(solid.Color, SegmentedSelectorActiveBorderColor, 0.62d));
    }

    /// <summary>
    /// The inactive helpers use the weakest blends, 0.36 for the fill and 0.54 for the border,
    /// toward the inactive colors.
    /// </summary>
    private static Brush CreateWindowLayoutInactiveBrush(Brush baseBrush)
    {
        if (baseBrush is not SolidColorBrush solid)
        {
            return baseBrush;
        }

        return new SolidColorBrush(BlendColor(solid.Color, SegmentedSelectorInactiveBackgroundColor, 0.36d));
    }

    private static Brush CreateWindowLayoutInactiveBorderBrush(Brush baseBrush)
    {
        if (baseBrush is not SolidColorBrush solid)
        {
            return baseBrush;
        }

        return new SolidColorBrush(BlendColor(solid.Color, SegmentedSelectorInactiveBorderColor, 0.54d));
    }

    /// <summary>
    /// The selected helpers use the strongest blends, 0.7 and 0.82, toward the active colors.
    /// </summary>
    private static Brush CreateWindowLayoutSelectedBrush(Brush baseBrush)
    {
        if (baseBrush is not SolidColorBrush solid)
        {
            return baseBrush;
        }

        return new SolidColorBrush(BlendColor(solid.Color, SegmentedSelectorActiveBackgroundColor, 0.7d));
    }

    private static Brush CreateWindowLayoutSelectedBorderBrush(Brush baseBrush)
    {
        if (baseBrush is not SolidColorBrush solid)
        {
            return baseBrush;
        }

        return new SolidColorBrush(BlendColor(solid.Color, SegmentedSelectorActiveBorderColor, 0.82d));
    }

    /// <summary>
    /// The root layout's resources are searched first, then the application's, and the fallback is
    /// returned if neither holds a SolidColorBrush under the key.
    /// </summary>
    private global::Windows.UI.Color ResolveSegmentedSelectorColor(string resourceKey, global::Windows.UI.Color fallback)
    {
        if (TryResolveColorFromResourceDictionary(RootLayout?.Resources, resourceKey, out var localColor))
        {
            return localColor;
        }

        if (TryResolveColorFromResourceDictionary(Microsoft.UI.Xaml.Application.Current?.Resources, resourceKey, out var applicationColor))
        {
            return applicationColor;
        }

        return fallback;
    }

    private static bool TryResolveColorFromResourceDictionary(
        ResourceDictionary? resources,
        string key,
        out global::Windows.UI.Color color)
    {
        // The out value is set first because every return path must assign it; on failure it stays
        // as default, which is all channels zero.
        color = default;
        if (resources is null)
        {
            return false;
        }

        // A key that exists but holds something other than a SolidColorBrush counts as not found.
        if (resources.TryGetValue(key, out var rawBrush) &&
            rawBrush is SolidColorBrush solid)
        {
            color = solid.Color;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The RGB channels are kept and only alpha is replaced.
    /// </summary>
    private static global::Windows.UI.Color ApplyAlpha(global::Windows.UI.Color color, byte alpha)
    {
        return global::Windows.UI.Color.FromArgb(alpha, color.R, color.G, color.B);
    }

    /// <summary>
    /// Each channel, alpha included, is interpolated linearly: amount 0 returns the from color and
    /// 1 returns the to color. For example, a channel of 200 moving toward 49 at 0.46 gives 200 -
    /// 151 × 0.46 = 130.54, which rounds to 131. Math.Round sends exact halves to the even number,
    /// and the clamp keeps amounts outside 0 to 1 within the byte range.
    /// </summary>
    private static global::Windows.UI.Color BlendColor(
        global::Windows.UI.Color from,
        global::Windows.UI.Color to,
        double amount)
    {
        static byte Blend(byte start, byte end, double factor)
        {
            return (byte)Math.Clamp(Math.Round(start + ((end - start) * factor)), 0d, 255d);
        }

        return global::Windows.UI.Color.FromArgb(
            Blend(from.A, to.A, amount),
            Blend(from.R, to.R, amount),
            Blend(from.G, to.G, amount),
            Blend(from.B, to.B, amount));
    }

    /// <summary>
    /// The decode size makes the image decode at the given pixel dimensions rather than full
    /// resolution. The Uri constructor throws on a relative path, so mapPath must be absolute.
    /// </summary>
    private static BitmapImage CreateDecodedBitmapImage(string mapPath, int decodePixelWidth, int decodePixelHeight)
    {
        return new BitmapImage
        {
            DecodePixelWidth = decodePixelWidth,
            DecodePixelHeight = decodePixelHeight,
            UriSource = new Uri(mapPath)
        };
    }
}
