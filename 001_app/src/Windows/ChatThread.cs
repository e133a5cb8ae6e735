using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Windows.Foundation;
using Taltenor.Media.Rendering.Effects;
using Windows.Graphics.Effects;

namespace Taltenor.App.Windows;

/// <summary>The chat thread of a call session.</summary>
public sealed class ChatThread : Grid
{
    /// <summary>How close to the end still counts as following the conversation.</summary>
    const double AtEndSlack = 48;

    readonly ScrollViewer _scroller = new()
    {
        HorizontalScrollMode = ScrollMode.Disabled,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };
    readonly ThreadRows _rows = new();
    readonly CallSession _session;
    readonly Localization _l;
    readonly ChatArrivals _arrivals = new();
    /// <summary>
    /// Maps a message id to the look last shown and its view. A row is reused while its look
    /// compares equal.
    /// </summary>
    readonly Dictionary<string, (ChatThreadLook Shown, FrameworkElement View)> _built =
        new(StringComparer.Ordinal);
    readonly bool _isBehind;
    readonly TextBlock _empty;
    /// <summary>The panel that carries the rows, so the glide can move them as one.</summary>
    readonly StackPanel _content = new();
    ChatReveal _reveal;
    bool _scrolled;
    /// <summary>The glide in progress: the shift it started from, the clock that started it
    /// and the animation that runs it.</summary>
    (double Shift, Stopwatch Clock, CompositionAnimation Animation)? _glide;
    /// <summary>A glide waiting for the scroller to reach the new end; it starts from this
    /// offset on the next view change.</summary>
    double? _glideFrom;

    public ChatThread(CallSession session, Localization l, bool isBehind = false,
        ChatReveal reveal = ChatReveal.Add)
    {
        _session = session;
        _l = l;
        _isBehind = isBehind;
        _reveal = reveal;
        _scroller.VerticalScrollBarVisibility = isBehind
            ? ScrollBarVisibility.Hidden
            : ScrollBarVisibility.Auto;
        // The thread behind a sheet is watched rather than worked in.
        _scroller.VerticalScrollMode = isBehind ? ScrollMode.Disabled : ScrollMode.Enabled;
        _content.Children.Add(_rows);
        _content.Children.Add(new Border { Height = 8 });
        _scroller.Content = _content;
        Children.Add(_scroller);

        _empty = WebSurfaces.Text(l["chat.empty"], MacFace.Ui, 14, Web.InkMuted);
        _empty.TextAlignment = TextAlignment.Center;
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.Margin = new Thickness(24, 0, 24, 0);
        Children.Add(_empty);

        _scroller.ViewChanged += (_, _) =>
        {
            // A glide that waited for the scroller to reach the new end starts now.
            if (_glideFrom is { } seen)
            {
                StartGlide(seen);
            }
            // The reader is within 48 pixels of the end. With 1000 scrollable, an offset of 960
            // still counts as at the end.
            _isAtEnd = _scroller.VerticalOffset >= _scroller.ScrollableHeight - AtEndSlack;
            // The half-pixel threshold ignores rounding at the top.
            bool scrolled = _scroller.VerticalOffset > 0.5;
            if (scrolled == _scrolled)
            {
                return;
            }
            _scrolled = scrolled;
            ScrolledChanged?.Invoke(scrolled);
        };

        Loaded += (_, _) =>
        {
            // Remounting a page must not subscribe twice.
            _session.Chat.PropertyChanged -= OnChanged;
            _session.Uploads.PropertyChanged -= OnChanged;
            _session.Chat.PropertyChanged += OnChanged;
            _session.Uploads.PropertyChanged += OnChanged;
            // What is already there passes as seen and only the next message animates in.
            Build([]);
            // The result is dropped. This call only records the current rows so they never count
            // as arrivals later.
            _arrivals.Next(ChatThreadRow.Rows(_session), DateTimeOffset.Now);
            // Low priority lets the rows just built be laid out before the scroll reads
            // ScrollableHeight.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, ScrollToEnd);
        };

        // Wheeling or dragging is the reader taking over, so the glide gives way.
        _scroller.AddHandler(UIElement.PointerWheelChangedEvent,
            new PointerEventHandler((_, _) => StopGlide()), true);
        _scroller.DirectManipulationStarted += (_, _) => StopGlide();
        Unloaded += (_, _) =>
        {
            // Stopping here leaves no animation holding the content translated while unloaded.
            StopGlide();
            _session.Chat.PropertyChanged -= OnChanged;
            _session.Uploads.PropertyChanged -= OnChanged;
        };
    }

    /// <summary>True once the thread is scrolled away from its top.</summary>
    public event Action<bool>? ScrolledChanged;

    public ChatReveal Reveal
    {
        get => _reveal;
        set
        {
            if (_reveal == value) return;
            _reveal = value;
            var rows = _rows.Children.OfType<FrameworkElement>().ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                // The delay index counts from the newest row, so the newest row appears first.
                RevealEffect.Apply(rows[i], value, rows.Count - 1 - i);
            }
            // The empty label belongs to this pane, not to a row, so it is faded too.
            WebPaint.AnimateOpacity(_empty, value == ChatReveal.Add ? 1 : 0, 0, null);
        }
    }

    public void SnapToEnd() => ScrollToEnd();

    void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A null name means all properties changed, so it rebuilds too.
        if (args.PropertyName != null && args.PropertyName != "Messages"
            && args.PropertyName != "Uploads")
        {
            return;
        }
        var rows = ChatThreadRow.Rows(_session);
        var arrived = _arrivals.Next(rows, DateTimeOffset.Now);
        // The newest row counts as the reader's own only when its author matches the grant's
        // identity.
        bool own = rows.Count > 0 && rows[^1].Message.AuthorIdentity == _session.Grant?.Identity;
        // The thread follows the end when it is behind a sheet, when the reader is at the
        // end, while it is still gliding, or when the reader's own message arrived.
        bool follow = _isBehind || _isAtEnd || IsGliding || own && arrived.Count > 0;
        // The thread behind a sheet never glides. It always snaps to the end.
        bool grew = !_isBehind && arrived.Count > 0;
        // A newcomer landing while the reader has scrolled back is not staged.
        IReadOnlyList<string> staging = follow ? arrived : [];
        Build(staging);
        if (follow)
        {
            // Only a thread that grew slides into its new place.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => ScrollToEnd(grew));
        }
    }

    void ScrollToEnd() => ScrollToEnd(animated: false);

    void ScrollToEnd(bool animated)
    {
        // Where the thread is showing now, less what an unfinished glide still owes.
        double from = _scroller.VerticalOffset - GlideShift();
        EndGlide();
        // Layout runs first so ScrollableHeight includes the rows just built.
        _scroller.UpdateLayout();
        _scroller.ChangeView(null, _scroller.ScrollableHeight, null, disableAnimation: true);
        if (!animated)
        {
            return;
        }
        // A second layout pass shows whether the offset has actually reached the end.
        _scroller.UpdateLayout();
        if (Math.Abs(_scroller.VerticalOffset - _scroller.ScrollableHeight) > 0.5)
        {
            // The end is not reached yet: hold the rows where they were and start the glide
            // on the next view change.
            _glideFrom = from;
            // The translation holds the rows where they showed. At offset 620 from 470, it holds
            // them down by 150.
            DrawGlide(_scroller.VerticalOffset - from);
        }
        else
        {
            StartGlide(from);
        }
    }

    /// <summary>Slides the rows from where they were showing down to the new end.</summary>
    void StartGlide(double seen)
    {
        _glideFrom = null;
        double shift = _scroller.VerticalOffset - seen;
        // Under half a pixel there is nothing to slide, so no animation is created.
        if (shift < 0.5)
        {
            DrawGlide(0);
            return;
        }
        var compositor = CompositionTarget.GetCompositorForCurrentThread();
        var slide = compositor.CreateVector3KeyFrameAnimation();
        slide.InsertKeyFrame(0, new Vector3(0, (float)shift, 0));
        slide.InsertKeyFrame(1, Vector3.Zero, ChatMotion.Easing(compositor, ChatScrollGlide.Curve));
        slide.Duration = TimeSpan.FromSeconds(0.24);
        slide.Target = "Translation";
        // The shift is set directly as well, so no frame shows the rows unshifted before the
        // animation takes over.
        DrawGlide(shift);
        _content.StartAnimation(slide);
        // The clock lets GlideShift work out what is still owed without reading back from
        // composition.
        _glide = (shift, Stopwatch.StartNew(), slide);
    }

    /// <summary>Moves the rows down by the given shift.</summary>
    void DrawGlide(double shift) =>
        _content.Translation = new Vector3(0, (float)Math.Max(0, shift), 0);

    /// <summary>True while a glide is waiting to start or still running.</summary>
    bool IsGliding => _glideFrom != null
        || _glide is { } glide && !ChatScrollGlide.IsDone(glide.Clock.Elapsed.TotalSeconds);

    /// <summary>What the rows' position still owes the glide, given the time now.</summary>
    double GlideShift()
    {
        if (_glide is not { } glide)
        {
            return 0;
        }
        double t = glide.Clock.Elapsed.TotalSeconds;
        // If the glide has covered 200 of a 300 shift, 100 is still owed.
        return ChatScrollGlide.IsDone(t) ? 0 : glide.Shift - ChatScrollGlide.Offset(0, glide.Shift, t);
    }

    /// <summary>Puts the rows back to their real position and gives the animation up.</summary>
    void EndGlide()
    {
        _glideFrom = null;
        if (_glide is { } glide)
        {
            // The animation is stopped before DrawGlide writes the property, so the written 0 is
            // what stays.
            _content.StopAnimation(glide.Animation);
        }
        _glide = null;
        DrawGlide(0);
    }

    /// <summary>A wheel tick or a drag must not fight the glide for the same thread.</summary>
    /// <remarks>
    /// The shift still standing is folded back into the scroller, so the view stays where
    /// the reader saw it.
    /// </remarks>
    void StopGlide()
    {
        if (_glide == null && _glideFrom == null)
        {
            return;
        }
        // This is read before EndGlide, which clears the glide it depends on.
        double displaced = GlideShift();
        EndGlide();
        if (displaced > 0.5)
        {
            // The offset is clamped at 0. At 800 with 120 owed, the view moves to 680.
            _scroller.ChangeView(null, Math.Max(0, _scroller.VerticalOffset - displaced), null, disableAnimation: true);
        }
    }

    /// <summary>True when the end of the conversation is in view.</summary>
    bool _isAtEnd = true;

    void Build(IReadOnlyList<string> arrived)
    {
        var rows = ChatThreadRow.Rows(_session);
        _empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _scroller.Visibility = rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        string someone = _l["common.someone"];
        string Author(ChatMessage message) => _session.AuthorName(message, someone);
        // Read per message, so a reveal swaps only that message's look.
        bool Revealed(string id) => _session.ChatImages.State(id) == ChatImageStore.ImageState.Loaded;
        // Looks are recomputed against the current time on every build.
        var looks = ChatThreadLook.Of(rows, Author, Revealed, _l, DateTimeOffset.Now);
        var wanted = new List<UIElement>(looks.Count);
        var kept = new HashSet<string>(StringComparer.Ordinal);
        // A row is rebuilt only when its look changed.
        for (int i = 0; i < looks.Count; i++)
        {
            var look = looks[i];
            kept.Add(look.Id);
            if (_built.TryGetValue(look.Id, out var held) && held.Shown == look)
            {
                wanted.Add(held.View);
                continue;
            }
            // The newest row has fromEnd 0.
            var view = Line(look, arrived, looks.Count - 1 - i);
            _built[look.Id] = (look, view);
            wanted.Add(view);
        }
        // The keys are copied because removing while enumerating the dictionary would throw.
        foreach (var id in _built.Keys.Where(id => !kept.Contains(id)).ToList())
        {
            _built.Remove(id);
        }
        Arrange(wanted);
    }

    /// <summary>The message plus its day header, when it opens a new day.</summary>
    FrameworkElement Line(ChatThreadLook look, IReadOnlyList<string> arrived, int fromEnd)
    {
        var line = new StackPanel();
        if (look.DayHeading is { } day)
        {
            line.Children.Add(DayDivider(day));
        }
        line.Children.Add(new ChatThreadLine(look.Row, look.IsGrouped, _session, _l));
        // The position among the arrivals orders their stagger.
        int placed = arrived.ToList().IndexOf(look.Id);
        FrameworkElement view = line;
        if (placed >= 0)
        {
            // An arriving line is redirected so its blur is drawn with its text.
            var redirect = new SurfaceRedirect(line);
            ArrivalEffect.Play(redirect, placed);
            view = redirect;
        }
        // No animation, so a rebuilt row takes the pane's current reveal state at once.
        RevealEffect.Apply(view, _reveal, fromEnd, animate: false);
        return view;
    }

    /// <summary>Lays the rows out without disturbing children that have not changed.</summary>
    void Arrange(List<UIElement> wanted)
    {
        // Unwanted children are removed first, then each wanted row is moved or inserted. With
        // children A C B and wanted A B C, only B moves.
        var children = _rows.Children;
        var keep = new HashSet<UIElement>(wanted, ReferenceEqualityComparer.Instance);
        for (int i = children.Count - 1; i >= 0; i--)
        {
            if (!keep.Contains(children[i]))
            {
                children.RemoveAt(i);
            }
        }
        for (int i = 0; i < wanted.Count; i++)
        {
            if (i < children.Count && ReferenceEquals(children[i], wanted[i]))
            {
                continue;
            }
            int at = -1;
            for (int j = i + 1; j < children.Count; j++)
            {
                if (ReferenceEquals(children[j], wanted[i]))
                {
                    at = j;
                    break;
                }
            }
            if (at >= 0)
            {
                // An element may sit in the collection only once, so it is removed before being
                // inserted at its new place.
                children.RemoveAt(at);
            }
            children.Insert(i, wanted[i]);
        }
    }

    /// <summary>The day header: the day between two hairlines.</summary>
    static FrameworkElement DayDivider(string day)
    {
        var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 8, 16, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.Children.Add(new Rectangle
        {
            Height = 1,
            Fill = WebPaint.Brush(Web.Hairline(0.05)),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var visible = WebSurfaces.Text(
            day.ToUpperInvariant(), MacFace.Ui, 12, Web.InkMuted, 400, false, 0.6);
        Grid.SetColumn(visible, 1);
        grid.Children.Add(visible);
        var right = new Rectangle
        {
            Height = 1,
            Fill = WebPaint.Brush(Web.Hairline(0.05)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        // The shown label is hidden from accessibility; an invisible copy across the whole
        // row carries the day instead.
        AutomationProperties.SetAccessibilityView(visible, AccessibilityView.Raw);
        var spoken = WebSurfaces.Text(day.ToUpperInvariant(), MacFace.Ui, 12, Web.InkMuted, 400, false, 0.6);
        spoken.HorizontalAlignment = HorizontalAlignment.Stretch;
        spoken.TextAlignment = TextAlignment.Center;
        // Opacity 0, unlike Collapsed, keeps the copy in the accessibility tree.
        spoken.Opacity = 0;
        Grid.SetColumn(spoken, 0);
        Grid.SetColumnSpan(spoken, 3);
        grid.Children.Add(spoken);
        return grid;
    }

    /// <summary>What a pane does with a row when it is shown or hidden.</summary>
    static class RevealEffect
    {
        public static void Apply(FrameworkElement row, ChatReveal reveal, int fromEnd, bool animate = true)
        {
            switch (reveal)
            {
                case ChatReveal.Remove:
                    ChatMotion.Set(row, "Opacity", 0);
                    ChatMotion.Set(row, "X", 16);
                    break;
                case ChatReveal.Add:
                    if (animate)
                    {
                        // The cascade is counted in rows from the newest.
                        double delay = 0.14 + 0.028 * Math.Min(fromEnd, 12);
                        ChatMotion.Run(row, "Opacity", 1, 0.26, delay, ChatMotion.EaseOut);
                        ChatMotion.Run(row, "X", 0, 0.26, delay, ChatMotion.EaseOut);
                    }
                    else
                    {
                        ChatMotion.Set(row, "Opacity", 1);
                        ChatMotion.Set(row, "X", 0);
                    }
                    break;
                case ChatReveal.RemoveImmediately:
                    ChatMotion.Run(row, "Opacity", 0, 0.06, 0, ChatMotion.EaseIn);
                    break;
            }
        }
    }

    /// <summary>How an arriving message comes in: it fades and slides in while its blur
    /// settles.</summary>
    static class ArrivalEffect
    {
        public static void Play(SurfaceRedirect row, int order)
        {
            double delay = ChatArrivalMotion.Delay(order);

            ChatMotion.Set(row, "Opacity", 0);
            ChatMotion.Set(row, "X", 40);

            ChatMotion.Run(row, "Opacity", 1, 0.28, delay, ChatMotion.EaseOut);
            ChatMotion.Run(row, "X", 0, 0.38, delay, ChatMotion.EaseOut);

            // Sharpening needs a real size, so it waits for the first non-empty size and then
            // unhooks itself.
            row.SizeChanged += First;
            void First(object _, SizeChangedEventArgs args)
            {
                if (args.NewSize.Width <= 0 || args.NewSize.Height <= 0)
                {
                    return;
                }
                row.SizeChanged -= First;
                Sharpen(row, delay);
            }
        }

        static void Sharpen(SurfaceRedirect row, double delay)
        {
            double scale = row.XamlRoot?.RasterizationScale ?? 0;
            // Without a XamlRoot the scale is 0, and the line arrives with no blur.
            if (scale <= 0 || row.ActualWidth <= 0 || row.ActualHeight <= 0)
            {
                return;
            }

            var compositor = row.Compositor;

            // The blur needs room around the line to spread into.
            float reach = (float)ChatArrivalMotion.BlurReach;
            var size = new Vector2((float)row.ActualWidth, (float)row.ActualHeight);
            var layer = row.Redirect(size);
            // The line moves in by reach while the source moves out by reach, so the line stays
            // put. With a reach of 20, a 300×40 line gets a 340×80 source.
            layer.Offset = new Vector3(reach, reach, 0);

            var source = compositor.CreateLayerVisual();
            source.Offset = new Vector3(-reach, -reach, 0);
            source.Size = size + new Vector2(reach * 2);
            source.Children.InsertAtTop(layer);

            // The deviation scales with the rasterization scale.
            float deviation = (float)(ChatArrivalMotion.BlurSigma * scale * 1.0060362173038229);

            // One factory per deviation.
            var brush = EffectFactoryCache.Get(compositor, $"arrival blur {deviation:R}", () =>
            {
                var effect = compositor.CreateEffectFactory(new GaussianBlurEffect
                {
                    Name = "Blur",
                    StandardDeviation = deviation,
                    // Quality optimization, soft border.
                    Optimization = 2u,
                    BorderMode = 0u,
                    Source = new CompositionEffectSourceParameter("Layer"),
                }, ["Blur.BlurAmount"]);
                return effect;
            }).CreateBrush();
            source.Effect = brush;
            row.ShowOverlay(source);

            var curve = MotionCurves.EaseOut;
            var settle = compositor.CreateScalarKeyFrameAnimation();
            settle.InsertKeyFrame(0, (float)deviation);
            settle.InsertKeyFrame(1, 0, compositor.CreateCubicBezierEasingFunction(
                new Vector2((float)curve.X1, (float)curve.Y1),
                new Vector2((float)curve.X2, (float)curve.Y2)));
            settle.Duration = TimeSpan.FromSeconds(0.28);
            settle.DelayTime = TimeSpan.FromSeconds(delay);
            // The line stays fully blurred through the delay instead of showing sharp first.
            settle.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
            // The batch covers only this animation, so Completed fires once the blur has settled.
            var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
            brush.StartAnimation("Blur.BlurAmount", settle);
            batch.End();

            // Once the blur has settled the line is drawn directly again.
            batch.Completed += (_, _) => row.EndRedirect();
        }
    }
}
