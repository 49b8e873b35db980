using System;
using System.Diagnostics;
using System.IO;

namespace VelteRix.Prototype.Launcher;

/// <summary>
/// 天才猫文件.exe：Win+E 接管（WinEOverride）指向的启动器。
/// It starts the program beside it with --files; a running instance takes the command over (Program.Main).
/// Built on its own by the BuildFilesLauncher target of VelteRix.Prototype.csproj, not into the program.
/// </summary>
internal static class FilesLauncher
{
    private static void Main() =>
        Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "VelteRix.Prototype.exe"), "--files") { UseShellExecute = false });
}
