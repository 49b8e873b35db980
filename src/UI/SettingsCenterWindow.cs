/*
 * Builds the settings center's tab pages on demand and switches between them. InitializeTabPanels
 * registers one factory per tab. EnsurePanel runs a factory the first time its index is needed and
 * caches the page. SwitchTab then shows only the chosen page and repaints the sidebar and top bar.
 * OpenSection turns a section name into a tab index and asks the current workspace to open the
 * window there. Pages get a solid background from UpdateContentColor, and the wallpaper and
 * clipboard pages scroll a fixed-width canvas by hand. Timing and debug helpers write through
 * PerfLog, which drops any file error.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

public partial class SettingsCenterWindow : Form
{
    /// <summary>
    /// Both hit areas are measured from the top bar's right edge, so they follow resizing. Each is
    /// 28×28 at y 18; for example, a 700-wide bar puts close at x 666 and minimize at x 630.
    /// </summary>
    private Rectangle HeaderCloseRect => new Rectangle(_pnlTopBar.Width - 34, 18, 28, 28);
    private Rectangle HeaderMinRect => new Rectangle(_pnlTopBar.Width - 70, 18, 28, 28);


    /// <summary>
    /// Builds the page if needed, then records the selection and hides every other built page. The
    /// timing entry is posted with BeginInvoke, so Update and the log run after the visibility
    /// changes below. This only happens while the window is already visible.
    /// </summary>
    public void SwitchTab(int index)
    {
        var swTab = Stopwatch.StartNew();
        EnsurePanel(index);
        if (Visible)
        {
            BeginInvoke(() =>
            {
                Update();
                // Out-of-range indexes are logged by their number instead of indexing TabNames.
                PerfLog($"切页 {(index >= 0 && index < TabNames.Length ? TabNames[index] : index.ToString())} {swTab.Elapsed.TotalMilliseconds:F0}ms");
            });
        }
        // The selection is stored before invalidating, so the sidebar and top bar repaint with the
        // new index.
        _selectedTabIndex = index;
        _pnlSidebar.Invalidate();
        _pnlTopBar.Invalidate();
        // Unbuilt slots stay null and are skipped. An index with no built page leaves every page
        // hidden.
        for (int j = 0; j < _tabPanels.Length; j++)
            if (_tabPanels[j] != null) _tabPanels[j].Visible = (j == index);
    }
    public void ToggleSponsor()
    {
        // Makes sure page 5 exists before invoking the sponsor toggle. If no action is set, the
        // call does nothing.
        EnsurePanel(5);
        _toggleSponsorAction?.Invoke();
    }

    /// <summary>按「设置项名字」打开设置中心：名字与 TabNames 逐个比较，找不到时按关键字兜底。</summary>
    public static void OpenSection(string sectionName)
    {
        // -1 means no exact, case-insensitive match was found in TabNames.
        int idx = -1;
        for (int i = 0; i < TabNames.Length; i++)
            if (string.Equals(TabNames[i], sectionName, StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
        // The keyword checks run in order, so a name containing both a clipboard word and a
        // wallpaper word goes to 8. Anything unmatched lands on tab 1.
        if (idx < 0)
        {
            // 兜底：按关键字重定向
            if (sectionName.Contains("猫抓板") || sectionName.Contains("剪贴板")) idx = 8; // 猫抓板
            else if (sectionName.Contains("壁纸")) idx = 7; // 壁纸
            else if (sectionName.Contains("小组件")) idx = 6; // 小组件
            else idx = 1; // 桌面整理
        }
        // If there is no current workspace, nothing opens.
        WorkspaceManager.Current?.OpenSettingsCenter(idx);
    }

    /// <summary>打开猫窝页并截图，再切到 9 号页截第二张图；失败静默。</summary>
    internal static void DebugShotNestPage(string dir)
    {
        // Goes through the name lookup, which resolves to a tab index via TabNames or the keyword
        // fallback.
        OpenSection("猫窝");
        // A one-shot UI timer waits 1.5 s for the window to open and lay out before the first
        // capture. Each timer stops and disposes itself on its first tick, so it fires once.
        var t = new System.Windows.Forms.Timer { Interval = 1500 };
        t.Tick += (_, _) =>
        {
            t.Stop(); t.Dispose();
            try
            {
                // Takes the first open settings window. If none opened, nothing is saved and the
                // sequence ends.
                var f = Application.OpenForms.OfType<SettingsCenterWindow>().FirstOrDefault();
                if (f is null) return;
                SaveFormShot(f, Path.Combine(dir, "snapshot_settings_nest.png"));
                // Tab 9 is the files page in the factory list. The second capture waits a further
                // 0.8 s so the new page can paint, and any error there is dropped.
                f.SwitchTab(9);
                var t2 = new System.Windows.Forms.Timer { Interval = 800 };
                t2.Tick += (_, _) =>
                {
                    t2.Stop(); t2.Dispose();
                    try { SaveFormShot(f, Path.Combine(dir, "snapshot_settings_files.png")); } catch { }
                };
                t2.Start();
            }
            catch { }
        };
        t.Start();
    }

    /// <summary>
    /// Captures the form through Program.CaptureWindowReal and writes it as PNG. The bitmap is
    /// disposed when the save returns.
    /// </summary>
    private static void SaveFormShot(Form f, string path)
    {
        using (var bmp = Program.CaptureWindowReal(f, null))
            bmp.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// Pages are looked up by position. The order here must therefore match TabNames and the fixed
    /// indexes used elsewhere in this class (1, 5, 6, 7, 8, 9, 11).
    /// </summary>
    private void InitializeTabPanels()
    {
        // 仅登记建页工厂，页面由 EnsurePanel 在首次用到时构建
        _tabFactories = new Func<Panel>[]
        {
            ()=>CreateGeneralPanel(),          // 常规
            ()=>CreateDesktopTidyPanel(),      // 桌面整理
            ()=>CreateAppearancePanel(),       // 外观
            ()=>CreateBackupPanel(),           // 备份
            ()=>CreateToolsPanel(),            // 工具
            ()=>CreateAboutPanel(),            // 关于
            ()=>CreateWidgetsPanel(),          // 小组件
            ()=>CreateWallpaperPanel(),         // 壁纸
            ()=>CreatePawstePanel(),           // 猫抓板
            ()=>CreateFilesPanel(),     // 文件
            ()=>CreateNestPanel(),     // 猫窝
            ()=>CreateIslandPanel(),       // 天才岛
            ()=>CreateExtTodoPanel(),          // 扩展待办
        };
    }

    /// <summary>按需建页：首次用到才构建</summary>
    private Panel EnsurePanel(int i)
    {
        // The unsigned cast rejects both negative and too-large indexes in one comparison; the
        // caller gets null.
        if ((uint)i >= _tabPanels.Length) return null;
        // Built pages are cached, so each factory runs at most once per window.
        if (_tabPanels[i] != null) return _tabPanels[i];
        // Returns null when factories are not registered yet or the index has no factory.
        if (_tabFactories == null || i >= _tabFactories.Length) return null;
        var sw = Stopwatch.StartNew();
        // Layout is suspended while the page is added. ResumeLayout(false) in finally keeps
        // suspend and resume balanced even if the factory throws; in that case the slot stays null
        // and the exception propagates.
        _pnlTabContainer.SuspendLayout();
        Panel p;
        try
        {
            p = _tabFactories[i]();
            // Pages start hidden; SwitchTab decides which one shows.
            p.Dock = DockStyle.Fill; p.Visible = false;
            ApplyGlassPalette(p);
            // MakeOpaque runs last, so whatever back color the page ends up with is made solid if
            // its alpha is below 255.
            MakeOpaque(p);
            _pnlTabContainer.Controls.Add(p);
        }
        finally
        {
            _pnlTabContainer.ResumeLayout(false);
        }
        _tabPanels[i] = p;
        // Logs the build time and the recursive control count for the new page.
        PerfLog($"建页 {TabNames[i]} {sw.Elapsed.TotalMilliseconds:F0}ms 控件 {CountControls(p)} 个");
        return p;
    }

    /// <summary>重画性能测量：窗口移到屏外显示，分别以不透明底与透明底测整窗绘制、滚动一步和一行悬停的耗时，写入性能日志。</summary>
    internal void DebugPerf()
    {
        // Shows the window far off-screen, without a taskbar entry, so real layout and painting
        // happen unseen.
        StartPosition = FormStartPosition.Manual;
        Location = new Point(-4000, -4000);
        ShowInTaskbar = false;
        Show();
        SwitchTab(11);
        // DoEvents lets pending layout and paint messages run before anything is timed.
        Application.DoEvents();
        var page = _tabPanels[11];
        var canvas = page.Controls.Count > 0 ? page.Controls[0] : null;
        // Runs opaque, transparent, then opaque again, giving a second opaque reading after the
        // transparent pass.
        foreach (var opaque in new[] { true, false, true })
        {
            page.BackColor = opaque ? _contentColor : Color.Transparent;
            _pnlTabContainer.BackColor = opaque ? _contentColor : Color.Transparent;
            Application.DoEvents();
            using var bmpAll = new Bitmap(Width, Height);
            // The local timer returns mean milliseconds per run; for example, 3 runs totalling 45
            // ms give 15.
            double Clock(int reps, Action a) { var s = Stopwatch.StartNew(); for (int i = 0; i < reps; i++) a(); return s.Elapsed.TotalMilliseconds / reps; }
            // The whole-window figure is the average of three full redraws into an offscreen
            // bitmap.
            double allMs = Clock(3, () => { using var g = Graphics.FromImage(bmpAll); g.Clear(_contentColor); DrawUi(g); });
            // The scroll probe is run once and its time is divided by 10 to report a single step.
            double rowMs = Clock(1, CreateRenderProbes(page, canvas, null!, bmpAll, null!).Scroll) / 10;
            double hoverMs = 0;
            var rowCtl = FindFirst<SettingsRowControl>(page);
            // The bitmap is at least 1×1, so a zero-size row still gets a valid bitmap. It is null
            // when the page has no row.
            using var bmpRow = rowCtl != null ? new Bitmap(Math.Max(1, rowCtl.Width), Math.Max(1, rowCtl.Height)) : null;
            // Hover cost is averaged over ten draws, with ForceHover set before and cleared after
            // each draw.
            if (rowCtl != null) hoverMs = Clock(10, () => { rowCtl.ForceHover = true; using var g = Graphics.FromImage(bmpRow); rowCtl.DrawTo(g, 0, 0); rowCtl.ForceHover = false; });
            PerfLog($"重画 {(opaque ? "不透明底" : "透明底(旧)")}：整窗 {allMs:F1}ms · 滚动一步 {rowMs:F1}ms · 一行悬停 {hoverMs:F2}ms");
        }
        Hide();
    }

    /// <summary>
    /// Searches depth-first in Controls order. A match nested inside an earlier child wins over a
    /// later direct child; returns null if nothing matches.
    /// </summary>
    private static T FindFirst<T>(Control c) where T : Control
    {
        foreach (Control ch in c.Controls) { if (ch is T t) return t; var f = FindFirst<T>(ch); if (f != null) return f; }
        return null;
    }
    /// <summary>
    /// Counts every descendant but not c itself. For example, two children, one of which holds
    /// three controls, give 5.
    /// </summary>
    private static int CountControls(Control c)
    {
        int n = 0;
        foreach (Control ch in c.Controls) n += 1 + CountControls(ch);
        return n;
    }
    /// <summary>性能日志：追加写入本地应用数据目录下的 settings_perf.log，失败静默。</summary>
    internal static void PerfLog(string s)
    {
        // Each line is prefixed with month, day and a millisecond time. AppendAllText does not
        // create the folder, so a missing folder makes the write throw and the line is dropped.
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");
            File.AppendAllText(Path.Combine(dir, "settings_perf.log"), DateTime.Now.ToString("MM-dd HH:mm:ss.fff ") + s + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Only a color with alpha below 255 is replaced; an opaque color is kept.
    /// </summary>
    private void MakeOpaque(Panel page)
    {
        // 半透明底的页改为实色底
        if (page.BackColor.A < 255) page.BackColor = _contentColor;
    }

    /// <summary>
    /// Estimates the content background by averaging roughly a 12×12 grid of pixels from the glass
    /// bitmap. Sampling starts at (256, 94), clamped to the bitmap, and stops 10 px before the
    /// right and bottom edges.
    /// </summary>
    private void UpdateContentColor()
    {
        var b = _glass; if (b == null) return;
        try
        {
            long r = 0, g = 0, bb = 0; int n = 0;
            int x0 = Math.Min(b.Width - 1, 256), y0 = Math.Min(b.Height - 1, 94);
            // The step is one twelfth of the remaining span but never under 8 px. For example, a
            // 1000-wide bitmap samples every (1000-256)/12 = 62 px.
            for (int y = y0; y < b.Height - 10; y += Math.Max(8, (b.Height - y0) / 12))
                for (int x = x0; x < b.Width - 10; x += Math.Max(8, (b.Width - x0) / 12))
                { var c = b.GetPixel(x, y); r += c.R; g += c.G; bb += c.B; n++; }
            // A bitmap too small to yield any sample leaves the color unchanged.
            if (n == 0) return;
            var nc = Color.FromArgb(255, (int)(r / n), (int)(g / n), (int)(bb / n));
            // Shifts whose summed channel difference is under 4 are ignored, avoiding a repaint of
            // every page. For example, (30,34,40) against (31,35,41) differs by 3 and is skipped.
            if (Math.Abs(nc.R - _contentColor.R) + Math.Abs(nc.G - _contentColor.G) + Math.Abs(nc.B - _contentColor.B) < 4) return;
            _contentColor = nc;
            // The new color goes to the container and every built page. Pages built later pick it
            // up in MakeOpaque when their own color is translucent.
            _pnlTabContainer.BackColor = nc;
            foreach (var p in _tabPanels) if (p != null) p.BackColor = nc;
        }
        catch { }
    }

    /// <summary>壁纸页：顶部「使用天才猫壁纸」开关与壁纸画廊，下方为效果与省电选项。</summary>
    private Panel CreateWallpaperPanel()
    {
        // AutoScroll is off; the outer panel clips, and the canvas inside is moved by setting a
        // negative Top.
        var panel = new Panel { AutoScroll = false, BackColor = Color.Transparent, Dock = DockStyle.Fill };
        var canvas = new Panel { BackColor = Color.Transparent, Location = Point.Empty, Width = 652 };
        panel.Controls.Add(canvas);
        int cardWidth = 652;
        // scrollY is captured by the closures below and is updated both by the wheel handler and
        // by the layout call.
        int scrollY = 0;

        var ws = LiveWallpaperService.Settings;
        var btnBg = Color.FromArgb(46, 53, 70);

        // ---------------------------------------------------------------
        // 天才猫壁纸（开关 + 画廊）
        // ---------------------------------------------------------------
        var group1 = new SettingsCardGroup("壁纸") { Location = new Point(0, 0), Width = cardWidth };

        var swOn = new ZenithToggleSwitch { Checked = ws.Enabled };
        // The subtitle starts empty and is filled with the engine status by UpdateStatusRow.
        var rowOn = new SettingsRowControl("使用天才猫壁纸", "", swOn, true) { Location = new Point(4, 28), Width = cardWidth - 8 };
        group1.Controls.Add(rowOn);

        var gallery = new WallpaperGalleryControl { Location = new Point(4, 80), Width = cardWidth - 8 };
        group1.Controls.Add(gallery);

        canvas.Controls.Add(group1);

        // ---------------------------------------------------------------
        // 效果与省电
        // ---------------------------------------------------------------
        var group2 = new SettingsCardGroup("效果与省电") { Width = cardWidth };
        // Each option row is stored with its kind tag, and both are handed to LayoutWallpaperPage.
        var optionRows = new List<(string kind, SettingsRowControl row)>();

        // The segmented control is 24 px wide per label, so three labels give 72. It starts on the
        // value from get and passes each choice to set.
        void AddOption(string kind, string title, string desc, string[] labels, double[] values, Func<double> get, Action<double> set)
        {
            var seg = new SettingsSegmented(labels, values, get(), v => set(v)) { Height = 28, Width = 24 * labels.Length };
            var row = new SettingsRowControl(title, desc, seg, true) { Width = cardWidth - 8 };
            optionRows.Add((kind, row)); group2.Controls.Add(row);
        }
        // The toggle calls set on every CheckedChanged, including changes made in code.
        void AddToggle(string kind, string title, string desc, Func<bool> get, Action<bool> set)
        {
            var t = new ZenithToggleSwitch { Checked = get() };
            t.CheckedChanged += (_, _) => set(t.Checked);
            var row = new SettingsRowControl(title, desc, t, true) { Width = cardWidth - 8 };
            optionRows.Add((kind, row)); group2.Controls.Add(row);
        }

        // Each setter passes LiveWallpaperService.SetOption a lambda that assigns the setting,
        // instead of assigning it directly.
        AddOption("speed", "动画速度", "动态壁纸、视频一起变快变慢；动态壁纸的循环始终无缝",
            new[] { "慢", "标准", "快" }, new[] { 0.6, 1.0, 1.5 },
            () => ws.Speed, v => LiveWallpaperService.SetOption(() => ws.Speed = v));
        AddOption("intensity", "水面效果", "水纹晃动、浪涌远近、水底光斑的强弱",
            new[] { "柔和", "标准", "强烈" }, new[] { 0.6, 1.0, 1.4 },
            () => ws.Intensity, v => LiveWallpaperService.SetOption(() => ws.Intensity = v));
        // The segmented control works in doubles, so the frame rate is cast back to int when
        // stored.
        AddOption("fps", "帧率", "30 帧省电，已经很顺；60 帧更顺滑，显卡多用一些",
            new[] { "30 帧", "60 帧" }, new[] { 30.0, 60.0 },
            () => ws.Fps, v => LiveWallpaperService.SetOption(() => ws.Fps = (int)v));
        AddOption("quality", "画质", "原生：按屏幕分辨率画；省电：画小一点再放大，水面在动看不太出来",
            new[] { "原生", "省电" }, new[] { 1.0, 0.75 },
            () => ws.Quality, v => LiveWallpaperService.SetOption(() => ws.Quality = v));
        // MirrorStatic is mapped inversely: 1 shows animation on all screens (MirrorStatic false),
        // and 0 is primary only. A value below 0.5 is stored as true.
        AddOption("*", "多屏显示", "接了两块以上屏幕时：每块屏都动，或只让主屏动（副屏显示同一张静态图，更省显卡）",
            new[] { "所有屏幕", "仅主屏" }, new[] { 1.0, 0.0 },
            () => ws.MirrorStatic ? 0 : 1, v => LiveWallpaperService.SetOption(() => ws.MirrorStatic = (v < 0.5)));
        AddToggle("*", "全屏时暂停", "全屏玩游戏、看视频或放幻灯片时暂停，退出全屏接着播",
            () => ws.PauseWhenFullscreen, v => LiveWallpaperService.SetOption(() => ws.PauseWhenFullscreen = v));
        AddToggle("*", "用电池时暂停", "笔记本拔掉电源时停在当前画面，插上电继续",
            () => ws.PauseOnBattery, v => LiveWallpaperService.SetOption(() => ws.PauseOnBattery = v));

        canvas.Controls.Add(group2);

        // ---------------------------------------------------------------
        // 交互
        // ---------------------------------------------------------------

        swOn.CheckedChanged += (_, _) => { LiveWallpaperService.SetEnabled(swOn.Checked); RefreshGalleryState(); };
        // Gallery changes rerun RefreshGalleryState, which lays the page out again and refreshes
        // the status.
        gallery.Changed += () => { RefreshGalleryState(); };

        // 运行状况行跟着引擎走；页面关了就退订
        Action onStatus = () => { if (!panel.IsDisposed) UpdateStatusRow(); };
        // Unsubscribing on Dispose stops the static event from keeping the page alive. The
        // IsDisposed check skips any raise that still reaches the handler after disposal.
        LiveWallpaperService.StatusChanged += onStatus;
        panel.Disposed += (_, _) => LiveWallpaperService.StatusChanged -= onStatus;

        // 鼠标滚轮：挂到面板及其所有子控件上
        MouseEventHandler onWheel = (_, me) =>
        {
            // Wheel up (positive delta) scrolls up, and each event moves exactly 28 px regardless
            // of delta size.
            int delta = me.Delta is > 0 ? -28 : 28;
            ApplyScroll(scrollY + delta);
        };
        void ApplyScroll(int y)
        {
            // The offset is kept between 0 and the canvas overflow, and is 0 when the canvas fits.
            // For example, a 900 canvas in a 600 client allows 0 to 300.
            scrollY = Math.Clamp(y, 0, Math.Max(0, canvas.Height - panel.ClientSize.Height));
            canvas.Top = -scrollY;
        }
        // 运行状况写在「使用天才猫壁纸」那一行的说明里
        void UpdateStatusRow() => rowOn.Subtitle = WallpaperStatusText(ws);
        // Syncs the switch from the service first. Setting Checked raises CheckedChanged, which
        // calls SetEnabled with the same value and reenters this method once.
        void RefreshGalleryState()
        {
            if (swOn.Checked != ws.Enabled) swOn.Checked = ws.Enabled;
            // LayoutWallpaperPage positions the cards and returns the scroll offset to keep.
            scrollY = LayoutWallpaperPage(panel, canvas, group1, group2, gallery, optionRows, scrollY);
            UpdateStatusRow();
        }
        // Hooks the wheel recursively, but only on controls that exist at this moment.
        void HookWheel(Control c) { c.MouseWheel += onWheel; foreach (Control x in c.Controls) HookWheel(x); }
        HookWheel(panel);
        // Each time the page becomes visible, it resyncs with the service.
        panel.VisibleChanged += (_, _) => { if (panel.Visible) RefreshGalleryState(); };

        // The first layout and status text are applied before the page is returned.
        RefreshGalleryState();
        return panel;
    }

    /// <summary>猫抓板页：记录设置、搜索与粘贴设置、隐私与保护、使用统计。</summary>
    private Panel CreatePawstePanel()
    {
        var panel = new Panel { AutoScroll = false, BackColor = Color.Transparent, Dock = DockStyle.Fill };
        var canvas = new Panel { BackColor = Color.Transparent, Location = Point.Empty, Width = 652 };
        panel.Controls.Add(canvas);
        int cardWidth = 652;
        int scrollY = 0;
        var s = ClipboardHistoryService.Settings;

        // y accumulates each card's top edge. Rows inside a card start at 28 and advance by 48,
        // and the card height is the final offset plus 4.
        int y = 0;
        // ---------------------------------------------------------------
        // 记录 卡
        // ---------------------------------------------------------------
        var group1 = new SettingsCardGroup("记录") { Location = new Point(0, y), Width = cardWidth };
        int ry = 28;

        var swEnabled = new ZenithToggleSwitch { Checked = s.Enabled };
        var rowEnabled = new SettingsRowControl("记录剪贴板", "自动保存复制内容；按 " + ClipboardHistoryWindow.HotkeyLabel + " 随时唤出猫抓板", swEnabled, true) { Location = new Point(4, ry), Width = cardWidth - 8 };
        swEnabled.CheckedChanged += (_, _) => s.Enabled = swEnabled.Checked;
        group1.Controls.Add(rowEnabled);
        ry += 48;

        // The layout flips between "list" and "gallery". Any other stored value shows the
        // card-shelf label, and the first click sets "list".
        var btnLayout = CreateStyledButton(s.Layout == "list" ? "鼠标旁列表" : "底部卡片架", Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        btnLayout.Click += (_, _) => { s.Layout = s.Layout == "list" ? "gallery" : "list"; btnLayout.Text = s.Layout == "list" ? "鼠标旁列表" : "底部卡片架"; };
        var rowLayout = new SettingsRowControl("打开方式", "底部卡片架为 Mac 风格横向大卡片；鼠标旁列表为轻量竖向小菜单", btnLayout, true) { Location = new Point(4, ry), Width = cardWidth - 8 };
        group1.Controls.Add(rowLayout);
        ry += 48;

        // 0 is the last entry in the cycle; the button text comes from RetentionLabel.
        int[] retentionOpts = { 1, 7, 30, 90, 0 };
        var btnRetention = CreateStyledButton(RetentionLabel(s.RetentionDays), Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 96, 28);
        btnRetention.Click += (_, _) =>
        {
            // A stored value not in the list gives IndexOf -1, so the click moves to the first
            // option, 1.
            int cur = Array.IndexOf(retentionOpts, s.RetentionDays);
            s.RetentionDays = retentionOpts[(cur + 1) % retentionOpts.Length];
            btnRetention.Text = RetentionLabel(s.RetentionDays);
        };
        var rowRetention = new SettingsRowControl("保留时间", "超过保留时长的条目会自动清理（已收藏和分组内的条目永久保留）", btnRetention, true) { Location = new Point(4, ry), Width = cardWidth - 8 };
        group1.Controls.Add(rowRetention);
        ry += 48;

        // Same cycle for the item cap: 5000 wraps back to 500, and an unlisted value moves to 500.
        int[] maxItemsOpts = { 500, 1000, 2000, 5000 };
        var btnMaxItems = CreateStyledButton($"{s.MaxItems} 条", Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 96, 28);
        btnMaxItems.Click += (_, _) =>
        {
            int cur = Array.IndexOf(maxItemsOpts, s.MaxItems);
            s.MaxItems = maxItemsOpts[(cur + 1) % maxItemsOpts.Length];
            btnMaxItems.Text = $"{s.MaxItems} 条";
        };
        var rowMaxItems = new SettingsRowControl("最多保存条数", "超出最大条数时自动移除最旧的历史（已收藏和分组内的条目不受影响）", btnMaxItems, true) { Location = new Point(4, ry), Width = cardWidth - 8 };
        group1.Controls.Add(rowMaxItems);
        ry += 48;

        var swText = new ZenithToggleSwitch { Checked = s.RecordText };
        swText.CheckedChanged += (_, _) => s.RecordText = swText.Checked;
        var rowText = new SettingsRowControl("记录文字", "保存复制的纯文本、链接与代码片段", swText, true) { Location = new Point(4, ry), Width = cardWidth - 8 };
        group1.Controls.Add(rowText);
        ry += 48;

        var swImages = new ZenithToggleSwitch { Checked = s.RecordImages };
        swImages.CheckedChanged += (_, _) => s.RecordImages = swImages.Checked;
        var rowImages = new SettingsRowControl("记录图片", "保存截图与复制的图片，自动生成高清缩略图", swImages, true) { Location = new Point(4, ry), Width = cardWidth - 8 };
        group1.Controls.Add(rowImages);
        ry += 48;

        var swFiles = new ZenithToggleSwitch { Checked = s.RecordFiles };
        swFiles.CheckedChanged += (_, _) => s.RecordFiles = swFiles.Checked;
        var rowFiles = new SettingsRowControl("记录文件", "记录复制的文件与文件夹路径，支持拖出和直接粘贴", swFiles, true) { Location = new Point(4, ry), Width = cardWidth - 8 };
        group1.Controls.Add(rowFiles);
        ry += 48;

        var swRich = new ZenithToggleSwitch { Checked = s.KeepRichText };
        swRich.CheckedChanged += (_, _) => s.KeepRichText = swRich.Checked;
        // The last row of each card passes false as the final row argument, while the other rows
        // pass true.
        var rowRich = new SettingsRowControl("保留格式（富文本）", "同时保存 HTML 与 RTF 格式，粘贴时还原原始样式与排版", swRich, false) { Location = new Point(4, ry), Width = cardWidth - 8 };
        group1.Controls.Add(rowRich);
        ry += 48;
        // Seven rows give 28 + 7×48 = 364, plus 4 for a card height of 368.
        group1.Height = ry + 4;
        canvas.Controls.Add(group1); y += group1.Height + 12;

        // ---------------------------------------------------------------
        // 搜索与粘贴 卡
        // ---------------------------------------------------------------
        var group2 = new SettingsCardGroup("搜索与粘贴") { Location = new Point(0, y), Width = cardWidth };
        int sy = 28;

        var swOcr = new ZenithToggleSwitch { Checked = s.OcrIndex };
        swOcr.CheckedChanged += (_, _) => s.OcrIndex = swOcr.Checked;
        var rowOcr = new SettingsRowControl("图片文字可搜索", "在本机后台识别图片里的文字，不联网", swOcr, true) { Location = new Point(4, sy), Width = cardWidth - 8 };
        group2.Controls.Add(rowOcr);
        sy += 48;

        var swPlain = new ZenithToggleSwitch { Checked = s.PlainTextByDefault };
        swPlain.CheckedChanged += (_, _) => s.PlainTextByDefault = swPlain.Checked;
        var rowPlain = new SettingsRowControl("默认粘贴纯文本", "回车直接粘贴纯文本；按 Shift+回车 粘贴原始带格式内容", swPlain, true) { Location = new Point(4, sy), Width = cardWidth - 8 };
        group2.Controls.Add(rowPlain);
        sy += 48;

        // Separators are matched by value. An unknown stored separator shows the first label, and
        // the next click moves to index 1, the space.
        var sepOpts = new (string label, string value)[] { ("换行", "\n"), ("空格", " "), ("逗号", "、"), ("不分隔", "") };
        string IndexString(string v)
        {
            for (int i = 0; i < sepOpts.Length; i++) if (sepOpts[i].value == v) return sepOpts[i].label;
            return sepOpts[0].label;
        }
        var btnSep = CreateStyledButton(IndexString(s.JoinSeparator), Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 88, 28);
        btnSep.Click += (_, _) =>
        {
            int cur = 0;
            for (int i = 0; i < sepOpts.Length; i++) if (sepOpts[i].value == s.JoinSeparator) { cur = i; break; }
            s.JoinSeparator = sepOpts[(cur + 1) % sepOpts.Length].value;
            btnSep.Text = IndexString(s.JoinSeparator);
        };
        var rowSep = new SettingsRowControl("多选合并时的分隔", "多选多条文本批量粘贴时的连接符号", btnSep, false) { Location = new Point(4, sy), Width = cardWidth - 8 };
        group2.Controls.Add(rowSep);
        sy += 48;
        group2.Height = sy + 4;
        canvas.Controls.Add(group2); y += group2.Height + 12;

        // ---------------------------------------------------------------
        // 隐私与保护 卡
        // ---------------------------------------------------------------
        var group3 = new SettingsCardGroup("隐私与保护") { Location = new Point(0, y), Width = cardWidth };
        int py = 28;

        var swSens = new ZenithToggleSwitch { Checked = s.SensitiveProtect };
        swSens.CheckedChanged += (_, _) => s.SensitiveProtect = swSens.Checked;
        var rowSens = new SettingsRowControl("敏感内容保护", "银行卡号、身份证号、验证码打码显示，10 分钟后自动清除", swSens, true) { Location = new Point(4, py), Width = cardWidth - 8 };
        group3.Controls.Add(rowSens);
        py += 48;

        var btnBlacklist = CreateStyledButton("管理…", Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 88, 28, "gear");
        btnBlacklist.Click += (_, _) => ShowBlacklistDialog();
        var rowBlacklist = new SettingsRowControl("不记录这些程序", "管理跳过记录的黑名单程序（已默认包含常见密码管理器）", btnBlacklist, true) { Location = new Point(4, py), Width = cardWidth - 8 };
        group3.Controls.Add(rowBlacklist);
        py += 48;

        // Declared early as null so the clear button's handler can call it; it is assigned once
        // the stats label exists.
        Action refreshStats = null;

        var btnClear = CreateStyledButton("清空历史…", Color.FromArgb(160, 48, 48), Color.White, Point.Empty, 96, 28, "trash");
        btnClear.Click += (_, _) =>
        {
            // The dialog only confirms. On OK the store is cleared, the stats are recomputed, and
            // the open history window, if any, is refreshed.
            var dlg = new InputDialog("是否清空所有未收藏且未加入分组的剪贴板历史？此操作不可撤销。", Size);
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                ClipboardHistoryService.Store.ClearAll();
                refreshStats?.Invoke();
                ClipboardHistoryWindow.Instance?.HardRefresh();
            }
        };
        var rowClear = new SettingsRowControl("清空历史记录", "清空所有未收藏且未加入分组的剪贴板历史，释放存储空间", btnClear, false) { Location = new Point(4, py), Width = cardWidth - 8 };
        group3.Controls.Add(rowClear);
        py += 48;
        group3.Height = py + 4;
        canvas.Controls.Add(group3); y += group3.Height + 12;

        // ---------------------------------------------------------------
        // 使用统计（只读行）
        // ---------------------------------------------------------------
        var group4 = new SettingsCardGroup("使用统计") { Location = new Point(0, y), Width = cardWidth, Height = 64 };

        var lblStats = new Label
        {
            Location = new Point(16, 28), Size = new Size(cardWidth - 32, 26),
            ForeColor = Color.FromArgb(160, 165, 175), Font = ZenithFontManager.Create(9.5f, FontStyle.Regular),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // A second line listing sources is added only when TopSourcesText returns non-null.
        refreshStats = () =>
        {
            var (total, pinned, images) = ClipboardHistoryService.Store.Stats();
            var src = ClipboardHistoryService.Store.TopSourcesText();
            lblStats.Text = src == null ? $"共保存 {total} 条（收藏 {pinned} · 图片 {images}）"
                                        : $"共保存 {total} 条（收藏 {pinned} · 图片 {images}）\n来源：{src}";
        };
        refreshStats();
        group4.Controls.Add(lblStats);
        canvas.Controls.Add(group4); y += group4.Height + 16;

        // The canvas height is the sum of the cards and gaps; scrolling is clamped to it.
        canvas.Height = y;
        // Uses an ApplyScroll overload that takes the panel and updates scrollY by ref.
        MouseEventHandler onWheel = (_, me) => { int delta = me.Delta is > 0 ? -28 : 28; ApplyScroll(panel, scrollY + delta, ref scrollY); };
        void HookWheel(Control c) { c.MouseWheel += onWheel; foreach (Control x in c.Controls) HookWheel(x); }
        HookWheel(panel);
        // Stats are recomputed each time the page becomes visible.
        panel.VisibleChanged += (_, _) => { if (panel.Visible) refreshStats?.Invoke(); };
        return panel;
    }
}
