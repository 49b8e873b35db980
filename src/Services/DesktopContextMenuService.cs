/*
 * Adds or removes a cascading entry on the desktop background's right-click menu under the current
 * user's registry hive. A separate preference value makes a user's removal survive restarts.
 * Register rebuilds the whole entry each time, and RegisterOnStartup skips it only when the
 * preference is 0. Unregister both deletes the entry and writes that 0.
 */
using Microsoft.Win32;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 桌面空白处右键的「天才猫桌面」级联菜单：写在 HKCU（免提权），每一项都是 <c>exe --action 名称</c>。
/// </summary>
public static class DesktopContextMenuService
{
    private const string RootKey = @"Software\Classes\Directory\Background\shell\PrireNorDesktop";
    /// <summary>
    /// Kept outside RootKey so that deleting the menu tree does not erase the choice to keep it
    /// off.
    /// </summary>
    private const string PrefKey = @"Software\PrireNorDesktop";
    private const string PrefValue = "DesktopContextMenu";

    // 二级菜单：子键名决定排列顺序。
    private static readonly (string Key, string Text, string Action)[] Commands =
    {
        ("01_Tidy", "一键整理桌面", "tidy"),
        ("02_NewTodo", "新建事项清单", "new_todo"),
        ("03_NewBox", "新建收纳盒", "new_box"),
        ("04_NewPortal", "新建映射文件夹", "new_portal"),
        ("05_Search", "快速搜索", "search"),
        ("06_Quick", "快速功能", "quick"),
        ("07_ToggleBoxes", "显示 / 隐藏收纳盒", "toggle_boxes"),
        ("08_ToggleIcons", "显示 / 隐藏桌面图标", "toggle_icons"),
        ("09_History", "整理记录", "history"),
        ("10_Settings", "设置中心", "settings"),
    };

    /// <summary>菜单当前是否登记在册。</summary>
    public static bool IsRegistered => IsContextMenuEnabled();

    public static bool IsContextMenuEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RootKey);
        return key != null;
    }

    public static void EnableContextMenu() => Register();

    public static void DisableContextMenu() => Unregister();

    /// <summary>启动时刷新登记（程序可能换了位置）；用户关掉过的不再登记。</summary>
    public static void RegisterOnStartup()
    {
        using var pref = Registry.CurrentUser.OpenSubKey(PrefKey);
        // A missing key or value counts as on, so a fresh install registers the menu.
        if (pref?.GetValue(PrefValue) is int on && on == 0) return;
        Register();
    }

    /// <summary>按给定程序路径（默认当前程序）写入级联菜单。</summary>
    public static bool Register(string? exePath = null)
    {
        string exe = exePath ?? Application.ExecutablePath;
        try
        {
            // Deleting first clears subcommands and paths left from an earlier registration; false
            // means no error is raised when the tree is absent.
            Registry.CurrentUser.DeleteSubKeyTree(RootKey, false);
            using (var root = Registry.CurrentUser.CreateSubKey(RootKey))
            {
                root.SetValue("MUIVerb", "天才猫桌面");
                root.SetValue("Icon", "\"" + exe + "\"");
                // An empty SubCommands value plus a shell subkey makes Explorer build the submenu
                // from the nested keys.
                root.SetValue("SubCommands", "");
                using var shell = root.CreateSubKey("shell");
                foreach (var (name, text, action) in Commands)
                {
                    using var item = shell.CreateSubKey(name);
                    item.SetValue("MUIVerb", text);
                    using var cmd = item.CreateSubKey("command");
                    // The empty name sets the key's default value, which holds the command line;
                    // the quotes keep an exe path with spaces intact.
                    cmd.SetValue("", $"\"{exe}\" --action {action}");
                }
            }
            // The preference is set to on only when every key was written without a caught
            // exception.
            SetPref(1);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException)
        {
            return false;
        }
    }

    /// <summary>删除级联菜单，并记住用户不要它。</summary>
    public static bool Unregister()
    {
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(RootKey, false);
            SetPref(0);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException)
        {
            return false;
        }
    }

    private static void SetPref(int on)
    {
        using var pref = Registry.CurrentUser.CreateSubKey(PrefKey);
        pref.SetValue(PrefValue, on, RegistryValueKind.DWord);
    }
}
