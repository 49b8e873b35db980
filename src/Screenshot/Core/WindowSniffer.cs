/*
 * Finds the screen rectangle to highlight under a point when picking a screenshot region.
 * Snapshot.Capture walks top-level windows through EnumWindows and keeps only some of them. It
 * drops hidden, minimized, cloaked and click-through windows, invisible layered windows, tool
 * windows without the app-window style, desktop windows, this process's windows and the ignoreHwnd
 * window. Each kept frame is clipped to the virtual screen, and visible child-window rectangles
 * are gathered under depth, per-parent and total count limits. HitTest scans the kept windows in
 * enumeration order and takes the first frame holding the point, returning its smallest containing
 * child, else the frame, else the point's screen. SniffElementRect runs both steps in one call; a
 * snapshot can also be captured once and hit-tested repeatedly.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace VelteRix.Prototype.Screenshot.Core;

/// <summary>
/// 窗口捕捉：定位鼠标下的顶层窗口或其内部控件矩形。
/// </summary>
public static class WindowSniffer
{
    // GetWindow 命令
    private const uint GW_CHILD = 5;
    private const uint GW_HWNDNEXT = 2;

    // 窗口扩展样式
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_APPWINDOW = 0x00040000;
    private const int WS_EX_LAYERED = 0x00080000;
    /// <summary>
    /// Flag bit reported by GetLayeredWindowAttributes when the alpha value is in use;
    /// IsFullyTransparent requires it before trusting a zero alpha.
    /// </summary>
    private const uint LWA_ALPHA = 0x00000002;

    // DWM 窗口属性索引
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    /// <summary>
    /// Read as an int; a nonzero value means DWM cloaks the window, which IsCloaked tests
    /// separately from IsWindowVisible.
    /// </summary>
    private const int DWMWA_CLOAKED = 14;

    // 顶层窗口最小尺寸
    private const int MinWindowSize = 10;

    // 内部控件最小尺寸
    private const int MinElementSize = 24;

    // 内部控件递归深度上限
    private const int MaxElementDepth = 4;

    // 每个父窗口最多枚举的子窗口数
    private const int MaxChildrenPerParent = 200;

    // 每次快照最多收集的控件数
    private const int MaxElementsTotal = 4000;

    /// <summary>
    /// Field order matches the Win32 RECT layout so GetWindowRect and DwmGetWindowAttribute can
    /// fill it directly.
    /// </summary>
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        /// <summary>
        /// Converts edges to position plus size, clamping inverted edges to zero size: Left 100 and
        /// Right 90 give width 0.
        /// </summary>
        public Rectangle ToRectangle() =>
            new(Left, Top, Math.Max(0, Right - Left), Math.Max(0, Bottom - Top));
    }

    public struct POINT
    {
        public int X;
        public int Y;

        public POINT(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>
    /// Calls the callback once per top-level window; a true return from it keeps the enumeration
    /// going.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(
        IntPtr hWnd,
        out uint lpdwProcessId
    );

    /// <summary>
    /// Read only with GWL_EXSTYLE to test extended-style bits.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(
        IntPtr hWnd,
        StringBuilder lpClassName,
        int nMaxCount
    );

    [DllImport("user32.dll")]
    private static extern bool GetLayeredWindowAttributes(
        IntPtr hwnd,
        out uint pcrKey,
        out byte pbAlpha,
        out uint pdwFlags
    );

    /// <summary>
    /// Both imports bind the same native function with different out types; it returns an HRESULT
    /// where 0 means success, and callers check that before using the value.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttributeRect(
        IntPtr hwnd,
        int dwAttribute,
        out RECT pvAttribute,
        int cbAttribute
    );

    [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
    private static extern int DwmGetWindowAttributeInt(
        IntPtr hwnd,
        int dwAttribute,
        out int pvAttribute,
        int cbAttribute
    );

    /// <summary>
    /// 对当前窗口拍快照，返回屏幕点下最小的控件或窗口矩形。
    /// </summary>
    public static Rectangle SniffElementRect(Point screenPoint, IntPtr ignoreHwnd)
    {
        // VirtualScreen spans all monitors, so frames are clipped to the combined desktop rather
        // than to one screen.
        var snapshot = Snapshot.Capture(SystemInformation.VirtualScreen, ignoreHwnd);
        return snapshot.HitTest(screenPoint);
    }

    /// <summary>
    /// 按 Z 序保存的可见顶层窗口及其内部控件矩形。
    /// </summary>
    public sealed class Snapshot
    {
        public int WindowCount => _windows.Count;

        /// <summary>
        /// Kept in EnumWindows order; HitTest returns on the first frame containing the point, so
        /// earlier entries shadow later ones.
        /// </summary>
        private readonly List<WindowEntry> _windows;
        private readonly Rectangle _virtualBounds;

        private Snapshot(List<WindowEntry> windows, Rectangle virtualBounds)
        {
            _windows = windows;
            _virtualBounds = virtualBounds;
        }

        /// <summary>
        /// 枚举虚拟屏幕上的顶层窗口，收集可捕捉窗口及其子控件。
        /// ignoreHwnd 指定的窗口被跳过。
        /// </summary>
        /// <param name="virtualBounds">虚拟屏幕矩形</param>
        public static Snapshot Capture(Rectangle virtualBounds, IntPtr ignoreHwnd)
        {
            // The callback captures elementBudget, so all windows share the 4000 limit; once it is
            // spent, later windows keep only their frame.
            var list = new List<WindowEntry>();
            var ownPid = (uint)Environment.ProcessId;
            var elementBudget = MaxElementsTotal;

            EnumWindows(
                (hwnd, _) =>
                {
                    if (hwnd == ignoreHwnd)
                    {
                        return true;
                    }

                    // On success rect is already clipped to virtualBounds and at least
                    // MinWindowSize on each side.
                    if (!IsSnappableWindow(hwnd, ownPid, virtualBounds, out var rect))
                    {
                        return true;
                    }

                    var entry = new WindowEntry { Frame = rect };
                    if (elementBudget > 0)
                    {
                        // CollectElements never returns more than the budget it was given, so the
                        // shared budget cannot go negative.
                        elementBudget -= CollectElements(
                            hwnd,
                            rect,
                            depth: 1,
                            entry.Elements,
                            elementBudget
                        );
                    }

                    // Windows are added even with no elements, so HitTest can still fall back to
                    // the frame.
                    list.Add(entry);
                    return true;
                },
                IntPtr.Zero
            );

            return new Snapshot(list, virtualBounds);
        }

        /// <summary>
        /// 返回包含该点的最上层窗口中面积最小的控件矩形；
        /// 没有控件时返回窗口矩形，没有窗口时返回该点所在屏幕。
        /// </summary>
        public Rectangle HitTest(Point screenPoint)
        {
            foreach (var entry in _windows)
            {
                if (!entry.Frame.Contains(screenPoint))
                {
                    continue;
                }

                // 在内部控件中找包含该点且面积最小的一个
                var best = Rectangle.Empty;
                // long because multiplying two int dimensions can exceed the int range.
                var bestArea = long.MaxValue;
                foreach (var control in entry.Elements)
                {
                    if (!control.Contains(screenPoint))
                    {
                        continue;
                    }

                    var area = (long)control.Width * control.Height;
                    // Strict comparison keeps the earlier of equal-area rectangles; a parent is
                    // added before its descendants, so a child exactly covering its parent loses
                    // to the parent.
                    if (area < bestArea)
                    {
                        best = control;
                        bestArea = area;
                    }
                }

                // Collected elements are at least MinElementSize on each side, so an empty best
                // can only mean no element held the point.
                return best.IsEmpty ? entry.Frame : best;
            }

            // 没有窗口命中：退回到该点所在屏幕
            return Rectangle.Intersect(Screen.FromPoint(screenPoint).Bounds, _virtualBounds);
        }

        /// <summary>
        /// 判断顶层窗口是否可捕捉，并给出裁剪到虚拟屏幕的窗口框。
        /// </summary>
        private static bool IsSnappableWindow(
            IntPtr hwnd,
            uint ownPid,
            Rectangle virtualBounds,
            out Rectangle frame
        )
        {
            // Assigned first so every early false return leaves an empty frame.
            frame = Rectangle.Empty;
            if (!IsWindowVisible(hwnd) || IsIconic(hwnd))
            {
                return false;
            }

            // The thread id is discarded; only the owning process id is compared.
            _ = GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == ownPid) // 跳过本进程窗口
            {
                return false;
            }

            if (IsCloaked(hwnd)) // 跳过被 DWM 隐藏的窗口
            {
                return false;
            }

            var exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            if ((exStyle & WS_EX_TRANSPARENT) != 0) // 跳过鼠标穿透窗口
            {
                return false;
            }

            // Tool windows are skipped unless WS_EX_APPWINDOW is also set.
            if ((exStyle & WS_EX_TOOLWINDOW) != 0 && (exStyle & WS_EX_APPWINDOW) == 0)
            {
                return false;
            }

            if ((exStyle & WS_EX_LAYERED) != 0 && IsFullyTransparent(hwnd))
            {
                return false;
            }

            // 桌面窗口不参与捕捉
            var cls = ClassNameOf(hwnd);
            // Exact class-name match; a class name that cannot be read yields an empty string and
            // passes this test.
            if (cls is "Progman" or "WorkerW")
            {
                return false;
            }

            // Worked clip: a frame at x -500 with width 520 against a virtual screen starting at 0
            // becomes x 0 with width 20, which passes the 10-pixel minimum; a frame wholly
            // off-screen intersects to empty and is rejected.
            var rect = FrameRectOf(hwnd);
            frame = Rectangle.Intersect(rect, virtualBounds);
            return frame.Width >= MinWindowSize && frame.Height >= MinWindowSize;
        }

        /// <summary>
        /// 递归收集 parent 的可见子窗口矩形，返回收集到的数量。
        /// </summary>
        private static int CollectElements(
            IntPtr parent,
            Rectangle clip,
            int depth,
            List<Rectangle> sink,
            int budget
        )
        {
            // depth starts at 1 for direct children, so at most four levels below the top-level
            // window are scanned.
            if (depth > MaxElementDepth || budget <= 0)
            {
                return 0;
            }

            var collected = 0;
            // siblings counts every child visited, visible or not, so the 200 cap bounds the walk
            // per parent; collected counts rectangles added in this whole subtree.
            var siblings = 0;
            for (
                var child = GetWindow(parent, GW_CHILD);
                child != IntPtr.Zero && siblings < MaxChildrenPerParent && collected < budget;
                child = GetWindow(child, GW_HWNDNEXT)
            )
            {
                siblings++;
                // continue also skips the recursion, so descendants of hidden children are never
                // collected.
                if (!IsWindowVisible(child) || !GetWindowRect(child, out var rect))
                {
                    continue;
                }

                // 子窗口裁剪到顶层窗口框内
                var childClipped = Rectangle.Intersect(rect.ToRectangle(), clip);
                // A child that is too small or click-through is not added, yet its own children
                // are still searched below.
                if (
                    childClipped.Width >= MinElementSize
                    && childClipped.Height >= MinElementSize
                    && !IsPassThrough(child)
                )
                {
                    sink.Add(childClipped);
                    collected++;
                }

                // 递归子窗口
                collected += CollectElements(
                    child,
                    clip,
                    depth + 1,
                    sink,
                    budget - collected
                );
            }

            return collected;
        }

        /// <summary>
        /// DWM 隐藏（cloaked）判断。
        /// </summary>
        private static bool IsCloaked(IntPtr hwnd)
        {
            // Cloaked only when the DWM call succeeds and the value is nonzero; a failing call
            // treats the window as not cloaked.
            return
                DwmGetWindowAttributeInt(hwnd, DWMWA_CLOAKED, out var cloaked, sizeof(int)) == 0
                && cloaked != 0;
        }

        /// <summary>
        /// 带 WS_EX_TRANSPARENT 的鼠标穿透窗口。
        /// </summary>
        private static bool IsPassThrough(IntPtr hwnd)
        {
            return (GetWindowLong(hwnd, GWL_EXSTYLE) & WS_EX_TRANSPARENT) != 0;
        }

        /// <summary>
        /// 分层窗口的 LWA_ALPHA 透明度为 0。
        /// </summary>
        private static bool IsFullyTransparent(IntPtr hwnd)
        {
            // Needs the call to succeed, the alpha flag to be set and alpha to be exactly 0; a
            // layered window that uses only a color key is kept.
            return GetLayeredWindowAttributes(hwnd, out _, out var alpha, out var flags)
                && (flags & LWA_ALPHA) != 0
                && alpha == 0;
        }

        private static string ClassNameOf(IntPtr hwnd)
        {
            // GetClassName returns the copied length, or 0 on failure, which gives an empty
            // string.
            var sb = new StringBuilder(256);
            var length = GetClassName(hwnd, sb, sb.Capacity);
            return length > 0 ? sb.ToString(0, length) : string.Empty;
        }

        /// <summary>
        /// 优先取 DWM 扩展框（不含阴影），失败时回退到 GetWindowRect。
        /// </summary>
        private static Rectangle FrameRectOf(IntPtr hwnd)
        {
            // Extended frame bounds come from DWM; a nonzero HRESULT falls back to GetWindowRect,
            // and if that also fails the empty rectangle later fails the minimum-size check.
            if (
                DwmGetWindowAttributeRect(
                    hwnd,
                    DWMWA_EXTENDED_FRAME_BOUNDS,
                    out var dwmRect,
                    Marshal.SizeOf<RECT>()
                ) == 0
            )
            {
                return dwmRect.ToRectangle();
            }

            return GetWindowRect(hwnd, out var rect) ? rect.ToRectangle() : Rectangle.Empty;
        }

        /// <summary>
        /// 顶层窗口条目。
        /// </summary>
        private sealed class WindowEntry
        {
            /// <summary>已裁剪到虚拟屏幕的窗口框</summary>
            public Rectangle Frame;

            /// <summary>窗口内部控件矩形</summary>
            public readonly List<Rectangle> Elements = new();
        }
    }

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
}
