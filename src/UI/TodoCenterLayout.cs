using System;
using System.Drawing;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

/// <summary>待办中心列表的一格：分组标题（Header）或一行待办，Y/H 为列表内容坐标（DIP）。</summary>
internal sealed class LayoutItem
{
    public double Y;
    public double H;
    public bool Header;
    /// <summary>分组标题文字与右侧计数；行格为空。</summary>
    public string Text = "";
    public string Count = "";
    public TileCustomItem Item = null!;
}

/// <summary>倒计时/纪念日卡片的显示数据：Group 决定排序段（0 未来 · 1 每年 · 2 已过 · 3 无日期）。</summary>
internal sealed class CardInfo
{
    public TileCustomItem Item = null!;
    public int Group;
    public int Days;
    public bool IsToday;
    /// <summary>大号数字、其后的单位与底部说明。</summary>
    public string Big = "";
    public string Unit = "天";
    public string Bottom = "";
}

/// <summary>卡片网格的一格：Id 为条目 id，"+" 为新建格；R 为列表内容坐标。</summary>
internal sealed class CardSlot
{
    public string Id = "";
    public RectangleF R;
    /// <summary>新建格没有 Info。</summary>
    public CardInfo? Info;
}

/// <summary>正在编辑的卡片：Item 为空 = 新建；确认前只改这里的缓冲。</summary>
internal sealed class CardEdit
{
    public TileCustomItem? Item;
    public string Name = "";
    public TodoItemType Type = TodoItemType.Countdown;
    public DateTime Date = DateTime.Today;
    public string Color = "#0A84FF";
}
