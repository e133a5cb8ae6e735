using System;
using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.APIClient;
using Taltenor.Core.Observation;
using Taltenor.Core.Presence;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The people knocking to get into this room, waiting to be let in, with the
/// photos known for them.
/// </summary>
public sealed class KnockRequests : ObservableObject
{
    /// <summary>
    /// The placeholder that SentenceParts splits a template around.
    /// </summary>
    public const string NameSlot = "@@name@@";

    /// <summary>
    /// How long the photos are trusted once read.
    /// </summary>
    public static readonly TimeSpan PhotosLifetime = TimeSpan.FromMinutes(5);

    private ValueList<Request> _pending = ValueList<Request>.Empty;

    public ValueList<Request> Pending
    {
        get => _pending;
        private set => SetProperty(ref _pending, value, nameof(Pending));
    }

    /// <summary>
    /// Their photos, by the user they stand for.
    /// </summary>
    public IReadOnlyDictionary<string, string> Photos { get; private set; } = new Dictionary<string, string>();

    /// <summary>
    /// Whose knock has already been announced: one announcement per person.
    /// </summary>
    private readonly HashSet<string> _announced = [];

    private (string workspaceId, DateTimeOffset read)? _photosRead;

    /// <summary>
    /// Takes in a knock for this room, returning whether this person's knock
    /// is new. Knocks for another room, or without a user id, are ignored.
    /// </summary>
    public bool Receive(PresenceEvents.Knock knock, string? roomId)
    {
        if (roomId is null
            || knock.RoomId != roomId
            || string.IsNullOrEmpty(knock.UserId))
        {
            return false;
        }

        // Added before the pending check, so the result says whether this person has been
        // announced, not whether a request was added.
        var isNew = _announced.Add(knock.UserId);
        // A repeated knock adds no second request, and the name from the first knock is kept.
        if (!Pending.Any(request => request.UserId == knock.UserId))
        {
            Pending = Pending.Append(new Request(knock.UserId, NameOf(knock))).ToValueList();
        }

        return isNew;
    }

    /// <summary>
    /// A knock in this room answered by someone: the person no longer waits,
    /// and a later knock from them is announced again.
    /// </summary>
    public void Answered(PresenceEvents.KnockAnswered answer, string? roomId)
    {
        if (roomId is null || answer.RoomId != roomId)
        {
            return;
        }

        Forget(answer.UserId);
    }

    /// <summary>
    /// Drops a person's request and their announcement.
    /// </summary>
    public void Forget(string userId)
    {
        _announced.Remove(userId);
        // Pending is only replaced when there is something to remove.
        if (Pending.Any(request => request.UserId == userId))
        {
            Pending = Pending.Where(request => request.UserId != userId).ToValueList();
        }
    }

    /// <summary>
    /// The people already present in the room: someone already here cannot be
    /// let in, so their request is dropped.
    /// </summary>
    public void Present(IReadOnlySet<string> identities)
    {
        // Copied to a list first, because Forget replaces Pending while this loop runs.
        foreach (var pending in Pending.Where(request => identities.Contains(request.UserId)).ToList())
        {
            Forget(pending.UserId);
        }
    }

    /// <summary>
    /// Drops every request and announcement.
    /// </summary>
    public void Clear()
    {
        _announced.Clear();
        if (!Pending.IsEmpty)
        {
            Pending = ValueList<Request>.Empty;
        }
    }

    /// <summary>
    /// Whether the photos have to be read: never read, read for another
    /// workspace, or read longer ago than <see cref="PhotosLifetime"/>.
    /// </summary>
    public bool NeedsPhotos(string workspaceId, DateTimeOffset now)
        => _photosRead is not { } read || read.workspaceId != workspaceId
            || now - read.read >= PhotosLifetime;

    /// <summary>
    /// Recorded before the read starts, so NeedsPhotos answers false while the read is running.
    /// PhotosFailed clears the record so the photos are read again.
    /// </summary>
    public void WillReadPhotos(string workspaceId, DateTimeOffset now)
        => _photosRead = (workspaceId, now);

    /// <summary>
    /// The workspace members' avatar URLs, for those who have one.
    /// </summary>
    public void SetPhotos(IEnumerable<WorkspaceMemberSummary> members)
    {
        var photos = new Dictionary<string, string>();
        foreach (var member in members)
        {
            if (member.User.AvatarUrl is { } url)
            {
                photos[member.UserId] = url;
            }
        }

        // The whole map is replaced, so members without an avatar drop out. If a user id appears
        // twice, its last avatar wins.
        Photos = photos;
        OnPropertyChanged(nameof(Photos));
    }

    /// <summary>
    /// Reading the photos failed, so they are asked for again next time.
    /// </summary>
    public void PhotosFailed() => _photosRead = null;

    /// <summary>
    /// An announcement's sentence split around the name slot: the text
    /// before it, the name itself, and the text after it.
    /// </summary>
    public static IReadOnlyList<(string Text, bool Emphasized)> SentenceParts(string template, string name)
    {
        // Exactly one slot gives two parts; "@@name@@ knocks" splits into "" and " knocks". A
        // template with no slot, or with several, is shown whole and not emphasised.
        var slots = template.Split(NameSlot, StringSplitOptions.None);
        if (slots.Length != 2)
        {
            return [(template, false)];
        }

        return [(slots[0], false), (name, true), (slots[1], false)];
    }

    private static string NameOf(PresenceEvents.Knock knock)
        => string.IsNullOrWhiteSpace(knock.Name) ? knock.UserId : knock.Name!.Trim();

    /// <summary>
    /// A person waiting to be let in.
    /// </summary>
    public sealed record Request(string UserId, string Name);
}
