/*
 * Draws a layered, click-through, non-activating strip that fills the gap between a docked card
 * and the work-area edge. UpdateFor measures the gap and recreates the native window when the
 * owner changes. It then renders optional wallpaper blur plus skin glass into a bitmap, pushes it
 * as layered content at the gap's screen position, and shows the window without activation.
 * HideBridge and Dispose act only once a handle exists.
 */
using System.Runtime.InteropServices;
using VelteRix.Prototype.Native;

namespace VelteRix.Prototype.UI;

/// <summary>
/// 贴边收纳盒与屏幕边缘之间的玻璃连接带：卡片没有完全贴住边缘时，把中间那道缝用同一层玻璃补上。
/// 分层、穿透鼠标、不抢焦点，owner 是卡片本身，随卡片显隐与叠放。
/// </summary>
internal sealed class EdgeBridgeWindow : NativeWindow, IDisposable
{
    private const int WS_POPUP = unchecked((int)0x80000000);
    private const int WS_EX_TRANSPARENT = 0x00000020;

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    private nint _owner;

    /// <summary>按卡片当前屏幕矩形与所贴的边（left / top / right）重画连接带；没有缝时隐藏。
    /// 卡片与工作区都是物理像素，ui 倍率不参与。</summary>
    public void UpdateFor(nint owner, Rectangle card, string side, Rectangle area, bool blur, float ui)
    {
        // The gap runs from the work-area edge to the card's near edge across the card's extent;
        // any side other than left or top is treated as right. For example, area.Left 0 and
        // card.Left 12 on the left side give a strip 12 pixels wide.
        Rectangle r = side switch
        {
            "left" => Rectangle.FromLTRB(area.Left, card.Top, card.Left, card.Bottom),
            "top" => Rectangle.FromLTRB(card.Left, area.Top, card.Right, card.Top),
            _ => Rectangle.FromLTRB(card.Right, card.Top, area.Right, card.Bottom),
        };
        // A card touching or overlapping the edge gives zero or negative width, so the strip is
        // hidden instead.
        if (r.Width <= 0 || r.Height <= 0) { HideBridge(); return; }

        // The owner is baked in through Parent in CreateParams, so a different owner needs a fresh
        // window.
        if (Handle == IntPtr.Zero || owner != _owner)
        {
            if (Handle != IntPtr.Zero) DestroyHandle();
            _owner = owner;
            CreateHandle(new CreateParams
            {
                Style = WS_POPUP,
                ExStyle = Win32.WS_EX_LAYERED | Win32.WS_EX_TOOLWINDOW | Win32.WS_EX_NOACTIVATE | WS_EX_TRANSPARENT,
                Parent = owner,
            });
        }

        using var frame = GeniusDraw.NewCanvas(r.Width, r.Height);
        using (var g = Graphics.FromImage(frame))
        {
            GeniusDraw.PrepareHighQuality(g);
            var local = new Rectangle(0, 0, r.Width, r.Height);
            if (blur)
            {
                using var wall = WallpaperGlass.Render(r);
                if (wall != null) g.DrawImageUnscaled(wall, 0, 0);
            }
            // 一端贴屏幕边、一端贴卡片：四角全直
            GeniusDraw.FillSkinGlass(g, local, 1, GeniusSkins.Boxes, side);
        }
        // r is in screen coordinates, so the layered bitmap lands exactly in the gap; SW_SHOWNA
        // shows it without taking focus.
        GeniusDraw.PushLayered(Handle, frame, r.X, r.Y);
        Win32.ShowWindow(Handle, Win32.SW_SHOWNA);
    }

    public void HideBridge()
    {
        if (Handle != IntPtr.Zero) Win32.ShowWindow(Handle, Win32.SW_HIDE);
    }

    public void Dispose()
    {
        if (Handle != IntPtr.Zero) DestroyHandle();
    }
}
