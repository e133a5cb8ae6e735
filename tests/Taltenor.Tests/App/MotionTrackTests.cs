using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Xunit;

namespace Taltenor.Tests.App;

public class MotionTrackTests
{
    private static readonly CubicCurve Linear = new(0, 0, 1, 1);

    [Fact]
    public void A_move_runs_from_the_current_value_to_the_target_and_then_rests()
    {
        var track = new MotionTrack(0);
        track.MoveTo(100, now: 10, Linear, duration: 2);

        Assert.True(track.IsMoving(11));
        Assert.Equal(50, track.Value(11), 3);
        Assert.False(track.IsMoving(12));
        Assert.Equal(100, track.Value(12.5));
    }

    [Fact]
    public void Retargeting_mid_move_starts_from_where_the_value_is_not_from_the_old_start()
    {
        var track = new MotionTrack(0);
        track.MoveTo(100, now: 0, Linear, duration: 1);
        track.MoveTo(0, now: 0.5, Linear, duration: 1);

        Assert.Equal(50, track.Value(0.5), 3);
        Assert.Equal(25, track.Value(1), 3);
    }

    [Fact]
    public void Set_lands_at_once_and_stops_a_move()
    {
        var track = new MotionTrack(0);
        track.MoveTo(100, now: 0, Linear, duration: 1);
        track.Set(40);

        Assert.False(track.IsMoving(0.2));
        Assert.Equal(40, track.Value(0.2));
    }
}
