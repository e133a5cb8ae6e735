using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.Windows;

/// <summary>The file-type mark: the kind's label in its ink, over the kind's wash at a low opacity.</summary>
internal sealed class FileTypeSquare : Grid
{
    public FileTypeSquare(string name, string mimeType, double size = 34, double radius = 10)
    {
        var kind = FileKinds.Classify(name, mimeType);
        Width = size;
        Height = size;
        VerticalAlignment = VerticalAlignment.Center;

        Children.Add(new ContinuousRectangle
        {
            Radius = radius,
            Fill = WebPaint.Brush(Wash(kind).Opacity(0.14, 0.05)),
        });
        // The label comes from the name alone, while the colours follow the kind read from both
        // the name and the MIME type.
        var label = WebSurfaces.Text(FileKinds.Label(name), MacFace.Mono, 10, Ink(kind),
            700, false, 0.2);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        // The short label shows whole, never cut to an ellipsis.
        label.TextTrimming = TextTrimming.None;
        Children.Add(label);
        // Decorative: the file name already labels the attachment beside it.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        // The label is hidden too, or its text would still be read out.
        AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
    }

    /// <summary>
    /// Gives the grid an automation peer of its own, so the raw view set in the constructor applies
    /// to this element.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);

    /// <summary>A kind's ink.</summary>
    internal static TaltenorColor Ink(FileKind kind) => kind switch
    {
        FileKind.Pdf => Web.DangerText,
        FileKind.Archive or FileKind.Video or FileKind.Audio => Web.SuccessText,
        FileKind.Spreadsheet => Web.WarningText,
        _ => FileKinds.Tint(kind),
    };

    /// <summary>A kind's wash: the success ink for archives, video and audio, else the kind's tint.</summary>
    internal static TaltenorColor Wash(FileKind kind) => kind switch
    {
        FileKind.Archive or FileKind.Video or FileKind.Audio => Web.SuccessText,
        _ => FileKinds.Tint(kind),
    };
}
