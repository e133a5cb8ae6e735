using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.SmartRoomAudio;

/// <summary>
/// A payload a seat announces to the other seats of a room. Each variant is encoded as a JSON
/// object with a `type` discriminator and a millisecond `ts` timestamp.
/// </summary>
public abstract record SmartRoomAudioPayload
{
    /// <summary>
    /// Only the nested records can derive from this, so the switch in Encoded and the type table in
    /// Decode cover every payload.
    /// </summary>
    private SmartRoomAudioPayload()
    {
    }

    /// <summary>The kind of output device a seat is playing through.</summary>
    public sealed record DeviceState(OutputDeviceKind Output) : SmartRoomAudioPayload;

    /// <summary>"I hear these seats' speakers." <c>Sids</c> lists the seats concerned.</summary>
    public sealed record CoLocationDeny(IReadOnlyList<string> Sids) : SmartRoomAudioPayload
    {
        /// <summary>
        /// Record equality would compare the lists by reference, so this compares them element by
        /// element, in order.
        /// </summary>
        public bool Equals(CoLocationDeny? other) => other is not null && Sids.SequenceEqual(other.Sids);
        /// <summary>
        /// Equal lists always have the same count, so hashing on the count keeps the hash
        /// consistent with Equals.
        /// </summary>
        public override int GetHashCode() => Sids.Count;
    }

    /// <summary>A claim on the shared mic with the given score.</summary>
    /// <remarks><c>HoldsThroughFarEnd</c> keeps the claim standing while far-end sound is playing.</remarks>
    public sealed record MicClaim(double Score, bool HoldsThroughFarEnd = false) : SmartRoomAudioPayload;

    /// <summary>Gives up a claim on the shared mic.</summary>
    public sealed record MicYield() : SmartRoomAudioPayload;

    /// <summary>A co-location ping naming the seats in <c>CoLocatedWith</c> as co-located with the sender.</summary>
    public sealed record CoLocationPing(IReadOnlyList<string> CoLocatedWith) : SmartRoomAudioPayload
    {
        public bool Equals(CoLocationPing? other) => other is not null && CoLocatedWith.SequenceEqual(other.CoLocatedWith);
        public override int GetHashCode() => CoLocatedWith.Count;
    }

    /// <summary>The far-end speech flag: <c>Speaking</c> tells whether far-end sound is playing;
    /// <c>Withdrawn</c> marks the flag as withdrawn.</summary>
    public sealed record FarEndSpeech(bool Speaking, bool Withdrawn = false) : SmartRoomAudioPayload;

    /// <summary>A seat's own mic's short-term signature, with an optional level.</summary>
    public sealed record AudioFingerprint(string Fingerprint, double? Level) : SmartRoomAudioPayload;

    /// <summary>Encodes to the wire JSON (an object with a `type` discriminator) at the current time.</summary>
    public byte[] Encoded() => Encoded(TimeProvider.System.GetUtcNow());

    /// <summary>Encodes to the wire JSON given an explicit instant.</summary>
    public byte[] Encoded(DateTimeOffset now)
    {
        long timestamp = Now(now);
        var writer = new AppleJsonSerialization.Writer().BeginObject();

        switch (this)
        {
            case DeviceState(var output):
                writer.Key("type").String("device-state");
                writer.Key("output").String(output.RawValue());
                writer.Key("ts").Integer(timestamp);
                break;
            case CoLocationDeny(var sids):
                writer.Key("type").String("co-location-deny");
                writer.Key("sids").Strings(sids);
                writer.Key("ts").Integer(timestamp);
                break;
            case MicClaim(var level, var holds):
                writer.Key("type").String("mic-claim");
                // A NaN or infinite score is sent as 0. Decode multiplies level by vadConfidence,
                // and the fixed confidence of 1 lets the score survive a round trip, e.g. 0.4 →
                // 0.4 × 1 = 0.4.
                writer.Key("level").Number(double.IsFinite(level) ? level : 0);
                writer.Key("vadConfidence").Integer(1);
                writer.Key("ts").Integer(timestamp);
                // The flag is written only when true, and Decode reads a missing flag as false.
                if (holds)
                {
                    writer.Key("holdsThroughFarEnd").Bool(true);
                }
                break;
            case MicYield:
                writer.Key("type").String("mic-yield");
                writer.Key("ts").Integer(timestamp);
                break;
            case CoLocationPing(var coLocatedWith):
                writer.Key("type").String("co-location-ping");
                writer.Key("coLocatedWith").Strings(coLocatedWith);
                writer.Key("ts").Integer(timestamp);
                break;
            case AudioFingerprint(var fp, var level):
                writer.Key("type").String("audio-fingerprint");
                writer.Key("fp").String(fp);
                writer.Key("ts").Integer(timestamp);
                // A null or non-finite level is left out, and Decode then gives a null Level.
                if (level is { } lvl && double.IsFinite(lvl)) writer.Key("level").Number(lvl);
                break;
            case FarEndSpeech:
            {
                var (speaking, withdrawn) = this switch
                {
                    FarEndSpeech(var s, var w) => (s, w),
                    _ => (false, false),
                };
                writer.Key("type").String("far-end-speech");
                writer.Key("speaking").Bool(speaking);
                writer.Key("ts").Integer(timestamp);
                if (withdrawn)
                {
                    writer.Key("withdrawn").Bool(true);
                }
                break;
            }
        }

        return writer.EndObject().ToBytes();
    }

    /// <summary>Decodes a payload; returns null for unparseable data, an unknown type or a missing
    /// required field.</summary>
    public static SmartRoomAudioPayload? Decode(ReadOnlyMemory<byte> data)
    {
        if (AppleJsonSerialization.Parse(data.Span) is not JsonElement root) return null;
        return AppleJsonSerialization.String(root, "type") switch
        {
            "device-state" => new DeviceState(
                OutputDeviceKinds.FromRawValue(AppleJsonSerialization.String(root, "output") ?? "") ?? OutputDeviceKind.Unknown),
            "co-location-deny" => AppleJsonSerialization.Strings(root, "sids") is { } sids
                ? new CoLocationDeny(sids) : null,
            "mic-claim" => new MicClaim(
                SwiftMath.Max(0, AppleJsonSerialization.Double(root, "level") ?? 0)
                    * SwiftMath.Max(0, AppleJsonSerialization.Double(root, "vadConfidence") ?? 0),
                AppleJsonSerialization.Bool(root, "holdsThroughFarEnd") ?? false),
            "mic-yield" => new MicYield(),
            "co-location-ping" => AppleJsonSerialization.Strings(root, "coLocatedWith") is { } coLocatedWith
                ? new CoLocationPing(coLocatedWith) : null,
            "audio-fingerprint" => AppleJsonSerialization.String(root, "fp") is { } fp
                ? new AudioFingerprint(fp, AppleJsonSerialization.Double(root, "level")) : null,
            "far-end-speech" => new FarEndSpeech(
                AppleJsonSerialization.Bool(root, "speaking") ?? false,
                AppleJsonSerialization.Bool(root, "withdrawn") ?? false),
            _ => null,
        };
    }

    /// <summary>
    /// Milliseconds since the Unix epoch, with the fraction cut off by the cast, e.g. 1.2345 s →
    /// 1234.
    /// </summary>
    private static long Now(DateTimeOffset now) => (long)((now - DateTimeOffset.UnixEpoch).TotalSeconds * 1000);
}
