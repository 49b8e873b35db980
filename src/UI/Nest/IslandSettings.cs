/*
 * Holds the island's per-element visibility and behaviour switches behind static properties, all
 * of which read and write one lazily loaded Data object. The D getter picks that object: a
 * separate in-memory set while PromoDemo.InScope is true, otherwise the copy deserialized from
 * island_settings.json or a fresh default. Setters only change memory. Callers must call Save
 * afterwards to raise Changed and write the file.
 */
using System;
using System.IO;
using System.Text.Json;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Nest;

/// <summary>
/// 灵动岛设置 —— 所有可见元素的显示意愿（用户可关，和 TodoPanelSettings 同款随拿随写）。
///
/// 持久化在运行时 config 目录（ConfigurationService.ConfigDir）的 island_settings.json。
/// 删文件即恢复默认。演示期使用独立的一份默认值，且不落盘。
/// </summary>
internal static class IslandSettings
{
    /// <summary>
    /// Filled on the first read of D outside demo scope, then reused. The file is not read again
    /// while this process runs.
    /// </summary>
    private static Data? _d;
    private static Data? _demoD; // 演示期隔离图纸（互不踩踏）

    private static string FilePath => Path.Combine(ConfigurationService.ConfigDir, "island_settings.json");

    /// <summary>
    /// Every property goes through this getter, so whether PromoDemo.InScope is true at the moment
    /// of access decides which Data instance is read or changed.
    /// </summary>
    private static Data D
    {
        get
        {
            // The demo set differs from the Data defaults: Bluetooth status is off and
            // AutoCopyCode is on.
            if (VelteRix.Prototype.Services.Promo.PromoDemo.InScope)
                return _demoD ??= new Data
                {
                    StatusHud = true, StatusCaps = true, StatusIme = true, StatusPower = true, StatusNet = true, StatusBt = false,
                    ShowTodo = true, ShowCountdown = true, ShowTray = true, ShowMail = true,
                    HideInFullscreen = true, HideWhenIdle = false, CatInteract = true, CodeSeconds = 10,
                    ImNotify = true, AutoCopyCode = true, FillHotkey = "Ctrl+Alt+V",
                };
            if (_d != null) return _d;
            // A missing, unreadable or malformed file leaves _d null, because the exception is
            // swallowed.
            try { if (File.Exists(FilePath)) _d = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)); } catch { }
            // This also covers a file whose JSON is just null, since Deserialize then returns
            // null.
            return _d ??= new Data();
        }
    }

    // —— 状态区：每个状态图标都分别可关 ——
    public static bool StatusHud { get => D.StatusHud; set => D.StatusHud = value; }
    public static bool StatusCaps { get => D.StatusCaps; set => D.StatusCaps = value; }
    public static bool StatusIme { get => D.StatusIme; set => D.StatusIme = value; }
    public static bool StatusPower { get => D.StatusPower; set => D.StatusPower = value; }
    public static bool StatusNet { get => D.StatusNet; set => D.StatusNet = value; }
    public static bool StatusBt { get => D.StatusBt; set => D.StatusBt = value; }
    // —— 状态栏细节：时间带秒 / 插电时闪电提示 ——
    public static bool HudTimeSeconds { get => D.HudTimeSeconds; set => D.HudTimeSeconds = value; }
    public static bool HudPowerEdge { get => D.HudPowerEdge; set => D.HudPowerEdge = value; }

    // —— 胶囊卡片：待办 / 精确倒计时 ——
    public static bool ShowTodo { get => D.ShowTodo; set => D.ShowTodo = value; }
    public static bool ShowCountdown { get => D.ShowCountdown; set => D.ShowCountdown = value; }

    // —— 托盘区整块 / 邮件 ——
    public static bool ShowTray { get => D.ShowTray; set => D.ShowTray = value; }
    public static bool ShowMail { get => D.ShowMail; set => D.ShowMail = value; }

    // —— 行为 ——（HideInFullscreen = 全屏时自动让路；HideWhenIdle = 长时闲置自动收起，默认关闭；
    //    CatInteract = 猫的交互；CodeSeconds = 验证码停留秒数（5~30）；ImNotify = IM 进线提醒；
    //    AutoCopyCode = 认出验证码后自动复制到剪贴板；FillHotkey = 把剪贴板灌进焦点框的全局热键。）
    public static bool HideInFullscreen { get => D.HideInFullscreen; set => D.HideInFullscreen = value; }
    public static bool HideWhenIdle { get => D.HideWhenIdle; set => D.HideWhenIdle = value; }
    public static bool CatInteract { get => D.CatInteract; set => D.CatInteract = value; }
    /// <summary>
    /// Clamped on both read and write. A stored 3 reads back as 5, and setting 45 stores 30.
    /// </summary>
    public static int CodeSeconds { get => Math.Clamp(D.CodeSeconds, 5, 30); set => D.CodeSeconds = Math.Clamp(value, 5, 30); }
    public static bool ImNotify { get => D.ImNotify; set => D.ImNotify = value; }
    public static bool AutoCopyCode { get => D.AutoCopyCode; set => D.AutoCopyCode = value; }
    // —— 验证码自动填入（AutoFill）、只在国产应用里填（CodeChineseOnly）；
    //    IM 提示音（ImSound = default / none / custom，custom 时用 ImCustomSound 文件）、手机发来的也提醒（ImCrossDevice）——
    public static bool AutoFill { get => D.AutoFill; set => D.AutoFill = value; }
    public static bool CodeChineseOnly { get => D.CodeChineseOnly; set => D.CodeChineseOnly = value; }
    /// <summary>
    /// A null stored in JSON falls back to "default" here. The setter itself still accepts null.
    /// </summary>
    public static string ImSound { get => D.ImSound ?? "default"; set => D.ImSound = value; }
    public static string ImCustomSound { get => D.ImCustomSound ?? ""; set => D.ImCustomSound = value; }
    public static bool ImCrossDevice { get => D.ImCrossDevice; set => D.ImCrossDevice = value; }

    // —— IM app 静音：存盘只存被静音的 app 清单（默认空）；不在清单里的 app 视为开启 ——
    public static bool ImAppOn(string app) => !(D.ImMuted is { } m && m.Contains(app));

    /// <summary>
    /// Mutes or unmutes one app in memory only. Nothing is written until Save runs.
    /// </summary>
    public static void SetImApp(string app, bool on)
    {
        // Guards against ImMuted being null, which happens when the JSON explicitly holds null and
        // overrides the initializer.
        D.ImMuted ??= new(); // 新图纸没有清单——先给空表再存
        // Removing first keeps the list free of a duplicate when an already-muted app is muted
        // again.
        D.ImMuted.Remove(app); // 开=从静音清单摘掉 / 关=进静音清单
        if (!on) D.ImMuted.Add(app);
    }

    /// <summary>
    /// A blank or whitespace-only stored value reads as Ctrl+Alt+V, although the setter stores
    /// whatever it is given.
    /// </summary>
    public static string FillHotkey { get => string.IsNullOrWhiteSpace(D.FillHotkey) ? "Ctrl+Alt+V" : D.FillHotkey!; set => D.FillHotkey = value; }

    /// <summary>开关变了 → 通知胶囊即时重排。</summary>
    public static event Action? Changed;

    public static void Save()
    {
        // In an active demo nothing is raised or written. The call is handed to PromoDemo.Blocked
        // and the method returns.
        if (VelteRix.Prototype.Services.Promo.PromoDemo.Active) { VelteRix.Prototype.Services.Promo.PromoDemo.Blocked("IslandSettings.Save"); return; }
        // Subscribers run before the write, and any exception they throw is swallowed, so the file
        // is still written.
        try { Changed?.Invoke(); } catch { }
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(D)); } catch { /* 写失败 → 下次自动用默认 */ }
    }

    /// <summary>磁盘布局——旧图纸缺新字段 → 落成本类默认值。</summary>
    private sealed class Data
    {
        /// <summary>
        /// System.Text.Json builds the object through this class's constructor, so any field absent
        /// from an older file keeps the initializer value given here.
        /// </summary>
        public bool StatusHud { get; set; } = true;
        public bool StatusCaps { get; set; } = true;
        public bool StatusIme { get; set; } = true;
        public bool StatusPower { get; set; } = true;
        public bool StatusNet { get; set; } = true;
        public bool StatusBt { get; set; } = true;
        public bool ShowTodo { get; set; } = true;
        public bool ShowCountdown { get; set; } = true;
        public bool ShowTray { get; set; } = true;
        public bool ShowMail { get; set; } = true;
        public bool HideInFullscreen { get; set; } = true;
        public bool HideWhenIdle { get; set; }
        public bool CatInteract { get; set; } = true;
        public int CodeSeconds { get; set; } = 10;
        public bool ImNotify { get; set; } = true;
        /// <summary>
        /// An empty list means no app is muted, and ImAppOn returns true for every app.
        /// </summary>
        public System.Collections.Generic.List<string>? ImMuted { get; set; } = new();
        public string FillHotkey { get; set; } = "Ctrl+Alt+V";
        public bool AutoCopyCode { get; set; }
        public bool HudTimeSeconds { get; set; }
        public bool HudPowerEdge { get; set; } = true;
        public bool AutoFill { get; set; } = true;
        public bool CodeChineseOnly { get; set; }
        public string? ImSound { get; set; } = "default";
        public string? ImCustomSound { get; set; } = "";
        public bool ImCrossDevice { get; set; }
    }
}
