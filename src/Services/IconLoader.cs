using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SimpleStart.Services;

/// <summary>
/// Tile icons from the Windows shell, as frozen images so they can be made on a worker thread
/// and shown on the UI thread. Null when the shell has no icon for the item.
/// </summary>
public static class IconLoader
{
    // Pixels: room for the largest tile icon (72 px) at 125 % scaling.
    private const int IconPx = 96;
    private const int SIIGBF_ICONONLY = 0x4;

    /// <summary>An app of the catalog: an AppsFolder id, a file path or a shell: path.</summary>
    public static ImageSource? Get(string appId)
    {
        if (string.IsNullOrEmpty(appId)) return null;
        return Load(AppCatalog.IsFilePath(appId) || AppCatalog.IsShellCommand(appId)
            ? appId : "shell:AppsFolder\\" + appId);
    }

    /// <summary>A file or folder on disk.</summary>
    public static ImageSource? GetPathIcon(string path) =>
        string.IsNullOrWhiteSpace(path) ? null : Load(path);

    private static ImageSource? Load(string parsingName)
    {
        IntPtr hbmp = IntPtr.Zero;
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            if (SHCreateItemFromParsingName(parsingName, IntPtr.Zero, ref iid, out var factory) != 0 || factory == null)
                return null;
            try
            {
                if (factory.GetImage(new SIZE { cx = IconPx, cy = IconPx }, SIIGBF_ICONONLY, out hbmp) != 0) return null;
            }
            finally { Marshal.ReleaseComObject(factory); }
            return FromHBitmap(hbmp);
        }
        catch { return null; }
        finally { if (hbmp != IntPtr.Zero) DeleteObject(hbmp); }
    }

    /// <summary>
    /// Copies the shell's 32-bit DIB with its alpha kept (CreateBitmapSourceFromHBitmap would
    /// drop it and show black corners).
    /// </summary>
    private static BitmapSource? FromHBitmap(IntPtr hbmp)
    {
        var ds = new DIBSECTION();
        if (GetObject(hbmp, Marshal.SizeOf<DIBSECTION>(), ref ds) == 0 || ds.dsBm.bmBits == IntPtr.Zero
            || ds.dsBm.bmBitsPixel != 32)
        {
            // Not a 32-bit DIB section: the plain conversion is all there is.
            var plain = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                hbmp, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            plain.Freeze();
            return plain;
        }
        int w = ds.dsBm.bmWidth, h = Math.Abs(ds.dsBm.bmHeight), stride = ds.dsBm.bmWidthBytes;
        var pixels = new byte[stride * h];
        Marshal.Copy(ds.dsBm.bmBits, pixels, 0, pixels.Length);
        // A positive height in the header means the rows run bottom-up.
        if (ds.dsBmih.biHeight > 0)
        {
            var flipped = new byte[pixels.Length];
            for (int y = 0; y < h; y++) Buffer.BlockCopy(pixels, y * stride, flipped, (h - 1 - y) * stride, stride);
            pixels = flipped;
        }
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, pixels, stride);
        bmp.Freeze();
        return bmp;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE { public int cx, cy; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType, bmWidth, bmHeight, bmWidthBytes;
        public ushort bmPlanes, bmBitsPixel;
        public IntPtr bmBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DIBSECTION
    {
        public BITMAP dsBm;
        public BITMAPINFOHEADER dsBmih;
        public uint dsBitfield0, dsBitfield1, dsBitfield2;
        public IntPtr dshSection;
        public uint dsOffset;
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
    private static extern int SHCreateItemFromParsingName(string pszPath, IntPtr pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")]
    private static extern int GetObject(IntPtr h, int c, ref DIBSECTION pv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr h);
}
