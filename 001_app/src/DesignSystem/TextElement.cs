using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A drawn piece of text — a chip, a banner, a status line — that a screen reader reads as one text
/// element. It reads <see cref="Text"/> when set, else the words of its <see cref="Source"/>; a live
/// element announces each change politely through <see cref="LiveRegion"/>.
/// </summary>
public sealed class TextElement : Grid
{
    private string? _text;
    private bool _isLive;

    /// <summary>The words read for the element.</summary>
    public string Text
    {
        // Text wins over Source. With neither set, the name is empty.
        get => _text ?? Source?.Text ?? "";
        set
        {
            // An unchanged value does not reset the automation name.
            if (_text == value) return;
            _text = value;
            Refresh();
        }
    }

    /// <summary>The visible text the element reads when no <see cref="Text"/> is set.</summary>
    public TextBlock? Source { get; set; }

    /// <summary>Whether each change is announced.</summary>
    public bool IsLive
    {
        get => _isLive;
        set
        {
            _isLive = value;
            // A polite announcement waits until the reader has finished what it is saying.
            LiveRegion.Set(this, value ? AutomationLiveSetting.Polite : AutomationLiveSetting.Off);
        }
    }

    private void Refresh() => AutomationProperties.SetName(this, Text);

    protected override AutomationPeer OnCreateAutomationPeer() => new TextElementPeer(this);

    private sealed class TextElementPeer(TextElement owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;

        /// <summary>
        /// The peer reads Text on every query, so it follows Source as well as Text.
        /// </summary>
        protected override string GetNameCore() => owner.Text;

        /// <summary>
        /// The element counts as a control element, so readers stop on it.
        /// </summary>
        protected override bool IsControlElementCore() => true;

        // The words are the element's own: what draws them is not read again.
        protected override IList<AutomationPeer>? GetChildrenCore() => null;
    }
}
