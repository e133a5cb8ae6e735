using Microsoft.UI.Xaml;
using Taltenor.Core.Sharing;

namespace Taltenor.App.Windows;

/// <summary>The seams CallInterface.designpro can change: a control overlaid on a share's stage tile.</summary>
internal static partial class ScreenShareStageHooks
{
    /// A self-sizing whiteboard layer placed on the tile of the share it draws over (the mac DrawingLayer).
    public static FrameworkElement? DrawingLayer(CallViewContext context, ScreenShare share)
    {
        FrameworkElement? view = null;
        BuildDrawingLayer(context, share, ref view);
        return view;
    }

    /// <summary>
    /// A partial void method can have neither a return value nor an out parameter, so the layer
    /// comes back through ref. If it has no body, the call is removed and the result stays null.
    /// </summary>
    static partial void BuildDrawingLayer(CallViewContext context, ScreenShare share, ref FrameworkElement? view);
}
