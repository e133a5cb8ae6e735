using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;

namespace Taltenor.App.Windows;

/// <summary>
/// A message's several Figma previews in one card: the pictures in a grid of <c>columns</c>, each with
/// its own refresh button when the sender may refresh, and the card's line under them.
/// </summary>
public abstract class FigmaPreviewGrid : FigmaCardChrome
{
    protected FigmaPreviewGrid(ChatMessage message, IReadOnlyList<LinkPreview> links, int columns, bool canRefresh,
        CallSession session, Localization l)
    {
        var refresher = new FigmaPreviewRefresher();
        var grid = new Grid { ColumnSpacing = 4, RowSpacing = 4 };
        for (int c = 0; c < columns; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Rows use ceiling division: 5 links in 2 columns give 3 rows, and no links give none.
        for (int r = 0; r < (links.Count + columns - 1) / columns; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var buttons = new List<(FigmaRefreshButton Button, LinkPreview Preview)>();
        for (int i = 0; i < links.Count; i++)
        {
            var preview = links[i];
            // Tiles are shorter when more than two share a row.
            var tile = new Grid { Height = columns > 2 ? 96 : 132 };
            tile.Children.Add(new FigmaPicture(preview, session, tile, l, 8));
            if (canRefresh)
            {
                var refresh = new FigmaRefreshButton(l, null, refresher.IsRefreshing(preview))
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(6),
                };
                refresh.Click += (_, _) => refresher.Refresh(message, preview, session);
                buttons.Add((refresh, preview));
                tile.Children.Add(refresh);
            }
            // Placement is row-major: index 3 in 2 columns goes to column 1, row 1.
            Grid.SetColumn(tile, i % columns);
            Grid.SetRow(tile, i / columns);
            grid.Children.Add(tile);
        }
        Body.Children.Add(grid);
        // The line shows the first preview's name, time and seat limit. Its refreshing and refused
        // flags are true if any preview's are.
        var first = links.Count > 0 ? links[0] : null;
        var line = new FigmaCardLine(l, first?.DisplayName ?? "", first?.RenderedAt,
            links.Any(refresher.IsRefreshing), links.Any(refresher.IsRefused),
            links.Count(preview => preview.State == LinkPreview.PreviewState.Pending), first?.SeatLimitUntil);
        // One handler updates every refresh button and the line together.
        refresher.PropertyChanged += (_, _) =>
        {
            foreach (var (button, preview) in buttons) button.IsRefreshing = refresher.IsRefreshing(preview);
            line.Update(links.Any(refresher.IsRefreshing), links.Any(refresher.IsRefused));
        };
        Body.Children.Add(line);
    }
}

/// <summary>Several previews of one file, two to a row.</summary>
public sealed class FigmaGalleryView(ChatMessage message, IReadOnlyList<LinkPreview> links, bool canRefresh,
    CallSession session, Localization l) : FigmaPreviewGrid(message, links, 2, canRefresh, session, l);

/// <summary>Up to <see cref="LinkPreview.MaximumCompare"/> previews side by side, to compare.</summary>
public sealed class FigmaCompareView(ChatMessage message, IReadOnlyList<LinkPreview> links, bool canRefresh,
    CallSession session, Localization l) : FigmaPreviewGrid(message, links, Math.Max(1, Math.Min(links.Count, LinkPreview.MaximumCompare)), canRefresh, session, l);
