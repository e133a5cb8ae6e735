using System.Runtime.InteropServices;
using Taltenor.Core.DesignSystem;
using Taltenor.Media.Rendering.Effects;
using GraphicsEffects = global::Windows.Graphics.Effects;
using WindowsUIComposition = global::Windows.UI.Composition;

namespace Taltenor.App.Windows;

/// <summary>
/// Draws glass over the desktop: each capsule is the desktop behind its own window, colour-graded on the GPU through the
/// host backdrop brush. The layer owns its window's composition target outright.
/// </summary>
/// <remarks>
/// Composition needs a dispatcher queue on the thread that uses it. A thread without one gets none from
/// <c>DispatcherQueue.GetForCurrentThread</c>, so one is made here with CreateDispatcherQueueController, once per process.
/// </remarks>
internal sealed class DesktopMaterialLayer : IDisposable
{
    /// <summary>
    /// Controller from CreateDispatcherQueueController. Non-zero means this process has already
    /// made one, so later layers skip making another.
    /// </summary>
    private static nint s_systemQueue;

    private readonly WindowsUIComposition.Compositor _compositor;
    private readonly WindowsUIComposition.Desktop.DesktopWindowTarget _target;
    private readonly WindowsUIComposition.ContainerVisual _root;

    public DesktopMaterialLayer(nint hwnd, bool topmost = false)
    {
        // Must run before the Compositor is created, since composition needs a dispatcher queue on
        // this thread.
        EnsureSystemDispatcherQueue();

        // Host-backdrop glass: what is behind the window, not what is painted inside it.
        int value = 1;
        // Set before the compositor exists. If DWM refuses, the constructor throws with no
        // compositor or target left to dispose.
        var hr = DwmSetWindowAttribute(hwnd, DWMWA_USE_HOSTBACKDROPBRUSH, ref value, sizeof(int));
        if (hr < 0)
        {
            throw new COMException($"DWMWA_USE_HOSTBACKDROPBRUSH was refused (0x{hr:X8})", hr);
        }

        _compositor = new WindowsUIComposition.Compositor();
        _target = CreateTarget(_compositor, hwnd, topmost);
        _root = _compositor.CreateContainerVisual();
        // The root follows the window's size, so capsule offsets are window coordinates.
        _root.RelativeSizeAdjustment = System.Numerics.Vector2.One;
        _target.Root = _root;
    }

    /// <summary>
    /// One capsule: its own backdrop, optionally blurred further, graded with the material's colour matrix when there is one.
    /// </summary>
    public WindowsUIComposition.SpriteVisual AddCapsule(MacMaterial? material, System.Numerics.Vector2 offset,
        System.Numerics.Vector2 size, float extraDeviation)
    {
        // The parameter name "Host" must match the SetSourceParameter call below, or the backdrop
        // never reaches the effect.
        GraphicsEffects.IGraphicsEffectSource source = new WindowsUIComposition.CompositionEffectSourceParameter("Host");
        if (extraDeviation > 0)
        {
            // The blur wraps the host source, so the backdrop is blurred before it is
            // colour-graded.
            source = new GaussianBlurEffect
            {
                Name = "Blur",
                StandardDeviation = extraDeviation,
                BorderMode = 1u,
                Optimization = 1u,
                Source = source,
            };
        }
        var graded = material is null
            ? new ColorMatrixEffect { Name = "Color", Source = source }
            : new ColorMatrixEffect { Name = "Color", Matrix = material.Direct2DMatrix(), Source = source };
        // Each capsule gets its own effect factory and its own host backdrop brush.
        var factory = _compositor.CreateEffectFactory(graded);
        var brush = factory.CreateBrush();
        brush.SetSourceParameter("Host", _compositor.CreateHostBackdropBrush());
        return Add(brush, offset, size);
    }

    /// <summary>
    /// A backdrop capsule with its own corner radius: blurred further when a deviation is given, passed through ungraded
    /// otherwise.
    /// </summary>
    public WindowsUIComposition.SpriteVisual AddBlurredBackdrop(System.Numerics.Vector2 offset, System.Numerics.Vector2 size,
        float cornerRadius, float extraDeviation)
    {
        GraphicsEffects.IGraphicsEffectSource source = new WindowsUIComposition.CompositionEffectSourceParameter("Host");
        GraphicsEffects.IGraphicsEffect graded;
        if (extraDeviation > 0)
        {
            graded = new GaussianBlurEffect
            {
                Name = "Blur",
                StandardDeviation = extraDeviation,
                BorderMode = 1u,
                Optimization = 1u,
                Source = source,
            };
        }
        else
        {
            graded = new ColorMatrixEffect { Name = "Color", Source = source };
        }
        var factory = _compositor.CreateEffectFactory(graded);
        var brush = factory.CreateBrush();
        brush.SetSourceParameter("Host", _compositor.CreateHostBackdropBrush());
        return Add(brush, offset, size, cornerRadius);
    }

    /// <summary>One capsule of plain tint colour.</summary>
    public WindowsUIComposition.SpriteVisual AddTintCapsule(TaltenorColor colour,
        System.Numerics.Vector2 offset, System.Numerics.Vector2 size)
    {
        // Channels are taken as 0..1 and scaled to bytes. For example, 0.5 × 255 = 127.5, which
        // rounds to 128.
        return Add(
            _compositor.CreateColorBrush(global::Windows.UI.Color.FromArgb(
                (byte)Math.Round(colour.Alpha * 255),
                (byte)Math.Round(colour.Red * 255),
                (byte)Math.Round(colour.Green * 255),
                (byte)Math.Round(colour.Blue * 255))),
            offset, size);
    }

    /// <summary>The one way a visual enters the layer, clipped to a rounded rectangle. Callers without a radius get the
    /// capsule shape.</summary>
    private WindowsUIComposition.SpriteVisual Add(WindowsUIComposition.CompositionBrush brush,
        System.Numerics.Vector2 offset, System.Numerics.Vector2 size, float? cornerRadius = null)
    {
        var visual = _compositor.CreateSpriteVisual();
        visual.Offset = new System.Numerics.Vector3(offset, 0);
        visual.Size = size;
        visual.Brush = brush;
        var clip = _compositor.CreateRoundedRectangleGeometry();
        clip.Size = size;
        // A null radius gives half the height, so 40 high means radius 20 and fully round ends. A
        // radius of 0 gives square corners.
        clip.CornerRadius = new System.Numerics.Vector2(cornerRadius ?? size.Y / 2);
        visual.Clip = _compositor.CreateGeometricClip(clip);
        // Later visuals are drawn above earlier ones.
        _root.Children.InsertAtTop(visual);
        return visual;
    }

    public void Clear()
    {
        // Only the visuals go. The compositor and target stay, so the layer can be filled again.
        _root.Children.RemoveAll();
    }

    public void Dispose()
    {
        // Teardown runs from the inside out: children, then the root, then the target, then the
        // compositor the target came from.
        _root.Children.RemoveAll();
        _target.Root = null;
        _target.Dispose();
        _compositor.Dispose();
    }

    /// <summary>
    /// Makes a dispatcher queue for the current thread, once per process, unless the thread already has one.
    /// </summary>
    private static void EnsureSystemDispatcherQueue()
    {
        // Skipped if the thread already has a queue or this process already made one.
        if (global::Windows.System.DispatcherQueue.GetForCurrentThread() is not null || s_systemQueue != 0)
        {
            return;
        }
        // Size must equal the struct's size, 12 bytes for three ints.
        var options = new DispatcherQueueOptions
        {
            Size = Marshal.SizeOf<DispatcherQueueOptions>(),
            ThreadType = DQTYPE_THREAD_CURRENT,
            ApartmentType = DQTAT_COM_NONE,
       };
        var hr = CreateDispatcherQueueController(options, out s_systemQueue);
        if (hr < 0)
        {
            throw new COMException($"CreateDispatcherQueueController failed (0x{hr:X8})", hr);
        }
    }

    private static WindowsUIComposition.Desktop.DesktopWindowTarget CreateTarget(
        WindowsUIComposition.Compositor compositor, nint hwnd, bool topmost)
    {
        // An owned reference, released in the outer finally.
        var compositorPointer = WinRT.MarshalInspectable<object>.FromManaged(compositor);
        try
        {
            var iid = new Guid("29E691FA-4567-4DCA-B319-D0F207EB6807"); // ICompositorDesktopInterop
            var hr = Marshal.QueryInterface(compositorPointer, in iid, out var desktop);
            if (hr < 0)
            {
                throw new COMException($"ICompositorDesktopInterop (0x{hr:X8})", hr);
            }
            try
            {
                var vtbl = Marshal.ReadIntPtr(desktop);
                // Slot 3 comes after IUnknown's QueryInterface, AddRef and Release. It is the
                // interface's first method, CreateDesktopWindowTarget, at byte offset 3 × 8 = 24
                // on 64-bit.
                var create = Marshal.ReadIntPtr(vtbl, 3 * IntPtr.Size);
                var createTarget = Marshal.GetDelegateForFunctionPointer<CreateDesktopWindowTargetFn>(create);
                hr = createTarget(desktop, hwnd, topmost ? 1 : 0, out var targetPointer);
                if (hr < 0)
                {
                    throw new COMException($"CreateDesktopWindowTarget (0x{hr:X8})", hr);
                }
                try
                {
                    // The out pointer's reference belongs here and is released once the projected
                    // object is built.
                    return WindowsUIComposition.Desktop.DesktopWindowTarget.FromAbi(targetPointer);
                }
                finally
                {
                    Marshal.Release(targetPointer);
                }
            }
            finally
            {
                Marshal.Release(desktop);
            }
        }
        finally
        {
            Marshal.Release(compositorPointer);
        }
    }

    /// <summary>
    /// StdCall matches the calling convention of COM methods.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate int CreateDesktopWindowTargetFn(nint self, nint hwnd, int topmost, out nint target);

    [DllImport("CoreMessaging.dll")]
    private static extern int CreateDispatcherQueueController(DispatcherQueueOptions options, out nint controller);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    private const int DWMWA_USE_HOSTBACKDROPBRUSH = 17;
    private const int DQTYPE_THREAD_CURRENT = 2;
    private const int DQTAT_COM_NONE = 0;

    /// <summary>
    /// Field order and int sizes must match the native DispatcherQueueOptions, which is passed by
    /// value.
    /// </summary>
    private struct DispatcherQueueOptions
    {
        public int Size;
        public int ThreadType;
        public int ApartmentType;
    }
}
