using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.App.Windows;

/// <summary>
/// The workspace's bottom-right corner: the feedback button that opens the report, and above it the
/// rating card for a call that just ended, while the prompt holds one.
/// </summary>
internal sealed class FeedbackCorner : StackPanel
{
    private readonly CallRatingPrompt? _rating;
    private readonly WorkspacesAPI? _api;
    private readonly Localization _l;
    private readonly Action _openReport;
    private readonly ReportButton _button;
    private CallRatingCard? _card;
    private PendingCallRating? _shown;

    public FeedbackCorner(CallRatingPrompt? rating, WorkspacesAPI? api, Localization l, Action openReport)
    {
        _rating = rating;
        _api = api;
        _l = l;
        _openReport = openReport;
        Spacing = 12;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Bottom;
        _button = new ReportButton(l) { HorizontalAlignment = HorizontalAlignment.Right };
        _button.Click += (_, _) => _openReport();
        Children.Add(_button);
        // The prompt is subscribed on Loaded and unsubscribed on Unloaded, so while the corner is
        // off the tree the prompt's event holds no reference to it. The Redraw here picks up a
        // rating that arrived while it was unloaded.
        Loaded += (_, _) =>
        {
            if (_rating is not null) _rating.PropertyChanged += OnRatingChanged;
            Redraw();
        };
        Unloaded += (_, _) =>
        {
            if (_rating is not null) _rating.PropertyChanged -= OnRatingChanged;
        };
    }

    /// <summary>Whether the report modal is open: the button keeps its open colour meanwhile.</summary>
    public bool IsReportOpen
    {
        get => _button.IsExpanded;
        set => _button.IsExpanded = value;
    }

    /// <summary>The report closed: focus goes back to the button that opened it.</summary>
    public void ReportClosed() => _button.Focus(FocusState.Programmatic);

    /// <summary>The workspace's reading order with the rating card, when shown, read before the rooms.</summary>
    public static IList<AutomationPeer> ReadCardBeforeGrid(IList<AutomationPeer> children, FeedbackCorner corner, UIElement grid)
    {
        // With no card shown, the reading order is returned unchanged.
        if (corner._card is null) return children;
        var cornerPeer = FrameworkElementAutomationPeer.FromElement(corner);
        var gridPeer = FrameworkElementAutomationPeer.FromElement(grid);
        return AccessibilityOrder.MoveBefore(children.ToList(), peer => Equals(peer, cornerPeer), peer => Equals(peer, gridPeer)).ToList();
    }

    private void OnRatingChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A null property name means every property changed, so it redraws as well.
        if (args.PropertyName is nameof(CallRatingPrompt.Pending) or null) Redraw();
    }

    private void Redraw()
    {
        var pending = _rating?.Pending;
        // The same pending instance as the one already shown is a no-op. Repeated notices don't
        // rebuild the card or lose its focus.
        if (ReferenceEquals(pending, _shown)) return;
        // _shown is recorded before the API check, so with no API the same pending rating isn't
        // retried on each notice.
        _shown = pending;
        if (_card is not null)
        {
            Children.Remove(_card);
            _card = null;
        }
        if (pending is null || _api is null) return;
        _card = new CallRatingCard(pending, _api, _l,
            onClose: holdsFocus =>
            {
                _rating?.Dismiss();
                if (holdsFocus) _button.Focus(FocusState.Programmatic);
            },
            onWhatWasWrong: () =>
            {
                _rating?.Dismiss();
                _openReport();
            });
        // Index 0 puts the card above the button in the bottom-aligned stack.
        Children.Insert(0, _card);
    }
}
