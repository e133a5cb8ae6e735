/*
 * Builds a fixed-width card for one pending upload and picks, at construction, an uploading layout
 * or a failed layout from the upload's state. Both layouts sit on a shadowed background shape and
 * a border shape, and each button passes the upload's id to session.Uploads. Callbacks hand back
 * the uploading layout's progress bar and meta text, or the failed layout's icon capsule.
 * TryUpdate uses the first pair to refresh progress in place, and the failed chip's automation
 * peer uses the icon to size its bounds. Long names are shortened in the middle whenever their
 * container is resized.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using static Taltenor.Core.CallKitCore.FileUploadCoordinator;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Windows.Foundation;
using Web = Taltenor.Core.DesignSystem.Web;

namespace Taltenor.App.Windows;

/// An in-flight or failed upload: icon, name, progress, and the actions on it. Every button
/// goes through the session's upload coordinator.
internal sealed class FloatingUploadChip : Grid
{
    public const double ChipWidth = 300.0;

    /// <summary>
    /// True only for a failed upload; it decides whether OnCreateAutomationPeer returns a
    /// FailedPeer.
    /// </summary>
    readonly bool _isGroup;
    readonly PendingUpload _upload;
    readonly Localization _l;

    /// <summary>
    /// Set only when the uploading layout was built, so TryUpdate can tell from them alone that
    /// in-place updates are possible.
    /// </summary>
    UploadProgressBar? _bar;
    TextBlock? _meta;
    FrameworkElement? _icon;   // a failure's icon

    public FloatingUploadChip(PendingUpload upload, CallSession session, Localization l)
    {
        _upload = upload;
        _l = l;

        Width = ChipWidth;

        // Null unless the state is Failed, and that null is what picks the uploading layout below.
        var failure = (upload.State as PendingUpload.UploadState.Failed)?.Failure;
        _isGroup = failure is not null;

        const double radius = 18.0;

        Children.Add(new ContinuousRectangle
        {
            Radius = radius,
            Fill = WebPaint.Brush(Web.RoomCard.OnLight(Tokens.Light.Bg).Opacity(0.96, 0.86)),
            ShapeShadow = new ShadowSpec(Web.Shadow(0.45, 0.12), 12, 0, 8),
        });
        // A second shape over the background with the same radius, so the border follows its
        // outline; a failure gets a thicker danger-coloured stroke.
        Children.Add(new ContinuousRectangle
        {
            Radius = radius,
            Stroke = WebPaint.Brush(failure is not null
                ? Tokens.Colors.Danger
                : Web.Hairline(0.08)),
            StrokeThickness = failure is not null ? 1.5 : 0.5,
        });

        if (failure is null)
        {
            // The callback runs while the row is built and captures the bar and meta text into
            // this instance's fields.
            Children.Add(Uploading(upload, session, l, (bar, meta) => { _bar = bar; _meta = meta; }));
        }
        else
        {
            Children.Add(Failed(upload, failure, session, l, icon => _icon = icon));
        }
    }

    /// Swaps in the progress parts (byte count, phase) without rebuilding. Returns false when
    /// the surface has to be rebuilt instead.
    public bool TryUpdate(PendingUpload upload)
    {
        // A chip built as failed has no bar or meta text, so it can only be rebuilt.
        if (_bar is null || _meta is null) { return false; }
        if (upload.Id != _upload.Id) { return false; }
        // Moving into Failed needs the other layout, which an in-place update cannot produce.
        if (upload.State is PendingUpload.UploadState.Failed) { return false; }

        // A changed file or a newly known size changes how the bar is drawn, so those rebuild.
        var changed = upload.File != _upload.File
            || upload.GoogleImport?.SizeKnown != _upload.GoogleImport?.SizeKnown;
        if (changed) { return false; }

        // Worked out the same way as in Uploading, so a refresh matches a fresh build.
        var sent = PendingUploadText.Sent(upload.State, upload.File.SizeBytes);
        _bar.Update(sent, upload.File.SizeBytes);
        _meta.Text = PendingUploadText.Meta(upload, sent, _l);
        return true;
    }

    /// <summary>
    /// Only the failed chip gets the custom group peer, whose bounds come from its icon and
    /// children.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer()
        => _isGroup ? new FailedPeer(this) : null;

    // ----- rendering ---------------------------------------------------------------------------

    static FrameworkElement Uploading(PendingUpload upload, CallSession session, Localization l, Action<UploadProgressBar, TextBlock> made)
    {
        // Three columns: a fixed icon, a text column that takes the remaining width, and the
        // cancel button.
        var sent = PendingUploadText.Sent(upload.State, upload.File.SizeBytes);

        var row = new Grid { ColumnSpacing = 10 };
        row.Padding = new Thickness(11, 9, 11, 9);
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new FileTypeSquare(upload.File.Name, upload.File.MimeType, size: 30, radius: 9);
        row.Children.Add(icon);

        var column = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };

        var name = WebSurfaces.Text(upload.File.Name, MacFace.Ui, size: 13, color: Web.Ink, weight: 500);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        // The name is shortened against the text column's width each time that column is resized.
        CutInTheMiddle(name, upload.File.Name, column);
        column.Children.Add(name);

        // a skeleton bar while the total size is not known yet
        var bar = new UploadProgressBar(
            sent, upload.File.SizeBytes,
            PendingUploadText.BarLabel(upload, l),
            upload.GoogleImport?.SizeKnown == false);
        column.Children.Add(bar);

        var meta = WebSurfaces.Text(PendingUploadText.Meta(upload, sent, l), MacFace.Ui, size: 11, color: Web.InkSubtle);
        meta.HorizontalAlignment = HorizontalAlignment.Left;
        column.Children.Add(meta);

        // Hands the bar and meta text to the constructor before the row is returned.
        made(bar, meta);

        Grid.SetColumn(column, 1);
        row.Children.Add(column);

        // The cancel label comes from the upload through PendingUploadText, not from a fixed key.
        var cancel = Ghost(PendingUploadText.Cancel(upload, l), size: 26, () => session.Uploads.Cancel(upload.Id));
        Grid.SetColumn(cancel, 2);
        row.Children.Add(cancel);

        return row;
    }

    static FrameworkElement Failed(PendingUpload upload, UploadFailure failure, CallSession session, Localization l, Action<FrameworkElement> iconMade)
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.Padding = new Thickness(10, 8, 8, 8);
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var capsule = new Grid { Width = 28, Height = 28, VerticalAlignment = VerticalAlignment.Center };
        capsule.Children.Add(new ContinuousRectangle
        {
            Radius = 9.0,
            Fill = WebPaint.Brush(Tokens.Colors.Danger.Opacity(0.16, 0.05)),
        });
        var glyph = IconView.Create(TaltenorIcon.TrianglePath, size: 14, color: Web.DangerText);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        capsule.Children.Add(glyph);
        // Raw keeps the capsule out of the control and content views; FailedPeer still adds its
        // frame through the callback below.
        AutomationProperties.SetAccessibilityView(capsule, AccessibilityView.Raw);
        row.Children.Add(capsule);
        iconMade(capsule);

        var column = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };

        var name = WebSurfaces.Text(l.Format("chat.attachment.failed", upload.File.Name), MacFace.Ui, size: 13, color: Web.Ink, weight: 600);
        // The whole formatted message is shortened, not just the file name, and it is measured
        // against the middle column of the row, read whenever the row is resized.
        CutInTheMiddle(name, name.Text, row, atItsOwnWidth: false, available: () => row.ColumnDefinitions[1].ActualWidth);
        // Set before any resize can shorten the text, so the accessible name holds the full
        // message.
        AutomationProperties.SetName(name, name.Text);
        column.Children.Add(name);

        var reason = WebSurfaces.Text(UploadFailureText.Text(failure, l), MacFace.Ui, size: 11, color: Web.InkSubtle);
        reason.TextTrimming = TextTrimming.CharacterEllipsis;
        reason.HorizontalAlignment = HorizontalAlignment.Left;
        column.Children.Add(reason);

        Grid.SetColumn(column, 1);
        row.Children.Add(column);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // Retry appears only for retryable failures; dismiss is always added.
        if (failure.IsRetryable)
        {
            var retry = new RetryButton(l["chat.attachment.retry"]) { VerticalAlignment = VerticalAlignment.Center };
            retry.Click += (_, _) => session.Uploads.Retry(upload.Id);
            actions.Children.Add(retry);
        }
        actions.Children.Add(Ghost(l["chat.attachment.dismiss"], size: 28, () => session.Uploads.Dismiss(upload.Id)));

        Grid.SetColumn(actions, 2);
        row.Children.Add(actions);

        return row;
    }

    /// A filename can be longer than the chip, so it is cut in the middle, keeping the
    /// extension visible.
    static void CutInTheMiddle(TextBlock block, string whole, FrameworkElement column, bool atItsOwnWidth = true, Func<double>? available = null)
    {
        // Trimming is turned off here, which overrides any trimming set before the call, because
        // the shortened text is built by hand.
        block.TextTrimming = TextTrimming.None;
        block.TextWrapping = TextWrapping.NoWrap;

        // Sets the block's text and measures it with no width limit, so each trial changes
        // block.Text as a side effect.
        double Fits(string text)
        {
            block.Text = text;
            block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return block.DesiredSize.Width;
        }

        void Apply(double available)
        {
            // A zero or negative width comes before layout has run, and nothing is cut then.
            if (available <= 0) { return; }
            // A half-pixel tolerance keeps rounding in measurement from cutting a name that fits.
            // The whole name is already in the block from Fits.
            if (Fits(whole) <= available + 0.5)
            {
                block.InvalidateMeasure();
                return;
            }

            var text = "…";
            // Tries ever shorter lengths and keeps the first candidate that fits. If none fits,
            // only the ellipsis is shown.
            for (var keep = whole.Length - 1; keep > 0; keep--)
            {
                // The head gets the odd character. For "report.pdf" (10 characters), keep 9 gives
                // head 5 and tail 4, so "repor….pdf"; keep 8 gives "repo….pdf". At keep 1 the tail
                // is 0 and whole[^0..] is empty, so the result is "r…".
                var head = (keep + 1) / 2;
                var tail = keep - head;
                var candidate = whole[..head] + "…" + whole[^tail..];
                if (Fits(candidate) <= available + 0.5)
                {
                    text = candidate;
                    break;
                }
            }

            // Needed because the last Fits call may have left a failed candidate in the block.
            block.Text = text;
            block.InvalidateMeasure();
        }

        if (atItsOwnWidth)
        {
            block.HorizontalAlignment = HorizontalAlignment.Left;
            column.SizeChanged += (_, e) => Apply(e.NewSize.Width);
        }
        else if (available is not null)
        {
            // The container is resized, but the width comes from the callback, here the row's
            // middle column.
            column.SizeChanged += (_, _) => Apply(available());
        }
        else
        {
            block.SizeChanged += (_, e) => Apply(e.NewSize.Width);
        }
    }

    /// A small circular close button with a centred accessible frame.
    static GhostIconButton Ghost(string label, double size, Action action)
    {
        // the icon's square, rounded to the half pixel so its centre lands on whole pixels
        var bounds = Math.Round(size * 0.375 * 2, MidpointRounding.AwayFromZero) / 2;

        // Size 26 gives 26 × 0.75 = 19.5, rounded to 20, halved to a 10-pixel square at offset 8,
        // centred at 13. Size 28 gives 10.5 at offset 8.75, centred at 14.
        var button = new GhostIconButton(label, TaltenorIcon.X, size)
        {
            VerticalAlignment = VerticalAlignment.Center,
            AccessibleFrame = new Rect((size - bounds) / 2, (size - bounds) / 2, bounds, bounds),
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// The failed chip's automation peer: a group whose bounds are the union of its icon and
    /// its children's reported frames.
    sealed class FailedPeer : FrameworkElementAutomationPeer
    {
        readonly FloatingUploadChip _chip;

        public FailedPeer(FloatingUploadChip owner) : base(owner) { _chip = owner; }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override string GetClassNameCore() => nameof(FloatingUploadChip);

        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;

        protected override Rect GetBoundingRectangleCore()
        {
            // The icon's frame starts the union, because its Raw view keeps it out of GetChildren.
            Rect? union = _chip._icon is FrameworkElement icon ? AutomationFrames.Whole(icon) : null;
            foreach (var peer in GetChildren() ?? [])
            {
                var r = peer.GetBoundingRectangle();
                // A rect is skipped only when both its width and height are zero or less, so a
                // zero-width rect with some height still counts.
                if (r.Width <= 0 && r.Height <= 0) { continue; }
                if (union is Rect u)
                {
                    // Rect is a struct, so Union changes only the local copy, and the copy has to
                    // be written back.
                    u.Union(r);
                    union = u;
                }
                else
                {
                    union = r;
                }
            }
            // With no icon and no non-empty child, the element's own bounds are used.
            return union ?? base.GetBoundingRectangleCore();
        }
    }
}
