/*
 * A 28-square button whose content is a grid stacking a fill circle, a glyph and a focus-ring
 * circle in that order. Label reads and writes the automation name. Help sets the tooltip and
 * defaults to the label. SetGlyph swaps only the middle layer and refreshes the automation id.
 * OnStateChanged recolours the fill on hover, but only when hovering was enabled at construction.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.App.DesignSystem;
using Windows.UI.Text;
using Color = Microsoft.UI.Colors;
using MicrosoftUiDocuments = Microsoft.UI.Xaml.Documents;

namespace Taltenor.App.Windows;

/// <summary>
/// A 28pt round control placed over a picture, whose fill lightens on hover unless hovering is turned off.
/// </summary>
public class OverPictureButton : PlainButton
{
    private readonly CircleShape _fill = new();
    private readonly Grid _box = new() { Width = 28.0, Height = 28.0 };
    private readonly bool _hovers;
    private FrameworkElement _glyph;

    public OverPictureButton(string label, TaltenorIcon icon, bool hovers = true, string? help = null)
    {
        _hovers = hovers;
        Width = 28.0;
        Height = 28.0;
        _box.Children.Add(_fill);
        _glyph = Glyph(icon);
        _box.Children.Add(_glyph);
        CircleShape ring = new();
        _box.Children.Add(ring);
        new FocusRing(this, ring, 14.0, Tokens.Colors.Accent);
        Content = _box;
        Label = label;
        // With no help text, the tooltip repeats the label.
        Help = help ?? label;
        OnStateChanged(false);
    }

    public string Label
    {
        get => AutomationProperties.GetName(this);
        set => AutomationProperties.SetName(this, value);
    }

    public string? Help { set => ToolTipService.SetToolTip(this, value); }

    /// <summary>Swap the glyph in place — e.g. to a spinner for the duration of an action tied to it.</summary>
    public void SetGlyph(TaltenorIcon? icon, FrameworkElement? instead = null)
    {
        // Removes the current glyph, leaving the fill at index 0 and the ring after it.
        _box.Children.Remove(_glyph);
        _glyph = instead ?? Glyph(icon!.Value);
        // Index 1 puts the new glyph back between the fill and the ring, so the ring still draws
        // on top.
        _box.Children.Insert(1, _glyph);
        // The automation id follows the icon's name. When only a custom element is passed with no
        // icon, the id is set to empty.
        AutomationProperties.SetAutomationId(this, icon is { } value ? TaltenorIcons.Name(value) : "");
    }

    private FrameworkElement Glyph(TaltenorIcon icon)
    {
        FrameworkElement glyph = IconView.Create(icon, 13.0, Web.Ink);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        // This sets the automation id as a side effect. On a swap, SetGlyph then sets it again
        // after this call.
        AutomationProperties.SetAutomationId(this, TaltenorIcons.Name(icon));
        return glyph;
    }

    protected override void OnStateChanged(bool animate)
    {
        // With hovering off, the fill always keeps the resting over-image colour.
        bool hovered = _hovers && IsHovered;
        _fill.SetFillColor(hovered ? Web.CardOverImageHoverFill : Web.CardOverImage);
    }
}
