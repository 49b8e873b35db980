/*
 * Handles navigation between the capsule home and the detailed disk views, starts scans and routes
 * clicks. Clicks and hovers on the capsule home are hit-tested against rectangles held in shared
 * fields. Each hit either switches view with a nav key, sets a filter, starts a scan or shows a
 * short toast. StartInitialScanAsync runs the folder scan and the big-file scan together and drops
 * its own completion once a newer scan has begun, while ComputeCapsuleStats derives the home-page
 * totals from _items and _bigFiles.
 */
using System.Diagnostics;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

public partial class NovaDiskWindow : Form
{
    // Apple 视觉规范色：统一取胶囊渲染器的同一套常量
    private static readonly Color C_APPLE_BLUE = ZenithGlassCapsuleRenderer.Sky;
    private static readonly Color C_APPLE_GREEN = ZenithGlassCapsuleRenderer.Emerald;
    private static readonly Color C_APPLE_RED = ZenithGlassCapsuleRenderer.Rose;
    private static readonly Color C_APPLE_TEXT_MUTED = ZenithGlassCapsuleRenderer.TextMuted;
    private static readonly Color C_PANEL = ZenithGlassCapsuleRenderer.PanelFill;

    // 旧版自定义控件视图（InitializeCustomComponentView）沿用的名字：就是右侧面板上的同一批按钮
    private const int macLeftPad = 16;
    private const int headerBtnY = (HEADER_HEIGHT - 26) / 2;
    /// <summary>
    /// These read-only aliases return the right-panel buttons themselves, so both names refer to
    /// the same controls.
    /// </summary>
    private AppleGlassButton _btnApply => _btnPrimaryAction;
    private AppleGlassButton _btnBrowseTargetDir => _btnBrowseTarget;
    private AppleGlassButton _btnPreflight => _btnPreflightTest;
    private AppleGlassButton _btnInspect => _btnOpenExplorer;
    private AppleGlassButton? _btnCenterScanMode;

    /// <summary>按目录层级分好组的扫描结果（ScanRealDiskAsync 写入）。</summary>
    private List<NovaDiskItem> _physicalFolderMetrics = new();
    /// <summary>搬家记录（novadisk_moves.json），后台复查时刷新。</summary>
    private List<NovaRecords.Entry> _historyList = new();
    private bool _rightPanelVisible => _panelRight?.Visible == true;

    /// <summary>从胶囊首页进入详细视图：TREE / TREEMAP / WHALE 或侧栏的专项导航；null 等于 TREE。</summary>
    public void SwitchToDetailedDiskView(string? nav)
    {
        if (_panelRight != null) _panelRight.Visible = true;
        if (_txtSearch != null) _txtSearch.Visible = true;
        // Only WHALE gets its own mode; any other key, including null mapped to TREE, goes to disk
        // mode with that key.
        if (nav == "WHALE") SwitchToWhaleMode();
        else SwitchToDiskMode(nav ?? "TREE");
    }

    /// <summary>回到胶囊首页（空间管家总览）。</summary>
    public void SwitchToCapsuleHome()
    {
        _currentMode = "CAPSULE";
        _currentNav = "CAPSULE";
        // Clearing the hover key keeps a stale highlight from showing when the home page is drawn
        // again.
        _hoveredCapsuleElement = "";
        if (_panelRight != null) _panelRight.Visible = false;
        if (_txtSearch != null) _txtSearch.Visible = false;
        Invalidate();
    }

    private void GoBackToSpaceManager() => SwitchToCapsuleHome();

    /// <summary>扫描当前盘：目录（知识库 + 逐个文件夹）和大文件同时进行，两样都完成才结束。</summary>
    public async Task StartInitialScanAsync()
    {
        // Each call takes a new sequence number, and only the call whose number is still current
        // when both scans end may update the shared state.
        var scanSeq = ++_scanSequenceId;
        // The drive is captured up front, so switching drives in the middle of a scan does not
        // change what this scan reads.
        var drive = _currentSourceDrive;
        _isScanning = true;
        _currentScanningPath = "正在准备扫描…";
        RefreshDrivesStatus();
        AppendLog($"[{DateTime.Now:HH:mm:ss}] [扫描] 开始扫描 {drive} 盘…");
        Invalidate();

        // The folder scan runs on a thread-pool thread while the big-file scan runs alongside it;
        // the method resumes only after both have finished.
        await Task.WhenAll(Task.Run(() => RunDiskScan(drive, scanSeq)), ScanBigFilesAsync());

        // A disposed window or a newer scan means these results are stale, so the flags and layout
        // are left to the newer call.
        if (IsDisposed || scanSeq != _scanSequenceId) return;
        _isScanning = false;
        _hasScanned = true;
        RefreshDrivesStatus();
        ComputeTreemapLayout();
        Invalidate();
    }

    private void RunPreflightTest() => _ = ExecutePreflightTestAsync();

    /// <summary>右侧面板各按钮的统一入口：按当前选中的目录 / 大文件执行 action。</summary>
    private void DispatchActionByContext(NovaDiskItem? item, BigFileItem? bigFile, string action)
    {
        switch (action)
        {
            case "ACTION_PRIMARY":
                _ = ExecutePrimaryActionAsync();
                break;
            case "ACTION_ADD_TO_BUCKET":
                // With no folder item the action does nothing; otherwise the item is checked and
                // its Id added to the bottom batch list.
                if (item == null) return;
                item.IsChecked = true;
                _reclaimBucket.Add(item.Id);
                AppendLog($"[暂存箱] 已将【{item.Name}】({item.SizeGB:0.0} GB) 加入底部批量处理清单");
                Invalidate();
                break;
            case "ACTION_OPEN_EXPLORER":
                string path = item?.Path ?? bigFile?.Path ?? "";
                // 已搬走的目录打开它真正的存放位置
                if (item?.IsRelocated == true) path = GetPhysicalTargetPath(path) ?? path;
                if (string.IsNullOrEmpty(path)) return;
                try
                {
                    // For a file, /select opens its folder with the file highlighted; for a
                    // folder, the path itself is opened. Paths are quoted so that spaces survive.
                    Process.Start(new ProcessStartInfo("explorer.exe", File.Exists(path) ? $"/select,\"{path}\"" : $"\"{path}\"") { UseShellExecute = true });
                }
                catch (Exception ex) { AppendLog("[错误] 打开资源管理器失败：" + ex.Message); }
                break;
            case "ACTION_DANGEROUS_DELETE":
                _ = ExecuteDeleteUnusedAsync();
                break;
        }
    }

    /// <summary>后台复查后刷新右侧详情（选中项的大小、搬迁状态可能变了）。</summary>
    private void RefreshRightPanelContent()
    {
        if (_selectedItem != null) SelectItem(_selectedItem);
        else if (_selectedBigFile != null) SelectBigFile(_selectedBigFile);
        else UpdateRightPanelLayout();
    }

    /// <summary>
    /// 胶囊首页的数字：可直接清理、可搬走、其中的临时缓存 / 安装包 / 日志，以及专项整理四格
    /// （微信 QQ、下载与桌面里的大文件、已装软件数据、AI 开发环境），单位 GB。
    /// </summary>
    private void ComputeCapsuleStats(out double safeCleanGB, out double relocateGB, out double tempCacheGB, out double installerGB,
        out double logsGB, out double wechatGB, out double downloadsGB, out double appsGB, out double aiGB)
    {
        // Parents with children count through their children, childless items count as themselves,
        // and Distinct stops an item reached twice from being summed twice.
        var leaves = _items.SelectMany(i => i.Children.Count > 0 ? i.Children : new List<NovaDiskItem> { i }).Distinct().ToList();
        // The Id match is case-sensitive, while the path match ignores case.
        bool Has(NovaDiskItem i, params string[] keys) => keys.Any(k => i.Id.Contains(k) || i.Path.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
        var safe = leaves.Where(i => i.RiskLevel == "SAFE").ToList();
        // An item counts as movable only if it is a caution item, is not yet relocated and has a
        // junction relocation as its recommended action.
        var movable = leaves.Where(i => i.RiskLevel == "CAUTION" && !i.IsRelocated && i.RecommendedAction == "RELOCATE_JUNCTION").ToList();

        safeCleanGB = safe.Sum(i => i.SizeGB);
        relocateGB = movable.Sum(i => i.SizeGB);
        logsGB = safe.Where(i => Has(i, "log", "dump", "crash", "wer")).Sum(i => i.SizeGB);
        // Temp cache is whatever safe size is not matched as logs; for example, 5.0 GB safe with
        // 1.2 GB of logs gives 3.8 GB.
        tempCacheGB = safeCleanGB - logsGB;
        installerGB = _bigFiles.Where(f => f.Category == "INSTALLER").Sum(f => f.SizeGB);
        wechatGB = leaves.Where(i => Has(i, "wechat", "qq", "WeChat Files", "Tencent Files")).Sum(i => i.SizeGB);
        downloadsGB = _bigFiles.Where(f => f.Path.IndexOf("Downloads", StringComparison.OrdinalIgnoreCase) >= 0 || f.Path.IndexOf("Desktop", StringComparison.OrdinalIgnoreCase) >= 0).Sum(f => f.SizeGB);
        // The apps total is the movable items whose Id starts with dyn_.
        appsGB = movable.Where(i => i.Id.StartsWith("dyn_")).Sum(i => i.SizeGB);
        aiGB = leaves.Where(i => Has(i, "conda", "docker", "pip", "npm", "huggingface", "ollama", "torch")).Sum(i => i.SizeGB);
    }

    private void ShowCapsuleToast(string message)
    {
        _toastMessage = message;
        // 40 ms 一帧，约 3 秒后自动消失
        _toastTicks = 75;
        Invalidate();
    }

    private void HandleCapsuleMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        var pt = e.Location;
        foreach (var pill in _capsuleDrivePills)
        {
            if (!pill.Rect.Contains(pt)) continue;
            // 切到别的盘会自己开始扫描；点当前盘就重新扫描
            if (pill.Letter.Equals(_currentSourceDrive, StringComparison.OrdinalIgnoreCase)) _ = StartInitialScanAsync();
            else SwitchToDrive(pill.Letter);
            return;
        }
        if (_btnCapsuleRefreshRect.Contains(pt) || _btnStartInitialScanRect.Contains(pt))
        {
            // A second click during a scan is ignored instead of starting an overlapping scan.
            if (!_isScanning) _ = StartInitialScanAsync();
            return;
        }
        if (_btnCapsuleCleanRect.Contains(pt))
        {
            // Until a scan has finished there is nothing to select, so a toast says whether to
            // wait or to scan first.
            if (!_hasScanned) { ShowCapsuleToast(_isScanning ? "正在扫描，完成后再点一次" : "先扫描一下，看看有哪些可以清理"); return; }
            var safeLeaves = _items.SelectMany(i => i.Children.Count > 0 ? i.Children : new List<NovaDiskItem> { i })
                .Where(i => i.RiskLevel == "SAFE" && i.RecommendedAction != "GROUP" && i.RecommendedAction != "PROTECTED").ToList();
            if (safeLeaves.Count == 0) { ShowCapsuleToast("没有发现可以直接清理的缓存"); return; }
            // Each safe leaf is checked and queued, and then the tree view opens filtered to safe
            // items before the countdown starts.
            foreach (var i in safeLeaves) { i.IsChecked = true; _reclaimBucket.Add(i.Id); }
            // 清理走批量清单：5 秒内可以撤回
            SwitchToDetailedDiskView("TREE");
            SetFilter("safe");
            StartReclaimCountdown();
            _hasCleanedCapsule = true;
            return;
        }
        if (_btnCapsuleMigrateRect.Contains(pt) || _capsuleSymlinkRect.Contains(pt))
        {
            SwitchToDetailedDiskView("TREE");
            SetFilter("caution");
            ShowCapsuleToast("选一个文件夹，在右侧选好目标盘再搬");
            return;
        }
        if (_capsuleSafeCleanRect.Contains(pt)) { SwitchToDetailedDiskView("TREE"); SetFilter("safe"); return; }
        if (_btnSwitchToDetailedTreeRect.Contains(pt)) { SwitchToDetailedDiskView("TREE"); return; }
        if (_bentoWechatRect.Contains(pt)) { SwitchToDetailedDiskView("WECHAT"); return; }
        if (_bentoAppsRect.Contains(pt)) { SwitchToDetailedDiskView("USERDATA"); return; }
        if (_bentoDownloadsRect.Contains(pt)) { SwitchToDetailedDiskView("WHALE"); return; }
        if (_bentoAiRect.Contains(pt)) { SwitchToDetailedDiskView("DEVENV"); return; }
    }

    private void HandleCapsuleMouseMove(MouseEventArgs e)
    {
        var pt = e.Location;
        // The tests run in order and the first hit wins, so the minimise and close buttons take
        // precedence over anything beneath them.
        string hovered =
            _minBtnRect.Contains(pt) ? "MIN" :
            _closeBtnRect.Contains(pt) ? "CLOSE" :
            _btnCapsuleRefreshRect.Contains(pt) ? "REFRESH" :
            _capsuleDrivePills.FirstOrDefault(p => p.Rect.Contains(pt)) is { Letter: not null } pill ? "DRIVE_" + pill.Letter :
            _btnStartInitialScanRect.Contains(pt) ? "START_SCAN" :
            _btnCapsuleCleanRect.Contains(pt) ? "BTN_CLEAN" :
            _btnCapsuleMigrateRect.Contains(pt) ? "BTN_MIGRATE" :
            _capsuleSafeCleanRect.Contains(pt) ? "CARD_CLEAN" :
            _capsuleSymlinkRect.Contains(pt) ? "CARD_MIGRATE" :
            _capsuleOrbCardRect.Contains(pt) ? "ORB_CARD" :
            _btnSwitchToDetailedTreeRect.Contains(pt) ? "LINK_TREE" :
            _bentoWechatRect.Contains(pt) ? "BENTO_WECHAT" :
            _bentoAppsRect.Contains(pt) ? "BENTO_APPS" :
            _bentoDownloadsRect.Contains(pt) ? "BENTO_DOWNLOADS" :
            _bentoAiRect.Contains(pt) ? "BENTO_AI" : "";
        // Empty space and the orb card keep the default cursor; every other hit shows the hand.
        Cursor = hovered is "" or "ORB_CARD" ? Cursors.Default : Cursors.Hand;
        // Repainting happens only when the hovered element changes, not on every mouse move.
        if (hovered == _hoveredCapsuleElement) return;
        _hoveredCapsuleElement = hovered;
        Invalidate();
    }
}
