/*
 * Runs the drive scan for this window and turns its results into log lines, on-screen list rows
 * and treemap rectangles. ScanRealDiskAsync scans the current source drive on a worker thread and,
 * for drive C, groups entries into parent nodes through BuildHierarchicalTree. It then applies the
 * results on the UI thread and recomputes layout, while a separate background loop probes each
 * item. The shared _scanSequenceId and _currentSourceDrive are rechecked before results are
 * applied, so a newer scan or a drive switch makes older work stop or be ignored.
 * ComputeTreemapLayout places big-file rows, a flattened tree list or a squarified treemap through
 * LayoutSquarified, and AppendLog writes tinted lines to the log box from any thread.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using VelteRix.Prototype;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

public partial class NovaDiskWindow : Form
{
    /// <summary>
    /// Worker threads can call this: off the UI thread it re-enters itself through Invoke, so the
    /// RichTextBox is only touched on the thread that owns its handle.
    /// </summary>
    private void AppendLog(string message)
    {
        if (InvokeRequired)
        {
            // Invoke needs a live window handle, so a message sent before the handle exists or
            // after disposal is dropped.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            // The form can close between the check above and this call, and Invoke then throws
            // InvalidOperationException. That case is swallowed, so the worker thread keeps
            // running and the message is lost.
            try
            {
                Invoke(() =>
                {
                    AppendLog(message);
                });
            }
            catch (InvalidOperationException)
            {
                return;
            }
            return;
        }

        // Only messages that start with the [NovaDisk] tag get their level tags swapped for short
        // labels. For example, "[NovaDisk][WARN] x" is shown as "提示 · x". Any other message is
        // shown as it was passed in.
        var displayMessage = message.StartsWith("[NovaDisk]", StringComparison.Ordinal)
            ? message
                .Replace("[NovaDisk][SUCCESS]", "完成 ·", StringComparison.Ordinal)
                .Replace("[NovaDisk][INFO]", "进度 ·", StringComparison.Ordinal)
                .Replace("[NovaDisk][WARN]", "提示 ·", StringComparison.Ordinal)
                .Replace("[NovaDisk][ERROR]", "错误 ·", StringComparison.Ordinal)
            : message;
        // The caret is moved to the end with an empty selection, so the SelectionColor set below
        // applies only to the text about to be appended.
        _rtbLog.SelectionStart = _rtbLog.TextLength;
        _rtbLog.SelectionLength = 0;
        
        // The colour is chosen from the original message, not displayMessage, so a rewritten
        // "[NovaDisk][ERROR]" still matches "[ERROR]". The checks run in order (error, success,
        // then scan or info), and the first match wins. A line carrying both [ERROR] and [SUCCESS]
        // is therefore red, and warnings get the default colour.
        Color msgColor = message.Contains("[错误]", StringComparison.OrdinalIgnoreCase)
                         || message.Contains("[ERROR]", StringComparison.OrdinalIgnoreCase)
                         || message.StartsWith("❌")
            ? Color.FromArgb(255, 174, 180)
            : message.Contains("[SUCCESS]", StringComparison.OrdinalIgnoreCase)
                              || message.StartsWith("✅")
                ? Color.FromArgb(151, 229, 193)
                              : message.Contains("[扫描]", StringComparison.OrdinalIgnoreCase)
                                  || message.Contains("[INFO]", StringComparison.OrdinalIgnoreCase)
                                  ? Color.FromArgb(184, 212, 244)
                                  : Color.FromArgb(218, 232, 241);
                
        _rtbLog.SelectionColor = msgColor;
        _rtbLog.AppendText(displayMessage + Environment.NewLine);
        // The default colour is restored so text appended later does not inherit this line's tint.
        _rtbLog.SelectionColor = _rtbLog.ForeColor;
        // The caret moves to the end and the box scrolls to it, keeping the newest line in view.
        _rtbLog.SelectionStart = _rtbLog.TextLength;
        _rtbLog.ScrollToCaret();
    }

    /// <summary>
    /// The returned task completes once the scan results have been applied on the UI thread, or
    /// once the scan turned out empty or failed. The per-item probing loop keeps running after
    /// that.
    /// </summary>
    public async Task ScanRealDiskAsync()
    {
        // The incremented sequence number and the drive are captured in locals, so every callback
        // below can tell whether a newer scan or a drive switch has happened since this one
        // started.
        var scanSeq = ++_scanSequenceId;
        var targetDrive = _currentSourceDrive;
        _isScanning = true;
        // The null-conditional call tolerates a timer that has not been created.
        _radarTimer?.Start();
        Invalidate();

        RefreshDrivesStatus();
        AppendLog($"[{DateTime.Now:HH:mm:ss}] [扫描] 正在全盘深度探测 {targetDrive} 盘高体量目录与应用临时文件...");
        
        await Task.Run(() =>
        {
            try
            {
                ScanService svc = new();
                var rawItems = svc.ScanAll(targetDrive);
                // A null or empty result leaves _items and the layout as they were. Only the
                // warning is logged and the scanning flag is cleared.
                if (rawItems == null || rawItems.Count == 0)
                {
                    AppendLog($"[{DateTime.Now:HH:mm:ss}] [警告] 主磁盘体检未发现大块垃圾。可通过顶炉或设置调整体检路径。");
                    _isScanning = false;
                    return;
                }

                // The tree is built off the UI thread. It sets Level on the raw items themselves,
                // so the same objects are shared by _items and _physicalFolderMetrics.
                var modeScanned = BuildHierarchicalTree(rawItems, targetDrive);
                // This list is used only for the count in the success message.
                var filteredRaw = rawItems.Where(i => i.Path.StartsWith(targetDrive + ":", StringComparison.OrdinalIgnoreCase)).OrderByDescending(i => i.SizeBytes).ToList();
                
                // Invoke blocks this worker until the UI thread has run the callback. The
                // staleness check therefore runs on the UI thread against the latest sequence
                // number and drive.
                Invoke(() =>
                {
                    if (scanSeq != _scanSequenceId || !targetDrive.Equals(_currentSourceDrive, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    
                    // The view resets to SPACE mode with the tree view, no treemap drill-down and
                    // scroll at the top, so the new list is shown from its first row.
                    _items = rawItems;
                    _physicalFolderMetrics = modeScanned;
                    _currentMode = "SPACE";
                    _centerViewType = "TREE";
                    _treemapDrillParent = null;
                    _scrollOffsetY = 0;
                    _isScanning = false;
                    
                    // This button may not exist yet, so the null check avoids touching it.
                    if (_btnCenterScanMode is not null)
                    {
                        _btnCenterScanMode.Text = "🌳  目录树";
                        _btnCenterScanMode.BackColor = Color.FromArgb(38, 86, 141);
                        _btnCenterScanMode.ForeColor = ZenithTheme.Cyan;
                    }
                    
                    // Layout runs before Invalidate, so the repaint uses bounds computed for the
                    // new items.
                    ComputeTreemapLayout();
                    Invalidate();
                    AppendLog($"[{DateTime.Now:HH:mm:ss}] [SUCCESS] 探测完成！已深度梳理 {filteredRaw.Count} 个清理物理靶标。");
                });
                
                // This task is not awaited. Each pass re-checks the sequence number and drive, so
                // a newer scan or a drive switch ends the loop at the next item.
                Task.Run(() =>
                {
                    foreach (var item in rawItems)
                    {
                        if (scanSeq != _scanSequenceId || !targetDrive.Equals(_currentSourceDrive, StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                        // Relocated items are skipped and never probed.
                        if (item.IsRelocated)
                        {
                            continue;
                        }
                        NovaScanEngine.Probe(item);
                        // After each probe, the UI thread recomputes the whole layout and repaints
                        // only this item's Bounds. It also reloads history and refreshes the right
                        // panel when that panel is visible.
                        Invoke(() =>
                        {
                            if (scanSeq != _scanSequenceId)
                            {
                                return;
                            }
                            ComputeTreemapLayout();
                            Invalidate(item.Bounds);
                            _historyList = HistoryService.LoadHistory();
                            if (_rightPanelVisible)
                            {
                                RefreshRightPanelContent();
                            }
                        });
                        // The pause adds at least 10 ms per item, so 500 items take at least 5 s
                        // beyond the probing itself.
                        Thread.Sleep(10);
                    }

                    // This line is reached whether the loop ran to the end or stopped early on a
                    // stale check.
                    AppendLog($"[{DateTime.Now:HH:mm:ss}] [SUCCESS] 所有清理靶标雷达后台透视计算全部结束。");
                });
            }
            catch (Exception ex)
            {
                // Exceptions thrown by ScanAll, by tree building or by the first Invoke are
                // reported on the UI thread, which also clears the scanning flag and repaints.
                Invoke(() =>
                {
                    _isScanning = false;
                    AppendLog($"[{DateTime.Now:HH:mm:ss}] [错误] 磁盘探测失败: {ex.Message}");
                    Invalidate();
                });
            }
        });
    }

    /// <summary>
    /// Builds the top-level list for the tree view from the items on targetDrive. On drive C,
    /// entries are grouped under up to three synthetic parents, followed by ungrouped items at
    /// level 0. On any other drive, items are listed flat with the largest first. Children lists
    /// hold the same item objects, and their Level is changed in place.
    /// </summary>
    private List<NovaDiskItem> BuildHierarchicalTree(List<NovaDiskItem> rawItems, string targetDrive)
    {
        var items = new List<NovaDiskItem>();
        
        // 精准隔离当前源盘符的物理条目，绝不跨磁盘张冠李戴
        var sourceItems = rawItems
            .Where(i => i.Path.StartsWith(targetDrive + ":", StringComparison.OrdinalIgnoreCase))
            .ToList();
        
        // The drive letter is compared case-insensitively, so "c" also takes the grouped path.
        if (targetDrive.Equals("C", StringComparison.OrdinalIgnoreCase))
        {
            // 专属 C 盘核心物理层级剃分：用户文档 > 系统临时 > 系统保护
            var usersItems = sourceItems.Where(i => i.Path.Contains("\\Users\\", StringComparison.OrdinalIgnoreCase) || i.Id.StartsWith("dyn_")).Where(i => i.RiskLevel != "SAFE").ToList();
            // The Windows group matches on path, or on an Id containing "winsxs" or "hiberfil". A
            // non-SAFE item whose path contains both "\Users\" and "\Windows\" lands in the users
            // group and the Windows group at once.
            var winChildItems = sourceItems.Where(i => i.Path.Contains("\\Windows\\", StringComparison.OrdinalIgnoreCase) || i.Id.Contains("winsxs") || i.Id.Contains("hiberfil")).ToList();
            // SAFE items are already excluded from the users group, so the temp group never
            // overlaps it. SAFE items under Windows stay in the Windows group only.
            var tempChildItems = sourceItems.Where(i => (i.RiskLevel == "SAFE" && !winChildItems.Contains(i))).ToList();
            
            // Working through the three Except calls, the remainder is the non-SAFE items that
            // match neither the users rule nor the Windows rule. Except also drops duplicates.
            var otherItems = sourceItems
                .Except(usersItems)
                .Except(winChildItems)
                .Except(tempChildItems)
                .ToList();

            // 1. 构造物理父节点：用户核心资料
            if (usersItems.Count > 0)
            {
                // The group's SizeGB is rounded to one decimal, while SizeBytes stays an exact
                // sum. For example, children of 12.34 GB and 3.0 GB give 15.3 GB, which is 10.2
                // percent of 150 GB used. The divisor never drops below 1.0, so a zero used figure
                // gives 1530 instead of a division by zero.
                double usersSumGb = Math.Round(usersItems.Sum(c => c.SizeGB), 1);
                var userParent = new NovaDiskItem
                {
                    Id = "parent_users",
                    Name = "Users (用户核心资料与应用环境)",
                    Path = "C:\\Users",
                    SizeGB = usersSumGb,
                    SizeBytes = usersItems.Sum(c => c.SizeBytes),
                    PctOfUsed = Math.Round((usersSumGb / Math.Max(1.0, _driveUsedGB)) * 100.0, 1),
                    RiskLevel = "CAUTION",
                    Owner = "Windows 用户数据",
                    Icon = "📁",
                    Badge = "核心数据",
                    Description = "包含当前账户的桌面文件、文档、下载以及 AppData 应用程序配置与微信缓存。",
                    Consequence = "汇聚关键个人与开发资产，严禁直接删除！推荐使用 NTFS 软链接迁移 AppData 与微信数据至从盘。",
                    ActionTitle = "分组：请选择下面具体的文件夹",
                    RecommendedAction = "GROUP",
                    PathExists = true,
                    IsExpanded = true,
                    Level = 0,
                    Children = usersItems
                };
                // Children move to Level 1, which indents their expand button by 18 px in the tree
                // layout.
                foreach (var c in usersItems) { c.Level = 1; }
                items.Add(userParent);
            }

            // 2. 构造物理父节点：系统临时缓存
            var tempItems = tempChildItems.ToList();
            // The sum is computed before the count check and is only used when the group is not
            // empty.
            double tempSumGb = Math.Round(tempItems.Sum(c => c.SizeGB), 1);
            if (tempItems.Count > 0)
            {
                // The temp group's Path is the current user's temp folder from Path.GetTempPath,
                // not a fixed path on drive C.
                var tempParent = new NovaDiskItem
                {
                    Id = "parent_temp",
                    Name = "系统临时缓存 & 崩溃转储文件",
                    Path = Path.GetTempPath(),
                    SizeGB = tempSumGb,
                    SizeBytes = tempItems.Sum(c => c.SizeBytes),
                    PctOfUsed = Math.Round((tempSumGb / Math.Max(1.0, _driveUsedGB)) * 100.0, 1),
                    RiskLevel = "SAFE",
                    Owner = "系统运行碎片",
                    Icon = "🧹",
                    Badge = "100%安全释放",
                    Description = "系统与软件日常运行产生的不受保护的临时缓存文件、错误日志及无用 Dump 转储。",
                    Consequence = "完全安全！删除此类临时碎片零风险，软件重启将自动按需生成，可随时粉碎回血。",
                    ActionTitle = "分组：请选择下面具体的缓存",
                    RecommendedAction = "GROUP",
                    PathExists = true,
                    IsExpanded = true,
                    Level = 0,
                    Children = tempItems
                };
                foreach (var c in tempItems) { c.Level = 1; }
                items.Add(tempParent);
            }

            // 3. 构造物理父节点：系统核心受保护区
            if (winChildItems.Count > 0)
            {
                double winSumGb = Math.Round(winChildItems.Sum(c => c.SizeGB), 1);
                // Unlike the users and temp groups, the Windows group starts collapsed, so the
                // tree layout does not list its children until it is expanded.
                var winParent = new NovaDiskItem
                {
                    Id = "parent_windows",
                    Name = "Windows (操作系统内核与组件保护区)",
                    Path = "C:\\Windows",
                    SizeGB = winSumGb,
                    SizeBytes = winChildItems.Sum(c => c.SizeBytes),
                    PctOfUsed = Math.Round((winSumGb / Math.Max(1.0, _driveUsedGB)) * 100.0, 1),
                    RiskLevel = "CRITICAL",
                    Owner = "微软官方核心",
                    Icon = "🛡️",
                    Badge = "核心保护",
                    Description = "存放 Windows 内核驱动、WinSxS 官方更新镜像库以及系统启动关键组件。",
                    Consequence = "受系统内核严密保护，严禁物理删除！如需瘦身，推荐使用 DISM 官方镜像剥离或休眠缩容。",
                    ActionTitle = "分组：系统目录，只能查看",
                    RecommendedAction = "GROUP",
                    PathExists = true,
                    IsExpanded = false,
                    Level = 0,
                    Children = winChildItems
                };
                foreach (var c in winChildItems) { c.Level = 1; }
                items.Add(winParent);
            }

            // 4. 其他物理领地
            foreach (var i in otherItems)
            {
                // Ungrouped items follow the three groups, in the order they had in rawItems.
                i.Level = 0;
                items.Add(i);
            }
        }
        else
        {
            // 非 C 系统盘，按体积排序呈现
            var sortedDrives = sourceItems.OrderByDescending(i => i.SizeBytes).ToList();
            // On any drive other than C, there is no grouping: items are listed at level 0,
            // largest first.
            foreach (var i in sortedDrives)
            {
                i.Level = 0;
                items.Add(i);
            }
        }

        return items;
    }

    /// <summary>
    /// Reads _scanSequenceId without incrementing it. A later ScanRealDiskAsync or a drive switch
    /// therefore makes these results stale, but starting this scan does not stop one already
    /// running.
    /// </summary>
    public async Task ScanBigFilesAsync()
    {
        var targetDrive = _currentSourceDrive;
        var scanSeq = _scanSequenceId;
        _isWhaleScanning = true;
        try
        {
            // The second argument is 52428800 bytes, which is 50 × 1024 × 1024. When this method
            // is started from the UI thread, the code after this await resumes there.
            var found = await ZenithBigFileScanner.ScanDriveBigFilesAsync(targetDrive, 52428800L);
            // Stale results are dropped. Only the busy flag is cleared, and the window repaints.
            if (scanSeq != _scanSequenceId || !targetDrive.Equals(_currentSourceDrive, StringComparison.OrdinalIgnoreCase))
            {
                _isWhaleScanning = false;
                Invalidate();
                return;
            }
            
            _bigFiles = found;
            // The counters are derived once from the result. Duplicates are counted independently
            // of category, so one file can add to both the duplicate count and a category count.
            _countWhaleAll = _bigFiles.Count;
            _countWhaleVideo = _bigFiles.Count(x => x.Category == "VIDEO");
            _countWhaleArchive = _bigFiles.Count(x => x.Category == "ARCHIVE");
            _countWhaleInstaller = _bigFiles.Count(x => x.Category == "INSTALLER");
            _countWhaleDuplicate = _bigFiles.Count(x => x.IsDuplicate);
            _totalWhaleGb = Math.Round(_bigFiles.Sum(x => x.SizeGB), 1);
            _isWhaleScanning = false;
            
            ComputeTreemapLayout();
            Invalidate();
        }
        catch (Exception ex)
        {
            // On failure, _bigFiles and the counters keep their previous values. Only the flag is
            // cleared and the error is logged.
            _isWhaleScanning = false;
            AppendLog($"[错误] 大文件扫描失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the final target of a directory that is a reparse point, with ResolveLinkTarget
    /// following the whole link chain. It returns null for a missing directory, a directory that is
    /// not a reparse point, an unresolvable link, or any exception.
    /// </summary>
    private static string? GetPhysicalTargetPath(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);
            if (!info.Exists || !info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return null;
            }
            return info.ResolveLinkTarget(returnFinalTarget: true)?.FullName;
        }
        catch { return null; }
    }

    /// <summary>
    /// Compares two paths after GetFullPath and after trimming trailing backslashes, ignoring case.
    /// For example, "C:\Data\" equals "c:\data". Blank input, or a path GetFullPath rejects, yields
    /// false.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }
        try
        {
            return Path.GetFullPath(left).TrimEnd('\\').Equals(
                Path.GetFullPath(right).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the byte count and the link flag from NovaSizer.Measure as a tuple.
    /// </summary>
    private static (long size, bool isLinked) FastScanDir(string path, int maxItems)
    {
        var size = NovaSizer.Measure(path);
        return (size.Bytes, size.IsLink);
    }

    private static bool IsCacheOrTempFolder(string name)
    {
        return NovaGuard.IsKnownCacheFolderName(name);
    }

    /// <summary>
    /// 铁闸：把 NovaGuard 的否决结果贴到条目上——风险提到 CRITICAL，
    /// 建议动作清零（界面据此显示「只能查看」）。
    /// </summary>
    internal static void ApplyGuard(NovaDiskItem it)
    {
        // Relocated items and items without a path are left as they are.
        if (it.IsRelocated || string.IsNullOrEmpty(it.Path))
        {
            return;
        }

        string? reason = null;
        // An existing file is always checked as a file move, whatever its risk level. Directories
        // are checked for cleaning if they are SAFE, or for relocation if their action is one of
        // the four relocation actions. Any other item gets no check.
        if (File.Exists(it.Path))
        {
            reason = NovaGuard.WhyNotMoveFile(it.Path);
        }
        else if (it.RiskLevel == "SAFE")
        {
            reason = NovaGuard.WhyNotClean(it.Path);
        }
        else if (it.RecommendedAction is "RELOCATE_JUNCTION" or "PURGE_OR_RELOCATE" or "RELOCATE_OR_DELETE" or "MOVE_FILE")
        {
            reason = NovaGuard.WhyNotRelocate(it.Path);
        }

        // A null reason means no veto, and the item is left unchanged.
        if (reason is null)
        {
            return;
        }

        // A veto overwrites risk, badge, action and title, and replaces Consequence with the
        // reason plus a full stop.
        it.RiskLevel = "CRITICAL";
        it.Badge = "系统需要";
        it.RecommendedAction = "PROTECTED";
        it.ActionTitle = "系统需要，不能处理";
        it.Consequence = reason + "。";
    }

    /// <summary>
    /// Looks for relativePath next to the executable first, then three directory levels up. A base
    /// of "X\a\b\c\" resolves the second try to "X\relativePath". If neither file exists, the
    /// direct path is returned anyway, so callers get a path that does not exist rather than null.
    /// </summary>
    internal static string FindCoreScript(string relativePath)
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var directPath = Path.Combine(baseDir, relativePath);
        if (File.Exists(directPath))
        {
            return directPath;
        }

        var parentPath = Path.Combine(baseDir, "..", "..", "..", relativePath);
        if (File.Exists(parentPath))
        {
            return Path.GetFullPath(parentPath);
        }

        return directPath;
    }

    /// <summary>
    /// Recomputes every layout and hit rectangle from ClientSize and the current mode, filter,
    /// drill-down and expansion state, so it has to run again whenever any of those change.
    /// </summary>
    private void ComputeTreemapLayout()
    {
        int leftLimit = 224;
        int topLimit = 94; 
        // Canvas width and height are floored at 100 px, so a very small window still gets a
        // usable area.
        int canvasW = Math.Max(100, ClientSize.Width - SIDEBAR_WIDTH - RIGHT_PANEL_WIDTH - 28);
        int canvasH = Math.Max(100, ClientSize.Height - topLimit - RECLAIM_BUCKET_HEIGHT - 12);
        
        _treemapRect = new Rectangle(leftLimit, topLimit, canvasW, canvasH);
        _reclaimBucketRect = new Rectangle(0, ClientSize.Height - RECLAIM_BUCKET_HEIGHT, ClientSize.Width, RECLAIM_BUCKET_HEIGHT);

        // The reclaim buttons are placed from the right edge with a 16 px margin. Clear sits 8 px
        // to the left of Execute.
        int btnY = ClientSize.Height - RECLAIM_BUCKET_HEIGHT + 11;
        _btnReclaimExecute = new Rectangle(ClientSize.Width - 16 - 168, btnY, 168, 30);
        _btnReclaimClear = new Rectangle(_btnReclaimExecute.X - 8 - 72, btnY, 72, 30);
        _btnReclaimUndo = new Rectangle(ClientSize.Width - 16 - 88, btnY, 88, 30);

        // 初始化回溯按钮与多维过滤层定位
        _btnBreadcrumbUpRect = new Rectangle(_treemapRect.X + 75, 62, 52, 28);
        
        // When drilled in, the filter chips shift right to clear the breadcrumb button, which
        // spans X+75 to X+127, so the chips start at X+134.
        int fX = _treemapDrillParent != null ? _treemapRect.X + 134 : _treemapRect.X + 62;
        int fY = 62;
        _btnFilterAllRect = new Rectangle(fX, fY, 64, 28);
        _btnFilterCautionRect = new Rectangle(_btnFilterAllRect.Right + 6, fY, 88, 28);
        _btnFilterSafeRect = new Rectangle(_btnFilterCautionRect.Right + 6, fY, 84, 28);
        _btnFilterCriticalRect = new Rectangle(_btnFilterSafeRect.Right + 6, fY, 96, 28);
        
        _btnViewTreeRect = new Rectangle(_treemapRect.Right - 112, fY, 52, 28);
        _btnViewTreemapRect = new Rectangle(_treemapRect.Right - 60, fY, 60, 28);

        // In WHALE mode, only files passing the current filter get new Bounds, in 40 px rows with
        // a 4 px gap. For example, 20 files take 880 px, and on a 600 px canvas the scroll limit
        // is 280.
        if (_currentMode == "WHALE")
        {
            // 【精准下钻过滤】
            var rawWhales = _currentWhaleFilter switch
            {
                "video" => _bigFiles.Where(f => f.Category == "VIDEO").ToList(),
                "archive" => _bigFiles.Where(f => f.Category == "ARCHIVE").ToList(),
                "installer" => _bigFiles.Where(f => f.Category == "INSTALLER").ToList(),
                "duplicate" => _bigFiles.Where(f => f.IsDuplicate).ToList(),
                _ => _bigFiles.ToList()
            };

            var filteredWhales = rawWhales;
            int rowHeight = 40;
            int totalHeight = filteredWhales.Count * (rowHeight + 4);
            int y = topLimit;
            for (int i = 0; i < filteredWhales.Count; i++)
            {
                filteredWhales[i].Bounds = new Rectangle(leftLimit, y, canvasW, rowHeight);
                y += rowHeight + 4;
            }
            _maxScrollY = Math.Max(0, totalHeight - canvasH);
            // Clamping keeps the previous scroll offset valid when the list gets shorter.
            _scrollOffsetY = Math.Clamp(_scrollOffsetY, 0, _maxScrollY);
        }
        else
        {
            var rawFilteredItems = GetFilteredItems();
            
            if (_centerViewType == "TREE")
            {
                // 平铺可见节点集
                List<NovaDiskItem> flatItems = new();
                // Only one level is flattened: the filtered children of an expanded top-level item
                // follow it directly, and grandchildren are never listed.
                foreach (var item in rawFilteredItems)
                {
                    flatItems.Add(item);
                    if (item.IsExpanded && item.Children.Count > 0)
                    {
                        var filteredChildren = GetFilteredItemsForChildren(item);
                        flatItems.AddRange(filteredChildren);
                    }
                }
                
                // 纯物理列表呈现
                int rowHeight = 38;
                int y = topLimit;
                
                for (int i = 0; i < flatItems.Count; i++)
                {
                    var item = flatItems[i];
                    // In each row, the checkbox is at the left, the expand button is indented 18
                    // px per Level (X+46 at Level 1), and the action button is right-aligned.
                    item.Bounds = new Rectangle(leftLimit, y, canvasW, rowHeight);
                    item.CheckBoxBounds = new Rectangle(item.Bounds.X + 8, item.Bounds.Y + 11, 16, 16);
                    item.ExpandBtnBounds = new Rectangle(item.Bounds.X + 28 + item.Level * 18, item.Bounds.Y + 11, 16, 16);
                    item.ActionBtnBounds = new Rectangle(item.Bounds.Right - 85, item.Bounds.Y + 8, 75, 22);
                    y += rowHeight + 2;
                }
                
                // 计算总滚动长度及限幅
                int totalHeight = flatItems.Count * (rowHeight + 2);
                // The row pitch is 40 px. For example, 30 rows take 1200 px, so a 700 px canvas
                // allows 500 px of scroll.
                _maxScrollY = Math.Max(0, totalHeight - canvasH);
                _scrollOffsetY = Math.Clamp(_scrollOffsetY, 0, _maxScrollY);
            }
            else
            {
                // 重置滚动容器
                _scrollOffsetY = 0;
                // The treemap fills the canvas exactly, so scrolling is turned off.
                _maxScrollY = 0;

                // When drilled in, only the drill parent's filtered children fill the whole
                // canvas.
                if (_treemapDrillParent != null)
                {
                    // 物理向下钻取子条目，直达内部结构
                    var childrenItems = GetFilteredItemsForChildren(_treemapDrillParent);
                    LayoutSquarified(_treemapRect, childrenItems);
                }
                else
                {
                    // 第一层扁平、直铺的根条目
                    LayoutSquarified(_treemapRect, rawFilteredItems);
                    
                    // 如果该条目带有子级，则在其内部原位一次性直铺
                    foreach (var item in rawFilteredItems)
                    {
                        // Children are nested only inside tiles at least 110 by 80 px. The inner
                        // rectangle keeps a 4 px margin on each side and leaves 24 px at the top
                        // of the parent tile.
                        if (item.Children.Count > 0 && item.TreemapBounds.Width >= 110 && item.TreemapBounds.Height >= 80)
                        {
                            var filteredChildren = GetFilteredItemsForChildren(item);
                            if (filteredChildren.Count > 0)
                            {
                                var innerRect = new Rectangle(item.TreemapBounds.X + 4, item.TreemapBounds.Y + 24, item.TreemapBounds.Width - 8, item.TreemapBounds.Height - 28);
                                LayoutSquarified(innerRect, filteredChildren);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Squarified treemap: items are sorted by size, and each row is grown along the short side of
    /// the space left while the value WorstAspectRatio returns does not increase. The row is then
    /// placed, and the remaining rectangle shrinks by the row's thickness. Weights are floored at
    /// 0.05 GB, so empty items still get area.
    /// </summary>
    private void LayoutSquarified(Rectangle canvas, List<NovaDiskItem> items)
    {
        // With no items or a canvas of 4 px or less, the method returns early and existing
        // TreemapBounds are left untouched.
        if (items == null || items.Count == 0 || canvas.Width <= 4 || canvas.Height <= 4)
        {
            return;
        }

        foreach (var item in items)
        {
            // Bounds are cleared first, so no item keeps a rectangle from an earlier layout.
            item.TreemapBounds = Rectangle.Empty;
        }

        var sortedItems = items.OrderByDescending(i => Math.Max(0.05, i.SizeGB)).ToList();
        double totalWeight = sortedItems.Sum(i => Math.Max(0.05, i.SizeGB));
        if (totalWeight <= 0.0) totalWeight = 1.0;

        double totalArea = (double)canvas.Width * canvas.Height;
        // Each item's area is its share of the weight times the canvas area. For example, on a
        // 400×300 canvas, items of 3 GB and 1 GB get 90000 and 30000 square px.
        var rawList = sortedItems.Select(i => (i, area: (Math.Max(0.05, i.SizeGB) / totalWeight) * totalArea)).ToList();

        double x = canvas.X;
        double y = canvas.Y;
        double remainingW = canvas.Width;
        double remainingH = canvas.Height;

        var remainingList = new List<(NovaDiskItem item, double area)>(rawList);

        while (remainingList.Count > 0)
        {
            double currentShortSide = Math.Min(remainingW, remainingH);
            // Once the short side is 2 px or less, every remaining item is stacked on the leftover
            // rectangle, each at least 1×1 px.
            if (currentShortSide <= 2.0)
            {
                foreach (var item in remainingList)
                {
                    item.item.TreemapBounds = new Rectangle((int)x, (int)y, Math.Max(1, (int)remainingW), Math.Max(1, (int)remainingH));
                }
                break;
            }

            var row = new List<(NovaDiskItem item, double area)>();
            // Each row starts with the largest item not yet placed.
            row.Add(remainingList[0]);
            remainingList.RemoveAt(0);

            double rowAreaSum = row[0].area;
            double currentWorst = WorstAspectRatio(row, rowAreaSum, currentShortSide);

            while (remainingList.Count > 0)
            {
                var nextItem = remainingList[0];
                double newSum = rowAreaSum + nextItem.area;
                double newWorst = WorstAspectRatio(new List<(NovaDiskItem, double)>(row) { nextItem }, newSum, currentShortSide);

                // Ties are accepted, so an item that leaves the worst ratio unchanged joins the
                // row.
                if (newWorst <= currentWorst)
                {
                    row.Add(nextItem);
                    remainingList.RemoveAt(0);
                    rowAreaSum = newSum;
                    currentWorst = newWorst;
                }
                else
                {
                    break;
                }
            }

            // Thickness is the row's area divided by the short side. For example, 90000 square px
            // on a 300 px side gives a 300 px thick row.
            double rowThickness = rowAreaSum / currentShortSide;

            // When the remaining space is no wider than it is tall, the row runs across the top;
            // otherwise it runs down the left side.
            if (remainingW <= remainingH)
            {
                double cx = x;
                for (int i = 0; i < row.Count; i++)
                {
                    var entry = row[i];
                    double w = rowThickness > 0.0 ? (entry.area / rowThickness) : (remainingW / row.Count);
                    
                    // The last cell takes whatever length is left, which absorbs rounding from the
                    // earlier cells.
                    if (i == row.Count - 1)
                    {
                        w = (x + remainingW) - cx;
                    }
                    
                    int px = (int)Math.Round(cx);
                    int py = (int)Math.Round(y);
                    // Every tile is at least 60 by 60 px, even when its share of the area is
                    // smaller.
                    int pw = Math.Max(60, (int)Math.Round(w));
                    int ph = Math.Max(60, (int)Math.Round(rowThickness));
                    
                    entry.item.TreemapBounds = new Rectangle(px, py, pw, ph);
                    cx += w;
                }
                // The origin moves down by the row's thickness and the remaining height shrinks by
                // the same amount.
                y += rowThickness;
                remainingH -= rowThickness;
            }
            else
            {
                double cy = y;
                for (int i = 0; i < row.Count; i++)
                {
                    var entry = row[i];
                    double h = rowThickness > 0.0 ? (entry.area / rowThickness) : (remainingH / row.Count);
                    
                    if (i == row.Count - 1)
                    {
                        // In the vertical case as well, the last cell takes whatever length is
                        // left.
                        h = (y + remainingH) - cy;
                    }
                    
                    int px = (int)Math.Round(x);
                    int py = (int)Math.Round(cy);
                    int pw = Math.Max(60, (int)Math.Round(rowThickness));
                    int ph = Math.Max(60, (int)Math.Round(h));
                    
                    entry.item.TreemapBounds = new Rectangle(px, py, pw, ph);
                    cy += h;
                }
                // The origin moves right by the row's thickness and the remaining width shrinks by
                // the same amount.
                x += rowThickness;
                remainingW -= rowThickness;
            }
        }
    }
}
