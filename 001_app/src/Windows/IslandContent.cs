using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows.Island;

namespace Taltenor.App.Windows;

/// <summary>
/// Builds what one island layer shows of the room's top event. Vibing, poll, timer, and roster
/// each have their own layout, in a small and an expanded form.
/// </summary>
internal static class IslandContent
{
    /// <summary>
    /// Builds the layer's content for the event. Vibing content is kept across pushes as long as
    /// the vibing status stays the same.
    /// </summary>
    public static FrameworkElement Make(
        RoomEvent roomEvent,
        IslandModel.Layer layer,
        IslandViewer viewer,
        IslandActions actions,
        IslandLayerEnvironment environment,
        Action onOpen,
        Action onFold,
        IslandPollChoice choice)
    {
        switch (roomEvent)
        {
            case RoomEvent.Vibing vibing:
                var status = vibing.Event.Status;
                // The status is captured now. The wrapper accepts a later event only while it is
                // still vibing with that same status; any other event gets fresh content.
                return new IslandFixedContent(
                    layer == IslandModel.Layer.Open
                        ? IslandVibing.Open(vibing.Event, actions, environment)
                        : IslandVibing.Small(vibing.Event, actions, environment, onOpen),
                    (next, _) => next is RoomEvent.Vibing v && v.Event.Status == status);

            case RoomEvent.Poll poll:
                // The tally receives the viewer's own vote on this poll, or null when none is
                // recorded.
                PollTally tally = new(poll.Event, viewer.Participants, viewer.MyPollVotes.TryGetValue(poll.Event.Id, out int v) ? v : null);
                return layer == IslandModel.Layer.Open
                    ? new IslandPollOpen(poll.Event, tally, viewer, actions, environment, onFold, choice)
                    : new IslandPollSmall(poll.Event, tally, environment, onOpen);

            case RoomEvent.Timer timer:
                return new IslandTimerContent(timer.Event, layer == IslandModel.Layer.Open, viewer, actions, environment, onOpen, onFold);

            case RoomEvent.Roster roster:
                return new IslandRosterContent(roster.Event, layer == IslandModel.Layer.Open, viewer, actions, environment, onOpen);
        }

        // Any event kind not handled above throws, rather than showing an empty layer.
        throw new ArgumentOutOfRangeException(nameof(roomEvent));
    }

    /// <summary>Sets the element's margin to the given insets and returns the element.</summary>
    public static T Pad<T>(T element, double leading = 14, double top = 16, double trailing = 16, double bottom = 16) where T : FrameworkElement
    {
        element.Margin = new Thickness(leading, top, trailing, bottom);
        return element;
    }

    /// <summary>
    /// The 36 pt high frame of a small layer: holds the content vertically centered with the given
    /// leading and trailing insets.
    /// </summary>
    public static Grid SmallFrame(FrameworkElement content, double leading, double trailing)
    {
        Grid frame = new() { Height = 36 };
        content.VerticalAlignment = VerticalAlignment.Center;
        // Overwrites any margin the content already had.
        content.Margin = new Thickness(leading, 0, trailing, 0);
        frame.Children.Add(content);
        return frame;
    }

    /// <summary>
    /// Wraps a layer's content so its whole rectangle takes the pointer: the background is
    /// transparent, not absent, so presses between the children do not fall through.
    /// The wrapper brings its own automation peer (see <see cref="IslandGroupPeer"/>).
    /// </summary>
    public static Grid Group(FrameworkElement content) => new GroupGrid
    {
        Background = new SolidColorBrush(Colors.Transparent),
        Children = { content },
    };

    /// <summary>A <see cref="Grid"/> whose automation peer stands for the group as a whole.</summary>
    private sealed class GroupGrid : Grid { protected override AutomationPeer OnCreateAutomationPeer() => new IslandGroupPeer(this, null); }

    /// <summary>Marks the text as a level 1 heading for assistive technology.</summary>
    public static TextBlock Heading(TextBlock text)
    {
        AutomationProperties.SetHeadingLevel(text, AutomationHeadingLevel.Level1);
        return text;
    }

    /// <summary>
    /// Clips the element to a rounded rectangle with the given corner radius at the element's
    /// current size, re-applied whenever the element resizes.
    /// </summary>
    public static void ClipRounded(FrameworkElement element, double radius) => element.SizeChanged += (_, args) =>
    {
        // The clip is rebuilt at each new size, and nothing is clipped before the first size
        // change. Call once per element: every call adds another handler.
        Microsoft.UI.Composition.Visual visual = ElementCompositionPreview.GetElementVisual(element);
        IReadOnlyList<PathCommand> path = new SwatchShape(SwatchShapeKind.RoundedRect, new CGSize(args.NewSize.Width, args.NewSize.Height), CornerRadius: radius).Outline(new CGPoint(0, 0));
        visual.Clip = visual.Compositor.CreateGeometricClip(ShapeVisuals.Geometry(visual.Compositor, path));
    };
}
