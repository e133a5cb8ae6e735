using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Island;

namespace Taltenor.App.Windows;

internal sealed partial class IslandShapeView
{
    // What the shape is drawn from, handed in on every pass.
    internal sealed record Inputs(RoomEvent Event, bool IsCircle, bool IsOpen,
        IslandMotion Motion, IslandViewer Viewer, IslandActions Actions,
        string CircleLabel, double? FitWidth, bool Compact,
        Action OnOpen, Action OnFold, Action OnCircle);

    // Called by IslandView on every pass. The motion signal is armed
    // only by changes a person can see.
    public bool IsOpen => _inputs?.IsOpen ?? false;

    public void Update(Inputs inputs, bool animates)
    {
        // before is null only on the first pass. That pass always rebuilds, never arms _change and
        // never animates.
        var before = _inputs;
        _inputs = inputs;
        _animates = animates;
        if (before is not null &&
            (before.IsCircle != inputs.IsCircle || before.IsOpen != inputs.IsOpen))
            _change = inputs.Motion;

        // The two layers are rebuilt whenever their content cannot
        // update in place. Rebuilding drops keyboard focus, so it is
        // restored afterwards.
        var rebuild = before is null
            || before.Event.GetType() != inputs.Event.GetType()
            || before.Compact != inputs.Compact
            || before.FitWidth != inputs.FitWidth
            || (before.Event != inputs.Event || before.Viewer != inputs.Viewer)
               && !(_small?.TryUpdate(inputs.Event, inputs.Viewer) == true
                    & _open?.TryUpdate(inputs.Event, inputs.Viewer) == true);
        // The TryUpdate pair is joined with & rather than &&, so both layers are offered the new
        // event even when the small one refuses. A missing layer compares as not true, which also
        // forces a rebuild. Because && binds tighter than ||, TryUpdate is tried only when the
        // event or the viewer actually changed.
        if (rebuild)
        {
            // Remember keyboard focus before the old layers go.
            var focused = FocusedButton();
            var labelMax = LabelMax;
            if (_small is not null) _layers.Children.Remove(_small);
            if (_open is not null) _layers.Children.Remove(_open);
            // Only the small layer receives the label cap; the open layer is built with null.
            _small = new(this, IslandModel.Layer.Small, inputs, labelMax);
            _open = new(this, IslandModel.Layer.Open, inputs, null);
            // Small is added before open, so the open layer draws above it in the shared grid.
            _layers.Children.Add(_small);
            _layers.Children.Add(_open);
            RestoreFocus(focused);
        }
        // A layer animates only when the event keeps its identity: the layers updated in place, or
        // were rebuilt for the same event Id. A rebuild for a different event, or the first pass,
        // lands at once.
        Apply(before, before is not null && !rebuild
            || before is not null && before.Event.Id == inputs.Event.Id);

        if (inputs.IsCircle && _circleButton is null)
        {
            // A transparent, fixed-size target that lets the circle act
            // as a button of its own.
            var sliver = new Grid
            {
                Width = 36, Height = 36,
                Background = new SolidColorBrush(Colors.Transparent)
            };
            var environment = new IslandLayerEnvironment
                { Model = _model, Localization = _l };
            // The callback reads _inputs when clicked, so a later pass's OnCircle is the one
            // invoked. The button is created once and kept while IsCircle stays true.
            _circleButton = new(inputs.Event.Id, IslandModel.Layer.Circle,
                environment, sliver, () => _inputs?.OnCircle(),
                true, 16, inputs.CircleLabel, null, null);
            Children.Add(_circleButton);
        }
        else if (!inputs.IsCircle && _circleButton is not null)
        {
            Children.Remove(_circleButton);
            _circleButton = null;
        }
        // Set on every pass rather than only at creation, because the button outlives changes to
        // CircleLabel.
        if (_circleButton is not null)
        {
            // The name on the element itself, not only on the visual
            // inside it: a UIA client that stops at the button (a tool
            // reading the automation tree rather than walking through
            // content peers) reports a named button either way.
            AutomationProperties.SetName(_circleButton, inputs.CircleLabel);
            ToolTipService.SetToolTip(_circleButton, inputs.CircleLabel);
        }
        // Every pass can change the wanted size, so measure is invalidated unconditionally.
        InvalidateMeasure();
    }

    // The currently focused command with its layer and order. Captured
    // before a content host is replaced and restored after the
    // replacement, so keyboard users keep their place when content is
    // rebuilt.
    private (IslandModel.Layer Layer, int Index, FocusState State)? FocusedButton()
    {
        // Small is searched before open, and the first button with any focus state wins. The index
        // is a position in Buttons, so restoring relies on rebuilt content listing its buttons in
        // the same order.
        foreach (var layer in new[] { _small, _open })
            if (layer is not null)
            {
                foreach (var button in layer.Environment.Buttons)
                    if (button.FocusState is not FocusState.Unfocused)
                        return (layer.Which,
                            layer.Environment.Buttons.IndexOf(button),
                            button.FocusState);
            }
        return null;
    }

    private void RestoreFocus((IslandModel.Layer Layer, int Index, FocusState State)? focused)
    {
        // Nothing to restore when no button had focus.
        if (focused is not var (layer, index, state)) return;
        var target = layer is IslandModel.Layer.Small ? _small : _open;
        // If the new content has fewer buttons, focus is dropped rather than moved elsewhere.
        if (target is null || index >= target.Environment.Buttons.Count) return;
        var button = target.Environment.Buttons[index];
        // On the next pass, once the rehosted buttons have mounted.
        DispatcherQueue?.TryEnqueue(() =>
        {
            // Only a button that is a tab stop takes focus.
            if (button.IsTabStop)
                button.Focus(state == FocusState.Pointer
                    ? FocusState.Pointer : FocusState.Keyboard);
        });
    }

    private void Apply(Inputs? previous, bool animate)
    {
        // Without inputs or both layers there is nothing to place.
        if (_inputs is not { } i || _small is null || _open is null) return;
        var duration = IslandMotions.Duration(i.Motion);
        foreach (var layer in new[] { _small, _open })
        {
            var isSmall = layer == _small;
            // In the circle state the small layer stays shown but is not active, so it remains
            // visible under the circle while its commands are dead. Example: IsOpen true with
            // IsCircle false shows and activates only the open layer.
            var isShown = isSmall
                ? !i.IsOpen || i.IsCircle
                : i.IsOpen && !i.IsCircle;
            var isActive = isSmall
                ? !i.IsOpen && !i.IsCircle
                : i.IsOpen && !i.IsCircle;
            // With no previous inputs, wasShown is false.
            var wasShown = previous is not null
                && (isSmall
                    ? !previous.IsOpen || previous.IsCircle
                    : previous.IsOpen && !previous.IsCircle);
            layer.Environment.Morph = duration;
            // Buttons track their layer: only the current layer's
            // commands are live.
            layer.SetActive(isActive);
            var shows = !i.IsCircle;
            // IslandWords.Show runs only when ShowsWords flips, so repeated passes do not restart
            // the words' transition.
            var changed = layer.Environment.ShowsWords != shows;
            layer.Environment.ShowsWords = shows;
            if (changed) IslandWords.Show(
                layer.Environment, shows, animate);
            var target = isShown ? 1d : 0d;
            // Without animation, or when this layer's visibility did not
            // change, the layer lands at once.
            if (!animate || previous is not null &&
                wasShown == isShown)
            {
                // Opacity and blur are set together so the layer never ends up visible but
                // blurred, or hidden but sharp.
                layer.Opacity = target;
                BlurFade.Blur(layer.Surface, isShown, 6, 0, 0);
                continue;
            }
            if (isShown)
            {
                // The inbound view fades up once the outline has clearly
                // moved off its old silhouette.
                IslandFade.To(layer, 1, duration * .55, duration * .25);
                BlurFade.Blur(layer.Surface, true, 6,
                    duration * .55, duration * .25);
            }
            else
            {
                IslandFade.To(layer, 0, duration * .4, 0);
                BlurFade.Blur(layer.Surface, false, 6,
                    duration * .4, 0);
            }
        }
    }

    // ===== per-frame animation (driven by IslandView's timer) =====

    // True while any part of the outline or its transition is still in
    // flight.
    public bool IsMoving(double now) =>
        _width.IsRunning(now) || _height.IsRunning(now) || _radius.IsRunning(now)
        || _left.IsRunning(now) || _transition.IsRunning(now)
        || _fade.IsRunning(now);
    public double FromCentre(double now) => _left.Value(now);
}
