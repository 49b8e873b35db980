/*
 * Plays a short cat animation in a borderless layered window placed on the island rectangle that
 * NestTopHandle reports. A run starts from OnIslandTick when the card opens automatically (PopIn,
 * PopLook, PopOut, then possibly Sad) or from TryNap (SleepIn then Sleep). All state is static and
 * driven by one 40 ms WinForms timer. On each Tick the frame position of the current Clip
 * advances, the state may change, and the scaled frame is pushed to CatWindow. Leaving goes
 * through PopOut or Fade, and Finish stops the timer, hides the window and returns the pet through
 * LeaveIsland. DebugStart starts a run and saves three screenshots.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.UI.Notes;
using Timer = System.Windows.Forms.Timer;

namespace VelteRix.Prototype.UI.Nest;

internal static class IslandCat
{
    /// <summary>
    /// Created on first Begin and reused for every later run.
    /// </summary>
    private static CatWindow _w;
    private static St _st = St.None;
    private static Clip _clip = CPopIn;
    /// <summary>
    /// Fractional frame index; it is rounded only when the frame is fetched.
    /// </summary>
    private static double _pos;
    /// <summary>
    /// +1 or -1; only ping-pong clips reverse it.
    /// </summary>
    private static int _dir = 1;
    /// <summary>
    /// Set when a non-looping clip reaches its last frame; the state switch uses it to move on.
    /// </summary>
    private static bool _done;
    /// <summary>
    /// Time of the last Set; PopLook uses it for its 30 s limit.
    /// </summary>
    private static long _stAt;
    private static double _alpha = 1;
    /// <summary>
    /// Marks a nap run. Naps survive the card closing, never turn Sad, and the flag is passed to
    /// LeaveIsland.
    /// </summary>
    private static bool _nap;
    /// <summary>
    /// Previous card state, used to react only to the open and close edges.
    /// </summary>
    private static bool _cardWasOn;
    private static GeniusPetWindow _pet;
    private static bool _hooked;
    private static readonly Timer _t = new() { Interval = 40 };
    /// <summary>
    /// Until this time, user input does not end a sleep; only DebugStart sets it.
    /// </summary>
    private static long _dbgHoldUntil;

    /// <summary>
    /// Each clip gives an action name, its first and last frame, whether it loops and whether it
    /// ping-pongs.
    /// </summary>
    private static readonly Clip CPopIn   = new("islandpop", 26, 60, false);
    private static readonly Clip CPopLook = new("islandpop", 60, 100, true, true);
    private static readonly Clip CPopOut  = new("islandpop", 100, 113, false);
    private static readonly Clip CSad     = new("islandsad", 24, 84, true, true);
    private static readonly Clip CSleepIn = new("islandsleep", 34, 74, false);
    private static readonly Clip CSleep   = new("islandsleep", 75, 119, true);

    /// <summary>
    /// All three conditions must hold, and Tick rechecks them on every frame.
    /// </summary>
    private static bool Allowed => IslandSettings.CatInteract && NestTopHandle.Enabled && PetFrames.Available;
    internal static bool Busy => _st != St.None;

    // 岛空闲且桌绒能过来时跑过来打盹
    // 等概率：不是每次都来。
    internal static bool TryNap(GeniusPetWindow pet)
    {
        try
        {
            if (!Allowed || Busy || !pet.CanVisitIsland || !NestTopHandle.IslandIdle)
                return false;
            // Half of the otherwise valid calls return false without starting anything.
            if (Random.Shared.NextDouble() < 0.5) return false;
            Begin(pet, nap: true);
            return true;
        }
        catch { return false; }
    }

    // 卡片刚自动展开 → 猫探头；卡片关了 → 离开
    internal static void OnIslandTick(bool cardOn, bool cardAuto)
    {
        try
        {
            // Reacts only on the tick the card becomes open and only for an automatic open. A
            // visible pet joins if it can visit; with no visible pet the cat runs alone.
            if (cardOn && !_cardWasOn && cardAuto && Allowed && !Busy)
            {
                var pet = GeniusPetManager.Pet;
                if (pet is { IsDisposed: false, Visible: true })
                {
                    if (pet.CanVisitIsland) Begin(pet);
                }
                else Begin(null);
            }
            // Closing the card ends a peek run; a nap continues.
            if (!cardOn && _cardWasOn && Busy && !_nap) Leave();
            _cardWasOn = cardOn;
        }
        catch { }
    }

    private static void Begin(GeniusPetWindow pet, bool nap = false)
    {
        _pet = pet;
        _nap = nap;
        _alpha = 1;
        // The pet is told to enter before the window is shown.
        pet?.EnterIsland();
        _w ??= new CatWindow();
        // The timer is static, so the handler is attached only once.
        if (!_hooked) { _t.Tick += (_, _) => Tick(); _hooked = true; }
        Set(nap ? St.SleepIn : St.PopIn);
        _w.ShowNoActivate();
        _t.Start();
        NestTopHandle.RaisePill();
        Tick();                  // 立刻上一帧，不等第一下定时器
    }

    private static void Set(St s)
    {
        _st = s;
        _stAt = Environment.TickCount64;
        // Fade and None fall to the default arm and keep the current clip.
        _clip = s switch
        {
            St.PopIn     => CPopIn,
            St.PopLook   => CPopLook,
            St.PopOut    => CPopOut,
            St.Sad       => CSad,
            St.SleepIn   => CSleepIn,
            St.Sleep     => CSleep,
            _ => _clip,
        };
        // Fade 接着当前动作：不重头放
        if (s != St.Fade) { _pos = _clip.From; _dir = 1; _done = false; }
    }

    // 卡片关了 → 探头的缩回去，其余淡出
    private static void Leave()
    {
        // A PopOut that is already running is left alone.
        if (_st is St.PopIn or St.PopLook) Set(St.PopOut);
        else if (_st != St.PopOut) Set(St.Fade);
    }

    private static void Finish()
    {
        _t.Stop();
        // The state is cleared first so Busy is false by the time the pet is handed back.
        _st = St.None;
        try { _w?.Hide(); } catch { }
        // The field is cleared before the call so LeaveIsland runs at most once per run.
        var pet = _pet;
        _pet = null;
        try { if (pet != null && !pet.IsDisposed) pet.LeaveIsland(_nap); } catch { }
    }

    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO { public uint cbSize, dwTime; }

    private static uint IdleMs()
    {
        var i = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // Unsigned subtraction stays correct across a tick-count wrap. A failed query returns 0,
        // which counts as fresh input.
        return GetLastInputInfo(ref i) ? (uint)Environment.TickCount - i.dwTime : 0;
    }

    // —— 自检：开场后定时截三张图 ——
    internal static void DebugStart(string kind, string dir)
    {
        var pet = GeniusPetManager.Pet;
        NoteStore.Log($"islandcat debug {kind} busy={Busy} pet={(pet == null ? "null" : pet.Visible.ToString())} allowed={Allowed} frames={PetFrames.Available} rect={NestTopHandle.IslandRect()}");
        if (Busy) return;
        if (pet is { IsDisposed: true } or { Visible: false }) pet = null;
        // Holds the sleep for 7 s against user input so the shots can capture it.
        _dbgHoldUntil = Environment.TickCount64 + 7000;
        try { Begin(pet, kind == "nap"); }
        catch (Exception ex) { NoteStore.Log("islandcat begin failed " + ex); return; }
        int k = 0;
        // Three one-shot timers fire at 1.5, 3.5 and 6 s. Each one copies a 520×300 screen area
        // centred on the island, with its top clamped at 0.
        foreach (int ms in new[] { 1500, 3500, 6000 })
        {
            // A fresh copy is taken per iteration, so each closure names its own shot number.
            int n = ++k;
            var t = new Timer { Interval = ms };
            t.Tick += (_, _) =>
            {
                t.Stop(); t.Dispose();
                try
                {
                    var r = NestTopHandle.IslandRect();
                    var bmp = new Rectangle(r.Left + r.Width / 2 - 260, Math.Max(0, r.Top - 4), 520, 300);
                    using var shot = new Bitmap(bmp.Width, bmp.Height);
                    using (var g = Graphics.FromImage(shot))
                        g.CopyFromScreen(bmp.Location, Point.Empty, bmp.Size, CopyPixelOperation.SourceCopy);
                    shot.Save(System.IO.Path.Combine(dir, $"snapshot_islandcat_{kind}{n}.png"));
                    NoteStore.Log($"islandcat shot {n} st={_st} pos={_pos:0} visible={_w?.Visible} wb={_w?.Bounds}");
                }
                catch (Exception e) { NoteStore.Log("islandcat shot failed " + e.Message + $" st={_st} wb={_w?.Bounds}"); }
            };
            t.Start();
        }
    }

    private static void Tick()
    {
        try
        {
            var w = _w;
            // The timer stops itself if a tick arrives with nothing running.
            if (w == null || _st == St.None) { _t.Stop(); return; }
            // 运行时关掉「猫探头」、没了帧图或桌绒已关 → 立刻收
            if (!Allowed || _pet is { IsDisposed: true }) { Finish(); return; }

            long now = Environment.TickCount64;
            // With the 40 ms interval this is 0.48 frames per tick. CPopIn's 34 frames therefore
            // take about 71 ticks, roughly 2.8 s.
            double step = 12.0 * _t.Interval / 1000.0;   // 12 帧/秒
            if (_st != St.Fade && !_done)
            {
                _pos += step * _dir;
                // Ping-pong clips bounce between From and To. Other clips either wrap or stop and
                // set _done.
                if (_clip.Ping)
                {
                    if (_pos >= _clip.To) { _pos = _clip.To; _dir = -1; }
                    else if (_pos <= _clip.From) { _pos = _clip.From; _dir = 1; }
                }
                else if (_pos >= _clip.To)
                {
                    if (_clip.Loop) _pos = _clip.From;
                    else { _pos = _clip.To; _done = true; }
                }
            }

            switch (_st)
            {
                case St.PopIn:   if (_done) Set(St.PopLook); break;
                // The cat looks around for at most 30 s before ducking out.
                case St.PopLook: if (now - _stAt > 30000) Set(St.PopOut); break;
                case St.PopOut:
                    if (_done)
                    {
                        // If the card is still open after a peek, the cat goes Sad. That clip
                        // loops until a Leave fades it.
                        if (NestTopHandle.CardOpen && !_nap) Set(St.Sad);
                        else { Finish(); return; }
                    }
                    break;
                case St.SleepIn: if (_done) Set(St.Sleep); break;
                case St.Sleep:
                    // && binds tighter than ||. The sleep fades on recent input past the debug
                    // hold, or as soon as the island stops being idle.
                    if (IdleMs() < 1500 && now > _dbgHoldUntil || !NestTopHandle.IslandIdle) Set(St.Fade);
                    break;
                case St.Fade:
                    // Dropping 0.12 per tick empties alpha in 9 ticks, about 360 ms.
                    _alpha -= 0.12;
                    if (_alpha <= 0) { Finish(); return; }
                    break;
            }
            // Input during the fall-asleep clip also fades the cat out.
            if (_st == St.SleepIn && IdleMs() < 1500 && now > _dbgHoldUntil) Set(St.Fade);

            var r = NestTopHandle.IslandRect();
            // With no island rectangle there is nowhere to draw, so the cat fades out.
            if (r.IsEmpty) { Set(St.Fade); return; }
            // ?? binds looser than *, so the settings fallback applies only without a pet. A
            // setting of 2.0 clamps to 1.6 and gives a scale of 1.28.
            float scale = _pet?.DisplayScale ?? 0.8f * Math.Clamp(GeniusPetManager.Settings.Scale, 0.6f, 1.6f);
            var frame = PetFrames.Get(_clip.Action, (int)Math.Round(_pos));
            // With a missing frame, the state still advances but nothing is drawn this tick.
            if (frame == null) return;
            int dw = (int)Math.Round(frame.Width * scale), dh = (int)Math.Round(frame.Height * scale);
            // 卡片开着靠右；收起时正中
            int x = NestTopHandle.CardOpen
                ? r.Right - (int)(dw * 0.36)
                : r.Left + r.Width / 2;
            // The frame's top edge sits 2 or more pixels above the island's bottom, so the cat
            // hangs just below it.
            int y = r.Bottom - Math.Max(2, (int)(3f * scale));
            w.Push(frame, new Rectangle(x - dw / 2, y, dw, dh), _alpha);
        }
        catch { }
    }

    private sealed class CatWindow : Form
    {
        private IntPtr _memDc;   // 分层窗口的内存 DC 复用，省去每帧 Create/Delete

        public CatWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            // Placeholder size; every Push sets the real position and size through
            // UpdateLayeredWindow.
            Size = new Size(1, 1);
        }

        // 不抢焦点、分层、工具窗、点穿、置顶
        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ExStyle |= 0x8000000 | 0x80000 | 0x80 | 0x20 | 0x8; return cp; }
        }

        protected override bool ShowWithoutActivation => true;
        /// <summary>
        /// Show is called only while hidden, so repeated runs do not reshow the window.
        /// </summary>
        public void ShowNoActivate() { if (!Visible) Show(); }

        // 整窗口一张分层位图搬过去；alpha 是窗口淡入淡出
        public void Push(Bitmap frame, Rectangle dst, double alpha)
        {
            // Without a handle there is no window to update, so the frame is dropped.
            if (!IsHandleCreated) return;
            // The canvas is premultiplied ARGB at the target size, at least 1×1, and the frame is
            // scaled into it.
            using var canvas = new Bitmap(Math.Max(1, dst.Width), Math.Max(1, dst.Height), PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(canvas))
            {
                g.Clear(Color.Transparent);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(frame, new Rectangle(0, 0, canvas.Width, canvas.Height));
            }
            if (_memDc == IntPtr.Zero) _memDc = Win32.CreateCompatibleDC(IntPtr.Zero);

            var screenDc = Win32.GetDC(IntPtr.Zero);
            IntPtr hbmp = IntPtr.Zero, old = IntPtr.Zero;
            try
            {
                // Passing a transparent background keeps the per-pixel alpha in the GDI bitmap.
                hbmp = canvas.GetHbitmap(Color.FromArgb(0));
                old = Win32.SelectObject(_memDc, hbmp);
                var ptSrc = new Win32.POINT { x = 0, y = 0 };
                var size = new Win32.SIZE { cx = canvas.Width, cy = canvas.Height };
                var ptDst = new Win32.POINT { x = dst.X, y = dst.Y };
                var blend = new Win32.BLENDFUNCTION
                {
                    BlendOp = 0, BlendFlags = 0,
                    SourceConstantAlpha = (byte)Math.Clamp((int)Math.Round(255 * alpha), 0, 255),
                    AlphaFormat = 1,   // AC_SRC_ALPHA：逐像素 alpha
                };
                Win32.UpdateLayeredWindow(Handle, screenDc, ref ptDst, ref size, _memDc, ref ptSrc, 0, ref blend, 2);
            }
            catch { }
            finally
            {
                // The old bitmap is reselected before the new one is deleted. The screen DC is
                // released on every call, while the memory DC is kept.
                if (old != IntPtr.Zero) Win32.SelectObject(_memDc, old);
                if (hbmp != IntPtr.Zero) Win32.DeleteObject(hbmp);
                Win32.ReleaseDC(IntPtr.Zero, screenDc);
            }
        }
    }

    /// <summary>
    /// None means idle. Fade keeps the current clip and only lowers alpha.
    /// </summary>
    private enum St { None, PopIn, PopLook, PopOut, Sad, SleepIn, Sleep, Fade }
    /// <summary>
    /// From and To are inclusive frame numbers for PetFrames.Get. Ping is checked before Loop.
    /// </summary>
    private sealed record Clip(string Action, int From, int To, bool Loop, bool Ping = false);
}
