/*
 * Keeps at most one bubble message per identity and removes each one after a lifetime, 30 seconds
 * by default, through one timer per identity. Show replaces the message and rearms its timer,
 * Update edits the Figma flag in place, the timer calls Expire, and Clear cancels everything;
 * ByIdentity change notifications follow each actual change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.Observation;

namespace Taltenor.Core.CallKitCore;

public sealed class BubbleMessageStore : ObservableObject
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(30);

    private readonly TimeSpan _lifetime;
    private readonly TimeProvider _time;
    private readonly Dictionary<string, BubbleMessage> _byIdentity = new(StringComparer.Ordinal);
    private readonly Dictionary<string, UiTimer> _expiryTasks = new(StringComparer.Ordinal);

    public BubbleMessageStore(TimeSpan? lifetime = null, TimeProvider? time = null)
    {
        _lifetime = lifetime ?? Lifetime;
        _time = time ?? TimeProvider.System;
    }

    public IReadOnlyDictionary<string, BubbleMessage> ByIdentity => _byIdentity;

    public BubbleMessage? Message(string identity) =>
        _byIdentity.GetValueOrDefault(identity);

    public void Show(BubbleMessage message, string identity)
    {
        // A repeat of the shown Id, or a message older than the shown one, is dropped and the
        // running timer stays; an equal SentAt with a new Id replaces it.
        if (_byIdentity.GetValueOrDefault(identity) is { } existing)
        {
            if (existing.Id == message.Id)
            {
                return;
            }

            if (existing.SentAt > message.SentAt)
            {
                return;
            }
        }

        _byIdentity[identity] = message;
        OnPropertyChanged(nameof(ByIdentity));
        // Disposing the superseded timer keeps a single live timer per identity.
        if (_expiryTasks.Remove(identity, out var prior))
        {
            prior.Dispose();
        }

        _expiryTasks[identity] = UiTimer.Start(_time, _lifetime, () => Expire(message.Id, identity));
    }

    public void Update(string id, bool figma)
    {
        // Linear search by message Id, taking the first matching identity; Update leaves the
        // expiry timer as it is.
        var key = _byIdentity.FirstOrDefault(pair => pair.Value.Id == id).Key;
        if (key is null)
        {
            return;
        }

        var updated = _byIdentity[key] with { Figma = figma };
        // Record equality compares every property, so setting the flag to its current value raises
        // no notification.
        if (updated == _byIdentity[key])
        {
            return;
        }

        _byIdentity[key] = updated;
        OnPropertyChanged(nameof(ByIdentity));
    }

    private void Expire(string id, string identity)
    {
        // A timer whose message was already replaced sees a different Id and does nothing.
        if (_byIdentity.GetValueOrDefault(identity)?.Id != id)
        {
            return;
        }

        _byIdentity.Remove(identity);
        _expiryTasks.Remove(identity);
        OnPropertyChanged(nameof(ByIdentity));
    }

    public void Clear()
    {
        foreach (var task in _expiryTasks.Values)
        {
            task.Dispose();
        }

        _expiryTasks.Clear();
        if (_byIdentity.Count == 0)
        {
            return;
        }

        _byIdentity.Clear();
        OnPropertyChanged(nameof(ByIdentity));
    }
}
