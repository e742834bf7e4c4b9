/*
 * Wraps Win32 GDI calls that copy a screen rectangle onto a System.Drawing surface and draw the
 * current mouse pointer over it. Both methods map the region's screen X and Y to the surface
 * origin. Each releases every device context and icon bitmap it obtains, even when a call fails.
 */
using System.Runtime.InteropServices;
using System.Windows;
namespace SnapTray.Native;
internal static class ScreenPixels
{
    [DllImport("user32.dll", EntryPoint = "GetCursorInfo")] private static extern bool GetCursorInfo(ref CursorInfo info);
    [DllImport("user32.dll", EntryPoint = "GetIconInfo")] private static extern bool GetIconInfo(nint icon, out IconInfo info);
    [DllImport("user32.dll", EntryPoint = "DrawIconEx")] private static extern bool DrawIconEx(nint dc, int x, int y, nint icon, int width, int height, uint step, nint brush, uint flags);
    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")] private static extern bool DeleteObject(nint value);
    [DllImport("user32.dll", EntryPoint = "GetDC")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll", EntryPoint = "ReleaseDC")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll", EntryPoint = "BitBlt", SetLastError = true)] private static extern bool BitBlt(nint dest, int x, int y, int width, int height, nint source, int sx, int sy, uint operation);
    [StructLayout(LayoutKind.Sequential)] private struct CursorInfo { public int Size; public int Flags; public nint Handle; public int X; public int Y; }
    [StructLayout(LayoutKind.Sequential)] private struct IconInfo { public int IsIcon, HotX, HotY; public nint Mask, Color; }
    internal static void CopyLayered(System.Drawing.Graphics graphics, Int32Rect region)
    {
        var screen = GetDC(0);
        if (screen == 0) throw new System.ComponentModel.Win32Exception();
        try
        {
            var dc = graphics.GetHdc();
            // Copies a region.Width by region.Height block from the screen at region.X, region.Y
            // to the surface origin. A failure throws with the last Win32 error.
            try { if (!BitBlt(dc, 0, 0, region.Width, region.Height, screen, region.X, region.Y, 0x00CC0020 | 0x40000000)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }
            finally { graphics.ReleaseHdc(dc); }
        }
        finally { ReleaseDC(0, screen); }
    }
    internal static void DrawPointer(System.Drawing.Graphics graphics, Int32Rect region)
    {
        // Size must be set before the call.
        var cursor = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
        // Nothing is drawn unless the query succeeds, the flags equal exactly 1, and the icon
        // details can be read.
        if (!GetCursorInfo(ref cursor) || cursor.Flags != 1 || !GetIconInfo(cursor.Handle, out var icon)) return;
        try
        {
            var dc = graphics.GetHdc();
            // The pointer is placed so its hotspot lands on its position within the region. For a
            // pointer at 500,300, a region at 400,200 and a hotspot of 2,2, it is drawn at 98,98.
            try { DrawIconEx(dc, cursor.X - region.X - icon.HotX, cursor.Y - region.Y - icon.HotY, cursor.Handle, 0, 0, 0, 0, 0x0003); }
            finally { graphics.ReleaseHdc(dc); }
        }
        finally
        {
            // GetIconInfo returns bitmaps that the caller must delete.
            if (icon.Mask != 0) DeleteObject(icon.Mask);
            if (icon.Color != 0) DeleteObject(icon.Color);
        }
    }
}
