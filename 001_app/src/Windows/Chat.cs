/*
 * Builds the chat send button and the picture gallery shown in messages. ChatGalleryView turns a
 * posted or pending attachment list into image sizes and asks GalleryGrid for a layout. It then
 * fills the grid with one cell per layout tile, laying a more button over the sixth cell when
 * pictures are hidden. GalleryGrid runs the same layout again during measure and arrange, so the
 * children land on the computed rectangles. GroupPeer exposes both grid types to UI Automation as
 * groups, and FlattenGroup can drop the gallery grid out of the control view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using WinRT;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Composition = Microsoft.UI.Composition;
using WebSurfaces = Taltenor.App.DesignSystem.WebSurfaces;
using Localization = Taltenor.Core.Preferences.Localization;
using Microsoft.Win32;
using Taltenor.Core;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using DesignColors = Taltenor.Core.DesignSystem.Tokens.Colors;
using Taltenor.Core.Preferences;
using Taltenor.Media;
using Taltenor.LiveKit;
using CGColor = Taltenor.Core.DesignSystem.TaltenorColor;
using CGPoint = Taltenor.Core.DesignSystem.CGPoint;
using CGSize = Taltenor.Core.DesignSystem.CGSize;
using CGRect = Taltenor.Core.DesignSystem.CGRect;
using Taltenor.App.DesignSystem;

namespace Taltenor.App.Windows
{
public sealed partial class SendButton : PlainButton
{
    /// <summary>
    /// Holds the fill, glyph and ring in one cell, so the opacity set on it dims all three layers
    /// together.
    /// </summary>
    private readonly Grid _box;
    private readonly ContinuousRectangle _fill = new ContinuousRectangle { Radius = 11 };

    public SendButton(double size, double iconSize, Localization l)
    {
        Width = size;
        Height = size;
        _box = new Grid { Width = size, Height = size };
        _box.Children.Add(_fill);
        var glyph = IconView.Create(TaltenorIcon.Paperplane, iconSize, DesignColors.White);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        _box.Children.Add(glyph);
        var ring = new ContinuousRectangle();
        // Added after the glyph, so the ring draws above the fill and icon.
        _box.Children.Add(ring);
        _ = new FocusRing(this, ring, 11, DesignColors.Accent);
        Content = _box;
        AutomationProperties.SetName(this, l["chat.sendMessage"]);
        // The automation id comes from the icon name rather than the localized text, so it does
        // not change with the language.
        AutomationProperties.SetAutomationId(this, TaltenorIcons.Name(TaltenorIcon.Paperplane));
        ToolTipService.SetToolTip(this, l["chat.sendMessage"]);
        // Paints the first color and opacity before any state change arrives.
        OnStateChanged(false);
    }

    public void SetEnabled(bool enabled)
    {
        IsEnabled = enabled;
        // A disabled button also leaves the tab order; it does not only stop taking clicks.
        IsTabStop = enabled;
        OnStateChanged(false);
    }

    protected override void OnStateChanged(bool animate)
    {
        // Returns early while _box is still unassigned, as it is for any call made before the
        // constructor has set it.
        if (_box is null) return;
        // Hover lightens the fill only while the button is enabled, and the color is applied with
        // zero duration, so it changes at once.
        _fill.SetFillColor(IsHovered && IsEnabled ? DesignColors.DeepIndigo.Light : DesignColors.DeepIndigo.Base, seconds: 0);
        // An opacity of 0.2 marks the disabled state.
        _box.Opacity = IsEnabled ? 1 : 0.2;
    }
}

public sealed partial class GalleryGrid : Panel
{
    private IReadOnlyList<ChatImageSize> _pictures;
    private bool _opened;

    public GalleryGrid(IReadOnlyList<ChatImageSize> pictures, bool opened)
    {
        _pictures = pictures;
        _opened = opened;
    }

    public void Update(IReadOnlyList<ChatImageSize> pictures, bool opened)
    {
        _pictures = pictures;
        _opened = opened;
        // New inputs take effect on the next layout pass, because measure and arrange both
        // recompute tiles from these fields.
        InvalidateMeasure();
    }

    /// <summary>
    /// Each call recomputes the layout from the stored sizes, the given width and the opened flag;
    /// measure, arrange and ChatGalleryView.Build all rely on it.
    /// </summary>
    public GalleryLayout.Result Layout(double width) => GalleryLayout.Layout(_pictures, width, _opened);

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unbounded width falls back to 464, the same width Build uses to decide how many cells
        // to create.
        var width = double.IsInfinity(availableSize.Width) ? 464 : availableSize.Width;
        var result = Layout(width);
        for (var index = 0; index < Children.Count; index++)
        {
            // A child beyond the layout's tile count gets an empty rectangle and takes no space;
            // with 8 children and 6 tiles, the last two measure at zero.
            var t = index < result.Tiles.Count ? result.Tiles[index] : new CGRect();
            Children[index].Measure(new Size(t.Width, t.Height));
        }
        // The height comes from the layout, not from the children's desired sizes.
        return new Size(width, result.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var result = Layout(finalSize.Width);
        for (var index = 0; index < Children.Count; index++)
        {
            var t = index < result.Tiles.Count ? result.Tiles[index] : new CGRect();
            Children[index].Arrange(new Rect(t.X, t.Y, t.Width, t.Height));
        }
        return new Size(finalSize.Width, result.Height);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);
}

public sealed partial class GroupPeer : FrameworkElementAutomationPeer
{
    public GroupPeer(FrameworkElement owner) : base(owner) { }

    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
    protected override string GetClassNameCore() => Owner.GetType().Name;
    /// <summary>
    /// Counts as a control element unless its accessibility view is Raw, which is what
    /// ChatGalleryView.FlattenGroup sets on the gallery grid.
    /// </summary>
    protected override bool IsControlElementCore() => AutomationProperties.GetAccessibilityView(Owner) != AccessibilityView.Raw;
}

/// <summary>
/// A Grid that UI Automation sees as a group through GroupPeer.
/// </summary>
public class GroupGrid : Grid
{
    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);
}

public sealed partial class ChatGalleryView : StackPanel
{
    /// <summary>
    /// Used as the size for any attachment that has no image dimensions.
    /// </summary>
    private static readonly ChatImageSize Square = new ChatImageSize(Width: 1, Height: 1);

    private readonly Source _source;
    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly GalleryGrid _grid;
    private readonly ShowLessButton _less;
    private readonly TextBlock _failed;
    private bool _opened;
    /// <summary>
    /// Points at the more button from the latest Build, or null when no pictures are hidden.
    /// </summary>
    private PlainButton? _more;

    public ChatGalleryView(Source source, CallSession session, Localization l)
    {
        _source = source;
        _session = session;
        _l = l;
        Margin = new Thickness(0, 6, 0, 0);
        _grid = new GalleryGrid(Sizes, opened: false);
        Children.Add(_grid);
        _less = new ShowLessButton(l["chat.gallery.showLess"], horizontalPadding: 0) { Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // SetOpened rebuilds first, so _more already refers to the newly created more button when
        // focus moves to it.
        _less.Click += (_, _) => { SetOpened(false); _more?.Focus(FocusState.Keyboard); };
        _failed = WebSurfaces.Text(l["chat.attachment.downloadFailed"], MacFace.Ui, 12, Web.DangerText);
        _failed.Margin = new Thickness(0, 4, 0, 0);
        _failed.HorizontalAlignment = HorizontalAlignment.Left;
        // Stays hidden until a posted tile reports a failed download; the same TextBlock survives
        // rebuilds, so once shown it stays visible.
        _failed.Visibility = Visibility.Collapsed;
        Build();
    }

    private IReadOnlyList<ChatImageSize> Sizes
    {
        get
        {
            switch (_source)
            {
                case Source.Posted posted:
                    // The order and count match Pictures and Uploads, which Build relies on when
                    // it indexes them by tile.
                    return posted.Pictures.Select(picture => picture.Image ?? Square).ToList();
                case Source.Pending pending:
                    return pending.Uploads.Select(upload => upload.Image ?? Square).ToList();
                default:
                    return new List<ChatImageSize>();
            }
        }
    }

    private void SetOpened(bool opened) { _opened = opened; Build(); }

    public void FlattenGroup()
    {
        AutomationProperties.SetAccessibilityView(_grid, AccessibilityView.Raw);
    }

    private void Build()
    {
        var pictures = Sizes;
        _grid.Update(pictures, _opened);
        // Every open or close throws away the existing cells and builds new ones.
        _grid.Children.Clear();
        _more = null;
        AutomationProperties.SetName(_grid, _l.FormatCount("chat.gallery.groupAria", pictures.Count));
        // The cell count comes from a layout at the fixed width of 464; later arrange passes move
        // these cells but never add or remove any.
        var layout = _grid.Layout(464);
        for (var index = 0; index < layout.Tiles.Count; index++)
        {
            var cell = new Grid();
            // Tile index i pairs with attachment i, so the layout must not return more tiles than
            // there are attachments.
            FrameworkElement tile = _source switch
            {
                Source.Posted posted => new GalleryPictureTile(posted.Pictures[index], _session, _l, _grid,
                                                               onDownloadFailed: () => _failed.Visibility = Visibility.Visible),
                Source.Pending pending => new PendingPictureTile(pending.Uploads[index], _session, _l, _grid),
                _ => new Grid(),
            };
            cell.Children.Add(tile);
            // When pictures are hidden, the more button overlays the sixth cell (index 5); if
            // layout.More is 3, its label is formatted with the count 3.
            if (layout.More > 0 && index == 5)
            {
                var more = new MoreButton(_l.FormatCount("chat.gallery.more", layout.More), _grid);
                AutomationProperties.SetName(more, _l.FormatCount("chat.gallery.showAll", pictures.Count));
                // Opening removes the more button, so keyboard focus moves on to the show-less
                // button.
                more.Click += (_, _) => { SetOpened(true); _less.Focus(FocusState.Keyboard); };
                _more = more;
                cell.Children.Add(more);
            }
            _grid.Children.Add(cell);
        }
        // Removing and then re-adding keeps the order grid, show-less, failure text, and includes
        // show-less only while the gallery is open.
        Children.Remove(_less);
        Children.Remove(_failed);
        if (_opened) Children.Add(_less);
        Children.Add(_failed);
    }

    public abstract record Source
    {
        /// <summary>
        /// The private constructor lets only the nested Posted and Pending records derive, so the
        /// switches above handle every concrete case.
        /// </summary>
        private Source()
        {
        }

        public sealed record Posted(IReadOnlyList<ChatAttachment> Pictures) : Source;
        public sealed record Pending(IReadOnlyList<FileUploadCoordinator.PendingUpload> Uploads) : Source;
    }
}
}
