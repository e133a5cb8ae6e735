/*
 * Builds a top-centered vertical panel for a floating dock context, holding an island view, a
 * recording-prompt bar and a compact knock card, and keeps one panel per context so repeated calls
 * to For reuse and resize the same instance. Session, knock and band property changes redraw the
 * bar and request vertical space (a band) for the island and knock areas. The panel's measured
 * height feeds those requests through TopStackHeight. Subscriptions are made on Loaded and removed
 * on Unloaded, and a panel left without a parent releases both bands.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Windows;
using Taltenor.Core.Windows.Island;
using Windows.Foundation;

namespace Taltenor.App.Windows;

sealed class FloatingTopStack : StackPanel
{
    /// <summary>
    /// Weak keys let a panel be collected along with its context, and GetValue creates one lazily
    /// the first time a context is seen.
    /// </summary>
    static readonly ConditionalWeakTable<FloatingDockContext, FloatingTopStack> Stacks = new();
    readonly FloatingDockContext _context;
    readonly Grid _bar = new();
    KnockCard? _knock;
    IslandView? _island;
    /// <summary>
    /// Null until the first Update, so that call always builds the island.
    /// </summary>
    double? _fitWidth;
    /// <summary>
    /// Starts from the current fold request, so a request already present when the panel is created
    /// is not acted on later.
    /// </summary>
    int? _foldRequest;
    RecordingPrompt? _barPrompt;
    double _layoutHeight;

    public static FloatingTopStack For(FloatingDockContext context, double layoutHeight, double width)
    {
        var stack = Stacks.GetValue(context, key => new FloatingTopStack(key));
        stack.Update(layoutHeight, width);
        return stack;
    }

    FloatingTopStack(FloatingDockContext context)
    {
        _context = context;
        Spacing = 8;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;
        _foldRequest = context.Bands?.FoldRequest;
        SizeChanged += (_, args) =>
        {
            // The height is stored before the knock band is requested because that request reads
            // TopStackHeight.
            context.TopStackHeight = args.NewSize.Height;
            RequestKnockBand();
        };
        Loaded += (_, _) =>
        {
            context.Session.PropertyChanged += OnSession;
            context.Session.Knocks.PropertyChanged += OnKnocks;
            if (context.Bands is { } state)
            {
                state.PropertyChanged += OnBands;
            }
            RedrawBar();
            RequestKnockBand();
        };
        Unloaded += (_, _) =>
        {
            context.Session.PropertyChanged -= OnSession;
            context.Session.Knocks.PropertyChanged -= OnKnocks;
            if (context.Bands is { } state)
            {
                state.PropertyChanged -= OnBands;
            }
            // Deferred to the dispatcher so that a panel moved to another parent still has a
            // Parent by then and keeps its bands, while a detached panel resets both to 0.
            DispatcherQueue?.TryEnqueue(() =>
            {
                if (AppDelegate.IsQuitting)
                {
                    return;
                }
                if (Parent == null)
                {
                    context.Bands?.Request(FloatingBands.Name.Island, 0);
                    context.Bands?.Request(FloatingBands.Name.Knock, 0);
                }
            });
        };
    }

    void Update(double layoutHeight, double width)
    {
        // Only rebuild the island when the fit width has changed since the last pass.
        _layoutHeight = layoutHeight;
        // Leaves a 28 margin, clamped at zero: width 300 gives 272, and width 20 gives 0.
        var fit = Math.Max(0, width - 28);
        if (_island == null || _fitWidth != fit)
        {
            _fitWidth = fit;
            if (_island != null)
            {
                Children.Remove(_island);
            }
            _island = new IslandView(
                _context.Island, _context.Session, _context.Localization,
                fitWidth: fit,
                onWillOpen: opening =>
                {
                    var band = IslandBand.Band(_layoutHeight, _context.TopStackHeight, opening);
                    // Only positive bands are requested on opening; the band drops back to 0
                    // through the Folded handler.
                    if (band > 0)
                    {
                        _context.Bands?.Request(FloatingBands.Name.Island, band);
                    }
                },
                pollChoice: _context.PollChoice);
            _island.Folded += () => _context.Bands?.Request(FloatingBands.Name.Island, 0);
            // Index 0 keeps a rebuilt island above the bar and the knock card.
            Children.Insert(0, _island);
        }
        if (!Children.Contains(_bar))
        {
            Children.Add(_bar);
        }
        _knock ??= new KnockCard(_context.Session, _context.Localization, isCompact: true);
        if (!Children.Contains(_knock))
        {
            Children.Add(_knock);
        }
        // Uses the same 28 margin but caps the width at 448: width 600 gives 448, and width 300
        // gives 272.
        _knock.Width = Math.Max(0, Math.Min(448, width - 28));
        RedrawBar();
    }

    void OnKnocks(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => RequestKnockBand();

    void RequestKnockBand()
    {
        // With no visible knocks the band is released with 0; otherwise it is computed with an
        // opening value of 0.
        var band = _context.Session.VisibleKnocks.Count == 0 ? 0 : IslandBand.Band(_layoutHeight, _context.TopStackHeight, 0);
        _context.Bands?.Request(FloatingBands.Name.Knock, band);
    }

    void OnSession(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // A null property name means all properties changed, so both checks accept it.
        if (args.PropertyName is nameof(CallSession.CurrentRecordingPrompt) or nameof(CallSession.CurrentState) or null)
        {
            RedrawBar();
        }
        if (args.PropertyName is nameof(CallSession.CurrentState) or nameof(CallSession.Grant) or null)
        {
            RequestKnockBand();
        }
    }

    void OnBands(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(FloatingBandsState.FoldRequest) || _context.Bands is not { } state)
        {
            return;
        }
        // Skips notifications that match the last handled value, so each new fold request folds
        // the island and closes the events tray once.
        if (_foldRequest == state.FoldRequest)
        {
            return;
        }
        _foldRequest = state.FoldRequest;
        _context.Island.Fold();
        _context.EventsTray.Close(refocus: false);
    }

    void RedrawBar()
    {
        var session = _context.Session;
        // The bar is emptied while reconnecting or when there is no prompt.
        if (session.CurrentState is CallSession.State.Reconnecting
            || session.CurrentRecordingPrompt is not { } prompt)
        {
            _bar.Children.Clear();
            _barPrompt = null;
            return;
        }
        // Avoids rebuilding when the same prompt is already shown.
        if (_barPrompt == prompt && _bar.Children.Count == 1)
        {
            return;
        }
        _bar.Children.Clear();
        _barPrompt = null;
        // _barPrompt is set only when the hook returns a view, so a null result leaves the bar
        // empty and the next redraw tries again.
        if (CallViewHooks.RecordingPromptBar(session, _context.Localization, prompt, true,
            "floating",
            () => _context.OnSwitchToFullSize?.Invoke()) is { } bar)
        {
            _bar.Children.Add(bar);
            _barPrompt = prompt;
        }
    }
}
