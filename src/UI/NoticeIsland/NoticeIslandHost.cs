/*
 * Decides where notice islands go on screen: AreaOf picks a rectangle in screen coordinates, and
 * Stack places one range's islands in it from top to bottom, each centred horizontally.
 * FullscreenProbe and TestOffset are mutable statics that tests can swap out.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI.NoticeIsland;

/// <summary>想自己决定岛放在哪一块的窗口实现它：岛落在 IslandArea（屏幕坐标）的顶部居中。</summary>
internal interface INoticeIslandHost
{
    Rectangle IslandArea { get; }
}

/// <summary>
/// 岛的摆放：屏幕级的放在鼠标所在屏幕工作区顶部居中；窗口内的放在那个窗口（或它给的 IslandArea）顶部居中。
/// 同一范围里的岛自上而下叠放，最新的在最上面。
/// </summary>
internal static class NoticeIslandHost
{
    /// <summary>这块屏幕前台是不是全屏程序（游戏、视频、幻灯片）。自测时换成固定答案。</summary>
    public static Func<Screen, bool> FullscreenProbe = s => Services.FullscreenDetector.IsFullscreenForScreen(s.Bounds, out _, out _);

    /// <summary>所有岛的位置再加上这个偏移（自测把岛挪到屏幕外）。</summary>
    public static Point TestOffset = Point.Empty;

    /// <summary>屏幕级的岛出现在哪块屏：鼠标所在的那块。</summary>
    public static Screen CurrentScreen() => Screen.FromPoint(Cursor.Position);

    public static Rectangle AreaOf(Form? host)
    {
        if (host == null) return CurrentScreen().WorkingArea;
        // A window that implements INoticeIslandHost supplies its own rectangle instead of its
        // client area.
        if (host is INoticeIslandHost h) return h.IslandArea;
        return host.RectangleToScreen(host.ClientRectangle);
    }

    /// <summary>把一个范围里的岛从上往下排好；newestFirst 的第一个放最上面。</summary>
    public static void Stack(Form? host, IEnumerable<Form> newestFirst, double scale)
    {
        var area = AreaOf(host);
        // Example at scale 1.5: the first island sits 18 pixels below the area top, and each next
        // one sits 12 pixels below the previous island's bottom.
        int y = area.Top + (int)Math.Round(12 * scale);
        foreach (var f in newestFirst)
        {
            f.Location = new Point(area.Left + (area.Width - f.Width) / 2 + TestOffset.X, y + TestOffset.Y);
            y += f.Height + (int)Math.Round(8 * scale);
        }
    }
}
