/*
 * Renders one chat attachment as a rounded row with a file-type square, a text column and a
 * trailing control column. Build clears and refills the text and control columns on every call.
 * With an upload, the row shows only that upload's state: either a failure message with retry and
 * dismiss buttons, or a progress bar with meta text and a cancel button. Without one, it shows the
 * session's download state and subscribes to its PropertyChanged only while loaded, so each change
 * triggers a rebuild. Clicks call back into the session's Uploads or Downloads by id.
 */
using System.ComponentModel;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

/// <summary>A Chat-panel attachment row: the attachment itself, or its in-flight upload.</summary>
public sealed class ChatAttachmentRow : Grid
{
    private readonly ChatAttachment _attachment;
    /// <summary>
    /// May be null; it is fixed at construction, so a row stays an upload row or a download row for
    /// its whole life.
    /// </summary>
    private readonly FileUploadCoordinator.PendingUpload _upload;
    private readonly CallSession _session;
    private readonly Localization _l;
    /// <summary>
    /// These two panels sit in columns 1 and 2 for the row's lifetime; Build only replaces their
    /// children, so the column layout is set up just once.
    /// </summary>
    private readonly StackPanel _lines = new() { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
    private readonly Grid _control = new() { VerticalAlignment = VerticalAlignment.Center };

    public ChatAttachmentRow(ChatAttachment attachment, FileUploadCoordinator.PendingUpload upload,
        CallSession session, Localization l)
    {
        _attachment = attachment;
        _upload = upload;
        _session = session;
        _l = l;
        Margin = new Thickness(0, 6, 0, 0);
        Children.Add(new ContinuousRectangle { Radius = 14, Fill = WebPaint.Brush(Web.BgElevated) });
        var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(10) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new FileTypeSquare(attachment.Name, attachment.MimeType, 34, 10));
        Grid.SetColumn(_lines, 1);
        row.Children.Add(_lines);
        Grid.SetColumn(_control, 2);
        row.Children.Add(_control);
        Children.Add(row);
        // The accessible name pairs the file name with its size, formatted in the localization's
        // culture.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, l.Format("chat.attachment.attachmentAria",
            attachment.Name, FileSizeText.String(attachment.SizeBytes, l.FormattingCulture)));
        // This first Build gives the row content immediately; download rows rebuild again on
        // Loaded to catch state changes made while detached.
        Build();
        if (upload is null)
        {
            Loaded += (_, _) =>
            {
                // Removing before adding keeps a repeated Loaded from attaching the handler twice,
                // which would rebuild twice per change.
                session.Downloads.PropertyChanged -= OnDownloads;
                session.Downloads.PropertyChanged += OnDownloads;
                Build();
            };
            // Unsubscribing on Unloaded stops the session's download tracker from holding a
            // reference to an off-screen row and rebuilding it.
            Unloaded += (_, _) => session.Downloads.PropertyChanged -= OnDownloads;
        }
    }

    /// <summary>
    /// Any property change, whatever its name, causes a full rebuild.
    /// </summary>
    private void OnDownloads(object? sender, PropertyChangedEventArgs args) => Build();

    private void Build()
    {
        _lines.Children.Clear();
        _control.Children.Clear();
        var name = WebSurfaces.Text(_attachment.Name, MacFace.Ui, 13, Web.Ink, 500);
        name.HorizontalAlignment = HorizontalAlignment.Left;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        _lines.Children.Add(name);
        var upload = _upload;
        if (upload is not null)
        {
            // A failed upload ends Build early. Retry is offered only for retryable failures,
            // while dismiss is always shown.
            if (upload.State is FileUploadCoordinator.PendingUpload.UploadState.Failed failed)
            {
                var error = WebSurfaces.Text(UploadFailureText.Text(failed.Failure, _l),
                    MacFace.Ui, 12, Web.DangerText, 400, wrap: true);
                error.MaxLines = 2;
                error.HorizontalAlignment = HorizontalAlignment.Left;
                _lines.Children.Add(error);
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                if (failed.Failure.IsRetryable)
                {
                    var retry = new RetryButton(_l["chat.attachment.retry"]);
                    retry.Click += (_, _) => _session.Uploads.Retry(upload.Id);
                    actions.Children.Add(retry);
                }
                var dismiss = new GhostIconButton(_l["chat.attachment.dismiss"], TaltenorIcon.Cross, 28);
                dismiss.Click += (_, _) => _session.Uploads.Dismiss(upload.Id);
                actions.Children.Add(dismiss);
                _control.Children.Add(actions);
                return;
            }
            // One sent count feeds both the bar and the meta text, so the two always agree.
            long sent = PendingUploadText.Sent(upload.State, _attachment.SizeBytes);
            _lines.Children.Add(new UploadProgressBar(sent, _attachment.SizeBytes,
                PendingUploadText.BarLabel(upload, _l),
                indeterminate: upload.GoogleImport is { SizeKnown: false }) { Margin = new Thickness(0, 4, 0, 0) });
            var meta = WebSurfaces.Text(PendingUploadText.Meta(upload, sent, _l), MacFace.Ui, 12,
                Web.InkSubtle, 400);
            meta.HorizontalAlignment = HorizontalAlignment.Left;
            _lines.Children.Add(meta);
            var cancel = new GhostIconButton(PendingUploadText.Cancel(upload, _l), TaltenorIcon.Cross, 28);
            cancel.Click += (_, _) => _session.Uploads.Cancel(upload.Id);
            _control.Children.Add(cancel);
            return;
        }
        // Download branch, reached only when the row has no upload.
        var state = _session.Downloads.State(_attachment.Id);
        var box = WebSurfaces.Text(DownloadText.Text(state, _attachment, _l), MacFace.Ui, 12,
            DownloadText.IsError(state) ? Web.DangerText : Web.InkSubtle, 400);
        box.HorizontalAlignment = HorizontalAlignment.Left;
        _lines.Children.Add(box);
        // While busy, the button shows the stop icon but is disabled, so clicking it does nothing;
        // otherwise a click starts the download.
        bool busy = DownloadText.IsBusy(state);
        var download = new GhostIconButton(_l.Format("chat.attachment.download", _attachment.Name),
            busy ? TaltenorIcon.Stop : TaltenorIcon.Download, 28) { IsEnabled = !busy };
        download.Click += (_, _) => _session.Downloads.Download(_attachment);
        _control.Children.Add(download);
    }

    /// <summary>
    /// Exposes the row to assistive technology as a group, named by the automation name set in the
    /// constructor.
    /// </summary>
    protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);
}
