/*
 * Builds the poll setup panel of the events tray and keeps it bound to a PollDraft taken from the
 * model. The panel holds a question field, a two-column grid of answer fields with an optional add
 * button, and a start button. Each field's TextChanged writes into the draft through its setters.
 * Draft PropertyChanged notifications call Rebuild, which always refreshes the counter and start
 * button but recreates answer cells only when the answer ids or the add slot change. Plain Enter
 * moves focus forward, Control+Enter starts the poll, and Escape calls the model's Back. The view
 * subscribes to the draft on Loaded and unsubscribes on Unloaded.
 */
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Events;

using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.System;
using Windows.UI.Core;

using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Brushes = Taltenor.App.DesignSystem.WebPaint;

namespace Taltenor.App.Windows;

internal sealed class PollSetupView : StackPanel
{
   public const double ColumnWidth = 440;
   public const double LayerPadding = 14;
   private readonly EventsTrayModel _model;
   private readonly Localization _l;
   private readonly Action _onStart;
   /// <summary>
   /// Width of one of the two answer columns, derived from the column width minus the 8-pixel gap
   /// between them.
   /// </summary>
   private readonly double _cell;
   private readonly TrayBackButton _back;
   private readonly PollTextField _question;
   private readonly TextBlock _count;
   private readonly AnswersGrid _answers;
   private readonly TrayStartButton _start;
   private readonly Dictionary<int, PollTextField> _answerFields = [];
   private PollDraft _draft;
   private bool _isStarting;
   private bool _isActive = true;
   /// <summary>
   /// Signature of the cells last built, compared in Rebuild to skip needless rebuilds.
   /// </summary>
   private string _answerIds = "";

   public PollSetupView(EventsTrayModel model, Localization l, Action onStart, bool isStarting, double windowWidth)
   {
      _model = model;
      _l = l;
      _onStart = onStart;
      _isStarting = isStarting;
      _draft = model.Poll;
      // The column is capped by the window width minus 44; a window width of 0 or less falls back
      // to 440. For a 400-wide window c is 356, each cell is (356 - 8) / 2 = 174, and the panel is
      // 356 + 28 wide.
      var c = windowWidth > 0 ? Math.Min(ColumnWidth, windowWidth - 44) : ColumnWidth;
      _cell = Math.Max(0, (c - 8) / 2);
      Orientation = Orientation.Vertical;
      Spacing = 10;
      Width = c + LayerPadding * 2;
      Padding = new Thickness(LayerPadding);
      var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
      _back = new TrayBackButton(l);
      _back.Click += (_, _) => _model.Back();
      top.Children.Add(_back);
      var title = WebSurfaces.Text(l["room.events.poll"], MacFace.Body, 14, Web.Ink, 500);
      title.VerticalAlignment = VerticalAlignment.Center;
      AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
      top.Children.Add(title);
      Children.Add(top);
      var question = WebSurfaces.Text(l["room.events.question"], MacFace.Body, 12, Web.InkMuted);
      question.HorizontalAlignment = HorizontalAlignment.Left;
      AutomationProperties.SetAccessibilityView(question, AccessibilityView.Raw);
      Children.Add(question);
      _question = new PollTextField(l["room.events.askQuestion"], l["room.events.question"], 120, 12, publishesPlaceholder: true)
      {
         Width = c,
         HorizontalAlignment = HorizontalAlignment.Left
      };
      // The Text setter suppresses TextChanged, so filling the field from the draft does not write
      // the same value back.
      _question.Text = _draft.Question;
      _question.TextChanged += text => _draft.SetQuestion(text);
      _question.Returned += command =>
      {
         if (command) { Start(); return; }
         // Plain Enter jumps to the first answer when the draft has any.
         if (_draft.Answers.Count > 0) FocusAnswer(_draft.Answers[0].Id);
      };
      _question.Escaped += _model.Back;
      Children.Add(_question);
      var answersHeader = new Grid { Width = c, HorizontalAlignment = HorizontalAlignment.Left };
      answersHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      answersHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      var answers = WebSurfaces.Text(l["room.events.answers"], MacFace.Body, 12, Web.InkMuted);
      answers.HorizontalAlignment = HorizontalAlignment.Left;
      answersHeader.Children.Add(answers);
      _count = WebSurfaces.Text("", MacFace.Body, 12, Web.InkMuted);
      _count.TextTrimming = TextTrimming.None;
      _count.Margin = new Thickness(8, 0, 0, 0);
      Grid.SetColumn(_count, 1);
      answersHeader.Children.Add(_count);
      Children.Add(answersHeader);
      _answers = new AnswersGrid(l["room.events.answers"]) { HorizontalAlignment = HorizontalAlignment.Left };
      Children.Add(_answers);
      _start = new TrayStartButton(l["room.events.startPoll"]) { HorizontalAlignment = HorizontalAlignment.Right };
      _start.Click += (_, _) => Start();
      Children.Add(_start);
      // Cells are built here for the constructor's draft; Loaded then re-reads model.Poll, which
      // may be a newer draft.
      Rebuild();
      Loaded += (_, _) => Watch(_model.Poll);
      // Detaching on Unloaded lets the view be released from the draft; a later Loaded re-attaches
      // through Watch.
      Unloaded += (_, _) => _draft.PropertyChanged -= OnDraftChanged;
   }

   private void Watch(PollDraft draft)
   {
      // Detaching first keeps a single handler even when Watch is called again with the same
      // draft, such as on repeated Loaded events.
      _draft.PropertyChanged -= OnDraftChanged;
      _draft = draft;
      _draft.PropertyChanged += OnDraftChanged;
      Rebuild();
   }

   private void OnDraftChanged(object sender, PropertyChangedEventArgs args) => Rebuild();

   public void SetStarting(bool isStarting)
   {
      _isStarting = isStarting;
      Refresh();
   }

   /// <summary>
   /// Toggles only tab stops, so inactive controls drop out of keyboard navigation but stay
   /// visible.
   /// </summary>
   public void SetActive(bool active)
   {
      _isActive = active;
      _back.IsTabStop = active;
      _start.IsTabStop = active;
      _question.SetActive(active);
      // Answer fields are Grids, not Controls, so they need their own SetActive; the add button is
      // handled as a plain Control.
      foreach (var cell in _answers.Cells)
         switch (cell)
         {
            case PollTextField field:
               field.SetActive(active);
               break;
            case Control control:
               control.IsTabStop = active;
               break;
         }
   }

   public void FocusQuestion() => _question.FocusField();

   private void FocusAnswer(int id)
   {
      if (_answerFields.TryGetValue(id, out var field)) field.FocusField();
   }

   private void Refresh()
   {
      _count.Text = _l.FormatCount("room.events.answersCount", _draft.Answers.Count);
      // The count turns semibold at weight 600 and takes a subtler ink once the draft is full.
      _count.Apply(MacFace.Body, 12, _draft.IsFull ? 600 : 400, 0);
      _count.Foreground = Brushes.Brush(_draft.IsFull ? Web.InkSubtle : Web.InkMuted);
      _start.Set(_draft.CanStart, _isStarting);
   }

   private void Rebuild()
   {
      Refresh();
      // Answers with ids 3 and 7 and room for more give "3,7,add". Typing does not change the ids,
      // so edits never recreate fields or steal focus.
      var ids = string.Join(",", _draft.Answers.Select(answer => answer.Id)) + (_draft.IsFull ? "" : ",add");
      if (ids == _answerIds) return;
      _answerIds = ids;
      var cells = new List<FrameworkElement>();
      _answerFields.Clear();
      for (var i = 0; i < _draft.Answers.Count; i++)
      {
         var answer = _draft.Answers[i];
         var id = answer.Id;
         var label = _l.Format("room.events.answerPlaceholder", $"{i + 1}");
         // Only the first answer is permanent. Later answers reserve 34 pixels of trailing room
         // for the remove accessory and can be deleted.
         var extra = i > 0;
         var field = new PollTextField(label, label, 60, extra ? 34 : 12, false)
         {
            Width = _cell
         };
         field.Text = answer.Text;
         // Handlers capture the answer id rather than the index, so they stay correct after
         // answers are removed.
         field.TextChanged += text => _draft.SetAnswer(id, text);
         field.Returned += command =>
         {
            if (command) { Start(); return; }
            var next = _draft.AnswerAfter(id);
            // Enter on the last answer asks the draft to add a new one instead of moving focus.
            if (next is { } nextId) FocusAnswer(nextId);
            else Add();
         };
         field.Escaped += _model.Back;
         if (extra)
         {
            field.DeletedWhenEmpty += () => Remove(id);
            var close = new RemoveAnswerButton(_l.Format("room.events.removeAnswer", $"{i + 1}"));
            close.Click += (_, _) => Remove(id);
            field.SetAccessory(close);
         }
         field.SetActive(_isActive);
         // This map is rebuilt with the cells and is the only lookup FocusAnswer uses.
         _answerFields[id] = field;
         cells.Add(field);
      }
      if (!_draft.IsFull)
      {
         var add = new AddAnswerButton(_l["room.events.addAnswer"]) { Width = _cell, IsTabStop = _isActive };
         add.Click += (_, _) => Add();
         cells.Add(add);
      }
      _answers.SetCells(cells);
   }

   private void Add()
   {
      if (_draft.Add() is not { } id) return;
      // Focus is queued on the dispatcher so it runs after the current handler finishes. If no
      // field with that id is registered by then, FocusAnswer does nothing.
      DispatcherQueue.TryEnqueue(() => FocusAnswer(id));
   }

   private void Remove(int id)
   {
      // The draft returns the id that should take focus after removal; a null result leaves focus
      // alone.
      if (_draft.Remove(id) is not { } focus) return;
      FocusAnswer(focus);
   }

   private void Start()
   {
      // Repeats the start button's enablement check, because Control+Enter can call Start while
      // the button is disabled or a start is in progress.
      if (!_draft.CanStart || _isStarting) return;
      _onStart();
   }

   /// <summary>
   /// Lays out cells in horizontal rows of two and exposes them as one named group to accessibility
   /// tools.
   /// </summary>
   private sealed class AnswersGrid : StackPanel
   {
      private readonly string _label;

      public List<FrameworkElement> Cells { get; } = [];

      public AnswersGrid(string label)
      {
         _label = label;
         Spacing = 8;
      }

      public void SetCells(List<FrameworkElement> cells)
      {
         Cells.Clear();
         Cells.AddRange(cells);
         Children.Clear();
         // Three cells give the rows [0, 1] and [2]; an empty list leaves the panel without rows.
         for (var i = 0; i < cells.Count; i += 2)
         {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var cell in cells.Skip(i).Take(2)) row.Children.Add(cell);
            Children.Add(row);
         }
      }

      protected override AutomationPeer OnCreateAutomationPeer() => new NamedGroupPeer(this, _label);
   }
}

/// <summary>
/// Reports its owner as a Group control element named by the given label.
/// </summary>
internal sealed class NamedGroupPeer(FrameworkElement owner, string name) : FrameworkElementAutomationPeer(owner)
{
   private string _name = name;

   protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
   protected override string GetNameCore() => _name;
   protected override string GetClassNameCore() => Owner.GetType().Name;
   protected override bool IsControlElementCore() => true;
}

/// <summary>
/// Stacks, in this order, a rounded background, a TextBox, a placeholder, an optional published
/// placeholder and a focus ring. SetAccessory adds anything later on top of these.
/// </summary>
internal sealed class PollTextField : Grid
{
   private readonly TextBox _box;
   private readonly TextBlock _placeholder;
   private readonly TextBlock _published;
   private readonly ContinuousRectangle _ring = new() { Radius = 12 };
   private bool _isFocused;
   private bool _isSetting;

   public event Action<string> TextChanged;
   public event Action<bool> Returned;
   public event Action DeletedWhenEmpty;
   public event Action Escaped;

   public PollTextField(string placeholder, string accessibilityLabel, int maximumLength, double trailingRoom,
      bool publishesPlaceholder = false)
   {
      Height = 40;
      Children.Add(new ContinuousRectangle { Radius = 12, Fill = Brushes.Brush(Tokens.Colors.Elevated) });
      var (lineSpacing, baseline) = TaltenorFont.MacLine(MacFace.Body, 13);
      // Adjusts the top padding so the 13-point text sits on the same baseline as the vertically
      // centred placeholder in the 40-pixel field.
      var topPadding = (40 - lineSpacing) / 2 + baseline - TaltenorFont.NunitoAscent(13);
      _box = new TextBox
      {
         Style = (Style)Application.Current.Resources["WebInputTextBox"],
         Padding = new Thickness(12, topPadding, trailingRoom, 0),
         FontFamily = TaltenorFont.Family,
         FontSize = 13,
         FontWeight = TaltenorFont.Weight(400),
         Foreground = Brushes.Brush(Web.Ink),
         VerticalAlignment = VerticalAlignment.Stretch,
         MaxLength = maximumLength
      };
      AutomationProperties.SetName(_box, accessibilityLabel);
      _placeholder = WebSurfaces.Placeholder(placeholder, 13);
      _placeholder.Apply(MacFace.Body, 13, 400, 0);
      _placeholder.Margin = new Thickness(12, 0, trailingRoom, 0);
      Children.Add(_box);
      Children.Add(_placeholder);
      // The published copy is fully transparent but named for accessibility, so assistive tools
      // can read the placeholder text; its visibility follows the real placeholder.
      if (publishesPlaceholder)
      {
         _published = new TextBlock
         {
            Text = placeholder,
            Foreground = new SolidColorBrush(Colors.Black) { Opacity = 216.0 / 255.0 },
            TextWrapping = TextWrapping.NoWrap,
            IsHitTestVisible = false,
            Opacity = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, trailingRoom, 0)
         };
         _published.Apply(MacFace.Body, 13, 400, 0);
         AutomationProperties.SetName(_published, accessibilityLabel);
         Children.Add(_published);
      }
      Children.Add(_ring);
      _box.TextChanged += (_, _) =>
      {
         Refresh();
         // Placeholder and ring refresh on every change, but listeners only hear about edits, not
         // programmatic sets.
         if (!_isSetting) TextChanged?.Invoke(_box.Text);
      };
      _box.GotFocus += (_, _) => SetFocused(true);
      _box.LostFocus += (_, _) => SetFocused(false);
      _box.PreviewKeyDown += OnKey;
      Refresh();
   }

   public string Text
   {
      get => _box.Text;
      set
      {
         _isSetting = true;
         _box.Text = value;
         _isSetting = false;
         Refresh();
      }
   }

   public void SetAccessory(FrameworkElement accessory)
   {
      accessory.HorizontalAlignment = HorizontalAlignment.Right;
      accessory.VerticalAlignment = VerticalAlignment.Center;
      accessory.Margin = new Thickness(0, 0, 6, 0);
      Children.Add(accessory);
   }

   public void SetActive(bool active)
   {
      _box.IsTabStop = active;
      // The Control children include the TextBox and any accessory, so a remove button loses its
      // tab stop too.
      foreach (var control in Children.Cast<UIElement>().OfType<Control>())
         control.IsTabStop = active;
   }

   public void FocusField() => _box.Focus(FocusState.Programmatic);

   private void SetFocused(bool focused)
   {
      _isFocused = focused;
      Refresh();
   }

   private void Refresh()
   {
      _placeholder.Visibility = _box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
      if (_published is not null) _published.Visibility = _placeholder.Visibility;
      // The ring becomes accent-coloured and 1.5 thick while the box has focus, and is a faint
      // 1-pixel outline otherwise.
      _ring.Stroke = Brushes.Brush(_isFocused ? Tokens.Colors.Accent : Tokens.Colors.Tray.Chip.OnLight(Web.InkAlpha(0.06)));
      _ring.StrokeThickness = _isFocused ? 1.5 : 1;
   }

   private void OnKey(object sender, KeyRoutedEventArgs args)
   {
      switch (args.Key)
      {
         case VirtualKey.Enter:
            Returned?.Invoke(IsDown(VirtualKey.Control));
            break;
         // Backspace in an empty field is consumed only when a removal handler is attached. Fields
         // without one, such as the first answer, pass it through.
         case VirtualKey.Back when _box.Text.Length == 0 && DeletedWhenEmpty is not null:
            DeletedWhenEmpty();
            break;
         case VirtualKey.Escape:
            Escaped?.Invoke();
            break;
         // Other keys return before Handled is set, so they keep their normal TextBox behaviour.
         default: return;
      }
      args.Handled = true;
   }

   /// <summary>
   /// Reads the live keyboard state, which is how Enter tells a plain press from Control+Enter.
   /// </summary>
   private static bool IsDown(VirtualKey key) =>
      InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);
}
