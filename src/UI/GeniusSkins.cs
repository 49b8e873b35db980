/*
 * Holds the process-wide glass state: the active skin chosen from a fixed list, an optional accent
 * override, and two densities, one for module cards and one for floating widgets. Set, SetDensity
 * and the system theme handler bump Version when anything visible changes, so renderers can
 * compare against it and redraw. Boxes and Widgets derive density-adjusted copies of the current
 * skin through Adjust and cache them per skin key and density. Load applies saved configuration,
 * while ApplyAndSave and SetAccentAndSave change one setting and persist the whole configuration.
 */
namespace VelteRix.Prototype.UI;

/// <summary>
/// 玻璃皮肤。<br/>
/// 每套 = 一种完整质感：托盘自己的 <b>玻璃色</b> + <b>色相（主题色）</b> ＋ 边框高光 ＋ 弹窗遮罩。
/// 切皮肤会整体换一套“玻璃色 + 色相 + 高光”，而不只是换主题色 —— 这就是为什么整体会变、
/// 而不是只有按钮/滑动条变了。<br/>
/// 模块可以 <b>半透明</b>（背后透出桌面），也可以 <b>完全不透明</b>（像实体卡片）。
/// </summary>
internal static class GeniusSkins
{
    /// <summary>调试：呼吸 强制深/浅（null=跟系统）。仅截图用。</summary>
    internal static bool? DebugBreatheDark;

    /// <summary>
    /// Order matters here: the first entry is both the starting skin and the fallback that Find
    /// returns for any unknown key.
    /// </summary>
    public static readonly GeniusSkin[] All =
    [
        new("frost",    "冰川磨砂","清透浅色磨砂，任何壁纸都好看",
            Color.FromArgb( 56,  30, 40, 70), Color.FromArgb( 84, 255, 255, 255),
            Color.FromArgb( 34, 230, 236, 255), Color.FromArgb(190, 255, 255, 255),
            Color.FromArgb( 80, 255, 255, 255), Color.FromArgb( 46, 255, 255, 255),
            Color.FromArgb( 96, 165, 250), Color.FromArgb(125, 170, 230), Color.FromArgb( 70, 110, 190)),
        new("graphite","深空石墨","深灰半透明，文字最清楚",
            Color.FromArgb(170,  24,  28,  38), Color.FromArgb( 26, 255, 255, 255),
            Color.FromArgb(  8, 255, 255, 255), Color.FromArgb(110, 255, 255, 255),
            Color.FromArgb( 40, 255, 255, 255), Color.FromArgb( 20, 255, 255, 255),
            Color.FromArgb( 96, 165, 250), Color.FromArgb( 70, 76, 92),  Color.FromArgb( 32, 36, 46)),
        new("aurora",  "极光幻紫","紫蓝渐变，带一点梦幻感",
            Color.FromArgb(110,  46,  32,  96), Color.FromArgb( 80, 167, 139, 250),
            Color.FromArgb( 60,  59, 130, 246), Color.FromArgb(170, 221, 214, 254),
            Color.FromArgb( 70, 196, 181, 253), Color.FromArgb( 40, 255, 255, 255),
            Color.FromArgb(167, 139, 250), Color.FromArgb(150, 120, 240), Color.FromArgb( 60, 110, 230)),
        new("mint",    "薄荷森林","青绿色调，清新护眼",
            Color.FromArgb(110,  10,  60,  58), Color.FromArgb( 70, 110, 231, 183),
            Color.FromArgb( 45,  20, 184, 166), Color.FromArgb(170, 209, 250, 229),
            Color.FromArgb( 70, 167, 243, 208), Color.FromArgb( 36, 255, 255, 255),
            Color.FromArgb( 52, 211, 153), Color.FromArgb( 70, 200, 160), Color.FromArgb( 20, 120, 120)),
        new("sunset",  "落日暖橙","暖橙到粉色，温暖柔和",
            Color.FromArgb(100,  90,  40,  36), Color.FromArgb( 80, 251, 146,  60),
            Color.FromArgb( 55, 236,  72, 153), Color.FromArgb(170, 254, 215, 170),
            Color.FromArgb( 70, 251, 207, 232), Color.FromArgb( 36, 255, 255, 255),
            // 强调色：落日暖橙 #FB923C
            Color.FromArgb(251, 146,  60), Color.FromArgb(250, 150,  80), Color.FromArgb(220,  80, 140)),
        new("midnight","午夜纯黑","接近不透明的黑，专注不分心",
            Color.FromArgb(215,  12,  14,  20), Color.FromArgb( 16, 255, 255, 255),
            Color.FromArgb(  4, 255, 255, 255), Color.FromArgb( 70, 255, 255, 255),
            Color.FromArgb( 30, 255, 255, 255), Color.FromArgb( 12, 255, 255, 255),
            Color.FromArgb( 96, 165, 250), Color.FromArgb( 24,  26,  32), Color.FromArgb(  8,   9,  12)),
        // 呼吸：全局深/浅跟随系统（FinderTheme.Dark）。
        new("breathe", "呼吸","苹果式克制，深浅自动跟随系统",
            Color.FromArgb(179,  30, 30, 32),
            Color.FromArgb(  0, 255, 255, 255),
            Color.FromArgb(  0, 255, 255, 255),
            Color.FromArgb( 26, 255, 255, 255),
            Color.FromArgb( 26, 255, 255, 255),
            Color.FromArgb(  0, 255, 255, 255),
            // 强调色 #FFC23D / 深一档 #F5B01E
            Color.FromArgb(255, 194, 61), Color.FromArgb(245, 176, 30),
            Color.FromArgb( 44,  44,  46)),
        // ── 呼吸·深色：与呼吸同一家族，始终深色 ──
        new("breathe_dark", "呼吸 · 深色","苹果式克制，始终深色",
            Color.FromArgb(179,  30, 30, 32),
            Color.FromArgb(  0, 255, 255, 255),
            Color.FromArgb(  0, 255, 255, 255),
            Color.FromArgb( 26, 255, 255, 255),
            Color.FromArgb( 26, 255, 255, 255),
            Color.FromArgb(  0, 255, 255, 255),
            Color.FromArgb(255, 194, 61),
            Color.FromArgb( 28,  28, 30),
            Color.FromArgb( 44,  44, 46)),
    ];

    /// <summary>
    /// Current is replaced only through Set, and it is never null because Find always returns an
    /// entry of All.
    /// </summary>
    public static GeniusSkin Current { get; private set; } = All[0];

    /// <summary>强调色覆盖（空 = 跟随皮肤默认）。用户在设置里点取的自定义色，存进配置。</summary>
    public static string AccentHex { get; private set; } = "";

    /// <summary>预设强调色取色板（空 hex = 跟随皮肤）。点色即改整个主题色，下次启动保持。</summary>
    public static readonly (string Name, string Hex)[] Accents =
    [
        ("跟随皮肤",   ""),
        ("天空蓝", "#60A5FA"),
        ("薄荷绿", "#34D399"),
        ("薰衣紫", "#A78BFA"),
        ("珊瑚粉", "#F472B6"),
        ("琥珀橙", "#FB923C"),
        ("柠檬黄", "#FACC15"),
    ];

    /// <summary>
    /// 玻璃密度（0 最透 &lt; 50 默认 &lt; 100 最厚）。两个开关分开存、互不影响：
    /// 设置页“模块玻璃透明度”只动 <see cref="BoxDensity"/>（模块卡片），
    /// 带玻璃背景的悬浮窗（小组件）只动 <see cref="WidgetDensity"/>。
    /// </summary>
    public static int BoxDensity { get; private set; } = 50;
    /// <summary>
    /// Both densities start at 50, the value at which Adjust returns the skin unchanged.
    /// </summary>
    public static int WidgetDensity { get; private set; } = 50;

    /// <summary>玻璃版本号：皮肤 / 密度一变 ＋1，供着色层检测是否需要重算（通知式刷新）。</summary>
    public static int Version { get; private set; }

    /// <summary>当前强调色：自定义色 > 皮肤默认色。</summary>
    public static Color AccentColor
    {
        get
        {
            // If ColorTranslator.FromHtml cannot parse the override, the exception is swallowed
            // and the skin's own accent is used. For example, "#60A5FA" parses to (96, 165, 250).
            if (!string.IsNullOrWhiteSpace(AccentHex))
                try { return System.Drawing.ColorTranslator.FromHtml(AccentHex); } catch { }
            return Current.Accent;
        }
    }

    /// <summary>强调色深一档（按/悬停用）。</summary>
    public static Color AccentStrongColor => GeniusDraw.Mix(AccentColor, Color.Black, 0.22f);
    /// <summary>
    /// This returns the same value as AccentStrongColor under a shorter name.
    /// </summary>
    public static Color AccentStrong => AccentStrongColor;

    /// <summary>
    /// Matching ignores case, so "Frost" finds the frost skin; a null or unknown key yields All[0].
    /// </summary>
    public static GeniusSkin Find(string key)
        => All.FirstOrDefault(s => string.Equals(s.Key, key, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    /// <summary>是否为呼吸家族（breathe 与 breathe_dark）。</summary>
    public static bool IsBreathe(string key)
        => string.Equals(key, "breathe", StringComparison.Ordinal) ||
           string.Equals(key, "breathe_dark", StringComparison.Ordinal);

    /// <summary>
    /// 呼吸是否用深色。
    ///   优先级：Debug 强制(null=不强制) > breathe_dark 恒 true > breathe 跟随 FinderTheme.Dark > false。
    /// </summary>
    public static bool BreatheDark
    {
        get
        {
            // The checks run in this order, so a non-null debug override wins even over
            // breathe_dark, and any skin outside the breathe family reports false.
            if (DebugBreatheDark != null) return DebugBreatheDark.Value;
            if (string.Equals(Current.Key, "breathe_dark", StringComparison.Ordinal)) return true;
            if (string.Equals(Current.Key, "breathe", StringComparison.Ordinal))
                return Files.FinderTheme.Dark;
            return false;
        }
    }

    /// <summary>
    /// This runs once, before the first use of GeniusSkins, and subscribes to FinderTheme.Changed
    /// for the life of the process.
    /// </summary>
    static GeniusSkins()
    {
        UI.Files.FinderTheme.Changed += OnSystemThemeChanged;
    }

    private static void OnSystemThemeChanged()
    {
        // Skins outside the breathe family return here without bumping Version or redrawing
        // anything.
        if (!IsBreathe(Current.Key)) return;
        Version++;
        try
        {
            // Each tile renders inside its own try, so one failing tile does not stop the rest.
            // The outer try covers a failure while reading the tile list, and widgets are redrawn
            // afterwards either way.
            foreach (var t in WorkspaceManager.Current?.Tiles ?? Enumerable.Empty<TileWindow>())
            {
                try { t.Render(); } catch { }
            }
        }
        catch { }
        try { GeniusWidgetManager.Instance?.RenderAll(); } catch { }
    }

    public static void Load(VelteRix.Prototype.Storage.ZenithConfig config)
    {
        // A null config leaves all defaults in place. Otherwise the skin and accent are applied
        // before the densities, and each step bumps Version only if its values changed.
        if (config == null) return;
        Set(config.GlassSkin, config.AccentHex);
        SetDensity(config.GlassDensity, config.WidgetGlassDensity);
    }

    // 缓存：渲染每帧读 Boxes / Widgets，而 Adjust 每次都新建一套皮肤，
    //   按“皮肤 key + 密度”缓存，键变了才重算。
    private static GeniusSkin? _boxesCache, _widgetsCache;
    /// <summary>
    /// Cache keys join the skin key and density, as in "frost|50", so an adjusted copy is rebuilt
    /// only when either changes and is reused on every other frame.
    /// </summary>
    private static string _boxesKey = "", _widgetsKey = "";

    /// <summary>模块玻璃（模块卡片）用的皮肤——随“模块透明度”变。</summary>
    public static GeniusSkin Boxes
    {
        get
        {
            var key = Current.Key + "|" + BoxDensity;
            if (_boxesCache == null || key != _boxesKey) { _boxesCache = Adjust(Current, BoxDensity); _boxesKey = key; }
            return _boxesCache;
        }
    }

    /// <summary>带玻璃背景的悬浮窗（小组件）用的皮肤——随“悬浮窗透明度”变。</summary>
    public static GeniusSkin Widgets
    {
        get
        {
            var key = Current.Key + "|" + WidgetDensity;
            // This uses the same scheme as Boxes but keys on WidgetDensity, so cards and widgets
            // can show different thicknesses of the same skin at once.
            if (_widgetsCache == null || key != _widgetsKey) { _widgetsCache = Adjust(Current, WidgetDensity); _widgetsKey = key; }
            return _widgetsCache;
        }
    }

    /// <summary>设置两个玻璃开关（0=最透 … 100=最厚，50=皮肤默认）。</summary>
    public static void SetDensity(int boxes, int widgets)
    {
        // Values outside 0..100 are clamped, so 150 is stored as 100. An unchanged pair returns
        // early without bumping Version.
        boxes = Math.Clamp(boxes, 0, 100);
        widgets = Math.Clamp(widgets, 0, 100);
        if (boxes == BoxDensity && widgets == WidgetDensity) return;
        BoxDensity = boxes;
        WidgetDensity = widgets;
        Version++;
    }

    /// <summary>
    /// 按密度调整一套皮肤的背景 tint/top/bottom alpha。
    /// 0→最透(alpha×0.12，还是一层透明玻璃)，50→皮肤默认，100→最厚。
    /// 升到最厚时设一个不透明下限，保证“拉到最大一定厚”。
    /// </summary>
    private static GeniusSkin Adjust(GeniusSkin s, int density)
    {
        // Below 50 the alpha scales linearly from 12% to 100%: frost's top alpha of 84 becomes 10
        // at density 0 and 47 at 25. From 50 up it moves linearly toward max(alpha, cap): with a
        // cap of 120, the same 84 becomes 102 at 75 and 120 at 100, while an alpha already above
        // the cap stays put.
        static int Map(int d, int e, int max)
        {
            if (e < 50) return (int)Math.Round(d * (0.12 + 0.88 * e / 50.0));
            var t = (e - 50) / 50.0;
            var target = Math.Max(d, max);
            return (int)Math.Round(d + (target - d) * t);
        }
        // With clamps the alpha to 0..255 and keeps the original RGB values.
        static Color With(Color c, int a) => Color.FromArgb(Math.Clamp(a, 0, 255), c.R, c.G, c.B);
        // Density 50 returns the very same skin instance, so no copy is made at the default.
        if (density == 50) return s;
        // The copy changes only the alpha of Tint, Top and Bottom, and keeps every other member of
        // the skin. The caps 232, 120 and 90 are the floors these alphas reach at density 100.
        return s with
        {
            Tint   = With(s.Tint,   Map(s.Tint.A,   density, 232)),
            Top    = With(s.Top,    Map(s.Top.A,    density, 120)),
            Bottom = With(s.Bottom, Map(s.Bottom.A, density,  90)),
        };
    }

    /// <summary>换皮肤并写进配置（强调色沿用配置里的）。</summary>
    public static void ApplyAndSave(string skinKey)
    {
        // The skin key is written into the shared configuration and applied together with the
        // accent already stored there; then the configuration is saved.
        var cfg = VelteRix.Prototype.Storage.ConfigurationService.CurrentConfig;
        cfg.GlassSkin = skinKey;
        Set(skinKey, cfg.AccentHex);
        VelteRix.Prototype.Storage.ConfigurationService.Save(cfg);
    }

    /// <summary>换强调色并写进配置（皮肤不变）。</summary>
    public static void SetAccentAndSave(string accentHex)
    {
        var cfg = VelteRix.Prototype.Storage.ConfigurationService.CurrentConfig;
        // A null hex is stored as an empty string, which means following the skin's accent. The
        // current skin is re-applied unchanged.
        cfg.AccentHex = accentHex ?? "";
        Set(Current.Key, cfg.AccentHex);
        VelteRix.Prototype.Storage.ConfigurationService.Save(cfg);
    }

    public static void Set(string? skinKey, string? accentHex)
    {
        var next = Find(skinKey);
        var ac = accentHex ?? "";
        // When both the resolved skin and the accent string match the current ones, nothing
        // changes and Version stays the same. A null accent compares as empty.
        if (next == Current && ac == AccentHex) return;
        Current = next;
        AccentHex = ac;
        Version++;   // 通知着色层重算
    }
}
