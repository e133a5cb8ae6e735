/*
 * Defines three control sizes and five button variants; in each enum the first member (Sm,
 * Primary) is the value a default-initialized field holds.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core;
using Taltenor.Core.DesignSystem;
using Windows.UI.Core;
using UiText = Microsoft.UI.Text;

namespace Taltenor.App.DesignSystem;

public enum WebControlSize
{
    Sm,
    Md,
    Lg,
}

public enum WebButtonVariant
{
    Primary,
    Secondary,
    Ghost,
    Danger,
    Champagne,
}
