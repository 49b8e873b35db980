/*
 * Draws a clickable breadcrumb for a file path and turns clicks on its segments into navigation or
 * context-menu events. SetPath stores the path and requests a repaint. Each paint rebuilds the
 * segment list, measures it, folds leading segments into an ellipsis when they don't fit, and
 * records every drawn segment's rectangle in _segs. The mouse handlers hit-test only against those
 * rectangles, so nothing is clickable until the control has painted once. ResolvePath is a
 * separate static helper that turns typed address text into a target path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Promo;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 资源管理器标题栏「地址面包屑」：把当前路径自动切成可点击的段，点某段跳转过去。
/// 每段是一个文字按钮，段间 `>`，当前段加粗。
/// 演示路径走 `PromoData.DemoParts`，其余路径按系统规则切分。
/// </summary>
internal sealed class PathBar : Control
{
    public event Action<string>? PathNavigated; // 参数 = 目标段的完整路径
    public event Action<string, Point>? SegmentContextRequested; // 右键：参数 = 该段完整路径、screen 坐标
    private string _path = "";
    /// <summary>
    /// Compared against each segment's Full path during painting to pick the highlight colour; null
    /// when the pointer is over no segment.
    /// </summary>
    private string? _hoverPath;
    private const TextFormatFlags TextFlags = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
    /// <summary>
    /// Rebuilt on every paint, so hit-testing always reflects the last drawn layout.
    /// </summary>
    private readonly List<Seg> _segs = new();

    private struct Seg { public Rectangle Bounds; public string Full; }

    public PathBar()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>
    /// 地址栏里敲进来的文字 → 要去的路径：去掉引号、展开 %环境变量% 和 ~，
    /// 「桌面 / 下载 / 文档 / 图片 / 音乐 / 视频」（中英文都认）换成系统库的真实路径，其余原样返回。
    /// </summary>
    public static string ResolvePath(string text)
    {
        // Strips surrounding spaces, then quotes, then spaces again, so `  "C:\x" ` becomes
        // `C:\x`.
        var p = (text ?? "").Trim().Trim('"').Trim();
        if (p.Length == 0) return p;
        // If expansion throws, the unexpanded text is kept.
        try { p = Environment.ExpandEnvironmentVariables(p); } catch { }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (p == "~") return home;
        // For example `~/docs` becomes the profile folder combined with `docs`.
        if (p.StartsWith("~\\") || p.StartsWith("~/")) return Path.Combine(home, p.Substring(2));
        // Matches either the display name or the key, ignoring case; the first matching entry
        // wins.
        foreach (var key in Services.Files.SystemFolders.Keys)
        {
            if (string.Equals(p, Services.Files.SystemFolders.NameOf(key), StringComparison.OrdinalIgnoreCase)
                || string.Equals(p, key, StringComparison.OrdinalIgnoreCase))
                return Services.Files.SystemFolders.RawPath(key);
        }
        // 「D:」这样只写盘符的当成盘的根。
        if (p.Length == 2 && p[1] == ':') return p + "\\";
        // Relative paths and anything unrecognised come back unchanged.
        return p;
    }

    // 按显示器 DPI 缩放
    private int S(int v) => (int)Math.Round(v * FinderTheme.Ui(MonoDpi.Of(this)));

    public void SetPath(string path) { _path = path ?? ""; Invalidate(); }

    // 根路径：`D:\` → `Data (D:)`；无卷标时显示「本地磁盘 (D:)」，失败回退裸盘符
    private static string RootName(string root)
    {
        // For example `D:\` gives `D:`, which is used in the label and as the fallback.
        var bare = root.TrimEnd('\\', '/');
        try
        {
            var drive = new DriveInfo(root);
            // A drive that is not ready gives an empty label, so the generic local-disk name is
            // shown.
            var label = drive.IsReady ? drive.VolumeLabel : "";
            return string.IsNullOrWhiteSpace(label) ? "本地磁盘 (" + bare + ")" : label + " (" + bare + ")";
        }
        catch { return bare; }
    }

    // 正常态=按系统规则切分；演示态=PromoData 显式给出的段
    private static List<(string Label, string Full)> BuildParts(string path)
    {
        var list = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(path)) return list;
        var demo = PromoData.DemoParts(path);
        // Demo parts are returned as given and skip the splitting below.
        if (demo != null) return demo;
        var p = path.Trim();
        try
        {
            var root = Path.GetPathRoot(p) ?? "";
            // A path with no root, such as a relative one, becomes one segment holding the whole
            // text.
            if (string.IsNullOrEmpty(root)) { list.Add((p, p)); return list; }
            list.Add((RootName(root), root));
            // For `D:\a\b`: root `D:\`, rest `a\b`, giving segments (drive name, `D:\`), (`a`,
            // `D:\a`), (`b`, `D:\a\b`).
            var rest = p.Substring(root.Length).Trim('\\', '/');
            var cur = root;
            foreach (var seg in rest.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                cur = Path.Combine(cur, seg);
                list.Add((seg, cur));
            }
        }
        catch { list.Clear(); list.Add((p, p)); }
        return list;
    }

    /// <summary>
    /// The unbounded size keeps the measured width from being clipped.
    /// </summary>
    private static int MeasureW(string text, Font font)
        => TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.Clear(FinderTheme.Content);
        // Cleared first so rectangles from an earlier layout are never hit-tested.
        _segs.Clear();

        var parts = BuildParts(_path);
        int n = parts.Count; if (n == 0) return;

        int padX = S(4), chevSize = S(13), chevGap = S(3);
        // One separator takes padX, the chevron, then padX, which matches how x advances after
        // each non-current segment.
        int chevStep = chevSize + padX * 2;

        // 记录每段的渲染宽度（文字宽 + 两侧留白）
        int[] widths = new int[n];
        for (int i = 0; i < n; i++)
        {
            var f = i == n - 1 ? FinderTheme.SmallBold : FinderTheme.Small;
            widths[i] = MeasureW(parts[i].Label, f) + chevGap * 2;
        }
        int ellW = MeasureW("…", FinderTheme.Small) + chevGap * 2;

        // 超宽时从头收起段，收起的段显示 `…` + 分隔符
        int Total(int n16)
        {
            int t = 0;
            for (int i = n16; i < n; i++) { t += widths[i]; if (i < n - 1) t += chevStep; }
            if (n16 > 0) t += ellW + chevStep;
            return t;
        }
        int startN16 = 0;
        while (startN16 < n - 1 && Total(startN16) > Width) startN16++;

        int x = 0;
        if (startN16 > 0)
        {
            var ellR = new Rectangle(x, 0, ellW, Height);
            TextRenderer.DrawText(g, "…", FinderTheme.Small, ellR, FinderTheme.TextTertiary, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // The ellipsis is not added to _segs, so it cannot be clicked.
            x += ellW + padX;
            // 段间分隔符为描边矢量 / lucide `ChevronRight`
            DrawIcon(g, new Rectangle(x, 0, chevSize, Height), "chevron-right", S(13), FinderTheme.TextTertiary); // 段间分隔符→lucide ChevronRight
            x += chevSize + padX;
        }
        for (int i = startN16; i < n; i++)
        {
            bool isCur = i == n - 1;
            var f = isCur ? FinderTheme.SmallBold : FinderTheme.Small;
            // Only non-current segments change colour on hover; the current one is always drawn in
            // the main text colour.
            var col = isCur ? FinderTheme.Text : parts[i].Full == _hoverPath ? FinderTheme.Text : FinderTheme.TextTertiary;
            var r = new Rectangle(x, 0, widths[i], Height);
            TextRenderer.DrawText(g, parts[i].Label, f, r, col, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            _segs.Add(new Seg { Bounds = r, Full = parts[i].Full });
            x += widths[i];
            if (!isCur)
            {
                x += padX;
                DrawIcon(g, new Rectangle(x, 0, chevSize, Height), "chevron-right", S(13), FinderTheme.TextTertiary); // 段间分隔符→lucide ChevronRight
                x += chevSize + padX;
            }
        }
    }

    // 在矩形内居中绘制描边矢量图标
    private static void DrawIcon(Graphics g, Rectangle rect, string key, int size, Color color)
    {
        // Centres a square of the given size inside the rectangle.
        float x = rect.X + (rect.Width - size) / 2f, y = rect.Y + (rect.Height - size) / 2f;
        GeniusIcons.Draw(g, key, new RectangleF(x, y, size, size), color, 1.6f);
    }

    private string? SegmentAt(Point p) { foreach (var s in _segs) if (s.Bounds.Contains(p)) return s.Full; return null; }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var full = SegmentAt(e.Location);
        // Repaints only when the hovered segment changes, not on every mouse move.
        if (full != _hoverPath) { _hoverPath = full; Cursor = full != null ? Cursors.Hand : Cursors.Default; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hoverPath != null) { _hoverPath = null; Cursor = Cursors.Default; Invalidate(); }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Right)
        {
            var full = SegmentAt(e.Location);
            // The location is converted to screen coordinates for whoever shows the menu.
            if (full != null) SegmentContextRequested?.Invoke(full, PointToScreen(e.Location));
            return;
        }
        // Buttons other than left and right are ignored.
        if (e.Button != MouseButtons.Left) return;
        var s = SegmentAt(e.Location);
        if (s != null) PathNavigated?.Invoke(s);
    }
}
