/*
 * Data for one process; strings default to empty, the icon may be null.
 */
using System.Drawing;

namespace VelteRix.Prototype.UI;

/// <summary>正在使用某个文件夹的一个程序，给「文件夹被占用」提示框列出来（图标、名称、进程名与 PID）。</summary>
public class RunningProcessInfo
{
    public int ProcessId { get; set; }
    public string ProcessName { get; set; } = "";
    public string DisplayTitle { get; set; } = "";
    public string MainExecutablePath { get; set; } = "";
    public Icon? ProcessIcon { get; set; }
}
