using System;
using System.Collections.Generic;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The menu a user's own bubble offers: a submenu of camera filters, greyed
/// out with a heading when filters are blocked, and taking a photo, which is
/// disabled while the camera is off.
/// </summary>
public sealed record LocalBubbleMenu(CameraFilter Filter, bool AreFiltersBlocked, bool IsCameraOn)
{
    public ValueList<TaltenorMenuItem> Items(Localization l, Actions actions)
        => ValueList.Of<TaltenorMenuItem>(new TaltenorMenuItem[]
        {
            new TaltenorMenuItem.Submenu(l["room.selfMenu.filters"], this.FilterItems(l, actions)),
            this.PhotoItem(l, actions),
        });

    private ValueList<TaltenorMenuItem> FilterItems(Localization l, Actions actions)
    {
        var items = new List<TaltenorMenuItem>();
        if (this.AreFiltersBlocked)
        {
            // The heading comes before the filters and is only shown while they are blocked.
            items.Add(new TaltenorMenuItem.Heading(l["room.bubbles.filterBlocked"]));
        }

        foreach (var candidate in CameraFilters.AllCases)
        {
            // Every filter is still listed while blocked, but as a disabled toggle. The checked
            // one is the current filter, and each action picks its own candidate.
            items.Add(new TaltenorMenuItem.Toggle(
                PreferenceEnums.Label(candidate),
                candidate == this.Filter,
                !this.AreFiltersBlocked,
                candidate.PaletteImage(),
                () => actions.PickFilter(candidate)));
        }

        return items.ToValueList();
    }

    private TaltenorMenuItem PhotoItem(Localization l, Actions actions)
    {
        // The label changes along with the enabled state, so a disabled item can say why it is
        // disabled.
        var label = this.IsCameraOn ? l["room.selfMenu.takePhoto"] : l["room.selfMenu.takePhotoCameraOff"];
        return TaltenorMenuItem.Command(label, null, this.IsCameraOn, actions.TakePhoto);
    }

    /// <summary>
    /// What the menu's own items do, supplied by whatever opened it.
    /// </summary>
    public sealed record Actions(Action<CameraFilter> PickFilter, Action TakePhoto);
}
