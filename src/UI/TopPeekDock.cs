/*
 * Pins windows, files and folders as tabs on a top bar, and holds the state that bar works from:
 * timers, drag, hover and peek state, and the fields a low-level keyboard hook thread shares with
 * the UI thread. The static members here are test and rendering entry points. RunSelfTest drives
 * real windows and a child process through reveal, switch, restore, always-on-top and
 * close-pruning. SelfTestPeek runs pure layout, drop and matching checks and returns a text
 * report. RenderBarPreview and PromoBarShot build bars from fixed sample pins and capture their
 * surface as images.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.UI.Peek;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 窗口标签：把常用窗口、文件和文件夹固定为顶部栏标签（28.2）。
/// </summary>
public sealed partial class TopPeekDock : IDisposable
{
    const int HoverPeekDelayMs = 220;
    const int LeaveRestoreDelayMs = 260;
    const int CollapseDelayMs = 600;
    const int FolderLeaveDelayMs = 300;
    const int SpringDelayMs = 600;
    /// <summary>
    /// Static, so one value is shared by every dock instance rather than kept per bar.
    /// </summary>
    internal static bool SuspendedForCleanDesktop;
    readonly DockBar _bar = new();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread at 50 ms intervals, so its handlers may
    /// touch controls directly.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    /// <summary>
    /// A threading timer, unlike _timer, runs its callback on a thread-pool thread, so anything it
    /// touches must tolerate cross-thread access.
    /// </summary>
    System.Threading.Timer? _dragTimer;
    readonly nint _barHwnd;
    readonly string _statePath;
    readonly bool _headless;
    bool _enabled = true;
    bool _pickerOpen, _menuOpen;
    bool _barDragging;
    int _barGrab;
    long _lastFolderCheckAt;
    /// <summary>
    /// Volatile so a write from one thread is seen by reads on another without a lock.
    /// </summary>
    volatile bool _folderCheckBusy;
    nint _dragSource;
    Win32.RECT _dragInitialRect;
    bool _dragMoved;
    bool _dragButtonDown;
    /// <summary>
    /// Volatile for the same cross-thread visibility reason as _folderCheckBusy.
    /// </summary>
    volatile bool _dragHint;

    string? _anchorDevice;
    long _hoverSince;
    bool _suppressPeekUntilLeave;
    long _awayFromBarSince;
    bool _engaged;
    FolderPeekWindow? _peek;
    FilePeekWindow? _filePeek;
    IPeekCard? _card;
    bool _selfDragging;
    string? _peekPath;
    long _peekLeaveAt;
    long _leaveAt;
    IntPtr _activeHandle;
    nint _returnHandle;
    long _lastPruneAt;
    bool _closingPeek;
    bool _oleOver;
    long _oleTabSince;
    bool _oleSprung;
    string[]? _oleFiles;
    long _appRebindAt;
    long _launchWatchUntil;

    DropHintWindow? _hint;
    Thread? _keyThread;
    /// <summary>
    /// Volatile because the id is written on the key thread and read from other threads, for
    /// example to post messages to it.
    /// </summary>
    volatile uint _keyThreadId;
    nint _keyHook;
    long _keyHookRetryAt;
    /// <summary>
    /// A delegate given to native code must stay referenced for as long as native code may call it;
    /// a readonly field keeps this one alive for the dock's lifetime.
    /// </summary>
    readonly Win32.HookProc _keyHookProc;
    bool _keyboardMode;
    Point _keyboardCursor;
    /// <summary>
    /// These volatile hook fields are read on the hook thread while other threads write them, so
    /// each is a single volatile value rather than a shared object.
    /// </summary>
    volatile bool _hookMenuOpen;
    volatile bool _hookBarUsable;
    volatile int _hookActive;
    volatile int _hookL;
    volatile int _hookT;
    volatile int _hookR;
    volatile int _hookB;

    /// <summary>
    /// Win32 id for a low-level keyboard hook passed to SetWindowsHookEx.
    /// </summary>
    const int WH_KEYBOARD_LL = 13;
    /// <summary>
    /// Key-down message ids; WM_SYSKEYDOWN is what arrives when Alt is held or F10 is pressed, so
    /// both are needed to see every key press.
    /// </summary>
    const int WM_KEYDOWN = 0x0100;
    const int WM_SYSKEYDOWN = 0x0104;
    /// <summary>
    /// Posting WM_QUIT makes GetMessage return 0, which ends a thread's message loop.
    /// </summary>
    const uint WM_QUIT = 0x0012;

    /// <summary>
    /// PeekMessage returns at once, true only when a message was available; the last argument
    /// chooses whether the message is removed.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PeekMessage")]
    static extern bool PeekMessage(out KeyThreadMsg msg, nint hWnd, uint min, uint max, uint remove);

    /// <summary>
    /// GetMessage blocks until a message arrives and returns 0 for WM_QUIT and -1 on error, so
    /// loops must test for positive results, not just nonzero.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetMessage")]
    static extern int GetMessage(out KeyThreadMsg msg, nint hWnd, uint min, uint max);

    /// <summary>
    /// PostThreadMessage targets a thread id, not a window, so it reaches a thread that owns no
    /// windows, such as a hook thread.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "PostThreadMessage")]
    static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    static extern uint GetCurrentThreadId();

    /// <summary>
    /// Throws InvalidOperationException with a Chinese message at the first failed step; each step
    /// depends on the window states left by the one before it.
    /// </summary>
    public static void RunSelfTest()
    {
        // Index -20 reads the extended window style, and bit 8 is WS_EX_TOPMOST.
        static bool IsTopmost(nint handle) =>
            (Native.GetWindowLongPtr(handle, -20).ToInt64() & 8L) != 0L;

        // The data directory variable is pointed at a fresh temp folder so pins saved during the
        // test go there, and the finally block puts the previous value back even when a check
        // throws.
        var previousDataDir = Environment.GetEnvironmentVariable("ZENITH_DATA_DIR");
        var testDataDir = Path.Combine(Path.GetTempPath(), "zenith-peek-test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", testDataDir);
        try
        {
            // Both forms sit at -10000,-10000, so they are real shown windows without appearing on
            // screen.
            using var first = new Form
            {
                Text = "测试窗口一",
                Size = new Size(420, 240),
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-10000, -10000),
            };
            using var second = new Form
            {
                Text = "测试窗口二",
                Size = new Size(420, 240),
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-10000, -10000),
            };
            first.Show();
            second.Show();

            using var dock = new TopPeekDock();
            dock._bar.Location = new Point(-10000, -10000);
            // One placeholder pin gives the bar a tab, so the render below has real content to
            // size.
            dock._bar.SetPins(new List<Pin>
            {
                new Pin("测试", "test", 1L, false, false, false, "window", null, false),
            });
            using (var shot = dock._bar.RenderSurfaceBitmap())
            {
                // A width under 40 pixels means the bar did not lay out its tab.
                if (shot.Width < 40)
                    throw new InvalidOperationException("顶部栏尺寸异常");
            }

            // Revealing the first window must make it topmost.
            dock.RevealHandle(0, first.Handle);
            if (!IsTopmost(first.Handle))
                throw new InvalidOperationException("第一个真实窗口未显示到最前");

            // Revealing a different tab must minimize the window that was shown before it.
            dock.RevealHandle(1, second.Handle);
            if (!Native.IsIconic(first.Handle))
                throw new InvalidOperationException("切换后上一个窗口未收起");

            // RestorePrevious must undo both effects: neither window stays minimized and the first
            // loses the topmost style it was given.
            dock.RestorePrevious();
            if (Native.IsIconic(first.Handle) || Native.IsIconic(second.Handle))
                throw new InvalidOperationException("窗口的原显示状态未恢复");
            if (IsTopmost(first.Handle))
                throw new InvalidOperationException("原置顶状态未恢复");

            var sourceTitle = "Zenith Peek Source " + Guid.NewGuid().ToString("N");
            // The same executable is started with a test flag and a GUID-based title, so
            // FindWindow below can locate exactly this window among all top-level windows.
            using var source = Process.Start(new ProcessStartInfo
            {
                FileName = Environment.ProcessPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "--peek-dock-test-source", sourceTitle },
            }) ?? throw new InvalidOperationException("测试窗口启动失败");

            try
            {
                nint handle = IntPtr.Zero;
                // Polls up to 30 times at 100 ms, about 3 seconds, because the child's window
                // appears some time after Process.Start returns.
                for (int attempt = 0; attempt < 30 && handle == IntPtr.Zero; attempt++)
                {
                    Thread.Sleep(100);
                    handle = Win32.FindWindow(null, sourceTitle);
                }
                if (handle == IntPtr.Zero)
                    throw new InvalidOperationException("测试窗口未出现");

                // Show command 4 is SW_SHOWNOACTIVATE, which shows the window without taking focus
                // from the test.
                Win32.ShowWindow(handle, 4);
                if (!WindowPicker.IsCandidate(handle, out var title, out _))
                    throw new InvalidOperationException("测试窗口不可选择: title=" + title);

                // Forced on, since PinDraggedWindow is expected to add a pin only while the dock
                // is enabled.
                dock._enabled = true;
                dock.PinDraggedWindow(handle);
                if (dock._pins.Count != 1)
                    throw new InvalidOperationException("拖入窗口未加入顶栏");

                // Pinning on top must set the flag, make the window topmost and leave it
                // un-minimized.
                dock.TogglePinOnTop(0);
                if (!dock._pins[0].OnTop || !IsTopmost(handle) || Native.IsIconic(handle))
                    throw new InvalidOperationException("置顶后窗口没有浮在最上面");

                // A window pinned on top must survive RestorePrevious, which otherwise hides it
                // again.
                dock.RestorePrevious();
                if (!IsTopmost(handle) || Native.IsIconic(handle))
                    throw new InvalidOperationException("置顶的窗口被收回了");

                // Unpinning must clear topmost and send the window back to the bar by minimizing
                // it.
                dock.TogglePinOnTop(0);
                if (dock._pins[0].OnTop || IsTopmost(handle))
                    throw new InvalidOperationException("取消置顶后窗口仍然置顶");
                if (!Native.IsIconic(handle))
                    throw new InvalidOperationException("取消置顶后没有收回顶部栏");

                // Message 0x0010 is WM_CLOSE; after up to 3 seconds of waiting, pruning must find
                // the window gone and drop its pin.
                Win32.PostMessage(handle, 0x0010, IntPtr.Zero, IntPtr.Zero);
                source.WaitForExit(3000);
                dock.PruneClosedWindows();
                if (dock._pins.Count != 0)
                    throw new InvalidOperationException("窗口关闭后标签未自动移除");
            }
            finally
            {
                // Kill(true) also ends child processes, so a failed check does not leave the test
                // window running.
                if (!source.HasExited) source.Kill(true);
            }

            Console.WriteLine("真实窗口显示、切换收起、置顶和状态恢复：通过");
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENITH_DATA_DIR", previousDataDir);
        }
    }

    /// <summary>
    /// Draws three sample window tabs with the second one active and saves the bar's surface as a
    /// PNG at path.
    /// </summary>
    public static void RenderBarPreview(string path)
    {
        using var bar = new DockBar();
        bar.SetPins(new List<Pin>
        {
            new Pin("直播数据", "browser", 0L, true, false, false, "window", null, false),
            new Pin("话术草稿", "notepad", 0L, false, false, false, "window", null, false),
            new Pin("库存表格", "excel", 0L, false, false, false, "window", null, false),
        });
        bar.ActiveIndex = 1;

        var screen = Screen.PrimaryScreen ?? Screen.FromPoint(Cursor.Position);
        // Centers the bar horizontally on the primary screen, 65 pixels below its top edge,
        // falling back to the screen under the cursor.
        bar.Location = new Point(
            screen.Bounds.Left + (screen.Bounds.Width - bar.Width) / 2,
            screen.Bounds.Top + 65);
        bar.Show();
        // Processes pending messages so the shown bar has handled its layout and paint before the
        // surface is captured.
        Application.DoEvents();

        using var shot = bar.RenderSurfaceBitmap();
        // The full path is resolved first so a relative path still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        shot.Save(path, ImageFormat.Png);
        bar.Hide();
    }

    /// <summary>
    /// Each Check takes a name and a function that returns null on pass or a failure message;
    /// failures are counted in run.fail, and the last report line is RESULT=PASS or RESULT=FAIL
    /// (n).
    /// </summary>
    internal static string SelfTestPeek()
    {
        var run = new SelfTestRun();
        run.sb = new StringBuilder();
        run.fail = 0;
        run.dir = Path.Combine(Path.GetTempPath(), "zenith-peek80-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(run.dir);
        run.sb.AppendLine("临时目录: " + run.dir);

        run.Check("老 JSON 读成 window", run.LegacyJsonReadsAsWindow);
        run.Check("新 JSON 往返，Missing 不存盘", run.NewJsonRoundTrip);

        // 3 resolutions, 2 DPI values and island on or off give 12 cases; the name shows DPI as a
        // percentage, so 144 becomes 150%.
        foreach (var (w, h) in new[] { (1366, 768), (1920, 1080), (2560, 1440) })
        {
            foreach (var dpi in new[] { 96, 144 })
            {
                foreach (var island in new[] { false, true })
                {
                    var name = $"靠右排版 {w}x{h} @{dpi * 100 / 96}%{(island ? " 灵动岛开" : "")}";
                    run.Check(name, () =>
                    {
                        var screen = new Rectangle(0, 0, w, h);
                        var tabs = new PeekLayout.TabSpec[6];
                        for (int i = 0; i < tabs.Length; i++)
                            tabs[i] = new PeekLayout.TabSpec(120, i < 3, false);

                        var available = PeekLayout.MaxBarWidthDip(screen, dpi, island, true);
                        var layout = PeekLayout.Compute(tabs, available, true);
                        var widthPx = (int)Math.Round(layout.Width * dpi / 96d);
                        var left = PeekLayout.BarLeft(screen, dpi, island, true, widthPx);
                        // The bar's right edge must sit exactly 150 DIP, scaled to pixels, from
                        // the screen's right edge; at 1920 and 144 DPI that is 1920 - 225 = 1695.
                        var right = w - (int)Math.Round(150 * dpi / 96d);
                        if (left + widthPx != right)
                            return $"右边缘 {left + widthPx} != {right}";

                        // With the island on, the bar may not start before half the screen plus
                        // 210 and 24 DIP; at 1920 and 144 DPI that is 960 + 315 + 36 = 1311.
                        var minLeft = island
                            ? w / 2 + (int)Math.Round(210 * dpi / 96d) + (int)Math.Round(24 * dpi / 96d)
                            : (int)Math.Round(24 * dpi / 96d);
                        // Too-narrow cases pass without checking the left edge: at 1366 and 144
                        // DPI with the island on, 1141 - 1034 = 107 is under the 240-pixel
                        // minimum.
                        if (right - minLeft < (int)Math.Round(160 * dpi / 96d))
                            return null;
                        if (left < minLeft)
                            return $"左边缘 {left} < 允许的 {minLeft}";
                        if (layout.Width > available)
                            return $"宽 {layout.Width} 超过可用 {available}";
                        return null;
                    });
                }
            }
        }

        run.Check("先只剩图标，再横向滚动", () =>
        {
            // Twelve 130-wide tabs; the first flag is set on the first five and the second only on
            // index 8, which the checks below expect to keep its full width.
            var tabs = new PeekLayout.TabSpec[12];
            for (int i = 0; i < tabs.Length; i++)
                tabs[i] = new PeekLayout.TabSpec(130, i < 5, i == 8);

            // Three widths step through the layout modes: 3000 fits everything (mode 0), 700 drops
            // to 32-pixel icons (mode 1), and 360 scrolls sideways (mode 2) with nothing hidden.
            var wide = PeekLayout.Compute(tabs, 3000, true);
            if (wide.Mode != 0 || wide.HiddenCount != 0)
                return "宽裕时应全展开, Mode=" + wide.Mode;

            var iconsOnly = PeekLayout.Compute(tabs, 700, true);
            if (iconsOnly.Mode != 1)
                return "700 应只剩图标, Mode=" + iconsOnly.Mode;
            if (iconsOnly.Tabs[0].Width != 32)
                return "图标态宽度 " + iconsOnly.Tabs[0].Width;
            if (iconsOnly.DividerX < 0)
                return "固定区和临时区之间应有分隔线";
            if (iconsOnly.Tabs[8].Width != 130)
                return "保持展开的那个应是全宽, 实际 " + iconsOnly.Tabs[8].Width;

            var scrolling = PeekLayout.Compute(tabs, 360, true);
            if (scrolling.Mode != 2 || scrolling.HiddenCount != 0 || !scrolling.Overflow.IsEmpty)
                return $"360 应横向滚动而不是 +n, Mode={scrolling.Mode} 藏={scrolling.HiddenCount}";
            if (scrolling.ContentRight <= scrolling.ViewRight)
                return "内容应比可视区宽（才需要横向滚动）, ContentRight=" + scrolling.ContentRight + " ViewRight=" + scrolling.ViewRight;
            if (scrolling.Width > 360)
                return "宽 " + scrolling.Width + " 超过 360";
            if (scrolling.Hidden.Any(hidden => hidden))
                return "2.84 不再藏标签，Hidden 应全是 false";
            return null;
        });

        run.Check("ClampToGroup 不跨组", () =>
        {
            // The first three entries form one group; a move is clamped to the source's group, so
            // (0,4) stops at 2 and (4,0) stops at 3.
            var fixedGroup = new[] { true, true, true, false, false };
            if (PeekLayout.ClampToGroup(fixedGroup, 0, 4) != 2) return "(0,4) 应夹到 2";
            if (PeekLayout.ClampToGroup(fixedGroup, 4, 0) != 3) return "(4,0) 应夹到 3";
            if (PeekLayout.ClampToGroup(fixedGroup, 1, 0) != 0) return "(1,0) 应是 0";
            if (PeekLayout.ClampToGroup(fixedGroup, 3, 4) != 4) return "(3,4) 应是 4";
            return null;
        });

        run.Check("MovePin 换顺序并保存", run.MovePinSavesOrder);

        run.Check("拖到哪停在哪：松手判断与自由位置", () =>
        {
            var screen = new Rectangle(0, 0, 1920, 1080);

            // DecideDrop returns a mode string, a position fraction and a right-edge flag;
            // dropping 10 from the right anchor snaps to right.
            var nearRight = PeekLayout.DecideDrop(screen, 96, true, 1380, 400);
            if (nearRight.Item1 != "right")
                return "离靠右 10 应吸成 right: " + nearRight.Item1;

            var nearCenter = PeekLayout.DecideDrop(screen, 96, false, 765, 400);
            if (nearCenter.Item1 != "center")
                return "岛关着、离中线 5 应吸成 center: " + nearCenter.Item1;

            var islandCenter = PeekLayout.DecideDrop(screen, 96, true, 765, 400);
            if (islandCenter.Item1 != "free")
                return "岛开着不应吸成 center: " + islandCenter.Item1;

            var leftSide = PeekLayout.DecideDrop(screen, 96, true, 100, 400);
            // 100 / 1920 = 0.0520833…, the fraction expected for a free drop at x = 100, anchored
            // by its left edge.
            if (leftSide.Item1 != "free" || leftSide.Item3 || Math.Abs(leftSide.Item2 - 0.052083333333333336) > 1e-06)
                return $"左边应贴左边缘: {leftSide.Item1} {leftSide.Item3} {leftSide.Item2}";

            var rightSide = PeekLayout.DecideDrop(screen, 96, true, 1400, 400);
            if (rightSide.Item1 != "free" || !rightSide.Item3)
                return "右边应贴右边缘";

            // Feeding that fraction back must give the left edge 100 and a maximum width of 626.
            var (leftEdge, leftMax) = PeekLayout.FreeSpan(screen, 96, true, 0.052083333333333336, false);
            if (leftEdge != 100 || leftMax != 626)
                return $"左侧自由位置 edge={leftEdge} max={leftMax}";

            // A fraction that would put the bar inside the island must push it out, to at least
            // 1354 with room of at least 160.
            var (islandEdge, islandMax) = PeekLayout.FreeSpan(screen, 96, true, 0.5208333333333334, true);
            if (islandEdge < 1354 || islandMax < 160)
                return $"进岛应被推出去 edge={islandEdge} max={islandMax}";

            // Fraction 1 anchored right must stop at 1912 on a 1920 screen.
            var rightmost = PeekLayout.FreeSpan(screen, 96, false, 1d, true).Item1;
            if (rightmost != 1912)
                return "最右应停在 1912: " + rightmost;
            return null;
        });

        run.Check("FileDropRules 五种情况", () =>
        {
            // The first argument is drag key state, where 4 is Shift and 8 is Ctrl; then whether
            // files are present, whether the source asked for Move, the source file and the target
            // folder.
            var none = FileDropRules.Decide(0, false, false, "C:\\a\\x.txt", "C:\\b");
            if (none != DragDropEffects.None)
                return "没有文件应为 None: " + none;

            var shift = FileDropRules.Decide(4, true, false, "C:\\a\\x.txt", "D:\\b");
            if (shift != DragDropEffects.Move)
                return "Shift 应为 Move: " + shift;

            var ctrl = FileDropRules.Decide(8, true, false, "C:\\a\\x.txt", "C:\\b");
            if (ctrl != DragDropEffects.Copy)
                return "Ctrl 应为 Copy: " + ctrl;

            var sourceMove = FileDropRules.Decide(0, true, true, "C:\\a\\x.txt", "D:\\b");
            if (sourceMove != DragDropEffects.Move)
                return "来源要求 Move 应为 Move: " + sourceMove;

            // With no keys or source preference the drive decides: same drive letter moves, a
            // different drive copies.
            var sameDrive = FileDropRules.Decide(0, true, false, "C:\\a\\x.txt", "C:\\b");
            var otherDrive = FileDropRules.Decide(0, true, false, "C:\\a\\x.txt", "D:\\b");
            if (sameDrive != DragDropEffects.Move)
                return "同盘应为 Move: " + sameDrive;
            if (otherDrive != DragDropEffects.Copy)
                return "跨盘应为 Copy: " + otherDrive;
            return null;
        });

        run.fileA = Path.Combine(run.dir, "报价单.xlsx");
        // The file is written so it exists on disk for the file-pin checks that follow; the JSON
        // path is only a name here.
        File.WriteAllText(run.fileA, "演示");
        run.fileJson = Path.Combine(run.dir, "file281.json");

        run.Check("文件标签 JSON 往返，Missing 不存盘", run.FileJsonRoundTrip);
        run.Check("文件标签：固定、不能偷看、不是文件夹卡片", run.FilePinIsFixedFile);
        run.Check("文件标签找不到：标 Missing；清理窗口时不误删", run.FilePinMissing);

        // MatchWindowForFile returns the index of the first (title, process) pair whose title
        // matches the file name, or -1; the cases cover titles with and without the extension,
        // browser titles, one-letter names and case differences.
        run.Check("MatchWindowForFile 带扩展名命中", () =>
            MatchWindowForFile("C:\\演示\\报价单.xlsx", new[] { ("报价单.xlsx - Excel", "EXCEL") }) != 0
                ? "应命中第 0 个" : null);
        run.Check("MatchWindowForFile 不带扩展名命中", () =>
            MatchWindowForFile("C:\\演示\\报价单.xlsx", new[] { ("报价单 - WPS 表格", "et") }) != 0
                ? "应命中第 0 个" : null);
        run.Check("MatchWindowForFile 浏览器不算", () =>
            MatchWindowForFile("C:\\演示\\报价单.xlsx", new[] { ("报价单 - 搜索 - Chrome", "chrome") }) != -1
                ? "浏览器不该命中" : null);
        run.Check("MatchWindowForFile 只有一个字的名字不算", () =>
            MatchWindowForFile("C:\\演示\\a.txt", new[] { ("a - 记事本", "notepad") }) != -1
                ? "一个字不该命中" : null);
        run.Check("MatchWindowForFile 没有命中", () =>
            MatchWindowForFile("C:\\演示\\报价单.xlsx", new[] { ("周报 - Word", "WINWORD") }) != -1
                ? "不该命中" : null);
        run.Check("MatchWindowForFile 大小写不同也命中", () =>
            MatchWindowForFile("C:\\演示\\Report.PDF", new[] { ("report.pdf - Acrobat", "AcroRd32") }) != 0
                ? "大小写不同应命中" : null);

        run.sb.AppendLine(run.fail == 0 ? "RESULT=PASS" : "RESULT=FAIL (" + run.fail + ")");
        return run.sb.ToString();
    }

    /// <summary>
    /// Builds a bar over a promo backdrop with drawn placeholder icons and returns its surface
    /// bitmap; overflow chooses between a six-pin layout and a crowded eleven-pin one.
    /// </summary>
    internal static Bitmap PromoBarShot(bool overflow)
    {
        using var bar = new DockBar { PromoBackdrop = true };

        var folderColor = Color.FromArgb(250, 176, 5);
        var palette = new Dictionary<string, Color>
        {
            ["下载"] = folderColor,
            ["项目资料"] = folderColor,
            ["发货单"] = folderColor,
            ["旧资料"] = folderColor,
            ["素材库"] = folderColor,
            ["报价单"] = folderColor,
            ["微信"] = Color.FromArgb(7, 193, 96),
            ["直播数据"] = Color.FromArgb(66, 133, 244),
            ["话术草稿"] = Color.FromArgb(160, 110, 230),
            ["库存表格"] = Color.FromArgb(30, 160, 110),
            ["排期"] = Color.FromArgb(236, 90, 90),
            ["数据看板"] = Color.FromArgb(66, 133, 244),
        };
        // Caches each generated icon by pin title, so repeated layout passes reuse one bitmap per
        // title instead of drawing a new one.
        var icons = new Dictionary<string, Bitmap>();

        bar.IconProvider = pin =>
        {
            if (icons.TryGetValue(pin.Title, out var icon)) return icon;

            icon = new Bitmap(36, 36, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(icon))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Titles not in the palette fall back to grey.
                var color = palette.TryGetValue(pin.Title, out var known) ? known : Color.FromArgb(120, 130, 150);
                var isFolder = pin.Kind == "folder";
                // Folders get a 6-radius square with a translucent top band; other pins use radius
                // 16 on a 32-pixel square, which draws a circle.
                using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(2, 2, 32, 32), isFolder ? 6 : 16);
                using var fill = new SolidBrush(color);
                g.FillPath(fill, path);
                if (isFolder)
                {
                    using var tab = new SolidBrush(Color.FromArgb(70, 255, 255, 255));
                    g.FillRectangle(tab, 2, 2, 32, 9);
                }
            }
            icons[pin.Title] = icon;
            return icon;
        };

        var pins = new List<Pin>();
        if (!overflow)
        {
            pins.Add(new Pin("下载", "", 0L, false, false, false, "folder", "C:\\演示\\下载", false));
            pins.Add(new Pin("项目资料", "", 0L, false, false, false, "folder", "C:\\演示\\项目资料", false));
            pins.Add(new Pin("旧资料", "", 0L, false, false, false, "folder", "C:\\演示\\旧资料", true));
            pins.Add(new Pin("微信", "demo", 0L, false, false, false, "app", "C:\\演示\\微信.exe", true));
            pins.Add(new Pin("直播数据", "demo", 0L, true, false, false, "window", null, false));
            pins.Add(new Pin("话术草稿", "demo", 0L, false, false, false, "window", null, false));
            // Width limit 1400 with the sixth pin, index 5, active.
            bar.Configure(2f, 1400, true);
            bar.SetPins(pins);
            bar.ActiveIndex = 5;
        }
        else
        {
            foreach (var folder in new[] { "下载", "项目资料", "发货单", "素材库", "报价单" })
                pins.Add(new Pin(folder, "", 0L, false, false, false, "folder", "C:\\演示\\" + folder, false));
            pins.Add(new Pin("微信", "demo", 0L, false, false, false, "app", "C:\\演示\\微信.exe", true));
            foreach (var window in new[] { "直播数据", "话术草稿", "库存表格", "排期", "数据看板" })
                pins.Add(new Pin(window, "demo", 0L, false, false, false, "window", null, false));
            // Eleven pins against a 560 width limit give the crowded layout, with the ninth pin,
            // index 8, active.
            bar.Configure(2f, 560, true);
            bar.SetPins(pins);
            bar.ActiveIndex = 8;
        }

        return bar.RenderSurfaceBitmap();
    }
}
