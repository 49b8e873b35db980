using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Promo;

namespace VelteRix.Prototype.UI;

// Glass panels that reflect the *wallpaper*, not whatever happens to be behind them.
//
// The wallpaper file is decoded with GDI+, downscaled and blurred once per screen, and
// each panel is painted from the part of that reflection it covers.  When no wallpaper
// can be read, a gradient in the system desktop colour stands in for it.
//
// Keyed on the wallpaper file and its write time, so the master is only rebuilt when
// the wallpaper actually changes.
internal static class WallpaperGlass
{
    /// <summary>
    /// Down is the reduction factor from screen pixels to the reflection.
    /// </summary>
    const int Down = 12, SPI_GETDESKWALLPAPER = 0x73;

    // Full-resolution backdrop for a whole screen.  Large, so callers release it when
    // the panel closes rather than holding it.
    static Bitmap? _big;
    static string _bigKey = "";

    // The wallpaper downscaled for backdrops, cached by a stamp of the wallpaper file.
    static string _masterKey = "";
    static Bitmap? _master;
    static long _lastKeyCheck;

    // One reflection per screen visited, bounded because nothing else caps the count --
    // a monitor unplugged for good would otherwise ride along for the life of the process.
    static readonly Dictionary<Rectangle, Bitmap> _smallByScreen = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool SystemParametersInfo(int action, int param, StringBuilder buffer, int winIni);

    [DllImport("user32.dll")]
    static extern int GetSysColor(int index);

    /// <summary>Blurred wallpaper reflection for the part of the screen that
    /// <paramref name="screenRect"/> covers. The reflection is read from the wallpaper, never from
    /// the screen, so it never holds the <paramref name="cursor"/>.</summary>
    public static Bitmap? Render(Rectangle screenRect, bool fast = false, bool cursor = false)
    {
        // An empty or negative rectangle cannot back a bitmap, so it yields null.
        if (screenRect.Width <= 0 || screenRect.Height <= 0) return null;

        if (PromoDemo.WallScope)
            return PromoData.WallpaperFor(screenRect.Width, screenRect.Height);

        try
        {
            // The reflection is built for the whole screen that holds most of the panel, so panels
            // on one screen share one cached reflection.
            Rectangle screen = Screen.FromRectangle(screenRect).Bounds;
            Bitmap? small = GetSmall(screen);
            if (small == null) return null;

            // Maps the panel into the reduced reflection. On a 1920x1080 screen at 0,0, a panel at
            // x=240 with width 480 reads source x=20 and width 40.
            var src = new RectangleF(
                (screenRect.X - screen.X) / (float)Down,
                (screenRect.Y - screen.Y) / (float)Down,
                screenRect.Width / (float)Down,
                screenRect.Height / (float)Down);

            // Each call returns a new bitmap that the caller owns and must dispose.
            var dest = new Bitmap(screenRect.Width, screenRect.Height, PixelFormat.Format32bppPArgb);
            using Graphics g = Graphics.FromImage(dest);
            g.InterpolationMode = fast ? InterpolationMode.Bilinear : InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // SourceCopy writes pixels straight over the new transparent bitmap instead of
            // blending with it.
            g.CompositingMode = CompositingMode.SourceCopy;
            using var wrap = new ImageAttributes();
            // Mirroring past the edges keeps the filter from pulling in transparent pixels, which
            // would darken the border of the output.
            wrap.SetWrapMode(WrapMode.TileFlipXY);
            g.DrawImage(small,
                new Rectangle(0, 0, dest.Width, dest.Height),
                src.X, src.Y, src.Width, src.Height, GraphicsUnit.Pixel, wrap);
            return dest;
        }
        catch { return null; }
    }

    /// <summary>The reflection scaled up to the full size of <paramref name="screenBounds"/>,
    /// cached until the wallpaper or the bounds change.</summary>
    public static Bitmap? Big(Rectangle screenBounds)
    {
        try
        {
            Bitmap? small = GetSmall(screenBounds);
            if (small == null) return null;

            // The key includes the master stamp, so a changed wallpaper or changed bounds both
            // force a rebuild.
            string key = $"{_masterKey}|{screenBounds}";
            // The cached bitmap is returned as is; it stays owned here and is freed through
            // ReleaseBig or when the key changes.
            if (_big is not null && _bigKey == key) return _big;
            _big?.Dispose();

            var dest = new Bitmap(screenBounds.Width, screenBounds.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(dest))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingMode = CompositingMode.SourceCopy;
                using var wrap = new ImageAttributes();
                wrap.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(small,
                    new Rectangle(0, 0, dest.Width, dest.Height),
                    0, 0, small.Width, small.Height, GraphicsUnit.Pixel, wrap);
            }
            _big = dest;
            _bigKey = key;
            return _big;
        }
        catch { return null; }
    }

    /// <summary>Drops the full-size backdrop once the panel that wanted it closes, so a long
    /// session of opening and closing panels does not hold on to megabytes of RAM.</summary>
    public static void ReleaseBig()
    {
        _big?.Dispose();
        _big = null;
        _bigKey = "";
    }

    static Bitmap? GetSmall(Rectangle screenBounds)
    {
        long now = Environment.TickCount64;
        // The wallpaper stamp is checked at most every 2000 ms, or at once while no key exists
        // yet, so frequent painting does not hit the file system each time.
        if (_masterKey.Length == 0 || now - _lastKeyCheck >= 2000)
        {
            _lastKeyCheck = now;
            CheckMaster();
        }

        if (_smallByScreen.TryGetValue(screenBounds, out Bitmap? hit)) return hit;

        // Unbounded is unbounded: start over once more screens than expected were seen.
        if (_smallByScreen.Count > 4) ClearSmall();

        Bitmap small = MakeSmall(screenBounds);
        _smallByScreen[screenBounds] = small;
        return small;
    }

    /// <summary>Rebuilds the master when the wallpaper file has been replaced underneath us.</summary>
    static void CheckMaster()
    {
        string wallpaper = WallpaperPath();

        // A missing or unreadable file keeps the minimum stamp. The key is still non-empty, so the
        // missing wallpaper is not checked again on every call.
        DateTime stamp = DateTime.MinValue;
        try { if (File.Exists(wallpaper)) stamp = File.GetLastWriteTimeUtc(wallpaper); }
        catch { }

        string key = $"{wallpaper}|{stamp.Ticks}";
        if (key == _masterKey) return;

        _masterKey = key;
        _master?.Dispose();
        _master = LoadMaster(wallpaper);
        // Every per-screen reflection and the full-size backdrop derive from the old master, so
        // they are all discarded with it.
        ClearSmall();
        ReleaseBig(); // Rebuilt lazily with the next panel that needs it.
    }

    /// <summary>Decodes the wallpaper file, capped at 1600px on the long edge.</summary>
    static Bitmap? LoadMaster(string path)
    {
        if (!File.Exists(path)) return null;

        try
        {
            // The file is read into memory first because GDI+ needs the stream for the life of the
            // image; the file itself is never held open.
            using var stream = new MemoryStream(File.ReadAllBytes(path));
            using Image image = Image.FromStream(stream);
            // Caps the long edge at 1600 and never enlarges, so a 3840x2160 wallpaper gives scale
            // 0.4167 and a 1600x900 master, while an 800x600 one keeps scale 1.
            float scale = Math.Min(1f, 1600f / Math.Max(image.Width, image.Height));
            int width = Math.Max(1, (int)(image.Width * scale));
            int height = Math.Max(1, (int)(image.Height * scale));

            var master = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            using Graphics g = Graphics.FromImage(master);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(image, 0, 0, width, height);
            return master;
        }
        catch { return null; }
    }

    static void ClearSmall()
    {
        foreach (Bitmap bitmap in _smallByScreen.Values)
            bitmap.Dispose();
        _smallByScreen.Clear();
    }

    /// <summary>The wallpaper (or the plain fallback) at 1/<see cref="Down"/> of the screen,
    /// blurred by shrinking it a further third and scaling it back up.</summary>
    static Bitmap MakeSmall(Rectangle screenBounds)
    {
        // Sizes the reflection at 1/12 of the screen, with a floor of 8 pixels. A 1920x1080 screen
        // gives 160x90.
        int width = Math.Max(8, screenBounds.Width / Down);
        int height = Math.Max(8, screenBounds.Height / Down);
        var small = new Bitmap(width, height, PixelFormat.Format32bppPArgb);

        using (Graphics g = Graphics.FromImage(small))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            if (_master != null)
            {
                // Fill, cropping whatever overhangs evenly on both sides.
                float scale = Math.Max((float)width / _master.Width, (float)height / _master.Height);
                float drawWidth = _master.Width * scale;
                float drawHeight = _master.Height * scale;
                g.DrawImage(_master, (width - drawWidth) / 2f, (height - drawHeight) / 2f, drawWidth, drawHeight);
            }
            else
            {
                Color baseColor;
                try
                {
                    int bgr = GetSysColor(1);
                    // GetSysColor returns the colour with red in the low byte, so the bytes are
                    // taken in reverse to build the Color.
                    baseColor = Color.FromArgb(bgr & 0xFF, (bgr >> 8) & 0xFF, (bgr >> 16) & 0xFF);
                }
                catch
                {
                    // Fixed fallback colour if the native call throws.
                    baseColor = Color.FromArgb(40, 70, 120);
                }

                using var brush = new LinearGradientBrush(
                    new Rectangle(0, 0, width, height),
                    GeniusDraw.Mix(baseColor, Color.White, 0.15f),
                    GeniusDraw.Mix(baseColor, Color.Black, 0.25f),
                    60f);
                g.FillRectangle(brush, 0, 0, width, height);
            }
        }

        // Shrinking a further third blurs the image. 160x90 becomes 53x30, and scaling that back
        // up to 160x90 softens it.
        var shrunk = new Bitmap(Math.Max(4, width / 3), Math.Max(4, height / 3), PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(shrunk))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.DrawImage(small, new Rectangle(0, 0, shrunk.Width, shrunk.Height));
        }

        using (Graphics g = Graphics.FromImage(small))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using var wrap = new ImageAttributes();
            wrap.SetWrapMode(WrapMode.TileFlipXY);
            g.DrawImage(shrunk,
                new Rectangle(0, 0, width, height),
                0, 0, shrunk.Width, shrunk.Height, GraphicsUnit.Pixel, wrap);
        }

        // The shrunk bitmap exists only to blur; the reflection kept is the one drawn back into
        // small.
        shrunk.Dispose();
        return small;
    }

    static string WallpaperPath()
    {
        try
        {
            // Holds 520 characters, and that capacity is passed as the buffer size to the native
            // call.
            var buffer = new StringBuilder(520);
            if (SystemParametersInfo(SPI_GETDESKWALLPAPER, buffer.Capacity, buffer, 0))
                return buffer.ToString();
        }
        catch { }
        // An empty path makes LoadMaster return null, which leads to the gradient fallback.
        return "";
    }
}
