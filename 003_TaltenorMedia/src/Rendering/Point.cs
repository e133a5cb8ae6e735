/*
 * Win32 POINT mirror: two signed 32-bit coordinates in sequential layout.
 */
using System.Runtime.InteropServices;

namespace Taltenor.Media.Rendering;

[StructLayout(LayoutKind.Sequential)]
internal struct POINT
{
    public int X;
    public int Y;
}
