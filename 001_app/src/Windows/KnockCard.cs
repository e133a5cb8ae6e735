/*
 * Shows a `CallSession`'s pending join requests as a layered card: a shadowed shape, a themed
 * material, a hairline stroke, and `_body` on top, which holds the content. `Redraw` rebuilds
 * `_body`. It skips the rebuild when the visible requests and the photo dictionary match the last
 * snapshot, unless it is forced, and a language change always forces it. The card listens to the
 * session and to `session.Knocks` only while it is loaded. Zero requests collapse the card, one
 * uses `Single` and two or more use `Many`. Every button calls straight into the session:
 * `AnswerKnock` for one user or `LetEveryoneIn` for all of them.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using CoreDesign = Taltenor.Core.DesignSystem;
using Tokens = Taltenor.Core.DesignSystem.Tokens;
using Web = Taltenor.Core.DesignSystem.Web;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using static Taltenor.Core.CallKitCore.KnockRequests;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;

namespace Taltenor.App.Windows;

/// <summary>The glass waiting card for people asking to join the room. One: name + "wants to
/// join", let in / not now + avatar. Several: a "people are waiting" header, one row per request
/// with name + the same compact buttons (avatars only outside the compact host), and a compact
/// "Let them all in" under the list, flush trailing. Hides when nobody is waiting.</summary>
public sealed class KnockCard : Grid
{
  /// <summary>
  /// The same radius is used by all three background layers so their shapes line up.
  /// </summary>
  public const double Radius = 18;

  private readonly CallSession _session;
  private readonly Localization _l;
  private readonly Grid _body = new();
  /// <summary>
  /// A snapshot of what was last drawn, null before the first draw. The request list is copied with
  /// `ToList`, so later comparisons are against the drawn items and not against the session's
  /// current list object.
  /// </summary>
  private (IReadOnlyList<Request> Visible, IReadOnlyDictionary<string, string?> Photos)? _shown;

  public KnockCard(CallSession session, Localization l, bool isCompact = false)
  {
    _session = session;
    _l = l;
    IsCompact = isCompact;
    HorizontalAlignment = HorizontalAlignment.Stretch;
    VerticalAlignment = VerticalAlignment.Top;

    // .knock-card-material + .knock-card-material::after + .knock-card {...}.
    Children.Add(new ContinuousRectangle
    {
      Radius = Radius,
      ShapeShadow = new CoreDesign.ShadowSpec(Web.Shadow(0.35, 0.12), 10, 0, 6),
    });
    Children.Add(MaterialSurface.Themed(
      () => CoreDesign.MacMaterials.GlassPillLight, Tokens.Colors.Ivory, 0.945, CoreDesign.SwatchShapeKind.Circle, Radius));
    Children.Add(new ContinuousRectangle { Radius = Radius, Stroke = WebPaint.Brush(Web.Hairline(0.08)),
      StrokeThickness = 0.5 });
    Children.Add(_body);

    AutomationProperties.SetName(this, l["room.knock.regionLabel"]);
    AutomationProperties.SetLandmarkType(this, AutomationLandmarkType.Custom);
    LiveRegion.Set(this, AutomationLiveSetting.Polite);

    // Subscribing on `Loaded` and unsubscribing on `Unloaded` stops a card that has left the tree
    // from being rebuilt by session events. The `Redraw` here catches changes made while the card
    // was unloaded.
    Loaded += (_, __) =>
    {
      session.PropertyChanged += OnChanged;
      session.Knocks.PropertyChanged += OnChanged;
      Redraw();
    };
    Unloaded += (_, __) =>
    {
      session.PropertyChanged -= OnChanged;
      session.Knocks.PropertyChanged -= OnChanged;
    };
    // A language change leaves the request data the same, so without `force` the snapshot check
    // would skip the rebuild and keep the old strings.
    this.Follow(l, () => Redraw(force: true));
    Redraw(force: true);
  }

  public bool IsCompact { get; }

  private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) =>
    Redraw();

  private void Redraw(bool force = false)
  {
    var visible = _session.VisibleKnocks;
    var photos = _session.Knocks.Photos;
    // The rebuild is skipped only when all of these hold: it is not forced, a snapshot exists, the
    // requests are equal item by item, and `Photos` is the same instance. A new dictionary with
    // identical entries still causes a rebuild.
    if (!force && _shown is var shown && shown is not null &&
        shown.Value.Visible.SequenceEqual(visible) && ReferenceEquals(shown.Value.Photos, photos)) return;
    _shown = (visible.ToList(), photos);
    _body.Children.Clear();
    // The children are cleared before the empty check, so a collapsed card keeps no old rows.
    if (visible.Count == 0) { Visibility = Visibility.Collapsed; return; }
    Visibility = Visibility.Visible;
    _body.Children.Add(visible.Count == 1 ? Single(visible[0]) : Many(visible));
  }

  // ---- layout ---------------------------------------------------------

  private FrameworkElement Single(Request request)
  {
    var sentence = Sentence(request);
    // In the compact host there is no avatar; the sentence wraps to at most two lines, with the
    // buttons right-aligned below it.
    if (IsCompact) // .knock-card-standalone: stacked, one compact row
    {
      var stack = new StackPanel { Spacing = 8, Padding = new Thickness(12) }; // stack gap u-small; card 12
      sentence.TextWrapping = TextWrapping.Wrap;
      sentence.MaxLines = 2;
      stack.Children.Add(sentence);
      var buttons = AnswerButtons(request);
      buttons.HorizontalAlignment = HorizontalAlignment.Right;
      stack.Children.Add(buttons);
      return stack;
    }

    // .knock-card-grid: avatar | text | buttons.
    var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(12, 10, 10, 10) };
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    var avatar = Face(request);
    Grid.SetColumn(sentence, 1);
    var buttonsCell = AnswerButtons(request);
    Grid.SetColumn(buttonsCell, 2);
    grid.Children.Add(avatar);
    grid.Children.Add(sentence);
    grid.Children.Add(buttonsCell);
    return grid;
  }

  /// The knock sentence: name bold ink 600, rest ink-subtle — a TextBlock of Runs.
  private TextBlock Sentence(Request request)
  {
    // The text is cleared to null because all of the content goes into `Inlines` as runs.
    var block = WebSurfaces.Text("", MacFace.Ui, 14, Web.InkSubtle);
    block.VerticalAlignment = VerticalAlignment.Center;
    block.Text = null; // the sentence is all Runs
    // The template is formatted with the placeholder "@@name@@", and `SentenceParts` splits it
    // into parts, each flagged as name or not. Only the name parts get weight 600 and the full ink
    // colour.
    foreach (var (text, isName) in KnockRequests.SentenceParts(
      _l.Format("room.knock.wantsToJoin", ["@@name@@"]), request.Name))
    {
      var run = new Run { Text = text };
      if (isName)
      {
        run.FontWeight = TaltenorFont.Weight(600);
        run.Foreground = WebPaint.Brush(Web.Ink);
      }
      block.Inlines.Add(run);
    }
    return block;
  }

  /// Many: the "{N} people are waiting" header, then one grid row per request (avatar | name |
  /// buttons), then the flush-trailing compact "Let them all in".
  private FrameworkElement Many(IReadOnlyList<Request> requests)
  {
    // Horizontal padding is 12 in the compact host and 16 elsewhere; vertical padding is 14 in
    // both.
    var stack = new StackPanel { Padding = new Thickness(IsCompact ? 12 : 16, 14, IsCompact ? 12 : 16, 14) };
    var header = WebSurfaces.Text(_l.FormatCount("room.knock.peopleWaiting", requests.Count),
      MacFace.Ui, 13, Web.InkSubtle, 500);
    stack.Children.Add(header);

    var list = new StackPanel { Margin = new Thickness(0, 6, 0, 0) }; // .knock-card-list: u-xtight
    foreach (var request in requests)
    {
      var row = new Grid { ColumnSpacing = IsCompact ? 8 : 12, Padding = new Thickness(0, 8, 0, 8) };
      // `column` offsets the later cells: with the avatar, the name is in column 1 and the buttons
      // in column 2; in the compact host, the name is in column 0 and the buttons in column 1.
      var column = 0;
      if (!IsCompact)
      {
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Face(request));
        column = 1;
      }
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      var name = WebSurfaces.Text(request.Name, MacFace.Ui, 14, Web.Ink, 600);
      name.VerticalAlignment = VerticalAlignment.Center;
      Grid.SetColumn(name, column);
      var buttonsCell = AnswerButtons(request);
      Grid.SetColumn(buttonsCell, column + 1);
      row.Children.Add(name);
      row.Children.Add(buttonsCell);
      list.Children.Add(row);
    }
    stack.Children.Add(list);

    var letAllIn = new WebButton { Title = _l["room.knock.letThemAllIn"], Variant = WebButtonVariant.Ghost,
      Size = WebControlSize.Sm };
    letAllIn.Pressed += _session.LetEveryoneIn;
    var letAllInCell = new Grid { HorizontalAlignment = HorizontalAlignment.Right,
      Margin = new Thickness(0, 10, 0, 0) }; // knock-card-let-all-in: u-tight
    letAllInCell.Children.Add(letAllIn);
    stack.Children.Add(letAllInCell);
    return stack;
  }

  /// The two compact buttons: "Let in" primary + "Not now" ghost (.knock-card-buttons, gap u-xsmall).
  private StackPanel AnswerButtons(Request request)
  {
    var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
      VerticalAlignment = VerticalAlignment.Center };
    var letIn = new WebButton { Title = _l["room.knock.letIn"], Size = WebControlSize.Sm };
    // Each closure captures its own request, so a button answers for its row's user id; true
    // admits the user and false declines.
    letIn.Pressed += () => _session.AnswerKnock(request.UserId, true);
    // The accessible names append the requester's name, for example "Let in, " plus the name, so
    // screen readers can tell the buttons apart across rows.
    AutomationProperties.SetName(letIn, _l["room.knock.letIn"] + ", " + request.Name);
    var notNow = new WebButton { Title = _l["room.knock.notNow"], Variant = WebButtonVariant.Ghost,
      Size = WebControlSize.Sm };
    notNow.Pressed += () => _session.AnswerKnock(request.UserId, false);
    AutomationProperties.SetName(notNow, _l["room.knock.notNow"] + ", " + request.Name);
    stack.Children.Add(letIn);
    stack.Children.Add(notNow);
    return stack;
  }

  private WebAvatar Face(Request request)
  {
    // The result of `TryGetValue` is ignored; a user id missing from `Photos` leaves `photo` as
    // null.
    _session.Knocks.Photos.TryGetValue(request.UserId, out var photo); // nil → initials
    var avatar = new WebAvatar(request.Name, AppEnvironment.ResolveAvatarUrl(photo),
      CoreDesign.WebAvatarSize.Sm)
    {
      VerticalAlignment = VerticalAlignment.Center, // .knock-card-avatar: align-self center
    };
    // The avatar is hidden from the content and control views, because the group's sentence
    // already names the person.
    AutomationProperties.SetAccessibilityView(avatar, AccessibilityView.Raw);
    return avatar;
  }

  // .knock-card is one accessibility group: "Name wants to join this room." + Let in / Not now —
  // a control-typed UIA peer holding the whole subtree (the buttons stay reachable beneath it).
  protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);

  /// <summary>
  /// Reports the card as a Group and as a control element, so the card itself appears in the UIA
  /// control view as one container for its buttons.
  /// </summary>
  private sealed class GroupPeer : FrameworkElementAutomationPeer
  {
    public GroupPeer(FrameworkElement owner) : base(owner) { }
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
    protected override bool IsControlElementCore() => true;
  }
}
