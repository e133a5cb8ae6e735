/*
 * Shows a notice banner in the grid while the call session reports a same-room warning, and
 * collapses the grid when it reports none. Redraws come from the constructor, from Loaded, from
 * localization changes and from session changes to the warning or the peer's name. The last drawn
 * warning and name pair is kept so that an unforced redraw with an unchanged pair leaves the
 * children as they are. The session subscription is added on Loaded and removed on Unloaded, so an
 * unloaded card does not react to the session.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.Preferences;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.App.DesignSystem;

/// The card warning that rooms in the call can hear each other.
///
/// Driven by <see cref="CallSession.SameRoomWarning"/>: who the warning is about is
/// read from the session when it is redrawn, so the card follows the peer by name
/// when they rename themself.
public sealed class SameRoomNotice : global::Microsoft.UI.Xaml.Controls.Grid
{
    private readonly global::Taltenor.Core.Preferences.Localization _l;

    private readonly global::Taltenor.Core.CallKitCore.CallSession _session;

    /// <summary>
    /// The warning and name last drawn, or null when no warning was drawn.
    /// </summary>
    private global::System.ValueTuple<global::Taltenor.Core.SmartRoomAudio.SameRoomWarning, global::System.String>? _shown;

    /// <summary>
    /// Whether the card shows only its title, without the detail text.
    /// </summary>
    public bool IsCompact
    {
        get;
    }

    public SameRoomNotice(global::Taltenor.Core.CallKitCore.CallSession session, global::Taltenor.Core.Preferences.Localization l, global::System.Boolean isCompact = false)
    {
        _session = session;
        _l = l;
        IsCompact = isCompact;
        Loaded += (_, _) =>
        {
            session.PropertyChanged += OnChanged;
            // Unforced, because the constructor already drew the current state.
            Redraw(force: false);
        };
        Unloaded += (_, _) => session.PropertyChanged -= OnChanged;
        // Forced, because the localized strings change while the warning and name stay equal.
        LocalizationEnvironment.Follow(this, l, () => Redraw(force: true));
        Redraw(force: true);
    }

    void OnChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        var n = args.PropertyName;
        if (n is nameof(_session.SameRoomWarning) or nameof(_session.SameRoomPeerName))
        {
            Redraw(force: false);
        }
    }

    void Redraw(bool force = false)
    {
        // Falls back to the localized text for someone when the peer has no name.
        var who = _session.SameRoomPeerName ?? _l["common.someone"];
        (global::Taltenor.Core.SmartRoomAudio.SameRoomWarning Warning, string Who)? state = _session.SameRoomWarning is global::Taltenor.Core.SmartRoomAudio.SameRoomWarning w
            ? (w, who)
            : null;
        // Tuple equality compares both the warning and the name, so a peer renaming themself still
        // triggers a rebuild.
        if (!force && state == _shown)
        {
            return;
        }
        _shown = state;
        Children.Clear();
        if (_session.SameRoomWarning is not { } warning)
        {
            Visibility = global::Microsoft.UI.Xaml.Visibility.Collapsed;
            return;
        }
        Visibility = global::Microsoft.UI.Xaml.Visibility.Visible;
        var title = global::Taltenor.Core.SmartRoomAudio.SameRoomWarnings.NamesSomebody(warning)
            ? _l.Format(global::Taltenor.Core.SmartRoomAudio.SameRoomWarnings.TitleKey(warning), who)
            : _l[global::Taltenor.Core.SmartRoomAudio.SameRoomWarnings.TitleKey(warning)];
        // A compact card passes a null detail, so only the title is shown.
        var detail = IsCompact ? null : global::Taltenor.Core.SmartRoomAudio.SameRoomWarnings.NamesSomebody(warning)
            ? _l.Format(global::Taltenor.Core.SmartRoomAudio.SameRoomWarnings.BodyKey(warning), who)
            : _l[global::Taltenor.Core.SmartRoomAudio.SameRoomWarnings.BodyKey(warning)];
        Children.Add(new NoticeBanner(title, detail, _l["smartRoomAudio.notMyRoom"], _session.LeaveRoomHandling));
    }
}
