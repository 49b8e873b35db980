/*
 * Carries out the file and folder actions chosen from right-click menus. It also paints the custom
 * header of the capsule home view and decides where the borderless window can be dragged. Folder
 * move and copy each pick a destination, refuse one that already exists and ask for confirmation.
 * They then run the bundled FastCopy.exe on a worker thread while a UI timer advances a simulated
 * progress bar; a move whose first exit code is -1 is retried once with elevation. Big-file
 * recycle and permanent delete call the scanner, drop the item from _bigFiles and rebuild the
 * views without rescanning. The header painter stores the rectangles of its buttons and drive
 * pills, and WndProc reads them to decide which parts of the top 58-pixel strip drag the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.UI;

namespace VelteRix.Prototype.UI
{
    /// <summary>
    /// 物理扩容助理 - 玻璃胶囊式 DPI 缩放响应与面板对齐重构
    /// </summary>
    public partial class NovaDiskWindow : Form
    {
        // ========================
        //  右键菜单处理
        // ========================
        /// <summary>
        /// 执行文件夹移动（关键：不能影响已有数据，逐步可靠）
        /// 1. 检查源文件夹是否存在
        /// 2. 让用户选择目标路径
        /// 3. 确认目标文件夹不存在（避免覆盖）
        /// 4. 使用 FastCopy 执行移动（带开始/完成提示）
        /// 5. 移动完成，刷新各盘状态并重新扫描
        /// </summary>
        private async System.Threading.Tasks.Task ExecuteFolderMoveAsync(NovaDiskItem item)
        {
            // ── 0. 受保护的文件夹不允许移走 ──
            string? no = NovaGuard.WhyNotDelete(item.Path);
            // Any non-null reason blocks the move before the folder picker opens, and that reason
            // becomes the first sentence of the warning.
            if (no != null)
            {
                ZenithDarkModal.ShowWarning(this, "这个文件夹不能移走",
                    $"{no}。如果是想腾出 C 盘空间，请用『搬迁』（原位置会留入口）。", "我知道了");
                return;
            }
            // ── 1. 源文件夹存在性检查 ──
            if (!Directory.Exists(item.Path))
            {
                // Checked before the picker, so a stale scan entry fails at once without asking
                // the user for a destination.
                ZenithDarkModal.ShowWarning(this, "文件夹不存在", 
                    "文件夹可能已经移动或删除，请重新扫描磁盘。", "我知道了");
                return;
            }

            // ── 2. 让用户选择目标路径 ──
            using var picker = new FolderBrowserDialog
            {
                Description = "选择文件夹要移动到的目标位置",
                UseDescriptionForTitle = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            // Any result other than OK, including closing the dialog, ends the method with nothing
            // changed and the primary button still enabled.
            if (picker.ShowDialog(this) != DialogResult.OK)
                return; // 用户取消

            // The folder keeps its own name under the chosen parent. Trailing backslashes are
            // trimmed first because GetFileName returns an empty string for a path ending in a
            // separator: D:\Games\ with E:\Backup picked gives E:\Backup\Games.
            string destination = Path.Combine(picker.SelectedPath, Path.GetFileName(item.Path.TrimEnd('\\')));

            // ── 3. 目标文件夹冲突检测（关键安全）──
            if (Directory.Exists(destination))
            {
                // An existing destination is refused outright rather than merged into, so nothing
                // already at the target gets overwritten.
                ZenithDarkModal.ShowWarning(this, "目标已存在",
                    $"目标文件夹已存在：\n{destination}\n\n请选择其他位置或先清理目标文件夹。", "我知道了");
                return;
            }

            // ── 4. 用户确认（ZenithDarkModal）──
            if (!ZenithDarkModal.ShowConfirm(this, "移动文件夹",
                $"源文件夹：{item.Path}\n目标位置：{destination}\n大小：{item.SizeGB:0.0} GB\n\n将使用 FastCopy 高速移动整个文件夹。",
                "确认移动", "取消", false))
                return;

            // ── 5. 执行移动（带开始/完成提示）──
            _btnPrimaryAction!.Enabled = false;
            // The primary button was just disabled so that a second action cannot start while this
            // one runs; the finally block at the end turns it back on whatever the outcome.
            AppendLog($"[FastCopy 移动] {item.Path} → {destination}");
            // The panel is touched only when all three progress controls exist; DoEvents pumps
            // pending messages so the panel shows before the tool is launched.
            if (_panelProgress != null && _progressBar != null && _lblProgressStatus != null)
            {
                _panelProgress.Visible = true;
                _progressBar.Value = 0;
                _lblProgressStatus.Text = "正在使用 FastCopy 高速移动...";
                Application.DoEvents();
            }

            try
            {
                // FastCopy 绝对路径
                string[] fastCopyPathParts = { AppDomain.CurrentDomain.BaseDirectory, "Assets", "NovaDisk", "core", "FastCopy.exe" };
                // The tool is resolved against the application's base directory, not the working
                // directory. If it is missing, the throw goes to the catch below, which logs and
                // warns, and no timer has been started yet.
                string fastCopyPath = Path.Combine(fastCopyPathParts);
                if (!File.Exists(fastCopyPath))
                    throw new Exception($"FastCopy 未找到: {fastCopyPath}");

                // 使用定时器更新进度条（模拟进度，FastCopy是阻塞的）
                var progressTimer = new System.Windows.Forms.Timer { Interval = 500 };
                // Progress is simulated. The bar was set to 0, the first 500 ms tick sets 15, and
                // each tick adds 5 until 90, reached after 16 ticks or about 8 seconds. It then
                // holds at 90 until success sets 100.
                int progressValue = 10;
                // A WinForms timer raises Tick on the UI thread, so the bar can be updated here
                // while the tool runs on a worker thread.
                progressTimer.Tick += (s, e) =>
                {
                    if (_progressBar != null && progressValue < 90)
                    {
                        progressValue += 5;
                        _progressBar.Value = progressValue;
                    }
                };
                progressTimer.Start();

                // These locals are written inside the Task.Run lambda and read after the await,
                // which resumes only after the worker has finished.
                bool success = false;
                string errorMsg = "";
                int firstExitCode = 0;
                // Waiting for the process on the thread pool keeps the message loop running during
                // the move; WaitForExit on the UI thread would freeze the window.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        // Source and destination are wrapped in quotes so that paths containing
                        // spaces reach the tool as single arguments.
                        var psi = new ProcessStartInfo(fastCopyPath, $"/cmd=move /verify /force_close /no_ui /error_stop \"{item.Path}\" /to=\"{destination}\"")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true
                        };
                        // If Process.Start returns null, neither the exit code nor the success
                        // flag is set.
                        using (Process? proc = Process.Start(psi))
                        {
                            proc?.WaitForExit();
                            if (proc != null)
                            {
                                // The first exit code is kept apart because the branch after the
                                // await uses the value -1 to decide on the elevated retry.
                                firstExitCode = proc.ExitCode;
                                if (proc.ExitCode == 0)
                                {
                                    success = true;
                                    AppendLog($"✅ FastCopy 移动完成: {destination}");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        errorMsg = ex.Message;
                    }
                });

                // 处理权限不足：自动提升权限重试一次
                if (!success && firstExitCode == -1)
                {
                    AppendLog("⚠️ 检测到权限不足（退出码 -1），正在以管理员权限重试...");
                    try
                    {
                        // The arguments are the same, but shell execution with the runas verb asks
                        // Windows for elevation. Shell execution cannot redirect output, so the
                        // no-window and redirect settings are left out. If the user declines the
                        // prompt, Process.Start throws and the catch below records the message.
                        var psiAdmin = new ProcessStartInfo(fastCopyPath, $"/cmd=move /verify /force_close /no_ui /error_stop \"{item.Path}\" /to=\"{destination}\"")
                        {
                            UseShellExecute = true,
                            Verb = "runas"
                        };
                        using (Process? procAdmin = Process.Start(psiAdmin))
                        {
                            procAdmin?.WaitForExit();
                            if (procAdmin != null && procAdmin.ExitCode == 0)
                            {
                                success = true;
                                AppendLog($"✅ FastCopy 移动完成（已提升权限）: {destination}");
                            }
                            else
                            {
                                // A null elevated process is reported as exit code -1 through the
                                // null-coalescing fallback.
                                errorMsg = $"FastCopy 执行失败，退出码: {procAdmin?.ExitCode ?? -1}";
                            }
                        }
                    }
                    catch (Exception ex) 
                    {
                        errorMsg = $"提升权限失败: {ex.Message}";
                    }
                }
                else if (!success)
                {
                    errorMsg = $"FastCopy 退出码: {firstExitCode}";
                }

                // The timer is stopped and disposed here for both outcomes, before the result is
                // shown.
                progressTimer.Stop();
                progressTimer.Dispose();

                if (success)
                {
                    if (_progressBar != null && _lblProgressStatus != null)
                    {
                        // The one-second delay keeps the full bar and the finished message on
                        // screen before the list is rescanned.
                        _progressBar.Value = 100;
                        _lblProgressStatus.Text = "移动完成！";
                        await System.Threading.Tasks.Task.Delay(1000);
                    }

                    // 从当前列表中移除已移动的项（缓存安全：重新扫描即可）
                    _items.RemoveAll(i => i.Path.Equals(item.Path, StringComparison.OrdinalIgnoreCase));
                    // The moved entry was just removed from _items by a case-insensitive path
                    // match. Clearing the selection keeps it from pointing at that removed entry.
                    _selectedItem = null;
                    
                    // 🎯 无论移动到哪里，都刷新所有盘的状态
                    RefreshDrivesStatus();
                    // Drive free space was refreshed first; the rescan is awaited, so the list
                    // shows the new layout before the completion dialog appears.
                    await ScanRealDiskAsync();
                    
                    ZenithDarkModal.ShowInfo(this, "移动完成", 
                        $"文件夹已高速移至：\n{destination}", "我知道了");
                }
                else
                {
                    // Turning the failure into an exception sends it through the same catch as a
                    // missing tool. Every failure is then logged and reported in one place.
                    throw new Exception(errorMsg);
                }
            }
            catch (Exception ex)
            {
                // The message is whichever text was built above: the missing tool, the exit code,
                // or the elevation failure.
                AppendLog($"❌ 移动失败: {ex.Message}");
                ZenithDarkModal.ShowWarning(this, "移动失败", 
                    $"文件夹移动遇到错误：\n{ex.Message}\n\n提示：系统文件夹可能需要管理员权限，建议关闭占用程序后重试。", "我知道了");
            }
            finally
            {
                // Runs on every exit after the button was disabled, failures included, so the
                // panel hides and the button becomes usable again.
                if (_panelProgress != null) _panelProgress.Visible = false;
                _btnPrimaryAction!.Enabled = true;
            }
        }

        /// <summary>
        /// 执行文件夹复制（静默后台复制）
        /// </summary>
        private async System.Threading.Tasks.Task ExecuteFolderCopyAsync(NovaDiskItem item)
        {
            // ── 验证源文件夹存在 ──
            if (!Directory.Exists(item.Path))
            {
                // Unlike the move, no protected-folder check runs before copying; the source stays
                // where it is.
                ZenithDarkModal.ShowWarning(this, "文件夹不存在", 
                    "文件夹可能已经移动或删除，请重新扫描磁盘。", "我知道了");
                return;
            }

            using var picker = new FolderBrowserDialog
            {
                Description = "选择文件夹要复制到的目标位置",
                UseDescriptionForTitle = true,
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (picker.ShowDialog(this) != DialogResult.OK)
                return;

            // The destination name comes from item.Name, not from the path, so it is whatever name
            // the scan recorded for this entry.
            string destination = Path.Combine(picker.SelectedPath, item.Name);

            // ── 目标冲突检测 ──
            if (Directory.Exists(destination))
            {
                ZenithDarkModal.ShowWarning(this, "目标已存在", 
                    $"目标文件夹已存在：\n{destination}\n\n请选择其他位置或先清理目标文件夹。", "我知道了");
                return;
            }

            // ── 用户确认 ──
            if (!ZenithDarkModal.ShowConfirm(this, "复制文件夹",
                $"源文件夹：{item.Path}\n目标位置：{destination}\n大小：{item.SizeGB:0.0} GB\n\n将使用 FastCopy 高速复制整个文件夹。",
                "确认复制", "取消", false))
                return;

            // 按钮置灰防止重复点击
            _btnPrimaryAction!.Enabled = false;
            AppendLog($"[FastCopy 复制] {item.Path} → {destination}");

            // Same progress setup as the move: the panel shows only when all three controls exist,
            // and DoEvents lets it paint before the copy starts.
            if (_panelProgress != null && _progressBar != null && _lblProgressStatus != null)
            {
                _panelProgress.Visible = true;
                _progressBar.Value = 0;
                _lblProgressStatus.Text = "正在使用 FastCopy 高速复制...";
                Application.DoEvents();
            }

            try
            {
                // FastCopy 复制命令
                string[] fastCopyPathParts = { AppDomain.CurrentDomain.BaseDirectory, "Assets", "NovaDisk", "core", "FastCopy.exe" };
                string fastCopyPath = Path.Combine(fastCopyPathParts);
                if (!File.Exists(fastCopyPath))
                    throw new Exception($"FastCopy 未找到: {fastCopyPath}");

                // 使用定时器更新进度条（模拟进度，FastCopy是阻塞的）
                var progressTimer = new System.Windows.Forms.Timer { Interval = 500 };
                // Same simulated progress as the move: 15 on the first 500 ms tick, then 5 more
                // per tick, holding at 90 after about 8 seconds.
                int progressValue = 10;
                progressTimer.Tick += (s, e) =>
                {
                    if (_progressBar != null && progressValue < 90)
                    {
                        progressValue += 5;
                        _progressBar.Value = progressValue;
                    }
                };
                progressTimer.Start();

                // Unlike the move, failures inside the worker are thrown rather than stored, so
                // the await rethrows them into the catch below. There is no elevated retry.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // The copy runs with /cmd=diff in place of the move command; the remaining
                    // switches match those of the move.
                    var psi = new ProcessStartInfo(fastCopyPath, $"/cmd=diff /force_close /no_ui /error_stop \"{item.Path}\" /to=\"{destination}\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    using (Process? proc = Process.Start(psi))
                    {
                        proc?.WaitForExit();
                        // Only a started process with exit code 0 counts as success; a null
                        // process throws with an empty exit code in the message.
                        if (proc != null && proc.ExitCode == 0)
                        {
                            AppendLog($"✅ FastCopy 复制完成: {destination}");
                            return;
                        }
                        throw new Exception($"FastCopy 退出码: {proc?.ExitCode}");
                    }
                });

                progressTimer.Stop();
                progressTimer.Dispose();

                // Reaching this line means the worker returned normally, so the bar is set to 100
                // and held for a second before the info dialog.
                if (_progressBar != null && _lblProgressStatus != null)
                {
                    _progressBar.Value = 100;
                    _lblProgressStatus.Text = "复制完成！";
                    await System.Threading.Tasks.Task.Delay(1000);
                }

                // A copy leaves the scanned list as it was, so unlike the move there is no removal
                // and no rescan.
                ZenithDarkModal.ShowInfo(this, "复制完成", 
                    $"文件夹已高速复制至：\n{destination}", "我知道了");
            }
            catch (Exception ex)
            {
                AppendLog($"❌ 复制失败: {ex.Message}");
                ZenithDarkModal.ShowWarning(this, "复制失败", 
                    $"文件夹复制遇到错误：\n{ex.Message}", "我知道了");
            }
            finally
            {
                // Runs whether the copy succeeded or threw, restoring the panel and the button.
                if (_panelProgress != null) _panelProgress.Visible = false;
                _btnPrimaryAction!.Enabled = true;
            }
        }

        // ========================
        //  大文件物理干预执行
        // ========================

        /// <summary>
        /// 将大文件移至回收站
        /// </summary>
        private void ExecuteWhaleRecycle(BigFileItem? target = null)
        {
            // An explicit target from a context menu wins; otherwise the current selection is
            // used, and with neither the method does nothing.
            var item = target ?? _selectedBigFile;
            if (item == null) return;

            var confirm = ZenithDarkModal.ShowConfirm(this, "移至回收站", 
                $"确定要将大文件移至回收站吗？\n\n【文件】: {item.Name}\n【大小】: {item.SizeFormatted}", 
                "移入回收站", "取消", false);
            // Declining leaves the file, the list and the selection untouched.
            if (!confirm) return;

            // The scanner returns a success flag and a message; the message is used only for the
            // failure log.
            var (okSend, msgSend) = ZenithBigFileScanner.SendToRecycleBin(item.Path);
            if (okSend)
            {
                AppendLog($"✅ 已移至回收站: {item.Name} (释放 {item.SizeFormatted})");
                
                // The item leaves the list only after the scanner reports success, so a failed
                // attempt keeps it visible for another try.
                _bigFiles.Remove(item);
                if (_selectedBigFile == item) _selectedBigFile = null;
                
                // 🚀 性能优化：极简降级刷新（立即响应，无卡顿）
                UpdateRightPanelLayout();
                // Views are rebuilt from the in-memory lists instead of rescanning: right panel,
                // then treemap, then drive free space, then a repaint of the whole form.
                ComputeTreemapLayout();
                RefreshDrivesStatus();
                this.Invalidate();
            }
            else
            {
                // A failure is only logged; no dialog is shown and the item stays listed.
                AppendLog($"❌ 移入回收站失败: {msgSend}");
            }
        }

        /// <summary>
        /// 彻底物理粉碎大文件
        /// </summary>
        private void ExecuteWhalePermanentDelete(BigFileItem? target = null)
        {
            // Same target rule as the recycle action: the explicit argument first, then the
            // selection.
            var item = target ?? _selectedBigFile;
            if (item == null) return;

            var confirm = ZenithDarkModal.ShowConfirm(this, "⚠️ 彻底物理粉碎", 
                $"确定要彻底粉碎大文件吗？数据不可恢复！\n\n【文件】: {item.Name}\n【大小】: {item.SizeFormatted}", 
                "彻底永久粉碎", "取消", true);
            if (!confirm) return;

            // Same flow as the recycle action except that the scanner's permanent delete is
            // called; on success the item leaves _bigFiles and the views rebuild without a rescan.
            var (okDel, msgDel) = ZenithBigFileScanner.PermanentDelete(item.Path);
            if (okDel)
            {
                AppendLog($"✅ 已物理粉碎: {item.Name}");
                
                _bigFiles.Remove(item);
                if (_selectedBigFile == item) _selectedBigFile = null;
                
                // 🚀 性能优化：极简降级刷新（立即响应，无卡顿）
                UpdateRightPanelLayout();
                ComputeTreemapLayout();
                RefreshDrivesStatus();
                this.Invalidate();
            }
            else
            {
                // As with recycling, a failure is only logged and the item stays in the list.
                AppendLog($"❌ 粉碎失败: {msgDel}");
            }
        }

        /// <summary>
        /// 弹出大文件浏览物理管理菜单
        /// </summary>
        private ZenithContextMenuStrip ShowWhaleFileContextMenu(BigFileItem file, Point location)
        {
            // Each action captures file directly, so it works on this file even if the selection
            // changes before the click.
            var menu = new ZenithContextMenuStrip(true);
            menu.AddHeaderItem($"{file.Name} ({file.SizeFormatted})");
            menu.Items.Add(new ToolStripSeparator());

            menu.AddCustomItem("打开所在目录并定位", () =>
            {
                // The /select switch opens the parent folder with the file highlighted; the
                // existence check skips the launch if the file has gone since the scan.
                if (File.Exists(file.Path))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", $@"/select,""{file.Path}""") { UseShellExecute = true });
                }
            }, color: C_APPLE_BLUE);

            menu.AddCustomItem("复制文件路径", () =>
            {
                Clipboard.SetText(file.Path);
            });

            menu.Items.Add(new ToolStripSeparator());

            menu.AddCustomItem("移动到其他磁盘或文件夹", () =>
            {
                // The move is started without awaiting, so the menu handler returns at once.
                _ = ExecuteWhaleMoveAsync(file);
            }, color: C_APPLE_BLUE);

            menu.AddCustomItem("移至回收站 (可还原)", () =>
            {
                ExecuteWhaleRecycle(file);
            }, color: C_APPLE_GREEN);

            menu.AddCustomItem("彻底物理粉碎", () =>
            {
                ExecuteWhalePermanentDelete(file);
            }, color: C_APPLE_RED, variant: "danger");
            
            menu.Show(this, location);
            return menu; // 必须返回句柄，挡住下方同步原生 GDI 重绘
        }

        /// <summary>
        /// 弹出容量图表色块右键菜单
        /// </summary>
        private void ShowDiskItemContextMenu(NovaDiskItem item, Point location)
        {
            var menu = new ZenithContextMenuStrip(true);
            menu.AddHeaderItem($"{item.Name} ({item.SizeGB:0.0} GB)");
            menu.Items.Add(new ToolStripSeparator());

            menu.AddCustomItem("打开所在目录并定位", () =>
            {
                if (Directory.Exists(item.Path))
                {
                    // A folder opens directly in Explorer, and a file opens its folder with the
                    // file selected; if the path no longer exists, nothing happens.
                    Process.Start(new ProcessStartInfo("explorer.exe", $@"""{item.Path}""") { UseShellExecute = true });
                }
                else if (File.Exists(item.Path))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", $@"/select,""{item.Path}""") { UseShellExecute = true });
                }
            }, color: C_APPLE_BLUE);

            menu.AddCustomItem("复制路径", () =>
            {
                Clipboard.SetText(item.Path);
            });

            menu.Items.Add(new ToolStripSeparator());

            // Both checks hit the file system when the menu opens, so the offered actions follow
            // the path's current state rather than the scan.
            bool isFile = File.Exists(item.Path);
            // Entries marked GROUP or PROTECTED get no move or copy item but still reach the
            // reclaim item at the bottom.
            bool isDir = Directory.Exists(item.Path) && 
                         item.RecommendedAction != "GROUP" && 
                         item.RecommendedAction != "PROTECTED";

            if (isFile)
            {
                menu.AddCustomItem("移动到其他位置", () =>
                {
                    var filePathParts = item.Path;
                    // A file entry is wrapped in a BigFileItem carrying its name, path and sizes,
                    // so it goes through the same move routine as files from the big-file list.
                    _ = ExecuteWhaleMoveAsync(new BigFileItem
                    {
                        Name = Path.GetFileName(filePathParts),
                        Path = item.Path,
                        SizeBytes = item.SizeBytes,
                        SizeGB = item.SizeGB
                    });
                }, color: C_APPLE_BLUE);
                // The file branch shows the menu and returns early, so files never get the reclaim
                // bucket item below.
                menu.Show(this, location);
                return;
            }
            else if (isDir)
            {
                menu.AddCustomItem("移动到其他位置", () =>
                {
                    _ = ExecuteFolderMoveAsync(item);
                }, color: C_APPLE_BLUE);
                menu.AddCustomItem("复制到其他位置", () =>
                {
                    _ = ExecuteFolderCopyAsync(item);
                }, color: Color.FromArgb(100, 200, 150));
                menu.Items.Add(new ToolStripSeparator());
            }

            // Reached by folders and by paths that exist as neither file nor folder. The item is
            // checked and its Id added to the bucket, then the form repaints to show the check.
            menu.AddCustomItem("加入待释放暂存箱", () =>
            {
                item.IsChecked = true;
                _reclaimBucket.Add(item.Id);
                this.Invalidate();
            }, color: C_APPLE_BLUE);
            
            menu.Show(this, location);
        }

        protected override void WndProc(ref Message m)
        {
            // Handling the hit test lets the borderless window be moved by dragging its painted
            // header.
            if (m.Msg == 0x0084) // WM_NCHITTEST
            {
                // The base result is computed first, and only a client-area result is ever
                // changed; border and other results pass through as Windows set them.
                base.WndProc(ref m);
                if ((int)m.Result == 1) // HTCLIENT
                {
                    // lParam packs the cursor's screen position into one value, and the Point(int)
                    // constructor takes the low 16 bits as X and the high 16 bits as Y. Going
                    // through Int64 with unchecked avoids an overflow on 64-bit handles.
                    Point pt = this.PointToClient(new Point(unchecked((int)m.LParam.ToInt64())));
                    // The 58-pixel limit matches the header height set in DrawCapsuleHeader.
                    // Clickable controls are excluded so they keep getting clicks; the refresh,
                    // minimize, close and drive-pill rectangles are the ones the header painted
                    // last.
                    if (pt.Y <= 58 && 
                        !_closeBtnRect.Contains(pt) && 
                        !_minBtnRect.Contains(pt) && 
                        !_scanBtnRect.Contains(pt) && 
                        !_searchBoxRect.Contains(pt) && 
                        !_btnCapsuleRefreshRect.Contains(pt) && 
                        !_btnReturnHomeRect.Contains(pt) &&
                        !_capsuleDrivePills.Any(p => p.Rect.Contains(pt)))
                    {
                        m.Result = (IntPtr)2; // HTCAPTION (允许拖拽)
                        return;
                    }
                }
                // Returning here, without calling base a second time, keeps the result already set
                // by the first call.
                return;
            }
            base.WndProc(ref m);
        }

        private void DrawCapsuleArtHome(Graphics g)
        {
            // The background goes first, because every section after it paints over it.
            ZenithGlassCapsuleRenderer.DrawObsidianBackground(g, this.ClientRectangle);

            // The stats are computed once and passed to both the hero and bento sections, so both
            // show the same numbers within a frame.
            ComputeCapsuleStats(out double canSave, out double usedBytes, out double freeBytes, out double totalBytes,
                                out double freeGB, out double totalGB, out double dUsedGB, out double dCanSaveGB, out double pct);

            // 绘制顶部桌面级导航头
            DrawCapsuleHeader(g);

            // 绘制 Hero Banner 页面主空间
            DrawCapsuleHeroSection(g, canSave, usedBytes, freeBytes, totalBytes, freeGB, totalGB, dUsedGB, dCanSaveGB);

            // 绘制 Bento / 仪表概览网格
            DrawCapsuleBentoGrid(g, totalGB, dCanSaveGB, dUsedGB, pct);

            // 绘制底部工作流卡片
            DrawCapsuleFooter(g);

            // 底部登场提示引导 Toast
            if (!string.IsNullOrEmpty(_toastMessage))
            {
                // The toast is drawn last so it sits on top of everything, and only when there is
                // a message.
                DrawCapsuleToast(g);
            }
        }

        private void DrawCapsuleHeader(Graphics g)
        {
            // Recomputed from the current Width on every paint, so it follows resizing; its
            // 58-pixel height is the same limit WndProc uses for dragging.
            _capsuleHeaderRect = new Rectangle(0, 0, Width, 58);
            using (var bg = new SolidBrush(Color.FromArgb(170, 11, 16, 27))) // 暗夜玻璃抽屉头底
                g.FillRectangle(bg, _capsuleHeaderRect);

            // Drawn at Bottom - 1, row 57, so the divider stays inside the header instead of on
            // the first content row.
            using (var borderPen = new Pen(Color.FromArgb(32, 255, 255, 255), 1))
                g.DrawLine(borderPen, 0, _capsuleHeaderRect.Bottom - 1, Width, _capsuleHeaderRect.Bottom - 1);

            // 布局锚点计算：图标右边缘必须与下方 Bento 卡片左边缘保持绝对物理像素对齐！
            int centerY = _capsuleHeaderRect.Height / 2; // 29
            int leftX = 20; // 业界 Apple 圆角舒居边距起点
            // With centerY at 29, the icon is 30 by 30 at (20, 14), centred vertically in the
            // header.
            Rectangle iconRect = new Rectangle(leftX, centerY - 15, 30, 30);

            // 绘制品牌小悬浮图标：空间管家品牌色掐丝圆形大卡片
            using (var gp = new GraphicsPath())
            {
                gp.AddEllipse(iconRect);
                using (var b = new SolidBrush(Color.FromArgb(45, 14, 165, 233)))
                {
                    g.FillPath(b, gp);
                }
                using (var p = new Pen(Color.FromArgb(110, 56, 189, 248), 1.2f))
                {
                    g.DrawPath(p, gp);
                }
            }
            // 绘制猫头品牌 Logo
            try
            {
                // The logo bitmap is built once at 56 pixels and cached in _catLogo, then scaled
                // bicubically into the icon rect shrunk by 3 on each side, which is 24 by 24.
                if (_catLogo == null) _catLogo = VelteRix.Prototype.Assets.PrireNorIconBuilder.BuildCatBitmap(56);
                var oldInterp = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(_catLogo, Rectangle.Inflate(iconRect, -3, -3));
                // Restoring the previous mode keeps the bicubic setting from applying to later
                // drawing on the same Graphics.
                g.InterpolationMode = oldInterp;
            }
            catch { }

            // 绘制主标题（将文字左边缘 X 坐标直接挂钩到小图标之后 8px，完美平齐）
            int headerTitleX = leftX + 38; // 图标 X(20) + W(30) + 间距(8) = 58
            // The title sits in a 22-pixel box from y 9 and the subtitle in an 18-pixel box from y
            // 30, both starting at x 58.
            DrawText(g, "空间管家", 11f, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(headerTitleX, centerY - 20, 220, 22), TextFormatFlags.Left);
            DrawText(g, "看清空间去哪了，放心清理和搬家", 8.5f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted, new Rectangle(headerTitleX, centerY + 1, 260, 18), TextFormatFlags.Left);

            // 绘制居中磁盘切换玻璃磨砂长函数
            _capsuleDrivePills.Clear();
            // The pill list was just cleared, so hit tests see only this paint's pills. With no
            // drives, actualCount is still 1 and an empty suite one pill wide is drawn.
            int actualCount = Math.Max(1, _driveCards.Count);
            int pillW = 126;
            int totalSuiteW = (actualCount * pillW) + 4;
            // Three drives give 3 × 126 + 4 = 382 pixels, and on a 1200-pixel window suiteX is
            // (1200 − 382) / 2 = 409. The suite is never placed left of x 328 (58 + 270), so on
            // narrow windows it moves right instead of covering the title.
            int suiteX = (Width - totalSuiteW) / 2;
            if (suiteX < headerTitleX + 270) suiteX = headerTitleX + 270;
            Rectangle suiteRect = new Rectangle(suiteX, centerY - 16, totalSuiteW, 32);
            ZenithGlassCapsuleRenderer.DrawGlassCapsule(g, suiteRect, null, false, 16f, 1.0f);

            int pX = suiteRect.X + 2;
            for (int i = 0; i < _driveCards.Count; i++)
            {
                var card = _driveCards[i];
                // Each pill is 124 wide and starts 2 pixels into the suite; pX then advances 126,
                // leaving 2-pixel gaps between pills and 2 pixels at each end.
                Rectangle drvRect = new Rectangle(pX, suiteRect.Y + 2, pillW - 2, 28);
                bool isVActive = card.Letter.Equals(_currentSourceDrive, StringComparison.OrdinalIgnoreCase);
                bool isHover = _hoveredCapsuleElement == "DRIVE_" + card.Letter;

                // Each tuple records the pill's rectangle, letter, label, free space and active
                // state for hit testing; the active flag compares drive letters without regard to
                // case.
                _capsuleDrivePills.Add((drvRect, card.Letter, card.Label, card.FreeGB, isVActive));
                string displayLabel = card.Letter + ":" + (card.Letter.Equals("C", StringComparison.OrdinalIgnoreCase) ? " 系统" : " " + card.Label);
                // Drive C is labeled as the system drive. Labels are cut to six characters, so D
                // with the label Data becomes "D: Dat".
                if (displayLabel.Length > 6) displayLabel = displayLabel.Substring(0, 6);

                // Free space is shown rounded to whole gigabytes.
                DrawDrivePillItem(g, drvRect, displayLabel, $"余{card.FreeGB:0}G", isVActive, isHover);
                pX += pillW;
            }

            // 绘制主扫描按钮（极简魔性风格优化）
            _btnCapsuleRefreshRect = new Rectangle(Width - 195, centerY - 14, 110, 28);
            // The refresh button spans Width − 195 to Width − 85, clear of the window buttons at
            // Width − 68 and Width − 36. Its text checks scanning before having scanned, so a
            // rescan in progress shows the scanning text.
            string scanText = _isScanning ? "扫描中…" : (_hasScanned ? "重新扫描" : "开始扫描");
            ZenithGlassCapsuleRenderer.DrawPillButton(g, _btnCapsuleRefreshRect, scanText, ZenithGlassCapsuleRenderer.Sky, _hoveredCapsuleElement == "REFRESH", false, 8f);

            // 极简 macOS 原生窗口最小化/关闭按钮
            _minBtnRect = new Rectangle(Width - 68, centerY - 13, 26, 26);
            // Like the refresh button, these rectangles are reassigned on each paint and read by
            // WndProc, so the buttons stay clickable inside the drag strip.
            _closeBtnRect = new Rectangle(Width - 36, centerY - 13, 26, 26);
            ZenithGlassCapsuleRenderer.DrawWindowControlButton(g, _minBtnRect, "—", _hoveredCapsuleElement == "MIN", false);
            ZenithGlassCapsuleRenderer.DrawWindowControlButton(g, _closeBtnRect, "✕", _hoveredCapsuleElement == "CLOSE", true);
        }
    }
}
