/*
 * Draws the attachment button's face as a rounded fill behind a centered paperclip glyph, and
 * SetHovered recolors both when the hover state changes.
 */
using System.IO;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using WinRT;
using ABI.Windows.Foundation;
using Windows.Foundation.Collections;
using Composition = Microsoft.UI.Composition;
using WebSurfaces = Taltenor.App.DesignSystem.WebSurfaces;
using Localization = Taltenor.Core.Preferences.Localization;
using Microsoft.Win32;
using Taltenor.Core;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using DesignColors = Taltenor.Core.DesignSystem.Tokens.Colors;
using Taltenor.Core.Preferences;
using Taltenor.Media;
using Taltenor.LiveKit;
using CGColor = Taltenor.Core.DesignSystem.TaltenorColor;
using CGPoint = Taltenor.Core.DesignSystem.CGPoint;
using CGSize = Taltenor.Core.DesignSystem.CGSize;
using CGRect = Taltenor.Core.DesignSystem.CGRect;
using Taltenor.App.DesignSystem;

namespace Taltenor.App.Windows
{
public sealed partial class PaperclipFace : Grid
{
    private readonly ContinuousRectangle _fill;
    private readonly IconView _glyph;

    public PaperclipFace(double size, double radius, double iconSize)
    {
        Width = size;
        Height = size;
        _fill = new ContinuousRectangle { Radius = radius };
        // Added before the glyph, so the fill draws underneath it.
        Children.Add(_fill);
        // Starts in the subtle ink color, which is the unhovered state.
        _glyph = IconView.Create(TaltenorIcon.Paperclip, iconSize, Web.InkSubtle);
        _glyph.HorizontalAlignment = HorizontalAlignment.Center;
        _glyph.VerticalAlignment = VerticalAlignment.Center;
        Children.Add(_glyph);
        // Sets the resting colors through the same method hover uses, so both states are defined
        // in one place.
        SetHovered(false);
    }

    public void SetHovered(bool hovered)
    {
        // Fades over 0.12 seconds, from the Hover color back to a black built with zero components
        // when the pointer leaves.
        _fill.SetFillColor(hovered ? DesignColors.Hover : new CGColor(0, 0, 0, "#000000", 0), seconds: 0.12);
        // The glyph moves from subtle ink to full ink while hovered, with the same 0.12-second
        // timing as the fill.
        _glyph.AnimateColor(hovered ? Web.Ink : Web.InkSubtle, 0.12);
    }
}
}
