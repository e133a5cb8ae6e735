using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core.CallKitCore;

namespace Taltenor.App.Windows;

/// <summary>
/// A layer's content that is not rebuilt when the room pushes an event the given predicate still
/// accepts, so its subtree, focus and automation peers survive the push.
/// </summary>
internal sealed class IslandFixedContent : Grid, IIslandContent
{
    // Whether the next event may keep this content; otherwise the host rebuilds it.
    private readonly Func<RoomEvent, IslandViewer, bool> _same;

    /// <summary>
    /// The content becomes this grid's only child, and the predicate alone decides whether a pushed
    /// event keeps it.
    /// </summary>
    public IslandFixedContent(FrameworkElement content, Func<RoomEvent, IslandViewer, bool> same)
    {
        _same = same;
        // Left and top alignment make the grid size to its content instead of stretching over the
        // layer.
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
        Children.Add(content);
    }

    /// <summary>Whether this content can stay in place for the pushed event.</summary>
    public bool TryUpdate(RoomEvent roomEvent, IslandViewer viewer) => _same(roomEvent, viewer);
}
