using Taltenor.Core.DesignSystem;
using Taltenor.Core.SmartRoomAudio;
namespace Taltenor.Core.Windows;

// where the floating panel can dock, and how it settles on one.

public static class SnapAnchors {
  /// How long the settle to the snapped corner takes, in seconds; on the way the live layout reveals.
  public const double SettleDuration = 0.32;

  /// The easing of the settle to the snapped corner.
  public static readonly CubicCurve SettleCurve = new CubicCurve(0.215, 0.61, 0.355, 1);

  /// Every anchor, in declaration order.
  public static readonly System.Collections.Generic.IReadOnlyList<SnapAnchor> AllCases = System.Enum.GetValues<SnapAnchor>();

  // MARK: - Anchor positions

  public static readonly System.Collections.Generic.IReadOnlyList<double> HorizontalFractions = [0.08, 0.5, 0.92];

  /// <summary>
  /// Index 0 is the bottom row and 1 the top, because the fractions count up from the bottom.
  /// </summary>
  public static readonly System.Collections.Generic.IReadOnlyList<double> VerticalFractions = [0.12, 0.88];

  /// Where in its display's frame the centre sits, as fractions with [x] measured from the left and
  /// [y] from the bottom (bottom is the default home).
  public static CGPoint Fractions(this SnapAnchor anchor) {
    double x;
    switch (anchor) {
      case SnapAnchor.TopLeft:
      case SnapAnchor.BottomLeft:
        x = HorizontalFractions[0];
        break;
      case SnapAnchor.TopCentre:
      case SnapAnchor.BottomCentre:
        x = HorizontalFractions[1];
        break;
      default:
        x = HorizontalFractions[2];
      break;
    }

    var y = (anchor == SnapAnchor.TopLeft || anchor == SnapAnchor.TopCentre || anchor == SnapAnchor.TopRight) 
      ? VerticalFractions[1] : VerticalFractions[0];
    
    return new CGPoint(x, y);
  }

  /// The point the panel's centre is snapped to, in the flipped SwiftUI frame the panel moves in
  /// (y-down across the [workArea], top-left at zero), inside the margins.
  public static CGPoint Centre(this SnapAnchor anchor, CGRect workArea){
    // y is flipped: 1 - fraction turns bottom-up into y-down. In a 1000×800 area at zero,
    // BottomCentre centres at (500, 704) and TopLeft at (80, 96).
    var fractions = Fractions(anchor);
    return new CGPoint(
      workArea.MinX + workArea.Width * fractions.X,
      workArea.MinY + workArea.Height * (1.0 - fractions.Y)
    );
  }

  /// Where a panel of [panelSize] sits snapped to this corner: centred on [centre], then held inside
  /// [workArea].
  public static CGPoint Origin(this SnapAnchor anchor, CGRect workArea, CGSize panelSize){
    var centre = Centre(anchor, workArea);
    var idealX = centre.X - panelSize.Width / 2.0;
    var idealY = centre.Y - panelSize.Height / 2.0;
    
    // Clamps to the near edge first, then the far edge. If the panel is larger than the area, the
    // far edge wins and the origin can fall before MinX or MinY.
    return new CGPoint(
      SwiftMath.Min(SwiftMath.Max(idealX, workArea.MinX), workArea.MaxX - panelSize.Width),
      SwiftMath.Min(SwiftMath.Max(idealY, workArea.MinY), workArea.MaxY - panelSize.Height)
    );
  }

  // MARK: - Dropping

  /// Where a panel released at [frame] settles: whichever corner's centre is nearest its middle.
  public static SnapAnchor Nearest(CGRect frame, CGRect workArea){
    var point = new CGPoint(frame.MidX, frame.MidY);
    // BottomCentre is returned only if there are no anchors to compare.
    var result = SnapAnchor.BottomCentre;
    double? fromResult = null;

    var cases = AllCases;
    for(int i = 0; i < cases.Count; i++){
      SnapAnchor anchor = cases[i];
      double from = Distance(point, Centre(anchor, workArea));
      // Strict less-than keeps the earlier anchor on a tie, so declaration order breaks ties.
      if (fromResult != null && !(from < fromResult)) { continue; }
      result = anchor;
      fromResult = from;
    }

    return result;
  }

  /// <summary>
  /// These strings are stored. Renaming one orphans saved values, which then read back as
  /// BottomCentre.
  /// </summary>
  public static string StoredName(this SnapAnchor anchor) {
    switch (anchor) {
      case SnapAnchor.TopLeft:
        return "topLeft";
      case SnapAnchor.TopCentre:
        return "topCentre";
      case SnapAnchor.TopRight:
        return "topRight";
      case SnapAnchor.BottomLeft:
        return "bottomLeft";
      case SnapAnchor.BottomCentre:
        return "bottomCentre";
      default:
        return "bottomRight";
    }
  }

  /// <summary>
  /// Null, unknown or differently cased names fall back to BottomCentre.
  /// </summary>
  public static SnapAnchor FromStoredName(string? stored){
    return AllCases.FirstOrDefault(
      (SnapAnchor anchor) => StoredName(anchor) == stored,
      SnapAnchor.BottomCentre);
  }

  // MARK: - Helpers 

  private static double Distance(CGPoint a, CGPoint b) {
    var dx = a.X - b.X;
    var dy = a.Y - b.Y;
    return dx * dx + dy * dy; // no need for the square root for this purpose
  }
}
