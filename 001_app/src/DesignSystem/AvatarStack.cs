/*
 * Draws a horizontal row of overlapping participant avatars, adds a trailing +N chip for the
 * people not shown, and describes the row to UI Automation. The constructor splits the list,
 * builds one Face per shown person and one More for the rest, then overlaps them. Face and More
 * share Circle, which builds the ringed backing grid, the optional focus halo, the tooltip and an
 * image-typed peer. The subclasses insert their layers between the backing and the halo. A
 * decorative stack cannot take focus, ignores hit testing and is hidden from automation at the
 * stack and circle level.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using GradientStop = Microsoft.UI.Xaml.Media.GradientStop;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A participant's visual identity. Without an avatar URL only the coloured
/// disk with the initial is drawn.
/// </summary>
internal sealed record AvatarStackPerson(
    string Id,
    string Name,
    System.Uri AvatarUrl,
    BubbleGradients.Paint Gradient)
{
    /// <summary>
    /// Converts a call participant, resolving its avatar key through AppEnvironment into the URL
    /// the face loads.
    /// </summary>
    public static AvatarStackPerson Of(CallParticipant participant) => new(
        participant.Id,
        participant.DisplayName,
        AppEnvironment.ResolveAvatarUrl(participant.AvatarKey),
        participant.BubbleGradient);
}

internal sealed class AvatarStack : StackPanel
{
    /// <summary>
    /// Read by GroupPeer, so the automation peer follows the choice made at construction.
    /// </summary>
    private readonly bool _decorative;

    public AvatarStack(Localization l, IReadOnlyList<AvatarStackPerson> people, bool isDialog, int maximum, TaltenorColor ring, bool focusable, bool decorative = false)
    {
        _decorative = decorative;
        // Decorative overrides the caller's focusable flag, so no circle becomes a tab stop.
        if (decorative)
        {
            focusable = false;
        }
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;

        // Dialog avatars are 32 across with font size 16; all others are 24 with 12.
        var diameter = isDialog ? 32.0 : 24.0;
        var fontSize = isDialog ? 16.0 : 12.0;
        var visibleCount = AvatarStackRules.VisibleCount(people.Count, maximum);
        var visible = people.Take(visibleCount).ToList();
        // Everyone after the shown prefix goes to the More chip; for example, five people with
        // three shown leave a +2 chip that names the last two.
        var remainder = people.Skip(visible.Count).ToList();
        foreach (var person in visible)
        {
            Children.Add(new Face(person, diameter, fontSize, ring, focusable, decorative));
        }
        if (remainder.Count > 0)
        {
            // A decorative chip gets an empty name, and Circle applies neither a name nor a
            // tooltip in that case.
            var accessibleNames = decorative
                ? ""
                : AvatarStackRules.JoinNames(remainder.Select(person => person.Name).ToList(), count => l.FormatCount("room.recording.island.more", count));
            Children.Add(new More(remainder.Count, accessibleNames, diameter, fontSize, ring, focusable, decorative));
        }
        // Every child after the first is pulled 4 to the left to overlap its predecessor; the ring
        // backing's outward margin keeps the overlapping disks visually separated.
        for (var i = 1; i < Children.Count; i++)
        {
            ((FrameworkElement)Children[i]).Margin = new Thickness(-4, 0, 0, 0);
        }
        if (decorative)
        {
            IsHitTestVisible = false;
            // Raw view removes the stack from the control and content views; Circle sets Raw on
            // each child separately.
            AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        }
        else
        {
            AutomationProperties.SetName(this, l.FormatCount("room.recording.island.people", people.Count));
        }
    }

    /// <summary>
    /// Exposes the stack as a group; a decorative stack hides itself and its
    /// children from UI Automation.
    /// </summary>
    private sealed class GroupPeer(AvatarStack owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        /// <summary>
        /// A decorative stack reports false for both, which matches the Raw view set in the
        /// constructor.
        /// </summary>
        protected override bool IsControlElementCore() => !owner._decorative;
        protected override bool IsContentElementCore() => !owner._decorative;
        protected override IList<AutomationPeer> GetChildrenCore()
        {
            // With no children reported, a decorative stack's circles are not reached through this
            // peer.
            return owner._decorative ? [] : base.GetChildrenCore();
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);

    private abstract class Circle : ContentControl
    {
        private readonly string _name;

        protected Circle(string name, double width, double diameter, TaltenorColor ring, bool focusable, bool isCapsule, bool decorative)
        {
            _name = name;
            // Keyboard tab stops and focus on pointer interaction both follow the same flag.
            IsTabStop = focusable;
            AllowFocusOnInteraction = focusable;
            UseSystemFocusVisuals = false;
            // The content fills the whole box so that the avatar stays aligned
            // with the circular chrome and its focus halo.
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            Padding = new Thickness(0);
            Height = diameter;
            MinWidth = width;
            VerticalAlignment = VerticalAlignment.Center;

            Box = new Grid();
            // The More chip uses a capsule so it can widen past the diameter; faces use a circle.
            var backing = isCapsule ? (ShapeView)new CapsuleShape() : new CircleShape();
            backing.Fill = WebPaint.Brush(ring);
            // The negative margin lets the ring-coloured backing extend 2 beyond the content on
            // every side, outlining the disk where neighbours overlap.
            backing.Margin = new Thickness(-2);
            Box.Children.Add(backing);
            Content = Box;

            if (focusable)
            {
                var halo = isCapsule ? (ShapeView)new CapsuleShape() : new CircleShape();
                // The halo is added here, before the subclasses insert at indices 1 to 3, so it
                // stays last in the grid and draws above every avatar layer.
                Box.Children.Add(halo);
                new FocusRing(this, halo, diameter / 2, Colors.Accent);
                // Raises the focused circle above its overlapping siblings so the halo is not
                // covered, and lowers it again when focus leaves.
                GotFocus += (_, _) => Canvas.SetZIndex(this, 1);
                LostFocus += (_, _) => Canvas.SetZIndex(this, 0);
            }

            if (decorative)
            {
                AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
            }
            else
            {
                TaltenorTooltip.Attach(this, name, TaltenorTooltip.Side.Bottom);
                AutomationProperties.SetName(this, name);
            }
        }

        protected Grid Box { get; }

        /// <summary>
        /// Reports each avatar as a named image without children.
        /// </summary>
        private sealed class ImagePeer(Circle owner) : FrameworkElementAutomationPeer(owner)
        {
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Image;
            /// <summary>
            /// The name comes from the stored string rather than from AutomationProperties, so the
            /// peer carries it even for decorative instances.
            /// </summary>
            protected override string GetNameCore() => owner._name;
            /// <summary>
            /// With no children, the initial, the +N label and the picture are never exposed as
            /// separate elements.
            /// </summary>
            protected override IList<AutomationPeer> GetChildrenCore() => [];
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new ImagePeer(this);
    }

    private sealed class Face : Circle
    {
        public Face(AvatarStackPerson person, double diameter, double fontSize, TaltenorColor ring, bool focusable, bool decorative) :
            base(person.Name, diameter, diameter, ring, focusable, false, decorative)
        {
            // Fixed width here; More sets only MinWidth, so its capsule can grow.
            Width = diameter;

            // Horizontal gradient disk from the participant's bubble colours.
            var gradient = new LinearGradientBrush { StartPoint = new(0, 0.5), EndPoint = new(1, 0.5) };
            var stops = new GradientStopCollection();
            foreach (var stop in person.Gradient.Stops)
            {
                stops.Add(new GradientStop { Color = WebPaint.Fixed(stop.Color), Offset = stop.Location });
            }
            gradient.GradientStops = stops;
            // Index 1 places the gradient just above the ring backing and below any focus halo.
            Box.Children.Insert(1, new Ellipse { Fill = gradient });

            // Initial label: Nunito Bold in the gradient's ink, excluded from the
            // accessibility tree.
            var label = WebSurfaces.Text(AvatarStackRules.Initial(person.Name), MacFace.Nunito, fontSize, person.Gradient.Ink, 700);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            // A one-letter centered label has no truncation need.
            label.TextTrimming = TextTrimming.None;
            AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
            Box.Children.Insert(2, label);

            // The picture, when there is one, covers the initial.
            if (person.AvatarUrl is { } url)
            {
                // Requested at twice the diameter as an integer, 64 for a dialog face;
                // UniformToFill crops a non-square picture to fill the disk.
                var image = new Ellipse { Fill = new ImageBrush { ImageSource = RemotePicture.Load(url, (int)(diameter * 2)), Stretch = Stretch.UniformToFill } };
                // Skipped when the URL is null, which leaves the gradient disk and initial
                // visible.
                Box.Children.Insert(3, image);
            }
        }
    }

    private sealed class More : Circle
    {
        public More(int count, string names, double diameter, double fontSize, TaltenorColor ring, bool focusable, bool decorative) :
            base(names, diameter, diameter, ring, focusable, true, decorative)
        {
            // Elevated background capsule; two-digit counts get wider padding.
            Box.Children.Insert(1, new CapsuleShape { Fill = WebPaint.Brush(Web.BgElevated) });
            // The leading plus sign and the count form the visible text; the accessible name comes
            // from the joined names passed to the base.
            var label = WebSurfaces.Text($"+{count}", MacFace.Nunito, fontSize, Web.Ink, 700);
            Typography.SetNumeralAlignment(label, FontNumeralAlignment.Tabular);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.TextTrimming = TextTrimming.None;
            // Example: +12 gets 8 on each side, so the capsule grows past its 24 or 32 minimum
            // width; +3 gets 4.
            label.Margin = new Thickness(count >= 10 ? 8 : 4, 0, count >= 10 ? 8 : 4, 0);
            AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
            Box.Children.Insert(2, label);
        }
    }
}
