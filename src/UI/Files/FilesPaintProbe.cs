/*
 * Collects Win32 state to help diagnose a blank file list and formats it as text for the logs.
 * ListNative and TopIndex query a list-view handle with list-view messages. WinState combines a
 * form's visible, minimised, DWM cloak and foreground flags with the visible windows above it.
 * Overlaps walks the form's control tree for visible controls that cover the list.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 白屏排查用的现场探针：读列表控件的顶行/每页行数、窗口状态（可见、最小化、DWM 隐身、前台），
/// 以及与文件列表重叠的窗口和控件，拼成一行文字供诊断日志使用。
/// </summary>
internal static class FilesPaintProbe
{
    private const uint GW_HWNDPREV = 3;
    private const uint LVM_GETTOPINDEX = 0x1027;
    private const uint LVM_GETCOUNTPERPAGE = 0x1028;
    private const int DWMWA_CLOAKED = 14;

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint h);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(nint h);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint h, uint cmd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint h, out NativeRect r);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint h, StringBuilder sb, int max);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint h, StringBuilder sb, int max);

    [DllImport("user32.dll")]
    private static extern nint SendMessage(nint h, uint msg, nint w, nint l);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint h, int attr, out int value, int size);

    /// <summary>
    /// h must be a list-view handle; the result is the index of the first visible item.
    /// </summary>
    public static int TopIndex(nint h) => (int)SendMessage(h, LVM_GETTOPINDEX, IntPtr.Zero, IntPtr.Zero);

    public static string ListNative(nint h, string updRect)
    {
        int top = (int)SendMessage(h, LVM_GETTOPINDEX, IntPtr.Zero, IntPtr.Zero);
        int perPage = (int)SendMessage(h, LVM_GETCOUNTPERPAGE, IntPtr.Zero, IntPtr.Zero);
        return $"LVM[顶行={top} 每页={perPage}] 更新区={updRect}";
    }

    public static string WinState(Form f)
    {
        if (f is null || f.IsDisposed || !f.IsHandleCreated) return "窗口=无句柄";
        nint h = f.Handle;
        // Stays -1 if the call throws; a nonzero value means DWM reports the window as cloaked.
        int cloaked = -1;
        try { DwmGetWindowAttribute(h, DWMWA_CLOAKED, out cloaked, sizeof(int)); } catch { }
        bool foreground = GetForegroundWindow() == h;
        return $"窗口[可见={IsWindowVisible(h)} 最小化={IsIconic(h)} 隐身(DWM14)={cloaked} 前台={foreground} 矩形={f.Bounds} 状态={f.WindowState} 上方重叠窗口: {AboveWindows(h, f.Bounds)}]";
    }

    /// <summary>沿 Z 序往上找与本窗口相交的可见窗口，最多列出 6 个。</summary>
    private static string AboveWindows(nint self, Rectangle r)
    {
        var sb = new StringBuilder();
        int hits = 0;
        // GW_HWNDPREV steps upward in Z order, so each visited window lies above the previous one;
        // guard stops after 500 steps.
        nint w = GetWindow(self, GW_HWNDPREV);
        for (int guard = 0; w != IntPtr.Zero && guard < 500; guard++, w = GetWindow(w, GW_HWNDPREV))
        {
            if (!IsWindowVisible(w) || IsIconic(w) || !GetWindowRect(w, out var nr)) continue;
            var rect = Rectangle.FromLTRB(nr.L, nr.T, nr.R, nr.B);
            if (!rect.IntersectsWith(r)) continue;
            hits++;
            // Windows past the sixth still raise hits, so the total stays exact, but they are not
            // described.
            if (hits > 6) continue;
            var cls = new StringBuilder(128);
            GetClassName(w, cls, 128);
            var title = new StringBuilder(128);
            GetWindowText(w, title, 128);
            sb.Append($"[{cls}「{title}」{rect}] ");
        }
        // Example: nine intersecting windows give "9 个 " followed by six bracketed entries.
        return hits == 0 ? "无" : $"{hits} 个 " + sb.ToString().TrimEnd();
    }

    /// <summary>在同一窗口的控件树里找与列表相交的可见控件（不含列表的祖先），最多 8 个。</summary>
    public static string Overlaps(Control list)
    {
        Control root = list;
        while (root.Parent is not null) root = root.Parent;
        // Ancestors contain the list, so they would always intersect it and are excluded.
        var ancestors = new HashSet<Control>();
        for (Control? p = list.Parent; p is not null; p = p.Parent) ancestors.Add(p);
        Rectangle listRect = list.RectangleToScreen(new Rectangle(Point.Empty, list.Size));
        var hits = new List<string>();
        Walk(root, list, listRect, ancestors, hits);
        return hits.Count == 0 ? "无" : string.Join("; ", hits);
    }

    private static void Walk(Control parent, Control list, Rectangle listRect, HashSet<Control> ancestors, List<string> hits)
    {
        foreach (Control child in parent.Controls)
        {
            // Hidden controls are skipped with their subtrees, while ancestors and zero-sized
            // controls are still descended into, since the list lies beneath its ancestors.
            if (child == list || !child.Visible) continue;
            // After eight hits, later controls are no longer recorded, though the walk still
            // covers the whole tree.
            if (!ancestors.Contains(child) && child.Width > 0 && child.Height > 0 && hits.Count < 8)
            {
                Rectangle rect = child.RectangleToScreen(new Rectangle(Point.Empty, child.Size));
                if (rect.IntersectsWith(listRect))
                    hits.Add($"{child.GetType().Name}「{child.Name}」{rect}");
            }
            Walk(child, list, listRect, ancestors, hits);
        }
    }

    private struct NativeRect
    {
        public int L;
        public int T;
        public int R;
        public int B;
    }
}
