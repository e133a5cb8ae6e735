/*
 * Immutable value record pairing an SSRC with loss and round-trip figures.
 */
namespace Taltenor.LiveKit;

public sealed record RemoteReport(uint Ssrc, long PacketsLost, double FractionLost, double RoundTripTimeSeconds);
