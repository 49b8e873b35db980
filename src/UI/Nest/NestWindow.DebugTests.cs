/*
 * Debug and test hooks for the nest window: scripted mouse tests, skin and resize checks,
 * screenshot and state logging, plus the window's creation-time styling and open-state properties.
 * Most tests build a list of (int, Action) pairs whose closures share captured locals and hand it
 * to RunChain from index 0; later steps read values that earlier steps assign. RunPerfSteps is a
 * separate runner that spaces actions 1200 ms apart and logs window state before each one. Every
 * test works on the shared Instance and static page fields, so the tests change the live nest that
 * users see.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Text;
using WinForms = System.Windows.Forms;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Nest;

// 首页窝
public sealed partial class NestWindow : WinForms.Form
{
    // 调试：弹出窝 → 点图钉固定 → 按住标题栏拖到屏幕中央
    public static void DebugPinTest(Action? done = null)
    {
        var nest = Instance;
        TakeStartSnapshot();
        var start = Point.Empty;
        var target = Point.Empty;
        // start and target are captured by reference, so the drag steps added below see the values
        // the third step assigns; those steps must run after it.
        var steps = new List<(int, Action)>
        {
            (0, () =>
            {
                PinLog("开始：" + nest.StateText());
                // The test clicks the pin, so it has to begin unpinned; otherwise the click would
                // unpin instead and the drag would test the wrong mode.
                if (NestCfg.NestPinned)
                {
                    NestCfg.NestPinned = false;
                    nest.SaveNestConfig();
                    PinLog("开始时是固定状态，先取消（测试准备）");
                }
                nest.ShowFromHotkey();
            }),
            (800, () =>
            {
                PinLog("弹出后：" + nest.StateText());
                var r = nest._pinHeaderRect;
                // Clicks the centre of _pinHeaderRect converted from client to screen coordinates,
                // because Cursor.Position and mouse_event work in screen space.
                nest.RealClickAt(nest.PointToScreen(new Point(r.X + r.Width / 2, r.Y + r.Height / 2)), 1);
            }),
            (800, () =>
            {
                PinLog("点图钉后：" + nest.StateText());
                start = nest.PointToScreen(new Point(nest.S(228), nest.S(35)));
                var wa = WinForms.Screen.FromControl(nest).WorkingArea;
                // The drop target is the centre of the working area of whichever screen holds the
                // nest, not the primary screen.
                target = new Point(wa.Left + wa.Width / 2, wa.Top + wa.Height / 2);
                WinForms.Cursor.Position = start;
                mouse_event(0x0002, 0, 0, 0, 0);   // 左键按下
            }),
        };
        for (int i = 1; i <= 8; i++)
        {
            // Copies the loop variable so each lambda keeps its own step number; the for variable
            // itself is shared across iterations.
            int k = i;
            // Moves the held cursor along a straight line in eight equal fractions. With
            // start.X=100 and target.X=900, step 1 gives 100+round(800*1/8.0)=200, and step 8
            // lands exactly on 900.
            steps.Add((40, () => WinForms.Cursor.Position = new Point(
                start.X + (int)Math.Round((target.X - start.X) * k / 8.0),
                start.Y + (int)Math.Round((target.Y - start.Y) * k / 8.0))));
        }
        steps.Add((80, () => mouse_event(0x0004, 0, 0, 0, 0)));   // 左键抬起
        steps.Add((900, () =>
        {
            PinLog("拖动后：" + nest.StateText());
            done?.Invoke();
        }));
        RunChain(steps, 0);
    }

    // 调试：依次切换两套皮肤，在收藏页和小框页各截一张图，最后切回原皮肤
    public static void DebugSkinTest(Action<string>? shot = null)
    {
        var nest = Instance;
        // The skin key and accent are read before any change so the last steps can restore them;
        // the accent stays the same while the skin changes.
        string startKey = GeniusSkins.Current.Key;
        string startAccent = GeniusSkins.AccentHex;
        RunChain(new List<(int, Action)>
        {
            (0, () =>
            {
                PinLog($"2.42b 皮肤测试开始：皮肤={startKey} 强调色={startAccent} | " + nest.StateText());
                if (!nest.Visible) nest.ShowFromHotkey();
            }),
            (900, () =>
            {
                // Each skin is paired with a switch back to the favourites page, and later the
                // boxes page, so every screenshot is taken after a fresh layout.
                GeniusSkins.Set("breathe", startAccent);
                DebugShowFavTab();
            }),
            (700, () => shot?.Invoke("snapshot_nest_skin_breathe_fav.png")),
            (200, () => DebugShowBoxesTab()),
            (700, () => shot?.Invoke("snapshot_nest_skin_breathe_boxes.png")),
            (200, () =>
            {
                GeniusSkins.Set("mint", startAccent);
                DebugShowFavTab();
            }),
            (700, () => shot?.Invoke("snapshot_nest_skin_mint_fav.png")),
            (200, () => DebugShowBoxesTab()),
            (700, () => shot?.Invoke("snapshot_nest_skin_mint_boxes.png")),
            (200, () =>
            {
                GeniusSkins.Set(startKey, startAccent);
                PinLog("2.42b 皮肤已切回 " + startKey);
            }),
            (400, () =>
            {
                nest.HideNestNow();
                PinLog("2.42b 皮肤测试结束：" + nest.StateText() + " 皮肤=" + GeniusSkins.Current.Key);
            }),
        }, 0);
    }

    // 调试用：模拟真实鼠标右键单击
    private static void RightClickAt(Point screen)
    {
        WinForms.Cursor.Position = screen;
        mouse_event(0x0008, 0, 0, 0, 0);   // 右键按下
        mouse_event(0x0010, 0, 0, 0, 0);   // 右键抬起
    }

    // 调试：模拟真实鼠标点击文件夹卡片空白 / 标题 / 外面，记录每步之后文件夹是否仍打开
    public static void DebugFolderClickTest()
    {
        var nest = Instance;
        // The folder control is captured once at the start; every step reads IsOpen from this same
        // object.
        var folder = nest._folder;
        RunChain(new List<(int, Action)>
        {
            (0, () => { PinLog("2.42b 卡片点击测试开始：" + nest.StateText()); if (!nest.Visible) nest.ShowFromHotkey(); }),
            (900, () => DebugOpenFirstFolder()),
            (1000, () => nest.RealClickAt(folder.PointToScreen(folder.DebugFindCardBlank()), 1)),
            (600, () => PinLog($"A 左键单击卡片空白后 open={folder.IsOpen}（应为 True）")),
            (100, () => RightClickAt(folder.PointToScreen(folder.DebugFindCardBlank()))),
            (900, () => PinLog($"B 右键卡片空白后 open={folder.IsOpen}（应为 False）")),
            (300, () => DebugOpenFirstFolder()),
            (900, () => nest.RealClickAt(folder.PointToScreen(folder.DebugOutsidePoint()), 1)),
            (900, () => PinLog($"C 左键卡片外面后 open={folder.IsOpen}（应为 False）")),
            (300, () => DebugOpenFirstFolder()),
            (900, () => RightClickAt(folder.PointToScreen(folder.DebugTitleBoxCenter()))),
            (900, () => PinLog($"D 右键标题文字后 open={folder.IsOpen}（应为 False）")),
            (300, () => DebugOpenFirstFolder()),
            (900, () => nest.RealClickAt(folder.PointToScreen(folder.DebugTitleBoxCenter()), 1)),
            (700, () => PinLog($"E 左键单击标题文字后 open={folder.IsOpen}（应为 True）")),
            (200, () => RightClickAt(folder.PointToScreen(folder.DebugOutsidePoint()))),
            (900, () => PinLog($"F 右键卡片外面（收尾）后 open={folder.IsOpen}")),
            (100, () => PinLog("2.42b 卡片点击测试结束：" + nest.StateText())),
        }, 0);
    }

    // 调试：拖右下角把窝拉宽，再分别截小框页、文件夹、收藏页
    public static void DebugResizeTest(Action<string>? shot = null)
    {
        var nest = Instance;
        TakeStartSnapshot();
        var start = Point.Empty;
        var target = Point.Empty;
        var steps = new List<(int, Action)>
        {
            (0, () =>
            {
                PinLog("resize 开始：" + nest.StateText());
                // Resizing is tested on an unpinned nest, and the change is saved so the
                // configuration matches the window state.
                if (NestCfg.NestPinned)
                {
                    NestCfg.NestPinned = false;
                    nest.SaveNestConfig();
                }
                nest.ShowFromHotkey();
            }),
            (800, () =>
            {
                // Grabs a point 8 pixels inside the bottom-right corner, which the nest is
                // expected to treat as its resize handle.
                start = nest.PointToScreen(new Point(nest.Width - 8, nest.Height - 8));
                // Moves the corner by S(HeightDip) minus the current size on each axis. With Width
                // 400 and S(HeightDip) 600, target.X is start.X+200, so a window that follows the
                // cursor ends 600 wide.
                target = new Point(start.X + nest.S(HeightDip) - nest.Width, start.Y + nest.S(HeightDip) - nest.Height);
                WinForms.Cursor.Position = start;
                mouse_event(0x0002, 0, 0, 0, 0);   // 左键按下
            }),
        };
        for (int i = 1; i <= 8; i++)
        {
            int k = i;
            steps.Add((40, () => WinForms.Cursor.Position = new Point(
                start.X + (int)Math.Round((target.X - start.X) * k / 8.0),
                start.Y + (int)Math.Round((target.Y - start.Y) * k / 8.0))));
        }
        steps.Add((80, () => mouse_event(0x0004, 0, 0, 0, 0)));   // 左键抬起
        steps.Add((900, () => PinLog("拉伸后：" + nest.StateText())));
        steps.Add((300, () => DebugShowBoxesTab()));
        // The longer waits before screenshots give the layout and folder animation time to settle
        // after the resize.
        steps.Add((1200, () =>
        {
            shot?.Invoke("snapshot_nest_wide_boxes.png");
            DebugOpenFirstFolder();
        }));
        steps.Add((1600, () => shot?.Invoke("snapshot_nest_wide_folder.png")));
        steps.Add((300, () => DebugCloseFolder()));
        steps.Add((600, () => DebugShowFavTab()));
        steps.Add((1200, () => shot?.Invoke("snapshot_nest_wide_fav.png")));
        steps.Add((300, () => PinLog("resize 结束：" + nest.StateText())));
        RunChain(steps, 0);
    }

    // 调试：若处于固定状态则取消固定
    public static void DebugUnpinTest(Action? done = null)
    {
        var nest = Instance;
        TakeStartSnapshot();
        RunChain(new List<(int, Action)>
        {
            (0, () =>
            {
                PinLog("取消固定前：" + nest.StateText());
                // The pin is toggled only when the mode is Pinned, so an unpinned nest stays as it
                // is.
                if (nest._mode == NestMode.Pinned) nest.TogglePin();
            }),
            (700, () =>
            {
                PinLog("取消固定后：" + nest.StateText());
                done?.Invoke();
            }),
        }, 0);
    }

    /// <summary>
    /// WinForms reads this when the form is shown; while _noActivateNext is true, the nest appears
    /// without taking focus.
    /// </summary>
    protected override bool ShowWithoutActivation => _noActivateNext;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // 圆角（2.45）
        if (IsWin11)
        {
            var pref = 2;
            // Any failure of the DWM call is swallowed, so window creation goes on with square
            // corners.
            try { NestNative.DwmSetWindowAttribute(Handle, NestNative.DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, 4); } catch { }
        }
        // NestChrome is built only once, but its values are lambdas, so scale, colours and dark
        // mode are read fresh on every use.
        _chrome ??= new NestChrome(this,
            () => S(NestTokens.CornerRadius),
            (x, y) => BaseColorAt(x, y),
            () => NestTokens.PanelBorder,
            () => NestTokens.Dark,
            () => S(100) / 100.0);
        // A window region belongs to a handle, so it is applied again each time a handle is
        // created.
        _chrome.ApplyRegion();
    }

    protected override WinForms.CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // 去掉标题栏、系统菜单、可调边框和最小化/最大化按钮，改为弹出窗口
            cp.Style &= ~0x00CF0000;
            cp.Style |= unchecked((int)0x80000000);
            return cp;
        }
    }

    private void OnStoreChanged()
    {
        if (IsDisposed) return;
        // BeginInvoke needs a handle, so calls from a worker thread are marshalled only once the
        // handle exists; calls on the UI thread reload and lay out directly.
        if (IsHandleCreated && InvokeRequired)
            BeginInvoke(new Action(() => { ReloadData(); UpdateLayoutAndSize(null); }));
        else if (!InvokeRequired) { ReloadData(); UpdateLayoutAndSize(null); }
    }

    // 后台预热：建窗口句柄 + 填充内容（完全在可见区域之外，不闪）
    public static void Prewarm()
    {
        try
        {
            var nest = Instance;
            // Reading Handle forces the native window to be created without showing it.
            if (!nest.IsHandleCreated) { var _ = nest.Handle; }
            nest.Location = new Point(-10000, -10000);
            nest.UpdateLayoutAndSize();
            if (NestCfg.NestPinned)
            {
                // When the config says pinned, the page fields are set to favourites before the
                // pinned window is shown, so it opens on that page.
                _showBoxes = false;
                _page = NestPage.Fav;
                nest.ShowPinnedIfConfigured(silent: true);
            }
        }
        catch { }
    }

    // 调试：切到「最近文件」页并请求加载
    public static void DebugShowFilesTab()
    {
        var nest = Instance;
        // _recentKind selects the recent list shown; it is set before showing so the first layout
        // already uses it.
        _recentKind = 1;
        if (!nest.Visible) nest.ShowFromHotkey();
        nest.RequestRecentFiles(true);
        nest.ReloadData();
        nest.UpdateLayoutAndSize();
    }

    // 调试：切到「最近程序」页并请求加载（返回是否刚弹出）
    public static bool DebugShowProgramsTab()
    {
        var nest = Instance;
        _recentKind = 2;
        // fresh records whether this call opened the window, so the caller knows whether the nest
        // was already up.
        bool fresh = !nest.Visible;
        if (fresh) nest.ShowFromHotkey();
        nest.RequestRecentPrograms(true);
        nest.ReloadData();
        nest.UpdateLayoutAndSize();
        return fresh;
    }

    // 调试：把小框悬浮面板的状态写入日志，并用 PrintWindow 把它截成 PNG
    public static void DebugLogFlyout(string logPath)
    {
        var nest = Instance;
        var tile = nest._flyoutTile;
        var sb = new StringBuilder();
        // Writes '(none)' when no flyout tile is set, and only this and the nest line are logged
        // in that case.
        sb.AppendLine($"listCount={nest._boxList.Count} flyoutTile={tile?.Config.Title ?? "(none)"}");
        sb.AppendLine($"nest bounds={nest.Bounds} visible={nest.Visible} nestEdge={ConfigurationService.CurrentConfig.NestEdge}");
        if (tile != null)
        {
            sb.AppendLine($"flyoutShown={tile.IsFlyoutShown} cfgXY=({tile.Config.X},{tile.Config.Y}) cfgWH=({tile.Config.Width},{tile.Config.Height}) inNest={tile.IsInNest} edgeHidden={tile.Config.EdgeHidden}");
            sb.AppendLine($"hwnd={tile.Hwnd} winVisible={DbgIsWindowVisible(tile.Hwnd)}");
            if (DbgGetWindowRect(tile.Hwnd, out var wr))
            {
                sb.AppendLine($"winRect=({wr.Left},{wr.Top})-({wr.Right},{wr.Bottom})");
                // PrintWindow 像素
                try
                {
                    // Both sides are clamped to at least 1, because Bitmap rejects a zero width or
                    // height.
                    int pw = Math.Max(1, wr.Right - wr.Left), ph = Math.Max(1, wr.Bottom - wr.Top);
                    using var bmp = new Bitmap(pw, ph, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (var g = Graphics.FromImage(bmp))
                    {
                        var hdc = g.GetHdc();
                        try
                        {
                            DbgPrintWindow(tile.Hwnd, hdc, 2);   // PW_RENDERFULLCONTENT
                        }
                        finally { g.ReleaseHdc(hdc); }
                    }
                    // The PNG goes into the log file's folder; if logPath has no directory part,
                    // the relative file name resolves against the current directory.
                    bmp.Save(Path.Combine(Path.GetDirectoryName(logPath) ?? "", "snapshot_box_flyout.png"), System.Drawing.Imaging.ImageFormat.Png);
                    sb.AppendLine("printwindow saved");
                }
                catch (Exception ex) { sb.AppendLine("printwindow failed: " + ex.Message); }
            }
            int ex2 = DbgGetWindowLong(tile.Hwnd, -20);   // GWL_EXSTYLE
            // Each flag is one bit tested in the extended style value that GetWindowLong returned.
            sb.AppendLine($"exStyle=0x{ex2:X8} layered={(ex2 & 0x80000) != 0} toolwindow={(ex2 & 0x80) != 0} noactivate={(ex2 & 0x8000000) != 0} topmost={(ex2 & 0x8) != 0}");
            sb.AppendLine($"owner={DbgGetWindow(tile.Hwnd, 4)} nestHandle={nest.Handle} foreground={DbgGetForeground()}");
            nint owner = DbgGetWindow(tile.Hwnd, 4);   // GW_OWNER
            sb.AppendLine($"sameOwnerAsNest={owner == nest.Handle}");
            if (DbgGetWindowRect(tile.Hwnd, out var wr2))
            {
                // Asks which window is on top at the flyout's centre, to show whether the flyout
                // is covered by another window.
                nint at = DbgWindowFromPoint(new DbgPoint { X = (wr2.Left + wr2.Right) / 2, Y = (wr2.Top + wr2.Bottom) / 2 });
                sb.AppendLine($"windowAtCenter={at} class={DbgClass(at)} isBoxItself={at == tile.Hwnd} isNest={at == nest.Handle}");
            }
            // DWMWA_CLOAKED
            int cloaked = 0; int hr = DbgDwmAttr(tile.Hwnd, 14, out cloaked, 4);
            sb.AppendLine($"dwmCloaked={cloaked} hr=0x{hr:X8}");
            sb.AppendLine($"nestClass={DbgClass(nest.Handle)} boxClass={DbgClass(tile.Hwnd)}");
        }
        try { File.WriteAllText(logPath, sb.ToString()); } catch { }
    }

    private static string DbgClass(nint h)
    {
        // The buffer holds 256 characters, so longer class names come back cut short.
        var sb = new StringBuilder(256);
        DbgGetClassName(h, sb, 256);
        return sb.ToString();
    }

    // 直接触发：弹出第一个小框的悬浮面板
    public static void DebugFlyoutFirstBox()
    {
        var nest = Instance;
        var tile = nest._boxList.TileAt(0);
        // Does nothing when there is no first tile.
        if (tile != null) nest.ShowBoxFlyout(tile);
    }

    // 调试用：返回窝及其周边（含小框悬浮面板）的屏幕包围盒
    public Rectangle DebugScreenArea()
    {
        // Widens the nest's bounds by S(480) on the left and right and S(20) above and below. With
        // Left=1000, Width=400 and S(480)=480, it spans X 520 to 1880.
        var union = Rectangle.Union(Bounds, new Rectangle(Left - S(480), Top - S(20), S(480) * 2 + Width, Height + S(40)));
        // 小框悬浮面板
        var ft = _flyoutTile;
        // Adds the flyout's window rect with a margin of S(12) on each side, but only when the
        // window rect can be read.
        if (ft != null && DbgGetWindowRect(ft.Hwnd, out var wr))
        {
            union = Rectangle.Union(union,
                Rectangle.FromLTRB(wr.Left - S(12), wr.Top - S(12), wr.Right + S(12), wr.Bottom + S(12)));
        }
        return union;
    }

    // ==== 2.24 调试钩子 ====
    // 整页打开第一个小框；menu 为 true 时再弹出「更多」菜单
    public static void DebugOpenFirstBoxPage(bool menu)
    {
        var nest = Instance;
        var tile = nest._boxList.TileAt(0);
        if (tile == null) return;
        nest.OpenBoxPage(tile, animate: false);
        // The More menu needs an open box page, so it is shown only after OpenBoxPage.
        if (menu) nest.ShowBoxMoreMenu();
    }

    private static void RunPerfSteps(List<Action> steps, int i)
    {
        // Stops at the end of the list, so an empty list schedules nothing.
        if (i >= steps.Count) return;
        // A new one-shot timer is made for each step and disposed in its own Tick, so no timer
        // stays alive between steps.
        var t = new WinForms.Timer { Interval = 1200 };
        t.Tick += (_, _) =>
        {
            t.Stop(); t.Dispose();
            var n = Instance;
            DebugLogLine($"step {i}: visible={n.Visible} fading={n._fadingOut} open={n._folder.IsOpen} active={n.ContainsFocus}");
            // A throwing step is logged and the chain still moves on to the next index.
            try { steps[i](); }
            catch (Exception ex) { DebugLogLine($"step {i}: {ex}"); }
            // Recursion schedules the next step only after this one has run, so steps never
            // overlap and each starts about 1200 ms after the previous one.
            RunPerfSteps(steps, i + 1);
        };
        t.Start();
    }

    // 性能测试：打开内容最多的文件夹，翻到第 2 页再翻回，关闭；共 3 遍
    public static void DebugRunPerf()
    {
        DebugShowBoxesTab();
        var steps = new List<Action>();
        // Builds twelve actions, four per pass; Instance is read when each action runs, not when
        // it is added.
        for (int rep = 0; rep < 3; rep++)
        {
            steps.Add(() => DebugOpenBiggestFolderPage(0));
            steps.Add(() => Instance._folder.DebugGoToPage(1));
            steps.Add(() => Instance._folder.DebugGoToPage(0));
            steps.Add(() => Instance.CloseFolder());
        }
        RunPerfSteps(steps, 0);
    }

    internal static void DebugLogLine(string s)
    {
        try
        {
            var p = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace"), "nest_debug.log");
            // Any I/O error, such as a missing folder, is swallowed so logging never interrupts a
            // test.
            File.AppendAllText(p, $"{DateTime.Now:HH:mm:ss.fff} {s}{Environment.NewLine}");
        }
        catch { }
    }

    // ==== 文件夹重命名定向测试（2.30）====
    // 打开第一个文件夹并执行重命名测试
    // 结果逐步写入 %LocalAppData%/ZenithWorkspace/nest_rename_test.log
    public static void DebugRunRenameTest()
    {
        var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace", "nest_rename_test.log");
        DebugShowBoxesTab();
        // The local function is passed to the folder's rename test so it can write timestamped
        // lines to this separate log.
        void Log(string s)
        {
            try { File.AppendAllText(logPath, $"{DateTime.Now:HH:mm:ss.fff} {s}{Environment.NewLine}"); } catch { }
        }
        RunPerfSteps(new List<Action>
        {
            // 打开第一个文件夹的页面
            () => DebugOpenFirstFolder(),
            () => Instance._folder.DebugRenameTest(Log),
        }, 0);
    }

    // 直接打开第一个小框的文件夹（不经悬停）
    public static void DebugOpenFirstFolder()
    {
        var nest = Instance;
        var tile = nest._boxList.TileAt(0);
        if (tile != null) nest.OpenFolder(tile, animate: false);
    }

    // 打开当前所有小框里「里面内容最多」的那个文件夹的指定页
    public static void DebugOpenBiggestFolderPage(int page)
    {
        var nest = Instance;
        TileWindow? best = null; int bestN = -1;
        foreach (var t in NestBoxes.All())
        {
            int n = NestItems.Of(t)?.Count ?? 0;
            // Strict greater-than keeps the first box on a tie; since bestN starts at -1, even a
            // box with zero or null items can be chosen.
            if (n > bestN) { bestN = n; best = t; }
        }
        if (best == null) return;
        try
        {
            nest.OpenFolder(best, animate: false);
            nest._folder.DebugGoToPage(page);
        }
        catch (Exception ex) { DebugLogLine($"DebugOpenBiggestFolderPage({page}): {ex}"); }
    }

    public static void DebugCloseFolder()
    {
        Instance.CloseFolder();
    }

    public static void DebugCreateBox()
    {
        var nest = Instance;
        var tm = VelteRix.Prototype.WorkspaceManager.Current;
        if (tm == null) return;
        // The set of tiles from before creation lets the new tile be found as the first one
        // missing from it; if nothing new appears, _debugCreated becomes null.
        var before = new HashSet<TileWindow>(tm.Tiles);
        nest.CreateBoxInNest();
        nest._debugCreated = tm.Tiles.FirstOrDefault(t => !before.Contains(t));
        // Closes any box page or folder that creation opened, so later steps start from the plain
        // list.
        nest.CloseBoxPage(); nest.CloseFolderNow();
    }

    public static void DebugRenameCreated(string name)
    {
        Instance._debugCreated?.RenameFromNest(name);
    }

    public static void DebugDeleteBoxByTitle(string title)
    {
        var nest = Instance;
        var tm = VelteRix.Prototype.WorkspaceManager.Current;
        // Matches only boxes in the nest, by exact title; the first match is used, and a missing
        // workspace means nothing is deleted.
        var tile = tm?.Tiles.FirstOrDefault(t => t.Config.InNest && t.Config.Title == title);
        if (tile == null) return;
        // _openBox is cleared before deletion so the nest no longer points at the removed tile.
        if (nest._openBox == tile) nest._openBox = null;
        VelteRix.Prototype.WorkspaceManager.Current?.DeleteTile(tile);
        nest.ReloadBoxes();
        nest.Invalidate();
    }

    // 直接切到「小框」页并显示窗口
    public static void DebugShowBoxesTab()
    {
        var nest = Instance;
        // The static page fields are set before showing, so the first layout after ShowFromHotkey
        // already renders the boxes page.
        _showBoxes = true;
        _page = NestPage.Boxes;
        if (!nest.Visible) nest.ShowFromHotkey();
        // Activate is called only when the show left the window visible.
        if (nest.Visible) nest.Activate();
        if (nest._openBox != null) nest.CloseBoxPage();
        nest.CloseFolderNow();
        nest.ReloadData();
        nest.UpdateLayoutAndSize();
    }

    // 直接切回「收藏」页并显示窗口
    public static void DebugShowFavTab()
    {
        var nest = Instance;
        if (!nest.Visible) nest.ShowFromHotkey();
        if (nest.Visible) nest.Activate();
        if (nest._openBox != null) nest.CloseBoxPage();
        nest.CloseFolderNow();
        nest.SetPage(box: false);
        nest.ReloadData();
        nest.UpdateLayoutAndSize();
    }

    /// <summary>
    /// A window that is fading out counts as closed even while Visible is still true.
    /// </summary>
    public bool IsOpen => Visible && !_fadingOut;

    public bool IsPinnedOpen => IsOpen && _mode == NestMode.Pinned;

    public bool IsPopoverOpen => IsOpen && _mode != NestMode.Pinned;
}
