/*
 * Drives two parts of the main window: hover highlighting of clock cities on the map, and a scaled
 * preview of the screen's work area where the risk, currency and clock-bar windows appear as
 * blocks over a cropped map background. Hovering a city list button records its id in
 * _hoveredClockCityId and refreshes the map markers of both the previously and the newly hovered
 * city. RenderWindowLayoutPreview first sizes the viewport, then rebuilds the background when the
 * map path changes, and then adds, updates or removes one Border block per target reported by the
 * view model. Blocks are cached in _windowLayoutPreviewBlocks by target, and the latest items are
 * kept in _windowLayoutPreviewItemsByTarget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using WorldWatch.Settings;

namespace WorldWatch.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Starts hovering the city whose view model is stored in the button's Tag; senders of any
    /// other shape are ignored.
    /// </summary>
    private void OnClockCityListButtonPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not ClockCityOptionViewModel city)
        {
            return;
        }

        // Re-entering the city that is already hovered does nothing, so the markers are not
        // refreshed twice; ids are compared without regard to case.
        if (string.Equals(_hoveredClockCityId, city.CityId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var previousHoveredCityId = _hoveredClockCityId;
        _hoveredClockCityId = city.CityId;
        UpdateHoveredClockCityMarkers(previousHoveredCityId, _hoveredClockCityId);
    }

    /// <summary>
    /// Clears the hover only when the pointer leaves the city that is currently hovered. If the
    /// exit from an old button arrives after the enter on a new one, the ids differ and the new
    /// hover is kept.
    /// </summary>
    private void OnClockCityListButtonPointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not ClockCityOptionViewModel city)
        {
            return;
        }

        // For example, with "B" hovered, a late exit from "A" returns here and "B" stays
        // highlighted.
        if (!string.Equals(_hoveredClockCityId, city.CityId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var previousHoveredCityId = _hoveredClockCityId;
        _hoveredClockCityId = null;
        UpdateHoveredClockCityMarkers(previousHoveredCityId, _hoveredClockCityId);
    }

    /// <summary>
    /// Refreshes the map marker of each city whose hover state changed; when both ids are null or
    /// whitespace there is nothing to redraw.
    /// </summary>
    private void UpdateHoveredClockCityMarkers(string? previousHoveredCityId, string? currentHoveredCityId)
    {
        if (string.IsNullOrWhiteSpace(previousHoveredCityId) && string.IsNullOrWhiteSpace(currentHoveredCityId))
        {
            return;
        }

        // The previous id is refreshed even when it is null, for example on the first hover; only
        // the shown guard skips the both-empty case.
        RefreshClockCityMapMarker(previousHoveredCityId);

        // When the ids match (ignoring case), the single refresh above already covers that marker.
        if (!string.Equals(previousHoveredCityId, currentHoveredCityId, StringComparison.OrdinalIgnoreCase))
        {
            RefreshClockCityMapMarker(currentHoveredCityId);
        }
    }

    /// <summary>
    /// Projects the city's catalog definition onto the map and returns its point as a tuple. Used
    /// as a sort key, the tuple orders by X first and then by Y.
    /// </summary>
    private (double X, double Y) GetMapSortKey(string? cityId)
    {
        var definition = ClockCityCatalog.GetDefinition(cityId);
        var point = ProjectClockCitySelectionMapPoint(definition);
        return (point.X, point.Y);
    }

    /// <summary>
    /// Rebuilds the window layout preview; returns quietly until the named XAML elements exist.
    /// </summary>
    private void RenderWindowLayoutPreview()
    {
        if (WindowLayoutPreviewCanvas is null || WindowLayoutPreviewBackgroundImage is null || WindowLayoutPreviewViewport is null)
        {
            return;
        }

        // The viewport is sized first, so the bitmap that InitializeWindowLayoutPreview decodes
        // matches the new canvas size.
        ApplyWindowLayoutPreviewViewport();

        var mapPath = ResolveWindowLayoutPreviewBackgroundPath();
        // Initialization clears the canvas and both dictionaries, so after a change of map path
        // every block below is created again.
        if (!_windowLayoutPreviewInitialized || !string.Equals(_windowLayoutPreviewBackgroundPath, mapPath, StringComparison.OrdinalIgnoreCase))
        {
            InitializeWindowLayoutPreview(mapPath);
        }

        var items = ViewModel.GetWindowLayoutPreviewItems();
        // The lookup is refilled from scratch on every render, so it always holds exactly the
        // latest items; if a target appears twice, the later item wins.
        _windowLayoutPreviewItemsByTarget.Clear();
        foreach (var item in items)
        {
            _windowLayoutPreviewItemsByTarget[item.Target] = item;
        }

        var visibleTargets = items.Select(item => item.Target).ToHashSet();
        // The list is copied with ToList before removal, because the loop changes the dictionary
        // it enumerates.
        foreach (var stalePair in _windowLayoutPreviewBlocks.Where(pair => !visibleTargets.Contains(pair.Key)).ToList())
        {
            WindowLayoutPreviewCanvas.Children.Remove(stalePair.Value);
            _windowLayoutPreviewBlocks.Remove(stalePair.Key);
        }

        foreach (var item in items)
        {
            if (!_windowLayoutPreviewBlocks.TryGetValue(item.Target, out var block))
            {
                block = CreateWindowLayoutPreviewBlock(item.Target);
                _windowLayoutPreviewBlocks[item.Target] = block;
                WindowLayoutPreviewCanvas.Children.Add(block);
            }

            ApplyWindowLayoutPreviewItem(block, item, false);
        }

        // Runs after the blocks are updated and logs only when the rounded geometry differs from
        // the last render.
        LogWindowLayoutPreviewIfChanged(items);
    }

    /// <summary>
    /// Builds a text signature from the canvas size, the risk and fx preview rectangles, and the
    /// saved anchors, and logs only when that signature changes, so repeated renders with the same
    /// layout stay silent.
    /// </summary>
    private void LogWindowLayoutPreviewIfChanged(IReadOnlyList<WindowLayoutPreviewItem> items)
    {
        var risk = items.FirstOrDefault(item => item.Target == WindowPlacementTarget.Risk);
        var fx = items.FirstOrDefault(item => item.Target == WindowPlacementTarget.Fx);
        var riskRect = risk?.Rect ?? Rect.Empty;
        var fxRect = fx?.Rect ?? Rect.Empty;
        // Rectangles are rounded to one decimal and anchors to four, so tiny floating-point jitter
        // below that precision does not trigger a log line. A missing target is written using
        // Rect.Empty's values.
        var signature =
            $"{WindowLayoutPreviewCanvas?.Width:F1}x{WindowLayoutPreviewCanvas?.Height:F1}|" +
            $"risk={riskRect.X:F1},{riskRect.Y:F1},{riskRect.Width:F1},{riskRect.Height:F1}|" +
            $"fx={fxRect.X:F1},{fxRect.Y:F1},{fxRect.Width:F1},{fxRect.Height:F1}|" +
            $"riskAnchor={ViewModel.RiskWindowAnchor.CenterX:F4},{ViewModel.RiskWindowAnchor.CenterY:F4}|" +
            $"fxAnchor={ViewModel.FxWindowAnchor.CenterX:F4},{ViewModel.FxWindowAnchor.CenterY:F4}";
        if (string.Equals(_lastWindowLayoutPreviewSignature, signature, StringComparison.Ordinal))
        {
            return;
        }

        _lastWindowLayoutPreviewSignature = signature;
        _logger.Info(
            $"Window layout preview resolved: " +
            $"canvas={WindowLayoutPreviewCanvas?.Width:F1}x{WindowLayoutPreviewCanvas?.Height:F1}, " +
            $"savedRiskAnchor={ViewModel.RiskWindowAnchor.CenterX:F4},{ViewModel.RiskWindowAnchor.CenterY:F4}, " +
            $"savedFxAnchor={ViewModel.FxWindowAnchor.CenterX:F4},{ViewModel.FxWindowAnchor.CenterY:F4}, " +
            $"riskPreview={riskRect.Width:F1}x{riskRect.Height:F1}@{riskRect.X:F1},{riskRect.Y:F1}, " +
            $"fxPreview={fxRect.Width:F1}x{fxRect.Height:F1}@{fxRect.X:F1},{fxRect.Y:F1}.");
    }

    /// <summary>
    /// Resets the preview canvas and loads the background bitmap for mapPath. Afterwards the
    /// initialized flag and the stored path let RenderWindowLayoutPreview skip this work until the
    /// path changes.
    /// </summary>
    private void InitializeWindowLayoutPreview(string mapPath)
    {
        if (WindowLayoutPreviewCanvas is null || WindowLayoutPreviewBackgroundImage is null || WindowLayoutPreviewViewport is null)
        {
            return;
        }

        ApplyWindowLayoutPreviewViewport();

        // Block borders live in the canvas's children, so the block and item caches are cleared
        // together with it to keep them in step.
        WindowLayoutPreviewCanvas.Children.Clear();
        _windowLayoutPreviewBlocks.Clear();
        _windowLayoutPreviewItemsByTarget.Clear();

        if (File.Exists(mapPath))
        {
            // Decodes at the viewport's size rounded to whole pixels, at least 1. For example, a
            // 479.6-wide viewport decodes at 480.
            WindowLayoutPreviewBackgroundImage.Source = CreateDecodedBitmapImage(
                mapPath,
                Math.Max(1, (int)Math.Round(WindowLayoutPreviewViewport.Width)),
                Math.Max(1, (int)Math.Round(WindowLayoutPreviewViewport.Height)));
            WindowLayoutPreviewBackgroundImage.Opacity = 1;
        }
        else
        {
            // With no file on disk, the background is left empty, but the path is still stored
            // below, so a missing file is not checked again on every render.
            WindowLayoutPreviewBackgroundImage.Source = null;
        }

        _windowLayoutPreviewBackgroundPath = mapPath;
        _windowLayoutPreviewInitialized = true;
    }

    /// <summary>
    /// Looks for the first map file that exists: the settings map, then the widget map, then the
    /// light map.
    /// </summary>
    private string ResolveWindowLayoutPreviewBackgroundPath()
    {
        var settingsPath = RuntimePaths.ResolveContentPath(_settings.SettingsMapPath);
        if (File.Exists(settingsPath))
        {
            return settingsPath;
        }

        var widgetPath = RuntimePaths.ResolveContentPath(_settings.WidgetMapPath);
        if (File.Exists(widgetPath))
        {
            return widgetPath;
        }

        // The light map path is returned even if that file does not exist;
        // InitializeWindowLayoutPreview then shows no background.
        return RuntimePaths.ResolveContentPath(_settings.LightMapPath);
    }

    /// <summary>
    /// Sizes the viewport, background, block canvas and mask canvas to the resolved canvas size,
    /// and hands the same geometry to the view model so that block rectangles are computed in the
    /// same coordinate space.
    /// </summary>
    private void ApplyWindowLayoutPreviewViewport()
    {
        if (WindowLayoutPreviewViewport is null || WindowLayoutPreviewBackgroundImage is null || WindowLayoutPreviewCanvas is null || WindowLayoutPreviewMaskCanvas is null)
        {
            return;
        }

        var previewCanvas = ResolveWindowLayoutPreviewCanvas();
        WindowLayoutPreviewViewport.Width = previewCanvas.CanvasWidth;
        WindowLayoutPreviewViewport.Height = previewCanvas.CanvasHeight;
        // The clip cuts off the background, which the crop step enlarges beyond the canvas.
        WindowLayoutPreviewViewport.Clip = new RectangleGeometry
        {
            Rect = new Rect(0, 0, previewCanvas.CanvasWidth, previewCanvas.CanvasHeight),
        };
        WindowLayoutPreviewBackgroundImage.Width = previewCanvas.CanvasWidth;
        WindowLayoutPreviewBackgroundImage.Height = previewCanvas.CanvasHeight;
        // Overrides the width and height just set with the enlarged size that shows only the work
        // area.
        ApplyWindowLayoutPreviewBackgroundCrop(previewCanvas);
        WindowLayoutPreviewCanvas.Width = previewCanvas.CanvasWidth;
        WindowLayoutPreviewCanvas.Height = previewCanvas.CanvasHeight;
        WindowLayoutPreviewMaskCanvas.Width = previewCanvas.CanvasWidth;
        WindowLayoutPreviewMaskCanvas.Height = previewCanvas.CanvasHeight;
        WindowLayoutPreviewMaskCanvas.Children.Clear();

        ViewModel.SetWindowLayoutPreviewViewport(
            previewCanvas.CanvasWidth,
            previewCanvas.CanvasHeight,
            previewCanvas.SharedWidth,
            previewCanvas.SharedHeight,
            previewCanvas.ViewportX,
            previewCanvas.ViewportY,
            previewCanvas.ViewportWidth,
            previewCanvas.ViewportHeight);
    }

    /// <summary>
    /// Darkens the parts of a width × height area that fall outside the work-area viewport, using
    /// four bands (top, bottom, left, right), and draws a thin edge line at each inner border.
    /// </summary>
    private void RenderWindowLayoutPreviewMask(double width, double height)
    {
        if (WindowLayoutPreviewMaskCanvas is null)
        {
            return;
        }

        WindowLayoutPreviewMaskCanvas.Children.Clear();

        var viewport = ResolveClockCityMapViewport();
        // For example, with height 400, y 0 and height ratio 0.95, the top band has height 0 and
        // is skipped, and the bottom band starts at 380 with height 20.
        AddWindowLayoutPreviewMaskRect(0, 0, width, height * viewport.y);
        AddWindowLayoutPreviewMaskRect(0, height * (viewport.y + viewport.height), width, height * Math.Max(0, 1 - viewport.y - viewport.height));
        AddWindowLayoutPreviewMaskRect(0, 0, width * viewport.x, height);
        AddWindowLayoutPreviewMaskRect(width * (viewport.x + viewport.width), 0, width * Math.Max(0, 1 - viewport.x - viewport.width), height);

        // Edge lines are drawn only where the work area stops short of the screen edge. The 0.999
        // bound keeps a line from being drawn when rounding leaves the ratio just under 1.
        if (viewport.y > 0)
        {
            AddWindowLayoutPreviewMaskLine(0, height * viewport.y, width, horizontal: true);
        }

        if (viewport.y + viewport.height < 0.999)
        {
            AddWindowLayoutPreviewMaskLine(0, height * (viewport.y + viewport.height), width, horizontal: true);
        }

        if (viewport.x > 0)
        {
            AddWindowLayoutPreviewMaskLine(width * viewport.x, 0, height, horizontal: false);
        }

        if (viewport.x + viewport.width < 0.999)
        {
            AddWindowLayoutPreviewMaskLine(width * (viewport.x + viewport.width), 0, height, horizontal: false);
        }
    }

    /// <summary>
    /// Scales and shifts the background so the work-area fraction of the map fills the canvas
    /// exactly.
    /// </summary>
    private void ApplyWindowLayoutPreviewBackgroundCrop((double ViewportX, double ViewportY, double ViewportWidth, double ViewportHeight, double CanvasWidth, double CanvasHeight, int SharedWidth, int SharedHeight) viewport)
    {
        if (WindowLayoutPreviewBackgroundImage is null)
        {
            return;
        }

        // Tiny minimums keep zero or negative ratios from dividing by zero.
        var viewportWidth = Math.Max(0.0001, viewport.ViewportWidth);
        var viewportHeight = Math.Max(0.0001, viewport.ViewportHeight);
        var expandedWidth = viewport.CanvasWidth / viewportWidth;
        var expandedHeight = viewport.CanvasHeight / viewportHeight;
        // For example, with canvas width 480, ViewportWidth 0.5 and ViewportX 0.25, the image is
        // 960 wide and moved by −240, so the map point at 25% lands at canvas x 0.
        var translateX = -(viewport.ViewportX / viewportWidth) * viewport.CanvasWidth;
        var translateY = -(viewport.ViewportY / viewportHeight) * viewport.CanvasHeight;

        WindowLayoutPreviewBackgroundImage.Width = expandedWidth;
        WindowLayoutPreviewBackgroundImage.Height = expandedHeight;
        // Left/top alignment makes the translation measure from the canvas origin rather than from
        // a centered image.
        WindowLayoutPreviewBackgroundImage.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
        WindowLayoutPreviewBackgroundImage.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top;
        WindowLayoutPreviewBackgroundImage.RenderTransform = new Microsoft.UI.Xaml.Media.TranslateTransform
        {
            X = translateX,
            Y = translateY,
        };
    }

    /// <summary>
    /// Adds one partly transparent filled Border (alpha 176 of 255) at the given canvas position.
    /// </summary>
    private void AddWindowLayoutPreviewMaskRect(double left, double top, double width, double height)
    {
        // Bands of half a pixel or less are skipped, which also drops the zero-size bands of a
        // full-screen work area.
        if (WindowLayoutPreviewMaskCanvas is null || width <= 0.5 || height <= 0.5)
        {
            return;
        }

        var rect = new Border
        {
            Width = width,
            Height = height,
            Background = new SolidColorBrush(ColorHelper.FromArgb(176, 20, 24, 31)),
        };
        Canvas.SetLeft(rect, left);
        Canvas.SetTop(rect, top);
        WindowLayoutPreviewMaskCanvas.Children.Add(rect);
    }

    /// <summary>
    /// Adds a 1-pixel-thick Border along the given length, horizontal or vertical, with a lower
    /// alpha than the mask bands.
    /// </summary>
    private void AddWindowLayoutPreviewMaskLine(double left, double top, double length, bool horizontal)
    {
        if (WindowLayoutPreviewMaskCanvas is null || length <= 0.5)
        {
            return;
        }

        var line = new Border
        {
            Width = horizontal ? length : 1,
            Height = horizontal ? 1 : length,
            Background = new SolidColorBrush(ColorHelper.FromArgb(120, 150, 170, 198)),
        };
        Canvas.SetLeft(line, left);
        Canvas.SetTop(line, top);
        WindowLayoutPreviewMaskCanvas.Children.Add(line);
    }

    /// <summary>
    /// Returns the work area as fractions of the monitor and falls back to the whole area (0, 0, 1,
    /// 1) when the display cannot be resolved or any step throws.
    /// </summary>
    private (double x, double y, double width, double height) ResolveClockCityMapViewport()
    {
        try
        {
            var displayArea = ResolveWindowLayoutPreviewDisplayArea();
            if (displayArea is null)
            {
                return (0, 0, 1, 1);
            }

            return ResolveWindowLayoutPreviewWorkViewport(displayArea);
        }
        catch
        {
            return (0, 0, 1, 1);
        }
    }

    /// <summary>
    /// Gets the monitor that holds this window, falling back to the primary display; any exception
    /// yields null.
    /// </summary>
    private DisplayArea? ResolveWindowLayoutPreviewDisplayArea()
    {
        try
        {
            return DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Converts the work area into fractions of the outer bounds. For example, outer 1920×1080 at
    /// (0,0) with a work area of 1920×1040 gives (0, 0, 1, 0.963).
    /// </summary>
    private static (double x, double y, double width, double height) ResolveWindowLayoutPreviewWorkViewport(DisplayArea displayArea)
    {
        var outerBounds = displayArea.OuterBounds;
        var workArea = displayArea.WorkArea;
        if (outerBounds.Width <= 0 || outerBounds.Height <= 0)
        {
            return (0, 0, 1, 1);
        }

        // Offsets are clamped to 0..1. Sizes are clamped to 0.1..1, so a degenerate work area
        // cannot collapse the crop to nothing.
        var x = Math.Clamp((double)(workArea.X - outerBounds.X) / outerBounds.Width, 0, 1);
        var y = Math.Clamp((double)(workArea.Y - outerBounds.Y) / outerBounds.Height, 0, 1);
        var width = Math.Clamp((double)workArea.Width / outerBounds.Width, 0.1, 1);
        var height = Math.Clamp((double)workArea.Height / outerBounds.Height, 0.1, 1);
        return (x, y, width, height);
    }

    /// <summary>
    /// Works out the canvas geometry. The viewport fractions come from the shared render viewport
    /// when one resolves, and otherwise from the current display. The canvas height follows the
    /// shared outer aspect ratio.
    /// </summary>
    private (double ViewportX, double ViewportY, double ViewportWidth, double ViewportHeight, double CanvasWidth, double CanvasHeight, int SharedWidth, int SharedHeight) ResolveWindowLayoutPreviewCanvas()
    {
        try
        {
            var displayArea = ResolveWindowLayoutPreviewDisplayArea();
            // Without a shared viewport, the outer size defaults to 3840×2160, and each dimension
            // is at least 1.
            var sharedViewport = PreviewRenderSizeResolver.TryResolveSharedRenderViewport();
            var sharedWidth = Math.Max(1, sharedViewport?.OuterWidth ?? 3840);
            var sharedHeight = Math.Max(1, sharedViewport?.OuterHeight ?? 2160);
            (double X, double Y, double Width, double Height) viewport = sharedViewport.HasValue
                ? (
                    X: sharedViewport.Value.WorkLeftRatio,
                    Y: sharedViewport.Value.WorkTopRatio,
                    Width: sharedViewport.Value.WorkWidthRatio,
                    Height: sharedViewport.Value.WorkHeightRatio)
                : displayArea is null
                    ? ResolveClockCityMapViewport()
                    : ResolveWindowLayoutPreviewWorkViewport(displayArea);

            var sharedAspectRatio = sharedHeight > 0
                ? (double)sharedWidth / sharedHeight
                : 16d / 9d;
            var canvasWidth = WindowLayoutPreviewBaseWidth;
            // The width is fixed at WindowLayoutPreviewBaseWidth and the height follows the aspect
            // ratio. For example, with a base width of 480 and a 3840×2160 outer size, the height
            // is 270.
            var canvasHeight = Math.Max(1, canvasWidth / Math.Max(0.0001, sharedAspectRatio));

            return (viewport.X, viewport.Y, viewport.Width, viewport.Height, canvasWidth, canvasHeight, sharedWidth, sharedHeight);
        }
        catch (Exception ex)
        {
            // Any failure is logged and the whole viewport at the base width and height is used
            // instead, so rendering continues.
            _logger.Warn($"Window layout preview viewport fallback used: {ex.Message}");
            return (0, 0, 1, 1, WindowLayoutPreviewBaseWidth, WindowLayoutPreviewBaseHeight, 3840, 2160);
        }
    }

    /// <summary>
    /// The clock bar gets its own block. Other targets get a rounded Border with a centered, bold,
    /// wrapping label whose text is not set here. The target is stored in the block's Tag.
    /// </summary>
    private Border CreateWindowLayoutPreviewBlock(WindowPlacementTarget target)
    {
        if (target == WindowPlacementTarget.ClockBar)
        {
            return CreateClockBarWindowLayoutPreviewBlock();
        }

        var label = new TextBlock
        {
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            TextAlignment = Microsoft.UI.Xaml.TextAlignment.Center,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            TextWrapping = TextWrapping.WrapWholeWords,
            TextTrimming = TextTrimming.None,
        };

        var block = new Border
        {
            Tag = target,
            CornerRadius = new CornerRadius(WindowLayoutPreviewFloatingCornerRadius),
            Padding = new Thickness(14, 10, 14, 10),
            Child = label,
        };
        // Pressed, moved and released handlers carry out dragging. Capture loss and cancel share
        // the release handler, so an interrupted drag ends the same way as a normal release.
        block.PointerEntered += OnWindowLayoutPreviewBlockPointerEntered;
        block.PointerExited += OnWindowLayoutPreviewBlockPointerExited;
        block.PointerPressed += OnWindowLayoutPreviewBlockPointerPressed;
        block.PointerMoved += OnWindowLayoutPreviewBlockPointerMoved;
        block.PointerReleased += OnWindowLayoutPreviewBlockPointerReleased;
        block.PointerCaptureLost += OnWindowLayoutPreviewBlockPointerReleased;
        block.PointerCanceled += OnWindowLayoutPreviewBlockPointerReleased;
        return block;
    }
}
