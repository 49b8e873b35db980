/*
 * Pure helpers behind a column-style file browser that touch neither controls nor the file system,
 * except through the callbacks they are given. SplitColumns turns a root folder and a drilled-down
 * path into one column per folder level. MoveIndex and TypeAhead choose the focused row in a
 * column. ScrollTarget, AutoFitWidth, ClampWidth, SplitterHit and PreviewWidth work out horizontal
 * layout in pixels. FitImage, CheckNewName and BaseNameLength serve the preview and rename box.
 * SelfTest runs fixed cases through these helpers and a few outside ones and returns a text
 * report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 栏位式文件浏览的全部纯逻辑：拆栏、键盘移动、打字定位、滑动目标、自适应宽度、拖宽、图片适配、改名校验。
/// </summary>
internal static class ColumnLogic
{
    public static string Norm(string p)
    {
        // Null or empty input becomes an empty string. If GetFullPath throws, the path is kept as
        // given.
        if (string.IsNullOrEmpty(p)) return "";
        try { p = Path.GetFullPath(p); } catch { }
        // Trailing slashes are stripped only when the path is longer than 3 characters, so a drive
        // root like "D:\" keeps its slash while "D:\a\" becomes "D:\a".
        if (p.Length > 3) p = p.TrimEnd('\\', '/');
        return p;
    }

    /// <summary>
    /// Both paths are normalized first, so "D:\资料\" and "d:\资料" compare equal. A null on either
    /// side gives false.
    /// </summary>
    public static bool SamePath(string a, string b) => a != null && b != null && string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);

    public static bool IsUnderOrSame(string child, string parent)
    {
        string c = Norm(child), pr = Norm(parent);
        if (string.Equals(c, pr, StringComparison.OrdinalIgnoreCase)) return true;
        // The parent gets a trailing backslash before the prefix test, so "D:\ab" is not treated
        // as inside "D:\a". A drive root like "D:\" already ends in one, so nothing is added.
        string root = pr.EndsWith("\\") ? pr : pr + "\\";
        return c.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>根文件夹 + 一路点下来的文件夹，从根起一层一层地拆。不在根下面返回 null。</summary>
    public static List<string> SplitColumns(string root, string path)
    {
        if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(path)) return null;
        root = Norm(root); path = Norm(path);
        // When the path is the root itself, there is a single column.
        if (SamePath(root, path)) return new List<string> { root };
        string prefix = root.EndsWith("\\") ? root : root + "\\";
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
        var list = new List<string> { root };
        string cur = root;
        // Only the part after the root prefix is split, and each segment extends the previous
        // column. For root "D:\资料" and path "D:\资料\项目\春季上新", the remainder "项目\春季上新" yields
        // "D:\资料", "D:\资料\项目" and "D:\资料\项目\春季上新".
        foreach (string seg in path.Substring(prefix.Length).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            cur = Path.Combine(cur, seg);
            list.Add(cur);
        }
        return list;
    }

    /// <summary>键盘移动，返回新的焦点下标（到头不动）。PageRows 是一页看得见几行。count 是 0 返回 -1。</summary>
    public static int MoveIndex(int count, int cur, System.Windows.Forms.Keys key, int pageRows)
    {
        if (count <= 0) return -1;
        pageRows = Math.Max(1, pageRows);
        // A focus left past the end, for example after items were removed, is pulled back to the
        // last row first. With count 4 and cur 9, Up gives 2.
        if (cur >= count) cur = count - 1;
        switch (key)
        {
            // A negative cur means no focus yet. Up then selects the last row and Down the first.
            case System.Windows.Forms.Keys.Up: return cur < 0 ? count - 1 : Math.Max(0, cur - 1);
            case System.Windows.Forms.Keys.Down: return cur < 0 ? 0 : Math.Min(count - 1, cur + 1);
            case System.Windows.Forms.Keys.Home: return 0;
            case System.Windows.Forms.Keys.End: return count - 1;
            case System.Windows.Forms.Keys.PageUp: return cur < 0 ? 0 : Math.Max(0, cur - pageRows);
            // With no focus, PageDown lands on index pageRows, capped at the last row. With focus,
            // 3 + 5 in a 10-row list gives 8, and from 8 it gives 9.
            case System.Windows.Forms.Keys.PageDown: return cur < 0 ? Math.Min(count - 1, pageRows) : Math.Min(count - 1, cur + pageRows);
        }
        // Keys that are not handled return the clamped cur unchanged.
        return cur;
    }

    /// <summary>打字定位：不分大小写前缀匹配，从 cur+1 往后绕一圈。typed 全是同一个字符视作循环（aa aa aaa 依次）。找不到返回 -1。</summary>
    public static int TypeAhead(int count, Func<int, string> nameAt, int cur, string typed)
    {
        if (count <= 0 || string.IsNullOrEmpty(typed)) return -1;
        // A string made of one repeated character, ignoring case (such as "aa"), is collapsed to
        // that single character, so each further press cycles through the matches.
        bool same = typed.Length > 1 && typed.All(ch => char.ToLowerInvariant(ch) == char.ToLowerInvariant(typed[0]));
        string p = same ? typed.Substring(0, 1) : typed;
        // For a single or repeated character, the search starts after the current row so the focus
        // moves on. For a longer distinct prefix, it starts at the current row, which therefore
        // stays focused while it still matches ("al" on "alpha").
        int start = same || typed.Length == 1 ? cur + 1 : Math.Max(0, cur);
        if (start < 0) start = 0;
        for (int k = 0; k < count; k++)
        {
            // The modulo wraps the search so every row is tried once. With cur 7 and "aa", rows 8
            // and 9 miss, then rows 0 to 5 miss, and "alpha" at 6 is returned.
            int i = (start + k) % count;
            if ((nameAt(i) ?? "").StartsWith(p, StringComparison.CurrentCultureIgnoreCase)) return i;
        }
        return -1;
    }

    /// <summary>滑动目标：放不下才滑，往右不滑出去；焦点栏露在外面就滑进来；焦点栏比视口还宽就左边对齐。</summary>
    public static int ScrollTarget(IReadOnlyList<int> widths, int viewport, int current, int focusCol, bool snapEnd)
    {
        int total = 0;
        // Negative widths count as 0. The largest offset is the total width minus the viewport,
        // never below 0.
        foreach (int w in widths) total += Math.Max(0, w);
        int max = Math.Max(0, total - Math.Max(0, viewport));
        // snapEnd jumps to the far right. Otherwise the current offset is kept within range.
        int t = snapEnd ? max : Math.Clamp(current, 0, max);
        if (focusCol >= 0 && focusCol < widths.Count)
        {
            int left = 0;
            for (int i = 0; i < focusCol; i++) left += Math.Max(0, widths[i]);
            int right = left + Math.Max(0, widths[focusCol]);
            // The right-edge check runs before the left-edge check, so a focused column wider than
            // the viewport ends up left-aligned. With widths 232,232,232,280, viewport 200 and
            // focus column 1 (left 232, right 464), the snapped 776 is pulled back to 232.
            if (right > t + viewport) t = right - viewport;
            if (left < t) t = left;
        }
        // With the same widths and viewport 800, the total is 976 and the maximum is 176. Focus
        // column 3 spans 696 to 976 and is already visible, so the result is 176.
        return Math.Clamp(t, 0, max);
    }

    /// <summary>自适应宽度：名字 + 图标 + 标记，夹在上下限里。</summary>
    public static int AutoFitWidth(int longestNameDip, bool hasFolders, int minDip, int maxDip)
    {
        // The longest name gets 58 pixels of fixed padding, plus 48 when hasFolders. A name of 180
        // with folders gives 286 before clamping.
        int w = 37 + longestNameDip + 8 + (hasFolders ? 48 : 0) + 5 + 8;
        return Math.Clamp(w, minDip, maxDip);
    }

    /// <summary>拖宽时把宽度夹在限制里。</summary>
    public static int ClampWidth(int dip, int minDip, int maxDip) => Math.Clamp(dip, minDip, maxDip);

    /// <summary>分隔条命中测试：离每条分隔线水平距离在一半热区内，取最近的那条。没命中返回 -1。</summary>
    public static int SplitterHit(IReadOnlyList<int> edges, int x, int hitPx)
    {
        int best = -1, bestDist = int.MaxValue;
        // The half-width rounds up and is at least 1. With hitPx 9 it is 5, so x 468 hits the edge
        // at 464 but 470 does not.
        int half = Math.Max(1, (hitPx + 1) / 2);
        for (int i = 0; i < edges.Count; i++)
        {
            int d = Math.Abs(x - edges[i]);
            // The strict comparison keeps the earlier edge when two edges are equally close.
            if (d <= half && d < bestDist) { best = i; bestDist = d; }
        }
        return best;
    }

    /// <summary>预览区宽度 = 视口 - 各栏合计，不小于 minPx。</summary>
    public static int PreviewWidth(int viewport, int colsWidth, int minPx) => Math.Max(minPx, viewport - colsWidth);

    /// <summary>图片在预览区里的尺寸：等比缩放，小图最多放大 maxScale 倍。返回 0,0 表示没法画。</summary>
    public static (int W, int H) FitImage(int origW, int origH, int boxW, int boxH, double maxScale)
    {
        if (origW <= 0 || origH <= 0 || boxW <= 0 || boxH <= 0) return (0, 0);
        // The smaller of the two ratios keeps the aspect ratio. For a 1000x3000 image in a 900x600
        // box, the ratio is 0.2, giving 200x600.
        double scale = Math.Min((double)boxW / origW, (double)boxH / origH);
        // The cap only limits enlargement. A 400x300 image in a 1000x1000 box would scale by 2.5,
        // but with maxScale 2 it becomes 800x600.
        if (scale > maxScale) scale = maxScale;
        // Each side is at least 1 pixel after rounding, so a very thin image still gets a drawable
        // size.
        return (Math.Max(1, (int)Math.Round(origW * scale)), Math.Max(1, (int)Math.Round(origH * scale)));
    }

    /// <summary>改名校验。返回 null 是可以改；返回文字是不让改、原因是什么。`exists(候选全路径)` 判断是不是已经有这个名字了。</summary>
    public static string CheckNewName(string oldPath, string newName, Func<string, bool> exists)
    {
        // Surrounding whitespace is removed before any check, so "  a.txt " is judged as "a.txt".
        string n = (newName ?? "").Trim();
        if (n.Length == 0) return "名字不能是空的";
        if (n == "." || n == "..") return "名字不能是 . 或 ..";
        // The set of forbidden characters comes from Path.GetInvalidFileNameChars. The message
        // lists them for the user.
        if (n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "名字里不能有 \\ / : * ? \" < > |";
        if (n.EndsWith(' ') || n.EndsWith('.')) return "名字不能以空格或点结尾";
        // Trailing slashes are trimmed so a folder path given as "D:\a\b\" still yields its parent
        // "D:\a".
        string dir = Path.GetDirectoryName(oldPath.TrimEnd('\\', '/')) ?? "";
        string target = Path.Combine(dir, n);
        // A target equal to the old path ignoring case is accepted before exists is consulted.
        // This lets a case-only rename like "B.txt" to "b.txt" pass, even though exists would
        // report the file itself.
        if (string.Equals(target, oldPath.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return null;
        if (exists(target)) return "这里已经有「" + n + "」了";
        return null;
    }

    /// <summary>重命名编辑框默认选的长度：文件是名字不含最后一个扩展名，文件夹是全名。扩展名放开头（`.gitignore`）不算。</summary>
    public static int BaseNameLength(string name, bool isDir)
    {
        if (isDir) return name.Length;
        int dot = name.LastIndexOf('.');
        // A dot at index 0 counts as no extension. "海边日落.jpg" gives 4, while ".gitignore" gives
        // its full 10.
        return dot <= 0 ? name.Length : dot;
    }

    /// <summary>逻辑自检，返回逐项 PASS / FAIL 的报告。</summary>
    public static string SelfTest()
    {
        var sb = new System.Text.StringBuilder();
        int pass = 0, fail = 0;
        // T counts each check and writes one PASS or FAIL line. When a detail string is given, it
        // is appended to a FAIL line.
        void T(string name, bool ok, string detail = "") { if (ok) { pass++; sb.AppendLine("PASS " + name); } else { fail++; sb.AppendLine("FAIL " + name + (detail.Length > 0 ? "：" + detail : "")); } }
        static string J(IEnumerable<string> l) => l == null ? "null" : string.Join(" | ", l);
        static string J2(IEnumerable<int> s) => string.Join(",", s);
        // The header line carries the local time of the run.
        sb.AppendLine("selftest=columns  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        try
        {
            // 拆栏
            var r1 = SplitColumns(@"D:\资料", @"D:\资料\项目\春季上新");
            T("拆栏：根下三层", r1 != null && r1.Count == 3 && r1[0] == @"D:\资料" && r1[1] == @"D:\资料\项目" && r1[2] == @"D:\资料\项目\春季上新", J(r1));
            var r2 = SplitColumns(@"D:\", @"D:\a\b");
            T("拆栏：盘符根目录", r2 != null && r2.Count == 3 && r2[0] == @"D:\" && r2[1] == @"D:\a" && r2[2] == @"D:\a\b", J(r2));
            T("拆栏：前缀相同但不是子目录（资料 / 资料库）", SplitColumns(@"D:\资料", @"D:\资料库\x") == null);
            var r3 = SplitColumns(@"D:\资料\", @"d:\资料");
            T("拆栏：同一个文件夹（大小写、末尾斜杠）", r3 != null && r3.Count == 1, J(r3));
            T("拆栏：不在根下面", SplitColumns(@"D:\资料", @"E:\别的") == null);
            T("拆栏：空根", SplitColumns("", @"D:\x") == null);
            T("子目录判断", IsUnderOrSame(@"D:\a\b", @"D:\a") && !IsUnderOrSame(@"D:\ab", @"D:\a") && IsUnderOrSame(@"D:\a", @"D:\a\"));

            // 键盘移动
            T("移动：↓", MoveIndex(10, 3, System.Windows.Forms.Keys.Down, 5) == 4);
            T("移动：↑ 到顶不动", MoveIndex(10, 0, System.Windows.Forms.Keys.Up, 5) == 0);
            T("移动：↓ 到底不动", MoveIndex(10, 9, System.Windows.Forms.Keys.Down, 5) == 9);
            T("移动：Home / End", MoveIndex(10, 4, System.Windows.Forms.Keys.Home, 5) == 0 && MoveIndex(10, 4, System.Windows.Forms.Keys.End, 5) == 9);
            T("移动：PageDown / PageUp", MoveIndex(10, 3, System.Windows.Forms.Keys.PageDown, 5) == 8 && MoveIndex(10, 8, System.Windows.Forms.Keys.PageDown, 5) == 9 && MoveIndex(10, 3, System.Windows.Forms.Keys.PageUp, 5) == 0);
            T("移动：还没有焦点（↓ 第一项，↑ 最后一项）", MoveIndex(10, -1, System.Windows.Forms.Keys.Down, 5) == 0 && MoveIndex(10, -1, System.Windows.Forms.Keys.Up, 5) == 9);
            T("移动：空栏", MoveIndex(0, -1, System.Windows.Forms.Keys.Down, 5) == -1);
            T("移动：焦点超出（项被删了）", MoveIndex(4, 9, System.Windows.Forms.Keys.Up, 5) == 2);

            // 打字定位
            var fake = new[] { "安装包", "项目", "设计稿", "灵感", "旧资料", "说明.txt", "alpha", "Apple", "beta", "Banana" };
            int kpi(int cur, string t) => TypeAhead(fake.Length, i => fake[i], cur, t);
            T("打字：a → alpha", kpi(-1, "a") == 6, kpi(-1, "a").ToString());
            T("打字：在 alpha 上再按 a → Apple", kpi(6, "a") == 7);
            T("打字：aa 连按轮流跳", kpi(7, "aa") == 6);
            T("打字：ap → Apple", kpi(6, "ap") == 7);
            T("打字：al 当前项已匹配不动", kpi(6, "al") == 6);
            T("打字：中文 设 → 设计稿", kpi(-1, "设") == 2);
            T("打字：大小写不敏感 B → beta", kpi(-1, "B") == 8);
            T("打字：找不到", kpi(0, "zz") == -1);

            // 滑动
            var w1 = new[] { 232, 232, 232, 280 };
            // Traced in ScrollTarget: total 976 minus viewport 800 gives 176, and column 3 is
            // already inside.
            T("滑动：新开一栏，最右完整可见", ScrollTarget(w1, viewport: 800, current: 0, focusCol: 3, snapEnd: true) == 176, ScrollTarget(w1, 800, 0, 3, true).ToString());
            T("滑动：放得下就不滑", ScrollTarget(w1, 2000, 50, 1, true) == 0);
            T("滑动：← 回到第一栏，第一栏完整可见", ScrollTarget(w1, 800, 176, 0, false) == 0);
            T("滑动：焦点栏在右边外面", ScrollTarget(w1, 500, 0, 2, false) == 196, ScrollTarget(w1, 500, 0, 2, false).ToString());
            T("滑动：窄窗口（比一栏还窄）焦点栏左边对齐", ScrollTarget(w1, 200, 0, 1, true) == 232, ScrollTarget(w1, 200, 0, 1, true).ToString());
            var w2 = Enumerable.Repeat(232, 8).Append(280).ToArray();
            int tw = ScrollTarget(w2, 1000, 0, 7, true);
            // Nine widths total 2136. Viewport 1000 gives maximum 1136, which snapEnd selects, and
            // column 7 (1624 to 1856) fits within it.
            T("滑动：8 栏 + 预览，最右两栏（第 8 栏和预览）完整可见", tw == 1136 && !(tw > 1624), J2(new[] { tw }));

            // 自适应宽度
            T("自适应：短名字不小于最小宽", AutoFitWidth(20, false, 160, 420) == 160);
            T("自适应：长名字不超过 420", AutoFitWidth(900, true, 144, 420) == 420);
            T("自适应：中间值", AutoFitWidth(180, true, 144, 420) == 286);

            // 分隔条
            var edges = new[] { 232, 464, 696 };
            T("分隔条：正好在线上", SplitterHit(edges, 464, 9) == 1);
            T("分隔条：线左右 4 像素内都算", SplitterHit(edges, 460, 9) == 1 && SplitterHit(edges, 468, 9) == 1 && SplitterHit(edges, 701, 9) == 2);
            T("分隔条：离线 6 像素不算", SplitterHit(edges, 470, 9) == -1 && SplitterHit(edges, 100, 9) == -1);
            T("分隔条：两条挨得近取近的", SplitterHit(new[] { 100, 106 }, 104, 9) == 1 && SplitterHit(new[] { 100, 106 }, 102, 9) == 0);

            // 拖宽 / 预览区
            T("拖宽：最小 160 / 最大 520", ClampWidth(90, 160, 520) == 160 && ClampWidth(900, 160, 520) == 520 && ClampWidth(300, 160, 520) == 300);
            T("预览区：占满剩下的", PreviewWidth(1200, 696, 280) == 504);
            T("预览区：不小于 280（放不下就滑）", PreviewWidth(900, 696, 280) == 280);

            // 图片适配
            var f1 = FitImage(400, 300, 1000, 1000, 2.0);
            T("图片：小图最多放大 2 倍", f1.W == 800 && f1.H == 600, $"{f1.W}x{f1.H}");
            var f2 = FitImage(4000, 2000, 800, 600, 2.0);
            T("图片：大图等比缩进", f2.W == 800 && f2.H == 400, $"{f2.W}x{f2.H}");
            var f3 = FitImage(1000, 3000, 900, 600, 2.0);
            T("图片：竖图按高缩", f3.W == 200 && f3.H == 600, $"{f3.W}x{f3.H}");
            T("图片：尺寸为 0 不画", FitImage(0, 10, 100, 100, 2.0) == (0, 0));

            // 改名校验
            Func<string, bool> ex = p => p.EndsWith("已有.txt", StringComparison.OrdinalIgnoreCase);
            T("改名：非法字符", CheckNewName(@"D:\a\b.txt", "c/d.txt", ex) != null);
            T("改名：以点结尾", CheckNewName(@"D:\a\b.txt", "c.", ex) != null);
            T("改名：重名", CheckNewName(@"D:\a\b.txt", "已有.txt", ex) != null);
            T("改名：只改大小写允许", CheckNewName(@"D:\a\B.txt", "b.txt", p => true) == null);
            T("改名：正常", CheckNewName(@"D:\a\b.txt", "新名字.txt", ex) == null);
            // 文件名编辑框默认选多长：最后一个扩展名前面那段，没有扩展名就是全部
            T("改名：默认不选扩展名", BaseNameLength("海边日落.jpg", false) == 4 && BaseNameLength("文件夹.v2", true) == 6 && BaseNameLength(".gitignore", false) == 10);
            // These checks exercise FolderPeekWindow.EffectiveSources, FileDropRules.Decide and
            // ColumnViewPrefs.Key through the results they are expected to return.
            var mv1 = VelteRix.Prototype.UI.Peek.FolderPeekWindow.EffectiveSources(new[] { @"D:\p\a.txt", @"D:\p\sub" }, @"D:\p", true);
            T("拖放：移动到原来的文件夹 = 什么都不做", mv1.Count == 0, J(mv1));
            var mv2 = VelteRix.Prototype.UI.Peek.FolderPeekWindow.EffectiveSources(new[] { @"D:\p\sub", @"D:\p\a.txt" }, @"D:\p\sub\in", true);
            T("拖放：文件夹不能拖进自己里面", mv2.Count == 1 && mv2[0] == @"D:\p\a.txt", J(mv2));
            T("拖放：同盘移动、跨盘复制、Ctrl 复制、Shift 移动", VelteRix.Prototype.Services.Files.FileDropRules.Decide(0, true, false, @"D:\x.txt", @"D:\y") == System.Windows.Forms.DragDropEffects.Move && VelteRix.Prototype.Services.Files.FileDropRules.Decide(0, true, false, @"C:\x.txt", @"D:\y") == System.Windows.Forms.DragDropEffects.Copy && VelteRix.Prototype.Services.Files.FileDropRules.Decide((int)System.Windows.Forms.DragDropKeyStates.ControlKey, true, false, @"D:\x.txt", @"D:\y") == System.Windows.Forms.DragDropEffects.Copy && VelteRix.Prototype.Services.Files.FileDropRules.Decide((int)System.Windows.Forms.DragDropKeyStates.ShiftKey, true, false, @"C:\x.txt", @"D:\y") == System.Windows.Forms.DragDropEffects.Move);
            T("视图记忆：键不分大小写、去掉末尾斜杠", ColumnViewPrefs.Key(@"D:\资料\") == ColumnViewPrefs.Key(@"d:\资料"));
        }
        catch (Exception ex) { fail++; sb.AppendLine("FAIL 异常：" + ex); }
        // The last line sums the counts and says whether every check passed.
        sb.AppendLine($"结果：{pass} 项通过，{fail} 项失败 → {(fail == 0 ? "全部 PASS" : "有 FAIL")}");
        return sb.ToString();
    }
}
