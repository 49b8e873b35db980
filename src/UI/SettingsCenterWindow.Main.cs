/*
 * Builds the borderless settings window: a tab sidebar on the left, a header bar on top, and a
 * fill area that holds one page per tab, each built only when needed. Both bars paint from one
 * window-sized background bitmap, each shifting its Graphics so the shared bitmap lines up. That
 * bitmap is redrawn only when the skin version changes. Mouse handlers on the bars hit-test tabs
 * and header buttons; any other press starts a native window drag. The remaining members are
 * helpers shared by the pages: row and button factories, option-label formatters, canvas
 * scrolling, custom quick-key slot creation, and a JSON settings backup that passes through temp
 * files into the hot-key and workspace managers.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Drawing.Drawing2D;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Nest;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 设置中心主体：无边框窗，左侧页签栏 + 顶栏（页名、最小化、关闭）+ 右侧页面区。
/// 整窗底图 _glass 按当前皮肤画一次，侧栏和顶栏都从它上面画（DrawUi）；页面按需建（EnsurePanel）。
/// </summary>
public partial class SettingsCenterWindow
{
    /// <summary>
    /// These are window, sidebar and tab sizes in pixels. TabRect stacks tabs every TabItemH pixels
    /// from y = 76, so the last tab (i = 12) spans y 508 to 540, inside the 700-pixel window
    /// height.
    /// </summary>
    private const int FormW = 920, FormH = 700, SidebarW = 220, TabItemH = 36;
    /// <summary>顶栏高度。</summary>
    private const int HeaderHeight = 72;
    /// <summary>流式页面（NewPage）里一行卡片 / 色块的总宽。</summary>
    private const int CardsWidth = 608;
    private const int AccentRowHeight = 38;
    private const int ContentTopM = QuickUiMetrics.WorkbenchHeaderHeight;
    private const string OfficialSite = "www.rallabex.example";
    private static readonly Color AboutMuted = Color.FromArgb(165, 182, 206);
    /// <summary>
    /// This is read through on every access, so it follows skin changes instead of being captured
    /// once.
    /// </summary>
    private static Color SeedAccentColor => GeniusSkins.Current.Accent;

    /// <summary>页名：顺序与 InitializeTabPanels 的建页工厂一一对应，OpenSection 也按它找页。</summary>
    private static readonly string[] TabNames = { "常规", "桌面整理", "外观", "备份", "工具", "关于", "小组件", "壁纸", "猫抓板", "文件", "猫窝", "灵动岛", "外部待办" };
    /// <summary>
    /// Icon keys are indexed in parallel with TabNames. DrawUi reads TabIcons[i] for every TabNames
    /// index, so both arrays must keep the same length and order.
    /// </summary>
    private static readonly string[] TabIcons = { "gear", "classify", "palette", "archive", "bolt", "heart", "widgets", "image", "copy", "box", "layers", "chat", "calendar" };

    /// <summary>截设置预览时先置 true，灵动岛页建好后直接滚到「智能体」一节。</summary>
    internal static bool s_debugScrollAgents;

    private readonly WorkspaceManager _manager;
    private readonly JanitorConfig _janitorConfig;
    private readonly ToolTip _statusToolTip = new() { InitialDelay = 300, AutoPopDelay = 15000 };
    /// <summary>
    /// There is one slot per tab, and a slot stays null until that page is built. SyncEdge sets a
    /// slot back to null so the page counts as not built again.
    /// </summary>
    private readonly Panel[] _tabPanels = new Panel[TabNames.Length];
    /// <summary>
    /// Starts as an empty array so the field is never null before InitializeTabPanels fills it.
    /// </summary>
    private Func<Panel>[] _tabFactories = Array.Empty<Func<Panel>>();
    private readonly Panel _pnlTopBar, _pnlSidebar, _pnlTabContainer;
    private readonly GeniusSkin[] _glassSkins = GeniusSkins.All;
    private QuickActionsWindow? _quickActionsWindow;
    private List<DisplayRuleRow> _ruleRows = new();
    private Action? _toggleSponsorAction;
    private System.Windows.Forms.Timer? _densityTimer;
    private Bitmap? _glass;
    /// <summary>
    /// Holds the skin version the bitmap was drawn for. ApplyTheme compares it with
    /// GeniusSkins.Version to decide whether to redraw.
    /// </summary>
    private int _glassVersion = -1;
    private Color _contentColor = Color.FromArgb(24, 28, 38);
    private int _selectedTabIndex;
    /// <summary>
    /// -1 means no tab is hovered, the same value TabAt returns for a miss.
    /// </summary>
    private int _hoverTab = -1;
    /// <summary>流式页面（NewPage）的外层视口与可滚动画布。</summary>
    private Panel? panel, canvas;

    /// <summary>宣传截图用：显示时不抢焦点。</summary>
    public bool PromoNoActivate { get; set; }

    /// <summary>
    /// When PromoNoActivate is set, the window appears without taking focus from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation => PromoNoActivate;

    /// <summary>
    /// Setup order matters. The panels and their handlers are created first, then the controls are
    /// added, then the background bitmap is drawn and the per-tab factories are set up. The current
    /// page is built on Load if no tab switch has built it already.
    /// </summary>
    public SettingsCenterWindow(WorkspaceManager manager)
    {
        _manager = manager;
        _janitorConfig = AutoJanitorEngine.LoadConfig();

        Text = "设置中心 - 天才猫桌面";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(FormW, FormH);
        BackColor = _contentColor;
        ForeColor = Color.White;
        Font = ZenithFontManager.Create(9f);
        DoubleBuffered = true;

        _pnlTabContainer = new DoubleBufferedPanel { Dock = DockStyle.Fill, BackColor = _contentColor, Padding = new Padding(24, 4, 24, 16) };
        _pnlTopBar = new DoubleBufferedPanel { Dock = DockStyle.Top, Height = HeaderHeight, BackColor = _contentColor };
        _pnlSidebar = new DoubleBufferedPanel { Dock = DockStyle.Left, Width = SidebarW, BackColor = _contentColor };
        // 侧栏和顶栏画的是同一张整窗底图，各自平移到自己的位置
        _pnlSidebar.Paint += (_, e) => PaintChrome(e.Graphics, _pnlSidebar);
        _pnlTopBar.Paint += (_, e) => PaintChrome(e.Graphics, _pnlTopBar);

        _pnlSidebar.MouseMove += (_, e) =>
        {
            int hit = TabAt(e.Location);
            // The sidebar is repainted only when the hovered tab changes, so moving within one tab
            // causes no redraw. The cursor becomes a hand only over a tab.
            if (hit != _hoverTab) { _hoverTab = hit; _pnlSidebar.Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default; _pnlSidebar.Invalidate(); }
        };
        // Clearing the hover when the pointer leaves stops a highlight from staying on screen.
        _pnlSidebar.MouseLeave += (_, _) => { if (_hoverTab != -1) { _hoverTab = -1; _pnlSidebar.Invalidate(); } };
        _pnlSidebar.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // A left press on a tab switches page. A left press anywhere else in the sidebar, such
            // as the title area, drags the window.
            int hit = TabAt(e.Location);
            if (hit >= 0) SwitchTab(hit);
            else DragWindow();
        };
        _pnlTopBar.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // The close and minimise rects are hit-tested in top-bar coordinates. DrawUi offsets
            // the same rects by the bar's location when it draws the glyphs.
            if (HeaderCloseRect.Contains(e.Location)) Close();
            else if (HeaderMinRect.Contains(e.Location)) WindowState = FormWindowState.Minimized;
            else DragWindow();
        };

        // 先加的 Fill 最后停靠：侧栏占满左边整高，顶栏在右侧顶上，页面区填满其余
        Controls.Add(_pnlTabContainer);
        Controls.Add(_pnlTopBar);
        Controls.Add(_pnlSidebar);

        // This runs after ClientSize is set above, because RebuildGlass returns without drawing
        // when the client size is zero.
        RebuildGlass();
        InitializeTabPanels();
        // 没人先切过页就直接显示的（如整窗预览），打开时补建当前页
        Load += (_, _) => { if ((uint)_selectedTabIndex < _tabPanels.Length && _tabPanels[_selectedTabIndex] == null) SwitchTab(_selectedTabIndex); };
        // The bitmap, timer and tooltip are not child controls, so they are released here when the
        // form is disposed.
        Disposed += (_, _) => { _glass?.Dispose(); _densityTimer?.Dispose(); _statusToolTip.Dispose(); };
    }

    // ───────────────────────── 外框 ─────────────────────────

    private Rectangle TabRect(int i) => new Rectangle(12, 76 + i * TabItemH, SidebarW - 24, TabItemH - 4);

    /// <summary>
    /// Scans the tab rectangles in sidebar coordinates. It returns -1 for the title area and for
    /// the space below the last tab.
    /// </summary>
    private int TabAt(Point p)
    {
        for (int i = 0; i < TabNames.Length; i++)
            if (TabRect(i).Contains(p)) return i;
        return -1;
    }

    private void DragWindow()
    {
        // Releasing mouse capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat
        // the press as a title-bar press and run its own move loop, which this borderless form has
        // no other way to get.
        _ = Win32.ReleaseCapture();
        _ = Win32.SendMessage(Handle, Win32.WM_NCLBUTTONDOWN, Win32.HTCAPTION, IntPtr.Zero);
    }

    private void PaintChrome(Graphics g, Control part)
    {
        // Shifting by minus the bar's location lets DrawUi work in form coordinates. For example,
        // the top bar at (220, 0) draws the bitmap at x = -220, so the bar's left edge shows
        // bitmap column 220. ResetTransform then stops the shift from affecting later drawing on
        // the same Graphics.
        g.TranslateTransform(-part.Left, -part.Top);
        DrawUi(g);
        g.ResetTransform();
    }

    /// <summary>整窗外框：底图、侧栏（标题 + 各页）、顶栏（当前页名、最小化、关闭），画在窗体坐标里。</summary>
    private void DrawUi(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The whole window bitmap is drawn each time; each bar's own clip limits what actually
        // appears.
        if (_glass != null) g.DrawImageUnscaled(_glass, 0, 0);
        var accent = GeniusSkins.AccentColor;
        // 侧栏 / 顶栏是平移后画的，文字要带上平移
        const TextFormatFlags line = TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsTranslateTransform;

        // 侧栏
        GlassIcons.DrawBrandLogo(g, 36, 38, 28);
        using (var titleFont = ZenithFontManager.Create(12f, FontStyle.Bold))
            TextRenderer.DrawText(g, "设置中心", titleFont, new Rectangle(58, 24, SidebarW - 66, 28), Color.White, line);
        using var tabFont = ZenithFontManager.Create(9.5f);
        using var tabBold = ZenithFontManager.Create(9.5f, FontStyle.Bold);
        for (int i = 0; i < TabNames.Length; i++)
        {
            var r = TabRect(i);
            bool sel = i == _selectedTabIndex;
            // The selected tab gets an accent-tinted fill plus a 3-pixel accent bar inset 9 px
            // from its top and bottom. A tab that is only hovered gets a faint white fill.
            if (sel || i == _hoverTab)
            {
                using var path = ZenithGlassRenderer.CreateRoundedPath(r, 8);
                using var fill = new SolidBrush(sel ? Color.FromArgb(56, accent) : Color.FromArgb(14, 255, 255, 255));
                g.FillPath(fill, path);
                if (sel)
                    using (var bar = new SolidBrush(accent)) g.FillRectangle(bar, r.X, r.Y + 9, 3, r.Height - 18);
            }
            var fg = sel ? Color.White : Color.FromArgb(190, 198, 212);
            // The icon is a 16 x 16 square centred vertically in the 32-pixel tab: (32 - 16) / 2 =
            // 8 px from the tab top.
            GeniusIcons.Draw(g, TabIcons[i], new RectangleF(r.X + 14, r.Y + (r.Height - 16) / 2f, 16, 16), sel ? accent : fg, 1.5f);
            TextRenderer.DrawText(g, TabNames[i], sel ? tabBold : tabFont, new Rectangle(r.X + 40, r.Y, r.Width - 44, r.Height), fg, line);
        }

        // 顶栏
        var origin = _pnlTopBar.Location;
        // An out-of-range selection draws an empty title instead of throwing.
        string title = _selectedTabIndex >= 0 && _selectedTabIndex < TabNames.Length ? TabNames[_selectedTabIndex] : "";
        using (var headFont = ZenithFontManager.Create(15f, FontStyle.Bold))
            TextRenderer.DrawText(g, title, headFont, new Rectangle(origin.X + 24, origin.Y + 16, 400, 34), Color.White, line);
        // The header rects are in top-bar coordinates, so they are moved by the bar's origin to
        // match the form coordinates used by the rest of DrawUi.
        var close = HeaderCloseRect; close.Offset(origin);
        var min = HeaderMinRect; min.Offset(origin);
        using var pen = new Pen(Color.FromArgb(200, 255, 255, 255), 1.6f);
        // Two diagonals inset 9 px form the close cross. The minimise glyph is one horizontal line
        // inset 8 px at mid-height.
        g.DrawLine(pen, close.X + 9, close.Y + 9, close.Right - 9, close.Bottom - 9);
        g.DrawLine(pen, close.Right - 9, close.Y + 9, close.X + 9, close.Bottom - 9);
        g.DrawLine(pen, min.X + 8, min.Y + min.Height / 2, min.Right - 8, min.Y + min.Height / 2);
    }

    /// <summary>按当前皮肤重画整窗底图：上浅下深的皮肤色渐变，侧栏压暗一层；内容区底色随之重取。</summary>
    private void RebuildGlass()
    {
        var size = ClientSize;
        // A zero or negative client size skips the rebuild and leaves the previous bitmap and
        // version as they were.
        if (size.Width <= 0 || size.Height <= 0) return;
        var bmp = new Bitmap(size.Width, size.Height);
        using (var g = Graphics.FromImage(bmp))
        {
            var dark = Color.FromArgb(16, 19, 26);
            // The top colour is the skin's PreviewB mixed with the dark base by GeniusDraw.Mix at
            // factor 0.6. The vertical gradient then runs from that colour down to the dark base
            // at the bottom.
            var top = GeniusDraw.Mix(GeniusSkins.Current.PreviewB, dark, 0.6f);
            using (var bg = new LinearGradientBrush(new Rectangle(Point.Empty, size), top, dark, LinearGradientMode.Vertical))
                g.FillRectangle(bg, 0, 0, size.Width, size.Height);
            // A black overlay at alpha 60 darkens the sidebar width. A faint 1-pixel line at x =
            // SidebarW - 1 separates the sidebar from the content area.
            using (var side = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
                g.FillRectangle(side, 0, 0, SidebarW, size.Height);
            using var edge = new Pen(Color.FromArgb(28, 255, 255, 255));
            g.DrawLine(edge, SidebarW - 1, 0, SidebarW - 1, size.Height);
        }
        // The old bitmap is disposed only after the new one is fully drawn, so _glass never points
        // at a disposed image.
        _glass?.Dispose();
        _glass = bmp;
        // Recording the version lets ApplyTheme skip the rebuild until the skin changes again.
        _glassVersion = GeniusSkins.Version;
        UpdateContentColor();
    }

    // ───────────────────────── 主题 ─────────────────────────

    /// <summary>换了皮肤就重画底图和外框，再把页面里的系统控件染成玻璃配色并重画。</summary>
    private void ApplyTheme(Panel page)
    {
        // The bitmap is rebuilt only on a version change, so theming several pages in a row
        // redraws it once. Both bars are invalidated because they paint from that bitmap.
        if (_glassVersion != GeniusSkins.Version)
        {
            RebuildGlass();
            _pnlSidebar.Invalidate();
            _pnlTopBar.Invalidate();
        }
        ApplyGlassPalette(page);
        // Invalidate(true) also repaints every child control of the page.
        page.Invalidate(true);
    }

    /// <summary>把主题套到每个打开着的设置中心的已建页面上。</summary>
    private static void ApplyCurrentTheme(Action<Panel> apply)
    {
        // ToList takes a snapshot of the open forms before apply runs. Null slots are pages not
        // built yet, and they are skipped.
        foreach (var w in Application.OpenForms.OfType<SettingsCenterWindow>().ToList())
            foreach (var p in w._tabPanels)
                if (p != null) apply(p);
    }

    /// <summary>把页面里的原生按钮、输入框染成深色玻璃配色（自绘控件不动）。</summary>
    private static void ApplyGlassPalette(Control root)
    {
        foreach (Control c in root.Controls)
        {
            // Every nested control is visited through the recursion below. Self-painted buttons
            // are left unchanged, but their children are still walked.
            switch (c)
            {
                case SelfPaintButton:
                    break;
                // Only standard-style buttons are restyled. Because a restyled button becomes
                // Flat, a second pass leaves it alone, and buttons that already chose another
                // style keep it.
                case Button b when b.FlatStyle == FlatStyle.Standard:
                    b.FlatStyle = FlatStyle.Flat;
                    b.BackColor = ZenithUiPalette.GlassCardBg;
                    b.ForeColor = ZenithUiPalette.TextPrimary;
                    b.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder;
                    break;
                // Only text boxes still on the system window colour are recoloured, so boxes with
                // a custom background keep it.
                case TextBox t when t.BackColor == SystemColors.Window:
                    t.BackColor = ZenithUiPalette.Surface;
                    t.ForeColor = ZenithUiPalette.TextPrimary;
                    break;
            }
            ApplyGlassPalette(c);
        }
    }

    // ───────────────────────── 行与按钮 ─────────────────────────

    private static SettingsRowControl Row(string title, string desc, Control action) => new SettingsRowControl(title, desc, action);

    private static ZenithToggleSwitch WhiteSwitch(bool on, Action<bool> apply)
    {
        // Checked is set before the handler is attached, so the initial value never calls apply.
        // Only later toggles pass the new state.
        var sw = new ZenithToggleSwitch { Checked = on };
        sw.CheckedChanged += (_, _) => apply(sw.Checked);
        return sw;
    }

    private Button SmallButton(string text) => CreateStyledButton(text, Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 0, 30);

    /// <summary>主操作按钮（强调色实底），90 × 30。</summary>
    private Button CtaButton(string text) => CreateStyledButton(text, Color.FromArgb(59, 130, 246), Color.White, Point.Empty, 90, 30);

    /// <summary>把几个控件横着排成一组（间隔 8，按最高的那个垂直居中），放进设置行的右侧。</summary>
    private static Panel column(Control[] items)
    {
        var box = new Panel { BackColor = Color.Transparent };
        // Items are laid out left to right, 8 px apart, each centred on the tallest. For example,
        // heights 30 and 24 give y = 0 and y = 3. The trailing gap is removed from the width, and
        // an empty array gives a 0 x 0 panel. Adding the controls here removes them from any
        // earlier parent.
        int h = items.Length == 0 ? 0 : items.Max(c => c.Height), x = 0;
        foreach (var c in items)
        {
            c.Location = new Point(x, (h - c.Height) / 2);
            box.Controls.Add(c);
            x = c.Right + 8;
        }
        box.Size = new Size(Math.Max(0, x - 8), h);
        return box;
    }

    /// <summary>
    /// 工具页的功能卡（320 × 138）：图标、标题、角标、两行说明由 AttachFeatureCard 画，
    /// 底下一排操作按钮。
    /// </summary>
    private Panel CreateSlotCard(string title, string badge, Color badgeColor, string description, Action<Graphics, Rectangle> drawIcon,
        (string Text, string Icon, Color Back, Color Fore, Action OnClick)[] actions, Point location)
    {
        const int cardW = 320, cardH = 138;
        var card = new DoubleBufferedPanel { Location = location, Size = new Size(cardW, cardH), BackColor = Color.Transparent };
        AttachFeatureCard(card, title, badge, description, badgeColor, drawIcon, cardW);
        // Action buttons sit 14 px above the card bottom (y = 138 - 28 - 14 = 96). They start at x
        // = 16, each placed 8 px after the previous button's right edge.
        int x = 16;
        foreach (var a in actions)
        {
            var btn = CreateStyledButton(a.Text, a.Back, a.Fore, new Point(x, cardH - 28 - 14), 0, 28, a.Icon);
            var onClick = a.OnClick;
            btn.Click += (_, _) => onClick();
            card.Controls.Add(btn);
            x = btn.Right + 8;
        }
        return card;
    }

    private static GraphicsPath CreateRoundedPath(Rectangle rect, int radius) => ZenithGlassRenderer.CreateRoundedPath(rect, radius);

    // ───────────────────────── 选项文字 ─────────────────────────

    private static string EdgeLabel(string? edge) => edge switch { "top" => "顶部（推荐）", "left" => "左边", "right" => "右边", _ => "关闭" };
    private static string EdgeText(string? edge) => EdgeLabel(edge);
    /// <summary>
    /// Unknown or null edges map to index 3, the same "off" choice that EdgeLabel shows for them,
    /// so the index and the label agree.
    /// </summary>
    private static int EdgeIndex(string? edge) => edge switch { "top" => 0, "left" => 1, "right" => 2, _ => 3 };

    /// <summary>
    /// The primary screen gets the main-screen label; any other screen shows index + 1. For
    /// example, index 1 reads as secondary screen 2. Both show the screen's pixel bounds.
    /// </summary>
    private static string ScreenText(Screen screen, int index) =>
        $"{(screen.Primary ? "主屏" : $"副屏 {index + 1}")} · {screen.Bounds.Width}×{screen.Bounds.Height}";

    /// <summary>把手长度（对话框档位 100 / 150 / 220）。</summary>
    private static string LenLabel(int dip) => dip <= 100 ? "短" : dip <= 150 ? "中" : "长";
    /// <summary>把手长度（菜单档位 55 / 89 / 144，按相邻两档的中点分）。</summary>
    private static string HandleLenText(int dip) => dip <= 72 ? "短" : dip <= 116 ? "中" : "长";

    /// <summary>弹出前停留（对话框档位 0 / 120 / 280 / 420 / 650 ms）。</summary>
    private static string DwellLabel(int ms) =>
        ms <= 0 ? "无（不用停）" : ms <= 140 ? "快 0.12 秒" : ms <= 280 ? "默认 0.25 秒" : ms <= 450 ? "稍慢 0.4 秒" : "慢 0.6 秒";
    /// <summary>弹出前停留（菜单档位 150 / 300 / 500 ms）。</summary>
    private static string DwellText(int ms) => ms <= 225 ? "快（0.15 秒）" : ms <= 400 ? "中（0.3 秒）" : "慢（0.5 秒）";

    private static string StowLabel(string? mode) => mode switch { "holder" => "放进猫窝", "edge" => "贴边小把手", _ => "关闭" };
    /// <summary>
    /// StowText also treats "nest" as the same choice as "holder". Anything else, including null,
    /// reads as off.
    /// </summary>
    private static string StowText(string? mode) => mode switch { "edge" => "贴边小把手", "nest" or "holder" => "放进猫窝", _ => "关闭" };

    private static string AppearanceLabel(string? key) => key switch { "light" => "浅色", "dark" => "深色", _ => "跟随主页" };
    private static string AppearanceText(string? key) => AppearanceLabel(key);

    /// <summary>悬停切换（对话框档位 0 / 250 / 450 / 700 / 1000 ms）。</summary>
    private static string HoverSwitchLabel(int ms) =>
        ms <= 0 ? "关闭" : ms <= 300 ? "快 0.25 秒" : ms <= 500 ? "默认 0.45 秒" : ms <= 800 ? "稍慢 0.7 秒" : "慢 1.0 秒";
    /// <summary>
    /// Milliseconds are shown as seconds with at most one decimal. For example, 1500 gives "1.5 秒"
    /// and 1000 gives "1 秒".
    /// </summary>
    private static string HoverText(int ms) => ms <= 0 ? "关闭" : $"{ms / 1000.0:0.#} 秒";

    /// <summary>剪贴板保留天数：0 = 永久。</summary>
    private static string FormatRetention(int days) => days <= 0 ? "永久保留" : $"{days} 天";
    private string RetentionLabel(int days) => FormatRetention(days);

    /// <summary>离 v 最近的一档（浮点存的值不一定正好等于档位）。</summary>
    private static int IndexOfValue(float[] values, float v)
    {
        // Returns the index of the nearest entry. Ties keep the earlier index because the
        // comparison is strict, and an empty array returns 0. For example, values {0.8, 1, 1.25}
        // with v = 1.1 have distances 0.3, 0.1 and 0.15, giving index 1.
        int best = 0;
        for (int i = 1; i < values.Length; i++)
            if (Math.Abs(values[i] - v) < Math.Abs(values[best] - v)) best = i;
        return best;
    }
    private static int IndexOfScale(float[] values, float v) => IndexOfValue(values, v);

    private static Color HexToColor(string hex, Color fallback)
    {
        // Any exception from ColorTranslator.FromHtml returns the fallback colour instead.
        try { return ColorTranslator.FromHtml(hex); }
        catch { return fallback; }
    }

    // ───────────────────────── 呼吸灯 ─────────────────────────

    private static ScreenGlowTheme ParseGlowTheme(string? name) =>
        Enum.TryParse<ScreenGlowTheme>(name, true, out var t) ? t : ScreenGlowTheme.Amber;

    /// <summary>选定呼吸灯配色（存进配置、设成默认）并立刻亮一次给用户看。</summary>
    private void StartGlowAlert(string colorHex, ScreenGlowTheme theme)
    {
        // The theme is saved and made the default before the preview fires, so the preview shows
        // the persisted choice. The preview honours the capture-exclusion and continuous settings.
        _manager.Config.ScreenGlowTheme = theme.ToString();
        ZenithScreenGlowAlert.DefaultTheme = theme;
        ConfigurationService.Save(_manager.Config);
        ZenithScreenGlowAlert.Trigger($"⚡ 呼吸灯预览 · {colorHex}", theme,
            excludeFromCapture: _manager.Config.ScreenGlowExcludeFromCapture,
            continuous: _manager.Config.ScreenGlowContinuous);
    }

    // ───────────────────────── 灵动岛页 ─────────────────────────

    /// <summary>顶部灵动岛开关改了猫窝把手的位置：把手按新设置重摆，已建好的「猫窝」页丢掉，下次打开按新值重建。</summary>
    private void SyncEdge()
    {
        // Errors from refreshing the trigger are swallowed so the page reset below still runs.
        try { NestEdgeTrigger.Refresh(); } catch { }
        // Slot 10 is 猫窝 in TabNames. Setting the slot to null before disposing the page makes it
        // count as not built.
        if (_tabPanels[10] is { } nestPage)
        {
            _tabPanels[10] = null!;
            nestPage.Dispose();
        }
    }

    /// <summary>提示音一行：默认 / 静音 / 自定义（选一个 .wav）。kind 为 "im" 时写聊天提醒的提示音。</summary>
    private SettingsRowControl SoundRow(string kind, string sound, string customFile)
    {
        // Maps stored sound keys to dropdown indexes: "none" gives 1, "custom" gives 2, and
        // anything else gives 0 (default).
        int Index(string s) => s == "none" ? 1 : s == "custom" ? 2 : 0;
        // "custom" with an empty file path still shows the generic description.
        string Desc(string s, string file) => s == "custom" && file != "" ? "自定义：" + Path.GetFileName(file) : "来消息时响一声";
        var cmb = new SettingsDropDown(new[] { "默认", "静音", "自定义…" }, 120) { SelectedIndex = Index(sound) };
        var row = Row("提示音", Desc(sound, customFile), cmb);
        // This flag stops the handler from reacting to its own reset of SelectedIndex. Without it,
        // resetting to a previous "custom" choice would reopen the file dialog.
        bool reverting = false;
        cmb.SelectedIndexChanged += (_, _) =>
        {
            if (reverting) return;
            // Default and silent keep the existing custom file path rather than clearing it.
            string file = customFile;
            if (cmb.SelectedIndex == 2)
            {
                using var ofd = new OpenFileDialog { Title = "选择提示音", Filter = "声音文件 (*.wav)|*.wav" };
                if (ofd.ShowDialog(this) != DialogResult.OK)
                {
                    // 没选文件：退回原来的选项
                    reverting = true;
                    cmb.SelectedIndex = Index(sound);
                    reverting = false;
                    return;
                }
                file = ofd.FileName;
            }
            // sound and customFile are captured locals updated on each change. A later cancel
            // therefore reverts to the latest saved choice, not the one the row was built with.
            sound = cmb.SelectedIndex switch { 1 => "none", 2 => "custom", _ => "default" };
            customFile = file;
            // Only kind "im" is written to IslandSettings fields; Save runs for every kind.
            if (kind == "im") { IslandSettings.ImSound = sound; IslandSettings.ImCustomSound = file; }
            IslandSettings.Save();
            row.Subtitle = Desc(sound, file);
        };
        return row;
    }

    private SettingsRowControl MakeSoundRow() => SoundRow("im", IslandSettings.ImSound, IslandSettings.ImCustomSound);

    /// <summary>「测试」：立刻刷新一次额度，把这一家读到的结果弹出来。</summary>
    private async void TestSource(string name, AiQuotaSource source)
    {
        // ClaudeOAuth maps to "claude" and ChatGpt to "chatgpt". Every other source maps to
        // "deepseek".
        string id = source switch { AiQuotaSource.ClaudeOAuth => "claude", AiQuotaSource.ChatGpt => "chatgpt", _ => "deepseek" };
        string result = await QuotaLineAsync(id);
        // Because this is async void, the window can close while the call is awaiting. The
        // IsDisposed check skips the message box in that case.
        if (!IsDisposed) MessageBox.Show(this, result, name + " · 额度测试", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>「测试」：结果写在这一行的说明里，测试期间按钮不可点。</summary>
    private async Task TestCredential(string id, SettingsRowControl row, Button btn)
    {
        // The button stays disabled while the test waits, which blocks overlapping tests from this
        // row. If the row is disposed first, the method returns without touching the row or the
        // button.
        btn.Enabled = false;
        row.Subtitle = "测试中…";
        string result = await QuotaLineAsync(id);
        if (row.IsDisposed) return;
        row.Subtitle = result;
        btn.Enabled = true;
    }

    /// <summary>刷新一次额度，等这一家的新结果（最多 15 秒），拼成一句话。</summary>
    private static async Task<string> QuotaLineAsync(string id)
    {
        // Only an entry updated at or after this moment counts as the new result, so a cached
        // older entry ends the wait only on timeout.
        var since = DateTime.Now;
        AiQuotaService.RefreshNow();
        AiQuota? q = null;
        // Polls every 500 ms for up to 30 tries, about 15 seconds. On timeout, q keeps the last
        // entry found, which may predate the refresh, and that entry is reported.
        for (int i = 0; i < 30; i++)
        {
            await Task.Delay(500);
            q = AiQuotaService.Items.FirstOrDefault(x => x.Id == id);
            if (q != null && q.UpdatedAt >= since) break;
        }
        // Null means the id never appeared in the items during polling.
        if (q == null) return "没有读到额度：这一项没开，或者还没登录 / 填 Key";
        if (!q.Ok) return "读取失败：" + (q.Status ?? "原因未知");
        var parts = new List<string>();
        // Percentages are rounded with the format "0". For example, SessionLeft 42.6 and WeekLeft
        // 80 give "本时段剩 43% · 本周剩 80%".
        if (q.SessionLeft is { } s) parts.Add($"本时段剩 {s:0}%");
        if (q.WeekLeft is { } w) parts.Add($"本周剩 {w:0}%");
        if (!string.IsNullOrEmpty(q.Balance)) parts.Add("余额 " + q.Balance);
        return parts.Count > 0 ? "读取成功：" + string.Join(" · ", parts) : "读取成功";
    }

    // ───────────────────────── 流式页面 ─────────────────────────

    /// <summary>新建一页：外层视口记进 panel，可滚动画布记进 canvas 并返回（控件往画布上放，画布随内容长高）。</summary>
    private Panel NewPage()
    {
        // Each call replaces both fields, so they always refer to the newest page. AutoScroll is
        // off because scrolling moves the canvas's Top (see scrollCanvas and ApplyScroll).
        panel = new Panel { AutoScroll = false, BackColor = Color.Transparent, Dock = DockStyle.Fill };
        // GrowOnly lets the canvas grow taller as rows are added but never shrink. The width of
        // 652 matches a SettingsCardGroup.
        canvas = new Panel { BackColor = Color.Transparent, Location = Point.Empty, Width = 652, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly };
        panel.Controls.Add(canvas);
        return canvas;
    }

    private static void AddVersionFooter(Control page, int y)
    {
        // The label takes page.Width at call time and has no anchor, so later width changes do not
        // resize it.
        page.Controls.Add(new Label
        {
            Text = "天才猫桌面 v2.0.0 · © 2026 示例作者",
            Location = new Point(0, y),
            Size = new Size(page.Width, 20),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = AboutMuted,
            Font = ZenithFontManager.Create(8.5f),
            BackColor = Color.Transparent
        });
    }

    /// <summary>pt（root 坐标）下面是不是一个自己会滚的控件（它自己处理滚轮，页面不跟着滚）。</summary>
    private static bool PointInControl(Control root, Point pt)
    {
        // Walks from root down to the deepest control under the point, converting the same screen
        // point into each child's coordinates. It returns true at the first auto-scrolling
        // container or list box on that chain.
        var screen = root.PointToScreen(pt);
        for (var c = root.GetChildAtPoint(pt); c != null; c = c.GetChildAtPoint(c.PointToClient(screen)))
            if (c is ScrollableControl { AutoScroll: true } || c is ListBox) return true;
        return false;
    }

    /// <summary>页面的画布（第一个子控件）上下挪 dy，限制在 0 ~ 画布高 − 视口高 之间。</summary>
    private static void scrollCanvas(Panel page, int dy)
    {
        // Relies on the canvas being the page's first child, as NewPage arranges.
        if (page.Controls.Count == 0) return;
        var c = page.Controls[0];
        int max = Math.Max(0, c.Height - page.ClientSize.Height);
        // The scroll offset is -Top. For example, a 1000-pixel canvas in a 600-pixel viewport
        // gives max = 400. From Top = -350, a dy of 120 clamps to 400 and Top becomes -400. A
        // negative dy scrolls up and stops at 0.
        c.Top = -Math.Clamp(-c.Top + dy, 0, max);
    }

    /// <summary>把页面画布滚到 y（限制在可滚范围内），滚动位置写回 scrollY。</summary>
    private static void ApplyScroll(Panel page, int y, ref int scrollY)
    {
        if (page.Controls.Count == 0) return;
        var c = page.Controls[0];
        // Uses the same clamp as scrollCanvas but to an absolute position. The clamped value is
        // written back so the caller's stored position matches the canvas.
        scrollY = Math.Clamp(y, 0, Math.Max(0, c.Height - page.ClientSize.Height));
        c.Top = -scrollY;
    }

    // ───────────────────────── 快捷键 ─────────────────────────

    /// <summary>自定义区下一张卡的位置：比现有最小的负位置再小 1，没有就是 -1。</summary>
    private static int NextCustomPosition() =>
        PrireNorHotKeyManager.Items.Where(x => x.Position < 0).Select(x => x.Position).DefaultIfEmpty(0).Min() - 1;

    /// <summary>在自定义区末尾插一张「新建操作」空卡（不带键），之后右键它换程序、文件夹或网址。</summary>
    private void InsertQuickActionTemplate(Action onRefresh)
    {
        // Custom cards use negative positions. DefaultIfEmpty(0) makes the first one -1, and each
        // new card goes one below the current smallest. The card starts with no key and no target.
        PrireNorHotKeyManager.SetSlotTarget(NextCustomPosition(), "", "新建操作", QuickKeyTargetType.Application, "", "", 0, 0);
        onRefresh();
    }

    /// <summary>「录入快捷键」：在自定义区新建一张卡，先录按键再选目标；录键时取消就把这张空卡删掉。</summary>
    private void StartQuickKeyCapture()
    {
        int pos = NextCustomPosition();
        // The card is created first and the capture dialog edits that position. A cancel clears
        // the slot again and refreshes, so no empty card remains.
        PrireNorHotKeyManager.SetSlotTarget(pos, "", "新建操作", QuickKeyTargetType.Application, "", "", 0, 0);
        using (var dlg = new QuickKeyCaptureDialog(pos, "新建操作", "", 0, 0))
        {
            if (dlg.ShowDialog(GetQuickActionsDialogOwner()) != DialogResult.OK)
            {
                PrireNorHotKeyManager.ClearSlot(pos);
                RefreshAllQuickKeyWorkspaces();
                return;
            }
        }
        // After a successful capture, the target picker opens for the same slot, and the
        // workspaces are refreshed again afterwards.
        OpenAppPicker(pos, RefreshAllQuickKeyWorkspaces);
        RefreshAllQuickKeyWorkspaces();
    }

    /// <summary>「命令行」：几条常用系统命令做成模板，点一条就在自定义区新建一张命令卡；最后一项是自己写命令。</summary>
    private void ShowCommandTemplatesPage()
    {
        var menu = new ZenithContextMenuStrip(true);
        menu.AddHeaderItem("命令模板");
        menu.Items.Add(new ToolStripSeparator());
        foreach (var (name, cmd) in new[]
        {
            ("锁定电脑", "rundll32.exe user32.dll,LockWorkStation"),
            ("打开任务管理器", "taskmgr"),
            ("清空回收站", "PowerShell -NoProfile -Command Clear-RecycleBin -Force"),
            ("刷新 DNS 缓存", "ipconfig /flushdns"),
        })
        {
            menu.AddCustomItem(name, () =>
            {
                // The position is computed at click time, so picking templates repeatedly gives
                // each new Command card its own slot.
                PrireNorHotKeyManager.SetSlotTarget(NextCustomPosition(), cmd, name, QuickKeyTargetType.Command, "", "", 0, 0);
                RefreshAllQuickKeyWorkspaces();
            }, ZenithMenuIcons.Lightning);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.AddCustomItem("自定义启动命令…", OpenCustomLaunchEditor, ZenithMenuIcons.App);
        // The templates appear as a context menu at the cursor, not as a page.
        menu.Show(Cursor.Position);
    }

    // ───────────────────────── 工具页 ─────────────────────────

    /// <summary>「一键整理」：按整理规则把桌面散落的文件归进收纳盒，再弹出结果。</summary>
    private void StartDesktopOrganize()
    {
        // Called with null for both optional arguments. The tiles are re-rendered afterwards, and
        // any failure showing the result toast is ignored.
        var res = AutoJanitorEngine.Execute(_manager, null, null);
        foreach (var tile in _manager.Tiles) tile.Render();
        try { TidyResultToast.Show(_manager, res); } catch { }
    }

    /// <summary>
    /// This marker is written into every backup. ReadSettingsBackup rejects any file whose Kind
    /// differs.
    /// </summary>
    private const string BackupKind = "PrireNorSettingsBackup";

    /// <summary>迁移备份文件：快捷键表 + 收纳盒布局（与布局快照同一份配置）。</summary>
    private sealed class SettingsBackup
    {
        /// <summary>
        /// The property names become the JSON keys, so renaming them stops existing backup files
        /// from being read back.
        /// </summary>
        public string Kind { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public List<QuickKeyItem>? QuickKeys { get; set; }
        public ZenithConfig? Layout { get; set; }
    }

    /// <summary>「备份配置」：快捷键和收纳盒布局存成一个文件，换电脑后用「导入配置」读回。</summary>
    private void ExportSettingsBackup()
    {
        using var sfd = new SaveFileDialog
        {
            Title = "备份配置",
            Filter = "天才猫配置备份 (*.json)|*.json",
            FileName = "天才猫配置备份_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".json"
        };
        // Cancelling returns silently. Write errors are shown in a warning box instead of
        // propagating.
        if (sfd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            WriteSettingsBackup(sfd.FileName);
            MessageBox.Show(this, "快捷键和收纳盒布局已备份到：\n" + sfd.FileName, "备份成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "备份失败：" + ex.Message, "天才猫桌面", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>「导入配置」：读回备份文件；不是天才猫备份的文件原样拒绝，什么都不改。</summary>
    private void ImportSettingsBackup()
    {
        using var ofd = new OpenFileDialog { Title = "导入配置", Filter = "天才猫配置备份 (*.json)|*.json|所有文件 (*.*)|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            string result = ReadSettingsBackup(ofd.FileName);
            // The workspaces are refreshed only after a successful read. Both parse rejections and
            // I/O errors end up in the warning box with their message.
            RefreshAllQuickKeyWorkspaces();
            MessageBox.Show(this, result, "导入成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "导入失败：" + ex.Message, "天才猫桌面", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    internal void WriteSettingsBackup(string path)
    {
        // 先把内存里的布局落盘，备份和磁盘上的一致
        _manager.SaveState();
        // The backup holds a copy of the current hot-key list and the manager's config object as
        // it stands after SaveState.
        var backup = new SettingsBackup { Kind = BackupKind, CreatedAt = DateTime.Now, QuickKeys = PrireNorHotKeyManager.Items.ToList(), Layout = _manager.Config };
        // Writes indented UTF-8 JSON. File.WriteAllText replaces any existing file at the path.
        File.WriteAllText(path, JsonSerializer.Serialize(backup, new JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// 读回备份：快捷键整表替换（经 PrireNorHotKeyManager.ImportConfig），布局按收纳盒 Id 还原位置。
    /// 文件读不成备份时抛 InvalidDataException，消息就是拒绝的原因。返回导入结果的说明。
    /// </summary>
    internal string ReadSettingsBackup(string path)
    {
        SettingsBackup? backup;
        // Malformed JSON becomes null so it gets the same rejection as a wrong Kind. I/O errors
        // from ReadAllText are not caught here and reach the caller.
        try { backup = JsonSerializer.Deserialize<SettingsBackup>(File.ReadAllText(path)); }
        catch (JsonException) { backup = null; }
        if (backup == null || backup.Kind != BackupKind)
            throw new InvalidDataException("这个文件不是天才猫的配置备份");

        int keys = 0, tiles = 0;
        // One temp file with a GUID name is reused for both sections, because both import calls
        // take a file path. The finally deletes it even if an import throws, and ignores delete
        // failures.
        string tmp = Path.Combine(Path.GetTempPath(), "prirenor_import_" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            // A missing or empty key list skips the import and leaves the current hot keys as they
            // are. The count includes only keys with a non-blank target path, and stays 0 if
            // ImportConfig returns false.
            if (backup.QuickKeys is { Count: > 0 })
            {
                File.WriteAllText(tmp, JsonSerializer.Serialize(backup.QuickKeys), System.Text.Encoding.UTF8);
                if (PrireNorHotKeyManager.ImportConfig(tmp))
                    keys = backup.QuickKeys.Count(x => !string.IsNullOrWhiteSpace(x.TargetPath));
            }
            if (backup.Layout != null)
            {
                // The layout overwrites the same temp file. The number of restored tiles comes
                // back from RestoreLayoutFromBackup.
                File.WriteAllText(tmp, JsonSerializer.Serialize(backup.Layout), System.Text.Encoding.UTF8);
                tiles = _manager.RestoreLayoutFromBackup(tmp);
            }
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
        }
        return $"已导入 {keys} 个快捷键，还原了 {tiles} 个收纳盒的位置";
    }

    // ───────────────────────── 其它 ─────────────────────────

    private void ShowBlacklistDialog()
    {
        using var dlg = new Pawste.PawsteExcludedAppsDialog(null);
        dlg.ShowDialog(this);
    }

    /// <summary>喵一下装好了：打开它自己的设置窗口。</summary>
    private void MiaoLinkButton_Click(object? sender, EventArgs e)
    {
        string exe = GetMiaoYiXiaInstallPath();
        // An empty path means the app was not found, so nothing starts. Start failures are
        // ignored.
        if (exe == "") return;
        try { Process.Start(new ProcessStartInfo { FileName = exe, Arguments = "--settings", UseShellExecute = false }); }
        catch { }
    }

    /// <summary>喵一下的安装位置（HKCU\Software\MiaoYiXia 的 InstallPath 下的 MiaoYiXia.exe），没装返回空串。</summary>
    private static string GetMiaoYiXiaInstallPath()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\MiaoYiXia");
            // A missing key, a non-string value, an empty directory or a directory without the exe
            // all give an empty result. Any exception from the registry or file check does the
            // same.
            if (key?.GetValue("InstallPath") is string dir && dir != "")
            {
                string exe = Path.Combine(dir, "MiaoYiXia.exe");
                if (File.Exists(exe)) return exe;
            }
        }
        catch { }
        return "";
    }

    /// <summary>猫爪板设置页：控件引用与各行的回调。</summary>
    private sealed partial class ClipboardPageState
    {
        /// <summary>
        /// s is the clipboard settings object the page edits. The other fields hold the page's
        /// controls, its callbacks and its own scroll offset, so the handlers can share them.
        /// </summary>
        public ClipSettings s = null!;
        public (string, string)[] sepOpts = Array.Empty<(string, string)>();
        public Predicate<(string, string)>? gve;
        public IWin32Window gvd = null!;
        public Panel panel = null!;
        public Panel canvas = null!;
        public int scrollY;
        public MouseEventHandler onWheel = null!;
        public Action? refreshStats;
        public SettingsRowControl rowEnabled = null!;
        public ZenithToggleSwitch swEnabled = null!, swText = null!, swImages = null!, swFiles = null!, swRich = null!, swOcr = null!, swPlain = null!, swSens = null!;
        public Button btnLayout = null!, btnRetention = null!, btnMaxItems = null!, btnSep = null!, btnClear = null!;
        public Label lblStats = null!;

        /// <summary>
        /// Forwards to the static FormatRetention, so 0 or less reads as permanent.
        /// </summary>
        internal string RetentionText(int days) => FormatRetention(days);
    }

    /// <summary>「停留时间」菜单里的一项。</summary>
    private sealed partial class DwellOptionState
    {
        internal void OnClick(object? sender, EventArgs e)
        {
            // Writes v into the shared config as the dwell time, saves it, relabels the dwell
            // button through DwellText, and re-applies the edge trigger while ignoring refresh
            // errors.
            var page = parent.page;
            page.cfg.NestEdgeDwellMs = v;
            ConfigurationService.Save(page.cfg);
            page.btnDwell.Text = DwellText(v);
            try { NestEdgeTrigger.Refresh(); } catch { }
        }
    }

    /// <summary>「打开位置」菜单：关闭后释放菜单。</summary>
    private sealed class OpenAtMenuState
    {
        public ContextMenuStrip menu = null!;
        public NestPageState page = null!;

        internal void OnMenuClosed(object? sender, ToolStripDropDownClosedEventArgs e)
        {
            // BeginInvoke defers disposal until after the Closed event has returned, so the menu
            // is not disposed inside its own event. The disposal runs later on the owner's UI
            // thread.
            page.owner.BeginInvoke(new Action(menu.Dispose));
        }
    }
}
