/*
 * Locates a separate executable and starts it with a command-line switch, showing a message box
 * instead of throwing when the file is absent or fails to start. FindExecutable searches the
 * application folder, then two build output folders of a neighbouring project, then a folder under
 * local application data, and caches the first hit. Launch and its four wrappers all go through
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace VelteRix.Prototype.Services
{
    public static class KoiPondLauncher
    {
        private static string? _cachedExePath;

        public static string? FindExecutable()
        {
            // The cached path is reused only while the file still exists; otherwise the search
            // runs again, and null means nothing was found.
            if (_cachedExePath != null && File.Exists(_cachedExePath))
                return _cachedExePath;

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // 1. Check the application directory
            var localExe = Path.Combine(baseDir, "ZenithKoiPond.exe");
            if (File.Exists(localExe))
                return _cachedExePath = localExe;

            // 2. Check source tree relative paths when running from VS bin
            // e.g. from VelteRix.Prototype/bin/Debug/net10.0-windows/ go up to ZenithKoiPond/bin/...
            var debugPath = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "ZenithKoiPond", "bin", "Debug", "net10.0-windows", "ZenithKoiPond.exe"));
            if (File.Exists(debugPath))
                return _cachedExePath = debugPath;

            var releasePath = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "ZenithKoiPond", "bin", "Release", "net10.0-windows", "ZenithKoiPond.exe"));
            if (File.Exists(releasePath))
                return _cachedExePath = releasePath;

            // 3. Final fallback - check local AppData LocalApplicationData folder
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appDataExe = Path.Combine(localAppData, "ZenithKoiPond", "ZenithKoiPond.exe");
            if (File.Exists(appDataExe))
                return _cachedExePath = appDataExe;

            return null;
        }

        public static bool Launch(string arguments = "")
        {
            try
            {
                var exePath = FindExecutable();
                // The existence check is repeated in case the file disappeared after it was found.
                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                {
                    MessageBox.Show(
                        "未找到【互动锦鲤池塘】独立组件 (ZenithKoiPond.exe)。\n\n" +
                        "请确保该组件已构建并在运行目录或源码相应文件夹中。",
                        "组件未就绪",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return false;
                }

                // The executable's own folder becomes the working directory so its relative paths
                // resolve there, and the call does not wait for the process to exit.
                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = arguments,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exePath)!
                });
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"启动互动锦鲤池塘失败：{ex.Message}",
                    "错误",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Each wrapper starts a new process with one switch, and any failure is shown to the user
        /// rather than returned.
        /// </summary>
        public static void OpenWorkshop()
        {
            Launch("--workshop");
        }

        public static void TogglePond()
        {
            Launch("--toggle");
        }

        public static void FeedKoi()
        {
            Launch("--feed");
        }

        public static void PreviewWindowed()
        {
            Launch("--windowed");
        }
    }
}
