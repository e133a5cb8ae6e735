using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.DesignSystem.Tokens;

namespace Taltenor.App.DesignSystem;

public enum MacFace
{
    Ui,
    Display,
    Mono,
    Nunito,
    Body,
    Rounded,
}
