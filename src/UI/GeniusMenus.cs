/*
 * Builds the item lists for the desktop right-click menu, the tray menu and their submenus, and
 * runs the actions those items trigger. Submenus are attached as builder methods through Children
 * instead of prebuilt lists, and checked states and hints are read whenever a list is built. Most
 * actions go through the current workspace from Wm, which can be null; in that case the
 * null-conditional calls make the items do nothing. The system drive hint is cached in two static
 * fields for 30 seconds.
 */
using System.Diagnostics;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI;

/// <summary>天才猫桌面右键菜单</summary>
internal static class GeniusMenus
{
    /// <summary>
    /// trayMode picks between the tray list and the desktop list. Each branch times how long its
    /// menu takes to build and passes that time in milliseconds, along with a source tag, to
    /// GeniusMenuWindow.ShowAt. The desktop branch always asks for the list without the tray
    /// extras.
    /// </summary>
    public static void ShowDesktopMenu(int screenX, int screenY, bool trayMode = false)
    {
        if (trayMode)
        {
            var spTray = Stopwatch.StartNew();
            var trayItems = BuildTrayMenu();
            GeniusMenuWindow.ShowAt("天才猫桌面", trayItems, screenX, screenY, "tray", spTray.Elapsed.TotalMilliseconds);
            return;
        }

        var sp = Stopwatch.StartNew();
        var items = BuildDesktopMenu(false);
        GeniusMenuWindow.ShowAt("桌面整理", items, screenX, screenY, "desktop", sp.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// The startup state is read once while the list is built, and any exception leaves it false.
    /// The checkmark can therefore show "off" when the query fails.
    /// </summary>
    public static List<GeniusMenuItem> BuildTrayMenu()
    {
        bool startup = false;
        try { startup = StartupManager.IsStartupEnabled(); } catch { }

        return new List<GeniusMenuItem>
        {
            new("打开主页", "home", () => GeniusPetManager.ShowHomePanel("home")),
            new("天才猫文件", "folder", () => FileManager.Open(NestOpenPlaces.Resolve(ConfigurationService.CurrentConfig))),
            new("新建收纳盒", "folder-plus", () => PromptCreateBox()),
            new("桌面小组件", "widgets", null) { Children = BuildWidgetMenu },
            new("顶部窗口速览", "monitor", () => Program.ToggleTopPeekDockFromMenu()) { Checked = Program.IsTopPeekDockEnabled },
            new("空间管家", "archive", () => NovaSpaceWindow.Open()) { Hint = SystemDriveHint() },
            new("最近提示…", "history", () => NoticeIsland.RecentNoticesWindow.Open()),
            GeniusMenuItem.Separator(),
            new("开机自动启动", "power", () =>
            {
                try
                {
                    // This line reads the live startup state again instead of using the captured
                    // value, so it flips the real setting even if the menu was built earlier. A
                    // failure is swallowed and nothing changes.
                    StartupManager.SetStartup(!StartupManager.IsStartupEnabled());
                }
                catch
                {
                    // ignored
                }
            })
            {
                Checked = startup
            },
            new("桌面宠物", "heart", () => GeniusPetManager.TogglePetVisible()) { Checked = GeniusPetManager.IsPetShown },
            GeniusMenuItem.Separator(),
            new("退出天才猫桌面", "exit", () => Program.RequestExitFromMenu()) { Danger = true }
        };
    }

    /// <summary>
    /// Uses the current cursor position as the anchor. Unlike ShowDesktopMenu, it passes no source
    /// tag or build time.
    /// </summary>
    public static void ShowAtCursor(string title, List<GeniusMenuItem> items)
    {
        Win32.GetCursorPos(out Win32.POINT pt);
        GeniusMenuWindow.ShowAt(title, items, pt.x, pt.y);
    }

    /// <summary>
    /// This property is evaluated on every access, so lambdas that use Wm act on the workspace that
    /// exists when they run, not the one from build time.
    /// </summary>
    private static WorkspaceManager? Wm => WorkspaceManager.Current;

    /// <summary>
    /// The base list holds nine entries. trayMode adds home, search and show/hide at indices 0 to
    /// 2, then a separator at index 3, so they come before the base items. It also appends a
    /// separator and the exit item at the end.
    /// </summary>
    public static List<GeniusMenuItem> BuildDesktopMenu(bool trayMode)
    {
        var items = new List<GeniusMenuItem>
        {
            new("按类型整理", "classify", null) { Children = BuildTidyMenu },
            new("智能收纳", "sparkle", () => Wm?.ExecuteJanitorQuickTidy(true)) { Hint = "一键" },
            new("创建收纳盒", "folder-plus", () => PromptCreateBox()),
            new("映射文件夹", "folder-link", null) { Children = BuildPortalMenu },
            new("图标分类", "category", null) { Children = BuildCategoryMenu },
            new("桌面小组件", "widgets", null) { Children = BuildWidgetMenu },
            new("喵传 · 手机传文件", "share", () => TransferWindow.Open()),
            new("空间管家", "monitor", () => NovaSpaceWindow.Open()) { Hint = SystemDriveHint() },
            new("桌面设置", "gear", null) { Children = BuildSettingsMenu },
        };

        if (trayMode)
        {
            items.Insert(0, new("打开主页面板", "grid", () => GeniusPetManager.ShowHomePanel("home")));
            items.Insert(1, new("快速搜索", "search", () => Wm?.ToggleQuickRunner()) { Hint = "Alt+Space" });
            items.Insert(2, new("显示 / 隐藏收纳盒", "eye", () => Wm?.ToggleAllTiles()));
            items.Insert(3, GeniusMenuItem.Separator());
            items.Add(GeniusMenuItem.Separator());
            items.Add(new("退出天才猫桌面", "exit", () => Program.RequestExitFromMenu()) { Danger = true });
        }

        return items;
    }

    /// <summary>菜单每次弹出都读系统盘会卡菜单线程，缓存兜底。</summary>
    private static string? _driveHintCache;
    /// <summary>
    /// Environment.TickCount64 value, in milliseconds, recorded at the last refresh of
    /// _driveHintCache.
    /// </summary>
    private static long _driveHintAt;

    /// <summary>
    /// Returns the cached text while it is under 30,000 ms old. Example: a refresh at 100,000
    /// serves calls up to 129,999, and a call at 131,000 reads the drive again. An empty hint from
    /// a failed read is not null, so it is cached for 30 seconds too.
    /// </summary>
    private static string SystemDriveHint()
    {
        long now = Environment.TickCount64;
        if (_driveHintCache != null && now - _driveHintAt < 30_000) return _driveHintCache;
        string h = SystemDriveHintRaw();
        _driveHintCache = h;
        _driveHintAt = now;
        return h;
    }

    /// <summary>
    /// Takes the root of the system directory, or "C:\" if that is null, and divides the free bytes
    /// by 1024 three times. For example, 53,687,091,200 bytes becomes "50.0". root[..1] keeps only
    /// the drive letter. Any exception gives an empty hint.
    /// </summary>
    private static string SystemDriveHintRaw()
    {
        try
        {
            string root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            var di = new DriveInfo(root);
            double gb = di.AvailableFreeSpace / 1024.0 / 1024 / 1024;
            return $"{root[..1]} 盘剩 {gb:0.0} GB";
        }
        catch { return ""; }
    }

    /// <summary>
    /// wm is captured once when the list is built. The inbox toggle reads DesktopInboxEnabled only
    /// when clicked and sets the opposite. With no workspace it reads false, so a click always
    /// enables the inbox.
    /// </summary>
    private static List<GeniusMenuItem> BuildTidyMenu()
    {
        var wm = Wm;
        var items = new List<GeniusMenuItem>
        {
            new("按类型分到各收纳盒", "grid", () => RunTidy(JanitorOrganizeMode.ByCategory)),
            new("全部收进一个收纳盒", "box", () => RunTidy(JanitorOrganizeMode.SingleBox)),
            GeniusMenuItem.Separator(),
            new("新文件先放进「今日新增」", "sparkle", () =>
            {
                DesktopInboxService.SetEnabled(!(wm?.Config.DesktopInboxEnabled ?? false));
            })
            {
                Checked = wm?.Config.DesktopInboxEnabled ?? false
            },
        };
        // The "route now" entry appears only when an inbox box exists and holds at least one item,
        // and its hint shows that count.
        var inbox = wm != null ? DesktopInboxService.FindInbox(wm) : null;
        if (inbox != null && inbox.Config.Items.Count > 0)
        {
            items.Add(new GeniusMenuItem("「今日新增」现在就归类", "check", () => DesktopInboxService.RouteAllNow())
            {
                Hint = $"{inbox.Config.Items.Count} 个"
            });
        }

        items.Add(GeniusMenuItem.Separator());
        items.Add(new("整理记录与撤销", "history", () => Wm?.OpenTidyHistoryWindow()));
        // Restorable archives are counted every time this submenu is built. The offer is added
        // only when there are some and a workspace exists for ShowOffer.
        int restorable = ArchiveRestoreService.CountRestorable();
        if (restorable > 0 && wm != null)
        {
            items.Add(new GeniusMenuItem("找回以前归档的文件", "restore", () => ArchiveRestoreService.ShowOffer(wm))
            {
                Hint = $"{restorable} 个"
            });
        }

        items.Add(new("全部放回桌面…", "restore", () => Wm?.PromptRestoreAllBoxesToDesktop()));
        return items;
    }

    /// <summary>
    /// Does nothing without a workspace. Otherwise it plays the pet animation, runs the janitor and
    /// re-renders every tile so moved items appear. Only then does it show the result toast, whose
    /// failure is swallowed after the tidy has already finished.
    /// </summary>
    private static void RunTidy(JanitorOrganizeMode mode)
    {
        var wm = Wm;
        if (wm == null) return;
        GeniusPetManager.Act("sweep", 4500);
        var result = AutoJanitorEngine.Execute(wm, mode: mode);
        foreach (var tile in wm.Tiles) tile.Render();
        try { TidyResultToast.Show(wm, result); } catch { }
    }

    /// <summary>
    /// Returns before opening the dialog when no workspace exists. The callback looks up
    /// WorkspaceManager.Current again when it runs, so it does nothing if the workspace is gone by
    /// then.
    /// </summary>
    public static void PromptCreateBox()
    {
        if (Wm == null) return;
        var dlg = new GeniusInputDialog(
            "新建收纳盒",
            "起个名字，或直接点下面的常用分类。建好后把桌面图标拖进去就能收纳，拖到屏幕左右边缘还能收进侧边。",
            "",
            name =>
            {
                // Example: "  工作 " becomes "工作". A null, empty or all-space name becomes the
                // default box name.
                name = (name ?? "").Trim();
                if (name.Length == 0) name = "新建收纳盒";
                WorkspaceManager.Current?.CreateCustomBox(name);
                GeniusPetManager.Act("box", 0);
            },
            quickTags: new[] { "工作", "设计", "学习", "娱乐", "文档", "图片", "开发", "网站", "生活" },
            okText: "创建",
            placeholder: "例如：工作、游戏、学习资料");
        dlg.ShowCentered();
    }

    /// <summary>
    /// The two fixed entries are always present. Below a separator comes one "show" entry per
    /// folder-portal tile, and each brings its own tile to the front.
    /// </summary>
    private static List<GeniusMenuItem> BuildPortalMenu()
    {
        var items = new List<GeniusMenuItem>
        {
            new("新建映射文件夹…", "folder-plus", () => Wm?.CreateNewTile(TileType.FolderPortal)),
            new("打开资源管理器", "folder", () => Wm?.OpenFileManager()),
        };
        var portals = Wm?.Tiles.Where(t => t.Config.Type == TileType.FolderPortal).ToList()
                      ?? new List<TileWindow>();
        if (portals.Count > 0)
        {
            items.Add(GeniusMenuItem.Separator());
            foreach (var p in portals)
            {
                var target = p;
                // The label uses CleanTitle, so an empty or null tile title still gives a readable
                // entry.
                items.Add(new GeniusMenuItem("显示「" + CleanTitle(target.Config.Title) + "」",
                    "folder-link", () => BringTileToFront(target)));
            }
        }
        return items;
    }

    /// <summary>
    /// allBars is true only when there is at least one icon box and every box shows its bar. With
    /// zero boxes it stays unchecked, and a click calls SetCategoryBars(true), which changes no
    /// tile but still saves. The native-icons check falls back to false if the query throws.
    /// </summary>
    private static List<GeniusMenuItem> BuildCategoryMenu()
    {
        var boxes = Wm?.Tiles.Where(t => t.Config.Type == TileType.IconBox).ToList()
                    ?? new List<TileWindow>();
        bool allBars = boxes.Count > 0 && boxes.All(b => b.Config.ShowCategoryBar);
        bool nativeHidden = false;
        try { nativeHidden = DesktopIconManager.IsNativeDesktopIconsHidden(); } catch { }

        return new List<GeniusMenuItem>
        {
            new("智能识别图标分类", "sparkle", ClassifyAllBoxes),
            new("显示分类标签栏", "list", () => SetCategoryBars(!allBars)) { Checked = allBars },
            GeniusMenuItem.Separator(),
            new("隐藏系统桌面图标", "monitor", () => DesktopIconManager.ToggleNativeDesktopIcons())
            {
                Checked = nativeHidden
            },
        };
    }

    /// <summary>
    /// Skips any icon box whose effective categories include a non-standard one, so boxes with
    /// custom categories keep their tags. In every other box, each item's Tag is overwritten and
    /// the bar is turned on. State is saved once after the loop, then only the first to-do tile, if
    /// any, is re-rendered.
    /// </summary>
    private static void ClassifyAllBoxes()
    {
        var wm = Wm;
        if (wm == null) return;
        foreach (var tile in wm.Tiles.Where(t => t.Config.Type == TileType.IconBox))
        {
            var cats = tile.Config.GetEffectiveCategories();
            if (!cats.All(DesktopItemCategoryClassifier.IsStandardCategory)) continue;
            foreach (var item in tile.Config.Items)
                item.Tag = DesktopItemCategoryClassifier.Classify(item);
            tile.Config.ShowCategoryBar = true;
            tile.Render();
        }
        wm.SaveState();
        wm.Tiles.FirstOrDefault(t => t.Config.Type == TileType.TodoBox)?.Render();
    }

    /// <summary>
    /// Sets every icon box to the same bar state whatever each box had before, then saves once
    /// after all tiles are updated.
    /// </summary>
    private static void SetCategoryBars(bool show)
    {
        var wm = Wm;
        if (wm == null) return;
        foreach (var tile in wm.Tiles.Where(t => t.Config.Type == TileType.IconBox))
        {
            tile.Config.ShowCategoryBar = show;
            tile.Render();
        }
        wm.SaveState();
    }

    /// <summary>
    /// The widget manager is captured at build time. If it is null, every checkmark reads false and
    /// every action does nothing.
    /// </summary>
    private static List<GeniusMenuItem> BuildWidgetMenu()
    {
        var mgr = GeniusWidgetManager.Instance;
        return new List<GeniusMenuItem>
        {
            new("天气时钟", "clock", () => mgr?.Toggle(GeniusWidgetKind.ClockWeather))
            {
                Checked = mgr?.IsVisible(GeniusWidgetKind.ClockWeather) ?? false
            },
            new("今日待办", "check", () => mgr?.Toggle(GeniusWidgetKind.Todo))
            {
                Checked = mgr?.IsVisible(GeniusWidgetKind.Todo) ?? false
            },
            new("纪念日", "gift", () => mgr?.Toggle(GeniusWidgetKind.Anniversary))
            {
                Checked = mgr?.IsVisible(GeniusWidgetKind.Anniversary) ?? false
            },
            new("电脑状态", "monitor", () => mgr?.Toggle(GeniusWidgetKind.SystemInfo))
            {
                Checked = mgr?.IsVisible(GeniusWidgetKind.SystemInfo) ?? false
            },
            GeniusMenuItem.Separator(),
            new("设置天气城市…", "location", () => mgr?.PromptWeatherCity()),
            new("刷新天气", "refresh", () => mgr?.RefreshWeather()),
            new("小组件设置", "gear", () => Wm?.OpenSettingsCenter(6)),
            GeniusMenuItem.Separator(),
            new("小组件重新排列", "layers", () => mgr?.ResetPositions())
        };
    }

    /// <summary>
    /// Unlike the desktop menu, these actions use the wm captured at build time, so they act on the
    /// workspace that existed when the menu opened. The startup checkmark uses the same
    /// swallow-and-default-false read as the tray menu.
    /// </summary>
    private static List<GeniusMenuItem> BuildSettingsMenu()
    {
        var wm = Wm;
        bool startup = false;
        try { startup = StartupManager.IsStartupEnabled(); } catch { }

        return new List<GeniusMenuItem>
        {
            new("设置中心", "gear", () => wm?.OpenSettingsCenter(1)),
            new("快捷操作中心", "keyboard", () => wm?.OpenQuickActionsCenter()),
            new("快速搜索", "search", () => wm?.ToggleQuickRunner()) { Hint = "Alt+Space" },
            GeniusMenuItem.Separator(),
            new("锁定全部收纳盒", "lock", () => wm?.ToggleLockAll()) { Checked = wm?.IsAllLocked ?? false },
            new("自动排列收纳盒", "grid", () => wm?.ArrangeAllTiles()),
            new("显示 / 隐藏收纳盒", "eye", () => wm?.ToggleAllTiles()),
            new("顶部窗口速览", "monitor", () => Program.ToggleTopPeekDockFromMenu()) { Checked = Program.IsTopPeekDockEnabled },
            new("开机自动启动", "power", () =>
            {
                try
                {
                    // This line reads the live state again before flipping it, and failures are
                    // ignored, just as in the tray menu.
                    StartupManager.SetStartup(!StartupManager.IsStartupEnabled());
                }
                catch
                {
                    // ignored
                }
            })
            {
                Checked = startup
            },
            GeniusMenuItem.Separator(),
            new("桌面宠物", "heart", () => GeniusPetManager.TogglePetVisible()) { Checked = GeniusPetManager.IsPetShown },
            new("启动时打开主页", "home", () => GeniusPetManager.ToggleShowHomeOnStartup())
            {
                Checked = GeniusPetManager.Settings.ShowHomeOnStartup
            },
            GeniusMenuItem.Separator(),
            new("场景方案", "layers", null) { Children = BuildProfileMenu },
            new("恢复默认布局…", "restore", () => ConfirmResetDefault()) { Danger = true }
        };
    }

    /// <summary>
    /// Each entry passes a fixed profile key to SwitchProfile, and nothing happens without a
    /// workspace.
    /// </summary>
    private static List<GeniusMenuItem> BuildProfileMenu()
    {
        return new List<GeniusMenuItem>
        {
            new("通用办公", "briefcase", () => Wm?.SwitchProfile("general")),
            new("开发者", "code", () => Wm?.SwitchProfile("dev")),
            new("财务", "doc", () => Wm?.SwitchProfile("finance")),
        };
    }

    /// <summary>
    /// Only an explicit Yes resets the layout. No, or closing the box, leaves everything unchanged.
    /// </summary>
    private static void ConfirmResetDefault()
    {
        var res = System.Windows.Forms.MessageBox.Show(
            "恢复默认布局会重置所有收纳盒的位置和设置，确定继续吗？",
            "天才猫桌面",
            System.Windows.Forms.MessageBoxButtons.YesNo,
            System.Windows.Forms.MessageBoxIcon.Question);
        if (res == System.Windows.Forms.DialogResult.Yes)
            Wm?.ResetToDefault();
    }

    /// <summary>
    /// Tiles inside a nest are left alone. A collapsed tile is expanded first, then raised to
    /// HWND_TOP with SWP_NOMOVE and SWP_NOSIZE, so its position and size stay the same, and finally
    /// redrawn.
    /// </summary>
    public static void BringTileToFront(TileWindow tile)
    {
        if (tile.Config.InNest) return;
        if (tile.Config.IsCollapsed) tile.ToggleCollapse();
        Win32.SetWindowPos(tile.Hwnd, Win32.HWND_TOP, 0, 0, 0, 0,
            Win32.SWP_NOMOVE | Win32.SWP_NOSIZE | 0x0040u);
        tile.Render();
    }

    /// <summary>
    /// Turns null into an empty string, passes it through the GDI sanitizer and trims it. If
    /// nothing is left, it returns the fixed "unnamed" label, so callers always get a non-empty
    /// title.
    /// </summary>
    public static string CleanTitle(string? title)
    {
        var t = ZenithGlassRenderer.SanitizeGdiString(title ?? "").Trim();
        return t.Length == 0 ? "未命名" : t;
    }
}
