/*
 * Builds the blocked-recording popover as a Grid around a 320-wide glass popover holding one
 * vertical stack. The stack holds the title row with its plan badge, the reason line, and a
 * full-width button. Pressing the button opens the pricing page under the web base URL and then
 * calls onClose. Every text starts empty or raw and is written by Refresh. Refresh runs at
 * construction, whenever the button loads, and through LocalizationEnvironment.Follow on this
 * control.
 */
using System;
using System.Runtime.InteropServices;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using TextElement = Taltenor.App.DesignSystem.TextElement;

namespace Taltenor.App.Windows;

// The popover shown in place of the recording action when the plan doesn't include it:
// the title with the required plan's badge, the reason, and a button to the pricing page.
internal sealed class RecordingBlockedPopover : Grid
{
    /// <summary>
    /// requiredPlan is a plan key: it picks the badge colours and goes through
    /// RecordingBlock.PlanName for the displayed name. onClose is invoked after the pricing page is
    /// launched.
    /// </summary>
    public RecordingBlockedPopover(string requiredPlan, Localization l, Action onClose)
    {
        var glass = new GlassPopover(320);
        Children.Add(glass);
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        var planName = RecordingBlock.PlanName(requiredPlan);
        var panel = new StackPanel();

        // Two columns: the star column gives the title all the width left over, and the auto
        // column keeps the badge at its natural width on the right.
        var titleRow = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 12 };
        titleRow.ColumnDefinitions.Add(
            new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(
            new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
        var title = WebSurfaces.Text("", MacFace.Display, 14, Web.InkOnCard, 600, true, 0);
        titleRow.Children.Add(title);
        // The plan badge: a rounded tile carrying the plan's name, Wine for Ultra,
        // Deep Indigo otherwise, always the same height whatever the plan.
        const double TileHeight = 18;
        // Exact string match; any other key gets the Deep Indigo tile with white text.
        bool isUltra = requiredPlan == "ultra";
        var tile = new Microsoft.UI.Xaml.Controls.Grid
        {
            Height = TileHeight,
            VerticalAlignment = VerticalAlignment.Top
        };
        tile.Children.Add(new ContinuousRectangle
        {
            Radius = 6,
            Fill = WebPaint.Brush(isUltra
                ? Tokens.Colors.Wine.Base
                : Tokens.Colors.DeepIndigo.Base)
        });
        var badge = WebSurfaces.Text(
            planName, MacFace.Display, 11, isUltra ? Tokens.Colors.Ivory : Tokens.Colors.White,
            600, false, 0.22);
        badge.Margin = new Thickness(7, 0, 7, 0);
        badge.VerticalAlignment = VerticalAlignment.Center;
        // The badge's own text is kept out of the accessibility content view; chip.Text, set in
        // Refresh, holds the formatted badge string.
        AutomationProperties.SetAccessibilityView(badge, AccessibilityView.Raw);
        tile.Children.Add(badge);
        var chip = new TextElement { Source = badge };
        chip.Children.Add(tile);
        chip.VerticalAlignment = VerticalAlignment.Top;
        // Lifts whichever of the two sits higher so the title's baseline and the
        // badge's baseline inside its centred tile coincide.
        var (_, fourteenBaseline) = TaltenorFont.MacLine(MacFace.Display, 14);
        var (elevenHeight, elevenBaseline) = TaltenorFont.MacLine(MacFace.Display, 11);
        // Compares the title's baseline with the badge baseline once that text is centred in the
        // 18-high tile. Say the 14 baseline is 13, and the 11 line is 14 high with baseline 10.5:
        // (18 − 14) / 2 + 10.5 = 12.5, so lift = 0.5. The chip then gets a top margin of 0.5.
        var lift = fourteenBaseline - ((TileHeight - elevenHeight) / 2 + elevenBaseline);
        // A zero or negative lift takes the else branch, so the title is pushed down by −lift
        // instead; zero yields a zero margin.
        if (lift > 0) chip.Margin = new Thickness(0, lift, 0, 0);
        else title.Margin = new Thickness(0, -lift, 0, 0);
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(chip, 1);
        titleRow.Children.Add(chip);
        panel.Children.Add(titleRow);

        var reason = WebSurfaces.Text("", MacFace.Ui, 13, Web.InkSubtle, 400, true, 0);
        reason.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(reason);

        var seePlans = new WebButton
        {
            FillsWidth = true,
            Margin = new Thickness(0, 14, 0, 0)
        };
        // The launch task is discarded, so onClose runs at once without waiting for the browser.
        // Uri resolution of "pricing" against the base appends it when the base ends in a slash
        // and replaces the last segment otherwise.
        seePlans.Pressed += () =>
        {
            _ = Launcher.LaunchUriAsync(
                new Uri(Taltenor.Core.APIClient.AppEnvironment.WebBaseUrl, "pricing"));
            onClose();
        };
        panel.Children.Add(seePlans);
        ((Panel)glass.Body).Children.Add(panel);

        void Refresh()
        {
            title.Text = l["room.recording.blocked.title"];
            // Both the badge text and the reason use the display name from PlanName, never the raw
            // key.
            chip.Text = l.Format("workspace.sidebar.planBadge", planName);
            reason.Text = l.Format("room.recording.blocked.notOnPlan", planName);
            seePlans.Title = l["room.recording.blocked.seePlans"];
            // The button leaves the call for a browser tab, so its name says so.
            AutomationProperties.SetName(
                seePlans, l["room.recording.blocked.seePlans"] + " " + l["common.opensInNewTab"]);
        }

        Refresh();
        // Texts and the accessible name are written again each time the button enters the tree.
        seePlans.Loaded += (_, _) => Refresh();
        LocalizationEnvironment.Follow(this, l, Refresh);
    }
}
