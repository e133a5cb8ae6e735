/*
 * Builds a non-interactive drop-target overlay as a stack of layers in one Grid: a rounded
 * backdrop, a dashed accent frame, and a centred icon medallion above a localized label. The
 * DropRegion picks the margin, corner radius, medallion, glyph and text sizes, and which backdrop
 * is used. The frame has no geometry until the first SizeChanged, which traces it from the new
 * size using the same radius as the backdrop. The overlay is kept out of the automation tree both
 * by the Raw accessibility view and by a peer that reports no element and no children.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using System.Collections.Generic;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Taltenor.App.DesignSystem;

/// The file-drop overlay over the room, a participants-panel drop, or the chat composer. Hit testing is off,
/// because the drop target beneath must keep receiving the drag.
public sealed class FileDropOverlay : Grid
{
    private readonly Path _frame;
    private readonly double _radius;

    public FileDropOverlay(DropRegion style, Localization l)
    {
        // CallWindow gets the wider 12-point inset; every other region uses 8.
        int margin = style == DropRegion.CallWindow ? 12 : 8;
        // Example: Floating gives radius 18, a 44-point medallion and a 20-point glyph; any region
        // other than CallWindow or Floating falls to 10, 40 and 18.
        _radius = style switch { DropRegion.CallWindow => 22, DropRegion.Floating => 18, _ => 10 };
        double size = style switch { DropRegion.CallWindow => 56, DropRegion.Floating => 44, _ => 40 };
        double icon = style switch { DropRegion.CallWindow => 26, DropRegion.Floating => 20, _ => 18 };
        Margin = new(margin);
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        // Every region except ChatPanel gets a live material backdrop at the overlay radius;
        // ChatPanel gets a flat glass-filled rectangle instead.
        if (style != DropRegion.ChatPanel)
        {
            Children.Add(MaterialSurface.Themed(() => MacMaterials.DropOverlay, Tokens.Light.Bg, Tokens.Light.GlassStrong.Alpha,
                                                SwatchShapeKind.Rectangle, _radius));
        }
        else
        {
            Children.Add(new ContinuousRectangle { Radius = _radius, Fill = WebPaint.Brush(Tokens.Colors.Glass) });
        }

        // The frame is created without Data; its outline is assigned in the SizeChanged handler
        // below.
        _frame = new Path
        {
            Stroke = WebPaint.Brush(Tokens.Colors.Accent.Opacity(style == DropRegion.ChatPanel ? 0.85 : 0.8)),
            StrokeThickness = 2,
            StrokeDashArray = [4, 3],
        };
        // Children draw in insertion order, so the frame sits above the backdrop and the content
        // is added last, on top.
        Children.Add(_frame);

        StackPanel content = new()
        {
            Spacing = style switch { DropRegion.CallWindow => 16, DropRegion.Floating => 12, _ => 10 },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        Grid medallion = new() { Width = size, Height = size, HorizontalAlignment = HorizontalAlignment.Center };
        medallion.Children.Add(new CircleShape { Fill = WebPaint.Brush(Tokens.Colors.Accent.Opacity(0.18)) });
        IconView glyph = IconView.Create(TaltenorIcon.MessageSquareMore, icon, Tokens.Colors.Accent);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        medallion.Children.Add(glyph);
        content.Children.Add(medallion);

        // Floating shows the chat string in the UI face at 16 points; every other region shows the
        // room string in the display face, at 22 for CallWindow and 17 otherwise.
        TextBlock label = style == DropRegion.Floating
            ? WebSurfaces.Text(l["chat.attachment.dropOnChat"], MacFace.Ui, 16, Web.Ink, 600, wrap: true)
            : WebSurfaces.Text(l["chat.attachment.dropOnRoom"], MacFace.Display, style == DropRegion.CallWindow ? 22 : 17, Web.Ink, 600, wrap: true);
        label.TextAlignment = TextAlignment.Center;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(label);
        Children.Add(content);

        SizeChanged += (_, args) =>
        {
            // The outline is rebuilt from the new size on every resize with the same _radius as
            // the backdrop, so the dashed frame follows its corners; it is inset by 1, half the
            // 2-point stroke.
            IReadOnlyList<PathCommand> outline = new SwatchShape(SwatchShapeKind.Rectangle,
                                                                 new(args.NewSize.Width, args.NewSize.Height),
                                                                 _radius, RoundedCornerStyle.Continuous)
                                                 .InsetOutline(new(0, 0), 1, MacRendering.RoundedRectangle);
            _frame.Data = XamlPathSink.From(outline);
        };
    }

    // The overlay only marks a drop target, so narrators skip it.
    protected override AutomationPeer OnCreateAutomationPeer() => new HiddenPeer(this);

    /// <summary>
    /// Reporting neither a control nor a content element, with an empty child list, keeps the label
    /// and glyph out of the automation tree as well.
    /// </summary>
    private sealed class HiddenPeer(FileDropOverlay owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override bool IsControlElementCore() => false;
        protected override bool IsContentElementCore() => false;
        protected override IList<AutomationPeer> GetChildrenCore() => [];
    }
}
