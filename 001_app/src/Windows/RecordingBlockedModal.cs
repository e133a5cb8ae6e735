/*
 * Builds the modal shown when recording is blocked. Its title and lead come from the block, with
 * an admin note and a single Close button below. Every close request clears the session's block.
 * Refresh writes every localized string, runs once before the modal is returned, and is handed to
 * LocalizationEnvironment.Follow with the modal so it can run again.
 */
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

namespace Taltenor.App.Windows;

internal static class RecordingBlockedModal
{
    public static WebModal Make(CallViewContext context, RecordingBlock block)
    {
        var session = context.Session;
        var l = context.Localization;
        var modal = new WebModal(
            l["room.recording.blocked.title"],
            RecordingBlockedText.Lead(block, l),
            localization: l);
        // Fires for any close request, whether from the Close button's RequestClose or elsewhere,
        // and clears the block on the session.
        modal.CloseRequested += () => session.RecordingBlock = null;

        // Created empty; Refresh supplies the admin text.
        var admin = WebSurfaces.Text("", MacFace.Ui, 14, Web.InkMuted, 400, true, 0);
        admin.HorizontalAlignment = HorizontalAlignment.Left;
        modal.Body.Children.Add(admin);

        var close = new WebButton { Variant = WebButtonVariant.Secondary };
        close.Pressed += modal.RequestClose;
        modal.SetFooter(close);
        // Close is the footer's only button and also the default action.
        modal.DefaultButton = close;

        void Refresh()
        {
            // Passes the same title and lead as the constructor, so a rerun rewrites them in the
            // current language.
            modal.UpdateHeader(l["room.recording.blocked.title"], RecordingBlockedText.Lead(block, l));
            admin.Text = l["room.recording.blocked.admin"];
            close.Title = l["common.close"];
        }

        // Fills the empty texts before the modal is returned.
        Refresh();
        LocalizationEnvironment.Follow(modal, l, Refresh);
        return modal;
    }
}
