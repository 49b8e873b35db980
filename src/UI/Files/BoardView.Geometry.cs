/*
 * Builds the board's layout records (action bar, column grid, hit result, whole-board layout) and
 * a self-test that drives a real BoardView over a temporary folder tree. The test creates the
 * folders and files, hosts the view in a 1100×680 PromoHost, calls SetFolder and waits for the
 * columns to load before any check. It then exercises cross-column selection, action-bar geometry
 * and hit testing, move with undo, copy, refresh, and the target menus. Every check goes through
 * Ok, the view and host are disposed in finally, and the pass/fail report is written to the given
 * directory.
 */
using System.IO;
using System.Text;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Services.Promo;

namespace VelteRix.Prototype.UI.Files;

internal sealed partial class BoardView : Control, IFilesView
{
    /// <summary>操作条的几何：整条、计数文字、分隔线、× 按钮和各个按钮；Narrow 表示只剩图标按钮的窄样式。</summary>
    private struct AbGeo
    {
        /// <summary>
        /// Whole bar in client coordinates; the self-test expects it inside ClientRectangle, 44 dip
        /// high, 21 dip above the bottom edge and centred within 1 px.
        /// </summary>
        public Rectangle Bar;
        public Rectangle Text;
        public Rectangle Sep;
        /// <summary>
        /// In the full layout the self-test expects this to be about 28 dip wide, and AbHit reports
        /// a point at its centre as 3.
        /// </summary>
        public Rectangle Close;
        /// <summary>
        /// Button rectangles indexed in bar order; AbHit maps a point in Btn[0] to 0 and a point in
        /// Btn[2] to 2.
        /// </summary>
        public Rectangle[] Btn;
        public bool Narrow;
    }

    /// <summary>一栏里格子的排布。</summary>
    private struct Grid
    {
        public int PerRow;
        public int CellW;
        public int CellH;
        public int Stride;
        public int Gap;
        public int BodyTop;
        public int BodyH;
        public int ThumbH;
    }

    /// <summary>命中测试的结果：命中了什么、哪一栏、栏内第几项。</summary>
    private struct Hit
    {
        public HitKind Kind;
        public int Col;
        public int Idx;
    }

    /// <summary>
    /// Numeric values are explicit. None = 0 is the default of a fresh Hit, so an unset Hit reads
    /// as no hit.
    /// </summary>
    private enum HitKind
    {
        None = 0,
        Header = 1,
        Item = 2,
        Body = 3,
        Strip = 4,
        BtnPrimary = 5,
        BtnSecondary = 6,
        HBar = 7,
        AddBtn = 8,
        Splitter = 9,
    }

    /// <summary>整个看板的排布：表头高、边距、栏的上沿和高度、内容宽、每一栏的横坐标与宽度。</summary>
    private struct Lay
    {
        public int HeaderH;
        public int Pad;
        public int ColTop;
        public int ColH;
        public int ContentW;
        public int[] X;
        public int[] W;
        public bool NoSub;
        public Rectangle Panel;
    }

    /// <summary>
    /// 自测：看板跨栏多选 —— 选中集合对两栏各自对称、操作条取舍、× 清空、Shift 只丢本栏、
    /// 栏头 Ctrl+点击整栏 toggle、Ctrl+A 两次全选、挪动/复制后两栏选中保留、刷新后恢复。
    ///
    /// 真的建 BoardView、开临时栏目、真的点选、真的挪文件；不开文件管理器窗口。结果写到给定的目录。
    /// </summary>
    internal static async Task SelfTestBoardSel(string dir)
    {
        // Counters are updated by Ok and by the catch block, and feed the summary line.
        var fail = 0; var total = 0;
        var lines = new List<string>();

        void Ok(bool cond, string label, string detail = "")
        {
            total++;
            if (!cond) fail++;
            // Each line starts with a fixed pass or fail marker, and the detail is appended only
            // when non-empty.
            var line = (cond ? "通过  " : "失败  ") + label + (detail == "" ? "" : "  " + detail);
            lines.Add(line);
        }

        // The first 8 hex digits of a new GUID give each run its own temp folder. The folder is
        // named in the report and is not deleted here.
        var tmp = Path.Combine(Path.GetTempPath(), "zenith_boardsel_" + Guid.NewGuid().ToString("N")[..8]);
        PromoHost? ph = null;
        BoardView? v = null;

        // Finds a column by the last segment of its Key, ignoring case; trimming the trailing
        // separator first keeps "…\A\" matching "A". First throws if no column matches, which
        // lands in the catch.
        Column Col(string name) =>
            v!._cols.First(c => string.Equals(Path.GetFileName(Path.TrimEndingDirectorySeparator(c.Key)), name, StringComparison.OrdinalIgnoreCase));

        string Pth(string col, string name) => Path.Combine(Col(col).Key, name);

        // Only waits for at least one column to exist, up to 10 s; it does not check that the
        // expected columns have loaded.
        Task WaitLoadedAsync() => WaitForAsync(() => v!._cols.Count > 0, 10000);

        // Polls every 50 ms and returns silently on timeout, so each caller re-tests the same
        // condition in Ok to record the outcome.
        static async Task WaitForAsync(Func<bool> cond, int timeoutMs)
        {
            var end = Environment.TickCount64 + timeoutMs;
            while (!cond() && Environment.TickCount64 < end)
                await Task.Delay(50);
        }

        try
        {
            // ── 真文件树：根 + 3 个子文件夹（A B C），各 4 个文件 ──
            Directory.CreateDirectory(tmp);
            // The root gets its own file so the uncategorized column is not empty beside A, B and
            // C.
            File.WriteAllText(Path.Combine(tmp, "r1.txt"), "r1");
            foreach (var sib in new[] { "A", "B", "C" })
            {
                var d = Path.Combine(tmp, sib);
                Directory.CreateDirectory(d);
                // Creates a1.txt … a4.txt in A, and likewise b1–b4 and c1–c4, giving each
                // subfolder column four items.
                for (var i = 1; i <= 4; i++) File.WriteAllText(Path.Combine(d, sib.ToLowerInvariant() + i + ".txt"), sib + i);
            }

            ph = new PromoHost(new Size(1100, 680)) { BackColor = FinderTheme.Content };
            v = new BoardView { Dock = DockStyle.Fill };
            ph.Controls.Add(v);
            ph.Show();
            v.SetFolder(tmp);
            await WaitLoadedAsync();
            Ok(v._cols.Count == 4, "载入后 4 栏（未分类 + A B C）", "栏数=" + v._cols.Count);

            // ── 选中：A、B、C 各一项（跨栏 Ctrl 选）—— 选中集合对两栏各自对称 ──
            v.ToggleItem(Col("A"), Pth("A", "a1.txt"));
            v.ToggleItem(Col("B"), Pth("B", "b1.txt"));
            v.ToggleItem(Col("C"), Pth("C", "c1.txt"));
            Ok(v.SelectedCount == 3, "跨栏 Ctrl 选 3 项：SelectedCount==3", "实际 " + v.SelectedCount);
            Ok(v.SelectedColumnCount == 3, "跨栏 Ctrl 选 3 项：SelectedColumnCount==3", "实际 " + v.SelectedColumnCount);
            Ok(v.SelectedInColumn(Col("B").Key) == 1, "B 栏头“已选 1”：SelectedInColumn==1");
            Ok(v.AbWanted(), "选中 ≥ 2 项：操作条要显示");

            // ── 操作条：完整样式、离看板底边 21dip ──
            v.AbSnap();
            var gc = v.AbLayout();
            var cr = v.ClientRectangle;
            Ok(cr.Contains(gc.Bar), "操作条整个在看板里", $"条 {gc.Bar} 看板 {cr}");
            // A tolerance of 1 px absorbs dip-to-pixel rounding, in both this gap check and the
            // centring check below.
            Ok(Math.Abs(v.Height - gc.Bar.Bottom - v.P(21.0)) <= 1, "操作条离底边 21 dip", $"距离 {v.Height - gc.Bar.Bottom}px，期望 {v.P(21.0)}px");
            Ok(gc.Bar.Height == v.P(44.0), "操作条高 44 dip", "");
            Ok(Math.Abs(gc.Bar.X + gc.Bar.Width / 2 - v.Width / 2) <= 1, "操作条水平居中", "");
            Ok(!gc.Narrow, "宽度够：完整样式（文字按钮）", "");
            // AbHit returns a plain int, not a HitKind: 3 for ×, 0 for the first button, 2 for the
            // third.
            Ok(v.AbHit(in gc, new Point(gc.Close.X + gc.Close.Width / 2, gc.Close.Y + gc.Close.Height / 2)) == 3, "命中测试：× 按钮", "");
            Ok(v.AbHit(in gc, new Point(gc.Btn[0].X + 3, gc.Btn[0].Y + 3)) == 0, "命中测试：移到", "");
            Ok(v.AbHit(in gc, new Point(gc.Btn[2].Right - 3, gc.Btn[2].Bottom - 3)) == 2, "命中测试：移到回收站", "");
            Ok(Math.Abs(gc.Close.Width - v.P(28.0)) <= 1, "× 按钮 28 dip 圆形", "");

            // ── Shift 范围选择：在 C 栏选一段，只替换本栏的那段 ──
            v.SelectRange(Col("C"), 0, 1, false);
            Ok(v.SelectedCount == 2 && v.SelectedColumnCount == 1 && v.SelectedInColumn(Col("C").Key) == 2, "Shift 在 C 栏选一段：只剩那一段", $"共 {v.SelectedCount} 项，{v.SelectedColumnCount} 栏");
            // With the additive flag true, A items 1–2 join the C pair, so the expectation is 2 +
            // 2 = 4 items across 2 columns.
            v.SelectRange(Col("A"), 1, 2, true);
            Ok(v.SelectedCount == 4 && v.SelectedColumnCount == 2 && v.SelectedInColumn(Col("C").Key) == 2 && v.SelectedInColumn(Col("A").Key) == 2, "Ctrl+Shift 再加一段：两段都在", $"共 {v.SelectedCount} 项，{v.SelectedColumnCount} 栏");

            // ── 栏头 Ctrl+点击：整栏 toggle，不动别的栏 ──
            v.ToggleColumn(Col("B"));
            Ok(v.SelectedInColumn(Col("B").Key) == 4 && v.SelectedCount == 8, "Ctrl+点栏头：B 栏整栏选上，别的栏保留", $"共 {v.SelectedCount} 项");
            v.ToggleColumn(Col("B"));
            Ok(v.SelectedInColumn(Col("B").Key) == 0 && v.SelectedCount == 4, "再 Ctrl+点栏头：B 栏整栏去掉，别的栏保留", $"共 {v.SelectedCount} 项");

            // ── Ctrl+A：当前栏内 → 所有栏 ──
            v.SelectOnly(Col("B"), Pth("B", "b1.txt"));
            v.SelectAllInColumn();
            Ok(v.SelectedCount == 4 && v.SelectedColumnCount == 1, "Ctrl+A 一次：这一栏", $"共 {v.SelectedCount} 项");
            v.SelectAllInColumn();
            // The total is summed from the loaded columns rather than hard-coded, so the root
            // column's item count need not be known.
            var all = v._cols.Sum(c => c.Items.Count);
            Ok(v.SelectedCount == all && v.SelectedColumnCount == 4, "Ctrl+A 两次：所有栏", $"共 {v.SelectedCount}/{all} 项，{v.SelectedColumnCount} 栏");

            // ── 看板窄：操作条只剩“n 项”和图标按钮，且整条仍在看板里 ──
            ph.Width = v.P(400.0);
            await Task.Delay(200);
            gc = v.AbLayout();
            Ok(gc.Narrow && v.ClientRectangle.Contains(gc.Bar), "看板窄：只留“n 项”和图标按钮，且整条仍在看板里", $"窄={gc.Narrow} 条 {gc.Bar} 看板 {v.ClientRectangle}");
            ph.Width = 1100;
            await Task.Delay(200);

            // ── ×：全清空，条隐藏 ──
            v.ClearAllSelection();
            Ok(v.SelectedCount == 0 && !v.AbWanted(), "× / ClearAllSelection：选中清空，操作条目标隐藏", "");

            // ── 挪动后撤销：文件回到原来的栏 ──
            var destDir = v.ColumnFolders[0].Item1;        // 未分类栏对应的文件夹
            v.SelectOnly(Col("B"), Pth("B", "b1.txt"));
            v.ToggleItem(Col("C"), Pth("C", "c1.txt"));
            var bx = Path.Combine(tmp, "B", "b1.txt"); var cx = Path.Combine(tmp, "C", "c1.txt");
            var destB = Path.Combine(destDir, "b1.txt"); var destC = Path.Combine(destDir, "c1.txt");
            // Baseline for the undo stack, so the check measures only entries pushed by this move.
            var depth0 = FileOps.UndoStackCount;
            v.MoveSelectionTo(destDir);
            await WaitForAsync(() => File.Exists(destB) && File.Exists(destC) && !File.Exists(bx) && !File.Exists(cx), 10000);
            Ok(File.Exists(destB) && File.Exists(destC) && !File.Exists(bx) && !File.Exists(cx), "MoveSelectionTo 第一栏：文件真的到了目标文件夹，原处没有了", "目标=" + destDir);
            // The extra 800 ms pause before reading the stack depth allows an undo entry that
            // lands after the files appear on disk.
            await Task.Delay(800);
            var onUndo = FileOps.UndoStackCount - depth0;
            Ok(onUndo > 0, "MoveSelectionTo：压进了撤销栈", "新增 " + onUndo);
            // Undo runs only if something was pushed; otherwise the undo check is skipped rather
            // than failed.
            if (onUndo > 0)
            {
                var did = FileOps.UndoBatch(out var undoFailed);
                await WaitForAsync(() => File.Exists(bx) && File.Exists(cx) && !File.Exists(destB) && !File.Exists(destC), 10000);
                Ok(did && File.Exists(bx) && File.Exists(cx) && !File.Exists(destB) && !File.Exists(destC), "FileOps.Undo：文件回到原来的栏", undoFailed ?? "");
            }

            // Reloads after the undo so that the later Col and Pth lookups see the restored files.
            v.RefreshNow();
            await Task.Delay(800);
            await WaitLoadedAsync();

            // ── 复制：B 栏有副本，A 里的还在 ──
            v.SelectOnly(Col("A"), Pth("A", "a1.txt"));
            v.ToggleItem(Col("A"), Pth("A", "a2.txt"));
            var bdir = Path.Combine(tmp, "B");
            v.CopySelectionTo(bdir);
            await WaitForAsync(() => File.Exists(Path.Combine(bdir, "a1.txt")) && File.Exists(Path.Combine(bdir, "a2.txt")), 10000);
            Ok(File.Exists(Path.Combine(bdir, "a1.txt")) && File.Exists(Path.Combine(bdir, "a2.txt")) && File.Exists(Path.Combine(tmp, "A", "a1.txt")), "CopySelectionTo：B 里有副本，A 里的还在", "");

            // ── 刷新后恢复：B 里有一个新文件；B 栏要出现它；A、C 两栏的选中还在 ──
            await Task.Delay(1500);
            await WaitLoadedAsync();
            v.SelectOnly(Col("A"), Pth("A", "a3.txt"));
            v.ToggleItem(Col("C"), Pth("C", "c2.txt"));
            // The new file is written after the selection is made, so the refresh below must both
            // pick up b9.txt and keep the A and C selections.
            File.WriteAllText(Path.Combine(bdir, "b9.txt"), "b9");
            v.RefreshNow();
            await Task.Delay(300);
            await WaitLoadedAsync();
            Ok(Col("B").Items.Any(i => i.Name == "b9.txt"), "刷新后 B 栏出现新文件 b9.txt", "");
            // Checks the selection set directly by full path, so it confirms that these exact
            // files stayed selected, not just that the count is 2.
            Ok(v._sel.Contains(Path.Combine(tmp, "A", "a3.txt")) && v._sel.Contains(Path.Combine(tmp, "C", "c2.txt")) && v.SelectedCount == 2, "刷新 B 栏后：A、C 两栏的选中还在", $"共 {v.SelectedCount} 项");

            // ── 栏列表：4 栏（未分类当前文件夹 + A B C） ──
            var sibs = v.AbSiblingFolders();
            Ok(sibs.Count == 4 && sibs[0].Item2 == "未分类（当前文件夹）", "栏列表：4 栏，未分类显示“未分类（当前文件夹）”", string.Join("、", sibs.Select(c => c.Item2)));

            // ── 全在 A 栏 → A 本身灰，B 仍可移动 ──
            var inA = new List<string> { Path.Combine(tmp, "A", "a3.txt"), Path.Combine(tmp, "A", "a4.txt") };
            // AllIn is expected to be true only for the column holding every selected path, which
            // is what greys that column as a target.
            Ok(BoardActionBar.AllIn(inA, Col("A").Key) && !BoardActionBar.AllIn(inA, Col("B").Key), "选中项全都在 A 栏：A 栏灰、B 栏可点");

            // ── 右键菜单：顶层列出各栏 + 其它文件夹…，所在的那一栏灰 ──
            using var cm = new ZenithContextMenuStrip(true);
            BoardActionBar.AddTargetItems(cm.Items, sibs, inA, _ => { }, () => { });
            var items = cm.Items.OfType<ToolStripMenuItem>().ToList();
            var disabled = items.Where(i => !i.Enabled).Select(i => i.Text).ToList();
            // Expects 6 entries: four columns, a separator and the other-folders item, with only
            // the A entry disabled.
            Ok(cm.Items.Count == 6 && disabled.Count == 1 && disabled[0] == "A", "菜单项：4 栏 + 分隔线 + 其它文件夹…，只有 A 灰", $"项数={cm.Items.Count} 灰=[{string.Join("、", disabled)}]");

            using var sub = new ZenithContextMenuStrip(true);
            List<string> host2 = new();
            // The callback only records the chosen path in host2, so building the submenu has no
            // effect on the files.
            var mi = BoardActionBar.MakeTargetSubMenu("移到", ZenithMenuIcons.Folder, sibs, inA, p => host2.Add(p), v);
            sub.Items.Add(mi);
            Ok(mi.DropDownItems.Count == 6, "右键“移到 ▸”子菜单：同样的列表", "项数=" + mi.DropDownItems.Count);
        }
        catch (Exception x)
        {
            fail++; total++;
            lines.Add("失败  异常：" + x);
        }
        finally
        {
            // Each dispose sits in its own try, so a failure in one does not skip the other or
            // stop the report from being written.
            try { v?.Dispose(); } catch { }
            try { ph?.Dispose(); } catch { }
        }

        var sb = new StringBuilder();
        sb.AppendLine("selftest=boardsel  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine("临时目录：" + tmp);
        foreach (var l in lines) sb.AppendLine(l);
        sb.AppendLine(fail == 0 ? $"全部通过（{total} 项）" : $"有 {fail} 项失败（共 {total} 项）");
        // Failures while writing the report are swallowed, so the method still completes when dir
        // cannot be written.
        try { File.WriteAllText(Path.Combine(dir, "selftest_boardsel.txt"), sb.ToString()); } catch { }
    }
}
