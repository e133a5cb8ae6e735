namespace Taltenor.Media.Audio;

/// <summary>
/// Stream settings: null DeviceId opens the default endpoint; null SampleRate keeps the mix rate.
/// </summary>
internal readonly record struct StreamRequest(string? DeviceId, bool Raw, int? SampleRate, int BufferMilliseconds = 40);
