using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Listens to a screen share's audio and reports the share when it is heard. One per displayed screen share.
/// </summary>
public sealed class ShareSoundMeter : IAudioRenderer
{
    public const double SoundLevelDbFs = -50;

    public string ShareId { get; }

    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    private Action<string>? _onHeard;
    private DateTimeOffset _lastReport = DateTimeOffset.MinValue;
    private static readonly TimeSpan ReportInterval = TimeSpan.FromSeconds(0.1);

    public ShareSoundMeter(string shareId, TimeProvider? time = null)
    {
        ShareId = shareId;
        _time = time ?? TimeProvider.System;
    }

    public Action<string>? OnHeard
    {
        get { using (_lock.EnterScope()) return _onHeard; }
        set { using (_lock.EnterScope()) _onHeard = value; }
    }

    /// <summary>
    /// Reports the share when the buffer's level reaches <see cref="SoundLevelDbFs"/>, at most once
    /// per report interval. The level is <see cref="FarEndMeter.LevelDbFs"/>.
    /// </summary>
    public void Render(AudioRenderBuffer buffer)
    {
        // Written as a negated comparison, so a NaN level never reports.
        if (!(FarEndMeter.LevelDbFs(buffer) >= SoundLevelDbFs)) return;
        var now = _time.GetUtcNow();
        Action<string>? handler;
        using (_lock.EnterScope())
        {
            // Starting from MinValue, the first loud buffer always reports.
            if (now - _lastReport < ReportInterval) return;
            // The time is set under the lock before the handler runs. Concurrent loud buffers
            // within 0.1 s are then dropped.
            _lastReport = now;
            handler = _onHeard;
        }
        // The handler runs outside the lock, so it can set OnHeard or run long without blocking
        // other renders.
        handler?.Invoke(ShareId);
    }
}

/// <summary>
/// The screen share view the call shows: the shares' stage or the recessed bubbles.
/// </summary>
/// <remarks>
/// The default state is the stage.
/// </remarks>
public sealed record ShareViewChoice
{
    /// <summary>The shares present when the bubbles were chosen; null is the stage.</summary>
    public IReadOnlySet<string>? BackAt { get; private init; }

    /// <summary>
    /// A share that was not present when the bubbles were chosen returns the view to the stage.
    /// </summary>
    public ShareViewChoice Update(IReadOnlyList<string> shareIds) =>
        BackAt is { } backAt && shareIds.Any(id => !backAt.Contains(id))
            ? ShowStage() : this;

    /// <summary>
    /// The share ids are copied into an ordinal set. Later changes to the caller's list do not move
    /// the view back to the stage.
    /// </summary>
    public static ShareViewChoice ShowBubbles(IReadOnlyList<string> shareIds) =>
        new() { BackAt = new HashSet<string>(shareIds, StringComparer.Ordinal) };

    public static ShareViewChoice ShowStage() => new();

    /// <summary>
    /// True when there are shares and either the stage is chosen or a share has begun since the
    /// bubbles were chosen.
    /// </summary>
    public bool ShowsStage(IReadOnlyList<string> shareIds) =>
        shareIds.Count > 0 && (BackAt is not { } backAt || shareIds.Any(id => !backAt.Contains(id)));
}
