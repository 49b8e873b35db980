using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.UI.NoticeIsland;

namespace VelteRix.Prototype.UI.Files
{
    // 自检与调试入口：标签状态、画廊、重命名、演示截图、缩略图、最大化、通知岛实测。
    public sealed partial class FileManagerWindow
    {
        /// <summary>开一个新标签到 path，视图形态 viewKind（"board" / "column" / 空 = 列表），分栏可指定根。</summary>
        internal FileTab TestOpenTab(string path, string viewKind, string? root = null)
        {
            // Any value other than "board" or "column" becomes "list". Only a column tab gets a
            // root, and it falls back to path when root is null.
            string kind = viewKind == "board" || viewKind == "column" ? viewKind : "list";
            return AddTab(new FileTab(path), kind, kind == "column" ? root ?? path : null);
        }

        internal void TestSelectTab(FileTab tab)
        {
            // Uses IndexOf on a snapshot of the tabs; a tab that is not in the bar selects
            // nothing.
            int i = _tabs.Tabs.ToList().IndexOf(tab);
            if (i >= 0) _tabs.Select(i);
        }

        internal void TestNavigate(string path) => NavigateTo(path);

        /// <summary>往搜索框里填字（当前文件夹按名字过滤）。</summary>
        internal void TestSetSearch(string text) => _toolbar.SearchBox.Text = text ?? "";

        internal void TestOpenSplit(string path) => ToggleSplit(path);

        /// <summary>分栏演示：以 root 为根，一路点到 leaf 所在文件夹并选中 leaf（col1 是根下第一层，保证它出在第二栏）。</summary>
        internal void TestShowColumns(string root, string col1, string leaf)
        {
            var tab = CurrentTab;
            if (tab == null) return;
            _tabKinds[tab] = "column";
            _tabColumnRoots[tab] = root;
            // An existing file leaf shows its parent folder with the file selected. Any other leaf
            // is taken as the folder itself, and col1 is used only when the file has no parent.
            string folder = File.Exists(leaf) ? Path.GetDirectoryName(leaf) ?? col1 : leaf;
            tab.Path = folder;
            tab.UpdateTitle();
            // Resets the navigation start tick before ShowFolder, so later timing counts from this
            // call.
            _navStart = Environment.TickCount64;
            ShowFolder(folder, File.Exists(leaf) ? leaf : null, "column", root);
            UpdateChrome();
        }

        private static void AppendLog(string file, string line)
        {
            try
            {
                // The catch swallows every logging failure, because callers log from inside their
                // own catch blocks and a throw there would escape an async void.
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.AppendAllText(file, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {line}{Environment.NewLine}", Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>最大化 → 还原往返，还原后截图到 png，并把前后范围记进同目录的 files\fm.log。</summary>
        internal async void DebugMaxRestore(string png)
        {
            string log = Path.Combine(Path.GetDirectoryName(png) ?? ".", "files", "fm.log");
            try
            {
                // The delays let each window-state change settle before Bounds is read. The log
                // then compares the restored bounds with the original.
                await Task.Delay(800);
                var before = Bounds;
                ToggleMaximize();
                await Task.Delay(700);
                var max = Bounds;
                ToggleMaximize();
                await Task.Delay(700);
                AppendLog(log, $"[fmmaxrestore] 原={before} 最大化={max}（状态 {FormWindowState.Maximized}） 还原={Bounds} 一致={Bounds == before}");
                using var bmp = Program.CaptureWindowReal(this, null);
                bmp.Save(png, ImageFormat.Png);
            }
            catch (Exception ex) { AppendLog(log, "[fmmaxrestore] 异常：" + ex.Message); }
        }

        /// <summary>
        /// 缩略图自检：内容里有「fmgo=路径」就先去那个文件夹；有「thumb」就切到图标视图，等缩略图出完
        /// （最多 15 秒）后记下缓存统计并截图 snapshot_thumb.png。
        /// </summary>
        internal async void DebugThumbRun(string content, string dir)
        {
            string log = Path.Combine(dir, "files", "fm.log");
            try
            {
                var go = Regex.Match(content, @"fmgo=([^\r\n;]+)");
                if (go.Success)
                {
                    var target = go.Groups[1].Value.Trim();
                    var done = new TaskCompletionSource<long>();
                    // The handler removes itself on its first call, so later listings never reach
                    // this completion source.
                    void OnDone(long ms) { ListingCompleted -= OnDone; done.TrySetResult(ms); }
                    // Subscribes before NavigateTo, so a listing that finishes at once is still
                    // seen.
                    ListingCompleted += OnDone;
                    NavigateTo(target);
                    var first = await Task.WhenAny(done.Task, Task.Delay(15000));
                    // done.Task.Result is read only when done won the race, so it never blocks.
                    AppendLog(log, $"[fmgo] {target}：{(first == done.Task ? done.Task.Result + " ms" : "15 秒没读完")}，{AllItems.Count} 项");
                }
                // The word-boundary match means "thumbnail" alone does not trigger the thumbnail
                // run.
                if (!Regex.IsMatch(content, @"(?m)\bthumb\b")) return;
                SetViewIndex(0);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The 15-second cap counts this first 1.5 seconds. After it, polling runs every
                // 300 ms.
                await Task.Delay(1500);
                while (ThumbnailCacheService.HasPending && sw.ElapsedMilliseconds < 15000) await Task.Delay(300);
                AppendLog(log, $"[thumb] {CurrentPath} {AllItems.Count} 项，用时 {sw.ElapsedMilliseconds} ms，缩略图 {ThumbnailCacheService.DebugStats()}");
                using var bmp = Program.CaptureWindowReal(this, null);
                bmp.Save(Path.Combine(dir, "snapshot_thumb.png"), ImageFormat.Png);
            }
            catch (Exception ex) { AppendLog(log, "[thumb] 异常：" + ex.Message); }
        }

        /// <summary>
        /// 通知岛实测（islandreal=）：在临时目录建三个文件，打开文件窗口，真的复制进子文件夹，
        /// 过程中显示「进行中」的岛，完成后变成带撤销 / 查看的结果岛；记日志并截图。
        /// </summary>
        internal static async void RunIslandReal(string dir)
        {
            string log = Path.Combine(dir, "islandreal.log");
            try
            {
                // Takes the first 8 hex digits of a GUID, giving a separate temp folder for each
                // run.
                string root = Path.Combine(Path.GetTempPath(), "zenith_island_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                string dest = Path.Combine(root, "道具");
                Directory.CreateDirectory(dest);
                var srcs = new List<string>();
                for (int i = 1; i <= 3; i++)
                {
                    var p = Path.Combine(root, $"素材{i}.txt");
                    // File i holds 1024·i ASCII characters: 1024, 2048 and 3072 bytes.
                    File.WriteAllText(p, new string('x', 1024 * i));
                    srcs.Add(p);
                }
                FileManager.Open(root);
                var win = FileManager.Window;
                if (win == null) { AppendLog(log, "没有文件窗口"); return; }
                await Task.Delay(800);
                // The undo count taken before the copy gives pushed, the entries this copy added.
                // Undo reverts at most that many and stops early once the stack is empty.
                int before = FileOps.UndoStackCount;
                var prog = TransferProgress.Begin(win, "files_drop", $"正在复制 {srcs.Count} 项到「道具」");
                AppendLog(log, $"开始：{root} → 道具，岛数={GeniusNoticeToast.ActiveCountIn(win)}");
                var tcs = new TaskCompletionSource<bool>();
                FileOps.Copy(srcs, dest, () => tcs.TrySetResult(true));
                // The result island is shown whether the copy finished or the 10-second wait ran
                // out. The landed count in the log shows which happened.
                await Task.WhenAny(tcs.Task, Task.Delay(10000));
                int pushed = FileOps.UndoStackCount - before;
                var landed = srcs.Select(s => Path.Combine(dest, Path.GetFileName(s))).ToList();
                prog.Complete($"已复制 {srcs.Count} 项到「道具」", dest, new[]
                {
                    new GeniusNoticeToast.Action2("撤销", () => { for (int k = 0; k < pushed && FileOps.CanUndo; k++) FileOps.Undo(out _); }, false, true),
                    new GeniusNoticeToast.Action2("查看", () => win.RevealLanded(dest, landed), false, true),
                }, () => win.RevealLanded(dest, landed), NoticeKind.Success, "check");
                prog.Dispose();
                AppendLog(log, $"完成：落地 {landed.Count(File.Exists)}/{landed.Count} 项，入撤销栈 {pushed} 条，岛数={GeniusNoticeToast.ActiveCountIn(win)}");
                // Waits so the result island is on screen before the capture.
                await Task.Delay(1500);
                using var bmp = Program.CaptureWindowReal(win, null);
                bmp.Save(Path.Combine(dir, "snapshot_islandreal.png"), ImageFormat.Png);
                AppendLog(log, "截图 snapshot_islandreal.png");
            }
            catch (Exception ex) { AppendLog(log, "异常：" + ex); }
        }
    }
}
