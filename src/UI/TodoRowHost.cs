using System;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 行绘制的宿主回调：TodoRowPainter 通过它问悬停、登记命中区与行矩形、取详情摘要与完成动画进度。
/// 各窗口按自己的坐标系注入；没注入的项取静止值（无悬停、无动画）。
/// </summary>
internal sealed class TodoRowHost
{
    /// <summary>(x, y, w, h) 这块区域是否在悬停。</summary>
    public Func<double, double, double, double, bool> Hover { get; set; } = (_, _, _, _) => false;
    /// <summary>登记命中区：(x, y, w, h, 动作)。</summary>
    public Action<double, double, double, double, string> Hit { get; set; } = (_, _, _, _, _) => { };
    /// <summary>悬停底板的淡入程度 0..1。</summary>
    public Func<string, double> HoverAlpha { get; set; } = _ => 0;
    /// <summary>有没有详情，以及行内显示的摘要胶囊。</summary>
    public Func<TileCustomItem, (bool Has, string Chip)> Detail { get; set; } = _ => (false, "");
    /// <summary>登记行矩形：(id, x, y, w, h)。</summary>
    public Action<string, double, double, double, double> RowRect { get; set; } = (_, _, _, _, _) => { };
    /// <summary>完成动画进度：动画中 ≥ 0，没有动画 = -1。</summary>
    public Func<string, double> DoneAnim { get; set; } = _ => -1;
}
