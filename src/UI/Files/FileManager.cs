/*
 * Keeps one shared file-manager window and routes every "open a path" request either to it or to
 * the system Explorer. The window is built lazily and rebuilt whenever it is missing or disposed,
 * so callers never hold it themselves. Open and OpenInTab send the path to explorer.exe when Shift
 * is held, when the built-in manager is disabled in the configuration, or when opening in the
 * window throws. The recent-list and search entry points always use the built-in window and only
 * log failures. Prewarm and EnsureWindowForZoom create the native handle without showing the
 * window, which the zoom animation relies on.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Services.ShellHost;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI.Files
{
    /// <summary>
    /// 文件管家的启动器。
    /// 负责需要打开文件路径时的统一入口。
    /// </summary>
    public static class FileManager
    {
        private static readonly object _lock = new();
        /// <summary>
        /// The single window instance, null until first use and again after CloseForExit.
        /// </summary>
        private static FileManagerWindow _window;

        public static FileManagerWindow Window => _window;

        /// <summary>
        /// 在后台预建文件管家窗口，并预热 Shell 宿主。
        /// </summary>
        public static void Prewarm()
        {
            try
            {
                if (_window == null || _window.IsDisposed)
                {
                    _window = new FileManagerWindow();
                    // Creating the control and reading Handle forces the native window to exist
                    // while it stays hidden, so a later Show has less work to do.
                    _window.CreateControl();
                    _ = _window.Handle;
                }

                // Runs even when the window already existed, so the shell host is warmed on every
                // call.
                ShellHostClient.Prewarm();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 供全局服务统一调用的打开接口
        /// </summary>
        /// <param name="path">要打开的目录或文件路径</param>
        /// <param name="selectFile">要选中的文件，可为 null</param>
        /// <param name="sourceScreenRect">触发源的屏幕区域，用于打开动画</param>
        public static void Open(string path, string selectFile = null, Rectangle? sourceScreenRect = null)
        {
            // With no path but a file to select, the file's folder is used instead; for example,
            // selectFile "C:\a\b.txt" gives path "C:\a".
            if (string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(selectFile))
            {
                path = Path.GetDirectoryName(selectFile) ?? "";
            }

            // A blank path, including a root file whose directory name comes back null, ends the
            // call without opening anything.
            if (string.IsNullOrWhiteSpace(path)) return;

            // 按住 Shift 或未启用内置文件管家时，交给系统资源管理器。
            var shift = (Control.ModifierKeys & Keys.Shift) != 0;
            // Shift is read from the live keyboard state at call time, so holding it while
            // triggering the action picks Explorer.
            if (shift || !ConfigurationService.CurrentConfig.FileManagerUseGenius)
            {
                OpenSystemExplorer(path, selectFile);
                return;
            }

            try
            {
                // 携带了触发源屏幕坐标且目标为目录时，以缩放动画打开。
                if (sourceScreenRect.HasValue)
                {
                    var rect = sourceScreenRect.Value;
                    // The zoom only applies to an existing directory with a non-empty source
                    // rectangle; files and missing paths take the normal route below.
                    if (rect.IsEmpty == false && Directory.Exists(path) && OpenZoomAnimator.AnimationsEnabled())
                    {
                        try
                        {
                            // The animator gets the window hidden but with a handle; a successful
                            // start returns here, while an exception is logged and falls through
                            // to the plain open.
                            OpenZoomAnimator.Play(EnsureWindowForZoom(), path, selectFile, rect);
                            return;
                        }
                        catch (Exception ex)
                        {
                            OpenZoomAnimator.Log("动画打开失败，改为普通打开: " + ex);
                        }
                    }
                }

                var win = EnsureWindowVisible();
                win.Open(path, selectFile);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[FileManager] Error: {ex}");
                // Any failure in the built-in window still shows the location, through Explorer.
                OpenSystemExplorer(path, selectFile);
            }
        }

        /// <summary>
        /// 在文件管家的标签页中打开路径。
        /// </summary>
        public static void OpenInTab(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;

            // Same Shift and configuration rule as Open, but there is no file to select and no
            // animation.
            if ((Control.ModifierKeys & Keys.Shift) != 0 || !ConfigurationService.CurrentConfig.FileManagerUseGenius)
            {
                OpenSystemExplorer(path, null);
                return;
            }

            try
            {
                var win = EnsureWindowVisible();
                win.OpenInTab(path);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[FileManager] Tab Open error: {ex}");
                OpenSystemExplorer(path, null);
            }
        }

        private static void OpenSystemExplorer(string path, string selectFile)
        {
            try
            {
                // Explorer's select mode is used only when the file really exists; otherwise the
                // path itself is opened, wrapped in quotes so spaces survive.
                if (!string.IsNullOrEmpty(selectFile) && File.Exists(selectFile))
                {
                    // 选中模式
                    Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{selectFile}\"") { UseShellExecute = true });
                }
                else
                {
                    // 标准模式（避免引号问题）
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
                }
            }
            catch (Exception ex) { Debug.WriteLine($"[FileManager] System open error: {ex}"); }
        }

        /// <summary>
        /// 打开用户设置中的「打开位置」目标路径。
        /// </summary>
        public static void OpenConfiguredLocation(Rectangle? sourceScreenRect = null)
        {
            // If the resolved location is blank, Open returns silently.
            Open(NestOpenPlaces.Resolve(ConfigurationService.CurrentConfig), null, sourceScreenRect);
        }

        /// <summary>
        /// 在新标签页显示最近使用且仍存在的目录。
        /// </summary>
        public static void ShowRecentFolders()
        {
            try
            {
                var win = EnsureWindowVisible();
                // Takes at most 50 recent entries and keeps only directories that still exist, so
                // the tab may show fewer, or none.
                var list = RecentFolders.GetRecents(50).Select(x => x.Path)
                    .Where(Directory.Exists).ToList();
                win.OpenPathListTab("最近使用", list, false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[FileManager] Ctrl+O list error: {ex}");
            }
        }

        /// <summary>
        /// 显示最近变更的文件和文件夹。
        /// </summary>
        public static void ShowRecentChanges()
        {
            try
            {
                var win = EnsureWindowVisible();
                win.OpenRecentChangesTab(null, false, false);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[FileManager] Ctrl+X list error: {ex}");
            }
        }

        /// <summary>
        /// 在当前「打开位置」中搜索。
        /// </summary>
        public static void SearchFromNest(string query)
        {
            // A blank query returns before the window is shown.
            if (string.IsNullOrWhiteSpace(query)) return;
            try
            {
                // The location is resolved before the window is brought forward.
                var location = NestOpenPlaces.Resolve(ConfigurationService.CurrentConfig);
                var win = EnsureWindowVisible();
                win.SearchHere(query, location);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[FileManager] Ctrl+F search error: {ex}");
            }
        }

        /// <summary>
        /// Returns the window shown, restored and focused; the steps run in order so a hidden,
        /// minimised or faded window all end up usable.
        /// </summary>
        private static FileManagerWindow EnsureWindowVisible()
        {
            // 单例模式，如果窗口未创建或已被释放，则新建一个
            if (_window == null || _window.IsDisposed)
            {
                _window = new FileManagerWindow();
            }

            // 复用或切回前台时统一恢复不透明度。
            if (_window.Opacity < 1.0) _window.Opacity = 1.0;

            // 如果窗口处于隐藏状态，则显示它
            if (!_window.Visible)
            {
                _window.Show();
            }

            // 如果窗口被最小化了，则恢复它
            if (_window.WindowState == FormWindowState.Minimized)
            {
                _window.WindowState = FormWindowState.Normal;
            }

            // 提升窗口到最前
            _window.BringToFront();
            // BringToFront raises it within the app; Activate then gives it keyboard focus.
            _window.Activate();
            return _window;
        }

        /// <summary>预创建窗口但不显示，供 OpenZoomAnimator 动画使用。</summary>
        internal static FileManagerWindow EnsureWindowForZoom()
        {
            if (_window == null || _window.IsDisposed)
            {
                _window = new FileManagerWindow();
            }

            // Only the handle is forced; Show is not called, so the animator decides when the
            // window appears.
            _ = _window.Handle;

            return _window;
        }

        /// <summary>
        /// 服务彻底退出时释放
        /// </summary>
        public static void CloseForExit()
        {
            try
            {
                // After ForceClose the field is cleared so any later call builds a fresh window;
                // errors during shutdown are ignored.
                _window?.ForceClose();
                _window = null;
            }
            catch { }
        }
    }
}
