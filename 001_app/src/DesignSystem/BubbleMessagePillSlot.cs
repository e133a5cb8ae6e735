using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// The zero-sized slot that places a bubble's latest message pill <em>above</em> the bubble,
/// centred on it, and swaps the pill with a fade whenever the latest message changes.
/// </summary>
public sealed class BubbleMessagePillSlot : Canvas
{
    private readonly BubbleMessageStore _store;
    private readonly string _identity;
    private readonly double _bubble;
    private readonly string _authorName;
    private readonly Action _onOpenChat;
    private readonly Localization _l;
    private readonly double? _maximumWidth;
    private string? _shownId;

    private readonly bool _keepsDark;

    public bool KeepsDark
    {
        get => _keepsDark;
        init
        {
            _keepsDark = value;
            // The constructor has already built a pill with the default darkness. Clearing the
            // shown id forces a rebuild even though the message is unchanged.
            _shownId = null;
            Update(animate: false);
        }
    }

    public BubbleMessagePillSlot(
        BubbleMessageStore store, string identity, double bubble, string authorName,
        Action onOpenChat, Localization l, double? maximumWidth = null)
    {
        _maximumWidth = maximumWidth;
        _store = store;
        _identity = identity;
        _bubble = bubble;
        _authorName = authorName;
        _onOpenChat = onOpenChat;
        _l = l;

        // At zero size it takes no layout space; the pill is positioned in canvas coordinates
        // outside it.
        Width = 0;
        Height = 0;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        // Unloaded removes the handler and a bubble that comes back attaches it again - Loaded
        // can fire again and a += there would then run twice.
        Loaded += (_, _) =>
        {
            _store.PropertyChanged -= OnStoreChanged;
            _store.PropertyChanged += OnStoreChanged;
            // While unloaded no handler ran, so the pill is brought up to date on every load.
            Update(animate: false);
        };
        Unloaded += (_, _) => _store.PropertyChanged -= OnStoreChanged;

        Update(animate: false);
    }

    /// <summary>
    /// Any store property change lands here; the id check in Update drops those that leave this
    /// bubble's message alone.
    /// </summary>
    private void OnStoreChanged(object? sender, PropertyChangedEventArgs args) => Update(animate: true);

    private void Update(bool animate)
    {
        // The phone bubble is too small for a pill.
        BubbleMessage? message = _bubble >= 88 ? _store.Message(_identity) : null;
        // An unchanged id, including no message before and after, leaves the current pill alone.
        if (message?.Id == _shownId) return;
        _shownId = message?.Id;

        // The list is copied because removing while enumerating Children would fail.
        foreach (UIElement old in Children.ToList())
        {
            // A pill fading out stays a child until its fade ends, so it overlaps the new pill
            // fading in.
            if (animate) WebPaint.AnimateOpacity((FrameworkElement)old, 0, 0.2, () => Children.Remove(old));
            else Children.Remove(old);
        }

        if (message is null) return;

        BubbleMessagePill pill = new(
            _bubble, message.PillText(_l), _authorName, _onOpenChat, _l, _maximumWidth, message.Figma,
            keepsDark: KeepsDark)
        {
            Opacity = animate ? 0 : 1,
        };

        // The pill is centred over the bubble: a 120 bubble with a 200 pill gives a left of −40.
        Canvas.SetLeft(pill, (_bubble - pill.Width) / 2.0);
        // A negative top lifts the pill above the slot by its footprint height.
        Canvas.SetTop(pill, -BubbleMessagePillLayout.FootprintHeight(_bubble));
        Children.Add(pill);
        if (animate) WebPaint.AnimateOpacity(pill, 1, 0.2);
    }
}
