using System.Linq;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Settings;

/// Everything the Connections pane shows and decides, from one place.
public sealed class IntegrationsPaneModel : ObservableObject
{
    /// <summary>The line shown when the integration statuses could not load:
    /// stalled rather than wrong, so the last word shown still stands.</summary>
    public static readonly WindowsWords LoadFailed = new("windowsApp.integrations.loadFailed", "Could not load your integrations.");

    private readonly Localization _localization;

    private bool _isLoading;
    private SlackStatus? _slack;
    private NotionStatus? _notion;
    /// <summary>
    /// The configured flags start true, so the cards stay visible and ShowsNoneCard stays false
    /// until a load says otherwise.
    /// </summary>
    private bool _notionConfigured = true;
    private GoogleStatus? _google;
    private bool _googleConfigured = true;
    private FigmaStatus? _figma;
    private bool _figmaConfigured = true;
    private IReadOnlyList<NotionPage> _pages = [];
    private bool _isPickingTarget;
    private string? _target;
    private string? _error;

    public IntegrationsPaneModel(WorkspacesAPI api, Localization localization)
    {
        _localization = localization;
        _isLoading = true;
        Api = api;
    }

    /// The integrations API to load from and act on.
    public WorkspacesAPI Api { get; }

    /// True until the first status comes back, so the pane never flashes a
    /// disconnected state it does not have.
    public bool IsLoading { get => _isLoading; private set => SetProperty(ref _isLoading, value); }

    /// The signed-in workspace's Slack link, or null while that is unknown.
    public SlackStatus? Slack { get => _slack; private set => SetProperty(ref _slack, value); }

    /// The Notion OAuth status, or null while unknown.
    public NotionStatus? Notion { get => _notion; private set => SetProperty(ref _notion, value); }

    /// False when the service has no Notion OAuth configured — in which case
    /// there is nothing to connect to and the card stays out of the way.
    public bool NotionConfigured { get => _notionConfigured; private set => SetProperty(ref _notionConfigured, value); }

    /// The Google status, or null while unknown.
    public GoogleStatus? Google { get => _google; private set => SetProperty(ref _google, value); }

    /// False when the service has no Google OAuth configured.
    public bool GoogleConfigured { get => _googleConfigured; private set => SetProperty(ref _googleConfigured, value); }

    /// The Figma status, or null while unknown.
    public FigmaStatus? Figma { get => _figma; private set => SetProperty(ref _figma, value); }

    /// False when the service has no Figma OAuth configured.
    public bool FigmaConfigured { get => _figmaConfigured; private set => SetProperty(ref _figmaConfigured, value); }

    /// The pages to pick an export target from; empty until the picker opens.
    public IReadOnlyList<NotionPage> Pages { get => _pages; private set => SetProperty(ref _pages, value); }

    public bool IsPickingTarget { get => _isPickingTarget; private set => SetProperty(ref _isPickingTarget, value); }

    /// The page new notes go under, or null for the auto-made Rooms page.
    public string? Target { get => _target; private set => SetProperty(ref _target, value); }

    /// The line a failed Notion status load stalled with, or null once loaded.
    public string? Error { get => _error; private set => SetProperty(ref _error, value); }

    public bool IsSlackConnected => Slack?.Connected == true;

    public bool IsNotionConnected => Notion?.Connected == true;

    public bool IsGoogleConnected => Google?.Connected == true;

    /// <summary>
    /// A link that has lost external access counts as disconnected even though it exists, so it
    /// shows no badge.
    /// </summary>
    public bool IsFigmaConnected => Figma?.Connected == true && Figma?.AccessLost == false;

    /// The "nothing to connect" card: shown when no provider OAuth is
    /// configured and no Slack status is known either.
    public bool ShowsNoneCard => !NotionConfigured && !GoogleConfigured && !FigmaConfigured && Slack is null;

    /// The Figma card's badge: the connected line, or null when not connected.
    public string? FigmaBadge
        => IsFigmaConnected && Figma?.Email is { Length: > 0 } email
            ? _localization.Format("settings.figma.connectedAs", email)
            : null;

    /// The Google card's badge, or null when not connected.
    public string? GoogleBadge
    {
        get
        {
            if (!IsGoogleConnected) return null;
            // IsGoogleConnected being true means Google is non-null here.
            return Google!.Email is { Length: > 0 } email
                ? _localization.Format("settings.google.connectedAs", email)
                : _localization["settings.google.connected"];
        }
    }

    /// The Notion card's badge, or null when not connected.
    public string? NotionBadge
    {
        get
        {
            if (!IsNotionConnected) return null;
            return Notion!.WorkspaceName is { Length: > 0 } workspace
                ? _localization.Format("settings.notion.connectedTo", workspace)
                : _localization["settings.notion.connected"];
        }
    }

    /// The page a new note lands under, named: the picked page's title, else
    /// the saved target's title, else the auto-made Rooms page.
    public string CurrentTargetTitle
        => Pages.FirstOrDefault(page => page.Id == Target)?.Title
            ?? (Target is null ? Notion?.TargetPageTitle : null)
            ?? _localization["settings.notion.targetAuto"];

    /// Every status, each failing on its own: one integration can be down
    /// while another is fine, and a stalled card reports its own error
    /// rather than the whole pane.
    public async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            // A failed Slack load clears the status to unknown rather than keeping an older one.
            try { Slack = await IntegrationsAPI.SlackStatusAsync(Api); }
            catch (Exception error) when (IsRequestFailure(error)) { Slack = null; }

            try
            {
                var status = await IntegrationsAPI.GoogleStatusAsync(Api);
                // A null status means the service has no Google OAuth configured. A failed request
                // also hides the card rather than showing a stale one.
                GoogleConfigured = status is not null;
                Google = status;
            }
            catch (Exception error) when (IsRequestFailure(error)) { GoogleConfigured = false; }

            // Shared with the Figma-only reload, so both paths apply the same rules.
            await LoadFigmaAsync();

            try
            {
                var status = await IntegrationsAPI.NotionStatusAsync(Api);
                NotionConfigured = status is not null;
                Notion = status;
                // On failure Notion and NotionConfigured keep their previous values; only Error
                // changes. APIError must stay the first catch: the filtered catch also matches it
                // and would replace its message with the generic line.
                Error = null;
            }
            catch (APIError error) { Error = error.Message; }
            catch (Exception error) when (IsRequestFailure(error)) { Error = LoadFailed.Text(_localization); }
        }
        finally
        {
            // Cleared even when an exception that is not a request failure escapes the loads.
            IsLoading = false;
        }
    }

    /// Reloads just the Figma card.
    public async Task LoadFigmaAsync()
    {
        try
        {
            var status = await IntegrationsAPI.FigmaStatusAsync(Api);
            FigmaConfigured = status is not null;
            Figma = status;
        }
        catch (Exception error) when (IsRequestFailure(error)) { FigmaConfigured = false; }
    }

    public async Task ToggleTargetPickerAsync()
    {
        // Closing does not fetch. Each opening fetches the page list again.
        IsPickingTarget = !IsPickingTarget;
        if (!IsPickingTarget) return;
        // A failed fetch leaves an empty list, and the title falls back to the saved or auto page.
        try { Pages = await IntegrationsAPI.NotionPagesAsync(Api); }
        catch (Exception error) when (IsRequestFailure(error)) { Pages = []; }
        // The server's current page is preselected only when nothing was picked yet.
        if (Target is null && Pages.FirstOrDefault(page => page.Current) is { } current)
            Target = current.Id;
        // CurrentTargetTitle is computed, so its change is raised by hand. Example: with Target
        // "p2" and no "p2" in Pages, the saved title is skipped because Target is set, and the
        // auto label shows.
        OnPropertyChanged(nameof(CurrentTargetTitle));
    }

    public async Task PickAsync(NotionPage page)
    {
        IsPickingTarget = false;
        // Picking the page already targeted neither saves nor notifies.
        if (page.Id == Target) return;
        // A failed save is swallowed, and Target keeps the new page.
        Target = page.Id; // shown while it saves
        OnPropertyChanged(nameof(CurrentTargetTitle));
        try { await IntegrationsAPI.SetNotionTargetAsync(Api, page.Id); }
        catch (Exception error) when (IsRequestFailure(error)) { }
    }

    /// Runs a disconnect, then reloads the statuses — only Figma's when asked,
    /// so that card can refresh on its own.
    public async Task DisconnectAsync(Func<WorkspacesAPI, Task> disconnect, bool figmaOnly = false)
    {
        // Exceptions that are not request failures propagate to the caller. The statuses reload
        // even after a failed disconnect, so the cards show the server's actual state.
        try { await disconnect(Api); }
        catch (Exception error) when (IsRequestFailure(error)) { }
        if (figmaOnly)
            await LoadFigmaAsync();
        else
            await LoadAsync();
    }

    /// The authorize URL a connect action opens, or null on failure.
    public async Task<Uri?> ConnectUrlAsync(Func<WorkspacesAPI, Task<Uri>> start)
    {
        // The failure is swallowed, so the caller sees only null.
        try { return await start(Api); }
        catch (Exception error) when (IsRequestFailure(error)) { return null; }
    }

    // The error shapes a request failure has here: a bad reply, a dead
    // connection, a timed-out request, or a body that does not decode —
    // so one catch covers the whole action.
    private static bool IsRequestFailure(Exception error)
        => error is APIError or HttpRequestException or TaskCanceledException
            or System.IO.IOException or System.Text.Json.JsonException;
}
