using System;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Nest;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 屏幕边缘唤出猫窝的把手在设置页这一侧的入口：把手在哪块屏（手选某块 / 自动吸附），
/// 以及设置改了之后让把手按新设置重排。把手本身是 <see cref="NestEdgeTrigger"/>。
/// </summary>
internal sealed class ScreenEdgeNest
{
    private ScreenEdgeNest() { }

    /// <summary>当前的把手（设置页改完设置就调它）。</summary>
    public static ScreenEdgeNest Current { get; } = new();

    /// <summary>
    /// 手选的屏：Screen.AllScreens 的下标；-1 = 自动吸附。存成那块屏的设备名（NestEdgeScreen），
    /// 屏拔掉后读回 -1。
    /// </summary>
    public static int ManualScreen
    {
        get
        {
            var name = ConfigurationService.CurrentConfig.NestEdgeScreen;
            if (string.IsNullOrEmpty(name)) return -1;
            return Array.FindIndex(Screen.AllScreens, s => string.Equals(s.DeviceName, name, StringComparison.OrdinalIgnoreCase));
        }
        set
        {
            var all = Screen.AllScreens;
            ConfigurationService.CurrentConfig.NestEdgeScreen = value >= 0 && value < all.Length ? all[value].DeviceName : null;
        }
    }

    /// <summary>自动吸附时：true = 鼠标靠近哪块屏的边框就换到哪块；false = 离鼠标最近的那块。</summary>
    public static bool FollowMainScreen { get; set; }

    /// <summary>边缘、长度改了：按新设置重新摆。</summary>
    public void ApplyEdge() => NestEdgeTrigger.Refresh();

    /// <summary>屏或隐藏方式改了：挪到该在的位置。</summary>
    public void Reposition() => NestEdgeTrigger.Refresh();

    /// <summary>位置复位后整体重排；resetPosition 时把手回到默认位置（偏移已由调用方清成 -1）。</summary>
    public void Relayout(bool resetPosition) => NestEdgeTrigger.Refresh();
}
