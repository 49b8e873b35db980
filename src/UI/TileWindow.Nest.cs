/*
 * Manages the stowed state of a tile window: moving it into the side nest (optionally with a
 * shrink-and-fade ghost animation), putting it back on the desktop, and temporarily flying it out
 * beside the nest window as a topmost panel. Config.InNest, Config.EdgeHidden and the private
 * _flyoutActive flag decide which state the window is in. While flown out, Config carries the
 * flyout position and the _flyoutSaved* fields hold the desktop geometry, which HideFlyout or
 * SwapToDeskGeometryForSave put back. While nested and not flown out, GuardNestMessage swallows
 * show, hit-test, activation, mouse and drop messages so the window stays hidden and inert. It
 * also builds cached nest card icons, queues tiles that are waiting for icons, and draws the
 * breathe card pieces.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Nest;

namespace VelteRix.Prototype.UI
{
    public partial class TileWindow
    {
        /// <summary>
        /// Raised at the very end of HideFlyout, after the desktop geometry and owner have been
        /// restored, so listeners already see the window back in its nest or desktop state.
        /// </summary>
        internal event Action<TileWindow>? FlyoutClosed;
        internal bool IsInNest => Config.InNest;

        // —— 猫窝态的窗口消息保护 ——
        // 仅当本窗处于猫窝态（Config.InNest）且未飞出时激活；常态窗口一律 false 放行。
        // 返回 false 交给 TileWindow.WndProc 的常态处理；返回 true 表示已吃掉。
        internal bool NestGuardActive => Config.InNest && !_flyoutActive;

        /// <summary>
        /// Used while NestGuardActive is true. The value of result only matters when the method
        /// returns true. For example, WM_NCHITTEST returns true with HTTRANSPARENT, so a click
        /// falls through to whatever window lies underneath.
        /// </summary>
        private bool GuardNestMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, out IntPtr result)
        {
            // Zero is the reply for every swallowed message that does not set its own value (show,
            // mouse, context menu, drops).
            result = IntPtr.Zero;

            // 1) 系统准备重排本窗 → 剥掉 SWP_SHOWWINDOW 标志。
            //    往 lParam 写 + return false（让基类套用已修改参数）。
            if (msg == 0x0046 /*WM_WINDOWPOSCHANGING*/)
            {
                // StripShowFlag edits the WINDOWPOS structure that lParam points to in place.
                // Returning false lets normal processing carry on with the edited structure, so a
                // repositioning request cannot also make the stowed window visible.
                NestGuard.StripShowFlag(this, lParam, "WM_WINDOWPOSCHANGING");
                return false; // 基类套用已剥离参数的 WINDOWPOSCHANGING
            }
            // 2) 命中测试一律透明，鼠标穿透本窗。
            if (msg == 0x0084 /*WM_NCHITTEST*/)
            {
                result = (IntPtr)(-1); // HTTRANSPARENT
                return true;
            }
            // 3) 显示请求：上报后吞掉。
            if (msg == 0x0018 /*WM_SHOWWINDOW*/ && wParam != IntPtr.Zero)
            {
                // Only show requests (nonzero wParam) are reported and swallowed. Hide requests
                // fall through, so the window can still be hidden the normal way.
                NestGuard.ReportShown(this, hWnd, "WM_SHOWWINDOW");
                return true;
            }
            // 4) 点击不激活。
            if (msg == 0x0021 /*WM_MOUSEACTIVATE*/)
            {
                result = (IntPtr)3; // MA_NOACTIVATE
                return true;
            }

            // 5) 吞掉鼠标、右键菜单与拖放相关消息。
            if (msg >= 0x0200 /*WM_MOUSEFIRST*/ && msg <= 0x020E /*WM_MOUSEHWHEEL*/) return true;
            // The range check above covers every client mouse message from move through horizontal
            // wheel. Here the context menu, shell file drops and the window's own
            // WM_PROCESS_FILE_DROP are also consumed, so nothing can be dropped onto a stowed box.
            if (msg == 0x007B /*WM_CONTEXTMENU*/ || msg == 0x0233 /*WM_DROPFILES*/
                || msg == WM_PROCESS_FILE_DROP)
            {
                return true;
            }

            // All other messages, such as paint and timers, go to the normal handling in WndProc.
            return false;
        }

        // 当前是否处于飞出态。
        internal bool IsFlyoutShown => _flyoutActive;
        // 待办盒若已有桌面助手的家，则不进猫窝。
        internal bool CanLiveInNest => Config.Type != TileType.TodoBox || !Config.HasDesktopAssistantHome;
        // 实际占据桌面：未贴边、未入猫窝、未被模式隐藏。
        internal bool OccupiesDesktop => !Config.EdgeHidden && !Config.InNest && !IsHiddenByMode;
        // 收纳模式：非 'edge' 即真实猫窝（默认）；'edge' = 贴边隐藏。
        internal static bool IsNestStowMode => WorkspaceManager.Current?.Config.BoxStowMode != "edge";
        // 当前能否收纳：猫窝模式看 CanLiveInNest，贴边模式看 SupportsEdgeHide。
        private bool CanStowFromEdge => IsNestStowMode ? CanLiveInNest : SupportsEdgeHide;
        // 拖拽收纳的松手提示：nest 模式指向猫窝；edge 模式=收进屏幕侧边。
        private string StowHintText => IsNestStowMode ? "松手放进猫窝" : "松手收进屏幕侧边";
        // 猫窝所在侧（edge='left'|'right'）。
        private static bool NestOnLeft => ConfigurationService.CurrentConfig.NestEdge == "left";

        /// <summary>
        /// Returns one more than the highest NestOrder among the current workspace's tiles, so a
        /// newly stowed box sorts after every existing one. With no workspace or no tiles it
        /// returns 1. Numbers freed by boxes that leave are not reused, because counting always
        /// starts from the current maximum.
        /// </summary>
        private static int NextNestOrder()
        {
            int max = 0;
            foreach (var t in WorkspaceManager.Current?.Tiles ?? System.Linq.Enumerable.Empty<TileWindow>())
                if (t.Config.NestOrder > max) max = t.Config.NestOrder;
            return max + 1;
        }

        /// <summary>桌面态的 owner 设为工作区的 WorkerW 窗口（见 WorkspaceManager.WorkerWHwnd）。
        /// 取不到时不改动，绝不设为 0。</summary>
        private void SetDesktopOwner()
        {
            // A missing workspace yields zero, which the next check treats as "leave the owner
            // unchanged".
            IntPtr own = WorkspaceManager.Current?.WorkerWHwnd ?? IntPtr.Zero;
            if (Hwnd == IntPtr.Zero || own == IntPtr.Zero) return;
            // On a top-level window, GWLP_HWNDPARENT sets the owner window, not a child parent.
            // The owner groups this window's z-order with the desktop layer.
            Win32.SetWindowLongPtr64(Hwnd, Win32.GWLP_HWNDPARENT, own);
        }

        // 盒子 owner = 飞出时的猫窝窗自己，猫窝隐藏即随之消失；无猫窝窗则回到桌面 owner。
        private void SetFlyoutOwner(IntPtr nestHwnd)
        {
            if (Hwnd == IntPtr.Zero) return;
            if (nestHwnd != IntPtr.Zero) Win32.SetWindowLongPtr64(Hwnd, Win32.GWLP_HWNDPARENT, nestHwnd);
            else SetDesktopOwner();
        }

        // ========== 收纳 / 取出 ==========

        internal void MoveToNest(bool animate)
        {
            // Does nothing if there is no handle, if the window is already nested, if it may not
            // live in the nest, or while an edge or stow animation is running. The last check
            // keeps a second stow from starting during the shrink animation.
            if (Hwnd == IntPtr.Zero || Config.InNest || !CanLiveInNest || _edgeAnimating) return;
            // The flyout must close first, because HideFlyout writes the saved desktop geometry
            // back into Config. The rest of this method depends on those restored values.
            if (_flyoutActive) HideFlyout();
            bool wasEdge = Config.EdgeHidden;
            // Visibility is read before any state changes. A window that is not visible gets no
            // animation.
            bool shown = EdgeBridgeWindow.IsWindowVisible(Hwnd);
            // 源自贴边：先归还其边缘位置。
            if (wasEdge)
            {
                // Releases the edge space held for this tile. Exceptions are ignored so that
                // stowing continues anyway.
                try { GeniusWidgetManager.Instance?.RestoreRoomFor(Config.Id); } catch { }
            }
            _edgeHandleHover = false;
            _isDockPreviewActive = false;
            Config.EdgeHidden = false;
            Config.EdgeDocked = false;
            Config.InNest = true;
            // NestFromEdge remembers where the box came from, so RestoreEdgeHandleFromNest can
            // later send it back to its edge handle.
            Config.NestFromEdge = wasEdge;
            Config.NestOrder = NextNestOrder();
            // 源自贴边、不可见或不要动画 → 立即隐藏；否则播放收纳动效（动效自行隐藏本窗）。
            if (!animate || !shown || wasEdge || !StowShrinkAndFade())
                Win32.ShowWindow(Hwnd, 0);
            UpdateEdgeBridge();
            _onStateChanged();
            NestBoxes.Raise();
        }

        /// <summary>用 PrintWindow 把窗口自身内容画进 bitmap，供收纳动效当幽灵图片用。成功返 bitmap，失败返 null。
        /// 直接取窗口自己的位图，与 z-order 无关。</summary>
        private Bitmap? CaptureTileForStow()
        {
            // Any failure returns null. StowShrinkAndFade then reports false and the caller hides
            // the window without animation.
            try
            {
                Rectangle b = Bounds;
                if (b.Width <= 0 || b.Height <= 0) return null;
                // 32bpp ARGB keeps the alpha of transparent or rounded pixels in the ghost image.
                Bitmap bmp = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb);
                using (Graphics gg = Graphics.FromImage(bmp))
                {
                    IntPtr hdc = gg.GetHdc();
                    // The device context is released in finally, so the Graphics can be disposed
                    // even if PrintWindow throws. PrintWindow's return value is not checked.
                    try { PrintWindow(Hwnd, hdc, 0x2); } // PW_RENDERFULLCONTENT
                    finally { gg.ReleaseHdc(hdc); }
                }
                // The caller owns the bitmap. StowShrinkAndFade disposes it on the animation's
                // last tick.
                return bmp;
            }
            catch { return null; }
        }

        /// <summary>收纳动效：以窗口截图作幽灵窗，向猫窝所在的屏幕边缘缩小并淡出，结束后触发猫窝边缘提示。
        /// 返回 false 表示未播放。</summary>
        private bool StowShrinkAndFade()
        {
            // The start rectangle comes from the Config position and the DPI-scaled Config size
            // through P, not from Bounds.
            Rectangle full = new Rectangle(Config.X, Config.Y, P(Config.Width), P(Config.Height));
            if (full.Width <= 0 || full.Height <= 0) return false;
            Bitmap? shot = CaptureTileForStow();
            if (shot == null) return false;
            // Uses the screen's full bounds rather than its working area, so the end point sits on
            // the physical screen edge.
            Rectangle wa = Screen.FromRectangle(full).Bounds;
            int startCx = full.Left + full.Width / 2;
            int startCy = full.Top + full.Height / 2;
            // The end point is on the nest's screen edge horizontally and at the nest handle's
            // center vertically.
            int endCx = NestOnLeft ? wa.Left : wa.Right;
            int endCy = NestEdgeTrigger.HandleCenterY();
            // The real window is hidden before the ghost is shown, so the tile never appears
            // twice.
            Win32.ShowWindow(Hwnd, 0);            // 实窗同帧隐藏，桌面只留幽灵
            // Stays true until the final tick. Meanwhile MoveToNest refuses to run again.
            _edgeAnimating = true;
            StowGhost ghost = new StowGhost(shot);
            ghost.Bounds = full;
            ghost.Show();
            // 调试：设置了 DebugStowFrameDir 时，在起点 / 中段 / 终点各存一张全屏截图。
            string? frameDir = DebugStowFrameDir;
            bool f1 = false, f2 = false;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // A WinForms timer ticks on the UI thread, so the lambda can update the ghost form
            // directly. The 16 ms interval gives roughly 60 frames per second.
            var t = new System.Windows.Forms.Timer { Interval = 16 };
            t.Tick += (_, _) =>
            {
                // Progress comes from the stopwatch, not from a tick count, so the whole move
                // still takes 240 ms if ticks arrive late. It is clamped at 1.
                double raw = Math.Min(1.0, clock.Elapsed.TotalMilliseconds / 240.0);
                // Cubic ease-in-out. At raw 0.25: 4×0.25³ = 0.0625. At raw 0.5 both branches give
                // 0.5. At raw 0.75: 1 − 0.5³/2 = 0.9375.
                double eased = raw < 0.5 ? 4 * raw * raw * raw : 1 - Math.Pow(-2 * raw + 2, 3) / 2;
                // The scale shrinks from 1.0 to 0.3, so a 300-pixel-wide tile ends 90 pixels wide.
                double scale = 1.0 - 0.7 * eased;
                // Max(1) keeps both sides at least one pixel after rounding.
                int w = Math.Max(1, (int)Math.Round(full.Width * scale));
                int h = Math.Max(1, (int)Math.Round(full.Height * scale));
                // The center moves along the eased path, and the bounds are recentered on it each
                // frame.
                int cx = (int)Math.Round(startCx + (endCx - startCx) * eased);
                int cy = (int)Math.Round(startCy + (endCy - startCy) * eased);
                // Opacity fades as 1 − eased but never drops below 0.01. Exceptions from the ghost
                // form are ignored so the timer keeps going.
                try { ghost.Bounds = new Rectangle(cx - w / 2, cy - h / 2, w, h); ghost.Opacity = Math.Max(0.01, 1.0 - eased); } catch { }
                if (frameDir != null)
                {
                    // The f1 and f2 flags ensure each debug frame is saved only once, even though
                    // many ticks pass each threshold.
                    if (!f1 && raw >= 0.05) { f1 = true; SaveDebugScreen(frameDir, "stow_01_start.png", ghost); }
                    if (!f2 && raw >= 0.50) { f2 = true; SaveDebugScreen(frameDir, "stow_02_mid.png", ghost); }
                }
                // On the last tick the timer is stopped and disposed first, so no later tick can
                // touch the disposed ghost or screenshot.
                if (raw >= 1.0)
                {
                    t.Stop(); t.Dispose();
                    if (frameDir != null) SaveDebugScreen(frameDir, "stow_03_end.png", null);
                    try { ghost.Close(); ghost.Dispose(); } catch { }
                    shot.Dispose();
                    // The flag is cleared before Pulse, so the nest is free to act on the edge
                    // hint right away.
                    _edgeAnimating = false;
                    NestEdgeTrigger.Pulse();
                }
            };
            t.Start();
            // True tells MoveToNest that the animation has already hidden the window, so it must
            // not call ShowWindow itself.
            return true;
        }

        /// <summary>截取主屏一帧存为 PNG——仅调试用（DebugStowFrameDir 守卫）。</summary>
        private static void SaveDebugScreen(string dir, string name, Form? ghost)
        {
            // Errors are swallowed, because a failed debug capture must not disturb the animation.
            try
            {
                // Only the primary screen is captured, even when the animation runs on another
                // monitor.
                Rectangle vb = Screen.PrimaryScreen.Bounds;
                // Forces any pending paint of the ghost before the screen is copied, so the frame
                // shows its current bounds.
                ghost?.Update();
                using (Bitmap bmp = new Bitmap(vb.Width, vb.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(vb.Location, Point.Empty, vb.Size);
                    bmp.Save(System.IO.Path.Combine(dir, name), System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch { }
        }

        /// <summary>
        /// Takes the tile out of the nest or edge state and positions it at the given top-left,
        /// clamped into the working area of the screen under that point.
        /// </summary>
        internal void PlaceOnDesktop(Point screenTopLeft)
        {
            if (Hwnd == IntPtr.Zero) return;
            // HideFlyout restores the saved geometry, and the drop position then overwrites X and
            // Y below.
            if (_flyoutActive) HideFlyout();
            Config.InNest = false;
            Config.NestFromEdge = false;
            Config.EdgeHidden = false;
            Config.EdgeDocked = false;
            // 落点所在屏幕的缩放可能不同：缩放变化时丢弃玻璃卡缓存。
            if (RefreshUiScaleAt(screenTopLeft.X, screenTopLeft.Y))
            {
                // RefreshUiScaleAt returns true when the scale changed. The cached glass card was
                // rendered at the old scale, so it is discarded and rebuilt on the next render.
                _cachedGlassCard?.Dispose();
                _cachedGlassCard = null;
            }
            Rectangle wa = Screen.FromPoint(screenTopLeft).WorkingArea;
            // Collapsed tiles use a height of 42 before scaling by P.
            int h = P(Config.IsCollapsed ? 42 : Config.Height);
            // Example: a working area from 0 to 1920, PW 320 and a drop at X 1800 give a maximum
            // of 1600, so X becomes 1600. Math.Max keeps the upper bound at or above the lower one
            // when the window is wider than the area, because Math.Clamp throws otherwise.
            Config.X = Math.Clamp(screenTopLeft.X, wa.Left, Math.Max(wa.Left, wa.Right - PW));
            Config.Y = Math.Clamp(screenTopLeft.Y, wa.Top, Math.Max(wa.Top, wa.Bottom - h));
            SetDesktopOwner();
            Win32.SetWindowPos(Hwnd, IntPtr.Zero, Config.X, Config.Y, PW, h,
                Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE | (_geniusHidden ? 0 : Win32.SWP_SHOWWINDOW));
            Render();
            _onStateChanged();
            NestBoxes.Raise();
        }

        // ========== 飞出（幽灵框） ==========

        internal void ShowFlyout(IntPtr nestHwnd, Rectangle nestScreenRect, int anchorScreenY)
        {
            // Refuses edge-hidden windows, and non-nested windows that are hidden by the genius
            // state.
            if (Hwnd == IntPtr.Zero || Config.EdgeHidden || (!Config.InNest && _geniusHidden)) return;
            // Any earlier flyout is closed first, so its saved geometry goes back into Config
            // before it is saved again. Otherwise the flyout position would be saved as the
            // desktop position.
            if (_flyoutActive) HideFlyout();
            // HideFlyout and SwapToDeskGeometryForSave read these saved values back.
            _flyoutSavedX = Config.X; _flyoutSavedY = Config.Y;
            _flyoutSavedW = Config.Width; _flyoutSavedH = Config.Height;
            _flyoutSavedCollapsed = Config.IsCollapsed;
            if (Config.IsCollapsed)
            {
                // A collapsed box is expanded for the flyout, using the stored expanded size only
                // where it is positive.
                if (Config.ExpandedWidth > 0) Config.Width = Config.ExpandedWidth;
                if (Config.ExpandedHeight > 0) Config.Height = Config.ExpandedHeight;
                Config.IsCollapsed = false;
            }
            if (RefreshUiScaleAt(nestScreenRect.Left + nestScreenRect.Width / 2, anchorScreenY))
            {
                _cachedGlassCard?.Dispose();
                _cachedGlassCard = null;
            }
            Rectangle wa = Screen.FromRectangle(nestScreenRect).WorkingArea;
            int w = PW, h = P(Config.Height);
            int gap = P(8);
            // With the nest on the left, the flyout opens to the right of the nest rectangle plus
            // the gap. With the nest on the right, it opens to the left. Example: nest right edge
            // 60 and gap 8 give fx = 68.
            int fx = NestOnLeft ? nestScreenRect.Right + gap : nestScreenRect.Left - gap - w;
            int fy = anchorScreenY;
            // If that overruns the working area on the far side, the flyout is pinned to that edge
            // and moved to the top of the area.
            if (NestOnLeft ? fx + w > wa.Right : fx < wa.Left)
            { fx = NestOnLeft ? wa.Right - w : wa.Left; fy = wa.Top + gap; }
            fx = Math.Clamp(fx, wa.Left, Math.Max(wa.Left, wa.Right - w));
            fy = Math.Clamp(fy, wa.Top, Math.Max(wa.Top, wa.Bottom - h));
            Point target = new Point(fx, fy);
            int slide = P(NestFlyoutSlideDip);
            // The slide starts offset toward the nest side by NestFlyoutSlideDip scaled through P.
            Point from = NestOnLeft ? new Point(fx - slide, fy) : new Point(fx + slide, fy);
            if (from.X < wa.Left || from.X + w > wa.Right) from = target; // 屏边放不下就不滑
            // Set before showing, so NestGuardActive turns false and the guard no longer swallows
            // the show or mouse input.
            _flyoutActive = true;
            Config.X = target.X; Config.Y = target.Y;
            SetFlyoutOwner(nestHwnd);
            // 以 target 渲染，slide 动画只动窗口位置（避免每帧重绘玻璃）
            Win32.SetWindowPos(Hwnd, IntPtr.Zero, target.X, target.Y, w, h, Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
            ApplyBackgroundEffect();
            // _underlayOrigin is set to the target only for this Render, so the background is
            // sampled at the final spot rather than at the slide start.
            _underlayOrigin = target;
            Render();
            _underlayOrigin = null;
            if (from != target)
            {
                // 先置顶显示在起点，再滑到目标位置。
                Win32.SetWindowPos(Hwnd, (IntPtr)(-1) /*HWND_TOPMOST*/, from.X, from.Y, w, h, Win32.SWP_NOACTIVATE | Win32.SWP_SHOWWINDOW);
                AnimateWindow(from, target, 160, true, () => Render());
            }
            else
            {
                Win32.SetWindowPos(Hwnd, (IntPtr)(-1) /*HWND_TOPMOST*/, target.X, target.Y, w, h, Win32.SWP_NOACTIVATE | Win32.SWP_SHOWWINDOW);
            }
        }

        internal void HideFlyout()
        {
            // Calling it again is harmless, because the flag is cleared at once.
            if (!_flyoutActive) return;
            _flyoutActive = false;
            // 停掉可能仍在进行的滑入动画。
            _edgeAnimTimer?.Stop(); _edgeAnimTimer?.Dispose(); _edgeAnimTimer = null;
            _edgeAnimating = false;
            Config.X = _flyoutSavedX; Config.Y = _flyoutSavedY;
            Config.Width = _flyoutSavedW; Config.Height = _flyoutSavedH;
            Config.IsCollapsed = _flyoutSavedCollapsed;
            if (Hwnd != IntPtr.Zero)
            {
                // HWND_NOTOPMOST drops the topmost status gained in ShowFlyout, without moving or
                // resizing the window.
                Win32.SetWindowPos(Hwnd, (IntPtr)(-2) /*HWND_NOTOPMOST*/, 0, 0, 0, 0, Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | Win32.SWP_NOACTIVATE);
                SetDesktopOwner();
                // A box that is still nested or hidden by the genius state is hidden. Otherwise it
                // returns to its restored desktop rectangle at the current scale.
                if (Config.InNest || _geniusHidden) Win32.ShowWindow(Hwnd, 0);
                else
                {
                    if (RefreshUiScale())
                    {
                        _cachedGlassCard?.Dispose();
                        _cachedGlassCard = null;
                    }
                    Win32.SetWindowPos(Hwnd, IntPtr.Zero, Config.X, Config.Y, PW,
                        P(Config.IsCollapsed ? 42 : Config.Height), Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
                    Render();
                }
            }
            // Fires whatever the path, even when there is no handle.
            FlyoutClosed?.Invoke(this);
        }

        // ========== 显示 ==========

        internal void Reveal()
        {
            if (Hwnd == IntPtr.Zero) return;
            // Edge-hidden boxes are revealed by their edge logic and nested boxes by the nest.
            // Only plain desktop tiles fall through to the bring-to-top below.
            if (Config.EdgeHidden) { ShowFromEdge(); return; }
            if (Config.InNest)
            {
                // With no flyout open, the nest is asked to reveal the box. If it declines, the
                // box leaves the nest at its remembered desktop position. With a flyout open,
                // nothing happens.
                if (!_flyoutActive && !NestBoxes.RequestReveal(this))
                    PlaceOnDesktop(new Point(Config.X, Config.Y)); // 猫窝不接手 → 放回桌面原位
                return;
            }
            // HWND_TOP with no move and no size brings the window forward and shows it in place.
            Win32.SetWindowPos(Hwnd, Win32.HWND_TOP, 0, 0, 0, 0,
                Win32.SWP_NOSIZE | Win32.SWP_NOMOVE | Win32.SWP_SHOWWINDOW);
            Render();
        }


        // 猫窝内卡片图标（36px）：优先内置素材，其次文件的系统大图标；结果按条目缓存。
        // pending 恒为 false。
        internal Bitmap? NestIcon(TileCustomItem item, out bool pending)
        {
            pending = false;
            // Cache key: directories by title, files by path, everything else by title. For
            // example, an item with FilePath "a.txt" uses the key "file|a.txt".
            string key = item.IsDirectory ? "dir|" + item.Title
                : !string.IsNullOrWhiteSpace(item.FilePath) ? "file|" + item.FilePath : "title|" + item.Title;
            if (_nestIconCache.TryGetValue(key, out var hit)) return hit;
            Bitmap? bmp = null;
            // A built-in asset matching the title wins. Directories without one fall back to the
            // folder asset.
            Image? modern = GetModernAppIconImage(item.Title)
                ?? (item.IsDirectory ? GetModernAppIconImage("folder_yellow.png") : null);
            if (modern != null)
            {
                bmp = RenderIcon36(modern);
            }
            else if (!item.IsDirectory && !string.IsNullOrWhiteSpace(item.FilePath))
            {
                // The scaled cache is keyed by the bare file path, so an icon scaled once is
                // reused under any nest key. Null entries are skipped.
                if (_scaledIconCache.TryGetValue(item.FilePath, out var sc) && sc != null) bmp = sc;
                else
                {
                    Bitmap? big = SystemIconExtractor.GetLargeIcon(item.FilePath, false);
                    if (big != null) { bmp = RenderIcon36(big); _scaledIconCache[item.FilePath] = bmp; }
                }
            }
            // Null results are not cached, so a missing icon is tried again on the next call.
            if (bmp != null) _nestIconCache[key] = bmp;
            return bmp;
        }

        // 猫窝内卡片大图标（边长 px）：优先内置素材，其次系统原生图标，最后回落 NestIcon；
        // 缓存键按 px 区分。
        internal Bitmap? NestBigIcon(TileCustomItem item, int px)
        {
            // The "big|" prefix and the pixel size keep each size in its own entry, separate from
            // NestIcon's 36-pixel entries.
            string key = "big|" + px + "|" + (item.IsDirectory ? "dir|" + item.Title
                : !string.IsNullOrWhiteSpace(item.FilePath) ? "file|" + item.FilePath : "title|" + item.Title);
            if (_nestIconCache.TryGetValue(key, out var hit)) return hit;
            Bitmap? bmp = null;
            Image? modern = GetModernAppIconImage(item.Title)
                ?? (item.IsDirectory ? GetModernAppIconImage("folder_yellow.png") : null);
            if (modern != null)
            {
                bmp = new Bitmap(px, px, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(modern, 0, 0, px, px);
                }
            }
            else if (!item.IsDirectory && !string.IsNullOrWhiteSpace(item.FilePath))
            {
                // Files that need their exact icon are looked up by path. Other files get the icon
                // for their type.
                int idx = Services.Files.ShellIcons.RequiresExactPathIcon(item.FilePath)
                    ? Services.Files.ShellIcons.GetExactIconIndex(item.FilePath)
                    : Services.Files.ShellIcons.GetFileIconAndType(item.FilePath).Item1;
                // nat is 0 when the index is negative, which leads to the NestIcon fallback.
                int nat = idx >= 0 ? Services.Files.ShellIcons.GetNativeIconSize(idx) : 0;
                // Native icons of 48 or more are requested at px. Smaller ones are requested at
                // min(32, native), so a 16-pixel native icon is fetched at 16 rather than being
                // enlarged to px.
                bmp = nat == 0 ? null : Services.Files.ShellIcons.GetIconBitmap(idx, nat >= 48 ? px : Math.Min(32, nat));
            }
            // The 36-pixel icon is the fallback, and it is also stored under this big key.
            if (bmp == null) bmp = NestIcon(item, out _);
            if (bmp != null) _nestIconCache[key] = bmp;
            return bmp;
        }

        /// <summary>
        /// Always draws the source scaled to a 36×36 ARGB bitmap with bicubic filtering, whatever
        /// its size. The caller owns the result.
        /// </summary>
        private static Bitmap RenderIcon36(Image src)
        {
            Bitmap bmp = new Bitmap(36, 36, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(src, 0, 0, 36, 36);
            }
            return bmp;
        }

        // 猫窝内卡片：直接启动条目。
        internal void OpenItemFromNest(TileCustomItem item) => LaunchItem(item);

        // 保存配置时临时换回桌面几何（飞出态下 Config 存的是飞出位置）；返回还原动作，非飞出态返回 null。
        internal Action? SwapToDeskGeometryForSave()
        {
            // When flown out, the caller saves while the desktop geometry is in place, then calls
            // the returned action to put the flyout values back.
            if (!_flyoutActive) return null;
            // The flyout values are captured here for the closure before being overwritten.
            int x = Config.X, y = Config.Y, w = Config.Width, h = Config.Height;
            bool collapsed = Config.IsCollapsed;
            Config.X = _flyoutSavedX; Config.Y = _flyoutSavedY;
            Config.Width = _flyoutSavedW; Config.Height = _flyoutSavedH;
            Config.IsCollapsed = _flyoutSavedCollapsed;
            return () =>
            {
                Config.X = x; Config.Y = y;
                Config.Width = w; Config.Height = h;
                Config.IsCollapsed = collapsed;
            };
        }

        // 源自贴边的猫窝盒子：出猫窝后回到原来的边缘柄。
        internal void RestoreEdgeHandleFromNest()
        {
            // Only boxes that entered the nest from an edge, and whose window supports edge
            // hiding, go back to an edge handle.
            if (Hwnd == IntPtr.Zero || !Config.InNest || !Config.NestFromEdge || !SupportsEdgeHide) return;
            if (_flyoutActive) HideFlyout();
            Config.InNest = false;
            Config.NestFromEdge = false;
            HideToEdgeCore(Config.EdgeSide, EdgeArea());
            // SW_SHOWNA shows the handle without activating it.
            Win32.ShowWindow(Hwnd, 8); // SW_SHOWNA
        }

        // 光标（或窗口本身）是否贴近猫窝一侧的屏幕外缘；该侧还有相邻屏幕时不算。
        internal bool IsNearNestEdge(Point cursor)
        {
            // Collapsed tiles and tiles that may not live in the nest never count as near.
            if (!CanLiveInNest || Config.IsCollapsed) return false;
            Rectangle screen = Screen.FromPoint(cursor).Bounds;
            int margin = P(8);
            // Counts when the cursor or the window's left edge lies within the margin, and no
            // monitor contains the pixel just left of this screen at the cursor's height. With two
            // monitors side by side, only the leftmost outer edge qualifies.
            if (NestOnLeft)
                return (cursor.X <= screen.Left + margin || Config.X <= screen.Left + margin)
                    && !Screen.AllScreens.Any(s => s.Bounds.Contains(screen.Left - 1, cursor.Y));
            // screen.Right is exclusive, so it is the first pixel of any neighbouring monitor to
            // the right.
            return (cursor.X >= screen.Right - 1 - margin || Config.X + PW >= screen.Right - margin)
                && !Screen.AllScreens.Any(s => s.Bounds.Contains(screen.Right, cursor.Y));
        }

        // 拖拽松手时贴近猫窝边缘 → 收进猫窝。
        internal bool TryMoveToNestAfterDrag(Point cursor)
        {
            // Returns true only when stowing has actually begun.
            if (!IsNearNestEdge(cursor) || Config.EdgeHidden || Config.InNest) return false;
            MoveToNest(true);
            return true;
        }

        // 猫窝内卡片：右键菜单（与传送门一致）。
        internal void ShowItemMenuFromNest(TileCustomItem item, int screenX, int screenY) => ShowItemContextMenu(item, screenX, screenY);

        // 猫窝内卡片：接受拖入文件（同传送门 HandleFilesDropped）。
        internal void AcceptFilesFromNest(IEnumerable<string> paths)
        {
            // The input is enumerated once into a list, and an empty drop does nothing.
            var list = paths.ToList();
            if (list.Count == 0) return;
            // Folder portals queue the drop. Other tile types handle the files right away.
            if (Config.Type == TileType.FolderPortal) EnqueueFilesDropped(list);
            else HandleFilesDropped(list);
        }

        // 猫窝内改名：写回 Config.Title，通知状态变更并重绘。
        internal void RenameFromNest(string newName)
        {
            // Blank names are ignored, and the stored title is trimmed.
            if (string.IsNullOrWhiteSpace(newName)) return;
            Config.Title = newName.Trim();
            _onStateChanged();
            Render();
        }

        /// <summary>取图标；尚未就绪时登记等待刷新。返回 (图标, 是否仍待就绪)。</summary>
        private Bitmap? IconAsync(string path, bool isDirectory, out bool pending)
        {
            // When the icon is pending, the tile is registered so that a later refresh can pick up
            // the finished icon.
            var bmp = SystemIconExtractor.GetDesktopIconAsync(path, isDirectory, out pending);
            if (pending) WaitForIcons();
            return bmp;
        }

        private Bitmap? ThumbAsync(string path, int w, int h, out bool pending)
        {
            var bmp = ThumbnailCacheService.GetThumbnailAsync(path, w, h, out pending);
            if (pending) WaitForIcons();
            return bmp;
        }

        /// <summary>登记本窗有待就绪的图标，并启动共享的刷新定时器（90ms）。</summary>
        private void WaitForIcons()
        {
            // The timer is created on the first wait. Later calls only restart it if it has
            // stopped, and RefreshWaitingTiles runs on each tick.
            _iconsPending = true;
            _iconWaiters.Add(this);
            if (_iconRefreshTimer == null)
            {
                _iconRefreshTimer = new System.Windows.Forms.Timer { Interval = 90 };
                _iconRefreshTimer.Tick += (_, _) => RefreshWaitingTiles();
            }
            if (!_iconRefreshTimer.Enabled) _iconRefreshTimer.Start();
        }

        // ========== 呼吸卡片绘制 ==========

        private static void DrawBreatheAvatar(Graphics g, Rectangle av, bool on, bool hover, BreatheInk c)
        {
            // The hover ring is drawn two pixels outside the avatar, so the clip below does not
            // cut it off.
            if (hover)
            {
                using (Pen ring = new Pen(c.FillHover, 2f))
                    g.DrawEllipse(ring, new RectangleF(av.X - 2f, av.Y - 2f, av.Width + 4f, av.Height + 4f));
            }
            Image? cat = BreatheCat();
            // Save and Restore keep the elliptical clip from affecting anything drawn later.
            GraphicsState state = g.Save();
            using (GraphicsPath clip = new GraphicsPath())
            {
                clip.AddEllipse(av);
                g.SetClip(clip);
                if (cat != null)
                {
                    if (on)
                    {
                        g.DrawImage(cat, av);
                    }
                    else
                    {
                        // 关闭态：灰度 + 40% 不透明
                        ColorMatrix gray = new ColorMatrix(new float[][]
                        {
                            new float[] { 0.33f, 0.33f, 0.33f, 0f, 0f },
                            new float[] { 0.33f, 0.33f, 0.33f, 0f, 0f },
                            new float[] { 0.33f, 0.33f, 0.33f, 0f, 0f },
                            new float[] { 0f, 0f, 0f, 0.4f, 0f },
                            new float[] { 0f, 0f, 0f, 0f, 1f },
                        });
                        // The matrix above sets every colour channel to 0.33×(R+G+B) and
                        // multiplies alpha by 0.4. Pure red (255,0,0) becomes a grey of about 84
                        // at 40% opacity.
                        using (ImageAttributes attrs = new ImageAttributes())
                        {
                            attrs.SetColorMatrix(gray);
                            g.DrawImage(cat, av, 0, 0, cat.Width, cat.Height, GraphicsUnit.Pixel, attrs);
                        }
                    }
                }
                else
                {
                    // With no image at all, the avatar becomes a flat filled circle.
                    using (SolidBrush fill = new SolidBrush(c.Fill))
                        g.FillEllipse(fill, av);
                }
            }
            g.Restore(state);
            if (on)
            {
                // 右下角的在线圆点，外围一圈底色
                Rectangle dot = new Rectangle(av.Right - 13, av.Bottom - 13, 13, 13);
                // An opaque halo three pixels larger than the 13-pixel dot, in the panel base
                // colour, separates the dot from the avatar image.
                using (SolidBrush halo = new SolidBrush(Color.FromArgb(255, c.PanelBase.R, c.PanelBase.G, c.PanelBase.B)))
                    g.FillEllipse(halo, Rectangle.Inflate(dot, 3, 3));
                using (SolidBrush live = new SolidBrush(c.Live))
                    g.FillEllipse(live, dot);
            }
        }

        private static void DrawBreatheBoxGlass(Graphics g, Rectangle r, string flatSide, int radius = 22)
        {
            // Rectangles under 8 pixels on a side are skipped entirely.
            if (r.Width < 8 || r.Height < 8) return;
            using (GraphicsPath path = GeniusDraw.FlatSidePath(r, radius, flatSide))
            using (SolidBrush tint = new SolidBrush(GeniusSkins.Boxes.Tint))
                g.FillPath(tint, path);
            // A three-pixel strip along the flat side is excluded from the clip, so the one-pixel
            // outline is not drawn on that side.
            GraphicsState state = g.Save();
            // 平直一侧不画描边
            if (flatSide == "left")
                g.ExcludeClip(new Rectangle(r.X - 2, r.Y - 2, 3, r.Height + 4));
            else if (flatSide == "right")
                g.ExcludeClip(new Rectangle(r.Right - 1, r.Y - 2, 3, r.Height + 4));
            else if (flatSide == "top")
                g.ExcludeClip(new Rectangle(r.X - 2, r.Y - 2, r.Width + 4, 3));
            // The outline is inset by one pixel with the radius reduced by one, so it sits inside
            // the tinted fill.
            using (GraphicsPath edge = GeniusDraw.FlatSidePath(Rectangle.Inflate(r, -1, -1), Math.Max(1, radius - 1), flatSide))
            using (Pen pen = new Pen(Color.FromArgb(26, 255, 255, 255), 1f))
                g.DrawPath(pen, edge);
            g.Restore(state);
        }

        private static void DrawBreatheMoreButton(Graphics g, Rectangle r, bool hover)
        {
            using (SolidBrush bg = new SolidBrush(hover ? Color.FromArgb(33, 255, 255, 255) : Color.FromArgb(18, 255, 255, 255)))
                g.FillEllipse(bg, r);
            GeniusIcons.Draw(g, "dots-h", new RectangleF(r.X + 7, r.Y + 10, 14f, 8f), Color.FromArgb(242, 255, 255, 255), 1.5f);
        }

        private static void DrawBreatheTimerPill(Graphics g, Rectangle av, string text, BreatheInk c)
        {
            // The pill width is the measured caption width plus 16 pixels of padding.
            int w = (int)Math.Ceiling((double)MeasureCompactText(g, text, BreatheFonts.Caption11Bold)) + 16;
            // Centered under the avatar, but the right edge is capped at 319. Example: w 60 and
            // avatar center 300 give 270, then min(270, 259) = 259.
            int x = Math.Min(av.X + av.Width / 2 - w / 2, 319 - w);
            Rectangle pill = new Rectangle(x, av.Bottom + 6, w, 18);
            using (GraphicsPath path = ZenithGlassRenderer.CreateCapsulePath(pill))
            using (SolidBrush fill = new SolidBrush(c.Fill))
                g.FillPath(fill, path);
            using (SolidBrush ink = new SolidBrush(c.Text))
            using (StringFormat sf = V3Center())
                g.DrawString(text, BreatheFonts.Caption11Bold, ink, pill, sf);
        }

        // 头像图：优先 Assets/cat_icon.png（只尝试加载一次），缺失时用内置素材。
        private static Image? BreatheCat()
        {
            // After the first attempt, it returns either the loaded file or the built-in asset,
            // without touching the disk again.
            if (_breatheCatTried) return _breatheCat ?? GetModernAppIconImage("cat_avatar.png");
            _breatheCatTried = true;
            try
            {
                string path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "cat_icon.png");
                if (System.IO.File.Exists(path))
                {
                    // Copying into a new Bitmap lets the source, which was loaded from the file,
                    // be disposed at the end of the using block.
                    using (Bitmap src = new Bitmap(path))
                        _breatheCat = new Bitmap(src);
                }
            }
            catch { _breatheCat = null; }
            return _breatheCat ?? GetModernAppIconImage("cat_avatar.png");
        }
    }
}
