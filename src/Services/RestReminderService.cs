/*
 * Tracks computer use from the time since the last keyboard or mouse input, checked by a 30-second
 * WinForms timer that ticks on the UI thread. A tick either counts a break, once per idle stretch
 * long enough, or adds elapsed time to today's total and checks the stretch and eye-care
 * reminders. The counters and timestamps are static and shared by the ticks, the read-only
 * properties and the debug trigger. Nothing is counted until Start runs.
 */
using System;
using System.Runtime.InteropServices;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services
{
    /// <summary>
    /// 记得休息：每 30 秒看一次键鼠空闲时长。空闲满「休息几分钟」算休息一次、连续计时清零；
    /// 否则累计今天的用机时长，连续满「每隔几分钟」且开着伸懒腰提醒时让桌宠提醒（之后每 10 分钟再提醒一次）。
    /// 开了护眼时每连续 20 分钟提醒看远处 20 秒。
    /// </summary>
    internal static class RestReminderService
    {
        /// <summary>
        /// Follows the native LASTINPUTINFO layout. cbSize must be set to the struct size before
        /// the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        private static System.Windows.Forms.Timer? _timer;
        private static DateTime _day = DateTime.Today;
        /// <summary>
        /// _continuousSince marks the start of the current stretch of use. _lastNudge and _lastEye
        /// mark when each reminder last fired, and _lastTick marks when the previous tick ran.
        /// </summary>
        private static DateTime _lastTick, _continuousSince, _lastNudge, _lastEye;
        private static bool _active = true;

        public static TimeSpan TodayActive { get; private set; }
        public static int TodayBreaks { get; private set; }
        /// <summary>
        /// Zero while the user is away or the timer is stopped. Otherwise it is the whole minutes
        /// since the current stretch began.
        /// </summary>
        public static int ContinuousMinutes => _active && _timer != null ? (int)(DateTime.Now - _continuousSince).TotalMinutes : 0;

        public static void Start()
        {
            // Calling Start again while running changes nothing. After Stop it begins a fresh
            // stretch but keeps today's totals.
            if (_timer != null) return;
            _lastTick = _continuousSince = _lastEye = DateTime.Now;
            _lastNudge = DateTime.MinValue;
            _active = true;
            _timer = new System.Windows.Forms.Timer { Interval = 30_000 };
            _timer.Tick += (_, _) => Tick();
            _timer.Start();
        }

        public static void Stop()
        {
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
        }

        /// <summary>调试：现在就提醒一次（resttest）。</summary>
        public static void DebugTrigger() => Nudge(Math.Max(ContinuousMinutes, GeniusPetManager.Settings.RestEveryMinutes));

        private static void Tick()
        {
            var now = DateTime.Now;
            // The first tick after midnight resets today's totals.
            if (now.Date != _day) { _day = now.Date; TodayActive = TimeSpan.Zero; TodayBreaks = 0; }
            var s = GeniusPetManager.Settings;
            var idle = IdleTime();
            if (idle >= TimeSpan.FromMinutes(Math.Max(1, s.RestBreakMinutes)))
            {
                // 离开够久：算休息一次
                if (_active) { TodayBreaks++; _active = false; }
            }
            else
            {
                if (!_active)
                {
                    _active = true;
                    // The stretch starts when input resumed, not at this tick. An idle time of 40
                    // s at tick time means use began 40 s ago.
                    _continuousSince = _lastEye = now - idle;
                    // Cleared so the stretch reminder can fire as soon as the new stretch reaches
                    // its threshold.
                    _lastNudge = DateTime.MinValue;
                }
                // 两次检查之间最多记两个周期，睡眠唤醒后不会一下记上好几个小时
                var step = now - _lastTick;
                TodayActive += step > TimeSpan.FromMinutes(1) ? TimeSpan.FromMinutes(1) : step;
                // With 45 minutes set, reminders come at about 45, 55 and 65 minutes into the same
                // stretch, give or take the 30-second tick.
                if (s.RestReminder && ContinuousMinutes >= Math.Max(1, s.RestEveryMinutes) && (now - _lastNudge).TotalMinutes >= 10)
                    Nudge(ContinuousMinutes);
                if (s.RestEyeCare && (now - _lastEye).TotalMinutes >= 20)
                {
                    _lastEye = now;
                    GeniusPetManager.Say("看看 6 米外的地方 20 秒，让眼睛歇一歇 👀", 6000);
                }
            }
            _lastTick = now;
        }

        private static TimeSpan IdleTime()
        {
            var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref li)) return TimeSpan.Zero;
            // Both values are millisecond tick counts. Unchecked uint subtraction stays correct
            // across the wraparound: dwTime 0xFFFFFF00 and TickCount 0x100 give 0x200, which is
            // 512 ms.
            return TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - li.dwTime));
        }

        private static void Nudge(int minutes)
        {
            // Because the time is recorded here, a debug nudge also holds off the next real one
            // for 10 minutes.
            _lastNudge = DateTime.Now;
            GeniusPetManager.Attention($"已经连续用了 {minutes} 分钟电脑，起来伸个懒腰、喝口水吧～");
        }
    }
}
