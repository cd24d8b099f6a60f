/*
 * Turns a file path into a Base64 PNG of its shell icon, 96 by 96 pixels. ExtractPngBase64 asks
 * ExtractBitmap for a bitmap. ExtractBitmap looks up the file's system icon index and first tries
 * the jumbo image list, keeping that result only when its opaque content is wider or taller than
 * 64 pixels. Otherwise it uses the extra-large list, then the associated icon. ToSquare then crops
 * around the opaque content, centres it in a square and scales it. A failure along the way yields
 * null rather than an exception.
 */
using System.Runtime.InteropServices;

namespace ConnectCompanion.Core.Server;

public static class IconExtractor
{
    /// <summary>
    /// The layout mirrors the native structure the shell fills in; only iIcon is read afterwards.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern nint SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

    const uint SHGFI_SYSICONINDEX = 0x4000;
    const int SHIL_EXTRALARGE = 2;
    const int SHIL_JUMBO = 4;
    const int ILD_TRANSPARENT = 0x00000001;
    const int OutputSize = 96; // 폰 화면(레티나)에서 선명하도록 여유 있게

    /// <summary>
    /// Methods are declared in vtable order up to GetIcon, the only one called; COM calls dispatch
    /// by slot position, so removing or reordering earlier entries would invoke the wrong method.
    /// </summary>
    [ComImport, Guid("46EB5926-582E-4017-9FDF-E8998DAA0950"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IImageList
    {
        [PreserveSig] int Add(nint hbmImage, nint hbmMask, ref int pi);
        [PreserveSig] int ReplaceIcon(int i, nint hicon, ref int pi);
        [PreserveSig] int SetOverlayImage(int iImage, int iOverlay);
        [PreserveSig] int Replace(int i, nint hbmImage, nint hbmMask);
        [PreserveSig] int AddMasked(nint hbmImage, int crMask, ref int pi);
        [PreserveSig] int Draw(nint pimldp);
        [PreserveSig] int Remove(int i);
        [PreserveSig] int GetIcon(int i, int flags, ref nint picon);
    }

    [DllImport("shell32.dll", EntryPoint = "#727")]
    static extern int SHGetImageList(int iImageList, ref Guid riid, out IImageList ppv);

    [DllImport("user32.dll")] static extern bool DestroyIcon(nint hIcon);

    public static string? ExtractPngBase64(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var src = ExtractBitmap(path);
            if (src == null) return null;
            using var square = ToSquare(src, OutputSize);
            using var ms = new MemoryStream();
            square.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception) { return null; }
    }

    /// Shell 이미지 리스트에서 추출. 반환 비트맵이 호출자 소유(IDisposable).
    static System.Drawing.Bitmap? ExtractBitmap(string path)
    {
        var sfi = new SHFILEINFO();
        // A zero return means the shell resolved no icon index, so the associated-icon route is
        // tried directly.
        if (SHGetFileInfo(path, 0, ref sfi, (uint)Marshal.SizeOf(sfi), SHGFI_SYSICONINDEX) == nint.Zero)
            return FallbackIcon(path);

        // JUMBO 먼저: 실제 콘텐츠 픽셀이 충분한지 확인하고, 모자랄 때만 XL로 폴백
        var jumbo = GetIconFromList(SHIL_JUMBO, sfi.iIcon);
        if (jumbo != null)
        {
            var rect = ContentBounds(jumbo);
            // A jumbo bitmap whose opaque box is, for example, 48 by 48 fails this test and is
            // disposed, so the extra-large list is tried; a 65 by 10 box passes because either
            // side suffices.
            if (rect.Width > 64 || rect.Height > 64)
                return jumbo;
            jumbo.Dispose();
        }

        return GetIconFromList(SHIL_EXTRALARGE, sfi.iIcon) ?? FallbackIcon(path);
    }

    static System.Drawing.Bitmap? GetIconFromList(int listId, int index)
    {
        try
        {
            var iid = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950"); // IID_IImageList
            if (SHGetImageList(listId, ref iid, out var list) != 0 || list == null) return null;
            nint hIcon = nint.Zero;
            if (list.GetIcon(index, ILD_TRANSPARENT, ref hIcon) != 0 || hIcon == nint.Zero) return null;
            try
            {
                // The bitmap is copied out before the finally block destroys the native handle,
                // which Icon.FromHandle does not take ownership of.
                using var ico = System.Drawing.Icon.FromHandle(hIcon);
                return ico.ToBitmap();
            }
            finally { DestroyIcon(hIcon); }
        }
        catch (Exception) { return null; }
    }

    static System.Drawing.Bitmap? FallbackIcon(string path)
    {
        try { using var ico = System.Drawing.Icon.ExtractAssociatedIcon(path); return ico?.ToBitmap(); }
        catch { return null; }
    }

    /// 알파>16 픽셀이 있는 실제 콘텐츠 박스
    static unsafe System.Drawing.Rectangle ContentBounds(System.Drawing.Bitmap bmp)
    {
        // Minimums start past the image and maximums at -1, so an image with no pixel above the
        // alpha threshold leaves maxX at -1 and returns Rectangle.Empty.
        int minX = bmp.Width, minY = bmp.Height, maxX = -1, maxY = -1;
        var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < bmp.Height; y++)
            {
                // Pixels are locked as 32-bit ARGB, stored as B, G, R, A bytes, so offset 3 of
                // each pixel is alpha; rows advance by Stride because a row in memory can be
                // longer than width times four.
                var row = (byte*)data.Scan0 + y * data.Stride;
                for (int x = 0; x < bmp.Width; x++)
                {
                    if (row[x * 4 + 3] <= 16) continue;
                    if (x < minX) minX = x; if (x > maxX) maxX = x;
                    if (y < minY) minY = y; if (y > maxY) maxY = y;
                }
            }
        }
        finally { bmp.UnlockBits(data); }
        return maxX < 0 ? System.Drawing.Rectangle.Empty
            : new System.Drawing.Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
    }

    /// 콘텐츠 박스 기준 중앙 정렬 정사각 캔버스(투명 배경, 보간 리사이즈)
    static System.Drawing.Bitmap ToSquare(System.Drawing.Bitmap src, int size)
    {
        var rect = ContentBounds(src);
        // A fully transparent source keeps its whole area instead of an empty box.
        if (rect.IsEmpty) rect = new System.Drawing.Rectangle(0, 0, src.Width, src.Height);
        int s = Math.Max(rect.Width, rect.Height);
        // Example: a 40 by 60 content box at (10, 5) gives s = 60 and a source square at (0, 5,
        // 60, 60), centring the narrower side, which is then scaled to 96 by 96.
        var square = new System.Drawing.Rectangle(
            rect.X - (s - rect.Width) / 2, rect.Y - (s - rect.Height) / 2, s, s);
        var dst = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = System.Drawing.Graphics.FromImage(dst);
        g.Clear(System.Drawing.Color.Transparent);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.DrawImage(src, new System.Drawing.Rectangle(0, 0, size, size), square, System.Drawing.GraphicsUnit.Pixel);
        return dst;
    }
}
