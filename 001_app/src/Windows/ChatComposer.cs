using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.System;

namespace Taltenor.App.Windows;

// The in-call message composer. The whole visible surface is one rounded panel:
//   [ the message field, wrapping upward ]
//   [ attach ]                   [ send ]
//
// It is a `Grid`, not a `Border`, so the edge can be a sibling laid over the panel rather than sitting inside its
// padded content.
public sealed class ChatComposer : Grid
{
    // The message field grows to five lines, then scrolls inside that fixed height.
    private const int MaximumLines = 5;

    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly LineTextBox _field;
    private readonly TextBlock _placeholder;
    private readonly SendButton _send;
    private readonly TaltenorMenuButton _paperclip;
    // An inert composer never takes focus, the pointer or the accessibility tree, and sends no typing notice.
    private readonly bool _isInert;
    private readonly ContinuousRectangle _edge = new() { Radius = 22 };

    public ChatComposer(
        CallSession session,
        Localization l,
        Action onWorkspaceFiles,
        Action onScheduledMeeting,
        Action onFigma,
        Action<bool> onMenuOpenChange,
        Action onEscape,
        bool isInert = false)
    {
        _session = session;
        _l = l;
        _isInert = isInert;

        Children.Add(new ContinuousRectangle { Radius = 22, Fill = WebPaint.Brush(Web.ComposerFill) });

        var stack = new StackPanel { Padding = new Thickness(16, 12, 12, 10) };

        // ---- the message field, wrapping upward: grows with the text to five lines, then scrolls ------------
        // The composer body is set at 15pt on a fixed line box.
        (double lineHeight, double ascent) = TaltenorFont.MacLine(MacFace.Ui, 15);
        _field = new LineTextBox
        {
            Style = (Style)Application.Current.Resources["WebInputTextBox"],
            FontFamily = TaltenorFont.Family,
            FontSize = 15,
            Foreground = WebPaint.Brush(Web.Ink),
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = false,
            MaxHeight = lineHeight * MaximumLines,
            // The device-point equivalent of the fixed line box.
            Padding = new Thickness(0, ascent - TaltenorFont.NunitoAscent(15), 0, 0),
            // Inert: the field is no focus stop.
            IsTabStop = !isInert,
        };
        // The accessible frame stops one point above the field's bottom edge.
        _field.AccessibleFrame = () => new global::Windows.Foundation.Rect(
            0,
            0,
            _field.ActualWidth,
            Math.Max(0, _field.ActualHeight - 1));
        // Beyond the five-line height the text scrolls inside the field.
        ScrollViewer.SetVerticalScrollMode(_field, Microsoft.UI.Xaml.Controls.ScrollMode.Auto);
        AutomationProperties.SetName(_field, l["chat.composerAria"]);

        _placeholder = WebSurfaces.Placeholder(l["chat.composerPlaceholder"], 15);
        _placeholder.VerticalAlignment = VerticalAlignment.Top;

        var fieldGrid = new Grid { Margin = new Thickness(0, 2, 0, 11) }; // meet-chat-input-scroll asymmetric padding
        // The placeholder goes in first so the field sits above it and takes the input while the
        // placeholder shows beneath.
        fieldGrid.Children.Add(_placeholder);
        fieldGrid.Children.Add(_field);
        stack.Children.Add(fieldGrid);

        // ---- the action row ---------------------------------------------------------------------------------
        // Attach, a stretching middle column and send, 4pt apart.
        var controls = new Grid { ColumnSpacing = 4 };
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var face = new PaperclipFace(32, 10, 16);
        // The attach menu opens above the composer; ChatAttachMenu builds its items and routes their actions.
        _paperclip = new TaltenorMenuButton(
            face,
            () => ChatAttachMenu.Items(session, l, new ChatAttachMenu.Actions(
                AttachFiles,
                AttachImages,
                onWorkspaceFiles,
                source => PickFromGoogle(session, source, l),
                onFigma,
                onScheduledMeeting)),
            TaltenorMenuEdge.Above,
            10)
        {
            IsTabStop = !isInert,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _paperclip.StateChanged += () => face.SetHovered(_paperclip.IsHovered);
        _paperclip.OpenChanged += onMenuOpenChange;
        AutomationProperties.SetName(_paperclip, l["chat.attachment.menu.label"]);
        AutomationProperties.SetAutomationId(_paperclip, TaltenorIcons.Name(TaltenorIcon.AttachmentMenuPaperclip));
        ToolTipService.SetToolTip(_paperclip, l["chat.attachment.menu.label"]);
        controls.Children.Add(_paperclip);

        _send = new SendButton(36, 15, l);
        _send.Click += (_, _) => Send();
        // The paperclip stays in column 0 by default. The star column between them pushes send to
        // the right edge.
        _send.SetValue(Grid.ColumnProperty, 2);
        controls.Children.Add(_send);

        stack.Children.Add(controls);
        Children.Add(stack);

        // The edge is added last so it draws over the fill and the content; added earlier, the
        // padded stack would cover it.
        Children.Add(_edge);

        // ---- behaviour --------------------------------------------------------------------------------------
        _field.TextChanged += (_, _) =>
        {
            Refresh();
            if (!_isInert) _session.NoteLocalTyping(); // a typing notice for each edit
            DraftChanged?.Invoke(_field.Text);
        };
        _field.GotFocus += (_, _) =>
        {
            Refresh();
            FocusChanged?.Invoke(true);
        };
        _field.LostFocus += (_, _) =>
        {
            Refresh();
            FocusChanged?.Invoke(false);
        };
        _field.KeyDown += (_, args) =>
        {
            // Enter sends; Shift+Enter breaks a line.
            if (args.Key == VirtualKey.Enter)
            {
                args.Handled = true;
                if (IsShiftDown()) BreakLine();
                else Send();
            }
            else if (args.Key == VirtualKey.Escape)
            {
                // Escape only escapes; the caller decides what that means for its surface.
                args.Handled = true;
                onEscape();
            }
        };
        _field.Paste += OnPaste;

        // An inert composer sits behind another surface: it takes no pointer and stays out of the accessibility tree.
        if (isInert)
        {
            IsHitTestVisible = false;
            // Raw view removes the composer from the control and content views of the
            // accessibility tree.
            AutomationProperties.SetAccessibilityView(this, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        }

        Refresh();
    }

    // Fires with the field's text on every change, so every host can keep its draft.
    public event Action<string>? DraftChanged;

    // Fires when the field gains or loses focus.
    public event Action<bool>? FocusChanged;

    public string Draft
    {
        get => _field.Text;
        set
        {
            // Setting the draft raises TextChanged, so Refresh runs, DraftChanged echoes the value
            // back to hosts and, unless inert, a typing notice is sent.
            _field.Text = value;
        }
    }

    /// <summary>
    /// Any focus state other than Unfocused counts, including programmatic focus.
    /// </summary>
    public bool IsFieldFocused => _field.FocusState != FocusState.Unfocused;

    public void FocusField() => _field.Focus(FocusState.Programmatic);

    private void Refresh()
    {
        _placeholder.Visibility = _field.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        bool focused = _field.FocusState != FocusState.Unfocused;
        // A 2pt accent edge when focused, a 1pt tile edge at rest.
        _edge.Stroke = WebPaint.Brush(focused ? Tokens.Colors.Accent : Web.TileEdge);
        _edge.StrokeThickness = focused ? 2 : 1;
        // Send is enabled exactly when the current text passes ChatDraft.CanSend.
        _send.SetEnabled(ChatDraft.CanSend(_field.Text));
    }

    private void Send()
    {
        string draft = _field.Text;
        // Enter and the send button both arrive here, so an unsendable draft is checked again and
        // left in place.
        if (!ChatDraft.CanSend(draft)) return;
        // The field clears as the message goes out.
        _field.Text = "";
        _session.SendMessageAsync(ChatDraft.Body(draft));
    }

    private static bool IsShiftDown()
    {
        return Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
            .HasFlag(global::Windows.UI.Core.CoreVirtualKeyStates.Down);
    }

    private void BreakLine()
    {
        (string text, int caret) = ChatDraft.WithLineBreak(_field.Text, _field.SelectionStart, _field.SelectionLength);
        _field.Text = text;
        // Replacing Text moves the caret, so it is put back where WithLineBreak says, just after
        // the inserted break.
        _field.Select(caret, 0);
    }

    private async void AttachFiles()
    {
        try
        {
            // A null or empty result, as on cancel, shares nothing.
            var paths = await FilePicker.PickManyAsync(this, new[] { "*" }, ChatAttachMenu.LimitHint(_l));
            if (paths is { Count: > 0 }) _session.ShareFiles(paths);
        }
        catch (Exception ex)
        {
            Log.Call("attach files failed: " + Log.Describe(ex));
        }
    }

    private async void AttachImages()
    {
        try
        {
            var paths = await FilePicker.PickManyAsync(this, ChatImagePrep.PickableExtensions, null);
            if (paths is { Count: > 0 }) _session.ShareImages(paths);
        }
        catch (Exception ex)
        {
            Log.Call("attach images failed: " + Log.Describe(ex));
        }
    }

    public static void PickFromGoogle(CallSession session, GoogleImportSource source, Localization l)
    {
        session.PickFromGoogleAsync(source, PendingUploadText.SourceName(source, l), l.FormattingCulture.Name);
    }

    private async void OnPaste(object sender, TextControlPasteEventArgs args)
    {
        try
        {
            await PasteAsync(args);
        }
        catch (Exception ex)
        {
            Log.Call("paste failed: " + Log.Describe(ex));
        }
    }

    private async Task PasteAsync(TextControlPasteEventArgs args)
    {
        DataPackageView content = Clipboard.GetContent();
        if (content.Contains(StandardDataFormats.StorageItems))
        {
            // Handled is set before the first await. After the handler yields it would be too
            // late, and the default text paste would also run.
            args.Handled = true;
            IReadOnlyList<IStorageItem> items = await content.GetStorageItemsAsync();
            // Storage items with no file-system path are skipped. If none has a path, nothing is
            // shared, but the paste is still consumed.
            List<string> paths = items.Select(item => item.Path).Where(path => !string.IsNullOrEmpty(path)).ToList();
            if (paths.Count > 0) _session.ShareDropped(paths);
        }
        else if (content.Contains(StandardDataFormats.Bitmap))
        {
            args.Handled = true;
            if (content.Contains(StandardDataFormats.Text))
            {
                string? text = await content.GetTextAsync();
                // When the clipboard offers a picture and text together, the text wins and the
                // picture is not shared. The text is appended at the end, not at the caret, and
                // the caret moves to the end.
                if (!string.IsNullOrEmpty(text)) { _field.Text += text; _field.Select(_field.Text.Length, 0); return; }
            }
            // Keep the clipboard picture's own alpha: it is re-encoded as PNG.
            string? path = await PastedPicture(content);
            if (path is null) return;
            _session.ShareDropped(new[] { path });
            // When no upload holds this path, the session did not take the picture, so its
            // temporary file is released here. An upload that does hold it keeps the file.
            if (!_session.Uploads.Uploads.Any(upload => upload.File.Path == path)) TemporaryPictures.Release(path);
        }
    }

    // Writes the clipboard picture to a temporary PNG; null when it cannot be read or written.
    internal static async Task<string?> PastedPicture(DataPackageView content)
    {
        string? output = null;
        try
        {
            var reference = await content.GetBitmapAsync();
            using var stream = await reference.OpenReadAsync();
            SoftwareBitmap bitmap = await (await BitmapDecoder.CreateAsync(stream)).GetSoftwareBitmapAsync();
            string folder = TemporaryPictures.NewFolder();
            output = Path.Combine(folder, "image.png");
            // A zero-byte file is written first because StorageFile.GetFileFromPathAsync only
            // opens a file that already exists.
            var file = await StorageFile.GetFileFromPathAsync(await CreateEmpty(output));
            using var target = await file.OpenAsync(FileAccessMode.ReadWrite);
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, target);
            encoder.SetSoftwareBitmap(bitmap);
            await encoder.FlushAsync();
            return output;
        }
        catch (Exception)
        {
            // Once the output path is known, any failure releases its folder so no partial PNG is
            // left behind. If NewFolder itself throws, output is still null and there is nothing
            // to release.
            if (output != null) TemporaryPictures.Release(output);
            return null; // nothing retained
        }
    }

    private static async Task<string> CreateEmpty(string path)
    {
        await File.WriteAllBytesAsync(path, Array.Empty<byte>());
        return path;
    }
}
