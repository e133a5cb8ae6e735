/*
 * Builds the feedback report modal: a workspace picker, a multi-line description editor, an
 * attachment row and a form-level error line, plus a success view shown once a report is sent.
 * Create builds a Form, which keeps all of its state in fields and can start from a Start value
 * that restores an earlier description, file, refusal or sent state. Redraw rebuilds the body for
 * the current phase and re-applies localized strings, while Paint pushes error, busy and
 * placeholder state onto the controls after each change. Submit checks the description, sends it
 * with any prepared file through the workspaces API, and turns each handled failure into an
 * attachment refusal or a form error, announcing results to assistive technology. The nested
 * editor, scroller and row types adjust RichEditBox behaviour and the frames that UI Automation
 * reports.
 */
namespace Taltenor.App.Windows;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using static Taltenor.Core.Windows.ReportForm;
using static Taltenor.Core.Windows.ReportForm.Failure;
using static Taltenor.Core.Windows.ReportForm.Start;

internal static partial class ReportModal
{
    /// <summary>
    /// Returns only the modal; the Form stays reachable through the handlers it wires onto its own
    /// controls. A null start is treated as Empty, which matches none of the switch cases in the
    /// constructor, so the form opens blank.
    /// </summary>
    public static WebModal Create(
        IReadOnlyList<Workspace> workspaces,
        string? initialWorkspaceId,
        WorkspacesAPI api,
        Localization l,
        Start? start = null) =>
        new Form(workspaces, initialWorkspaceId, api, l, start ?? new Empty()).Modal;

    /// <summary>
    /// Loaded once, on first use, and then shared by every DescriptionEditor. The template reduces
    /// the RichEditBox to a single ScrollViewer named ContentElement, with no border, background or
    /// system focus visual. Horizontal scrolling and zoom are off, so long lines wrap instead of
    /// scrolling sideways. Text scaling is off, so the fixed line pitch and height set in
    /// DescriptionEditor hold.
    /// </summary>
    private static readonly Lazy<Style> DescriptionStyle =
        new(() => (Style)XamlReader.Load("""
            <Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="RichEditBox">
                <Setter Property="Background" Value="Transparent" />
                <Setter Property="BorderThickness" Value="0" />
                <Setter Property="MinWidth" Value="0" />
                <Setter Property="MinHeight" Value="0" />
                <Setter Property="UseSystemFocusVisuals" Value="False" />
                <Setter Property="IsTextScaleFactorEnabled" Value="False" />
                <Setter Property="Template">
                    <Setter.Value>
                        <ControlTemplate TargetType="RichEditBox">
                            <Grid Background="Transparent">
                                <ScrollViewer x:Name="ContentElement" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                                    Margin="{TemplateBinding Padding}"
                                    HorizontalScrollMode="Disabled" HorizontalScrollBarVisibility="Disabled"
                                    VerticalScrollMode="Auto" VerticalScrollBarVisibility="Auto"
                                    ZoomMode="Disabled" IsTabStop="False"
                                    AutomationProperties.AccessibilityView="Raw" />
                            </Grid>
                        </ControlTemplate>
                    </Setter.Value>
                </Setter>
            </Style>
            """));

    private sealed partial class Form
    {
        private readonly WorkspacesAPI _api;
        private readonly Localization _l;
        private readonly WorkspacePickerField _picker;
        private readonly DescriptionEditor _description;
        private readonly TextBlock _placeholder;
        private readonly FieldControlSurface _descriptionSurface;
        private readonly TextBlock _workspaceLabel;
        private readonly TextBlock _descriptionLabel;
        private readonly TextBlock _attachmentLabel;
        private readonly TextBlock _descriptionError;
        private readonly TextBlock _attachmentError;
        private readonly TextBlock _formError;
        private readonly WebButton _cancel;
        private readonly WebButton _send;
        private readonly Grid _host = new();
        private readonly StackPanel _attachment = new();
        private readonly StackPanel _fields = new() { Spacing = 18 };
        private readonly StackPanel _form = new() { Padding = new(2) };
        /// <summary>
        /// Set by a successful file check, or restored from an Attached start; cleared when the
        /// server refuses the file.
        /// </summary>
        private PreparedFile? _file;
        /// <summary>
        /// The control DrawAttachment last chose to receive focus; FocusAttachment compares against
        /// it to skip stale targets.
        /// </summary>
        private Control? _attachmentFocus;
        /// <summary>
        /// The last description text the form reacted to, so TextChanged events that leave the text
        /// as it was do not clear the error or repaint.
        /// </summary>
        private string _shownText = "";
        private string? _descriptionErrorText;
        /// <summary>
        /// An attachment refusal, kept apart from _file so the row can show why a file was not
        /// accepted.
        /// </summary>
        private AttachmentRefusal? _refusal;
        private string? _formErrorText;
        private bool _isSending;
        private bool _isSent;
        /// <summary>
        /// While set, losing focus does not drop the description ring, and text edits repaint the
        /// ring as focused. Only a PaintDescription(false) call clears it.
        /// </summary>
        private bool _keepsInitialRing;

        public Form(
            IReadOnlyList<Workspace> workspaces,
            string? initialWorkspaceId,
            WorkspacesAPI api,
            Localization l,
            Start start)
        {
            _api = api;
            _l = l;
            // Picks the given workspace id, else the first workspace's id, else an empty id when
            // the list is empty.
            _picker = new(
                workspaces,
                initialWorkspaceId ?? workspaces.FirstOrDefault()?.Id ?? "",
                l);

            _description = new();
            // The placeholder sits over the editor in the same scroller grid. The margin lines it
            // up with the editor's text inset.
            _placeholder = WebSurfaces.Text(
                "", MacFace.Ui, 14, Web.InkDisabled, wrap: false);
            _placeholder.Margin = new(14, 12, 14, 0);
            _placeholder.VerticalAlignment = VerticalAlignment.Top;
            // Clicks on the placeholder pass through to the editor below it, and the Raw view
            // keeps screen readers from reading the placeholder as separate text.
            _placeholder.IsHitTestVisible = false;
            AutomationProperties.SetAccessibilityView(_placeholder, AccessibilityView.Raw);

            var scroller = new DescriptionScroller();
            scroller.Children.Add(_description);
            scroller.Children.Add(_placeholder);
            _descriptionSurface = new(scroller);
            // The editor's automation peer calls this to decide whether its frame should grow to
            // cover the focus or error ring.
            _description.ShowsRing = () =>
                _descriptionSurface.IsFocused || _descriptionSurface.IsInvalid;

            _description.GotFocus += (_, _) => PaintDescription(true);
            _description.LostFocus += (_, _) =>
            {
                if (!_keepsInitialRing) PaintDescription(false);
            };
            // RichEditBox can raise TextChanged without a text change. Comparing against
            // _shownText makes only real edits clear the description error.
            _description.TextChanged += (_, _) =>
            {
                var current = _description.Text;
                if (current == _shownText) return;
                _shownText = current;
                _descriptionErrorText = null;
                // The ring stays lit for a focused editor or during the initial-ring phase, and
                // drops otherwise.
                PaintDescription(_description.FocusState != FocusState.Unfocused || _keepsInitialRing);
                Paint();
            };

            _workspaceLabel = Label();
            _descriptionLabel = Label();
            _attachmentLabel = Label();
            _descriptionError = ErrorLine();
            _attachmentError = ErrorLine();
            _formError = WebSurfaces.Text(
                "", MacFace.Ui, 12, Web.DangerText, wrap: true);
            _formError.Margin = new(0, 16, 0, 0);
            // Assertive, so form-level failures interrupt a screen reader; the field error lines
            // use Polite.
            LiveRegion.Set(_formError, AutomationLiveSetting.Assertive);

            // The workspace field has no error line, so its panel holds only a label and the
            // picker.
            _fields.Children.Add(Field(_workspaceLabel, _picker, null));
            _fields.Children.Add(Field(_descriptionLabel, _descriptionSurface, _descriptionError));
            _fields.Children.Add(Field(_attachmentLabel, _attachment, _attachmentError));
            _form.Children.Add(_fields);
            _form.Children.Add(_formError);

            _cancel = new()
            {
                Variant = WebButtonVariant.Secondary,
                Localization = l,
            };
            _send = new() { Localization = l };
            // The handler runs only when pressed, after the constructor has set Modal.
            _cancel.Pressed += () => Modal?.RequestClose();
            _send.Pressed += Submit;

            // Restores a reopened form. Description text is written to _shownText as well, so the
            // TextChanged raised by setting Text does not clear a restored error or refusal.
            switch (start)
            {
                case DescriptionMissing missing:
                    _descriptionErrorText = missing.Error;
                    break;
                case Attached attached:
                    _description.Text = attached.Description;
                    _shownText = attached.Description;
                    _file = attached.File;
                    break;
                case Refused refused:
                    _description.Text = refused.Description;
                    _shownText = refused.Description;
                    _refusal = refused.Refusal;
                    break;
                case Sent:
                    _isSent = true;
                    break;
            }
            _descriptionErrorText = start is DescriptionMissing m ? m.Error : _descriptionErrorText;

            // isSuccess follows _isSent, so a form reopened in the Sent state opens as a success
            // modal.
            Modal = new(title: l["feedback.report.title"], size: WebModalSize.Md,
                isSuccess: _isSent, localization: l);
            Modal.Body.Children.Add(_host);

            // Focus is queued on the dispatcher so it runs after the load pass. It is skipped in
            // the sent state, where the editor is not in the tree.
            Modal.Loaded += (_, _) =>
            {
                if (!_isSent)
                {
                    Modal.DispatcherQueue.TryEnqueue(() => _description.Focus(FocusState.Programmatic));
                }
            };
            // Lights the description ring before the editor holds focus, and keeps it lit until a
            // PaintDescription(false) call.
            _keepsInitialRing = true;
            PaintDescription(true);
            Redraw();

            // Redraw re-reads every string from _l, so it is the callback passed along with the
            // modal and localization.
            LocalizationEnvironment.Follow(Modal, l, Redraw);
        }

        public WebModal Modal { get; }

        /// <summary>
        /// The invalid flag follows _descriptionErrorText on every call, so the ring colour stays
        /// in step with the error line. Passing false also ends the initial-ring phase.
        /// </summary>
        private void PaintDescription(bool focused)
        {
            _descriptionSurface.IsFocused = focused;
            _descriptionSurface.IsInvalid = _descriptionErrorText is not null;
            if (!focused) _keepsInitialRing = false;
        }

        /// <summary>
        /// Labels are hidden from automation as separate text; the description's label is applied
        /// to the editor as its name in Redraw.
        /// </summary>
        private static TextBlock Label()
        {
            var text = WebSurfaces.Text("", MacFace.Ui, 13, Web.InkSubtle, wrap: false);
            AutomationProperties.SetAccessibilityView(text, AccessibilityView.Raw);
            return text;
        }

        private static TextBlock ErrorLine()
        {
            var text = WebSurfaces.Text("", MacFace.Ui, 12, Web.DangerText, wrap: true);
            LiveRegion.Set(text, AutomationLiveSetting.Polite);
            return text;
        }

        private static StackPanel Field(TextBlock label, FrameworkElement control, TextBlock? error)
        {
            var panel = new StackPanel { Spacing = 7 };
            panel.Children.Add(label);
            panel.Children.Add(control);
            if (error is not null) panel.Children.Add(error);
            return panel;
        }

        /// <summary>
        /// Rebuilds the body from scratch for the current phase. The sent view gets an empty
        /// footer, since it carries its own Close button, and returns before Paint, so busy state
        /// is not re-applied there.
        /// </summary>
        private void Redraw()
        {
            Modal.UpdateHeader(_l["feedback.report.title"]);
            _host.Children.Clear();
            if (_isSent)
            {
                Modal.SetFooter(Array.Empty<UIElement>());
                _host.Children.Add(SentView());
                return;
            }
            _workspaceLabel.Text = _l["feedback.report.workspaceLabel"];
            _descriptionLabel.Text = _l["feedback.report.descriptionLabel"];
            _attachmentLabel.Text = _l["feedback.report.attachmentLabel"];
            _placeholder.Text = _l["feedback.report.descriptionPlaceholder"];
            AutomationProperties.SetName(_description, _l["feedback.report.descriptionLabel"]);
            _cancel.Title = _l["common.cancel"];
            _send.Title = _l["feedback.report.send"];
            Modal.SetFooter(_cancel, _send);
            _host.Children.Add(_form);
            Paint();
        }

        /// <summary>
        /// Pushes all state fields onto the controls; each field maps to visibility, text or
        /// enabled state only, so Paint can run after any change in any order.
        /// </summary>
        private void Paint()
        {
            // Shown only for an empty description; whitespace counts as text and hides it.
            _placeholder.Visibility = _description.Text.Length == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            _descriptionError.Text = _descriptionErrorText ?? "";
            _descriptionError.Visibility = _descriptionErrorText is null
                ? Visibility.Collapsed
                : Visibility.Visible;
            // Help text carries the description error, so a screen reader hears it with the
            // editor's name.
            AutomationProperties.SetHelpText(_description, _descriptionErrorText ?? "");
            _descriptionSurface.IsInvalid = _descriptionErrorText is not null;
            // A null result means no refusal message, and the attachment error line collapses.
            var attachmentError = AttachmentError(_refusal, _l);
            _attachmentError.Text = attachmentError ?? "";
            _attachmentError.Visibility = attachmentError is null
                ? Visibility.Collapsed
                : Visibility.Visible;
            _formError.Text = _formErrorText ?? "";
            _formError.Visibility = _formErrorText is null
                ? Visibility.Collapsed
                : Visibility.Visible;
            // While sending, the fields ignore input, the editor is read-only and Cancel is
            // disabled; the Send button shows loading instead.
            _fields.IsHitTestVisible = !_isSending;
            _description.IsReadOnly = _isSending;
            _cancel.IsEnabled = !_isSending;
            _send.IsLoading = _isSending;
            Modal.IsBusy = _isSending;
            // Receives the refusal message so the row can draw its own error state.
            DrawAttachment(attachmentError);
        }

        /// <summary>
        /// A null path means the picker was dismissed, and the current file and refusal stay as
        /// they were.
        /// </summary>
        private async Task ChooseFileAsync()
        {
            var path = await FilePicker.PickOneAsync(_host);
            if (path is null) return;
            // Both results replace the current ones, so picking a new file drops an earlier file
            // or refusal.
            var (prepared, refused) = Check(path);
            _file = prepared;
            _refusal = refused;
            Paint();
            // Focus moves after Paint because Paint redraws the attachment row, which may change
            // _attachmentFocus.
            FocusAttachment();
            if (refused is not null)
                Announce(AttachmentError(refused, _l) ?? "");
        }

        /// <summary>
        /// Focus is deferred until the redrawn row is in the tree. The check inside skips a target
        /// that a later Paint replaced or that has left the visual tree.
        /// </summary>
        private void FocusAttachment()
        {
            if (_attachmentFocus is not { } target) return;
            _host.DispatcherQueue.TryEnqueue(() =>
            {
                if (target == _attachmentFocus && target.XamlRoot is not null)
                    target.Focus(FocusState.Programmatic);
            });
        }

        /// <summary>
        /// Raised from the host's peer; a null peer means no announcement. ImportantMostRecent lets
        /// a new message replace a pending one that shares the same activity id.
        /// </summary>
        private void Announce(string message)
        {
            var peer = FrameworkElementAutomationPeer.FromElement(_host);
            peer?.RaiseNotificationEvent(
                AutomationNotificationKind.Other,
                AutomationNotificationProcessing.ImportantMostRecent, message, "taltenor.report");
        }

        /// <summary>
        /// Returns at once while a send is in flight, so repeated presses send one report.
        /// </summary>
        private async void Submit()
        {
            if (_isSending) return;
            // A null result means no usable description. It sets the localized error and returns
            // focus to the editor without sending.
            var text = TrimmedDescription(_description.Text);
            _descriptionErrorText = text is null
                ? _l["feedback.report.errorDescription"] : null;
            if (text is null)
            {
                Paint();
                _description.Focus(FocusState.Programmatic);
                return;
            }
            // Clears any earlier form error before the new attempt, and Paint puts the form into
            // its busy state.
            _formErrorText = null;
            _isSending = true;
            Paint();
            var body = Body(_picker.Selection, text, _l);
            try
            {
                await _api.SendReportAsync(body, _file);
                _isSending = false;
                _isSent = true;
                // Set here because the sent branch of Redraw returns before Paint, which would
                // otherwise reset the busy flag.
                Modal.IsBusy = false;
                Redraw();
                Announce(_l["feedback.report.sentTitle"]);
            }
            catch (Exception cause) when (cause is APIError or
                HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
            {
                _isSending = false;
                switch (Read(cause, _l))
                {
                    case FileRefused refused:
                        // A refused file is dropped, so a retry sends without it unless the user
                        // picks another file.
                        _file = null;
                        _refusal = refused.Refusal;
                        Announce(AttachmentError(_refusal, _l) ?? "");
                        break;
                    case FormError form:
                        _formErrorText = form.Message;
                        Announce(form.Message);
                        break;
                }
                // Paint after either case lifts the busy state, because _isSending is already
                // false.
                Paint();
            }
        }

        /// <summary>
        /// Builds the success view: a 52-pixel circle tinted with the success colour at 14% opacity
        /// holding a check icon, a level-2 heading and a centred Close button.
        /// </summary>
        private FrameworkElement SentView()
        {
            var panel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new(8, 0, 8, 4),
            };
            var mark = new Grid { Width = 52, Height = 52, HorizontalAlignment = HorizontalAlignment.Center };
            mark.Children.Add(new CircleShape { Fill = WebPaint.Brush(Colors.Success.Opacity(0.14)) });
            var check = IconView.Create(TaltenorIcon.Check, 20, Web.SuccessText);
            check.HorizontalAlignment = HorizontalAlignment.Center;
            check.VerticalAlignment = VerticalAlignment.Center;
            mark.Children.Add(check);
            // The decorative mark is kept out of the automation tree; the heading carries the
            // message.
            AutomationProperties.SetAccessibilityView(mark, AccessibilityView.Raw);
            panel.Children.Add(mark);
            var title = WebSurfaces.Text(
                _l["feedback.report.sentTitle"], MacFace.Ui, 17, Web.Ink, 600, wrap: false);
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.Margin = new(0, 16, 0, 0);
            AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
            panel.Children.Add(title);
            var close = new WebButton
            {
                Title = _l["common.close"],
                Variant = WebButtonVariant.Secondary,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new(0, 22, 0, 0),
                Localization = _l,
            };
            close.Pressed += Modal.RequestClose;
            panel.Children.Add(close);
            close.Loaded += (_, _) => close.HorizontalAlignment = HorizontalAlignment.Center;
            return panel;
        }
    }

    /// <summary>
    /// A full-width pick button with three columns: the paperclip icon and the hint size to their
    /// content, and the title takes the rest. The hint is never trimmed, so a long title gives up
    /// space first.
    /// </summary>
    private sealed class ChooseButton : PlainButton
    {
        public ChooseButton(string title, string hint)
        {
            var grid = new Grid { Height = 44, Padding = new(14, 0, 14, 0), ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            var paperclip = new IconView(TaltenorIcon.Paperclip, 16)
            {
                Token = Web.InkSubtle,
                VerticalAlignment = VerticalAlignment.Center,
            };
            grid.Children.Add(paperclip);
            var name = WebSurfaces.Text(title, MacFace.Ui, 14, Web.Ink, wrap: false);
            name.VerticalAlignment = VerticalAlignment.Center;
            // Inner texts are hidden from automation as separate elements.
            AutomationProperties.SetAccessibilityView(name, AccessibilityView.Raw);
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);
            var detail = WebSurfaces.Text(hint, MacFace.Ui, 13, Web.InkSubtle, wrap: false);
            detail.VerticalAlignment = VerticalAlignment.Center;
            detail.TextTrimming = TextTrimming.None;
            AutomationProperties.SetAccessibilityView(detail, AccessibilityView.Raw);
            Grid.SetColumn(detail, 2);
            grid.Children.Add(detail);
            Content = grid;
            HorizontalAlignment = HorizontalAlignment.Stretch;
        }
    }

    /// <summary>
    /// An icon-only 32-by-32 remove button. The label is used as both the automation name and the
    /// tooltip, since the button shows no text.
    /// </summary>
    private sealed class RemoveButton : PlainButton
    {
        public RemoveButton(string label)
        {
            var stack = new Grid { Width = 32, Height = 32 };
            stack.Children.Add(new IconView(TaltenorIcon.X, 14)
            {
                Token = Web.InkSubtle,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // The shape is placed over the icon and drawn by FocusRing with a 10 radius in the
            // accent colour.
            var shape = new ContinuousRectangle();
            stack.Children.Add(shape);
            new FocusRing(this, shape, 10, Colors.Accent);
            Content = stack;
            VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(this, label);
            ToolTipService.SetToolTip(this, label);
        }
    }

    /// <summary>A fixed-height plain-text RichEditBox with an exact line pitch.</summary>
    /// <remarks>
    /// The terminal <c>\r</c> that <c>GetText</c> always appends to a rich text
    /// document is dropped, and the remaining paragraph breaks are read as <c>\n</c>.
    /// </remarks>
    private sealed partial class DescriptionEditor : RichEditBox
    {
        /// <summary>
        /// 23 CSS pixels at 96 per inch is 23 × 72 / 96 = 17.25 points, which is
        /// PitchInPrinterPoints.
        /// </summary>
        private const float Pitch = 23; // Line height in CSS pixels.
        // A RichEdit point is 1/72 inch, not a CSS pixel: the same length is 17.25pt.
        private const float PitchInPrinterPoints = 17.25f;
        /// <summary>
        /// Distance in pixels from the top of the field to the first line's baseline.
        /// </summary>
        private const double FirstBaseline = 21;

        public DescriptionEditor()
        {
            Style = DescriptionStyle.Value;
            AcceptsReturn = true;
            TextWrapping = TextWrapping.Wrap;
            FontFamily = TaltenorFont.Family;
            FontSize = 14;
            Foreground = WebPaint.Brush(Web.Ink);
            // Caps input at 5000 characters, and the fixed 132-pixel height leaves longer text to
            // the vertical scroller in the template.
            MaxLength = 5000;
            Height = 132;
            // Formatting shortcuts are off, copies go out as plain text and pastes go through
            // OnPaste, so the document holds plain text only.
            DisabledFormattingAccelerators = DisabledFormattingAccelerators.All;
            ClipboardCopyFormat = RichEditClipboardFormat.PlainText;
            Paste += OnPaste;

            // The control inset plus the Font mapping's text leading.
            const double Leading = 18.058;
            // The top padding is 21 − 18.058 = 2.942, which puts the first baseline 21 pixels
            // down.
            Padding = new(14, FirstBaseline - Leading, 14, 7);
            ApplyPitch();
            // Re-applied on each change so new paragraphs also use the exact pitch.
            TextChanged += (_, _) => ApplyPitch();
        }

        public string Text
        {
            get
            {
                // For example, a document read as "a\rb\r" loses its final \r and is returned as
                // "a\nb".
                Document.GetText(Microsoft.UI.Text.TextGetOptions.None, out var value);
                if (value.EndsWith('\r')) value = value[..^1];
                return value.Replace("\r", "\n", StringComparison.Ordinal);
            }
            set
            {
                // The line spacing is applied again after replacing the whole document, so set
                // text carries the same pitch as typed text.
                Document.SetText(Microsoft.UI.Text.TextSetOptions.None, value);
                ApplyPitch();
            }
        }

        /// <summary>
        /// Asked by the automation peer whether the visible ring surrounds the editor.
        /// </summary>
        public Func<bool>? ShowsRing { get; set; }

        protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

        private sealed partial class Peer : RichEditBoxAutomationPeer, Microsoft.UI.Xaml.Automation.Provider.IValueProvider
        {
            private DescriptionEditor _owner;
            public Peer(DescriptionEditor owner) : base(owner) => _owner = owner;

            public string Value => _owner.Text;

            protected override global::Windows.Foundation.Rect GetBoundingRectangleCore()
            {
                // Without a ring, or without a callback, the base frame is used; with one, the
                // frame grows by 2 on each side to include the ring.
                if (!(_owner.ShowsRing?.Invoke() ?? false)) return base.GetBoundingRectangleCore();
                return FieldFrames.Outset(_owner, base.GetBoundingRectangleCore(), 2, 2);
            }

            public bool IsReadOnly => _owner.IsReadOnly;

            public void SetValue(string value) => _owner.Text = value;

            protected override object? GetPatternCore(PatternInterface patternInterface) =>
                patternInterface == PatternInterface.Value ? this : base.GetPatternCore(patternInterface);
        }

        /// <summary>
        /// Sets an exact 17.25-point spacing on the default paragraph format, which governs new
        /// text, and on a range covering the whole document, which governs existing paragraphs.
        /// Each write is guarded by a check, so a call that finds the pitch already in place
        /// changes nothing.
        /// </summary>
        private void ApplyPitch()
        {
            var document = Document;
            var paragraph = document.GetDefaultParagraphFormat();
            if (paragraph.LineSpacingRule is not Microsoft.UI.Text.LineSpacingRule.Exactly ||
                paragraph.LineSpacing != PitchInPrinterPoints)
            {
                paragraph.SetLineSpacing(Microsoft.UI.Text.LineSpacingRule.Exactly, PitchInPrinterPoints);
                document.SetDefaultParagraphFormat(paragraph);
            }
            var text = document.GetRange(0, Microsoft.UI.Text.TextConstants.MaxUnitCount);
            if (text.ParagraphFormat.LineSpacingRule != Microsoft.UI.Text.LineSpacingRule.Exactly ||
                text.ParagraphFormat.LineSpacing != PitchInPrinterPoints)
            {
                text.ParagraphFormat.SetLineSpacing(
                    Microsoft.UI.Text.LineSpacingRule.Exactly, PitchInPrinterPoints);
            }
        }

        /// <summary>
        /// Marking the event handled stops the built-in paste, which could bring in formatting;
        /// only the clipboard's plain text is typed in.
        /// </summary>
        private async void OnPaste(object sender, TextControlPasteEventArgs e)
        {
            e.Handled = true;
            try
            {
                var data = global::Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
                if (!data.Contains(global::Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text)) return;
                var pasted = await data.GetTextAsync();
                // Line breaks become the \r paragraph breaks the document uses: "a\r\nb\nc" is
                // typed as "a\rb\rc". TypeText replaces the current selection.
                Document.Selection.TypeText(
                    pasted.Replace("\r\n", "\r", StringComparison.Ordinal)
                        .Replace('\n', '\r'));
            }
            catch (Exception)
            {
                // The clipboard is unavailable or its text cannot be read; nothing is pasted.
            }
        }
    }

    /// <summary>The description's scroll box.</summary>
    private sealed partial class DescriptionScroller : Grid
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

        private sealed partial class Peer : FrameworkElementAutomationPeer
        {
            private DescriptionScroller _owner;
            public Peer(DescriptionScroller owner) : base(owner) => _owner = owner;

            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Pane;
            protected override string GetClassNameCore() => "ScrollViewer";
            protected override bool IsControlElementCore() => true;

            protected override global::Windows.Foundation.Rect GetBoundingRectangleCore()
            {
                // Negative offsets shrink the frame by 9 on the left and right and 7 on the top
                // and bottom, scaled; at scale 1 a 300 × 40 frame becomes 282 × 26.
                return FieldFrames.Outset(_owner, base.GetBoundingRectangleCore(), -9, -7);
            }
        }
    }

    /// <summary>The attachment row, exposed as a group.</summary>
    private sealed partial class AttachmentRow : Grid
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

        private sealed partial class Peer : FrameworkElementAutomationPeer
        {
            private AttachmentRow _owner;
            public Peer(AttachmentRow owner) : base(owner) => _owner = owner;

            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
            protected override bool IsControlElementCore() => true;

            protected override global::Windows.Foundation.Rect GetBoundingRectangleCore()
            {
                // Zero offsets replace the reported frame with the element's whole frame, scaled
                // to the root.
                return FieldFrames.Outset(_owner, base.GetBoundingRectangleCore(), 0, 0);
            }
        }
    }

    /// <summary>Outsets an element's whole automation frame, scaled to the root's rasterization.</summary>
    private static class FieldFrames
    {
        /// <summary>
        /// Falls back to the reported rectangle when there is no whole frame or the element has no
        /// XamlRoot. Otherwise the offsets are scaled and width and height are clamped at zero. For
        /// example, a whole frame of (100, 200, 300, 40) with dx = dy = 2 at scale 1.5 becomes (97,
        /// 197, 306, 46).
        /// </summary>
        public static global::Windows.Foundation.Rect Outset(
            FrameworkElement owner, global::Windows.Foundation.Rect reported, double dx, double dy)
        {
            var bounds = AutomationFrames.Whole(owner) is { } whole &&
                owner.XamlRoot is { } root
                    ? (whole, root.RasterizationScale)
                    : ((global::Windows.Foundation.Rect, double)?)null;
            if (bounds is not ({ } b, var scale)) return reported;
            return new(
                b.X - dx * scale,
                b.Y - dy * scale,
                Math.Max(0, b.Width + 2 * dx * scale),
                Math.Max(0, b.Height + 2 * dy * scale));
        }
    }
}
