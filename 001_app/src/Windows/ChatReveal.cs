namespace Taltenor.App.Windows;

/// <summary>
/// How a chat pane shows or hides its rows: they cascade in, slide out, or drop at once. The sheet
/// names the same three for its own turns — revealing the messages, starting closed, and evicting them
/// when it docks.
/// </summary>
public enum ChatReveal
{
    Add,
    Remove,
    RemoveImmediately,

    /// <summary>
    /// These share the values above, so a switch can list only one name for each value.
    /// </summary>
    RevealMessages = Add,
    Closed = Remove,
    Evicted = RemoveImmediately,
}
