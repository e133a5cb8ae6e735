/*
 * Creates the refresh button placed in the top-right corner of a link preview. A click asks a
 * refresher to refresh the preview, and the refresher's change notifications keep the button's
 * refreshing state in step.
 */
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Taltenor.App.DesignSystem;
using Windows.Graphics;
using Windows.System;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using Color = Windows.UI.Color;

namespace Taltenor.App.Windows;

/// <summary>
/// Builds the refresh button for a link preview and keeps its refreshing state in sync.
/// </summary>
internal static class FigmaFrameRefresh {
    public static FigmaRefreshButton Create(ChatMessage message, LinkPreview preview, CallSession session, Localization l) {
        // Each button gets its own refresher, and the lambdas below keep it alive along with the
        // button.
        var refresher = new FigmaPreviewRefresher();
        // The initial refreshing state is read from the refresher, so the button appears busy from
        // the start if it reports this preview as refreshing.
        var button = new FigmaRefreshButton(l, preview.DisplayName, refresher.IsRefreshing(preview)) {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6),
        };
        button.Click += (_, _) => refresher.Refresh(message, preview, session);
        // Any property change re-reads the state for this preview, whatever property was named.
        refresher.PropertyChanged += (_, _) => {
            button.IsRefreshing = refresher.IsRefreshing(preview);
        };
        return button;
    }
}
