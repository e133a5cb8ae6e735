/*
 * Builds a fixed 34×32 grid that holds the X icon and a collapsed capsule shape. The capsule is
 * handed to `FocusRing`, and a click calls `onStop`. Whenever `PlainButton` reports a state
 * change, the icon colour is worked out again from the hover state.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.App.Windows;

/// <summary>
/// The "stop sharing" control: an X icon laid over a trailing capsule that serves as
/// the focus ring's surface, with an accessible name and a tooltip below it.
/// </summary>
sealed class StopShareButton : PlainButton
{
  public const double TargetWidth = 34;
  public const double TargetHeight = 32;

  readonly IconView _x;

  public StopShareButton(Localization l, Action onStop)
  {
    // The same localized label is used as the accessible name and as the tooltip text.
    string label = l["room.stage.stopThisShare"];
    _x = IconView.Create(TaltenorIcon.UserframeXmark, 16, Colour());
    _x.HorizontalAlignment = HorizontalAlignment.Center;
    _x.VerticalAlignment = VerticalAlignment.Center;
    // The 2-unit right margin moves the centred icon slightly to the left.
    _x.Margin = new Thickness(0, 0, 2, 0);
    var tail = new TrailingCapsuleShape { Visibility = Visibility.Collapsed };
    var grid = new Grid { Width = TargetWidth, Height = TargetHeight };
    grid.Children.Add(_x);
    grid.Children.Add(tail);

    Content = grid;
    VerticalAlignment = VerticalAlignment.Center;
    Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, label);
    new FocusRing(this, tail, 0, Taltenor.Core.DesignSystem.Tokens.Colors.Accent.DarkValue);
    TaltenorTooltip.Attach(this, label, TaltenorTooltip.Side.Bottom);
    Click += (_, _) => onStop();
  }

  protected override void OnStateChanged(bool animate) => _x.Color = Colour();

  /// <summary>
  /// Ink when hovered and the subtler ink otherwise, both always taken from the dark palette.
  /// </summary>
  global::Windows.UI.Color Colour() => WebPaint.ColorDark(IsHovered ? Web.Ink : Web.InkSubtle);
}
