/*
 * Declares one Win32 import, SystemParametersInfo, whose integer is passed by reference so the
 * call can both read and write it.
 */
using System.Runtime.InteropServices;

namespace VelteRix.Prototype.UI;

/// <summary>紧凑时钟用到的系统参数查询。</summary>
internal static class CompactNative
{
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
    public static extern bool SystemParametersInfo(int uiAction, int uiParam, ref int pvParam, int fWinIni);
}
