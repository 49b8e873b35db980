/*
 * Records clipboard history. Once Start registers the host window as a clipboard listener, each
 * update message goes to OnClipboardUpdate, which filters it against the settings, captures it,
 * stores it and refreshes the open history window. Settings are loaded lazily on first access, and
 * each save also trims the store to the current limits. PutOnClipboard writes an entry back and
 * leaves its hash in _lastPutHash, so the update that this write triggers is ignored once instead
 * of being saved as a new copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Pawste;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services
{
    /// <summary>
    /// 猫抓板（剪贴板历史）服务：在程序的消息宿主窗口上登记剪贴板监听，每次 WM_CLIPBOARDUPDATE 把当前内容读成一条
    /// ClipItem 存进 ClipStore（SQLite）。设置存在 clipboard/settings.json，日志写 clipboard/pawste.log。
    /// </summary>
    public static class ClipboardHistoryService
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool AddClipboardFormatListener(nint hwnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RemoveClipboardFormatListener(nint hwnd);

        [DllImport("user32.dll")]
        private static extern nint GetClipboardOwner();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint hWnd, out uint pid);

        /// <summary>
        /// Window handle registered as a listener; 0 means none is registered, which Stop checks
        /// before unregistering.
        /// </summary>
        private static nint _hwnd;
        private static ClipSettings? _settings;
        private static System.Windows.Forms.Timer? _cleanTimer;
        /// <summary>
        /// PutOnClipboard 刚写回去的内容的哈希：随后那次剪贴板更新是自己引起的，不再当新复制记一次。
        /// </summary>
        private static string? _lastPutHash;

        private static string SettingsPath => Path.Combine(ClipStore.Folder, "settings.json");
        private static string LogPath => Path.Combine(ClipStore.Folder, "pawste.log");

        /// <summary>
        /// First access reads settings.json, with defaults when the file is missing or unreadable.
        /// Later reads return the same object, so changes made to it reach disk only through
        /// SaveSettings.
        /// </summary>
        public static ClipSettings Settings => _settings ??= LoadSettings();

        /// <summary>全部历史条目，最近用过的在前（ClipStore 的列表本身）。</summary>
        public static List<ClipItem> Items => ClipStore.Items;

        public static bool Enabled => Settings.Enabled;

        /// <summary>设置中心「使用统计」「清空历史」用的汇总视图。</summary>
        public static HistoryStore Store { get; } = new();

        public static void Start(nint hwnd)
        {
            _hwnd = hwnd;
            // The store is initialised before CleanUp and before the listener is added, since an
            // update can arrive as soon as registration succeeds.
            ClipStore.EnsureInit();
            ClipStore.CleanUp(Settings);
            if (!AddClipboardFormatListener(hwnd))
            {
                // A failed registration is only logged: the service keeps running, but no copies
                // are captured.
                Log("AddClipboardFormatListener 失败: " + Marshal.GetLastWin32Error());
            }
            OcrIndexer.Start();

            // 敏感条目 10 分钟后自毁、保留天数到期：每分钟清理一次，有删除就刷新面板
            _cleanTimer = new System.Windows.Forms.Timer { Interval = 60_000 };
            // Counting items before and after CleanUp is how the tick learns whether anything was
            // deleted, so the window is refreshed only when the list changed.
            _cleanTimer.Tick += (_, _) =>
            {
                int before = Items.Count;
                ClipStore.CleanUp(Settings);
                if (Items.Count != before) ClipboardHistoryWindow.Instance?.HardRefresh();
            };
            _cleanTimer.Start();
            Log($"已启动：{Items.Count} 条历史");
        }

        /// <summary>退出时收尾：设置页直接改过的设置在这里落盘，注销监听，关掉 OCR 线程与数据库。</summary>
        public static void Stop()
        {
            // Saving first matters: SaveSettings also runs ClipStore.CleanUp, which has to happen
            // before ClipStore.Close.
            SaveSettings();
            _cleanTimer?.Dispose();
            _cleanTimer = null;
            if (_hwnd != 0)
            {
                RemoveClipboardFormatListener(_hwnd);
                _hwnd = 0;
            }
            OcrIndexer.Stop();
            ClipStore.Close();
        }

        /// <summary>
        /// WM_CLIPBOARDUPDATE：关闭记录、暂停中、来自黑名单程序、或是自己刚写回的内容都不记；
        /// 相同内容由 ClipStore.Add 按哈希顶到最前，不重复保存。
        /// </summary>
        public static void OnClipboardUpdate()
        {
            var s = Settings;
            // PausedUntil is compared with local time, so a pause lapses on its own once that
            // moment passes, with nothing needing to clear it.
            if (!s.Enabled || (s.PausedUntil.HasValue && s.PausedUntil.Value > DateTime.Now)) return;

            var (source, sourcePath) = ClipboardSourceApp();
            // Matching is on the process name and ignores case. When the source can't be found,
            // the name is empty and matches only an empty entry in the list.
            if (s.ExcludedApps.Any(x => string.Equals(x, source, StringComparison.OrdinalIgnoreCase))) return;

            ClipItem? item;
            try
            {
                item = ClipCapture.Capture(s);
            }
            catch (Exception ex)
            {
                Log("读取剪贴板失败: " + ex.Message);
                return;
            }
            if (item == null) return;
            // The marker is cleared on its first match, so only the one update caused by
            // PutOnClipboard is skipped, and a later genuine copy of the same content is saved.
            if (item.Hash == _lastPutHash)
            {
                _lastPutHash = null;
                return;
            }

            item.Source = source;
            item.SourcePath = sourcePath;
            ClipStore.Add(item);
            if (item.Kind == ClipKind.Image) OcrIndexer.Enqueue(item.Id);
            // CleanUp runs after each add to apply the retention and count limits from the
            // settings at once.
            ClipStore.CleanUp(s);
            ClipboardHistoryWindow.Instance?.HardRefresh();
        }

        public static void SetEnabled(bool enabled)
        {
            Settings.Enabled = enabled;
            SaveSettings();
        }

        /// <summary>保存设置，并马上按新的保留天数与条数上限清理一次。</summary>
        public static void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(ClipStore.Folder);
                // A failed write is logged but does not stop the cleanup below, so the new limits
                // still apply for this session.
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log("保存设置失败: " + ex.Message);
            }
            ClipStore.CleanUp(Settings);
        }

        public static void Remove(ClipItem item) => ClipStore.Remove(item);

        /// <summary>清掉未收藏且不在分组里的条目。</summary>
        public static void ClearUnpinned()
        {
            ClipStore.ClearUnpinned();
            ClipboardHistoryWindow.Instance?.HardRefresh();
        }

        /// <summary>
        /// 把一条历史写回系统剪贴板（图片读原图，富文本连 HTML/RTF 一起，plainText 时只写文字），成功后记一次使用。
        /// </summary>
        public static bool PutOnClipboard(ClipItem item, bool plainText = false)
        {
            try
            {
                var data = new DataObject();
                switch (item.Kind)
                {
                    case ClipKind.Image:
                        // A null ImageFile resolves to the image folder itself, which cannot be
                        // opened as a file; the exception lands in the catch and the call returns
                        // false.
                        using (var fs = File.OpenRead(Path.Combine(ClipStore.ImageFolder, item.ImageFile ?? "")))
                        using (var img = Image.FromStream(fs))
                        {
                            // The image is copied into a new Bitmap because an image from
                            // Image.FromStream needs its stream open, and the stream is closed at
                            // the end of this block.
                            data.SetImage(new Bitmap(img));
                        }
                        break;
                    case ClipKind.Files:
                        var list = new StringCollection();
                        list.AddRange(item.Files.ToArray());
                        data.SetFileDropList(list);
                        break;
                    default:
                        // Text, code, colour and any other kind go here. HTML and RTF are added
                        // only when plainText is false and their saved files still exist.
                        data.SetText(item.Text);
                        if (!plainText && item.HtmlFile != null && File.Exists(Path.Combine(ClipStore.RichFolder, item.HtmlFile)))
                            data.SetData(DataFormats.Html, File.ReadAllText(Path.Combine(ClipStore.RichFolder, item.HtmlFile), Encoding.UTF8));
                        if (!plainText && item.RtfFile != null && File.Exists(Path.Combine(ClipStore.RichFolder, item.RtfFile)))
                            data.SetData(DataFormats.Rtf, File.ReadAllText(Path.Combine(ClipStore.RichFolder, item.RtfFile), Encoding.UTF8));
                        break;
                }
                // The hash is set before the write so it is in place when the resulting update
                // message is handled. It is cleared in the catch so that a failed write cannot
                // swallow the next real copy.
                _lastPutHash = item.Hash;
                // Passing true keeps the data on the clipboard after this process exits; if the
                // clipboard is busy, the write is tried up to 5 times, 100 ms apart.
                Clipboard.SetDataObject(data, true, 5, 100);
            }
            catch (Exception ex)
            {
                _lastPutHash = null;
                Log("写入剪贴板失败: " + ex.Message);
                return false;
            }
            ClipStore.TouchItemUsage(item);
            return true;
        }

        /// <summary>调试截图用：放入几条各类示例条目并返回它们，调用方用完自己 Remove。</summary>
        public static List<ClipItem> DebugSeed()
        {
            var seeded = new List<ClipItem>
            {
                new() { Kind = ClipKind.Text, Text = "猫抓板会记住你复制过的每一段文字", Source = "Notepad" },
                new() { Kind = ClipKind.Text, Text = "https://example.com/pawste", Source = "msedge" },
                new() { Kind = ClipKind.Color, Text = "#FF6A5A", Source = "Figma" },
                new() { Kind = ClipKind.Code, Text = "public class Test\n{\n    int a = 1;\n}", Language = "C#", Source = "devenv" },
            };
            foreach (var it in seeded)
            {
                // A unique hash per entry keeps the hash-based merge in ClipStore.Add from folding
                // the samples into each other or into real entries.
                it.Hash = "debug-seed-" + it.Id;
                ClipStore.Add(it);
            }
            ClipboardHistoryWindow.Instance?.HardRefresh();
            return seeded;
        }

        public static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(ClipStore.Folder);
                // Failures are swallowed so logging cannot throw into a caller, including the
                // catch blocks above.
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}", Encoding.UTF8);
            }
            catch { }
        }

        private static ClipSettings LoadSettings()
        {
            try
            {
                // A file containing JSON null deserialises to null and also falls back to
                // defaults.
                if (File.Exists(SettingsPath))
                    return JsonSerializer.Deserialize<ClipSettings>(File.ReadAllText(SettingsPath, Encoding.UTF8)) ?? new ClipSettings();
            }
            catch (Exception ex)
            {
                Log("读取设置失败，用默认值: " + ex.Message);
            }
            return new ClipSettings();
        }

        /// <summary>
        /// 复制来源：剪贴板的属主窗口所在进程（没有属主时取前台窗口），返回进程名与 exe 全路径；查不到时两者为空串。
        /// </summary>
        private static (string Name, string Path) ClipboardSourceApp()
        {
            nint owner = GetClipboardOwner();
            if (owner == 0) owner = Win32.GetForegroundWindow();
            GetWindowThreadProcessId(owner, out uint pid);
            if (pid == 0) return ("", "");
            try
            {
                // GetProcessById throws ArgumentException when the process has already exited;
                // that is caught below and gives empty strings.
                using var p = Process.GetProcessById((int)pid);
                string path = "";
                nint h = Win32.OpenProcess(Win32.PROCESS_QUERY_LIMITED_INFORMATION, false, (int)pid);
                if (h != 0)
                {
                    var sb = new StringBuilder(1024);
                    int size = sb.Capacity;
                    if (Win32.QueryFullProcessImageName(h, 0, sb, ref size)) path = sb.ToString();
                    Win32.CloseHandle(h);
                }
                return (p.ProcessName, path);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                return ("", "");
            }
        }

        /// <summary>设置中心「使用统计」与「清空历史」按钮读写的视图，数据都在 ClipStore。</summary>
        public sealed class HistoryStore
        {
            /// <summary>清空未收藏且不在分组里的历史（收藏与分组条目保留）。</summary>
            public void ClearAll() => ClipStore.ClearUnpinned();

            public (int total, int pinned, int images) Stats()
            {
                var items = ClipStore.Items;
                return (items.Count, items.Count(x => x.Pinned), items.Count(x => x.Kind == ClipKind.Image));
            }

            /// <summary>最常复制自的前三个程序，如「chrome 12 · Code 8」；没有任何来源时为 null。</summary>
            public string? TopSourcesText()
            {
                // GroupBy keeps groups in first-seen order and the sort is stable, so on a tie in
                // count the source appearing earlier in Items ranks first. For example, chrome 12,
                // Code 8 and Word 8 give "chrome 12 · Code 8 · Word 8" when Code's entries come
                // first.
                var top = ClipStore.Items
                    .Where(x => !string.IsNullOrEmpty(x.Source))
                    .GroupBy(x => x.Source)
                    .OrderByDescending(g => g.Count())
                    .Take(3)
                    .Select(g => $"{g.Key} {g.Count()}")
                    .ToList();
                return top.Count == 0 ? null : string.Join(" · ", top);
            }
        }
    }
}
