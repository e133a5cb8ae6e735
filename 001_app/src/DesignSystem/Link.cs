/*
 * Shows a templated hyperlink button whose label text, colour, face, size and weight come from its
 * own properties, and opens the destination through the shell when clicked. Title is a dependency
 * property, so changing it runs Refresh and updates both the label and the automation name. The
 * other properties are plain, so they take effect at the next Refresh, and that first runs once
 * the template is applied.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.App;
using Taltenor.Core.DesignSystem;
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Taltenor.App.DesignSystem;

/// A web anchor outside a document: one label and one destination, opened in the default
/// browser. The template supplies the label as <c>PART_Label</c>; colour, face, size and
/// weight are set on it here.
[WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IUIElementOverrides")]
public sealed class Link : HyperlinkButton
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(Link),
        new PropertyMetadata("", (d, _) => ((Link)d).Refresh()));

    TextBlock _label = null!;

    public Link()
    {
        DefaultStyleKey = typeof(Link);
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
        Click += (_, _) => Open();
    }

    public double TextSize { get; set; } = 14;
    public int TextWeight { get; set; } = 400;

    /// The label's colour.
    public TaltenorColor Colour { get; set; } = Tokens.Colors.Accent;
    public string Title       { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public Uri?   Destination { get; set; }
    public MacFace Face       { get; set; }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _label = (TextBlock)GetTemplateChild("PART_Label");
        Refresh();
    }

    private void Refresh()
    {
        AutomationProperties.SetName(this, Title);
        // The Title callback can fire before the template exists, so the label may still be null
        // here; the automation name is still set above.
        if (_label is null) return;
        _label.Text = Title;
        _label.Foreground = WebPaint.Brush(Colour);
        TaltenorFont.Apply(_label, Face, TextSize, TextWeight);
    }

    private void Open()
    {
        if (Destination is null) return;
        // UseShellExecute hands the absolute URI to the shell, which opens it with the default
        // handler instead of treating it as a program path.
        try { Process.Start(new ProcessStartInfo(Destination.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        { Log.App($"link {Destination.Host} did not open: {ex.Message}"); }
    }
}
