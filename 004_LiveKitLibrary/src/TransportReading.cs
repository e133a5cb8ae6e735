/*
 * Immutable record combining outgoing bitrate and round-trip time with RemoteReport entries.
 */
using System.Collections.Generic;

namespace Taltenor.LiveKit;

public sealed record TransportReading(
    double AvailableOutgoingBitrate,
    double CurrentRoundTripTimeSeconds,
    IReadOnlyList<RemoteReport> Remote);
