using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Taltenor.Core;
using Taltenor.App.Preferences;

namespace Taltenor.App.Windows;

/// <summary>
/// Signed in with no workspace: the empty state with its next steps — create the first workspace, or
/// wait for the workspaces asked to join to let the account in.
/// </summary>
internal sealed class NoWorkspaceView : Grid
{
    private readonly MainWindowModels _models;
    private readonly Localization _l;
    private readonly TextBlock _title;
    private readonly WebButton _create;
    private readonly StackPanel _waiting = new() { Spacing = 8 };
    private readonly MyJoinRequestsModel? _requests;
    private readonly ModalPresenter<WebModal> _modals;

    public NoWorkspaceView(MainWindowModels models)
    {
        _models = models;
        _l = models.Localization;
        // Modals present and dismiss on this view.
        _modals = new(modal => WebModalHost.Present(this, modal), modal => WebModalHost.Dismiss(this, modal));
        Background = WebPaint.Brush(Tokens.Colors.Bg);

        var column = new StackPanel
        {
            Spacing = 20,
            MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _title = WebSurfaces.Text("", MacFace.Display, 22, Web.Ink, 600, true);
        _title.TextAlignment = TextAlignment.Center;
        column.Children.Add(_title);
        _create = new WebButton { Localization = _l, HorizontalAlignment = HorizontalAlignment.Center };
        _create.Pressed += OpenCreate;
        column.Children.Add(_create);
        column.Children.Add(_waiting);
        Children.Add(column);

        // Without an API client there is no join-request model, so the waiting list always stays
        // empty.
        if (models.Api is { } api)
        {
            // The workspace reload callback is passed only when a workspace store exists.
            _requests = new MyJoinRequestsModel(api.MyJoinRequestsAsync,
                models.Workspaces is { } store ? () => store.LoadAsync() : null, models.AccountSocket?.Invoke());
            // Redraw is queued on this view's dispatcher; if DispatcherQueue is null, the update
            // is dropped.
            _requests.PropertyChanged += (_, _) => DispatcherQueue?.TryEnqueue(Redraw);
        }
        // Requests are tracked only while the view is in the tree.
        Loaded += (_, _) => _requests?.Start();
        Unloaded += (_, _) => _requests?.Stop();
        Redraw();
        LocalizationEnvironment.Follow(this, _l, Redraw);
    }

    private void Redraw()
    {
        _title.Text = NoWorkspaceWords.Title(_l);
        _create.Title = NoWorkspaceWords.Create(_l);
        // Without a workspace store there is nothing to create into, so the button is hidden.
        _create.Visibility = _models.Workspaces is null ? Visibility.Collapsed : Visibility.Visible;
        // The waiting list is rebuilt from scratch on every redraw. With no requests it stays
        // empty, with no heading.
        _waiting.Children.Clear();
        var requests = _requests?.Requests ?? ValueList<MyJoinRequest>.Empty;
        if (requests.Count == 0) return;
        var heading = WebSurfaces.Text(NoWorkspaceWords.WaitingTitle(_l), MacFace.Ui, 14, Web.InkMuted, 600);
        _waiting.Children.Add(heading);
        // One timestamp for all rows, so every "asked" time is measured from the same moment.
        var now = DateTimeOffset.Now;
        foreach (var request in requests)
        {
            var row = new StackPanel { Spacing = 2 };
            row.Children.Add(WebSurfaces.Text(request.WorkspaceName, MacFace.Ui, 14, Web.Ink, 500));
            row.Children.Add(WebSurfaces.Text(
                NoWorkspaceWords.Waiting(_l) + " · " + NoWorkspaceWords.Asked(_l, request.CreatedAt, now),
                MacFace.Ui, 12, Web.InkSubtle));
            _waiting.Children.Add(row);
        }
    }

    private void OpenCreate()
    {
        // Stops a second create modal from stacking over an open one.
        if (_modals.IsOpen("createWorkspace")) return;
        _modals.Present("createWorkspace", close => MainWindowHooks.CreateFirstWorkspaceModal(_models, close));
    }
}
