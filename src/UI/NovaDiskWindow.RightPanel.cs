/*
 * Lays out and fills the right-hand detail panel for the current selection, and keeps the drive
 * statistics and the target-drive list up to date. UpdateRightPanelLayoutCore picks one of five
 * layouts from the mode ("DISK" or "WHALE") and from the selected item's risk level and
 * recommended action, then invalidates the panel so it repaints. The Get* helpers turn the same
 * selection into category, recommendation, grade, space and rationale strings, each testing its
 * conditions in a fixed order where the first match returns. RefreshDrivesStatus rebuilds the
 * drive cards and the target combo box, then refreshes the suggested target folder. SwitchToDrive
 * clears all selection and item state before calling it, and it starts a new scan last.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VelteRix.Prototype.UI;

public partial class NovaDiskWindow : Form
{
    /// <summary>
    /// Shows, hides, moves and sizes every panel control using absolute pixel positions. Branch
    /// order is: no selection, relocate (DISK, CAUTION), quarantine (DISK, SAFE), whale, then a
    /// fallback. Items whose RecommendedAction is "GROUP" or "PROTECTED" are never relocate or
    /// quarantine items, so in DISK mode they land in the fallback.
    /// </summary>
    private void UpdateRightPanelLayoutCore()
    {
        int gap = 8;
        // (388 - 8) / 2 = 190, so two buttons side by side with the 8 px gap span the same 388 px
        // as a full-width control.
        int halfWidth = (388 - gap) / 2;

        // Selection is judged per mode: a selected big file does not count in DISK mode, and a
        // selected item does not count in WHALE mode.
        bool hasSelection = (_currentMode == "DISK" && _selectedItem != null) ||
                            (_currentMode == "WHALE" && _selectedBigFile != null);

        // Null when no item is selected, which makes both comparisons below false.
        var recommendedAction = _selectedItem?.RecommendedAction;
        bool isPreflightItem = recommendedAction == "GROUP" || recommendedAction == "PROTECTED";
        bool isRelocateItem = _currentMode == "DISK" && _selectedItem != null &&
                              _selectedItem.RiskLevel == "CAUTION" && !isPreflightItem;
        bool isQuarantineItem = _currentMode == "DISK" && _selectedItem != null &&
                                _selectedItem.RiskLevel == "SAFE" && !isPreflightItem;
        bool isWhaleItem = _currentMode == "WHALE" && _selectedBigFile != null;

        _lblItemIcon.Visible = hasSelection;
        _lblItemBadge.Visible = hasSelection;
        _lblItemSize.Visible = hasSelection;
        _lblItemPct.Visible = hasSelection;
        _lblItemName.Visible = hasSelection;
        _lblItemOwner.Visible = hasSelection;
        _txtItemPath.Visible = hasSelection;
        // Re-enabled on every call because the relocate branch disables it for relocated items;
        // without this reset, later selections would inherit the disabled button.
        _btnPrimaryAction.Enabled = true;

        if (!hasSelection)
        {
            _lblTargetDrive.Visible = false;
            _cboTargetDrive.Visible = false;
            _txtCustomTargetDir.Visible = false;
            _btnBrowseTarget.Visible = false;
            _btnPrimaryAction.Visible = false;
            _btnAddToBucket.Visible = false;
            _btnPreflightTest.Visible = false;
            _btnOpenExplorer.Visible = false;
            _btnDeleteUnused.Visible = false;

            _lblLogTitle.Visible = true;
            // The log is anchored to the panel bottom here: the title sits 126 px above the bottom
            // edge, and the 93 px log box starts 103 px above it, leaving a 10 px margin.
            _lblLogTitle.Location = new Point(16, _panelRight.Height - 126);
            _rtbLog.Visible = true;
            _rtbLog.Location = new Point(16, _panelRight.Height - 103);
            _rtbLog.Size = new Size(388, 93);
            _panelRight.Invalidate();
            // The panel is invalidated before the early return so the emptied layout still
            // repaints.
            return;
        }
        else if (isRelocateItem)
        {
            // A single file, a container meant for Explorer, or an already relocated item uses the
            // compact layout. That layout hides the drive picker, custom folder, bucket, preflight
            // and delete controls, and moves the remaining buttons up.
            bool isFile = _selectedItem != null && File.Exists(_selectedItem.Path);
            bool isDirectContainer = recommendedAction == "OPEN_EXPLORER";
            bool isRelocated = _selectedItem?.IsRelocated ?? false;
            bool hideTransferControls = isFile || isDirectContainer || isRelocated;

            _lblTargetDrive.Visible = !hideTransferControls;
            _lblTargetDrive.Location = new Point(16, 248);
            _cboTargetDrive.Visible = !hideTransferControls;
            _targetPickerWanted = !hideTransferControls;
            _cboTargetDrive.Location = new Point(16, 272);
            _cboTargetDrive.Size = new Size(388, 31);

            _txtCustomTargetDir.Visible = !hideTransferControls;
            _txtCustomTargetDir.Location = new Point(16, 310);
            _txtCustomTargetDir.Size = new Size(300, 29);
            _btnBrowseTarget.Visible = !hideTransferControls;
            _btnBrowseTarget.Location = new Point(324, 310);
            _btnBrowseTarget.Size = new Size(80, 29);

            // Takes the first character of the selected combo entry, which RefreshDrivesStatus
            // builds as "X: 盘 ..."; with no selection the label falls back to "D".
            string targetDriveStr = "D";
            if (_cboTargetDrive.SelectedItem != null)
            {
                string tLetter = _cboTargetDrive.SelectedItem.ToString() ?? "";
                if (tLetter.Length > 0) targetDriveStr = tLetter[..1];
            }

            _btnPrimaryAction.Visible = true;
            // Label precedence is file, then Explorer container, then relocated, and otherwise
            // "move to drive X".
            _btnPrimaryAction.Text = isFile
                ? "选择文件夹并移动文件"
                : isDirectContainer
                    ? "打开所在目录"
                    : isRelocated ? "C盘仅保留入口 · 文件已在目标盘" : $"搬迁至 {targetDriveStr} 盘";
            // A relocated item keeps a visible but disabled primary button whose text says the
            // data is already on the target drive.
            _btnPrimaryAction.Enabled = !isRelocated;
            // In the full layout the button sits at 349, below the custom folder row (310 + 29 +
            // 10); in the compact layout it moves up to 250.
            _btnPrimaryAction.Location = new Point(16, hideTransferControls ? 250 : 349);
            _btnPrimaryAction.Size = new Size(388, 40);
            
            _btnAddToBucket.Visible = !hideTransferControls;
            _btnAddToBucket.Location = new Point(16, 395);
            _btnAddToBucket.Size = new Size(388, 30);
            
            _btnPreflightTest.Visible = !hideTransferControls;
            _btnPreflightTest.Location = new Point(16, 431);
            _btnPreflightTest.Size = new Size(halfWidth, 32);
            
            // For a direct container the primary button already opens the folder, so the separate
            // Explorer button is hidden.
            _btnOpenExplorer.Visible = !isDirectContainer;
            _btnOpenExplorer.Text = isRelocated ? "打开真实存储位置" : "打开所在目录";
            // In the compact layout the button is full width at 296, just under the primary button
            // (250 + 40 + 6). Otherwise it shares row 431 with the preflight button, starting at
            // 16 + 190 + 8 = 214.
            _btnOpenExplorer.Location = hideTransferControls ? new Point(16, 296) : new Point(16 + halfWidth + gap, 431);
            _btnOpenExplorer.Size = hideTransferControls ? new Size(388, 32) : new Size(halfWidth, 32);

            _btnDeleteUnused.Visible = !hideTransferControls;
            _btnDeleteUnused.Text = "删除到回收站";
            _btnDeleteUnused.Location = new Point(16, 469);
            _btnDeleteUnused.Size = new Size(388, 30);

            _lblLogTitle.Visible = true;
            _lblLogTitle.Location = new Point(16, hideTransferControls ? 342 : 508);
            _rtbLog.Visible = true;
            // The height subtracts 8 px more than the log's top (372 vs 364, 538 vs 530), leaving
            // an 8 px bottom margin. For example, a 700 px panel in the full layout gives 700 -
            // 538 = 162 px.
            _rtbLog.Location = new Point(16, hideTransferControls ? 364 : 530);
            // The log fills the space left below the controls and never gets shorter than
            // 54 px on a small panel.
            _rtbLog.Size = new Size(388, Math.Max(54, _panelRight.Height - (hideTransferControls ? 372 : 538)));
        }
        else if (isQuarantineItem)
        {
            // The SAFE-item layout stacks clean, add-to-bucket and open-Explorer buttons at 250,
            // 296 and 334.
            _lblTargetDrive.Visible = false;
            _cboTargetDrive.Visible = false;
            _txtCustomTargetDir.Visible = false;
            _btnBrowseTarget.Visible = false;
            _btnPreflightTest.Visible = false;
            _btnDeleteUnused.Visible = false;

            _btnPrimaryAction.Visible = true;
            _btnPrimaryAction.Text = "清理此目录缓存";
            _btnPrimaryAction.Location = new Point(16, 250);
            _btnPrimaryAction.Size = new Size(388, 40);

            _btnAddToBucket.Visible = true;
            _btnAddToBucket.Location = new Point(16, 296);
            _btnAddToBucket.Size = new Size(388, 32);

            _btnOpenExplorer.Visible = true;
            _btnOpenExplorer.Location = new Point(16, 334);
            _btnOpenExplorer.Size = new Size(388, 32);

            _lblLogTitle.Visible = true;
            _lblLogTitle.Location = new Point(16, 376);
            _rtbLog.Visible = true;
            _rtbLog.Location = new Point(16, 398);
            // Same 8 px bottom margin rule: the log starts at 398 and its height is the panel
            // height minus 406, but at least 54.
            _rtbLog.Size = new Size(388, Math.Max(54, _panelRight.Height - 406));
        }
        else if (isWhaleItem)
        {
            // The whale layout has no bucket, picker or preflight controls.
            _lblTargetDrive.Visible = false;
            _cboTargetDrive.Visible = false;
            _txtCustomTargetDir.Visible = false;
            _btnBrowseTarget.Visible = false;
            _btnPreflightTest.Visible = false;

            _btnPrimaryAction.Visible = true;
            _btnPrimaryAction.Text = "移动到其他磁盘";
            _btnPrimaryAction.Location = new Point(16, 250);
            _btnPrimaryAction.Size = new Size(388, 40);

            _btnAddToBucket.Visible = false;

            _btnOpenExplorer.Visible = true;
            _btnOpenExplorer.Location = new Point(16, 296);
            _btnOpenExplorer.Size = new Size(388, 32);
            
            _btnDeleteUnused.Visible = true;
            // The text is set here and in the relocate branch because both share one button with
            // different labels; skipping either assignment would leave the other branch's text
            // showing.
            _btnDeleteUnused.Text = "永久删除文件";
            _btnDeleteUnused.Location = new Point(16, 334);
            _btnDeleteUnused.Size = new Size(388, 32);

            _lblLogTitle.Visible = true;
            _lblLogTitle.Location = new Point(16, 376);
            _rtbLog.Visible = true;
            _rtbLog.Location = new Point(16, 398);
            _rtbLog.Size = new Size(388, Math.Max(54, _panelRight.Height - 406));
        }
        else
        {
            // Reached by DISK items that are neither relocate nor quarantine candidates, such as
            // CRITICAL ones, GROUP/PROTECTED ones, or any risk level other than SAFE or CAUTION.
            // Only the Explorer button is offered.
            _lblTargetDrive.Visible = false;
            _cboTargetDrive.Visible = false;
            _txtCustomTargetDir.Visible = false;
            _btnBrowseTarget.Visible = false;
            _btnPrimaryAction.Visible = false;
            _btnAddToBucket.Visible = false;
            _btnPreflightTest.Visible = false;
            _btnDeleteUnused.Visible = false;

            _btnOpenExplorer.Visible = true;
            _btnOpenExplorer.Location = new Point(16, 250);
            _btnOpenExplorer.Size = new Size(388, 36);

            _lblLogTitle.Visible = true;
            _lblLogTitle.Location = new Point(16, 300);
            _rtbLog.Visible = true;
            _rtbLog.Location = new Point(16, 322);
            _rtbLog.Size = new Size(388, Math.Max(54, _panelRight.Height - 330));
        }

        _panelRight.Invalidate();
    }

    /// <summary>
    /// In DISK mode the checks run in this order: existing file, Id starting with "drive_", SAFE
    /// risk, Id keywords, CRITICAL, and finally the owner name. Because SAFE comes before the
    /// keywords, a SAFE item whose Id contains "docker" still gets the temporary-junk label. The
    /// keyword tests use case-sensitive Contains, while the "drive_" test ignores case.
    /// </summary>
    private string GetItemCategoryNature()
    {
        if (_currentMode == "WHALE")
        {
            if (_selectedBigFile == null) return "未知大文件";
            // Any other category value, null included, falls to the default label.
            return _selectedBigFile.Category switch
            {
                "VIDEO" => "超大媒体音视频文件",
                "ARCHIVE" => "高压缩归档与历史镜像",
                "INSTALLER" => "大型软件/游戏离线安装包",
                _ => "高占用离线文件 / 独立数据"
            };
        }

        if (_selectedItem == null) return "系统常规目录";

        // 单个文件优先判定为普通文件
        if (File.Exists(_selectedItem.Path)) return "普通文件 / 无运行环境";

        // 资源管理器直连的盘符或普通文件夹排在大类判定之前
        if (_selectedItem.Id.StartsWith("drive_", StringComparison.OrdinalIgnoreCase)) return "普通资料目录";

        // This check precedes all keyword matches, so it decides the label for every SAFE item
        // that is not a file or drive entry.
        if (_selectedItem.RiskLevel == "SAFE") return "临时垃圾 / 运行日志与碎片 (可粉碎)";
        if (_selectedItem.Id.Contains("huggingface") || _selectedItem.Id.Contains("ollama") || _selectedItem.Id.Contains("torch")) return "AI生态 / 大模型权重与分词器";
        if (_selectedItem.Id.Contains("docker") || _selectedItem.Id.Contains("wsl")) return "虚拟化容器 / 虚拟磁盘镜像(VHDX)";
        if (_selectedItem.Id.Contains("npm") || _selectedItem.Id.Contains("pip") || _selectedItem.Id.Contains("gradle")) return "开发依赖 / 全局包管理与编译缓存";
        if (_selectedItem.Id.Contains("wechat") || _selectedItem.Id.Contains("qq")) return "社交通讯 / 聊天多媒体与文档转储";
        if (_selectedItem.Id.Contains("hibernate")) return "系统底层 / 快速启动与休眠内存镜像";
        if (_selectedItem.Id.Contains("winsxs")) return "系统镜像 / Windows更新与冗余组件库";
        if (_selectedItem.RiskLevel == "CRITICAL") return "系统核心 / Windows关键运行库 (受保护)";

        return _selectedItem.Owner + " 资料目录";
    }

    /// <summary>
    /// Uses the same first-match ordering as the category. IsRelocated is tested after the file,
    /// OPEN_EXPLORER, SAFE, hibernate, winsxs and CRITICAL checks, so any of those take priority
    /// over the relocated text.
    /// </summary>
    private string GetItemRecommendation()
    {
        if (_currentMode == "WHALE")
        {
            if (_selectedBigFile == null) return "按需排查处置";
            if (_selectedBigFile.IsDuplicate) return "一键移至回收站 (发现重复副本)";
            return "移至回收站或迁移归档至从盘";
        }

        if (_selectedItem == null) return "按需治理";
        if (File.Exists(_selectedItem.Path)) return "选择目标文件夹并校验后移动";
        if (_selectedItem.RecommendedAction == "OPEN_EXPLORER") return "在资源管理器中查看目录";
        if (_selectedItem.RiskLevel == "SAFE") return "立即一键安全粉碎 (零副作用)";
        if (_selectedItem.Id.Contains("hibernate")) return "精简为极简模式 (官方标准立省50%)";
        if (_selectedItem.Id.Contains("winsxs")) return "执行 DISM 深度镜像重置清理";
        if (_selectedItem.RiskLevel == "CRITICAL") return "系统关键依赖，严禁直接破坏";
        if (_selectedItem.IsRelocated)
        {
            // The null check decides between the message naming the real location and the generic
            // wording.
            string physicalTarget = GetPhysicalTargetPath(_selectedItem.Path);
            return physicalTarget != null
                ? $"C 盘仅保留 Junction 入口，实体数据位于 {physicalTarget}"
                : "C 盘仅保留 Junction 入口，实体数据已在目标盘";
        }
        return "无损软链接搬迁至高速从盘 (极力推荐)";
    }

    /// <summary>
    /// Unlike the two helpers above, this one tests IsRelocated before everything else in DISK
    /// mode. A relocated item therefore always shows the linked grade in green, whatever its risk
    /// level.
    /// </summary>
    private (string Text, Color Color) GetItemSafetyGrade()
    {
        if (_currentMode == "WHALE")
        {
            if (_selectedBigFile == null) return ("B级·常规", C_APPLE_AMBER);
            if (!_selectedBigFile.IsDuplicate) return ("B级·按需归档", C_APPLE_AMBER);
            return ("A级·冗余清理", C_APPLE_GREEN);
        }

        if (_selectedItem == null) return ("A级·常规", C_APPLE_AMBER);
        if (_selectedItem.IsRelocated) return ("已搬迁 · 链接生效", C_APPLE_GREEN);
        if (File.Exists(_selectedItem.Path)) return ("普通文件·可移动", C_APPLE_BLUE);
        if (_selectedItem.RecommendedAction == "OPEN_EXPLORER") return ("普通目录·先查看", C_APPLE_BLUE);
        if (_selectedItem.RiskLevel == "SAFE") return ("S级·绿色安全清理", C_APPLE_GREEN);
        if (_selectedItem.Id.Contains("hibernate")) return ("B级·官方安全缩容", Color.FromArgb(14, 165, 233));
        if (_selectedItem.Id.Contains("winsxs")) return ("B级·系统镜像重置", Color.FromArgb(168, 85, 247));
        if (_selectedItem.RiskLevel == "CRITICAL") return ("高危保护·严禁破坏", C_APPLE_RED);

        return ("可搬迁 · 需确认", C_APPLE_AMBER);
    }

    /// <summary>
    /// Sizes use one decimal, so a SizeGB of 12.345 reads "12.3". Relocated items report about zero
    /// on C, with the size attributed to the target drive.
    /// </summary>
    private string GetItemSpaceBenefit()
    {
        if (_currentMode == "WHALE")
        {
            if (_selectedBigFile == null) return "释放 -- GB";
            return $"立即腾出 {_selectedBigFile.SizeFormatted}";
        }

        if (_selectedItem == null) return "释放 -- GB";
        if (_selectedItem.IsRelocated) return $"C盘实体占用约 0 · {_selectedItem.SizeGB:0.0} GB 数据位于目标盘";
        // The percentage is labelled with the current source drive letter, so the text follows
        // SwitchToDrive.
        return $"立释 {_selectedItem.SizeGB:0.0} GB (占 {_currentSourceDrive} 盘已用 {_selectedItem.PctOfUsed:0.0}%)";
    }

    /// <summary>
    /// Order: relocated, plain file, OPEN_EXPLORER (the Description is returned unchanged), a
    /// non-empty Description with an optional note, and otherwise a generic message.
    /// </summary>
    private string GetItemExpertRationale()
    {
        if (_currentMode == "WHALE")
        {
            if (_selectedBigFile == null) return "暂无排查诊断数据。";
            if (_selectedBigFile.IsDuplicate)
                return $"检测到系统中存在完全一致的重复冗余副本。单份占用即达 {_selectedBigFile.SizeFormatted}，清理副本即可释放巨额空间且不影响原文件使用。";
            return $"该文件体积高达 {_selectedBigFile.SizeFormatted}，归属于【{_selectedBigFile.CategoryName}】。长期闲置极易悄然挤占系统盘，若为历史下载包或已消费视频，建议移至回收站。";
        }

        if (_selectedItem == null) return "请在左侧目录树选择项目以查看专家深度技术诊断与推荐治理动作。";

        if (_selectedItem.IsRelocated)
        {
            // The ?? supplies a generic target-disk wording when no physical path is returned.
            string physicalTarget = GetPhysicalTargetPath(_selectedItem.Path) ?? "目标磁盘";
            return $"实体文件只保存在 {physicalTarget}。C 盘显示的原路径是 Junction 入口，资源管理器会沿入口显示同一批文件和相同容量，并非第二份副本。";
        }

        if (File.Exists(_selectedItem.Path))
            return "这是普通文件。选择目标文件夹后会复制并校验内容，再删除源文件；不会创建软链接或修改运行环境。";

        if (_selectedItem.RecommendedAction == "OPEN_EXPLORER")
            return _selectedItem.Description;

        if (!string.IsNullOrEmpty(_selectedItem.Description))
        {
            // Only CAUTION items get the note about copying, checking and linking; other risk
            // levels get the Description alone.
            string compatNote = _selectedItem.RiskLevel == "CAUTION"
                ? " 搬迁时先复制并核对文件，再建立目录链接；原路径继续可用。"
                : "";
            return _selectedItem.Description + compatNote;
        }

        return "该目录为系统应用高占用数据。推荐使用软链接无损搬迁至 D 盘或从盘。";
    }

    /// <summary>
    /// Paints the drive usage card and the four largest items. Its figures come from the _drive*
    /// fields that RefreshDrivesStatus fills, so it shows whatever those fields hold until that
    /// method has run for the current drive.
    /// </summary>
    private void DrawHealthDashboard(Graphics g)
    {
        const int leftX = 20;
        const int maxWidth = 380;
        DrawText(g, _currentSourceDrive + " 盘概况", 11, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(leftX, 18, maxWidth, 24));
        var healthCard = new Rectangle(leftX, 52, maxWidth, 96);
        FillRound(g, healthCard, 10, Color.FromArgb(10, 255, 255, 255), Color.FromArgb(16, 255, 255, 255));

        DrawText(g, $"已用 {_driveUsedGB:0.0} GB / {_driveTotalGB:0.0} GB", 9.5f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(leftX + 16, healthCard.Y + 14, maxWidth - 32, 20));
        DrawText(g, $"剩 {_driveFreeGB:0.0} GB（{_driveFreePct:0}%）", 9, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextSecondary, new Rectangle(leftX + 16, healthCard.Y + 36, maxWidth - 32, 18));

        var bar = new Rectangle(leftX + 16, healthCard.Y + 62, maxWidth - 32, 6);
        FillRound(g, bar, 3, Color.FromArgb(22, 255, 255, 255));
        // Width is proportional to the used percentage clamped to 0..1, with at least 6 px so a
        // near-empty drive still shows a dot. For example, the bar is 380 - 32 = 348 px wide, so
        // 62.5% used gives 217 px.
        int usedW = Math.Max(6, (int)(bar.Width * Math.Clamp(_driveUsedPct / 100.0, 0.0, 1.0)));
        // The fill turns Rose once free space is 15% or less.
        FillRound(g, new Rectangle(bar.X, bar.Y, usedW, 6), 3, _driveFreePct > 15 ? Accent : ZenithGlassCapsuleRenderer.Rose);

        // Above 25% free reads as ample and is drawn in Emerald. Above 10% reads as tight, and
        // anything lower says nearly full; both of these are drawn in Amber.
        string suggestion = _driveFreePct > 25 ? "空间充足" : _driveFreePct > 10 ? "有点紧，可以腾一腾" : "快满了，建议尽快清理";
        DrawText(g, suggestion, 8.5f, FontStyle.Regular, _driveFreePct > 25 ? ZenithGlassCapsuleRenderer.Emerald : ZenithGlassCapsuleRenderer.Amber, new Rectangle(leftX + 16, healthCard.Y + 72, maxWidth - 32, 18));

        DrawText(g, "占用最多的", 9.5f, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(leftX, 166, maxWidth, 20));
        // With fewer than four items, fewer rows are drawn; rows are spaced 52 px apart starting
        // at y 192.
        var topItems = _items.OrderByDescending(i => i.SizeGB).Take(4).ToList();
        int y = 192;
        for (int i = 0; i < topItems.Count; i++)
        {
            var item = topItems[i];
            var row = new Rectangle(leftX, y + i * 52, maxWidth, 46);
            FillRound(g, row, 10, Color.FromArgb(8, 255, 255, 255), Color.FromArgb(14, 255, 255, 255));
            GeniusIcons.Draw(g, IconKeyFor(item.Icon), new RectangleF(row.X + 14, row.Y + 15, 16, 16), ZenithGlassCapsuleRenderer.TextSecondary);
            DrawText(g, item.Name, 9.5f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(row.X + 42, row.Y + 5, maxWidth - 130, 20));
            DrawText(g, item.Badge, 8.5f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextMuted, new Rectangle(row.X + 42, row.Y + 24, maxWidth - 130, 18));
            DrawText(g, FormatSize(item.SizeGB), 9.5f, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(row.Right - 90, row.Y, 76, row.Height), TextFormatFlags.Right);
        }
    }

    /// <summary>
    /// Rebuilds _driveCards from ready fixed and removable drives, converting bytes to GB by
    /// dividing by 2^30 and rounding to 0.1. A drive that throws while being read is logged and
    /// skipped. If the source drive is not found, the dashboard fields keep their previous values.
    /// </summary>
    private void RefreshDrivesStatus()
    {
        _driveCards.Clear();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady || (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)) continue;

                // "C:\" becomes "C".
                string letter = drive.Name.TrimEnd('\\').TrimEnd(':');
                double total = Math.Round(drive.TotalSize / 1_073_741_824.0, 1);
                double free = Math.Round(drive.AvailableFreeSpace / 1_073_741_824.0, 1);
                // Used space is computed from the already rounded values, so a total of 476.9 and
                // free space of 120.3 give 356.6.
                double used = Math.Round(total - free, 1);
                double usedPct = total > 0 ? Math.Round(used / total * 100, 1) : 0;
                string label = letter.Equals("C", StringComparison.OrdinalIgnoreCase) ? "系统盘" : string.IsNullOrEmpty(drive.VolumeLabel) ? "资料盘" : drive.VolumeLabel;

                _driveCards.Add(new DriveCardInfo { Letter = letter, Label = label, TotalGB = total, FreeGB = free, UsedGB = used, UsedPct = usedPct });

                if (letter.Equals(_currentSourceDrive, StringComparison.OrdinalIgnoreCase))
                {
                    _driveTotalGB = total;
                    _driveFreeGB = free;
                    _driveUsedGB = used;
                    _driveUsedPct = usedPct;
                    // Free percent is derived from used percent rather than free/total, so the two
                    // always add up to 100.
                    _driveFreePct = 100.0 - usedPct;
                }
            }
            catch (Exception ex)
            {
                AppendLog("[磁盘] 跳过暂时不可读取的 " + drive.Name + ": " + ex.Message);
            }
        }

        // The previous choice is remembered so it survives the rebuild. It is matched by its first
        // two characters (e.g. "E:") because the free-space part of the text can change.
        string? previousTarget = _cboTargetDrive.SelectedItem?.ToString();
        _cboTargetDrive.Items.Clear();
        foreach (var card in _driveCards)
        {
            // The source drive is left out so it can never be offered as its own target.
            if (!card.Letter.Equals(_currentSourceDrive, StringComparison.OrdinalIgnoreCase))
            {
                _cboTargetDrive.Items.Add($"{card.Letter}: 盘 [{card.Label}] (余 {card.FreeGB:0.0}G)");
            }
        }
        // FirstOrDefault with a default of -1 yields -1 when no entry matches, and the first entry
        // is selected instead.
        int preferredIndex = previousTarget == null
            ? -1
            : Enumerable.Range(0, _cboTargetDrive.Items.Count)
                .FirstOrDefault(i => _cboTargetDrive.Items[i]?.ToString()?.StartsWith(previousTarget[..2], StringComparison.OrdinalIgnoreCase) == true, -1);
        // An empty list leaves nothing selected, and UpdateCustomTargetDirPreview then uses its
        // fallback drive.
        if (_cboTargetDrive.Items.Count > 0) _cboTargetDrive.SelectedIndex = preferredIndex >= 0 ? preferredIndex : 0;

        UpdateCustomTargetDirPreview();
    }

    /// <summary>
    /// Builds the suggested folder as "&lt;letter&gt;:\PrireNor_Relocated\&lt;name&gt;". The letter
    /// comes from the combo entry when it starts with "X:". With no combo selection it comes from
    /// the first non-source drive card, and otherwise it is "D". A selected entry without that form
    /// also leaves "D".
    /// </summary>
    private void UpdateCustomTargetDirPreview()
    {
        string tLetter = "D";
        if (_cboTargetDrive.SelectedItem != null)
        {
            string drv = _cboTargetDrive.SelectedItem.ToString() ?? "";
            if (drv.Length >= 2 && drv[1] == ':') tLetter = drv[..1];
        }
        else
        {
            var fallback = _driveCards.FirstOrDefault(c => !c.Letter.Equals(_currentSourceDrive, StringComparison.OrdinalIgnoreCase));
            if (fallback != null) tLetter = fallback.Letter;
        }

        string folderName = "NovaDiskData";
        if (_selectedItem != null)
        {
            if (!string.IsNullOrEmpty(_selectedItem.Path))
            {
                // Trimming the trailing backslash lets GetFileName return the last folder, e.g.
                // "...\npm-cache\" gives "npm-cache".
                folderName = Path.GetFileName(_selectedItem.Path.TrimEnd('\\'));
                // When the path has no last segment, the Id is used with its prefixes stripped, so
                // "dyn_cache" becomes "cache".
                if (string.IsNullOrEmpty(folderName)) folderName = _selectedItem.Id.Replace("dyn_", "").Replace("drive_", "").Replace("parent_", "");
            }
            else
            {
                folderName = _selectedItem.Id.Replace("dyn_", "").Replace("drive_", "").Replace("parent_", "");
            }
        }
        _txtCustomTargetDir.Text = $@"{tLetter}:\PrireNor_Relocated\{folderName}";
    }

    /// <summary>
    /// "e:\" is normalised to "E". Selecting the same drive (ignoring case) returns at once without
    /// clearing anything or restarting a scan. State is reset before RefreshDrivesStatus, so the
    /// new source is excluded from the targets and fills the dashboard fields. The layout, repaint
    /// and scan run after that.
    /// </summary>
    public void SwitchToDrive(string driveLetter)
    {
        if (string.IsNullOrWhiteSpace(driveLetter)) return;
        driveLetter = driveLetter.TrimEnd(':', '\\').ToUpperInvariant();
        if (_currentSourceDrive.Equals(driveLetter, StringComparison.OrdinalIgnoreCase)) return;

        _currentSourceDrive = driveLetter;
        // The sequence counter is bumped before the lists are cleared and the new scan starts.
        _scanSequenceId++;
        _selectedItem = null;
        _selectedBigFile = null;
        _items.Clear();
        _bigFiles.Clear();
        // The reclaim bucket is emptied along with the items and big files, so nothing from the
        // previous drive stays selected or queued.
        _reclaimBucket.Clear();

        RefreshDrivesStatus();
        ComputeTreemapLayout();
        Invalidate();
        StartInitialScanAsync();
    }
}
