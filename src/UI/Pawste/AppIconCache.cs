using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using VelteRix.Prototype.Pawste;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI.Pawste
{
    /// <summary>
    /// 程序名（进程名，如 "chrome"）→ 程序图标。先查内存，再查 clipboard/icons 下存过的 png，
    /// 再从正在运行的同名进程或历史条目记下的 exe 路径里取图标并存盘；都找不到时返回 null（也记住，不反复找）。
    /// </summary>
    public static class AppIconCache
    {
        private static readonly Dictionary<string, Image?> _cache = new(StringComparer.OrdinalIgnoreCase);

        public static Image? GetIcon(string appName)
        {
            if (string.IsNullOrEmpty(appName)) return null;
            if (_cache.TryGetValue(appName, out var cached)) return cached;

            Image? icon = null;
            string png = Path.Combine(ClipStore.IconsFolder, string.Concat(appName.Split(Path.GetInvalidFileNameChars())) + ".png");
            try
            {
                if (File.Exists(png))
                {
                    using var fs = File.OpenRead(png);
                    using var img = Image.FromStream(fs);
                    icon = new Bitmap(img);
                }
                else
                {
                    string? exe = ExePath(appName);
                    if (exe != null)
                    {
                        using var ico = Icon.ExtractAssociatedIcon(exe);
                        if (ico != null)
                        {
                            icon = ico.ToBitmap();
                            Directory.CreateDirectory(ClipStore.IconsFolder);
                            icon.Save(png, ImageFormat.Png);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClipboardHistoryService.Log($"取 {appName} 的图标失败: {ex.Message}");
            }
            _cache[appName] = icon;
            return icon;
        }

        /// <summary>正在运行的同名进程的 exe；没有在运行时用历史条目记下的来源路径。</summary>
        private static string? ExePath(string appName)
        {
            foreach (var p in Process.GetProcessesByName(appName))
            {
                using (p)
                {
                    try
                    {
                        var path = p.MainModule?.FileName;
                        if (!string.IsNullOrEmpty(path) && File.Exists(path)) return path;
                    }
                    catch (Exception) { }
                }
            }
            var fromHistory = ClipStore.Items.FirstOrDefault(x => string.Equals(x.Source, appName, StringComparison.OrdinalIgnoreCase) && File.Exists(x.SourcePath));
            return fromHistory?.SourcePath;
        }
    }
}
