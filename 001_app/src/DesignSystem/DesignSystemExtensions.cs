using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;

/// <summary>The design system's paint, motion and type helpers in the call form the views use them in.</summary>
public static class DesignSystemExtensions
{
    /// <summary>
    /// These only forward to WebPaint, TaltenorFont, WebSurfaces and LocalizationEnvironment.
    /// Behaviour changes belong there, not here.
    /// </summary>
    public static void AnimateColor(this SolidColorBrush brush, global::Windows.UI.Color to, double seconds) =>
        WebPaint.AnimateColor(brush, to, seconds);

    public static void AnimateScale(this ScaleTransform transform, double to, double duration) =>
        WebPaint.AnimateScale(transform, to, duration);

    /// <summary>The token resolved under the current appearance.</summary>
    public static global::Windows.UI.Color Color(this TaltenorColor token) => WebPaint.Color(token);

    /// <summary>
    /// The defaults are weight 400 and no added tracking, matching WebSurfaces.Text.
    /// </summary>
    public static void Apply(this TextBlock text, MacFace face, double size, int weight = 400, double tracking = 0) =>
        TaltenorFont.Apply(text, face, size, weight, tracking);

    /// <summary>A line of text in the web's type scale (see <see cref="WebSurfaces.Text"/>).</summary>
    public static TextBlock Text(this string text, MacFace face, double size, TaltenorColor color, int weight = 400,
        bool wrap = false, double tracking = 0, bool italic = false) =>
        WebSurfaces.Text(text, face, size, color, weight, wrap, tracking, italic);

    /// <summary>Redraws <paramref name="owner"/>'s words whenever the language changes while it is shown.</summary>
    public static void Follow(this Microsoft.UI.Xaml.FrameworkElement owner, Taltenor.Core.Preferences.Localization l, Action redraw) =>
        Taltenor.App.Preferences.LocalizationEnvironment.Follow(owner, l, redraw);

    /// <summary>
    /// The target opacity is absolute rather than relative to the current value.
    /// </summary>
    public static void AnimateOpacity(this Microsoft.UI.Xaml.UIElement element, double to, double seconds) =>
        WebPaint.AnimateOpacity(element, to, seconds);

}
