using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.Windows;

internal static partial class ReportModal
{
    private sealed partial class Form
    {
        /// <summary>
        /// The attachment field: the button that picks a file while none is chosen, else the chosen file's
        /// row (its mark, name and a remove button). The focus target follows what is shown, and the row
        /// carries the field's error as its help text.
        /// </summary>
        private void DrawAttachment(string? attachmentError)
        {
            // The field is rebuilt from scratch on every Paint. The controls here are always fresh
            // instances.
            _attachment.Children.Clear();
            if (_file is not { } file)
            {
                var choose = new WebButton
                {
                    Variant = WebButtonVariant.Secondary,
                    Size = WebControlSize.Sm,
                    Icon = TaltenorIcon.Paperclip,
                    Title = _l["settings.profile.upload"],
                    Localization = _l,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    IsEnabled = !_isSending,
                };
                choose.Pressed += () => _ = ChooseFileAsync();
                // An empty help text clears a previous error from the control.
                AutomationProperties.SetHelpText(choose, attachmentError ?? "");
                AutomationProperties.SetLabeledBy(choose, _attachmentLabel);
                _attachment.Children.Add(choose);
                // _attachmentFocus always points at a control that is currently shown.
                // FocusAttachment relies on it.
                _attachmentFocus = choose;
                return;
            }
            var row = new AttachmentRow { ColumnSpacing = 10 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new FileTypeSquare(file.Name, file.MimeType, 30, 8));
            var name = WebSurfaces.Text(file.Name, MacFace.Ui, 14, Web.Ink, 500);
            name.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            var remove = new WebIconButton(_l["chat.attachment.dismiss"], TaltenorIcon.Close, WebControlSize.Sm) { IsEnabled = !_isSending };
            // Removing clears the refusal too. Paint then swaps the row for the choose button, and
            // FocusAttachment moves focus to it. Without that step, focus would be left on the
            // removed button.
            remove.Click += (_, _) =>
            {
                _file = null;
                _refusal = null;
                Paint();
                FocusAttachment();
            };
            Grid.SetColumn(remove, 2);
            row.Children.Add(remove);
            AutomationProperties.SetName(row, file.Name);
            AutomationProperties.SetHelpText(row, attachmentError ?? "");
            _attachment.Children.Add(row);
            // While a file is shown, the remove button is the field's focus target.
            _attachmentFocus = remove;
        }
    }
}
