/*
 * These classes make up a persisted settings model. ZenithConfig is the root: it holds global
 * preferences and lists of TileConfig and MagicBoxConfig, plus nested GeniusWidgetSettings and
 * GeniusPetSettings. Most members are plain auto-properties with initializers, so a fresh object
 * starts with usable values, and JSON that omits a property leaves its initializer value in place.
 * Members marked JsonIgnore are read-only or aliasing views over other stored values and are not
 * written out. Only a few members hold logic: TileConfig keeps its two skin properties in sync,
 * derives and caches its visible category list through the category classifier, and migrates older
 * category setups; GeniusPetSettings keeps the focus clock scale within bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace VelteRix.Prototype.Storage;

/// <summary>
/// Persisted state of one storage box: position and size, docking and nesting, appearance, the
/// items it holds, and its category setup.
/// </summary>
public class TileConfig
{
    /// <summary>
    /// "N" formats the GUID as 32 hex digits without hyphens, so each new box gets its own id; a
    /// deserialized value replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = "新建收纳盒";
    public string Subtitle { get; set; } = "";
    public int OpacityPercent { get; set; } = 50;
    public bool BlurBackground { get; set; } = true;
    private string _skinStyle = "cinematic";

    /// <summary>
    /// This field has no initializer and stays false, which matches the initial "cinematic" style
    /// until one of the two setters runs.
    /// </summary>
    private bool _use360NativeSkin;
    public string SkinStyle
    {
        get => _skinStyle;
        set
        {
            // The value is lower-cased so that mixed-case input still matches the alias checks
            // below. For example, "Classic_Glow" is stored as "classic_glow" and turns the native
            // flag on, while null or "  " is stored as "cinematic".
            _skinStyle = string.IsNullOrWhiteSpace(value) ? "cinematic" : value.ToLowerInvariant();
            // The flag is recomputed on every style assignment. When both properties are set, as
            // during deserialization, whichever is set last decides the final pair.
            _use360NativeSkin = _skinStyle == "classic360" || _skinStyle == "classic_glow" || _skinStyle == "360";
        }
    }

    public bool Use360NativeSkin
    {
        get => _use360NativeSkin;
        // The two properties keep each other consistent. Turning the flag on sets the canonical
        // "classic360" unless the style is already one of the native aliases; turning it off only
        // resets the style if it was one of the native aliases, so other styles are preserved.
        set
        {
            _use360NativeSkin = value;
            // This alias set must match the one in the SkinStyle setter, or the two properties
            // will disagree about which styles count as native.
            bool nativeAlias = _skinStyle == "classic360" || _skinStyle == "classic_glow" || _skinStyle == "360";
            // Worked cases: style "cinematic" with the flag set true becomes "classic360". Style
            // "360" with the flag set true stays "360". Style "360" with the flag set false
            // becomes "cinematic".
            if (value)
            {
                if (!nativeAlias)
                    _skinStyle = "classic360";
            }
            else if (nativeAlias)
            {
                _skinStyle = "cinematic";
            }
        }
    }

    public bool IsCollapsed { get; set; }
    public string FolderPath { get; set; }
    public bool HasDesktopAssistantHome { get; set; }
    public int ExpandedWidth { get; set; }
    public int ExpandedHeight { get; set; }
    public int HomeExpandedWidth { get; set; }
    public int HomeExpandedHeight { get; set; }
    public bool EdgeHidden { get; set; }
    public bool EdgeDocked { get; set; }
    public int EdgeX { get; set; }
    public int EdgeY { get; set; }
    public bool InNest { get; set; }
    public bool NestFromEdge { get; set; }
    public int NestOrder { get; set; }

    public string SortBy { get; set; } = "default";
    public int X { get; set; } = 100;
    public int Y { get; set; } = 100;
    public int Width { get; set; } = 360;
    public int Height { get; set; } = 460;
    public string ThemeColorHex { get; set; } = "#0078D4";
    public string Role { get; set; } = "";
    public string ActiveTodoTag { get; set; } = "全部";
    public string TodoViewMode { get; set; } = "list";
    public bool DockToTaskbarEdge { get; set; } = true;
    public bool DockToScreenEdge { get; set; } = true;
    public string DockEdge { get; set; } = "auto";
    public int ExpandedX { get; set; } = -1;
    public int ExpandedY { get; set; } = -1;
    public int CollapsedX { get; set; } = -1;
    public int CollapsedY { get; set; } = -1;
    public int HomeExpandedX { get; set; } = -1;
    public int HomeExpandedY { get; set; } = -1;
    public int HomeCollapsedX { get; set; } = -1;
    public int HomeCollapsedY { get; set; } = -1;
    public int HomeCollectionSplitPercent { get; set; } = 52;
    public bool CompactClockSeconds { get; set; } = true;
    public string EdgeSide { get; set; } = "right";
    /// <summary>
    /// Items feeds both category methods, and its Count is one of the keys that decides whether the
    /// cached category list can be reused.
    /// </summary>
    public List<TileCustomItem> Items { get; set; } = new List<TileCustomItem>();
    // ---- Phase 24 ----
    /// 收纳盒管理类型：Collection / SystemMonitor / DashboardMonitor
    public TileType Type { get; set; }
    /// 收纳盒完整显示模式（通用视图传感器聚合页）
    public TileViewMode ViewMode { get; set; }
    /// 当前折叠边栏的类型筛选。
    public TileCategoryFilter CategoryFilter { get; set; }
    /// 是否显示分类栏，默认关闭。
    public bool ShowCategoryBar { get; set; }
    /// 锁定盒子位置：禁止拖动、贴边以及尺寸变更。
    public bool IsLocked { get; set; }
    /// 阻止该盒子响应全局一键隐藏快捷键（例如存放密钥或常用脚本的盒子）。
    public bool ExcludeFromQuickHide { get; set; }
    // ---- 收纳盒自定义分类 ----
    public List<string> CustomCategories { get; set; } = new List<string>();
    /// <summary>
    /// Both category methods can overwrite this value when it is not among the available
    /// categories, so a saved value may change simply by reading the category list.
    /// </summary>
    public string ActiveCategory { get; set; } = "程序";

    /// <summary>分类筛选列表：标准分类仅在有对应条目时显示；自定义分类始终保留。</summary>
    private int _effectiveCategoriesItemCount = -1;
    private int _effectiveCategoriesListCount = -1;
    /// <summary>
    /// The method returns this list object itself, so every caller within the cache window shares
    /// one instance.
    /// </summary>
    private List<string>? _effectiveCategoriesCache;
    private long _effectiveCategoriesTick;
    /// <summary>
    /// Migration runs first, then a recent cached result is reused when it is still valid.
    /// Otherwise the list is rebuilt from the item tags and custom categories, and ActiveCategory
    /// is corrected against it. Edits that keep both counts the same, such as retagging an item,
    /// only show up after the 400 ms window has passed.
    /// </summary>
    public List<string> GetEffectiveCategories()
    {
        EnsureCategoriesInitialized();
        // Hover 高清预览可能按帧刷新分类行；只有落袋变化会改变条目数，
        // 短 TTL 能避免每帧重建标签和重新分类全部文件。
        var now = Environment.TickCount64;
        // TickCount64 is a millisecond counter. With unchanged counts, calls at 1000 and 1300
        // return the cached list, and a call at 1450 rebuilds it.
        if (_effectiveCategoriesCache != null && _effectiveCategoriesItemCount == Items.Count &&
            _effectiveCategoriesListCount == CustomCategories.Count && now - _effectiveCategoriesTick < 400)
            return _effectiveCategoriesCache;
        // 统计盒内实际出现的分类：条目的 Tag 为标准分类时直接采用，
        // 否则交给分类器重新判定。标准分类仍按固定顺序排列。
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in Items)
        {
            // A standard tag is trusted as stored; any other tag, including an empty one, is
            // recomputed by the classifier. The set ignores case when matching.
            var cat = Services.DesktopItemCategoryClassifier.IsStandardCategory(item.Tag) ? item.Tag : Services.DesktopItemCategoryClassifier.Classify(item);
            present.Add(cat);
        }
        // Non-standard custom categories are always kept. Standard ones survive only if some item
        // falls into them. Their relative order follows CustomCategories.
        var list = CustomCategories
            .Where(c => !Services.DesktopItemCategoryClassifier.IsStandardCategory(c) || present.Contains(c))
            .ToList();
        // Standard categories are only added and reordered when every configured category is
        // standard. Once a custom name is present, the user's own list and order are used as
        // filtered above.
        if (CustomCategories.All(Services.DesktopItemCategoryClassifier.IsStandardCategory))
        {
            // 标准分类跟随实际出现的项目。
            foreach (var std in Services.DesktopItemCategoryClassifier.StandardCategories)
                if (present.Contains(std) && !list.Contains(std, StringComparer.OrdinalIgnoreCase)) list.Add(std);
            // 维持标准顺序
            var order = Services.DesktopItemCategoryClassifier.StandardCategories.ToList();
            // OrderBy is stable and sorts by position in StandardCategories. For example, with
            // standard order [A, B, C] and present categories {C, A}, the result is [A, C].
            list = list.OrderBy(c => order.IndexOf(c)).ToList();
        }
        // An empty result leaves ActiveCategory unchanged. Otherwise an active category that is no
        // longer shown is replaced by the first one shown.
        if (list.Count > 0 && !list.Contains(ActiveCategory, StringComparer.OrdinalIgnoreCase))
            ActiveCategory = list[0];
        _effectiveCategoriesCache = list;
        _effectiveCategoriesTick = now;
        _effectiveCategoriesItemCount = Items.Count;
        _effectiveCategoriesListCount = CustomCategories.Count;
        return list;
    }

    /// 旧配置兼容：空列表或老的“全部 / 文档 / 程序 / 文件夹 / 图片”分类
    /// 会被迁移到统一的标准分类，并按分类器重新标记条目。
    public void EnsureCategoriesInitialized()
    {
        // A null list, which can come from a JSON null, becomes empty and is then migrated like
        // any empty list.
        CustomCategories ??= new List<string>();
        var legacy = new[] { "全部", "文档", "程序", "文件夹", "图片" };
        // The legacy setup is recognised only when the list has exactly five entries and all five
        // legacy names are present, in any order. Contains compares case-sensitively here.
        if (CustomCategories.Count == 0 ||
            (CustomCategories.Count == legacy.Length && legacy.All(c => CustomCategories.Contains(c))))
        {
            // Migration overwrites every item's Tag with the classifier's result, discarding
            // previous tags.
            CustomCategories = Services.DesktopItemCategoryClassifier.StandardCategories.ToList();
            foreach (var item in Items)
                item.Tag = Services.DesktopItemCategoryClassifier.Classify(item);
        }
        // FirstOrDefault yields null only if the category list is empty, and in that case the
        // fixed fallback name is used.
        if (string.IsNullOrWhiteSpace(ActiveCategory) || ActiveCategory == "全部" || !CustomCategories.Contains(ActiveCategory))
            ActiveCategory = CustomCategories.FirstOrDefault() ?? "程序";
    }
}

/// <summary>
/// Root of the saved settings: app-wide switches, preview and file-window memory, nest and edge
/// behaviour, plus the lists of boxes and magic boxes and the nested widget and pet settings.
/// </summary>
public class ZenithConfig
{
    public string Version { get; set; } = "1.4.2";
    /// Runner（妙启）呼出快捷键，形如 "Alt+Space" / "Ctrl+Space"；空 = 不占用系统全局热键。
    public string RunnerHotkey { get; set; } = "Alt+Space";
    public bool MagneticSnapEnabled { get; set; } = true;
    public bool AutoJanitorEnabled { get; set; } = true;
    /// 小保姆归档保留小时数（> 这个时长没动过的桌面图标才归档）。
    public int JanitorRetentionHours { get; set; } = 72;
    /// <summary>
    /// These timestamps stay null until something records them.
    /// </summary>
    public DateTime? UsageTrackingSince { get; set; }
    public bool ArchiveRestoreOffered { get; set; }
    public DateTime? StaleSuggestedAt { get; set; }
    // ---- 预览文件库记忆 ----
    /// 每个媒体文件记住的预览窗口大小（比例），键 = 规范化路径，值 = 尺寸比例。
    public Dictionary<string, double> PreviewDocSizeFrac { get; set; } = new();
    /// 预览音量（0~1，全程一份共享）。
    public double PreviewVolume { get; set; } = 1.0;
    public string PreviewScreen { get; set; } = "";
    /// <summary>
    /// Preview position starts at -1 on both axes.
    /// </summary>
    public double PreviewXDip { get; set; } = -1;
    public double PreviewYDip { get; set; } = -1;
    public double PreviewSizeFrac { get; set; }
    /// 预览窗口层静音播放；切换文件或重开预览都沿用。
    public bool PreviewMuted { get; set; }
    /// 预览窗口层记忆：右下 ⓘ 面板是否展开（新预览会沿用这个状态）。
    public bool PreviewInfoOpen { get; set; }
    /// 预览窗口层记忆：全屏状态（下次打开重新呼出预览会直接呼出）。
    public bool PreviewFullscreen { get; set; }
    public List<TileConfig> Tiles { get; set; } = new List<TileConfig>();
    /// 屏幕灯带主题名（Retained/Amber/Cyan/Mint/Blush）；与显示它的进程无关。
    public string ScreenGlowTheme { get; set; } = "Amber";
    public bool ScreenGlowContinuous { get; set; } = true;
    public bool ScreenGlowExcludeFromCapture { get; set; } = true;
    // ---- 精灵 · 桌面微件（时钟/天气、待办、倒数日、系统信息）----
    public GeniusWidgetSettings Widgets { get; set; } = new();
    public string TrayClickAction { get; set; } = "toggle"; // left | toggle | open
    public bool DesktopDoubleClickToggle { get; set; }
    // ---- 皮肤 / 主题 ----
    public string GlassSkin { get; set; } = "frost"; // frost | crystal | dark | paper | aurora
    public int GlassDensity { get; set; }
    public int WidgetGlassDensity { get; set; }
    public string AccentHex { get; set; } = ""; // 空 = 各收纳盒自己的主题色
    /// 设置页读强调色用的名字，与 AccentHex 是同一个值。
    [System.Text.Json.Serialization.JsonIgnore] public string AccentColor => AccentHex;
    /// 全局“模糊背景 / 文件视图”开关显示的值：设置页逐盒写入，这里跟第一个收纳盒走。
    [System.Text.Json.Serialization.JsonIgnore] public bool BlurBackground => Tiles.FirstOrDefault()?.BlurBackground ?? true;
    [System.Text.Json.Serialization.JsonIgnore] public TileViewMode ViewMode => Tiles.FirstOrDefault()?.ViewMode ?? TileViewMode.Grid;
    public GeniusPetSettings Pet { get; set; } = new();
    // ---- 魔盒 ----
    public List<MagicBoxConfig> MagicBoxes { get; set; } = new List<MagicBoxConfig>();
    public bool MagicBoxIntroShown { get; set; }
    // ---- 暂移转台（桌面边缘小投递口）----
    public bool DesktopInboxEnabled { get; set; } = true;
    /// 暂移转台位置（物理像素，右上角锚点坐标）；-1 = 默认（工作区右上角）。
    public int InboxX { get; set; } = -1;
    public int InboxY { get; set; } = -1;
    public bool InboxIntroShown { get; set; }
    // ---- 文件视界：VelteRix 独立文件管理器 ----
    /// 桌宠呼出收纳站走“全新 VelteRix 文件视界”路线；关闭则回到旧 WPF 收纳盒面板。
    public bool FileManagerUseGenius { get; set; } = true;
    /// 新结构：命名收纳盒 = 文件视界里的一个文件夹；
    /// 开启则文件管理器根目录下显示各收纳盒文件夹。
    public bool FileManagerOpenBoxFolders { get; set; } = true;
    /// 文件视界：文件名是否显示扩展名（右键菜单也可切换）。
    public bool FileManagerShowExtensions { get; set; } = true;
    /// <summary>
    /// These switches default to false because they have no initializer.
    /// </summary>
    public bool FileManagerShowHidden { get; set; }
    public bool FileManagerHideOnClose { get; set; } = true;
    public bool FileManagerTakeOverWinE { get; set; }
    public double FilesWinWDip { get; set; } = 1100;
    public double FilesWinHDip { get; set; } = 680;
    /// 主窗口上次所在的屏幕标识，下次在该显示器重开。
    public string? FilesWinScreen { get; set; }
    /// <summary>
    /// The window position is nullable and stays null until a position is saved.
    /// </summary>
    public double? FilesWinXDip { get; set; }
    public double? FilesWinYDip { get; set; }
    public bool FilesWinMaximized { get; set; }
    /// 缩略图大小偏好（键=规范化文件夹路径 → 像素边长）。
    public Dictionary<string, int> FilesThumbSizeByFolder { get; set; } = new();
    /// 文件视界：每文件夹视图偏好。
    public Dictionary<string, string> FilesViewByFolder { get; set; } = new();
    public Dictionary<string, long> FilesFolderPrefStamp { get; set; } = new();
    /// 缩略图名称显示：off/auto/always（默认 auto = 悬停、选中才显示）。
    public string FilesThumbNames { get; set; } = "auto";
    /// 缩略图是否两端对齐排布。
    public bool FilesJustified { get; set; } = true;
    public string NestHotkey { get; set; } = "Ctrl+Alt+E";
    public string NestEdge { get; set; } = "off";
    public double NestEdgeYFrac { get; set; } = 0.382;
    public int NestEdgeHandleLenDip { get; set; } = 89;
    /// 把手沿屏幕边的偏移（DIP）；-1 = 默认位置。
    public int NestEdgeHandleOffsetDip { get; set; } = -1;
    public int NestEdgeDwellMs { get; set; } = 150;
    /// 收纳站边缘停靠所在的屏幕标识。
    public string? NestEdgeScreen { get; set; }
    public bool NestEdgeAutoHide { get; set; }
    /// 抽屉外观（视图区皮肤，不影响窗口外壳），默认 home。
    public string NestAppearance { get; set; } = "home";
    /// 桌宠精灵逗留收纳盒换层节流（毫秒）
    public int NestHoverSwitchMs { get; set; } = 1000;
    public bool NestStowTipShown { get; set; }
    public string BoxStowMode { get; set; } = "nest"; // nest=常备柜 / tile=单盒(旧兼容)
    /// <summary>
    /// The property is nullable, so a JSON null is kept as null rather than replaced by "last".
    /// </summary>
    public string? NestOpenTarget { get; set; } = "last"; // last | root | custom
    public string NestOpenCustomPath { get; set; } = "";
    /// 设置页“固定打开到该文件夹”：写入即改为指定文件夹（与 NestOpenCustomPath 同一个值）。
    [System.Text.Json.Serialization.JsonIgnore]
    public string NestOpenPath
    {
        get => NestOpenCustomPath;
        // Assigning a non-empty path also switches the target to "custom". Assigning an empty or
        // null path clears the path but leaves NestOpenTarget as it was.
        set { NestOpenCustomPath = value; if (!string.IsNullOrEmpty(value)) NestOpenTarget = "custom"; }
    }
    /// <summary>
    /// Pin size and position are stored separately from the hover pop-up size above.
    /// </summary>
    public bool NestPinned { get; set; }
    /// 收纳站详情面板尺寸（DIP）。
    public int NestPopWidthDip { get; set; } = 377;
    public int NestPopHeightDip { get; set; } = 610;
    /// 钉在屏幕上的窗口尺寸（与 hover 详情分开）。
    public int NestPinWidthDip { get; set; } = 377;
    public int NestPinHeightDip { get; set; } = 610;
    /// 钉住窗口的记忆位置；-1 = 使用默认位置。
    public int NestPinXDip { get; set; } = -1;
    public int NestPinYDip { get; set; } = -1;
    public string? NestPinScreen { get; set; }
    /// 用户自定义 AI 启动命令（追加进收纳站 AI 菜单）。
    public List<string> CustomAiCommands { get; set; } = new List<string>();
}

/// <summary>
/// One saved magic box, with its own id, an action name, a screen position, and an optional
/// parameter.
/// </summary>
public class MagicBoxConfig
{
    /// <summary>
    /// The id uses the same 32-hex-digit GUID format as TileConfig.Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Action { get; set; } = "zip";
    public int X { get; set; } = -1;
    public int Y { get; set; } = -1;
    // 动作附加参数；旧配置缺少该字段时默认为空。
    public string Option { get; set; } = "";
}

/// 精灵 · 桌面微件 设置
public class GeniusWidgetSettings
{
    // ---- 各组件显隐 ----
    public bool ClockWeatherVisible { get; set; } = true;
    /// <summary>
    /// Widget visibility flags default to shown, except SystemInfoVisible further down.
    /// </summary>
    public bool TodoVisible { get; set; } = true;
    public bool AnniversaryVisible { get; set; } = true;
    // ---- 各组件位置：-1 = 自动落点 ----
    public int ClockWeatherX { get; set; } = -1;
    public int ClockWeatherY { get; set; } = -1;
    public int TodoX { get; set; } = -1;
    public int TodoY { get; set; } = -1;
    public int AnniversaryX { get; set; } = -1;
    public int AnniversaryY { get; set; } = -1;
    /// 待办：相对位置与缩放记忆
    public double? TodoRelX { get; set; }
    public double? TodoRelY { get; set; }
    public double? TodoRelScale { get; set; }
    public string? TodoDevice { get; set; }
    // ---- 系统信息栏（网速/磁盘/电池） ----
    public bool SystemInfoVisible { get; set; }
    public int SystemInfoX { get; set; } = -1;
    public int SystemInfoY { get; set; } = -1;
    public bool SystemInfoShowNet { get; set; } = true;
    public bool SystemInfoShowDisk { get; set; } = true;
    public bool SystemInfoShowBattery { get; set; } = true;
    public bool SystemInfoDockedToTaskbar { get; set; }
    /// 待办中央面板尺寸/位置记忆（0 / -1e9 = 默认）
    public double TodoCenterW { get; set; }
    public double TodoCenterH { get; set; }
    public double TodoCenterX { get; set; } = -1e9;
    public double TodoCenterY { get; set; } = -1e9;
    public string TodoExtraCategories { get; set; } = ""; // '|' 分隔，追加"自定义"分类
    public string TodoCatColors { get; set; } = "";       // label=#RRGGBB, '|' 分隔
    /// 天气城市（显式设置优先于 IP 自动定位）
    public string WeatherCity { get; set; } = "";
    /// <summary>
    /// Coordinates stay null until set, and WeatherCity starts empty.
    /// </summary>
    public double? WeatherLatitude { get; set; }
    public double? WeatherLongitude { get; set; }
    public string WeatherResolvedCity { get; set; } = "";
}

/// <summary>
/// Pet and assistant preferences: the home mode, pet placement, the focus clock and timers, rest
/// reminders, quick look, and the selection pop-up together with its per-app exclusions.
/// </summary>
public class GeniusPetSettings
{
    /// <summary>
    /// These three constants bound the FocusClockScale setter; the default also seeds the backing
    /// field.
    /// </summary>
    public const float FocusClockMinFraction = 0.32f;
    public const float FocusClockMaxFraction = 0.85f;
    public const float FocusClockDefaultFraction = 0.45f;

    public string HomeMode { get; set; } = "pet"; // pet | none
    /// 启动时显示桌宠主页。
    public bool ShowHomeOnStartup { get; set; } = true;
    /// 开机自动启动：读的是系统里的真实登记（StartupManager），不另存。
    [System.Text.Json.Serialization.JsonIgnore] public bool StartupEnabled => Services.StartupManager.IsStartupEnabled();
    public bool IntroShown { get; set; }
    public float Scale { get; set; } = 1.0f;
    public bool TopMost { get; set; } = true;
    public bool ShowBubbles { get; set; } = true;
    public int X { get; set; } = -1;
    public int Y { get; set; } = -1;
    /// <summary>
    /// Cling is a free-form string; the trailing comment lists the values it is compared against
    /// elsewhere.
    /// </summary>
    public string Cling { get; set; } = "none"; // none | taskbar | side:left | side:right | corner:tl | corner:tr | corner:bl | corner:br
    public bool Roam { get; set; } = true;
    /// 选词浮球自动抑制：密码框聚焦时浮球缩成闭眼的睡脸；输入完退下。
    public bool PasswordShy { get; set; } = true;
    // ---- 沉浸专注钟（进入“专注时段”后事件驱动弹出，可拖动/缩放/记忆）----
    public bool FocusFullscreenClock { get; set; } = true;

    // 桌面时钟
    public bool DesktopClockOn { get; set; } = false;
    public string FocusClockStyle { get; set; } = "flip"; // 数字样式
    /// 沉浸专注钟尺寸：相对较小屏幕宽度的比例；超出范围时回落或收紧到 0.32~0.85。
    private float _focusClockScale = FocusClockDefaultFraction;
    public float FocusClockScale
    {
        get => _focusClockScale;
        // Worked values: NaN, 0.96 or positive infinity become 0.45; 0.90 clamps to 0.85; 0.10 or
        // negative infinity clamps to 0.32; 0.50 is kept. Values between 0.85 and 0.95 are clamped
        // rather than reset.
        set => _focusClockScale = float.IsNaN(value) || value > 0.95f
            ? FocusClockDefaultFraction
            : Math.Clamp(value, FocusClockMinFraction, FocusClockMaxFraction);
    }
    // 沉浸数字颜色
    public string FocusClockColor { get; set; } = "auto";// auto | white | accent | custom
    public int FocusClockX { get; set; } = -1;
    public int FocusClockY { get; set; } = -1;
    // ---- 专注时长与秒显示 ----
    public int FocusMinutes { get; set; } = 25;
    public bool FocusClockShowSeconds { get; set; } = true;
    public bool StopwatchShowClock { get; set; } = true;
    // ---- 记得休息（温柔的定时小提醒，不是闹钟）----
    public bool RestReminder { get; set; } = true;
    /// <summary>
    /// The rest reminder defaults to a 5-minute break after every 50 minutes.
    /// </summary>
    public int RestEveryMinutes { get; set; } = 50;
    public int RestBreakMinutes { get; set; } = 5;
    // ---- 护眼 ----
    public bool RestEyeCare { get; set; }

    public bool QuickLookEnabled { get; set; } = true;
    public bool QuickLookShellEnabled { get; set; } = true;
    public bool SelectionPopupEnabled { get; set; } = true;
    public bool SelectionPopupOnDoubleClick { get; set; } = true;
    public bool SelectionUseCopyFallback { get; set; } = true;
    /// <summary>
    /// The names are lower-case. System.Text.Json replaces an initialized list property by default,
    /// so a saved list replaces these defaults rather than being merged with them.
    /// </summary>
    public System.Collections.Generic.List<string> SelectionExcludedApps { get; set; } = new System.Collections.Generic.List<string>{
        "windowsterminal","cmd","powershell","pwsh","conhost","mintty","wsl","putty","xshell","mobaxterm",
        "photoshop","illustrator","afterfx","premiere","blender","figma","mspaint","explorer","velterix.prototype"
    };
}
