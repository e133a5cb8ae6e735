using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;
using Windows.Foundation;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// Dark is zero, so an unset theme is Dark.
/// </summary>
public enum MenuTheme
{
    Dark,
    Light,
}

/// <summary>Which edge of its anchor the menu opens against.</summary>
public enum TaltenorMenuEdge
{
    /// <summary>
    /// Below is the default edge.
    /// </summary>
    Below,
    Above,
}
