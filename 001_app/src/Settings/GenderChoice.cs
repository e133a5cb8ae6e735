/*
 * Lists the gender options a setting can hold. None is the first member, so a default-initialized
 * value means no choice has been made rather than Male.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Taltenor.App.DesignSystem;
using Taltenor.App.Windows;
using Taltenor.Core;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;

namespace Taltenor.App.Settings;

internal enum GenderChoice
{
    None,
    Male,
    Female,
}
