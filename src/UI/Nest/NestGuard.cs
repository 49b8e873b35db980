/*
 * Keeps windows of tiles marked InNest from showing, and logs where each show request came from.
 * StripShowFlag clears the show bit inside a WINDOWPOS structure before the window manager acts on
 * it. ReportShown hides a window that did appear, and Patrol sweeps a set of tiles and hides any
 * nest tile that is still visible. LogCaller drops a repeat of the same tile and event within 2
 * seconds. Write appends timestamped lines to a log file under local app data. A single lock
 * guards both the dedupe table and the file appends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// 猫窝盒子的诊断日志 + 「猫窝里的盒子始终不可见」的兜底。
///
/// 日志写在 <c>%LOCALAPPDATA%\ZenithWorkspace\nest_guard.log</c>，格式
/// <c>yyyy-MM-dd HH:mm:ss.fff [事件] 摘要</c>。用来查「盒子被莫名显示」的调用源。
///
/// 显示消息里的 SWP_SHOWWINDOW 一律经 <see cref="StripShowFlag"/> 清掉；
/// 仍然显形的猫窝盒子由 <see cref="Patrol"/> 收回。
/// </summary>
internal static class NestGuard
{
    private static readonly object _lock = new();
    /// <summary>
    /// Key is "tile id|event"; value is when that pair was last logged.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _lastReport = new();
    private static string? _logPath;

    // ShowWindow / SetWindowPos flags we act on.
    private const int SWP_SHOWWINDOW = 0x0040;

    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")] private static extern IntPtr GetParent(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);

    // WINDOWPOS.flags follows two window handles and four ints (x/y/cx/cy).
    private static readonly int WindowPosFlagsOffset = IntPtr.Size * 2 + 4 * 4;

    /// <summary>
    /// 从 WINDOWPOS 里清掉 SWP_SHOWWINDOW，清了就记日志并返回 true。
    /// </summary>
    internal static bool StripShowFlag(TileWindow tile, IntPtr lParam, string how)
    {
        if (lParam == IntPtr.Zero) return false;
        // Flags sit after two handles and four ints: 2*8+4*4 = 32 bytes on 64-bit, 2*4+16 = 24 on
        // 32-bit.
        var flags = Marshal.ReadInt32(lParam, WindowPosFlagsOffset);
        if ((flags & SWP_SHOWWINDOW) == 0) return false;
        // Writes back into the caller's structure with the other bits kept, so the window manager
        // sees the cleared flag.
        Marshal.WriteInt32(lParam, WindowPosFlagsOffset, flags & ~SWP_SHOWWINDOW);
        LogCaller(tile, how + " 去掉SWP_SHOWWINDOW");
        return true;
    }

    /// <summary>
    /// 盒子被显示时：记日志（2 秒内去重）+ 立刻隐藏。
    /// </summary>
    internal static void ReportShown(TileWindow tile, IntPtr hWnd, string how)
    {
        // Logging before hiding keeps the caller's frames on the stack trace.
        LogCaller(tile, how);
        // 0 is SW_HIDE; its return value is ignored.
        ShowWindow(hWnd, 0);
    }

    /// <summary>记下消息发起者；同一格子同一事件 2 秒内只记一次。</summary>
    internal static void LogCaller(TileWindow tile, string how)
    {
        var dedupe = tile.Config.Id + "|" + how;
        bool log = false;
        lock (_lock)
        {
            // The timestamp only moves when a line is logged: events at 0 s, 1 s and 2 s log at 0
            // s and 2 s.
            if (!_lastReport.TryGetValue(dedupe, out var last) || (DateTime.Now - last).TotalSeconds >= 2)
            {
                _lastReport[dedupe] = DateTime.Now;
                log = true;
            }
        }
        if (log) Write($"[显示消息] {how} 「{tile.Config.Title}」 InNest={tile.Config.InNest} 来自: {CompactCaller()}");
    }

    /// <summary>
    /// 调用点：跳过本类自身的帧，取前 3 个调用帧。
    /// </summary>
    private static string CompactCaller()
    {
        try
        {
            // Skipping 2 frames drops CompactCaller and LogCaller; other NestGuard frames are
            // filtered below. The output is innermost first, as "A.x < B.y < C.z".
            var frames = new System.Diagnostics.StackTrace(2, false).GetFrames() ?? System.Array.Empty<System.Diagnostics.StackFrame>();
            var list = new List<string>();
            foreach (var f in frames)
            {
                var m = f.GetMethod();
                if (m == null || m.DeclaringType == typeof(NestGuard)) continue;
                list.Add((m.DeclaringType?.Name ?? "?") + "." + m.Name);
                if (list.Count == 3) break;
            }
            return string.Join(" < ", list);
        }
        catch { return "?"; }
    }

    /// <summary>巡检：把仍可见的猫窝盒子隐藏并记日志（浮出或边缘动画中的除外）。</summary>
    public static void Patrol(IEnumerable<TileWindow> tiles)
    {
        foreach (var tw in tiles)
        {
            if (tw.Hwnd == IntPtr.Zero || !tw.Config.InNest) continue;
            // A flyout or edge animation shows the window on purpose, so it is left alone.
            if (tw.IsFlyoutShown || tw.IsEdgeAnimating) continue;
            if (!IsWindowVisible(tw.Hwnd)) continue;

            bool ret = ShowWindow(tw.Hwnd, 0); // SW_HIDE
            // Re-read after hiding so the log records whether the hide took effect.
            bool vis = IsWindowVisible(tw.Hwnd);
            Write($"[巡检] 收回可见的猫窝盒子「{tw.Config.Title}」 隐藏返回={ret} 仍可见={vis}");
        }
    }

    private static string LogPath
    {
        get
        {
            if (_logPath is not null) return _logPath;
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenithWorkspace");
            // A failure here is ignored; the append in Write then fails and is swallowed.
            try { Directory.CreateDirectory(dir); } catch { }
            _logPath = System.IO.Path.Combine(dir, "nest_guard.log");
            return _logPath;
        }
    }

    public static void Write(string line)
    {
        try
        {
            // The lock serializes appends from different threads so lines do not interleave.
            lock (_lock)
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
        }
        catch { /* 日志绝不能让主流程抛异常 */ }
    }
}
