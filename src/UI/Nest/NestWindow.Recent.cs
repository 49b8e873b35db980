/*
 * Shows recent files and recent programs in the nest window, opens or launches rows, builds row
 * context menus, formats relative times, and holds a few static debug fields and acceptance-test
 * step builders. Recent data comes from a Request method that sets a loading flag and starts an
 * async loader. The loader gathers results off the UI thread, then uses BeginInvoke to store the
 * cache and a timestamp, clear the flag, and call ReloadData and UpdateLayoutAndSize. A cache
 * counts as fresh for 60 seconds of Environment.TickCount64. Most open actions call HideNest only
 * after they succeed. The acceptance classes only add (delay, action) pairs to a steps list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Nest;

public sealed partial class NestWindow : Form
{
    /// <summary>猫窝皮肤变了——让开着的猫窝窗口按当前皮肤重画。</summary>
    public static void NotifyAppearanceChanged()
    {
        // Reads the static instance once into a local, so the checks and the queued lambda use the
        // same window even if _instance is replaced meanwhile.
        var inst = _instance;
        // This can be called from any thread. BeginInvoke needs a created handle, so a closed or
        // not-yet-shown window is skipped silently.
        if (inst == null || inst.IsDisposed || !inst.IsHandleCreated)
        {
            return;
        }

        inst.BeginInvoke(new Action(() =>
        {
            // Sets the remembered skin version to -1 before invalidating, so the next paint does
            // not reuse the skin state it saw last.
            inst._skinVersionSeen = -1;
            inst.Invalidate();
        }));
    }

    private void AddFolderToGroup()
    {
        // The using declaration disposes the dialog when the method returns, on every path.
        using var dlg = new FolderBrowserDialog
        {
            Description = "选择要加入猫窝的文件夹",
            UseDescriptionForTitle = true,
        };
        // Cancelling or getting a blank path leaves the store untouched.
        if (dlg.ShowDialog(this) != DialogResult.OK ||
            string.IsNullOrWhiteSpace(dlg.SelectedPath))
        {
            return;
        }

        // The folder goes into the currently active group. The reload and relayout make the new
        // row appear and let the window resize for it.
        FavStore.Add(dlg.SelectedPath, null, null, _activeGroup);
        ReloadData();
        UpdateLayoutAndSize();
    }

    /// <summary>
    /// Kind 1 is recent files and kind 2 is recent programs. Any other value requests nothing. The
    /// selection is cleared because row indices refer to the old list.
    /// </summary>
    private void SetRecentKind(int kind)
    {
        // 切换内容源时页面滚动归零。
        _pageScroll.Reset();
        _recentKind = kind;
        _selRow = -1;
        // Loads are requested without force, so a fresh cache is reused. ReloadData below runs at
        // once with whatever cache exists, and the loader calls it again when it finishes.
        if (kind == 1)
        {
            RequestRecentFiles(force: false);
        }
        else if (kind == 2)
        {
            RequestRecentPrograms(force: false);
        }

        ReloadData();
        UpdateLayoutAndSize();
    }

    private void RequestRecentFiles(bool force)
    {
        // Only one load runs at a time. A request made during a load is dropped, even with force,
        // and the running load's result is used.
        if (_filesLoading)
        {
            return;
        }

        // Example: cached at tick 100000, asked again at 150000: 50000 < 60000, so it returns. At
        // 170000 the gap is 70000 and a new load starts.
        if (!force && _recentFilesCache != null && Environment.TickCount64 - _recentFilesAt < 60_000)
        {
            return;
        }

        _filesLoading = true;
        // Fire-and-forget. The loader clears _filesLoading itself on each of its exit paths.
        _ = LoadRecentFilesAsync();
    }

    /// <summary>噪声过滤——不显示 bin/obj/.log/~$ 这种东西。</summary>
    private static readonly string[] NoiseExtensions =
    {
        ".log", ".tmp", ".dll", ".exe", ".pdb", ".cache", ".lock", ".etl", ".db-wal", ".db-shm",
    };

    /// <summary>
    /// Each segment is wrapped in backslashes, so only whole folder names match: "C:\a\bin\x.txt"
    /// is dropped but "C:\a\binary\x.txt" is kept.
    /// </summary>
    private static readonly string[] NoiseSegments =
    {
        "\\bin\\", "\\obj\\", "\\.git\\", "\\node_modules\\", "\\_to_delete\\", "\\AppData\\",
    };

    /// <summary>
    /// Returns true only if the path passes every check in turn: not blank, outside the app's base
    /// directory and the workspace folder, no noise segment, no "~$" file-name prefix, and no noise
    /// extension. Example: "D:\docs\notes.txt" passes, "D:\docs\~$notes.docx" fails.
    /// </summary>
    internal static bool IsUsefulRecentFile(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            return false;
        }

        // 天才猫自己的程序目录和工作区目录不算「最近」。
        var baseDir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\') + "\\";
        // The backslash added to the base directory stops a sibling folder whose name only starts
        // with the same text, such as "...\App2" next to "...\App", from being excluded.
        if (fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // If building the workspace path throws, the exception is ignored and only this check is
        // skipped; the file is not rejected for it.
        try
        {
            var ws = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");
            if (fullPath.StartsWith(ws.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        catch
        {
        }

        var path = fullPath;
        foreach (var segment in NoiseSegments)
        {
            if (path.Contains(segment, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        // Only the file name is checked, with an ordinal comparison.
        if (Path.GetFileName(path).StartsWith("~$", StringComparison.Ordinal))
        {
            return false;
        }

        // GetExtension includes the dot. A file with no extension gives an empty string, which
        // matches no entry, so it is kept.
        var ext = Path.GetExtension(path);
        foreach (var e in NoiseExtensions)
        {
            if (ext.Equals(e, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The list starts empty, and any failure in the scan leaves it empty. An empty result is still
    /// cached with a timestamp, so unforced requests do not retry for 60 seconds.
    /// </summary>
    private async Task LoadRecentFilesAsync()
    {
        var list = new List<FileEntry>();
        try
        {
            // 「最近」显示 24 小时内编辑过的文件。
            var all = await Task.Run(() =>
                RecentChanges.GetRecentChangesAsync(TimeSpan.FromHours(24))).ConfigureAwait(false);
            // Keeps files only, drops noise paths, sorts newest first and caps the list at 50
            // entries.
            list = all
                .Where(f => !f.IsDirectory && IsUsefulRecentFile(f.FullPath))
                .OrderByDescending(f => f.LastWriteTime)
                .Take(50)
                .ToList();
        }
        catch
        {
        }

        // ConfigureAwait(false) means this code may run on a thread-pool thread, so every UI
        // change below is posted with BeginInvoke. The catch clears the flag if the window closes
        // between the check and the post.
        try
        {
            if (IsDisposed || !IsHandleCreated)
            {
                // The flag is cleared even when the window is gone, so a later request is not
                // blocked forever.
                _filesLoading = false;
                return;
            }

            BeginInvoke(new Action(() =>
            {
                // All cache fields and the loading flag are written on the UI thread, the same
                // thread where RequestRecentFiles reads them.
                _recentFilesCache = list;
                _recentFilesAt = Environment.TickCount64;
                _filesLoading = false;
                ReloadData();
                UpdateLayoutAndSize();
            }));
        }
        catch
        {
            _filesLoading = false;
        }
    }

    private void RequestRecentPrograms(bool force)
    {
        if (_programsLoading)
        {
            return;
        }

        if (!force && _recentProgramsCache != null && Environment.TickCount64 - _recentProgramsAt < 60_000)
        {
            return;
        }

        _programsLoading = true;
        _ = LoadRecentProgramsAsync();
    }

    private async Task LoadRecentProgramsAsync()
    {
        // The favourites snapshot is taken on the calling thread before the background work
        // starts. Box paths are excluded, and each entry is reduced to its path and last-opened
        // time.
        var favs = FavStore.GetAll().Where(f => !BoxFav.IsBoxPath(f.Path)).Select(f => (f.Path, f.LastOpened)).ToList();
        // Stays empty if loading fails. Like the files path, an empty result is still cached with
        // its timestamp.
        var list = new List<RecentProgramItem>();
        try
        {
            // 加载最近程序放到后台线程，不占 UI 线程。
            list = await Task.Run(() => NestRecentPrograms.Load(favs)).ConfigureAwait(false);
        }
        catch
        {
        }

        try
        {
            if (IsDisposed || !IsHandleCreated)
            {
                _programsLoading = false;
                return;
            }

            BeginInvoke(new Action(() =>
            {
                // Same hand-off as for recent files: the cache, timestamp and flag change only on
                // the UI thread, followed by a reload and relayout.
                _recentProgramsCache = list;
                _recentProgramsAt = Environment.TickCount64;
                _programsLoading = false;
                ReloadData();
                UpdateLayoutAndSize();
            }));
        }
        catch
        {
            _programsLoading = false;
        }
    }

    /// <summary>程序图标加载好了——重画。</summary>
    private void OnProgramIconReady()
    {
        // The icon callback may arrive on any thread, so it only posts an Invalidate. An error
        // from posting to a closing window is ignored.
        try
        {
            if (!IsDisposed && IsHandleCreated)
            {
                BeginInvoke(new Action(() => Invalidate()));
            }
        }
        catch
        {
        }
    }

    private void LaunchProgram(string path)
    {
        try
        {
            // A missing file is turned into an exception, so it gets the same toast as a failed
            // start. The nest is hidden only when the launch succeeds.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("程序不存在", path);
            }

            // UseShellExecute hands the path to the shell, which resolves shortcuts and associated
            // files instead of requiring a raw executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            ShowToast("打不开");
            return;
        }

        HideNest();
    }

    private void ActivateRow(NestRow row)
    {
        // Any row kind other than the three named cases is opened as a file through OpenFile.
        switch (row.Kind)
        {
            case RowKind.SearchAll:
                // The search-all row sends the trimmed search text to the file manager, then hides
                // the nest.
                VelteRix.Prototype.UI.Files.FileManager.SearchFromNest(_txtSearch.Text.Trim());
                HideNest();
                break;
            case RowKind.Program:
                LaunchProgram(row.FullPath);
                break;
            case RowKind.Folder:
                // 以该行的文件夹图标作为打开动画的起点。
                OpenRecentFolder(row.FullPath, RowIconScreenRect(row, folder: true));
                break;
            default:
                OpenFile(row.FullPath);
                break;
        }
    }

    private void OpenRecentFolder(string path, Rectangle? src = null)
    {
        // A folder that no longer exists is ignored silently, and the nest stays open.
        if (!Directory.Exists(path))
        {
            return;
        }

        VelteRix.Prototype.UI.Files.FileManager.Open(path, null, src);
        HideNest();
    }

    private void OpenFile(string path)
    {
        // A missing file is ignored silently. A start failure shows a message box and keeps the
        // nest open; only success hides it.
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"无法打开文件：\n{ex.Message}", "猫窝", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        HideNest();
    }

    /// <summary>某行图标的屏幕矩形。</summary>
    private Rectangle? RowIconScreenRect(NestRow row, bool? folder = null, bool pin = false)
    {
        // A row that is not in the shown list has no screen position, so the result is null.
        var idx = ShownRows().IndexOf(row);
        if (idx < 0)
        {
            return null;
        }

        // The folder argument, when given, overrides the row kind. Folder icons are 19x15 scaled
        // units and others are 19x19, all 16 units in from the row's left edge and centred
        // vertically. At scale 1 with a 21-pixel row, a folder icon sits 3 pixels down and a
        // square icon 1 pixel down.
        var rr = RowRect(idx);
        var iconW = S(19);
        var item = (folder ?? row.Kind == RowKind.Folder)
            ? new Rectangle(rr.X + S(16), rr.Y + (rr.Height - S(15)) / 2, iconW, S(15))
            : new Rectangle(rr.X + S(16), rr.Y + (rr.Height - iconW) / 2, iconW, iconW);
        return RectangleToScreen(item);
    }

    /// <summary>验收用：首个格子图标的屏幕矩形（无则文件区标题栏）。</summary>
    public static Rectangle? DebugSourceRect()
    {
        // Returns the first grid cell's icon rectangle if there is one. Otherwise it returns the
        // files header in screen coordinates, or null when there is no instance or the header
        // rectangle is empty.
        var inst = _instance;
        if (inst == null)
        {
            return null;
        }

        var r = inst._grid.IconScreenRect(0);
        if (r.HasValue)
        {
            return r;
        }
        return inst._filesHeaderRect.IsEmpty ? (Rectangle?)null : inst.RectangleToScreen(inst._filesHeaderRect);
    }

    private void ShowRowContextMenu(NestRow row, Point pt)
    {
        // The menu is built in light style when the theme is not dark. Its items depend on the row
        // kind: favourite rows, program rows, and all other rows each get their own set.
        var menu = new ZenithContextMenuStrip(!FinderTheme.Dark);
        if (row.Kind == RowKind.Fav)
        {
            menu.AddText("在天才猫文件中打开", () =>
            {
                FileManager.Open(row.Fav!.Path);
                HideNest();
            });
            menu.AddText("在资源管理器中打开", () => OpenInExplorer(row.Fav!.Path));
            menu.Items.Add(new ToolStripSeparator());
            menu.AddText("复制路径", () => CopyText(row.Fav!.Path));
            menu.AddText("添加到猫窝收藏", () =>
            {
                FavStore.Add(row.Fav!.Path, null, null, _activeGroup);
                ReloadData();
                UpdateLayoutAndSize();
            });
        }
        else if (row.Kind == RowKind.Program)
        {
            menu.AddText("打开所在位置", () => OpenInExplorer(row.FullPath));
            menu.Items.Add(new ToolStripSeparator());
            menu.AddText("复制路径", () => CopyText(row.FullPath));
            // Removing a program deletes the stored favourite with that path and nulls the cache,
            // so the next request is not stopped by the 60-second freshness check.
            menu.AddText("从最近中移除", () =>
            {
                FavStore.RemoveByPath(row.FullPath);
                _recentProgramsCache = null;
                ReloadData();
                UpdateLayoutAndSize();
            });
        }
        else
        {
            menu.AddText("打开", () =>
            {
                // Uses the same helpers as row activation but passes no source rectangle, so the
                // folder opens without the icon-based start point.
                if (row.Kind == RowKind.Folder)
                {
                    OpenRecentFolder(row.FullPath);
                }
                else
                {
                    OpenFile(row.FullPath);
                }
            });
            menu.AddText("在天才猫文件中显示", () =>
            {
                try
                {
                    var p = row.FullPath;
                    // Trailing slashes are trimmed before the path is passed on. Any exception is
                    // swallowed, so this menu action never throws out of the handler.
                    VelteRix.Prototype.UI.Files.FileManager.Open(p.TrimEnd('\\', '/'));
                    HideNest();
                }
                catch
                {
                }
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.AddText("复制路径", () => CopyText(row.FullPath));
        }

        menu.Show(this, pt);
    }

    internal static void OpenInExplorer(string path)
    {
        try
        {
            // A folder is opened directly. Anything else is passed with /select, so Explorer opens
            // the parent folder with the item highlighted. The quotes keep paths with spaces
            // whole.
            if (Directory.Exists(path))
            {
                Process.Start("explorer.exe", $"\"{path}\"");
            }
            else
            {
                Process.Start("explorer.exe", $"/select,\"{path}\"");
            }
        }
        catch
        {
        }
    }

    internal static void CopyText(string text)
    {
        try
        {
            // Clipboard access can fail, for example when another process holds the clipboard or
            // the text is empty. Such failures are ignored.
            Clipboard.SetText(text);
        }
        catch
        {
        }
    }

    internal static string FormatTimeAgo(DateTime t)
    {
        // A time in the future gives a negative span, which falls into the "just now" branch.
        var span = DateTime.Now - t;
        if (span.TotalMinutes < 1)
        {
            return "刚刚";
        }

        if (span.TotalHours < 1)
        {
            // Minutes and hours are truncated toward zero, not rounded: 90 minutes ago shows 1
            // hour.
            return $"{(int)span.TotalMinutes} 分钟前";
        }

        if (span.TotalDays < 1)
        {
            return $"{(int)span.TotalHours} 小时前";
        }

        // The "yesterday" test runs only after the 24-hour check. So 20 hours ago on the previous
        // calendar day still shows as hours.
        if (t.Date == DateTime.Today.AddDays(-1))
        {
            return "昨天";
        }

        // Covers the six calendar days before yesterday, down to seven days ago (excluded).
        // DayOfWeek counts Sunday as 0, and that value indexes the day-name string.
        if (t.Date > DateTime.Today.AddDays(-7))
        {
            return "周" + "日一二三四五六"[(int)t.DayOfWeek];
        }

        // Older dates show as month/day without leading zeros; for example, 5 March becomes "3/5".
        return t.ToString("M/d");
    }

    /// <summary>
    /// Static, so the selected page is shared by every instance and outlives any single window.
    /// </summary>
    private static NestPage _page = NestPage.Fav;
    private static readonly string[] PageNames = { "常用", "收纳盒", "待办", "最近" };

    /// <summary>
    /// Evaluated once when the type is initialized. Windows builds from 22000 up count as Windows
    /// 11.
    /// </summary>
    private static readonly bool IsWin11 = Environment.OSVersion.Version.Build >= 22000;

    /// <summary>统一计时时钟（从第一次读它开始计）。</summary>
    private static readonly Stopwatch FeelClock = Stopwatch.StartNew();

    private static double _dbgFirstMs = -1;
    private static double _dbgShowMs = -1;
    private static double _dbgHideMs = -1;
    private static double _auditCallMs = -1;
    private static string _auditItem = "";

    /// <summary>
    /// 21 units, scaled by S to the current DPI.
    /// </summary>
    private int CompactRowHeight()
    {
        return S(21);
    }

    private double DpiScale()
    {
        // Derives a scale factor by scaling 100 units; if S(100) returns 150, the factor is 1.5.
        return S(100) / 100.0;
    }

    private void FinishFadeIn()
    {
        // The method does nothing once a fade-out has begun or the window is hidden or disposed,
        // so a late call cannot make a closing window opaque again.
        if (IsDisposed || !Visible || _fadingOut)
        {
            return;
        }
        // Sets full opacity through the fast alpha path, the Opacity property and the chrome. The
        // pending flyout is shown only after that.
        SetAlphaFast(1);
        Opacity = 1;
        _chrome?.SetAlpha(1);
        FlushPendingFlyout();
    }

    private void RunShowTick()
    {
        // Runs the show timer's handler once directly, with a null sender.
        ShowTimer_Tick(null, EventArgs.Empty);
    }

    private void ReloadIfVisible()
    {
        if (!IsDisposed && Visible)
        {
            ReloadData();
        }
    }

    /// <summary>
    /// Stop is volatile, so a value written on one thread is seen by a loop reading it on another.
    /// </summary>
    private sealed class VsyncDriver
    {
        public volatile bool Stop;
        public int Pending;
    }

    /// <summary>
    /// The caller must set every public field, including a non-null steps list, before calling any
    /// method. Begin switches to the breathe skin, and Finish restores the starting skin and pin
    /// state.
    /// </summary>
    private sealed class PinnedAcceptanceRun
    {
        public List<(int, Action)> steps;
        public string dir;
        public NestWindow inst;
        public string startKey;
        public string startAccent;

        internal void Step(int ms, Action a)
        {
            steps.Add((ms, a));
        }

        internal void Shot(string name)
        {
            NestWindow.DebugScreenShot(dir, name);
        }

        internal void EnsurePinned()
        {
            // Hides first, so the pinned view is always shown fresh rather than switched in place.
            if (!inst.Visible || inst._mode != NestMode.Pinned)
            {
                inst.HideNestNow();
                inst.DebugShowPinnedNow();
            }
        }

        internal void EnsurePopover()
        {
            // Activates in both cases, so keyboard input such as the typed search reaches the
            // window.
            if (!inst.Visible || inst._mode != NestMode.Popover)
            {
                inst.HideNestNow();
                inst.DebugShowPopoverNow();
            }
            inst.Activate();
        }

        internal void AddShotSteps(string tag)
        {
            // Each pair is a delay in milliseconds and an action. Actions that change state are
            // followed by a longer-delayed screenshot, so the window can settle before capture.
            Step(700, ShowPinnedBoxes);
            Step(900, () => Shot(tag + "_pin_boxes"));
            Step(300, () => NestWindow.DebugShowFavTab());
            Step(700, () => Shot(tag + "_pin_fav"));
            Step(300, () =>
            {
                NestWindow.DebugShowBoxesTab();
                NestWindow.DebugOpenFirstFolder();
            });
            Step(1000, () => Shot(tag + "_pin_folder"));
            Step(300, () => NestWindow.DebugCloseFolder());
            Step(300, () =>
            {
                NestWindow.DebugShowFavTab();
                NestWindow.DebugTypeSearch("ai");
            });
            Step(800, () => Shot(tag + "_pin_search_ai"));
            Step(300, () => NestWindow.DebugCloseSearch());
            Step(300, ShowPopoverFav);
            Step(900, () => Shot(tag + "_pop_fav"));
            Step(300, () => NestWindow.DebugShowBoxesTab());
            Step(900, () => Shot(tag + "_pop_boxes"));
        }

        internal void ShowPinnedBoxes()
        {
            EnsurePinned();
            NestWindow.DebugShowBoxesTab();
        }

        internal void ShowPopoverFav()
        {
            EnsurePopover();
            NestWindow.DebugShowFavTab();
        }

        internal void Begin()
        {
            NestWindow.PinLog("2.42c 验收开始：皮肤=" + startKey + " 强调色=" + startAccent + " | " + inst.StateText());
            GeniusSkins.Set("breathe", startAccent);
        }

        internal void UseMidnight()
        {
            GeniusSkins.Set("midnight", startAccent);
        }

        internal void ShowPinnedFav()
        {
            EnsurePinned();
            NestWindow.DebugShowFavTab();
        }

        internal void ResizePinned()
        {
            // Places a 900-wide window 40 pixels from the work area's right edge and 60 below its
            // top. With a right edge at 1920, X becomes 980.
            Rectangle a = Screen.FromControl(inst).WorkingArea;
            inst.Size = new Size(900, HeightDip);
            inst.Location = new Point(a.Right - 900 - 40, a.Top + 60);
        }

        internal void ShotPinned()
        {
            Shot("pin_900x610");
        }

        internal void Finish()
        {
            // Restores the starting skin before hiding. The pinned window is shown again only if
            // the configuration still says pinned.
            GeniusSkins.Set(startKey, startAccent);
            inst.HideNestNow();
            if (NestWindow.NestCfg.NestPinned)
            {
                inst.ShowPinnedIfConfigured(true);
            }
            NestWindow.PinLog("2.42c 验收结束：皮肤=" + GeniusSkins.Current.Key + " | " + inst.StateText());
        }
    }

    private sealed class AppearanceAcceptanceRun
    {
        /// <summary>
        /// The snap fields hold configuration values the caller captured beforehand. Restore writes
        /// them back and saves.
        /// </summary>
        public List<(int, Action)> steps;
        public string dir;
        public VelteRix.Prototype.Storage.ZenithConfig cfg;
        public NestWindow inst;
        public string startAccent;
        public string startAppearance;
        public string startKey;
        public bool snapPinned;
        public string snapScreen;
        public int snapPinX;
        public int snapPinY;
        public int snapPinW;
        public int snapPinH;
        public int snapPopW;
        public int snapPopH;

        internal void Step(int ms, Action a)
        {
            steps.Add((ms, a));
        }

        internal void Shot(string name)
        {
            NestWindow.DebugScreenShot(dir, name);
        }

        internal void SetAppearance(string m)
        {
            // A failed save is ignored, and the notification still goes out, so an open window
            // repaints with the new appearance.
            cfg.NestAppearance = m;
            try { VelteRix.Prototype.Storage.ConfigurationService.Save(cfg); } catch { }
            NestWindow.NotifyAppearanceChanged();
        }

        internal void EnsurePopover()
        {
            if (!inst.Visible || inst._mode != NestMode.Popover)
            {
                inst.HideNestNow();
                inst.DebugShowPopoverNow();
            }
            inst.Activate();
        }

        internal void EnsurePinned()
        {
            if (!inst.Visible || inst._mode != NestMode.Pinned)
            {
                inst.HideNestNow();
                inst.DebugShowPinnedNow();
            }
        }

        internal void ResizePinned()
        {
            // The resize and layout run with _sizeMoving set, and the flag is cleared before the
            // final Invalidate.
            inst._sizeMoving = true;
            inst.Size = new Size(900, HeightDip);
            inst.UpdateLayoutAndSize();
            inst._sizeMoving = false;
            inst.Invalidate();
        }

        internal void LightPopoverFav()
        {
            SetAppearance("light");
            EnsurePopover();
            NestWindow.DebugShowFavTab();
        }

        internal void ShotLightPopFav()
        {
            Shot("L_pop_fav");
        }

        internal void ShotLightPopBoxes()
        {
            Shot("L_pop_boxes");
        }

        internal void ShotLightMenu()
        {
            Shot("L_menu");
        }

        internal void LightPinnedSearch()
        {
            EnsurePinned();
            NestWindow.DebugShowFavTab();
            NestWindow.DebugTypeSearch("ai");
        }

        internal void ShotLightPinSearch()
        {
            Shot("L_pin_search_ai");
        }

        internal void Unpin()
        {
            EnsurePinned();
            // Toggling from the pinned state is expected to leave the popover. The log records the
            // state that actually results.
            inst.TogglePin();
            NestWindow.PinLog("2.43 图钉标记点击后（应为弹出）：" + inst.StateText());
        }

        internal void ShotAfterUnpin()
        {
            Shot("L_after_unpin");
        }

        internal void CreateBox()
        {
            EnsurePopover();
            NestWindow.DebugShowBoxesTab();
            NestWindow.DebugCreateBox();
            NestWindow.PinLog("2.43 新建收纳盒：" + (inst._debugCreated?.Config.Title ?? "(没建出来)"));
        }

        internal void DeleteCreatedBox()
        {
            // Deletes only when a box was created. If there is no box or it has an empty title,
            // only the tab switch and log happen.
            string title = inst._debugCreated?.Config.Title ?? "";
            if (title.Length > 0)
            {
                NestWindow.DebugDeleteBoxByTitle(title);
            }
            NestWindow.DebugShowFavTab();
            NestWindow.PinLog("2.43 已删除自己建的收纳盒");
        }

        internal void DarkPopoverFav()
        {
            SetAppearance("dark");
            EnsurePopover();
            NestWindow.DebugShowFavTab();
        }

        internal void ShotDarkPopFav()
        {
            Shot("D_pop_fav");
        }

        internal void ShotDarkPopBoxes()
        {
            Shot("D_pop_boxes");
        }

        internal void ShotDarkMenu()
        {
            Shot("D_menu");
        }

        internal void DarkPinnedSearch()
        {
            EnsurePinned();
            NestWindow.DebugShowFavTab();
            NestWindow.DebugTypeSearch("ai");
        }

        internal void ShotDarkPinSearch()
        {
            Shot("D_pin_search_ai");
        }

        internal void DarkPinnedResized()
        {
            inst.HideNestNow();
            inst.DebugShowPinnedNow();
            NestWindow.DebugShowFavTab();
            ResizePinned();
        }

        internal void ShotDarkPinned()
        {
            Shot("D_pin_900x610");
        }

        internal void HomeMidnight()
        {
            SetAppearance("home");
            GeniusSkins.Set("midnight", startAccent);
            // Hides before EnsurePopover, so the popover is always rebuilt under the new
            // appearance and skin.
            inst.HideNestNow();
            EnsurePopover();
            NestWindow.DebugShowFavTab();
        }

        internal void ShotHomeMidnight()
        {
            Shot("M_home_midnight");
        }

        internal void HomeBreathe()
        {
            GeniusSkins.Set("breathe", startAccent);
            NestWindow.DebugShowFavTab();
            NestWindow.PinLog("2.43 切回呼吸：系统深色=" + VelteRix.Prototype.UI.Files.FinderTheme.Dark.ToString());
        }

        internal void ShotHomeBreathe()
        {
            Shot("B_home_breathe");
        }

        internal void Restore()
        {
            // Appearance and skin are restored first, then the pin and popover geometry, all in
            // one save, and finally the window is hidden.
            SetAppearance(startAppearance);
            GeniusSkins.Set(startKey, startAccent);
            cfg.NestPinned = snapPinned;
            cfg.NestPinScreen = snapScreen;
            cfg.NestPinXDip = snapPinX;
            cfg.NestPinYDip = snapPinY;
            cfg.NestPinWidthDip = snapPinW;
            cfg.NestPinHeightDip = snapPinH;
            cfg.NestPopWidthDip = snapPopW;
            cfg.NestPopHeightDip = snapPopH;
            try { VelteRix.Prototype.Storage.ConfigurationService.Save(cfg); } catch { }
            inst.HideNestNow();
            NestWindow.PinLog("2.43 验收结束：皮肤=" + GeniusSkins.Current.Key + " 外观=" + cfg.NestAppearance + " 固定=" + cfg.NestPinned.ToString() + " | " + inst.StateText());
        }
    }

    private sealed partial class EdgeTestRun
    {
        /// <summary>
        /// These are the Win32 mouse_event flags for left-button down and left-button up.
        /// </summary>
        private const uint MouseLeftDown = 0x0002;
        private const uint MouseLeftUp = 0x0004;

        public NestWindow inst;
        public bool ok;
        public Point origLoc;
        public Size origSize;
        public Rectangle wa;
        public Point grab;
        public Point fromPt;
        public Point to;
        public Action<string, Bitmap> shot;
        public Action done;

        internal void Prepare()
        {
            NestWindow.PinLog("2.42b 边缘测试开始：" + inst.StateText());
            if (!NestWindow.NestCfg.NestPinned || !inst.Visible || inst._mode != NestMode.Pinned)
            {
                NestWindow.PinLog("2.42b 边缘测试跳过：需要先是固定状态");
                return;
            }
            ok = true;
            origLoc = inst.Location;
            origSize = inst.Size;
            wa = Screen.FromControl(inst).WorkingArea;
            // Falls back to (200, 20) scaled. The loops then scan y from 20 to 40 and x from the
            // middle to 12 units short of the right edge, in steps of 4 units, for a blank header
            // point.
            grab = inst.PointToScreen(new Point(inst.S(200), inst.S(20)));
            var found = false;
            // The outer condition checks found, because the inner break leaves only the inner
            // loop.
            for (int y = inst.S(20); y <= inst.S(40) && !found; y += inst.S(4))
            {
                for (int x = inst.Width / 2; x < inst.Width - inst.S(12); x += inst.S(4))
                {
                    if (inst.IsHeaderBlankPublic(new Point(x, y)))
                    {
                        grab = inst.PointToScreen(new Point(x, y));
                        found = true;
                        break;
                    }
                }
            }
            fromPt = grab;
            // Moves the real cursor to the grab point, so the injected button press lands there.
            Cursor.Position = grab;
        }

        internal void MouseDown()
        {
            if (ok)
            {
                // The zero offsets mean the press happens at the current cursor position.
                NestWindow.mouse_event(MouseLeftDown, 0, 0, 0, UIntPtr.Zero);
            }
        }

        internal (int, int) DeltaToTop()
        {
            // Offsets that move the window's edge onto the work-area edge. With the top at 0 and
            // origLoc.Y at 120 this gives (0, -120). DeltaToRight with a right edge of 1920, width
            // 600 and X 1000 gives 320.
            return (0, wa.Top - origLoc.Y);
        }

        internal (int, int) DeltaToLeft()
        {
            return (wa.Left - origLoc.X, 0);
        }

        internal (int, int) DeltaToRight()
        {
            return (wa.Right - origSize.Width - origLoc.X, 0);
        }

        internal void MouseUp()
        {
            if (ok)
            {
                NestWindow.mouse_event(MouseLeftUp, 0, 0, 0, UIntPtr.Zero);
            }
        }
    }
}
