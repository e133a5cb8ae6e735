using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using UiText = Microsoft.UI.Text;

namespace Taltenor.App.Windows;

/// <summary>What the bar draws at its right: both buttons at once, or a lone close.</summary>
public enum CaptionButtons
{
    /// <summary>
    /// All is zero, so an unset value draws both buttons.
    /// </summary>
    All,
    CloseOnly,
}

/// <summary>
/// Where a picture extends past its mask.
/// </summary>
public enum PictureAnchor
{
    /// <summary>A surface's own picture: fills the window, crops the excess equally.</summary>
    Centre,

    /// <summary>A crop of a larger world; the part the crop leaves out is to the right and below.</summary>
    TopLeading,
}
