using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;

namespace Taltenor.App.Windows;

/// <summary>
/// Chat messages as the shared MessageLinks reads them: plain text with every link an
/// accent-coloured underlined run that opens the link.
/// </summary>
public static partial class ChatLinkText
{
    /// <summary>
    /// One selectable text block out of runs: the plain text between the links, and a link
    /// run for each link found in the body.
    /// </summary>
    public static TextBlock Linkified(string body, bool oneLine = false)
    {
        // The links are expected in ascending, non-overlapping order inside the body, and at marks
        // the end of the last one. For example, "see a.com now" with a link at 4 of length 5 gives
        // "see ", then the link, then " now".
        var block = Block(oneLine);
        var at = 0;
        foreach (var link in MessageLinks.Links(body))
        {
            if (link.Start > at) block.Inlines.Add(new Run { Text = body[at..link.Start] });
            block.Inlines.Add(LinkRun(link.Text, link.Url));
            at = link.Start + link.Length;
        }
        // An empty body yields a block with no inlines.
        if (at < body.Length) block.Inlines.Add(new Run { Text = body[at..] });
        return block;
    }

    /// <summary>
    /// The names of a message's Figma previews, comma-separated, each a link to its preview
    /// (the URL where a preview has no display name).
    /// </summary>
    public static FrameworkElement FigmaNames(System.Collections.Generic.IReadOnlyList<LinkPreview> previews)
    {
        // The names sit at the message's start rather than stretching over its column.
        var block = Block(oneLine: false);
        block.HorizontalAlignment = HorizontalAlignment.Left;
        for (var i = 0; i < previews.Count; i++)
        {
            if (i > 0) block.Inlines.Add(new Run { Text = ", " });
            // A preview with no display name shows its URL as the link text.
            block.Inlines.Add(LinkRun(previews[i].DisplayName ?? previews[i].Url, previews[i].Url));
        }
        // The hidden first run is an empty string when there are no previews.
        return new FirstRunText(block, previews.Count > 0 ? previews[0].DisplayName ?? previews[0].Url : "",
            Colors.Accent);
    }

    private static TextBlock Block(bool oneLine)
    {
        // The block wraps unless oneLine is set; one-line blocks trim with an ellipsis instead.
        var block = WebSurfaces.Text("", MacFace.Ui, 14, Web.Ink, 400, !oneLine);
        block.HorizontalAlignment = HorizontalAlignment.Stretch;
        block.IsTextSelectionEnabled = true;
        if (oneLine) block.TextTrimming = TextTrimming.CharacterEllipsis;
        return block;
    }

    private static Hyperlink LinkRun(string words, string url)
    {
        var link = new Hyperlink();
        link.Foreground = WebPaint.Brush(Colors.Accent);
        link.UnderlineStyle = UnderlineStyle.Single;
        link.Inlines.Add(new Run { Text = words });
        // The URL doubles as the link's automation id.
        AutomationProperties.SetAutomationId(link, url);
        // Every link opens through FigmaOpener.Open, including the plain links from Linkified.
        link.Click += (_, _) => FigmaOpener.Open(url);
        return link;
    }

    /// <summary>
    /// A text block with a hidden, zero-width copy of its first name behind it. Its automation
    /// peer reads as the block, and takes the text pattern from the hidden copy.
    /// </summary>
    private sealed partial class FirstRunText : Grid
    {
        private readonly Microsoft.UI.Xaml.Controls.TextBlock _first;
        public FirstRunText(Microsoft.UI.Xaml.Controls.TextBlock text, string firstRun, Taltenor.Core.DesignSystem.TaltenorColor firstColour)
        {
            Text = text;
            HorizontalAlignment = HorizontalAlignment.Left;
            _first = WebSurfaces.Text(firstRun, MacFace.Ui, 14, firstColour, 400);
            // The hidden copy is invisible, ignores hits and has zero width, so it takes no layout
            // space. Raw keeps it out of the tree as its own element.
            _first.Opacity = 0;
            _first.IsHitTestVisible = false;
            _first.Width = 0;
            AutomationProperties.SetAccessibilityView(_first, AccessibilityView.Raw);
            Children.Add(_first);
            // The visible block is added after the copy, so it draws on top.
            Children.Add(text);
        }

        public Microsoft.UI.Xaml.Controls.TextBlock Text { get; }

        protected override AutomationPeer OnCreateAutomationPeer() => new FirstRunPeer(this);

        private sealed partial class FirstRunPeer : FrameworkElementAutomationPeer
        {
            private FirstRunText _view;
            public FirstRunPeer(FirstRunText owner) : base(owner) => _view = owner;

            // The block's own peer: name, bounds and children come from it.
            private AutomationPeer? Inner => FrameworkElementAutomationPeer.CreatePeerForElement(_view.Text);

            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;
            protected override bool IsControlElementCore() => true;
            /// <summary>
            /// With no inner peer, the name is empty.
            /// </summary>
            protected override string GetNameCore() => Inner?.GetName() ?? "";
            protected override global::Windows.Foundation.Rect GetBoundingRectangleCore()
                => Inner?.GetBoundingRectangle() ?? base.GetBoundingRectangleCore();
            protected override System.Collections.Generic.IList<AutomationPeer> GetChildrenCore()
                => Inner?.GetChildren() ?? [];

            // The text pattern is the hidden first name's.
            protected override object? GetPatternCore(PatternInterface patternInterface)
                => patternInterface == PatternInterface.Text
                    ? FrameworkElementAutomationPeer.CreatePeerForElement(_view._first)?.GetPattern(PatternInterface.Text)
                    : base.GetPatternCore(patternInterface);
        }
    }
}
