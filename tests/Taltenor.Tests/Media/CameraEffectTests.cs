/*
 * Tests the camera effect path with DirectML disallowed. A frame passes back as the same instance
 * when no effect is on or CameraEffectPipeline rejects its size or layout. Frames are dropped, up
 * to a limit, while a custom backdrop picture is still loading. A PictureHandle whose loader
 * throws ends up neither pending nor holding an image.
 */
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Preferences;
using Taltenor.Media.Effects;
using Taltenor.Media.Screen;
using Xunit;

namespace Taltenor.Tests.Media;

/// <summary>The camera effect path up to the GPU: what goes through untouched, what is held, and what the GPU path takes.</summary>
public class CameraEffectTests
{
    /// <summary>
    /// The buffer is zero-filled and sized at four bytes per pixel, which is enough for every
    /// layout tested.
    /// </summary>
    static VideoFrame Frame(int width, int height, VideoFrameFormat format) =>
        new(width, height, format, new byte[width * height * 4], 1_000);

    [Fact]
    public void A_frame_goes_through_untouched_when_no_effect_is_on_or_the_GPU_path_does_not_take_it()
    {
        // Pass-through is detected by getting back the very same instance, not an equal frame.
        using var processor = new CameraEffectProcessor(_ => { }, allowDirectML: false);
        var frame = Frame(640, 480, VideoFrameFormat.NV12);
        Assert.Same(frame, processor.Process(frame));

        // Even with blur on, an odd-width NV12 frame and an RGBA frame pass through, because the
        // GPU path refuses them.
        processor.Update(new CameraEffectsPreferences { Background = BackgroundEffect.BlurValue });
        var odd = Frame(641, 480, VideoFrameFormat.NV12);
        var rgba = Frame(640, 480, VideoFrameFormat.RGBA);
        Assert.Same(odd, processor.Process(odd));
        Assert.Same(rgba, processor.Process(rgba));
    }

    [Fact]
    public void The_GPU_path_takes_even_frames_of_two_pixels_or_more_in_the_camera_layouts()
    {
        Assert.True(CameraEffectPipeline.Accepts(Frame(2, 2, VideoFrameFormat.I420)));
        Assert.True(CameraEffectPipeline.Accepts(Frame(1280, 720, VideoFrameFormat.BGRA)));
        Assert.False(CameraEffectPipeline.Accepts(Frame(1280, 721, VideoFrameFormat.NV12)));
        Assert.False(CameraEffectPipeline.Accepts(Frame(1280, 720, VideoFrameFormat.RGBA)));
    }

    [Fact]
    public void A_frame_waits_for_its_backdrop_picture_but_not_for_ever()
    {
        using var processor = new CameraEffectProcessor(_ => { }, allowDirectML: false);
        processor.Update(new CameraEffectsPreferences { Background = new BackgroundEffect.Image("custom") });
        processor.SetBackgroundImage(new PictureHandle(() => new TaskCompletionSource<WatermarkImage?>().Task));
        var frame = Frame(640, 480, VideoFrameFormat.NV12);

        // While the picture task never completes, the first 30 frames are dropped as null, and the
        // 31st passes through unchanged.
        for (int i = 0; i < 30; i++) Assert.Null(processor.Process(frame));
        Assert.Same(frame, processor.Process(frame));
    }

    [Fact]
    public async Task A_backdrop_that_will_not_load_stops_being_pending_and_draws_nothing()
    {
        var handle = new PictureHandle(() => throw new IOException("gone"));
        // The test polls for up to 100 × 10 ms for the throwing loader to settle.
        for (int i = 0; i < 100 && handle.IsPending; i++) await Task.Delay(10);
        Assert.False(handle.IsPending);
        Assert.Null(handle.Image);

        // A custom backdrop whose file does not exist resolves to null.
        Assert.Null(BackgroundPictures.Resolve(new Taltenor.Core.Effects.BackgroundLibrary.ImageSource.Custom("/nowhere/background.png")));
    }
}
