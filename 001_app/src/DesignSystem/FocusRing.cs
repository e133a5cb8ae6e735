using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;


namespace Taltenor.App.DesignSystem;

/// <summary>
/// Shows a ring 4px outside a control's edge while the control holds focus and focus is being
/// moved with the keyboard.
/// </summary>
public sealed class FocusRing
{
    private readonly ShapeView _shape;
    private readonly Control _control;
    private bool _isFocused;

    public FocusRing(Control control, ShapeView shape, double radius, TaltenorColor colour)
    {
        _control = control;
        _shape = shape;
        // The negative margin puts the ring 4 px outside the control. Adding 4 to the radius keeps
        // it concentric: a 20 radius becomes 24.
        _shape.Margin = new Thickness(-4);
        _shape.Radius = radius + 4;
        _shape.StrokeThickness = 2;
        _shape.Stroke = WebPaint.Brush(colour);
        control.GotFocus += (_, _) => Update();
        control.LostFocus += (_, _) => Update();

        // Unsubscribe when the control leaves the view and subscribe again when it returns,
        // removing first so the handler never fires twice.
        FocusVisibility.Shared.PropertyChanged += OnVisibilityChanged;
        control.Unloaded += (_, _) => FocusVisibility.Shared.PropertyChanged -= OnVisibilityChanged;
        control.Loaded += (_, _) =>
        {
            FocusVisibility.Shared.PropertyChanged -= OnVisibilityChanged;
            FocusVisibility.Shared.PropertyChanged += OnVisibilityChanged;
            Update();
        };
        // The ring's state is set right away, in case the control already holds focus.
        Update();
    }

    /// <summary>
    /// The same +4 offset applies here, so the ring stays concentric after a change.
    /// </summary>
    public void SetRadius(double radius) => _shape.Radius = radius + 4;
    public void SetColour(TaltenorColor colour) => _shape.Stroke = WebPaint.Brush(colour);

    private void OnVisibilityChanged(object? sender, global::System.ComponentModel.PropertyChangedEventArgs args) => Update();

    private void Update()
    {
        // Pointer, keyboard and programmatic focus all count as focused. The keyboard-driven flag
        // alone decides whether the ring shows.
        _isFocused = _control.FocusState != FocusState.Unfocused;
        _shape.Visibility = _isFocused && FocusVisibility.Shared.IsKeyboardDriven
            ? Visibility.Visible : Visibility.Collapsed;
    }
}
