/*
 * Holds the content of one island, both pill and card, and is read when it is drawn and measured.
 * Clone copies every field but gives the copy its own Buttons list. Adding buttons to a clone
 * leaves the original unchanged, while Stats, Badge and OnBodyClick stay shared references.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelteRix.Prototype.UI.NoticeIsland;

/// <summary>
/// 灵动岛内容模型（胶囊 / 卡片共用）。
/// </summary>
internal sealed class NoticeModel
{
    public string Icon = "";
    public System.Drawing.Color? Badge;
    public string Title = "";
    public string Sub = "";
    /// <summary>卡片里的统计行（例如 [("图片", 12)]）。非空 → 走卡片形态。</summary>
    public IReadOnlyList<(string name, int count)>? Stats;
    /// <summary>进度 0‒100，null = 不确定。</summary>
    public double? Percent;
    public NoticeKind Kind = NoticeKind.Info;
    public List<GeniusNoticeToast.Action2> Buttons = new();
    /// <summary>点了文字区里非按钮的地方（跳转 / 打开）。</summary>
    public Action? OnBodyClick;

    /// <summary>
    /// A null or empty Stats list keeps the pill shape.
    /// </summary>
    public bool IsCard => Stats is { Count: > 0 };

    public NoticeModel Clone()
    {
        var m = (NoticeModel)MemberwiseClone();
        m.Buttons = Buttons.ToList();
        return m;
    }

    /// <summary>显示用的副标题：有 Sub 就用 Sub；进行中且进度确定时显示百分比（例如 74%）。</summary>
    public string DisplaySub
    {
        get
        {
            // A non-empty Sub always wins, even while in progress.
            if (Sub.Length > 0) return Sub;
            if (Kind != NoticeKind.Progress || Percent is null) return Sub;
            // A Percent value is clamped and then rounded. For example, 73.6 gives "74%" and 120
            // gives "100%".
            return $"{(int)Math.Round(Math.Clamp(Percent.Value, 0, 100))}%";
        }
    }
}
