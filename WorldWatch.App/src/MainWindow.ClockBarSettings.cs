/*
 * Builds and restyles the clock-bar block in the window-layout preview, and restyles the other
 * preview blocks for normal, hovered and selected states. CreateClockBarWindowLayoutPreviewBlock
 * builds a nested grid, stores its parts in a ClockBarPreviewVisual on the shell's Tag, and wires
 * pointer handlers to the block. ApplyWindowLayoutPreviewItem styles a block from a
 * WindowLayoutPreviewItem and sends clock-bar items to their own styler. Pointer enter and exit
 * look the item up through a per-target cache, which is rebuilt from the view model on a miss,
 * then reapply the style with the hover flag set or cleared. Both handlers do nothing while a drag
 * is in progress.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Linq;
using WorldWatch.Data;
using WorldWatch.Settings;
using Windows.Foundation;

namespace WorldWatch.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The shell has three columns: a date column, a centre column and a right column. The outer
    /// two start at zero pixels, so the centre star column fills the bar. The returned block's Tag
    /// is the ClockBar target, which the pointer handlers read back.
    /// </summary>
    private Border CreateClockBarWindowLayoutPreviewBlock()
    {
        var leftColumn = new ColumnDefinition
        {
            Width = new GridLength(0, GridUnitType.Pixel)
        };
        var centerColumn = new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        };
        var rightColumn = new ColumnDefinition
        {
            Width = new GridLength(0, GridUnitType.Pixel)
        };

        // dateText spans both rows of dateGrid, while weekdayText sits only in row 1, so when both
        // are shown the weekday overlaps the lower half of the date cell.
        var dateText = CreateClockBarPreviewLabelText();
        var weekdayText = CreateClockBarPreviewLabelText();
        // This is a 1-pixel right-aligned divider. It spans both rows further down, so it runs the
        // full height of the date area.
        var dividerBorder = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch,
            Width = 1,
            Opacity = 0.42d
        };
        var dateGrid = new Grid();
        dateGrid.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(1, GridUnitType.Star)
        });
        dateGrid.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(1, GridUnitType.Star)
        });
        dateGrid.Children.Add(dateText);
        Grid.SetRow(dateText, 0);
        Grid.SetRowSpan(dateText, 2);
        dateGrid.Children.Add(weekdayText);
        Grid.SetRow(weekdayText, 1);
        dateGrid.Children.Add(dividerBorder);
        Grid.SetRowSpan(dividerBorder, 2);
        var dateGroup = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            Child = dateGrid
        };
        Grid.SetColumn(dateGroup, 0);

        // The centre is a 3×2 grid with one column per city and time pair. Row 0 holds the cities
        // and row 1 the times.
        var centerGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        centerGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        centerGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        centerGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        centerGrid.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(1, GridUnitType.Star)
        });
        centerGrid.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(1, GridUnitType.Star)
        });
        Grid.SetColumn(centerGrid, 1);

        // The label spans all six cells and centres over the same space the city and time texts
        // use. Visibility decides which one shows.
        var labelText = CreateClockBarPreviewLabelText();
        centerGrid.Children.Add(labelText);
        Grid.SetColumn(labelText, 0);
        Grid.SetColumnSpan(labelText, 3);
        Grid.SetRow(labelText, 0);
        Grid.SetRowSpan(labelText, 2);

        // true gives the SemiBold city style and false gives the Bold time style, matching the row
        // each text is placed in below.
        var primaryCityText = CreateClockBarPreviewText(true);
        var primaryTimeText = CreateClockBarPreviewText(false);
        var secondaryCityText = CreateClockBarPreviewText(true);
        var secondaryTimeText = CreateClockBarPreviewText(false);
        var tertiaryCityText = CreateClockBarPreviewText(true);
        var tertiaryTimeText = CreateClockBarPreviewText(false);
        centerGrid.Children.Add(primaryCityText);
        Grid.SetColumn(primaryCityText, 0);
        Grid.SetRow(primaryCityText, 0);
        centerGrid.Children.Add(primaryTimeText);
        Grid.SetColumn(primaryTimeText, 0);
        Grid.SetRow(primaryTimeText, 1);
        centerGrid.Children.Add(secondaryCityText);
        Grid.SetColumn(secondaryCityText, 1);
        Grid.SetRow(secondaryCityText, 0);
        centerGrid.Children.Add(secondaryTimeText);
        Grid.SetColumn(secondaryTimeText, 1);
        Grid.SetRow(secondaryTimeText, 1);
        centerGrid.Children.Add(tertiaryCityText);
        Grid.SetColumn(tertiaryCityText, 2);
        Grid.SetRow(tertiaryCityText, 0);
        centerGrid.Children.Add(tertiaryTimeText);
        Grid.SetColumn(tertiaryTimeText, 2);
        Grid.SetRow(tertiaryTimeText, 1);

        // This border is invisible and ignores hit tests, so it takes no visible space or pointer
        // input in the right column. That column is zero pixels wide at start.
        var rightBalancer = new Border
        {
            Opacity = 0,
            IsHitTestVisible = false
        };
        Grid.SetColumn(rightBalancer, 2);

        var shell = new Grid();
        shell.ColumnDefinitions.Add(leftColumn);
        shell.ColumnDefinitions.Add(centerColumn);
        shell.ColumnDefinitions.Add(rightColumn);
        shell.Children.Add(dateGroup);
        shell.Children.Add(centerGrid);
        shell.Children.Add(rightBalancer);
        // Keeping every part in the Tag lets ApplyClockBarWindowLayoutPreviewItem reach them
        // without walking the visual tree. Any new part must be added here and to
        // ClockBarPreviewVisual.
        shell.Tag = new ClockBarPreviewVisual
        {
            LeftColumn = leftColumn,
            RightColumn = rightColumn,
            DateArea = dateGroup,
            DateGrid = dateGrid,
            DateDivider = dividerBorder,
            DateText = dateText,
            WeekdayText = weekdayText,
            CenterGrid = centerGrid,
            LabelText = labelText,
            PrimaryCityText = primaryCityText,
            PrimaryTimeText = primaryTimeText,
            SecondaryCityText = secondaryCityText,
            SecondaryTimeText = secondaryTimeText,
            TertiaryCityText = tertiaryCityText,
            TertiaryTimeText = tertiaryTimeText
        };

        var block = new Border
        {
            Tag = WindowPlacementTarget.ClockBar,
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(0),
            Child = shell
        };
        // These are the same handlers the other preview blocks use. They find the item through the
        // Tag set above.
        block.PointerEntered += OnWindowLayoutPreviewBlockPointerEntered;
        block.PointerExited += OnWindowLayoutPreviewBlockPointerExited;
        block.PointerPressed += OnWindowLayoutPreviewBlockPointerPressed;
        block.PointerMoved += OnWindowLayoutPreviewBlockPointerMoved;
        block.PointerReleased += OnWindowLayoutPreviewBlockPointerReleased;
        // Capture loss and cancel go through the release handler, so a drag ends the same way
        // however the pointer leaves.
        block.PointerCaptureLost += OnWindowLayoutPreviewBlockPointerReleased;
        block.PointerCanceled += OnWindowLayoutPreviewBlockPointerReleased;
        return block;

        // The text is centred, does not wrap and is cut with an ellipsis when it overflows its
        // cell.
        TextBlock CreateClockBarPreviewLabelText()
        {
            return new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        // Stretching across the cell lets TextAlignment.Center and ellipsis trimming work against
        // the full column width.
        TextBlock CreateClockBarPreviewText(bool isPrimaryRow)
        {
            return new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = isPrimaryRow ? FontWeights.SemiBold : FontWeights.Bold
            };
        }
    }

    /// <summary>
    /// Clock-bar items are handed off at once. Every other target is styled as a floating block
    /// positioned on a Canvas at item.Rect.
    /// </summary>
    private void ApplyWindowLayoutPreviewItem(Border block, WindowLayoutPreviewItem item, bool isHovered)
    {
        if (item.Target == WindowPlacementTarget.ClockBar)
        {
            ApplyClockBarWindowLayoutPreviewItem(block, item, isHovered);
            return;
        }

        // For the targets that reach this point, padding is 8 pixels on each side and 6 pixels on
        // top and bottom.
        block.Padding = item.Target == WindowPlacementTarget.ClockBar
            ? new Thickness(8, 3, 8, 3)
            : new Thickness(8, 6, 8, 6);
        block.CornerRadius = new CornerRadius(WindowLayoutPreviewFloatingCornerRadius);
        block.Width = item.Rect.Width;
        block.Height = item.Rect.Height;
        // Hover wins over selection, and an item that is neither hovered nor active gets the
        // inactive brush.
        block.Background = isHovered
            ? CreateWindowLayoutHoverBrush(item.BackgroundBrush)
            : item.IsActive
                ? CreateWindowLayoutSelectedBrush(item.BackgroundBrush)
                : CreateWindowLayoutInactiveBrush(item.BackgroundBrush);
        block.BorderBrush = isHovered
            ? CreateWindowLayoutHoverBorderBrush(item.BorderBrush)
            : item.IsActive
                ? CreateWindowLayoutSelectedBorderBrush(item.BorderBrush)
                : CreateWindowLayoutInactiveBorderBrush(item.BorderBrush);
        // Only BorderThickness.Left is read, and the result is applied uniformly. For example, a
        // base of 1 gives 1.45 on hover and 1.85 when active.
        block.BorderThickness = isHovered
            ? new Thickness(item.BorderThickness.Left + 0.45d)
            : item.IsActive
                ? new Thickness(item.BorderThickness.Left + 0.85d)
                : item.BorderThickness;
        // Hovered and enabled-active items are fully opaque, enabled-inactive items are 0.97, and
        // disabled, unhovered items are 0.74.
        block.Opacity = isHovered
            ? 1.0d
            : item.IsEnabled
                ? item.IsActive ? 1.0d : 0.97d
                : 0.74d;
        // Active blocks draw above the others when blocks overlap.
        Canvas.SetZIndex(block, item.IsActive ? 2 : 1);
        Canvas.SetLeft(block, item.Rect.X);
        Canvas.SetTop(block, item.Rect.Y);

        // Text is set only when the block's child is a single TextBlock. The clock-bar grid shell
        // never reaches this point.
        if (block.Child is TextBlock textBlock)
        {
            textBlock.Text = item.Label;
            textBlock.Foreground = item.TextBrush;
            // The font size is computed from the padding just set, so it must run after the
            // padding assignment.
            textBlock.FontSize = ResolveWindowLayoutPreviewFontSize(item, block.Padding);
            textBlock.LineHeight = item.Target == WindowPlacementTarget.ClockBar
                ? textBlock.FontSize * 1.15d
                : textBlock.FontSize * 1.25d;
            textBlock.FontFamily = new FontFamily("Segoe UI");
        }
    }

    /// <summary>
    /// Uses the same brush and opacity rules as the floating blocks, but with square corners, no
    /// padding, and borders only on the top and bottom edges.
    /// </summary>
    private void ApplyClockBarWindowLayoutPreviewItem(Border block, WindowLayoutPreviewItem item, bool isHovered)
    {
        block.Padding = new Thickness(0);
        block.CornerRadius = new CornerRadius(0);
        block.Width = item.Rect.Width;
        block.Height = item.Rect.Height;
        block.Background = isHovered
            ? CreateWindowLayoutHoverBrush(item.BackgroundBrush)
            : item.IsActive
                ? CreateWindowLayoutSelectedBrush(item.BackgroundBrush)
                : CreateWindowLayoutInactiveBrush(item.BackgroundBrush);
        block.BorderBrush = isHovered
            ? CreateWindowLayoutHoverBorderBrush(item.BorderBrush)
            : item.IsActive
                ? CreateWindowLayoutSelectedBorderBrush(item.BorderBrush)
                : CreateWindowLayoutInactiveBorderBrush(item.BorderBrush);
        // Uses the same hover and selection increments as the floating blocks: for example, a base
        // of 1 becomes 1.45 on hover and 1.85 when active.
        double borderThickness = isHovered
            ? item.BorderThickness.Left + 0.45d
            : item.IsActive
                ? item.BorderThickness.Left + 0.85d
                : item.BorderThickness.Left;
        block.BorderThickness = new Thickness(0d, borderThickness, 0d, borderThickness);
        block.Opacity = isHovered
            ? 1.0d
            : item.IsEnabled
                ? item.IsActive ? 1.0d : 0.97d
                : 0.74d;
        Canvas.SetZIndex(block, item.IsActive ? 2 : 1);
        Canvas.SetLeft(block, item.Rect.X);
        Canvas.SetTop(block, item.Rect.Y);

        // Leaves the contents alone unless the block was built by
        // CreateClockBarWindowLayoutPreviewBlock, since only that builder sets this Tag.
        if (block.Child is not Grid shell
            || shell.Tag is not ClockBarPreviewVisual visual)
        {
            return;
        }

        const double edgeMarginPx = 1d;
        // The height is never below 1 pixel, even when Rect.Height is zero or negative.
        double barHeight = Math.Max(edgeMarginPx, item.Rect.Height);
        // Collapses the date column and area to nothing. Together with the hidden date texts, this
        // leaves only the centre grid.
        visual.LeftColumn.Width = new GridLength(0, GridUnitType.Pixel);
        visual.RightColumn.Width = new GridLength(0, GridUnitType.Pixel);
        visual.DateArea.Width = 0;
        visual.DateArea.Height = 0;
        visual.DateArea.Margin = new Thickness(0d);
        visual.DateArea.Visibility = Visibility.Collapsed;
        visual.DateDivider.Opacity = 0d;
        // The date and weekday texts are emptied at size 1 before being collapsed, so no stale
        // text remains if they are shown again.
        ApplyClockBarPreviewPrimaryTextStyle(visual.DateText, string.Empty, item.TextBrush, 1d);
        ApplyClockBarPreviewPrimaryTextStyle(visual.WeekdayText, string.Empty, item.TextBrush, 1d);
        visual.DateText.Visibility = Visibility.Collapsed;
        visual.WeekdayText.Visibility = Visibility.Collapsed;

        visual.CenterGrid.Height = barHeight;

        // The label and all six city and time texts are likewise emptied and collapsed. The bar
        // therefore shows only its background and borders.
        ApplyClockBarPreviewText(visual.LabelText, string.Empty, item.TextBrush, 1d);
        visual.LabelText.Visibility = Visibility.Collapsed;

        ApplyClockBarPreviewText(visual.PrimaryCityText, string.Empty, item.TextBrush, 1d);
        ApplyClockBarPreviewText(visual.PrimaryTimeText, string.Empty, item.TextBrush, 1d);
        ApplyClockBarPreviewText(visual.SecondaryCityText, string.Empty, item.TextBrush, 1d);
        ApplyClockBarPreviewText(visual.SecondaryTimeText, string.Empty, item.TextBrush, 1d);
        ApplyClockBarPreviewText(visual.TertiaryCityText, string.Empty, item.TextBrush, 1d);
        ApplyClockBarPreviewText(visual.TertiaryTimeText, string.Empty, item.TextBrush, 1d);
        visual.PrimaryCityText.Visibility = Visibility.Collapsed;
        visual.PrimaryTimeText.Visibility = Visibility.Collapsed;
        visual.SecondaryCityText.Visibility = Visibility.Collapsed;
        visual.SecondaryTimeText.Visibility = Visibility.Collapsed;
        visual.TertiaryCityText.Visibility = Visibility.Collapsed;
        visual.TertiaryTimeText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Sets text, brush, size and font, with a line height of 1.05 times the size. Weight and
    /// alignment keep whatever the builder gave them.
    /// </summary>
    private static void ApplyClockBarPreviewText(
        TextBlock textBlock,
        string text,
        Brush foreground,
        double fontSize)
    {
        textBlock.Text = text;
        textBlock.Foreground = foreground;
        textBlock.FontSize = fontSize;
        textBlock.FontFamily = new FontFamily("Segoe UI");
        textBlock.LineHeight = fontSize * 1.05d;
    }

    /// <summary>
    /// Unlike ApplyClockBarPreviewText, this also forces SemiBold weight and centre alignment, and
    /// sets line height equal to the font size.
    /// </summary>
    private static void ApplyClockBarPreviewPrimaryTextStyle(
        TextBlock textBlock,
        string text,
        Brush foreground,
        double fontSize)
    {
        textBlock.Text = text;
        textBlock.Foreground = foreground;
        textBlock.FontFamily = new FontFamily("Segoe UI");
        textBlock.FontSize = fontSize;
        textBlock.FontWeight = FontWeights.SemiBold;
        textBlock.LineHeight = fontSize;
        textBlock.TextAlignment = TextAlignment.Center;
        textBlock.HorizontalAlignment = HorizontalAlignment.Center;
        textBlock.VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// Picks the largest size, up to a per-target cap, that fits the label by height and by an
    /// estimated character width. For example, "Tokyo" on a Clock target in a 120×40 rect with 8
    /// and 6 padding gives heightFont 28×0.88=24.64 and widthFont 104/(5×0.94)≈22.13. The 18 cap
    /// wins.
    /// </summary>
    private static double ResolveWindowLayoutPreviewFontSize(WindowLayoutPreviewItem item, Thickness padding)
    {
        // An empty or whitespace label returns 14 without measuring anything.
        if (string.IsNullOrWhiteSpace(item.Label))
        {
            return 14d;
        }

        // Splits only on Environment.NewLine and drops blank lines. Because the label has some
        // non-whitespace text, at least one line survives, so the Max call below has input.
        string[] lines = item.Label
            .Split(new[] { Environment.NewLine }, StringSplitOptions.None)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToArray();
        int lineCount = Math.Max(1, lines.Length);
        int maxCharsPerLine = Math.Max(1, lines.Max(line => line.Length));
        // Any character at or above 0x3000 selects the wider per-character multiplier.
        bool hasCjk = lines.Any(line => line.Any(ch => ch >= 0x3000));
        double availableHeight = Math.Max(1d, item.Rect.Height - padding.Top - padding.Bottom);
        double availableWidth = Math.Max(1d, item.Rect.Width - padding.Left - padding.Right);
        // Shares the height evenly between lines and keeps 88% of each share. The result is never
        // below WindowLayoutPreviewMinFontSize.
        double heightFont = Math.Max(WindowLayoutPreviewMinFontSize, (availableHeight / lineCount) * 0.88d);
        // Risk, Clock and every other target each have their own width estimate per character,
        // with a larger value when the label has characters counted by hasCjk.
        double estimatedCharWidthMultiplier = item.Target == WindowPlacementTarget.Risk
            ? hasCjk ? 1.12d : 0.88d
            : item.Target == WindowPlacementTarget.Clock
                ? hasCjk ? 1.28d : 0.94d
                : hasCjk ? 1.20d : 0.90d;
        double widthFont = Math.Max(WindowLayoutPreviewMinFontSize, availableWidth / Math.Max(1d, maxCharsPerLine * estimatedCharWidthMultiplier));
        double maxFontSize = item.Target switch
        {
            WindowPlacementTarget.Risk => 17d,
            WindowPlacementTarget.ClockBar => 16d,
            WindowPlacementTarget.Clock => 18d,
            WindowPlacementTarget.Fx => 17d,
            _ => 17d
        };

        // The smaller of the height and width fits is taken, then capped at the target's maximum
        // and held at or above WindowLayoutPreviewMinFontSize.
        return Math.Clamp(
            Math.Min(maxFontSize, Math.Min(heightFont, widthFont)),
            WindowLayoutPreviewMinFontSize,
            maxFontSize);
    }

    /// <summary>
    /// Cache hits return at once. On a miss, the whole cache is rebuilt from the view model, so one
    /// lookup refreshes every target.
    /// </summary>
    private bool TryGetWindowLayoutPreviewItem(
        WindowPlacementTarget target,
        out WindowLayoutPreviewItem item)
    {
        if (_windowLayoutPreviewItemsByTarget.TryGetValue(target, out item!))
        {
            return true;
        }

        IReadOnlyList<WindowLayoutPreviewItem> previewItems = ViewModel.GetWindowLayoutPreviewItems();
        // Clearing first drops targets that the view model no longer returns.
        _windowLayoutPreviewItemsByTarget.Clear();
        foreach (WindowLayoutPreviewItem previewItem in previewItems)
        {
            // If two items share a target, the later one in the list replaces the earlier.
            _windowLayoutPreviewItemsByTarget[previewItem.Target] = previewItem;
        }

        // If the target is still absent after the rebuild, this returns false and item is left at
        // its default.
        return _windowLayoutPreviewItemsByTarget.TryGetValue(target, out item!);
    }

    /// <summary>
    /// Reapplies the full style with hover on, using the cached item for the block's target.
    /// </summary>
    private void OnWindowLayoutPreviewBlockPointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // While a block is being dragged, hover styling is frozen so it does not fight the drag
        // visuals.
        if (_draggingWindowPlacementTarget.HasValue)
        {
            return;
        }

        // Blocks without a placement-target Tag, or targets with no preview item, are ignored.
        if (sender is not Border block
            || block.Tag is not WindowPlacementTarget target
            || !TryGetWindowLayoutPreviewItem(target, out WindowLayoutPreviewItem item))
        {
            return;
        }

        ApplyWindowLayoutPreviewItem(block, item, true);
    }

    /// <summary>
    /// Reapplies the style with hover off, which brings back the selected or inactive look. It is
    /// also skipped during a drag.
    /// </summary>
    private void OnWindowLayoutPreviewBlockPointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_draggingWindowPlacementTarget.HasValue)
        {
            return;
        }

        if (sender is not Border block
            || block.Tag is not WindowPlacementTarget target
            || !TryGetWindowLayoutPreviewItem(target, out WindowLayoutPreviewItem item))
        {
            return;
        }

        ApplyWindowLayoutPreviewItem(block, item, false);
    }
}
