using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Settings;
using Taltenor.Core.Windows;
using Taltenor.Core.Windows.Events;
using Taltenor.Core.Windows.Island;

namespace Taltenor.App.Windows;

/// <summary>
/// Everything the full-size call view and its parts need from the window above it: the session, the
/// words, the room's name, the window's actions, and the models the parts share (the chat sheet, the
/// island, the event tray).
/// </summary>
internal sealed record CallViewContext(
    CallSession Session, Localization Localization, string? RoomName,
    Action OnDone, Action? OnGoFloating, Action<SettingsTab> OnSettings)
{
    /// <summary>The chat sheet's open state, shared by the dock's toggle and the view.</summary>
    public CallChat Chat { get; } = new();

    /// <summary>The island's model.</summary>
    public IslandModel Island { get; } = new(IslandFront.Surface.Full);

    /// <summary>The event tray's model.</summary>
    public EventsTrayModel EventsTray { get; } = new();

    /// <summary>The state a snapshot starts from; empty for a live call.</summary>
    public CallViewSnapshot Snapshot { get; init; } = new();

    /// <summary>Where the bubbles were last laid out, in the view's space.</summary>
    public IReadOnlyList<CGRect> BubbleFrames { get; set; } = Array.Empty<CGRect>();

    /// <summary>Leave — routed through the window's action.</summary>
    public void OnLeave() => OnDone();

    /// <summary>Settings — opens the settings page at the given tab.</summary>
    public void OnOpenSettings(SettingsTab tab) => OnSettings(tab);

    /// <summary>Floating — switches the call to the floating panel, when the window offers it.</summary>
    public Action? OnSwitchToFloating => OnGoFloating;

    /// <summary>Opens an event from the tray in the island.</summary>
    public void OpenInIsland(string? id)
    {
        // A null id is ignored; the island is left as it was.
        if (id is not null) Island.RequestOpen(id);
    }
}

/// <summary>The state a call view snapshot starts from: the chat sheet's mode, a handed-off composer, a picked poll option.</summary>
internal sealed record CallViewSnapshot(ChatSheetModel.SheetMode? Chat = null, ChatHandOff? HandOff = null, int? PollChoice = null);

/// <summary>
/// The call view's chat: whether the sheet is mounted and open, what it was handed off, and where the
/// dock's chat toggle sits (a click there never puts the sheet to sleep).
/// </summary>
internal sealed class CallChat : ObservableObject
{
    private bool _isOpen;
    private bool _isMounted;
    private ChatHandOff? _handOff;
    private int _focusRequest;
    private CGRect _toggleFrame;

    /// <summary>
    /// With-copies of the context share this instance, as they do Island and EventsTray, because a
    /// record copy copies fields.
    /// </summary>
    public ChatSheetModel Model { get; } = new();

    public bool IsOpen { get => _isOpen; private set => SetProperty(ref _isOpen, value); }

    /// <summary>Whether the sheet has been built; it stays mounted once opened.</summary>
    public bool IsMounted { get => _isMounted; private set => SetProperty(ref _isMounted, value); }

    /// <summary>What the composer was handed off to open with.</summary>
    public ChatHandOff? HandOff { get => _handOff; set => SetProperty(ref _handOff, value); }

    /// <summary>Incremented each time the composer should take focus.</summary>
    public int FocusRequest { get => _focusRequest; private set => SetProperty(ref _focusRequest, value); }

    /// <summary>The dock's chat toggle, in the call view's space.</summary>
    public CGRect ToggleFrame { get => _toggleFrame; set => SetProperty(ref _toggleFrame, value); }

    /// <summary>Opens the sheet on the calling surface and asks for the composer's focus.</summary>
    public void Open()
    {
        IsMounted = true;
        // An already open sheet is brought to the front rather than reset.
        if (IsOpen) Model.ToFront();
        else Model.Reset();
        IsOpen = true;
        // Each increment is a new request even when the sheet already has focus; listeners act on
        // the change, not the value.
        FocusRequest++;
    }

    /// <summary>The dock's toggle: a sheet in front closes, any other opens.</summary>
    public void Toggle()
    {
        // An open sheet that is not in front opens to the front instead of closing.
        if (IsOpen && ChatSheetModel.IsFront(Model.Mode))
        {
            Close();
        }
        else
        {
            Open();
        }
    }

    /// <summary>Closes the sheet (its close button or Escape).</summary>
    public void Close()
    {
        // Closing twice does nothing, so Stop runs once per close. IsMounted stays true.
        if (!IsOpen) return;
        IsOpen = false;
        Model.Stop();
    }

    /// <summary>Starts open in the snapshot's mode with its hand-off, without the focus request.</summary>
    public void SeedForSnapshot(ChatSheetModel.SheetMode mode, ChatHandOff? handOff)
    {
        // FocusRequest is left alone, so the snapshot opens without moving focus to the composer.
        IsMounted = true;
        IsOpen = true;
        HandOff = handOff;
        // A mode other than front puts the model to sleep.
        if (!ChatSheetModel.IsFront(mode)) Model.Sleep();
    }
}
