// Stands in for LiveKit's SDK and server: tracks, publications and participants as one room
// sees them. Their state is written by the in-process server (RoomServer.cs) under its lock and
// read here without it, so collections are replaced, never changed in place.
using LiveKit.Proto;

namespace LiveKit.Rtc;

public abstract class Track
{
    private protected Track(string name, TrackKind kind, FrameFanout frames)
    {
        Name = name;
        Kind = kind;
        Frames = frames;
    }

    public string Sid { get; internal set; } = "";
    public string Name { get; }
    public TrackKind Kind { get; }
    public bool IsMuted { get; internal set; }

    /// <summary>Where this track's frames are handed on.</summary>
    internal FrameFanout Frames { get; }

    public virtual void Dispose() { }
}

public abstract class LocalTrack : Track
{
    private protected LocalTrack(string name, TrackKind kind, FrameFanout frames) : base(name, kind, frames) { }

    /// <summary>Set while the track is published.</summary>
    internal LocalTrackPublication? Publication { get; set; }

    /// <summary>Stops sending the track's media to the room; subscribers see it muted.</summary>
    public virtual void Mute() => Room.SetMuted(this, true);

    public virtual void Unmute() => Room.SetMuted(this, false);
}

public sealed class LocalAudioTrack : LocalTrack
{
    private LocalAudioTrack(string name, AudioSource source) : base(name, TrackKind.KindAudio, source.Frames) { }

    public static LocalAudioTrack Create(string name, AudioSource source) => new(name, source);
}

public sealed class LocalVideoTrack : LocalTrack
{
    private LocalVideoTrack(string name, Internal.VideoSourceState source) : base(name, TrackKind.KindVideo, source.Frames)
    {
        Width = (uint)source.Width;
        Height = (uint)source.Height;
        IsScreencast = source.IsScreencast;
    }

    internal uint Width { get; }
    internal uint Height { get; }
    internal bool IsScreencast { get; }

    public static LocalVideoTrack Create(string name, VideoSource source) => new(name, source.State);
}

public abstract class RemoteTrack : Track
{
    private protected RemoteTrack(string sid, string name, TrackKind kind) : base(name, kind, new FrameFanout()) => Sid = sid;
}

public sealed class RemoteAudioTrack : RemoteTrack
{
    internal RemoteAudioTrack(string sid, string name) : base(sid, name, TrackKind.KindAudio) { }
}

public sealed class RemoteVideoTrack : RemoteTrack
{
    internal RemoteVideoTrack(string sid, string name) : base(sid, name, TrackKind.KindVideo) { }
}

public abstract class TrackPublication
{
    private protected TrackPublication(string sid, string name, TrackKind kind, TrackSource source, string mimeType, uint width, uint height)
    {
        Sid = sid;
        Name = name;
        Kind = kind;
        Source = source;
        MimeType = mimeType;
        Width = width;
        Height = height;
    }

    public string Sid { get; }
    public string Name { get; }
    public TrackKind Kind { get; }
    public TrackSource Source { get; }
    public string MimeType { get; }
    public uint Width { get; }
    public uint Height { get; }
    public bool IsMuted { get; internal set; }
}

public sealed class LocalTrackPublication : TrackPublication
{
    internal LocalTrackPublication(Room.ServerPublication server, LocalTrack track, TrackSource source, string mimeType, uint width, uint height)
        : base(track.Sid, track.Name, track.Kind, source, mimeType, width, height)
    {
        Server = server;
        Track = track;
        IsMuted = track.IsMuted;
    }

    internal Room.ServerPublication Server { get; }

    public LocalTrack? Track { get; internal set; }
}

public sealed class RemoteTrackPublication : TrackPublication
{
    internal RemoteTrackPublication(RemoteParticipant owner, Room.ServerPublication origin)
        : base(origin.Local.Sid, origin.Local.Name, origin.Local.Kind, origin.Local.Source, origin.Local.MimeType, origin.Local.Width, origin.Local.Height)
    {
        Owner = owner;
        Origin = origin;
        IsMuted = origin.Local.IsMuted;
    }

    internal RemoteParticipant Owner { get; }
    internal Room.ServerPublication Origin { get; }
    internal Room.Forwarder? Link { get; set; }

    /// <summary>False while the subscriber has paused the track: no media is forwarded.</summary>
    internal bool Enabled { get; private set; } = true;

    /// <summary>The size the subscriber last asked for.</summary>
    internal (uint Width, uint Height)? RequestedDimensions { get; private set; }

    public RemoteTrack? Track { get; internal set; }

    public bool IsSubscribed => Track is not null;

    public void SetSubscribed(bool subscribed) => Room.SetSubscribed(this, subscribed);

    /// <summary>
    /// Only records the flag on this publication here; LiveKit sends it to the server as a
    /// track-settings update, which pauses forwarding there.
    /// </summary>
    public void SetEnabled(bool enabled) => Enabled = enabled;

    /// <summary>
    /// Only records the size here; LiveKit sends it to the server so it can choose a matching
    /// simulcast layer.
    /// </summary>
    public void SetVideoDimensions(uint width, uint height) => RequestedDimensions = (width, height);
}

public abstract class Participant
{
    private IReadOnlyDictionary<string, TrackPublication> _publications = new Dictionary<string, TrackPublication>();

    private protected Participant(string sid, string identity, string name, string metadata, IReadOnlyDictionary<string, string> attributes)
    {
        Sid = sid;
        Identity = identity;
        Name = name;
        Metadata = metadata;
        Attributes = attributes;
    }

    public string Sid { get; internal set; }
    public string Identity { get; }
    public string Name { get; internal set; }
    public string Metadata { get; internal set; }
    public IReadOnlyDictionary<string, string>? Attributes { get; internal set; }

    public IReadOnlyDictionary<string, TrackPublication> TrackPublications => Volatile.Read(ref _publications);

    internal void Put(TrackPublication publication) =>
        Volatile.Write(ref _publications, new Dictionary<string, TrackPublication>(_publications) { [publication.Sid] = publication });

    internal void Drop(string sid)
    {
        var publications = new Dictionary<string, TrackPublication>(_publications);
        if (publications.Remove(sid))
            Volatile.Write(ref _publications, publications);
    }

    internal ParticipantInfo Info(long joinedAt) => new()
    {
        Sid = Sid,
        Identity = Identity,
        Name = Name,
        Metadata = Metadata,
        JoinedAt = joinedAt,
    };
}

public sealed class LocalParticipant : Participant
{
    internal LocalParticipant(Room room, Room.Grant grant)
        : base("", grant.Identity, grant.Name, grant.Metadata, grant.Attributes) => Room = room;

    internal Room Room { get; }

    /// <summary>Sends <paramref name="data"/> to the others in the room, or to the identities the
    /// options name.</summary>
    public Task PublishDataAsync(byte[] data, DataPublishOptions? options = null)
    {
        Room.SendData(Room, data, options ?? new DataPublishOptions());
        return Task.CompletedTask;
    }

    public Task<LocalTrackPublication> PublishTrackAsync(LocalTrack track, TrackPublishOptions? options = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Room.PublishTrack(Room, track, options ?? new TrackPublishOptions()));
    }

    public Task UnpublishTrackAsync(string trackSid, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Room.UnpublishTrack(Room, trackSid);
        return Task.CompletedTask;
    }
}

public sealed class RemoteParticipant : Participant
{
    internal RemoteParticipant(Room.Session origin, Room observer)
        : base(origin.Local.Sid, origin.Local.Identity, origin.Local.Name, origin.Local.Metadata, origin.Local.Attributes ?? Room.NoAttributes)
    {
        Origin = origin;
        Observer = observer;
    }

    /// <summary>The connection this participant is seen through, and the room that sees it.</summary>
    internal Room.Session Origin { get; }
    internal Room Observer { get; }
}
