using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace Taltenor.App.Windows;

/// <summary>
/// The floating quick-message field: the attachment menu at the left, the
/// text field with its focus ring in the middle and the send button at the
/// right. Enter sends, Escape closes; send is enabled only while the draft
/// can be sent. Pasted files and pictures are shared into the call's chat.
/// </summary>
sealed class FloatingQuickField : Grid
{
    /// <summary>The field's fixed height.</summary>
    public const double FieldHeight = 48;

    private readonly LineTextBox _field;
    private readonly TextBlock _placeholder;
    private readonly SendButton _send;
    private readonly ContinuousRectangle _focusBorder;
    private readonly Localization _l;

    private readonly CallSession _session;
    private readonly System.Action _onClose;

    public FloatingQuickField(CallSession session, Localization l, System.Action onClose,
        System.Action<ChatHandOff> onHandOff, bool animatesIn = true)
    {
        _l = l;
        _session = session;
        _onClose = onClose;
        _focusBorder = new ContinuousRectangle
        {
            Radius = 12,
            StrokeThickness = 2,
        };

        Width = 440;
        Height = FieldHeight;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Bottom;
        AutomationProperties.SetName(this, l["floating.chat"]);

        // The tile's shadow surface.
        var shadowSpec = new ShadowSpec(Web.Shadow(0.5, 0.105), 15, 0, 12);
        var surface = new ContinuousRectangle { Radius = 18, ShapeShadow = shadowSpec };
        Children.Add(surface);

        // Frosted chat surface.
        Children.Add(MaterialSurface.Themed(
            () => MacMaterials.ChatFrost,
            Colors.Ivory, 0.96, SwatchShapeKind.None, 18));

        var content = new Grid
        {
            ColumnSpacing = 6,
            Padding = new Thickness(8),
        };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Children.Add(content);

        // The attachment menu, shown above the button. Files and pictures are
        // picked from disk; the other entries hand the choice off to the caller.
        var paperclip = new PaperclipFace(32, 10, 15);

        // The tint behind the paperclip while the menu is open.
        var menuTint = new ContinuousRectangle { Radius = 10 };
        var attachButton = new Grid
        {
            Width = 32,
            Height = 32,
        };
        attachButton.Children.Add(menuTint);
        attachButton.Children.Add(paperclip);

        var attach = new TaltenorMenuButton(attachButton, () =>
            ChatAttachMenu.Items(session, l, new ChatAttachMenu.Actions(
                () => _ = PickFilesAsync(images: false),
                () => _ = PickFilesAsync(images: true),
                () => onHandOff(new ChatHandOff.WorkspaceFiles()),
                source => onHandOff(new ChatHandOff.Google(source)),
                () => onHandOff(new ChatHandOff.Figma()),
                () => onHandOff(new ChatHandOff.ScheduledMeeting()))),
            // The menu pops above the field.
            TaltenorMenuEdge.Above, 10)
        { VerticalAlignment = VerticalAlignment.Center };
        attach.StateChanged += () => paperclip.SetHovered(attach.IsHovered);
        attach.OpenChanged += open =>
            menuTint.SetFillColor(open ? Colors.Hover : Colors.Hover.Opacity(0), 0);
        AutomationProperties.SetName(attach, l["chat.attachment.menu.label"]);
        AutomationProperties.SetAutomationId(attach,
            TaltenorIcons.Name(TaltenorIcon.Paperclip));
        ToolTipService.SetToolTip(attach, l["chat.attachment.menu.label"]);
        content.Children.Add(attach);

        // The text field on its tinted background.
        var fieldSurface = new Grid { MinHeight = 32 };
        fieldSurface.Children.Add(new ContinuousRectangle
        {
            Radius = 12,
            Fill = WebPaint.Brush(Web.InkAlpha(0.06).OnLight(Web.InkAlpha(0.021))),
        });
        // Pad the text so a single line sits centred in the field.
        (var lineHeight, var baselineOffset) = TaltenorFont.MacLine(MacFace.Ui, 14);
        _field = new LineTextBox
        {
            Style = (Style)Application.Current.Resources["WebInputTextBox"],
            FontFamily = TaltenorFont.Family,
            FontSize = 14,
            Foreground = WebPaint.Brush(Web.Ink),
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        // Top padding centres one line in the 32-high surface. For example, lineHeight 18,
        // baselineOffset 14 and ascent 15 give (32 - 18) / 2 + 14 - 15 = 6.
        _field.Padding = new Thickness(12, (32 - lineHeight) / 2
            + baselineOffset - TaltenorFont.NunitoAscent(14), 12, 0);
        AutomationProperties.SetName(_field, l["chat.composerAria"]);
        _placeholder = WebSurfaces.Text(l["chat.composerPlaceholder"], MacFace.Ui,
            14, Web.InkSubtle);
        // The placeholder never takes pointer input, so clicks always reach the text box.
        _placeholder.IsHitTestVisible = false;
        _placeholder.VerticalAlignment = VerticalAlignment.Center;
        _placeholder.Margin = new Thickness(12, 0, 12, 0);
        // The placeholder is kept out of the accessibility tree because the field already carries
        // its own name.
        AutomationProperties.SetAccessibilityView(_placeholder, AccessibilityView.Raw);
        fieldSurface.Children.Add(_placeholder);
        fieldSurface.Children.Add(_field);
        _focusBorder.Stroke = WebPaint.Brush(Colors.Accent);
        _focusBorder.Visibility = Visibility.Collapsed;
        // Added last so the focus ring draws over both the placeholder and the text.
        fieldSurface.Children.Add(_focusBorder);
        Grid.SetColumn(fieldSurface, 1);
        content.Children.Add(fieldSurface);

        _send = new SendButton(32, 14, l)
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        _send.Click += (_, _) => Send();
        Grid.SetColumn(_send, 2);
        content.Children.Add(_send);

        // Show the placeholder while empty, enable send on sendable text and
        // report local typing.
        _field.TextChanged += (_, _) =>
        {
            // The placeholder goes by length alone. Whitespace hides it even when CanSend keeps
            // send disabled.
            _placeholder.Visibility = _field.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            _send.SetEnabled(ChatDraft.CanSend(_field.Text));
            // This runs on every text change, including the clear in Send and writes through the
            // Text property.
            _session.NoteLocalTyping();
        };

        // The accent ring shows while the field is focused.
        _field.GotFocus += (_, _) =>
        {
            _focusBorder.Visibility = Visibility.Visible;
        };
        _field.LostFocus += (_, _) =>
        {
            _focusBorder.Visibility = Visibility.Collapsed;
        };

        _field.KeyDown += OnKeyDown;
        _field.Paste += OnPaste;

        // Send starts disabled because TextChanged only runs once the text actually changes.
        _send.SetEnabled(false);
        if (animatesIn)
        {
            // Start values are set before the first frame so the field never shows at its resting
            // place before sliding in.
            ChatMotion.Set(this, "Opacity", 0);
            ChatMotion.Set(this, "Y", 10);
            Loaded += (_, _) =>
            {
                Appear();
                // Focus is taken on load so typing goes straight into the field.
                _field.Focus(FocusState.Programmatic);
            };
        }
        else
        {
            Loaded += (_, _) => _field.Focus(FocusState.Programmatic);
        }
    }

    public string Text
    {
        get => _field.Text;
        set => _field.Text = value;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new FieldGroupPeer(this);

    private sealed class FieldGroupPeer(FloatingQuickField owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;

        protected override string GetClassNameCore() => nameof(FloatingQuickField);

        protected override bool IsControlElementCore() => true;

        protected override bool IsContentElementCore() => true;

        protected override global::Windows.Foundation.Rect GetBoundingRectangleCore()
            => AutomationFrames.Whole(owner) is { } frame ? frame : base.GetBoundingRectangleCore();
    }

    private void Appear()
    {
        ChatMotion.Run(this, "Opacity", 1, 0.3, 0, MotionCurves.EaseOut);
        ChatMotion.Run(this, "Y", 0, 0.3, 0, MotionCurves.EaseOut);
    }

    // Enter sends, Escape closes.
    private void OnKeyDown(object sender, KeyRoutedEventArgs args)
    {
        switch (args.Key)
        {
            case VirtualKey.Enter:
                // The key is marked handled so it goes no further than the field.
                args.Handled = true;
                Send();
                break;
            case VirtualKey.Escape:
                args.Handled = true;
                _onClose();
                break;
        }
    }

    // A draft that cannot be sent is ignored.
    private void Send()
    {
        // The text is passed on unchanged; CanSend alone decides whether it goes out.
        var trimmed = _field.Text;
        if (!ChatDraft.CanSend(trimmed))
            return;

        // The field is cleared before the send starts, so a second Enter finds an empty draft. The
        // send itself runs unawaited.
        _field.Text = "";
        _ = _session.SendMessageAsync(trimmed);
    }

    // Copied files are shared by their paths; a pasted picture without text
    // is saved to a temporary file and shared. Anything else pastes as usual.
    private async void OnPaste(object sender, TextControlPasteEventArgs args)
    {
        // An exception escaping an async void handler would surface on the UI thread, so every
        // failure ends in the log instead.
        try
        {
            var content = Clipboard.GetContent();
            if (content.Contains(StandardDataFormats.StorageItems))
            {
                // Handled must be set before the first await. Once the handler yields, the paste
                // has already gone ahead.
                args.Handled = true;
                var items = await content.GetStorageItemsAsync();
                var paths = items.Select(item => item.Path)
                    .Where(path => !string.IsNullOrEmpty(path)).ToList();
                if (paths.Count > 0)
                    _session.ShareDropped(paths);
                return;
            }
            // A bitmap is only taken when the clipboard holds no text; with text present, the text
            // pastes as usual.
            if (!content.Contains(StandardDataFormats.Text) && content.Contains(StandardDataFormats.Bitmap))
            {
                args.Handled = true;
                var picturePath = await ChatComposer.PastedPicture(content);
                if (picturePath != null)
                {
                    _session.ShareDropped([picturePath]);
                    // Release the temporary picture unless an upload took it over.
                    if (!_session.Uploads.Uploads.Any(upload => upload.File.Path == picturePath))
                        TemporaryPictures.Release(picturePath);
                }
            }
        }
        catch (Exception ex)
        {
            Taltenor.Core.App.Log.Call("paste failed: " + Taltenor.Core.App.Log.Describe(ex));
        }
    }

    /// <summary>
    /// Picks one or more files (or pictures) from disk and shares them into
    /// the call's chat. A failed pick is logged.
    /// </summary>
    private async Task PickFilesAsync(bool images)
    {
        try
        {
            var paths = images
                ? await FilePicker.PickManyAsync(this, ChatImagePrep.PickableExtensions)
                : await FilePicker.PickManyAsync(this, ["*"], ChatAttachMenu.LimitHint(_l));

            // A cancelled or empty pick shares nothing.
            if (paths is not { Count: > 0 })
            {
                return;
            }

            if (images) _session.ShareImages(paths);
            else _session.ShareFiles(paths);
        }
        catch (Exception ex)
        {
            Taltenor.Core.App.Log.Call("attach failed: " + Taltenor.Core.App.Log.Describe(ex));
        }
    }
}
