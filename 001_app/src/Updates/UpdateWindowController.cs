/*
 * Shows each update step in one reused window by rebuilding its content grid.
 * ShowUpdateAvailableAsync and ShowReadyToInstallAsync each create a fresh TaskCompletionSource
 * and return its task. Press settles the matching one when a button is clicked or when the
 * window's close is turned into the step's close action; Cancel raises CancelRequested instead,
 * and any other action only hides the window. The checkbox is recreated on every step that has a
 * label and keeps its previous tick. The window is sized, centred and brought forward only when
 * the step's kind changes, so repeated progress updates redraw in place.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.App.Settings;
using Taltenor.App.Windows;
using Taltenor.Core.Preferences;
using Taltenor.Core.Updates;

namespace Taltenor.App.Updates;

/// The update window <see cref="UpdateService"/> presents through: one window showing each step's
/// <see cref="UpdateWindowContent"/>; a button (or closing) settles the step's pending answer.
internal sealed class UpdateWindowController : IUpdatePresenter
{
    private readonly Localization _l;
    private readonly Window _window;
    private readonly Grid _content;
    private readonly WindowTitleBar _titleBar;
    /// <summary>
    /// The step on screen, or null once hidden; with null, a close request is still cancelled but
    /// presses nothing.
    /// </summary>
    private UpdateWindowContent? _shown;
    private CheckBox? _automatically;
    /// <summary>
    /// Replaced by each ShowUpdateAvailableAsync call; Press settles it with TrySetResult, so
    /// presses after the first answer are ignored.
    /// </summary>
    private TaskCompletionSource<UpdateAnswer>? _available;
    private TaskCompletionSource<ReadyChoice>? _ready;

    public UpdateWindowController(Localization l)
    {
        _l = l;
        _content = new Grid { Padding = new Thickness(20, 8, 20, 20) };
        var root = new Grid();
        // The first row is a 32-pixel strip for the title bar; Present adds the same 32 to the
        // window height.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_content, 1);
        root.Children.Add(_content);
        _window = new Window { Content = root };
        AppIcon.Apply(_window);
        _titleBar = WindowFrame.Apply(_window, null, CaptionButtons.CloseOnly, true);
        // No row is set on the title bar, so it lands in row 0, above the content in row 1.
        root.Children.Add(_titleBar);
        _window.AppWindow.Closing += (_, args) =>
        {
            // Closing is always cancelled so the same window serves later steps. Instead, the
            // step's CloseAction, if any, goes through Press, which may settle an answer, request
            // cancellation or hide the window.
            args.Cancel = true;
            if (_shown?.CloseAction is { } action)
            {
                Press(action);
            }
        };
    }

    public event Action? CancelRequested;

    public void Close()
    {
        // Clearing _shown makes the next Present count as a new step, so the window is sized and
        // brought forward again.
        _shown = null;
        _window.AppWindow.Hide();
    }

    public void BringToFront() => WindowPlacement.BringForward(_window);

    public void ShowChecking() => Present(UpdateWindowContent.Checking(_l));

    public void ShowUpToDate(string version) => Present(UpdateWindowContent.UpToDate(_l, version));

    public void ShowError(UpdateError error) => Present(UpdateWindowContent.Error(_l, error.Kind));

    public void ShowProgress(UpdateOffer offer, int percent) => Present(UpdateWindowContent.Downloading(_l, offer, percent));

    public Task<UpdateAnswer> ShowUpdateAvailableAsync(UpdateOffer offer, string currentVersion, bool userInitiated, bool automaticallyUpdates)
    {
        _available = new TaskCompletionSource<UpdateAnswer>();
        Present(UpdateWindowContent.Available(_l, offer, currentVersion));
        // Relies on Present having just created _automatically from the step's checkbox label; the
        // caller's setting then overrides the tick carried over from an earlier step.
        _automatically!.IsChecked = automaticallyUpdates;
        return _available.Task;
    }

    public Task<ReadyChoice> ShowReadyToInstallAsync(UpdateOffer offer)
    {
        _ready = new TaskCompletionSource<ReadyChoice>();
        Present(UpdateWindowContent.Ready(_l));
        return _ready.Task;
    }

    private void Press(UpdateAction action)
    {
        switch (action)
        {
            // The three answers to the available step map onto UpdateChoice, with RemindLater as
            // the fallback arm. For example, SkipThisVersion with the box ticked settles
            // UpdateAnswer(SkipThisVersion, true). If no available step was shown, nothing is
            // settled.
            case UpdateAction.Install or UpdateAction.RemindLater or UpdateAction.SkipThisVersion:
                var choice = action switch
                {
                    UpdateAction.Install => UpdateChoice.Install,
                    UpdateAction.SkipThisVersion => UpdateChoice.SkipThisVersion,
                    _ => UpdateChoice.RemindLater,
                };
                _available?.TrySetResult(new UpdateAnswer(choice, _automatically?.IsChecked == true));
                return;
            // Later becomes ReadyChoice.Later and InstallAndRelaunch becomes
            // ReadyChoice.InstallAndRelaunch, settling only the ready step's task.
            case UpdateAction.InstallAndRelaunch or UpdateAction.Later:
                _ready?.TrySetResult(action == UpdateAction.Later ? ReadyChoice.Later : ReadyChoice.InstallAndRelaunch);
                return;
            case UpdateAction.Cancel:
                CancelRequested?.Invoke();
                return;
            // Any other action settles no pending task and only hides the window.
            default:
                Close();
                return;
        }
    }

    /// Lays out one step: heading, text, the release notes, the checkbox, the progress bar, then the buttons.
    private void Present(UpdateWindowContent content)
    {
        var palette = UpdatePalette.For(!AppTheme.IsLight);
        // Compared before _shown is replaced: two steps of the same kind, such as downloading at
        // 40% and then 41%, keep the window's size and position and don't bring it forward again.
        var sameStep = _shown?.Kind == content.Kind;
        _shown = content;
        _window.Title = content.WindowName;
        _titleBar.Title?.Text = content.TitleBarText ?? "";
        ((Grid)_window.Content).Background = new SolidColorBrush(palette.Background);
        var column = new StackPanel { Spacing = 10 };
        column.Children.Add(UpdateText.Make(content.Heading, 15, 600, 20, palette.Ink, wraps: true));
        if (content.Text is { } text)
        {
            column.Children.Add(UpdateText.Make(text, 13, 400, 18, palette.Sub, wraps: true));
        }
        if (content.Notes is { Count: > 0 } notes)
        {
            var list = new StackPanel { Spacing = 4, Padding = new Thickness(12) };
            foreach (var note in notes)
            {
                // Notes marked as list items get a bullet prefix; other notes are shown as plain
                // lines.
                list.Children.Add(UpdateText.Make((note.IsListItem ? "•  " : "") + note.Text, 13, 400, 18, palette.Ink, wraps: true));
            }
            // The notes box has the fixed NotesHeight and scrolls when the notes are longer.
            column.Children.Add(new Border
            {
                Background = new SolidColorBrush(palette.Notes),
                BorderBrush = new SolidColorBrush(palette.NotesEdge),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Height = UpdateWindowContent.NotesHeight,
                Child = new ScrollViewer { Content = list },
            });
        }
        if (content.CheckboxLabel is { } label)
        {
            // The old checkbox is read before it is replaced, so the user's tick survives a
            // redraw; on the first labelled step IsChecked starts as null until a caller sets it.
            var wasChecked = _automatically?.IsChecked;
            _automatically = new CheckBox { Content = UpdateText.Make(label, 13, 400, 18, palette.Ink), IsChecked = wasChecked };
            column.Children.Add(_automatically);
        }
        // An indeterminate bar is used for steps without a percentage, and Value then falls back
        // to 0.
        if (content.Progress is not null || content.IsIndeterminate)
        {
            column.Children.Add(new ProgressBar
            {
                IsIndeterminate = content.IsIndeterminate,
                Value = content.Progress ?? 0,
                Foreground = new SolidColorBrush(palette.Bar),
                Background = new SolidColorBrush(palette.Track),
            });
        }
        if (content.ProgressText is { } progress)
        {
            column.Children.Add(UpdateText.Make(progress, 12, 400, 16, palette.Sub));
        }
        var buttons = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        // Both rows share one grid cell, and their alignment pushes the leading buttons left and
        // the trailing ones right.
        buttons.Children.Add(Row(content.LeadingButtons, HorizontalAlignment.Left, palette));
        buttons.Children.Add(Row(content.TrailingButtons, HorizontalAlignment.Right, palette));
        column.Children.Add(buttons);
        // The whole previous column is dropped, along with the click handlers on its buttons.
        _content.Children.Clear();
        _content.Children.Add(column);
        if (!sameStep)
        {
            // Height is the 32-pixel title bar plus 160 without notes or 420 with notes, so a step
            // with notes gets 452.
            WindowPlacement.SizeAndCentre(_window, content.Width, 32 + (content.Notes is null ? 160 : 420));
            if (_window.AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = content.IsResizable;
                presenter.IsMaximizable = content.IsResizable;
                // Minimise is offered unless the caption buttons are None or CloseOnly; maximise
                // follows resizability.
                presenter.IsMinimizable = content.CaptionButtons is not (UpdateCaptionButtons.None or UpdateCaptionButtons.CloseOnly);
            }
            WindowPlacement.BringForward(_window);
        }
    }

    private StackPanel Row(System.Collections.Generic.IReadOnlyList<UpdateWindowButton> buttons, HorizontalAlignment side, UpdatePalette palette)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = side };
        foreach (var button in buttons)
        {
            // The default button uses the fixed default colours and a bolder title weight (600);
            // the others use the theme palette.
            var fill = button.IsDefault ? UpdatePalette.Default : palette.Secondary;
            var ink = button.IsDefault ? UpdatePalette.OnDefault : palette.Ink;
            var control = new Button
            {
                Content = UpdateText.Make(button.Title, 13, button.IsDefault ? 600 : 400, 18, ink),
                Background = new SolidColorBrush(fill),
                Padding = new Thickness(14, 5, 14, 5),
                CornerRadius = new CornerRadius(6),
            };
            var action = button.Action;
            // Each click goes through Press with this button's action, the same path the window's
            // close takes.
            control.Click += (_, _) => Press(action);
            row.Children.Add(control);
        }
        return row;
    }
}
