using System.Diagnostics;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Media.Interop;
using static Taltenor.Media.Interop.ComCall;

namespace Taltenor.Media.Rendering;

// Making the compositor, drawing one bubble's frame into its surface, and coming back after a
// lost device.
public sealed partial class VideoCompositor
{
    // ICompositionGraphicsDeviceInterop: GetRenderingDevice, SetRenderingDevice.
    private static readonly Guid IidGraphicsDeviceInterop = new("4AFA8030-BC70-4B0C-B1C7-6E69F933DC83");

    private DispatcherQueueTimer? _recoveryTimer;

    // On the UI thread: a Direct3D device with the shaders, and Composition's graphics device over it.
    public static VideoCompositor Create(Compositor compositor, Action<string> log)
    {
        Pipeline pipeline = Pipeline.Create();
        try
        {
            // If this throws, the catch disposes the pipeline, so no device outlives a failed
            // Create.
            CompositionGraphicsDevice graphics = CreateGraphicsDevice(compositor, pipeline.Device);
            log($"video: compositor on {pipeline.Device.Adapter} (feature level 0x{pipeline.Device.FeatureLevel:X})");
            return new VideoCompositor(compositor, pipeline, graphics, log);
        }
        catch
        {
            pipeline.Dispose();
            throw;
        }
    }

    // ICompositorInterop.CreateGraphicsDevice over the device's DXGI side.
    private static unsafe CompositionGraphicsDevice CreateGraphicsDevice(Compositor compositor, D3D11Device device)
    {
        nint interop = Native(compositor, Iid.ICompositorInterop, "Compositor");
        nint dxgi = device.DxgiDevice();
        nint graphics = 0;
        try
        {
            // Vtable slot 3, the first after IUnknown's three methods, is CreateGraphicsDevice.
            Check(((delegate* unmanaged[Stdcall]<nint, nint, nint*, int>)Slot(interop, 3))(interop, dxgi, &graphics),
                "ICompositorInterop.CreateGraphicsDevice");
            return WinRT.MarshalInspectable<CompositionGraphicsDevice>.FromAbi(graphics);
        }
        finally
        {
            Release(graphics);
            Release(dxgi);
            Release(interop);
        }
    }

    // One frame into the bubble's surface: its planes uploaded, then one triangle over the part of
    // the surface BeginDraw hands out. Runs under the draw lock.
    private unsafe void Draw(VideoBubble bubble, VideoBubble.Pending pending)
    {
        long started = Stopwatch.GetTimestamp();
        nint surface = bubble.SurfaceInterop;
        if (surface == 0)
        {
            // Not laid out yet: the frame waits for the surface.
            bubble.Requeue(pending);
            return;
        }

        D3D11Device d3d = _pipeline.Device;
        VideoFrame frame = pending.Frame;
        (int width, int height) = bubble.SurfaceSize;
        PlaneTextures planes = bubble.Upload(d3d, frame);
        nint pixel = planes.Format switch
        {
            VideoFrameFormat.I420 => _pipeline.PixelI420,
            VideoFrameFormat.NV12 => _pipeline.PixelNV12,
            _ => _pipeline.PixelRGB,
        };
        // Placement is computed against the surface's pixel size, the same size the viewport uses.
        _pipeline.WritePlacement(frame.Width, frame.Height, width, height, bubble.Mirrored);

        // ICompositionDrawingSurfaceInterop.BeginDraw(whole surface, ID3D11Texture2D), EndDraw.
        nint texture = 0, target = 0;
        POINT offset;
        Guid iid = Iid.ID3D11Texture2D;
        // A null RECT asks for the whole surface. The returned offset is where that surface starts
        // inside the texture, so the viewport starts there.
        Check(((delegate* unmanaged[Stdcall]<nint, RECT*, Guid*, nint*, POINT*, int>)Slot(surface, 3))(surface, null, &iid, &texture, &offset),
            "ICompositionDrawingSurfaceInterop.BeginDraw");
        try
        {
            target = d3d.CreateRenderTargetView(texture);
            d3d.SetFullScreenTriangleInput();
            d3d.SetRenderTarget(target);
            d3d.SetViewport(new Viewport { X = offset.X, Y = offset.Y, Width = width, Height = height, MaxDepth = 1 });
            d3d.SetShaders(_pipeline.VertexShader, pixel);
            d3d.SetVertexConstantBuffer(_pipeline.Placement);
            d3d.SetPixelSampler(_pipeline.Sampler);
            d3d.SetPixelShaderResources(planes.Views);
            d3d.Draw(3);
            d3d.ClearPixelShaderResources();
            d3d.ClearRenderTarget();
        }
        finally
        {
            Release(target);
            Release(texture);
            // EndDraw runs even when drawing threw, so every BeginDraw is matched. If EndDraw
            // itself fails, its exception replaces the one in flight.
            Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot(surface, 4))(surface), "ICompositionDrawingSurfaceInterop.EndDraw");
        }

        // Reached only by a draw that completed. A throw skips Drawn, so the frame never becomes
        // the replay frame.
        bubble.Drawn(pending, Stopwatch.GetElapsedTime(started));
    }

    // On the UI thread after a loss: a new device under the same graphics device, the bubbles'
    // textures dropped with the old one. A driver still resetting gets a few more tries, a second
    // apart, before the bubbles stay on their photographs.
    internal void Recover()
    {
        Pipeline? fresh = null;
        try
        {
            fresh = Pipeline.Create();
            // Done before the swap. If it fails, the old pipeline stays in place and the catch
            // disposes fresh.
            SetRenderingDevice(fresh.Device);
            using (_drawLock.EnterScope())
            {
                // The textures belong to the old device. They are dropped under the lock so no
                // draw uses them, and Upload recreates them on the new device.
                foreach (VideoBubble bubble in _bubbles)
                    bubble.ReleaseTextures();
                Pipeline old = _pipeline;
                _pipeline = fresh;
                // Cleared so the catch does not dispose the pipeline that is now in use.
                fresh = null;
                old.Dispose();
                // Cleared last and under the lock, so no draw starts until the new pipeline and
                // empty textures are in place.
                _deviceLost = false;
            }
            _recoveries = 0;
            _recoveryTimer?.Stop();
            _log($"video: graphics device recreated on {Adapter}");
        }
        catch (Exception x)
        {
            fresh?.Dispose();
            // After RecoveryAttempts failures the timer stops and _deviceLost stays true, so
            // nothing draws again.
            if (++_recoveries >= RecoveryAttempts)
            {
                _recoveryTimer?.Stop();
                _log($"video: the graphics device did not come back after {_recoveries} tries ({x.GetType().Name} 0x{x.HResult:X8}); bubbles keep their photos");
                return;
            }
            _log($"video: recreating the graphics device failed ({x.GetType().Name} 0x{x.HResult:X8}); trying again");
            // One single-shot timer is created once. Each failure restarts it for another try a
            // second later.
            if (_recoveryTimer == null)
            {
                _recoveryTimer = _ui.CreateTimer();
                _recoveryTimer.Interval = TimeSpan.FromSeconds(1);
                _recoveryTimer.IsRepeating = false;
                _recoveryTimer.Tick += OnDeviceRemoved;
            }
            _recoveryTimer.Start();
        }
    }

    // ICompositionGraphicsDeviceInterop.SetRenderingDevice: the surfaces are kept, drawn by the new device.
    private unsafe void SetRenderingDevice(D3D11Device device)
    {
        // Vtable slot 4 is SetRenderingDevice, after GetRenderingDevice in slot 3.
        nint interop = Native(Graphics, IidGraphicsDeviceInterop, "CompositionGraphicsDevice");
        nint dxgi = device.DxgiDevice();
        try
        {
            Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(interop, 4))(interop, dxgi),
                "ICompositionGraphicsDeviceInterop.SetRenderingDevice");
        }
        finally
        {
            Release(dxgi);
            Release(interop);
        }
    }
}
