/*
 * Hides desktop items by setting the Hidden attribute in place and restores them by clearing it.
 * It also shows or hides Explorer's whole desktop icon list window. Hiding only works while
 * Explorer is set not to show hidden files, so the first hide may switch that setting and remember
 * the old value for RestoreExplorerHidingMode. Each attribute change tells the shell to refresh,
 * unless a batch from BeginBatchUpdate is open; in that case one refresh runs when the outermost
 * batch ends. ReconcileOrphanHiddenDesktopFiles sweeps unclaimed hidden items back into view.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using VelteRix.Prototype.Native;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 桌面图标：收进盒子的桌面文件只加“隐藏”属性（文件原地不动），放回时摘掉；
/// 另管资源管理器桌面列表（Progman/WorkerW → SHELLDLL_DefView → SysListView32）的整体显隐，并通知外壳刷新。
/// </summary>
public static class DesktopIconManager
{
    private const string AdvancedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    private const int SHCNE_UPDATEDIR = 0x00001000;
    private const int SHCNE_UPDATEITEM = 0x00002000;
    private const int SHCNE_ATTRIBUTES = 0x00000800;
    private const uint SHCNF_PATHW = 0x0005;
    private const uint SHCNF_FLUSHNOWAIT = 0x3000;
    private const uint WM_SETTINGCHANGE = 0x001A;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, string? dwItem1, string? dwItem2);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint hWnd, uint msg, nint wParam, string lParam, uint flags, uint timeout, out nint result);

    /// <summary>
    /// Nesting count of open batches, and whether any item changed while one was open.
    /// </summary>
    private static int _batchDepth;
    private static bool _batchDirty;
    // 第一次隐藏时若资源管理器设为“显示隐藏文件”，记下原值，退出时还原。
    private static int? _savedHiddenMode;

    /// <summary>当前用户桌面与公共桌面目录。</summary>
    public static List<string> DesktopDirectories
    {
        get
        {
            var dirs = new List<string>();
            // The user and public desktop paths can be empty or equal, so blanks are skipped and
            // duplicates are dropped, ignoring case.
            foreach (var d in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) })
                if (!string.IsNullOrEmpty(d) && !dirs.Contains(d, StringComparer.OrdinalIgnoreCase)) dirs.Add(d);
            return dirs;
        }
    }

    /// <summary>路径是否直接位于某个桌面目录里。</summary>
    public static bool IsDesktopFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string? parent;
        // Trimming the trailing separator first makes a folder path ending in a slash resolve to
        // its real parent: "...\Desktop\Docs\" gives "...\Desktop", not "...\Desktop\Docs".
        try { parent = Path.GetDirectoryName(Path.GetFullPath(path).TrimEnd('\\', '/')); } catch { return false; }
        return parent != null && DesktopDirectories.Any(d => string.Equals(d.TrimEnd('\\', '/'), parent.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
    }

    public static bool HideDesktopItem(string path) => HideDesktopItem(path, out _);

    /// <summary>给桌面项加隐藏属性；actualPath 为它的完整路径。文件不存在或无权限时返回 false。</summary>
    public static bool HideDesktopItem(string path, out string actualPath)
    {
        actualPath = path;
        try
        {
            actualPath = Path.GetFullPath(path);
            var info = new FileInfo(actualPath);
            // Both checks are needed because FileInfo.Exists is false for a directory.
            if (!info.Exists && !Directory.Exists(actualPath)) return false;
            FileAttributes attr = File.GetAttributes(actualPath);
            // OR-ing keeps the other attributes, and an item that is already hidden is not written
            // again.
            if ((attr & FileAttributes.Hidden) == 0) File.SetAttributes(actualPath, attr | FileAttributes.Hidden);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
        {
            return false;
        }
        // These run only after a successful try, so a failed hide changes no Explorer setting.
        EnsureExplorerHidesHiddenFiles();
        ItemChanged(actualPath);
        return true;
    }

    /// <summary>摘掉桌面项的隐藏属性；项还在桌面上、现在看得见时返回 true。</summary>
    public static bool UnhideDesktopItem(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            if (!File.Exists(full) && !Directory.Exists(full)) return false;
            FileAttributes attr = File.GetAttributes(full);
            // An item that is already visible returns true without a shell notification.
            if ((attr & FileAttributes.Hidden) != 0)
            {
                File.SetAttributes(full, attr & ~FileAttributes.Hidden);
                ItemChanged(full);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>桌面目录里所有被隐藏的项全部放出来（desktop.ini 除外）。</summary>
    public static int UnhideAllDesktopFiles() => UnhideDesktopEntriesExcept(new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>桌面上被隐藏、却没有任何收纳盒认领的项：放回桌面。</summary>
    public static int ReconcileOrphanHiddenDesktopFiles(IEnumerable<string> boxedPaths)
    {
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in boxedPaths)
        {
            // Paths that GetFullPath rejects are skipped, so they can't be claimed and their items
            // are unhidden.
            try { claimed.Add(Path.GetFullPath(p)); } catch { }
        }
        int n = UnhideDesktopEntriesExcept(claimed);
        if (n > 0) NotifyDesktopChanged();
        return n;
    }

    private static int UnhideDesktopEntriesExcept(HashSet<string> keep)
    {
        int restored = 0;
        foreach (var dir in DesktopDirectories)
        {
            if (!Directory.Exists(dir)) continue;
            try
            {
                foreach (var info in new DirectoryInfo(dir).EnumerateFileSystemInfos())
                {
                    // desktop.ini is skipped so its own hidden attribute is left alone.
                    if (info.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    // keep holds full paths from GetFullPath, and FullName is also a full path, so
                    // the two compare directly, ignoring case.
                    if ((info.Attributes & FileAttributes.Hidden) == 0 || keep.Contains(info.FullName)) continue;
                    if (UnhideDesktopItem(info.FullName)) restored++;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }
        return restored;
    }

    /// <summary>批量改动期间不逐项通知外壳，结束时统一刷新一次桌面。</summary>
    public static IDisposable BeginBatchUpdate()
    {
        _batchDepth++;
        return new Batch();
    }

    private sealed class Batch : IDisposable
    {
        /// <summary>
        /// Guards against a second Dispose decrementing the depth twice.
        /// </summary>
        private bool _done;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            // Only the outermost batch refreshes, and only if something changed. Two nested
            // batches hiding three files reach depth 2; the inner Dispose leaves 1 and returns,
            // and the outer reaches 0 and sends one refresh.
            if (--_batchDepth > 0 || !_batchDirty) return;
            _batchDirty = false;
            NotifyDesktopChanged();
        }
    }

    private static void ItemChanged(string path)
    {
        // Inside a batch the change is only flagged; the per-item notice is replaced by the full
        // desktop refresh at the end.
        if (_batchDepth > 0) { _batchDirty = true; return; }
        SHChangeNotify(SHCNE_ATTRIBUTES, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, path, null);
    }

    /// <summary>通知外壳桌面内容变了；给了路径时同时刷新这一项。</summary>
    public static void NotifyDesktopChanged(string? path = null)
    {
        if (!string.IsNullOrEmpty(path)) SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, path, null);
        foreach (var dir in DesktopDirectories)
            SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, dir, null);
    }

    /// <summary>只逐项刷新，不整桌重排（还原一个盒子时用）。</summary>
    public static void NotifyItemsChangedQuietly(IEnumerable<string> paths)
    {
        foreach (var p in paths)
            SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, p, null);
    }

    /// <summary>“显示隐藏文件”打开时，隐藏属性挡不住桌面图标：改成不显示，并记下原值。</summary>
    private static void EnsureExplorerHidesHiddenFiles()
    {
        // Only the first change is remembered: once a value is saved, later hides neither read the
        // key nor overwrite it, so the restore brings back the user's own setting.
        if (_savedHiddenMode != null) return;
        using var key = Registry.CurrentUser.CreateSubKey(AdvancedKey);
        // Hidden is 1 when Explorer shows hidden files and 2 when it doesn't; any other value is
        // left alone.
        if (key?.GetValue("Hidden") is int mode && mode == 1)
        {
            _savedHiddenMode = mode;
            key.SetValue("Hidden", 2, RegistryValueKind.DWord);
            BroadcastSettingChange();
        }
    }

    /// <summary>把资源管理器的“显示隐藏文件”还原为本程序改动前的值。</summary>
    public static void RestoreExplorerHidingMode()
    {
        if (_savedHiddenMode is not int mode) return;
        using (var key = Registry.CurrentUser.CreateSubKey(AdvancedKey))
            key?.SetValue("Hidden", mode, RegistryValueKind.DWord);
        _savedHiddenMode = null;
        BroadcastSettingChange();
    }

    private static void BroadcastSettingChange()
    {
        // Broadcasting the ShellState setting change makes Explorer reread the value.
        // SMTO_ABORTIFHUNG with a 1 s timeout keeps a hung window from blocking the call.
        SendMessageTimeout(0xFFFF /* HWND_BROADCAST */, WM_SETTINGCHANGE, 0, "ShellState", 0x0002 /* SMTO_ABORTIFHUNG */, 1000, out _);
        NotifyDesktopChanged();
    }

    // ===== 资源管理器桌面列表 =====

    /// <summary>桌面的 SHELLDLL_DefView：平时挂在 Progman 下，换过壁纸后挂在某个 WorkerW 下。</summary>
    public static nint FindDefView()
    {
        nint progman = Win32.FindWindow("Progman", null);
        nint defView = progman != 0 ? Win32.FindWindowEx(progman, 0, "SHELLDLL_DefView", null) : 0;
        if (defView != 0) return defView;
        // Returning false stops EnumWindows at the first WorkerW that has a DefView; if none has
        // one, 0 is returned.
        Win32.EnumWindows((hWnd, _) =>
        {
            var cls = new StringBuilder(64);
            Win32.GetClassName(hWnd, cls, cls.Capacity);
            if (cls.ToString() != "WorkerW") return true;
            defView = Win32.FindWindowEx(hWnd, 0, "SHELLDLL_DefView", null);
            return defView == 0;
        }, 0);
        return defView;
    }

    /// <summary>桌面图标列表（SysListView32 “FolderView”）。</summary>
    public static nint FindDesktopListView()
    {
        nint defView = FindDefView();
        return defView == 0 ? 0 : Win32.FindWindowEx(defView, 0, "SysListView32", null);
    }

    public static bool IsNativeDesktopIconsHidden()
    {
        nint lv = FindDesktopListView();
        // The list window's visibility is the live state; the HideIcons registry value is used
        // only when the window can't be found.
        if (lv != 0) return !IsWindowVisible(lv);
        using var key = Registry.CurrentUser.OpenSubKey(AdvancedKey);
        return key?.GetValue("HideIcons") is int v && v == 1;
    }

    /// <summary>只把桌面列表藏起来，不改系统设置。</summary>
    public static void HideNativeDesktopIcons()
    {
        nint lv = FindDesktopListView();
        // Nothing is written to the registry here; ToggleNativeDesktopIcons records the choice
        // separately.
        if (lv != 0) Win32.ShowWindow(lv, Win32.SW_HIDE);
    }

    /// <summary>显示桌面列表；saveAndBroadcast 时同时把系统的“显示桌面图标”记为打开并通知外壳。</summary>
    public static void ShowNativeDesktopIcons(bool saveAndBroadcast)
    {
        nint lv = FindDesktopListView();
        // SW_SHOWNA shows the list without activating it, so focus stays where it was.
        if (lv != 0) Win32.ShowWindow(lv, Win32.SW_SHOWNA);
        if (!saveAndBroadcast) return;
        SaveHideIcons(false);
    }

    public static void ToggleNativeDesktopIcons()
    {
        if (IsNativeDesktopIconsHidden())
        {
            ShowNativeDesktopIcons(saveAndBroadcast: true);
        }
        else
        {
            HideNativeDesktopIcons();
            SaveHideIcons(true);
        }
    }

    private static void SaveHideIcons(bool hidden)
    {
        using (var key = Registry.CurrentUser.CreateSubKey(AdvancedKey))
            key?.SetValue("HideIcons", hidden ? 1 : 0, RegistryValueKind.DWord);
        NotifyDesktopChanged();
    }

    /// <summary>在后台打开文件、文件夹或网址（不阻塞窗口线程），并记一次“用过”。</summary>
    public static Task LaunchPathAsync(string path)
    {
        // The open is recorded before launching, on the caller's thread, so it counts even when
        // the launch later fails.
        UsageTracker.MarkOpened(path);
        return Task.Run(() =>
        {
            try
            {
                var psi = new ProcessStartInfo(path) { UseShellExecute = true };
                // Only existing files get their own folder as working directory; folders and URLs
                // start with the default.
                if (File.Exists(path)) psi.WorkingDirectory = Path.GetDirectoryName(path) ?? "";
                // The Process object is disposed at once since nothing waits on it, and any launch
                // error is discarded.
                Process.Start(psi)?.Dispose();
            }
            catch (Exception) { }
        });
    }
}
