using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Media.Interop;
using static Taltenor.Media.Interop.ComCall;

namespace Taltenor.Media.Rendering;

// One Direct3D device and the drawing of bubbles off the UI thread.
//
// A render thread draws every bubble with a pending frame. When Composition refuses drawing off the
// UI thread, the refusal is remembered and every bubble draws through the UI thread's dispatcher queue
// instead. The loop waits on an event at worst ten times a second, so Dispose ends it promptly. When
// the graphics device is lost, the bubbles show photographs until a new device is made.
public sealed partial class VideoCompositor : IDisposable
{
    // RPC_E_WRONG_THREAD: Composition refusing a draw off the UI thread.
    private const int RpcWrongThread = unchecked((int)0x8001010E);

    // How often recreating the device is retried before giving up; the bubbles show photographs
    // meanwhile.
    internal const int RecoveryAttempts = 5;

    private Pipeline _pipeline;
    private readonly Action<string> _log;
    private readonly DispatcherQueue _ui;
    private readonly Thread _thread;
    private readonly Lock _bubblesLock = new();
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// Copy-on-write: replaced whole under _bubblesLock, so readers iterate a snapshot without
    /// taking that lock.
    /// </summary>
    private volatile VideoBubble[] _bubbles = [];
    private volatile bool _drawOnUiThread;  // set once, on the render thread
    private volatile bool _running = true;  // the loop ends when Dispose sets it
    private readonly Lock _drawLock = new(); // held while drawing
    private volatile bool _deviceLost;
    private int _recoveries;
    /// <summary>
    /// 1 while a UI-thread draw tick is queued.
    /// </summary>
    private int _uiTickQueued;

    private VideoCompositor(Compositor compositor, Pipeline pipeline, CompositionGraphicsDevice graphics, Action<string> log)
    {
        Compositor = compositor;
        _pipeline = pipeline;
        Graphics = graphics;
        _log = log;
        // Throws before the render thread starts, so a failed construction leaves no thread
        // running.
        _ui = DispatcherQueue.GetForCurrentThread() ?? throw new InvalidOperationException("The video compositor is made on the UI thread.");
        // A background thread, so it does not keep the process alive if Dispose is never reached.
        _thread = new Thread(Run) { IsBackground = true, Name = "video-render" };
        _thread.Start();
    }

    public Compositor Compositor { get; }
    internal CompositionGraphicsDevice Graphics { get; }
    // The device's adapter.
    public string Adapter => _pipeline.Device.Adapter;

    // True once Composition refused drawing on the render thread; every bubble then draws
    // through a DispatcherQueue handler. Switched on the render thread.
    public bool DrawsOnUiThread => _drawOnUiThread;

    // True after the graphics device was lost; the bubbles show photographs until the driver
    // grants a new one.
    public bool IsDeviceLost => _deviceLost;

    // A bubble for a participant's face, circular, mirrored when the feed is the local camera.
    public VideoBubble CreateBubble(string name, bool mirrored, bool showsPlaceholder = true)
    {
        var bubble = new VideoBubble(this, name, mirrored, showsPlaceholder, VideoShape.Circle, VideoLayoutMode.Fit, false);
        lock (_bubblesLock)
            _bubbles = [.. _bubbles, bubble];
        return bubble;
    }

    // A bubble for someone's shared screen, in the given shape and layout.
    public VideoBubble CreateShareVideo(string name, VideoShape shape, VideoLayoutMode mode)
    {
        var bubble = new VideoBubble(this, name, false, false, shape, mode, true);
        lock (_bubblesLock)
            _bubbles = [.. _bubbles, bubble];
        return bubble;
    }

    internal void Forget(VideoBubble bubble)
    {
        lock (_bubblesLock)
            _bubbles = [.. _bubbles.Where(existing => existing != bubble)];
    }

    internal void Schedule()
    {
        // While the device is lost nothing is scheduled. Frames wait as pending, and DeviceLost
        // clears them.
        if (_deviceLost)
            return;
        if (!_drawOnUiThread)
        {
            // Wakes the render thread now instead of letting it wait out its 100 ms timeout.
            _wake.Set();
            return;
        }
        // One pending tick is enough: it draws every queued frame.
        if (Interlocked.Exchange(ref _uiTickQueued, 1) == 0)
            _ui.TryEnqueue(DispatcherQueuePriority.High, () =>
            {
                // Cleared before drawing, so a frame arriving during DrawPending queues another
                // tick.
                Volatile.Write(ref _uiTickQueued, 0);
                DrawPending();
            });
    }

    private void Run()
    {
        while (_running)
        {
            // The 100 ms timeout bounds how long the loop takes to notice _running going false.
            _wake.WaitOne(100);
            if (_running && !_drawOnUiThread && !_deviceLost)
            {
                try
                {
                    DrawPending();
                }
                catch (Exception x)
                {
                    // Logged and the loop goes on, so one failed pass does not end the render
                    // thread.
                    _log($"video: drawing failed: {x.GetType().Name} (0x{x.HResult:X8})");
                }
            }
        }
    }

    internal Lock DrawLock => _drawLock;

    // Runs the action on the UI thread.
    internal void OnUiThread(Action action)
    {
        _ = _ui.TryEnqueue(() => action());
    }

    private void OnDeviceRemoved(DispatcherQueueTimer timer, object args) => Recover();

    private void DrawPending()
    {
        // The whole pass holds the draw lock. Bubble Dispose, surface resize and Recover take it
        // too, so none of them change native state mid-draw.
        using (_drawLock.EnterScope())
        {
            // Rechecked under the lock, because LoseDevice may have set it since the caller
            // looked.
            if (_deviceLost)
                return;
            // Iterates the array as read here. A bubble added meanwhile is picked up next pass.
            foreach (VideoBubble bubble in _bubbles)
            {
                if (!bubble.TakePending(out VideoBubble.Pending pending))
                    continue;
                try
                {
                    Draw(bubble, pending);
                }
                catch (COMException x) when (x.HResult == RpcWrongThread && !_drawOnUiThread)
                {
                    // Composition refused drawing off the UI thread: everything queued since then
                    // draws on the UI thread instead.
                    _log("video: Composition refused drawing on the render thread; drawing on the UI thread");
                    _drawOnUiThread = true;
                    // Requeued so the refused frame is drawn by the UI tick. The return leaves
                    // later bubbles' frames pending for that same tick.
                    bubble.Requeue(pending);
                    Schedule();
                    return;
                }
                catch (Exception x) when (DeviceLoss.IsLoss(x.HResult) || DeviceLoss.IsLoss(_pipeline.Device.RemovedReason))
                {
                    // The device's removed reason is also checked, because the exception's own
                    // code need not be a loss code.
                    LoseDevice(x.HResult);
                    return;
                }
                catch (Exception x)
                {
                    // Only a bubble's first failure is logged; later ones are just counted.
                    if (bubble.Failed(x) == 1)
                        _log($"video: {bubble.Name} draw failed: {x.GetType().Name} (0x{x.HResult:X8})");
                }
            }
        }
    }

    // Drawing refused for device loss: every bubble reverts to its photograph and recreation
    // runs on the UI thread.
    private void LoseDevice(int hr)
    {
        // Called under the draw lock, so a loss seen by several draws is handled once.
        if (_deviceLost)
            return;
        _deviceLost = true;
        _log($"video: graphics device lost (0x{hr:X8}, reason 0x{_pipeline.Device.RemovedReason:X8}); bubbles show photos");
        // Bubble visuals and the recovery timer belong to the UI thread.
        OnUiThread(() =>
        {
            foreach (VideoBubble bubble in _bubbles)
            {
                bubble.DeviceLost();
            }
            Recover();
        });
    }

    public void Dispose()
    {
        _running = false;
        _wake.Set();
        // Bounded: if a draw hangs, Dispose goes on after two seconds.
        _thread.Join(TimeSpan.FromSeconds(2));
        // foreach keeps the array it started with, so Forget replacing _bubbles inside each
        // bubble's Dispose does not disturb the loop.
        foreach (VideoBubble bubble in _bubbles)
            bubble.Dispose();
        // Disposed after the bubbles, so their textures are released before the device they belong
        // to.
        _pipeline.Dispose();
        Graphics.Dispose();
        _wake.Dispose();
    }

    internal D3D11Device Direct3D => _pipeline.Device;

    // The device, the shaders, the sampler and the placement constants the shader reads.
    private sealed class Pipeline : IDisposable
    {
        /// <summary>
        /// For ids 0 to 2 the vertex shader's t is (0,0), (2,0) and (0,2), giving clip positions
        /// (-1,1), (3,1) and (-1,-3). That is one triangle past every viewport edge, with t running
        /// 0 to 1 across the visible part before the scale and offset apply.
        /// </summary>
        private const string ShaderSource =
            "cbuffer Placement : register(b0)\n" +
            "{\n" +
            "    float2 uvScale;   // the part of the frame the bubble shows (aspect fill), mirrored when negative\n" +
            "    float2 uvOffset;\n" +
            "};\n" +
            "\n" +
            "struct Vertex\n" +
            "{\n" +
            "    float4 position : SV_Position;\n" +
            "    float2 uv : TEXCOORD0;\n" +
            "};\n" +
            "\n" +
            "// One triangle that covers the viewport, from the vertex id alone.\n" +
            "Vertex vs(uint id : SV_VertexID)\n" +
            "{\n" +
            "    Vertex o;\n" +
            "    float2 t = float2((id << 1) & 2, id & 2);\n" +
            "    o.position = float4(t * float2(2, -2) + float2(-1, 1), 0, 1);\n" +
            "    o.uv = t * uvScale + uvOffset;\n" +
            "    return o;\n" +
            "}\n" +
            "\n" +
            "Texture2D planeY : register(t0);\n" +
            "Texture2D planeU : register(t1);   // NV12: the interleaved CbCr plane\n" +
            "Texture2D planeV : register(t2);\n" +
            "SamplerState linearClamp : register(s0);\n" +
            "\n" +
            "float4 rgb(float y, float u, float v)\n" +
            "{\n" +
            "    return float4(saturate(y + 1.403 * v), saturate(y - 0.344 * u - 0.714 * v), saturate(y + 1.770 * u), 1);\n" +
            "}\n" +
            "\n" +
            "float4 psI420(Vertex i) : SV_Target\n" +
            "{\n" +
            "    float y = planeY.Sample(linearClamp, i.uv).r;\n" +
            "    float u = planeU.Sample(linearClamp, i.uv).r - 0.5;\n" +
            "    float v = planeV.Sample(linearClamp, i.uv).r - 0.5;\n" +
            "    return rgb(y, u, v);\n" +
            "}\n" +
            "\n" +
            "// A camera Media Foundation hands over as BGRA (MJPEG it decoded): the colours as they are.\n" +
            "float4 psRGB(Vertex i) : SV_Target\n" +
            "{\n" +
            "    return float4(planeY.Sample(linearClamp, i.uv).rgb, 1);\n" +
            "}\n" +
            "\n" +
            "float4 psNV12(Vertex i) : SV_Target\n" +
            "{\n" +
            "    float y = planeY.Sample(linearClamp, i.uv).r;\n" +
            "    float2 uv = planeU.Sample(linearClamp, i.uv).rg - 0.5;\n" +
            "    return rgb(y, uv.x, uv.y);\n" +
            "}";

        private Pipeline(D3D11Device device) => Device = device;

        public D3D11Device Device { get; }
        public nint VertexShader { get; private set; }
        public nint PixelI420 { get; private set; }
        public nint PixelNV12 { get; private set; }
        public nint PixelRGB { get; private set; }
        public nint Sampler { get; private set; }
        public nint Placement { get; private set; }

        public static Pipeline Create()
        {
            Pipeline pipeline = new(D3D11Device.Create());
            try
            {
                D3D11Device d = pipeline.Device;
                // All four shaders come from the one source and are chosen by entry point. The
                // pixel shader entry names must match the source.
                pipeline.VertexShader = d.CreateVertexShader(ShaderCompiler.Compile(ShaderSource, "vs", "vs_4_0"));
                pipeline.PixelI420 = d.CreatePixelShader(ShaderCompiler.Compile(ShaderSource, "psI420", "ps_4_0"));
                pipeline.PixelNV12 = d.CreatePixelShader(ShaderCompiler.Compile(ShaderSource, "psNV12", "ps_4_0"));
                pipeline.PixelRGB = d.CreatePixelShader(ShaderCompiler.Compile(ShaderSource, "psRGB", "ps_4_0"));
                pipeline.Sampler = d.CreateSampler(new SamplerDesc
                {
                    Filter = (uint)SamplerFilter.MinMagMipLinear,
                    AddressU = (uint)TextureAddressMode.Clamp,
                    AddressV = (uint)TextureAddressMode.Clamp,
                    AddressW = (uint)TextureAddressMode.Clamp,
                    MaxAnisotropy = 1,
                    ComparisonFunc = (uint)ComparisonFunc.Never,
                    MinLod = 0,
                    MaxLod = float.MaxValue,
                });
                // Four floats, uvScale then uvOffset, in the order cbuffer Placement declares
                // them. That is 16 bytes, a multiple of 16 as Direct3D 11 requires for constant
                // buffers.
                pipeline.Placement = d.CreateBuffer(new BufferDesc
                {
                    ByteWidth = 4 * sizeof(float),
                    Usage = (uint)Usage.Dynamic,
                    BindFlags = (uint)BindFlag.ConstantBuffer,
                    CpuAccessFlags = (uint)CpuAccessFlag.Write,
                });
                return pipeline;
            }
            catch
            {
                pipeline.Dispose();
                throw;
            }
        }

        public unsafe void WritePlacement(int width, int height, int viewWidth, int viewHeight, bool mirrored)
        {
            (float scaleU, float scaleV, float offsetU, float offsetV) = VideoPlacement.Fill(width, height, viewWidth, viewHeight, mirrored);
            // A discard map: all four floats are rewritten for every draw, so nothing from the
            // previous contents is needed.
            MappedSubresource map = Device.MapDiscard(Placement);
            float* data = (float*)map.Data;
            data[0] = scaleU;
            data[1] = scaleV;
            data[2] = offsetU;
            data[3] = offsetV;
            Device.Unmap(Placement);
        }

        public void Dispose()
        {
            Release(Placement);
            Release(Sampler);
            Release(PixelNV12);
            Release(PixelRGB);
            Release(PixelI420);
            Release(VertexShader);
            Placement = Sampler = PixelNV12 = PixelRGB = PixelI420 = VertexShader = 0;
            Device.Dispose();
        }
    }
}
