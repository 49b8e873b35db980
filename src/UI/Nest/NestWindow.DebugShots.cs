/*
 * Self-test and diagnostic entry points for the nest window, all driving the single shared
 * Instance. Each scenario builds a list of (Delay, Action) steps that show, pin, hide, switch
 * pages or change skins, logging state and timings as it goes, then hands the list to RunChain
 * starting at index 0. DebugFeel249, DebugFeelRound3, DebugFeelAudit and DebugAcceptance call
 * TakeStartSnapshot first; the first three also end with DebugRestoreStart, which writes the
 * captured settings back and restores visibility. DebugSizeDragTest keeps its own copy of the pin
 * settings instead. DebugScreenShot reads the live window handle through Win32 and DWM calls,
 * appends measurements to a frame log under local app data, and saves a PNG of the screen area
 * around the window.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using WinForms = System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Files;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>猫窝：弹出式收藏速览，收藏与收纳盒内容的只读速览。</summary>
public sealed partial class NestWindow : WinForms.Form
{
    /// <summary>猫窝自测：取消固定前后矩形是否一致、边缘弹出是否抢前台、快捷键打开，
    /// 以及打开耗时（无卡顿 / 第 3 帧卡顿 80ms）；收尾写回测试开始时的设置。</summary>
    public static void DebugFeel249(string dir)
    {
        // Every step closes over this instance and the locals below. Values such as r1 and
        // fgBefore are set by one step and read by a later one, so the steps must keep their
        // order.
        NestWindow inst = Instance;
        TakeStartSnapshot();
        var steps = new List<(int Delay, Action Run)>();
        // With no primary screen this falls back to a fixed 1920x1040 area. The edge pop-up later
        // aims at its vertical middle, for example Top 0 and Height 1040 give y 520.
        var wa = WinForms.Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1040);
        // Any edge setting other than "left" is treated as "right".
        string edge = NestCfg.NestEdge == "left" ? "left" : "right";
        Rectangle r1 = Rectangle.Empty, r2 = Rectangle.Empty;
        string fgBefore = "", fgAfter = "";

        // The first step unpins in config and hides, so every later step starts from popover mode
        // wherever the user left the window.
        steps.Add((0, () =>
        {
            FeelLog("== feel249 开始：" + inst.StateText());
            NestCfg.NestPinned = false;
            inst.HideNestNow();
        }));
        steps.Add((500, () => inst.ShowFromHotkey()));
        steps.Add((500, () =>
        {
            // r1 is taken right after pinning, and the next step compares it with the bounds after
            // TogglePin to check that unpinning leaves the rectangle unchanged.
            inst.PinHere(); r1 = inst.Bounds;
            FeelLog($"固定后 矩形={r1} 模式={inst._mode}");
        }));
        steps.Add((400, () =>
        {
            inst.TogglePin(); r2 = inst.Bounds;
            FeelLog($"[验收1] 取消固定前后矩形 前={r1} 后={r2} 完全一致={r1 == r2} 模式={inst._mode}");
        }));
        // The screenshot is taken while the unpin toast should be on screen; the next step logs
        // _toastOn and _toastText for the same moment.
        steps.Add((450, () => FeelShot(inst, dir, "snapshot_feel249_unpin_toast.png")));
        steps.Add((900, () =>
        {
            FeelLog($"[验收1] 提示胶囊 开={inst._toastOn} 文字={inst._toastText}");
            inst.HideNestNow();
        }));
        // The foreground window name is recorded before an edge show whose last argument is false.
        // The following step compares it with the name afterwards to see whether the nest took the
        // foreground.
        steps.Add((450, () => { fgBefore = FgName(); inst.ShowFromEdge(edge, wa.Top + wa.Height / 2, false); }));
        steps.Add((600, () =>
        {
            fgAfter = FgName();
            FeelLog($"[验收2] 边缘弹出(不激活) 边={edge} 可见={inst.Visible} 前台 前={fgBefore} 后={fgAfter} 前台是猫窝={GetForegroundWindow() == inst.Handle}");
            inst.HideNestNow();
        }));
        steps.Add((450, () => inst.ShowFromHotkey()));
        steps.Add((600, () =>
        {
            FeelLog($"[验收2] 快捷键打开 可见={inst.Visible} 前台={FgName()} 前台是猫窝={GetForegroundWindow() == inst.Handle}");
            inst.HideNestNow();
        }));

        // Hiding before each measured open makes every timing start from a hidden window.
        steps.Add((450, () => inst.HideNestNow()));
        AddMeasure(steps, "打开-无卡顿", () => inst.ShowFromHotkey(), 700);
        steps.Add((450, () => inst.HideNestNow()));
        // Setting _debugStallTick to 3 arms the stalled case named in the label. The next step
        // resets it to 0 so later opens are not affected.
        AddMeasure(steps, "打开-第3帧卡顿80ms", () => { inst._debugStallTick = 3; inst.ShowFromHotkey(); }, 700);
        steps.Add((0, () => inst._debugStallTick = 0));
        steps.Add((450, () => inst.HideNestNow()));
        // _debugStallTick is cleared again here before the settings are restored.
        steps.Add((500, () => { inst._debugStallTick = 0; DebugRestoreStart(); FeelLog("== feel249 结束，已写回测试开始时的设置：" + inst.StateText()); }));
        RunChain(steps, 0);
    }

    /// <summary>点收纳盒卡片的自测入口，用当前列表的第一张卡片点开（无数据时不动作）。</summary>
    private static void DebugOpenFirstBox(NestWindow inst)
    {
        // When the box list is empty, TileAt(0) yields null and nothing is opened.
        TileWindow? t = inst._boxList.TileAt(0);
        if (t is not null) inst.OpenFolder(t, false);
    }

    /// <summary>走一遍弹出/收起的完整链路。</summary>
    public static void DebugFeelRound3(string dir)
    {
        NestWindow inst = Instance;
        TakeStartSnapshot();
        var steps = new List<(int Delay, Action Run)>();

        // Starts unpinned, hidden and on the non-box page, so the first measured open is
        // comparable between runs.
        steps.Add((0, () =>
        {
            AuditLog("== feel3 开始（r3）：" + inst.StateText());
            NestCfg.NestPinned = false;
            inst.HideNestNow();
            inst.SetPage(false);
        }));
        steps.Add((450, () => inst.HideNestNow()));
        AddMeasure(steps, "r3-首次打开", () => inst.ShowFromHotkey(), 1600);
        AddMeasure(steps, "r3-切到收纳盒(预热后)", () => inst.SetPage(true), 400);
        // Hovering card 0 and then waiting through an empty step gives the hover warm-up time to
        // run. The next click is measured as the warmed case; hover is later reset to -1 so the
        // second click is measured without warm-up.
        steps.Add((0, () => inst._boxList.DebugSetHover(0)));
        steps.Add((400, () => { }));
        AddMeasure(steps, "r3-点卡片(悬停预热)", () => DebugOpenFirstBox(inst), 500);
        steps.Add((300, () => { inst.CloseFolderNow(); inst._boxList.DebugSetHover(-1); }));
        steps.Add((400, () => { }));
        AddMeasure(steps, "r3-点卡片(无预热)", () => DebugOpenFirstBox(inst), 500);
        steps.Add((300, () => inst.CloseFolderNow()));
        steps.Add((200, () => { inst.SetPage(false); inst.HideNestNow(); }));

        // 打开→收起 3 轮。
        for (int k = 0; k < 3; k++)
        {
            // Each of the three rounds hides, then measures one open and one close. No loop
            // variable is captured, so the lambdas need no copy.
            steps.Add((450, () => inst.HideNestNow()));
            AddMeasure(steps, "r3-打开(无卡顿)", () => inst.ShowFromHotkey(), 600);
            AddMeasure(steps, "r3-收起", () => inst.HideNestNow(), 400);
        }

        steps.Add((450, () => inst.HideNestNow()));
        AddMeasure(steps, "r3-打开(第3帧卡顿80ms)", () => { inst._debugStallTick = 3; inst.ShowFromHotkey(); }, 600);
        steps.Add((0, () => inst._debugStallTick = 0));
        steps.Add((400, () =>
        {
            inst._debugStallTick = 0;
            inst._boxList.DebugSetHover(-1);               // 别让悬停预热的定时器在回归设置时打断自测
            DebugRestoreStart();
            AuditLog("== feel3 结束，已写回测试开始时的设置：" + inst.StateText());
        }));
        RunChain(steps, 0);
    }

    public static void DebugFeelAudit(string dir)
    {
        NestWindow inst = Instance;
        TakeStartSnapshot();
        var steps = new List<(int Delay, Action Run)>();
        var wa = WinForms.Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1040);
        string edge = NestCfg.NestEdge == "left" ? "left" : "right";
        // The group list is taken once at the start, and a group-switch measurement is added only
        // when at least two groups exist.
        var groups = FavStore.GetGroups().ToList();
        // The active group is not among the fields DebugRestoreStart writes back, so it is put
        // back separately in the last step.
        string origGroup = inst._activeGroup;

        steps.Add((0, () => { AuditLog("== feelaudit 开始：" + inst.StateText()); NestCfg.NestPinned = false; inst.HideNestNow(); }));
        for (int round = 0; round < 5; round++)
        {
            // rr copies the round so each lambda sees its own value. Even rounds select groups[1]
            // and odd rounds groups[0], so the rounds alternate between the first two groups.
            int rr = round;
            steps.Add((450, () => inst.HideNestNow()));
            AddMeasure(steps, "快捷键打开", () => inst.ShowFromHotkey(), 600);
            AddMeasure(steps, "切到收纳盒", () => inst.SetPage(true), 300);
            AddMeasure(steps, "切回收藏", () => inst.SetPage(false), 300);
            // After the group changes, the data is reloaded, the layout recomputed and the window
            // invalidated so the switch shows up within the measured action.
            if (groups.Count >= 2) AddMeasure(steps, "切换分组", () => { inst._activeGroup = groups[rr % 2 == 0 ? 1 : 0]; inst.ReloadData(); inst.UpdateLayoutAndSize(); inst.Invalidate(); }, 300);
            steps.Add((0, () => DebugShowBoxesTab()));
            AddMeasure(steps, "打开收纳盒卡片", () => DebugOpenFirstFolder(), 500);
            steps.Add((300, () => DebugCloseFolder()));
            steps.Add((0, () => DebugShowFavTab()));
            steps.Add((300, () => inst.HideNestNow()));
            AddMeasure(steps, "收起", () => inst.HideNestNow(), 400);
            AddMeasure(steps, "边缘弹出(不激活)", () => inst.ShowFromEdge(edge, wa.Top + wa.Height / 2, false), 600);
            steps.Add((300, () => inst.HideNestNow()));
            AddMeasure(steps, "任务栏打开", () => inst.ShowFromTaskbar(wa.Left + wa.Width / 2, wa.Bottom - 4), 600);
            steps.Add((300, () => inst.HideNestNow()));
        }
        steps.Add((400, () => { inst._activeGroup = origGroup; DebugRestoreStart(); AuditLog("== feelaudit 结束，已写回测试开始时的设置：" + inst.StateText()); }));
        RunChain(steps, 0);
    }

    /// <summary>猫窝自测收尾：按测试开始时记下的快照写回配置，再按原来的可见 / 固定状态重新显示或收起。</summary>
    public static void DebugRestoreStart()
    {
        NestWindow inst = Instance;
        // Without a snapshot there is nothing to restore; the call only logs and returns.
        if (_startSnap is null)
        {
            PinLog("恢复：没有开始快照");
            return;
        }
        var snap = _startSnap.Value;
        // The snapshot is cleared before use, so a second call logs the missing-snapshot message
        // instead of applying the same values again.
        _startSnap = null;
        var cfg = NestCfg;
        cfg.NestPopWidthDip = snap.PopW;
        cfg.NestPopHeightDip = snap.PopH;
        cfg.NestPinWidthDip = snap.PinW;
        cfg.NestPinHeightDip = snap.PinH;
        cfg.NestPinXDip = snap.PinX;
        cfg.NestPinYDip = snap.PinY;
        cfg.NestPinScreen = snap.Screen;
        cfg.NestPinned = snap.Pinned;          // 生效态最后落定
        // The restored config is saved before any window change below.
        inst.SaveNestConfig();
        // There are three outcomes. Visible and pinned at start reshows it pinned. Visible and
        // unpinned reopens it as a popover. Hidden at start but visible now forces popover mode
        // and hides it. Hidden both then and now leaves the window alone.
        if (snap.Visible)
        {
            if (snap.Pinned) inst.ShowPinnedIfConfigured(true);
            else { inst.EnterMode(NestMode.Popover); inst.ShowFromHotkey(); }
        }
        else if (inst.Visible) { inst.EnterMode(NestMode.Popover); inst.HideNestNow(); }
        PinLog("恢复到测试开始状态：" + inst.StateText());
    }

    /// <summary>代办可能在进度写盘或分类清理后变化；只有清单正在屏幕上时才刷新。</summary>
    internal void ReloadTodoPage()
    {
        try { if (_todoPage is { Visible: true }) _todoPage.Reload(); } catch { }
    }

    /// <summary>开搜索，可带一段起始文字（自测用）。</summary>
    public static void DebugTypeSearch(string text)
    {
        NestWindow inst = Instance;
        inst.OpenSearch(text);
    }

    /// <summary>拉伸回归自测：把猫窝固定显示后，用合成鼠标事件从右下角向右下拖一段，
    /// 日志里记下拉伸前后的尺寸并截图；最后写回原来的配置。</summary>
    public static void DebugSizeDragTest(string dir)
    {
        NestWindow inst = Instance;
        VelteRix.Prototype.Storage.ZenithConfig cfg = NestCfg;
        // These values are captured when the method is called, not when a step runs, so the final
        // step restores the settings as they were before the drag began.
        int w0 = cfg.NestPinWidthDip, h0 = cfg.NestPinHeightDip, x0 = cfg.NestPinXDip, y0 = cfg.NestPinYDip;
        bool p0 = cfg.NestPinned; string s0 = cfg.NestPinScreen;               // 恢复用的快照，原样捏住
        Point sp = Point.Empty, tg = Point.Empty; Size before = Size.Empty;
        // The first step makes the window pinned and visible. The second moves it 80 px in from
        // the right and top of its screen's working area. The third records the size and presses
        // the left button 8 px inside the bottom-right corner.
        var steps = new List<(int Delay, Action Run)>
        {
            (0, () => { PinLog("nestdrag 开始：" + inst.StateText()); if (!inst.Visible || inst._mode != NestMode.Pinned) { inst.HideNestNow(); inst.DebugShowPinnedNow(); } }),
            (900, () => { Rectangle wa = WinForms.Screen.FromControl(inst).WorkingArea; inst.Location = new Point(wa.Right - inst.Width - 80, wa.Top + 80); }),
            (300, () =>
            {
                before = inst.Size;
                sp = inst.PointToScreen(new Point(inst.Width - 8, inst.Height - 8));
                // The drag target lies 150 px right of and 120 px below the press point.
                tg = new Point(sp.X + 150, sp.Y + 120);
                WinForms.Cursor.Position = sp;
                mouse_event(0x0002, 0, 0, 0, System.UIntPtr.Zero);   // LEFTDOWN
            }),
        };
        for (int k = 1; k <= 8; k++)
        {
            int kk = k;
            // The eight moves interpolate linearly, with move kk at kk/8 of the way. For example,
            // kk=4 places the cursor at sp+(75,60) and kk=8 reaches tg exactly; kk copies k so
            // each lambda keeps its own fraction.
            steps.Add((40, () => WinForms.Cursor.Position = new Point(sp.X + (int)Math.Round((tg.X - sp.X) * kk / 8.0), sp.Y + (int)Math.Round((tg.Y - sp.Y) * kk / 8.0))));
        }
        // The button is released only after the last move.
        steps.Add((80, () => mouse_event(0x0004, 0, 0, 0, System.UIntPtr.Zero)));   // LEFTUP
        steps.Add((900, () => { PinLog($"nestdrag 拉伸前尺寸={before} 拉伸后尺寸={inst.Size}"); DebugScreenShot(dir, "drag_after"); }));
        steps.Add((300, () =>
        {
            cfg.NestPinWidthDip = w0; cfg.NestPinHeightDip = h0; cfg.NestPinXDip = x0; cfg.NestPinYDip = y0;
            cfg.NestPinned = p0; cfg.NestPinScreen = s0;
            inst.SaveNestConfig();
            inst.HideNestNow();
            // The window is reshown pinned only if it was pinned at the start; otherwise it stays
            // hidden.
            if (p0) inst.ShowPinnedIfConfigured(true);
            PinLog("nestdrag 配置写回：" + inst.StateText());
        }));
        RunChain(steps, 0);
    }

    /// <summary>立刻把猫窝当“已固定”定位并显示（自测专用：<see cref="DebugScreenShot"/> 只取当前事实，不会替它翻转模式）。</summary>
    public void DebugShowPinnedNow()
    {
        // Uses the screen whose DeviceName matches the saved pin screen, falling back to the
        // primary screen when none matches.
        WinForms.Screen? sc = WinForms.Screen.AllScreens.FirstOrDefault(s => s.DeviceName == NestCfg.NestPinScreen)
                              ?? WinForms.Screen.PrimaryScreen;
        EnterMode(NestMode.Pinned);
        UpdateLayoutAndSize(sc);
        PresentPanel(PinnedLocation(sc!), 0, S(13), "", true);
    }

    /// <summary>立刻把猫窝当“未固定”显示在光标所在的屏幕上（自测用）。</summary>
    public void DebugShowPopoverNow()
    {
        EnterMode(NestMode.Popover);
        WinForms.Screen sc = WinForms.Screen.FromPoint(WinForms.Cursor.Position);
        Rectangle wa = sc.WorkingArea;
        UpdateLayoutAndSize(sc);
        // Centres the panel horizontally and puts its middle at 60% of the working height, for
        // example Top 0, height 1000 and panel 400 give py 400. The clamps then keep an S(8)
        // margin; a panel wider than the area minus margins ends up pinned to the left margin,
        // because Max wins.
        int px = wa.Left + (wa.Width - Width) / 2;
        int py = wa.Top + (int)(wa.Height * 0.6) - Height / 2;                  // 面板垂直中线约在屏高 60% 处
        px = Math.Max(wa.Left + S(8), Math.Min(px, wa.Right - Width - S(8)));
        py = Math.Max(wa.Top + S(8), Math.Min(py, wa.Bottom - Height - S(8)));
        PresentPanel(new Point(px, py), 0, S(13), "", true);
    }

    /// <summary>自测收尾：收掉浮动搜索框。</summary>
    public static void DebugCloseSearch()
    {
        NestWindow inst = Instance;
        // CloseSearch is called only while a search is open.
        if (inst._searching)
            inst.CloseSearch();
    }

    /// <summary>猫窝皮肤配色自测：依次切浅色、深色皮肤，打开猫窝逐像素取色写日志并截图，
    /// 最后写回起始皮肤与强调色。</summary>
    public static void DebugAcceptance(string dir)
    {
        NestWindow inst = Instance;
        TakeStartSnapshot();
        // The skin key and accent are captured before any change so the last step can write them
        // back.
        string startKey = GeniusSkins.Current.Key, startAccent = GeniusSkins.AccentHex;
        var steps = new List<(int Delay, Action Run)>();
        steps.Add((0, () =>
        {
            PinLog($"皮肤配色验收开始：起始皮肤={startKey} 起始强调色={startAccent}（完成后写回，色盘叶签另验）| {inst.StateText()}");
            inst.HideNestNow();
        }));
        // Light and then dark are applied before opening, so the first probe measures the dark
        // skin.
        steps.Add((400, () => GeniusSkins.ApplyAndSave("light")));
        steps.Add((300, () => GeniusSkins.ApplyAndSave("dark")));
        steps.Add((900, () => inst.ShowFromHotkey()));
        steps.Add((900, () => DebugProbe(inst, "dark")));
        // Switches to light while the window is open; Refresh forces a repaint before the pixels
        // are probed.
        steps.Add((900, () => { GeniusSkins.ApplyAndSave("light"); inst.Refresh(); DebugProbe(inst, "light"); }));
        steps.Add((900, () => DebugScreenShot(dir, "classic_light")));
        steps.Add((300, () =>
        {
            GeniusSkins.ApplyAndSave(startKey);
            // The accent is restored only if one was set at the start.
            if (!string.IsNullOrEmpty(startAccent)) GeniusSkins.SetAccentAndSave(startAccent!);
            inst.HideNestNow();
            PinLog($"皮肤配色验收结束：皮肤恢复={GeniusSkins.Current.Key} 强调色恢复={GeniusSkins.AccentHex}");
        }));
        RunChain(steps, 0);
    }

    /// <summary>取证日志的路径（本地应用数据目录下）。</summary>
    private static string FrameLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenithWorkspace", "nest_frame.log");

    private static void FrameLog(string s)
    {
        // Each line is prefixed with an HH:mm:ss.fff timestamp; a failed write is silently
        // dropped.
        try { File.AppendAllText(FrameLogPath, $"{DateTime.Now:HH:mm:ss.fff} {s}{Environment.NewLine}"); }
        catch { }
    }

    /// <summary>自测：打开猫窝主菜单。</summary>
    public static void DebugMainMenu()
    {
        Instance.ShowMainMenu();
    }

    /// <summary>切到第 n 页（0..3），900ms 后截图取证；自测前没打开的话截完再收起。</summary>
    internal static void DebugPageShot(int n, string dir)
    {
        NestWindow inst = Instance;
        // opened is true only when the window was hidden on entry, and only then is it hidden
        // again after the screenshot.
        bool opened = !inst.Visible;                 // 自测前未开则截图后收起
        if (!inst.Visible) inst.ShowFromHotkey();
        if (inst.Visible) inst.Activate();           // 取证前先顶前台
        // Any open box page is closed first so the requested page is what gets shown.
        if (inst._openBox is not null) inst.CloseBoxPage();
        // The page index is clamped to 0..3, so n=7 shows page 3, but the screenshot name still
        // uses the raw n ("page7").
        inst.SetPage((NestWindow.NestPage)Math.Clamp(n, 0, 3));
        var t = new WinForms.Timer { Interval = 900 };
        // The timer stops and disposes itself on its first tick, so it fires once; the screenshot
        // and the hide are each guarded separately.
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); try { DebugScreenShot(dir, "page" + n); } catch { } if (opened) { try { inst.HideNestNow(); } catch { } } };
        t.Start();
    }

    /// <summary>取证截图：按猫窝窗口的屏幕矩形（外扩 21px，右键菜单开着时一并框进）直接读屏幕像素存成 PNG，
    /// 并把顶部命中测试、窗口矩形、客户区、DWM 外框、窗口样式、左右内缘取色与布局位置写进取证日志。</summary>
    public static void DebugScreenShot(string dir, string name)
    {
        NestWindow? inst = _instance;
        // Logs and returns without a screenshot when the window is missing, disposed or has no
        // handle yet.
        if (inst is null || inst.IsDisposed || !inst.IsHandleCreated) { FrameLog($"[{name}] 猫窝还没有创建，没有截图"); return; }
        // _rowLogOn is on only for the length of this Refresh, and the finally block turns it off
        // even if Refresh throws.
        _rowLogOn = true;
        try { inst.Refresh(); } finally { _rowLogOn = false; }   // 截图前补一帧最新的绘制
        nint inspectedHwnd = inst.Handle;
        // The client rectangle is in client coordinates, so its origin and bottom-right corner are
        // converted to screen points, making the four-side differences against the window
        // rectangle meaningful.
        GetWindowRect(inspectedHwnd, out NestRect r);
        GetClientRect(inspectedHwnd, out NestRect c0);
        var tc = new NestPoint { x = 0, y = 0 };
        ClientToScreen(inspectedHwnd, ref tc);
        var cp0 = new NestPoint { x = c0.right, y = c0.bottom };
        ClientToScreen(inspectedHwnd, ref cp0);
        // dh is the call's HRESULT, logged in hex next to the returned bounds.
        int dh = DwmGetWindowAttribute(inspectedHwnd, 9, out NestRect db,      // DWMWA_EXTENDED_FRAME_BOUNDS
                                       Marshal.SizeOf<NestRect>());
        nint style = GetWindowLongPtrNest(inspectedHwnd, -16);                  // GWL_STYLE
        nint exStyle = GetWindowLongPtrNest(inspectedHwnd, -20);                // GWL_EXSTYLE
        var rc = new Rectangle(r.left, r.top, r.right - r.left, r.bottom - r.top);
        // Probe point is 10 pixels below the window's top edge, at the horizontal middle, as the
        // log text ("10px") says.
        var pt = new NestPoint { x = r.left + rc.Width / 2, y = r.top + 10 };   // 窗口顶部 10 px 处
        nint whFromPoint = WindowFromPoint(pt);
        // ChildWindowFromPoint receives the probe point shifted by the window's top-left corner.
        nint childFromPoint = ChildWindowFromPoint(inspectedHwnd, new NestPoint { x = pt.x - r.left, y = pt.y - r.top });
        FrameLog($"[{name}] 顶部10px处 WindowFromPoint={DbgClass(whFromPoint)} 是猫窝本身={whFromPoint == inspectedHwnd} ChildWindowFromPoint={DbgClass(childFromPoint)} 子控件={childFromPoint != IntPtr.Zero && childFromPoint != inspectedHwnd}");
        FrameLog($"[{name}] visible={inst.Visible} mode={inst._mode} cfg固定={NestCfg.NestPinned} 屏={NestCfg.NestPinScreen}");
        FrameLog($"[{name}] GetWindowRect=({r.left},{r.top})-({r.right},{r.bottom}) 尺寸={rc.Width}x{rc.Height}");
        FrameLog($"[{name}] 客户区(屏幕坐标)=({tc.x},{tc.y})-({cp0.x},{cp0.y}) 尺寸={cp0.x - tc.x}x{cp0.y - tc.y}");
        FrameLog($"[{name}] 四边差 左={tc.x - r.left} 上={tc.y - r.top} 右={r.right - cp0.x} 下={r.bottom - cp0.y}（都为 0 = 窗口即客户区）");
        FrameLog($"[{name}] DWMWA_EXTENDED_FRAME_BOUNDS hr=0x{dh:X} =({db.left},{db.top})-({db.right},{db.bottom})");
        FrameLog($"[{name}] GWL_STYLE=0x{style.ToInt64():X8} GWL_EXSTYLE=0x{exStyle.ToInt64():X8}");
        try
        {
            // The capture area is the window rectangle grown by 21 px on each side, for example a
            // 400x600 window at (100,100) becomes 442x642 at (79,79).
            var region = Rectangle.Inflate(rc, 21, 21);
            // Each visible form whose type name is GeniusMenuWindow is merged into the area with a
            // 6 px margin.
            foreach (WinForms.Form f in WinForms.Application.OpenForms)
                if (f.GetType().Name == "GeniusMenuWindow" && f.Visible)        // 真实屏幕截图可把右键菜单一并取走取证
                    region = Rectangle.Union(region, Rectangle.Inflate(f.Bounds, 6, 6));
            using (var full = new Bitmap(region.Width, region.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(full))
                    g.CopyFromScreen(region.Location, Point.Empty, region.Size);
                // uScale is the pixel-per-dip factor derived from S(100), for example S(100)=150
                // gives 1.5, so 300 px logs as 200 dip.
                double uScale = inst.S(100) / 100.0;                             // 按当前缩放把像素换算回 dip
                int ToDip(int v) => (int)Math.Round(v / uScale);
                // Bitmap coordinates are offset by the area's origin. Without a menu,
                // rc.X-region.X is 21, so the left sample sits at x 26, 5 px inside the window;
                // the right sample is 6 px inside the right edge, and both are at mid-height.
                System.Drawing.Color colStripe = full.GetPixel(
                    rc.X - region.X + 5, rc.Y - region.Y + rc.Height / 2);      // 左内缘
                System.Drawing.Color colEdge = full.GetPixel(
                    rc.X - region.X + rc.Width - 6, rc.Y - region.Y + rc.Height / 2); // 右内缘
                FrameLog($"[{name}] 面板取色 左内缘=RGB({colStripe.R},{colStripe.G},{colStripe.B}) 右内缘=RGB({colEdge.R},{colEdge.G},{colEdge.B}) 猫窝深色={NestTokens.Dark} 系统深色={FinderTheme.Dark} 皮肤={GeniusSkins.Current.Key}");
                FrameLog($"[{name}] 布局dip：工具栏 {ToDip(inst._menuRect.Top)}..{ToDip(inst._menuRect.Bottom)} 🔍x={ToDip(inst._searchBtnRect.Left)} 分组行 {ToDip(inst._tabContainer.Top)}..{ToDip(inst._tabContainer.Bottom)} 收藏网格顶 {ToDip(inst._gridY)} 最近标题顶 {ToDip(inst._recentTitleY)} 列表顶 {ToDip(inst._listY)} 列表底 {ToDip(inst._listRect.Bottom)} 列表内容高 {ToDip(inst._rowsContentH)}");
                // Files are named snapshot_nest_screen_ followed by the given name, so a repeated
                // name overwrites the earlier PNG.
                string file = Path.Combine(dir, "snapshot_nest_screen_" + name + ".png");
                full.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                FrameLog($"[{name}] 真实屏幕截图 {region} -> {file}");
            }
        }
        catch (Exception ex) { FrameLog($"[{name}] 截图失败：" + ex.Message); }
    }
}
