/*
 * Reports whether Windows client-area animations are switched off, asking user32 through
 * SystemParametersInfo.
 */
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.UI.Notes;

/// <summary>笔记动效工具。<see cref="ReducedMotion"/> 读取系统「动画效果」偏好
/// （SPI_GETCLIENTAREAANIMATION）：系统关闭动画时返回 true。</summary>
internal static class NoteMotion
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref bool pvParam, uint fWinIni);
    private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;
    /// <summary>
    /// on starts as true, so a failed or throwing call reports motion as allowed.
    /// </summary>
    public static bool ReducedMotion() { bool on = true; try { SystemParametersInfo(SPI_GETCLIENTAREAANIMATION, 0, ref on, 0); } catch { } return !on; }
}
