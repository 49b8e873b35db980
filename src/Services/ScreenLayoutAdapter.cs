/*
 * Walks a snapshot of the tiles and moves each window whose top strip lies on no screen back into
 * the working area of the nearest screen. The new position is written into the tile's config
 * before the native window moves. The save callback runs once, and only if something moved.
 */
using VelteRix.Prototype.Native;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 显示器布局变了（拔屏、改分辨率、改排列）之后，把落到所有屏幕之外的收纳盒拉回最近屏幕的工作区。
/// </summary>
internal static class ScreenLayoutAdapter
{
    public static void AdaptLayout(IEnumerable<TileWindow> tiles, Action save)
    {
        bool moved = false;
        foreach (var t in tiles.ToList())
        {
            if (t.Hwnd == 0 || t.Config.InNest) continue;
            // 贴边的只重画：把手位置按当前屏幕重新计算
            if (t.Config.EdgeHidden) { t.Render(); continue; }
            Rectangle b = t.Bounds;
            // 标题栏那一条还在某块屏的工作区里，就算看得见、能拖回来
            var header = new Rectangle(b.X, b.Y, b.Width, Math.Min(b.Height, 42));
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(header))) continue;
            Rectangle wa = Screen.FromRectangle(b).WorkingArea;
            // Clamped so the whole window fits. In a working area 0–1920 wide, a 300-wide window
            // at X 2500 gets 1620; a window wider than the area goes to the area's left edge.
            t.Config.X = Math.Clamp(b.X, wa.Left, Math.Max(wa.Left, wa.Right - b.Width));
            t.Config.Y = Math.Clamp(b.Y, wa.Top, Math.Max(wa.Top, wa.Bottom - b.Height));
            Win32.SetWindowPos(t.Hwnd, 0, t.Config.X, t.Config.Y, b.Width, b.Height, Win32.SWP_NOZORDER | Win32.SWP_NOACTIVATE);
            t.Render();
            moved = true;
        }
        if (moved) save();
    }
}
