/*
 * Builds the call dock's menu item lists as plain data, with no state of its own: the device
 * pickers put a check on the current choice, and the share menu lists one stop row per local
 * share, then the start rows and a stop-all row. Callbacks are captured in the items and run only
 * when an item is chosen.
 */
namespace Taltenor.Core.Windows;

using System;
using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.CallKitCore;
using SmartRoomAudio;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Devices;
using Taltenor.Core.Preferences;
using Taltenor.Core.Sharing;

/// <summary>
/// Call-dock menu composition: device rows, labels, one-share removal
/// rows, picker starts, and destructive stop-all rows, using the shared
/// TaltenorMenu vocabulary.
/// </summary>
public static class CallDockMenus
{
    /// <summary>
    /// A null selected means the default entry, so the check goes on the default row. Otherwise it
    /// goes on every option whose Id equals selected. With no options, the list is still default,
    /// separator, separator, settings.
    /// </summary>
    public static IReadOnlyList<TaltenorMenuItem> DeviceItems(
        IReadOnlyList<DeviceOption> options,
        string? selected,
        string defaultLabel,
        string settingsLabel,
        Action<string?> select,
        Action openSettings)
    {
        var items = new List<TaltenorMenuItem>
        {
            TaltenorMenuItem.Command(
                defaultLabel,
                icon: selected is null ? TaltenorIcon.CheckPlain : null,
                action: () => select(null)),
            new TaltenorMenuItem.Separator(),
        };
        items.AddRange(
            options.Select(option => TaltenorMenuItem.Command(
                option.Name,
                icon: selected == option.Id ? TaltenorIcon.CheckPlain : null,
                action: () => select(option.Id))));
        items.Add(new TaltenorMenuItem.Separator());
        items.Add(TaltenorMenuItem.Command(settingsLabel, action: openSettings));
        return items;
    }

    public static IReadOnlyList<TaltenorMenuItem> ShareMenuItems(
        Localization l,
        IReadOnlyList<ScreenShare> localShares,
        bool canShareMore,
        Action<string> stop,
        Action<SharePickerStart> start,
        Action stopAll)
    {
        var items = new List<TaltenorMenuItem>();
        // The share is declared inside the loop, so each row's lambda stops its own share's Id.
        // The index numbers the shares that have no label.
        for (var index = 0; index < localShares.Count; index++)
        {
            var share = localShares[index];
            items.Add(TaltenorMenuItem.Command(
                l.Format("room.controls.stopShareItem", ShareLabel(l, share, index)),
                action: () => stop(share.Id)));
        }

        // With no local shares, the list opens with this separator, and the stop-all row is still
        // added.
        items.Add(new TaltenorMenuItem.Separator());
        items.Add(new TaltenorMenuItem.Heading(l["room.controls.shareMoreHeading"]));
        // When canShareMore is false, both start rows stay visible but are disabled.
        items.Add(TaltenorMenuItem.Command(
            l["room.controls.shareEntireScreen"],
            isEnabled: canShareMore,
            action: () => start(SharePickerStart.EntireScreen)));
        items.Add(TaltenorMenuItem.Command(
            l["room.controls.shareWindow"],
            isEnabled: canShareMore,
            action: () => start(SharePickerStart.Window)));
        items.Add(new TaltenorMenuItem.Separator());
        items.Add(TaltenorMenuItem.Destructive(l["room.controls.stopAllShares"], action: stopAll));
        return items;
    }

    public static string ShareLabel(Localization l, ScreenShare share, int index)
    {
        // Numbering is one-based and follows list position: an unlabeled share at index 0 gets
        // "1", so a share's number can shift once an earlier share stops.
        return share.Label.Length > 0
            ? share.Label
            : l.Format("room.controls.shareSurfaceScreen", (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
