using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// The add affordance at the head of the workspace bubble rail: 32pt, a 1pt ring,
/// white at 30% (ink at 40% in light mode), dashed 3pt on 3pt, and a 15px plus at
/// `ink-subtle` that `--ink` itself picks up on hover.
/// </summary>
public sealed class WorkspaceBubbleAdd : PlainButton
{
    private readonly IconView _plus;
    private readonly TranslateTransform _lift = new();

    public WorkspaceBubbleAdd(string label)
    {
        Width = 32;
        Height = 32;
        HorizontalAlignment = HorizontalAlignment.Center;
        // The same 1pt web lift as the bubbles and the nav rows it sits above.
        RenderTransform = _lift;

        // A Grid stacks its children in one cell, later ones drawn on top: ring, then plus, then
        // focus shape.
        var grid = new Grid();
        grid.Children.Add(
            new Ellipse
            {
                Stroke = WebPaint.Brush(Taltenor.Core.DesignSystem.Tokens.Colors.White30.OnLight(Web.InkAlpha(0.40).LightValue)),
                StrokeThickness = 1,
                StrokeDashArray = [3, 3],
                IsHitTestVisible = false,
            }
        );

        _plus = IconView.Create(TaltenorIcon.Plus, 15, Web.InkSubtle);
        _plus.HorizontalAlignment = HorizontalAlignment.Center;
        _plus.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(_plus);

        // Added last so the focus shape draws above the plus. It takes no hits, so pointer input
        // reaches the button.
        var focus = new CircleShape { IsHitTestVisible = false };
        grid.Children.Add(focus);
        new FocusRing(this, focus, 16, WorkspaceBubble.FocusColour);

        Content = grid;
        AutomationProperties.SetName(this, label);
        TaltenorTooltip.Attach(this, label, TaltenorTooltip.Side.Right);
    }

    protected override void OnStateChanged(bool animate)
    {
        // Hover lifts the button 1px up. Rest returns it to 0 so it lines up with the rail again.
        _lift.Y = IsHovered ? -1 : 0;
        // Restores InkSubtle on leave, or the plus would stay at full ink.
        _plus.Token = IsHovered ? Web.Ink : Web.InkSubtle;
    }
}
