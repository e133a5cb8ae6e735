using Google.Protobuf.Collections;
using LiveKit.Proto;
using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.LiveKit;

/// <summary>
/// A parsed video layer you're sending, taken from an outbound RTP entry.
/// </summary>
public sealed record SentVideoLayer(
	// "rid" of this simulcast layer
	string Rid,
	// encoded frame dimensions
	int Width,
	int Height,
	double FramesPerSecond,
	ulong BytesSent, // cumulative, so rate = delta/time
	uint FramesEncoded,
	double TotalEncodeTimeSeconds,
	double TargetBitrateBitsPerSecond,
	string Codec, // e.g. "video/VP9", "video/AV1"
	string EncoderImplementation,
	bool PowerEfficient,
	// tells you WHY size/quality moved
	string QualityLimitationReason,
	bool Active,
	uint FramesSent,
	uint KeyFramesEncoded,
	uint HugeFramesSent,
	uint PliCount, // peer asked for fresh keyframes
	uint NackCount, // peer reported lost packets
	ulong RetransmittedBytesSent,
	uint Ssrc);

/// <summary>
/// A video stream you're receiving - its size, rate, decoding and playout
/// delays.
/// </summary>
public sealed record ReceivedVideoStream(
	string TrackIdentifier,
	uint Ssrc,
	int Width,
	int Height,
	double FramesPerSecond,
	ulong BytesReceived,
	uint FramesDecoded,
	uint FramesDropped,
	// decode time divided by frames = cost per frame
	double TotalDecodeTimeSeconds,
	uint FreezeCount,
	double JitterBufferDelaySeconds,
	ulong JitterBufferEmittedCount,
	string Codec);

/// <summary>
/// One sample of the flow, pulled from the room. Rates aren't carried here:
/// they're deltas between two of these.
/// <p/>
/// The transport part comes from the publisher's stats and is null when
/// they hold neither a candidate pair nor a remote report.
/// </summary>
public sealed record VideoStatsReading(
	DateTimeOffset At,
	IReadOnlyList<SentVideoLayer> Sent,
	IReadOnlyList<ReceivedVideoStream> Received,
	TransportReading? Transport = null);

/// <summary>
/// Reads the room's native RTC stats into the records above.
/// </summary>
public static class VideoStats
{
	public static async Task<VideoStatsReading>
		ReadAsync(LiveKitRoom room)
	{
		var stats = await room.Native.GetRtcStatsAsync();

		// Both lists are merged so codec lookups span them. A codec id present in both resolves to
		// the subscriber's entry, because it comes later.
		var entries = stats.PublisherStats.Concat(
			stats.SubscriberStats).ToList();

		// The timestamp is taken after the stats return, so deltas between readings include the
		// fetch time.
		var at = DateTimeOffset.UtcNow;

		var sent = new List<SentVideoLayer>();
		sent.AddRange(Sent(entries));
		var received = new List<ReceivedVideoStream>();
		received.AddRange(Received(entries));

		return new(
			at,
			sent.AsReadOnly(),
			received.AsReadOnly(),
			Transport(stats.PublisherStats));
	}

	/// <summary>
	/// How many outbound video/audio streams the native report carries,
	/// across publisher and subscriber stats.
	/// </summary>
	public static async Task<(int Video, int Audio)>
		OutboundStreamsAsync(LiveKitRoom room)
	{
		var stats = await room.Native.GetRtcStatsAsync();

		var entries = stats.PublisherStats
			.Concat(stats.SubscriberStats)
			.Where(e => e.StatsCase == RtcStats.StatsOneofCase.OutboundRtp)
			.ToList();

		// An entry with no stream counts as neither video nor audio.
		return (
			entries.Count(e => e.OutboundRtp.Stream?.Kind == "video"),
			entries.Count(e => e.OutboundRtp.Stream?.Kind == "audio"));
	}

	/// <summary>
	/// A remote publication's negotiated MIME type, straight off the
	/// native publication - empty for any other publication or when unset.
	/// </summary>
	public static string PublishedMimeType(ITrackPublication publication)
		=> publication is RemotePublication remote
			? remote.Native.MimeType ?? ""
			: "";

	/// <summary>
	/// One line of what the native stats are saying right now, counted by
	/// type.
	/// </summary>
	public static async Task<string> DescribeAsync(LiveKitRoom room)
	{
		var stats = await room.Native.GetRtcStatsAsync();

		return $"publisher: {Describe(stats.PublisherStats)}"
			+ $" | subscriber: {Describe(stats.SubscriberStats)}";
	}

	/// <summary>
	/// Groups entries into labels with counts, e.g. "inbound(video)×2, CandidatePair×1".
	/// </summary>
	internal static string Describe(
		IEnumerable<RtcStats> list)
		=> string.Join(", ", list
			.GroupBy(entry => entry.StatsCase switch
			{
				RtcStats.StatsOneofCase.InboundRtp
					=> $"inbound({entry.InboundRtp.Stream?.Kind})",
				RtcStats.StatsOneofCase.OutboundRtp
					=> $"outbound({entry.OutboundRtp.Stream?.Kind})",

				var c => c.ToString()
			})
			.Select(group => $"{group.Key}×{group.Count()}"));

	/// <summary>
	/// Lazy. Only outbound video entries are kept, and the codec is "" when its id matches no codec
	/// entry.
	/// </summary>
	internal static IEnumerable<SentVideoLayer> Sent(
		IReadOnlyList<RtcStats> stats)
	{
		var codecs = Codecs(stats);

		foreach (var entry in stats)
		{
			if (entry.StatsCase != RtcStats.StatsOneofCase.OutboundRtp)
				continue;

			var p = entry.OutboundRtp;

			// Passing this check means Stream is not null, so the later Stream reads are safe.
			if (p.Stream?.Kind != "video")
				continue;

			var o = p.Outbound;

			yield return new(
				Rid: o.Rid,
				Width: (int)o.FrameWidth,
				Height: (int)o.FrameHeight,
				FramesPerSecond: o.FramesPerSecond,
				BytesSent: p.Sent?.BytesSent ?? 0,
				FramesEncoded: o.FramesEncoded,
				TotalEncodeTimeSeconds: o.TotalEncodeTime,
				TargetBitrateBitsPerSecond: o.TargetBitrate,
				Codec: codecs.GetValueOrDefault(p.Stream.CodecId, ""),
				EncoderImplementation: o.EncoderImplementation,
				PowerEfficient: o.PowerEfficientEncoder,
				QualityLimitationReason: o.QualityLimitationReason.ToString(),
				Active: o.Active,
				FramesSent: o.FramesSent,
				KeyFramesEncoded: o.KeyFramesEncoded,
				HugeFramesSent: o.HugeFramesSent,
				PliCount: o.PliCount,
				NackCount: o.NackCount,
				RetransmittedBytesSent: o.RetransmittedBytesSent,
				Ssrc: p.Stream.Ssrc);
		}
	}

	/// <summary>
	/// The publisher's connection: the selected candidate pair (a
	/// nominated one preferred) with its available bitrate and round-trip
	/// time, plus the peer's remote-inbound reports on our video - or
	/// null when neither is present.
	/// </summary>
	internal static TransportReading? Transport(
		IReadOnlyList<RtcStats> stats)
	{
		CandidatePairStats? pair = null;
		var reports = new List<RemoteReport>();

		foreach (var entry in stats)
		{
			switch (entry.StatsCase)
			{
				case RtcStats.StatsOneofCase.CandidatePair:
					{
						var candidate
							= entry.CandidatePair.CandidatePair_;

						// prefer the nominated selected pair - the
						// one carrying the live path
						if (candidate != null
							&& (pair == null || candidate.Nominated))
							pair = candidate;

						break;
					}

				case RtcStats.StatsOneofCase.RemoteInboundRtp:
					{
						// what the peer reports about video reaching
						// them
						if (entry.RemoteInboundRtp.Stream?.Kind
							!= "video")
							break;

						var p = entry.RemoteInboundRtp;
						// Missing report fields become zero.
						reports.Add(new(
							p.Stream.Ssrc,
							PacketsLost: p.Received?.PacketsLost ?? 0,
							FractionLost: p.RemoteInbound?.FractionLost ?? 0,
							RoundTripTimeSeconds: p.RemoteInbound?.RoundTripTime ?? 0));

						break;
					}
			}
		}

		// When there is no candidate pair, its bitrate and round-trip time read as zero while
		// remote reports are still returned.
		return pair == null && reports.Count == 0
			? null
			: new(
				AvailableOutgoingBitrate:
					pair?.AvailableOutgoingBitrate ?? 0,
				CurrentRoundTripTimeSeconds:
					pair?.CurrentRoundTripTime ?? 0,
				Remote: reports);
	}

	internal static IEnumerable<ReceivedVideoStream> Received(
		IReadOnlyList<RtcStats> stats)
	{
		var codecs = Codecs(stats);

		foreach (var entry in stats)
		{
			if (entry.StatsCase != RtcStats.StatsOneofCase.InboundRtp)
				continue;

			var p = entry.InboundRtp;

			if (p.Stream?.Kind != "video")
				continue;

			var i = p.Inbound;

			yield return new(
				TrackIdentifier: i.TrackIdentifier,
				Ssrc: p.Stream.Ssrc,
				Width: (int)i.FrameWidth,
				Height: (int)i.FrameHeight,
				FramesPerSecond: i.FramesPerSecond,
				BytesReceived: i.BytesReceived,
				FramesDecoded: i.FramesDecoded,
				FramesDropped: i.FramesDropped,
				TotalDecodeTimeSeconds: i.TotalDecodeTime,
				FreezeCount: i.FreezeCount,
				JitterBufferDelaySeconds: i.JitterBufferDelay,
				JitterBufferEmittedCount: i.JitterBufferEmittedCount,
				Codec: codecs.GetValueOrDefault(p.Stream.CodecId, ""));
		}

	}

	/// <summary>
	/// Maps each codec entry's stats id to its MIME type. Entries with no id are skipped, a missing
	/// MIME type becomes "", and a repeated id takes the later entry.
	/// </summary>
	private static Dictionary<string, string> Codecs(
		IReadOnlyList<RtcStats> stats)
	{
		Dictionary<string, string> m = new(StringComparer.Ordinal);

		foreach (var entry in stats)
		{
			if (entry.StatsCase != RtcStats.StatsOneofCase.Codec)
				continue;

			// keyed by the entry's stats id, which a stream's
			// codec_id points at
			var rtc = entry.Codec.Rtc?.Id;

			if (rtc?.Length > 0)
				m[rtc] = entry.Codec.Codec_?.MimeType ?? "";
		}

		return m;
	}
}
