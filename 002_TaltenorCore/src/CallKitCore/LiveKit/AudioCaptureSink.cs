// AudioProcessing.swift — the capture sink through which a microphone
// source hands over its samples.

namespace Taltenor.Core.CallKitCore.LiveKit;

/// <summary>
/// Receives one chunk of interleaved 16-bit samples; the span is valid only
/// during the call.
/// </summary>
public delegate void AudioCaptureSink(ReadOnlySpan<short> interleaved, int samplesPerChannel);
