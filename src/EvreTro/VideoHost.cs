/*
 * Hosts a Win32 child window inside WPF layout for libmpv to draw into. WPF calls BuildWindowCore
 * to create a black static control under the given parent, and calls DestroyWindowCore to destroy
 * it.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace EvreTro;

/// <summary>A native child window that libmpv renders into (its handle goes to <c>wid</c>).</summary>
public sealed class VideoHost : HwndHost
{
    private const int WsChild = 0x40000000;
    private const int WsVisible = 0x10000000;
    private const int WsClipChildren = 0x02000000;
    private const int SsBlackRect = 0x4;

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        // The 1x1 size is only a start, because HwndHost resizes the child to fit the element's
        // layout.
        var hwnd = CreateWindowEx(0, "static", "", WsChild | WsVisible | WsClipChildren | SsBlackRect,
            0, 0, 1, 1, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        return new HandleRef(this, hwnd);
    }

    protected override void DestroyWindowCore(HandleRef hwnd) => DestroyWindow(hwnd.Handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);
}
