// Written by hand for what the XAML compiler would generate from TaltenorApp.xaml
// (it can't run on Linux): the XAML declares no resources, so there is nothing to load.
namespace Taltenor.App;

public partial class TaltenorApp
{
    private void InitializeComponent()
    {
    }
}
