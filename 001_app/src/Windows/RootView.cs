using System;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Presence;
using Taltenor.Core.Windows;
using Taltenor.Core;

namespace Taltenor.App.Windows;

/// <summary>
/// Everything but the custom title bar: one surface for the session's state,
/// or for the call when there is one.
/// </summary>
internal sealed class RootView : Grid
{
    /// <summary>
    /// The surfaces Refresh chooses between; each gets its own view.
    /// </summary>
    public enum Surface { Restoring, SignedOut, Workspace, Waiting, Call, NoWorkspace }

    private readonly MainWindowModels _models;

    private Surface? _shown;

    public event Action<double?>? SignInHeightChanged;

    private void CreateWorkspaceView(MainWindowModels models, ref FrameworkElement? view)
    {
        view = new WorkspaceView(models, models.Call, models.Rating);
    }

    /// <summary>The waiting state: a call knocking at the door.</summary>
    private void CreateWaitingView(MainWindowModels models, ref FrameworkElement? view)
    {
        CallSession? call = models.Call;
        // When the call is no longer knocking, no view is made and Refresh shows an empty Grid.
        if (call?.CurrentState is not CallSession.State.Knocking knocking) return;

        // Stored so a later state change can tell whether what this view draws has changed.
        _waitingKey = WaitingKey();

        User? user = models.Session.User;

        WaitingInputs inputs = new(RoomName(knocking.RoomId) ?? "",
            Occupants(knocking.RoomId), knocking.Answer,
            user?.DisplayName ?? "",
            AppEnvironment.ResolveAvatarUrl(user?.AvatarUrl, null),
            call.WaitingInputs.Item1, call.WaitingInputs.Item2,
            () => call.SetWaitingMicrophone(!call.WaitingInputs.Item1),
            () => call.SetWaitingCamera(!call.WaitingInputs.Item2),
            call.KnockAgain,
            models.Actions.LeaveCall);

        view = CallViewHooks.WaitingView(models.Localization, inputs);
    }

    /// <summary>
    /// The call state: in the call.
    /// </summary>
    private void CreateCallView(MainWindowModels models, ref FrameworkElement? view)
    {
        CallSession? call = models.Call;
        if (call is null) return;

        view = new CallView(new CallViewContext(call, models.Localization,
            RoomName(call.RoomId),
            OnDone: models.Actions.LeaveCall,
            OnGoFloating: models.Actions.SwitchToFloating,
            OnSettings: tab => models.Actions.OpenSettingsTab(tab)));
    }

    /// <summary>
    /// Signed in with `NoWorkspaceLanding.Shows` true: the empty state with
    /// next steps.
    /// </summary>
    private void CreateNoWorkspaceView(MainWindowModels models, ref FrameworkElement? view)
    {
        view = new NoWorkspaceView(models);
    }

    public RootView(MainWindowModels models)
    {
        _models = models;
        Background = WebPaint.Brush(Taltenor.Core.DesignSystem.Tokens.Colors.Bg);

        models.Session.PropertyChanged += OnSessionChanged;

        WorkspaceStore? workspaces = models.Workspaces;
        if (workspaces is not null)
            workspaces.PropertyChanged += OnWorkspacesChanged;

        FollowCall();
        Refresh();
    }

    public Surface? Shown => _shown;

    /// <summary>
    /// Picks the signed-in surface ahead of the workspace fallback: the
    /// waiting view while knocking, the call view while in the call.
    /// </summary>
    public Func<Surface?>? SignedInOverride { get; set; }

    private void OnSessionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName == "State") Refresh();
    }

    private void OnWorkspacesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // A null property name means every property may have changed.
        if (args.PropertyName is "Workspaces" or "HasLoaded" or null) Refresh();
    }

    private void FollowCall()
    {
        CallSession? call = _models.Call;
        if (call is null) return;

        // Knocking takes precedence over being in the call; null lets the workspace fallback
        // decide.
        SignedInOverride = () =>
            call.IsKnocking ? Surface.Waiting : call.IsInCall ? Surface.Call : null;

        call.PropertyChanged += OnCallChanged;

        PresenceController? presence = _models.Presence;
        if (presence is not null) presence.Store.PropertyChanged += OnOccupantsChanged;
    }

    /// <summary>
    /// Build the current surface again, whether it is the same surface or
    /// another.  `Refresh` skips a surface it has already shown.
    /// </summary>
    public void Rebuild()
    {
        _shown = null;
        Refresh();
    }

    public void Refresh()
    {
        // Restoring and signed-out win outright; otherwise the call override, then no-workspace,
        // then the workspace.
        Surface surface = _models.Session.State switch
        {
            AuthSession.SessionState.RestoringState => Surface.Restoring,
            AuthSession.SessionState.SignedOutState => Surface.SignedOut,
            _ => SignedInOverride?.Invoke()
                ?? (NoWorkspaceLanding.Shows(_models.Workspaces)
                    ? Surface.NoWorkspace : Surface.Workspace),
        };

        // The same surface is not rebuilt; Rebuild clears _shown to force it.
        if (_shown == surface) return;
        bool wasSignedOut = _shown == Surface.SignedOut;
        _shown = surface;

        Children.Clear();
        // Leaving sign-in reports a null height, so the card height it sent no longer applies.
        if (wasSignedOut) SignInHeightChanged?.Invoke(null);

        FrameworkElement? view = null;
        switch (surface)
        {
            case Surface.Restoring:
                view = new RestoringView(_models.Localization);
                break;
            case Surface.SignedOut:
                view = SignIn();
                break;
            case Surface.Workspace:
                CreateWorkspaceView(_models, ref view);
                break;
            case Surface.Waiting:
                CreateWaitingView(_models, ref view);
                break;
            case Surface.Call:
                CreateCallView(_models, ref view);
                break;
            case Surface.NoWorkspace:
                CreateNoWorkspaceView(_models, ref view);
                break;
        }
        // An empty Grid stands in when the builder produced no view.
        Children.Add(view ?? new Grid());
        return;

        SignInView SignIn()
        {
            SignInView v = new(_models.Session, _models.Localization);
            v.CardHeightChanged += h => SignInHeightChanged?.Invoke(h);
            return v;
        }
    }

    /// <summary>
    /// Only a change of the call's state moves the window to another
    /// surface; the work runs on the UI thread.
    /// </summary>
    private void OnCallChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(CallSession.CurrentState)) return;
        // Property changes are handled through the UI thread's queue, which all view work here
        // needs.
        DispatcherQueue.TryEnqueue(FollowState);
    }

    /// <summary>
    /// The waiting view shows the room's headcount, so a change in presence
    /// runs the same check as a change of the call's state.
    /// </summary>
    private void OnOccupantsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        DispatcherQueue.TryEnqueue(FollowState);
    }

    private void FollowState()
    {
        // Runs on every state or presence change, before any surface decision.
        NameRecordingRoom();

        // A waiting view whose inputs have changed is built again.
        if (Shown == Surface.Waiting && !Equals(WaitingKey(), _waitingKey))
        {
            Rebuild();
            return;
        }

        Refresh();
    }

    /// What the waiting view was built from.  A knock with the same inputs
    /// does not rebuild it; anything that would change what is drawn does.
    private object? WaitingKey()
    {
        CallSession.State.Knocking? knocking = _models.Call?.CurrentState as CallSession.State.Knocking;
        return knocking is null ? null
            : (knocking.RoomId, knocking.Answer, RoomName(knocking.RoomId), Occupants(knocking.RoomId));
    }

    /// <summary>
    /// The recording is named after the room rather than its id.
    /// </summary>
    private void NameRecordingRoom()
    {
        CallSession? call = _models.Call;
        string? name = call is null ? null : RoomName(call.RoomId);
        if (name is null) return;

        // Assigned only when it differs.
        if (call!.RecordingRoomName != name) call.RecordingRoomName = name;
    }

    private object? _waitingKey;

    private string? RoomName(string roomId)
    {
        WorkspaceStore? store = _models.Workspaces;
        return store?.Rooms.FirstOrDefault(room => room.Id == roomId)?.Name;
    }

    // The room's live headcount from presence; zero when it is not known.
    private int Occupants(string roomId)
        => _models.Presence?.Store.Occupants.TryGetValue(roomId, out ValueList<string> ids) == true
            ? ids.Count
            : 0;
}

/// <summary>
/// Shown while the session is being restored: a spinner named for screen
/// readers in the current language.
/// </summary>
internal sealed class RestoringView : Grid
{
    public RestoringView(Localization localization)
    {
        Background = WebPaint.Brush(Taltenor.Core.DesignSystem.Tokens.Colors.Bg);

        LargeSpinner spinner = new();
        Children.Add(spinner);
        Label();
        LocalizationEnvironment.Follow(spinner, localization, Label);

        void Label() =>
            AutomationProperties.SetName(spinner, localization["macApp.restoringSession"]);
    }
}

/// <summary>
/// An eight-spoke spinner, turning in eight 45-degree steps so the motion is
/// legible rather than a continuous smear.
/// </summary>
internal sealed class LargeSpinner : Grid
{
    public const double Size = 32;
    private const int Spokes = 8;
    private const double LeadOpacity = 0.28;
    private const double OpacityStep = 0.035;

    private static readonly TimeSpan Step = TimeSpan.FromSeconds(0.125);

    private readonly Rectangle[] _spokes = new Rectangle[Spokes];
    private DispatcherQueueTimer? _timer;
    private int _lead;

    /// <summary>
    /// When set, the spinner does not start turning.
    /// </summary>
    internal static bool Pinned { get; set; }

    /// <summary>
    /// The dark theme inverts the spinner: light spokes on the dark
    /// backdrop.
    /// </summary>
    public LargeSpinner()
    {
        // A transparent brush rather than none, so the whole area takes pointer input.
        Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0, 0, 0, 0));

        global::Windows.UI.Color ink = SystemAppearance.AppsAreDark
            ? global::Windows.UI.Color.FromArgb(255, 255, 255, 255)
            : global::Windows.UI.Color.FromArgb(255, 0, 0, 0);

        Canvas dial = new()
        {
            Width = Size,
            Height = Size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, Size, 0, 0),
            IsHitTestVisible = false,
        };

        // Eight 4x10 bars, each rotated about a point 16 below its top --
        // the middle of the canvas.
        for (int i = 0; i < Spokes; i++)
        {
            Rectangle bar = new()
            {
                Width = 4,
                Height = 10,
                RadiusX = 2,
                RadiusY = 2,
                Fill = new SolidColorBrush(ink),
                RenderTransformOrigin = new global::Windows.Foundation.Point(0.5, 1.6),
                RenderTransform = new RotateTransform { Angle = i * 360.0 / Spokes },
            };
            // 32 / 2 − 2 = 14 puts the 4px bar's centre at x = 16.
            Canvas.SetLeft(bar, Size / 2 - 2);
            Canvas.SetTop(bar, 0);
            _spokes[i] = bar;
            dial.Children.Add(bar);
        }

        Children.Add(dial);
        Paint();

        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
    }

    protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() =>
        new BusyPeer(this);

    /// <summary>
    /// Exposes the spinner to UI Automation as a progress bar control.
    /// </summary>
    private sealed class BusyPeer(FrameworkElement owner)
        : Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer(owner)
    {
        protected override Microsoft.UI.Xaml.Automation.Peers.AutomationControlType GetAutomationControlTypeCore() =>
            Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.ProgressBar;

        protected override string GetClassNameCore() => nameof(LargeSpinner);

        protected override bool IsControlElementCore() => true;

        protected override bool IsContentElementCore() => true;
    }

    private void Start()
    {
        // A second Loaded while already turning does not start another timer.
        if (_timer is not null || Pinned) return;

        _timer = DispatcherQueue.CreateTimer();
        _timer.Interval = Step;
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) =>
        {
            _lead = (_lead + 1) % Spokes;
            Paint();
        };
        _timer.Start();
    }

    private void Stop()
    {
        _timer?.Stop();
        // Cleared so the next Loaded starts a fresh timer.
        _timer = null;
    }

    /// <summary>
    /// The spoke at `_lead` is the brightest; each one behind it is 3.5%
    /// fainter.
    /// </summary>
    private void Paint()
    {
        for (int i = 0; i < Spokes; i++)
        {
            // How far behind the lead this spoke is, e.g. lead 2 and spoke 3 give depth 7 and
            // opacity 0.28 − 7 × 0.035 = 0.035; the lead itself gets 0.28.
            int depth = (_lead - i + Spokes) % Spokes;
            _spokes[i].Opacity = LeadOpacity - depth * OpacityStep;
        }
    }
}
