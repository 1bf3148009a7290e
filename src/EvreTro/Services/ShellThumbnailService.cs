/*
 * Gets the shell thumbnail for a path on a pool thread and returns it as a frozen WPF ImageBrush.
 * The path becomes a shell item that exposes IShellItemImageFactory, which renders an HBITMAP;
 * that bitmap is copied into a BitmapSource. Finally blocks release the bitmap handle and the COM
 * object on every path. A nonzero HRESULT yields null, and a cancelled token faults the task as
 * cancelled.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EvreTro.Services;

/// <summary>Playlist thumbnails from the Windows shell (the same image Explorer shows).</summary>
public static class ShellThumbnailService
{
    private const int SiigbfResizeToFit = 0x0;
    /// <summary>
    /// This is the IID passed as riid so that SHCreateItemFromParsingName returns the factory
    /// interface; it must equal the Guid on IShellItemImageFactory.
    /// </summary>
    private static readonly Guid ImageFactoryId = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

    /// <returns>A frozen brush, or null when the shell has no thumbnail for the file.</returns>
    public static Task<ImageBrush?> GetAsync(string path, int width, int height, CancellationToken token)
        => Task.Run(() =>
        {
            token.ThrowIfCancellationRequested();
            var id = ImageFactoryId;
            if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref id, out var factory) != 0)
                return null;
            try
            {
                if (factory.GetImage(new NativeSize { Width = width, Height = height }, SiigbfResizeToFit, out var hbitmap) != 0)
                    return null;
                try
                {
                    token.ThrowIfCancellationRequested();
                    var source = Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                    // Freezing lets the bitmap and the brush be used on the UI thread even though
                    // they were built on a pool thread.
                    source.Freeze();
                    var brush = new ImageBrush(source) { Stretch = Stretch.UniformToFill };
                    brush.Freeze();
                    return brush;
                }
                finally
                {
                    // CreateBitmapSourceFromHBitmap copies the pixels, so the GDI bitmap can be
                    // deleted right afterwards.
                    DeleteObject(hbitmap);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(factory);
            }
        }, token);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSize
    {
        public int Width;
        public int Height;
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, so a failure becomes a
        /// null result.
        /// </summary>
        [PreserveSig]
        int GetImage(NativeSize size, int flags, out IntPtr hbitmap);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr bindContext, ref Guid riid,
        out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);
}
