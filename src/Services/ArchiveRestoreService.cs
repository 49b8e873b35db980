/*
 * Moves entries still sitting in the archive folder's subfolders back out: to the folder recorded
 * as their original location if it still exists, otherwise to the desktop. FindRestorable splits
 * archived entries into restorable items and known junk names. CountRestorable feeds the one-time
 * startup offer and the manual offer. The offer toast's restore button runs RestoreAllAsync on a
 * worker thread. That worker builds an archive-path-to-original-path map from the audit log and
 * tidy history, moves each item to a path from UniquePath, recycles junk and deletes emptied
 * subfolders, then posts the outcome back to the toast's UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.Services;

/// <summary>
/// 2.13.1 历史自动归档一键找回。把仍滞留在 归档/ 子文件夹里的条目放回原位置或桌面。
/// 已知的自测垃圾不放回。
/// </summary>
public static class ArchiveRestoreService
{
    /// <summary>已知的自测垃圾文件名/目录名。找回时静默丢进回收站，绝不出现在任何界面。</summary>
    private static readonly Regex SelfTestJunk = new(
        @"^(old_project_notes(_\d+)*\.txt|源盒待合并文件(_\d+)*\.docx|ZenithPortalTest.*|zenith_selftest.*)$",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Tests only the bare entry name, not its path, case-insensitively. The pattern is anchored at
    /// both ends, so a listed name with any extra prefix or trailing text does not match.
    /// </summary>
    private static bool IsSelfTestJunk(string name) => SelfTestJunk.IsMatch(name);

    /// <summary>
    /// Set when a restore starts and cleared in the worker's finally block. While it is set,
    /// further clicks on the restore button return without doing anything.
    /// </summary>
    private static bool _busy;

    /// <summary>列出归档根下各子文件夹中的条目。已知自测垃圾单独放进 junk，不放回、不出现在任何界面。</summary>
    public static List<FileSystemInfo> FindRestorable(out List<FileSystemInfo> junk)
    {
        var list = new List<FileSystemInfo>();
        junk = new List<FileSystemInfo>();
        // Any enumeration failure is swallowed, so callers get whatever was collected before it,
        // which may be a partial list.
        try
        {
            // A missing archive directory yields two empty lists, not an error.
            if (!Directory.Exists(AutoJanitorEngine.ArchiveDir)) return list;
            // Only one level is scanned: the direct children of each immediate subfolder become
            // items, and a child folder is handled as one unit. Entries lying directly in the
            // archive root are never listed.
            foreach (var sub in new DirectoryInfo(AutoJanitorEngine.ArchiveDir).GetDirectories())
            {
                foreach (var entry in sub.EnumerateFileSystemInfos())
                {
                    if (IsSelfTestJunk(entry.Name)) junk.Add(entry);
                    else list.Add(entry);
                }
            }
        }
        catch (Exception) { }
        return list;
    }

    /// <summary>静默预检（不显示横幅）。测试垃圾不入计数。</summary>
    public static int CountRestorable()
    {
        // The junk list is discarded here, so the count shown to the user leaves those entries
        // out.
        var list = FindRestorable(out _);
        return list.Count; // 测试垃圾已被分离
    }

    /// <summary>读取历史归档记录的 归档路径→原路径 映射（审计日志 + 整理记录）。
    /// 找回时优先按"整理前真实位置"回放。</summary>
    private static Dictionary<string, string> LoadOriginalPaths()
    {
        // Keys are compared case-insensitively, as Windows paths are, so a lookup by an item's
        // FullName matches a logged path even if its casing differs.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // 1) 审计日志：每条 OriginalPath + NewPath
        try
        {
            var auditPath = Path.Combine(ConfigurationService.ConfigDir, "janitor_audit_log.json");
            if (File.Exists(auditPath))
            {
                using var audit = System.Text.Json.JsonDocument.Parse(File.ReadAllText(auditPath));
                foreach (var el in EnumerateObjects(audit.RootElement))
                {
                    // Only records whose NewPath and OriginalPath are both JSON strings count. A
                    // later record for the same NewPath overwrites an earlier one.
                    if (el.TryGetProperty("NewPath", out var np) && np.ValueKind == System.Text.Json.JsonValueKind.String
                        && el.TryGetProperty("OriginalPath", out var op) && op.ValueKind == System.Text.Json.JsonValueKind.String)
                        map[np.GetString()!] = op.GetString()!;
                }
            }
        }
        catch { }

        // 2) 整理记录快照
        try
        {
            // TryAdd lets audit-log entries win over tidy-history entries for the same stored
            // path. Each source sits in its own try, so a corrupt audit file does not stop the
            // history from being used.
            foreach (var sess in TidyHistoryService.GetSessions())
                foreach (var it in sess.Items)
                    if (!string.IsNullOrEmpty(it.StoredPath) && !string.IsNullOrEmpty(it.OriginalDesktopPath))
                        map.TryAdd(it.StoredPath, it.OriginalDesktopPath);
        }
        catch { }

        return map;
    }

    /// <summary>兼容 JSON 数组或 {"数组名": [ ... ]} 两种结构，枚举其中的对象元素。</summary>
    private static IEnumerable<System.Text.Json.JsonElement> EnumerateObjects(System.Text.Json.JsonElement root)
    {
        // Accepts a top-level array, or an object whose array-valued properties each hold records.
        // Non-object elements and non-array properties are skipped, and any other root kind yields
        // nothing.
        if (root.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var el in root.EnumerateArray())
                if (el.ValueKind == System.Text.Json.JsonValueKind.Object) yield return el;
        }
        else if (root.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            foreach (var prop in root.EnumerateObject())
            {
                if (prop.Value.ValueKind != System.Text.Json.JsonValueKind.Array) continue;
                foreach (var el in prop.Value.EnumerateArray())
                    if (el.ValueKind == System.Text.Json.JsonValueKind.Object) yield return el;
            }
        }
    }

    /// <summary>启动时（每安装一次）：归档里若还有用户文件 → 弹一次提示横幅。
    /// 不自动搬动任何用户内容。</summary>
    public static void OfferIfNeeded(WorkspaceManager wm)
    {
        try
        {
            // The flag is set and saved before the count is checked, so the offer is used up even
            // when nothing is found. It never repeats on a later start.
            if (wm.Config.ArchiveRestoreOffered) return;   // 每安装只提示一次
            var count = CountRestorable();
            wm.Config.ArchiveRestoreOffered = true;
            wm.SaveState();
            if (count == 0) return;
            ShowOffer(wm, count);
        }
        catch { }
    }

    /// <summary>手动入口：始终再看一眼归档。</summary>
    public static void ShowOffer(WorkspaceManager wm, int? knownCount = null)
    {
        // A count passed in by the caller skips a second scan. The manual entry passes none and
        // rescans.
        var count = knownCount ?? CountRestorable();
        if (count == 0)
        {
            GeniusNoticeToast.Show("check", "没有需要找回的文件", "归档文件夹里没有你的文件", null, 3500, null, "archive_restore");
            return;
        }
        // Declared before Show so the restore button's lambda can capture the toast it belongs to
        // and update that same toast in place.
        GeniusNoticeToast? toast = null;
        toast = GeniusNoticeToast.Show("restore",
            $"以前自动归档了 {count} 个文件",
            "“7 天没改就移走”的自动归档已经关掉了。这些文件可以放回桌面（原来在哪就回哪）。",
            new[]
            {
                new GeniusNoticeToast.Action2("打开文件夹", () => AutoJanitorEngine.OpenArchiveFolder()),
                new GeniusNoticeToast.Action2("放回桌面", () => RestoreAllAsync(wm, toast!), true, false)
            }, 0, null, "archive_restore");
    }

    /// <summary>放回桌面：整个过程在后台线程执行，优先放回记录里的原位置，其余放回桌面。
    /// 完成后用横幅汇报结果。磁盘 I/O 不阻塞 UI 线程。</summary>
    private static void RestoreAllAsync(WorkspaceManager wm, GeniusNoticeToast toast)
    {
        if (_busy) return;
        _busy = true;

        // 用户已点击，立刻给反馈（处理在后台线程执行）
        toast?.UpdateContent("refresh", "正在放回桌面…", "", null);
        System.Threading.Tasks.Task.Run(() =>
        {
            var restored = new List<string>();   // 实际放回的文件路径
            var failed = new List<string>();
            try
            {
                // Everything is scanned again inside the worker, so the restore acts on the
                // archive as it is at click time, not on the count shown in the toast.
                var restorable = FindRestorable(out var junk);
                var paths = LoadOriginalPaths();
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // PauseFor here and Ignore for each destination are called before any move, so
                // both are in effect by the time entries appear at their new paths.
                DesktopInboxService.PauseFor(30000);

                // 优先按记录里的"整理前真实路径"回放，其余一律放回桌面。
                foreach (var item in restorable)
                {
                    try
                    {
                        var destFolder = desktop;
                        // If the recorded original folder has been deleted since archiving, the
                        // item falls back to the desktop under its own name.
                        if (paths.TryGetValue(item.FullName, out var orig))
                        {
                            var dir = Path.GetDirectoryName(orig);
                            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) destFolder = dir;
                        }
                        // The destination name is made unique first, so a restore never overwrites
                        // an existing file or folder.
                        var dest = UniquePath(destFolder, item.Name, item is DirectoryInfo);
                        DesktopInboxService.Ignore(dest);
                        if (item is DirectoryInfo d)
                        {
                            // Folders are moved only when source and destination share a drive
                            // root. Otherwise the thrown IOException's message goes into the
                            // failed list for the user to see.
                            if (string.Equals(Path.GetPathRoot(d.FullName), Path.GetPathRoot(dest), StringComparison.OrdinalIgnoreCase))
                                d.MoveTo(dest);
                            else
                                throw new IOException("跨磁盘的文件夹请手动拖回");
                        }
                        else ((FileInfo)item).MoveTo(dest);

                        // 清除隐藏属性
                        try
                        {
                            // Clearing Hidden is best-effort. A failure here does not mark the
                            // item as failed, because the move has already succeeded.
                            var attrs = File.GetAttributes(dest);
                            if ((attrs & FileAttributes.Hidden) != 0)
                                File.SetAttributes(dest, attrs & ~FileAttributes.Hidden);
                        }
                        catch { }

                        restored.Add(dest);
                    }
                    catch (Exception ex) { failed.Add(item.Name + "（" + ex.Message + "）"); }
                }

                // 自测垃圾进回收站，绝不出现在任何界面
                foreach (var j in junk)
                {
                    // Junk that cannot be recycled is silently left in place and never reported.
                    try { Native.Win32.SendToRecycleBin(j.FullName); } catch { }
                }

                // 最后尝试清理空归档文件夹（在工作线程中）
                foreach (var d in new DirectoryInfo(AutoJanitorEngine.ArchiveDir).GetDirectories())
                {
                    // Only subfolders left completely empty are deleted. A subfolder still holding
                    // an item that failed to move is kept.
                    try { if (!d.EnumerateFileSystemInfos().Any()) d.Delete(); } catch { }
                }
            }
            catch (Exception ex) { failed.Add(ex.Message); }
            finally
            {
                // Cleared before the UI update is posted, so a new restore can start while the
                // result is still on screen.
                _busy = false;   // 防止返回后 _busy 永久锁死
            }

            // 跳转到 UI 线程仅做界面更新
            try
            {
                // BeginInvoke needs a live window handle. If the toast has already closed, the
                // result is dropped without any message.
                if (toast != null && !toast.IsDisposed && toast.IsHandleCreated)
                    toast.BeginInvoke(new Action(() =>
                    {
                        try { DesktopIconManager.NotifyDesktopChanged(); } catch { }
                        // Checked again because the toast may be disposed between posting and
                        // running.
                        if (toast == null || toast.IsDisposed) return;
                        if (restored.Count == 0)
                        {
                            // When nothing was restored, only the first failure message is shown.
                            toast.UpdateContent("bolt", "没能放回去", failed.FirstOrDefault() ?? "", null, 6000);
                            return;
                        }
                        // 2.13.1 明星闭环：放回桌面后直接询问要不要收进收纳盒
                        var more = failed.Count > 0 ? $"{failed.Count} 个没成功：{failed[0]}" : "要不要顺手收进收纳盒？";
                        toast.UpdateContent("check", $"已放回 {restored.Count} 个文件", more, new[]
                        {
                            new GeniusNoticeToast.Action2("好的", () => { }),
                            new GeniusNoticeToast.Action2("收进收纳盒", () => AutoJanitorEngine.ExecuteQuickTidy(wm, true), strong: true)
                        });
                    }));
            }
            catch { }
        });
    }

    /// <summary>生成不冲突的目标路径。</summary>
    private static string UniquePath(string dir, string name, bool isDir)
    {
        // Example: if "report.docx" exists, the method tries "report (2).docx", then "(3)", up to
        // "(999)". Folders get the suffix after the whole name, with no extension split. If all of
        // those are taken, it returns a time-of-day name such as "report_142305.docx" without
        // checking that it exists.
        var path = Path.Combine(dir, name);
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var baseName = isDir ? name : Path.GetFileNameWithoutExtension(name);
        var ext = isDir ? "" : Path.GetExtension(name);
        for (int i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{baseName} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
        return Path.Combine(dir, $"{baseName}_{DateTime.Now:HHmmss}{ext}");
    }
}
