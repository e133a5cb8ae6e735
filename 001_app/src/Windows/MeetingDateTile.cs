/*
 * Shows a meeting's month above its day number on a small rounded tile. The text comes from
 * MeetingTime.Tile for a fixed start time and the current formatting culture. Redraw refills it
 * whenever the localization environment changes. The tile and both labels are kept out of the
 * accessibility tree.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using System;

namespace Taltenor.App.Windows;

public sealed class MeetingDateTile : Grid
{
    private readonly TextBlock _month;
    private readonly TextBlock _day;
    /// <summary>
    /// Kept so Redraw can reformat the same instant after a culture change; the tile never switches
    /// to a different meeting.
    /// </summary>
    private readonly DateTimeOffset _startsAt;

    public MeetingDateTile(DateTimeOffset startsAt, Localization l, bool isLarge = false)
    {
        _startsAt = startsAt;
        // The large tile is 4 wider and 4 taller (40×44 against 36×40), and its day font grows
        // from 15 to 17 to match.
        Width = isLarge ? 40 : 36;
        Height = isLarge ? 44 : 40;

        Children.Add(new ContinuousRectangle
        {
            Radius = 11,
            Fill = WebPaint.Brush(Taltenor.Core.DesignSystem.Tokens.Colors.Hover),
        });
        Children.Add(DesignSystem.WebSurfaces.Hairline(0.06, 11));

        var stack = new StackPanel { Spacing = 1, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _month = DesignSystem.WebSurfaces.Text("", MacFace.Ui, 10,
            Web.Accent300.OnLight(Taltenor.Core.DesignSystem.Tokens.Light.Accent), 700, tracking: 0.6);
        _day = DesignSystem.WebSurfaces.Text("", MacFace.Ui, isLarge ? 17 : 15, Web.Ink, 600);
        _month.HorizontalAlignment = HorizontalAlignment.Center;
        _day.HorizontalAlignment = HorizontalAlignment.Center;
        _month.TextTrimming = TextTrimming.None;
        // Raw view keeps both labels out of the control and content views that narrators walk.
        AutomationProperties.SetAccessibilityView(_month, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_day, AccessibilityView.Raw);
        _day.TextTrimming = TextTrimming.None;
        stack.Children.Add(_month);
        stack.Children.Add(_day);
        Children.Add(stack);
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        // The first fill happens here, so the tile is never blank while it waits for a culture
        // change.
        Redraw(l);
        // Follow is given this tile and re-runs Redraw with the same Localization on each change.
        Preferences.LocalizationEnvironment.Follow(this, l, () => Redraw(l));
    }

    private void Redraw(Localization l)
    {
        // Tile returns both strings already formatted for the culture, so the tile only places
        // them.
        var (month, day) = MeetingTime.Tile(_startsAt, l.FormattingCulture);
        _month.Text = month;
        _day.Text = day;
    }

    // The neighbouring column names the meeting; reading this again would double every row in narrator.
    protected override AutomationPeer? OnCreateAutomationPeer() => null;
}
