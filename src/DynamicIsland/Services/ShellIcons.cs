using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace DynamicIsland.Services;

/// <summary>The icon Windows already has for an app or a folder — the one in Explorer, the
/// taskbar's jump lists, the Start menu — asked of the shell and cached per path and size.</summary>
public static class ShellIcons
{
    /// <summary>
    /// The key is the exact path string plus size, so a second spelling of the same path is asked
    /// of the shell again. Nothing is ever evicted.
    /// </summary>
    static readonly Dictionary<(string path, int size), System.Windows.Media.ImageSource?> Cache = new();

    [StructLayout(LayoutKind.Sequential)] struct SIZE { public int cx, cy; }
    [StructLayout(LayoutKind.Sequential)]
    struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public nint bmBits; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(SIZE size, int flags, out nint phbm);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(string path, nint pbc, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    const int SIIGBF_BIGGERSIZEOK = 0x1, SIIGBF_ICONONLY = 0x4;

    [DllImport("gdi32.dll")] static extern int GetObject(nint h, int size, ref BITMAP bmp);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(nint h);

    /// <summary>The shell's icon for the path at <paramref name="size"/> pixels, or null when
    /// there isn't one the shell can give as a 32-bit bitmap. The result, null included, is
    /// cached.</summary>
    public static System.Windows.Media.ImageSource? Get(string path, int size)
    {
        if (Cache.TryGetValue((path, size), out var hit)) return hit;
        System.Windows.Media.ImageSource? img = null;
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            // PreserveSig = false turns a failed HRESULT into an exception, which the empty catch
            // turns into a cached null.
            SHCreateItemFromParsingName(path, 0, ref iid, out var factory);
            // BIGGERSIZEOK lets the shell return a bitmap larger than requested. ICONONLY asks for
            // the icon rather than a thumbnail of the file's contents. A result of 0 is S_OK.
            if (factory.GetImage(new SIZE { cx = size, cy = size }, SIIGBF_BIGGERSIZEOK | SIIGBF_ICONONLY, out var hbm) == 0)
            {
                try { img = FromHBitmap(hbm); }
                finally { DeleteObject(hbm); }
            }
        }
        catch { }
        // Null is cached too, so a path with no icon isn't asked of the shell again.
        return Cache[(path, size)] = img;
    }

    static BitmapSource? FromHBitmap(nint hbm)
    {
        var bmp = new BITMAP();
        // Only 32-bit bitmaps with a readable bits pointer get through. Anything else gives null.
        if (GetObject(hbm, Marshal.SizeOf<BITMAP>(), ref bmp) == 0 || bmp.bmBits == 0 || bmp.bmBitsPixel != 32) return null;
        // The height can be negative, so its absolute value is the row count.
        int w = bmp.bmWidth, h = Math.Abs(bmp.bmHeight), stride = bmp.bmWidthBytes;
        var bits = new byte[stride * h];
        Marshal.Copy(bmp.bmBits, bits, 0, bits.Length);
        var pixels = new byte[bits.Length];
        for (int y = 0; y < h; y++)   // a bottom-up bitmap's rows (positive height) come in the opposite order to what WPF wants
            Buffer.BlockCopy(bits, y * stride, pixels, (bmp.bmHeight < 0 ? y : h - 1 - y) * stride, stride);
        // The bytes are taken to be premultiplied BGRA.
        var source = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, pixels, stride);
        // Freezing makes the image read-only and usable from threads other than the one that
        // created it.
        source.Freeze();
        return source;
    }
}
