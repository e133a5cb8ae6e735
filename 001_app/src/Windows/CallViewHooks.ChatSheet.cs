using System.ComponentModel;
using Microsoft.UI.Xaml;

namespace Taltenor.App.Windows;

internal static partial class CallViewHooks
{
    /// <summary>
    /// The call's chat sheet, following the shared chat state while it is in the tree: open or closed, the
    /// composer's focus requests, and a hand-off (files, a meeting, an import) run once and then cleared.
    /// Closing or escaping the sheet closes the chat.
    /// </summary>
    private static void BuildChatSheet(CallViewContext context, ref FrameworkElement view)
    {
        var chat = context.Chat;
        var sheet = new ChatSheet(context.Session, context.Localization, context.RoomName ?? "", chat.IsOpen, chat.Model,
            onClose: chat.Close, onEscape: chat.Close, startsShown: context.Snapshot.Chat is not null);
        void Sync()
        {
            sheet.IsOn = chat.IsOpen;
            if (chat.HandOff is { } handOff)
            {
                // Cleared before it runs, so it runs once; the resulting change calls Sync again,
                // which finds no hand-off.
                chat.HandOff = null;
                sheet.RunHandOff(handOff);
            }
        }
        void OnChatChanged(object? sender, PropertyChangedEventArgs args)
        {
            // Focus requests only focus the composer and never rerun Sync.
            if (args.PropertyName == nameof(CallChat.FocusRequest)) sheet.FocusComposer();
            else Sync();
        }
        // Subscribed only while in the tree; the Sync on load picks up changes made while it was
        // out.
        sheet.Loaded += (_, _) =>
        {
            chat.PropertyChanged += OnChatChanged;
            Sync();
        };
        sheet.Unloaded += (_, _) => chat.PropertyChanged -= OnChatChanged;
        view = sheet;
    }
}
