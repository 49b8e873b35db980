/*
 * Drives the disk window's selection, view switching, filtering, treemap hit testing and top-level
 * painting. The two filter methods read the drive letter, nav, risk filter and search text, and
 * hit testing reads the TreemapBounds that a layout pass stored on each item. Because of that,
 * every filter, drill or mode change calls ComputeTreemapLayout before repainting. The selection
 * methods set either _selectedItem or _selectedBigFile and clear the other, fill the right-panel
 * labels, then relayout and invalidate. OnPaint draws the background, header, sidebar, one center
 * view and the reclaim bucket in that order, and times each step so slow frames can be logged.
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
using VelteRix.Prototype.Assets;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

public partial class NovaDiskWindow : Form
{
    // ═══════════════════════════════════════════════════════════════════════
    //  Squarified Treemap Layout Algorithm (strict proportion partitioning)
    // ═══════════════════════════════════════════════════════════════════════
    private static double WorstAspectRatio(List<(NovaDiskItem Item, double Area)> row, double rowArea, double side)
    {
        // An empty or degenerate row scores as worst possible, so it always loses a "does adding
        // this item make the row worse" comparison.
        if (row.Count == 0 || side <= 0 || rowArea <= 0) return double.MaxValue;
        // max(x, 1/x) is never below 1, so 1.0 is the best possible score and a safe starting
        // value.
        double maxAspect = 1.0;
        double s2 = side * side;
        double a2 = rowArea * rowArea;
        
        foreach (var r in row)
        {
            // The 0.01 floor keeps zero-area items from dividing by zero in aspect2.
            double sizeA = Math.Max(0.01, r.Area);
            // For a row of total area A laid against a side s, the row is A/s thick and an item of
            // area a spans a·s/A, so its ratio is s²a/A². Example: s=10, A=20, a=5 gives
            // 500/400=1.25 and 0.8, and 1.25 is kept.
            double aspect1 = (s2 * sizeA) / a2;
            double aspect2 = a2 / (s2 * sizeA);
            double aspect = Math.Max(aspect1, aspect2);
            if (aspect > maxAspect) maxAspect = aspect;
        }
        return maxAspect;
    }

    private NovaDiskItem? HitTestTreemap(Point pt)
    {
        if (!_treemapRect.Contains(pt)) return null;

        // While drilled in, only the drill parent's visible children are tested. A point inside
        // the treemap but on no child returns the parent itself.
        if (_treemapDrillParent != null)
        {
            var children = GetFilteredItemsForChildren(_treemapDrillParent);
            foreach (var child in children)
                if (child.TreemapBounds.Contains(pt)) return child;
            return _treemapDrillParent;
        }

        var rootItems = GetFilteredItems();
        // The first pass looks inside root tiles of at least 110×80, which match the size test
        // here, so a click on a nested child wins over its enclosing tile.
        foreach (var item in rootItems)
        {
            // If child drilling is available, prioritize inner items
            if (item.Children.Count > 0 && item.TreemapBounds.Width >= 110 && item.TreemapBounds.Height >= 80)
            {
                var children = GetFilteredItemsForChildren(item);
                foreach (var child in children)
                    if (child.TreemapBounds.Contains(pt)) return child;
            }
        }

        // The fallback pass checks the root tiles themselves. A point inside the treemap rectangle
        // that misses every tile yields null.
        foreach (var item in rootItems)
            if (item.TreemapBounds.Contains(pt)) return item;

        return null;
    }

    private List<NovaDiskItem> GetFilteredItems()
    {
        // Keeps items with no path or whose path starts with the current drive letter and a colon,
        // case-insensitively. Drive "D" matches both "D:\x" and "d:\x".
        var filtered = _items.Where(i => string.IsNullOrEmpty(i.Path) || i.Path.StartsWith(_currentSourceDrive + ":", StringComparison.OrdinalIgnoreCase));

        // 1. Nav Filter
        if (_currentNav == "WECHAT")
            filtered = filtered.Where(i => i.Id.Contains("wechat") || i.Id.Contains("qq") || i.Children.Any(c => c.Id.Contains("wechat") || c.Id.Contains("qq")));
        else if (_currentNav == "USERDATA")
            filtered = filtered.Where(i => i.Id.Contains("users") || i.Children.Any(c => c.Path.Contains("AppData")));
        else if (_currentNav == "DEVENV")
            filtered = filtered.Where(i => i.Id.Contains("conda") || i.Id.Contains("docker") || i.Id.Contains("pip") || i.Id.Contains("npm") || i.Id.Contains("huggingface"));

        // 2. Safety Filter
        if (_currentFilter == "safe")
            filtered = filtered.Where(i => i.RiskLevel == "SAFE" || i.Children.Any(c => c.RiskLevel == "SAFE"));
        else if (_currentFilter == "caution")
            filtered = filtered.Where(i => i.RiskLevel == "CAUTION" || i.Children.Any(c => c.RiskLevel == "CAUTION"));
        else if (_currentFilter == "critical")
            filtered = filtered.Where(i => i.RiskLevel == "CRITICAL" || i.Children.Any(c => c.RiskLevel == "CRITICAL"));

        // 3. Search Filter
        var query = _txtSearch?.Text.Trim() ?? "";
        // The nav, risk and search stages stack as AND conditions. A parent passes a stage if it
        // or any child matches, so a folder whose own risk differs is still kept for its matching
        // children. Id checks here are ordinal and case-sensitive.
        if (!string.IsNullOrEmpty(query))
        {
            // Parents match on Name or Path, but children match on Name only.
            filtered = filtered.Where(i => i.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                       || i.Path.Contains(query, StringComparison.OrdinalIgnoreCase)
                                       || i.Children.Any(c => c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)));
        }

        // The query is captured once above, and ToList runs the lazy chain now, so later edits to
        // the search box do not affect the returned list.
        return filtered.ToList();
    }

    private List<NovaDiskItem> GetFilteredItemsForChildren(NovaDiskItem parent)
    {
        // A null or empty child list gives a fresh empty list rather than null, so callers can
        // iterate without a check.
        if (parent.Children == null || parent.Children.Count == 0) return new List<NovaDiskItem>();

        // Children skip the drive and nav stages. The risk filter here is strict, so only a
        // child's own level counts.
        var filtered = parent.Children.AsEnumerable();

        if (_currentFilter == "safe")
            filtered = filtered.Where(c => c.RiskLevel == "SAFE");
        else if (_currentFilter == "caution")
            filtered = filtered.Where(c => c.RiskLevel == "CAUTION");
        else if (_currentFilter == "critical")
            filtered = filtered.Where(c => c.RiskLevel == "CRITICAL");

        var query = _txtSearch?.Text.Trim() ?? "";
        if (!string.IsNullOrEmpty(query))
        {
            filtered = filtered.Where(c => c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                                        || c.Path.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        return filtered.ToList();
    }

    public void SelectItem(NovaDiskItem item)
    {
        // Clearing the big-file selection keeps exactly one selection kind active.
        _selectedItem = item;
        _selectedBigFile = null;
        // Capsule mode keeps its mode and panel state. Every other mode is forced to DISK with the
        // right panel shown.
        if (_currentMode != "CAPSULE") { _currentMode = "DISK"; if (_panelRight != null) _panelRight.Visible = true; }

        _lblItemIcon!.Text = item.Icon;
        _lblItemName!.Text = item.Name;
        // GetItemCategoryNature and GetItemSafetyGrade take no argument and work from the
        // selection fields, so those fields must be set before these calls. The labels use ! and
        // must exist before any select call.
        _lblItemOwner!.Text = $"归属：{GetItemCategoryNature()}";
        _txtItemPath!.Text = item.Path;
        _lblItemSize!.Text = $"{item.SizeGB:0.0} GB";
        _lblItemPct!.Text = $"占已用 {item.PctOfUsed:0.0}%";

        var (grade, accent) = GetItemSafetyGrade();
        _lblItemBadge!.Text = grade;
        _lblItemBadge.ForeColor = accent;
        // The accent at alpha 35 gives the badge a faint tinted fill behind text in the full
        // accent color.
        _lblItemBadge.BackColor = Color.FromArgb(35, accent);

        _btnPrimaryAction!.Text = item.ActionTitle;

        // The target-directory preview is refreshed before layout, because the layout may size the
        // panel around it.
        UpdateCustomTargetDirPreview();
        UpdateRightPanelLayout();
        _panelRight?.Invalidate();
        Invalidate();
    }

    public void SelectBigFile(BigFileItem file)
    {
        // This mirrors SelectItem, but switches to WHALE mode and fills the panel from the file
        // instead.
        _selectedBigFile = file;
        _selectedItem = null;
        if (_currentMode != "CAPSULE") { _currentMode = "WHALE"; if (_panelRight != null) _panelRight.Visible = true; }

        _lblItemIcon!.Text = "🐋";
        _lblItemName!.Text = file.Name;
        _lblItemOwner!.Text = $"归属：{GetItemCategoryNature()}";
        _txtItemPath!.Text = file.Path;
        _lblItemSize!.Text = file.SizeFormatted;
        _lblItemPct!.Text = file.IsDuplicate ? "⚠️ 发现重复副本" : "独立大文件";

        var (grade, accent) = GetItemSafetyGrade();
        _lblItemBadge!.Text = grade;
        _lblItemBadge.ForeColor = accent;
        _lblItemBadge.BackColor = Color.FromArgb(35, accent);

        _btnPrimaryAction!.Text = "移至回收站 (安全释放)";
        // Both action buttons are relabelled here. SelectItem only resets the primary button's
        // text.
        _btnDeleteUnused!.Text = "彻底物理粉碎 (永久清除)";

        UpdateRightPanelLayout();
        _panelRight?.Invalidate();
        Invalidate();
    }

    public void ClearSelection()
    {
        // With both selections null, UpdateRightPanelLayout lays out the empty panel state.
        _selectedItem = null;
        _selectedBigFile = null;
        UpdateRightPanelLayout();
        _panelRight?.Invalidate();
        Invalidate();
    }

    public void SelectRelocatableItem()
    {
        // Prefers the first CAUTION item that has not been relocated, then any first item. An
        // empty list leaves the selection unchanged.
        var target = _items.FirstOrDefault(i => i.RiskLevel == "CAUTION" && !i.IsRelocated)
                  ?? _items.FirstOrDefault();
        if (target != null) SelectItem(target);
    }

    public ZenithContextMenuStrip OpenWhaleContextMenuForPreview()
    {
        // Falls back from the selected file to the first scanned one, then to a sample. 4L forces
        // long arithmetic, so 4×1024³ (4 GiB) does not overflow int.
        var file = _selectedBigFile ?? _bigFiles.FirstOrDefault() ?? new BigFileItem
        {
            Name = "大文件样例.iso",
            Path = @"C:\SampleLargeFile.iso",
            SizeBytes = 4L * 1024 * 1024 * 1024,
            Category = "ARCHIVE"
        };
        return ShowWhaleFileContextMenu(file, new Point(300, 300));
    }

    public void SwitchToWhaleMode()
    {
        // Setting both nav and mode to WHALE, resetting scroll and recomputing layout lets the
        // first whale file be selected against a fresh layout.
        _currentNav = "WHALE";
        _currentMode = "WHALE";
        _scrollOffsetY = 0;
        ComputeTreemapLayout();
        if (_bigFiles.Count > 0) SelectBigFile(_bigFiles.First());
        else ClearSelection();
        Invalidate();
    }

    public void SwitchToDiskMode(string nav = "TREE")
    {
        _currentNav = nav;
        _currentMode = "DISK";
        // Only TREEMAP and TREE change the center view. Other nav values such as WECHAT keep
        // whatever view was last shown.
        if (nav == "TREEMAP") _centerViewType = "TREEMAP";
        else if (nav == "TREE") _centerViewType = "TREE";
        // Clearing drill state returns hit testing to its two-pass root search.
        _treemapDrillParent = null;
        _treemapDrillStack.Clear();
        _scrollOffsetY = 0;
        ComputeTreemapLayout();
        // Selects the first raw item, not the first filtered one.
        if (_items.Count > 0) SelectItem(_items.First());
        else ClearSelection();
        Invalidate();
    }

    internal void DebugSelectFirstMovable()
    {
        // Skips grouping, protected and explorer-only actions, relocated items, and paths that
        // exist as plain files, so directories and missing paths both qualify.
        var target = _items.FirstOrDefault(i => i.RiskLevel == "CAUTION"
            && i.RecommendedAction is not ("GROUP" or "PROTECTED" or "OPEN_EXPLORER")
            && !i.IsRelocated && !File.Exists(i.Path))
            ?? _items.FirstOrDefault();
        if (target != null) SelectItem(target);
        Invalidate();
    }

    public void SwitchToTreemapMode()
    {
        SwitchToDiskMode("TREEMAP");
    }

    public void SetFilter(string filter)
    {
        _currentFilter = filter;
        // Tile bounds depend on the filtered set, so the layout must be rebuilt before the next
        // hit test.
        ComputeTreemapLayout();
        Invalidate();
    }

    public void DrillDownToFirstFolder()
    {
        var targetDir = _items.FirstOrDefault(i => i.Children.Count > 0);
        if (targetDir != null)
        {
            // The drill stack is reset to a single level, so back-navigation from here returns
            // straight to the root.
            _treemapDrillStack.Clear();
            _treemapDrillStack.Add(targetDir);
            _treemapDrillParent = targetDir;
            SelectItem(targetDir);
            ComputeTreemapLayout();
            Invalidate();
        }
    }

    #region Apple Glass Custom Drawing (Fixes Right Panel Missing Text)

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // Capsule mode paints its own home screen and skips the rest, including the timing.
        if (_currentMode == "CAPSULE")
        {
            DrawCapsuleArtHome(g);
            return;
        }

        // The stopwatch runs cumulatively, and each step's cost is the difference between
        // consecutive readings.
        var p0 = Stopwatch.StartNew();
        ZenithGlassCapsuleRenderer.DrawObsidianBackground(g, ClientRectangle);
        var tBg = p0.ElapsedMilliseconds;
        DrawHeader(g);
        var tHeader = p0.ElapsedMilliseconds;
        DrawSidebar(g);
        var tSide = p0.ElapsedMilliseconds;
        // An active scan overrides both whale and disk views with the radar.
        if (_isScanning) DrawScanningRadar(g);
        else if (_currentMode == "WHALE") DrawWhaleHunterView(g);
        else DrawDiskDataCanvas(g);
        var tCanvas = p0.ElapsedMilliseconds;
        DrawReclaimBucket(g);
        PaintSlowLog("form", p0.ElapsedMilliseconds,
            $"bg {tBg} header {tHeader - tBg} side {tSide - tHeader} canvas {tCanvas - tSide} bucket {p0.ElapsedMilliseconds - tCanvas} clip {e.ClipRectangle}");
    }

    /// OnPaint 的逐段记录（阈值 150 ms）：UI 线程被 GDI 占住时能定位到是哪一段。
    internal static void PaintSlowLog(string what, long ms, string detail)
    {
        // Frames under 150 ms are dropped, so the log only grows on slow paints.
        if (ms < 150) return;
        try
        {
            // Any write failure is swallowed by the empty catch, so logging can never interrupt
            // painting.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");
            File.AppendAllText(Path.Combine(dir, "novadisk_paint.log"),
                $"[{DateTime.Now:HH:mm:ss.fff}] {what} {ms} ms · {detail}\n");
        }
        catch { }
    }

    // Genius 墨晶 + 墨柠 = 共享令牌（与灵视/桥枢一致）。大写字母强调色 Accent 算属性，
    // 静态字段初始化早于属性是隐患——所以它是属性（读令牌常量，无初始化顺序问题）。
    private static Color Accent => GeniusSkins.AccentColor;

    #region Genius icon bridge

    /// <summary>Genius 矢量图元是 ASCII 关键字。目录里存的 emoji 无法作为键，
    /// 在此映射为图标关键字，未命中时回退到 "folder"。</summary>
    internal static string IconKeyFor(string emoji)
    {
        if (string.IsNullOrEmpty(emoji)) return "folder";
        // Pure-ASCII input is treated as an icon key already and is passed through unchanged.
        if (emoji.All(ch => ch < 128)) return emoji;   // 已是 ASCII 关键字
        // Removing the U+FE0F variation selector lets "🛡️" and "🛡" hit the same case. Unmatched
        // strings fall back to "folder".
        var stripped = emoji.Replace("\uFE0F", "");
        return stripped switch
        {
            "📦" => "box", "🌐" => "globe", "⚡" => "bolt", "🛡" => "shield",
            "💬" => "chat", "🐧" => "code", "🎮" => "game", "🌿" => "sparkle",
            "🚀" => "folder-link", "🤖" => "code", "✨" => "sparkle", "💻" => "monitor",
            "📱" => "monitor", "📥" => "folder", "🎬" => "play", "📄" => "doc",
            "✈" => "chat", "☁" => "cloud", "🎭" => "layers", "🐱" => "heart",
            "✂" => "edit", "🧹" => "sparkle", "🐳" => "box", "🤗" => "code",
            "🦙" => "code", "🐍" => "code", "📁" => "folder", "📂" => "folder",
            "💾" => "drive", "💽" => "drive", "📊" => "list", "🧱" => "grid",
            "🐋" => "archive", "🎵" => "music", "🖼" => "image", "📷" => "image",
            "🔒" => "lock", "🧰" => "box", "🗂" => "folder",
            _ => "folder",
        };
    }

    /// <summary>
    /// The integer rectangle is widened to RectangleF, and the emoji or key is resolved through
    /// IconKeyFor first.
    /// </summary>
    internal static void DrawVecIcon(Graphics g, string emojiOrKey, Rectangle r, Color color, float stroke = 1.5f)
        => GeniusIcons.Draw(g, IconKeyFor(emojiOrKey), new RectangleF(r.X, r.Y, r.Width, r.Height), color, stroke);

    #endregion

    private static void DrawText(Graphics g, string text, float size, FontStyle style, Color color, Rectangle r, TextFormatFlags align = default)
    {
        using (var font = ZenithFontManager.Create(size, style))
        {
            // The text is forced to a single, vertically centered line with an ellipsis when it is
            // too wide. NoPrefix shows '&' literally. The font is created and disposed on each
            // call.
            TextRenderer.DrawText(g, text, font, r, color,
                align | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.GlyphOverhangPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }

    private static int TextW(string text, float size, FontStyle style = FontStyle.Regular)
    {
        using (var font = ZenithFontManager.Create(size, style))
        {
            // These flags match DrawText's, apart from ellipsis and centering, so measured widths
            // agree with drawn widths. Size.Empty leaves the width unconstrained.
            var sz = TextRenderer.MeasureText(text, font, Size.Empty,  TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.GlyphOverhangPadding | TextFormatFlags.SingleLine);
            return sz.Width;
        }
    }

    private static void FillRound(Graphics g, Rectangle r, int radius, Color fill, Color? border = null)
    {
        using (var path = ZenithGlassRenderer.CreateRoundedPath(r, radius))
        {
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            // The 1 px border is drawn only when a color is passed, on the same path as the fill.
            if (border.HasValue) using (var p = new Pen(border.Value, 1f)) g.DrawPath(p, path);
        }
    }

    private void DrawHeader(Graphics g)
    {
        var headerRect = new Rectangle(0, 0, Width, HEADER_HEIGHT);
        using (var brush = new SolidBrush(C_PANEL)) g.FillRectangle(brush, headerRect);
        using (var pen = new Pen(ZenithGlassCapsuleRenderer.Hairline)) g.DrawLine(pen, 0, HEADER_HEIGHT - 1, Width, HEADER_HEIGHT - 1);

        var midY = HEADER_HEIGHT / 2;

        // The width is a 28 px icon area, plus the measured text, plus 14 px padding. The
        // rectangle is kept in a field so mouse handlers can hit-test it.
        _btnReturnHomeRect = new Rectangle(16, midY - 15, 28 + TextW("空间管家", 9.5f) + 14, 30);
        // Hover is true if either the tracked flag or the last mouse position says so.
        var homeHover = _isReturnHomeHovered || _btnReturnHomeRect.Contains(_lastMousePos);
        FillRound(g, _btnReturnHomeRect, 8, Color.FromArgb(homeHover ? 26 : 14, 255, 255, 255),
            Color.FromArgb(homeHover ? 30 : 18, 255, 255, 255));
        GeniusIcons.Draw(g, "chevron-left", new RectangleF(_btnReturnHomeRect.X + 12, midY - 6, 8, 12),
            ZenithGlassCapsuleRenderer.TextSecondary, 1.6f);
        DrawText(g, "空间管家", 9.5f, FontStyle.Regular, homeHover ? ZenithGlassCapsuleRenderer.TextPrimary : ZenithGlassCapsuleRenderer.TextSecondary,
            new Rectangle(_btnReturnHomeRect.X + 28, _btnReturnHomeRect.Y, _btnReturnHomeRect.Width - 34, _btnReturnHomeRect.Height));

        int logoX = _btnReturnHomeRect.Right + 16;
        try
        {
            // The logo is built once at 56 px and cached, then drawn at 28 px with bicubic
            // filtering for a smoother downscale. Any failure only skips the logo.
            if (_catLogo == null) _catLogo = PrireNorIconBuilder.BuildCatBitmap(56);
            var logoRect = new Rectangle(logoX, midY - 14, 28, 28);
            var oldInterp = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(_catLogo, logoRect);
            // The previous interpolation mode is restored so later drawing on this Graphics is
            // unaffected.
            g.InterpolationMode = oldInterp;
        }
        catch { }

        DrawText(g, "全景空间分析", 11.5f, FontStyle.Bold, ZenithGlassCapsuleRenderer.TextPrimary, new Rectangle(logoX + 36, midY - 12, 130, 24));

        _searchBoxRect = new Rectangle(logoX + 176, midY - 15, 170, 30);
        var searchFocus = _txtSearch?.Focused == true;
        FillRound(g, _searchBoxRect, 8, Color.FromArgb(searchFocus ? 20 : 12, 255, 255, 255),
            searchFocus ? Color.FromArgb(150, Accent) : Color.FromArgb(18, 255, 255, 255));
        GeniusIcons.Draw(g, "search", new RectangleF(_searchBoxRect.X + 10, midY - 7, 14, 14),
            ZenithGlassCapsuleRenderer.TextMuted, 1.5f);

        if (_txtSearch != null)
        {
            // The real TextBox is moved into the painted box on every paint, offset 32 px to clear
            // the search icon.
            _txtSearch.Location = new Point(_searchBoxRect.X + 32, midY - _txtSearch.Height / 2);
            _txtSearch.Size = new Size(_searchBoxRect.Width - 42, _txtSearch.Height);
            _txtSearch.BackColor = Color.FromArgb(40, 41, 47);
            _txtSearch.ForeColor = ZenithGlassCapsuleRenderer.TextPrimary;
            if (string.IsNullOrEmpty(_txtSearch.PlaceholderText)) _txtSearch.PlaceholderText = "搜索文件夹";
        }

        int infoX = _searchBoxRect.Right + 20;
        // The scan button width is 34 px for the icon area, plus the measured bold text, plus 16
        // px padding.
        int scanW = 34 + TextW("重新扫描", 9.5f, FontStyle.Bold) + 16;
        // The 92 px leaves room for the minimize and close buttons, which start at Width−74.
        int rightLimit = Width - scanW - 92;
        // Capped at 300 px and hidden at 150 px or less. Example: Width 1200, scanW 110 and infoX
        // 600 give 998−600−20=378, which is capped to 300.
        int driveInfoW = Math.Min(300, rightLimit - infoX - 20);
        if (driveInfoW > 150)
        {
            string driveInfo = $"{_currentSourceDrive} 盘  已用 {_driveUsedGB:0.0} / {_driveTotalGB:0.0} GB · 剩 {_driveFreePct:0}%";
            DrawText(g, driveInfo, 8.5f, FontStyle.Regular, ZenithGlassCapsuleRenderer.TextSecondary, new Rectangle(infoX, midY - 14, driveInfoW, 18));
            // Thin capacity meter — the Genius two-tone bar (hairline track + ink-lime fill).
            var gaugeRect = new Rectangle(infoX, midY + 8, driveInfoW, 4);
            FillRound(g, gaugeRect, 2, Color.FromArgb(22, 255, 255, 255));
            // The fill is clamped to 0–100% and is at least 4 px wide, so a nearly empty drive
            // still shows a sliver. For example, 62.5% of 300 gives 187 px.
            int fillW = Math.Max(4, (int)(driveInfoW * Math.Clamp(_driveUsedPct / 100.0, 0, 1)));
            FillRound(g, new Rectangle(infoX, midY + 8, fillW, 4), 2,
                _driveFreePct > 15 ? Accent : ZenithGlassCapsuleRenderer.Rose);
        }

        _closeBtnRect = new Rectangle(Width - 40, midY - 14, 28, 28);
        _minBtnRect   = new Rectangle(Width - 74, midY - 14, 28, 28);
        ZenithGlassCapsuleRenderer.DrawWindowControlButton(g, _minBtnRect,   "—", _minBtnRect.Contains(_lastMousePos),   false);
        ZenithGlassCapsuleRenderer.DrawWindowControlButton(g, _closeBtnRect, "✕", _closeBtnRect.Contains(_lastMousePos), true);

        _scanBtnRect = new Rectangle(rightLimit, midY - 15, scanW, 30);
        var btnHover = _scanBtnRect.Contains(_lastMousePos);
        // Rescan is the one solid — the Genius signature lime pill, not a generic blue.
        FillRound(g, _scanBtnRect, 8, _isScanning ? Color.FromArgb(22, 255, 255, 255) : (btnHover ? GeniusDraw.Mix(Accent, Color.White, 0.12f) : Accent));
        GeniusIcons.Draw(g, "refresh", new RectangleF(_scanBtnRect.X + 14, midY - 7, 14, 14),
            Color.White, 1.6f);

        DrawText(g, _isScanning ? "扫描中…" : "重新扫描", 9.5f, FontStyle.Bold, Color.White,
            new Rectangle(_scanBtnRect.X + 34, _scanBtnRect.Y, _scanBtnRect.Width - 40, _scanBtnRect.Height));
    }
    #endregion
}
