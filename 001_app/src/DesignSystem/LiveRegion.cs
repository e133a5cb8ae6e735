/*
 * Marks elements as screen-reader live regions and raises a notification when their name, text or
 * visibility changes. Set wires each element once to a shared Slot keyed by the caller's file name
 * and line. Loaded and Unloaded keep that slot's count of loaded elements and the time it last
 * fell to zero. Speak compares new words against the slot's last spoken words so that repeats stay
 * silent. Words takes the peer's own name, or else joins the text found beneath it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Taltenor.App.DesignSystem;

/// Live regions for the screen reader. Each call site keeps one slot, keyed by its file and
/// line, so an element rebuilt in the same place shortly after the last one left counts as
/// returning, and words already spoken for that slot are not spoken again.
public static class LiveRegion
{
    private static readonly Dictionary<string, Slot> Slots = new();
    /// <summary>
    /// Marks elements already registered so a second Set adds no duplicate handlers; as a weak
    /// table it does not keep elements alive.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, string> Watched = new();

    /// <summary>
    /// Alive is how many elements for this slot are loaded now; GoneAt is the tick count when that
    /// number last reached zero.
    /// </summary>
    private sealed class Slot { public string Spoken = ""; public int Alive; public long GoneAt; }
    private const long RebuildMilliseconds = 750;

    public static void Set(FrameworkElement element, AutomationLiveSetting setting,
        bool speaksOnAppearing = true, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        AutomationProperties.SetLiveSetting(element, setting);
        // Off only sets the property, and an element already watched just gets its new setting.
        if (setting == AutomationLiveSetting.Off || Watched.TryGetValue(element, out _)) return;
        var key = $"{Path.GetFileName(file)}:{line}";
        Watched.Add(element, key);
        if (!Slots.TryGetValue(key, out var slot)) Slots.Add(key, slot = new Slot());
        element.Loaded += (_, _) =>
        {
            // With GoneAt 10,000 ms, a load at 10,500 counts as returning (500 < 750), but one at
            // 10,800 does not.
            var returned = slot.Alive > 0 || Environment.TickCount64 - slot.GoneAt < RebuildMilliseconds;
            slot.Alive++;
            // A returning element speaks only if its words differ. A new one speaks at once when
            // speaksOnAppearing is set, otherwise its current words are recorded so that later
            // callbacks do not repeat them.
            if (speaksOnAppearing || returned) Speak(element, slot, returned);
            else slot.Spoken = Words(element);
        };
        element.Unloaded += (_, _) =>
        {
            slot.Alive = Math.Max(0, slot.Alive - 1);
            if (slot.Alive == 0) slot.GoneAt = Environment.TickCount64;
        };
        element.RegisterPropertyChangedCallback(AutomationProperties.NameProperty, (_, _) =>
            Speak(element, slot, true));
        element.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, (_, _) =>
        {
            // Clearing the record on collapse lets the same words be spoken again when the element
            // is shown.
            if (element.Visibility == Visibility.Collapsed) slot.Spoken = "";
            else Speak(element, slot, true);
        });
        if (element is TextBlock text)
            text.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) => Speak(element, slot, true));
    }

    private static void Speak(FrameworkElement element, Slot slot, bool onlyIfChanged)
    {
        if (element.XamlRoot is null || element.Visibility != Visibility.Visible) return;
        var peer = FrameworkElementAutomationPeer.FromElement(element)
                ?? FrameworkElementAutomationPeer.CreatePeerForElement(element);
        if (peer is null) return;
        var words = Words(peer);
        // Empty words reset the slot, so the next non-empty text is always spoken.
        if (words.Length == 0) { slot.Spoken = ""; return; }
        if (onlyIfChanged && words == slot.Spoken) return;
        slot.Spoken = words;
        var setting = AutomationProperties.GetLiveSetting(element);
        // Assertive maps to ImportantMostRecent and every other setting to MostRecent.
        peer.RaiseNotificationEvent(AutomationNotificationKind.Other,
            setting == AutomationLiveSetting.Assertive ? AutomationNotificationProcessing.ImportantMostRecent
                                                       : AutomationNotificationProcessing.MostRecent,
            words, "taltenor.live");
    }

    private static string Words(FrameworkElement element)
    {
        var peer = FrameworkElementAutomationPeer.FromElement(element)
                ?? FrameworkElementAutomationPeer.CreatePeerForElement(element);
        if (peer is null) return "";
        return Words(peer);
    }

    /// The peer's own name, or else the text under it, one pause between each part.
    internal static string Words(AutomationPeer peer)
    {
        var own = peer.GetName()?.Trim() ?? "";
        if (own.Length > 0) return own;
        var parts = new List<string>();
        Collect(peer, parts, 0);
        // A nameless group holding text peers "Saved" and "Undo" gives "Saved. Undo".
        return string.Join(". ", parts);
    }

    private static void Collect(AutomationPeer peer, List<string> parts, int depth)
    {
        // Children are scanned down to nine levels below the starting peer; anything deeper is
        // ignored.
        if (depth > 8) return;
        foreach (var child in peer.GetChildren() ?? new List<AutomationPeer>())
        {
            // Only Text peers give words; Custom, Group and Pane peers are searched further, and
            // other types, such as buttons, are passed over whole.
            if (child.GetAutomationControlType() == AutomationControlType.Text) { var name = child.GetName()?.Trim(); if (!string.IsNullOrEmpty(name)) parts.Add(name); }
            else if (child.GetAutomationControlType() is AutomationControlType.Custom or AutomationControlType.Group or AutomationControlType.Pane) Collect(child, parts, depth + 1);
        }
    }
}
