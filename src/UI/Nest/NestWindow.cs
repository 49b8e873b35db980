/*
 * Manages the window's pinned and popover modes, along with the hit-testing, sizing and drawing
 * that go with them. Pinned placement is stored per monitor in device-independent units relative
 * to that monitor's working area. It is turned back into pixels with that monitor's DPI scale
 * whenever the window is shown or the display changes. WndProc decides which areas drag or resize
 * the window, locks the size while the window is moved by its header, and turns a header drag of a
 * popover into a pin. Timer-driven toast and pin-fade effects share one effects timer. Static
 * helpers chain timed test steps and write timing logs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Nest;

public sealed partial class NestWindow : Form
{
    /// <summary>
    /// Converts the current pixel geometry into DIP offsets from the working-area corner. For
    /// example, at scale 1.5 with Location.X = wa.Left + 300, the stored X is 200. The device name
    /// is saved so the same monitor can be found again later.
    /// </summary>
    private void SavePinnedGeometry(Screen sc)
    {
        var g = NestCfg;
        Rectangle wa = sc.WorkingArea;
        double s = ScaleFor(sc);
        g.NestPinScreen = sc.DeviceName;
        g.NestPinXDip = (int)Math.Round((Location.X - wa.Left) / s);
        g.NestPinYDip = (int)Math.Round((Location.Y - wa.Top) / s);
        g.NestPinWidthDip = (int)Math.Round((double)Width / s);
        g.NestPinHeightDip = (int)Math.Round((double)Height / s);
    }

    /// <summary>
    /// Lets the window hang partly off the left and right edges and off the bottom, but always
    /// keeps a margin-wide strip on screen. The top is never allowed above the working area, so the
    /// header stays reachable. With a working area of 0..1920, Width 400 and margin 60, X stays
    /// within -340..1860.
    /// </summary>
    private void ClampToScreen(Screen sc)
    {
        Rectangle wa = sc.WorkingArea;
        int margin = S(MinCaptionVisibleDip);
        int x = Math.Max(wa.Left - Width + margin, Math.Min(Location.X, wa.Right - margin));
        int y = Math.Max(wa.Top, Math.Min(Location.Y, wa.Bottom - margin));
        // Location is assigned only when the value changes, so an unchanged position does not
        // trigger a move.
        if (x != Location.X || y != Location.Y) Location = new Point(x, y);
    }

    /// <summary>
    /// Computes where a pinned window should appear on the given screen from the saved DIP offsets.
    /// It uses the same clamp as ClampToScreen.
    /// </summary>
    private Point PinnedLocation(Screen sc)
    {
        var g = NestCfg;
        Rectangle wa = sc.WorkingArea;
        double s = ScaleFor(sc);
        int x, y;
        // A negative stored offset means there is no saved position yet. The window then goes near
        // the top-right corner: S(8) in from the right edge and three times that down from the
        // top.
        if (g.NestPinXDip < 0 || g.NestPinYDip < 0)
        {
            x = wa.Right - Width - S(8);
            y = wa.Top + S(8) * 3;
        }
        else
        {
            x = wa.Left + (int)Math.Round(g.NestPinXDip * s);
            y = wa.Top + (int)Math.Round(g.NestPinYDip * s);
        }
        int margin = S(MinCaptionVisibleDip);
        x = Math.Max(wa.Left - Width + margin, Math.Min(x, wa.Right - margin));
        y = Math.Max(wa.Top, Math.Min(y, wa.Bottom - margin));
        return new Point(x, y);
    }

    /// <summary>
    /// Returns false when pinning is off or the saved monitor no longer exists. In the
    /// missing-monitor case it also clears the pinned flag and saves, so later shows fall back to
    /// the popover path. When silent is set, the window is not activated even if activate is true.
    /// </summary>
    private bool ShowPinnedIfConfigured(bool activate = true, bool silent = false)
    {
        var cfg = NestCfg;
        if (!cfg.NestPinned) return false;
        Screen? sc = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == cfg.NestPinScreen);
        if (sc == null) { cfg.NestPinned = false; SaveNestConfig(); return false; }
        EnterMode(NestMode.Pinned);
        UpdateLayoutAndSize(sc);
        PresentPanel(PinnedLocation(sc), 0, S(13), "固定", activate && !silent);
        return true;
    }

    /// <summary>
    /// Pins the window where it currently is. Layout is recomputed and the window is clamped before
    /// the geometry is saved, so the stored DIP values describe the final on-screen rectangle.
    /// </summary>
    private void PinHere()
    {
        Screen sc = ScreenOfWindow();
        EnterMode(NestMode.Pinned);
        UpdateLayoutAndSize(sc);
        ClampToScreen(sc);
        NestCfg.NestPinned = true;
        SavePinnedGeometry(sc);
        SaveNestConfig();
        ShowToast("已固定 · 点别处不会收起");
        Invalidate();
    }

    /// <summary>
    /// Copies the current size into both the pinned slot and the popover size before switching
    /// modes. That way the window keeps the same bounds and can be re-pinned at the same spot.
    /// </summary>
    private void UnpinToPopover()
    {
        Screen sc = ScreenOfWindow();
        Rectangle before = Bounds;
        Rectangle head = _pinHeaderRect;
        SavePinnedGeometry(sc);
        double s = ScaleFor(sc);
        NestCfg.NestPopWidthDip = (int)Math.Round(Width / s);
        NestCfg.NestPopHeightDip = (int)Math.Round(Height / s);
        NestCfg.NestPinned = false;
        SaveNestConfig();
        EnterMode(NestMode.Popover);
        UpdateLayoutAndSize(sc);
        // UpdateLayoutAndSize may change the bounds for popover mode; restoring the earlier
        // rectangle keeps the window from jumping at the moment it is unpinned.
        if (Bounds != before) Bounds = before;
        FeelLog($"取消固定 前={before} 后={Bounds} 相同={Bounds == before} 模式={_mode}");
        // The pin button's rectangle, captured before the mode change, becomes a ghost that
        // DrawPinFading shrinks out over 160 ms. No ghost is started if no pin rectangle existed.
        if (!head.IsEmpty)
        {
            _pinGhostRect = head;
            _pinFading = true;
            _pinClock.Restart();
            EnsureFxTimer();
        }
        ShowToast("已取消固定 · 点别处会收起");
        Invalidate();
    }

    /// <summary>
    /// Centres the window horizontally and places its vertical centre at 60% of the working-area
    /// height, then keeps it S(8) inside every edge. For example, with a working area 1000 tall
    /// starting at 0 and Height 400, y = 600 - 200 = 400.
    /// </summary>
    private Point PopoverTarget(Screen sc)
    {
        Rectangle wa = sc.WorkingArea;
        int x = wa.Left + (wa.Width - Width) / 2;
        int y = wa.Top + (int)(wa.Height * 0.6) - Height / 2;
        x = Math.Max(wa.Left + S(8), Math.Min(x, wa.Right - Width - S(8)));
        y = Math.Max(wa.Top + S(8), Math.Min(y, wa.Bottom - Height - S(8)));
        return new Point(x, y);
    }

    /// <summary>
    /// Does nothing while the window is hidden, so a hotkey or message cannot pin a window that is
    /// not on screen.
    /// </summary>
    public void TogglePin()
    {
        if (!Visible) return;
        if (_mode == NestMode.Pinned) UnpinToPopover();
        else                          PinHere();
    }

    /// <summary>
    /// Called when a header drag of a popover begins. Only the mode and flag change here; the
    /// position is saved later, in OnSizeMoveEnded, once the drag finishes.
    /// </summary>
    private void PinFromDrag()
    {
        EnterMode(NestMode.Pinned);
        UpdateLayoutAndSize(ScreenOfWindow());
        NestCfg.NestPinned = true;
        Invalidate();
    }

    /// <summary>
    /// Runs once per completed move or resize. In pinned mode it clamps the window and saves its
    /// position and size; in popover mode it saves only the size, because popover placement is
    /// recalculated each time.
    /// </summary>
    private void OnSizeMoveEnded()
    {
        if (!Visible) return;
        _baseDirty = true;
        Screen sc = ScreenOfWindow();
        if (_mode == NestMode.Pinned)
        {
            ClampToScreen(sc);
            SavePinnedGeometry(sc);
        }
        else
        {
            double s = ScaleFor(sc);
            NestCfg.NestPopWidthDip = (int)Math.Round(Width / s);
            NestCfg.NestPopHeightDip = (int)Math.Round(Height / s);
        }
        SaveNestConfig();
        UpdateLayoutAndSize(sc);
        Invalidate();
    }

    private void BringPinnedToFront()
    {
        Activate();
        SetForegroundWindow(Handle);
        BringToFront();
    }

    private void ShowToast(string text)
    {
        _toastText = text;
        _toastOn = true;
        _toastClock.Restart();
        EnsureFxTimer();
        Invalidate();
    }

    /// <summary>
    /// Starts the shared effects timer only if it is stopped. Toast and pin fade can overlap and
    /// both rely on this same timer.
    /// </summary>
    private void EnsureFxTimer()
    {
        if (!_fxTimer.Enabled) _fxTimer.Start();
    }

    /// <summary>
    /// Ends each effect once its duration has passed and repaints, then stops the timer when
    /// neither effect is running. The next ShowToast or unpin starts it again.
    /// </summary>
    private void FxTick()
    {
        if (_toastOn && _toastClock.Elapsed.TotalMilliseconds >= ToastMs) _toastOn = false;
        if (_pinFading && _pinClock.Elapsed.TotalMilliseconds >= 160) _pinFading = false;
        Invalidate();
        if (!_toastOn && !_pinFading) _fxTimer.Stop();
    }

    /// <summary>
    /// Shrinks and fades the pin ghost around its centre by following a spring curve from 0 to 1.
    /// Both alpha and scale fall toward zero as the curve rises.
    /// </summary>
    private void DrawPinFading(Graphics g)
    {
        double t = _pinClock.Elapsed.TotalMilliseconds;
        // From 160 ms on, the progress is forced to 1, which makes alpha 0 and ends drawing even
        // if the spring has not fully settled.
        double p = t >= 160 ? 1.0 : Math.Clamp(SpringStep(t, 39.269908169872416), 0, 1);
        int a = (int)Math.Round(255 * (1 - p));
        if (a <= 0) return;
        float pcx = _pinGhostRect.X + _pinGhostRect.Width / 2f;
        float pcy = _pinGhostRect.Y + _pinGhostRect.Height / 2f;
        var st = g.Save();
        // The scale is kept at 0.01 or above so the transform never collapses to zero size.
        float pk = Math.Max(0.01f, (float)(1 - p));
        g.TranslateTransform(pcx, pcy);
        g.ScaleTransform(pk, pk);
        g.TranslateTransform(-pcx, -pcy);
        DrawPinSolid(g, _pinGhostRect, Color.FromArgb(a, NestTokens.Accent));
        g.Restore(st);
    }

    private void DrawToast(Graphics g)
    {
        double t = _toastClock.Elapsed.TotalMilliseconds;
        // Alpha ramps up over the first 120 ms and down over the last 200 ms before ToastMs, using
        // whichever ramp is lower. For example, at t = 60 the alpha is 0.5 unless the fade-out is
        // already lower.
        double alpha = Math.Min(Math.Min(1, t / 120), Math.Max(0, (ToastMs - t) / 200));
        if (alpha <= 0.01) return;
        bool dark = NestTokens.Dark;
        Font f = NF(13);
        Size ts = TextRenderer.MeasureText(_toastText, f, new Size(int.MaxValue, int.MaxValue),
            TextFormatFlags.NoPadding);
        int h = S(26);
        int w = ts.Width + S(13) * 2;
        // The pill is centred horizontally and sits S(21) above the window's bottom edge. Its
        // width is the measured text plus S(13) of padding on each side.
        var tr = new Rectangle((Width - w) / 2, Height - S(21) - h, w, h);
        var oldSm = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int bgA = (int)Math.Round(140.25 * alpha);
        int txtA = (int)Math.Round(255 * alpha);
        // The colours are inverted for the theme: a light translucent pill with dark text on a
        // dark theme, and the opposite on a light theme.
        FinderTheme.FillRound(g, tr, S(13),
            dark ? Color.FromArgb(bgA, 255, 255, 255) : Color.FromArgb(bgA, 0, 0, 0));
        using (var br = new SolidBrush(dark
                   ? Color.FromArgb(txtA, 0, 0, 0) : Color.FromArgb(txtA, 255, 255, 255)))
        using (var sf = new StringFormat
               { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap })
            g.DrawString(_toastText, f, br, tr, sf);
        g.SmoothingMode = oldSm;
    }

    /// <summary>
    /// Maps a client point to a Win32 resize hit code. Edge bands are grip pixels thick, and
    /// corners are corner-sized squares, so corners are easier to grab than edges. Corner codes are
    /// checked before side codes, and sides that AllowedResizeSides forbids are never returned.
    /// </summary>
    private int ResizeHit(Point p)
    {
        int w = Width, h = Height;
        int grip = S(8), corner = S(13);
        bool lo0 = p.Y < corner;
        bool hi0 = p.Y >= h - corner;
        bool lo1 = p.X < corner;
        bool hi1 = p.X >= w - corner;
        var (canLeft, canRight, canTop, canBottom) = AllowedResizeSides();
        bool L = canLeft  && p.X < grip;
        bool R = canRight && !(p.X < w - grip);
        bool T = canTop   && p.Y < grip;
        bool B = canBottom && !(p.Y < h - grip);
        // Each corner square counts only when both of its sides may resize. Otherwise the point
        // falls back to whichever single edge band it is in.
        if (canTop    && canLeft  && lo1 && lo0) { L = true; T = true; }
        if (canTop    && canRight && hi1 && lo0) { R = true; T = true; }
        if (canBottom && canLeft  && lo1 && hi0) { L = true; B = true; }
        if (canBottom && canRight && hi1 && hi0) { R = true; B = true; }
        if (T && L) return HTTOPLEFT;
        if (T && R) return HTTOPRIGHT;
        if (B && L) return HTBOTTOMLEFT;
        if (B && R) return HTBOTTOMRIGHT;
        if (L) return HTLEFT;
        if (R) return HTRIGHT;
        if (T) return HTTOP;
        if (B) return HTBOTTOM;
        return HTCLIENT;
    }

    /// <summary>
    /// A pinned window may resize on every side. A popover cannot resize on any side that lies
    /// within S(8)+S(3) pixels of the working-area edge, so that edge stays anchored.
    /// </summary>
    private (bool left, bool right, bool top, bool bottom) AllowedResizeSides()
    {
        if (_mode == NestMode.Pinned) return (true, true, true, true);
        Rectangle wa = ScreenOfWindow().WorkingArea;
        int tol = S(8) + S(3);
        bool atLeft = Math.Abs(Location.X - wa.Left) <= tol;
        bool atRight = Math.Abs((Location.X + Width) - wa.Right) <= tol;
        bool atTop = Math.Abs(Location.Y - wa.Top) <= tol;
        bool atBottom = Math.Abs((Location.Y + Height) - wa.Bottom) <= tol;
        return (!atLeft, !atRight, !atTop, !atBottom);
    }

    /// <summary>
    /// During a live drag, layout is refreshed on every resize so the contents track the frame
    /// instead of waiting for the drag to end.
    /// </summary>
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (_sizeMoving && IsHandleCreated) UpdateLayoutAndSize(null);
    }

    internal bool IsHeaderBlankPublic(Point p) => IsHeaderBlank(p);

    /// <summary>
    /// Returns true only for empty parts of the header or tab strip. WndProc reports those as
    /// caption, so dragging them moves the window while buttons, tabs and search keep their clicks.
    /// </summary>
    private bool IsHeaderBlank(Point p)
    {
        // While the window is hidden or fading, or while the folder view is shown, no part of the
        // window counts as a drag area.
        if (!Visible || _fadingOut || _folder.Visible) return false;
        if (p.X < 0 || p.X >= Width || p.Y < 0) return false;
        int cap = S(13) + S(34);
        bool inHead = p.Y >= 0 && p.Y < cap;
        // The tab strip counts as header only when boxes are not shown, and then its plus button
        // and group tabs are still excluded.
        bool inTabs = !_showBoxes && p.Y >= _tabContainer.Top && p.Y < _tabContainer.Bottom;
        if (!inHead && !inTabs) return false;

        if (_pinHeaderRect.Contains(p) || _menuRect.Contains(p) || _filesHeaderRect.Contains(p))
            return false;
        if (_searchRect.Contains(p) || _searchBtnRect.Contains(p)) return false;
        if (_pageRects.Any(r => r.Contains(p))) return false;
        if (_showBoxes && _openBox != null
            && (_pageBackRect.Contains(p) || _pageTitleRect.Contains(p)))
            return false;
        if (inTabs)
        {
            if (_plusRect.Contains(p)) return false;
            if (_groupTabRects.Any(r => r.Contains(p))) return false;
        }
        return true;
    }

    /// <summary>
    /// The screen coordinates are packed as two 16-bit words. Casting each to short keeps negative
    /// values on monitors left of or above the primary: a low word of 0xFFF6 becomes -10.
    /// </summary>
    private Point ClientFromLParam(nint lp)
    {
        long v = lp.ToInt64();
        int sx = (short)(v & 0xFFFF);
        int sy = (short)((v >> 16) & 0xFFFF);
        return PointToClient(new Point(sx, sy));
    }

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            // Resize edges take priority over header dragging, and any other point falls through
            // to default handling as client area.
            case WM_NCHITTEST:
            {
                Point cp = ClientFromLParam(m.LParam);
                int rh = ResizeHit(cp);
                if (rh != HTCLIENT) { m.Result = (nint)rh; return; }
                if (IsHeaderBlank(cp)) { m.Result = (nint)HTCAPTION; return; }
                break;
            }
            case WM_NCLBUTTONDOWN:
                _ncDownHit = m.WParam.ToInt32();
                // This test relies on the hit codes from HTLEFT through HTBOTTOMRIGHT being
                // consecutive values. Each code is mapped to an edge value that is OR-ed with
                // SC_SIZE, and releasing capture first lets the system sizing loop take over the
                // mouse.
                if (_ncDownHit >= HTLEFT && _ncDownHit <= HTBOTTOMRIGHT)
                {
                    int edge = _ncDownHit == HTLEFT ? 0xF001
                               : _ncDownHit == HTRIGHT ? 0xF002
                               : _ncDownHit == HTTOP ? 0xF003
                               : _ncDownHit == HTTOPLEFT ? 0xF004
                               : _ncDownHit == HTTOPRIGHT ? 0xF005
                               : _ncDownHit == HTBOTTOM ? 0xF006
                               : _ncDownHit == HTBOTTOMLEFT ? 0xF007
                               : 0xF008;
                    ReleaseCaptureNest();
                    SendMessageNest(Handle, 0x0112, SC_SIZE | edge, nint.Zero);
                    m.Result = nint.Zero;
                    return;
                }
                break;
            case 0x00A3:
                // When wParam equals 2, the pinned state is toggled and default processing is
                // skipped.
                if (m.WParam.ToInt32() == 2) { TogglePin(); return; }
                break;
            // Records whether this is a header drag and the size it started with;
            // WM_WINDOWPOSCHANGING uses both. Starting to drag a popover by its header pins it.
            case WM_ENTERSIZEMOVE:
                _sizeMoving = true;
                _moveOnly = _ncDownHit == HTCAPTION;
                _moveStartSize = Size;
                _folder.Resizing = true;
                if (_mode == NestMode.Popover && _ncDownHit == HTCAPTION) PinFromDrag();
                break;
            // Clears the drag state before OnSizeMoveEnded runs, so its UpdateLayoutAndSize is not
            // treated as part of a drag.
            case WM_EXITSIZEMOVE:
                _sizeMoving = false;
                _moveOnly = false;
                _moveStartSize = Size.Empty;
                _folder.Resizing = false;
                _folder.ResizeSettled();
                OnSizeMoveEnded();
                break;
            case WM_GETMINMAXINFO:
            {
                var mmi = Marshal.PtrToStructure<NestMinMaxInfo>(m.LParam);
                Rectangle wa = ScreenOfWindow().WorkingArea;
                // The minimum size is S(377) on both axes. The maximum is the working area unless
                // _promo is set.
                int min = S(377);
                mmi.minTrackSize = new NestPoint { x = min, y = min };
                mmi.maxTrackSize = _promo
                    ? new NestPoint { x = 6000, y = 6000 }
                    : new NestPoint { x = wa.Width, y = wa.Height };
                Rectangle s = ScreenOfWindow().Bounds;
                mmi.maxSize = new NestPoint { x = wa.Width, y = wa.Height };
                // The maximized position is given relative to the monitor's bounds, so a maximized
                // window fills only the working area.
                mmi.maxPosition = new NestPoint { x = wa.Left - s.Left, y = wa.Top - s.Top };
                Marshal.StructureToPtr(mmi, m.LParam, false);
                return;
            }
            case WM_SYSCOMMAND:
            {
                int sc = m.WParam.ToInt32() & SC_MASK;
                // Maximize is refused, and restore is refused unless the window is minimized, so
                // only restoring from minimized gets through.
                if (sc == SC_MAXIMIZE
                    || (sc == SC_RESTORE && WindowState != FormWindowState.Minimized))
                {
                    m.Result = nint.Zero;
                    return;
                }
                break;
            }
            case WM_WINDOWPOSCHANGING:
                // During a header drag, any size the system proposes is replaced with the starting
                // size, so the window moves without resizing.
                if (_sizeMoving && _moveOnly && !_moveStartSize.IsEmpty)
                {
                    var pos = Marshal.PtrToStructure<NestWindowPos>(m.LParam);
                    if (pos.cx != _moveStartSize.Width || pos.cy != _moveStartSize.Height)
                    {
                        pos.cx = _moveStartSize.Width;
                        pos.cy = _moveStartSize.Height;
                        Marshal.StructureToPtr(pos, m.LParam, false);
                    }
                }
                break;
            case WM_DPICHANGED:
            {
                // Applies the rectangle the system suggests for the new DPI, then relayouts for
                // the monitor the window is now on.
                var suggested = Marshal.PtrToStructure<NestRect>(m.LParam);
                SetWindowPos(Handle, nint.Zero,
                    suggested.left, suggested.top,
                    suggested.right - suggested.left,
                    suggested.bottom - suggested.top,
                    SWP_NOZORDER | SWP_NOACTIVATE);
                UpdateLayoutAndSize(Screen.FromHandle(Handle));
                Invalidate();
                m.Result = nint.Zero;
                return;
            }
            case 0x007E:
                OnDisplayChanged();
                break;
            // Returning 1 reports the background as erased, which skips the default erase.
            case WM_ERASEBKGND:
                m.Result = (nint)1;
                return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// Returns the DPI scale factor, where 1.0 means 96 DPI, for the given monitor. A debug
    /// override wins first. Next comes the effective DPI of the monitor found at the screen's
    /// centre, so 144 DPI gives 1.5. Any failure falls back to MonoDpi.Of.
    /// </summary>
    private double ScaleFor(Screen sc)
    {
        double? dbg = DebugUiScale();
        if (dbg != null) return dbg.Value;
        try
        {
            Rectangle b = sc.Bounds;
            var pt = new NestPoint { x = b.Left + b.Width / 2, y = b.Top + b.Height / 2 };
            nint hm = MonitorFromPoint(pt, MONITOR_DEFAULTTONEAREST);
            if (hm != nint.Zero
                && GetDpiForMonitor(hm, MDT_EFFECTIVE_DPI, out uint dx, out _) == 0
                && dx > 0)
                return dx / 96.0;
        }
        catch { }
        return MonoDpi.Of(this) / 96.0;
    }

    /// <summary>
    /// Reacts when displays are added, removed or changed. If the monitor the window was pinned to
    /// is gone, pinning is cleared and saved, and a visible window is switched to popover and
    /// hidden. Otherwise a visible pinned window is re-placed from its saved DIP values at the
    /// monitor's current scale.
    /// </summary>
    private void OnDisplayChanged()
    {
        if (IsDisposed || !IsHandleCreated) return;
        var cfg = NestCfg;
        if (!cfg.NestPinned) return;
        Screen? pinned = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == cfg.NestPinScreen);
        if (pinned == null)
        {
            cfg.NestPinned = false;
            SaveNestConfig();
            if (Visible)
            {
                EnterMode(NestMode.Popover);
                HideNestNow();
            }
            return;
        }
        if (Visible && _mode == NestMode.Pinned)
        {
            UpdateLayoutAndSize(pinned);
            Location = PinnedLocation(pinned);
            Invalidate();
        }
    }

    /// <summary>
    /// Draws the pin glyph around the centre of r: a head rectangle, a crossbar under it and a
    /// needle down to the bottom. When unpinned the whole glyph is rotated 45 degrees.
    /// </summary>
    private void DrawPin(Graphics g, Rectangle r, bool pinned)
    {
        Color col = pinned ? NestTokens.TextPrimary : NestTokens.TextSecondary;
        float s = S(13);
        float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f;
        var st = g.Save();
        var old = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TranslateTransform(cx, cy);
        if (!pinned) g.RotateTransform(45f);
        using (var pen = new Pen(col, Math.Max(1f, S(1))))
        {
            float hy = -s / 2f;
            float hw = s * 0.30f;
            g.DrawRectangle(pen, -hw, hy, hw * 2f, s * 0.30f);
            g.DrawLine(pen, -s * 0.20f, hy + s * 0.30f, s * 0.20f, hy + s * 0.30f);
            g.DrawLine(pen, 0, hy + s * 0.30f, 0, s / 2f);
        }
        g.SmoothingMode = old;
        g.Restore(st);
    }

    /// <summary>
    /// Moves the real cursor to the point and sends the given number of synthetic left clicks,
    /// waiting 60 ms after each one.
    /// </summary>
    private void RealClickAt(Point screen, int clicks)
    {
        Cursor.Position = screen;
        for (int i = 0; i < clicks; i++)
        {
            mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, nuint.Zero);
            mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, nuint.Zero);
            Thread.Sleep(60);
        }
    }

    private static string PinTestLog => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenithWorkspace", "nest_pin_test.log");

    /// <summary>
    /// Any failure to write the log is ignored, so logging never interrupts a test.
    /// </summary>
    private static void PinLog(string s)
    {
        try
        {
            File.AppendAllText(PinTestLog, $"{DateTime.Now:HH:mm:ss.fff} {s}{Environment.NewLine}");
        }
        catch { }
    }

    private string StateText()
    {
        var cfg = NestCfg;
        return $"mode={_mode} 显示={Visible} 位置={Location} 尺寸={Size} | "
            + $"cfg固定={cfg.NestPinned} 屏={cfg.NestPinScreen} "
            + $"固定位置dip=({cfg.NestPinXDip},{cfg.NestPinYDip}) 固定尺寸dip={cfg.NestPinWidthDip}x{cfg.NestPinHeightDip} "
            + $"弹出尺寸dip={cfg.NestPopWidthDip}x{cfg.NestPopHeightDip}";
    }

    /// <summary>
    /// Runs the steps one after another, each on its own one-shot timer. A step's delay counts from
    /// when the previous step finished, with a minimum of 1 ms. Each timer is stopped and disposed
    /// before its action runs. An exception is logged and the chain still moves on to the next
    /// step.
    /// </summary>
    private static void RunChain(List<(int ms, Action act)> steps, int i)
    {
        if (i >= steps.Count) return;
        var t = new System.Windows.Forms.Timer { Interval = Math.Max(1, steps[i].ms) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            t.Dispose();
            try { steps[i].act(); }
            catch (Exception ex) { NestWindow.DebugLogLine("2.42 测试异常：" + ex.Message); }
            RunChain(steps, i + 1);
        };
        t.Start();
    }

    /// <summary>
    /// Only the first call records a snapshot, so repeated calls keep the state from before the
    /// test began.
    /// </summary>
    private static void TakeStartSnapshot()
    {
        if (_startSnap.HasValue) return;
        var cfg = NestCfg;
        var n = Instance;
        _startSnap = (cfg.NestPinned, n.Visible, cfg.NestPopWidthDip, cfg.NestPopHeightDip,
            cfg.NestPinWidthDip, cfg.NestPinHeightDip, cfg.NestPinXDip, cfg.NestPinYDip, cfg.NestPinScreen);
        PinLog("测试开始快照：" + n.StateText());
    }

    private static string FeelDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");

    internal static void FeelLog(string s) => AppendFeel("nest_feel.log", s);
    private static void AuditLog(string s) => AppendFeel("feel_audit.log", s);

    /// <summary>
    /// Write failures are sent to the debug log instead of being thrown.
    /// </summary>
    private static void AppendFeel(string file, string s)
    {
        try
        {
            File.AppendAllText(Path.Combine(FeelDir, file),
                $"{DateTime.Now:HH:mm:ss.fff} {s}{Environment.NewLine}");
        }
        catch (Exception ex) { NestWindow.DebugLogLine("2.49 feel 日志写入失败 " + file + "：" + ex.Message); }
    }

    /// <summary>
    /// Returns the step response of an underdamped spring with damping ratio 0.82 and natural
    /// frequency omega in radians per second. At t = 0 it returns 0, and it rises toward 1,
    /// possibly overshooting briefly.
    /// </summary>
    private static double SpringStep(double tMs, double omega)
    {
        double t = tMs / 1000.0;
        double wd = omega * Math.Sqrt(1 - 0.82 * 0.82);
        double c = 0.82 / Math.Sqrt(1 - 0.82 * 0.82);
        double e = Math.Exp(-0.82 * omega * t);
        return 1 - e * (Math.Cos(wd * t) + c * Math.Sin(wd * t));
    }

    /// <summary>
    /// Returns a placeholder label when there is no foreground window and a fixed label when it is
    /// this window; otherwise it returns DbgClass for the foreground handle.
    /// </summary>
    private static string FgName()
    {
        nint fg = GetForegroundWindow();
        if (fg == nint.Zero) return "(无)";
        if (_instance != null && !_instance.IsDisposed && fg == _instance.Handle) return "猫窝";
        return DbgClass(fg);
    }

    /// <summary>
    /// Merges both timestamp lists, skipping any null list, sorts them and returns the largest gap
    /// between neighbours. For example, 0, 16 and 50 give 34. With fewer than two stamps it returns
    /// 0.
    /// </summary>
    private static double MaxGap(List<double> a, List<double> b)
    {
        var all = new List<double>();
        if (a != null) all.AddRange(a);
        if (b != null) all.AddRange(b);
        all.Sort();
        double m = 0;
        for (int i = 1; i < all.Count; i++) m = Math.Max(m, all[i] - all[i - 1]);
        return m;
    }

    /// <summary>
    /// Returns the middle gap between sorted neighbouring stamps, taking the upper one when the
    /// count is even. For example, gaps 16 and 34 give 34. With no gaps it returns 0.
    /// </summary>
    private static double MedGap(List<double> a, List<double> b)
    {
        var all = new List<double>();
        if (a != null) all.AddRange(a);
        if (b != null) all.AddRange(b);
        all.Sort();
        var gaps = new List<double>();
        for (int i = 1; i < all.Count; i++) gaps.Add(all[i] - all[i - 1]);
        if (gaps.Count == 0) return 0;
        gaps.Sort();
        return gaps[gaps.Count / 2];
    }

    /// <summary>
    /// Renders the whole window through DbgPrintWindow into a 32-bit bitmap and saves it as PNG.
    /// Failures are written to the feel log.
    /// </summary>
    private static void FeelShot(NestWindow inst, string dir, string name)
    {
        try
        {
            using var bmp = new Bitmap(inst.Width, inst.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g2 = Graphics.FromImage(bmp))
            {
                nint hdc = g2.GetHdc();
                try { DbgPrintWindow(inst.Handle, hdc, PW_RENDERFULLCONTENT); }
                finally { g2.ReleaseHdc(hdc); }
            }
            bmp.Save(Path.Combine(dir, name), System.Drawing.Imaging.ImageFormat.Png);
            FeelLog($"截图 {name} 尺寸={inst.Size}");
        }
        catch (Exception ex) { FeelLog("截图失败：" + ex.Message); }
    }

    /// <summary>
    /// Adds two steps to the chain. The first resets the timing fields, records the start time as
    /// the first paint stamp, runs the action and stores how long the call took. The second runs
    /// after waitMs, logs the gaps and frame count from the collected stamps, and then sets both
    /// lists to null.
    /// </summary>
    private static void AddMeasure(List<(int ms, Action act)> steps, string item,
        Action act, int waitMs)
    {
        steps.Add((0, () =>
        {
            _auditItem = item;
            _dbgFirstMs = -1; _dbgShowMs = -1; _dbgHideMs = -1;
            _feelPaints = new List<double>();
            _feelTicks = new List<double>();
            double t0 = FeelClock.Elapsed.TotalMilliseconds;
            _feelPaints.Add(t0);
            try { act(); } catch (Exception ex) { AuditLog($"异常 {item}: {ex.Message}"); }
            _auditCallMs = FeelClock.Elapsed.TotalMilliseconds - t0;
        }));
        steps.Add((waitMs, () =>
        {
            double mg = MaxGap(_feelPaints, _feelTicks);
            double mdg = MedGap(_feelPaints, _feelTicks);
            int frames = _feelTicks?.Count ?? 0;
            AuditLog($"AUDIT item={item} call={_auditCallMs:F1} first={_dbgFirstMs:F1} "
                + $"anim={_dbgShowMs:F1} hide={_dbgHideMs:F1} maxgap={mg:F1} med={mdg:F1} frames={frames} "
                + $"fg={FgName()}");
            _feelPaints = null;
            _feelTicks = null;
        }));
    }
}
