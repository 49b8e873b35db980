/*
 * Scans one drive for large folders and files and turns them into NovaDiskItem entries, then hands
 * the result to the UI thread. For any drive it first reads rules from a JSON file and keeps those
 * whose expanded patterns point at the target drive. On C it then sizes LocalApplicationData
 * subfolders and C root folders that no rule already claimed. On other drives it sizes the root
 * folders and lists large root files. Items go through ApplyGuard and BuildHierarchicalTree, and
 * the UI callback drops the result when a newer scan sequence or another drive has become current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI;

public partial class NovaDiskWindow : Form
{
    /// <summary>
    /// targetDrive is a bare drive letter such as "C", and a colon is appended for every prefix
    /// check. scanSeq is compared with _scanSequenceId inside the UI callback so that only the
    /// latest scan updates the window.
    /// </summary>
    private void RunDiskScan(string targetDrive, long scanSeq)
    {
        // Only this thread touches this list. The parallel stages collect into ConcurrentBag
        // instances and are copied in with AddRange after each Parallel.ForEach has returned.
        List<NovaDiskItem> foundItems = new();
        try
        {
            // If the resolved rules file does not exist, the rule stage is skipped and only the
            // folder stages below produce items.
            string knowledgeBase = FindCoreScript(Path.Combine("Assets", "NovaDisk", "knowledge_base", "rules.json"));
            // Holds directories already reported by a rule, so the C-drive folder stages do not
            // list them a second time. Paths are compared case-insensitively, as Windows treats
            // them.
            HashSet<string> matchedPaths = new(StringComparer.OrdinalIgnoreCase);

            if (File.Exists(knowledgeBase))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(knowledgeBase, Encoding.UTF8));
                var root = doc.RootElement;
                // Accepts either a bare JSON array of rules or an object whose "rules" property
                // holds that array.
                var rulesArray = root.ValueKind == JsonValueKind.Array ? root : (root.TryGetProperty("rules", out var list) ? list : default);

                foreach (var rule in rulesArray.EnumerateArray())
                {
                    // The id and name fields are read with GetProperty, so they must be present.
                    // The other fields are optional and fall back to the defaults shown, such as
                    // CAUTION risk and the RELOCATE_JUNCTION action.
                    string id = rule.GetProperty("id").GetString() ?? "";
                    string name = rule.GetProperty("name").GetString() ?? "";
                    string owner = rule.TryGetProperty("owner", out var o) ? o.GetString() ?? "" : "";
                    string risk = rule.TryGetProperty("riskLevel", out var r) ? r.GetString() ?? "CAUTION" : "CAUTION";
                    string icon = rule.TryGetProperty("icon", out var ic) ? ic.GetString() ?? "📦" : "📦";
                    string badge = rule.TryGetProperty("badge", out var b) ? b.GetString() ?? "" : "";
                    string desc = rule.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "";
                    string consequence = rule.TryGetProperty("consequence", out var con) ? con.GetString() ?? "" : "";
                    string action = rule.TryGetProperty("recommendedAction", out var act) ? act.GetString() ?? "RELOCATE_JUNCTION" : "RELOCATE_JUNCTION";
                    string actionTitle = rule.TryGetProperty("actionTitle", out var at) ? at.GetString() ?? "🚀 立即无损搬家" : "🚀 立即无损搬家";
                    string secondaryTitle = rule.TryGetProperty("secondaryTitle", out var st) ? st.GetString() ?? "" : "";

                    long totalSize = 0;
                    bool exists = false;
                    bool isLinked = false;
                    string foundPath = "";

                    // First pass: the first pattern that expands onto the target drive and exists
                    // as a file or directory wins. For example, "%LOCALAPPDATA%\Temp" expands to
                    // "C:\Users\<name>\AppData\Local\Temp", which matches drive C. That path is
                    // sized by FastScanDir, which also reports whether it is a link.
                    if (rule.TryGetProperty("patterns", out var patterns))
                    {
                        foreach (var pat in patterns.EnumerateArray())
                        {
                            string p = Environment.ExpandEnvironmentVariables(pat.GetString() ?? "");
                            // The prefix test is case-insensitive, so an expansion beginning with
                            // "c:" still matches target "C".
                            if (p.StartsWith(targetDrive + ":", StringComparison.OrdinalIgnoreCase))
                            {
                                if (Directory.Exists(p) || File.Exists(p))
                                {
                                    foundPath = p;
                                    exists = true;
                                    var scanResult = FastScanDir(p, 3500);
                                    totalSize = scanResult.size;
                                    isLinked = scanResult.isLinked;
                                    break;
                                }
                            }
                        }
                    }

                    // Second pass, used only when no pattern exists on disk. It records the first
                    // on-drive pattern as foundPath without sizing it, so totalSize stays 0. This
                    // is what lets the winsxs and hiberfil cases below emit an item for a missing
                    // path.
                    if (!exists && rule.TryGetProperty("patterns", out var pats2))
                    {
                        foreach (var pat in pats2.EnumerateArray())
                        {
                            string p = Environment.ExpandEnvironmentVariables(pat.GetString() ?? "");
                            if (p.StartsWith(targetDrive + ":", StringComparison.OrdinalIgnoreCase))
                            {
                                foundPath = p;
                                break;
                            }
                        }
                    }

                    // An item is produced when a path exists. On C it is also produced for rule
                    // ids containing "winsxs" or "hiberfil" (an ordinal, case-sensitive check),
                    // even when nothing exists.
                    if (exists || (id.Contains("winsxs") && targetDrive.Equals("C", StringComparison.OrdinalIgnoreCase)) || (id.Contains("hiberfil") && targetDrive.Equals("C", StringComparison.OrdinalIgnoreCase)))
                    {
                        // A non-empty path on the target drive is still required, so a
                        // special-case rule with no pattern on this drive produces no item.
                        if (!string.IsNullOrEmpty(foundPath) && foundPath.StartsWith(targetDrive + ":", StringComparison.OrdinalIgnoreCase))
                        {
                            _currentScanningPath = foundPath;
                            // Example: 3,221,225,472 bytes gives 3.0 GB. With _driveUsedGB at 120
                            // that is 2.5 percent. Math.Max keeps the divisor at least 1, which
                            // avoids dividing by zero when the used size is 0.
                            double sizeGB = Math.Round(totalSize / 1024.0 / 1024.0 / 1024.0, 2);
                            double pct = Math.Round((sizeGB / Math.Max(1, _driveUsedGB)) * 100, 1);

                            // Only directories are recorded, because the later stages exclude by
                            // directory path only.
                            if (Directory.Exists(foundPath))
                            {
                                matchedPaths.Add(foundPath);
                            }

                            // When the path is already a link, the badge and action title from the
                            // rule are replaced with the linked-state text. RiskLevel is
                            // upper-cased so the counts in the UI callback can compare it exactly.
                            foundItems.Add(new NovaDiskItem
                            {
                                Id = id,
                                Name = name,
                                Path = foundPath,
                                SizeBytes = totalSize,
                                SizeGB = sizeGB,
                                PctOfUsed = pct,
                                RiskLevel = risk.ToUpperInvariant(),
                                Owner = owner,
                                Icon = icon,
                                Badge = isLinked ? "已在从盘软链" : badge,
                                Description = desc,
                                Consequence = consequence,
                                ActionTitle = isLinked ? "✅ 软链接已正常运行" : actionTitle,
                                SecondaryTitle = secondaryTitle,
                                RecommendedAction = action,
                                IsRelocated = isLinked,
                                PathExists = exists
                            });
                        }
                    }
                }
            }

            // Only C gets the LocalApplicationData and root-folder stages. Other drives take the
            // else branch.
            if (targetDrive.Equals("C", StringComparison.OrdinalIgnoreCase))
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (Directory.Exists(localAppData))
                {
                    // Skips subfolders already matched by a rule and any folder that is itself a
                    // reparse point, so a folder that was already moved through a link is not
                    // sized again here.
                    var dirs = new DirectoryInfo(localAppData).GetDirectories()
                        .Where(d => !matchedPaths.Contains(d.FullName) && !d.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        .ToList();

                    var dynamicFound = new ConcurrentBag<NovaDiskItem>();

                    // Workers write the shared _currentScanningPath concurrently, so it holds
                    // whichever folder was written last. Each folder is in its own try block, so
                    // one unreadable folder only drops itself.
                    Parallel.ForEach(dirs, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, d =>
                    {
                        try
                        {
                            _currentScanningPath = d.FullName;
                            var scanResult = FastScanDir(d.FullName, 3000);
                            // The threshold is 50 MB (52,428,800 bytes). Smaller folders are not
                            // reported.
                            if (scanResult.size >= 50 * 1024 * 1024)
                            {
                                // IsCacheOrTempFolder sets the item's kind. Cache folders become
                                // SAFE with PURGE_NOW; all other folders become CAUTION with
                                // RELOCATE_JUNCTION.
                                bool isCache = IsCacheOrTempFolder(d.Name);
                                double sizeGB = Math.Round(scanResult.size / 1024.0 / 1024.0 / 1024.0, 2);
                                double pct = Math.Round((sizeGB / Math.Max(1, _driveUsedGB)) * 100, 1);

                                dynamicFound.Add(new NovaDiskItem
                                {
                                    Id = "dyn_" + d.Name.ToLower(),
                                    Name = d.Name + " (应用数据)",
                                    Path = d.FullName,
                                    SizeBytes = scanResult.size,
                                    SizeGB = sizeGB,
                                    PctOfUsed = pct,
                                    RiskLevel = isCache ? "SAFE" : "CAUTION",
                                    Owner = d.Name ?? "",
                                    Icon = isCache ? "🧹" : "📦",
                                    Badge = isCache ? "安全粉碎" : "建议搬迁",
                                    Description = isCache ? $"【{d.Name}】存放该软件在日常运行中积累的临时缓存、构建中间件或更新碎片。" : $"【{d.Name}】为该应用程序的核心数据、本地运行环境或离线配置。",
                                    Consequence = isCache ? "完全安全！删除临时缓存不会损坏软件主体或丢失账号，可放心粉碎清理释放空间。" : "建议点击【一键软链搬迁】释放 C 盘；原有快捷指针保持不变，第三方应用绝不报错。",
                                    RecommendedAction = isCache ? "PURGE_NOW" : "RELOCATE_JUNCTION",
                                    ActionTitle = isCache ? "立即一键安全粉碎清理" : "无损搬迁至从盘 (软链接)",
                                    PathExists = true,
                                    IsRelocated = scanResult.isLinked
                                });
                            }
                        }
                        catch { }
                    });

                    // Copied in only after Parallel.ForEach has finished, so foundItems is never
                    // written concurrently.
                    foundItems.AddRange(dynamicFound);
                }

                string cRoot = @"C:\";
                if (Directory.Exists(cRoot))
                {
                    // Leaves out system-flagged folders, names starting with "$", System Volume
                    // Information, Users, Windows, and any folder a rule already matched.
                    var cRootDirs = new DirectoryInfo(cRoot).GetDirectories()
                        .Where(d => !d.Attributes.HasFlag(FileAttributes.System) && !d.Name.StartsWith("$") && !d.Name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase) && !d.Name.Equals("Users", StringComparison.OrdinalIgnoreCase) && !d.Name.Equals("Windows", StringComparison.OrdinalIgnoreCase) && !matchedPaths.Contains(d.FullName))
                        .ToList();

                    var cRootFound = new ConcurrentBag<NovaDiskItem>();

                    // Parallelism here is capped at 4 workers, while the LocalApplicationData
                    // stage uses one worker per processor.
                    Parallel.ForEach(cRootDirs, new ParallelOptions { MaxDegreeOfParallelism = 4 }, d =>
                    {
                        try
                        {
                            _currentScanningPath = d.FullName;
                            var scanResult = FastScanDir(d.FullName, 3000);
                            // Root folders need at least 10 MB (10,485,760 bytes) to be listed.
                            if (scanResult.size >= 10 * 1024 * 1024)
                            {
                                double sizeGB = Math.Round(scanResult.size / 1024.0 / 1024.0 / 1024.0, 2);
                                double pct = Math.Round((sizeGB / Math.Max(1, _driveUsedGB)) * 100, 1);

                                string riskLevel = "CAUTION";
                                string badgeText = "普通目录";

                                // Both Program Files folders keep CAUTION risk and only get a
                                // different badge. Such a folder at 40 GB therefore shows the
                                // install badge, not the large-folder badge, because the else
                                // branch is never reached.
                                if (d.Name.Equals("Program Files", StringComparison.OrdinalIgnoreCase) || d.Name.Equals("Program Files (x86)", StringComparison.OrdinalIgnoreCase))
                                {
                                    riskLevel = "CAUTION";
                                    badgeText = "软件安装目录";
                                }
                                else if (sizeGB >= 5.0) badgeText = "大容量目录";

                                // The action depends on size. At 1.0 GB or more the item offers
                                // relocation; for example, 0.99 GB falls back to opening the
                                // folder in Explorer.
                                cRootFound.Add(new NovaDiskItem
                                {
                                    Id = "croot_" + d.Name.ToLower(),
                                    Name = d.Name ?? "",
                                    Path = d.FullName,
                                    SizeBytes = scanResult.size,
                                    SizeGB = sizeGB,
                                    PctOfUsed = pct,
                                    RiskLevel = riskLevel,
                                    Owner = "C 盘根目录",
                                    Icon = "📁",
                                    Badge = badgeText,
                                    Description = $"【{d.Name}】位于 C 盘根目录的文件夹。",
                                    Consequence = "可查看详情或按需搬迁。",
                                    RecommendedAction = sizeGB >= 1.0 ? "RELOCATE_JUNCTION" : "OPEN_EXPLORER",
                                    ActionTitle = sizeGB >= 1.0 ? "搬迁至从盘" : "打开所在目录",
                                    PathExists = true,
                                    IsRelocated = scanResult.isLinked
                                });
                            }
                        }
                        catch { }
                    });
                    foundItems.AddRange(cRootFound);
                }
            }
            else
            {
                // Non-C drives list their root folders without any C-specific exclusions and
                // without excluding rule matches.
                string driveRoot = targetDrive + @":\";
                if (Directory.Exists(driveRoot))
                {
                    var dirs = new DirectoryInfo(driveRoot).GetDirectories()
                        .Where(d => !d.Attributes.HasFlag(FileAttributes.System) && !d.Name.StartsWith("$") && !d.Name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    var otherFound = new ConcurrentBag<NovaDiskItem>();

                    Parallel.ForEach(dirs, new ParallelOptions { MaxDegreeOfParallelism = 4 }, d =>
                    {
                        try
                        {
                            _currentScanningPath = d.FullName;
                            var scanResult = FastScanDir(d.FullName, 4000);
                            // This test admits zero-byte results, so empty root folders are listed
                            // as well.
                            if (scanResult.size >= 0)
                            {
                                double sizeGB = Math.Round(scanResult.size / 1024.0 / 1024.0 / 1024.0, 2);
                                double pct = Math.Round((sizeGB / Math.Max(1, _driveUsedGB)) * 100, 1);

                                // The large-folder badge applies from 10 GB on this branch,
                                // against 5 GB for C root folders.
                                otherFound.Add(new NovaDiskItem
                                {
                                    Id = "drive_" + d.Name.ToLower(),
                                    Name = d.Name ?? "",
                                    Path = d.FullName,
                                    SizeBytes = scanResult.size,
                                    SizeGB = sizeGB,
                                    PctOfUsed = pct,
                                    RiskLevel = "CAUTION",
                                    Owner = targetDrive + " 盘根目录",
                                    Icon = "📁",
                                    Badge = sizeGB >= 10.0 ? "大容量目录" : "普通目录",
                                    Description = $"【{d.Name}】为 {targetDrive} 盘存放的高容量目录或数据包。",
                                    Consequence = "可点击【在资源管理器中定位】查看详情，或按需归档处置。",
                                    RecommendedAction = "OPEN_EXPLORER",
                                    ActionTitle = "在资源管理器中定位",
                                    PathExists = true,
                                    IsRelocated = scanResult.isLinked
                                });
                            }
                        }
                        catch { }
                    });
                    // Root-level files are handled after the folder stage, sequentially on this
                    // thread.
                    foundItems.AddRange(otherFound);

                    // Each file has its own try block, so a file whose attributes or length cannot
                    // be read is skipped without stopping the loop.
                    foreach (var file in Directory.EnumerateFiles(driveRoot))
                    {
                        try
                        {
                            var fi = new FileInfo(file);
                            // Only non-system files of at least 10 MB are listed, and each is
                            // offered as a plain MOVE_FILE action.
                            if (fi.Attributes.HasFlag(FileAttributes.System) || fi.Length < 10 * 1024 * 1024) continue;
                            double filesize = Math.Round(fi.Length / 1024.0 / 1024.0 / 1024.0, 2);
                            foundItems.Add(new NovaDiskItem
                            {
                                Id = "file_" + fi.Name.ToLowerInvariant(),
                                Name = fi.Name ?? "",
                                Path = fi.FullName,
                                SizeBytes = fi.Length,
                                SizeGB = filesize,
                                PctOfUsed = Math.Round((filesize / Math.Max(1, _driveUsedGB)) * 100, 1),
                                RiskLevel = "CAUTION",
                                Owner = targetDrive + " 盘普通文件",
                                Icon = "📄",
                                Badge = "普通文件",
                                Description = "普通文件，可选择目标文件夹直接移动。",
                                Consequence = "移动后原路径不再保留，请确认其他程序不依赖该路径。",
                                RecommendedAction = "MOVE_FILE",
                                ActionTitle = "移动到其他磁盘",
                                PathExists = true
                            });
                        }
                        catch { }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // An exception that escapes the inner handlers ends the remaining stages. Items
            // already collected still go through the guard, the tree build and the UI update
            // below.
            AppendLog("[错误] 扫描异常: " + ex.Message);
        }

        // Every collected item passes through ApplyGuard before the tree is built.
        foreach (var item in foundItems) ApplyGuard(item);

        // The flat list is turned into the parent/child structure the window displays.
        List<NovaDiskItem> finalTree = BuildHierarchicalTree(foundItems, targetDrive);

        // If the window is closed or has no handle, the result is discarded, because Invoke needs
        // a live handle.
        if (IsDisposed || !IsHandleCreated) return;
        Invoke(new Action(() =>
        {
            // Stale results are dropped. This early return also leaves _isScanning untouched for
            // the scan that is still current.
            if (scanSeq != _scanSequenceId || !targetDrive.Equals(_currentSourceDrive, StringComparison.OrdinalIgnoreCase)) return;

            // Remembered so the same item can be selected again after the list is rebuilt.
            string? prevSelectedPath = _selectedItem?.Path;

            _items.Clear();
            _items.AddRange(finalTree);

            // Parents with children are counted through their children, and childless items count
            // themselves. Distinct removes repeats according to NovaDiskItem's equality.
            var all = _items.SelectMany(i => i.Children.Count > 0 ? i.Children : new List<NovaDiskItem> { i }).Distinct().ToList();
            _countAll = all.Count;
            _countSafe = all.Count(i => i.RiskLevel == "SAFE");
            _countCaution = all.Count(i => i.RiskLevel == "CAUTION");
            _countCritical = all.Count(i => i.RiskLevel == "CRITICAL");
            // Cleared only after a result is accepted.
            _isScanning = false;
            AppendLog($"[{DateTime.Now:HH:mm:ss}] [完成] {targetDrive} 盘扫描完毕！发现 {_countAll} 项高占用与临时数据。");

            // The treemap layout is recomputed from the new _items before any selection or
            // repaint.
            ComputeTreemapLayout();

            // Selection is restored only in DISK mode; other modes keep their own view.
            if (_currentMode == "DISK")
            {
                // The search covers the top level and one level of children. A null previous path
                // matches nothing, so selection falls back to the first item.
                var reselected = _items.Concat(_items.SelectMany(i => i.Children)).FirstOrDefault(i => i.Path.Equals(prevSelectedPath, StringComparison.OrdinalIgnoreCase));
                _selectedItem = reselected ?? _items.FirstOrDefault();
                if (_selectedItem != null)
                {
                    SelectItem(_selectedItem);
                }
                else
                {
                    // With no items to select, the right panel is still relaid out so it reflects
                    // the empty result.
                    UpdateRightPanelLayout();
                }
            }

            // Requests a repaint so the treemap and counts drawn by the form pick up the new data.
            Invalidate();
        }));
    }
}
