using Taltenor.Core.DesignSystem;
using Taltenor.Core.SmartRoomAudio;
namespace Taltenor.Core.Windows;

/// Sizing and placement of the single floating panel: how wide it should be for its tiles and how it
/// stays on screen.
public static class FloatingPanelController {
  public static readonly CGSize DefaultSize = new CGSize(720, 260);

  /// Below this the tiles stop reading as video calls or a field fit for a line of context; the controls
  /// fade out rather than resizing again.
  public static readonly CGSize MinSize = new CGSize(240, 208);

  /// Four tiles' worth of width, to the pill's cap.
  public static readonly CGSize MaxSize = new CGSize(FloatingLayout.AutoWidth(4, true, FloatingLayout.ScaleRange.Item2), 338);

  /// Width the window may differ from the computed one by before the controller puts it back: keeps a
  /// width the user set by hand while within a few points of it, without flapping during a transition.
  private const double AutoFitTolerance = 2.0;

  /// The remembered snap corner.
  public const string AnchorKey = "floatingDockAnchor";

  /// How long the live resize onto a tile count takes: long enough that the sizing does not read as a
  /// snap after the animated settle, short enough to stay under the transition.
  public static readonly CubicCurve FitCurve = new CubicCurve(0.215, 0.61, 0.355, 1);
  public const double FitDuration = 0.2;

  /// Breathing room the window keeps from the screen edges it would otherwise fill exactly.
  public const double WorkAreaMargin = 24;

  // MARK: - Sizing

  /// Width the window should be for [tiles] tiles, bounded by the floating range and kept on-screen.
  public static double WantedWidth(int tiles, double layoutHeight, CGRect work){
    double width = FloatingLayout.TargetWidth(tiles, layoutHeight);
    // The screen cap is applied last, so it wins over MinSize: on a work area 200 wide the result
    // is 176, narrower than MinSize.
    return SwiftMath.Min(
      SwiftMath.Max(width, MinSize.Width),
      SwiftMath.Min(MaxSize.Width, work.Width - WorkAreaMargin)
    );
  }

  /// [frame] re-widened to [width] around its own middle, pulled back inside [work] so a wider window does
  /// not run off a screen edge; `nil` while it is already close enough, so callers can skip the move.
  public static CGRect? FitFrame(CGRect frame, double width, CGRect work) {
    // A width difference of 2 or less, or one that is NaN, counts as close enough and returns
    // null.
    if(!(System.Math.Abs(frame.Width - width) > 2.0)) {
      return null;
    }

    // The max against MinX runs before the min against MaxX - width, so if width exceeds the work
    // area the right edge wins. Example: MidX 500 and width 400 give x 300; with work spanning 0
    // to 600 that becomes min(300, 200) = 200.
    return new CGRect(
      SwiftMath.Min(SwiftMath.Max(frame.MidX - width / 2, work.MinX), work.MaxX - width),
      frame.Y,
      width,
      frame.Height
    );
  }

  /// [frame] nudged back fully inside [work] where the window has run off a screen edge; `nil` while it
  /// already sits on screen.
  public static CGRect? KeepOnScreen(CGRect frame, CGRect work){
    // The size is capped to the work area first, so each clamp below has MaxX - width >= MinX and
    // never pushes the frame off the far edge.
    var width = SwiftMath.Min(frame.Width, work.Width);
    var height = SwiftMath.Min(frame.Height, work.Height);
    var x = SwiftMath.Min(SwiftMath.Max(frame.X, work.MinX), work.MaxX - width);
    var y = SwiftMath.Min(SwiftMath.Max(frame.Y, work.MinY), work.MaxY - height);
    
    var onScreen = new CGRect(x, y, width, height);
    // Returns null only when no clamp moved or shrank anything.
    return (onScreen != frame) ? onScreen : null;
  }

  /// Whether the window is still wanted at its auto width after an animated move that may have changed
  /// which screen it is on and so that width. A resize the OS ran while the move continued does not cancel
  /// that: "auto-fitting" was decided before the live resize cleared it, so it has to survive here.
  public static bool IsAutoFittingAfterLiveResize(bool isAtWantedWidth, bool wasAutoFitting, bool didSetWidthByHand){
    // && binds tighter than ||, so being at the wanted width is enough on its own, regardless of
    // the other two flags.
    return isAtWantedWidth || wasAutoFitting && !didSetWidthByHand;
  }

  public static bool IsAtWantedWidth(double width, double? wanted){
    // With no wanted width, the window never counts as at it.
    if(wanted != null) {
      var value = wanted.Value;
      return System.Math.Abs(width - value) <= AutoFitTolerance;
    }

    return false;
  }

  /// The tallest the pill may stretch as its bands open around it.
  public static double MaximumHeight(FloatingBands.State state){
    // The band opening adds directly on top of the fixed 338 cap.
    return MaxSize.Height + state.Applied;
  }
}
