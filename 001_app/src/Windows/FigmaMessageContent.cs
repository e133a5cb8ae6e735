using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Windows.Foundation;
using Geometry = Taltenor.Core.Windows.FigmaCardGeometry;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;
using Taltenor.Core;

namespace Taltenor.App.Windows;

/// <summary>
/// A message that carried Figma links: a gallery, a side-by-side compare, a single preview
/// card, or the "only you" line, whichever part the message calls for.
/// </summary>
public sealed class FigmaMessageContent : Grid
{
    public FigmaMessageContent(ChatMessage message, bool isLocal, CallSession session, Taltenor.Core.Preferences.Localization l)
    {
        // Choose is told which previews already have a loaded image in the session's store, so the
        // part picked can change once images load.
        var part = Taltenor.Core.Windows.FigmaMessagePart.Choose(message, isLocal,
            preview => session.LinkPreviewImages.State(preview) == LinkPreviewImageStore.ImageState.Loaded);
        var canRefresh = Taltenor.Core.Windows.FigmaMessagePart.CanRefresh(message, isLocal);
        // The message's previews, for the gallery and compare views.
        var links = message.LinkPreviews ?? ValueList<LinkPreview>.Empty;
        // Any other part leaves this grid empty.
        FrameworkElement? built = part switch
        {
            Taltenor.Core.Windows.FigmaMessagePart.Gallery => new FigmaGalleryView(message, links,
                canRefresh, session, l),
            Taltenor.Core.Windows.FigmaMessagePart.Compare => new FigmaCompareView(message, links,
                canRefresh, session, l),
            Taltenor.Core.Windows.FigmaMessagePart.Card card => new FigmaPreviewCard(message,
                card.Preview, card.Image, canRefresh, session, l),
            // The "only you" sends: a line of text, not a file card.
            Taltenor.Core.Windows.FigmaMessagePart.OnlyYou only => new FigmaOnlyYouLine(only.Reason, only.Until, session, l),
            _ => null,
        };
        if (built is not null) Children.Add(built);
    }
}

/// <summary>
/// The card's frame: tile fill, hairline tile edge, radius 14, and a body panel inset by the
/// edge's width.
/// </summary>
public class FigmaCardChrome : Grid
{
    public FigmaCardChrome()
    {
        // Left alignment lets the card keep the width it measures instead of stretching to its
        // slot.
        HorizontalAlignment = HorizontalAlignment.Left;
        Margin = new Thickness(0, 6, 0, 0);
        Children.Add(new ContinuousRectangle
        {
            Radius = 14,
            Fill = WebPaint.Brush(Web.TileFill),
        });
        // The body is inset by the 1-point edge. The edge rectangle is added after the body so its
        // stroke draws over the pictures at the rounded corners.
        Body = new StackPanel { Margin = new Thickness(1) };
        Children.Add(Body);
        Children.Add(new ContinuousRectangle
        {
            Radius = 14,
            Stroke = WebPaint.Brush(Web.TileEdge),
            StrokeThickness = 1,
        });
    }

    public StackPanel Body { get; }
}

public sealed class FigmaPreviewCard : FigmaCardChrome
{
    private readonly ChatImageSize _image;
    private readonly LinkPreview _preview;
    // The picture's area; its height is set in MeasureOverride from the card's width.
    private readonly Grid _pictureArea = new();

    public FigmaPreviewCard(ChatMessage message, LinkPreview preview, ChatImageSize image, bool canRefresh,
        CallSession session, Taltenor.Core.Preferences.Localization l)
    {
        _image = image;
        _preview = preview;
        var refresher = new FigmaPreviewRefresher();
        _pictureArea.Children.Add(new FigmaPicture(preview, session, this, l));
        // The line is declared before the handler so the handler can capture it. The handler uses
        // ?. in case the refresher changes before the line is built.
        FigmaCardLine? line = null;
        if (canRefresh)
        {
            // The refresh button in the picture's top right corner.
            var refresh = new FigmaRefreshButton(l, null, refresher.IsRefreshing(preview))
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(6),
            };
            refresh.Click += (_, _) => refresher.Refresh(message, preview, session);
            refresher.PropertyChanged += (_, _) =>
            {
                refresh.IsRefreshing = refresher.IsRefreshing(preview);
                line?.Update(refresher.IsRefreshing(preview), refresher.IsRefused(preview));
            };
            _pictureArea.Children.Add(refresh);
        }
        Body.Children.Add(_pictureArea);
        // The info line (name and render time) sits beneath the picture.
        line = new FigmaCardLine(l,
            preview.DisplayName ?? "",
            preview.RenderedAt,
            refresher.IsRefreshing(preview),
            refresher.IsRefused(preview),
            0,
            preview.SeatLimitUntil);
        Body.Children.Add(line);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Under infinite width, such as in a horizontal stack, the card falls back to 464.
        var width = double.IsInfinity(availableSize.Width) ? 464 : availableSize.Width;
        var cardWidth = Geometry.Width(_image, _preview.Cut, width);
        // The picture height is set before the base measure so the body is measured with it.
        _pictureArea.Height = Geometry.PictureHeight(_image, _preview.Cut, cardWidth);
        var wanted = base.MeasureOverride(new Size(cardWidth, availableSize.Height));
        return new Size(cardWidth, wanted.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The width is derived from the final width by the same rule as in MeasureOverride, so the
        // card arranges at the width it measured.
        var cardWidth = Geometry.Width(_image, _preview.Cut, finalSize.Width);
        return base.ArrangeOverride(new Size(cardWidth, finalSize.Height));
    }
}
