/*
 * Encodes and decodes the small JSON messages participants exchange during a call, and keeps the
 * per-participant state built from them. Encoded writes a "type" discriminator plus that variant's
 * fields. Decode reads them back and yields null for anything unknown or incomplete.
 * CallPresenceStore.Apply records raised hands and reactions by identity and raises change
 * notifications only when a collection actually changes. Each reaction also starts a timer that
 * removes it after ReactionLifetime, and Clear disposes every timer and empties both collections.
 */
using Taltenor.Core.APIClient;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// What one participant tells the others over the data channel during a call.
/// </summary>
public abstract record PresencePayload
{
    /// <summary>
    /// A private constructor lets only the nested records derive, so Hand, Reaction and
    /// SpokenPhrase are the whole set the switches below handle.
    /// </summary>
    private PresencePayload()
    {
    }

    public static readonly TimeSpan ReactionLifetime = TimeSpan.FromSeconds(3);

    public sealed record Hand(bool Raised) : PresencePayload;

    public sealed record Reaction(string Emoji) : PresencePayload;

    public sealed record SpokenPhrase(Phrase Phrase, AppLanguage Language, Gender Voice) : PresencePayload;

    public byte[] Encoded()
    {
        var w = new AppleJsonSerialization.Writer();
        w.BeginObject();

        switch (this)
        {
            case Hand h:
                w.Key("type").String("hand");
                w.Key("raised").Bool(h.Raised);
                break;
            case Reaction r:
                w.Key("type").String("reaction");
                w.Key("emoji").String(r.Emoji);
                break;
            case SpokenPhrase s:
                w.Key("type").String("phrase");
                // Enum fields go out as raw string values, and Decode maps them back with the
                // matching FromRawValue calls, so the two sides must stay in step.
                w.Key("phrase").String(WireEnum.RawValue<Phrase>(s.Phrase));
                w.Key("lang").String(AppLanguageExtensions.RawValue(s.Language));
                w.Key("voice").String(PreferenceEnums.RawValue(s.Voice));
                break;
        }

        return w.EndObject().ToBytes();
    }

    /// <summary>
    /// Unrecognised types return null: older builds may and must ignore what newer ones send.
    /// </summary>
    public static PresencePayload? Decode(ReadOnlySpan<byte> data)
    {
        if (AppleJsonSerialization.Parse(data) is not { } root)
        {
            return null;
        }

        switch (AppleJsonSerialization.String(root, "type"))
        {
            // The guard sends a hand message without a readable "raised" value to the default
            // case, so it yields null rather than a Hand.
            case "hand" when AppleJsonSerialization.Bool(root, "raised") is { } r:
                return new Hand(r);
            case "reaction" when AppleJsonSerialization.String(root, "emoji") is { } e:
                return new Reaction(e);
            // All three lookups must succeed. An unknown "lang" value, for example, drops the
            // whole phrase instead of producing a partial payload.
            case "phrase"
                when WireEnum.FromRawValue<Phrase>(AppleJsonSerialization.String(root, "phrase")) is { } p &&
                     AppLanguageExtensions.FromRawValue(AppleJsonSerialization.String(root, "lang")) is { } l &&
                     PreferenceEnums.GenderFromRawValue(AppleJsonSerialization.String(root, "voice")) is { } v:
                return new SpokenPhrase(p, l, v);
            default:
                return null;
        }
    }

    public static PresencePayload? Decode(byte[] data) => Decode(data.AsSpan());
}

/// <summary>
/// Per-participant state a call needs and nothing else does: who has a hand up, and which emoji each
/// participant last sent.
/// </summary>
public sealed class CallPresenceStore : ObservableObject
{
    private readonly HashSet<string> _raisedHands = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _reactions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, UiTimer> _expiryTasks = new(StringComparer.Ordinal);
    private readonly TimeProvider _time;

    /// <summary>
    /// Without an injected TimeProvider, reaction expiry runs on the system clock.
    /// </summary>
    public CallPresenceStore(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    public IReadOnlySet<string> RaisedHands => _raisedHands;
    public IReadOnlyDictionary<string, string> Reactions => _reactions;

    public void Apply(PresencePayload payload, string identity)
    {
        switch (payload)
        {
            case PresencePayload.Hand h:
                // Add returns false when the identity is already present, and Remove returns false
                // when it is absent. A repeated raised-hand message from the same participant
                // therefore fires no notification.
                if ((h.Raised ? _raisedHands.Add(identity) : _raisedHands.Remove(identity)) is true)
                {
                    OnPropertyChanged(nameof(RaisedHands));
                }

                break;
            case PresencePayload.Reaction r:
                // GetValueOrDefault yields null for an identity with no reaction, so a
                // participant's first emoji always counts as a change.
                if (_reactions.GetValueOrDefault(identity) != r.Emoji)
                {
                    _reactions[identity] = r.Emoji;
                    OnPropertyChanged(nameof(Reactions));
                }

                // The earlier timer for this identity is disposed and replaced, so the map holds
                // at most one timer per participant.
                if (_expiryTasks.Remove(identity, out var previous))
                {
                    previous.Dispose();
                }

                // The expiry clears only the emoji the timer was started for.
                var emoji = r.Emoji;
                _expiryTasks[identity] = UiTimer.Start(_time, PresencePayload.ReactionLifetime, () =>
                    ClearReaction(identity, emoji));
                break;
        }
    }

    private void ClearReaction(string identity, string emoji)
    {
        // A timer whose emoji has since been replaced does nothing. If A is sent at 0s and B at
        // 1s, A's timer finding B at 3s simply returns.
        if (_reactions.GetValueOrDefault(identity) != emoji)
        {
            return;
        }

        _reactions.Remove(identity);
        _expiryTasks.Remove(identity);
        OnPropertyChanged(nameof(Reactions));
    }

    public void Clear()
    {
        // Timers are disposed before the map is emptied, and each collection notifies only if it
        // held something.
        foreach (var task in _expiryTasks.Values)
        {
            task.Dispose();
        }

        _expiryTasks.Clear();

        if (_raisedHands.Count > 0)
        {
            _raisedHands.Clear();
            OnPropertyChanged(nameof(RaisedHands));
        }

        if (_reactions.Count > 0)
        {
            _reactions.Clear();
            OnPropertyChanged(nameof(Reactions));
        }
    }
}
