using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Island;

namespace Taltenor.App.Windows;

/// <summary>
/// The vibing event: alone in the room, muted or not. The icon is <c>TaltenorIcon.NoMicrophone</c>
/// while muted.
/// </summary>
internal static class IslandVibing
{
    /// <summary>
    /// The glyph shows the current state, not the action. Large is a 44 box holding a 22 glyph when
    /// muted or 25 otherwise. Small is a 24 box with a 14 glyph in either state. Muted also
    /// switches the tint to subtle ink.
    /// </summary>
    private static IslandIcon Icon(bool muted, bool large) => new(
        muted ? TaltenorIcon.NoMicrophone : TaltenorIcon.Vibing,
        large ? 44 : 24,
        large ? (muted ? 22 : 25) : 14,
        muted ? IslandStyle.InkSubtle : IslandStyle.Icon,
        null,
        EventRingView.RingMotion.Poll,
        false,
        !muted,
        false);

    /// <summary>
    /// The small layer: icon and word, which open the island, beside a round Mute/Unmute control.
    /// Messages: <c>room.island.vibing</c> / <c>room.island.muted</c> / <c>room.island.mute</c> /
    /// <c>room.island.unmute</c>.
    /// </summary>
    public static FrameworkElement Small(VibingEvent vibing, IslandActions actions, IslandLayerEnvironment environment, Action onOpen)
    {
        Localization l = environment.Localization;
        // Only the Muted status reads as muted; every other status is shown as vibing.
        bool muted = vibing.Status == VibingEvent.VibingStatus.Muted;
        string heading = muted ? l["room.island.muted"] : l["room.island.vibing"];
        StackPanel content = IslandStyle.Row(8,
            Icon(muted, large: false),
            IslandWords.Wrap(environment, new IslandLabel(heading, environment, null, true)));
        IslandButton row = new("vibing", IslandModel.Layer.Small, environment, content, onOpen,
            true, 12, null, heading, null);
        // The round control shows and performs the opposite of the current state. While muted it
        // shows the microphone and calls UnmuteVibing; otherwise it shows NoMicrophone and calls
        // MuteVibing.
        IslandButton mute = new("vibing", IslandModel.Layer.Small, environment, IslandRoundControl.Make(muted ? TaltenorIcon.Microphone : TaltenorIcon.NoMicrophone, muted), muted ? actions.UnmuteVibing : actions.MuteVibing,
            false, 13, muted ? l["room.island.unmute"] : l["room.island.mute"], null, null);
        return IslandContent.SmallFrame(IslandStyle.Row(8, row, IslandWords.Wrap(environment, mute)), 6, 5);
    }

    /// <summary>
    /// The expanded vibing lead: icon + two-line text + Mute/Unmute label button, padded
    /// 14 leading / 16 top / 16 trailing / 16 bottom. Messages: <c>room.island.vibing</c> /
    /// <c>room.island.muted</c> / <c>room.island.untilSomeoneJoins</c> / <c>room.island.mute</c> /
    /// <c>room.island.unmute</c>.
    /// </summary>
    public static FrameworkElement Open(VibingEvent vibing, IslandActions actions, IslandLayerEnvironment environment)
    {
        Localization l = environment.Localization;
        bool muted = vibing.Status == VibingEvent.VibingStatus.Muted;
        // Marked as a heading so heading navigation lands here.
        TextBlock heading = IslandContent.Heading(IslandStyle.Text(muted ? l["room.island.muted"] : l["room.island.vibing"], 15, IslandStyle.Title, 600));
        TextBlock note = IslandStyle.Text(l["room.island.untilSomeoneJoins"], 12, IslandStyle.InkSubtle);
        StackPanel stack = new();
        stack.Children.Add(heading);
        stack.Children.Add(note);
        // As in the small layer, the label, glyph and action all name what pressing does next, not
        // the present state.
        IslandButton control = new("vibing", IslandModel.Layer.Open, environment, IslandGhostLabel.Make(muted ? l["room.island.unmute"] : l["room.island.mute"], muted ? TaltenorIcon.Microphone : TaltenorIcon.NoMicrophone), muted ? actions.UnmuteVibing : actions.MuteVibing,
            true, 11, null, muted ? l["room.island.unmute"] : l["room.island.mute"], null);
        return IslandContent.Group(IslandContent.Pad(
            IslandStyle.Row(12, Icon(muted, large: true),
                stack,
                control),
            14, 16, 16, 16));
    }
}
