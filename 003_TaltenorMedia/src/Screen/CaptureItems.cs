using System.Runtime.InteropServices;
using Taltenor.Core.Sharing;
using Taltenor.Media.Rendering;
using Windows.Graphics.Capture;

namespace Taltenor.Media.Screen;

/// <summary>
/// The capture items the share starts from: Windows' own picker, owned by the app's window,
/// and what a picked item is, a display or a window.
/// </summary>
public static class CaptureItems
{
    /// <summary>Opens the system picker over <paramref name="ownerHwnd"/>; null when the user picks nothing.</summary>
    public static async Task<GraphicsCaptureItem?> PickAsync(nint ownerHwnd, CancellationToken cancellation)
    {
        var picker = new GraphicsCapturePicker();
        // A desktop process has to tie the picker to an owner window before it can show the
        // picker.
        WinRT.Interop.InitializeWithWindow.Initialize(picker, ownerHwnd);
        return await picker.PickSingleItemAsync().AsTask(cancellation);
    }

    /// <summary>The picked item as a source: a display when it is exactly one display's size, a window otherwise.</summary>
    public static CaptureSource Describe(GraphicsCaptureItem item)
    {
        var (surface, displayId) = Classify(item.Size.Width, item.Size.Height, Displays());
        return new CaptureSource(item, surface, displayId);
    }

    /// <summary>
    /// A display item has its display's full pixel size; the picker says nothing else about what was picked. A window
    /// gets no display id.
    /// </summary>
    internal static (ShareSurface Surface, string DisplayId) Classify(int width, int height, IReadOnlyList<DisplayInfo> displays)
    {
        // A window exactly the size of a display is classed as that display. When several displays
        // share the size, the primary wins; otherwise the first enumerated wins, because
        // OrderByDescending keeps the original order for ties.
        DisplayInfo? match = displays.Where(display => display.Width == width && display.Height == height)
                                     .OrderByDescending(display => display.IsPrimary)
                                     .FirstOrDefault();
        return match is null ? (ShareSurface.Window, "") : (ShareSurface.Monitor, match.DeviceName);
    }

    /// <summary>The attached displays, from EnumDisplayMonitors and GetMonitorInfo.</summary>
    internal static unsafe IReadOnlyList<DisplayInfo> Displays()
    {
        var displays = new List<DisplayInfo>();
        // The handle carries the list through the native data pointer to Add. EnumDisplayMonitors
        // runs its callbacks before it returns, so freeing the handle afterwards cannot strand a
        // callback.
        var handle = GCHandle.Alloc(displays);
        try
        {
            EnumDisplayMonitors(0, null, &Add, GCHandle.ToIntPtr(handle));
        }
        finally
        {
            handle.Free();
        }
        return displays;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    private static unsafe int Add(nint monitor, nint dc, RECT* bounds, nint data)
    {
        // Size must be the MONITORINFOEXW size, or GetMonitorInfoW does not fill Device.
        var info = new MonitorInfo { Size = (uint)sizeof(MonitorInfo) };
        if (GetMonitorInfoW(monitor, &info) != 0)
        {
            var displays = (List<DisplayInfo>)GCHandle.FromIntPtr(data).Target!;
            RECT r = info.Monitor;
            // Width and height come from the monitor rectangle. For example, Left -1920 and Right
            // 0 give a width of 1920, for a display left of the primary.
            displays.Add(new DisplayInfo(monitor, new string(info.Device), r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
                (info.Flags & 1) != 0)); // MONITORINFOF_PRIMARY
        }
        // Returning nonzero continues the enumeration. A monitor whose info cannot be read is
        // skipped, not fatal.
        return 1;
    }

    /// <summary>MONITORINFOEXW.</summary>
    private unsafe struct MonitorInfo
    {
        public uint Size;
        public RECT Monitor;
        public RECT Work;
        public uint Flags;
        /// <summary>
        /// The field order and the 32-char name buffer must match the native layout that Size
        /// announces.
        /// </summary>
        public fixed char Device[32];
    }

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern unsafe int EnumDisplayMonitors(nint dc, RECT* clip, delegate* unmanaged[Stdcall]<nint, nint, RECT*, nint, int> callback, nint data);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern unsafe int GetMonitorInfoW(nint monitor, MonitorInfo* info);
}

/// <summary>One capture's counts and timings since the last report, as the publisher logs them.</summary>
public sealed record ScreenCaptureReport(
    long Arrived,
    long Sent,
    long TooSoon,
    long Dropped,
    long Resized,
    double ProcessMeanMs,
    double ProcessMaxMs,
    int Width,
    int Height);
