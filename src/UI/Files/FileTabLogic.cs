/*
 * Pure tab-bar logic for the file manager: Compute turns TabKey entries into Label titles plus
 * suffixes, widening each clashing same-title tab's suffix one parent folder at a time, with
 * parent chains from ParentNames (PromoData's layout when it has one, else PlainParents). Cycle
 * wraps Ctrl+Tab movement. ClosedStack and InsertIndex record closed tabs and put a reopened one
 * back at its old slot. SelfTest runs these routines on fixed inputs and returns a PASS/FAIL text
 * report, and FileTabViewState holds per-tab view snapshot fields.
 */
namespace VelteRix.Prototype.UI.Files;

using System;
using System.Collections.Generic;
using System.Linq;
using VelteRix.Prototype.Services.Promo;

/// <summary>文件管理器多标签的纯逻辑：同名标签的层级标注 + 关闭标签的"撤销"栈。</summary>
internal static class FileTabLogic
{
    /// <summary>关闭记录最多保留的条数。</summary>
    public const int MaxClosed = 20;

    /// <summary>
    /// 一个路径的各级上级文件夹名，由近及远。
    /// </summary>
    public static IReadOnlyList<string> ParentNames(string path)
    {
        // When PromoData.DemoParts gives a part list, its last entry is treated as the item itself
        // and the Item1 names before it are returned nearest first, the same order PlainParents
        // produces.
        if (PromoData.DemoParts(path) is { } parts)
        {
            var list = new List<string>();
            for (var i = parts.Count - 2; i >= 0; i--) list.Add(parts[i].Item1);
            return list;
        }

        return PlainParents(path);
    }

    internal static IReadOnlyList<string> PlainParents(string path)
    {
        var list = new List<string>();
        // Null, empty or whitespace paths yield an empty list, so Compute gives such tabs no
        // suffix.
        if (string.IsNullOrWhiteSpace(path)) return list;
        // Both slash kinds count as separators and trailing separators are dropped, so the last
        // part is the item itself and the loop starts one before it; F:\项目\设计稿 gives [项目, F:], so
        // a drive root is a usable parent.
        var parts = path.Replace('/', '\\').TrimEnd('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        for (var i = parts.Length - 2; i >= 0; i--) list.Add(parts[i]);
        return list;
    }

    /// <summary>一个标签的显示结果：标题 + 用来区分的后缀。</summary>
    public readonly record struct Label(string Title, string Suffix);

    /// <summary>用作求分键的投影类型；记录类型的相等性随成员自动给出。</summary>
    public readonly record struct TabKey(string Title, string Path, bool Special);

    /// <summary>
    /// 同名的标签各自往上多带一级，全部相同就继续往上，直到能分开为止。
    /// 上一级是盘符根（<c>F:</c>）也用来分，它本身就是两个标签的差别。
    /// </summary>
    public static Label[] Compute(IReadOnlyList<TabKey> tabs, Func<string, IReadOnlyList<string>>? parents = null)
    {
        // Callers can inject a parent lookup, as SelfTest does with PlainParents; otherwise
        // ParentNames is used.
        parents ??= ParentNames;
        var labels = new Label[tabs.Count];
        // Every tab starts with its own title and an empty suffix; only tabs in a clashing group
        // are given a suffix below.
        for (var i = 0; i < tabs.Count; i++) labels[i] = new Label(tabs[i].Title, "");

        // Special tabs and empty titles are left out, and titles are grouped ignoring case, so
        // Docs and docs clash while two special tabs with equal titles keep no suffix; only groups
        // of two or more are processed.
        foreach (var group in tabs.Select((t, i) => (t, i))
                     .Where(x => !x.t.Special && x.t.Title.Length > 0)
                     .GroupBy(x => x.t.Title, StringComparer.OrdinalIgnoreCase)
                     .Where(g => g.Count() >= 2))
        {
            var idx = group.Select(x => x.i).ToList();
            // 每个标签当前带几级上一级文件夹（从 1 开始）
            var depth = idx.ToDictionary(i => i, _ => 1);
            // Each tab's parent chain is computed once per group and reused by Suffix on every
            // round.
            var chain = idx.ToDictionary(i => i, i => parents(tabs[i].Path));
            // Each round finds tabs whose current suffixes still collide, ignoring case, and
            // deepens only those, so tabs already unique keep their depth; parents [x, a, F:] and
            // [x, b, F:] both start as x, clash, move to depth 2 and end as x — a and x — b. The
            // loop stops when a round changes nothing or after 16 rounds.
            for (var round = 0; round < 16; round++)
            {
                var clash = idx.GroupBy(i => Suffix(i), StringComparer.OrdinalIgnoreCase)
                               .Where(x => x.Count() >= 2)
                               .ToList();
                var changed = false;
                foreach (var g in clash)
                    foreach (var i in g)
                    {
                        // A tab whose whole chain is already shown cannot go deeper; if every
                        // clashing tab is at that limit, as for one path opened twice, changed
                        // stays false and the loop exits.
                        if (depth[i] >= chain[i].Count) continue;
                        depth[i]++;
                        changed = true;
                    }
                if (!changed) break;
            }
            foreach (var i in idx) labels[i] = new Label(tabs[i].Title, Suffix(i));
            // The continue only separates the loop body from the local function below, which reads
            // this group's depth and chain dictionaries.
            continue;

            string Suffix(int i)
            {
                var p = chain[i];
                // Depth starts at 1 even for an empty chain, so Min keeps Take within the chain
                // and an empty chain yields an empty suffix.
                var n = Math.Min(depth[i], p.Count);
                return n > 0 ? string.Join(" — ", p.Take(n)) : "";
            }
        }
        return labels;
    }

    /// <summary>
    /// <c>Ctrl+Tab</c>/<c>Ctrl+Shift+Tab</c> 沿标签顺序往前后切，首尾相接。
    /// 只有一个标签时没有可切的，原地返回。
    /// </summary>
    public static int Cycle(int current, int count, int dir)
    {
        // With zero or one tab the position is kept, though a negative current is raised to 0.
        if (count <= 1) return Math.Max(0, current);
        // C# % keeps the sign of the left operand, so adding count and taking % again maps
        // negatives into range: Cycle(0, 3, -1) is ((-1 % 3) + 3) % 3 = 2.
        return ((current + dir) % count + count) % count;
    }

    /// <summary>关闭记录的全部信息：恢复路径、原先的视图形态及其根目录、原位置。</summary>
    public sealed record ClosedTab(string Path, string ViewKind, string ViewRoot, int Index);

    /// <summary>最近关闭的标签，后关的先弹出；超过上限时丢掉最早的。</summary>
    public sealed class ClosedStack
    {
        /// <summary>
        /// Oldest entry at index 0, newest at the end; Items returns this list itself in that
        /// order.
        /// </summary>
        private readonly List<ClosedTab> _items = new();

        public int Count => _items.Count;

        public IReadOnlyList<ClosedTab> Items => _items;

        public void Push(ClosedTab t)
        {
            // After appending, the oldest entries are removed from the front until at most
            // MaxClosed remain, so pushing P1 to P25 leaves P6 to P25.
            _items.Add(t);
            while (_items.Count > MaxClosed) _items.RemoveAt(0);
        }

        public ClosedTab? Pop()
        {
            // An empty stack returns null instead of throwing, so callers can pop in a loop until
            // null.
            if (_items.Count == 0) return null;
            var t = _items[^1];
            _items.RemoveAt(_items.Count - 1);
            return t;
        }
    }

    /// <summary>
    /// 把一个还原回标签栏的标签插回它原来的位置；原位置若已容不下，放到末尾。
    /// 传入的下标必须是"从栏里移除它之前"的位置。
    /// </summary>
    public static int InsertIndex(int originalIndex, int currentCount) =>
        Math.Clamp(originalIndex, 0, Math.Max(0, currentCount));

    /// <summary>测试入口。</summary>
    public static string SelfTest()
    {
        // L renders each label as its title, or title — suffix, joined with |, so each expectation
        // is compared as one string.
        static string L(Label[] l) =>
            string.Join(" | ", l.Select(x => x.Suffix.Length == 0 ? x.Title : $"{x.Title} — {x.Suffix}"));

        var sb = new System.Text.StringBuilder();
        int pass = 0, fail = 0;
        sb.AppendLine("selftest=tabs  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        // Check counts and logs each result; a failure appends the detail text when one is given,
        // usually the rendered actual value.
        void Check(string name, bool ok, string detail = "")
        {
            if (ok) { pass++; sb.AppendLine("PASS " + name); }
            else { fail++; sb.AppendLine("FAIL " + name + (detail.Length > 0 ? "：" + detail : "")); }
        }

        // Any exception from the checks is caught below and counted as one failure, so the report
        // is still returned.
        try
        {
            Func<string, IReadOnlyList<string>> plain = PlainParents;
            // D builds a TabKey titled with the last path segment, or 首页 for a special tab, unless
            // a title is passed.
            TabKey D(string path, bool special = false, string? title = null) =>
                new(title ?? (special ? "首页" : path.TrimEnd('\\').Split('\\').Last()), path, special);

            // 多级往上：2 个同名
            var two = Compute(new[] { D(@"F:\推广演示公司\设计稿\春季上新\设计稿"), D(@"F:\推广演示公司\设计稿\夏季上新\设计稿") }, plain);
            Check("同名 2 个：各加上一级", L(two) == "设计稿 — 春季上新 | 设计稿 — 夏季上新", L(two));

            var three = Compute(new[] { D(@"F:\推广演示公司\设计稿\春季上新\设计稿"), D(@"F:\推广演示公司\设计稿\夏季上新\设计稿"), D(@"F:\推广演示公司\设计稿\秋季停机\设计稿") }, plain);
            Check("同名 3 个：各加上一级", L(three) == "设计稿 — 春 | 设计稿 — 夏 | 设计稿 — 秋", L(three));

            // 一级存不下就接着往上
            var deep = Compute(new[] { D(@"F:\x\末\最后\设计稿"), D(@"F:\y\末\最后\设计稿") }, plain);
            Check("上一级也同名：再往上一级", L(deep) == "设计稿 — 春 — x | 设计稿 — 春 — y", L(deep));

            // 部分同名：只提升那两个
            var partial = Compute(new[] { D(@"F:\推广演示公司\设计稿\春\设计稿"), D(@"F:\推广演示公司\设计稿\夏\设计稿"), D(@"F:\推广演示公司\设计稿\秋天\其他") }, plain);
            Check("3 个里 2 个上一级相同：只有这两个往上加", L(partial) == "设计稿 — 春 — x | 设计稿 — 春 — y | 设计稿 — 夏", L(partial));

            // 上级是盘符
            var drive = Compute(new[] { D(@"F:\设计稿"), D(@"G:\设计稿") }, plain);
            Check("上级是盘符", L(drive) == "设计稿 — F: | 设计稿 — G:", L(drive));

            // 父级最后一级赶上标签自己：没得往上，停在当前就行，也不能死循环
            var parent = Compute(new[] { D(@"F:\项目\设计稿"), D(@"F:\项目\设计稿") }, plain);
            Check("同一路径开了两次：加到没有上级为止，不死循环", L(parent) == "设计稿 — 项目 — F: | 设计稿 — 项目 — F:", L(parent));

            // 不同名不加
            var diff = Compute(new[] { D(@"F:\设计稿"), D(@"F:\正文") }, plain);
            Check("不同名：不加后缀", L(diff) == "设计稿 | 正文", L(diff));

            // 首页 / 搜索不算
            var mixed = Compute(new[] { D(@"F:\a"), D("::home", true), D("::home", true), D(@"F:\设计稿", true, "搜索: " + "设计稿") }, plain);
            Check("首页 / 搜索标签不参与（两个首页也不加）", L(mixed) == "设计稿 | 首页 | 首页 | 搜索: 设计稿", L(mixed));

            // 搜索标签的标题就是文件夹名 = 文件夹标题：也不算
            var special = Compute(new[] { D(@"F:\a"), D(@"F:\项目\设计稿", true, "设计稿") }, plain);
            Check("特殊标签和普通标签同名也不互相区分", L(special) == "设计稿 | 设计稿", L(special));

            // 大小写
            var word = Compute(new[] { D(@"F:\Docs\a"), D(@"F:\docs\b") }, plain);
            Check("大小写不敏感", L(word) == "Docs — a | docs — b", L(word));

            // 关闭记录
            var stack = new ClosedStack();
            // Pop on a fresh stack must return null and leave Count at 0.
            Check("空栈弹出得 null", stack.Pop() is null && stack.Count == 0);
            stack.Push(new ClosedTab("A", "", "", 0));
            stack.Push(new ClosedTab("B", "column", @"F:\root", 1));
            stack.Push(new ClosedTab("C", "", "", 5));
            var popped = stack.Pop();
            Check("后关的先弹出", popped?.Path == "C" && stack.Count == 2, popped?.Path ?? "null");
            popped = stack.Pop();
            Check("弹出带回视图类型和分栏根", popped?.Path == "B" && popped.ViewKind == "column" && popped.ViewRoot == @"F:\root" && popped.Index == 1);

            // 插回原位
            var list = new List<string> { "X", "Y", "Z" };
            // InsertIndex(1, 3) keeps index 1, so B lands between X and Y.
            var at = InsertIndex(1, list.Count);
            list.Insert(at, "B");
            Check("插回原来的位置", string.Join(",", list) == "X,B,Y,Z", string.Join(",", list));
            // InsertIndex(9, 4) clamps to 4, the list length, so Insert appends at the end.
            at = InsertIndex(9, list.Count);
            list.Insert(at, "C");
            Check("原位置已超出：放最后", string.Join(",", list) == "X,B,Y,Z,C", string.Join(",", list));
            // Negative indexes clamp to 0, placing the tab first.
            Check("下标为 0 插最前", InsertIndex(0, 3) == 0 && InsertIndex(-4, 3) == 0);

            // 20 条上限，丢最早的
            var full = new ClosedStack();
            // Pushing 25 entries exceeds MaxClosed by five, so P1 to P5 are dropped from the
            // front.
            for (var i = 1; i <= 25; i++) full.Push(new ClosedTab("P" + i, "", "", i));
            Check("压入 25 个只留 20 个", full.Count == MaxClosed, full.Count.ToString());
            Check("丢的是最早的（最老的是 P6）", full.Items[0].Path == "P6" && full.Items[^1].Path == "P25", full.Items[0].Path + ".." + full.Items[^1].Path);

            // 弹到空为止
            var n = 0;
            while (full.Pop() is not null) n++;
            Check("全部弹完正好 20 次，之后为空", n == MaxClosed && full.Count == 0);

            // 循环切换
            Check("Ctrl+Tab：0→1", Cycle(0, 3, 1) == 1);
            Check("Ctrl+Tab：最后一个回到 0", Cycle(2, 3, 1) == 0);
            Check("Ctrl+Shift+Tab：0 回到最后", Cycle(0, 3, -1) == 2);
            Check("Ctrl+Shift+Tab：2→1", Cycle(2, 3, -1) == 1);
            Check("只有 1 个标签：原地不动", Cycle(0, 1, 1) == 0 && Cycle(0, 1, -1) == 0);
            Check("2 个标签来回", Cycle(0, 2, 1) == 1 && Cycle(1, 2, 1) == 0 && Cycle(0, 2, -1) == 1);
        }
        catch (Exception x) { fail++; sb.AppendLine("FAIL 异常：" + x); }
        // The totals line follows the timestamped header and one line per check.
        sb.AppendLine($"合计 PASS {pass} FAIL {fail}");
        return sb.ToString();
    }
}

/// <summary>
/// 单标签的视图快照：目录、形态、选中项、列浏览各列位置、水平偏移、焦点项与首个可见项。
/// </summary>
internal sealed class FileTabViewState
{
    /// <summary>
    /// Fields are public and mutable with empty defaults, so a new snapshot can be read before
    /// anything is stored in it.
    /// </summary>
    public string Folder = "";
    public string ViewKind = "";
    public List<string> Selected = new();
    /// <summary>
    /// Column positions are keyed by string compared ignoring case, so keys differing only in case
    /// share one entry.
    /// </summary>
    public Dictionary<string, int> ColumnScroll = new(StringComparer.OrdinalIgnoreCase);
    public int HScroll;
    public string? Focused;
    public string? TopItemPath;
}
