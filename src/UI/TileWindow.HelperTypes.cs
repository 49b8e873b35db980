/*
 * Nested helpers for TileWindow's rendering: a set of shared fonts, a borderless topmost form that
 * shows a captured bitmap, and an off-screen 32-bit surface whose pixels can be reached through a
 * GDI device context, a GDI+ Bitmap and a raw pointer. The surface uses the header struct at the
 * end to describe its top-down pixel layout to CreateDIBSection.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.UI;
using VelteRix.Prototype.Services;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

namespace VelteRix.Prototype.UI
{
    /// <summary>
    /// TileWindow - Each tile is an independent, fully dynamic borderless window (Floating Wallpaper concept)
    /// Supports right-drag to resize and right-click/double-click context menus directly on the desktop!
    /// </summary>
    public partial class TileWindow : IDisposable
    {
        /// <summary>
        /// Each font is created once, on first use of this class, and shared by every tile; nothing
        /// here disposes them, so callers should treat them as shared and not dispose them.
        /// </summary>
        private static class BreatheFonts
        {
            public static readonly Font Clock44     = PixelFont(44, FontStyle.Bold, true);
            public static readonly Font Sec17       = PixelFont(17, FontStyle.Bold, true);
            public static readonly Font Primary17   = PixelFont(17, FontStyle.Bold);     // 重点提醒 main pill
            public static readonly Font Title13     = PixelFont(13, FontStyle.Bold);     // BreatheHint title
            public static readonly Font Body13      = PixelFont(13, FontStyle.Regular);  // body / result text
            public static readonly Font Caption11   = PixelFont(11, FontStyle.Regular);
            public static readonly Font Caption11Bold = PixelFont(11, FontStyle.Bold);
            public static readonly Font Glyph12     = PixelFont(12, FontStyle.Bold);     // clock ▸ icon glyph
        }

        /// <summary>
        /// Borderless window that shows a still snapshot stretched to whatever bounds the caller
        /// sets; the Manual start position makes the caller's Location take effect.
        /// </summary>
        private sealed class StowGhost : global::System.Windows.Forms.Form
        {
            public StowGhost(global::System.Drawing.Bitmap shot)
            {
                FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = global::System.Windows.Forms.FormStartPosition.Manual;
                TopMost = true;
                BackColor = global::System.Drawing.Color.Black;
                BackgroundImage = shot;
                BackgroundImageLayout = global::System.Windows.Forms.ImageLayout.Stretch;
            }

            /// <summary>
            /// Returning true lets the form appear without taking focus from the active window.
            /// </summary>
            protected override bool ShowWithoutActivation
            {
                get { return true; }
            }

            protected override global::System.Windows.Forms.CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    // ORs two extra extended style bits onto the base value, so every style Form
                    // already set is kept.
                    cp.ExStyle |= 0x08000000 | 0x00000080;
                    return cp;
                }
            }
        }

        /// <summary>
        /// Owns a memory DC, a DIB section selected into it, and a GDI+ Bitmap built on the DIB's
        /// own pixel memory, so GDI drawing, GDI+ drawing and writes through Bits all touch the
        /// same pixels.
        /// </summary>
        private sealed class DibSurface : IDisposable
        {
            public readonly int Width;
            public readonly int Height;
            public readonly IntPtr Dc;
            public readonly IntPtr Bits;
            public readonly Bitmap Bitmap;
            private readonly IntPtr _hbm;
            private readonly IntPtr _old;

            public DibSurface(int w, int h)
            {
                Width = w;
                Height = h;
                IntPtr screen = Win32.GetDC(IntPtr.Zero);
                Dc = Win32.CreateCompatibleDC(screen);
                Win32.ReleaseDC(IntPtr.Zero, screen);
                // A negative height makes the DIB top-down, so row 0 starts at Bits, as the Bitmap
                // expects; Compression stays 0 for uncompressed pixels.
                BitmapInfoHeader bmi = new BitmapInfoHeader
                {
                    Size = Marshal.SizeOf<BitmapInfoHeader>(),
                    Width = w,
                    Height = -h,
                    Planes = 1,
                    BitCount = 32
                };
                _hbm = CreateDIBSection(Dc, ref bmi, 0, out System.IntPtr bits, IntPtr.Zero, 0);
                // The DC is deleted before throwing because Dispose never runs on an object whose
                // constructor failed.
                if (_hbm == IntPtr.Zero || bits == IntPtr.Zero)
                {
                    Win32.DeleteDC(Dc);
                    throw new InvalidOperationException("CreateDIBSection failed");
                }
                _old = Win32.SelectObject(Dc, _hbm);
                Bits = bits;
                // A stride of w*4 fits 32 bits per pixel with no padding; for example, w=100 gives
                // 400 bytes per row. Because the format is premultiplied, stored colours must
                // already be scaled by alpha.
                Bitmap = new Bitmap(w, h, w * 4, global::System.Drawing.Imaging.PixelFormat.Format32bppPArgb, bits);
            }

            /// <summary>
            /// The order matters: the Bitmap is released before the memory it wraps, and the DIB is
            /// swapped out of the DC before deletion, because GDI does not delete a bitmap that is
            /// still selected.
            /// </summary>
            public void Dispose()
            {
                Bitmap.Dispose();
                Win32.SelectObject(Dc, _old);
                Win32.DeleteObject(_hbm);
                Win32.DeleteDC(Dc);
            }
        }

        /// <summary>
        /// Sequential layout keeps the fields in the Win32 header's order, and Size is filled from
        /// Marshal.SizeOf so the API sees the right length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BitmapInfoHeader
        {
            public int Size;
            public int Width;
            public int Height;
            public short Planes;
            public short BitCount;
            public int Compression;
            public int SizeImage;
            public int XPelsPerMeter;
            public int YPelsPerMeter;
            public int ClrUsed;
            public int ClrImportant;
        }
    }
}
