/*
 * Drives a test-only file manager window through rename scenarios in a new folder of sample files,
 * records each check as a pass or fail line, and returns the whole report. RunAsync builds the
 * folder and opens the window off screen. It then walks through the details, large-icon and
 * justified gallery views, search results and new-folder creation. Each scenario selects an item,
 * fires a trigger through Begin, submits or cancels, and then checks the disk and the list through
 * Finish and NameOnDisk. Every check goes through Ok, which updates shared static counters and the
 * line list. RunAsync therefore resets them first, and the scenarios run one after another with
 * fixed delays so the window can settle.
 */
using System.Text;
using System.Diagnostics.CodeAnalysis;
using VelteRix.Prototype.Services.Files;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using WinFormsTask = System.Threading.Tasks.Task;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 2.82b 重命名自检（只在测试目录里动，不碰任何真实文件）。
///
/// 覆盖垂直列表、图标、整行排满三种视图，以及搜索结果和新建文件夹：
/// F2 / 右键菜单 / 慢速单击 / Esc / 回车 / 点别处 / 不合法名字 / 只改大小写 / 文件夹。
/// 每条都验 RenameActive、编辑框的可见区域和磁盘上的结果。
/// </summary>
internal static class RenameSelfTest
{
    /// <summary>
    /// Shared report buffer and counters. They are static and outlive a run, so RunAsync clears
    /// them at its start.
    /// </summary>
    private static readonly List<string> Lines = new();
    private static int _fail, _total;

    /// <summary>
    /// Records one check. Every call adds to the total, a false condition also adds a failure, and
    /// the line gets a pass or fail prefix. The detail is appended in full-width parentheses only
    /// when it is non-empty.
    /// </summary>
    private static void Ok(bool cond, string what, string detail = "")
    {
        _total++;
        if (!cond) _fail++;
        Lines.Add((cond ? "通过  " : "失败  ") + what + (detail.Length > 0 ? "（" + detail + "）" : ""));
    }

    /// <summary>
    /// Compares names ordinally, so case matters. On a case-insensitive file system, a
    /// case-insensitive existence test would find both f07.txt and F07.txt and could not show
    /// whether a case-only rename happened. Any enumeration error counts as absent.
    /// </summary>
    private static bool NameOnDisk(string dir, string name)
    {
        try { return Directory.EnumerateFileSystemEntries(dir).Any(x => string.Equals(Path.GetFileName(x), name, StringComparison.Ordinal)); }
        catch { return false; }
    }

    /// <summary>
    /// Writes a solid-colour PNG whose height cycles with the seed: seed % 3 of 0, 1 or 2 gives
    /// 100, 120 or 140 pixels, so seed 1 is 160×120 and seed 3 is 160×100. Red grows by 15 per seed
    /// and blue shrinks by 12, floored at 20, so seed 9 gets red 195 and blue 92.
    /// </summary>
    private static void MakePng(string path, int seed)
    {
        using var bmp = new Bitmap(160, 100 + seed % 3 * 20);
        using (var g = Graphics.FromImage(bmp)) g.Clear(Color.FromArgb(60 + seed * 15, 120, Math.Max(20, 200 - seed * 12)));
        bmp.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// Navigates and waits for the next ListingCompleted event. The handler unsubscribes itself, so
    /// it runs once. It is attached before TestNavigate, so a listing that completes during that
    /// call is not missed.
    /// </summary>
    private static async WinFormsTask NavTo(FileManagerWindow w, string dir)
    {
        var done = new TaskCompletionSource<bool>();
        Action<long>? onDone = null;
        onDone = _ =>
        {
            w.ListingCompleted -= onDone;
            done.TrySetResult(true);
        };
        w.ListingCompleted += onDone;
        w.TestNavigate(dir);
        // Reaching the 15-second limit is not a failure; the run simply continues, and later
        // checks expose a listing that never arrived. The extra 600 ms lets the view settle after
        // the listing.
        await WinFormsTask.WhenAny(done.Task, WinFormsTask.Delay(15000));
        await WinFormsTask.Delay(600);
    }

    /// <summary>
    /// "details" selects the details view. Any other mode selects large icons with 144-pixel
    /// thumbnails and names always shown, and only "gallery" turns on justified layout.
    /// </summary>
    private static async WinFormsTask UseMode(FileManagerWindow w, string mode)
    {
        var lv = w.ListView;
        if (mode == "details") lv.SetViewMode(View.Details);
        else
        {
            lv.SetJustified(mode == "gallery");
            lv.SetViewMode(View.LargeIcon);
            lv.SetThumbSize(144);
            lv.SetThumbNames("always");
        }
        await WinFormsTask.Delay(500);
        // SyncGalleryNow runs before visibility is read. In gallery mode the gallery must be
        // visible and the list hidden; in every other mode it is the reverse.
        w.SyncGalleryNow();
        await WinFormsTask.Delay(300);
        bool galShown = w.Gallery.Visible;
        Ok(mode == "gallery" ? galShown && !lv.Visible : !galShown && lv.Visible,
           "视图 " + mode + " 就绪", $"画廊可见={galShown} 列表可见={lv.Visible} 视图={lv.View}");
    }

    /// <summary>
    /// Selects the item by full path, runs the trigger, and reports whether the rename box opened.
    /// Returning false lets the caller skip the submit steps instead of driving a box that is not
    /// there.
    /// </summary>
    private static async Task<bool> Begin(FileListView lv, string root, string label, string name, Action trigger)
    {
        lv.SelectItemByPath(Path.Combine(root, name));
        await WinFormsTask.Delay(300);
        trigger();
        await WinFormsTask.Delay(550);
        bool open = lv.RenameActive;
        Ok(open, label + "：编辑框打开");
        if (!open) return false;

        var box = lv.ActiveRenameBox;
        // The box bounds and the parent's client rectangle are both in the parent's coordinates,
        // so Contains checks that the whole box lies inside the host's visible area.
        bool inView = box != null && box.Parent != null && box.Visible && box.Parent.ClientRectangle.Contains(box.Bounds);
        Ok(inView, label + "：编辑框在可见区域内", box != null ? $"框 {box.Bounds} 宿主 {box.Parent?.ClientRectangle}" : "无");
        return true;
    }

    /// <summary>
    /// Callers have already called DebugRenameSubmit and pass a delegate returning its result. A
    /// null error means the name was accepted. After 1.1 s the new name must be on disk and the old
    /// one gone, the list must show the new name, and the box must be closed.
    /// </summary>
    private static async WinFormsTask Finish(FileListView lv, string root, string label, string oldName, string newName, Func<string> submit)
    {
        string? err = submit();
        Ok(err == null, label + "：提交", err ?? "");
        await WinFormsTask.Delay(1100);
        Ok(NameOnDisk(root, newName) && !NameOnDisk(root, oldName), label + "：磁盘上 " + oldName + " → " + newName);
        Ok(lv.AllItems.Any(x => x.Name == newName), label + "：列表里是新名字");
        Ok(!lv.RenameActive, label + "：编辑框已关闭");
    }

    /// <summary>
    /// Returns the position in AllItems, or -1 when the name is absent.
    /// </summary>
    private static int IndexOf(FileListView lv, string name)
        => lv.AllItems.ToList().FindIndex(x => x.Name == name);

    internal static async Task<string> RunAsync()
    {
        // Resets the static report state so a second run in the same process starts from zero.
        Lines.Clear(); _fail = 0; _total = 0;
        string log = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenithWorkspace", "selftest_rename.txt");
        // A timestamped folder name keeps each run's files apart from earlier runs.
        string dir = Path.Combine(TestGuard.TestRoot, "rename_selftest_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        // Captured before any rename, so the finally block can decide whether clearing the undo
        // stack drops only this run's entries.
        int undoBefore = FileOps.UndoStackCount;
        FileManagerWindow? win = null;
        try
        {
            Directory.CreateDirectory(dir);
            // 9 text files, 9 images, 4 search targets and one folder make 23 entries, the minimum
            // the listing check expects. Text is written as UTF-8 with a byte order mark.
            for (int i = 1; i <= 9; i++) File.WriteAllText(Path.Combine(dir, $"f{i:00}.txt"), "测试 " + i, new UTF8Encoding(true));
            for (int i = 1; i <= 9; i++) MakePng(Path.Combine(dir, $"p{i:00}.png"), i);
            for (int i = 1; i <= 4; i++) File.WriteAllText(Path.Combine(dir, $"s{i:00}.txt"), "搜索 " + i, new UTF8Encoding(true));
            Directory.CreateDirectory(Path.Combine(dir, "dirA"));
            Lines.Add("测试目录：" + dir);

            win = new FileManagerWindow(test: true);
            // The window is placed 200 pixels past the right edge of the rightmost screen and
            // shown without activation, so it stays off screen and does not take focus.
            int right = Screen.AllScreens.Max(s => s.Bounds.Right);
            win.ShowTestNoActivate(new Point(right + 200, 0), new Size(1100, 680));
            {

                var lv = win.ListView;
                var gal = win.Gallery;

                await NavTo(win, dir);
                // Using >= lets extra entries in the folder pass.
                Ok(lv.AllItems.Count >= 23, "测试目录读出来了", lv.AllItems.Count + " 项");

                // ===================== 一 垂直列表 =====================
                await UseMode(win, "details");

                // F2 goes straight to the list's key handler, not through a real keyboard event.
                Action kF2 = () => lv.HandleKey(new KeyEventArgs(Keys.F2));
                {
                    var gotIt = await Begin(lv, dir, "列表/F2", "f01.txt", kF2);
                    if (gotIt)
                    {
                        string? e = lv.DebugRenameSubmit("f01_新.txt");
                        await Finish(lv, dir, "列表/F2", "f01.txt", "f01_新.txt", () => e!);
                    }
                }

                string f02 = Path.Combine(dir, "f02.txt");
                {
                    var gotIt = await Begin(lv, dir, "列表/右键菜单“重命名”", "f02.txt", () => lv.BeginRenameFromMenu(f02));
                    if (gotIt)
                    {
                        string? e = lv.DebugRenameSubmit("f02_新.txt");
                        await Finish(lv, dir, "列表/右键菜单", "f02.txt", "f02_新.txt", () => e!);
                    }
                }

                {
                    // The index is looked up when the trigger runs. If f03.txt is missing, IndexOf
                    // yields -1 and indexing Items throws. The exception is logged, and Begin then
                    // records that no box opened.
                    var gotIt = await Begin(lv, dir, "列表/慢速单击（BeginEdit 触发系统改名 → 转成统一编辑框）", "f03.txt",
                        () => { try { lv.Items[IndexOf(lv, "f03.txt")].BeginEdit(); } catch (Exception ex) { Lines.Add("  BeginEdit 异常：" + ex.Message); } });
                    if (gotIt)
                    {
                        string? e = lv.DebugRenameSubmit("f03_新.txt");
                        await Finish(lv, dir, "列表/慢速单击", "f03.txt", "f03_新.txt", () => e!);
                    }
                }

                {
                    // Esc must discard the typed text. The same file is then reopened and
                    // confirmed with Enter, and the second Begin finds f04.txt only if the cancel
                    // left it untouched.
                    var gotIt = await Begin(lv, dir, "列表/Esc 再回车", "f04.txt", kF2);
                    if (gotIt)
                    {
                        lv.ActiveRenameBox.Text = "f04_不该出现.txt";
                        lv.ActiveRenameBox.DebugPress(Keys.Escape);
                        await WinFormsTask.Delay(400);
                        Ok(!lv.RenameActive, "列表/Esc：框已关闭");
                        Ok(NameOnDisk(dir, "f04.txt") && !NameOnDisk(dir, "f04_不该出现.txt"), "列表/Esc：磁盘没有变化");

                        gotIt = await Begin(lv, dir, "列表/回车确认", "f04.txt", kF2);
                        if (gotIt)
                        {
                            lv.ActiveRenameBox.Text = "f04_新.txt";
                            lv.ActiveRenameBox.DebugPress(Keys.Enter);
                            await WinFormsTask.Delay(1100);
                            Ok(NameOnDisk(dir, "f04_新.txt") && !NameOnDisk(dir, "f04.txt"), "列表/回车：磁盘上 f04.txt → f04_新.txt");
                        }
                    }
                }

                {
                    var gotIt = await Begin(lv, dir, "列表/点别处确认", "f05.txt", kF2);
                    if (gotIt)
                    {
                        lv.ActiveRenameBox.Text = "f05_新.txt";
                        // DebugBlur simulates focus loss; losing focus must commit the typed name
                        // rather than cancel it.
                        lv.ActiveRenameBox.DebugBlur();
                        await WinFormsTask.Delay(1100);
                        Ok(NameOnDisk(dir, "f05_新.txt") && !NameOnDisk(dir, "f05.txt") && !lv.RenameActive,
                           "列表/点别处：已确认改名，框已关闭");
                    }
                }

                {
                    var gotIt = await Begin(lv, dir, "列表/不合法名字", "f06.txt", kF2);
                    if (gotIt)
                    {
                        var box = lv.ActiveRenameBox;
                        // For f06.txt, a selection from 0 with length 3 covers "f06" and leaves
                        // ".txt" unselected.
                        Ok(box.SelectionStart == 0 && box.SelectionLength == 3, "扩展名默认不选中", $"选中 {box.SelectionStart}+{box.SelectionLength}，文字 {box.Text}");
                        // Each name must be rejected with a message while the box stays open: a
                        // slash, a colon, the reserved device name CON, the name already taken by
                        // the earlier f01 rename, whitespace only, and a trailing dot.
                        foreach (var bad in new[] { "a/b.txt", "x:y", "CON", "f01_新.txt", "  ", "结尾是点." })
                        {
                            string? err = lv.DebugRenameSubmit(bad);
                            Ok(!string.IsNullOrEmpty(err), "列表/拦住 [" + bad + "]", err ?? "没有提示");
                            Ok(lv.RenameActive, "列表/拦住后框仍开着，可以继续改");
                        }
                        lv.ActiveRenameBox.DebugPress(Keys.Escape);
                        await WinFormsTask.Delay(300);
                        Ok(NameOnDisk(dir, "f06.txt") && !lv.RenameActive, "列表/不合法后 Esc：文件没变");
                    }
                }

                {
                    var gotIt = await Begin(lv, dir, "列表/只改大小写", "f07.txt", kF2);
                    if (gotIt)
                    {
                        // Only the case differs, so this check relies on NameOnDisk's ordinal
                        // comparison.
                        string? e = lv.DebugRenameSubmit("F07.txt");
                        await Finish(lv, dir, "列表/只改大小写", "f07.txt", "F07.txt", () => e!);
                    }
                }

                // ===================== 二 图标 =====================

                await UseMode(win, "icon");

                {
                    // Icon mode repeats the F2, menu and slow-click triggers against the images.
                    var gotIt = await Begin(lv, dir, "图标/F2", "p01.png", kF2);
                    if (gotIt)
                    {
                        string? e = lv.DebugRenameSubmit("p01_新.png");
                        await Finish(lv, dir, "图标/F2", "p01.png", "p01_新.png", () => e!);
                    }
                }

                string p02 = Path.Combine(dir, "p02.png");
                {
                    var gotIt = await Begin(lv, dir, "图标/右键菜单“重命名”", "p02.png", () => lv.BeginRenameFromMenu(p02));
                    if (gotIt)
                    {
                        string? e = lv.DebugRenameSubmit("p02_新.png");
                        await Finish(lv, dir, "图标/右键菜单", "p02.png", "p02_新.png", () => e!);
                    }
                }

                {
                    var gotIt = await Begin(lv, dir, "图标/慢速单击（BeginEdit）", "p03.png",
                        () => { try { lv.Items[IndexOf(lv, "p03.png")].BeginEdit(); } catch (Exception ex) { Lines.Add("  BeginEdit 异常：" + ex.Message); } });
                    if (gotIt)
                    {
                        string? e = lv.DebugRenameSubmit("p03_新.png");
                        await Finish(lv, dir, "图标/慢速单击", "p03.png", "p03_新.png", () => e!);
                    }
                }

                // ================= 三 整行排满 =================

                await UseMode(win, "gallery");

                // In gallery mode F2 goes to the gallery control, but the rename state is still
                // read from the list.
                Action kGalF2 = () => gal.DebugKey(Keys.F2, "");
                {
                    var gotIt = await Begin(lv, dir, "整行排满/F2", "p04.png", kGalF2);
                    if (gotIt)
                    {
                        string? e = lv.DebugRenameSubmit("p04_新.png");
                        await Finish(lv, dir, "整行排满/F2", "p04.png", "p04_新.png", () => e!);
                    }
                }

                string p05 = Path.Combine(dir, "p05.png");
                {
                    var gotIt = await Begin(lv, dir, "整行排满/右键菜单“重命名”", "p05.png", () => lv.BeginRenameFromMenu(p05));
                    if (gotIt)
                    {
                        string? e = lv.DebugRenameSubmit("p05_新.png");
                        await Finish(lv, dir, "整行排满/右键菜单", "p05.png", "p05_新.png", () => e!);
                    }
                }

                {
                    lv.SelectItemByPath(Path.Combine(dir, "p06.png"));
                    await WinFormsTask.Delay(400);
                    int slowIdx = IndexOf(lv, "p06.png");
                    // Two single clicks 700 ms apart on the selected item; the second uses the
                    // point DebugPoint returns for true. The wait afterwards is longer than the
                    // system double-click time, so the result is read only after that interval has
                    // fully passed.
                    gal.DebugClick(gal.DebugPoint(slowIdx, false), "click");
                    await WinFormsTask.Delay(700);
                    gal.DebugClick(gal.DebugPoint(slowIdx, true), "click");
                    await WinFormsTask.Delay(SystemInformation.DoubleClickTime + 700);
                    Ok(lv.RenameActive, "整行排满/慢速两次单击：编辑框打开");
                    if (lv.RenameActive)
                    {
                        string? e = lv.DebugRenameSubmit("p06_新.png");
                        await Finish(lv, dir, "整行排满/慢速单击", "p06.png", "p06_新.png", () => e!);
                    }
                }

                {
                    // The previous scenario left its renamed item selected, so this single click
                    // lands on an item that is not yet selected and must only select it, without
                    // opening a box.
                    int nameIdx = IndexOf(lv, "p07.png");
                    gal.DebugClick(gal.DebugPoint(nameIdx, true), "click");
                    await WinFormsTask.Delay(SystemInformation.DoubleClickTime + 700);
                    Ok(!lv.RenameActive, "整行排满/第一下点名字条只选中，不改名");

                    var gotIt = await Begin(lv, dir, "整行排满/不合法名字 + Esc", "p07.png", kGalF2);
                    if (gotIt)
                    {
                        // Rejected here: a pipe character, p08.png (which still exists), and an
                        // empty name.
                        foreach (var bad in new[] { "a|b.png", "p08.png", "" })
                        {
                            string? err = lv.DebugRenameSubmit(bad);
                            Ok(!string.IsNullOrEmpty(err), "整行排满/拦住 [" + bad + "]", err ?? "没有提示");
                            Ok(lv.RenameActive, "整行排满/拦住后框仍开着");
                        }
                        lv.ActiveRenameBox.DebugPress(Keys.Escape);
                        await WinFormsTask.Delay(300);
                        Ok(NameOnDisk(dir, "p07.png") && !lv.RenameActive, "整行排满/Esc：文件没变，框已关闭");
                    }
                }

                {
                    var gotIt = await Begin(lv, dir, "整行排满/点别处确认", "p08.png", kGalF2);
                    if (gotIt)
                    {
                        lv.ActiveRenameBox.Text = "p08_新.png";
                        lv.ActiveRenameBox.DebugBlur();
                        await WinFormsTask.Delay(1100);
                        Ok(NameOnDisk(dir, "p08_新.png") && !NameOnDisk(dir, "p08.png") && !lv.RenameActive,
                           "整行排满/点别处：已确认改名，框已关闭");
                    }
                }

                {
                    var gotIt = await Begin(lv, dir, "整行排满/文件夹 F2", "dirA", kGalF2);
                    if (gotIt)
                    {
                        var box = lv.ActiveRenameBox;
                        // A folder has no extension to leave out, so the whole name must be
                        // selected.
                        Ok(box.SelectionStart == 0 && box.SelectionLength == box.Text.Length, "文件夹名整个选中", $"{box.SelectionLength}/{box.Text.Length}");
                        string? e = lv.DebugRenameSubmit("dirA_新");
                        await Finish(lv, dir, "整行排满/文件夹", "dirA", "dirA_新", () => e!);
                    }
                }

                {
                    // The item is selected from code before the gallery receives F2.
                    lv.SelectItemByPath(Path.Combine(dir, "p09.png"));
                    await WinFormsTask.Delay(300);
                    var gotIt = await Begin(lv, dir, "整行排满/程序选中后 F2", "p09.png", kGalF2);
                    if (gotIt)
                    {
                        string? e = lv.DebugRenameSubmit("p09_新.png");
                        await Finish(lv, dir, "整行排满/程序选中后 F2", "p09.png", "p09_新.png", () => e!);
                    }
                }

                // ================= 四 搜索结果 =================

                var hits = new List<FileEntry>();
                foreach (var n in new[] { "s01.txt", "s02.txt", "s03.txt", "s04.txt" })
                {
                    // Hits are built from FileInfo for the four s files, so path, size, time and
                    // attributes match the disk.
                    var fi = new FileInfo(Path.Combine(dir, n));
                    hits.Add(new FileEntry(fi.FullName, n, fi.Length, fi.LastWriteTime, false, fi.Attributes));
                }
                await UseMode(win, "details");
                lv.SetSearchResults(hits, "s0");
                await WinFormsTask.Delay(500);
                win.SyncGalleryNow();
                // Exactly 4 items are expected, so the search results must replace the folder
                // listing.
                Ok(lv.SearchModeNow && lv.AllItems.Count == 4, "进入搜索结果模式", lv.AllItems.Count + " 项");

                {
                    var gotIt = await Begin(lv, dir, "搜索/列表/F2", "s01.txt", kF2);
                    if (gotIt)
                    {
                        string? e = lv.DebugRenameSubmit("s01_新.txt");
                        await Finish(lv, dir, "搜索/列表/F2", "s01.txt", "s01_新.txt", () => e!);
                    }
                }

                {
                    // Renaming s01 again under its new name shows whether the first rename updated
                    // the search entry.
                    var gotIt = await Begin(lv, dir, "搜索/列表/同一项再改一次", "s01_新.txt", kF2);
                    if (gotIt)
                    {
                        string? e = lv.DebugRenameSubmit("s01_再.txt");
                        await Finish(lv, dir, "搜索/列表/同一项再改一次", "s01_新.txt", "s01_再.txt", () => e!);
                    }
                }

                await UseMode(win, "gallery");

                {
                    var gotIt = await Begin(lv, dir, "搜索/整行排满/F2", "s02.txt", kGalF2);
                    if (gotIt)
                    {
                        string? e = lv.DebugRenameSubmit("s02_新.txt");
                        await Finish(lv, dir, "搜索/整行排满/F2", "s02.txt", "s02_新.txt", () => e!);
                    }
                }

                string s03 = Path.Combine(dir, "s03.txt");
                {
                    var gotIt = await Begin(lv, dir, "搜索/整行排满/右键菜单", "s03.txt", () => lv.BeginRenameFromMenu(s03));
                    if (gotIt)
                    {
                        string? e = lv.DebugRenameSubmit("s03_新.txt");
                        await Finish(lv, dir, "搜索/整行排满/右键菜单", "s03.txt", "s03_新.txt", () => e!);
                    }
                }

                // ============= 五 新建文件夹后直接进编辑框 =============

                lv.ExitSearchMode();
                // Navigating again after leaving search mode restores the full folder listing
                // before the new-folder cases.
                await NavTo(win, dir);
                foreach (var (mode, newName) in new[] { ("details", "分类A"), ("gallery", "分类B") })
                {
                    await UseMode(win, mode);
                    lv.CreateNewFolder();
                    bool opened = false;
                    // The box should open by itself after CreateNewFolder. The loop polls
                    // RenameActive up to 40 times at 150 ms, about 6 seconds, and stops as soon as
                    // it is true.
                    for (int i = 0; i < 40 && !opened; i++) { await WinFormsTask.Delay(150); opened = lv.RenameActive; }
                    Ok(opened, "新建文件夹/" + mode + "：自动进入改名");
                    if (opened)
                    {
                        // The text in the box only has to begin with the default folder name.
                        Ok((lv.ActiveRenameBox?.Text ?? "").StartsWith("新建文件夹"), "新建文件夹/" + mode + "：框里是默认名字", lv.ActiveRenameBox?.Text ?? "");
                        string? e = lv.DebugRenameSubmit(newName);
                        await Finish(lv, dir, "新建文件夹/" + mode, "新建文件夹", newName, () => e!);
                    }
                }
            }
        }
        catch (Exception ex) { _fail++; Lines.Add("!! 异常：" + ex); }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the report.
            try { win?.Hide(); win?.Dispose(); } catch { }
            try
            {
                // The stack is cleared only if it was empty before the run, so entries from before
                // the test are never dropped. Otherwise the test's entries stay and the report
                // says so.
                if (undoBefore == 0) FileOps.ClearUndo();
                else Lines.Add("注意：撤销栈原来有 " + undoBefore + " 条，测试的记录留在上面（只指向测试目录）");
            }
            catch { }
        }

        // The header compares the failure count, including one counted by the catch block, with
        // the total from Ok calls. Lines are joined with CRLF.
        string all = $"2.82b 重命名自检：{(_fail == 0 ? "全部通过" : _fail + " 项失败")}（共 {_total} 项检查）\r\n" +
            string.Join("\r\n", Lines) + "\r\n";
        // Writing the log is best effort; if it fails, the same text is still returned.
        try { Directory.CreateDirectory(Path.GetDirectoryName(log)!); File.WriteAllText(log, all, new UTF8Encoding(true)); } catch { }
        return all;
    }
}
