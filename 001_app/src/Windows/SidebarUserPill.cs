// The sidebar's footer trigger: the owner's identity, with one menu. A quiet 48-high
// capsule (radius 16) holds the circular account avatar leading, the name at
// 13.5/medium over the e-mail at 11 in the middle, and the disclosure chevron at a
// fixed 12 on the right. The e-mail truncates in the middle, and the chevron never
// moves. Hover washes the ground faintly. Pressing the pill opens the
// settings / sign-out menu above the trigger. Collapsed, the pill shrinks to the
// avatar in a 48 square.
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
namespace Taltenor.App.Windows;

internal static class SidebarUserPill
{
    /// <summary>
    /// Compact leaves the name, e-mail and chevron out of the row, so only the avatar shows. The
    /// button's automation name still carries both lines.
    /// </summary>
    public static TaltenorMenuButton Make(string displayName, string email, Uri? avatarUrl,
        Localization l, Action onOpenSettings, Action onSignOut, bool compact = false)
    {
        var ground = new ContinuousRectangle { Radius = 16 };
        var pill = new Grid
        {
            Height = 48,
            Width = compact ? 48 : double.NaN,
            HorizontalAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
        };
        pill.Children.Add(ground);

        var row = new Grid { Padding = new Thickness(8, 0, 8, 0), ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var avatar = new WebAvatar(displayName, avatarUrl, WebAvatarSize.Sm, null, 2)
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The avatar and both text lines are hidden from assistive tools because the button itself
        // is named with the display name and e-mail.
        AutomationProperties.SetAccessibilityView(avatar, AccessibilityView.Raw);
        row.Children.Add(avatar);

        var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = WebSurfaces.Text(displayName, MacFace.Ui, 13.5, Web.Ink, 500, false, 0);
        AutomationProperties.SetAccessibilityView(name, AccessibilityView.Raw);
        lines.Children.Add(name);
        var address = WebSurfaces.Text(email, MacFace.Ui, 11, Web.InkMuted, 400, false, 0);
        // Built-in trimming would cut only at the end, so MiddleTruncation sets the shortened text
        // itself.
        address.TextTrimming = TextTrimming.None;
        AutomationProperties.SetAccessibilityView(address, AccessibilityView.Raw);
        MiddleTruncation.Follow(address, email);
        lines.Children.Add(address);
        Grid.SetColumn(lines, 1);

        var chevron = IconView.Create(TaltenorIcon.ChevronUpDown, 12, Web.InkMuted);
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chevron, 2);

        if (compact)
        {
            row.ColumnSpacing = 0;
        }
        else
        {
            row.Children.Add(lines);
            row.Children.Add(chevron);
        }
        pill.Children.Add(row);

        var button = new TaltenorMenuButton(pill, () => new TaltenorMenuItem[]
            {
                TaltenorMenuItem.Command(l["workspace.menu.settings"], TaltenorIcon.SettingsCog, true, onOpenSettings),
                new TaltenorMenuItem.Separator(),
                TaltenorMenuItem.Destructive(l["workspace.menu.signOut"], TaltenorIcon.SignOut,  onSignOut),
            }, TaltenorMenuEdge.Above, 16)
        {
            HorizontalAlignment = compact ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        // Reads the button's hover state each time it changes: a 6 % hairline wash on hover, none
        // otherwise. It is called once now for the starting state.
        Action repaint = () => ground.SetFillColor(Web.Hairline(button.IsHovered ? 0.06 : 0), 0);
        button.StateChanged += repaint;
        repaint();
        AutomationProperties.SetName(button, $"{displayName}, {email}");
        return button;
    }
}

/// Middle-truncation for a pill line: the text keeps its head and tail around a
/// single ellipsis. The longest candidate that fits is found by bisection, and the
/// fit runs again whenever the block's width changes.
internal static class MiddleTruncation
{
    public static void Follow(TextBlock block, string text)
    {
        block.Text = text;
        block.SizeChanged += (_, args) => Fit(block, text, args.NewSize.Width);
    }

    static void Fit(TextBlock block, string text, double width)
    {
        // Zero width comes before layout, and fitting then would leave only the ellipsis.
        if (width <= 0) return;
        // The 0.01 slack absorbs rounding between the measured width and the given one.
        if (Measure(block, text) <= width + 0.01) { if (block.Text != text) block.Text = text; return; }
        // The full text has already failed, so k, the count of kept characters, runs from 0 to one
        // less than the length. Bisection relies on a candidate's width shrinking as k shrinks.
        int lo = 0, hi = text.Length - 1;
        string best = "…";
        while (lo <= hi)
        {
            int k = (lo + hi) / 2;
            // The head keeps the odd character: for "abcdefghij" and k = 5 the candidate is
            // "abc…ij".
            var candidate = text[..((k + 1) / 2)] + "…" + text[(text.Length - k / 2)..];
            if (Measure(block, candidate) <= width + 0.01)
            {
                best = candidate;
                lo = k + 1;
            }
            else hi = k - 1;
        }
        if (block.Text != best) block.Text = best;
    }

    static double Measure(TextBlock template, string text)
    {
        // A separate probe with the block's font settings is measured, so the shown block is never
        // disturbed. Unbounded space makes DesiredSize the natural one-line width.
        var probe = new TextBlock
        {
            Text = text,
            FontFamily = template.FontFamily,
            FontSize = template.FontSize,
            FontWeight = template.FontWeight,
            CharacterSpacing = template.CharacterSpacing,
            TextWrapping = TextWrapping.NoWrap,
        };
        probe.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return probe.DesiredSize.Width;
    }
}
