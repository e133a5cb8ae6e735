using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

/// <summary>
/// A room card's current-occupants row — up to five overlapping avatars, each with a 2px
/// card-colour ring to separate adjacent ones, then "+N" past the cap. Empty with
/// nobody in the room.
/// </summary>
sealed class RoomOccupantRow : Grid
{
    private const int VisibleLimit = 5;
    private const double Diameter = 32;
    // How far each avatar tucks under the previous one: a 22px step at a 32px diameter.
    private const double Overlap = -10;
    private const double RingWidth = 2;

    public RoomOccupantRow(IReadOnlyList<RoomOccupant> occupants, Localization l)
    {
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Bottom;
        var shown = occupants.Take(VisibleLimit).ToList();
        // Seven occupants give five avatars plus one "+2" chip, so six slots.
        var slots = shown.Count + (occupants.Count > VisibleLimit ? 1 : 0);
        // With nobody in the room no size is set and nothing is added, so the row takes no space.
        if (slots == 0)
            return;
        Height = Diameter;
        // Each slot after the first adds a 22px step; six slots give 32 + 5 × 22 = 142px.
        Width = Diameter + (slots - 1) * 22;

        for (var index = 0; index < shown.Count; index++)
        {
            var occupant = shown[index];
            var ring = Ringed(new WebAvatar(occupant.Name, AppEnvironment.ResolveAvatarUrl(occupant.AvatarKey)));
            ring.Margin = new Thickness(index * 22, 0, 0, 0);
            // Z-order falls from 5 to 1 along the row, so each avatar overlaps the next one's left
            // edge.
            Canvas.SetZIndex(ring, VisibleLimit - index);
            Children.Add(ring);
        }

        if (occupants.Count > VisibleLimit)
        {
            var overflow = new Grid { Width = Diameter, Height = Diameter };
            overflow.Children.Add(new CircleShape { Fill = WebPaint.Brush(Web.OverflowChip) });
            overflow.Children.Add(new CircleShape { Stroke = WebPaint.Brush(Web.Hairline(0.12)), StrokeThickness = 0.5 });
            var chipLabel = WebSurfaces.Text($"+{occupants.Count - VisibleLimit}", MacFace.Ui, 12,
                Web.Ink, 600);
            chipLabel.HorizontalAlignment = HorizontalAlignment.Center;
            chipLabel.VerticalAlignment = VerticalAlignment.Center;
            chipLabel.TextTrimming = TextTrimming.None;
            overflow.Children.Add(chipLabel);
            // Screen readers get the hidden count as a sentence rather than "+N".
            AutomationProperties.SetName(overflow, l.FormatCount("workspace.roomCard.membersMore", occupants.Count - VisibleLimit));
            var ring = Ringed(overflow);
            ring.Margin = new Thickness(shown.Count * 22, 0, 0, 0);
            // Placed above every avatar, so the chip sits over the fifth avatar's edge.
            Canvas.SetZIndex(ring, VisibleLimit + 1);
            Children.Add(ring);
        }
    }

    /// <summary>
    /// The -2 margin draws the ring in the 2px just outside the 32px content, so the avatar keeps
    /// its full size.
    /// </summary>
    private static Grid Ringed(FrameworkElement content) => new()
    {
        Width = Diameter, Height = Diameter, HorizontalAlignment = HorizontalAlignment.Left,
        Children =
        {
            content,
            // A 2px ring in the card's own resting fill, separating overlapping avatars.
            new CircleShape { Stroke = WebPaint.Brush(Web.RoomCard), StrokeThickness = 2, Margin = new Thickness(-2) },
        },
    };
}
