// Stands in for LiveKit's SDK and server: the server side, in process. Rooms by name, the
// participants' connections in each, their publications and the forwarding of media to each
// subscriber. Every change happens under one lock for the process; what each connected Room
// should hear of it is posted to that Room's event queue.
using System.Diagnostics;
using LiveKit.Proto;
using LiveKit.Rtc.Internal;

namespace LiveKit.Rtc;

public sealed partial class Room
{
    /// <summary>Held for every change to any room of the process.</summary>
    internal static readonly Lock Gate = new();

    private static readonly Dictionary<string, ServerRoom> Rooms = new(StringComparer.Ordinal);
    private static long _ids;

    /// <summary>A level (of full scale, RMS) above which a microphone counts as speech, and how long speech
    /// is held after the level drops.</summary>
    private const double SpeechLevel = 0.01;
    private const long SpeechHoldMs = 500;

    internal static string NewId(string prefix) => prefix + Interlocked.Increment(ref _ids).ToString("X8");

    /// <summary>What a token lets its holder do: join one room as one identity.</summary>
    internal sealed record Grant(string Room, string Identity, string Name, string Metadata, IReadOnlyDictionary<string, string> Attributes);

    internal sealed class ServerRoom(string name)
    {
        public string Name { get; } = name;
        public string Sid { get; } = NewId("RM_");
        public string Metadata { get; set; } = "";
        public List<Session> Sessions { get; } = [];

        public Session? Find(string identity) => Sessions.Find(session => session.Local.Identity == identity);
    }

    /// <summary>One participant's connection to a room.</summary>
    internal sealed class Session(Room client, ServerRoom room, Grant grant, LocalParticipant local)
    {
        public Room Client { get; } = client;
        public ServerRoom Room { get; } = room;
        public Grant Grant { get; } = grant;
        public LocalParticipant Local { get; } = local;
        public long JoinedAt { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        public List<ServerPublication> Publications { get; } = [];

        /// <summary>This participant as <paramref name="observer"/>'s room shows it.</summary>
        public Participant? SeenBy(Session observer) =>
            observer == this ? Local : observer.Client._remotes.GetValueOrDefault(Local.Identity);
    }

    /// <summary>A published track as the server receives it: counted, and listened to for speech.</summary>
    internal sealed class ServerPublication(Session owner, LocalTrack track, TrackPublishOptions options) : IFrameSink
    {
        private long _lastLoud = long.MinValue / 2;

        public Session Owner { get; } = owner;
        public LocalTrack Track { get; } = track;
        public TrackPublishOptions Options { get; } = options;
        public LocalTrackPublication Local { get; set; } = null!;
        public uint Ssrc { get; } = (uint)Interlocked.Increment(ref _ids);
        public Counter Sent { get; } = new();
        public bool Speaking { get; set; }

        public void Write(object frame)
        {
            if (Track.IsMuted)
                return;
            Sent.Count(frame);
            if (frame is AudioFrame audio)
                Listen(audio);
        }

        public void Complete() { }

        /// <summary>
        /// This stub judges speech from the RMS of the raw 16-bit samples against SpeechLevel, held
        /// for SpeechHoldMs, whereas the LiveKit server works from the audio levels that arrive
        /// with the media. For example, samples all at ±328 give a level of 328/32767, about 0.01,
        /// which counts as speech.
        /// </summary>
        private void Listen(AudioFrame audio)
        {
            double sum = 0;
            foreach (var sample in audio.Data)
                sum += (double)sample * sample;
            var level = Math.Sqrt(sum / Math.Max(1, audio.Data.Length)) / short.MaxValue;
            var now = Environment.TickCount64;
            if (level >= SpeechLevel)
                Volatile.Write(ref _lastLoud, now);
            var speaking = now - Volatile.Read(ref _lastLoud) < SpeechHoldMs;
            if (speaking == Speaking)
                return;
            using (Gate.EnterScope())
            {
                if (speaking == Speaking || Track.Publication?.Server != this)
                    return;
                Speaking = speaking;
                Speakers(Owner.Room);
            }
        }
    }

    /// <summary>Hands a publication's media to one subscriber's track, unless muted or paused.</summary>
    internal sealed class Forwarder(RemoteTrackPublication publication, RemoteTrack track) : IFrameSink
    {
        public Counter Received { get; } = new();

        public void Write(object frame)
        {
            if (publication.Origin.Track.IsMuted || !publication.Enabled)
                return;
            Received.Count(frame);
            track.Frames.Send(frame);
        }

        public void Complete() { }
    }

    internal sealed class Counter
    {
        private long _frames, _bytes, _first, _last, _size;

        public void Count(object frame)
        {
            // Sizes are those of the unencoded frames: two bytes per audio sample and the full
            // pixel buffer for video. WebRTC stats count the encoded bytes that are actually sent.
            var (bytes, width, height) = frame switch
            {
                AudioFrame audio => (audio.Data.Length * 2, 0, 0),
                VideoFrameEvent video => (video.Frame.DataBytes.Length, video.Frame.Width, video.Frame.Height),
                _ => (0, 0, 0),
            };
            var now = Stopwatch.GetTimestamp();
            if (Interlocked.Increment(ref _frames) == 1)
                Interlocked.Exchange(ref _first, now);
            Interlocked.Exchange(ref _last, now);
            Interlocked.Add(ref _bytes, bytes);
            Interlocked.Exchange(ref _size, ((long)width << 32) | (uint)height);
        }

        public uint Frames => (uint)Interlocked.Read(ref _frames);
        public ulong Bytes => (ulong)Interlocked.Read(ref _bytes);
        public uint Width => (uint)(Interlocked.Read(ref _size) >> 32);
        public uint Height => (uint)Interlocked.Read(ref _size);

        public double PerSecond
        {
            get
            {
                var seconds = Stopwatch.GetElapsedTime(Interlocked.Read(ref _first), Interlocked.Read(ref _last)).TotalSeconds;
                return Frames > 1 && seconds > 0 ? (Frames - 1) / seconds : 0;
            }
        }
    }

    internal static ServerRoom Named(string name)
    {
        if (!Rooms.TryGetValue(name, out var room))
            Rooms[name] = room = new ServerRoom(name);
        return room;
    }

    internal static ServerRoom? Existing(string name) => Rooms.GetValueOrDefault(name);

    private static OwnedParticipant Owned(Participant participant, long joinedAt) => new() { Info = participant.Info(joinedAt) };

    /// <summary>Puts <paramref name="client"/> into the granted room; a connection of the same identity
    /// there is closed first.</summary>
    private static ConnectCallback Join(Room client, Grant grant)
    {
        var room = Named(grant.Room);
        if (room.Find(grant.Identity) is { } existing)
            Leave(existing, DisconnectReason.DuplicateIdentity);

        var local = client.LocalParticipant is { } kept && kept.Identity == grant.Identity
            ? kept : new LocalParticipant(client, grant);
        local.Sid = NewId("PA_");
        var session = new Session(client, room, grant, local);
        client._session = session;
        client.Sid = room.Sid;
        client.Metadata = room.Metadata;
        client.LocalParticipant = local;

        var result = new ConnectCallback.Types.Result { LocalParticipant = Owned(local, session.JoinedAt) };
        var remotes = new Dictionary<string, RemoteParticipant>();
        foreach (var other in room.Sessions)
        {
            var seen = new RemoteParticipant(other, client);
            remotes[seen.Identity] = seen;
            result.Participants.Add(new ConnectCallback.Types.ParticipantWithTracks { Participant = Owned(seen, other.JoinedAt) });

            var observer = other.Client;
            var newcomer = new RemoteParticipant(session, observer);
            observer.SetRemote(newcomer);
            var info = Owned(newcomer, session.JoinedAt);
            observer.Post(() =>
            {
                FfiClient.Instance.Raise(new FfiEvent { RoomEvent = new RoomEvent { ParticipantConnected = new ParticipantConnected { Info = info } } });
                observer.ParticipantConnected?.Invoke(observer, newcomer);
                observer.ParticipantActive?.Invoke(observer, newcomer);
            });
        }
        Volatile.Write(ref client._remotes, remotes);
        room.Sessions.Add(session);
        global::LiveKit.Server.LiveKitServer.Webhook(room.Name);

        foreach (var seen in remotes.Values)
            foreach (var publication in seen.Origin.Publications)
            {
                var remote = new RemoteTrackPublication(seen, publication);
                seen.Put(remote);
                if (client.Options.AutoSubscribe)
                    Subscribe(remote);
            }
        // Connection quality is reported once on joining and is always excellent in this stub; the
        // LiveKit server measures it and reports changes.
        client.Post(() => client.ConnectionQualityChanged?.Invoke(client, new ConnectionQualityChangedEventArgs(local, ConnectionQuality.QualityExcellent)));
        return new ConnectCallback { Result = result };
    }

    /// <summary>Takes <paramref name="session"/> out of its room. The others see its tracks and then the
    /// participant go; its own room hears of it only when a <paramref name="reason"/> is given.</summary>
    private static void Leave(Session session, DisconnectReason? reason)
    {
        var room = session.Room;
        var client = session.Client;
        if (!room.Sessions.Remove(session))
            return;
        global::LiveKit.Server.LiveKitServer.Webhook(room.Name);

        var wasSpeaking = false;
        foreach (var publication in session.Publications)
        {
            publication.Track.Frames.Remove(publication);
            publication.Track.Publication = null;
            // Ended by the server: the ended room keeps showing its own last tracks, so the app still reads what
            // was on before the drop, whenever it gets to it; a reconnect is a new room.
            if (reason is null)
                session.Local.Drop(publication.Local.Sid);
            wasSpeaking |= publication.Speaking;
            publication.Speaking = false;
        }

        foreach (var other in room.Sessions)
        {
            var observer = other.Client;
            if (!observer._remotes.TryGetValue(session.Local.Identity, out var seen) || seen.Origin != session)
                continue;
            foreach (var remote in seen.TrackPublications.Values.OfType<RemoteTrackPublication>())
            {
                Unsubscribe(remote, raise: true);
                seen.Drop(remote.Sid);
                observer.Post(() => observer.TrackUnpublished?.Invoke(observer, new TrackPublishedEventArgs(seen, remote)));
            }
            observer.RemoveRemote(seen.Identity);
            observer.Post(() => observer.ParticipantDisconnected?.Invoke(observer, seen));
        }

        foreach (var seen in client._remotes.Values)
            foreach (var remote in seen.TrackPublications.Values.OfType<RemoteTrackPublication>())
                Unsubscribe(remote, raise: false);
        Volatile.Write(ref client._remotes, NoRemotes);
        client._session = null;
        if (wasSpeaking)
            Speakers(room);

        if (reason is { } ended)
        {
            client.Post(() => client.Disconnected?.Invoke(client, ended));
            client.Post(() => client.ConnectionStateChanged?.Invoke(client, ConnectionState.ConnDisconnected));
        }
    }

    internal static LocalTrackPublication PublishTrack(Room client, LocalTrack track, TrackPublishOptions options)
    {
        using (Gate.EnterScope())
        {
            var session = client._session ?? throw NotConnected();
            if (track.Publication is not null)
                throw new InvalidOperationException("The track is already published.");
            var publication = Publish(session, track, options);
            client.Post(() => client.LocalTrackPublished?.Invoke(client, new LocalTrackPublishedEventArgs(publication)));
            return publication;
        }
    }

    private static LocalTrackPublication Publish(Session session, LocalTrack track, TrackPublishOptions options)
    {
        track.Sid = NewId("TR_");
        var server = new ServerPublication(session, track, options);
        var (width, height) = track is LocalVideoTrack video ? (video.Width, video.Height) : (0u, 0u);
        var publication = new LocalTrackPublication(server, track, options.Source, MimeType(track, options), width, height);
        server.Local = publication;
        track.Publication = publication;
        session.Local.Put(publication);
        session.Publications.Add(server);
        track.Frames.Add(server);

        foreach (var other in session.Room.Sessions)
        {
            if (other == session || other.Client._remotes.GetValueOrDefault(session.Local.Identity) is not { } seen)
                continue;
            var observer = other.Client;
            var remote = new RemoteTrackPublication(seen, server);
            seen.Put(remote);
            observer.Post(() => observer.TrackPublished?.Invoke(observer, new TrackPublishedEventArgs(seen, remote)));
            if (observer.Options.AutoSubscribe)
                Subscribe(remote);
        }
        return publication;
    }

    private static string MimeType(LocalTrack track, TrackPublishOptions options) =>
        track.Kind == TrackKind.KindAudio ? "audio/opus" : "video/" + (options.VideoCodec ?? VideoCodec.Vp8) switch
        {
            VideoCodec.H264 => "H264",
            VideoCodec.Av1 => "AV1",
            VideoCodec.Vp9 => "VP9",
            VideoCodec.H265 => "H265",
            _ => "VP8",
        };

    /// <summary>Withdraws a publication; an unknown SID (already withdrawn) changes nothing.</summary>
    internal static void UnpublishTrack(Room client, string sid)
    {
        using (Gate.EnterScope())
        {
            if (client._session is not { } session || session.Publications.Find(p => p.Local.Sid == sid) is not { } server)
                return;
            session.Publications.Remove(server);
            server.Track.Frames.Remove(server);
            server.Track.Publication = null;
            session.Local.Drop(sid);
            foreach (var other in session.Room.Sessions)
            {
                if (server.Owner.SeenBy(other) is not RemoteParticipant seen
                    || seen.TrackPublications.GetValueOrDefault(sid) is not RemoteTrackPublication remote)
                    continue;
                var observer = other.Client;
                Unsubscribe(remote, raise: true);
                seen.Drop(sid);
                observer.Post(() => observer.TrackUnpublished?.Invoke(observer, new TrackPublishedEventArgs(seen, remote)));
            }
            client.Post(() => client.LocalTrackUnpublished?.Invoke(client, new LocalTrackPublishedEventArgs(server.Local)));
            if (server.Speaking)
            {
                server.Speaking = false;
                Speakers(session.Room);
            }
        }
    }

    private static void Subscribe(RemoteTrackPublication remote)
    {
        if (remote.Track is not null)
            return;
        var origin = remote.Origin;
        RemoteTrack track = origin.Track.Kind == TrackKind.KindAudio
            ? new RemoteAudioTrack(origin.Local.Sid, origin.Local.Name)
            : new RemoteVideoTrack(origin.Local.Sid, origin.Local.Name);
        track.IsMuted = remote.IsMuted;
        var link = new Forwarder(remote, track);
        remote.Track = track;
        remote.Link = link;
        origin.Track.Frames.Add(link);
        var observer = remote.Owner.Observer;
        observer.Post(() => observer.TrackSubscribed?.Invoke(observer, new TrackSubscribedEventArgs(remote.Owner, track, remote)));
    }

    /// <summary>Stops forwarding to the subscriber; its streams of the track end.</summary>
    private static void Unsubscribe(RemoteTrackPublication remote, bool raise)
    {
        if (remote.Track is not { } track)
            return;
        remote.Origin.Track.Frames.Remove(remote.Link!);
        remote.Track = null;
        remote.Link = null;
        track.Frames.Complete();
        if (!raise)
            return;
        var observer = remote.Owner.Observer;
        observer.Post(() => observer.TrackUnsubscribed?.Invoke(observer, new TrackSubscribedEventArgs(remote.Owner, track, remote)));
    }

    internal static void SetSubscribed(RemoteTrackPublication remote, bool subscribed)
    {
        using (Gate.EnterScope())
        {
            var origin = remote.Origin;
            if (remote.Owner.Observer._session is null || !origin.Owner.Publications.Contains(origin))
                return;
            if (subscribed)
                Subscribe(remote);
            else
                Unsubscribe(remote, raise: true);
        }
    }

    internal static void SetMuted(LocalTrack track, bool muted)
    {
        using (Gate.EnterScope())
        {
            if (track.IsMuted == muted)
                return;
            track.IsMuted = muted;
            if (track.Publication is not { } publication)
                return;
            publication.IsMuted = muted;
            var server = publication.Server;
            foreach (var session in server.Owner.Room.Sessions)
            {
                TrackPublication? seenPublication = session == server.Owner
                    ? publication
                    : server.Owner.SeenBy(session)?.TrackPublications.GetValueOrDefault(publication.Sid);
                if (seenPublication is null || server.Owner.SeenBy(session) is not { } participant)
                    continue;
                if (seenPublication is RemoteTrackPublication remote)
                {
                    remote.IsMuted = muted;
                    if (remote.Track is { } remoteTrack)
                        remoteTrack.IsMuted = muted;
                }
                var observer = session.Client;
                var args = new TrackMutedEventArgs(participant, seenPublication);
                observer.Post(() => (muted ? observer.TrackMuted : observer.TrackUnmuted)?.Invoke(observer, args));
            }
            if (muted && server.Speaking)
            {
                server.Speaking = false;
                Speakers(server.Owner.Room);
            }
        }
    }

    internal static void SendData(Room client, byte[] data, DataPublishOptions options)
    {
        using (Gate.EnterScope())
        {
            var session = client._session ?? throw NotConnected();
            Deliver(session.Room, session, data, options.Topic, options.DestinationIdentities,
                options.Reliable ? DataPacketKind.KindReliable : DataPacketKind.KindLossy);
        }
    }

    /// <summary>Hands a data packet to everyone in the room but its sender, or to the identities named.</summary>
    internal static void Deliver(ServerRoom room, Session? from, byte[] data, string? topic, IReadOnlyCollection<string>? to, DataPacketKind kind)
    {
        foreach (var other in room.Sessions)
        {
            // Lossy packets are handled exactly like reliable ones here, so every packet reaches
            // every receiver, in order. LiveKit may drop lossy packets.
            if (other == from || (to is { Count: > 0 } && !to.Contains(other.Local.Identity)))
                continue;
            var sender = from?.SeenBy(other);
            var copy = data.ToArray();
            var observer = other.Client;
            observer.Post(() => observer.DataReceived?.Invoke(observer, new DataReceivedEventArgs(copy, kind, sender, topic)));
        }
    }

    internal static void SetRoomMetadata(ServerRoom room, string metadata)
    {
        if (room.Metadata == metadata)
            return;
        room.Metadata = metadata;
        foreach (var session in room.Sessions)
        {
            var observer = session.Client;
            observer.Metadata = metadata;
            observer.Post(() => observer.RoomMetadataChanged?.Invoke(observer, metadata));
        }
    }

    /// <summary>Sets a participant's metadata (when given) and merges attributes into its own (an empty
    /// value removes the key); every room in the room hears of what changed.</summary>
    internal static void UpdateParticipant(Session session, string? metadata, IReadOnlyDictionary<string, string>? attributes)
    {
        var metadataChanged = metadata is not null && metadata != session.Local.Metadata;
        IReadOnlyDictionary<string, string>? merged = null;
        if (attributes is not null)
        {
            var before = session.Local.Attributes ?? NoAttributes;
            var after = new Dictionary<string, string>(before);
            foreach (var (key, value) in attributes)
            {
                if (value.Length == 0)
                    after.Remove(key);
                else
                    after[key] = value;
            }
            if (after.Count != before.Count || after.Any(pair => before.GetValueOrDefault(pair.Key) != pair.Value))
                merged = after;
        }
        if (!metadataChanged && merged is null)
            return;

        foreach (var other in session.Room.Sessions)
        {
            if (session.SeenBy(other) is not { } seen)
                continue;
            if (metadataChanged)
                seen.Metadata = metadata!;
            if (merged is not null)
                seen.Attributes = merged;
            var info = seen.Info(session.JoinedAt);
            var observer = other.Client;
            observer.Post(() =>
            {
                var updated = new ParticipantsUpdated();
                updated.Participants.Add(info);
                FfiClient.Instance.Raise(new FfiEvent { RoomEvent = new RoomEvent { ParticipantsUpdated = updated } });
                if (metadataChanged)
                    observer.ParticipantMetadataChanged?.Invoke(observer, seen);
                if (merged is not null)
                    observer.ParticipantAttributesChanged?.Invoke(observer, new ParticipantAttributesChangedEventArgs(seen));
            });
        }
    }

    internal static void Remove(Session session) => Leave(session, DisconnectReason.ParticipantRemoved);

    internal static void Drop(Session session) => Leave(session, DisconnectReason.UnknownReason);

    internal static List<string> ScreenShares(string identity) =>
        [.. Rooms.Values.SelectMany(room => room.Sessions).Where(session => session.Local.Identity == identity)
            .SelectMany(session => session.Publications).Where(publication => publication.Options.Source == TrackSource.SourceScreenshare)
            .Select(publication => publication.Local.Sid)];

    /// <summary>Tells every room who is speaking now, each in its own participants.</summary>
    private static void Speakers(ServerRoom room)
    {
        // Speakers are listed in the order the sessions joined the room, with no audio level
        // attached, whereas LiveKit orders active speakers by how loud they are.
        var speaking = room.Sessions.Where(session => session.Publications.Any(publication => publication.Speaking)).ToList();
        foreach (var session in room.Sessions)
        {
            var observer = session.Client;
            var speakers = speaking.Select(speaker => speaker.SeenBy(session)).OfType<Participant>().ToList();
            observer.Post(() => observer.ActiveSpeakersChanged?.Invoke(observer, new ActiveSpeakersChangedEventArgs(speakers)));
        }
    }

    private static RtcStats Stats(Room client)
    {
        var stats = new RtcStats();
        if (client._session is not { } session)
            return stats;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var publication in session.Publications)
        {
            var sent = publication.Sent;
            var codec = "CO_" + publication.Local.Sid;
            stats.PublisherStats.Add(Codec(codec, publication.Local.MimeType, now));
            // Frames encoded and frames sent both take the one count of frames handed over, and
            // the encoder is always named "in-process", because this stub encodes nothing.
            stats.PublisherStats.Add(new Proto.RtcStats
            {
                OutboundRtp = new Proto.RtcStats.Types.OutboundRtp
                {
                    Rtc = new RtcStatsData { Id = "OT_" + publication.Local.Sid, Timestamp = now },
                    Stream = Stream(publication, codec),
                    Sent = new SentRtpStreamStats { BytesSent = sent.Bytes },
                    Outbound = new OutboundRtpStreamStats
                    {
                        FrameWidth = sent.Width,
                        FrameHeight = sent.Height,
                        FramesPerSecond = sent.PerSecond,
                        FramesEncoded = sent.Frames,
                        FramesSent = sent.Frames,
                        TargetBitrate = publication.Options.VideoEncoding?.MaxBitrate ?? 0,
                        EncoderImplementation = "in-process",
                        Active = !publication.Track.IsMuted,
                    },
                },
            });
        }
        foreach (var seen in client._remotes.Values)
            foreach (var remote in seen.TrackPublications.Values.OfType<RemoteTrackPublication>())
            {
                if (remote.Link is not { } link)
                    continue;
                var received = link.Received;
                var codec = "CI_" + remote.Sid;
                stats.SubscriberStats.Add(Codec(codec, remote.MimeType, now));
                stats.SubscriberStats.Add(new Proto.RtcStats
                {
                    InboundRtp = new Proto.RtcStats.Types.InboundRtp
                    {
                        Rtc = new RtcStatsData { Id = "IT_" + remote.Sid, Timestamp = now },
                        Stream = Stream(remote.Origin, codec),
                        Inbound = new InboundRtpStreamStats
                        {
                            TrackIdentifier = remote.Sid,
                            BytesReceived = received.Bytes,
                            FramesDecoded = received.Frames,
                            FrameWidth = received.Width,
                            FrameHeight = received.Height,
                            FramesPerSecond = received.PerSecond,
                        },
                    },
                });
            }
        return stats;
    }

    private static Proto.RtcStats Codec(string id, string mimeType, long now) => new()
    {
        Codec = new Proto.RtcStats.Types.Codec
        {
            Rtc = new RtcStatsData { Id = id, Timestamp = now },
            Codec_ = new CodecStats { MimeType = mimeType },
        },
    };

    private static RtpStreamStats Stream(ServerPublication publication, string codec) => new()
    {
        Ssrc = publication.Ssrc,
        Kind = publication.Track.Kind == TrackKind.KindAudio ? "audio" : "video",
        CodecId = codec,
    };
}
