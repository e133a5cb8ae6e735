/*
 * Holds the latest presence snapshot as observable room-to-occupant and identity-to-person maps,
 * plus the time it was applied. Apply replaces both maps wholesale and stamps the time from the
 * injected clock, while Clear empties them and clears the stamp. Lookups read the current maps,
 * and DisplayName resolves a label from member names, presence records and the guest prefix.
 * Snapshots come only from JSON through the converter, which cannot write them.
 */
using Taltenor.Core.APIClient;
using Taltenor.Core.Observation;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace Taltenor.Core.Presence;


public sealed class PresenceStore : ObservableObject
{
    private readonly TimeProvider _time;
    private DateTimeOffset? _lastSnapshotAt;
    private IReadOnlyDictionary<string, ValueList<string>> _occupants = new Dictionary<string, ValueList<string>>();
    private IReadOnlyDictionary<string, Person> _people = new Dictionary<string, Person>();

    public PresenceStore(TimeProvider timeProvider = null)
    {
        // A test can pass its own TimeProvider to control the stamp that LastSnapshotAt records.
        _time = timeProvider ?? TimeProvider.System;
    }


    public IReadOnlyDictionary<string, ValueList<string>> Occupants
    {
        get
        {
            return _occupants;
        }
        private set
        {
            SetProperty(ref _occupants, value, "Occupants");
        }
    }


    public IReadOnlyDictionary<string, Person> People
    {
        get
        {
            return _people;
        }
        private set
        {
            SetProperty(ref _people, value, "People");
        }
    }


    public DateTimeOffset? LastSnapshotAt
    {
        get
        {
            return _lastSnapshotAt;
        }
        private set
        {
            SetProperty(ref _lastSnapshotAt, value, "LastSnapshotAt");
        }
    }


    public void Apply(Snapshot snapshot)
    {
        // The maps are replaced, not merged, so a room absent from the new snapshot disappears
        // from Occupants.
        Occupants = snapshot.Rooms;
        People = snapshot.People;
        LastSnapshotAt = _time.GetUtcNow();
    }


    public void Clear()
    {
        Occupants = new Dictionary<string, ValueList<string>>();
        People = new Dictionary<string, Person>();
        LastSnapshotAt = null;
    }


    public int OccupantCount(string roomId)
    {
        // An unknown room counts as empty rather than failing.
        if (!Occupants.TryGetValue(roomId, out ValueList<string> occupants))
        {
            return 0;
        }


        return occupants.Count;
    }


    public static bool IsGuest(string identity)
    {
        // The match is case-sensitive: "Guest_1" is not a guest.
        return identity.StartsWith("guest_", StringComparison.Ordinal);
    }


    /// <summary>The member's name first, then the presence record's, then a guest or unknown label.</summary>
    public string DisplayName(string identity, IReadOnlyDictionary<string, string> members = null, string guest = "Guest", string unknown = "Someone")
    {
        // An empty member name is skipped like a missing one, so the lookup falls through to the
        // presence record.
        if (members != null && members.TryGetValue(identity, out string memberName) && memberName.Length > 0)
        {
            return memberName;
        }


        if (People.TryGetValue(identity, out Person person))
        {
            string name = person.Name;
            if (name != null && name.Length > 0)
            {
                return name;
            }
        }


        // Without any name, identities starting with "guest_" get the guest label and all others
        // the unknown one; for example, "guest_7" gives "Guest".
        if (!IsGuest(identity))
        {
            return unknown;
        }


        return guest;
    }


    public sealed record Person
    {
        public string Name { get; init; }

        public string AvatarKey { get; init; }
    }


    [JsonConverter(typeof(SnapshotConverter))]
    public sealed record Snapshot(IReadOnlyDictionary<string, ValueList<string>> Rooms, IReadOnlyDictionary<string, Person> People);


    internal sealed class SnapshotConverter : JsonConverter<Snapshot>
    {
        public override Snapshot Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            KeyedContainer container = KeyedContainer.Read(ref reader, options);
            // Missing "rooms" or "people" keys decode as empty maps, so absent keys leave empty
            // maps in the store rather than nulls.
            return new Snapshot(
                container.DecodeIfPresent<Dictionary<string, ValueList<string>>>("rooms") ?? new Dictionary<string, ValueList<string>>(),
                container.DecodeIfPresent<Dictionary<string, Person>>("people") ?? new Dictionary<string, Person>());
        }


        public override void Write(Utf8JsonWriter writer, Snapshot value, JsonSerializerOptions options)
        {
            // Snapshots are only read; serializing one throws.
            throw new NotSupportedException("A presence snapshot is Decodable only, as on the Mac.");
        }
    }


}
