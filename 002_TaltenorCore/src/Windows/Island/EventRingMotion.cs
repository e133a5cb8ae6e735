/*
 * Supplies animation timing: the badge ring uses one second linear for timers and 0.36 seconds
 * ease-out otherwise. Poll results animate bars and counts with separate durations.
 */
namespace Taltenor.Core.Windows.Island;

using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;

/// <summary>徽章循环动效的进度和增长曲线。</summary>
public static class EventRingMotion {
    public static (double duration, CubicCurve curve) For(bool isTimer) => isTimer
        ? (1.0, IslandTween.Linear)
        : (0.36, IslandTween.EaseOut);

    /// <summary>把进度限制在 0 到 1 之间，作为圆环比例。</summary>
    public static double Share(double progress) => Math.Min(1, Math.Max(0, progress));
}

/// <summary>展开计票结果的动画参数。</summary>
public static class PollResultsMotion {
    /// <summary>横向投票条的动画：0.6 秒、Grow 曲线。</summary>
    public static (double duration, CubicCurve curve) Bar => (0.6, Easings.Grow);

    /// <summary>票数和百分比数字的动画：0.2 秒、ease-out。</summary>
    public static (double duration, CubicCurve curve) Count => (0.2, IslandTween.EaseOut);
}
