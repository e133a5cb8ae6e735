using System.Text.Json.Serialization;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Room event carrying the room's current vibing status.
/// </summary>
public sealed record VibingEvent(
	double At,
	VibingEvent.VibingStatus Status
)
{
	public const string Id = "vibing";

	/// <summary>
	/// Vibing status of the room; serialized as `playing` / `muted`.
	/// </summary>
	[JsonConverter(typeof(WireEnumConverter<VibingStatus>))]
	public enum VibingStatus
	{
		/// <summary>
		/// These names are the wire values; renaming them changes serialized output.
		/// </summary>
		[JsonStringEnumMemberName("playing")]
		Playing,

		[JsonStringEnumMemberName("muted")]
		Muted,
	}
}

/// <summary>
/// Closed hierarchy of room events, one variant per event kind.
/// </summary>
public abstract record RoomEvent
{
	public abstract string Id { get; }

	public abstract double At { get; }

	/// <summary>
	/// Private so only the nested records can derive, keeping the set of variants closed.
	/// </summary>
	private RoomEvent()
	{
	}

	public sealed record Vibing(
		VibingEvent Event
	) : RoomEvent
	{
		public override string Id => VibingEvent.Id;

		public override double At => Event.At;
	}

	public sealed record Timer(
		TimerEvent Event
	) : RoomEvent
	{
		public override string Id => Event.Id;

		public override double At => Event.At;
	}

	public sealed record Poll(
		PollEvent Event
	) : RoomEvent
	{
		public override string Id => Event.Id;

		public override double At => Event.At;
	}

	public sealed record Roster(
		RosterEvent Event
	) : RoomEvent
	{
		/// <summary>
		/// Fixed literal here, while Timer and Poll read the Id from their wrapped event.
		/// </summary>
		public override string Id => "roster";

		public override double At => Event.At;
	}
}
