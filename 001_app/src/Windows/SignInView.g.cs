// What the XAML compiler would generate from SignInView.xaml (it can't run here): the named parts
// and InitializeComponent, which lays them out exactly as the markup does.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;

namespace Taltenor.App.Windows;

public sealed partial class SignInView
{
  private StackPanel Root = null!;
  private Grid Card = null!;
  private Image Lockup = null!;
  private Link ForgotLink = null!;
  private TextBlock NoAccount = null!;
  private Link CreateLink = null!;
  private WebInput EmailInput = null!;
  private WebInput PasswordInput = null!;
  private WebButton SubmitButton = null!;
  private TextBlock Heading = null!;
  private TextBlock Subtitle = null!;

  private void InitializeComponent()
  {
    Root = new StackPanel { VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch };
    Card = new Grid { Width = 448, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, RowSpacing = 16 };
    for (int row = 0; row < 8; row++) Card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

    Lockup = new Image { HorizontalAlignment = HorizontalAlignment.Center };
    Grid.SetRow(Lockup, 0);
    ForgotLink = new Link { HorizontalAlignment = HorizontalAlignment.Right };
    Grid.SetRow(ForgotLink, 5);
    var account = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 4 };
    Grid.SetRow(account, 7);
    NoAccount = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
    CreateLink = new Link();
    account.Children.Add(NoAccount);
    account.Children.Add(CreateLink);
    EmailInput = new WebInput();
    Grid.SetRow(EmailInput, 3);
    PasswordInput = new WebInput();
    Grid.SetRow(PasswordInput, 4);
    SubmitButton = new WebButton();
    Grid.SetRow(SubmitButton, 6);
    Heading = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    Grid.SetRow(Heading, 1);
    Subtitle = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap };
    Grid.SetRow(Subtitle, 2);

    Card.Children.Add(Lockup);
    Card.Children.Add(ForgotLink);
    Card.Children.Add(account);
    Card.Children.Add(EmailInput);
    Card.Children.Add(PasswordInput);
    Card.Children.Add(SubmitButton);
    Card.Children.Add(Heading);
    Card.Children.Add(Subtitle);
    Root.Children.Add(Card);
    Content = Root;
  }
}
