/*
 * Runs the window's disk actions: batch cleanup, the single-item primary action, a read-only
 * relocation preflight, recycle-bin deletion and moving single large files.
 * ExecutePrimaryActionAsync and ExecuteBatchReclaimAsync route each item by RecommendedAction,
 * RiskLevel and whether its path is a file. Relocation goes through ExecuteJunctionScriptAsync,
 * which retries once in an elevated helper process and records each success with NovaRecords.
 * Every completed change calls RefreshDrivesStatus and then ScanRealDiskAsync, so the drive cards
 * and item list show the new state. The selection fields _selectedItem, _selectedBigFile and
 * _currentMode decide which branch runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Threading.Tasks;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI
{
    public partial class NovaDiskWindow : Form
    {
        /// <summary>
        /// Handles each checked item on its own: caches are emptied, movable folders are relocated
        /// to the chosen drive, and groups and protected items are skipped with a log line. One
        /// item's exception is logged and the loop continues. freed counts only bytes from
        /// cleanups, so a batch of relocations reports a count but no freed size.
        /// </summary>
        private async Task ExecuteBatchReclaimAsync(List<NovaDiskItem> targets)
        {
            AppendLog("⚡ 开始批量处理…");
            int successCount = 0;
            long freed = 0;
            // Takes the first character of the combo text as the drive letter, e.g. "E" from an
            // entry starting "E:". It stays null when nothing is selected, and the relocation
            // branch then skips.
            string targetDrive = _cboTargetDrive.SelectedItem?.ToString()?.Substring(0, 1);

            // Distinct drops entries that compare equal, so an item checked twice is handled once.
            foreach (var item in targets.Distinct())
            {
                try
                {
                    if (item.RecommendedAction == "GROUP" || item.RecommendedAction == "PROTECTED")
                    {
                        AppendLog($"[跳过] {item.Name}：{(item.RecommendedAction == "GROUP" ? "这是分组，请勾选下面具体的项目" : "系统需要，不能处理")}");
                        continue;
                    }

                    if (item.RiskLevel == "SAFE")
                    {
                        // 缓存类目录直接清掉里面的文件（文件夹本身保留，软件下次启动会自己重建）
                        string why = NovaGuard.WhyNotClean(item.Path);
                        if (why != null) { AppendLog($"[跳过] {item.Name}：{why}"); continue; }
                        // The match is case-insensitive and anywhere in the path. A path
                        // containing "Temp" gets a one-hour argument for CleanContents; every
                        // other path gets TimeSpan.Zero.
                        bool isTemp = item.Path.Contains("Temp", StringComparison.OrdinalIgnoreCase);
                        // The cleanup runs on the thread pool so the window keeps responding. The
                        // awaited result comes back on the UI thread for logging.
                        var r = await Task.Run(() => NovaCleaner.CleanContents(item.Path, isTemp ? TimeSpan.FromHours(1) : TimeSpan.Zero));
                        freed += r.FreedBytes;
                        AppendLog($"✅ {item.Name}：{r.Describe()}");
                        successCount++;
                    }
                    else if (item.RiskLevel == "CAUTION" && !item.IsRelocated)
                    {
                        // 进入搬迁流程
                        if (item.RecommendedAction != "RELOCATE_JUNCTION" || File.Exists(item.Path))
                        {
                            AppendLog($"[跳过] {item.Name}：不是可以自动搬迁的文件夹。");
                            continue;
                        }
                        // Moving to the drive being scanned would free no space, so that choice is
                        // skipped as well as an empty one.
                        if (string.IsNullOrEmpty(targetDrive) || targetDrive.Equals(_currentSourceDrive, StringComparison.OrdinalIgnoreCase))
                        {
                            AppendLog($"[跳过] {item.Name}：请先选择其他磁盘。");
                            continue;
                        }
                        // Only the drive root is passed here; ExecuteJunctionScriptAsync resolves
                        // the final folder and writes its own success or failure log line.
                        var result = await ExecuteJunctionScriptAsync(item.Path, targetDrive + ":");
                        // The flag is set only on success, so a failed item stays eligible in
                        // later batches.
                        if (result.ok) { item.IsRelocated = true; successCount++; }
                    }
                }
                catch (Exception ex) { AppendLog($"[错误] 处理 {item.Name}：{ex.Message}"); }
            }

            // The summary dialog waits until the rescan finishes, so the list behind it already
            // reflects the batch.
            RefreshDrivesStatus();
            await ScanRealDiskAsync();
            ZenithDarkModal.ShowInfo(this, "批量处理完成",
                $"成功处理 {successCount} 项" + (freed > 0 ? $"，清理释放 {NovaSizer.Format(freed)}" : "") + "。每一项的结果见右侧操作记录。",
                "我知道了");
        }


        /// <summary>
        /// The first color of the primary button: green for SAFE items, otherwise the skin accent.
        /// With no selection the null-conditional gives null, which is not "SAFE", so the accent is
        /// used.
        /// </summary>
        private Color GetPrimaryBtnColor1() => _selectedItem?.RiskLevel == "SAFE" ? ZenithGlassCapsuleRenderer.Emerald : GeniusSkins.AccentColor;

        /// <summary>
        /// The second color for the same two cases, with fixed RGB values.
        /// </summary>
        private Color GetPrimaryBtnColor2() => _selectedItem?.RiskLevel == "SAFE" ? Color.FromArgb(30, 160, 60) : Color.FromArgb(0, 100, 220);

        /// <summary>
        /// Checks run in a fixed order and the first match wins: a big file in WHALE mode, then no
        /// selection, then group or protected items, then OPEN_EXPLORER, then plain files, then
        /// SAFE and CAUTION. Moving a check changes which action an item gets. For example, an
        /// existing file marked SAFE is moved, not cleaned.
        /// </summary>
        private async Task ExecutePrimaryActionAsync()
        {
            if (_currentMode == "WHALE" && _selectedBigFile != null)
            {
                await ExecuteWhaleMoveAsync(_selectedBigFile);
                return;
            }

            if (_selectedItem == null) return;
            if (_selectedItem.RecommendedAction == "GROUP" || _selectedItem.RecommendedAction == "PROTECTED")
            {
                // 分组项不能处理本身，顺手打开目录让用户看里面
                if (Directory.Exists(_selectedItem.Path))
                {
                    // The path is wrapped in quotes so explorer.exe receives one argument even
                    // when the path has spaces.
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_selectedItem.Path}\"") { UseShellExecute = true });
                }
                return;
            }

            if (_selectedItem.RecommendedAction == "OPEN_EXPLORER" && Directory.Exists(_selectedItem.Path))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_selectedItem.Path}\"") { UseShellExecute = true });
                return;
            }

            if (File.Exists(_selectedItem.Path))
            {
                // 是具体大文件，走文件移动
                var bigFile = _selectedItem;
                // The list item is converted into a BigFileItem so plain files share the verified
                // move path used in WHALE mode.
                await ExecuteWhaleMoveAsync(new BigFileItem { Name = Path.GetFileName(bigFile.Path), Path = bigFile.Path, SizeBytes = bigFile.SizeBytes, SizeGB = bigFile.SizeGB });
                return;
            }

            if (_selectedItem.RiskLevel == "SAFE")
            {
                // For SAFE items, ExecuteDeleteUnusedAsync runs the cache cleanup with its own
                // confirmation dialog.
                await ExecuteDeleteUnusedAsync();
            }
            else if (_selectedItem.RiskLevel == "CAUTION")
            {
                // 需要转移的目录级 —— 走目录链接搬迁流程
                var item = _selectedItem;
                // A folder typed into the custom box takes priority over the drive combo. With
                // neither set, the target falls back to the root of drive D.
                string targetDir = _txtCustomTargetDir.Text.Trim();
                if (string.IsNullOrEmpty(targetDir))
                {
                    string drv = _cboTargetDrive.SelectedItem?.ToString()?.Substring(0, 1) ?? "D";
                    targetDir = drv + ":";
                }

                var why = NovaGuard.WhyNotRelocate(item.Path);
                if (why != null) { ZenithDarkModal.ShowWarning(this, "这个文件夹不能搬", $"{why}。", "我知道了"); return; }
                // The source folder keeps its name under the target. Example from the resolver's
                // comment: D:\WSL with target D:\新宿 becomes D:\新宿\WSL.
                var finalTarget = NovaRelocator.ResolveFinalTarget(item.Path, targetDir);
                // Compares only the roots, e.g. C:\ and C:\, so any target folder on the source
                // drive is refused before the confirmation dialog.
                if (NovaGuard.SamePath(Path.GetPathRoot(finalTarget), Path.GetPathRoot(item.Path)))
                { ZenithDarkModal.ShowWarning(this, "请选别的盘", "目标和原文件夹在同一个盘上，搬过去不会腾出空间。", "我知道了"); return; }

                bool ok = ZenithDarkModal.ShowConfirm(this, "确认搬迁",
                    $"📁  {item.Path}\n\n     ↓  搬到\n\n📦  {finalTarget}\n\n" +
                    "先检查有没有程序在用 → 复制 → 逐个核对 → 原位置换成入口。\n" +
                    "任何一步出错都会原样退回；以后可以在『空间管家』里一键搬回。",
                    "开始搬迁", "取消", isDangerous: false);
                if (!ok) return;

                AppendLog("[搬家] " + item.Path + " ➔ " + finalTarget);
                if (_panelProgress != null && _progressBar != null && _lblProgressStatus != null)
                {
                    _panelProgress.Visible = true;
                    _progressBar.Value = 0;
                    _lblProgressStatus.Text = "准备搬迁...";
                }

                // Progress<T> is created here on the UI thread, so its callbacks are posted back
                // to that thread and can touch controls. The percent is clamped to 0–100 because
                // ProgressBar.Value throws outside the bar's range, e.g. a report of 104 shows as
                // 100.
                var progress = new Progress<(int percent, string status)>(update =>
                {
                    try
                    {
                        if (_progressBar != null && _lblProgressStatus != null)
                        {
                            _progressBar.Value = Math.Min(Math.Max(update.percent, 0), 100);
                            _lblProgressStatus.Text = update.status;
                        }
                    }
                    catch { }
                });

                // Disabling the button stops a second relocation from starting while this one is
                // awaited. The finally block re-enables it and hides the panel even if the
                // relocation throws.
                _btnPrimaryAction.Enabled = false;
                (bool ok2, string msg) result;
                try
                {
                    result = await ExecuteJunctionScriptAsync(item.Path, finalTarget, progress);
                }
                finally
                {
                    _btnPrimaryAction.Enabled = true;
                    if (_panelProgress != null) _panelProgress.Visible = false;
                }

                if (result.ok2)
                {
                    // Marking the item lets the batch and delete paths recognise it as already
                    // moved before the rescan replaces the list.
                    item.IsRelocated = true;
                    RefreshDrivesStatus();
                    await ScanRealDiskAsync();
                    ZenithDarkModal.ShowInfo(this, "搬迁成功", result.msg, "我知道了");
                }
                else
                {
                    ZenithDarkModal.ShowWarning(this, "没有搬成", result.msg, "我知道了");
                }
            }
        }

        /// <summary>
        /// Builds a list of running processes likely to hold files under path, in two passes. Any
        /// exception ends the search and returns what was found so far, so a partial or empty list
        /// is a possible result.
        /// </summary>
        private List<RunningProcessInfo> DetectLockingProcesses(string path)
        {
            var found = new List<RunningProcessInfo>();
            if (string.IsNullOrWhiteSpace(path)) return found;

            try
            {
                // Trailing separators are removed so the prefix test below can append exactly one
                // "\".
                string fullPath = Path.GetFullPath(path).TrimEnd('\\', '/');
                // Keys are process names as used by Process.GetProcessesByName, without ".exe".
                // Values are the display names used when a process has no window title. Lookups
                // ignore case.
                var knownProcesses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    { "WeChat", "微信 (WeChat)" },
                    { "WeChatAppEx", "微信小程序引擎 (WeChatAppEx)" },
                    { "Weixin", "微信电脑版 (Weixin)" },
                    { "QQ", "腾讯 QQ" },
                    { "TIM", "腾讯 TIM" },
                    { "QQProtect", "QQ 安全防护组件" },
                    { "chrome", "Google Chrome 浏览器" },
                    { "centbrowser", "Cent Browser (百分浏览器)" },
                    { "msedge", "Microsoft Edge 浏览器" },
                    { "Code", "Visual Studio Code" },
                    { "devenv", "Visual Studio" },
                    { "Telegram", "Telegram 桌面端" },
                    { "BaiduNetdisk", "百度网盘" },
                    { "Docker Desktop", "Docker Desktop" },
                    { "com.docker.backend", "Docker 后端服务" },
                    { "ollama", "Ollama AI 引擎" },
                    { "ollama_app", "Ollama 桌面端" },
                    { "python", "Python 运行环境" },
                    { "pythonw", "Python 进程" },
                    { "conda", "Conda 虚拟环境" },
                    { "Thunder", "迅雷下载" },
                    { "DownloadService", "迅雷核心服务" },
                    { "DingTalk", "钉钉 (DingTalk)" },
                    { "Feishu", "飞书 (Feishu)" },
                    { "Steam", "Steam 客户端" },
                    { "steamwebhelper", "Steam Web 助手" },
                    { "NeteaseMusic", "网易云音乐" },
                    { "KuGou", "酷狗音乐" },
                    { "QQMusic", "QQ音乐" },
                    { "PotPlayer64", "PotPlayer 播放器" },
                    { "PotPlayer", "PotPlayer 播放器" }
                };

                // Holds process ids already reported, so a process matched by both passes, or by
                // two keys, appears once.
                var addedIds = new HashSet<int>();

                foreach (var kvp in knownProcesses)
                {
                    try
                    {
                        bool isMatch = false;
                        // A key matches when it appears anywhere in the path, e.g. key "conda" in
                        // "D:\conda\pkgs". The checks that follow add folder-name hints that pull
                        // in keys whose text is not in the path itself.
                        if (fullPath.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0) isMatch = true;
                        if (fullPath.IndexOf("WeChat Files", StringComparison.OrdinalIgnoreCase) >= 0 && kvp.Key.StartsWith("WeChat", StringComparison.OrdinalIgnoreCase)) isMatch = true;
                        if (fullPath.IndexOf("Tencent", StringComparison.OrdinalIgnoreCase) >= 0 && (kvp.Key == "QQ" || kvp.Key == "TIM")) isMatch = true;
                        if (fullPath.IndexOf("CentBrowser", StringComparison.OrdinalIgnoreCase) >= 0 && kvp.Key == "centbrowser") isMatch = true;
                        if (fullPath.IndexOf("Google\\Chrome", StringComparison.OrdinalIgnoreCase) >= 0 && kvp.Key == "chrome") isMatch = true;
                        if (fullPath.IndexOf("Microsoft\\Edge", StringComparison.OrdinalIgnoreCase) >= 0 && kvp.Key == "msedge") isMatch = true;
                        if (fullPath.IndexOf("Docker", StringComparison.OrdinalIgnoreCase) >= 0 && kvp.Key.StartsWith("Docker", StringComparison.OrdinalIgnoreCase)) isMatch = true;
                        if (fullPath.IndexOf("ollama", StringComparison.OrdinalIgnoreCase) >= 0 && kvp.Key.StartsWith("ollama", StringComparison.OrdinalIgnoreCase)) isMatch = true;
                        if (fullPath.IndexOf("Telegram", StringComparison.OrdinalIgnoreCase) >= 0 && kvp.Key == "Telegram") isMatch = true;
                        if (fullPath.IndexOf("BaiduNetdisk", StringComparison.OrdinalIgnoreCase) >= 0 && kvp.Key == "BaiduNetdisk") isMatch = true;

                        if (isMatch)
                        {
                            foreach (var p in Process.GetProcessesByName(kvp.Key))
                            {
                                if (addedIds.Add(p.Id))
                                {
                                    string executablePath = "";
                                    System.Drawing.Icon exeIcon = null;
                                    try
                                    {
                                        // MainModule can throw for processes this one cannot
                                        // inspect. The catch keeps such a process listed with an
                                        // empty path and no icon.
                                        executablePath = p.MainModule?.FileName ?? "";
                                        if (!string.IsNullOrEmpty(executablePath) && File.Exists(executablePath))
                                        {
                                            exeIcon = System.Drawing.Icon.ExtractAssociatedIcon(executablePath);
                                        }
                                    }
                                    catch { }

                                    // A visible window title is preferred; background processes
                                    // fall back to the table's display name.
                                    string displayTitle = !string.IsNullOrWhiteSpace(p.MainWindowTitle) ? p.MainWindowTitle : kvp.Value;
                                    found.Add(new RunningProcessInfo
                                    {
                                        ProcessId = p.Id,
                                        ProcessName = p.ProcessName,
                                        DisplayTitle = displayTitle,
                                        MainExecutablePath = executablePath,
                                        ProcessIcon = exeIcon
                                    });
                                }
                            }
                        }
                    }
                    catch { }
                }

                // The second pass catches processes missing from the table whose executable lies
                // inside the folder. Processes whose MainModule cannot be read are skipped by the
                // catch.
                foreach (var p in Process.GetProcesses())
                {
                    if (addedIds.Contains(p.Id)) continue;
                    try
                    {
                        string executablePath = p.MainModule?.FileName ?? "";
                        if (!string.IsNullOrEmpty(executablePath))
                        {
                            string fullExePath = Path.GetFullPath(executablePath);
                            // Matches the folder itself or a path below it. D:\Data matches
                            // D:\Data\app.exe but not D:\DataOld\app.exe, because the prefix must
                            // end in "\".
                            if (fullExePath.StartsWith(fullPath + "\\", StringComparison.OrdinalIgnoreCase) ||
                                fullExePath.Equals(fullPath, StringComparison.OrdinalIgnoreCase))
                            {
                                addedIds.Add(p.Id);
                                System.Drawing.Icon exeIcon = null;
                                try
                                {
                                    if (File.Exists(fullExePath))
                                    {
                                        exeIcon = System.Drawing.Icon.ExtractAssociatedIcon(fullExePath);
                                    }
                                }
                                catch { }

                                string displayTitle = !string.IsNullOrWhiteSpace(p.MainWindowTitle) ? p.MainWindowTitle : p.ProcessName;
                                found.Add(new RunningProcessInfo
                                {
                                    ProcessId = p.Id,
                                    ProcessName = p.ProcessName,
                                    DisplayTitle = displayTitle,
                                    MainExecutablePath = fullExePath,
                                    ProcessIcon = exeIcon
                                });
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return found;
        }

        /// <summary>
        /// Returns (ok, message) for the caller's dialog and also logs the message itself. On
        /// success it records the move in NovaRecords, which keeps the source, the final target,
        /// the byte count and any leftover backup.
        /// </summary>
        private async Task<(bool ok, string msg)> ExecuteJunctionScriptAsync(string source, string target, IProgress<(int percent, string status)>? progress = null)
        {
            // 保留原文件夹名：D:\WSL → D:\新宿\WSL（用户在选择器里挑的是"存放位置"，不是新名字）
            string finalTarget = NovaRelocator.ResolveFinalTarget(source, target);

            // 进度回传桥接：把 core 层的纯文本 (percent, status) 转到 WinForms 的进度条
            Action<int, string> report = (p, s) => progress?.Report((p, s));

            // 第一次尝试：在本进程直接做
            var result = await Task.Run(() => NovaRelocator.Relocate(source, finalTarget, report));

            // 需要管理员权限 → 拉一个提权的助手进程跑完同一段流程，只针对这一个文件夹。
            if (result.NeedsAdmin)
            {
                AppendLog("[搬家] 这个文件夹在系统位置，正在请求管理员授权（只针对这一次操作）…");
                // The same source and target go to a separate elevated process. Its result
                // replaces the first one, so the log and return value show the elevated outcome.
                result = await NovaRelocator.RunJobProcessAsync("relocate", source, finalTarget, report, useElevation: true);
            }

            // A success without FinalTarget is not recorded.
            if (result.Ok && result.FinalTarget != null)
                NovaRecords.Add(source, result.FinalTarget, result.Bytes, result.LeftoverBackup);

            AppendLog((result.Ok ? "✅ " : "⚠️ ") + result.Message);
            return (result.Ok, result.Message);
        }


        /// <summary>预检：搬之前告诉用户"会发生什么、卡在哪"，全程不动任何文件。</summary>
        private async Task ExecutePreflightTestAsync()
        {
            // Collects every check into lines without stopping at the first problem, so the user
            // sees all blockers at once. It writes each line to the log and shows them in one
            // dialog.
            if (_selectedItem == null) return;
            var item = _selectedItem;
            AppendLog("[预检] " + item.Path);

            var lines = new List<string>();

            // 1. 保护名单
            string? why = NovaGuard.WhyNotRelocate(item.Path);
            lines.Add(why == null ? "✅ 不在系统保护名单里" : "⛔ 不能搬：" + why);

            // 2. 目标位置
            string targetDir = _txtCustomTargetDir.Text.Trim();
            if (string.IsNullOrEmpty(targetDir))
                targetDir = (_cboTargetDrive.SelectedItem?.ToString()?.Substring(0, 1) ?? "D") + ":";
            string finalTarget = NovaRelocator.ResolveFinalTarget(item.Path, targetDir);
            lines.Add("📦 会放到：" + finalTarget);

            // 3. 真实大小 + 目标盘空间
            var size = await Task.Run(() => NovaSizer.Measure(item.Path));
            lines.Add($"📏 实际大小：{NovaSizer.Format(size.Bytes)}（{size.Files} 个文件）");
            try
            {
                var dst = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(finalTarget)!);
                // Requires free space above the measured size plus 536870912 bytes (512 MiB). For
                // a 10 GiB folder, the target drive needs more than 10.5 GiB free to show a check
                // mark.
                bool fits = dst.AvailableFreeSpace > size.Bytes + 536870912L;
                lines.Add((fits ? "✅" : "⛔") + " 目标盘剩 " + NovaSizer.Format(dst.AvailableFreeSpace));
            }
            catch { lines.Add("⛔ 目标盘读不了"); }

            // 4. 里面有没有链接
            var (knownLinks, unknownLinks) = await Task.Run(() => NovaSizer.FindLinks(item.Path));
            if (unknownLinks.Count > 0)
                lines.Add($"⛔ 里面有 {unknownLinks.Count} 个文件链接 / 云端占位文件，不会自动搬");
            if (knownLinks.Count > 0)
                lines.Add($"ℹ️ 里面有 {knownLinks.Count} 个目录链接，会按原样重建");

            // 5. 占用（量大的时候会有点慢，所以算完才报）
            var lockers = await Task.Run(() => NovaLocks.FindLockers(item.Path, 2500));
            lines.Add(lockers.Count == 0 ? "✅ 没发现程序正在使用里面的文件"
                : "⚠️ 正在使用的程序：" + string.Join("、", lockers.Select(l => l.Name).Distinct()));

            // 6. 要不要管理员
            bool needsAdmin = !NovaGuard.IsElevated && !NovaGuard.IsInside(item.Path, NovaGuard.UserProfile);
            lines.Add(needsAdmin ? "🔐 在系统位置，搬的时候会弹一次管理员授权" : "✅ 不需要管理员");

            foreach (var l in lines) AppendLog("   " + l);
            ZenithDarkModal.ShowInfo(this, "搬迁预检", string.Join("\n", lines), "我知道了");
        }

        /// <summary>
        /// Despite the name, SAFE items get a content cleanup that keeps the folder. Other items go
        /// to the recycle bin after a guard check and a dangerous-style confirmation.
        /// </summary>
        private async Task ExecuteDeleteUnusedAsync()
        {
            if (_currentMode == "WHALE" && _selectedBigFile != null)
            {
                // In WHALE mode the selected big file takes priority over the list selection.
                ExecuteWhalePermanentDelete(_selectedBigFile);
                return;
            }
            if (_selectedItem == null) return;
            var item = _selectedItem;

            if (item.RecommendedAction == "GROUP" || item.RecommendedAction == "PROTECTED")
            {
                ZenithDarkModal.ShowWarning(this, "不能处理", item.RecommendedAction == "GROUP"
                    ? "这是一个分组，请选择下面具体的项目。" : item.Consequence, "我知道了");
                return;
            }

            // 已经是链接了——它是入口不是实体，删掉会让软件找不到数据
            if (item.IsRelocated || NovaJunction.IsLink(item.Path))
            {
                ZenithDarkModal.ShowWarning(this, "它已经搬走了", "这里只是一个入口，实际文件在别的盘上。删掉入口会让软件找不到数据。\n如果不想要了，请先在『空间管家』里搬回，再处理。", "我知道了");
                return;
            }

            // ═══ 缓存类：文件夹保留，只把里面的东西处理掉 ═══
            if (item.RiskLevel == "SAFE")
            {
                var why = NovaGuard.WhyNotClean(item.Path);
                if (why != null) { ZenithDarkModal.ShowWarning(this, "不能清理", why + "。", "我知道了"); return; }

                bool okClean = ZenithDarkModal.ShowConfirm(this, "安全清理确认",
                    $"清空这个缓存目录里的文件：\n\n{item.Path}\n\n文件夹本身保留；正在使用的文件会自动跳过。",
                    "开始清理", "取消", isDangerous: false);
                if (!okClean) return;

                // Same Temp rule as the batch path, so a single cleanup and a batch cleanup of one
                // folder behave alike.
                bool isTemp = item.Path.Contains("Temp", StringComparison.OrdinalIgnoreCase);
                var r = await Task.Run(() => NovaCleaner.CleanContents(item.Path, isTemp ? TimeSpan.FromHours(1) : TimeSpan.Zero));
                AppendLog("✅【清理】" + item.Path + "：" + r.Describe());
                RefreshDrivesStatus();
                await ScanRealDiskAsync();
                ZenithDarkModal.ShowInfo(this, "清理完成", r.Describe() + "。", "我知道了");
                return;
            }

            // ═══ 其他：先过保护名单检查 ═══
            string? deny = System.IO.File.Exists(item.Path) ? NovaGuard.WhyNotMoveFile(item.Path) : NovaGuard.WhyNotDelete(item.Path);
            if (deny != null) { ZenithDarkModal.ShowWarning(this, "不能删除", deny + "。", "我知道了"); return; }

            bool ok = ZenithDarkModal.ShowConfirm(this, "删除到回收站",
                $"把它放进回收站：\n\n{item.Path}（约 {item.SizeGB:0.0} GB）\n\n" +
                "如果是软件的数据，删掉后软件可能要重新登录或重新下载。\n" +
                "放进回收站后还能找回；清空回收站才会真正腾出空间。",
                "删除到回收站", "取消", isDangerous: true);
            if (!ok) return;

            // A false result leaves the disk unchanged, so the rescan runs only on success.
            bool delOk = Native.Win32.SendToRecycleBin(item.Path);
            AppendLog(delOk ? "✅ 已放进回收站：" + item.Path : "❌ 没删掉（可能正在被使用）：" + item.Path);
            if (delOk) { RefreshDrivesStatus(); await ScanRealDiskAsync(); }
            else ZenithDarkModal.ShowWarning(this, "没删掉", "可能有程序正在使用它。关掉相关软件后再试。", "我知道了");
        }

        /// <summary>
        /// Moves one large file into a folder the user picks. NovaDiskFileMover does the copy and
        /// check; this method handles guards, dialogs, button state and refreshing the views.
        /// </summary>
        private async Task ExecuteWhaleMoveAsync(BigFileItem file)
        {
            // The guard runs before the existence check, so a protected path is refused even when
            // the file is gone.
            var denyMove = NovaGuard.WhyNotMoveFile(file.Path);
            if (denyMove != null) { ZenithDarkModal.ShowWarning(this, "这个文件不能直接挪", denyMove + "。", "我知道了"); return; }
            if (!File.Exists(file.Path))
            {
                ZenithDarkModal.ShowWarning(this, "文件不存在", "文件可能已经移动或删除，请重新扫描磁盘。", "我知道了");
                return;
            }

            // Opens the picker on the first drive card whose letter differs from the file's drive,
            // e.g. D:\ for a file on C:. With no other drive it opens Documents.
            var selectedDrive = _driveCards.FirstOrDefault(d => !file.Path.StartsWith(d.Letter + ":", StringComparison.OrdinalIgnoreCase));
            using var picker = new FolderBrowserDialog
            {
                Description = "选择文件要移动到的目标文件夹（无需运行环境或软链接）",
                UseDescriptionForTitle = true,
                InitialDirectory = selectedDrive == null ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : selectedDrive.Letter + ":\\"
            };
            if (picker.ShowDialog(this) != DialogResult.OK) return;

            // This path is only shown in the confirmation. The mover gets the folder and returns
            // the real target, which the log and the final dialog use.
            string target = Path.Combine(picker.SelectedPath, file.Name);
            bool ok = ZenithDarkModal.ShowConfirm(this, "移动普通文件",
                $"源文件：{file.Path}\n目标文件：{target}\n\n复制后将核对大小和 SHA-256 内容，再删除源文件。若目标重名，将停止操作。",
                "确认移动", "取消", isDangerous: false);
            if (!ok) return;

            _btnPrimaryAction.Enabled = false;
            AppendLog("[文件移动] " + file.Path + " → " + target);
            try
            {
                (bool ok, string summary, string target) result = await NovaDiskFileMover.MoveAsync(file.Path, picker.SelectedPath);
                AppendLog(result.ok ? "✅ " + result.summary + " " + result.target : "❌ " + result.summary);
                if (result.ok)
                {
                    // The file is dropped from the in-memory lists and the layout is rebuilt
                    // without a full rescan.
                    _bigFiles.Remove(file); _selectedBigFile = null; UpdateRightPanelLayout(); RefreshDrivesStatus(); ComputeTreemapLayout(); Invalidate();
                    // A full rescan runs only when the moved path also appears in the folder list,
                    // as it does when this method is reached from the primary action.
                    if (_items.Any(i => i.Path.Equals(file.Path, StringComparison.OrdinalIgnoreCase)))
                    {
                        _selectedItem = null;
                        await ScanRealDiskAsync();
                    }
                    ZenithDarkModal.ShowInfo(this, "移动完成", "文件已移至：\n" + result.target, "我知道了");
                }
                else ZenithDarkModal.ShowWarning(this, "移动未完成", result.summary, "我知道了");
            }
            finally { _btnPrimaryAction.Enabled = true; }
        }
    }
}
