using System.Diagnostics;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Effects;
using Taltenor.Core.Preferences;
using Taltenor.Media.Screen;

namespace Taltenor.Media.Effects;

public sealed partial class CameraEffectProcessor {
    /// <summary>
    /// The effect path for one frame: the frame as it is when the plan does nothing (or the frame is one the GPU path does not
    /// take); held while the backdrop picture or the model is on its way; otherwise framed by the face, segmented, composed and
    /// graded on the GPU.
    /// </summary>
    VideoFrame? Draw(VideoFrame frame, CameraFramePlan plan) {
        // Frames left untouched end any hold.
        if (plan.IsPassThrough || !CameraEffectPipeline.Accepts(frame)) {
            _held = 0;
            return frame;
        }

        if (ReferenceEquals(plan.Image, PendingPicture)) {
            return Hold(frame);
        }

        var now = Stopwatch.GetElapsedTime(_born);
        FrameRect? crop = null;
        if (plan.Framing) {
            _faces ??= new FaceFinder(_log);
            _faces.Offer(frame);
            if (_faces.TryTake(out var face)) {
                _framing.Detected(face, now);
            }

            // The crop moves every frame, not only when a detection lands.
            crop = _framing.Next(frame.Width, frame.Height, now);
        }

        PersonSegmenter? segmenter = null;
        if (plan.NeedsMask) {
            switch (SegmenterState()) {
                case SegmenterReady ready:
                    segmenter = ready.Segmenter;
                    break;
                // While the model loads the frame is held. Any other state leaves segmenter null,
                // so the mask stays empty and Compose draws no backdrop.
                case SegmenterLoading:
                    return Hold(frame);
            }
        }

        _pipeline ??= new CameraEffectPipeline();
        // Decode fills the segmenter's input, which Run reads next.
        _pipeline.Decode(frame, crop, segmenter?.Input);

        ReadOnlySpan<float> mask = default;
        if (segmenter is not null) {
            var started = Stopwatch.GetTimestamp();
            segmenter.Run();
            _stats.AddModel(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
            mask = segmenter.Mask;
        }

        var drawn = _pipeline.Compose(plan.Background is BackgroundEffect.Blur, plan.Image as WatermarkImage, mask, plan.Grade,
            frame.TimestampMicroseconds);
        _held = 0;
        // Compose's frame carries no rotation, so the source frame's is kept.
        return drawn with { RotationDegrees = frame.RotationDegrees };
    }
}
