using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;

public enum WebModalSize
{
    Sm,
    Md,
    Lg,
}
