/*
 * RewriteValue is the pure string step. RewriteUser applies it to every string value under
 * HKCU\Environment, read unexpanded, and writes back each changed value with its original registry
 * kind. It then broadcasts a settings change. Path tests go through NovaGuard.IsSameOrInside and
 * NovaGuard.Norm.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 搬家 / 搬回后，把当前用户环境变量（HKCU\Environment）里指到旧位置的项改到新位置。
/// 只改确实在那个文件夹里面的项；没展开的 %变量%、引号、其它项、值类型都原样保留。
/// </summary>
internal static class NovaEnv
{
    /// <summary>
    /// 按 ';' 分开逐项看：在 oldRoot 里面（或就是它）的项换成 newRoot 下的同一位置。
    /// 没有任何一项要改时返回 null。
    /// </summary>
    public static string? RewriteValue(string value, string oldRoot, string newRoot)
    {
        bool changed = false;
        var parts = value.Split(';');
        for (int i = 0; i < parts.Length; i++)
        {
            var item = parts[i];
            // A quoted item is unwrapped for the check and wrapped in quotes again after
            // rewriting.
            bool quoted = item.Length >= 2 && item.StartsWith("\"") && item.EndsWith("\"");
            var path = quoted ? item.Substring(1, item.Length - 2) : item;
            // 没展开的 %变量% 开头、相对路径这类不是确定的位置，不碰
            if (path.Trim().Length == 0 || !Path.IsPathRooted(path) || !NovaGuard.IsSameOrInside(path, oldRoot)) continue;
            // rest is the part after the normalised old root. With oldRoot C:\Apps and item
            // C:\Apps\Tool\bin, the tail \Tool\bin is appended to the normalised new root.
            var rest = NovaGuard.Norm(path).Substring(NovaGuard.Norm(oldRoot).Length);
            // Keeps a trailing separator the original item had, in case normalisation dropped it.
            if (path.EndsWith(Path.DirectorySeparatorChar.ToString()) && !rest.EndsWith(Path.DirectorySeparatorChar.ToString())) rest += Path.DirectorySeparatorChar;
            var moved = NovaGuard.Norm(newRoot) + rest;
            parts[i] = quoted ? "\"" + moved + "\"" : moved;
            changed = true;
        }
        // Null signals "nothing to change", so the caller skips the registry write.
        return changed ? string.Join(";", parts) : null;
    }

    /// <summary>改写当前用户的环境变量，返回改过的变量名。</summary>
    public static List<string> RewriteUser(string oldRoot, string newRoot)
    {
        var changed = new List<string>();
        using (var k = Registry.CurrentUser.OpenSubKey("Environment", true))
        {
            if (k == null) return changed;
            foreach (var name in k.GetValueNames())
            {
                // DoNotExpandEnvironmentNames returns %VAR% text as stored, so expandable values
                // aren't written back already expanded. Non-string values are skipped.
                if (k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string v) continue;
                var nv = RewriteValue(v, oldRoot, newRoot);
                if (nv == null) continue;
                // The original kind is kept, so an ExpandString value stays ExpandString.
                k.SetValue(name, nv, k.GetValueKind(name));
                changed.Add(name);
            }
        }
        // 通知资源管理器等重新读环境变量，之后从它启动的程序就能拿到新值
        if (changed.Count > 0 && Environment.OSVersion.Platform == PlatformID.Win32NT)
            SendMessageTimeout((IntPtr)0xFFFF /* HWND_BROADCAST */, 0x001A /* WM_SETTINGCHANGE */, IntPtr.Zero, "Environment", 0x0002 /* SMTO_ABORTIFHUNG */, 2000, out _);
        return changed;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, string lParam, uint flags, uint timeout, out IntPtr result);
}
