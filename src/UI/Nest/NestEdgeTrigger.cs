/*
 * Shows a thin capsule window on the left or right edge of a chosen screen, centred at a stored
 * fraction of that screen's working-area height. Refresh reads NestEdge from the shared config.
 * "top" switches on NestTopHandle and hides the capsule, and any other value hides both. Hovering
 * for the dwell time, or clicking without dragging, calls NestWindow.ToggleFromEdge. Dragging
 * moves the capsule along the edge and saves the new fraction. The Debug methods temporarily
 * change the shared config, place or drag the handle, log and capture screenshots on one-shot
 * timers, and then write the old values back.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Files;
using WinForms = System.Windows.Forms;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// 猫窝的屏幕边缘把手（设置 → 猫窝 → 把手位置）：左 / 右边缘一根竖胶囊，
/// 鼠标停够 NestEdgeDwellMs 或单击就从这条边唤出猫窝，按住可沿边上下拖（位置按工作区高度的比例存）。
/// 选「顶部」时不显示把手，改由屏幕顶部的灵动岛（<see cref="NestTopHandle"/>）接管；「关闭」两者都不显示。
/// </summary>
internal static class NestEdgeTrigger
{
    /// <summary>
    /// The handle is created on the first left or right Refresh and reused afterwards. Other edge
    /// values only hide it; they never dispose it.
    /// </summary>
    private static HandleForm? _handle;

    private static ZenithConfig Cfg => ConfigurationService.CurrentConfig;

    /// <summary>
    /// A null setting counts as "off". Lower-casing lets "Left" or "RIGHT" match.
    /// </summary>
    private static string Edge => (Cfg.NestEdge ?? "off").ToLowerInvariant();

    /// <summary>按当前设置摆放 / 收起把手，并开关顶部灵动岛。</summary>
    public static void Refresh()
    {
        string edge = Edge;
        // This is called on every Refresh and passes true only for "top", so switching to any
        // other edge turns the top handle off.
        NestTopHandle.Refresh(edge == "top");
        if (edge is "left" or "right")
        {
            // Place runs on every Refresh, so changes to the screen, fraction or length take
            // effect immediately.
            _handle ??= new HandleForm();
            _handle.Place();
            if (!_handle.Visible) _handle.Show();
        }
        else if (_handle is { IsDisposed: false, Visible: true }) _handle.Hide();
    }

    /// <summary>把手所在的屏：设置里记下的屏，没接着就用主屏。</summary>
    public static Screen TargetScreen() =>
        Screen.AllScreens.FirstOrDefault(s => string.Equals(s.DeviceName, Cfg.NestEdgeScreen, StringComparison.OrdinalIgnoreCase))
        ?? Screen.PrimaryScreen ?? Screen.AllScreens[0];

    /// <summary>把手中心的屏幕 y（收纳动效往这里飞）。</summary>
    public static int HandleCenterY()
    {
        // The fraction is clamped to 0.05..0.95 of the working area. With the area's top at 0, a
        // height of 1040 and fraction 0.5, the result is 520. A stored 0 gives 52.
        var wa = TargetScreen().WorkingArea;
        double frac = Math.Max(0.05, Math.Min(0.95, Cfg.NestEdgeYFrac));
        return wa.Top + (int)Math.Round(wa.Height * frac);
    }

    /// <summary>收纳动效落地：把手亮一下，告诉用户盒子进了这里。</summary>
    public static void Pulse()
    {
        // Only a visible left or right handle pulses. With "top" or "off" this does nothing.
        if (_handle is { IsDisposed: false, Visible: true }) _handle.Pulse();
    }

    // ---------- 自测 ----------

    private static void Log(string dir, string line)
    {
        // Lines are appended to a file in dir, which is not created here. Write errors are
        // ignored.
        try { File.AppendAllText(Path.Combine(dir, "nest_edge_handle.log"), $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}"); }
        catch { }
    }

    private static void Shot(string dir, string name)
    {
        var h = _handle;
        if (h == null || h.IsDisposed || !h.Visible) { Log(dir, name + " 没有把手可截"); return; }
        try
        {
            // The capture is the handle plus 40 px on every side, so a 6×80 handle gives an 86×160
            // PNG.
            var r = Rectangle.Inflate(h.Bounds, 40, 40);
            using var bmp = new Bitmap(r.Width, r.Height);
            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
            bmp.Save(Path.Combine(dir, name), System.Drawing.Imaging.ImageFormat.Png);
        }
        catch (Exception ex) { Log(dir, name + " 截图失败：" + ex.Message); }
    }

    private static void After(int ms, Action a)
    {
        // This is a one-shot UI-thread timer. The interval is at least 1 ms because a WinForms
        // Timer needs a positive interval. The timer stops and disposes itself before running the
        // action, and any exception from the action is swallowed.
        var t = new WinForms.Timer { Interval = Math.Max(1, ms) };
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); try { a(); } catch { } };
        t.Start();
    }

    /// <summary>edgehandle=left|right [frac=0.3]：按给定边和位置摆一次把手，记下矩形并截图，1.5 秒后写回原设置。</summary>
    public static void DebugPlacementTest(string dir, string text)
    {
        // cfg is the shared CurrentConfig object, so the test values are seen by everything that
        // reads Cfg until the 1.5 s restore. This test never saves them.
        var cfg = Cfg;
        string oldEdge = cfg.NestEdge;
        double oldFrac = cfg.NestEdgeYFrac;
        // Both "=" and ":" are accepted. Without a matching edge the test uses "right". frac is
        // parsed with the invariant culture, so "0.3" works under any locale. An unparsable frac
        // leaves the stored fraction unchanged.
        var m = Regex.Match(text, @"edgehandle[=:](left|right)");
        var f = Regex.Match(text, @"frac[=:]([0-9.]+)");
        cfg.NestEdge = m.Success ? m.Groups[1].Value : "right";
        if (f.Success && double.TryParse(f.Groups[1].Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var frac)) cfg.NestEdgeYFrac = frac;
        Refresh();
        var sc = TargetScreen();
        Log(dir, $"摆放 边={cfg.NestEdge} 比例={cfg.NestEdgeYFrac:0.###} 屏={sc.DeviceName} 工作区={sc.WorkingArea} 把手={_handle?.Bounds} 中心y={HandleCenterY()} 长度dip={cfg.NestEdgeHandleLenDip}");
        // The 600 ms delay lets the handle paint before the screen is captured.
        After(600, () => Shot(dir, "snapshot_edgehandle_" + cfg.NestEdge + ".png"));
        After(1500, () =>
        {
            cfg.NestEdge = oldEdge;
            cfg.NestEdgeYFrac = oldFrac;
            Refresh();
            Log(dir, "已写回 边=" + oldEdge);
        });
    }

    /// <summary>edgehandledrag：沿边把把手拖到 20% 再拖到 70%，核对存下的比例，最后写回。</summary>
    public static void DebugDragTest(string dir)
    {
        var cfg = Cfg;
        string oldEdge = cfg.NestEdge;
        double oldFrac = cfg.NestEdgeYFrac;
        // Any edge other than left or right is switched to "right" so that a handle exists to
        // drag.
        if (Edge is not ("left" or "right")) { cfg.NestEdge = "right"; Refresh(); }
        var h = _handle;
        if (h == null) { Log(dir, "拖动测试：没有把手"); return; }
        var wa = TargetScreen().WorkingArea;
        Log(dir, $"拖动前 把手={h.Bounds} 比例={cfg.NestEdgeYFrac:0.###}");
        // The targets are 20% and 70% of the working area. With a height of 1040 the first centre
        // is top + 208. DragTo clamps that value and saves it, so the logged fraction shows what
        // was stored.
        After(300, () => { h.DragTo(wa.Top + (int)(wa.Height * 0.2)); Log(dir, $"拖到 20% 把手={h.Bounds} 存下比例={cfg.NestEdgeYFrac:0.###}"); Shot(dir, "snapshot_edgehandle_drag20.png"); });
        After(900, () => { h.DragTo(wa.Top + (int)(wa.Height * 0.7)); Log(dir, $"拖到 70% 把手={h.Bounds} 存下比例={cfg.NestEdgeYFrac:0.###}"); Shot(dir, "snapshot_edgehandle_drag70.png"); });
        After(1600, () =>
        {
            cfg.NestEdge = oldEdge;
            cfg.NestEdgeYFrac = oldFrac;
            // DragTo already persisted the test fractions, so the restored values are saved again.
            ConfigurationService.Save(cfg);
            Refresh();
            Log(dir, "拖动测试结束，已写回");
        });
    }

    /// <summary>edgesim=：按把手被停留触发的同一条路径唤出猫窝（不需要真鼠标）。</summary>
    public static void DebugEdgeSim()
    {
        // Any edge other than "left", including "top" and "off", is simulated as "right".
        string edge = Edge is "left" ? "left" : "right";
        NestWindow.ToggleFromEdge(edge, HandleCenterY());
    }

    // ---------- 把手窗 ----------

    private sealed class HandleForm : WinForms.Form
    {
        /// <summary>
        /// The width is in device-independent pixels and is converted to pixels through S.
        /// </summary>
        private const int WidthDip = 6;
        private readonly WinForms.Timer _dwell = new();
        /// <summary>
        /// The timer ticks about 60 times a second, repainting for the 700 ms of a pulse.
        /// </summary>
        private readonly WinForms.Timer _pulse = new() { Interval = 16 };
        private readonly Stopwatch _pulseClock = new();
        /// <summary>
        /// _pressed holds while the left button is down. _dragged is set once the pointer moves
        /// past the system drag height during that press.
        /// </summary>
        private bool _hover, _pressed, _dragged;
        private int _pressY, _pressTop;

        public HandleForm()
        {
            FormBorderStyle = WinForms.FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = WinForms.FormStartPosition.Manual;
            TopMost = true;
            Cursor = WinForms.Cursors.Hand;
            // The dwell fires once. It opens only if the pointer is still over the handle, no
            // press is in progress and the nest is not already open, so a dwell never closes the
            // nest.
            _dwell.Tick += (_, _) => { _dwell.Stop(); if (_hover && !_pressed && !NestWindow.Instance.IsOpen) Open(); };
            // After 700 ms the clock is stopped and reset, so IsRunning becomes false and the
            // final Recolor returns to the idle colour.
            _pulse.Tick += (_, _) => { if (_pulseClock.ElapsedMilliseconds > 700) { _pulse.Stop(); _pulseClock.Reset(); } Recolor(); };
        }

        protected override bool ShowWithoutActivation => true;

        protected override WinForms.CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Unlike Rim, this window is not click-through, so it receives the hover, press
                // and drag input.
                cp.ExStyle |= 0x80 | 0x08000000;   // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
                return cp;
            }
        }

        /// <summary>
        /// Converts DIPs to pixels using the debug UI scale when one is set, otherwise DPI/96. At
        /// 144 DPI, 6 DIP becomes 9 px.
        /// </summary>
        private int S(double v) => (int)Math.Round(v * (NestWindow.DebugUiScale() ?? MonoDpi.Of(this) / 96.0));

        /// <summary>
        /// This shadows the outer Edge, mapping every value except "left" to "right".
        /// </summary>
        private string Edge => NestEdgeTrigger.Edge == "left" ? "left" : "right";

        /// <summary>按设置放到目标屏的边上：竖直中心 = 工作区高度 × 比例。</summary>
        public void Place()
        {
            var sc = TargetScreen();
            // The handle length is at least 21 DIP.
            int w = S(WidthDip), len = S(Math.Max(21, Cfg.NestEdgeHandleLenDip));
            // x uses the screen's full Bounds, so the handle hugs the physical edge. The vertical
            // position comes from the working area through HandleCenterY.
            int x = Edge == "left" ? sc.Bounds.Left : sc.Bounds.Right - w;
            int y = HandleCenterY() - len / 2;
            Bounds = new Rectangle(x, y, w, len);
            // A corner radius of half the width gives fully rounded capsule ends.
            using (var path = FinderTheme.Round(new RectangleF(0, 0, w, len), w / 2f))
                Region = new Region(path);
            Recolor();
        }

        private void Recolor()
        {
            bool dark = NestTokens.Dark;
            Color idle = dark ? Color.FromArgb(150, 150, 158) : Color.FromArgb(120, 120, 128);
            // p = sin(progress·π) rises from 0 to 1 at 350 ms and falls back to 0 at 700 ms. At
            // 175 ms it is about 0.71.
            double p = _pulseClock.IsRunning ? Math.Sin(Math.Min(1, _pulseClock.ElapsedMilliseconds / 700.0) * Math.PI) : 0;
            var c = _hover || _pressed ? NestTokens.Accent : idle;
            if (p > 0) c = FinderTheme.Blend(c, NestTokens.Accent, (float)p);
            BackColor = Color.FromArgb(255, c);
            // With auto-hide on, the handle dims to 0.25 only when idle, not pressed and not
            // pulsing.
            Opacity = Cfg.NestEdgeAutoHide && !_hover && !_pressed && p <= 0 ? 0.25 : 0.9;
        }

        public void Pulse()
        {
            _pulseClock.Restart();
            _pulse.Start();
        }

        /// <summary>
        /// A dwell opens at the handle's centre, whereas a click uses the cursor's y.
        /// </summary>
        private void Open() => NestWindow.ToggleFromEdge(Edge, Top + Height / 2);

        /// <summary>沿边拖到 centerY（夹在工作区内），并把位置比例存进设置。</summary>
        public void DragTo(int centerY)
        {
            var wa = TargetScreen().WorkingArea;
            // The handle is clamped to stay inside the working area. With the area at 0..1040,
            // height 80 and centerY 20, y becomes 0.
            int y = Math.Max(wa.Top, Math.Min(centerY - Height / 2, wa.Bottom - Height));
            Top = y;
            var cfg = Cfg;
            // The stored fraction is the clamped centre, rounded to three decimals. In the
            // previous example, 40/1040 is stored as 0.038, which HandleCenterY later raises to
            // 0.05. Math.Max guards against dividing by zero.
            cfg.NestEdgeYFrac = Math.Round((y + Height / 2.0 - wa.Top) / Math.Max(1, wa.Height), 3);
            ConfigurationService.Save(cfg);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Recolor();
            int ms = Cfg.NestEdgeDwellMs;
            // A dwell time of zero or less disables hover opening, leaving only a click.
            if (ms > 0) { _dwell.Interval = ms; _dwell.Start(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            // Leaving the handle cancels any pending dwell.
            _dwell.Stop();
            Recolor();
        }

        protected override void OnMouseDown(WinForms.MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != WinForms.MouseButtons.Left) return;
            _pressed = true;
            _dragged = false;
            // Screen coordinates are used because the form moves under the cursor while dragging,
            // so client coordinates would drift.
            _pressY = WinForms.Cursor.Position.Y;
            _pressTop = Top;
            // A press cancels the dwell so a drag never also opens the nest.
            _dwell.Stop();
            Recolor();
        }

        protected override void OnMouseMove(WinForms.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_pressed) return;
            int dy = WinForms.Cursor.Position.Y - _pressY;
            // Movement smaller than the system drag height still counts as a click. Once past it,
            // the rest of this press is a drag.
            if (!_dragged && Math.Abs(dy) < WinForms.SystemInformation.DragSize.Height) return;
            _dragged = true;
            var wa = TargetScreen().WorkingArea;
            // The handle only moves while dragging. Saving the fraction waits for mouse up.
            Top = Math.Max(wa.Top, Math.Min(_pressTop + dy, wa.Bottom - Height));
        }

        protected override void OnMouseUp(WinForms.MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!_pressed) return;
            _pressed = false;
            // A drag re-clamps and saves through DragTo. A click toggles the nest at the cursor's
            // y.
            if (_dragged) DragTo(Top + Height / 2);
            else NestWindow.ToggleFromEdge(Edge, WinForms.Cursor.Position.Y);
            Recolor();
        }

        protected override void Dispose(bool disposing)
        {
            // Both timers are disposed with the form.
            if (disposing) { _dwell.Dispose(); _pulse.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
