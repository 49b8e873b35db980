using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI;

/// <summary>系统控件的深色外观（设置页里的原生输入框用）。</summary>
internal static class Theme
{
    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hWnd, string pszSubAppName, string? pszSubIdList);

    /// <summary>输入框套系统的深色主题（右键菜单、滚动条跟着变深）；句柄还没建好就等建好再套。</summary>
    public static void ApplyDark(TextBox tb)
    {
        // SetWindowTheme needs a live handle; if none exists yet, the theme is applied once the
        // handle is created.
        if (tb.IsHandleCreated) SetWindowTheme(tb.Handle, "DarkMode_Explorer", null);
        else tb.HandleCreated += (_, _) => SetWindowTheme(tb.Handle, "DarkMode_Explorer", null);
    }
}
