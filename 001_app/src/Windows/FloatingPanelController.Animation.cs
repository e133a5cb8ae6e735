using System.Diagnostics;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Sharing;
using Taltenor.Core.Windows;

namespace Taltenor.App.Windows;

public sealed partial class FloatingPanelController
{
    internal sealed partial class DraggablePanel
    {
        sealed partial class Animation
        {
            /// <summary>
            /// One frame: the window's frame at the curve's progress for the time elapsed, applied (and
            /// recorded) when it moved a pixel; at the end the animation stops and reports its completion.
            /// </summary>
            void Step()
            {
                if (!_running) return;
                var now = Stopwatch.GetTimestamp();
                var elapsed = (now - _start) / (double)Stopwatch.Frequency;
                // A duration of zero or less gives t = 1 at once, so the first step lands on the
                // target and completes. The clamp keeps a late frame from running past the end.
                var t = _duration <= 0 ? 1 : Math.Clamp(elapsed / _duration, 0, 1);
                var p = _curve.Progress(t);
                var pixels = ScreenSpace.ToPixels(SwiftSpring.Interpolate(_from, _to, p), _scale);
                // Frames that round to the pixels already applied are neither sent to the window
                // nor recorded.
                if (pixels != _applied)
                {
                    _panel.SetPixelFrame(pixels);
                    _applied = pixels;
                    Record.Frames.Add((now, pixels));
                }
                if (t < 1) return;
                // Stopped before the completion runs. A completion that starts another animation
                // finds this one already off the render loop, and the completion runs only once.
                Stop();
                _completion?.Invoke();
            }
        }
    }
}
