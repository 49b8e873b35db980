/*
 * Paints the big-file list, the scanning radar and the bottom batch-reclaim bar, and turns wheel,
 * click, double-click and move events into scrolling, view and filter changes, treemap drill-down,
 * selection, checkbox toggles and context menus. Painting and hit-testing share the same state:
 * item Bounds kept in content coordinates and shifted up by _scrollOffsetY, the mode string
 * ("CAPSULE", "DISK", "WHALE"), the center view type and the filters. Handlers change that state
 * and then call ComputeTreemapLayout and/or Invalidate so the next paint and hit-test agree.
 * Execute starts a five-second timer countdown that ends in ExecuteBatchReclaimAsync unless undo
 * stops it first.
 */
using System.IO;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

public partial class NovaDiskWindow : Form
{
    /// <summary>
    /// Draws the stats line and one capsule per big file passing _currentWhaleFilter; the filter
    /// switch below must stay identical to the one in OnMouseDown, or clicks would land on rows
    /// other than the drawn ones. Any filter value not listed shows every file.
    /// </summary>
    private void DrawWhaleHunterView(Graphics g)
    {
        // The clip is narrowed to the content area so rows scrolled partly out of view do not
        // paint over the header or the reclaim bar; it is restored at the end.
        Region oldClip = g.Clip;
        g.SetClip(_treemapRect);

        // The stats line sits at a fixed Y of 62 and is at most 480 px wide.
        var statsRect = new Rectangle(_treemapRect.X, 62, Math.Min(480, _treemapRect.Width), 26);
        DrawText(g, $"大文件 {_bigFiles.Count} 个 · 共 {_totalWhaleGb:0.0} GB", 10.5f, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextPrimary, statsRect, TextFormatFlags.Left);
        
        List<BigFileItem> filtered = _currentWhaleFilter switch
        {
            "video" => _bigFiles.Where(f => f.Category == "VIDEO").ToList(),
            "archive" => _bigFiles.Where(f => f.Category == "ARCHIVE").ToList(),
            "installer" => _bigFiles.Where(f => f.Category == "INSTALLER").ToList(),
            "duplicate" => _bigFiles.Where(f => f.IsDuplicate).ToList(),
            _ => _bigFiles.ToList(),
        };

        foreach (var bf in filtered)
        {
            // Bounds are in content coordinates; subtracting the scroll offset gives screen
            // position, e.g. Bounds.Y 500 with offset 300 draws at Y 200.
            var screenRect = new Rectangle(bf.Bounds.X, bf.Bounds.Y - _scrollOffsetY, bf.Bounds.Width, bf.Bounds.Height);
            // Only rows entirely above or below the viewport are skipped; partly visible rows are
            // drawn and trimmed by the clip.
            if (screenRect.Bottom < _treemapRect.Top || screenRect.Top > _treemapRect.Bottom) continue;

            bool isSelected = bf == _selectedBigFile;
            bool isHovered = bf == _hoveredBigFile;

            // A selected row gets the Sky tint; selected and hovered rows both get the highlight
            // flag.
            ZenithGlassCapsuleRenderer.DrawGlassCapsule(
                g, screenRect, isSelected ? ZenithGlassCapsuleRenderer.Sky : null, isSelected || isHovered, 8);

            // 图标
            GeniusIcons.Draw(g, bf.Category == "VIDEO" ? "play" : (bf.Category == "ARCHIVE" ? "box" : "doc"), 
                new RectangleF(screenRect.X + 12, screenRect.Y + (screenRect.Height - 16) / 2f, 16, 16),
                isSelected ? Color.White : ZenithGlassCapsuleRenderer.TextSecondary, 1.5f);

            // The name starts 38 px in, after the 16 px icon placed at X+12, and stops 140 px
            // short of the right edge to leave room for the size text.
            DrawText(g, bf.Name, 9.5f, isSelected ? FontStyle.Bold : FontStyle.Regular, isSelected ? Color.White : ZenithGlassCapsuleRenderer.TextPrimary,
                     new Rectangle(screenRect.X + 38, screenRect.Y, screenRect.Width - 140, screenRect.Height), TextFormatFlags.Left);

            // Font and brush are created per row and disposed at the end of each loop pass by the
            // using declarations.
            using var font = ZenithFontManager.Create(9f, FontStyle.Bold);
            using var brush = new SolidBrush(isSelected ? ZenithGlassCapsuleRenderer.Sky : ZenithGlassCapsuleRenderer.TextPrimary);
            var sf = new StringFormat { Alignment = StringAlignment.Far };
            // The size is right-aligned in an 80 px box ending 10 px before the capsule's right
            // edge.
            g.DrawString(bf.SizeFormatted, font, brush, new Rectangle(screenRect.Right - 90, screenRect.Y + 11, 80, 20), sf);
        }

        g.Clip = oldClip;
    }

    /// <summary>
    /// Draws two concentric rings, a 45-degree gradient wedge positioned by _radarAngle, and two
    /// centered text lines with the drive and the path being scanned.
    /// </summary>
    private void DrawScanningRadar(Graphics g)
    {
        Region oldClip = g.Clip;
        g.SetClip(_treemapRect);

        int cx = _treemapRect.X + _treemapRect.Width / 2;
        // The center is raised 20 px so the text lines under the rings still fit.
        int cy = _treemapRect.Y + _treemapRect.Height / 2 - 20;
        // Radius is a third of the shorter side, capped at 120; a 600×300 area gives min(120, 100)
        // = 100.
        int radius = Math.Min(120, Math.Min(_treemapRect.Width, _treemapRect.Height) / 3);

        // 绘制雷达背景圈
        using (var ringPen = new Pen(Color.FromArgb(36, 40, 50), 1))
        {
            g.DrawEllipse(ringPen, cx - radius, cy - radius, radius * 2, radius * 2);
            g.DrawEllipse(ringPen, cx - radius / 2, cy - radius / 2, radius, radius);
        }

        // 绘制径向扫荡高亮扇形
        using var sweepPath = new GraphicsPath();
        // The wedge spans from _radarAngle-45 to _radarAngle, so its leading edge is at
        // _radarAngle; GDI+ measures these angles clockwise from the positive X axis.
        sweepPath.AddPie(cx - radius, cy - radius, radius * 2, radius * 2, _radarAngle - 45, 45f);
        // The gradient runs from alpha 90 at the center to fully transparent at the rim, giving
        // the fading sweep.
        using var sweepBrush = new PathGradientBrush(sweepPath)
        {
            CenterColor = Color.FromArgb(90, C_APPLE_BLUE),
            SurroundColors = new[] { Color.FromArgb(0, C_APPLE_BLUE) }
        };
        g.FillPath(sweepBrush, sweepPath);

        // 绘制正在扫描的文字
        int textY = cy + radius + 15;
        using var fontMain = ZenithFontManager.Create(9.5f, FontStyle.Bold);
        using var brushText = new SolidBrush(C_APPLE_TEXT_PRIMARY);
        var sfMain = new StringFormat { Alignment = StringAlignment.Center };
        g.DrawString($"正在深度透视 {_currentSourceDrive} 盘空间结构...", fontMain, brushText, cx, textY, sfMain);

        using var fontSub = ZenithFontManager.Create(8f, FontStyle.Regular);
        using var brushSub = new SolidBrush(C_APPLE_TEXT_MUTED);
        // EllipsisPath trims the middle of a long path so its start and final segment stay
        // readable.
        var sfSub = new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisPath };
        // The path box is 400 px wide, centered on cx.
        g.DrawString(_currentScanningPath, fontSub, brushSub, new RectangleF(cx - 200, textY + 24, 400, 20), sfSub);

        g.Clip = oldClip;
    }

    /// <summary>
    /// Paints the bottom strip with a summary of the checked items and its buttons, in one of two
    /// states: countdown with undo, or idle with clear and execute.
    /// </summary>
    private void DrawReclaimBucket(Graphics g)
    {
        Rectangle r = _reclaimBucketRect;
        using (SolidBrush bgBrush = new(C_PANEL))
            g.FillRectangle(bgBrush, r);
        // The top hairline runs from X 0, not from r.X, across to the strip's right edge.
        using (Pen border = new(ZenithGlassCapsuleRenderer.Hairline))
            g.DrawLine(border, 0, r.Y, r.Right, r.Y);

        // This selection must match StartReclaimCountdown so the shown count and size equal what
        // will run; a parent checked together with two checked children counts as 2 items, not 3.
        var items = _items.Where(i => i.IsChecked && !i.Children.Any(c => c.IsChecked))
            .Concat(_items.SelectMany(i => i.Children).Where(c => c.IsChecked))
            .Distinct().ToList();

        // The total is rounded to one decimal before FormatSize: 0.44 GB rounds to 0.4, which is
        // below 1 and prints as 0.4×1024 = 409.6 → "410 MB".
        double totalGB = Math.Round(items.Sum(i => i.SizeGB), 1);

        int midY = r.Y + r.Height / 2;
        GeniusIcons.Draw(g, "box", new RectangleF(20, midY - 8, 16, 16), ZenithGlassCapsuleRenderer.TextSecondary, 1.5f);
        // The title is measured so the hint can start 14 px after it, whatever the font renders.
        int titleWidth = TextW("批量处理清单", 9.5f, FontStyle.Bold) + 4;
        DrawText(g, "批量处理清单", 9.5f, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextPrimary,
            new Rectangle(44, midY - 10, titleWidth, 20), TextFormatFlags.Left);
        string hint = items.Count == 0 ? "在列表里勾选要处理的文件夹" : $"已选 {items.Count} 项 · 预计腾出 {FormatSize(totalGB)}";
        DrawText(g, hint, 9f, FontStyle.Regular, items.Count == 0 ? ZenithGlassCapsuleRenderer.TextMuted : ZenithGlassCapsuleRenderer.Emerald,
            new Rectangle(44 + titleWidth + 14, midY - 10, 380, 20), TextFormatFlags.Left);

        // During the countdown only the message and undo button are drawn and the method returns
        // early, matching OnMouseDown, which then ignores clear and execute.
        if (_reclaimCountdownSeconds > 0)
        {
            DrawText(g, $"{_reclaimCountdownSeconds} 秒后开始执行，现在还可以撤回", 9f, FontStyle.Regular, ZenithGlassCapsuleRenderer.Amber,
                new Rectangle(_btnReclaimUndo.X - 290, midY - 10, 280, 20), TextFormatFlags.Right);
            // Hover highlight comes from _lastMousePos, which OnMouseMove records.
            ZenithGlassCapsuleRenderer.DrawPillButton(g, _btnReclaimUndo, "撤回", ZenithGlassCapsuleRenderer.Rose, _btnReclaimUndo.Contains(_lastMousePos), false, 9f);
            return;
        }

        // Clear appears only when something is checked; execute is always drawn, but grey and
        // never hover-lit when empty, and clicking it then only shows the warning in
        // StartReclaimCountdown.
        if (items.Count > 0)
            ZenithGlassCapsuleRenderer.DrawPillButton(g, _btnReclaimClear, "清空", Color.FromArgb(70, 80, 95), _btnReclaimClear.Contains(_lastMousePos), false, 9f);
        ZenithGlassCapsuleRenderer.DrawPillButton(g, _btnReclaimExecute, items.Count > 0 ? "执行（5 秒内可撤回）" : "执行", items.Count > 0 ? ZenithGlassCapsuleRenderer.Emerald : Color.FromArgb(70, 80, 95), items.Count > 0 && _btnReclaimExecute.Contains(_lastMousePos), false, 9f);
    }

    // 清理收益用「GB」显示；不足 1GB 的文件夹用 MB，避免全部显示成 0.0GB。
    private static string FormatSize(double gb) => gb >= 1 ? $"{gb:0.0} GB" : $"{Math.Max(0, gb * 1024):0} MB";

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Scrolling happens only when content overflows and the pointer is over the content area.
        if (_maxScrollY > 0 && _treemapRect.Contains(e.Location))
        {
            int step = 45;
            // Each notch moves a fixed 45 px whatever the Delta size, wheel-up lowering the
            // offset, clamped to [0, _maxScrollY]; offset 20 plus one wheel-up gives -25, clamped
            // to 0.
            _scrollOffsetY = Math.Clamp(_scrollOffsetY - (e.Delta > 0 ? step : -step), 0, _maxScrollY);
            Invalidate();
        }
    }

    /// <summary>
    /// Left-click checks run in priority order: window buttons, capsule mode (handled elsewhere in
    /// full), toolbar, breadcrumb, reclaim bar, sidebar, drive cards, then content. The first hit
    /// returns, so where rectangles overlap the earlier check wins.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            if (_closeBtnRect.Contains(e.Location)) { Close(); return; }
            if (_minBtnRect.Contains(e.Location)) { WindowState = FormWindowState.Minimized; return; }

            if (_currentMode == "CAPSULE") { HandleCapsuleMouseDown(e); return; }

            if (_btnReturnHomeRect.Contains(e.Location)) { GoBackToSpaceManager(); return; }
            // One click starts both the disk scan and the big-file scan, the disk scan first.
            if (_scanBtnRect.Contains(e.Location)) { ScanRealDiskAsync(); ScanBigFilesAsync(); return; }

            // Switching view resets scroll to the top and recomputes layout, since item Bounds
            // depend on the view.
            if (_btnViewTreeRect.Contains(e.Location)) { _centerViewType = "TREE"; _scrollOffsetY = 0; ComputeTreemapLayout(); Invalidate(); return; }
            if (_btnViewTreemapRect.Contains(e.Location)) { _centerViewType = "TREEMAP"; _scrollOffsetY = 0; ComputeTreemapLayout(); Invalidate(); return; }

            if (_btnFilterAllRect.Contains(e.Location)) { _currentFilter = "all"; ComputeTreemapLayout(); Invalidate(); return; }
            // Caution, safe and critical toggle: clicking the active one again falls back to
            // "all". Changing the filter keeps the scroll offset.
            if (_btnFilterCautionRect.Contains(e.Location)) { _currentFilter = _currentFilter == "caution" ? "all" : "caution"; ComputeTreemapLayout(); Invalidate(); return; }
            if (_btnFilterSafeRect.Contains(e.Location)) { _currentFilter = _currentFilter == "safe" ? "all" : "safe"; ComputeTreemapLayout(); Invalidate(); return; }
            if (_btnFilterCriticalRect.Contains(e.Location)) { _currentFilter = _currentFilter == "critical" ? "all" : "critical"; ComputeTreemapLayout(); Invalidate(); return; }

            // Up is only live while drilled in. It pops the last stack entry and makes the new
            // last entry the parent, or null at the root: stack [A, B] with parent B becomes [A]
            // with parent A.
            if (_treemapDrillParent != null && _btnBreadcrumbUpRect.Contains(e.Location))
            {
                if (_treemapDrillStack.Count > 0) _treemapDrillStack.RemoveAt(_treemapDrillStack.Count - 1);
                _treemapDrillParent = _treemapDrillStack.Count > 0 ? _treemapDrillStack[^1] : null;
                ComputeTreemapLayout(); Invalidate(); return;
            }

            // While counting down only undo reacts; otherwise clear and execute are live.
            if (_reclaimCountdownSeconds > 0)
            {
                if (_btnReclaimUndo.Contains(e.Location))
                {
                    // Stopping the timer means no further tick can reach zero and run the reclaim;
                    // zeroing the count returns the bar to its idle state.
                    _reclaimTimer?.Stop();
                    _reclaimCountdownSeconds = 0;
                    AppendLog("[撤回] 已成功撤销本次批量释放任务！没有任何文件被改动。");
                    Invalidate(); return;
                }
            }
            else
            {
                if (_btnReclaimClear.Contains(e.Location))
                {
                    // Checks are cleared on both levels as well as in _reclaimBucket; the bar's
                    // summary reads the IsChecked flags, not _reclaimBucket.
                    foreach (var item in _items) { item.IsChecked = false; foreach (var c in item.Children) c.IsChecked = false; }
                    _reclaimBucket.Clear();
                    AppendLog("[暂存箱] 已清空所有待释放勾选项。");
                    Invalidate(); return;
                }
                if (_btnReclaimExecute.Contains(e.Location))
                {
                    StartReclaimCountdown();
                    return;
                }
            }

            for (int i = 0; i < _sidebarNavItems.Count; i++)
            {
                var nav = _sidebarNavItems[i];
                if (nav.Item1.Contains(e.Location))
                {
                    string id = _sidebarNavItems[i].Item2;
                    // "CAPSULE" returns to the space manager, "WHALE" opens big-file mode, and any
                    // other id is passed on as a disk mode.
                    if (id == "CAPSULE") GoBackToSpaceManager();
                    else if (id == "WHALE") SwitchToWhaleMode();
                    else SwitchToDiskMode(id);
                    return;
                }
            }

            foreach (var card in _driveCards)
            {
                if (card.Bounds.Contains(e.Location))
                {
                    SwitchToDrive(card.Letter);
                    return;
                }
            }

            if (_currentMode == "WHALE")
            {
                // Same filter as DrawWhaleHunterView, so hit rows match drawn rows.
                List<BigFileItem> filtered = _currentWhaleFilter switch
                {
                    "video" => _bigFiles.Where(f => f.Category == "VIDEO").ToList(),
                    "archive" => _bigFiles.Where(f => f.Category == "ARCHIVE").ToList(),
                    "installer" => _bigFiles.Where(f => f.Category == "INSTALLER").ToList(),
                    "duplicate" => _bigFiles.Where(f => f.IsDuplicate).ToList(),
                    _ => _bigFiles.ToList(),
                };

                foreach (var bf in filtered)
                {
                    var screenRect = new Rectangle(bf.Bounds.X, bf.Bounds.Y - _scrollOffsetY, bf.Bounds.Width, bf.Bounds.Height);
                    if (screenRect.Contains(e.Location))
                    {
                        SelectBigFile(bf);
                        return;
                    }
                }
            }
            else if (_centerViewType == "TREEMAP")
            {
                // 画布区域的点击：命中卡片即选中。
                var child = HitTestTreemap(e.Location);
                if (child != null) { SelectItem(child); return; }
            }
            else
            {
                // Builds the rows in display order: each filtered top-level item, followed by its
                // filtered children only when it is expanded and has children.
                var flatItems = new List<NovaDiskItem>();
                foreach (var item in GetFilteredItems())
                {
                    flatItems.Add(item);
                    if (item.IsExpanded && item.Children.Count > 0)
                        flatItems.AddRange(GetFilteredItemsForChildren(item));
                }

                foreach (var nytItem in flatItems)
                {
                    var screenRect = new Rectangle(nytItem.Bounds.X, nytItem.Bounds.Y - _scrollOffsetY, nytItem.Bounds.Width, nytItem.Bounds.Height);
                    if (screenRect.Contains(e.Location))
                    {
                        // The checkbox is tested before the expand button and before row
                        // selection, so clicking a checkbox never selects the row.
                        var cb = new Rectangle(nytItem.CheckBoxBounds.X, nytItem.CheckBoxBounds.Y - _scrollOffsetY, nytItem.CheckBoxBounds.Width, nytItem.CheckBoxBounds.Height);
                        if (cb.Contains(e.Location))
                        {
                            // Toggling an item gives all its children the same state, but only the
                            // item's own Id is added to or removed from _reclaimBucket.
                            nytItem.IsChecked = !nytItem.IsChecked;
                            if (nytItem.IsChecked) _reclaimBucket.Add(nytItem.Id); else _reclaimBucket.Remove(nytItem.Id);
                            if (nytItem.Children.Count > 0) foreach (var c in nytItem.Children) c.IsChecked = nytItem.IsChecked;
                            Invalidate(); return;
                        }

                        // The expand button counts only for items with children and non-empty
                        // button bounds; toggling needs a new layout because the rows below move.
                        if (nytItem.Children.Count > 0 && !nytItem.ExpandBtnBounds.IsEmpty)
                        {
                            var expand = new Rectangle(nytItem.ExpandBtnBounds.X, nytItem.ExpandBtnBounds.Y - _scrollOffsetY, nytItem.ExpandBtnBounds.Width, nytItem.ExpandBtnBounds.Height);
                            if (expand.Contains(e.Location))
                            {
                                nytItem.IsExpanded = !nytItem.IsExpanded;
                                ComputeTreemapLayout(); Invalidate(); return;
                            }
                        }
                        SelectItem(nytItem); return;
                    }
                }
            }
        }
        else if (e.Button == MouseButtons.Right)
        {
            // In big-file mode a right-click acts on the file already selected, wherever the
            // pointer is; the location only places the menu.
            if (_selectedBigFile != null && _currentMode == "WHALE")
            {
                ShowWhaleFileContextMenu(_selectedBigFile, e.Location);
                return;
            }
            if (_currentMode == "DISK")
            {
                // 画布区域右键：先命中卡片并选中，再弹菜单。
                if (_centerViewType == "TREEMAP")
                {
                    var child = HitTestTreemap(e.Location);
                    if (child != null) { SelectItem(child); ShowDiskItemContextMenu(child, e.Location); return; }
                }
                // If the treemap hit nothing, or the tree view is shown, the menu opens for the
                // current selection, if any.
                if (_selectedItem != null) ShowDiskItemContextMenu(_selectedItem, e.Location);
            }
        }
    }

    /// <summary>
    /// Treemap drill-down on double-click. At the root, a card with children becomes the only stack
    /// entry and the parent. When drilled in, a different card with children is pushed.
    /// Double-clicking the current parent itself pops one level. Cards without children do nothing
    /// here.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left && _currentMode == "DISK" && _centerViewType == "TREEMAP")
        {
            var child = HitTestTreemap(e.Location);
            if (child != null)
            {
                if (_treemapDrillParent == null && child.Children.Count > 0) { _treemapDrillStack.Clear(); _treemapDrillStack.Add(child); _treemapDrillParent = child; SelectItem(child); ComputeTreemapLayout(); Invalidate(); return; }
                if (_treemapDrillParent != null && child.Children.Count > 0 && !ReferenceEquals(child, _treemapDrillParent)) { _treemapDrillStack.Add(child); _treemapDrillParent = child; SelectItem(child); ComputeTreemapLayout(); Invalidate(); return; }
                if (_treemapDrillParent != null && ReferenceEquals(child, _treemapDrillParent)) { if (_treemapDrillStack.Count > 0) _treemapDrillStack.RemoveAt(_treemapDrillStack.Count - 1); _treemapDrillParent = _treemapDrillStack.Count > 0 ? _treemapDrillStack[^1] : null; ComputeTreemapLayout(); Invalidate(); }
            }
        }
    }

    /// <summary>
    /// Records the pointer for hover painting, sends capsule mode elsewhere, and works out whether
    /// the pointer is over anything clickable to pick the hand cursor.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        _lastMousePos = e.Location;

        if (_currentMode == "CAPSULE") { HandleCapsuleMouseMove(e); return; }

        bool wasReturnHomeHovered = _isReturnHomeHovered;
        _isReturnHomeHovered = _btnReturnHomeRect.Contains(e.Location);
        if (wasReturnHomeHovered != _isReturnHomeHovered)
        {
            // Only the return-home button area is repainted when its hover state flips.
            Invalidate(_btnReturnHomeRect);
        }

        bool hoverButton = _isReturnHomeHovered || _closeBtnRect.Contains(e.Location) || _minBtnRect.Contains(e.Location) ||
                           _scanBtnRect.Contains(e.Location) || _btnViewTreeRect.Contains(e.Location) || _btnViewTreemapRect.Contains(e.Location) ||
                           _btnFilterAllRect.Contains(e.Location) || _btnFilterCautionRect.Contains(e.Location) || _btnFilterSafeRect.Contains(e.Location) || _btnFilterCriticalRect.Contains(e.Location) ||
                           (_treemapDrillParent != null && _btnBreadcrumbUpRect.Contains(e.Location)) ||
                           _sidebarNavItems.Any(n => n.Item1.Contains(e.Location)) || _driveCards.Any(d => d.Bounds.Contains(e.Location));

        // The treemap branch returns early: it repaints the whole window only when the hovered
        // card changes, and leaves _hoveredItem untouched.
        if (_currentMode == "DISK" && _centerViewType == "TREEMAP")
        {
            var hoveredTreemap = HitTestTreemap(e.Location);
            if (hoveredTreemap != null) hoverButton = true;
            if (hoveredTreemap != _hoveredTreemapItem) { _hoveredTreemapItem = hoveredTreemap; Invalidate(); }
            Cursor = hoverButton ? Cursors.Hand : Cursors.Default;
            return;
        }

        NovaDiskItem? hoveredItem = null;
        if (_currentMode == "DISK")
        {
            var flatItems = new List<NovaDiskItem>();
            foreach (var item in GetFilteredItems())
            {
                flatItems.Add(item);
                if (item.IsExpanded && item.Children.Count > 0)
                    flatItems.AddRange(GetFilteredItemsForChildren(item));
            }

            foreach (var nytItem in flatItems)
            {
                var screenRect = new Rectangle(nytItem.Bounds.X, nytItem.Bounds.Y - _scrollOffsetY, nytItem.Bounds.Width, nytItem.Bounds.Height);
                // The first matching row in display order wins.
                if (screenRect.Contains(e.Location)) { hoveredItem = nytItem; hoverButton = true; break; }
            }
        }
        else if (_currentMode == "WHALE")
        {
            BigFileItem? hoveredBigFile = null;
            foreach (var bf in _bigFiles)
            {
                var screenRect = new Rectangle(bf.Bounds.X, bf.Bounds.Y - _scrollOffsetY, bf.Bounds.Width, bf.Bounds.Height);
                if (screenRect.Contains(e.Location)) { hoveredBigFile = bf; hoverButton = true; break; }
            }
            // Repaint only when the hovered file changes, so plain movement does not redraw every
            // time.
            if (hoveredBigFile != _hoveredBigFile)
            {
                _hoveredBigFile = hoveredBigFile;
                Invalidate();
            }
        }

        Cursor = hoverButton ? Cursors.Hand : Cursors.Default;
        // Outside DISK mode hoveredItem stays null, so any tree-row hover is cleared.
        if (hoveredItem != _hoveredItem) { _hoveredItem = hoveredItem; Invalidate(); }
    }

    /// <summary>
    /// An empty selection only shows a warning and starts nothing.
    /// </summary>
    private void StartReclaimCountdown()
    {
        // Same selection as DrawReclaimBucket: checked first-level child items, plus checked
        // top-level items none of whose children is checked. Distinct keeps an item counted once
        // even if it could appear in both sequences.
        var checkedItems = _items.Where(i => i.IsChecked && !i.Children.Any(c => c.IsChecked)).Concat(_items.SelectMany(i => i.Children).Where(c => c.IsChecked)).Distinct().ToList();
        if (checkedItems.Count == 0) { ZenithDarkModal.ShowWarning(this, "暂存箱为空", "请在左侧目录列表中至少勾选一项待释放目录或垃圾缓存。", "我知道了"); return; }

        // The item list is captured when the countdown starts, so checks changed during the five
        // seconds do not change what runs. Any earlier timer is stopped before being replaced, so
        // only one countdown ticks at a time.
        _reclaimCountdownSeconds = 5;
        _reclaimTimer?.Stop();
        _reclaimTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        // Ticks run on the UI thread about once a second: 5 becomes 4, 3, 2, 1, then 0, which
        // stops the timer and awaits the reclaim.
        _reclaimTimer.Tick += async (_, _) =>
        {
            _reclaimCountdownSeconds--;
            if (_reclaimCountdownSeconds <= 0)
            {
                // The timer is stopped before the await so no further tick can decrement or start
                // a second run while the reclaim is in progress; the repaint after it happens only
                // once the reclaim finishes.
                _reclaimTimer!.Stop();
                await ExecuteBatchReclaimAsync(checkedItems);
            }
            Invalidate();
        };
        _reclaimTimer.Start();
        AppendLog("[倒计时] 5 秒安全倒计时已触发！若需撤销请点击右下角【立即撤回】。");
        Invalidate();
    }
}
