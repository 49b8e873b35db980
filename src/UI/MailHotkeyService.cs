namespace VelteRix.Prototype.UI;

/// <summary>
/// 「填入验证码」快捷键。热键注册在灵动岛窗口上（NestTopHandle），设置页改了组合键之后经这里立即重新注册。
/// </summary>
internal sealed class MailHotkeyService
{
    /// <summary>
    /// Created once at type load, so Instance is never null despite its nullable type.
    /// </summary>
    public static MailHotkeyService? Instance { get; } = new();

    /// <summary>按 IslandSettings.FillHotkey 重新注册；岛没开时什么都不做，下次开岛时按新值注册。</summary>
    public bool ApplyFillHotkey() => Nest.NestTopHandle.ReRegisterFillHotkey();
}
