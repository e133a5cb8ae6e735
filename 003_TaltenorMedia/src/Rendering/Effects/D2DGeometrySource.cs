using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Taltenor.Media.Interop;
using WinRT;

namespace Taltenor.Media.Rendering.Effects;

/// <summary>
/// The draw-time geometry source. Built fresh per paint from the immutable op stream and
/// <b>never cached or shared</b>.
/// </summary>
[WinRTRuntimeClassName("Windows.Graphics.IGeometrySource2D")]
internal sealed partial class D2DGeometrySource : Windows.Graphics.IGeometrySource2D, ICustomQueryInterface
{
    /// <summary>The IID of <c>IGeometrySource2DInterop</c>: 0657AF73-53FD-47CF-84FF-C8492D2A80A3.</summary>
    internal static readonly Guid IidInterop = new("0657AF73-53FD-47CF-84FF-C8492D2A80A3");

    /// <summary>
    /// The op array is stored by reference, not copied, so it must not change after this.
    /// </summary>
    public D2DGeometrySource(CompositionPathBuilder.Op[] ops, PathFillRule rule)
    {
        Ops = ops; Rule = rule;
    }

    internal CompositionPathBuilder.Op[] Ops { get; }
    internal PathFillRule Rule { get; }

    public CustomQueryInterfaceResult GetInterface(ref Guid iid, out nint ppv)
    {
        // A new tear-off per query, so each caller caches its own built geometry.
        if (iid == IidInterop)
        {
            ppv = GeometrySourceTearOff.Create(this);
            return CustomQueryInterfaceResult.Handled;
        }
        ppv = 0;
        return CustomQueryInterfaceResult.NotHandled;
    }
}
