/*
 * Captures desktop pixels into 32bpp premultiplied bitmaps, either the whole virtual screen across
 * all monitors or a given screen rectangle. Both captures copy from the desktop device context
 * with GDI BitBlt and fall back to Graphics.CopyFromScreen if that path throws. Each capture
 * creates its own GDI objects, copies the result into a managed bitmap the caller owns, and
 * releases the handles in a finally block. Crop and GetPixelSafe work on an existing bitmap and
 * clamp requests to its bounds instead of throwing.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelteRix.Prototype.Screenshot.Core;

/// <summary>桌面捕获辅助工具：捕获整个虚拟屏幕或指定区域，并提供裁剪与取色。</summary>
public static class ScreenGrabber
{
    private const int SRCCOPY = 0x00CC0020;
    /// <summary>
    /// CAPTUREBLT is combined with SRCCOPY so layered windows are included in the copy.
    /// </summary>
    private const int CAPTUREBLT = 0x40000000;

    [DllImport("user32.dll")] private static extern IntPtr GetDesktopWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int cx, int cy);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr h);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr ho);
    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(
        IntPtr hdc, int x, int y, int cx, int cy,
        IntPtr hdcSrc, int x1, int y1, int rop);

    /// <summary>
    /// Spans all monitors; its origin is negative when a monitor lies left of or above the primary
    /// one.
    /// </summary>
    public static Rectangle GetVirtualScreenBounds() => SystemInformation.VirtualScreen;

    public static Bitmap CaptureFullScreen()
    {
        Rectangle bounds = GetVirtualScreenBounds();
        // Sizes are clamped to 1 so neither the GDI bitmap nor the managed copy gets a zero size.
        int width = Math.Max(1, bounds.Width);
        int height = Math.Max(1, bounds.Height);
        IntPtr hDesktop = GetDesktopWindow();
        IntPtr hSrcDc = GetDC(hDesktop);
        IntPtr hDestDc = CreateCompatibleDC(hSrcDc);
        IntPtr hBitmap = CreateCompatibleBitmap(hSrcDc, width, height);
        IntPtr hOldBitmap = SelectObject(hDestDc, hBitmap);

        try
        {
            // The source offset is the virtual screen origin, so that point lands at 0,0 of the
            // result; the old bitmap is selected back before the handle is wrapped.
            BitBlt(hDestDc, 0, 0, width, height, hSrcDc, bounds.X, bounds.Y, SRCCOPY | CAPTUREBLT);
            SelectObject(hDestDc, hOldBitmap);

            // Image.FromHbitmap makes a GDI+ copy, so the GDI bitmap is still deleted in finally;
            // redrawing into Format32bppPArgb gives captures the format LongScreenshotEngine locks
            // pixels in.
            using var fromHBitmap = Image.FromHbitmap(hBitmap);
            var result = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(result))
            {
                g.DrawImage(fromHBitmap, 0, 0, width, height);
            }

            return result;
        }
        catch
        {
            // Any exception above lands here and the capture is retried through GDI+; the finally
            // block still releases the GDI handles.
            var fallback = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(fallback);
            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size, CopyPixelOperation.SourceCopy);
            return fallback;
        }
        finally
        {
            if (hBitmap != IntPtr.Zero)
            {
                DeleteObject(hBitmap);
            }

            if (hDestDc != IntPtr.Zero)
            {
                DeleteDC(hDestDc);
            }

            if (hSrcDc != IntPtr.Zero)
            {
                ReleaseDC(hDesktop, hSrcDc);
            }
        }
    }

    /// <summary>
    /// Uses the same capture path as CaptureFullScreen for a rectangle in screen coordinates; the
    /// size check keeps zero or negative sizes away from GDI.
    /// </summary>
    public static Bitmap CaptureRegion(Rectangle screenRect)
    {
        if (screenRect.Width <= 0 || screenRect.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(screenRect), "捕获区域必须有正的宽度和高度。");
        }

        int width = screenRect.Width;
        int height = screenRect.Height;
        IntPtr hDesktop = GetDesktopWindow();
        IntPtr hSrcDc = GetDC(hDesktop);
        IntPtr hDestDc = CreateCompatibleDC(hSrcDc);
        IntPtr hBitmap = CreateCompatibleBitmap(hSrcDc, width, height);
        IntPtr hOldBitmap = SelectObject(hDestDc, hBitmap);

        try
        {
            BitBlt(hDestDc, 0, 0, width, height,
                   hSrcDc, screenRect.X, screenRect.Y, SRCCOPY | CAPTUREBLT);
            SelectObject(hDestDc, hOldBitmap);

            using var fromHBitmap = Image.FromHbitmap(hBitmap);
            var result = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(result))
            {
                g.DrawImage(fromHBitmap, 0, 0, width, height);
            }
            return result;
        }
        catch
        {
            var fallback = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            using var g = Graphics.FromImage(fallback);
            g.CopyFromScreen(screenRect.Location, Point.Empty, screenRect.Size, CopyPixelOperation.SourceCopy);
            return fallback;
        }
        finally
        {
            if (hBitmap != IntPtr.Zero) DeleteObject(hBitmap);
            if (hDestDc != IntPtr.Zero) DeleteDC(hDestDc);
            if (hSrcDc != IntPtr.Zero) ReleaseDC(hDesktop, hSrcDc);
        }
    }

    /// <summary>
    /// Clips cropRect to the source and copies that part 1:1. Example: a 100x100 source and crop
    /// (80, 80, 50, 50) give a 20x20 bitmap; a crop entirely outside yields a blank 1x1 bitmap.
    /// </summary>
    public static Bitmap Crop(Bitmap source, Rectangle cropRect)
    {
        ArgumentNullException.ThrowIfNull(source);
        var bounded = Rectangle.Intersect(new Rectangle(0, 0, source.Width, source.Height), cropRect);
        if (bounded.Width <= 0 || bounded.Height <= 0)
        {
            return new Bitmap(1, 1, PixelFormat.Format32bppPArgb);
        }

        var result = new Bitmap(bounded.Width, bounded.Height, PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(result);
        graphics.DrawImage(
            source,
            new Rectangle(0, 0, bounded.Width, bounded.Height),
            bounded,
            GraphicsUnit.Pixel);
        return result;
    }

    /// <summary>
    /// Returns black for a null bitmap or any coordinate outside it, so callers can pass
    /// coordinates without checking bounds first.
    /// </summary>
    public static Color GetPixelSafe(Bitmap? bmp, int x, int y)
    {
        if (bmp is null || x < 0 || y < 0 || x >= bmp.Width || y >= bmp.Height)
        {
            return Color.Black;
        }

        return bmp.GetPixel(x, y);
    }
}
