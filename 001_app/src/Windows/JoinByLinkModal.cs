/*
 * Builds the modal for opening a pasted link. `Make` puts a text field, a cancel button and a join
 * button into a `WebModal`. The local variables `errorText` and `isOpening` hold the modal's
 * state, and the two render functions copy that state onto the controls. `Submit` parses the field
 * with `JoinByLink.Read`, awaits `onOpen`, and then either shows the returned failure text or
 * closes the modal. On the first load, clipboard text is passed through `JoinByLink.Prefill` and
 * may fill the field; a supplied `readClipboard` replaces the system clipboard read.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.APIClient;
using Taltenor.Core.DeepLink;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Windows.ApplicationModel.DataTransfer;

namespace Taltenor.App.Windows;

/// <summary>The join-by-link modal: a link pasted by hand, opened on submit; a failed open keeps
/// the text and shows the reason.</summary>
internal static class JoinByLinkModal
{
  public static WebModal Make(
    Localization l,
    Func<DeepLinkRoute, Task<string?>> onOpen,
    Action close,
    Func<Task<string?>>? readClipboard = null)
  {
    var modal = new WebModal(l["workspace.joinByLink.title"], localization: l);
    modal.CloseRequested += close;

    // The local functions below capture these two variables, and `RenderContent` is the only place
    // they reach the controls, so every change to them must be followed by a call to it.
    string? errorText = null;
    var isOpening = false;

    var field = new WebInput();
    field.FocusOnAppear();
    modal.Body.Children.Add(field);

    var cancel = new WebButton { Variant = WebButtonVariant.Ghost };
    cancel.Pressed += modal.RequestClose;
    var join = new WebButton { Localization = l };

    modal.SetFooter(cancel, join);
    modal.DefaultButton = join;

    // Only localized strings are set here, so `Follow` can rerun this whenever the language
    // changes without touching the typed text or the error.
    void RenderSheet()
    {
      modal.UpdateHeader(l["workspace.joinByLink.title"]);
      field.Placeholder = l["workspace.joinByLink.placeholder"];
      cancel.Title = l["common.cancel"];
      join.Title = l["workspace.joinByLink.submit"];
    }

    void RenderContent()
    {
      field.ErrorText = errorText;
      // Join is enabled only when the text has a non-whitespace character: "   " leaves it
      // disabled, while " x " enables it.
      join.IsEnabled = field.Text.TrimmingWhitespaces().Length > 0;
      join.IsLoading = isOpening;
      modal.IsBusy = isOpening;
    }

    async void Submit()
    {
      // `isOpening` is passed in as well. A returned message is shown under the field, and a null
      // route with no message leaves everything unchanged.
      var (route, failure) = JoinByLink.Read(field.Text, isOpening, l);
      if (failure is { } message)
      {
        errorText = message;
        RenderContent();
        return;
      }
      if (route == null) return;

      // `isOpening` is set before the await so the button shows loading and the modal is busy
      // while `onOpen` runs; `onOpen` yields null on success or a message on failure.
      isOpening = true;
      RenderContent();
      var opened = await onOpen(route);
      isOpening = false;
      if (opened is { } openFailure)
      {
        // A failed open shows the reason, and the input keeps the pasted text.
        errorText = openFailure;
        RenderContent();
      }
      else
      {
        RenderContent();
        modal.RequestClose();
      }
    }

    // Any edit clears the error shown for the previous text.
    field.TextChanged += _ =>
    {
      errorText = null;
      RenderContent();
    };
    // Pressing submit in the field and pressing the join button both go through the same `Submit`.
    field.Submitted += Submit;
    join.Pressed += Submit;

    Func<Task<string?>> read = readClipboard ?? ReadClipboardAsync;

    async Task PrefillFromClipboard()
    {
      var prefill = JoinByLink.Prefill(await read());
      if (prefill != null)
      {
        field.Text = prefill;
        RenderContent();
      }
    }

    // Prefill once on first load: a failed clipboard read simply skips the prefill.
    RoutedEventHandler? onLoaded = null;
    // The handler is stored in a variable first so that it can unsubscribe itself from inside its
    // own body.
    onLoaded = (_, __) =>
    {
      modal.Loaded -= onLoaded;
      // The prefill task is discarded, so the modal appears without waiting for the clipboard.
      _ = PrefillFromClipboard();
    };
    modal.Loaded += onLoaded;

    RenderSheet();
    RenderContent();
    modal.Follow(l, RenderSheet);
    return modal;
  }

  /// <summary>
  /// Returns the clipboard text only when the content offers the standard text format; any
  /// exception from the clipboard becomes null.
  /// </summary>
  private static async Task<string?> ReadClipboardAsync()
  {
    try
    {
      var content = Clipboard.GetContent();
      return content.Contains(StandardDataFormats.Text) ? await content.GetTextAsync() : null;
    }
    catch (Exception)
    {
      return null;
    }
  }
}
