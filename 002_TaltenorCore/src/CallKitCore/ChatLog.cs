using Taltenor.Core.Observation;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The call's chat: the messages in the order they were written, one copy of each however many
/// ways it arrived, who is typing, the unread count and the bubbles over each author's tile.
/// Main-thread only.
/// </summary>
public sealed class ChatLog : ObservableObject
{
    /// <summary>How long "is typing" lasts without a new typing note.</summary>
    public static readonly TimeSpan TypingLifetime = TimeSpan.FromSeconds(5);

    private readonly TimeProvider _time;
    private readonly Dictionary<string, string> _typing = new(StringComparer.Ordinal);
    private readonly Dictionary<string, UiTimer> _typingExpiry = new(StringComparer.Ordinal);
    private IReadOnlyList<ChatMessage> _messages = [];
    private int _unreadCount;
    private bool _isReading;

    public ChatLog(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        // The bubbles share the clock of the typing timers, so one test clock drives both.
        Bubbles = new BubbleMessageStore(time: _time);
    }

    /// <summary>The messages, oldest first.</summary>
    public IReadOnlyList<ChatMessage> Messages
    {
        get => _messages;
        // Every change assigns a new list and never alters the held one, so a list read earlier
        // stays as it was.
        private set => SetProperty(ref _messages, value);
    }

    /// <summary>Our own identity in the call: our messages are never unread.</summary>
    public string? LocalIdentity { get; set; }

    /// <summary>Told of each message that arrives unread.</summary>
    public Action<ChatMessage>? OnUnread { get; set; }

    /// <summary>The latest message of each author, shown over their tile for a while.</summary>
    public BubbleMessageStore Bubbles { get; }

    /// <summary>Messages from others that arrived while the chat was not being read.</summary>
    public int UnreadCount
    {
        get => _unreadCount;
        private set => SetProperty(ref _unreadCount, value);
    }

    /// <summary>Who is typing now, by user id, with their names.</summary>
    public IReadOnlyDictionary<string, string> Typing => _typing;

    /// <summary>The chat is open and read: what it holds is read, and what arrives stays read.</summary>
    public void SetReading(bool reading)
    {
        _isReading = reading;
        if (reading) UnreadCount = 0;
    }

    /// <summary>
    /// Adds a message that arrived live. One that is already held (the same message sent both
    /// over the call and by the server) replaces the copy held and counts once.
    /// </summary>
    /// <param name="fromChat">Sent from this app's own chat: it is read already.</param>
    /// <param name="fromSelf">Arrived by itself rather than in a history load: it shows as a bubble.</param>
    public void Append(ChatMessage message, bool fromChat, bool fromSelf)
    {
        // A second arrival of the same message goes through Update, so it neither shows another
        // bubble nor counts as unread again.
        if (IndexOf(message.Id) >= 0)
        {
            Update(message);
            return;
        }
        Messages = Inserted(Messages, message);
        if (fromSelf)
            Bubbles.Show(Bubble(message), message.AuthorIdentity);
        // The bubble above is shown even for our own or already read messages; only the unread
        // count and the callback are skipped.
        if (fromChat || message.AuthorIdentity == LocalIdentity || _isReading) return;
        UnreadCount++;
        OnUnread?.Invoke(message);
    }

    /// <summary>Takes in a page of history: new messages join in order, held ones take the server's copy. Nothing becomes unread.</summary>
    public void Merge(IEnumerable<ChatMessage> history)
    {
        var merged = Messages;
        foreach (var message in history)
        {
            // The lookup runs on the list being built, so an id repeated within one page replaces
            // its earlier entry instead of being added twice.
            var index = IndexOf(merged, message.Id);
            merged = index >= 0 ? Replaced(merged, index, message) : Inserted(merged, message);
        }
        // One assignment per page, so one change notification however many messages it holds.
        Messages = merged;
    }

    /// <summary>Replaces the held copy of an edited message; a message not held is ignored.</summary>
    public void Update(ChatMessage message)
    {
        var index = IndexOf(message.Id);
        // Record equality: an identical copy changes nothing and raises no notification.
        if (index < 0 || Messages[index] == message) return;
        // A copy that names no meeting card (the call's relay) keeps the card the server's copy brought.
        if (message.Meeting is null && Messages[index].Meeting is { } card) message = message with { Meeting = card };
        Messages = Replaced(Messages, index, message);
        Bubbles.Update(message.Id, message.IsFigmaAttachment);
    }

    /// <summary>Every message carrying the meeting <paramref name="card"/> names takes its new details.</summary>
    public void UpdateMeeting(MeetingCard card)
    {
        // When no message carries the card, nothing is assigned and no notification is raised.
        if (!Messages.Any(message => message.Meeting?.Id == card.Id)) return;
        Messages = Messages.Select(message => message.Meeting?.Id == card.Id ? message with { Meeting = card } : message).ToList();
    }

    /// <summary>Someone is typing: shown until they send or stay quiet for <see cref="TypingLifetime"/>.</summary>
    public void NoteTyping(string userId, string name)
    {
        // Each note restarts the lifetime. The old timer is disposed first, so only the latest can
        // end the typing.
        if (_typingExpiry.Remove(userId, out var expiry)) expiry.Dispose();
        _typingExpiry[userId] = UiTimer.Start(_time, TypingLifetime, () => StopTyping(userId));
        // A repeated note under the same name only restarts the timer and raises no change.
        if (_typing.TryGetValue(userId, out var shown) && shown == name) return;
        _typing[userId] = name;
        OnPropertyChanged(nameof(Typing));
    }

    /// <summary>The server emptied the room's chat: the messages and their count go, the call goes on.</summary>
    public void ClearHistory()
    {
        Messages = [];
        UnreadCount = 0;
        Bubbles.Clear();
    }

    /// <summary>The call ended: nothing of it is kept.</summary>
    public void Clear()
    {
        ClearHistory();
        // Disposing the timers keeps any from calling StopTyping after the call ended.
        foreach (var expiry in _typingExpiry.Values) expiry.Dispose();
        _typingExpiry.Clear();
        if (_typing.Count > 0)
        {
            _typing.Clear();
            OnPropertyChanged(nameof(Typing));
        }
        LocalIdentity = null;
    }

    private void StopTyping(string userId)
    {
        if (_typingExpiry.Remove(userId, out var expiry)) expiry.Dispose();
        if (_typing.Remove(userId)) OnPropertyChanged(nameof(Typing));
    }

    private int IndexOf(string id) => IndexOf(Messages, id);

    private static int IndexOf(IReadOnlyList<ChatMessage> messages, string id)
    {
        for (var index = 0; index < messages.Count; index++)
            if (messages[index].Id == id) return index;
        return -1;
    }

    /// <summary>After every message written no later than it: same-time messages keep their arrival order.</summary>
    private static List<ChatMessage> Inserted(IReadOnlyList<ChatMessage> messages, ChatMessage message)
    {
        var list = messages.ToList();
        // Times 1, 2, 2, 3 with a new message at 2: the last held message at or before it is index
        // 2, so it goes in at 3, after both 2s. With no earlier message the index is -1 and it
        // goes first.
        var at = list.FindLastIndex(held => held.CreatedAt <= message.CreatedAt) + 1;
        list.Insert(at, message);
        return list;
    }

    private static List<ChatMessage> Replaced(IReadOnlyList<ChatMessage> messages, int index, ChatMessage message)
    {
        var list = messages.ToList();
        list[index] = message;
        return list;
    }

    private static BubbleMessage Bubble(ChatMessage message) => new()
    {
        Id = message.Id,
        Body = message.Body,
        SentAt = message.CreatedAt,
        AttachmentName = message.SharedName,
        PictureCount = message.PictureCount,
        Figma = message.IsFigmaAttachment,
    };
}
