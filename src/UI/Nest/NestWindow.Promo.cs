using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>猫窝：宣传图渲染入口与两条验收脚本（2.42b 边缘拖动、2.43 外观）。</summary>
public sealed partial class NestWindow : Form
{
    /// <summary>宣传图前记下跨实例共享的页面状态（哪一页、是否收纳盒、最近的分段）。</summary>
    internal static (NestPage Page, bool Boxes, int RecentKind) PromoSaveState() => (_page, _showBoxes, _recentKind);

    /// <summary>
    /// Restores the static page fields that PromoSaveState captured. They are shared by every
    /// instance, so a capture would otherwise leave the singleton on the promo page.
    /// </summary>
    internal static void PromoRestoreState((NestPage Page, bool Boxes, int RecentKind) s)
    {
        _page = s.Page;
        _showBoxes = s.Boxes;
        _recentKind = s.RecentKind;
    }

    /// <summary>宣传用的独立猫窝：不占单例、放在屏幕外，尺寸不受工作区限制。</summary>
    internal static NestWindow PromoCreate()
    {
        // Built with the private constructor, not through Instance, so the singleton stays as it
        // is. The caller must end it with PromoClose.
        var w = new NestWindow { _promo = true };
        w.CreateControl();
        // Reading Handle forces the window handle to exist before the first Show, Refresh or
        // DrawToBitmap.
        _ = w.Handle;
        w.Location = new Point(-30000, -30000);
        return w;
    }

    /// <summary>按 mode（0 常用 / 1 收纳盒 / 2 待办 / 3 最近）摆好页面，以 scale 倍渲染一帧。</summary>
    internal Bitmap PromoCapture(int mode, int scale)
    {
        // _promoScale is static and DebugUiScale checks it first, so every S() call during the
        // capture uses this factor. The finally block clears it even if rendering throws.
        _promoScale = scale;
        try
        {
            _page = mode switch { 1 => NestPage.Boxes, 2 => NestPage.Todo, 3 => NestPage.Recent, _ => NestPage.Fav };
            _showBoxes = mode == 1;
            EnterMode(NestMode.Popover);
            if (_searching) CloseSearch();
            _pageScroll.Reset();
            ReloadData();
            // Layout is computed before Show so the off-screen window already has its scaled size
            // when it first appears.
            UpdateLayoutAndSize(Screen.PrimaryScreen);
            if (_page == NestPage.Todo) _todoPage?.Reload();
            if (!Visible)
            {
                Location = new Point(-30000, -30000);
                // This flag is set only for the duration of Show. The finally block clears it even
                // if Show throws.
                _noActivateNext = true;
                try { Show(); } finally { _noActivateNext = false; }
            }
            // Forces the background to be rebuilt at the new scale. Refresh paints synchronously,
            // so DrawToBitmap captures the current frame.
            _baseDirty = true;
            Refresh();
            // The caller owns the returned bitmap.
            var bmp = new Bitmap(Width, Height);
            DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
            return bmp;
        }
        finally { _promoScale = null; }
    }

    /// <summary>
    /// Dispose unsubscribes the static store events. Without it, the promo window would stay
    /// referenced by those events.
    /// </summary>
    internal void PromoClose()
    {
        Hide();
        Close();
        Dispose();
    }

    /// <summary>皮肤配色自测：刷新一帧后在面板几处（左内缘 / 正中 / 顶栏 / 列表区）读屏幕取色，连同深浅判断写进固定日志。</summary>
    private static void DebugProbe(NestWindow inst, string tag)
    {
        // CopyFromScreen reads real screen pixels, so a hidden window would report whatever lies
        // underneath it.
        if (inst.IsDisposed || !inst.IsHandleCreated || !inst.Visible) { PinLog($"[{tag}] 取色：猫窝没开"); return; }
        inst.Refresh();
        try
        {
            var b = inst.Bounds;
            using var bmp = new Bitmap(b.Width, b.Height);
            using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
            string At(string name, int x, int y)
            {
                // Coordinates are clamped into the bitmap so GetPixel never throws. A list point
                // below the panel reads the last row instead.
                var c = bmp.GetPixel(Math.Max(0, Math.Min(b.Width - 1, x)), Math.Max(0, Math.Min(b.Height - 1, y)));
                return $"{name}=RGB({c.R},{c.G},{c.B})";
            }
            PinLog($"[{tag}] 取色 {At("左内缘", 5, b.Height / 2)} {At("正中", b.Width / 2, b.Height / 2)} {At("顶栏", b.Width / 2, inst.S(13))} "
                + $"{At("列表", b.Width / 2, inst._listY + inst.S(8))} 猫窝深色={NestTokens.Dark} 皮肤={GeniusSkins.Current.Key} 强调色={GeniusSkins.AccentHex}");
        }
        catch (Exception ex) { PinLog($"[{tag}] 取色失败：" + ex.Message); }
    }

    /// <summary>2.42b 边缘自测：固定状态下按住标题栏依次拖到顶边、左边、右边，各截一张，最后恢复原位。</summary>
    public static void DebugEdgeTest(Action<string, Bitmap> shot)
    {
        var run = new EdgeTestRun { inst = Instance, shot = shot };
        // Each entry is a delay in ms and an action. The press happens once here and the release
        // once at the end, so all three edges are one continuous drag.
        var steps = new List<(int, Action)> { (0, run.Prepare), (300, run.MouseDown) };
        var plan = new (string Name, string Kind, Func<(int, int)> At)[]
        {
            ("拖到顶边", "snapshot_nest_edge_top.png", run.DeltaToTop),
            ("拖到左边", "snapshot_nest_edge_left.png", run.DeltaToLeft),
            ("拖到右边", "snapshot_nest_edge_right.png", run.DeltaToRight),
        };
        foreach (var p in plan)
        {
            var step = new EdgeTestStep { p = p, run = run };
            // Each edge takes 200 ms to aim, 8 × 40 = 320 ms to move and 500 ms to capture, 1020
            // ms in all. The whole chain runs 300 + 3 × 1020 + 200 + 700 = 4260 ms.
            steps.Add((200, step.Aim));
            // Eight 40 ms frames move the cursor from the previous point to the target.
            for (int k = 1; k <= 8; k++)
                steps.Add((40, new EdgeTestFrame { frame = k, step = step }.MoveCursor));
            steps.Add((500, step.Capture));
        }
        steps.Add((200, run.MouseUp));
        steps.Add((700, run.Finish));
        RunChain(steps, 0);
    }

    /// <summary>2.43 外观验收：浅色 / 深色 / 跟随皮肤三种外观下，弹出与固定、常用与收纳盒、菜单与搜索各截一张；
    /// 中间试一次取消固定和新建/删除收纳盒，最后写回开始时的外观、皮肤与几何。</summary>
    public static void DebugAcceptance243(string dir)
    {
        var inst = Instance;
        ZenithConfig cfg = NestCfg;
        // The config values are snapshotted here so Restore can write back the starting
        // appearance, skin and geometry.
        var run = new AppearanceAcceptanceRun
        {
            steps = new List<(int, Action)>(),
            dir = dir,
            cfg = cfg,
            inst = inst,
            startAccent = GeniusSkins.AccentHex,
            startAppearance = cfg.NestAppearance ?? "home",
            startKey = GeniusSkins.Current.Key,
            snapPinned = cfg.NestPinned,
            snapScreen = cfg.NestPinScreen!,
            snapPinX = cfg.NestPinXDip,
            snapPinY = cfg.NestPinYDip,
            snapPinW = cfg.NestPinWidthDip,
            snapPinH = cfg.NestPinHeightDip,
            snapPopW = cfg.NestPopWidthDip,
            snapPopH = cfg.NestPopHeightDip,
        };
        PinLog("2.43 验收开始：" + inst.StateText());
        run.Step(0, run.LightPopoverFav);
        run.Step(900, run.ShotLightPopFav);
        run.Step(300, DebugShowBoxesTab);
        run.Step(900, run.ShotLightPopBoxes);
        run.Step(300, DebugMainMenu);
        run.Step(900, run.ShotLightMenu);
        run.Step(300, run.LightPinnedSearch);
        run.Step(900, run.ShotLightPinSearch);
        run.Step(300, run.Unpin);
        run.Step(700, run.ShotAfterUnpin);
        // The box created here is deleted in the next step, so the set of boxes ends the run
        // unchanged.
        run.Step(300, run.CreateBox);
        run.Step(900, run.DeleteCreatedBox);
        run.Step(300, run.DarkPopoverFav);
        run.Step(900, run.ShotDarkPopFav);
        run.Step(300, DebugShowBoxesTab);
        run.Step(900, run.ShotDarkPopBoxes);
        run.Step(300, DebugMainMenu);
        run.Step(900, run.ShotDarkMenu);
        run.Step(300, run.DarkPinnedSearch);
        run.Step(900, run.ShotDarkPinSearch);
        run.Step(300, run.DarkPinnedResized);
        run.Step(900, run.ShotDarkPinned);
        run.Step(300, run.HomeMidnight);
        run.Step(900, run.ShotHomeMidnight);
        run.Step(300, run.HomeBreathe);
        run.Step(900, run.ShotHomeBreathe);
        run.Step(300, run.Restore);
        RunChain(run.steps, 0);
    }
}
