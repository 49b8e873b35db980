/*
 * Draws and drives the picker dialog that offers open top-level windows or folders to add.
 * OnMouseDown hit-tests a click against the close button, the two-cell mode switch, the footer
 * buttons and the list rows; each hit sets Result, and the selected window or folder where there
 * is one, before closing with OK or Cancel. PaintAll draws everything in unscaled layout units
 * under a _k scale transform. While painting it also records the footer button rectangles that
 * OnMouseDown reads, so those buttons only respond after a paint. Enumerate and IsCandidate supply
 * the window list by filtering top-level windows.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Text;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Native;

namespace VelteRix.Prototype.UI;

public sealed partial class TopPeekDock : IDisposable
{
    /// <summary>
    /// 「添加到速览」选择框：在「窗口 / 文件夹」两个列表之间切换，点一行即选中。
    /// </summary>
    private sealed partial class WindowPicker : Form
    {
        /// <summary>
        /// Used both to clear the surface and as the opaque end of the list edge fades, so the
        /// fades always match the background.
        /// </summary>
        private static readonly Color Bg = Color.FromArgb(28, 30, 36);
        private static readonly Dictionary<string, string> FriendlyCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Out-of-range indices and header rows are ignored. A row carrying a Win is a window pick;
        /// any other row is taken as a folder pick from its Path.
        /// </summary>
        private void Choose(int i)
        {
            if (i < 0 || i >= _rows.Count || _rows[i].Header)
                return;
            if (_rows[i].Win != null)
            {
                SelectedWindow = _rows[i].Win;
                Result = PickResult.Window;
            }
            else
            {
                SelectedFolder = _rows[i].Path;
                Result = PickResult.Folder;
            }
            // Setting DialogResult on a modally shown form closes it and hands the value back to
            // the caller.
            DialogResult = DialogResult.OK;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
                return;

            // Hit rectangles are in the same unscaled units that PaintAll draws in, so the pixel
            // location is converted first.
            Point p = ToDip(e.Location);
            if (CloseRect.Contains(p))
            {
                DialogResult = DialogResult.Cancel;
                return;
            }
            if (SegRect.Contains(p))
            {
                // The right cell selects mode 1 (folders) and the left cell mode 0. For example,
                // with SegRect.X at 100 and SegW at 80, a click at x 185 gives 185 >= 180 and so
                // mode 1.
                SetMode(p.X >= SegRect.X + SegW ? 1 : 0);
                return;
            }
            // These rectangles are set to Empty by PaintAll when their button is not shown in the
            // current mode, so a hidden button cannot be clicked.
            if (!_refreshRect.IsEmpty && _refreshRect.Contains(p))
            {
                BuildRows();
                return;
            }
            if (!_browseRect.IsEmpty && _browseRect.Contains(p))
            {
                // Browse and BrowseFile close with OK but leave SelectedWindow and SelectedFolder
                // untouched, so the caller has to tell the cases apart by Result.
                Result = PickResult.Browse;
                DialogResult = DialogResult.OK;
                return;
            }
            if (!_pickFileRect.IsEmpty && _pickFileRect.Contains(p))
            {
                Result = PickResult.BrowseFile;
                DialogResult = DialogResult.OK;
                return;
            }
            // RowAt returns a negative value when the point is not on a row.
            int row = RowAt(p);
            if (row >= 0)
            {
                Choose(row);
                return;
            }
            // A press above the list that hit none of the controls starts a window drag.
            if (p.Y < ListTop)
            {
                // 在标题区域按下：交给系统当作拖动标题栏（WM_NCLBUTTONDOWN + HTCAPTION）
                Win32.ReleaseCapture();
                Win32.SendMessage(Handle, 0xA1, 2, IntPtr.Zero);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            PaintAll(e.Graphics);
        }

        /// <summary>
        /// Renders the whole picker into a new bitmap with a forced mode, hover row and mouse
        /// point; the caller owns and disposes the bitmap. This changes the live state (_mode,
        /// rows, hover, mouse and the footer rectangles) rather than working on a copy.
        /// </summary>
        internal Bitmap RenderDesign(int mode, int hoverRow, Point mouseDip)
        {
            _mode = mode;
            BuildRows();
            // Places the switch thumb directly on the target cell, because the thumb's position
            // comes from _seg and not from _mode.
            _seg = mode;
            _hover = hoverRow;
            _mouse = mouseDip;
            _keyNav = true;
            var bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
                PaintAll(g);
            return bmp;
        }

        /// <summary>
        /// Every element is plain white at some opacity over Bg, so only alpha varies. For example,
        /// Ink(128) is roughly half-transparent white.
        /// </summary>
        private static Color Ink(int alpha) => Color.FromArgb(alpha, 255, 255, 255);

        private void PaintAll(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.Clear(Bg);
            // From here on all coordinates are layout units. For example, with _k at 1.5, the
            // title's x of 18 lands at 27 pixels.
            g.ScaleTransform(_k, _k);

            using StringFormat left = GeniusDraw.Left(true);
            using StringFormat center = GeniusDraw.Center();

            // 标题 + 说明
            using (Font titleFont = ZenithFontManager.Create(12f, FontStyle.Bold))
            using (Font hintFont = ZenithFontManager.Create(8.5f, FontStyle.Regular))
            using (var titleBrush = new SolidBrush(Ink(245)))
            using (var hintBrush = new SolidBrush(Ink(128)))
            {
                g.DrawString("添加到速览", titleFont, titleBrush, new RectangleF(18f, 16f, 310f, 26f), left);
                g.DrawString(_mode == 0 ? "点一下就加入，也可以把窗口拖到屏幕顶部" : "点一下就固定在速览里；没列出来的，点“浏览…”",
                    hintFont, hintBrush, new RectangleF(19f, 41f, 340f, 18f), left);
            }

            // 关闭按钮
            Rectangle close = CloseRect;
            // Hover states are derived from _mouse, the last tracked pointer in layout units, so
            // they only update when a repaint happens.
            bool closeHot = close.Contains(_mouse);
            if (closeHot)
            {
                using var closeBrush = new SolidBrush(Ink(20));
                g.FillEllipse(closeBrush, close);
            }
            GeniusIcons.Draw(g, "close", new RectangleF(close.X + 8.5f, close.Y + 8.5f, 9f, 9f), Ink(closeHot ? 235 : 130), 1.5f);

            // 分段切换：窗口 / 文件夹
            Rectangle seg = SegRect;
            using (GraphicsPath track = RoundedF(seg, 8f))
            using (var trackBrush = new SolidBrush(Ink(15)))
                g.FillPath(trackBrush, track);
            // The thumb is inset by 2 inside one cell and shifted right by _seg whole cell widths.
            using (GraphicsPath thumb = RoundedF(new RectangleF(seg.X + 2 + _seg * SegW, seg.Y + 2, SegW - 4, SegH - 4), 6.5f))
            using (var thumbBrush = new SolidBrush(Ink(38)))
                g.FillPath(thumbBrush, thumb);
            using (Font segBold = ZenithFontManager.Create(9f, FontStyle.Bold))
            using (Font segRegular = ZenithFontManager.Create(9f, FontStyle.Regular))
            {
                for (int i = 0; i < 2; i++)
                {
                    var cell = new Rectangle(seg.X + i * SegW, seg.Y, SegW, SegH);
                    bool active = i == _mode;
                    // The active cell never gets the hover tint, only the inactive one.
                    bool cellHot = !active && cell.Contains(_mouse);
                    using var cellBrush = new SolidBrush(Ink(active ? 245 : cellHot ? 210 : 150));
                    g.DrawString(i == 0 ? "窗口" : "文件夹", active ? segBold : segRegular, cellBrush, cell, center);
                }
            }

            // 列表
            Rectangle list = ListRect;
            // Saving the state keeps the clip to the list confined to the rows; the state is
            // restored after the loop.
            GraphicsState state = g.Save();
            g.SetClip(list);
            using (Font nameFont = ZenithFontManager.Create(9.5f, FontStyle.Regular))
            using (Font subFont = ZenithFontManager.Create(8f, FontStyle.Regular))
            using (Font headerFont = ZenithFontManager.Create(8f, FontStyle.Bold))
            using (var nameBrush = new SolidBrush(Ink(235)))
            using (var subBrush = new SolidBrush(Ink(115)))
            using (var headerBrush = new SolidBrush(Ink(100)))
            using (StringFormat subFormat = GeniusDraw.Left(true))
            {
                subFormat.FormatFlags |= StringFormatFlags.NoWrap;

                if (_rows.Count == 0)
                {
                    using var emptyBrush = new SolidBrush(Ink(120));
                    g.DrawString(_mode == 0 ? "没有可以添加的窗口\n先打开要放进速览的程序，再点“刷新”" : "没有可以直接选的文件夹\n点右下角“浏览…”挑一个",
                        subFont, emptyBrush, list, center);
                }

                for (int i = 0; i < _rows.Count; i++)
                {
                    Row row = _rows[i];
                    // Each row's top is the list top plus its precomputed offset minus the scroll.
                    // For example, list.Y 70, _tops 88 and _scroll 40 give y 118.
                    float y = list.Y + _tops[i] - _scroll;

                    if (row.Header)
                    {
                        // Header bands are treated as 34 units tall and their text sits 14 below
                        // y; they are skipped only when fully outside the list.
                        if (!(y + 34f < list.Top) && !(y > list.Bottom))
                            g.DrawString(row.Text, headerFont, headerBrush, new RectangleF(20f, y + 14f, 340f, 18f), left);
                        continue;
                    }
                    // Data rows occupy 44 units and are culled when entirely above or below the
                    // visible list.
                    if (y + 44f < list.Top || y > list.Bottom)
                        continue;

                    var rowRect = new RectangleF(10f, y + 2f, 360f, 40f);
                    bool rowHot = i == _hover;
                    if (rowHot)
                    {
                        using GraphicsPath hotPath = RoundedF(rowRect, 8f);
                        using var hotBrush = new SolidBrush(Ink(18));
                        g.FillPath(hotBrush, hotPath);
                    }

                    var iconRect = new Rectangle(20, (int)Math.Round(y + 12f), 20, 20);
                    // Icon sources are tried in order: the DemoIcon hook, then the window's own
                    // icon, then the shell folder icon at 20 units converted to pixels. A failing
                    // shell lookup is swallowed, so the row falls back to the vector glyph.
                    Bitmap? icon = DemoIcon?.Invoke(row);
                    if (icon == null && row.Win != null)
                        icon = GetWindowIcon(row.Win.Handle);
                    if (icon == null && row.Path != null)
                    {
                        try
                        {
                            icon = ShellIcons.GetIconBitmap(ShellIcons.GetFolderIconAndType().Item1, Px(20f));
                        }
                        catch
                        {
                        }
                    }
                    if (icon != null)
                        g.DrawImage(icon, iconRect);
                    else
                        GeniusIcons.Draw(g, row.Path != null ? "folder" : "monitor", iconRect, Ink(200), 1.5f);

                    // iconRect.Right is 40, so the text starts at x 52 and gets 334 - 52 = 282
                    // units of width.
                    float textX = iconRect.Right + 12;
                    float textW = 334f - textX;
                    bool hasSub = !string.IsNullOrEmpty(row.Sub);
                    // A lone name is centred at y + 12; with a subtitle, the name moves up to y +
                    // 5 and the subtitle goes at y + 23.
                    g.DrawString(row.Text, nameFont, nameBrush, new RectangleF(textX, y + (hasSub ? 5 : 12), textW, 19f), left);
                    if (hasSub)
                    {
                        // Folder paths are shortened in the middle so the last segment stays
                        // visible; other subtitles are cut at the end.
                        subFormat.Trimming = row.Path != null ? StringTrimming.EllipsisPath : StringTrimming.EllipsisCharacter;
                        g.DrawString(row.Sub, subFont, subBrush, new RectangleF(textX, y + 23f, textW, 16f), subFormat);
                    }
                    if (rowHot)
                        GeniusIcons.Draw(g, "plus", new RectangleF(347f, y + 16.5f, 11f, 11f), Ink(190), 1.6f);
                }
            }
            g.Restore(state);

            // 列表上下边缘的渐隐
            if (_scroll > 0.5f)
            {
                // The top fade appears only once the list is scrolled, running from opaque Bg at
                // the list top to transparent over 14 units.
                using var fade = new LinearGradientBrush(new RectangleF(0f, list.Y - 1, W, 15f), Bg, Color.FromArgb(0, Bg), 90f);
                g.FillRectangle(fade, 0, list.Y, W, 14);
            }
            // The bottom fade is the mirror image and shows while more content lies below the
            // visible part.
            if (_scroll < MaxScroll - 0.5f)
            {
                using var fade = new LinearGradientBrush(new RectangleF(0f, list.Bottom - 15, W, 16f), Color.FromArgb(0, Bg), Bg, 90f);
                g.FillRectangle(fade, 0, list.Bottom - 14, W, 14);
            }

            // 底栏：计数 + 按钮（从右往左排）
            int footerY = 428;
            // Header rows are excluded, so the count covers only selectable entries.
            int count = _rows.Count(r => !r.Header);
            using (Font countFont = ZenithFontManager.Create(8.5f, FontStyle.Regular))
            using (var countBrush = new SolidBrush(Ink(105)))
                g.DrawString(_mode == 0 ? $"{count} 个窗口" : $"{count} 个位置", countFont, countBrush, new RectangleF(20f, footerY, 160f, 52f), left);

            using Font btnFont = ZenithFontManager.Create(9f, FontStyle.Regular);
            // Buttons are laid out right to left from x 368. In folder mode, "浏览…" ends up
            // rightmost and "选文件…" sits to its left.
            int buttonRight = 368;
            if (_mode == 0)
            {
                _refreshRect = FooterButton("刷新", "refresh");
                // OnMouseDown relies on these values from the last paint, so clearing them
                // disables the buttons that are not drawn in this mode.
                _browseRect = _pickFileRect = Rectangle.Empty;
            }
            else
            {
                _browseRect = FooterButton("浏览…", "folder-plus");
                _pickFileRect = FooterButton("选文件…", null);
                _refreshRect = Rectangle.Empty;
            }

            Rectangle FooterButton(string text, string? iconName)
            {
                // Width is the measured text rounded up, plus 16 of padding, plus 18 when there is
                // an icon. For example, text measuring 30.2 gives 31 + 16 + 18 = 65, so X = 368 -
                // 65 = 303 and the next button must end at 299.
                int width = (int)Math.Ceiling(g.MeasureString(text, btnFont, 400, StringFormat.GenericTypographic).Width) + 16 + (iconName != null ? 18 : 0);
                var rect = new Rectangle(buttonRight - width, footerY + 12, width, 28);
                buttonRight = rect.X - 4;
                bool buttonHot = rect.Contains(_mouse);
                if (buttonHot)
                {
                    using GraphicsPath path = RoundedF(rect, 7f);
                    using var hotBrush = new SolidBrush(Ink(20));
                    g.FillPath(hotBrush, path);
                }
                int alpha = buttonHot ? 245 : 175;
                float x = rect.X + 8;
                if (iconName != null)
                {
                    GeniusIcons.Draw(g, iconName, new RectangleF(x, rect.Y + 8, 12f, 12f), Ink(alpha), 1.5f);
                    x += 18f;
                }
                using var textBrush = new SolidBrush(Ink(alpha));
                g.DrawString(text, btnFont, textBrush, new RectangleF(x - 1f, rect.Y, rect.Right - x, rect.Height), left);
                return rect;
            }
        }

        private static GraphicsPath RoundedF(RectangleF r, float radius)
        {
            var path = new GraphicsPath();
            // The corner diameter is capped at twice the radius and at the shorter side, and
            // floored at 0.5 so no arc is zero-sized. For example, radius 8 on a 40-high row gives
            // 16, while radius 8 on a 10-high rectangle gives 10 and fully round ends. The caller
            // disposes the path.
            float d = Math.Max(0.5f, Math.Min(radius * 2f, Math.Min(r.Width, r.Height)));
            path.AddArc(r.X, r.Y, d, d, 180f, 90f);
            path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Exceptions from the animation's disposal are swallowed so that base.Dispose
                // still runs.
                try { _anim?.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Collects each top-level window that passes IsCandidate, in EnumWindows order; the
        /// callback returns true so enumeration continues to the end.
        /// </summary>
        public static List<WindowInfo> Enumerate()
        {
            var windows = new List<WindowInfo>();
            Native.EnumWindows((hwnd, _) =>
            {
                if (IsCandidate(hwnd, out string title, out string process))
                    windows.Add(new WindowInfo(hwnd, title, process));
                return true;
            }, IntPtr.Zero);
            return windows;
        }

        /// <summary>
        /// On rejection, title and process are left as empty strings.
        /// </summary>
        public static bool IsCandidate(nint hwnd, out string title, out string process)
        {
            title = "";
            process = "";
            // 不可见、有所有者（GW_OWNER）的窗口不算
            if (!Native.IsWindow(hwnd) || !Native.IsWindowVisible(hwnd) || Native.GetWindow(hwnd, 4) != IntPtr.Zero)
                return false;
            // 工具窗口（GWL_EXSTYLE 带 WS_EX_TOOLWINDOW）不算
            if ((Native.GetWindowLongPtr(hwnd, -20).ToInt64() & 0x80) != 0)
                return false;
            // 被 DWM 隐藏（DWMWA_CLOAKED）的不算
            if (Native.DwmGetWindowAttribute(hwnd, 14, out int cloaked, 4) == 0 && cloaked != 0)
                return false;

            int length = Native.GetWindowTextLength(hwnd);
            if (length == 0)
                return false;
            // One extra slot is reserved for the terminator, and the buffer is capped at 1024, so
            // longer titles come back truncated. For example, length 10 gives capacity 11.
            var sb = new StringBuilder(Math.Min(length + 1, 1024));
            Native.GetWindowText(hwnd, sb, sb.Capacity);
            // Titles made only of whitespace end up empty after trimming and are rejected.
            title = sb.ToString().Trim();
            if (title.Length == 0)
                return false;

            Native.GetWindowThreadProcessId(hwnd, out uint pid);
            // Windows owned by this process, the picker included, are never offered.
            if (pid == Environment.ProcessId)
                return false;
            try
            {
                // The process may have exited or be inaccessible; any exception here rejects the
                // window instead of returning it without a process name.
                process = Process.GetProcessById((int)pid).ProcessName;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Header rows are non-selectable section labels. Window rows carry Win, folder rows carry
        /// Path, and Sub is an optional second line of text.
        /// </summary>
        internal sealed record Row(string Text, string? Sub, bool Header, WindowInfo? Win, string? Path);
    }

    private sealed record WindowInfo(nint Handle, string Title, string ProcessName);
}
