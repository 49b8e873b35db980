/*
 * Keeps an in-memory, newest-first list of at most Max notices, both shown and suppressed, and
 * raises Changed after every change so a viewer can redraw.
 */
using System.Collections.Generic;
using System.Drawing;

namespace VelteRix.Prototype.UI.NoticeIsland;

/// <summary>
/// 最近提示：弹过的岛（含前台全屏时没弹出来的）最近 30 条，最新的在最前。只存在内存里。
/// </summary>
internal static class NoticeRecents
{
    public const int Max = 30;

    /// <summary>一条记录。Suppressed = 前台全屏时没显示。</summary>
    internal sealed record Entry(DateTime At, string Icon, string Title, string Sub, NoticeKind Kind, Color? Badge, bool Suppressed);

    private static readonly List<Entry> _all = new();

    public static IReadOnlyList<Entry> All => _all;

    /// <summary>列表变了（最近提示窗口据此重画）。</summary>
    public static event Action? Changed;

    internal static void Add(NoticeModel m, bool suppressed)
    {
        _all.Insert(0, new Entry(DateTime.Now, m.Icon, m.Title, m.DisplaySub, m.Kind, m.Badge, suppressed));
        // 超出的从最老的一头丢掉
        if (_all.Count > Max) _all.RemoveRange(Max, _all.Count - Max);
        Changed?.Invoke();
    }

    internal static void ClearForTest()
    {
        _all.Clear();
        Changed?.Invoke();
    }
}
