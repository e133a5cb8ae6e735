using System.Diagnostics.CodeAnalysis;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// What tapping a participant in the room offers. The menu names people, and level.
/// ValueText is public because platform UI can draw similar rows directly
/// while still matching the shared volume contract.
/// </summary>
public sealed record ParticipantMenuModel
{
    public const int MaximumPercent = 200;
    public const int StepPercent = 5;
    /// <summary>
    /// Every entry is already a step inside 0...MaximumPercent, so Snapped leaves these unchanged.
    /// </summary>
    public static readonly IReadOnlyList<int> KeyboardSteps = [0, 50, 100, 150, 200];

    public required string Identity { get; init; }
    public required string DisplayName { get; init; }
    public required bool IsLocal { get; init; }
    public required bool IsRoomCreator { get; init; }

    /// <summary>This person's volume: 0 silent, 1 usual, 2 twice as loud.</summary>
    public required double Volume { get; init; }
    public required bool IsVideoHidden { get; init; }
    public required bool ViewerIsMember { get; init; }
    public required bool IsMicrophoneLive { get; init; }

    /// <summary>
    /// Kept for object initializers that set every required member themselves.
    /// </summary>
    public ParticipantMenuModel() { }

    /// <summary>
    /// Every required member is assigned below. A new required property must be set here too,
    /// because this attribute stops the compiler from checking.
    /// </summary>
    [SetsRequiredMembers]
    public ParticipantMenuModel(IMenuParticipant participant, bool viewerIsMember = false)
    {
        Identity = participant.Id;
        DisplayName = participant.DisplayName;
        IsLocal = participant.IsLocal;
        IsRoomCreator = participant.IsRoomCreator;
        Volume = participant.Volume;
        IsVideoHidden = participant.IsVideoLocallyHidden;
        ViewerIsMember = viewerIsMember;
        IsMicrophoneLive = participant.IsMicrophoneEnabled;
    }

    /// <summary>The level as it is shown: the volume snapped to a step, a whole number percent.</summary>
    public int Percent => Snapped((int)Math.Round(Volume * 100, MidpointRounding.AwayFromZero));

    /// <summary>Every person can be removed, except yourself and the room's creator.</summary>
    public bool ShowsRemove => !IsLocal && !IsRoomCreator;

    /// <summary>
    /// Signed-in members may mute everyone else for the whole room. Signed-out
    /// members cannot use that server authority, so the item stays hidden.
    /// </summary>
    public bool ShowsMuteForAll => ViewerIsMember && !IsLocal;

    /// <summary>
    /// Clamps to 0...MaximumPercent, then rounds to the nearest step. For example, 212 gives 200,
    /// 12 gives 10 and 13 gives 15.
    /// </summary>
    public static int Snapped(int percent) =>
        (int)Math.Round(Math.Min(MaximumPercent, Math.Max(0, percent)) / 5.0, MidpointRounding.AwayFromZero) * StepPercent;

    /// <summary>
    /// The playback gain for a percent. For example, 73 snaps to 75 and gives 0.75, and 250 clamps
    /// and gives 2.0.
    /// </summary>
    public static double Gain(int percent) => Snapped(percent) / 100.0;

    /// <summary>0% reads as silent rather than as a percent.</summary>
    public static string ValueText(int percent, Localization l) =>
        percent == 0 ? l["room.participantMenu.volumeSilent"] : l.Format("room.participantMenu.volumePercent", percent.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// The menu's rows, in order.
    /// </summary>
    public ValueList<TaltenorMenuItem> Items(Localization l, Actions actions)
    {
        // The heading, slider and submenu always come first. The optional items follow in a fixed
        // order, and Remove is always last.
        List<TaltenorMenuItem> items =
        [
            new TaltenorMenuItem.Heading(DisplayName),
            new TaltenorMenuItem.SliderRow(VolumeSlider(l, actions.SetPercent)),
            new TaltenorMenuItem.Submenu(l["room.participantMenu.setVolume"], KeyboardVolumeItems(l, actions))
        ];

        // The item is listed for others when the viewer is a member, but it is disabled while
        // their microphone is already off.
        if (ShowsMuteForAll)
            items.Add(TaltenorMenuItem.Command(l["room.participantMenu.muteForAll"], isEnabled: IsMicrophoneLive, action: actions.MuteForAll));

        items.Add(new TaltenorMenuItem.Toggle(l["room.participantMenu.hideVideo"], IsVideoHidden, true, null, actions.ToggleHiddenVideo));

        if (ShowsRemove)
        {
            // The separator only comes with Remove. Without it, the menu never ends on a bare
            // separator.
            items.Add(new TaltenorMenuItem.Separator());
            items.Add(TaltenorMenuItem.Destructive(l["room.participantMenu.remove"], action: actions.Remove));
        }

        return items.ToValueList();
    }

    private TaltenorMenuSlider VolumeSlider(Localization l, Action<int> onChange) => new()
    {
        Label = l["room.participantMenu.volume"],
        AccessibilityLabel = l.Format("room.participantMenu.volumeFor", DisplayName),
        Percent = Percent,
        ValueText = percent => ValueText(percent, l),
        OnChange = onChange
    };

    private ValueList<TaltenorMenuItem> KeyboardVolumeItems(Localization l, Actions actions)
    {
        // The check only appears when the current Percent equals a step exactly. A volume of 0.75
        // shows 75, so no row is checked.
        var items = KeyboardSteps.Select(step => TaltenorMenuItem.Command(
            ValueText(step, l),
            step == Percent ? TaltenorIcon.CheckPlain : null,
            action: () => actions.SetPercent(step))).ToList();

        return items.ToValueList();
    }

    /// <summary>Every action the menu offers, attached once by the call.</summary>
    public sealed record Actions(
        Action<int> SetPercent,
        Action MuteForAll,
        Action ToggleHiddenVideo,
        Action Remove);
}
