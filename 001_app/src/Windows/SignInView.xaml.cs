/*
 * Shows the sign-in form and keeps it in step with the auth session. The constructor sets the
 * localized texts and the theme and language hooks, and subscribes `Refresh` to input edits and
 * session property changes. `Refresh` turns the session's busy flag and error into enabled states,
 * the spinner and the password error. `Submit` can be reached from Enter in either field or from
 * the button, and calls `SignInAsync` only when `CanSubmit` holds. The session subscription is
 * removed on `Unloaded` and added again on `Loaded`.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Observation;

namespace Taltenor.App.Windows;

public sealed partial class SignInView : UserControl
{
  private readonly AuthSession _session;
  private readonly Localization _l;

  public const double CardWidth = 448;

  public SignInView(AuthSession session, Localization localization)
  {
    _session = session;
    _l = localization;
    InitializeComponent();
    // Reports every height change of the card to `CardHeightChanged` subscribers, if there are
    // any.
    Card.SizeChanged += (_, args) => CardHeightChanged?.Invoke(args.NewSize.Height);
    Lockup.Height = BrandLockup.Height;
    // The width follows from the fixed height and the ratio, so with a height of 40 the width is
    // 40 × `Ratio`, about 153.8.
    Lockup.Width = BrandLockup.Height * BrandLockup.Ratio;
    Root.Background = WebPaint.Brush(Taltenor.Core.DesignSystem.Tokens.Colors.Surface);
    Heading.Foreground = WebPaint.Brush(Web.Ink);
    Subtitle.Foreground = WebPaint.Brush(Web.InkMuted);
    NoAccount.Foreground = WebPaint.Brush(Web.InkMuted);
    // Hands `ShowLockup` to `AppTheme.Follow`; `ShowLockup` picks the asset folder from
    // `AppTheme.IsLight`.
    AppTheme.Follow(this, ShowLockup);
    Heading.Text = _l["auth.login.title"];
    Subtitle.Text = _l["auth.login.subtitle"];
    EmailInput.Label = _l["auth.login.email"];
    EmailInput.Submitted += Submit;
    EmailInput.TextChanged += _ => Refresh();
    EmailInput.FocusOnAppear();
    PasswordInput.Label = _l["auth.login.password"];
    PasswordInput.Submitted += Submit;
    PasswordInput.TextChanged += _ => Refresh();
    SubmitButton.Title = _l["auth.login.submit"];
    SubmitButton.Localization = _l;
    SubmitButton.Pressed += Submit;
    ForgotLink.Title = _l["auth.login.forgotPassword"];
    ForgotLink.Destination = WebLink("forgot");
    NoAccount.Text = _l["auth.login.noAccount"];
    CreateLink.Title = _l["auth.login.createAccount"];
    CreateLink.Destination = WebLink("register");
    // This callback repeats the label assignments above, so a new localized string must be added
    // in both places.
    LocalizationEnvironment.Follow(this, _l, () =>
    {
      Heading.Text = _l["auth.login.title"];
      Subtitle.Text = _l["auth.login.subtitle"];
      EmailInput.Label = _l["auth.login.email"];
      PasswordInput.Label = _l["auth.login.password"];
      SubmitButton.Title = _l["auth.login.submit"];
      ForgotLink.Title = _l["auth.login.forgotPassword"];
      NoAccount.Text = _l["auth.login.noAccount"];
      CreateLink.Title = _l["auth.login.createAccount"];
    });
    // Subscribing here lets `Refresh` react to the session before the view is loaded.
    session.PropertyChanged += OnSessionChanged;
    Loaded += (_, _) =>
    {
      // The constructor has already subscribed, so removing before adding leaves exactly one
      // handler on the first load and after each reload.
      session.PropertyChanged -= OnSessionChanged;
      session.PropertyChanged += OnSessionChanged;
      // `XamlRoot` is null until the view is in the tree, so the scale check in `ShowLockup` only
      // sees the real value from here on.
      ShowLockup();
      Refresh();
    };
    Unloaded += (_, _) => session.PropertyChanged -= OnSessionChanged;
    Refresh();
  }

  /// <summary>
  /// The email must hold a non-whitespace character after trimming. The password is not trimmed, so
  /// a password of only spaces counts. No submit is possible while a sign-in is running.
  /// </summary>
  bool CanSubmit =>
    TrimmingWhitespaces(EmailInput.Text).Length > 0 &&
    PasswordInput.Text.Length > 0 &&
    !_session.IsSigningIn;

  /// <summary>
  /// Trims only whitespace that does not break lines, so " a@b\n" becomes "a@b\n", and a lone "\n"
  /// still counts as content.
  /// </summary>
  static string TrimmingWhitespaces(string text)
  {
    static bool IsWhitespace(char e) =>
      char.IsWhiteSpace(e) && e switch
      {
        '\n' or '\u000B' or '\u000C' or '\r' or '\u0085'
                      or '\u2028' or '\u2029' => false,
        _ => true,
      };

    int start = 0;
    int end = text.Length;
    while (start < end && IsWhitespace(text[start])) start++;
    while (end > start && IsWhitespace(text[end - 1])) end--;
    // When every character was trimmed, `start` equals `end` and the slice is empty.
    return text[start..end];
  }

  void OnSessionChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args) => Refresh();

  void Refresh()
  {
    bool busy = _session.IsSigningIn;
    EmailInput.IsEnabled = !busy;
    PasswordInput.IsEnabled = !busy;
    // The session's current error is copied on every refresh, so it changes as soon as the session
    // reports a change.
    PasswordInput.ErrorText = _session.SignInError;
    SubmitButton.IsLoading = busy;
    SubmitButton.IsEnabled = CanSubmit;
  }

  async void Submit()
  {
    // The check is repeated here because Enter in a field calls `Submit` whatever the button's
    // enabled state is.
    if (!CanSubmit) return;
    // The untrimmed email is sent. Busy state and errors reach the UI only through the session's
    // `PropertyChanged`, which calls `Refresh`.
    await _session.SignInAsync(EmailInput.Text, PasswordInput.Text);
  }

  void ShowLockup()
  {
    // Any scale above 1, such as 1.25, selects the @2x image. A null `XamlRoot` counts as scale 1.
    bool retina = (XamlRoot?.RasterizationScale ?? 1) > 1;
    string asset = retina ? "lockup@2x.png" : "lockup.png";
    Lockup.Source = new BitmapImage(new System.Uri("ms-appx:///Resources/" + BrandLockup.Asset(AppTheme.IsLight) + "/" + asset));
  }

  /// <summary>
  /// Resolves `path` against the web base URL using standard relative-URI rules.
  /// </summary>
  static System.Uri WebLink(string path) => new System.Uri(Taltenor.Core.APIClient.AppEnvironment.WebBaseUrl, path);

  public event Action<double>? CardHeightChanged;

  protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new ViewAutomationPeer(this);
}

public static class BrandLockup
{
  public const double Ratio = 3.8461538461538463;
  public const double Height = 40;

  /// <summary>
  /// Gives the folder under Resources that holds the lockup images for the light or dark theme.
  /// </summary>
  public static string Asset(bool light) => light ? "BrandLockupLight" : "BrandLockup";
}
