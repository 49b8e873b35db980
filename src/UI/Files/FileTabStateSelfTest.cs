/*
 * Checks that switching away from a file manager tab and back restores its view state, reading the
 * list, board and column views' internal state directly instead of screenshots. RunAsync builds
 * timestamped folders under the test root and opens an off-screen window. For each view it opens a
 * tab, sets scroll, selection and focus, switches to a small neutral tab, switches back and
 * compares. Ok collects every check into static counters and Lines, which RunAsync clears at the
 * start of each run. WaitFor polls because tab loading finishes asynchronously.
 */
using System.Drawing;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;

namespace VelteRix.Prototype.UI.Files;

/// <summary>V2.47 标签页状态保存/恢复自检：不看截图，直接读列表/看板/分栏的内部状态。
///
/// 核对点（用户点名的三项）：
///  1. 列表视图：滚动位置与选中项在切回标签页后保持
///  2. 看板视图：每栏独立记忆自己的纵向滚动位置，横向滚动位置也完整保持
///  3. 分栏视图：整体横向滚动位置与每一栏自己的纵向滚动位置都保持
/// 结果只写 selftest_tabstate.txt。</summary>
internal static class FileTabStateSelfTest
{
    /// <summary>
    /// Failure and check counters shared by Ok and the final summary line; RunAsync resets both
    /// before any check runs.
    /// </summary>
    private static int _fail;
    private static int _total;
    private static readonly List<string> Lines = [];

    /// <summary>
    /// Each call counts as exactly one check. The detail text is wrapped in full-width brackets
    /// only when it is non-empty.
    /// </summary>
    private static void Ok(bool cond, string what, string detail = "")
    {
        _total++;
        if (!cond) _fail++;
        Lines.Add((cond ? "通过  " : "失败  ") + what + (detail.Length > 0 ? "（" + detail + "）" : ""));
    }

    /// <summary>轮询等条件成立，最多等 ms。每 100 毫秒查一次。</summary>
    private static async Task<bool> WaitFor(Func<bool> cond, int ms)
    {
        // Polls every 100 ms until the deadline. A throwing condition counts as not yet true, so a
        // view that is half-built does not abort the wait.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            try { if (cond()) return true; } catch { /* 条件查询偶发异常：下一轮再查 */ }
            await Task.Delay(100);
        }
        // One last check after the timeout, so a condition that turns true during the final delay
        // still counts. Most callers ignore the result and re-check with Ok.
        try { return cond(); } catch { return false; }
    }

    /// <summary>建一批测试文件（只建不覆盖：文件名稳定，反复跑也行）。</summary>
    private static void MakeFiles(string dir, int n, string prefix = "f")
    {
        Directory.CreateDirectory(dir);
        for (int i = 1; i <= n; i++)
        {
            // Names are zero-padded to three digits, so i = 7 gives f007.txt. Ordinal sorting then
            // matches numeric order, which the index-based picks in the board scenario rely on.
            var p = Path.Combine(dir, $"{prefix}{i:000}.txt");
            // Existing files are left untouched, so a rerun into the same folder keeps the same
            // content.
            if (!File.Exists(p)) File.WriteAllText(p, "测试 " + i, new System.Text.UTF8Encoding(true));
        }
    }

    internal static async Task RunAsync(string outDir)
    {
        Lines.Clear(); _fail = 0; _total = 0;
        var outFile = Path.Combine(outDir, "selftest_tabstate.txt");

        FileManagerWindow? w = null;
        try
        {
            // 测试目录：都在 test 底下带时间戳，不碰任何真实目录。
            var work = Path.Combine(TestGuard.TestRoot,
                "tabstate_selftest_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            var dirList = Path.Combine(work, "list");      // 80 个文件
            var dirNeutral = Path.Combine(work, "neutral"); // 过渡标签要落进去的（只放 3 个文件）
            var dirBoard = Path.Combine(work, "board");    // 7 栏看板
            var dirCol = Path.Combine(work, "col");        // 分栏：路径链 a→b→c→d→e→f，共 7 级
            MakeFiles(dirList, 80);
            MakeFiles(dirNeutral, 3);
            for (int k = 1; k <= 7; k++) MakeFiles(Path.Combine(dirBoard, "栏" + k), 90);
            var deep = dirCol;
            foreach (var seg in new[] { "a", "b", "c", "d", "e", "f" })
                deep = Path.Combine(deep, seg);
            // Only the deepest folder gets files. Every level above it holds a single subfolder,
            // giving the root plus six columns.
            MakeFiles(deep, 80);
            Lines.Add("测试目录：" + work);

            // 窗口开在所有屏幕右边之外（不激活、不夺焦点）。
            w = new FileManagerWindow(true);
            // Placing the window 200 px past the rightmost screen edge keeps it out of view on
            // every monitor.
            var rightmost = System.Windows.Forms.Screen.AllScreens.Max(s => s.Bounds.Right);
            w.ShowTestNoActivate(new Point(rightmost + 200, 0), new Size(1100, 680));
            var lv = w.ListView;

            string TopText()
            {
                // Maps the control's top item back to its entry in AllItems. It returns "?" when
                // there is no top item or the lookup throws, so a failed check shows a readable
                // detail instead of an exception.
                try { return lv.TopItem == null ? "?" : lv.AllItems[lv.TopItem.Index].Name; }
                catch { return "?"; }
            }

            // Names are sorted so the comparison ignores selection order, for example
            // "f042.txt,f043.txt".
            List<string> SelectedNames() => lv.GetSelectedEntries().Select(e => e.Name).OrderBy(x => x).ToList();

            await Task.Delay(800); // 让主窗口的启动载入跑完，别互相搅

            // ---- 场景一：列表 ⇄ 过渡标签 ----
            var leftTab = w.TestOpenTab(dirNeutral, "");
            // The same list control serves every tab. The neutral tab's unique count of 3 shows
            // that this tab's contents, not the previous ones, are loaded.
            await WaitFor(() => lv.AllItems.Count == 3, 8000);
            Ok(lv.AllItems.Count == 3, "过渡标签读出来了", lv.AllItems.Count + " 项");

            // 切到列表演示文件夹，等它读完
            var tab = w.TestOpenTab(dirList, "");
            var listLoaded = await WaitFor(() => lv.AllItems.Count == 80, 10000);
            Ok(listLoaded, "列表：演示文件夹读出来了", lv.AllItems.Count + " 项");

            // 列表视图：滚到"最上面是第 40 项"、选中第 42、43 项、焦点放在第 42 项上。
            lv.ApplyView(View.Details, persist: false);
            await Task.Delay(500);
            lv.TopItem = lv.Items[39];            // 第 40 项（下标 39）
            lv.SelectedIndices.Clear();
            lv.SelectedIndices.Add(41);           // 第 42 项
            lv.SelectedIndices.Add(42);           // 第 43 项
            lv.FocusedItem = lv.Items[41];        // 焦点项 = 第 42 项
            await Task.Delay(300);
            Ok(TopText() == "f040.txt", "列表：设置前最上面是第 40 项", TopText());

            // 切走 → 再切回来
            w.TestSelectTab(leftTab);
            await WaitFor(() => lv.AllItems.Count == 3, 8000);
            await Task.Delay(300);
            w.TestSelectTab(tab);
            // The wait also requires two selected items, so it ends only after selection restore,
            // not merely after reloading.
            await WaitFor(() => lv.AllItems.Count == 80 && lv.SelectedIndices.Count == 2, 8000);
            await Task.Delay(500);

            var selNames = SelectedNames();
            Ok(TopText() == "f040.txt", "列表：切回后最上面还是第 40 项", TopText());
            Ok(string.Join(",", selNames) == "f042.txt,f043.txt", "列表：切回后选中第 42、43 项", string.Join(",", selNames));
            Ok(lv.FocusedItem != null && lv.AllItems[lv.FocusedItem.Index].Name == "f042.txt",
                "列表：焦点项是第 42 项", lv.FocusedItem == null ? "无" : lv.AllItems[lv.FocusedItem.Index].Name);

            // ---- 场景一（续）：切走后文件被移走了 → 选中对不上的项别报错 ----
            w.TestSelectTab(leftTab);
            await WaitFor(() => lv.AllItems.Count == 3, 8000);
            // 把演示文件夹里第 43 项改名（只挪开名字，文件还在）
            var renamed = Path.Combine(dirList, "f043.txt");
            var tmp = Path.Combine(dirList, "f043.txt.moved");
            // The renamed file stays in the folder, so the count of 80 still holds. Only the path
            // f043.txt disappears, and selection restore has nothing to match it to.
            File.Move(renamed, tmp);
            string errFit = "";
            try
            {
                w.TestSelectTab(tab);
                await WaitFor(() => lv.AllItems.Count == 80 && lv.SelectedIndices.Count >= 1, 8000);
                await Task.Delay(500);
            }
            catch (Exception e) { errFit = e.Message; }
            selNames = SelectedNames();
            Ok(errFit.Length == 0, "列表：选中项被移走后切回不报错", errFit);
            Ok(string.Join(",", selNames) == "f042.txt", "列表：只恢复对得上的那一项（第 42 项）", string.Join(",", selNames));
            Ok(TopText() == "f040.txt", "列表：滚动位置照样恢复", TopText());
            // Renames the file back so later runs against this folder see the original 80 names.
            File.Move(tmp, renamed); // 归还

            // ---- 场景二：看板：每栏纵向滚动位置 + 横向滚动位置 + 选中 ----
            var boardTab = w.TestOpenTab(dirBoard, "board");
            // Waits until the alternate view is a board that has finished loading before reading
            // its columns.
            await WaitFor(() => w.AltViewForTest is BoardView bv && !bv.IsLoading, 15000);
            await Task.Delay(500);
            var board = w.AltViewForTest as BoardView;
            if (board != null)
            {
                var keys = board.DebugColumnKeys();
                Ok(keys.Count == 7, "看板：7 栏读出来了", keys.Count + " 栏");
                if (keys.Count >= 2)
                {
                    // 栏一选中第 3 项、栏三选中第 6 项（都是跨栏选中的两项）
                    var f1 = Directory.GetFiles(keys[0]).OrderBy(x => x).Skip(2).First();
                    var f2 = Directory.GetFiles(keys[2]).OrderBy(x => x).Skip(5).First();
                    // The second argument is the focused path, checked later against FocusedPath.
                    board.ApplySelection(new[] { f1, f2 }, f2);
                    // 栏二竖向往下拉一段，整板横向拉一段
                    board.DebugSetScroll(200, keys[1], 300);
                    await Task.Delay(300);
                    var hx = board.DebugHScroll();
                    var col2 = board.DebugColScroll(keys[1]);
                    Ok(hx == 200 && col2 == 300, "看板：设置后横向 200、第二栏 300", $"横向 {hx}，第二栏 {col2}");

                    // 切走 → 切回
                    w.TestSelectTab(leftTab);
                    await WaitFor(() => lv.AllItems.Count == 3, 8000);
                    await Task.Delay(300);
                    w.TestSelectTab(boardTab);
                    await WaitFor(() => w.AltViewForTest is BoardView bv && !bv.IsLoading &&
                                        bv.DebugHScroll() == 200, 10000);
                    await Task.Delay(500);

                    hx = board.DebugHScroll();
                    col2 = board.DebugColScroll(keys[1]);
                    // Confirms the same board instance was reused, so values read through the
                    // earlier board reference reflect the live view.
                    Ok(ReferenceEquals(w.AltViewForTest, board), "看板：切回后还是看板视图");
                    Ok(hx == 200, "看板：横向滚动恢复", $"{hx}");
                    Ok(col2 == 300, "看板：第二栏竖向滚动恢复", $"{col2}");
                    var selP = board.SelectionSnapshot().OrderBy(x => x).ToList();
                    Ok(selP.Count == 2 && selP.Contains(f1) && selP.Contains(f2),
                        "看板：跨栏选中的两项恢复", selP.Count + " 项");
                    Ok(string.Equals(board.FocusedPath, f2, StringComparison.OrdinalIgnoreCase),
                        "看板：焦点项恢复", board.FocusedPath ?? "无");
                }
            }
            else Ok(false, "看板：没有切到看板视图");

            // ---- 场景三：分栏：横向滚动 + 每栏纵向滚动 + 选中 ----
            var colTab = w.TestOpenTab(deep, "column", dirCol);
            await WaitFor(() => { var cv = w.AltViewForTest as ColumnView; return cv != null && cv.DebugLoaded(); }, 15000);
            await Task.Delay(600);
            var cvNow = w.AltViewForTest as ColumnView;
            if (cvNow != null)
            {
                int cols = cvNow.DebugColCount();
                Ok(cols >= 7, "分栏：7 栏（根 + 6 层）读出来了", cols + " 栏");
                // 选中最后一栏里的两项（第 10、12 项，可见）
                var selA = Path.Combine(deep, "f010.txt");
                var selB = Path.Combine(deep, "f012.txt");
                cvNow.DebugSelect(new[] { selA, selB });
                await Task.Delay(500);
                // 横向拉到很右 + 最后一栏竖向拉到很下
                cvNow.DebugSetScroll(150, cols - 1, 500);
                await Task.Delay(300);
                var sx = cvNow.DebugScrollX();
                var lastScroll = cvNow.DebugColScroll(cols - 1);
                Ok(sx == 150 && lastScroll == 500, "分栏：设置后横向 150、最右栏 500", $"横向 {sx}，最右栏 {lastScroll}");

                // 切走 → 切回
                w.TestSelectTab(leftTab);
                await WaitFor(() => lv.AllItems.Count == 3, 8000);
                await Task.Delay(300);
                w.TestSelectTab(colTab);
                // The column count is re-read inside the condition in case the columns are rebuilt
                // after switching back.
                await WaitFor(() => { var cv = w.AltViewForTest as ColumnView; return cv != null && cv.DebugLoaded() &&
                                                                                      cv.DebugScrollX() == 150 &&
                                                                                      cv.DebugColScroll(cv.DebugColCount() - 1) == 500; }, 10000);
                await Task.Delay(500);
                sx = cvNow.DebugScrollX();
                lastScroll = cvNow.DebugColScroll(cvNow.DebugColCount() - 1);
                Ok(ReferenceEquals(w.AltViewForTest, cvNow), "分栏：切回后还是分栏视图");
                Ok(sx == 150, "分栏：横向滚动恢复", $"{sx}");
                Ok(lastScroll == 500, "分栏：最右栏竖向滚动恢复", $"{lastScroll}");
                var selP = cvNow.GetSelectedPaths().OrderBy(x => x).ToList();
                Ok(selP.Count == 2 && selP.Contains(selA) && selP.Contains(selB),
                   "分栏：选中的两项恢复", selP.Count + " 项");
            }
            else Ok(false, "分栏：没有切到分栏视图");
        }
        catch (Exception e) { Ok(false, "自检过程异常", e.ToString()); }
        finally
        {
            // 只关掉自检自己开的窗口
            try { w?.Hide(); w?.Dispose(); } catch { }
        }

        // With 2 failures out of 30 checks the line reads "RESULT=FAIL  2/30", followed by the
        // failure marker.
        Lines.Add(_fail == 0 ? $"RESULT=PASS  {_total} 项" : $"RESULT=FAIL  {_fail}/{_total} 项失败");
        // Writes a timestamped header and all lines as UTF-8 with a byte order mark. A write
        // failure is swallowed, so the method itself never throws here.
        try { File.WriteAllText(outFile, "selftest=tabstate  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + string.Join(Environment.NewLine, Lines) + Environment.NewLine, new System.Text.UTF8Encoding(true)); }
        catch { }
    }
}
