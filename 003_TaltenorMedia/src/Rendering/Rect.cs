/*
 * Win32 RECT mirror, with the right and bottom edges exclusive.
 */
using System.Runtime.InteropServices;

namespace Taltenor.Media.Rendering;

[StructLayout(LayoutKind.Sequential)]
internal struct RECT
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;
}
