/*
 * Builds the app's long-lived services at launch and connects them. It turns Windows activations,
 * notification clicks, deep links, hot keys and menu actions into work on one CallSession, the
 * workspace store and the windows. DidFinishLaunching creates everything in a fixed order, wires
 * the callbacks, handles the launch's own activation and then restores the session. Later
 * activations can arrive on other threads, so they are queued onto the UI dispatcher captured in
 * the constructor. Session changes flow through SignedInStateChangedAsync, and call state changes
 * flow through the OnStateChange handler set in WireCall. Quit runs once: it leaves the call and
 * settles the session before it disposes services and exits.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Taltenor.App.DesignSystem;
using Taltenor.App.Effects;
using Taltenor.App.Notifications;
using Taltenor.App.Settings;
using Taltenor.App.Shortcuts;
using Taltenor.App.Updates;
using Taltenor.App.Windows;
using Taltenor.Core.App;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DeepLink;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Devices;
using Taltenor.Core.Effects;
using Taltenor.Core.Preferences;
using Taltenor.Core.Presence;
using Taltenor.Core.Settings;
using Taltenor.Core.Shortcuts;
using Taltenor.Core.Updates;
using Taltenor.Core.Windows;
using Taltenor.LiveKit;
using Taltenor.Media;
using Taltenor.Media.Audio;
using Taltenor.Media.Effects;
using Windows.ApplicationModel.Activation;
using WinRT.Interop;
using Application = Microsoft.UI.Xaml.Application;
using CoreNotificationCentre = Taltenor.Core.Notifications.NotificationCentre;
using Taltenor.Media.Screen;
using MainWindowController = Taltenor.App.Windows.MainWindowController;
using FloatingPanelController = Taltenor.App.Windows.FloatingPanelController;

namespace Taltenor.App;

/// <summary>
/// The application's lifetime and wiring: owns every long-lived service, and
/// routes Windows activation, notifications, links and hot keys into user actions.
/// </summary>
internal sealed class AppDelegate
{
    /// <summary>
    /// Queue of the thread that built this object. Activations and session state changes are posted
    /// to it, so their handlers run on that thread.
    /// </summary>
    private readonly DispatcherQueue _ui;
    private readonly Localization _l = new();
    private readonly LinkNotices _linkNotices = new();
    /// <summary>
    /// These null! fields are assigned in DidFinishLaunching, so any member that reads them assumes
    /// launch has already run.
    /// </summary>
    private AuthSession _session = null!;
    private WorkspaceStore _workspaces = null!;
    private WorkspacesAPI _workspacesApi = null!;
    private PreferencesStore _preferences = null!;
    /// <summary>
    /// Set at launch. The signed-in branch of SignedInStateChangedAsync dereferences it with !,
    /// while the signed-out branch tolerates null.
    /// </summary>
    private AccountLanguage? _accountLanguage;
    private PresenceController _presence = null!;
    private DeepLinkFollower _links = null!;
    private readonly LoginItem _loginItem = new();
    /// <summary>
    /// Starts as NoUpdater and is replaced only when an installed update engine is found at launch.
    /// The menu snapshot and CheckForUpdates therefore always have an updater to call.
    /// </summary>
    private IUpdater _updater = new NoUpdater();
    private readonly CallRatingPrompt _rating = new();
    private readonly CallViewPreference _callViewPreference = new();

    /// <summary>
    /// Windows and services created in DidFinishLaunching; each is null before that, which is why
    /// the code reaches them with ?. .
    /// </summary>
    private MainWindowController? _main;
    private SettingsWindowController? _settings;
    private CheatSheetWindowController? _cheatSheet;
    private MenuBarController? _menuBar;
    private NotificationCentre? _notifications;
    private UpdateService? _updates;
    private CallSession? _call;
    private HotKeys? _hotKeys;
    private FloatingPanelController? _floating;
    private AnnotationOverlay? _annotations;
    private ScreenShareCapture? _sharing;

    /// <summary>
    /// Last session state acted on. Only its runtime type is compared, so repeated notifications of
    /// the same kind of state are ignored.
    /// </summary>
    private AuthSession.SessionState? _lastState;
    /// <summary>
    /// Makes Quit run once and stops a sign-out during shutdown from reopening the main window.
    /// </summary>
    private bool _quitting;

    /// Raised with the raw link, then the follower's verdict, then the time it arrived.
    public event Action<string, string, long>? LinkHandled;

    /// Raised with what a notification opened: the chat, or a URL.
    public event Action<string>? NotificationOpened;

    /// Raised with the room or the instant code a join was requested for.
    public event Action<string>? JoinRequested;

    /// Substituted for opening a URL in the browser; tests replace it, the release app never does.
    public Action<Uri>? OpenUrlOverride { get; set; }

    /// True once the app has decided to quit.
    public static bool IsQuitting { get; private set; }

    public AuthSession Session => _session;

    public WorkspaceStore Workspaces => _workspaces;

    public PreferencesStore Preferences => _preferences;

    public LinkNotices LinkNotices => _linkNotices;

    public CallSession? Call => _call;

    public FloatingPanelController? FloatingPanel => _floating;

    public DeepLinkFollower Links => _links;

    public MainWindowController? MainWindow => _main;

    public SettingsWindowController? SettingsWindow => _settings;

    public CheatSheetWindowController? CheatSheet => _cheatSheet;

    public MenuBarController? MenuBar => _menuBar;

    public NotificationCentre? Notifications => _notifications;

    public Localization Localization => _l;

    /// <summary>
    /// GetForCurrentThread returns the queue of the constructing thread, or null if that thread has
    /// none. The delegate must therefore be created on the UI thread for later TryEnqueue calls to
    /// reach it.
    /// </summary>
    public AppDelegate() => _ui = DispatcherQueue.GetForCurrentThread();

    /// <summary>
    /// Maps the Windows activation kind to the app's own enum for AppLaunch.OpensWindowAtLaunch.
    /// Any kind other than launch, protocol or notification becomes Other.
    /// </summary>
    private static AppLaunch.Kind LaunchKind(AppActivationArguments args)
    {
        switch (args.Kind)
        {
            case ExtendedActivationKind.Launch:
                return AppLaunch.Kind.Launch;
            case ExtendedActivationKind.Protocol:
                return AppLaunch.Kind.Protocol;
            case ExtendedActivationKind.AppNotification:
                return AppLaunch.Kind.AppNotification;
            default:
                return AppLaunch.Kind.Other;
        }
    }

    /// <summary>
    /// at is a Stopwatch timestamp. The first call, from DidFinishLaunching, passes
    /// Program.StartedAt, which is how the initial launch is told apart from a later re-activation.
    /// Kinds not listed here are ignored.
    /// </summary>
    private void Activated(AppActivationArguments args, long at)
    {
        switch (args.Kind)
        {
            case ExtendedActivationKind.Protocol:
                if (args.Data is IProtocolActivatedEventArgs protocol)
                {
                    // OriginalString hands the follower the URI text as it arrived rather than a
                    // normalised form.
                    Handle(protocol.Uri.OriginalString, at);
                }
                return;
            case ExtendedActivationKind.AppNotification:
                if (args.Data is AppNotificationActivatedEventArgs notification)
                {
                    // The notification centre's OnOpenChat and OnOpenTranscripts callbacks, set in
                    // DidFinishLaunching, carry out what the click asked for.
                    _notifications?.HandleLaunch(notification);
                }
                return;
            case ExtendedActivationKind.Launch:
                if (args.Data is ILaunchActivatedEventArgs launch)
                {
                    // A launch whose arguments carry a link is handled like a protocol activation
                    // and does not also bring a window forward.
                    var link = AppLaunch.LinkIn(launch.Arguments);
                    if (link != null)
                    {
                        Handle(link, at);
                        return;
                    }
                    // A plain re-activation brings the current surface forward. The first launch
                    // skips this because DidFinishLaunching decides separately whether to open the
                    // main window.
                    if (at != Program.StartedAt)
                    {
                        ShowFrontSurface();
                    }
                }
                return;
        }
    }

    /// <summary>
    /// The follower returns an outcome at once, plus a task for any follow-up work such as joining.
    /// A Followed outcome becomes "followed " plus the route's description, and only followed links
    /// are logged. LinkHandled gets the raw text, the verdict and the arrival timestamp. Handle
    /// returns before the follow-up finishes.
    /// </summary>
    public void Handle(string raw, long at)
    {
        var (outcome, link, following) = _links.Handle(raw);
        var verdict = outcome switch
        {
            DeepLinkFollower.Outcome.Rejected => "rejected",
            DeepLinkFollower.Outcome.Intercepted => "intercepted",
            DeepLinkFollower.Outcome.Held => "held",
            _ => "followed " + DeepLinkFollower.Describe(link.Route),
        };
        if (outcome == DeepLinkFollower.Outcome.Followed)
        {
            Log.Link(verdict);
        }
        LinkHandled?.Invoke(raw, verdict, at);
        _ = Observe(following);
    }

    /// <summary>
    /// Awaits the follow-up only to catch its exception and log the type name, so a failed
    /// follow-up is recorded instead of being left unobserved.
    /// </summary>
    private static async Task Observe(Task following)
    {
        try
        {
            await following;
        }
        catch (Exception error)
        {
            Log.Link("following a link failed: " + error.GetType().Name);
        }
    }

    /// <summary>
    /// Raises JoinRequested before the join starts; a room id of abc is reported as "room abc".
    /// _call is set before the link follower that calls this is created.
    /// </summary>
    private Task<bool> JoinCallAsync(string roomId)
    {
        JoinRequested?.Invoke("room " + roomId);
        return _call!.JoinAsync(roomId);
    }

    /// <summary>
    /// Reports the instant code with an "instant " prefix, then joins under the given display name.
    /// </summary>
    private Task<bool> JoinInstantRoomAsync(string code, string displayName)
    {
        JoinRequested?.Invoke("instant " + code);
        return _call!.JoinInstantRoomAsync(code, displayName);
    }

    /// <summary>
    /// Called once at launch. It routes presence events into the call, gives the call its app-side
    /// callbacks, creates the hot keys and installs the call state handler that drives windows,
    /// presence and the rating prompt.
    /// </summary>
    private void WireCall(CallSession call, AuthSession session, WorkspaceStore workspaces, PresenceController presence, WorkspacesAPI api)
    {
        presence.OnKnock = call.ReceiveKnock;
        // An answer about another user's knock is passed on as news about that knock. Only an
        // answer addressed to the signed-in user settles this client's own knock.
        presence.OnKnockAnswered = answer =>
        {
            if (answer.UserId != session.User?.Id)
            {
                call.KnockWasAnswered(answer);
                return;
            }
            call.KnockAnswered(answer.Approved);
        };
        // Messages for rooms other than the current call's are dropped. The upload tracker sees
        // the server's copy before the chat appends it.
        presence.OnMessage = message =>
        {
            if (message.RoomId != call.RoomId)
            {
                return;
            }
            var chatMessage = message.Message.Message;
            call.Uploads.NoteServerMessage(chatMessage);
            call.Chat.Append(chatMessage, false, true);
        };
        presence.OnMeetingUpdated = card => call.Chat.UpdateMeeting(card);
        presence.OnMessageUpdated = message =>
        {
            if (message.RoomId == call.RoomId)
            {
                call.Chat.Update(message.Message.Message);
            }
        };
        // The status is kept only while the call belongs to a member workspace.
        presence.OnFigmaConnection = status =>
        {
            if (call.MemberWorkspaceId != null)
            {
                call.FigmaStatus = status;
            }
        };
        // Skips typing from other rooms and the signed-in user's own typing when the socket echoes
        // it back.
        presence.OnTyping = typing =>
        {
            if (typing.RoomId != call.RoomId || typing.UserId == session.User?.Id)
            {
                return;
            }
            call.Chat.NoteTyping(typing.UserId, typing.Name);
        };
        presence.OnChatCleared = roomId =>
        {
            if (roomId == call.RoomId)
            {
                call.Chat.ClearHistory();
            }
        };

        // True only while the session is in the signed-in state.
        call.HasAccount = () => session.State is AuthSession.SessionState.SignedInState;
        // All three must hold: the call has a member workspace, the presence socket is connected,
        // and that workspace is the selected one. OnWorkspaceChange connects presence for the
        // selected workspace.
        call.SocketCarriesChatUpdates = () =>
        {
            var memberWorkspaceId = call.MemberWorkspaceId;
            return memberWorkspaceId != null
                && presence.Status is PresenceSocket.Status.Connected
                && workspaces.Selected?.Id == memberWorkspaceId;
        };
        // Local typing is sent to presence only while the call has a room id.
        call.OnTypingLocally = () =>
        {
            if (call.RoomId is { } roomId)
            {
                presence.Typing(roomId);
            }
        };
        // Saves the new effects by copying the current preferences with only CameraEffects
        // replaced.
        call.OnCameraEffectsChanged = effects =>
            _preferences?.UpdateAsync(previous => previous with { CameraEffects = effects });
        call.Downloads.Reveal = RevealInExplorer;
        call.RevealFile = RevealInExplorer;
        // Sets the avatar on the server, then refreshes the user so the returned URL is the one
        // the session now holds. The result is null if no user remains.
        call.OnAvatarCaptured = async photoUrl =>
        {
            await api.SetAvatarAsync(photoUrl);
            await session.RefreshUserAsync();
            return session.User?.AvatarUrl;
        };
        // The room name is null when the call's room is not in the store's room list. The author
        // falls back to the localised "someone".
        call.OnChatUnread = message =>
        {
            var room = workspaces.Rooms.FirstOrDefault(room => room.Id == call.RoomId);
            var author = call.AuthorName(message, _l["common.someone"]);
            _notifications?.Post(CoreNotificationCentre.ChatMessage(
                message, author, room?.Name, CoreNotificationCentre.ChatPreview(message, _l)));
        };
        // Announcements are dropped when no front surface exists. The surface function set at
        // launch prefers the visible floating panel over the main window.
        call.OnAnnounce = (text, priority) =>
        {
            var surface = AccessibilityAnnouncer.FrontSurface?.Invoke();
            if (surface != null)
            {
                AccessibilityAnnouncer.Announce(surface, text, priority == CallSession.AnnouncementPriority.High);
            }
        };

        // Presses go to Perform. Of the held actions, only push-to-talk is acted on, with its
        // pressed and released state.
        var hotKeys = new HotKeys
        {
            OnAction = Perform,
            OnHeldAction = (action, isPressed) =>
            {
                if (action != GlobalHotKeys.Action.PushToTalk)
                {
                    return;
                }
                _ = SetPushToTalkAsync(isPressed);
            },
        };
        _hotKeys = hotKeys;

        // The microphone state is logged after the call has applied the push-to-talk change, so
        // the log shows the settled result.
        async Task SetPushToTalkAsync(bool isPressed)
        {
            await call.SetPushToTalkAsync(isPressed);
            Log.App(PushToTalkHook.Microphone(call.IsMicrophoneEnabled));
        }

        // Applies a change to the push-to-talk setting to the hot keys right away, even while they
        // are registered.
        call.DeviceSettings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "IsPushToTalkEnabled")
            {
                hotKeys.ApplyOptIn(call.DeviceSettings.IsPushToTalkEnabled);
            }
        };
        // Hot keys are registered once when the state wants them. IncludesOptIn is set before
        // Register so the push-to-talk key is included only if enabled. Any other state
        // unregisters them. Knocking counts as not in a call for the window and the menu bar. The
        // rating prompt is updated before the windows change.
        call.OnStateChange = state =>
        {
            if (CallSession.WantsHotKeys(state))
            {
                if (!hotKeys.IsRegistered)
                {
                    hotKeys.IncludesOptIn = call.DeviceSettings.IsPushToTalkEnabled;
                    hotKeys.Register();
                }
            }
            else
            {
                hotKeys.Unregister();
            }
            _main?.SetInCall(call.IsInCall && !call.IsKnocking);
            _menuBar?.SetInMeeting(call.IsInCall && !call.IsKnocking);
            NoteForRating(state);
            switch (state)
            {
                // After the call ends or fails, the main window reopens only if the floating panel
                // had been on screen and a user is signed in. The update service is told the call
                // is over.
                case CallSession.State.Idle or CallSession.State.Failed:
                    _annotations?.CallEnded();
                    var wasFloating = _floating?.IsVisible ?? false;
                    _floating?.Hide();
                    if (wasFloating && session.User != null)
                    {
                        _main?.Show();
                    }
                    _updates?.CallDidEnd();
                    break;
                // Runs on each of these states. ShowCallSurface enters presence only once the call
                // is connected.
                case CallSession.State.Connecting or CallSession.State.Connected or CallSession.State.Reconnecting:
                    ShowCallSurface();
                    _annotations?.CallStarted();
                    break;
            }
        };
    }

    /// <summary>
    /// Returns early until both the call and the preferences store exist. It runs at launch and
    /// again after sign-in loads preferences. The phrase voice and idle music are read through
    /// functions, so they see the preferences at the moment of use. The avatar key, camera effects
    /// and room audio are copied in as they stand now.
    /// </summary>
    private void ApplyCallPreferences()
    {
        if (_call is not { } call || _preferences is not { } preferences)
        {
            return;
        }
        // The phrase language falls back to the effective language of the UI language setting, and
        // the gender to its default value when unset.
        call.PhraseVoice = () => (
            preferences.Preferences.PhraseLanguage
                ?? EffectiveLanguage.Of(preferences.Preferences.Language, null),
            preferences.Preferences.Gender ?? default);
        call.IsIdleMusicEnabled = () => preferences.Preferences.IdleMusic;
        call.LocalAvatarKey = _session?.User?.AvatarUrl;
        call.ApplyCameraEffects(preferences.Preferences.CameraEffects);
        call.ApplySmartRoomAudio(preferences.Preferences.SmartRoomAudio);
    }

    /// <summary>
    /// False when the store is null or the room is not listed. Presence enter and leave are sent
    /// only for rooms the workspace store lists.
    /// </summary>
    private bool PresenceKnows(string roomId)
    {
        return _workspaces?.Rooms.Any(room => room.Id == roomId) ?? false;
    }

    private void LeavePresence()
    {
        if (_call?.RoomId is { } roomId && PresenceKnows(roomId))
        {
            _presence?.Leave(roomId);
        }
    }

    /// <summary>
    /// On Connected, the room is recorded under its name, or its id if the name is unknown, and the
    /// server room id is fetched without waiting. On Failed, the reason is recorded. A leave the
    /// user chose is recorded in LeaveCall instead, and other states are ignored.
    /// </summary>
    private void NoteForRating(CallSession.State state)
    {
        if (_call is not { } call)
        {
            return;
        }
        switch (state)
        {
            case CallSession.State.Connected:
                if (call.RoomId is not { } roomId)
                {
                    return;
                }
                var roomName = _workspaces?.Rooms.FirstOrDefault(room => room.Id == roomId)?.Name ?? roomId;
                _rating.CallConnected(roomId, roomName, call.Grant?.MemberWorkspaceId, null, null);
                RoomSidAsync(call, roomId);
                return;
            case CallSession.State.Failed failed:
                _rating.CallEnded(new CallRatingPrompt.Ending.Failed(failed.Reason));
                return;
        }
    }

    /// <summary>
    /// Forwards the server room id to the prompt only when one arrives; a null result adds nothing.
    /// </summary>
    private async Task RoomSidAsync(CallSession call, string roomId)
    {
        var roomSid = await call.LivekitRoomSidAsync(3);
        if (roomSid != null)
        {
            _rating.RoomSidArrived(roomSid, roomId);
        }
    }

    /// <summary>
    /// Escape closes one layer per press: the cheat sheet if it is open, otherwise the floating
    /// panel.
    /// </summary>
    private void DismissTopMostOverlay()
    {
        if (_cheatSheet?.IsVisible ?? false)
        {
            _cheatSheet.Close();
            return;
        }
        if (_floating?.IsVisible ?? false)
        {
            _floating.Hide();
        }
    }

    /// <summary>
    /// Records the ending as Left before leaving, so the rating prompt sees a chosen leave. The
    /// leave itself continues without being awaited.
    /// </summary>
    private void LeaveCall()
    {
        if (_call is not { } call)
        {
            return;
        }
        _rating.CallEnded(new CallRatingPrompt.Ending.Left());
        LeaveAsync(call);
    }

    /// <summary>
    /// LeavePresence runs first because it reads the call's current RoomId to know which room to
    /// leave.
    /// </summary>
    private async Task LeaveAsync(CallSession call)
    {
        LeavePresence();
        await call.LeaveAsync();
        _floating?.Hide();
    }

    /// <summary>
    /// Synchronous entry point for menu, window and state actions; the join and history load
    /// continue without being awaited.
    /// </summary>
    private void JoinCall(string roomId)
    {
        JoinAndLoadAsync(roomId);
    }

    /// <summary>
    /// The chat history loads only after the join completes. Any exception is logged with its type
    /// and place and goes no further.
    /// </summary>
    private async Task JoinAndLoadAsync(string roomId)
    {
        if (_call is not { } call)
        {
            return;
        }
        try
        {
            await call.JoinAsync(roomId);
            await call.LoadChatHistoryAsync();
        }
        catch (Exception error)
        {
            Log.Call("join failed: " + error.GetType().Name + FailurePlace(error));
        }
    }

    private static string FailurePlace(Exception error) => Log.FailurePlace(error, 4);

    /// <summary>
    /// Needs a store, a signed-in user and a selected workspace, and no creation already under way.
    /// IsStartingInstantRoom blocks a second concurrent start and is reset in finally on every exit
    /// after it is set. Old link notices are cleared so a new failure is the only one shown.
    /// </summary>
    private async void StartQuickRoom()
    {
        var workspaces = _workspaces;
        if (workspaces == null || _session?.User == null || workspaces.Selected == null || workspaces.IsStartingInstantRoom)
        {
            return;
        }
        workspaces.IsStartingInstantRoom = true;
        _linkNotices.Clear();
        try
        {
            var room = await workspaces.CreateInstantRoomAsync();
            if (room == null)
            {
                return;
            }
            var code = room.InviteCode;
            if (code == null)
            {
                // A room without an invite code is joined directly by id.
                JoinCall(room.Id);
                return;
            }
            // With a code, the share link is copied to the clipboard and the room is joined
            // through the follower's Instant route, the same path an opened instant link takes.
            var link = ShareLinks.Room("/i/" + code, null);
            if (link != null)
            {
                TextClipboard.TrySet(link.AbsoluteUri);
            }
            await _links.FollowAsync(new DeepLinkRoute.Instant(code));
        }
        catch (APIError error) when (error.RefusalCode == "instantRoomLimit")
        {
            Log.Link("quick room refused: at the instant room limit");
            // The refusal message shows the server's limit formatted with the invariant culture
            // when it is given, and otherwise the error's own message. The main window is shown so
            // the notice is visible.
            var message = error.InstantRoomLimit is { } limit
                ? _l.Format("macApp.menu.quickRoomLimit", limit.ToString(CultureInfo.InvariantCulture))
                : error.Message;
            _linkNotices.Show(new DeepLinkFailure.Message(message), null, null);
            _main?.Show();
        }
        catch (Exception error)
        {
            Log.Link("quick room failed: " + error.GetType().Name + FailurePlace(error));
            _linkNotices.Show(new DeepLinkFailure.Message(_l["macApp.menu.quickRoomFailed"]), null, null);
            _main?.Show();
        }
        finally
        {
            workspaces.IsStartingInstantRoom = false;
        }
    }

    /// <summary>
    /// Does nothing without a call. The microphone and camera are switched asynchronously and the
    /// speaker synchronously. Other kinds are ignored.
    /// </summary>
    private void SelectDevice(DeviceKind kind, string id)
    {
        if (_call is not { } call)
        {
            return;
        }
        switch (kind)
        {
            case DeviceKind.Microphone:
                call.SelectMicrophoneAsync(id);
                return;
            case DeviceKind.Camera:
                call.SelectCameraAsync(id);
                return;
            case DeviceKind.Speaker:
                call.SelectSpeaker(id);
                return;
        }
    }

    /// <summary>
    /// Each toggle reads the current state and asks for the opposite, for example microphone on
    /// becomes off. Screen share opens the picker when nothing is shared and otherwise stops every
    /// local share; with two shares the log reads "hot key: stop 2 share(s)".
    /// </summary>
    private void Perform(GlobalHotKeys.Action action)
    {
        if (_call is not { } call)
        {
            return;
        }
        switch (action)
        {
            case GlobalHotKeys.Action.ToggleMicrophone:
                call.SetMicrophoneAsync(!call.IsMicrophoneEnabled);
                return;
            case GlobalHotKeys.Action.ToggleCamera:
                call.SetCameraAsync(!call.IsCameraEnabled);
                return;
            case GlobalHotKeys.Action.LeaveCall:
                LeaveCall();
                return;
            case GlobalHotKeys.Action.ToggleDeafen:
                call.SetDeafenedAsync(!call.IsDeafened);
                return;
            case GlobalHotKeys.Action.ToggleScreenShare:
                Log.Share(call.LocalShareIds.Count == 0
                    ? "hot key: open the picker"
                    : $"hot key: stop {call.LocalShareIds.Count} share(s)");
                if (call.LocalShareIds.Count == 0)
                {
                    call.StartScreenShare(null);
                    return;
                }
                StopAllSharesAsync(call);
                return;
            case GlobalHotKeys.Action.ToggleFloatingDock:
                if (_floating == null)
                {
                    return;
                }
                if (_floating.IsVisible)
                {
                    _floating.Hide();
                    return;
                }
                _floating.Show();
                return;
        }
    }

    private static async Task StopAllSharesAsync(CallSession call)
    {
        // Iterates over a copied list because stopping a share can change LocalShareIds. Shares
        // are stopped one after another.
        foreach (var shareId in call.LocalShareIds.ToList())
        {
            await call.StopScreenShareAsync(shareId);
        }
    }

    /// <summary>
    /// Presence is entered only once the call is connected in a room the store lists, so connecting
    /// and reconnecting skip it. A floating lock overrides the saved view preference.
    /// </summary>
    private void ShowCallSurface()
    {
        if (_call is not { } call)
        {
            return;
        }
        if (call.CurrentState is CallSession.State.Connected && call.RoomId is { } roomId && PresenceKnows(roomId))
        {
            _presence?.Enter(roomId);
        }
        Show(call.IsFloatingLocked ? CallViewMode.FloatingPanel : _callViewPreference.Mode);
    }

    /// <summary>
    /// Locking during a call moves to the floating panel at once. Unlocking leaves the current view
    /// as it is.
    /// </summary>
    private void SetFloatingLocked(bool locked)
    {
        if (_call is not { } call)
        {
            return;
        }
        call.IsFloatingLocked = locked;
        if (locked && call.IsInCall)
        {
            Show(CallViewMode.FloatingPanel);
        }
    }

    /// <summary>
    /// Saves the mode as the preferred call view, unlike Show, and then shows it.
    /// </summary>
    private void SwitchTo(CallViewMode mode)
    {
        _callViewPreference.Mode = mode;
        Show(mode);
    }

    /// <summary>
    /// Exactly one surface is left up: Main hides the panel and shows the window, and FloatingPanel
    /// shows the panel and closes the window.
    /// </summary>
    private void Show(CallViewMode mode)
    {
        switch (mode)
        {
            case CallViewMode.Main:
                _floating?.Hide();
                _main?.Show();
                return;
            case CallViewMode.FloatingPanel:
                _floating?.Show();
                _main?.Close();
                return;
        }
    }

    /// <summary>
    /// Only changes between kinds of state run, because the previous state is compared by type.
    /// When signing in, preferences load while workspaces load. The state is checked again after
    /// the awaits because a sign-out may have happened meanwhile; if so, the workspaces just loaded
    /// are cleared and the rest of the sign-in steps are skipped.
    /// </summary>
    private async Task SignedInStateChangedAsync()
    {
        var state = _session.State;
        if (_lastState != null && _lastState.GetType() == state.GetType())
        {
            return;
        }
        _lastState = state;
        switch (state)
        {
            case AuthSession.SessionState.SignedInState:
                var preferences = _preferences.LoadAsync();
                await _workspaces.LoadAsync(null);
                await preferences;
                if (_session.State is not AuthSession.SessionState.SignedInState)
                {
                    _workspaces.Clear();
                    return;
                }
                _accountLanguage!.Apply();
                ApplyCallPreferences();
                await _links.SignedInAsync();
                break;
            case AuthSession.SessionState.SignedOutState:
                // When signing out, the call is left, presence is disconnected, data is cleared
                // and the account language is stopped. The main window reopens unless the app is
                // quitting.
                LeaveCall();
                _presence?.Disconnect();
                _workspaces?.Clear();
                _accountLanguage?.Stop();
                await _links.SignedOutAsync();
                if (!_quitting)
                {
                    _main?.Show();
                }
                break;
        }
    }

    /// <summary>
    /// Creates the log folder and an empty log file if missing, so File Explorer has a file to
    /// select.
    /// </summary>
    public static void RevealLogs()
    {
        Directory.CreateDirectory(Log.Directory);
        if (!File.Exists(Log.FilePath))
        {
            File.Create(Log.FilePath).Dispose();
        }
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + Log.FilePath + "\"") { UseShellExecute = false });
    }

    /// <summary>
    /// Starts File Explorer from the Windows folder with the file selected. Failures are logged by
    /// type name instead of thrown, since this runs from call callbacks.
    /// </summary>
    private static void RevealInExplorer(string path)
    {
        try
        {
            var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            Process.Start(new ProcessStartInfo(explorer, "/select,\"" + path + "\"") { UseShellExecute = false });
        }
        catch (Exception error)
        {
            Log.Call("reveal in File Explorer failed: " + error.GetType().Name);
        }
    }

    /// <summary>
    /// With no room, this only shows the main window. In a call, it flags the chat to open and
    /// switches to the main view, which also saves Main as the preferred view.
    /// </summary>
    private void OpenChatFromNotification()
    {
        if (_call?.RoomId == null)
        {
            _main?.Show();
            return;
        }
        _call.IsChatRequested = true;
        SwitchTo(CallViewMode.Main);
    }

    /// <summary>
    /// The override receives every URL before the scheme check. Otherwise only http and https URLs
    /// are opened through the shell, and a mailto: URL, for instance, is ignored without notice.
    /// </summary>
    private void OpenUrl(Uri url)
    {
        if (OpenUrlOverride is { } openUrlOverride)
        {
            openUrlOverride(url);
            return;
        }
        if (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp)
        {
            return;
        }
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// In a call, this picks the same surface as ShowCallSurface but does not touch presence.
    /// Outside a call, it shows the main window.
    /// </summary>
    public void ShowFrontSurface()
    {
        if (_call is { IsInCall: true } call)
        {
            Show(call.IsFloatingLocked ? CallViewMode.FloatingPanel : _callViewPreference.Mode);
            return;
        }
        _main?.Show();
    }

    /// <summary>
    /// Sets the instance and static flags first, so a second Quit returns at once. The termination
    /// steps get callbacks instead of objects and hold the session captured here. Their exceptions
    /// are logged so shutdown goes on. The update install is requested only after those steps.
    /// </summary>
    public async void Quit()
    {
        if (_quitting)
        {
            return;
        }
        _quitting = true;
        IsQuitting = true;
        var session = _session;
        var termination = new AppTermination
        {
            IsInCall = () => _call?.IsInCall ?? false,
            LeaveCall = () => _call?.LeaveAsync() ?? Task.CompletedTask,
            HasPendingTokenWork = () => session?.HasPendingTokenWork ?? false,
            DisconnectPresence = () => _presence?.Disconnect(),
            SettleSession = limit => session?.SettleAsync(limit) ?? Task.CompletedTask,
        };
        try
        {
            await termination.RunAsync();
        }
        catch (Exception error)
        {
            Log.App("quit: " + error.GetType().Name);
        }
        _updates?.InstallOnQuit();
        Log.App("quit");
        try
        {
            // Waits at most one second for the log to flush; a timeout is swallowed and shutdown
            // continues.
            await Log.FlushAsync().WaitAsync(TimeSpan.FromSeconds(1));
        }
        catch (TimeoutException)
        {
        }
        // Services are disposed before Exit is called.
        _sharing?.Dispose();
        _hotKeys?.Dispose();
        _menuBar?.Dispose();
        _notifications?.Dispose();
        _annotations?.Dispose();
        Application.Current.Exit();
    }

    /// <summary>
    /// Returns the floating panel's handle only when the panel is visible and the main window is
    /// not. Otherwise it returns the main window's HWND, so with both visible the main window is
    /// used, or 0 when no main window exists.
    /// </summary>
    private nint ShareOwnerWindow()
    {
        if (_floating is { IsVisible: true } floating && (_main == null || !_main.IsVisible))
        {
            return floating.Handle;
        }
        if (_main == null)
        {
            return 0;
        }
        return WindowNative.GetWindowHandle(_main.Window);
    }

    /// <summary>
    /// Creates every long-lived service and joins them, in order: notifications before
    /// the launch is handled, the account and its data, presence, the call and its media,
    /// links, the windows, the tray, updates, then the session's restore and the launch.
    /// </summary>
    public async void DidFinishLaunching()
    {
        Log.App("launched");
        // The activation is read once. Its kind feeds OpensWindowAtLaunch, and the arguments are
        // handled by Activated only after everything is wired.
        var args = AppInstance.GetCurrent().GetActivatedEventArgs();
        var kind = LaunchKind(args);

        _notifications = new NotificationCentre
        {
            OnOpenChat = () =>
            {
                NotificationOpened?.Invoke("chat");
                OpenChatFromNotification();
            },
            OnOpenTranscripts = url =>
            {
                NotificationOpened?.Invoke(url.AbsoluteUri);
                OpenUrl(url);
            },
        };
        _notifications.Register();

        // One API client is shared. The workspaces API gets both the normal token getter and the
        // path for a token after a rejection.
        var api = new APIClient();
        _session = new AuthSession(api, localization: _l);
        _workspacesApi = new WorkspacesAPI(api, _session.AccessTokenForRequestAsync, _session.TokenAfterRejectionAsync);
        _workspaces = new WorkspaceStore(_workspacesApi, localization: _l);
        _preferences = new PreferencesStore(new PreferencesAPI(api, _session.AccessTokenForRequestAsync), localization: _l);
        _accountLanguage = new AccountLanguage(_preferences, _l);
        // The theme follows the preferences each time the Preferences property changes.
        _preferences.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PreferencesStore.Preferences))
            {
                ThemeController.Shared.Follow(_preferences.Preferences);
            }
        };

        // The presence sockets' token: the current one, or a fresh one after the socket's was refused.
        Func<bool, Task<string?>> presenceToken = async refresh =>
            refresh ? (await _session.RefreshTokensAsync()).AccessToken : await _session.AccessTokenForRequestAsync();
        _presence = new PresenceController(presenceToken, localization: _l);
        // A workspace change connects presence to that workspace, and having no workspace
        // disconnects it. The occupancy snapshot maps each listed room id to its occupant count in
        // the presence store.
        _workspaces.OnWorkspaceChange = workspace => _presence.Connect(workspace.Id);
        _workspaces.OnNoWorkspace = _presence.Disconnect;
        _workspaces.OccupancySnapshot = () => _workspaces.Rooms.ToDictionary(room => room.Id, room => _presence.Store.OccupantCount(room.Id));
        _presence.OnRoomsChanged = () => _ = _workspaces.ReloadRoomsAsync();
        // Uses the selected workspace's id at the time the export arrives.
        _presence.OnSummaryExported = export =>
            _notifications.Post(CoreNotificationCentre.SummaryExported(export, _workspaces.Selected!.Id, _l));

        ChatImageDecoding.Default = WicChatImageDecoder.Instance;
        // One device source is shared by the media library, the device catalog and the call. Lost
        // devices are reported to the call.
        var mediaDevices = new MediaDevices(Log.Call);
        var liveKit = new LiveKitLibrary(mediaDevices, Log.Call);
        var call = new CallSession(
            _workspacesApi,
            devices: new DeviceCatalog(mediaDevices),
            smartRoomAudio: SmartRoomAudioFactory.CreateCoordinator(log: Log.Call),
            liveKit: liveKit,
            sounds: new WindowsSoundLibrary(),
            idleMusicTracks: new RemoteIdleMusicTracks(),
            cameraEffects: new CameraEffects(() => new CameraEffectProcessor(Log.Call)),
            brandingImages: new BrandingImages(Log.Call),
            frameCapture: new CameraFrameCapture())
        {
            Localization = _l,
            MediaDevices = mediaDevices,
        };
        mediaDevices.DeviceLost += (kind, id) => call.NoteDeviceLost(kind, id!);
        _call = call;
        // Wiring comes before ApplyCallPreferences. At this point the preferences are not loaded
        // yet, so sign-in applies them again.
        WireCall(call, _session, _workspaces, _presence, _workspacesApi);
        ApplyCallPreferences();
        var googlePicker = new GooglePickerBrowserFlow(activateApp: ShowFrontSurface);
        // A picker that returns null gives the call an empty array.
        call.OnOpenGooglePicker = async (fragment, title) => await googlePicker.PickAsync(fragment, title) ?? [];
        // The key is parsed to a SettingsTab case-insensitively. An unknown key opens settings
        // with no tab chosen. _settings is assigned a few steps later, before this can run.
        call.OnOpenSettings = key => _settings!.Show(Enum.TryParse<SettingsTab>(key, true, out var tab) ? tab : null);
        // ShareOwnerWindow is passed as a function, so the owner window is chosen when a share
        // starts.
        _sharing = new ScreenShareCapture(call.Sharing, liveKit, ShareOwnerWindow, Log.Share) { Localization = _l };

        _links = new DeepLinkFollower(_session, _workspaces, _workspacesApi, _linkNotices, new DeepLinkSurfaces
        {
            ShowMainWindow = ShowFrontSurface,
            OpenWeb = OpenUrl,
            JoinRoom = JoinCallAsync,
            JoinInstantRoom = JoinInstantRoomAsync,
            LoadChatHistory = call.LoadChatHistoryAsync,
            LeaveCall = call.LeaveAsync,
        })
        {
            Intercept = googlePicker.Receive,
        };

        // Before the windows, so they open in the remembered theme.
        AppTheme.Start(_ui);
        // The notification setting is read through a function, so settings shows its current
        // value.
        _settings = new SettingsWindowController(_l, new SettingsModels(_session, _preferences, _workspacesApi, _l, call.Devices, call.DeviceSettings, call)
        {
            NotificationSetting = () => NotificationCentre.Setting,
        });
        _cheatSheet = new CheatSheetWindowController(_l, () => call.DeviceSettings.IsPushToTalkEnabled);
        // Static keyboard command hooks point at this instance's handlers.
        AppMenuKeyHandler.OpenSettings = () => _settings!.Show();
        AppMenuKeyHandler.ShowShortcuts = _cheatSheet.Toggle;
        AppMenuKeyHandler.Escape = DismissTopMostOverlay;
        AppMenuKeyHandler.Quit = Quit;
        // AccountSocket builds a fresh presence socket with the same token function as the
        // controller.
        _main = new MainWindowController(new MainWindowModels(_session, _l, _linkNotices, _workspaces, _presence, _preferences, _workspacesApi, call, _rating)
        {
            Actions = new MainWindowActions
            {
                OpenRoom = room => JoinCall(room.Id),
                StartInstantRoom = StartQuickRoom,
                OpenSettings = () => _settings!.Show(),
                OpenSettingsTab = tab => _settings!.Show(tab),
                SwitchToFloating = () => SwitchTo(CallViewMode.FloatingPanel),
                LeaveCall = LeaveCall,
            },
            AccountSocket = () => new PresenceSocket(presenceToken, localization: _l),
        });
        // Opening a share or chat from the panel switches to the main view and saves that
        // preference. A chat hand-off is stored on the call before the chat opens.
        _floating = new FloatingPanelController(
            call,
            _l,
            onLeave: LeaveCall,
            onOpenShare: shareId =>
            {
                call.ShowShare(shareId);
                SwitchTo(CallViewMode.Main);
            },
            onSwitchToFullSize: () => SwitchTo(CallViewMode.Main),
            onOpenChat: OpenChatFromNotification,
            onChatHandOff: handOff =>
            {
                call.ChatHandOff = handOff;
                OpenChatFromNotification();
            },
            onOpenSettings: tab => _settings!.Show(tab),
            onEscape: DismissTopMostOverlay);
        _annotations = new AnnotationOverlay(call);
        AccessibilityAnnouncer.FrontSurface = () => _floating is { IsVisible: true } floating ? floating.Content : _main?.Window.Content;

        // The menu reads a new snapshot through a function whenever it asks, so it reflects
        // current state.
        _menuBar = new MenuBarController(
            _l,
            () => MenuBarSnapshot.Read(_session, _workspaces, _presence, _call, _preferences, _loginItem, _updater),
            new MenuBarActions
            {
                OpenMainWindow = ShowFrontSurface,
                Refresh = () => _ = _workspaces.ReloadRoomsAsync(),
                OpenSettings = () => _settings!.Show(),
                HideAnnotations = () => _annotations!.Suppress(),
                CheckForUpdates = () => _updater.CheckForUpdates(),
                JoinRoom = JoinCall,
                LeaveCall = LeaveCall,
                ToggleFloatingLock = () => SetFloatingLocked(!call.IsFloatingLocked),
                StartQuickRoom = StartQuickRoom,
                SelectWorkspace = workspace => _ = _workspaces.SelectAsync(workspace),
                SelectDevice = SelectDevice,
                ToggleSlackStatus = () => _ = _preferences.UpdateAsync(preferences => preferences with { SlackStatusEnabled = !preferences.SlackStatusEnabled }),
                ToggleLoginItem = () => _loginItem.SetEnabled(!_loginItem.IsEnabled),
                RevealLogs = RevealLogs,
                SignOut = () => _ = _session.SignOutAsync(),
                Quit = Quit,
            });

        // Updates are wired only when a feed exists for this process architecture and the engine
        // reports an installed app. The service can check whether a call is in progress and can
        // ask the app to quit.
        if (UpdateFeed.For(RuntimeInformation.ProcessArchitecture) is { } feed && new VelopackUpdateEngine(feed) is { IsInstalled: true } engine)
        {
            _updates = new UpdateService(engine, new UpdateWindowController(_l), SharedDefaults.Store)
            {
                IsCallInProgress = () => _call?.IsInCall ?? false,
                RequestQuit = Quit,
            };
            _updater = _updates;
            _updates.Start();
        }

        // State changes are posted to the UI thread, and the returned task is not awaited.
        _session.OnStateChange = state => _ui.TryEnqueue(() => _ = SignedInStateChangedAsync());
        // The timestamp is taken when the activation arrives, before queuing, so LinkHandled
        // reports arrival time rather than handling time.
        AppInstance.GetCurrent().Activated += (_, activation) =>
        {
            var at = Stopwatch.GetTimestamp();
            _ui.TryEnqueue(() => Activated(activation, at));
        };
        // Passing Program.StartedAt marks this as the initial activation, so a plain launch does
        // not bring a surface forward here.
        Activated(args, Program.StartedAt);
        if (AppLaunch.OpensWindowAtLaunch(kind, (args.Data as ILaunchActivatedEventArgs)?.Arguments))
        {
            _main.Show();
        }
        // Restore comes last, so its state change finds every service and window in place. The
        // startup time is then logged in milliseconds since Program.StartedAt.
        await _session.RestoreAsync();
        Log.App($"started in {Stopwatch.GetElapsedTime(Program.StartedAt).TotalMilliseconds:0} ms");
    }
}
