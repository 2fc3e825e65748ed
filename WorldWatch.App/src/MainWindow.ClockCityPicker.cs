/*
 * Draws the city picker on the settings page. It has a world map on a canvas, with one marker per
 * clock city, a chip grid of the enabled cities under the map, and a three-column list of toggle
 * buttons. RenderClockCitySelectionMap builds the map background once per map path, then rebuilds
 * every marker and the chip grid. The marker dictionary mirrors the canvas children, so code that
 * clears one must clear the other. Clicking a list button flips the city's Enabled flag, asks for
 * a re-render and schedules an auto-save.
 */
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WorldWatch.App;

public sealed partial class MainWindow : Window
{
    private void ApplyWindowPlacementButtonState(Button button, bool isSelected)
    {
        // A null button is ignored so callers can pass optional buttons without checking them
        // first.
        if (button is null)
        {
            return;
        }

        var styleKey = isSelected
            ? "WindowPlacementSelectorButtonSelectedStyle"
            : "WindowPlacementSelectorButtonStyle";
        // If the resource is missing or is not a Style, the button keeps whatever style it already
        // has.
        if (RootLayout.Resources.TryGetValue(styleKey, out var styleObject) &&
            styleObject is Style style)
        {
            button.Style = style;
        }
    }

    private void ApplyTheme()
    {
        if (Content is FrameworkElement root)
        {
            // The theme is requested before the button-state methods run, so the styles they apply
            // take effect under the new theme.
            root.RequestedTheme = ViewModel.GetRequestedTheme();
        }

        ApplySelectorButtonStates();
        ApplyWindowPlacementButtonStates();
        ApplySectionButtonStates();
    }

    private void RenderClockCitySelectionMap()
    {
        if (ClockCityMapCanvas is null)
        {
            return;
        }

        // The base map must be ensured before markers are added, because rebuilding the base
        // clears every canvas child, markers included.
        var mapPath = WorldWatch.Settings.RuntimePaths.ResolveContentPath(_settings.SettingsMapPath);
        EnsureClockCityMapBase(mapPath);
        RenderClockCityMapMarkers();
        RenderClockCityMapSelectedCitiesList();
    }

    private void EnsureClockCityMapBase(string mapPath)
    {
        if (ClockCityMapCanvas is null)
        {
            return;
        }

        // The rebuild is skipped when the path matches case-insensitively and the canvas already
        // holds at least two children, normally the image and the overlay.
        if (string.Equals(_clockCityMapBackgroundPath, mapPath, StringComparison.OrdinalIgnoreCase) &&
            ClockCityMapCanvas.Children.Count >= 2)
        {
            return;
        }

        // Clearing the canvas also drops every marker, so the marker dictionary is cleared with it
        // to keep the two in step.
        ClockCityMapCanvas.Children.Clear();
        _clockCityMapMarkers.Clear();
        _clockCityMapBackgroundPath = mapPath;
        // The clip keeps the offset, oversized background image and any edge markers from drawing
        // outside the fixed map rectangle.
        ClockCityMapCanvas.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry
        {
            Rect = new Rect(0, 0, ClockCityMapWidth, ClockCityMapHeight),
        };

        // When the map file is missing, no image is added, and only the dark overlay is drawn.
        if (File.Exists(mapPath))
        {
            var projectionMetrics = ResolveClockCityMapProjectionMetrics();
            var image = new Image
            {
                Source = CreateDecodedBitmapImage(mapPath, 900, 540),
                Width = projectionMetrics.BackgroundWidth,
                Height = projectionMetrics.BackgroundHeight,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
                Opacity = 0.96,
            };
            // A negative projection offset shifts the image up and left, so the viewport's source
            // region fills the canvas from its origin.
            Canvas.SetLeft(image, projectionMetrics.OffsetX);
            Canvas.SetTop(image, projectionMetrics.OffsetY);
            ClockCityMapCanvas.Children.Add(image);
        }

        // The overlay is added after the image so it sits above it and tints it; markers added
        // later stack above both.
        ClockCityMapCanvas.Children.Add(new Border
        {
            Width = ClockCityMapWidth,
            Height = ClockCityMapHeight,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(52, 0, 0, 0)),
            CornerRadius = new CornerRadius(12),
        });
    }

    private void RenderClockCityMapMarkers()
    {
        if (ClockCityMapCanvas is null)
        {
            return;
        }

        // Only markers are removed, so the background image and overlay stay and the base is not
        // rebuilt.
        foreach (var marker in _clockCityMapMarkers.Values)
        {
            ClockCityMapCanvas.Children.Remove(marker);
        }

        _clockCityMapMarkers.Clear();
        foreach (var city in ViewModel.ClockCities)
        {
            AddClockCityMapMarker(city);
        }
    }

    private void AddClockCityMapMarker(ClockCityOptionViewModel city)
    {
        if (ClockCityMapCanvas is null)
        {
            return;
        }

        var definition = WorldWatch.Settings.ClockCityCatalog.GetDefinition(city.CityId);
        var point = ProjectClockCitySelectionMapPoint(definition);
        var marker = BuildClockCityMapMarker(city);
        // The marker's Width and Height are set explicitly when it is built, so they are known
        // here before layout and can centre it on the projected point.
        var width = marker.Width;
        var height = marker.Height;
        // Subtracting half the size centres the marker. For example, a 16-pixel marker at point
        // (200, 120) gets Left 192 and Top 112.
        Canvas.SetLeft(marker, point.X - (width / 2));
        Canvas.SetTop(marker, point.Y - (height / 2));
        ClockCityMapCanvas.Children.Add(marker);
        // Assigning by key replaces any existing entry for the same city id rather than adding a
        // duplicate.
        _clockCityMapMarkers[city.CityId] = marker;
    }

    /// <summary>
    /// Rebuilds the marker of a single city, so a state change such as hover does not redraw the
    /// whole map.
    /// </summary>
    private void RefreshClockCityMapMarker(string cityId)
    {
        if (ClockCityMapCanvas is null || string.IsNullOrWhiteSpace(cityId))
        {
            return;
        }

        // The old marker is removed first. If the city is no longer in the view model, the method
        // returns with that marker gone and no new one added.
        if (_clockCityMapMarkers.TryGetValue(cityId, out var existingMarker))
        {
            ClockCityMapCanvas.Children.Remove(existingMarker);
            _clockCityMapMarkers.Remove(cityId);
        }

        var city = ViewModel.ClockCities.FirstOrDefault(option => string.Equals(option.CityId, cityId, StringComparison.OrdinalIgnoreCase));
        if (city is null)
        {
            return;
        }

        AddClockCityMapMarker(city);
    }

    private void RenderClockCityMapSelectedCitiesList()
    {
        if (ClockCityMapSelectedCitiesGrid is null)
        {
            return;
        }

        // All rows, columns and children are cleared first, so the grid can be rebuilt from
        // scratch on every call.
        ClockCityMapSelectedCitiesGrid.Children.Clear();
        ClockCityMapSelectedCitiesGrid.RowDefinitions.Clear();
        ClockCityMapSelectedCitiesGrid.ColumnDefinitions.Clear();
        ClockCityMapSelectedCitiesGrid.Width = ClockCityMapWidth;
        ClockCityMapSelectedCitiesGrid.ColumnSpacing = 8;
        ClockCityMapSelectedCitiesGrid.RowSpacing = 8;

        // Only enabled cities appear as chips, ordered by the two parts of the map sort key.
        // OrderBy is stable, so ties keep the view model's order.
        var selectedCities = ViewModel.ClockCities
            .Where(city => city.Enabled)
            .Select(city => new { City = city, SortKey = GetMapSortKey(city.CityId) })
            .OrderBy(entry => entry.SortKey.Item1)
            .ThenBy(entry => entry.SortKey.Item2)
            .Select(entry => entry.City)
            .ToList();
        // With no enabled cities, the grid is left empty with no row or column definitions.
        if (selectedCities.Count == 0)
        {
            return;
        }

        // The chip grid is fixed at five star-width columns and two auto-height rows, whatever the
        // number of selected cities.
        const int columnCount = 5;
        const int rowCount = 2;
        for (var column = 0; column < columnCount; column++)
        {
            ClockCityMapSelectedCitiesGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
        }

        for (var row = 0; row < rowCount; row++)
        {
            ClockCityMapSelectedCitiesGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto,
            });
        }

        for (var index = 0; index < selectedCities.Count; index++)
        {
            var city = selectedCities[index];
            var chip = BuildClockCityMapSelectedCityChip(city);
            // Chips fill row by row. For example, index 7 goes to column 2 and row min(1, 1) = 1.
            // Because the row is capped at 1, indexes from 10 on reuse the cells of the second
            // row.
            Grid.SetColumn(chip, index % columnCount);
            Grid.SetRow(chip, Math.Min(rowCount - 1, index / columnCount));
            ClockCityMapSelectedCitiesGrid.Children.Add(chip);
        }
    }

    private Border BuildClockCityMapSelectedCityChip(ClockCityOptionViewModel city)
    {
        // Fixed cities use the same shared fixed-chip colours as the list buttons, so they look
        // alike in both places.
        var backgroundColor = city.IsFixed
            ? FixedCityChipBackgroundColor
            : Microsoft.UI.ColorHelper.FromArgb(218, 28, 50, 88);
        var borderColor = city.IsFixed
            ? FixedCityChipBorderColor
            : Microsoft.UI.ColorHelper.FromArgb(255, 144, 196, 255);

        return new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = ShouldLowerClockCityMapSelectedChip(city.CityId)
                ? new Thickness(0, 2, 0, 0)
                : new Thickness(0),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(backgroundColor),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(borderColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            MinHeight = 36,
            Padding = new Thickness(10, 3, 10, 3),
            Child = new TextBlock
            {
                Text = city.DisplayName,
                FontSize = 12.5,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>
    /// The match is exact and case-sensitive on these literal ids. Any other id, null included,
    /// returns false.
    /// </summary>
    private static bool ShouldLowerClockCityMapSelectedChip(string cityId)
    {
        return cityId is "london" or "rome" or "dubai" or "sydney" or "honolulu" or "los_angeles";
    }

    private WorldWatch.Settings.ClockMapPoint ProjectClockCitySelectionMapPoint(WorldWatch.Settings.ClockCityDefinition definition)
    {
        var projectionMetrics = ResolveClockCityMapProjectionMetrics();
        // The city is first projected into the coordinates of the background image, using the
        // image's width and height.
        var wallpaperPoint = WorldWatch.Settings.ClockCityMapLayout.ProjectWallpaperCityPoint(
            definition,
            projectionMetrics.BackgroundWidth,
            projectionMetrics.BackgroundHeight);
        var visualOffset = WorldWatch.Settings.ClockCityMapLayout.GetSelectionMarkerOffset(
            definition.CityId,
            ClockCityMapWidth,
            ClockCityMapHeight);
        // The canvas point is the image-space point, plus the image's placement offset, plus a
        // per-city visual offset given in canvas size.
        return new WorldWatch.Settings.ClockMapPoint(
            wallpaperPoint.X + projectionMetrics.OffsetX + visualOffset.X,
            wallpaperPoint.Y + projectionMetrics.OffsetY + visualOffset.Y);
    }

    private ClockCityMapProjectionMetrics ResolveClockCityMapProjectionMetrics()
    {
        var viewport = ResolveClockCityMapViewport();
        // Clamping to 0.0001 keeps a zero or negative viewport size from causing a division by
        // zero in the scale.
        var safeSourceWidth = Math.Max(0.0001d, viewport.width);
        var safeSourceHeight = Math.Max(0.0001d, viewport.height);
        // The display scale evaluates to 1, so the visible source size and offset equal the
        // viewport's source rectangle.
        var safeDisplayScale = Math.Max(0.0001d, 1d);
        var visibleSourceWidth = safeSourceWidth * safeDisplayScale;
        var visibleSourceHeight = safeSourceHeight;
        // The scale maps the visible source region onto the canvas. For example, a source rect at
        // X 100 with width 400 on an 800-wide map gives scaleX 2 and offsetX −200, so source X 100
        // lands at canvas X 0.
        var scaleX = ClockCityMapWidth / visibleSourceWidth;
        var scaleY = ClockCityMapHeight / visibleSourceHeight;
        var sourceOffsetX = 0d + (viewport.x * safeDisplayScale);
        var sourceOffsetY = viewport.y;
        var offsetX = -(sourceOffsetX * scaleX);
        var offsetY = -(sourceOffsetY * scaleY);
        return new ClockCityMapProjectionMetrics(scaleX, scaleY, offsetX, offsetY);
    }

    private Microsoft.UI.Xaml.FrameworkElement BuildClockCityMapMarker(ClockCityOptionViewModel city)
    {
        const double markerSize = 16;
        const double markerStrokeThickness = 1.2;
        const double markerHighlightSize = 8;
        // Hover is matched case-insensitively against the single hovered id, so at most one city
        // is drawn hovered.
        var isHovered = string.Equals(_hoveredClockCityId, city.CityId, StringComparison.OrdinalIgnoreCase);
        // Each palette picks by priority: fixed first, then enabled, then disabled, so a fixed
        // city keeps its fixed colours even when Enabled is false.
        var canvasColor = city.IsFixed
            ? Microsoft.UI.ColorHelper.FromArgb(255, 255, 206, 84)
            : city.Enabled
                ? Microsoft.UI.ColorHelper.FromArgb(255, 111, 177, 255)
                : Microsoft.UI.ColorHelper.FromArgb(255, 139, 148, 163);
        var ringColor = city.IsFixed
            ? Microsoft.UI.ColorHelper.FromArgb(255, 255, 226, 156)
            : city.Enabled
                ? Microsoft.UI.ColorHelper.FromArgb(255, 164, 208, 255)
                : Microsoft.UI.ColorHelper.FromArgb(180, 95, 106, 125);
        var accentColor = city.IsFixed
            ? Microsoft.UI.ColorHelper.FromArgb(196, 255, 228, 152)
            : city.Enabled
                ? Microsoft.UI.ColorHelper.FromArgb(188, 196, 228, 255)
                : Microsoft.UI.ColorHelper.FromArgb(156, 232, 238, 248);
        // Enabled and fixed cities keep their own colours when hovered. Disabled cities switch to
        // near-white colours so the hover still stands out.
        var highlightColor = city.IsFixed || city.Enabled
            ? canvasColor
            : Microsoft.UI.ColorHelper.FromArgb(255, 255, 255, 255);
        var highlightRingColor = city.IsFixed || city.Enabled
            ? ringColor
            : Microsoft.UI.ColorHelper.FromArgb(255, 244, 248, 255);
        var glowColor = city.IsFixed || city.Enabled
            ? accentColor
            : Microsoft.UI.ColorHelper.FromArgb(220, 255, 255, 255);
        // Hover enlarges the marker from 16 to 24 pixels, the stroke from 1.2 to 1.8 and the
        // centre dot from 8 to 10.
        var renderedMarkerSize = isHovered ? markerSize + 8 : markerSize;
        var renderedMarkerRadius = renderedMarkerSize / 2;
        var renderedMarkerStrokeThickness = isHovered ? markerStrokeThickness + 0.6 : markerStrokeThickness;
        var renderedHighlightSize = isHovered ? markerHighlightSize + 2 : markerHighlightSize;
        var renderedHighlightRadius = renderedHighlightSize / 2;
        // The marker is dimmed to 0.45 only when the city cannot be enabled and is neither enabled
        // nor fixed.
        var markerOpacity = city.CanEnable || city.Enabled || city.IsFixed ? 1.0 : 0.45;
        // The marker is three layers stacked in a Grid: an outer glow, a ring and a centred dot.
        // The root's size sets the width that AddClockCityMapMarker uses to centre it.
        var markerRoot = new Grid
        {
            Width = renderedMarkerSize,
            Height = renderedMarkerSize,
            Opacity = markerOpacity,
        };
        markerRoot.Children.Add(new Border
        {
            Width = renderedMarkerSize,
            Height = renderedMarkerSize,
            CornerRadius = new CornerRadius(renderedMarkerRadius),
            Background = isHovered
                ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb((byte)(city.IsFixed || city.Enabled ? 42 : 56), glowColor.R, glowColor.G, glowColor.B))
                : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(0, 0, 0, 0)),
        });
        markerRoot.Children.Add(new Border
        {
            Width = renderedMarkerSize,
            Height = renderedMarkerSize,
            CornerRadius = new CornerRadius(renderedMarkerRadius),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                isHovered
                    ? Microsoft.UI.ColorHelper.FromArgb(94, highlightRingColor.R, highlightRingColor.G, highlightRingColor.B)
                    : Microsoft.UI.ColorHelper.FromArgb(42, ringColor.R, ringColor.G, ringColor.B)),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(isHovered ? highlightRingColor : ringColor),
            BorderThickness = new Thickness(renderedMarkerStrokeThickness),
        });
        // The dot is smaller than the Grid and centred in it, so the ring shows around it.
        markerRoot.Children.Add(new Border
        {
            Width = renderedHighlightSize,
            Height = renderedHighlightSize,
            CornerRadius = new CornerRadius(renderedHighlightRadius),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                isHovered
                    ? highlightColor
                    : canvasColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });
        return markerRoot;
    }

    private void RenderClockCitySelectionList()
    {
        if (ClockCityListGrid is null)
        {
            return;
        }

        ClockCityListGrid.Children.Clear();
        ClockCityListGrid.RowDefinitions.Clear();
        ClockCityListGrid.ColumnDefinitions.Clear();
        ClockCityListGrid.RowSpacing = 4;
        ClockCityListGrid.ColumnSpacing = 12;

        const int columnCount = 3;
        // Rows come from the rounded-up quotient. For example, 10 cities give ceil(10 / 3) = 4
        // rows.
        var rowCount = (int)Math.Ceiling(ViewModel.ClockCities.Count / (double)columnCount);

        for (var column = 0; column < columnCount; column++)
        {
            ClockCityListGrid.ColumnDefinitions.Add(new ColumnDefinition());
        }

        for (var row = 0; row < rowCount; row++)
        {
            ClockCityListGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto,
            });
        }

        // The list shows every city, enabled or not, in the same sort-key order as the chip grid.
        var orderedCities = ViewModel.ClockCities
            .Select(city => new { City = city, SortKey = GetMapSortKey(city.CityId) })
            .OrderBy(entry => entry.SortKey.Item1)
            .ThenBy(entry => entry.SortKey.Item2)
            .Select(entry => entry.City)
            .ToList();

        for (var index = 0; index < orderedCities.Count; index++)
        {
            var city = orderedCities[index];
            var button = BuildClockCityListButton(city);
            // The buttons fill column by column. With 4 rows, index 5 goes to column 1 and row 1,
            // and the last column holds only 2 buttons. With no cities, rowCount is 0, but the
            // loop never runs, so no division takes place.
            var column = index / rowCount;
            var row = index % rowCount;
            Grid.SetColumn(button, column);
            Grid.SetRow(button, row);
            ClockCityListGrid.Children.Add(button);
        }
    }

    private Button BuildClockCityListButton(ClockCityOptionViewModel city)
    {
        // Only the left and right padding of the computed style are used. The top and bottom are
        // replaced by 4 when chipPadding is built.
        var (padding, fontSize) = ResolveClockCityListLabelStyle(city.DisplayName);
        // A fixed city always shows as selected, and a city that can be enabled, is enabled or is
        // fixed counts as applicable.
        var isChipSelected = city.Enabled || city.IsFixed;
        var isApplicable = city.CanEnable || city.Enabled || city.IsFixed;
        var isFixed = city.IsFixed;
        // Fixed cities use the fixed-chip colours directly. Other cities resolve an active or
        // inactive resource key, with a matching fallback colour.
        var backgroundColor = isFixed
            ? FixedCityChipBackgroundColor
            : ResolveSegmentedSelectorColor(
                isChipSelected ? "SegmentedSelectorActiveBackgroundBrush" : "SegmentedSelectorInactiveBackgroundBrush",
                isChipSelected ? SegmentedSelectorActiveBackgroundColor : SegmentedSelectorInactiveBackgroundColor);
        var borderColor = isFixed
            ? FixedCityChipBorderColor
            : ResolveSegmentedSelectorColor(
                isChipSelected ? "SegmentedSelectorActiveBorderBrush" : "SegmentedSelectorInactiveBorderBrush",
                isChipSelected ? SegmentedSelectorActiveBorderColor : SegmentedSelectorInactiveBorderColor);
        var foregroundColor = isFixed
            ? FixedCityChipForegroundColor
            : ResolveSegmentedSelectorColor(
                isChipSelected ? "SegmentedSelectorActiveForegroundBrush" : "SegmentedSelectorInactiveForegroundBrush",
                isChipSelected ? SegmentedSelectorActiveForegroundColor : SegmentedSelectorInactiveForegroundColor);
        var chipPadding = new Thickness(padding.Left, 4, padding.Right, 4);
        var inapplicableAlpha = (byte)170;

        // The visible chip is a Border inside a transparent, borderless button, so the button
        // handles clicks and pointer events while the chip draws the look.
        var chip = new Border
        {
            Margin = new Thickness(0, 1, 0, 1),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(ApplyAlpha(
                backgroundColor,
                isApplicable ? (byte)255 : inapplicableAlpha)),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(ApplyAlpha(
                borderColor,
                isApplicable ? (byte)255 : inapplicableAlpha)),
            BorderThickness = isChipSelected ? new Thickness(2) : new Thickness(1),
            CornerRadius = new CornerRadius(11),
            MinHeight = 38,
            Padding = chipPadding,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = new TextBlock
            {
                Text = city.DisplayName,
                FontSize = fontSize,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(ApplyAlpha(foregroundColor, isApplicable ? (byte)255 : (byte)190)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Left,
            },
        };

        var button = new Button
        {
            Tag = city,
            MinHeight = 40,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Opacity = 1.0,
            Content = chip,
        };
        button.Click += OnClockCityListButtonClicked;
        button.PointerEntered += OnClockCityListButtonPointerEntered;
        button.PointerExited += OnClockCityListButtonPointerExited;
        // A canceled pointer uses the same handler as leaving, so the hover state is cleared
        // either way.
        button.PointerCanceled += OnClockCityListButtonPointerExited;
        return button;
    }

    private static (Thickness Padding, double FontSize) ResolveClockCityListLabelStyle(string displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return (new Thickness(14, 3, 12, 3), 15);
        }

        // Names containing any non-ASCII, non-whitespace character keep the default 15-point
        // style, however long they are.
        if (!displayName.All(ch => ch <= 127 || char.IsWhiteSpace(ch)))
        {
            return (new Thickness(14, 3, 12, 3), 15);
        }

        // ASCII names are shrunk by length. For example, a 12-character name gets 12.5 points with
        // 8/6 side padding, and a 10- or 11-character name gets 13.5 points with 10/8.
        if (displayName.Length >= 12)
        {
            return (new Thickness(8, 3, 6, 3), 12.5);
        }

        if (displayName.Length >= 10)
        {
            return (new Thickness(10, 3, 8, 3), 13.5);
        }

        return (new Thickness(14, 3, 12, 3), 15);
    }

    private void OnClockCityListButtonClicked(object sender, RoutedEventArgs e)
    {
        // Toggling works only in full mode. Otherwise the click does nothing.
        if (!ViewModel.IsFullMode)
        {
            return;
        }

        // Fixed cities cannot be toggled, as well as any sender that is not a button tagged with a
        // city.
        if (sender is not Button button || button.Tag is not ClockCityOptionViewModel city || city.IsFixed)
        {
            return;
        }

        // The flag is flipped first, so the render and the auto-save both see the new state.
        city.Enabled = !city.Enabled;
        RequestClockCitySelectionRender();
        ScheduleAutoSave();
    }
}
