/*
 * Sets up a window's custom title bar. Apply extends content into the title bar, builds a
 * WindowTitleBar, colours the caption buttons for the current theme and repaints them when the
 * theme changes. It also keeps the bar's drag region placed between the system insets and any
 * leading content. Caption derives the button colours: the light theme keeps the dark-theme alphas
 * but applies them to the light text ink. Apply returns the WindowTitleBar so the caller can place
 * it in the window's content.
 */
using System.Runtime.InteropServices;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;

using Windows.Graphics;
using Windows.UI;

using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.Windows;

public static class WindowFrame
{
    public const double TitleBarHeight = 32;

    public static CaptionColours Caption(bool light)
    {
        if (!light) return new CaptionColours(Glyph, HoverFill, PressedFill, PressedGlyph, InactiveGlyph);

        var ink = WebPaint.Fixed(Tokens.Light.Text.Primary);
        // Only the alpha comes from the dark palette, so the light hover fill keeps alpha 15 but
        // takes the ink's RGB.
        Color At(byte alpha) => Color.FromArgb(alpha, ink.R, ink.G, ink.B);
        return new CaptionColours(At(255), At(HoverFill.A), At(PressedFill.A), At(PressedGlyph.A), At(InactiveGlyph.A));
    }

    public readonly record struct CaptionColours(Color Glyph, Color HoverFill, Color PressedFill, Color PressedGlyph, Color InactiveGlyph);

    private static void Paint(AppWindowTitleBar bar, WindowTitleBar titleBar, bool light)
    {
        var caption = Caption(light);
        bar.ButtonForegroundColor         = caption.Glyph;
        bar.ButtonHoverBackgroundColor    = caption.HoverFill;
        bar.ButtonHoverForegroundColor    = caption.Glyph;
        bar.ButtonPressedBackgroundColor  = caption.PressedFill;
        bar.ButtonPressedForegroundColor  = caption.PressedGlyph;
        bar.ButtonInactiveForegroundColor = caption.InactiveGlyph;
        titleBar.SetInk(caption.Glyph, caption.InactiveGlyph);
    }

    // Dark-theme caption colours; the light theme reuses their alphas on the text ink.
    public static readonly Color Glyph = Colors.White;
    /// <summary>
    /// Integer division: 255 / 17 is 15, and 255 / 25 on the next line is 10.
    /// </summary>
    public static readonly Color HoverFill = Color.FromArgb(255 / 17, 255, 255, 255);
    public static readonly Color PressedFill = Color.FromArgb(255 / 25, 255, 255, 255);
    public static readonly Color PressedGlyph = Color.FromArgb(197, 255, 255, 255);
    public static readonly Color InactiveGlyph = Color.FromArgb(135, 255, 255, 255);

    public static WindowTitleBar Apply(Window window, string? title, CaptionButtons buttons, bool titleBarBackground)
    {
        var appWindow = window.AppWindow;

        window.Title = title ?? "Taltenor";
        window.ExtendsContentIntoTitleBar = true;

        var bar = appWindow.TitleBar;
        bar.ExtendsContentIntoTitleBar              = true;
        bar.PreferredHeightOption                   = TitleBarHeightOption.Standard;
        bar.IconShowOptions                         = IconShowOptions.HideIconAndSystemMenu;
        bar.ButtonBackgroundColor                   = Colors.Transparent;
        bar.ButtonInactiveBackgroundColor           = Colors.Transparent;
        // Close-only windows also lose minimise, maximise and resizing, but only when the
        // presenter is an OverlappedPresenter.
        if (appWindow.Presenter is OverlappedPresenter presenter && buttons == CaptionButtons.CloseOnly)
        {
            presenter.IsMinimizable = false;
            presenter.IsMaximizable = false;
            presenter.IsResizable   = false;
        }
        var titleBar = new WindowTitleBar(title, titleBarBackground);

        Paint(bar, titleBar, AppTheme.IsLight);
        if (window.Content is FrameworkElement themedContent) AppTheme.Track(themedContent);
        void TrackTheme() => Paint(bar, titleBar, AppTheme.IsLight);
        AppTheme.Changed += TrackTheme;
        // Detaching on close stops the static theme event from repainting a closed window's bar.
        window.Closed += (_, _) => AppTheme.Changed -= TrackTheme;

        // Fallback widths for the caption buttons, used while the system reports no right inset:
        // 46 for close alone, 138 for three buttons of 46.
        var buttonsWidth = buttons == CaptionButtons.CloseOnly ? 46 : 138;

        void Layout()
        {
            // Insets come in physical pixels while margins use scaled units, so they are divided
            // by the rasterization scale; a 207-pixel right inset at scale 1.5 gives 138.
            var scale = titleBar.XamlRoot?.RasterizationScale ?? 1;
            var right = bar.RightInset > 0 ? bar.RightInset / scale : buttonsWidth;
            var left  = bar.LeftInset / scale + titleBar.LeadingInset;
            titleBar.DragRegion.Margin = new Thickness(left, 0, right, 0);
        }
        // Lets a change to LeadingInset rerun this layout.
        titleBar.Relayout = Layout;
        Layout();
        titleBar.SizeChanged += (_, _) => Layout();
        appWindow.Changed += (_, args) =>
        {
            if (args.DidSizeChange || args.DidPresenterChange) Layout();
        };

        // Only the drag border is registered as the title bar, so its margins decide where the
        // window can be dragged.
        window.SetTitleBar(titleBar.DragRegion);
        window.Activated += (_, args) => titleBar.IsActive = args.WindowActivationState != WindowActivationState.Deactivated;
        return titleBar;
    }
}
