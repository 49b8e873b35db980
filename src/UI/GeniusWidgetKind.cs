namespace VelteRix.Prototype.UI;

/// <summary>桌面小组件的种类（GeniusWidgetManager 按此顺序逐个建出）。</summary>
public enum GeniusWidgetKind
{
    /// <summary>
    /// Values are implicitly 0 to 5, so inserting a member shifts every later value.
    /// </summary>
    ClockWeather,
    Todo,
    SystemInfo,
    Anniversary,
    Pomodoro,
    Countdown
}
