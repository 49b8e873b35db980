/*
 * Keeps the file board view refreshed when the folder on disk changes, and renders a demo
 * screenshot of a multi-selection. The watcher runs every create, delete, change and rename event
 * through a depth filter before it calls ScheduleReload. The demo builds a hidden host and a view,
 * loads the demo board, and waits for loading to settle. It then selects three images, waits again
 * and captures the view, switching to DrawToBitmap when the first capture leaves too many pixels
 * unpainted.
 */
using System.Drawing.Imaging;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Promo;

namespace VelteRix.Prototype.UI.Files;

/// <summary>韩信风格的文件管理视图：横向分栏 + 预览面板，纯自绘。</summary>
internal sealed partial class BoardView : Control, IFilesView
{
    #region WatchDirectory

    /// <summary>给当前目录装监听（只通知增删改重命名）。</summary>
    private void AttachWatcher(string fullPath)
    {
        // Only one watcher is attached at a time; a second call does nothing while _watcher is
        // set.
        if (_watcher is not null)
            return;

        string rt = CurrentPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // 事件路径是否落在当前目录两级以内；不在当前目录之下的一律视为相关。
        bool IsThisFolder(string eventFullPath)
        {
            if (!eventFullPath.StartsWith(rt, StringComparison.OrdinalIgnoreCase))
                return true;

            // Counts path levels below rt, for example rt "C:\a" and event "C:\a\b\c.txt" gives
            // "b\c.txt", one separator plus one, so 2 and relevant; "C:\a\b\c\d.txt" gives 3 and
            // is ignored.
            int el = eventFullPath.Substring(rt.Length).Trim('\\', '/')
                .Count(ch => ch is '\\' or '/') + 1;
            return el <= 2;
        }

        try
        {
            _watcher = new FileSystemWatcher(fullPath)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.CreationTime,
                IncludeSubdirectories = false,
            };
            _watcher.Created += (s, e) => { if (IsThisFolder(e.FullPath)) ScheduleReload(); };
            _watcher.Deleted += (s, e) => { if (IsThisFolder(e.FullPath)) ScheduleReload(); };
            _watcher.Changed += (s, e) => { if (IsThisFolder(e.FullPath)) ScheduleReload(); };
            // A rename counts if either the old or the new path passes the filter, so moves into
            // or out of range both reload.
            _watcher.Renamed += (s, e) => { if (IsThisFolder(e.FullPath) || IsThisFolder(e.OldFullPath)) ScheduleReload(); };

            // On any failure the catch disposes the half-built watcher and leaves _watcher null,
            // so a later call can try again.
            _watcher.EnableRaisingEvents = true;
        }
        catch { _watcher?.Dispose(); _watcher = null; }
    }

    #endregion

    #region 演示截图

    /// <summary>在示例画板上多选三张图片并渲染整视图截图（等待缩略图与图标加载稳定后再截）。</summary>
    internal static async Task<Bitmap> RenderMultiSelectDemoAsync()
    {
        PromoBoard.EnsureDemoBoard();
        double scale = 2d;
        // At scale 2 the host is 2200 by 1360 pixels.
        int width = (int)Math.Round(1100d * scale);
        int height = (int)Math.Round(680d * scale);
        PromoHost? host = null;
        BoardView? view = null;

        // 连续 4 轮无挂起加载且画面签名不变，并且至少跑满 minRounds 轮，才算加载完成。
        async Task WaitSettledAsync(int minRounds)
        {
            int stable = 0;
            int last = 0;
            for (int i = 0; i < 120; i++)
            {
                await Task.Delay(i < 3 ? 400 : 250);
                bool busy = ThumbnailCacheService.HasPending || SystemIconExtractor.HasPending || view!.IsLoading;
                using Bitmap shot = SnapshotView(view);
                int signature = FrameSignature(shot);
                // Any busy round or changed frame resets the stable count to zero.
                stable = !busy && signature == last ? stable + 1 : 0;
                last = signature;
                // After 120 rounds without settling the loop ends silently and capture goes ahead
                // anyway.
                if (stable >= 4 && i >= minRounds)
                {
                    PromoDemo.Log($"files_board_multisel: 加载完成 第 {i} 轮");
                    break;
                }
            }
        }

        try
        {
            host = new PromoHost(new Size(width, height));
            host.BackColor = FinderTheme.Content;
            view = new BoardView { Dock = DockStyle.Fill };
            host.Controls.Add(view);
            host.Show();
            view.SetFolder(PromoBoard.DemoBoardDir, null);
            await WaitSettledAsync(6);

            string dir = PromoBoard.DemoBoardDir;
            string[] picks =
            {
                Path.Combine(dir, "场景", "茶馆-内景.jpg"),
                Path.Combine(dir, "道具", "玉佩.jpg"),
                Path.Combine(dir, "人物", "女主-正面.jpg"),
            };
            view.ApplySelection(picks, picks[0]);
            view.AbSnap();
            await WaitSettledAsync(2);
            view.AbSnap();
            await Task.Delay(300);

            Bitmap bmp = PromoTree.Render(view, 1d);
            (double unpainted, double black) = PromoFrame.Probe(bmp);
            PromoDemo.Log($"files_board_multisel: tree {bmp.Width}x{bmp.Height} 未画到(洋红)={unpainted:P2} 纯黑={black:P2} 状态={view.StatusText}");
            // More than 0.4% unpainted pixels drops the tree render and redraws the view into a
            // bitmap cleared to the content colour.
            if (unpainted > 0.004)
            {
                bmp.Dispose();
                bmp = new Bitmap(view.Width, view.Height, PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(bmp))
                    g.Clear(FinderTheme.Content);
                view.DrawToBitmap(bmp, new Rectangle(0, 0, view.Width, view.Height));
            }
            PromoFrame.Flatten(bmp, FinderTheme.Content);
            return bmp;
        }
        finally
        {
            // View then host are disposed with errors swallowed; the returned bitmap belongs to
            // the caller.
            try { view?.Dispose(); } catch { }
            try { host?.Dispose(); } catch { }
        }
    }

    #endregion
}
