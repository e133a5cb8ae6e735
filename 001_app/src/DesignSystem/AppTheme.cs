using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Settings;
using Windows.UI.ViewManagement;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// App-wide light/dark state, driven by Core's theme controller and the system's app theme.
/// Tracked roots get the theme set explicitly; registered followers repaint on each change.
/// </summary>
public static class AppTheme
{
    /// <summary>
    /// Unlike s_owners this list has no lock, so Track and Apply must run on the same thread.
    /// </summary>
    private static readonly List<WeakReference<FrameworkElement>> s_roots = new();
    private static UISettings? s_system;
    private static DependencyProperty? s_followers;

    /// <summary>Raised after web surfaces have been repainted, roots switched and followers repainted.</summary>
    public static event Action? Changed;

    public static bool IsLight => ThemeController.Shared.IsLight;
    public static ElementTheme Element => IsLight ? ElementTheme.Light : ElementTheme.Dark;

    /// <summary>Wires the system setting; call once after the window exists.</summary>
    public static void Start(DispatcherQueue ui)
    {
        var controller = new ThemeController(
            Core.App.SharedDefaults.Store,
            () => SystemAppearance.OsAppsAreDark);

        ThemeController.Shared = controller;
        controller.Changed += () =>
        {
            // The controller may raise Changed off the UI thread, so Apply runs inline only when
            // already on it.
            if (ui.HasThreadAccess) Apply();
            else ui.TryEnqueue(Apply);
        };

        s_system = new UISettings();
        // ColorValuesChanged can arrive off the UI thread, so it is always queued.
        s_system.ColorValuesChanged += (sender, _) => ui.TryEnqueue(controller.SystemAppearanceChanged);
    }

    /// <summary>Enrols a root for explicit theme switches.</summary>
    public static void Track(FrameworkElement root)
    {
        // The root gets the current theme at once instead of waiting for the next Apply.
        root.RequestedTheme = Element;
        s_roots.Add(new WeakReference<FrameworkElement>(root));
    }

    /// <summary>Keeps an element dark whatever the theme.</summary>
    public static void KeepDark(FrameworkElement element) => element.RequestedTheme = ElementTheme.Dark;

    /// <summary>Applies the current theme and repaints; call on the UI thread.</summary>
    public static void Apply()
    {
        WebPaint.Repaint();
        var want = Element;
        // Walking backwards lets RemoveAt drop dead roots without skipping the next entry.
        for (int i = s_roots.Count - 1; i >= 0; i--)
        {
            if (s_roots[i].TryGetTarget(out var root)) root.RequestedTheme = want;
            else s_roots.RemoveAt(i);
        }

        RepaintFollowers();
        Changed?.Invoke();
    }

    // One attached marker per host element, holding that host's repaint actions; the list
    // dies with its host.
    private static DependencyProperty FollowersProperty =>
        s_followers ??= DependencyProperty.RegisterAttached(
            "TaltenorThemeFollowers", typeof(object), typeof(AppTheme), new PropertyMetadata(null));

    /// <summary>
    /// Registers a repaint for the owner, run on the owner's thread whenever the theme is applied.
    /// </summary>
    public static void Follow(DependencyObject owner, Action repaint)
    {
        if (owner.GetValue(FollowersProperty) is not Followers followers)
        {
            // The queue is the one of the thread that first calls Follow for this owner. If it is
            // null, repaints run on the thread calling Apply.
            followers = new Followers(DispatcherQueue.GetForCurrentThread());
            owner.SetValue(FollowersProperty, followers);
            lock (s_owners)
            {
                // The owner's property keeps the list alive; this weak entry does not.
                s_owners.Add(new WeakReference<Followers>(followers));
                // Dead entries otherwise only leave on the next Apply.
                if (s_owners.Count % 1024 == 0)
                    s_owners.RemoveAll(weak => !weak.TryGetTarget(out _));
            }
        }

        followers.Repaints.Add(repaint);
    }

    private static readonly List<WeakReference<Followers>> s_owners = new();

    private static void RepaintFollowers()
    {
        WeakReference<Followers>[] owners;
        lock (s_owners)
        {
            s_owners.RemoveAll(weak => !weak.TryGetTarget(out _));
            // The snapshot lets repaints run outside the lock, so a repaint that calls Follow does
            // not change the list being walked.
            owners = s_owners.ToArray();
        }

        foreach (var weak in owners)
        {
            if (!weak.TryGetTarget(out var followers))
                continue;

            DispatcherQueue? queue = followers.Queue;
            if (queue is { HasThreadAccess: false })
                queue.TryEnqueue(() => RunRepaints(followers));
            else
                RunRepaints(followers);
        }
    }

    private static void RunRepaints(Followers followers)
    {
        // Copying lets a repaint call Follow on the same owner during the loop.
        foreach (var repaint in followers.Repaints.ToArray()) repaint();
    }

    private sealed class Followers
    {
        public Followers(DispatcherQueue? queue)
        {
            Queue = queue;
        }

        public List<Action> Repaints { get; } = new();
        public DispatcherQueue? Queue { get; }
    }
}
