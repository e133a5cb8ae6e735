using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A button with no appearance of its own, so its content keeps its own colours
/// — as an image must.
/// </summary>
public class PlainButton : Button
{
    public PlainButton()
    {
        DefaultStyleKey = typeof(PlainButton);

        if (Application.Current?.Resources.TryGetValue("PlainButtonStyle", out var style) == true)
        {
            Style = (Style)style;
        }

        UseSystemFocusVisuals = false;

        PointerEntered += (_, _) => SetHovered(true);
        PointerExited += (_, _) => SetHovered(false);
        PointerCanceled += (_, _) => SetHovered(false);     // OS may cancel mid-gesture
        PointerCaptureLost += (_, _) => SetHovered(false);  // window focus etc.
        IsEnabledChanged += (_, _) => OnStateChanged(animate: false);
    }

    public bool IsHovered { get; private set; }

    private void SetHovered(bool hovering)
    {
        if (IsHovered == hovering)
        {
            return;
        }
        IsHovered = hovering;
        OnStateChanged(animate: true);
    }

    protected virtual void OnStateChanged(bool animate) { }

    /// <summary>
    /// Gives the control an AutomationId after its symbol.
    ///
    /// The id comes from the content, so it tracks a button whose symbol
    /// changes, but an explicit AutomationId is theirs and kept.
    /// </summary>
    private string? _symbolId;

    protected override void OnContentChanged(object? oldContent, object? newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        var current = AutomationProperties.GetAutomationId(this);
        if (!string.IsNullOrEmpty(current) && current != _symbolId)
        {
            return;
        }
        _symbolId = (newContent as IconView)?.IconName;
        AutomationProperties.SetAutomationId(this, _symbolId ?? "");
    }

    /// <summary>
    /// Where the button really is, within its own layout, for a button whose
    /// layout no longer says where it is drawn.
    ///
    /// Null, and the button is read where it is laid out.
    /// </summary>
    public Rect? AccessibleFrame { get; set; }

    protected override global::Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        => new PlainButtonPeer(this);

    /// <summary>Reports a positioned button's bounds as inside its own window.</summary>
    private sealed class PlainButtonPeer(PlainButton owner) : ButtonAutomationPeer(owner)
    {
        protected override Rect GetBoundingRectangleCore()
        {
            var modeled = owner.AccessibleFrame is not null ? AutomationFrames.UncutFor(owner, base.GetBoundingRectangleCore(), 1.5) : null;
            return AccessibleBounds.Within(modeled ?? base.GetBoundingRectangleCore(), owner, owner.AccessibleFrame);
        }
    }
}

/// <summary>
/// Where a control lies within its own painted extent.
/// </summary>
public static class AccessibleBounds
{
    /// <param name="whole">Where the owner is, in the window's own coordinates.</param>
    /// <param name="part">Where the control is within the owner's own layout — so a part moves with however the owner is cropped.</param>
    public static Rect Within(Rect whole, FrameworkElement owner, Rect? part)
    {
        if (part is not { } where || owner.ActualWidth <= 0 || whole.Width <= 0)
        {
            return whole;
        }

        // Between a frame's own layout and the physical pixels UI Automation
        // places it in.
        var scale = whole.Width / owner.ActualWidth;
        return new(whole.X + where.X * scale, whole.Y + where.Y * scale, where.Width * scale, where.Height * scale);
    }
}
