using System.Drawing;

namespace VelteRix.Prototype.UI.NoticeIsland;

/// <summary>
/// 通知的性质（决定绿 / 黄 / 红 三档）和默认消失时间。
///
/// 绿：Success（和 Progress）  黄：Info  红：Error
/// </summary>
internal static class NoticeKinds
{
    /// <summary>是否是「出错的红」：R 够高、G 够低、B 不高。</summary>
    public static bool IsRed(Color c) => c.R >= 200 && c.G <= 110 && c.B <= 110;

    /// <summary>「自动」的推断：有色块时红 → 出错（红），其它色块 → 普通（黄）；icon 是 check/folder/copy/restore → 成功（绿）；其它 → 普通（黄）。</summary>
    public static NoticeKind Resolve(NoticeKind kind, string icon, Color? badge, int lifetimeMs, int buttonCount)
    {
        if (kind != NoticeKind.Auto) return kind;
        // Whenever a badge is present, it decides the kind before the icon is looked at. So a
        // folder icon with a yellow badge gives Info, not Success.
        if (badge is { } b) return IsRed(b) ? NoticeKind.Error : NoticeKind.Info;   // 色块是唯一的状态源
        if (icon is "check" or "folder" or "copy" or "restore") return NoticeKind.Success;
        if (lifetimeMs <= 0) return NoticeKind.Info;                                 // 常驻不消失：按普通
        return NoticeKind.Info;
    }

    /// <summary>
    /// lifetimeMs（毫秒）： ≤ 0 = 不自动消失；
    /// 错误（红）或进行中：不自动消失；
    /// 传入 7000（默认）时 = 4 秒 + 每个按钮 1 秒；其它按调用方传入的时长。
    /// </summary>
    public static int EffectiveLife(NoticeKind kind, int lifetimeMs, int buttonCount)
    {
        // Error and Progress always return 0 here, even when the caller passed a positive
        // lifetime.
        if (kind is NoticeKind.Error or NoticeKind.Progress) return 0;                       // 不自动消失，要关只能手动
        if (lifetimeMs <= 0) return 0;
        // Only exactly 7000 triggers the per-button formula. For example, 3 buttons give 7000 ms
        // and negative counts count as zero, while 6999 is used as given.
        if (lifetimeMs == 7000) return 4000 + 1000 * Math.Max(0, buttonCount);              // 成功的默认
        return lifetimeMs;                                                                   // 调用方指定的时长
    }
}
