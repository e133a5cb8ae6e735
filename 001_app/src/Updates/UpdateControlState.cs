/*
 * Names five states: Live, then Rest, Hover, Pressed and Focus. Live is the first member, so a
 * default-initialized value is Live rather than Rest, and code that expects Rest must set it.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.Settings;
using Taltenor.Core;
using Taltenor.Core.DesignSystem;
using Windows.UI;
using Windows.UI.ViewManagement;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;

namespace Taltenor.App.Updates;

internal enum UpdateControlState
{
    Live,
    Rest,
    Hover,
    Pressed,
    Focus,
}
