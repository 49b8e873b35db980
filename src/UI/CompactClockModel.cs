/*
 * Two data holders for the collapsed clock pill. The model holds the formatted text and counts for
 * one moment, and the layout holds measured widths in logical pixels. Key joins the visible fields
 * so a caller can compare it and skip a redraw when nothing changed.
 */
namespace VelteRix.Prototype.UI;

/// <summary>整合胶囊（收起的主页药丸）某一时刻要画的全部内容：时间、日期、下一项提醒与今日进度。</summary>
internal sealed class CompactClockModel
{
    public string Hm = "";
    public string? Ampm;
    public string Seconds = "";
    public string Weekday = "";
    public string Date = "";
    public int Pending;
    public int DoneToday;
    public int Total;
    public string? NextId;
    public string LiveTitle = "";
    public string LiveSub = "";
    public int MinutesToNext;
    public bool NextWarm;

    /// <summary>有 1 小时内的下一项提醒时显示提醒块，否则显示周几与日期。</summary>
    public bool HasNext => NextId != null;

    /// <summary>画面键：任何一项可见内容变了，键就变（不变时不重画）。</summary>
    public string Key => $"{Hm}|{Ampm}|{Seconds}|{Weekday}|{Date}|{Pending}|{DoneToday}|{NextId}|{LiveTitle}|{LiveSub}|{NextWarm}";
}

/// <summary>整合胶囊的排版结果（逻辑像素）：各段宽度、间距、进度环开关与总宽。</summary>
internal sealed class CompactClockLayout
{
    public float HmW;
    public float SecW;
    public float AmPmW;
    public float BlockGap;
    public float BlockW;
    public bool RingOn;
    public float ContentEnd;
    public int Width;
}
