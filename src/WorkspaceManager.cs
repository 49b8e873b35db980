/*
 * Central controller for the desktop workspace. It loads and normalizes the persisted
 * ZenithConfig, builds one TileWindow per TileConfig, and hands those windows, plus widget and
 * alchemy-box windows, to DesktopLayer. Methods here edit each tile's Config and then call
 * SaveState, which swaps every tile to its on-desk geometry while writing. Icon boxes take desktop
 * files mostly by hiding them through DesktopIconManager. Files found in per-box storage folders
 * are moved back to the desktop on delete, merge, restore and exit. The constructor fixes the
 * startup order, and static helpers reach the running instance through Current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using VelteRix.Prototype.UI;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype;

/// <summary>
/// 全局工作空间管理引擎，负责创建和编排所有顶级无边框、无阴影、完全带有圆角 Win32 瓷片以及系统级快捷键与托盘常驻
/// </summary>
public class WorkspaceManager : IDisposable
{
    /// <summary>
    /// Set by the constructor and cleared by Dispose only while it still points at the disposing
    /// instance. The static helpers TryCutFileToBox, CutFileToBox and RestoreItemToDesktop reach
    /// the running manager through it and skip their bookkeeping when it is null.
    /// </summary>
    public static WorkspaceManager? Current { get; private set; }

    /// <summary>
    /// Not readonly because ReloadState swaps in a freshly loaded config; ResetToDefault and
    /// SwitchProfile replace only its Tiles list. Windows are created from the TileConfig objects
    /// in that list, and methods here change tile.Config and then persist through SaveState.
    /// </summary>
    private ZenithConfig _config;
    /// <summary>
    /// Live windows, one per hosted config. RebuildTiles recreates them in _config.Tiles order and
    /// later additions are appended, so FirstOrDefault lookups favour older tiles. The removal
    /// paths here drop a tile from both this list and _config.Tiles.
    /// </summary>
    private readonly List<TileWindow> _tiles = new();
    /// <summary>
    /// Created once in the constructor with its request events wired to manager methods, and
    /// disposed in Dispose.
    /// </summary>
    private readonly QuickRunnerWindow _runner;

    // 启动时选定的桌面宿主窗口；DesktopLayer 尚未选定宿主时作为回退。
    private readonly IntPtr _workerWHwnd;

    /// <summary>
    /// 桌面宿主层：优先使用 DesktopLayer 当前选定的宿主，尚未选定时回退到启动时选定的句柄。
    /// </summary>
    public IntPtr WorkerWHwnd {
        // Read each time a TileWindow is constructed, so windows built after DesktopLayer picks a
        // different host receive that host. For example, while DesktopLayer.Owner is still zero,
        // the handle chosen at startup is returned.
        get {
            var ours = DesktopLayer.Owner;
            return ours != IntPtr.Zero ? ours : _workerWHwnd;
        }
    }
    /// <summary>
    /// GA_ROOT lets GetAncestor climb from whatever child window sits under a drop point to its
    /// top-level window. SW_SHOWNA shows a window without activating it, so leaving clean-desktop
    /// mode does not steal focus.
    /// </summary>
    private const uint GA_ROOT = 2;
    private const int SW_HIDE = 0;
    private const int SW_SHOWNA = 8;

    /// <summary>
    /// Lets clean-desktop mode record the pet window only when it was visible, so the later restore
    /// does not reveal a pet that was already hidden.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    /// <summary>
    /// Gives IsForeignAppWindow the owning process id, which it compares with this process's id.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

    /// <summary>
    /// Used by KnownFolder. A zero return plus a non-null pointer means success, and the returned
    /// buffer is the caller's to free with FreeCoTaskMem.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

    /// <summary>当前所有小组件窗口（供外部模块只读访问，如应答桌面同步查询）。</summary>
    public IReadOnlyList<TileWindow> Tiles => _tiles;

    // 🌟 设置中心
    private SettingsCenterWindow? _settingsWindow;

    private NovaDiskWindow? _novaDiskWindow;
    /// <summary>
    /// Cached history window. OpenTidyHistoryWindow creates a new one when this is null or
    /// disposed, and HideAll and Dispose act on it.
    /// </summary>
    private TidyHistoryWindow? _tidyHistoryWindow;
    /// <summary>
    /// True between the entering and the leaving call of ToggleCleanDesktop.
    /// </summary>
    private bool _cleanDesktop;
    /// <summary>
    /// Holds exactly the tiles, and in the list below the raw window handles, that clean-desktop
    /// mode hid. Leaving the mode shows those and nothing that was hidden before.
    /// </summary>
    private readonly List<TileWindow> _cleanHiddenTiles = new();
    private readonly List<IntPtr> _cleanHiddenWindows = new();
    private System.Windows.Forms.Timer? _nestGuardTimer;
    /// <summary>
    /// True only when clean-desktop mode itself hid the native desktop icons. If the icons were
    /// already hidden on entry, leaving the mode keeps them hidden.
    /// </summary>
    private bool _cleanHidIcons;

    /// <summary>
    /// Exposes the live config object; callers that change it persist through SaveState or
    /// SaveConfig.
    /// </summary>
    public ZenithConfig Config => _config;
    /// <summary>
    /// False when there are no tiles, because All alone returns true on an empty list. It is also
    /// false when even one tile is unlocked.
    /// </summary>
    public bool IsAllLocked => _tiles.Count > 0 && _tiles.All(t => t.Config.IsLocked);

    /// <summary>「旧物」盒子的角色名。</summary>
    public const string AtticRole = "attic";

    public void ToggleAllLock() => ToggleLockAll();

    /// <summary>
    /// Moves all tiles to one shared state: if every tile is locked all are unlocked, otherwise all
    /// are locked. For example, with three tiles of which two are locked, IsAllLocked is false,
    /// newState is true and the third gets locked too. Each tile is re-rendered, and one save
    /// covers them all.
    /// </summary>
    public void ToggleLockAll()
    {
        bool newState = !IsAllLocked;
        foreach (var t in _tiles)
        {
            t.Config.IsLocked = newState;
            t.Render();
        }
        SaveState();
    }
    /// <summary>
    /// Flows non-nest tiles left to right across the primary working area, wrapping rows, with 1920
    /// by 1080 used when there is no primary screen. Paddings scale with the first tile's Ui
    /// factor: at 1.5, padX is 60 and padY is 36.
    /// </summary>
    public void ArrangeAllTiles()
    {
        var workingArea = Screen.PrimaryScreen?.WorkingArea.Width ?? 1920;
        var sh = Screen.PrimaryScreen?.WorkingArea.Height ?? 1080;
        var ui = _tiles.FirstOrDefault()?.Ui ?? 1.0f;
        int padX = (int)Math.Round(40 * ui);
        int padY = (int)Math.Round(24 * ui);

        int currentX = padX;
        int currentY = padX;
        int maxRowHeight = 0;

        foreach (var t in _tiles)
        {
            // 圈里的条目留在圈里，不参与重新排版
            if (t.Config.InNest) continue;
            // Wraps only when the row already holds a tile (currentX > padX), so a tile wider than
            // the area is still placed at the row start. Example at width 1920 with padding 40 and
            // 800-pixel tiles: the first lands at x=40, the step adds width plus padY, the second
            // lands at 864, and the third would reach 1688+800 > 1880, so it wraps to x=40 below
            // the tallest tile of the row.
            if (currentX + t.PhysicalWidth > workingArea - padX && currentX > padX)
            {
                currentX = padX;
                currentY += maxRowHeight + padY;
                maxRowHeight = 0;
            }

            // The config is updated before the window moves, so the positions SaveState writes
            // match what is shown.
            t.Config.X = currentX;
            t.Config.Y = currentY;
            maxRowHeight = Math.Max(maxRowHeight, t.PhysicalHeight);
            currentX += t.PhysicalWidth + padY;

            Win32.SetWindowPos(t.Hwnd, IntPtr.Zero, t.Config.X, t.Config.Y, t.PhysicalWidth, t.PhysicalHeight, 0x0010 | 0x0004);
            t.Render();
        }
        SaveState();
    }

    /// <summary>
    /// Removes an empty tile without restoring files, notifying the inbox service or re-rendering
    /// the main tile. A tile that still has items is left untouched, and a Dispose failure is
    /// swallowed so the save still runs.
    /// </summary>
    internal void RemoveTileQuietly(TileWindow tile)
    {
        // 仍有条目的小组件不静默移除，条目属于用户数据
        if (tile.Config.Items.Count > 0) return;
        _config.Tiles.RemoveAll(t => t.Id == tile.Config.Id);
        _tiles.Remove(tile);
        try { tile.Dispose(); } catch { }
        SaveState();
    }

    public void DeleteTile(TileWindow tile)
    {
        // 天才猫桌面小条目前是单例入口（由收纳盒侧边标签展开）。
        // 若被当作普通垃圾盒删除，会造成“删一个出现一个”的循环。
        if (tile.Config.Role == "inbox")
        {
            DesktopInboxService.OnInboxDeletedByUser();
        }

        // 🌟 天才猫桌面主控不删除：收起时展开并置前
        if (tile.Config.Type == TileType.TodoBox)
        {
            if (tile.Config.IsCollapsed) tile.ToggleCollapse();
            Win32.SetForegroundWindow(tile.Hwnd);
            return;
        }

        // 🌟 删除收纳盒前，把盒内图标全部还原到桌面
        if (tile.Config.Type == TileType.IconBox)
        {
            // Built before the restore from every other icon box's item paths, compared
            // case-insensitively. The restore unhides this box's desktop items, and a file still
            // listed in another box must go back to hidden.
            var otherBoxedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var otherBox in _config.Tiles.Where(t => t.Type == TileType.IconBox && t.Id != tile.Config.Id))
            {
                foreach (var item in otherBox.Items)
                {
                    if (!string.IsNullOrEmpty(item.FilePath))
                        otherBoxedFiles.Add(item.FilePath);
                }
            }

            // RestoreBoxItemsToDesktop returns unhidden desktop paths and new desktop paths of
            // moved files. It removes from this tile only the items that pointed into its storage
            // folder.
            foreach (var restoredPath in RestoreBoxItemsToDesktop(tile, notify: true))
            {
                // 同一文件还收在其它盒子里时，保持隐藏，不让它回到桌面
                if (otherBoxedFiles.Contains(restoredPath))
                {
                    DesktopIconManager.HideDesktopItem(restoredPath, out _);
                }
            }
        }

        _config.Tiles.RemoveAll(t => t.Id == tile.Config.Id);
        _tiles.Remove(tile);
        tile.Dispose();
        // Re-rendered after the removal, as CreateCustomBox and CreateNewTile also do after adding
        // a tile.
        _tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox && t.Config.HasDesktopAssistantHome)?.Render();
        SaveState();
    }

    /// <summary>
    /// Startup order matters. The desktop host and config come first. Windows are built before the
    /// restore and dedup passes, which repoint items through _tiles. The hidden-state sync runs
    /// last, after every box's item paths are settled.
    /// </summary>
    public WorkspaceManager()
    {
        // Assigned first, so code reached during construction that reads Current already sees this
        // instance.
        Current = this;
        // Chosen before RebuildTiles, since each TileWindow receives WorkerWHwnd when it is
        // created.
        _workerWHwnd = DesktopLayer.ChooseOwner(LivelyDesktopWorker.GetWallpaperWorkerW());
        _config = ConfigurationService.LoadOrCreateDefault();
        // 启动即解析一次皮肤与图标覆盖表
        UI.GeniusSkins.Load(_config);
        // The runner's requests are wired next to the AI summary, the silent quick tidy and
        // profile switching.
        _runner = new QuickRunnerWindow();

        // 🌟 绑定语音与 AI 效率命令委托
        _runner.OnAiSummaryRequested += TriggerAiSummary;
        _runner.OnCleanJanitorRequested += TriggerCleanJanitor;
        _runner.OnProfileSwitchRequested += SwitchProfile;

        // 外部文件拖放到小组件上时收纳
        ExternalDragMonitor.OnExternalFileDropped += HandleExternalFileDropped;

        // 🌟 清理旧版遗留的标题与占位项，并保证默认小组件存在
        SanitizeConfigTitles();
        // Saved directly through ConfigurationService rather than SaveState while no windows exist
        // yet, so neither the demo-mode block nor the geometry swap applies.
        ConfigurationService.Save(_config);

        // Must come before RestoreTrappedBoxFiles and DeduplicateHistoricalShortcuts, which
        // rewrite item paths by walking _tiles and would find nothing without windows.
        RebuildTiles();

        // 🌟 把仍留在收纳盒目录里的文件还原到桌面
        RestoreTrappedBoxFiles();

        // 🌟 清扫桌面上重复的 "X (n).lnk" 快捷方式，
        // 以及把误当成应用图标项收进去的 CLSID 壳图标项移出收纳盒。
        DeduplicateHistoricalShortcuts();

        // Each manager gets its own try, so a failing factory neither aborts the constructor nor
        // keeps the other manager from starting.
        try { UI.GeniusWidgetManager.Initialize(this); }
        catch (Exception) { /* keep shell requests alive if a widget factory throws */ }
        try { UI.AlchemyBoxManager.Initialize(this); }
        catch (Exception) { /* keep shell requests alive if an alchemy box factory throws */ }

        // 🌟 把所有桌面窗口交给 DesktopLayer，钉在桌面图标层
        try
        {
            // A delegate rather than a handle, so DesktopLayer reads the pet window each time and
            // also sees a pet created after startup. DesktopLayerWindows is passed as a method
            // group and is enumerated afresh on every use.
            DesktopLayer.PetHandle = () => UI.GeniusPetManager.PetHwnd;
            DesktopLayer.Start(DesktopLayerWindows);
        }
        catch (Exception) { }

        // 🌟 强制同步所有收纳盒内物件的物理隐藏状态，防止意外残留漏网图标
        SyncAllBoxedItemsHiddenState();
        // Receives the lazily built sequence of every non-empty FilePath across all icon boxes. It
        // is taken after SyncAllBoxedItemsHiddenState has written back any paths that changed
        // while hiding.
        DesktopIconManager.ReconcileOrphanHiddenDesktopFiles(_config.Tiles
            .Where(t => t.Type == TileType.IconBox)
            .SelectMany(t => t.Items)
            .Where(i => !string.IsNullOrEmpty(i.FilePath))
            .Select(i => i.FilePath!));
    }

    private void SanitizeConfigTitles()
    {
        // 确保启动时始终存在一个天才猫桌面主控小条
        if (!_config.Tiles.Any(t => t.Type == TileType.TodoBox))
        {
            // Inserted at index 0 below, so when this branch runs the shared theme picked
            // afterwards comes from this tile (#0078D4). Its opacity of 15 is later raised to 88
            // by the loop.
            var liveTodoTile = new TileConfig
            {
                Title = "🐱 天才猫桌面",
                Subtitle = "待办事项与效率主控",
                Type = TileType.TodoBox,
                ViewMode = TileViewMode.Grid,
                X = 80,
                Y = 60,
                Width = 1080,
                Height = 700,
                OpacityPercent = 15,
                BlurBackground = true,
                ThemeColorHex = "#0078D4",
                ActiveTodoTag = "主页",
                HasDesktopAssistantHome = true,
                IsCollapsed = false
            };
            liveTodoTile.Items.Add(new TileCustomItem { Title = "🐾 欢迎使用天才猫桌面！双击即可编辑事项", Tag = "今日要事", PriorityColor = "#0078D4", CreatedAt = DateTime.UtcNow });
            // The reminder is set to 15:00 on the current local day.
            liveTodoTile.Items.Add(new TileCustomItem { Title = "⏰ 支持自然语言识别时间，如“下午3点开会”", Tag = "日程提醒", ReminderTime = DateTime.Today.AddHours(15), ReminderEnabled = true, PriorityColor = "#FAAD14", CreatedAt = DateTime.UtcNow });
            liveTodoTile.Items.Add(new TileCustomItem { Title = "💡 桌面整理、快速搜索与效率快捷键已就绪", Tag = "灵感便签", PriorityColor = "#722ED1", CreatedAt = DateTime.UtcNow });
            _config.Tiles.Insert(0, liveTodoTile);
        }

        // 统一主题色，并剔除历史遗留 emoji 前缀
        string sharedTheme = "#2563EB";
        // The first tile's colour wins for every tile; the default is used only when the list is
        // empty or that colour is blank.
        var firstTile = _config.Tiles.FirstOrDefault();
        if (firstTile != null && !string.IsNullOrWhiteSpace(firstTile.ThemeColorHex)) sharedTheme = firstTile.ThemeColorHex;

        var workingArea = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        // Target size for a main control tile being shrunk. On a 1920 by 1080 area, 1920 × 0.44 =
        // 844.8 rounds to 845 and clamps to 840, and 1080 × 0.72 = 777.6 rounds to 778, inside
        // 600–820. Centring gives X = 540 and Y = 151, with minimum margins of 24 and 18 on small
        // screens.
        int homeWidth = Math.Clamp((int)Math.Round(workingArea.Width * 0.44), 620, 840);
        int homeHeight = Math.Clamp((int)Math.Round(workingArea.Height * 0.72), 600, 820);
        int centeredX = workingArea.Left + Math.Max(24, (workingArea.Width - homeWidth) / 2);
        int centeredY = workingArea.Top + Math.Max(18, (workingArea.Height - homeHeight) / 2);

        foreach (var tile in _config.Tiles)
        {
            tile.ThemeColorHex = sharedTheme;
            // Only these four prefixes are removed; other emoji stay, and the result is trimmed.
            tile.Title = tile.Title.Replace("📁", "").Replace("⚡", "").Replace("⏳", "").Replace("🤖", "").Trim();
            tile.SkinStyle = "softui";
            // Raises any opacity below 88 to 88 and keeps higher values.
            tile.OpacityPercent = Math.Max(88, tile.OpacityPercent);

            // 若检测到存量旧版超大电视窗（Width >= 1200 的 TodoBox），一键平滑压缩
            if (tile.Type == TileType.TodoBox)
            {
                // An empty title, or one containing that legacy phrase, is replaced. The active
                // tag and the home flag are reset on every pass.
                if (string.IsNullOrEmpty(tile.Title) || tile.Title.Contains("今日灵动事项")) tile.Title = "🐱 天才猫桌面";
                tile.ActiveTodoTag = "主页";
                tile.HasDesktopAssistantHome = true;

                // A tile counts as oversized when either its current width or its stored
                // home-expanded width reaches 1200. Both geometries are then replaced by the
                // centred size computed above.
                bool isOldHugeTv = tile.HomeExpandedWidth >= 1200 || tile.Width >= 1200;
                if (isOldHugeTv)
                {
                    tile.Width = homeWidth;
                    tile.Height = homeHeight;
                    tile.X = centeredX;
                    tile.Y = centeredY;
                    tile.HomeExpandedWidth = homeWidth;
                    tile.HomeExpandedHeight = homeHeight;
                    tile.HomeExpandedX = centeredX;
                    tile.HomeExpandedY = centeredY;
                }
                else
                {
                    // Home-expanded values are filled from the current geometry only when unset.
                    // Size counts as unset at zero or below, but position only when negative,
                    // because zero is a valid coordinate.
                    tile.HomeExpandedWidth = tile.HomeExpandedWidth > 0 ? tile.HomeExpandedWidth : tile.Width;
                    tile.HomeExpandedHeight = tile.HomeExpandedHeight > 0 ? tile.HomeExpandedHeight : tile.Height;
                    tile.HomeExpandedX = tile.HomeExpandedX >= 0 ? tile.HomeExpandedX : tile.X;
                    tile.HomeExpandedY = tile.HomeExpandedY >= 0 ? tile.HomeExpandedY : tile.Y;
                }

                // 防止主控被压扁：高度过小时恢复到紧凑高度，宽度限制在合理范围
                var compactTV = Math.Min(700, Math.Max(640, workingArea.Height - 80));
                // A collapsed tile keeps its size, so its strip is not enlarged; the home-expanded
                // values are still corrected below.
                if (!tile.IsCollapsed)
                {
                    if (tile.Height < 640) tile.Height = compactTV;
                    // Width is clamped to 380–900 even for tiles that were not oversized, so a
                    // 1000-pixel tile becomes 900.
                    tile.Width = Math.Clamp(tile.Width, 380, 900);
                }
                if (tile.HomeExpandedHeight > 0 && tile.HomeExpandedHeight < 640) tile.HomeExpandedHeight = compactTV;
                if (tile.HomeExpandedWidth > 0)
                    tile.HomeExpandedWidth = Math.Clamp(tile.HomeExpandedWidth, 380, 900);
            }
        }
        // 统一清除旧版本持久化的 app:/dir: 占位项
        foreach (var t in _config.Tiles.Where(t => t.Type == TileType.IconBox))
        {
            // Removes items whose path starts with app: or dir: in any letter case. This includes
            // the app: placeholders that the Populate helpers here write when a program is not
            // found.
            t.Items.RemoveAll(it => !string.IsNullOrEmpty(it.FilePath) && (it.FilePath.StartsWith("app:", StringComparison.OrdinalIgnoreCase) || it.FilePath.StartsWith("dir:", StringComparison.OrdinalIgnoreCase)));
        }

        // 仅当彻底为空时，注入一个原生极简的出厂自定义收纳盒锚点
        if (!_config.Tiles.Any(t => t.Type == TileType.IconBox))
        {
            // Added with a fixed id only when no icon box exists at all, so repeated passes add it
            // at most once.
            var defaultBox = new TileConfig
            {
                Id = "box_custom_work",
                Title = "工作",
                Subtitle = "拖拽桌面图标到这里收纳",
                Type = TileType.IconBox,
                ViewMode = TileViewMode.Grid,
                X = 120,
                Y = 120,
                Width = 380,
                Height = 260,
                ActiveCategory = "全部",
                OpacityPercent = 92,
                BlurBackground = true,
                ThemeColorHex = "#2563EB",
                SkinStyle = "softui", DockToScreenEdge = true
            };
            // Categories are initialized before the box joins the list, as the other box builders
            // here do.
            defaultBox.EnsureCategoriesInitialized();
            _config.Tiles.Add(defaultBox);
        }
    }

    /// <summary>
    /// Ensures three icon boxes. An app drawer is found by title and renamed, or created and filled
    /// from the desktop. A website box is found by title and seeded when empty. One more box is
    /// needed whose id is neither of the two fixed ids. Existing boxes are adjusted, not replaced.
    /// </summary>
    private void EnsureEssentialBoxes()
    {
        // 1. 保证存在常规应用收纳盒
        var appDrawer = _config.Tiles.FirstOrDefault(t => t.Type == TileType.IconBox && (t.Title == "桌面整理" || t.Title.Contains("常用软件")));
        if (appDrawer == null)
        {
            appDrawer = new TileConfig
            {
                Id = "box_desktop_apps",
                Title = "桌面整理",
                Subtitle = "程序与应用收纳",
                Type = TileType.IconBox,
                ViewMode = TileViewMode.Grid,
                ShowCategoryBar = true,
                ActiveCategory = "程序",
                X = 460,
                Y = 100,
                Width = 360,
                Height = 490,
                OpacityPercent = 50,
                BlurBackground = true,
                ThemeColorHex = "#0078D4"
            };
            appDrawer.EnsureCategoriesInitialized();
            PopulateDesktopBoxItems(appDrawer);
            _config.Tiles.Add(appDrawer);
        }
        else
        {
            appDrawer.Title = "桌面整理";
            appDrawer.ShowCategoryBar = true;
            appDrawer.EnsureCategoriesInitialized();
            // An empty or "全部" category is switched to "程序"; any other chosen category is kept.
            if (string.IsNullOrEmpty(appDrawer.ActiveCategory) || appDrawer.ActiveCategory == "全部") appDrawer.ActiveCategory = "程序";
            // Refilled from the desktop only when empty, so removed items come back only after the
            // drawer is fully emptied.
            if (appDrawer.Items.Count == 0) PopulateDesktopBoxItems(appDrawer);
        }

        // 2. 保证存在网站收纳盒
        var webDrawer = _config.Tiles.FirstOrDefault(t => t.Type == TileType.IconBox && t.Title == "网站");
        if (webDrawer == null)
        {
            webDrawer = new TileConfig
            {
                Id = "box_websites",
                Title = "网站",
                Subtitle = "常用网站与网页导航",
                Type = TileType.IconBox,
                ViewMode = TileViewMode.Grid,
                ShowCategoryBar = true,
                ActiveCategory = "全部",
                X = 840,
                Y = 100,
                Width = 360,
                Height = 490,
                OpacityPercent = 50,
                BlurBackground = true,
                ThemeColorHex = "#0078D4"
            };
            // 网站默认分类
            webDrawer.CustomCategories = new List<string> { "全部", "常用", "工作", "娱乐", "AI工具" };
            PopulateWebsiteBoxItems(webDrawer);
            _config.Tiles.Add(webDrawer);
        }
        else
        {
            webDrawer.ShowCategoryBar = true;
            // The default category list is restored only when missing or empty; a user list is
            // kept.
            if (webDrawer.CustomCategories == null || webDrawer.CustomCategories.Count == 0)
                webDrawer.CustomCategories = new List<string> { "全部", "常用", "工作", "娱乐", "AI工具" };
            if (webDrawer.Items.Count == 0) PopulateWebsiteBoxItems(webDrawer);
        }

        // 3. 保证至少存在一个万能自定义收纳盒（允许用户拖拽任意图标）
        var customBox = _config.Tiles.FirstOrDefault(t => t.Type == TileType.IconBox && t.Id != "box_desktop_apps" && t.Id != "box_websites");
        // Any icon box outside the two fixed ids satisfies this step.
        if (customBox == null)
        {
            customBox = new TileConfig
            {
                Id = "box_custom_1",
                Title = "自定义收纳盒 1",
                Subtitle = "拖拽图标到此快速收纳",
                Type = TileType.IconBox,
                ViewMode = TileViewMode.Grid,
                ActiveCategory = "全部",
                OpacityPercent = 50,
                BlurBackground = true,
                ThemeColorHex = "#0078D4"
            };
            customBox.EnsureCategoriesInitialized();
            _config.Tiles.Add(customBox);
        }
    }

    /// <summary>
    /// 精准安全探测扫描本机物理桌面上存在的常规应用的真实现存路径（通过系统桌面目录安全遍历匹配）
    /// </summary>
    public static string? FindDesktopFile(params string[] searchNames)
    {
        // Returns the first file on the user desktop, then the common desktop, whose name contains
        // any search term, ignoring case. Files are tried in enumeration order, and for each file
        // the terms in argument order. A short term like "Code" therefore matches any name
        // containing "code". Missing or unreadable directories are skipped, and null means no
        // match anywhere.
        var userDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var commonDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

        foreach (var dir in new[] { userDesktop, commonDesktop })
        {
            if (!Directory.Exists(dir)) continue;
            try
            {
                foreach (var file in Directory.GetFiles(dir))
                {
                    var fName = Path.GetFileName(file);
                    foreach (var target in searchNames)
                    {
                        if (fName.Contains(target, StringComparison.OrdinalIgnoreCase)) return file;
                    }
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// 在用户桌面上查找项目文件夹
    /// </summary>
    public static string? FindDesktopProjectDir()
    {
        // Returns the first top-level user-desktop folder whose name contains 项目, Project or work,
        // ignoring case; "Homework" would match. Only the user desktop is searched, and null comes
        // back on no match or any enumeration error.
        var userDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        if (Directory.Exists(userDesktop))
        {
            try
            {
                foreach (var dir in Directory.GetDirectories(userDesktop))
                {
                    var dName = Path.GetFileName(dir);
                    // 匹配“项目文件夹”或包含 project 名称的目录
                    if (dName.Contains("项目", StringComparison.OrdinalIgnoreCase) || dName.Contains("Project", StringComparison.OrdinalIgnoreCase) || dName.Contains("work", StringComparison.OrdinalIgnoreCase))
                    {
                        return dir;
                    }
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Figure 1 默认精确物料映射（利用物理探测优先显示真实自定义或图标本体，填补所有图片缺失位）
    /// </summary>
    public static void PopulateFigure1WorkBox(TileConfig box)
    {
        // Replaces the box's items with eight fixed entries. Each program path comes from
        // FindDesktopFile, with an app: placeholder as fallback, and the project entry falls back
        // to the desktop folder itself. Title, size, skin and blur are overwritten too.
        box.Title = "工作";
        box.Width = 380;
        box.Height = 240;
        box.SkinStyle = "softui";
        box.BlurBackground = true;
        box.Items.Clear();

        var browserPath = FindDesktopFile("Chrome");
        box.Items.Add(new TileCustomItem { Title = "Chrome", FilePath = browserPath ?? "app:chrome", IsDirectory = false });

        var wechatPath = FindDesktopFile("微信");
        box.Items.Add(new TileCustomItem { Title = "微信", FilePath = wechatPath ?? "app:wechat", IsDirectory = false });

        var vscodePath = FindDesktopFile("Visual Studio Code", "Code");
        box.Items.Add(new TileCustomItem { Title = "VS Code", FilePath = vscodePath ?? "app:vscode", IsDirectory = false });

        var figmaPath = FindDesktopFile("Figma");
        box.Items.Add(new TileCustomItem { Title = "Figma", FilePath = figmaPath ?? "app:figma", IsDirectory = false });

        var feishuPath = FindDesktopFile("飞书", "Feishu");
        box.Items.Add(new TileCustomItem { Title = "飞书", FilePath = feishuPath ?? "app:feishu", IsDirectory = false });

        var dingtalkPath = FindDesktopFile("钉钉", "DingTalk");
        box.Items.Add(new TileCustomItem { Title = "钉钉", FilePath = dingtalkPath ?? "app:dingtalk", IsDirectory = false });

        var wpsPath = FindDesktopFile("WPS表格", "WPS演示", "WPS");
        box.Items.Add(new TileCustomItem { Title = "WPS", FilePath = wpsPath ?? "app:wps", IsDirectory = false });

        var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var projectDir = FindDesktopProjectDir() ?? desktopDir;
        box.Items.Add(new TileCustomItem { Title = "项目文件", FilePath = projectDir, IsDirectory = true });
    }

    /// <summary>
    /// 根据具体的中文分类健全化默认收纳内容（工作、学习、设计、生活全自动实装，杜绝一个分类通用桌面的死板模式）
    /// </summary>
    public static void PopulateCategoryBoxItems(TileConfig box, string categoryTitle)
    {
        // Matched by substring in this order: work/office, design/creative, study/documents, and
        // the everyday set for anything else. The work branch delegates, so it also retitles the
        // box; the other branches keep the caller's title.
        if (categoryTitle.Contains("工作") || categoryTitle.Contains("办公"))
        {
            PopulateFigure1WorkBox(box);
            return;
        }

        box.Items.Clear();
        box.Width = 380;
        box.Height = 240;
        box.SkinStyle = "softui";
        box.BlurBackground = true;

        if (categoryTitle.Contains("设计") || categoryTitle.Contains("创意"))
        {
            box.Items.Add(new TileCustomItem { Title = "Photoshop", FilePath = FindDesktopFile("Photoshop", "PS") ?? "app:photoshop" });
            box.Items.Add(new TileCustomItem { Title = "Illustrator", FilePath = FindDesktopFile("Illustrator", "AI") ?? "app:illustrator" });
            box.Items.Add(new TileCustomItem { Title = "Figma", FilePath = FindDesktopFile("Figma") ?? "app:figma" });
            box.Items.Add(new TileCustomItem { Title = "Sketch", FilePath = FindDesktopFile("Sketch") ?? "app:sketch" });
            // The extension terms are plain substrings of the file name, so ".jpg" also matches a
            // name like "a.jpg.lnk".
            var imgPath = FindDesktopFile("微信图片", "长截图", ".jpg", ".png");
            box.Items.Add(new TileCustomItem { Title = "设计图片", FilePath = imgPath ?? "app:image" });
            box.Items.Add(new TileCustomItem { Title = "设计素材", FilePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop), IsDirectory = true });
        }
        else if (categoryTitle.Contains("学习") || categoryTitle.Contains("文档"))
        {
            box.Items.Add(new TileCustomItem { Title = "WPS表格", FilePath = FindDesktopFile("WPS表格") ?? "app:wps" });
            box.Items.Add(new TileCustomItem { Title = "WPS演示", FilePath = FindDesktopFile("WPS演示") ?? "app:wps" });
            var docPath = FindDesktopFile(".docx", ".doc", ".pdf", ".txt");
            box.Items.Add(new TileCustomItem { Title = "学习文档", FilePath = docPath ?? "app:doc" });
            // These two entries are always placeholders, with no desktop lookup.
            box.Items.Add(new TileCustomItem { Title = "电子书", FilePath = "app:ebook" });
            box.Items.Add(new TileCustomItem { Title = "教学视频", FilePath = "app:video" });
            box.Items.Add(new TileCustomItem { Title = "知识库", FilePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop), IsDirectory = true });
        }
        else
        {
            // 默认生活 / 娱乐 / 日常
            box.Items.Add(new TileCustomItem { Title = "网易云音乐", FilePath = FindDesktopFile("网易云音乐", "音乐") ?? "app:cloudmusic" });
            box.Items.Add(new TileCustomItem { Title = "百度网盘", FilePath = FindDesktopFile("百度网盘") ?? "app:baidupan" });
            box.Items.Add(new TileCustomItem { Title = "阿里云盘", FilePath = FindDesktopFile("阿里云盘") ?? "app:alipan" });
            box.Items.Add(new TileCustomItem { Title = "Telegram", FilePath = FindDesktopFile("Telegram") ?? "app:telegram" });
            var gamePath = FindDesktopFile("WeGame", "Steam");
            box.Items.Add(new TileCustomItem { Title = "游戏中心", FilePath = gamePath ?? "app:steam" });
            box.Items.Add(new TileCustomItem { Title = "日常收藏", FilePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop), IsDirectory = true });
        }
    }

    /// <summary>
    /// 桌面图标收集辅助方法
    /// </summary>
    private static void PopulateDesktopBoxItems(TileConfig box)
    {
        // Appends every file and folder found directly on the user and common desktops to whatever
        // the box already holds.
        var userDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var commonDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

        // Dedups by full path across both scans, ignoring case.
        var scannedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Files are added before subfolders. Names starting with ~$ or ending in .tmp or .ini are
        // skipped. Files are tagged by DesktopItemCategoryClassifier and folders with "文件夹". An
        // exception stops the rest of that directory but keeps the items already added.
        void ScanDir(string dir)
        {
            if (!Directory.Exists(dir)) return;
            try
            {
                foreach (var file in Directory.GetFiles(dir))
                {
                    var fName = Path.GetFileName(file);
                    // 过滤系统临时或隐藏文件
                    if (!fName.StartsWith("~$") && !fName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) && !fName.EndsWith(".ini", StringComparison.OrdinalIgnoreCase))
                    {
                        if (scannedPaths.Add(file))
                        {
                            var item = new TileCustomItem { Title = Path.GetFileNameWithoutExtension(file), FilePath = file, IsDirectory = false };
                            item.Tag = DesktopItemCategoryClassifier.Classify(item);
                            box.Items.Add(item);
                        }
                    }
                }
                foreach (var subDir in Directory.GetDirectories(dir))
                {
                    if (scannedPaths.Add(subDir))
                    {
                        var item = new TileCustomItem { Title = Path.GetFileName(subDir), FilePath = subDir, IsDirectory = true, Tag = "文件夹" };
                        box.Items.Add(item);
                    }
                }
            }
            catch { }
        }

        ScanDir(userDesktop);
        ScanDir(commonDesktop);
    }

    /// <summary>
    /// 常用网站种子
    /// </summary>
    private static void PopulateWebsiteBoxItems(TileConfig box)
    {
        // Each seed is a title, a URL stored in FilePath, and a category tag from the website
        // box's default category list.
        var websites = new[]
        {
            ("百度搜索", "https://www.baidu.com", "常用"),
            ("哔哩哔哩", "https://www.bilibili.com", "娱乐"),
            ("GitHub", "https://github.com", "工作"),
            ("知乎", "https://www.zhihu.com", "常用"),
            ("DeepSeek AI", "https://chat.deepseek.com", "AI工具"),
            ("抖音网页版", "https://www.douyin.com", "娱乐"),
            ("淘宝网", "https://www.taobao.com", "常用"),
            ("微信读书", "https://weread.qq.com", "娱乐"),
            ("腾讯视频", "https://v.qq.com", "娱乐"),
            ("夸克网盘", "https://pan.quark.cn", "工作"),
            ("飞书", "https://www.feishu.cn", "工作"),
            ("语雀", "https://www.yuque.com", "工作")
        };

        for (int i = 0; i < websites.Length; i++)
        {
            var (title, url, cat) = websites[i];
            // The URL test is exact and case-sensitive, so reseeding a partly filled box adds only
            // the missing sites.
            if (!box.Items.Any(it => it.FilePath == url))
            {
                box.Items.Add(new TileCustomItem { Title = title, FilePath = url, Tag = cat, IsDirectory = false });
            }
        }
    }

    /// <summary>
    /// Recreates every window from the current config. Old windows are disposed and overlapping box
    /// configs moved; then one window is made per config, the layout is fitted to the screens and
    /// saved, and the main control tile is raised. The nest patrol timer starts on the first call
    /// only, while stow mode and the pet are reapplied on every call.
    /// </summary>
    private void RebuildTiles()
    {
        foreach (var t in _tiles) t.Dispose();
        _tiles.Clear();

        // Runs on the configs before any window exists, so windows open at the corrected
        // positions.
        NormalizeOverlappingTileConfigs();

        foreach (var tileCfg in _config.Tiles)
        {
            // The snap lambda captures this tile's id, so a tile never snaps to itself. The window
            // also receives SaveState, the parameterless CreateNewTile, DeleteTile and the current
            // desktop host.
            var win = new TileWindow(tileCfg, () => SnapTargets(tileCfg.Id), SaveState, CreateNewTile, DeleteTile, WorkerWHwnd);
            _tiles.Add(win);
        }

        // Fits the new windows to the present screens, with SaveState as its save callback, before
        // the explicit save that follows.
        ScreenLayoutAdapter.AdaptLayout(_tiles, SaveState);
        SaveState();

        // 主控小条置前
        _tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox && t.Config.HasDesktopAssistantHome)?.BringWorkspaceToFront();

        StartNestGuardPatrol();
        ApplyBoxStowMode();
        UI.GeniusPetManager.Apply(this);
    }

    /// <summary>
    /// 启动时把与其它条目重叠的收纳盒挪到屏幕上的空位。
    /// </summary>
    private void NormalizeOverlappingTileConfigs()
    {
        // Greedy pass in config order. Each tile's rectangle joins the occupied list, and only an
        // icon box that overlaps an earlier rectangle is moved, so earlier tiles keep their places
        // and other tile types never move. Collapsed tiles count as 42 pixels tall.
        var occupied = new List<Rectangle>();
        foreach (var cfg in _config.Tiles)
        {
            // 边缘隐藏和圈里的条目不占桌面位置
            if (cfg.EdgeHidden || cfg.InNest) continue;
            var rect = new Rectangle(cfg.X,
                cfg.Y,
                cfg.Width,
                cfg.IsCollapsed ? 42 : cfg.Height);

            if (cfg.Type == TileType.IconBox && occupied.Any(other => rect.IntersectsWith(other)))
            {
                // Scans the box's own screen top to bottom and left to right in 24-pixel steps
                // with a 20-pixel margin, and takes the first free spot. For a 380 by 260 box on a
                // 1920 by 1040 area, y runs 20–760 and x runs 20–1520.
                var workingArea = Screen.FromPoint(new Point(cfg.X, cfg.Y)).WorkingArea;
                bool placed = false;
                for (int y = workingArea.Top + 20; y <= workingArea.Bottom - cfg.Height - 20 && !placed; y += 24)
                {
                    for (int x = workingArea.Left + 20; x <= workingArea.Right - cfg.Width - 20 && !placed; x += 24)
                    {
                        var candidate = new Rectangle(x, y, cfg.Width, cfg.IsCollapsed ? 42 : cfg.Height);
                        if (occupied.Any(other => candidate.IntersectsWith(other))) continue;
                        cfg.X = x;
                        cfg.Y = y;
                        rect = candidate;
                        placed = true;
                    }
                }

                // With no free spot, the box is nudged 36 pixels right and down. Math.Max keeps
                // each upper bound at or above the lower one, since Math.Clamp throws when min
                // exceeds max, as it would for a box larger than the area.
                if (!placed)
                {
                    cfg.X = Math.Clamp(cfg.X + 36, workingArea.Left + 20, Math.Max(workingArea.Left + 20, workingArea.Right - cfg.Width - 20));
                    cfg.Y = Math.Clamp(cfg.Y + 36, workingArea.Top + 20, Math.Max(workingArea.Top + 20, workingArea.Bottom - cfg.Height - 20));
                    rect = new Rectangle(cfg.X, cfg.Y, cfg.Width, cfg.IsCollapsed ? 42 : cfg.Height);
                }
            }

            occupied.Add(rect);
        }
    }

    /// <summary>
    /// Creates an icon box config, places it in a free grid cell, saves, and only then builds its
    /// window. An empty title is picked from the existing box count: 0 gives 工作, 1 设计, 2 学习, and
    /// anything more 生活. The id takes the first 8 hex digits of a new GUID.
    /// </summary>
    public TileConfig CreateCustomBox(string? title = null)
    {
        var boxes = _config.Tiles.Where(t => t.Type == TileType.IconBox).ToList();
        if (string.IsNullOrWhiteSpace(title)) title = boxes.Count switch { 0 => "工作", 1 => "设计", 2 => "学习", _ => "生活" };
        var tileCfg = new TileConfig
        {
            Id = "box_custom_" + Guid.NewGuid().ToString("N")[..8],
            Title = title,
            Subtitle = "桌面智能收纳",
            Type = TileType.IconBox,
            ViewMode = TileViewMode.Grid,
            X = 100 + boxes.Count * 30,
            Y = 100 + boxes.Count * 30,
            Width = 380,
            Height = 260,
            ActiveCategory = "全部",
            OpacityPercent = 92,
            BlurBackground = true,
            ThemeColorHex = _config.Tiles.FirstOrDefault()?.ThemeColorHex ?? "#2563EB",
            SkinStyle = "softui", DockToScreenEdge = true
        };
        // The X/Y staggered by 30 per existing box only choose which screen PlaceNewTileInFreeArea
        // searches. The config is added first, and the placement skips it by id.
        tileCfg.EnsureCategoriesInitialized();
        _config.Tiles.Add(tileCfg);
        PlaceNewTileInFreeArea(tileCfg);
        SaveState();
        // The window is built after the save, so it opens at the placed position.
        AddTileWindow(tileCfg);
        _tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox)?.Render();
        return tileCfg;
    }

    private void PlaceNewTileInFreeArea(TileConfig tile)
    {
        // Searches a grid on the tile's screen whose cells are the tile size plus 20. On a 1920 by
        // 1040 area with a 380 by 260 tile, gapX 400 gives (1920−40)/400 = 4 columns and gapY 280
        // gives (1040−40)/280 = 3 rows. That is twelve cells, tried row by row; each count is at
        // least 1.
        var bounds = Screen.FromPoint(new Point(tile.X, tile.Y)).WorkingArea;
        int gapX = tile.Width + 20;
        int gapY = tile.Height + 20;
        int columns = Math.Max(1, (bounds.Width - 40) / gapX);
        int rows = Math.Max(1, (bounds.Height - 40) / gapY);

        // 按网格逐格寻找没有被小组件占用的位置
        for (int i = 0; i < columns * rows; i++)
        {
            int x = bounds.Left + 20 + (i % columns) * gapX;
            int y = bounds.Top + 20 + (i / columns) * gapY;
            var candidate = new Rectangle(x, y, tile.Width, tile.Height);
            // Live windows are measured by physical width and box height. Configs without a window
            // use their stored size, 42 tall when collapsed, so unhosted boxes also block a cell.
            bool occupiedByTile = _tiles.Any(existing =>
                candidate.IntersectsWith(new Rectangle(existing.Config.X, existing.Config.Y, existing.PhysicalWidth, existing.PhysicalBoxHeight)));
            // 没挂载的箱子也是占位：不预留的话，下一个新增条目会优先落到它上面。
            bool occupiedByUnhosted = _config.Tiles.Any(other =>
                other.Id != tile.Id && !_tiles.Any(e => e.Config.Id == other.Id) &&
                candidate.IntersectsWith(new Rectangle(other.X, other.Y, other.Width,
                    other.IsCollapsed ? 42 : other.Height)));
            if (occupiedByTile || occupiedByUnhosted) continue;
            tile.X = x;
            tile.Y = y;
            return;
        }

        // With every cell taken, the position follows the config count and is clamped into the
        // area. With 14 configs, index 13 and 4 columns give column 1 and row 3, so x = 420 and y
        // = 860, and y is clamped to 1040−260−20 = 760.
        int overflowIndex = _config.Tiles.Count - 1;
        tile.X = Math.Clamp(bounds.Left + 20 + (overflowIndex % columns) * gapX, bounds.Left + 20, Math.Max(bounds.Left + 20, bounds.Right - tile.Width - 20));
        tile.Y = Math.Clamp(bounds.Top + 20 + (overflowIndex / columns) * gapY, bounds.Top + 20, Math.Max(bounds.Top + 20, bounds.Bottom - tile.Height - 20));
    }

    /// <summary>
    /// Builds a window with the same callbacks RebuildTiles uses and appends it to _tiles.
    /// </summary>
    private void AddTileWindow(TileConfig tileCfg)
    {
        var win = new TileWindow(tileCfg, () => SnapTargets(tileCfg.Id), SaveState, CreateNewTile, DeleteTile, WorkerWHwnd);
        _tiles.Add(win);
    }

    /// <summary>
    /// Runs a silent quick tidy through AutoJanitorEngine, then re-renders every tile.
    /// </summary>
    public void RescanDesktopToEssentialBoxes()
    {
        ExecuteJanitorQuickTidy(silent: true);
        foreach (var tile in _tiles) tile.Render();
    }

    public void CreateNewTile() => CreateNewTile(TileType.IconBox, null, null);

    public void CreateNewTile(TileType type, string? defaultTitle = null) => CreateNewTile(type, defaultTitle, null);

    public void CreateNewTile(TileType type, string? defaultTitle, string? initialFolderPath)
    {
        // 天才猫桌面主控是单例：已存在时只展开并置前
        if (type == TileType.TodoBox)
        {
            var existingTodo = _tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox);
            if (existingTodo != null)
            {
                if (existingTodo.Config.IsCollapsed) existingTodo.ToggleCollapse();
                Win32.SetForegroundWindow(existingTodo.Hwnd);
                return;
            }
        }

        var folderPath = initialFolderPath;
        if (type == TileType.FolderPortal && string.IsNullOrEmpty(folderPath))
        {
            ShowPortalFolderPicker();
            return;
        }
        if (type == TileType.FolderPortal && !string.IsNullOrEmpty(folderPath))
        {
            // 同一文件夹已映射过时，直接把已有的映射亮出来
            var duplicate = _tiles.FirstOrDefault(t => t.Config.Type == TileType.FolderPortal
                && string.Equals(t.Config.FolderPath?.TrimEnd('\\'), folderPath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            // A duplicate short-circuits only when the caller passed a path and no title, which is
            // how the picker menu calls. The match ignores trailing backslashes and case, so
            // D:\Docs\ equals d:\docs.
            if (duplicate != null && initialFolderPath != null && defaultTitle == null)
            {
                duplicate.Reveal();
                UI.GeniusMenus.BringTileToFront(duplicate);
                UI.GeniusNoticeToast.Show("folder-link", "这个文件夹已经映射过了", folderPath, null, 4000, (Color?)null, "portal_dup", null, UI.NoticeIsland.NoticeKind.Auto, null, null);
                return;
            }
            // Generic or missing titles are replaced by the folder name; when that comes out
            // empty, the full path is used.
            if (string.IsNullOrEmpty(defaultTitle) || defaultTitle == "新建映射文件夹" || defaultTitle == "文件夹门户")
            {
                defaultTitle = Path.GetFileName(folderPath.TrimEnd('\\'));
                if (string.IsNullOrEmpty(defaultTitle)) defaultTitle = folderPath;
            }
        }

        // 在 2 行 4 列的候选位置里找第一个空位，找不到就错开摆放
        int index = _config.Tiles.Count + 1;
        // Candidate cells are 360 by 440 with a 24-pixel gap from (80, 100), so x is 80, 464, 848
        // or 1232 and y is 100 or 564. The first cell, row by row, that no live window's Bounds
        // intersects is taken.
        int width = 360;
        int height = 440;
        int x = 80;
        int y = 100;
        bool found = false;
        for (int row = 0; row < 2 && !found; row++)
        {
            for (int col = 0; col < 4 && !found; col++)
            {
                int candidateX = 80 + col * (width + 24);
                int candidateY = 100 + row * (height + 24);
                var testRect = new Rectangle(candidateX, candidateY, width, height);
                if (!_tiles.Any(t => t.Bounds.IntersectsWith(testRect)))
                {
                    x = candidateX;
                    y = candidateY;
                    found = true;
                }
            }
        }
        if (!found)
        {
            // Evaluated as (index × 36) % 300. With 12 configs, index is 13 and 468 % 300 = 168,
            // so the tile goes to (268, 288).
            x = 100 + index * 36 % 300;
            y = 120 + index * 36 % 300;
        }

        var title = defaultTitle ?? type switch
        {
            TileType.TodoBox => "🐱 天才猫桌面",
            TileType.FolderPortal => "文件夹门户",
            _ => "新建收纳盒"
        };
        var subtitle = type switch
        {
            TileType.TodoBox => "待办事项与效率主控",
            TileType.FolderPortal => "镜像系统文件夹目录",
            _ => "拖拽图标即可收纳"
        };

        var items = new List<TileCustomItem>();
        if (type == TileType.TodoBox)
        {
            items.Add(new TileCustomItem { Title = "🐾 欢迎使用天才猫灵动事项！点击肉垫打卡", Tag = "今日要事", PriorityColor = "#00DCA0", CreatedAt = DateTime.UtcNow });
            items.Add(new TileCustomItem { Title = "⏰ 支持自然语言识别时间，如“下午3点开会”", Tag = "日程提醒", ReminderTime = DateTime.Today.AddHours(15), ReminderEnabled = true, PriorityColor = "#FAAD14", CreatedAt = DateTime.UtcNow });
            items.Add(new TileCustomItem { Title = "💡 双击或右上角可切换彩色便利贴便签模式", Tag = "灵感便签", PriorityColor = "#722ED1", CreatedAt = DateTime.UtcNow });
        }

        var newCfg = new TileConfig
        {
            Title = title,
            Subtitle = subtitle,
            Type = type,
            FolderPath = folderPath,
            ViewMode = TileViewMode.Grid,
            ShowCategoryBar = false,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            OpacityPercent = 92,
            BlurBackground = true,
            ThemeColorHex = _tiles.FirstOrDefault()?.Config.ThemeColorHex ?? "#0078D4",
            SkinStyle = _tiles.FirstOrDefault()?.Config.SkinStyle ?? "softui",
            Use360NativeSkin = false,
            DockToScreenEdge = type == TileType.IconBox,
            ActiveTodoTag = type == TileType.TodoBox ? "主页" : "全部",
            HasDesktopAssistantHome = type == TileType.TodoBox,
            Items = items
        };
        // Saved before its window exists, so the stored layout already contains the new tile.
        _config.Tiles.Add(newCfg);
        SaveState();

        // Both branches build the same kind of window; the icon box path goes through
        // AddTileWindow.
        if (type == TileType.IconBox)
        {
            AddTileWindow(newCfg);
            _tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox && t.Config.HasDesktopAssistantHome)?.Render();
            return;
        }

        var win = new TileWindow(newCfg, () => SnapTargets(newCfg.Id), SaveState, CreateNewTile, DeleteTile, WorkerWHwnd);
        _tiles.Add(win);
        _tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox && t.Config.HasDesktopAssistantHome)?.Render();
    }

    /// <summary>
    /// Recolours every tile except the source and any tile already at that colour, so only changed
    /// tiles re-render. The save runs even when nothing changed.
    /// </summary>
    public void ApplyGlobalThemeColor(string hex, TileWindow? source = null)
    {
        foreach (var t in _tiles)
        {
            if (t != source && t.Config.ThemeColorHex != hex)
            {
                t.Config.ThemeColorHex = hex;
                t.Render();
            }
        }
        SaveState();
    }

    public void ResetToDefault()
    {
        // First throws if the "general" profile is missing. Otherwise its tile list replaces the
        // current one and goes through the same sanitize, save and rebuild as a profile switch.
        var profile = ProfileManager.GetPredefinedProfiles().First(p => p.Id == "general");
        _config.Tiles = profile.Tiles;
        SanitizeConfigTitles();
        SaveState();
        RebuildTiles();
    }

    public void SwitchProfile(string profileId)
    {
        // Matches either the profile id or its display name, ignoring case; an unknown value
        // changes nothing.
        var profile = ProfileManager.GetPredefinedProfiles().FirstOrDefault(p =>
            p.Id.Equals(profileId, StringComparison.OrdinalIgnoreCase) || p.Name.Equals(profileId, StringComparison.OrdinalIgnoreCase));
        if (profile != null)
        {
            _config.Tiles = profile.Tiles;
            SanitizeConfigTitles();
            SaveState();
            RebuildTiles();
        }
    }

    public void OnDisplayChanged()
    {
        // Fits the existing windows to the new screen layout without rebuilding them.
        ScreenLayoutAdapter.AdaptLayout(_tiles, SaveState);
    }

    /// <summary>
    /// The lambda is invoked at once and its task discarded. The analysis call starts on the
    /// caller's thread, and everything after the await, config edits and rebuild included,
    /// continues on the captured context. The insight tile is found by title substring, created if
    /// missing, and its items replaced on every run.
    /// </summary>
    private void TriggerAiSummary()
    {
        // 在界面线程上起跑：分析在后台做完后回到界面线程，再改配置、重建盒子窗口
        new Func<Task>(async () =>
        {
            var result = await LocalAiAssistant.AnalyzeDesktopAsync();
            var insightTile = _config.Tiles.FirstOrDefault(t => t.Title.Contains("AI 洞察") || t.Title.Contains("AI 桌面洞察"));
            if (insightTile == null)
            {
                insightTile = new TileConfig
                {
                    Title = "本地 AI 桌面洞察",
                    Subtitle = "离线大模型智能提炼分析",
                    Type = TileType.ProjectWorkspace,
                    X = 520,
                    Y = 160,
                    Width = 400,
                    Height = 440,
                    ThemeColorHex = _tiles.FirstOrDefault()?.Config.ThemeColorHex ?? "#0078D4"
                };
                _config.Tiles.Add(insightTile);
            }
            insightTile.Items.Clear();
            // Key actions go in first as open items, then cleanup recommendations as completed
            // ones.
            foreach (var action in result.KeyActionItems)
            {
                insightTile.Items.Add(new TileCustomItem { Title = action, IsCompleted = false });
            }
            foreach (var recommendation in result.CleanupRecommendations)
            {
                insightTile.Items.Add(new TileCustomItem { Title = recommendation, IsCompleted = true });
            }
            SaveState();
            // A full rebuild gives a newly added insight tile its window and re-renders a changed
            // one.
            RebuildTiles();
        })();
    }

    /// <summary>
    /// 快速整理桌面：由 AutoJanitorEngine 执行一次清理
    /// </summary>
    public void ExecuteJanitorQuickTidy(bool silent = true)
    {
        // The pet animation starts before the tidy; silent defaults to true.
        UI.GeniusPetManager.Act("sweep", 4500); // 小猫应声扫一下
        AutoJanitorEngine.ExecuteQuickTidy(this, silent);
    }
    private void TriggerCleanJanitor()
    {
        ExecuteJanitorQuickTidy(silent: true);
    }

    public void ToggleQuickRunner() => _runner.Toggle();

    public bool IsCleanDesktop => _cleanDesktop;

    private void StartNestGuardPatrol()
    {
        // Guarded so repeated RebuildTiles calls create only one timer. A WinForms timer ticks on
        // the UI thread, so Patrol reads _tiles on the thread that changes it. A failing patrol is
        // swallowed so the ticks go on.
        if (_nestGuardTimer != null) return;
        _nestGuardTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        // 每秒巡查一次圈里的条目
        _nestGuardTimer.Tick += (_, _) => { try { UI.Nest.NestGuard.Patrol(_tiles); } catch { } };
        _nestGuardTimer.Start();
    }

    /// <summary>
    /// Entering hides every tile not already hidden by mode, every visible widget and a visible
    /// pet, recording each. It also suspends the top peek dock and hides the native icons if they
    /// were shown. Leaving undoes exactly what was recorded and clears the records.
    /// </summary>
    public void ToggleCleanDesktop()
    {
        if (!_cleanDesktop)
        {
            // 立即切换状态，确保秒级彻底清理或恢复
            _cleanDesktop = true;
            _cleanHiddenTiles.Clear();
            _cleanHiddenWindows.Clear();
            // Iterates a copy of the list.
            foreach (var t in _tiles.ToList())
            {
                // 已按模式隐藏的小组件不再处理，恢复时也不会把它们显示出来
                if (!t.IsHiddenByMode)
                {
                    t.Hide();
                    _cleanHiddenTiles.Add(t);
                }
            }
            try
            {
                // A missing widget manager yields an empty list. A failure while hiding stops the
                // remaining widgets but not the rest of the toggle.
                var widgetHandles = UI.GeniusWidgetManager.Instance?.VisibleWidgetHandles() ?? new List<IntPtr>();
                foreach (var handle in widgetHandles)
                {
                    Win32.ShowWindow(handle, SW_HIDE);
                    _cleanHiddenWindows.Add(handle);
                }
            }
            catch { }
            var tianCatHandle = UI.GeniusPetManager.PetHwnd;
            if (tianCatHandle != IntPtr.Zero && IsWindowVisible(tianCatHandle))
            {
                Win32.ShowWindow(tianCatHandle, SW_HIDE);
                _cleanHiddenWindows.Add(tianCatHandle);
            }

            UI.TopPeekDock.SuspendedForCleanDesktop = true;
            // Recorded before hiding, and true only when the icons were visible and this call
            // hides them.
            _cleanHidIcons = !DesktopIconManager.IsNativeDesktopIconsHidden();
            if (_cleanHidIcons)
            {
                DesktopIconManager.HideNativeDesktopIcons();
            }
        }
        else
        {
            _cleanDesktop = false;
            foreach (var tile in _cleanHiddenTiles)
            {
                // A tile deleted while clean mode was on is no longer in _tiles and is skipped
                // rather than shown.
                try { if (_tiles.Contains(tile)) tile.Show(); } catch { }
            }
            foreach (var handle in _cleanHiddenWindows)
            {
                try { if (handle != IntPtr.Zero) Win32.ShowWindow(handle, SW_SHOWNA); } catch { }
            }
            _cleanHiddenTiles.Clear();
            _cleanHiddenWindows.Clear();
            UI.TopPeekDock.SuspendedForCleanDesktop = false;
            if (_cleanHidIcons)
            {
                // Restored without save and broadcast, matching how they were hidden.
                DesktopIconManager.ShowNativeDesktopIcons(saveAndBroadcast: false);
            }
            _cleanHidIcons = false;
        }
    }

    public void ApplyBoxStowMode()
    {
        // When BoxStowMode is anything other than "edge", edge-hidden tiles move into the nest.
        // When it is "edge", tiles that entered the nest from an edge get their edge handle back.
        // Tiles without a window handle, or that cannot live in the nest, are skipped.
        bool edgeMode = _config.BoxStowMode != "edge";
        foreach (var tile in _tiles.ToList())
        {
            if (tile.Hwnd == IntPtr.Zero || !tile.CanLiveInNest) continue;
            if (edgeMode)
            {
                if (tile.Config.EdgeHidden) tile.MoveToNest(false);
            }
            else if (tile.Config.InNest && tile.Config.NestFromEdge)
            {
                tile.RestoreEdgeHandleFromNest();
            }
        }
        SaveState();
        // The nest boxes are raised after the save, whichever branch applied.
        UI.Nest.NestBoxes.Raise();
    }

    /// <summary>
    /// Only tiles that are not edge-hidden, nested or hidden by mode take part. If any of them is
    /// expanded, each expanded one collapses; otherwise each collapsed one expands. With one
    /// expanded and one collapsed tile, anyExpanded is true, only the expanded one toggles, and
    /// both end collapsed.
    /// </summary>
    public void ToggleAllTiles()
    {
        // 若存在处于展开状态的小组件，则全部收起；否则全部展开
        bool anyExpanded = _tiles.Any(t => !t.Config.IsCollapsed && !t.Config.EdgeHidden && !t.Config.InNest && !t.IsHiddenByMode);
        foreach (var t in _tiles)
        {
            // 边缘隐藏、圈里和按模式隐藏的条目不参与群开群关
            if (!t.Config.EdgeHidden && !t.Config.InNest && !t.IsHiddenByMode && t.Config.IsCollapsed != anyExpanded) t.ToggleCollapse();
        }
        SaveState();
    }
    public TileWindow? OpenOrCreateTodoBox()
    {
        // An existing main control tile is revealed, expanded and focused. Otherwise one is
        // created; CreateNewTile appends its window at the end of _tiles, where LastOrDefault
        // finds it.
        var live = _tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox);
        if (live != null)
        {
            if (live.IsHiddenByMode) live.Show();
            if (live.Config.IsCollapsed) live.ToggleCollapse();
            Win32.SetForegroundWindow(live.Hwnd);
            return live;
        }
        CreateNewTile(TileType.TodoBox, "🐱 天才猫桌面");
        return _tiles.LastOrDefault(t => t.Config.Type == TileType.TodoBox);
    }

    public int GetPendingTodoCount()
    {
        var todo = _tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox);
        if (todo == null) return 0;
        return todo.Config.Items.Count(it => !it.IsCompleted && it.ItemType == TodoItemType.Normal);
    }

    // ===== 外部拖拽收纳 =====

    private static bool IsForeignAppWindow(IntPtr hwnd)
    {
        // True only for a non-zero window owned by another process whose class is not one of the
        // desktop, drag-image or taskbar classes. Any failure counts as not foreign.
        if (hwnd == IntPtr.Zero) return false;
        try
        {
            // The 64-character buffer holds each of the compared class names.
            var cls = new System.Text.StringBuilder(64);
            Win32.GetClassName(hwnd, cls, cls.Capacity);
            var c = cls.ToString();
            if (c == "Progman" || c == "WorkerW" || c == "SysDragImage" || c == "Shell_TrayWnd")
                return false;
            GetWindowThreadProcessId(hwnd, out uint pid);
            return pid != (uint)Environment.ProcessId;
        }
        catch { return false; }
    }

    /// <summary>
    /// 交给 DesktopLayer 管理的全部桌面窗口：小组件、业务挂件与炼金收纳箱。
    /// </summary>
    private IEnumerable<IntPtr> DesktopLayerWindows()
    {
        // A lazy iterator that DesktopLayer can enumerate repeatedly. It yields tiles first,
        // skipping any without a handle or with a flyout open, then all widget handles, then live
        // alchemy boxes. The ToList copies let the lists change between yields without breaking
        // the enumeration.
        foreach (var tile in _tiles.ToList())
        {
            if (tile.Hwnd != IntPtr.Zero && !tile.IsFlyoutShown) yield return tile.Hwnd;
        }
        var widgets = UI.GeniusWidgetManager.Instance;
        if (widgets != null)
        {
            foreach (var handle in widgets.Handles) yield return handle;
        }
        foreach (var w in UI.AlchemyBoxManager.All.ToList())
        {
            if (w.Hwnd == IntPtr.Zero || w.IsDisposed) continue;
            yield return w.Hwnd;
        }
    }

    private void HandleExternalFileDropped(Point dropPt, List<string> files)
    {
        // Alchemy boxes get the first chance; when they take the drop, tiles never see it.
        if (UI.AlchemyBoxManager.TryHandleExternalDrop(dropPt, files)) return;
        // dropPt 是实际释放坐标；释放落在子窗口时，直接求顶层根窗
        IntPtr under = IntPtr.Zero;
        // A failing lookup leaves under at zero. That matches no tile and is not foreign, so the
        // bounds test decides.
        try { under = GetAncestor(Win32.WindowFromPoint(new Win32.POINT(dropPt.X, dropPt.Y)), GA_ROOT); } catch { }
        // A direct hit on an expanded tile window wins. Otherwise, unless the top window under the
        // point belongs to another application, the first expanded tile whose Bounds contain the
        // point is used. A drop onto another app's window covering a tile is therefore ignored.
        // Collapsed tiles never receive drops, and no target means nothing happens.
        var target = _tiles.FirstOrDefault(t => t.Hwnd == under && !t.Config.IsCollapsed);
        // 落点不是外部应用的窗口时，按小组件的范围判定目标
        if (target == null && !IsForeignAppWindow(under))
            target = _tiles.FirstOrDefault(t => !t.Config.IsCollapsed && t.Bounds.Contains(dropPt));
        target?.EnqueueFilesDropped(files);
    }

    // ===== 映射任意文件夹进桌面 =====

    private static string? KnownFolder(string guid)
    {
        try
        {
            // Returns null on a malformed id, a failed call or a null buffer. The string is copied
            // before the buffer is freed.
            var g = new Guid(guid);
            if (SHGetKnownFolderPath(ref g, 0, IntPtr.Zero, out nint p) == 0 && p != IntPtr.Zero)
            {
                var path = System.Runtime.InteropServices.Marshal.PtrToStringUni(p);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(p);
                return path;
            }
        }
        catch { }
        return null;
    }

    /// <summary>右键菜单里那组"常用文件夹"：(标题, 图标, 真实路径)，没装/没建过的不出现</summary>
    private static List<(string title, string icon, string path)> CommonPortalFolders()
    {
        var list = new List<(string title, string icon, string path)>();
        // Skips blank, non-existent and already listed paths, compared case-insensitively, so
        // missing folders never show up. Titles may repeat when two different folders both exist,
        // as with the two entries sharing one title below.
        void Add(string title, string icon, string? path)
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)
                && !list.Any(x => string.Equals(x.path, path, StringComparison.OrdinalIgnoreCase)))
                list.Add((title, icon, path!));
        }
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // This entry's path comes from the shell known-folder lookup rather than from
        // Environment.SpecialFolder.
        Add("下载", "folder", KnownFolder("374DE290-123F-4565-9164-39C4925E467B"));
        Add("文档", "doc", docs);
        Add("图片", "image", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        Add("视频", "monitor", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));
        Add("音乐", "music", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        Add("微信文件", "folder-link", Path.Combine(docs, "WeChat Files"));
        Add("微信文件", "folder-link", Path.Combine(docs, "xwechat_files"));
        Add("QQ 文件", "folder-link", Path.Combine(docs, "Tencent Files"));
        return list;
    }

    /// <summary>
    /// 菜单版"选什么文件夹"：常用的一键映射，其它的走原生选取器。
    /// </summary>
    private void ShowPortalFolderPicker()
    {
        // The menu opens at the current cursor position.
        Win32.GetCursorPos(out var cur);
        var items = new List<UI.GeniusMenuItem>();
        foreach (var (t, icon, path) in CommonPortalFolders())
        {
            // Folders that are already mapped stay selectable but carry a hint. Choosing one calls
            // CreateNewTile with a path and no title, which reveals the existing portal instead of
            // adding another.
            var dup = _tiles.FirstOrDefault(x => x.Config.Type == TileType.FolderPortal
                && string.Equals(x.Config.FolderPath?.TrimEnd('\\'), path.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase));
            // Copied into a per-iteration local so each menu action keeps its own path.
            var target = path;
            items.Add(new UI.GeniusMenuItem(t, icon,
                () => CreateNewTile(TileType.FolderPortal, null, target))
                { Hint = dup != null ? "已映射" : null });
        }
        // The separator appears only when at least one common folder exists.
        if (items.Count > 0) items.Add(UI.GeniusMenuItem.Separator());
        items.Add(new UI.GeniusMenuItem("选择其他文件夹…", "folder-plus", () =>
        {
            var path = BrowseForFolder("选择要映射到桌面的文件夹");
            if (string.IsNullOrEmpty(path)) return;
            var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Mapping the desktop itself needs an explicit yes, because items held by boxes are
            // hidden there and would not show in the portal.
            if (string.Equals(path.TrimEnd('\\'), desk.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                && MessageBox.Show("桌面上的文件已经由收纳盒在管理，收进盒子的文件在映射里会看不见。\n\n确定还要把整个桌面映射出来吗？",
                    "映射桌面", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            CreateNewTile(TileType.FolderPortal, null, path);
        }));
        UI.GeniusMenuWindow.ShowAt("映射哪个文件夹", items, cur.x, cur.y, "other");
    }

    /// <summary>
    /// 原生文件夹选取器：在独立的 STA 线程上弹出 FolderBrowserDialog，
    /// 等待期间在当前线程上继续泵送消息。
    /// </summary>
    private static string? BrowseForFolder(string description)
    {
        // The dialog runs on its own STA thread, which FolderBrowserDialog needs, while this
        // thread keeps pumping messages every 15 ms. Other UI events, including ones that call
        // into this manager, can run during the wait. Null means cancel, a blank or missing path,
        // or an exception.
        string? chosenPath = null;
        var staThread = new Thread(() =>
        {
            try
            {
                using var dialog = new FolderBrowserDialog
                {
                    Description = description,
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = true
                };
                if (dialog.ShowDialog() == DialogResult.OK
                    && !string.IsNullOrWhiteSpace(dialog.SelectedPath)
                    && Directory.Exists(dialog.SelectedPath))
                {
                    chosenPath = dialog.SelectedPath;
                }
            }
            catch { }
        });
        staThread.SetApartmentState(ApartmentState.STA);
        staThread.Start();
        while (staThread.IsAlive)
        {
            Application.DoEvents();
            Thread.Sleep(15);
        }
        return chosenPath;
    }

    public IEnumerable<Rectangle> SnapTargets(string exceptTileId)
    {
        // Captures the current bounds of every other visible tile, leaving out edge-hidden, nested
        // and mode-hidden ones, then adds visible widget bounds. A widget failure leaves only the
        // tiles. The list is built at call time, so later changes do not alter it.
        var rects = _tiles
            .Where(t => t.Config.Id != exceptTileId && !t.Config.EdgeHidden && !t.Config.InNest && !t.IsHiddenByMode)
            .Select(t => t.Bounds)
            .ToList();

        // 吸附候选再加上可见的业务小挂件
        try
        {
            var widgets = UI.GeniusWidgetManager.Instance?.VisibleBounds();
            if (widgets != null) rects.AddRange(widgets);
        }
        catch { }
        return rects;
    }

    // ===== 收纳盒物理文件夹与图标隔离收纳中心 =====

    public static string GetBoxStorageFolder(string tileId)
    {
        // Creates the folder on every call, so a caller that only wants to check a box folder also
        // brings it into existence.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace", "Boxes", tileId);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>判断路径是否位于当前用户桌面或公共桌面上</summary>
    public static bool IsDesktopFile(string path, string userDesktop, string commonDesktop)
    {
        return DesktopIconManager.IsDesktopFile(path);
    }

    /// <summary>收进盒子：桌面上的文件直接隐藏（文件留在桌上、图标消失），
    /// 隐藏失败时给出原因；非桌面路径直接放行。</summary>
    public static bool TryCutFileToBox(TileWindow tile, string sourcePath, out string effectivePath, out string? failReason)
    {
        // A path outside the desktops is not hidden: its duplicates in other tiles are dropped and
        // it is accepted unchanged. Desktop paths are hidden in place, and HideDesktopItem may
        // report a different effective path. On failure the method returns false with a reason and
        // the source path, and other tiles are left untouched.
        failReason = null;
        effectivePath = sourcePath;

        // 非桌面路径进来时，剥离其在其它小组件中的重复登记
        if (!DesktopIconManager.IsDesktopFile(sourcePath))
        {
            Current?.RemoveReferencesToPath(sourcePath, tile);
            return true;
        }

        // 所有桌面目标（用户桌面 + 公共桌面）统一走"隐藏即收纳"
        if (!DesktopIconManager.HideDesktopItem(sourcePath, out effectivePath))
        {
            var commonDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            // The reason depends only on whether the path begins with the common desktop folder,
            // compared case-insensitively.
            failReason = !string.IsNullOrEmpty(commonDesktop) && sourcePath.StartsWith(commonDesktop, StringComparison.OrdinalIgnoreCase)
                ? "公共桌面上的图标，需要管理员权限才能收纳"
                : "文件正被占用或没有权限";
            effectivePath = sourcePath;
            return false;
        }

        // 成功收纳后两级去重：移除原始源路径及可能由重名分配产生的最终落盘路径
        Current?.RemoveReferencesToPath(sourcePath, tile);
        // Both the original and the effective path are removed from other tiles, so a renamed file
        // leaves no stale entry under either name.
        if (!string.Equals(effectivePath, sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            Current?.RemoveReferencesToPath(effectivePath, tile);
        }
        return true;
    }

    /// <summary>单文件收纳：移除其它小组件里的同路径条目后隐藏桌面图标，返回实际路径</summary>
    public static string CutFileToBox(TileWindow tile, string sourcePath)
    {
        // Unlike TryCutFileToBox, references are removed before hiding and the hide result is not
        // checked; the returned path is whatever HideDesktopItem reports.
        Current?.RemoveReferencesToPath(sourcePath, tile);

        DesktopIconManager.HideDesktopItem(sourcePath, out string actualPath);
        return actualPath;
    }

    /// <summary>
    /// 启动时对齐桌面图标可见性与收纳盒条目：盒内的桌面项一律隐藏，其余桌面项保持可见。
    /// </summary>
    public void SyncAllBoxedItemsHiddenState()
    {
        // Rebuilds desktop visibility from the box contents. Native icons are shown, and every
        // desktop item listed in an icon box is hidden, with its path updated if hiding changed
        // it. Then every other desktop entry except desktop.ini is unhidden and the shell
        // notified. Any exception ends the pass silently, keeping the work done so far.
        try
        {
            // 1) 先恢复桌面图标的整体可见性
            DesktopIconManager.ShowNativeDesktopIcons(saveAndBroadcast: false);

            // The batch is disposed at the end of the try block, after the notification.
            using var batch = DesktopIconManager.BeginBatchUpdate();

            var boxedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var box in _config.Tiles.Where(t => t.Type == TileType.IconBox))
            {
                foreach (var item in box.Items)
                {
                    if (string.IsNullOrEmpty(item.FilePath) || !DesktopIconManager.IsDesktopFile(item.FilePath)) continue;

                    // 隐藏后实际路径有变化时，同步回条目
                    if (DesktopIconManager.HideDesktopItem(item.FilePath, out string actualPath)
                        && !string.Equals(item.FilePath, actualPath, StringComparison.OrdinalIgnoreCase))
                        item.FilePath = actualPath;
                    // Stored as full paths so they can be matched against DirectoryInfo full names
                    // below, ignoring case.
                    boxedFiles.Add(Path.GetFullPath(item.FilePath));
                }
            }

            // 2) 再把未收纳的桌面项恢复为可见，并通知 Shell
            foreach (var desktopDir in DesktopIconManager.DesktopDirectories)
            {
                if (!Directory.Exists(desktopDir)) continue;

                var dirInfo = new DirectoryInfo(desktopDir);
                foreach (var info in dirInfo.EnumerateFileSystemInfos())
                {
                    // 不操控 desktop.ini 本身；其余桌面图标一律保持可见。
                    if (info.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    string fullPath = info.FullName;
                    if (!boxedFiles.Contains(fullPath))
                        DesktopIconManager.UnhideDesktopItem(fullPath);
                }
            }
            DesktopIconManager.NotifyDesktopChanged();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 字节比较两个文件（用于清理历史创建的快捷方式副本）。
    /// 文件很小（快捷方式通常 1KB 以下），直接全量读入比较。
    /// 不同内容视为不同文件，不要冒失地删掉。
    /// </summary>
    private static bool FilesAreIdentical(string pathA, string pathB)
    {
        // Files count as identical only when both exist, have the same length of at most 1 MB, and
        // hold equal bytes. Any I/O error counts as different, so callers do not delete on an
        // error.
        try
        {
            var a = new FileInfo(pathA);
            var b = new FileInfo(pathB);
            if (!a.Exists || !b.Exists) return false;
            if (a.Length != b.Length) return false;
            // 超过 1MB 直接视为不同，避免无谓读取
            if (a.Length > 1024 * 1024L) return false;

            byte[] dataA = File.ReadAllBytes(pathA);
            byte[] dataB = File.ReadAllBytes(pathB);
            return dataA.AsSpan().SequenceEqual(dataB);
        }
        catch { return false; }
    }

    /// <summary>
    /// 清理桌面上冗余的 "X (数字).lnk" 快捷方式：与 X.lnk 内容完全相同的副本移入回收站，
    /// 没有原名文件的副本重命名回 X.lnk；引用它们的条目统一改指向保留下来的文件。
    /// 随后去除盒内重复条目与壳图标条目。全程 try/catch 包裹，任何异常都不影响主流程
    /// </summary>
    public void DeduplicateHistoricalShortcuts()
    {
        // Works over the user and common desktops, dropping blank, missing and duplicate
        // directories. A numbered .lnk copy is recycled when an identical unnumbered original
        // exists, renamed back when none exists, and left alone when the original differs. Items
        // pointing at a handled copy are repointed. Then duplicate paths within each icon box and
        // shell-object items are removed, and the save runs only if something changed.
        try
        {
            var desktopDirs = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
            }.Where(d => !string.IsNullOrWhiteSpace(d) && Directory.Exists(d)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (desktopDirs.Length == 0) return;

            // 需要处理：匹配 "X (n).lnk" 模式的落盘文件
            var pattern = new System.Text.RegularExpressions.Regex(@"^(?<base>.+?)\s\(\d+\)\.lnk$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Set whenever an item is repointed or removed.
            bool dirty = false;
            foreach (var deskDir in desktopDirs)
            {
                var dirInfo = new DirectoryInfo(deskDir);
                foreach (var f in dirInfo.GetFiles("*.lnk"))
                {
                    // The pattern takes the shortest base followed by a space, a parenthesised
                    // number and .lnk at the end. "Tool (2).lnk" gives Tool.lnk, while "A (1)
                    // (2).lnk" gives the base "A (1)". Names without that suffix are skipped.
                    var m = pattern.Match(f.Name);
                    if (!m.Success) continue;
                    var baseName = m.Groups["base"].Value + ".lnk";
                    // 按用户桌面、公共桌面的顺序查找无编号的原名文件
                    var canonicalPath = desktopDirs.Select(d => Path.Combine(d, baseName)).FirstOrDefault(File.Exists);

                    // 原名文件不存在，或与副本内容相同时才处理
                    if (canonicalPath == null || FilesAreIdentical(canonicalPath, f.FullName))
                    {
                        // The original is looked up on the user desktop first, then the common
                        // one, so a copy on one desktop can match an original on the other.
                        if (canonicalPath != null)
                        {
                            try
                            {
                                var staleFullPath = f.FullName;
                                // If recycling fails the loop moves on without repointing, so
                                // items keep pointing at the copy, which still exists.
                                if (!Win32.SendToRecycleBin(staleFullPath)) continue;
                                foreach (var tile in _tiles)
                                {
                                    foreach (var it in tile.Config.Items)
                                    {
                                        if (string.Equals(it.FilePath, staleFullPath, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The title is reset from the original's name, so an
                                            // entry shows "Tool" rather than "Tool (2)".
                                            it.FilePath = canonicalPath;
                                            it.Title = Path.GetFileNameWithoutExtension(baseName);
                                            dirty = true;
                                        }
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                        else
                        {
                            // 原名文件不存在：把副本重命名回原名
                            try
                            {
                                var staleFullPath = f.FullName;
                                var desk = deskDir;
                                var target = Path.Combine(desk, baseName);
                                // The copy is renamed inside its own desktop folder. A failure
                                // here is swallowed, and items are then not repointed.
                                f.MoveTo(target);
                                foreach (var tile in _tiles)
                                {
                                    foreach (var it in tile.Config.Items)
                                    {
                                        if (string.Equals(it.FilePath, staleFullPath, StringComparison.OrdinalIgnoreCase))
                                        {
                                            it.FilePath = target;
                                            it.Title = Path.GetFileNameWithoutExtension(baseName);
                                            dirty = true;
                                        }
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }

            // 通用盒级清理：同一盒内路径相同的重复条目只保留第一条
            foreach (var t in _config.Tiles.Where(t => t.Type == TileType.IconBox))
            {
                // Keeps the first item for each path, ignoring case; items with an empty path are
                // never treated as duplicates.
                var seenInTile = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var itemsToRemove = new List<TileCustomItem>();

                foreach (var it in t.Items)
                {
                    if (string.IsNullOrEmpty(it.FilePath)) continue;

                    if (seenInTile.Contains(it.FilePath))
                    {
                        itemsToRemove.Add(it);
                    }
                    else
                    {
                        seenInTile.Add(it.FilePath);
                    }
                }

                if (itemsToRemove.Count > 0)
                {
                    foreach (var it in itemsToRemove)
                    {
                        t.Items.Remove(it);
                    }
                    dirty = true;
                }
            }

            // 清理壳图标条目：此电脑、回收站等 CLSID 壳项没有可还原的文件
            foreach (var tile in _config.Tiles.Where(t => t.Type == TileType.IconBox))
            {
                // Removes items whose path starts with "::" or contains either listed identifier,
                // and items with the two shell-entry titles whose path is empty or starts with
                // "::".
                if (tile.Items.RemoveAll(it => (it.FilePath != null &&
                        (it.FilePath.StartsWith("::") ||
                         it.FilePath.Contains("20D04FE0-3AEA-1069-A2D8-08002B30309D", StringComparison.OrdinalIgnoreCase) ||
                         it.FilePath.Contains("645FF040-5081-101B-9F08-00AA002F954E", StringComparison.OrdinalIgnoreCase))) ||
                        ((it.Title == "此电脑" || it.Title == "回收站") && (string.IsNullOrEmpty(it.FilePath) || it.FilePath.StartsWith("::")))) > 0)
                    dirty = true;
            }

            if (dirty) SaveState();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 把收纳盒物理文件夹里还关着的文件还原到桌面，并把引用它们的条目改指向桌面上的新路径。
    /// </summary>
    public void RestoreTrappedBoxFiles()
    {
        // Handles files left in any box storage folder under LocalApplicationData. A file whose
        // desktop namesake has identical bytes is deleted; any other file is moved to the user
        // desktop under a free name. Items pointing at the old path are repointed to the desktop
        // path. Only top-level files are handled, and a box folder is removed only once it holds
        // nothing.
        try
        {
            var boxesRootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace", "Boxes");
            if (!Directory.Exists(boxesRootDir)) return;

            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            bool dirty = false;
            foreach (var boxSubDir in Directory.GetDirectories(boxesRootDir))
            {
                foreach (var boxFile in Directory.GetFiles(boxSubDir))
                {
                    try
                    {
                        var filename = Path.GetFileName(boxFile);
                        var desktopFile = Path.Combine(desktopPath, filename);

                        if (File.Exists(desktopFile) && FilesAreIdentical(boxFile, desktopFile))
                        {
                            // 安全擦除重复项
                            try { File.Delete(boxFile); } catch (Exception) { }
                        }
                        else
                        {
                            if (File.Exists(desktopFile))
                            {
                                var nameNoExt = Path.GetFileNameWithoutExtension(filename);
                                var ext = Path.GetExtension(filename);
                                int counter = 2;
                                // Names are tried from 2 upward: with "a.txt" and "a (2).txt"
                                // taken, the file lands as "a (3).txt".
                                while (File.Exists(desktopFile))
                                {
                                    desktopFile = Path.Combine(desktopPath, $"{nameNoExt} ({counter}){ext}");
                                    counter++;
                                }
                            }

                            // The destination is passed to DesktopInboxService.Ignore before the
                            // file appears there.
                            DesktopInboxService.Ignore(desktopFile);
                            File.Move(boxFile, desktopFile);
                            dirty = true;
                        }

                        // 反填修缮所有收纳盒配置条目
                        foreach (var t in _tiles)
                        {
                            // Repointing also runs after a duplicate was deleted, so those items
                            // then point at the same-named desktop file.
                            foreach (var it in t.Config.Items)
                            {
                                if (string.Equals(it.FilePath, boxFile, StringComparison.OrdinalIgnoreCase))
                                {
                                    it.FilePath = desktopFile;
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }

                try
                {
                    // The delete is recursive, but it runs only after checking that no files or
                    // subfolders are left.
                    if (Directory.GetFiles(boxSubDir).Length == 0 && Directory.GetDirectories(boxSubDir).Length == 0)
                        Directory.Delete(boxSubDir, true);
                }
                catch (Exception) { }
            }

            // The save and the shell notification follow only when a file was moved.
            if (dirty)
            {
                SaveState();
                DesktopIconManager.NotifyDesktopChanged();
            }
        }
        catch (Exception) { }
    }

    /// <summary>把收纳盒里的所有桌面项统一解除隐藏，返回恢复的数量</summary>
    public static int UnhideBoxedDesktopItems(IEnumerable<TileConfig> tiles)
    {
        // Unhides every desktop item listed in an icon box and counts the successful unhides; the
        // items stay in their boxes. A null argument gives 0, and per-item failures are skipped.
        // Both lists are copied first.
        int restored = 0;
        if (tiles == null) return 0;
        foreach (var t in tiles.Where(t => t.Type == TileType.IconBox).ToList())
        {
            foreach (var it in t.Items.ToList())
            {
                try
                {
                    if (!string.IsNullOrEmpty(it.FilePath) && DesktopIconManager.IsDesktopFile(it.FilePath))
                    {
                        if (DesktopIconManager.UnhideDesktopItem(it.FilePath)) restored++;
                    }
                }
                catch { }
            }
        }
        return restored;
    }

    /// <summary>程序正常退出时，把所有收纳的文件还原到桌面并解除全部隐藏</summary>
    public void RestoreAllFilesToDesktopOnExit()
    {
        // Exit-time cleanup in a fixed order. Icons are shown and broadcast, each box is restored
        // without its own notification, and leftover storage-folder files are moved out. Then
        // every desktop file is unhidden and one final notification is sent. An exception stops
        // the remaining steps.
        try
        {
            DesktopIconManager.ShowNativeDesktopIcons(saveAndBroadcast: true);
            // The batch stays open until the end of the try block and covers all the restores
            // below.
            using var batch = DesktopIconManager.BeginBatchUpdate();
            // 显示桌面默认图标
            DesktopIconManager.ShowNativeDesktopIcons(saveAndBroadcast: false);
            // 按盒子逐个还原
            foreach (var tile in _tiles.ToList())
            {
                RestoreBoxItemsToDesktop(tile, notify: false);
            }
            // 兜底：收纳盒目录里残留的文件也搬回桌面
            RestoreTrappedBoxFiles();
            // 最后统一取消屏蔽，确保任何遗漏物件都被强制解除屏蔽显示
            DesktopIconManager.UnhideAllDesktopFiles();
            DesktopIconManager.NotifyDesktopChanged();
        }
        catch (Exception) { }
    }

    /// <summary>🛡️ 退出：先还原桌面文件并隐藏所有窗口，最后结束消息循环与进程</summary>
    public void ExitApplication()
    {
        // Cleanup failures are swallowed, so the quit message and the process exit always run.
        // Environment.Exit ends the process even before the message loop finishes.
        try
        {
            RestoreAllFilesToDesktopOnExit();
            HideAll();
            DesktopMascotManager.Shutdown();
        }
        catch (Exception) { }
        Win32.PostQuitMessage(0);
        Environment.Exit(0);
    }

    /// <summary>
    /// Drops items with this path, ignoring case, from every tile except the destination, and
    /// re-renders only tiles that lost something. A null destination clears the path from all
    /// tiles.
    /// </summary>
    private void RemoveReferencesToPath(string originalPath, TileWindow? destinationTile)
    {
        foreach (var tile in _tiles.Where(candidate => candidate != destinationTile))
        {
            if (tile.Config.Items.RemoveAll(item =>
                    !string.IsNullOrEmpty(item.FilePath) && item.FilePath.Equals(originalPath, StringComparison.OrdinalIgnoreCase)) > 0)
            {
                tile.Render();
            }
        }
    }

    /// <summary>
    /// 把一个收纳盒里的东西还原到桌面：桌面上的隐藏项取消隐藏，盒子目录里的文件和文件夹搬回桌面，
    /// 搬走的条目从盒子里移除。返回还原到桌面的路径。
    /// </summary>
    public static List<string> RestoreBoxItemsToDesktop(TileWindow tile, bool notify = true)
    {
        // Puts one box's contents back. Desktop items are unhidden, items stored in the box folder
        // are moved to the user desktop under free names, and stray files and folders in that
        // folder follow. The returned list holds unhidden paths and new desktop paths.
        var restored = new List<string>();
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        // GetBoxStorageFolder creates the folder, so the check below only asks whether it has any
        // entries.
        var boxFolder = GetBoxStorageFolder(tile.Config.Id);

        // 条目和盒子目录都为空时无事可做
        bool hasDir = false;
        try { hasDir = Directory.Exists(boxFolder) && Directory.EnumerateFileSystemEntries(boxFolder).Any(); } catch { }
        // A box with no items and an empty folder returns before the inbox pause.
        if (tile.Config.Items.Count == 0 && !hasDir) return restored;

        // 还原期间暂停新文件扫描，避免搬回桌面的文件被当成新文件处理
        DesktopInboxService.PauseFor(15000);

        foreach (var item in tile.Config.Items)
        {
            if (!string.IsNullOrEmpty(item.FilePath))
            {
                // Desktop items count as restored only when the unhide succeeds, and their items
                // stay in the box.
                if (DesktopIconManager.IsDesktopFile(item.FilePath))
                {
                    // 桌面上的项：收纳盒里等同于从未动过，只需摘掉隐藏
                    if (DesktopIconManager.UnhideDesktopItem(item.FilePath)) restored.Add(item.FilePath);
                }
                else if (IsPathInsideDirectory(item.FilePath, boxFolder))
                {
                    try
                    {
                        if (File.Exists(item.FilePath))
                        {
                            var filename = Path.GetFileName(item.FilePath);
                            var desktopFile = Path.Combine(desktop, filename);
                            int counter = 2;
                            var nameNoExt = Path.GetFileNameWithoutExtension(filename);
                            var ext = Path.GetExtension(filename);
                            // Free names start at 2: with "report.docx" taken the file becomes
                            // "report (2).docx", then "report (3).docx".
                            while (File.Exists(desktopFile))
                            {
                                var current = desktop;
                                desktopFile = Path.Combine(current, $"{nameNoExt} ({counter++}){ext}");
                            }
                            File.Move(item.FilePath, desktopFile);
                            restored.Add(desktopFile);
                        }
                        else if (Directory.Exists(item.FilePath))
                        {
                            var dirName = Path.GetFileName(item.FilePath);
                            var desktopDir = Path.Combine(desktop, dirName);
                            int counter = 2;
                            // Folders get the same numbering with no extension, so "pics" becomes
                            // "pics (2)".
                            while (Directory.Exists(desktopDir))
                            {
                                var current = desktop;
                                desktopDir = Path.Combine(current, $"{dirName} ({counter++})");
                            }
                            Directory.Move(item.FilePath, desktopDir);
                            restored.Add(desktopDir);
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        // 盒子目录里如果还有条目不认识的散落文件也一并搬回桌面，不留在盒子内部目录
        if (Directory.Exists(boxFolder))
        {
            try
            {
                // Sweeps whatever the item loop left, files first and then folders, each with the
                // same free-name rule.
                foreach (var file in Directory.GetFiles(boxFolder))
                {
                    try
                    {
                        var filename = Path.GetFileName(file);
                        var desktopFile = Path.Combine(desktop, filename);
                        int counter = 2;
                        var nameNoExt = Path.GetFileNameWithoutExtension(filename);
                        var ext = Path.GetExtension(filename);
                        while (File.Exists(desktopFile))
                        {
                            var current = desktop;
                            desktopFile = Path.Combine(current, $"{nameNoExt} ({counter++}){ext}");
                        }
                        File.Move(file, desktopFile);
                        restored.Add(desktopFile);
                    }
                    catch (Exception) { }
                }
                foreach (var dir in Directory.GetDirectories(boxFolder))
                {
                    try
                    {
                        var dirName = Path.GetFileName(dir);
                        var desktopDir = Path.Combine(desktop, dirName);
                        int counter = 2;
                        while (Directory.Exists(desktopDir))
                        {
                            var current = desktop;
                            desktopDir = Path.Combine(current, $"{dirName} ({counter++})");
                        }
                        Directory.Move(dir, desktopDir);
                        restored.Add(desktopDir);
                    }
                    catch (Exception) { }
                }
                // Non-recursive, so a folder that still holds something throws; the exception is
                // caught and the folder stays.
                Directory.Delete(boxFolder, false);
            }
            catch (Exception) { }
        }

        // 已搬出盒子目录的条目一并移除；桌面上的隐藏项只是取消隐藏，条目保留
        tile.Config.Items.RemoveAll(item => !string.IsNullOrEmpty(item.FilePath) && IsPathInsideDirectory(item.FilePath, boxFolder));
        // The shell hears about the restored paths only when notify is set and something was
        // restored.
        if (notify && restored.Count > 0) DesktopIconManager.NotifyItemsChangedQuietly(restored);
        return restored;
    }

    /// <summary>
    /// 把单个条目还原到桌面并从盒子里移除。
    /// </summary>
    public static bool RestoreItemToDesktop(TileWindow tile, TileCustomItem item)
    {
        // Returns false only for a null tile or item; otherwise true, whatever the move achieved.
        // The save goes through Current and is skipped when there is none.
        if (item == null || tile == null) return false;

        MoveItemBackToDesktop(item, tile, () => Current?.SaveState());
        return true;
    }

    public void MergeBoxIntoTarget(TileWindow sourceTile, TileWindow targetTile)
    {
        // Does nothing for a null tile or when a box would merge into itself.
        if (sourceTile == null || targetTile == null || sourceTile == targetTile) return;

        string sourceFolder = GetBoxStorageFolder(sourceTile.Config.Id);
        string targetFolder = GetBoxStorageFolder(targetTile.Config.Id);
        if (!Directory.Exists(targetFolder)) Directory.CreateDirectory(targetFolder);

        // The source title becomes a category in the target, with an empty title or "全部" replaced
        // by "收纳". The category is added once, the category bar turned on, and the new category
        // selected.
        string source = sourceTile.Config.Title.Trim();
        if (string.IsNullOrEmpty(source) || source == "全部") source = "收纳";

        // 自动确保目标盒子具备该类别
        targetTile.Config.EnsureCategoriesInitialized();
        if (!targetTile.Config.CustomCategories.Contains(source))
        {
            targetTile.Config.CustomCategories.Add(source);
        }
        targetTile.Config.ShowCategoryBar = true;
        targetTile.Config.ActiveCategory = source;

        // Every source item is tagged with that category and appended to the target. Only items
        // stored in the source folder are moved on disk, under a free name in the target folder,
        // with their paths updated. Other items move as entries only.
        foreach (var item in sourceTile.Config.Items.ToList())
        {
            item.Tag = source;

            if (!string.IsNullOrEmpty(item.FilePath) && IsPathInsideDirectory(item.FilePath, sourceFolder))
            {
                try
                {
                    var filename = Path.GetFileName(item.FilePath);
                    var newPath = Path.Combine(targetFolder, filename);
                    int counter = 2;
                    var nameNoExt = Path.GetFileNameWithoutExtension(filename);
                    var ext = Path.GetExtension(filename);

                    if (File.Exists(item.FilePath))
                    {
                        // For files the counter goes before the extension ("a.png" to "a
                        // (2).png"); for folders it follows the whole name.
                        while (File.Exists(newPath))
                        {
                            var current = targetFolder;
                            newPath = Path.Combine(current, $"{nameNoExt} ({counter++}){ext}");
                        }
                        File.Move(item.FilePath, newPath);
                        item.FilePath = newPath;
                    }
                    else if (Directory.Exists(item.FilePath))
                    {
                        while (Directory.Exists(newPath))
                        {
                            var current = targetFolder;
                            newPath = Path.Combine(current, $"{filename} ({counter++})");
                        }
                        Directory.Move(item.FilePath, newPath);
                        item.FilePath = newPath;
                    }
                }
                catch (Exception) { }
            }

            targetTile.Config.Items.Add(item);
        }

        try
        {
            // This delete is non-recursive: if anything failed to move, it throws, it is caught,
            // and the source folder is kept with its contents.
            if (Directory.Exists(sourceFolder)) Directory.Delete(sourceFolder, false);
        }
        catch (Exception) { }

        // The source config and window are removed after the item transfer.
        _config.Tiles.RemoveAll(t => t.Id == sourceTile.Config.Id);
        _tiles.Remove(sourceTile);
        sourceTile.Dispose();

        targetTile.Render();
        SaveState();
        // The shell change notification follows the save.
        Win32.NotifyShellChange();
    }

    /// <summary>
    /// 主窗振动吸附热区判定
    /// </summary>
    public TileWindow? FindTileAtScreenPoint(int screenX, int screenY, TileWindow? excludeTile = null)
    {
        // Returns the first tile in list order whose config position and physical box size contain
        // the point. It skips the excluded tile, tiles without a window, and edge-hidden, nested
        // or mode-hidden tiles. With overlapping tiles, the earlier one wins.
        foreach (var tile in _tiles)
        {
            if (tile == excludeTile || tile.Hwnd == IntPtr.Zero || tile.Config.EdgeHidden || tile.Config.InNest || tile.IsHiddenByMode) continue;
            var rect = new Rectangle(tile.Config.X, tile.Config.Y, tile.PhysicalWidth, tile.PhysicalBoxHeight);
            if (rect.Contains(screenX, screenY)) return tile;
        }
        return null;
    }

    /// <summary>
    /// 右键菜单一键散开：每个收纳盒显示在自己的收纳范围，清空收纳目录（搬不出去的留在原处）
    /// </summary>
    public void RestoreAllBoxesToDesktop()
    {
        // Restores every box in turn. It then sweeps each subfolder of the configuration
        // directory's Boxes folder and moves its files and folders to the user desktop under free
        // names, without repointing items. Finally all desktop files are unhidden and icons shown.
        // Box configs remain; PromptRestoreAllBoxesToDesktop is the caller that removes them.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        // 先按盒子逐个还原
        foreach (var tile in _tiles.ToList())
        {
            RestoreBoxItemsToDesktop(tile, notify: true);
        }
        // 极致净化：再次扫描遍历所有收纳盒分区物理目录，防护并收回漏网的残留幽灵文件（照片、截图等）
        var boxesRootDir = Path.Combine(Storage.ConfigurationService.ConfigDir, "Boxes");
        if (Directory.Exists(boxesRootDir))
        {
            foreach (var boxSubDir in Directory.GetDirectories(boxesRootDir))
            {
                try
                {
                    // Each subfolder has its own try, so a failure in one does not stop the
                    // others.
                    foreach (var file in Directory.GetFiles(boxSubDir))
                    {
                        try
                        {
                            var filename = Path.GetFileName(file);
                            var desktopFile = Path.Combine(desktop, filename);
                            int counter = 2;
                            var nameNoExt = Path.GetFileNameWithoutExtension(filename);
                            var ext = Path.GetExtension(filename);
                            while (File.Exists(desktopFile))
                            {
                                var current = desktop;
                                desktopFile = Path.Combine(current, $"{nameNoExt} ({counter++}){ext}");
                            }
                            File.Move(file, desktopFile);
                        }
                        catch (Exception) { }
                    }
                    foreach (var dir in Directory.GetDirectories(boxSubDir))
                    {
                        try
                        {
                            var dirName = Path.GetFileName(dir);
                            var desktopDir = Path.Combine(desktop, dirName);
                            int counter = 2;
                            while (Directory.Exists(desktopDir))
                            {
                                var current = desktop;
                                desktopDir = Path.Combine(current, $"{dirName} ({counter++})");
                            }
                            Directory.Move(dir, desktopDir);
                        }
                        catch (Exception) { }
                    }
                    // Non-recursive: a folder still holding anything that failed to move is kept.
                    Directory.Delete(boxSubDir, false);
                }
                catch (Exception) { }
            }
        }
        // Shown with save and broadcast after the sweep, so everything that came back is visible.
        DesktopIconManager.ShowNativeDesktopIcons(saveAndBroadcast: true);
        DesktopIconManager.UnhideAllDesktopFiles();
        DesktopIconManager.NotifyDesktopChanged();
        SaveState();
    }

    /// <summary>
    /// 底层将单个收纳条目物理搬回桌面并抹掉其引用
    /// </summary>
    public static void MoveItemBackToDesktop(TileCustomItem item, TileWindow tile, Action onStateChanged)
    {
        // Restores one item and then removes it from the box in every case, runs the callback,
        // re-renders and notifies the shell. Desktop items are unhidden. A stored file goes to the
        // desktop, or is deleted when an identical desktop namesake exists. A stored folder moves
        // only when no desktop folder of that name exists.
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        var boxFolder = GetBoxStorageFolder(tile.Config.Id);

        // Native icons are shown and broadcast before anything else, even when the item has no
        // path.
        DesktopIconManager.ShowNativeDesktopIcons(saveAndBroadcast: true);

        if (!string.IsNullOrEmpty(item.FilePath))
        {
            if (DesktopIconManager.IsDesktopFile(item.FilePath))
            {
                DesktopIconManager.UnhideDesktopItem(item.FilePath);
                DesktopIconManager.NotifyDesktopChanged(item.FilePath);
            }
            else if (IsPathInsideDirectory(item.FilePath, boxFolder))
            {
                try
                {
                    var filename = Path.GetFileName(item.FilePath);
                    var newPath = Path.Combine(desktop, filename);

                    if (File.Exists(item.FilePath))
                    {
                        // The base desktop name is registered with DesktopInboxService.Ignore
                        // before the move; when a free name has to be chosen, that final name is
                        // registered too.
                        DesktopInboxService.Ignore(newPath);
                        // 桌面已有同名且与收纳盒本体字节一致（常见于旧式遗留重复快捷方式）：
                        // 直接删除盒内本体即可，不留"收纳盒里反复出现同名文件 (2)"的错觉
                        if (File.Exists(newPath) && FilesAreIdentical(item.FilePath, newPath))
                        {
                            // The identical namesake already sits on the desktop, so deleting the
                            // stored copy leaves one file there.
                            File.Delete(item.FilePath);
                        }
                        else
                        {
                            if (File.Exists(newPath))
                            {
                                var nameNoExt = Path.GetFileNameWithoutExtension(filename);
                                var ext = Path.GetExtension(filename);
                                int counter = 2;
                                while (File.Exists(newPath))
                                {
                                    var current = desktop;
                                    newPath = Path.Combine(current, $"{nameNoExt} ({counter}){ext}");
                                    counter++;
                                }
                                DesktopInboxService.Ignore(newPath);
                            }
                            File.Move(item.FilePath, newPath);
                        }
                        DesktopIconManager.UnhideDesktopItem(newPath);
                        DesktopIconManager.NotifyDesktopChanged(newPath);
                    }
                    else if (Directory.Exists(item.FilePath))
                    {
                        DesktopInboxService.Ignore(newPath);
                        if (!Directory.Exists(newPath)) Directory.Move(item.FilePath, newPath);
                        DesktopIconManager.UnhideDesktopItem(newPath);
                        DesktopIconManager.NotifyDesktopChanged(newPath);
                    }
                }
                catch (Exception) { }
            }
        }

        // Runs whatever happened above, since move failures are swallowed.
        tile.Config.Items.Remove(item);
        onStateChanged();
        tile.Render();
        DesktopIconManager.NotifyDesktopChanged();
    }

    /// <summary>判断文件 or 文件夹的物理路径是否位于该盒子容器物理目录内部</summary>
    public static bool IsPathInsideDirectory(string path, string directory)
    {
        try
        {
            // Both paths are normalized and trailing separators trimmed, and the directory gets
            // one separator appended. That way "...\Boxes\ab" does not contain
            // "...\Boxes\abc\file", and the directory is not inside itself. Malformed paths return
            // false.
            var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullDir = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// 打开全屏原生设置中心工作台（交互及效能体系）
    /// </summary>
    public void OpenSettingsCenter(int tabIndex = 1)
    {
        // Reuses one settings window, creating it when missing or disposed. Either way the
        // requested tab, 1 by default, is selected and the window shown; an existing one is also
        // brought forward and activated.
        if (_settingsWindow == null || _settingsWindow.IsDisposed)
        {
            _settingsWindow = new SettingsCenterWindow(this);
            _settingsWindow.SwitchTab(tabIndex);
            _settingsWindow.Show();
        }
        else
        {
            _settingsWindow.SwitchTab(tabIndex);
            if (!_settingsWindow.Visible) _settingsWindow.Show();
            _settingsWindow.BringToFront();
            _settingsWindow.Activate();
        }
    }

    /// <summary>
    /// 独立打开【快捷引擎管理中心】（右键菜单入口）
    /// </summary>
    public void OpenQuickActionsCenter()
    {
        // Makes sure the settings window object exists, creating it without showing it, then asks
        // it for the quick actions window.
        if (_settingsWindow == null || _settingsWindow.IsDisposed)
        {
            _settingsWindow = new SettingsCenterWindow(this);
        }
        _settingsWindow.OpenQuickActionsWindow();
    }

    /// <summary>
    /// 独立打开桌面清理历史记录窗口（右键菜单入口）
    /// </summary>
    public void OpenTidyHistoryWindow()
    {
        // Creates the history window when missing or disposed, then shows and activates it; any
        // failure is swallowed.
        try
        {
            if (_tidyHistoryWindow == null || _tidyHistoryWindow.IsDisposed)
            {
                _tidyHistoryWindow = new TidyHistoryWindow(this);
            }
            _tidyHistoryWindow.Show();
            _tidyHistoryWindow.BringToFront();
            _tidyHistoryWindow.Activate();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// 右键弹出高保真 WinForms 原生防呆二次确认对话框，回答是则调用 RestoreAllBoxesToDesktop
    /// </summary>
    public void PromptRestoreAllBoxesToDesktop()
    {
        // After a yes, every box is restored. Then every icon box except the one with id
        // box_desktop_apps loses both its config and its window. Finally the user is told whether
        // any subfolder remains in the configuration directory's Boxes folder.
        var result = MessageBox.Show("⚠️ 确定要彻底解散所有收纳盒，并将内部全部文件安全放回 Windows 桌面吗？\n\n此操作会将所有收纳盒中的物理文件完整移回桌面，收纳盒将被解散清空。",
            "天才猫桌面 · 确认还原至桌面", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (result == DialogResult.Yes)
        {
            RestoreAllBoxesToDesktop();
            // The app drawer is kept; every other icon box, its config and its window, is removed
            // after its files are back.
            _config.Tiles.RemoveAll(t => t.Type == TileType.IconBox && t.Id != "box_desktop_apps");
            // Windows are matched by the same type and id rule as the configs removed above, and
            // copied to a list first because _tiles changes inside the loop.
            foreach (var box in _tiles.Where(t => t.Config.Type == TileType.IconBox && t.Config.Id != "box_desktop_apps").ToList())
            {
                _tiles.Remove(box);
                box.Dispose();
            }
            _tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox)?.Render();
            DesktopIconManager.ShowNativeDesktopIcons(saveAndBroadcast: true);
            DesktopIconManager.UnhideAllDesktopFiles();
            DesktopIconManager.NotifyDesktopChanged();
            SaveState();
            Win32.NotifyShellChange();
            // 搬不回桌面的（例如桌面在另一块盘上时的文件夹）留在收纳目录里，这时不报成功
            var boxesRootDir = Path.Combine(Storage.ConfigurationService.ConfigDir, "Boxes");
            // Success is judged by whether any subfolder remains under that Boxes folder.
            if (Directory.Exists(boxesRootDir) && Directory.GetDirectories(boxesRootDir).Length > 0)
                MessageBox.Show("有文件没能放回桌面，仍留在收纳目录：\n" + boxesRootDir, "还原未完成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                MessageBox.Show("已将全部收纳盒文件安全放回 Windows 桌面！", "还原完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>打开文件管理：优先内置空间窗口，打不开时退回资源管理器。</summary>
    public void OpenFileManager(bool preferNovaDisk = true)
    {
        // Explorer opens when preferNovaDisk is false or NovaSpaceWindow.Open throws; a failed
        // explorer start is swallowed.
        if (preferNovaDisk)
        {
            try { UI.NovaSpaceWindow.Open(); return; } catch (Exception) { }
        }

        try
        {
            Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true });
        }
        catch (Exception) { }
    }

    public void SaveConfig() => SaveState();

    public void SaveState()
    {
        // While the promo demo is active nothing is written, and the blocked call is reported to
        // PromoDemo under this method's name.
        if (Services.Promo.PromoDemo.Active)
        {
            Services.Promo.PromoDemo.Blocked("WorkspaceManager.SaveState");
            return;
        }
        // The write goes through SaveWithDesktopGeometry, so the saved geometry is each tile's
        // on-desk geometry.
        SaveWithDesktopGeometry(() => ConfigurationService.Save(_config));
    }

    /// <summary>
    /// 保存前让每个小组件临时换成桌面上的实际几何，保存后按相反顺序还原。
    /// </summary>
    private void SaveWithDesktopGeometry(Action save)
    {
        // Each tile may swap to its desktop geometry and return a rollback, or null when none is
        // needed. Rollbacks run in reverse inside finally, so tiles get their geometry back even
        // if the save or a later swap throws; the exception still reaches the caller.
        var rollbacks = new List<Action>();
        try
        {
            foreach (var tile in _tiles)
            {
                var roll = tile.SwapToDeskGeometryForSave();
                if (roll != null) rollbacks.Add(roll);
            }
            save();
        }
        finally
        {
            for (int i = rollbacks.Count - 1; i >= 0; i--) rollbacks[i]();
        }
    }

    /// <summary>布局备份目录（用户配置目录下的 LayoutBackups）。</summary>
    public static string LayoutBackupDir => Path.Combine(Storage.ConfigurationService.ConfigDir, "LayoutBackups");

    /// <summary>把当前配置（条目位置 + 收纳盒归属 + 悬浮岛归位）落一份快照。</summary>
    public string BackupLayoutNow()
    {
        // After SaveState, the snapshot is serialized straight from _config without the geometry
        // swap. Two backups in the same second share one name, and the later overwrites the
        // earlier.
        SaveState();   // 先把内存里的最新收纳关系/位置落盘，再快照
        Directory.CreateDirectory(LayoutBackupDir);
        var file = Path.Combine(LayoutBackupDir, $"layout_{DateTime.Now:yyyyMMdd_HHmmss}.json");
        var opt = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(_config, opt));
        // 只留最近 20 份，防无限堆积
        foreach (var extra in new DirectoryInfo(LayoutBackupDir).GetFiles("layout_*.json")
                     .OrderByDescending(f => f.Name).Skip(20))
        {
            // The yyyyMMdd_HHmmss names sort chronologically, so sorting by name descending and
            // skipping 20 deletes all but the newest twenty. A file that cannot be deleted is
            // left.
            try { extra.Delete(); } catch { }
        }
        return file;
    }

    /// <summary>列出可用备份：(路径, 时间, 收纳条目数)。</summary>
    public List<(string path, DateTime time, int tiles)> ListLayoutBackups()
    {
        var list = new List<(string, DateTime, int)>();
        try
        {
            if (!Directory.Exists(LayoutBackupDir)) return list;
            foreach (var f in new DirectoryInfo(LayoutBackupDir).GetFiles("layout_*.json")
                         .OrderByDescending(f => f.Name))
            {
                // 备份时间取文件名里的时间戳（稳定），拿不到再退回文件写入时间
                var t = f.LastWriteTime;
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f.Name).Replace("layout_", ""),
                        "yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var parsed)) t = parsed;
                int n = 0;
                try
                {
                    var cfg = System.Text.Json.JsonSerializer.Deserialize<ZenithConfig>(File.ReadAllText(f.FullName));
                    n = cfg?.Tiles.Count(x => x.Type != TileType.TodoBox) ?? 0;
                }
                catch { }
                list.Add((f.FullName, t, n));
            }
        }
        catch { }
        return list;
    }

    /// <summary>把磁盘上的备份加载成当前配置（条目图标会重建回原位）。返回还原条数。</summary>
    public int RestoreLayoutFromBackup(string path)
    {
        // Read and deserialization errors propagate to the caller, and a null result returns 0.
        // Only live windows whose id appears in the backup are updated, and only position, size,
        // collapse, edge and nest fields, not items or titles. The return value counts the matched
        // tiles.
        var cfg = System.Text.Json.JsonSerializer.Deserialize<ZenithConfig>(File.ReadAllText(path));
        if (cfg == null) return 0;
        int loaded = 0;
        foreach (var tile in _tiles)
        {
            var saved = cfg.Tiles.FirstOrDefault(x => x.Id == tile.Config.Id);
            if (saved != null)
            {
                tile.Config.X = saved.X; tile.Config.Y = saved.Y;
                tile.Config.Width = saved.Width; tile.Config.Height = saved.Height;
                tile.Config.IsCollapsed = saved.IsCollapsed;
                tile.Config.EdgeHidden = saved.EdgeHidden; tile.Config.EdgeDocked = saved.EdgeDocked;
                tile.Config.EdgeSide = saved.EdgeSide; tile.Config.EdgeX = saved.EdgeX; tile.Config.EdgeY = saved.EdgeY;
                tile.Config.InNest = saved.InNest;
                tile.Config.NestFromEdge = saved.NestFromEdge;
                tile.Config.NestOrder = saved.NestOrder;
                loaded++;
            }
        }
        // Saved first because ReloadState reads the config back from disk and rebuilds every
        // window from it.
        SaveState();
        ReloadState();
        return loaded;
    }

    /// <summary>
    /// Replaces the in-memory config with the one on disk, reloads skins, sanitizes and rebuilds.
    /// RebuildTiles saves, so the sanitizing is persisted.
    /// </summary>
    public void ReloadState()
    {
        _config = ConfigurationService.LoadOrCreateDefault();
        GeniusSkins.Load(_config);
        SanitizeConfigTitles();
        RebuildTiles();
    }

    /// <summary>
    /// Each hide has its own try, so one failing window does not keep the others visible.
    /// </summary>
    public void HideAll()
    {
        foreach (var t in _tiles)
        {
            try { t.Hide(); } catch (Exception) { }
        }
        try { _runner?.Hide(); } catch (Exception) { }
        try { _settingsWindow?.Hide(); } catch (Exception) { }
        try { _tidyHistoryWindow?.Hide(); } catch (Exception) { }
    }

    /// <summary>
    /// The order is fixed. Current is cleared if it is still this, and the pet, widgets, alchemy
    /// boxes and DesktopLayer are shut down. Then the config is saved while tile windows still
    /// exist for the geometry swap, and the helper windows are disposed. The static drop event is
    /// unsubscribed so no drop reaches a disposed manager, then tiles and runner are disposed, and
    /// last the disk window and server.
    /// </summary>
    public void Dispose()
    {
        if (ReferenceEquals(Current, this)) Current = null;
        try { UI.GeniusPetManager.Shutdown(); } catch (Exception) { }
        try { UI.GeniusWidgetManager.Shutdown(); } catch (Exception) { }
        // 炼金收纳箱是常驻窗口，退出时一并收掉
        try { UI.AlchemyBoxManager.Shutdown(); } catch (Exception) { }
        try { DesktopLayer.Stop(); } catch { }
        SaveState();
        _settingsWindow?.Dispose();
        _tidyHistoryWindow?.Dispose();
        ExternalDragMonitor.OnExternalFileDropped -= HandleExternalFileDropped;
        foreach (var t in _tiles) t.Dispose();
        _tiles.Clear();
        _runner.Dispose();

        _novaDiskWindow?.Dispose();
        try { NovaDiskServer.Instance.Stop(); } catch (Exception) { }
    }
}
