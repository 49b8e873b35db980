/*
 * Builds the quick-key settings page and the shared workspace shown both here and in a separate
 * quick-actions window. CreateShortcutsPanel makes a header of action buttons and a host panel,
 * which BuildQuickKeyWorkspace fills with nine fixed slot cards, the custom cards and an add tile.
 * Editors and pickers write targets through PrireNorHotKeyManager and then call
 * RefreshAllQuickKeyWorkspaces, which rebuilds the host panel and asks the quick-actions window to
 * refresh. Custom slots use negative positions, and a new one takes the position one below the
 * current minimum. Dialogs are owned by the quick-actions window while it is undisposed, otherwise
 * by this form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

public partial class SettingsCenterWindow : Form
{
    private Panel CreateShortcutsPanel()
    {
        var panel = new Panel
        {
            AutoScroll = false,
            BackColor = ZenithUiPalette.Window,
            Dock = DockStyle.Fill
        };

        // 顶部标题栏
        var topBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 46,
            BackColor = ZenithUiPalette.Header
        };
        // Draws a one-pixel divider along the header's bottom edge; using Height - 1 keeps the
        // line inside the client area.
        topBar.Paint += (_, e) =>
        {
            using var pen = new Pen(ZenithUiPalette.CardBorder);
            e.Graphics.DrawLine(pen, 0, topBar.Height - 1, topBar.Width, topBar.Height - 1);
        };

        var leftLab = new Label
        {
            Text = "⚡ 快捷按键与直达",
            Font = VelteRix.Prototype.Services.ZenithFontManager.Create(10.5f, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(16, 13)
        };

        // Every header button starts at x 0; LayoutRightButtons sets the real Left.
        var btnBackup = CreateStyledButton("备份", Color.FromArgb(24, 255, 255, 255), Color.White, new Point(0, 8), 58, 28);
        btnBackup.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The refresh runs after the call returns, so both workspaces are rebuilt from the current
        // item list.
        btnBackup.Click += (s, e) => { UiHelper.CreateBackup(); RefreshAllQuickKeyWorkspaces(); };

        var btnImport = CreateStyledButton("导入配置", Color.FromArgb(24, 255, 255, 255), Color.White, new Point(0, 8), 82, 28);
        btnImport.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnImport.Click += (s, e) => { UiHelper.ImportConfig(); RefreshAllQuickKeyWorkspaces(); };

        var btnCdpWeb = CreateStyledButton("网站直达", Color.FromArgb(38, 96, 165, 250), Color.FromArgb(200, 240, 255), new Point(0, 8), 98, 28, "globe");
        btnCdpWeb.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnCdpWeb.Click += (s, e) =>
        {
            // No target position is passed, so the editor allocates a new negative custom
            // position.
            OpenWebsiteLaunchEditor(targetPosition: null, focusCdp: true);
        };

        var btnCmd = CreateStyledButton("命令行", Color.FromArgb(24, 255, 255, 255), Color.White, new Point(0, 8), 88, 28, "code");
        btnCmd.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnCmd.Click += (s, e) => ShowCommandTemplatesPage();

        var btnOpen = CreateStyledButton("独立窗口", Color.FromArgb(40, 255, 255, 255), Color.White, new Point(0, 8), 92, 28, "monitor");
        btnOpen.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        btnOpen.Click += (s, e) => OpenQuickActionsWindow();

        topBar.Controls.Add(leftLab);
        topBar.Controls.AddRange(new Control[] { btnBackup, btnImport, btnCdpWeb, btnCmd, btnOpen });

        // Right-aligns the buttons with a 12 px right margin and 6 px gaps, btnOpen rightmost. At
        // width 700: btnOpen 596, btnCmd 502, btnCdpWeb 398, btnImport 310, btnBackup 246.
        void LayoutRightButtons()
        {
            int x = topBar.ClientSize.Width - 12;
            foreach (Control btn in new Control[] { btnOpen, btnCmd, btnCdpWeb, btnImport, btnBackup })
            {
                x -= btn.Width;
                btn.Left = x;
                x -= 6;
            }
        }

        LayoutRightButtons();
        // Because positions are absolute Left values, the layout is recomputed on every resize.
        topBar.Resize += (s, e) => LayoutRightButtons();

        // Kept in a field so RefreshAllQuickKeyWorkspaces can rebuild this same panel later.
        _shortcutsHostPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            AutoScroll = false
        };
        _shortcutsHostPanel.Paint += (s, e) =>
        {
            e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        };
        BuildQuickKeyWorkspace(_shortcutsHostPanel);

        // Add order matters for docking: the top bar, added last, is docked first and takes the
        // top strip, and the Fill host gets the remaining space.
        panel.Controls.Add(_shortcutsHostPanel);
        panel.Controls.Add(topBar);
        return panel;
    }

    internal void RefreshAllQuickKeyWorkspaces()
    {
        // The host exists only after CreateShortcutsPanel has run; otherwise just the
        // quick-actions window is refreshed.
        if (_shortcutsHostPanel != null && !_shortcutsHostPanel.IsDisposed)
        {
            BuildQuickKeyWorkspace(_shortcutsHostPanel);
        }

        _quickActionsWindow?.RefreshWorkspace();
    }

    public void OpenQuickActionsWindow()
    {
        // The health check and status refresh run on both paths: creating the window and reusing
        // it.
        PrireNorHotKeyManager.EnsureHotkeysHealthy();
        PrireNorHotKeyManager.RefreshKeyStatus();
        if (_quickActionsWindow == null || _quickActionsWindow.IsDisposed)
        {
            // The window gets this form's builder and editor methods as delegates, so its
            // workspace and its edits follow the same build and refresh path as this page.
            _quickActionsWindow = new QuickActionsWindow(
                BuildQuickKeyWorkspace,
                OpenCustomLaunchEditor,
                ShowCommandTemplatesPage,
                StartQuickKeyCapture);
            _quickActionsWindow.Show();
            return;
        }

        _quickActionsWindow.RefreshWorkspace();
        _quickActionsWindow.Show();
        _quickActionsWindow.BringToFront();
        _quickActionsWindow.Activate();
    }

    internal void OpenCustomLaunchEditor()
    {
        // The new position is one below the lowest negative position: with none it is -1; with -1
        // and -3 present it is -4. Gaps left by removed items are not reused.
        int nextCustomPos = PrireNorHotKeyManager.Items
            .Where(x => x.Position < 0)
            .Select(x => x.Position)
            .DefaultIfEmpty(0)
            .Min() - 1;
        // The callback stores the chosen target at the precomputed position and rebuilds all
        // workspaces; the dialog opens on tab 2.
        using var dlg = new QuickKeyPickerWindow(nextCustomPos, (path, name, type, args) =>
        {
            PrireNorHotKeyManager.SetSlotTarget(nextCustomPos, path, name, type, args, "", 1, 0);
            RefreshAllQuickKeyWorkspaces();
        }, initialTab: 2);
        dlg.ShowDialog(GetQuickActionsDialogOwner());
    }

    internal void OpenWebsiteLaunchEditor(
        QuickKeyItem? existing = null,
        int? targetPosition = null,
        bool focusCdp = false)
    {
        // Position priority: explicit target, then the existing item's position, then a new custom
        // position computed the same way as in OpenCustomLaunchEditor.
        int position = targetPosition ?? existing?.Position ?? (PrireNorHotKeyManager.Items
            .Where(x => x.Position < 0)
            .Select(x => x.Position)
            .DefaultIfEmpty(0)
            .Min() - 1);

        using var dialog = new WebsiteLaunchEditorWindow(existing, (browserPath, name, profile, url, ignoreMissing, enableCdp, cdpPort, cdpUserDir) =>
        {
            PrireNorHotKeyManager.SetWebsiteTarget(position, browserPath, name, profile, url, ignoreMissing, enableCdp, cdpPort, cdpUserDir);
            // For a custom (negative) position whose existing item has no key label, including a
            // brand-new item, the slot hotkey is written with an empty label and zero values.
            if (position < 0 && string.IsNullOrWhiteSpace(existing?.KeyLabel))
            {
                PrireNorHotKeyManager.UpdateSlotHotKey(position, "", 0, 0);
            }

            RefreshAllQuickKeyWorkspaces();
        }, focusCdp);

        dialog.ShowDialog(GetQuickActionsDialogOwner());
    }

    private IWin32Window GetQuickActionsDialogOwner()
    {
        // Dialogs stay attached to whichever window is actually open.
        return _quickActionsWindow is { IsDisposed: false } ? _quickActionsWindow : this;
    }

    /// <summary>
    /// 快捷键工作区 — 顶部固定 1~9 ，底部自定义 / 新增 。
    /// </summary>
    internal void BuildQuickKeyWorkspace(Panel panel)
    {
        // In promo scope the items come from PromoData, and the hotkey manager's status is not
        // refreshed.
        bool promo = Services.Promo.PromoDemo.InScope;
        IReadOnlyList<QuickKeyItem> items = promo
            ? Services.Promo.PromoData.QuickKeys()
            : PrireNorHotKeyManager.Items;
        if (!promo) PrireNorHotKeyManager.RefreshKeyStatus();

        // The workspace is rebuilt from scratch, and tooltips are removed too, so repeated
        // refreshes do not pile up controls or stale tooltip entries.
        panel.Controls.Clear();
        _statusToolTip.RemoveAll();
        const int tileW = 73, tileH = 114, gap = 7, cols = 9;
        // A width of 100 or less falls back to 760. Here fixedWidth = 9*73 + 8*7 = 713,
        // islandWidth = max(738, 737) = 738, innerLeft = 12, and at width 760 islandLeft = 11.
        int availableWidth = panel.ClientSize.Width > 100 ? panel.ClientSize.Width : 760;
        int fixedWidth = cols * tileW + (cols - 1) * gap;
        int islandWidth = Math.Max(738, fixedWidth + 24);
        int islandLeft = Math.Max(6, (availableWidth - islandWidth) / 2);
        int innerLeft = (islandWidth - fixedWidth) / 2;

        // ===== 区块一：1~9 固定快捷键 (紧凑排列) =====
        var islandFixed = new Panel
        {
            Location = new Point(islandLeft, 10),
            Size = new Size(islandWidth, 162),
            BackColor = Color.Transparent,
            BorderStyle = BorderStyle.None
        };
        islandFixed.Paint += (s, e) =>
        {
            PaintQuickIsland(e.Graphics, islandFixed.Size, "keyboard", "Alt + 1 ~ 9", "前 4 个会同步到桌面主控盒；从桌面把图标拖到卡片上即可绑定");
        };

        // Positions 1 to 9 always get a card; a slot with no item passes null to the card factory.
        for (int pos = 1; pos <= cols; pos++)
        {
            int position = pos;
            QuickKeyItem? item = items.FirstOrDefault(x => x.Position == position);
            var card = CreateQuickKeySlotCard(position, item, RefreshAllQuickKeyWorkspaces);
            // x = 12 + (pos - 1) * 80, so slot 9 starts at 652 and ends at 725, inside the
            // 738-wide island.
            card.Location = new Point(innerLeft + (pos - 1) * (tileW + gap), 38);
            islandFixed.Controls.Add(card);
        }
        panel.Controls.Add(islandFixed);

        // ===== 区块二：自定义快捷键 =====
        var customItems = items.Where(x => x.Position < 0).ToList();
        // The extra tile is the add card. Nine custom items give 10 tiles and 2 rows; zero items
        // still give 1 row, so the island is 30 + 122 + 12 = 164 high.
        int tileCount = customItems.Count + 1;
        int rows = Math.Max(1, (tileCount + cols - 1) / cols);
        var islandCustom = new Panel
        {
            Location = new Point(islandLeft, islandFixed.Bottom + 12),
            Size = new Size(islandWidth, 30 + rows * (tileH + 8) + 12),
            BackColor = Color.Transparent,
            BorderStyle = BorderStyle.None
        };
        islandCustom.Paint += (s, e) =>
        {
            PaintQuickIsland(e.Graphics, islandCustom.Size, "plus", "自定义快捷键", "任意组合键 → 软件、文件夹、网址或命令；拖动卡片可调整顺序");
        };

        // Cards fill row by row, wrapping after nine columns.
        int col = 0, row = 0;
        foreach (var custom in customItems)
        {
            var tile = CreateCustomKeyCard(custom, RefreshAllQuickKeyWorkspaces);
            tile.Location = new Point(innerLeft + col * (tileW + gap), 38 + row * (tileH + 8));
            islandCustom.Controls.Add(tile);
            col++;
            if (col >= cols)
            {
                col = 0;
                row++;
            }
        }

        // Same next-position rule as the editors. After the loop, col and row point to the first
        // free cell, so the add tile follows the last custom card.
        int nextCustomPos = customItems.Select(x => x.Position).DefaultIfEmpty(0).Min() - 1;
        var addTile = CreateAddNewSlotCard(nextCustomPos, RefreshAllQuickKeyWorkspaces);
        addTile.Location = new Point(innerLeft + col * (tileW + gap), 38 + row * (tileH + 8));
        islandCustom.Controls.Add(addTile);

        panel.Controls.Add(islandCustom);
        // The palette is applied after every child has been added, so it reaches the newly built
        // cards.
        ApplyGlassPalette(panel);
    }

    /// <summary>
    /// Paints an island's rounded glass background, border, top sheen, accent badge, title and hint
    /// at fixed offsets.
    /// </summary>
    private static void PaintQuickIsland(Graphics g, Size size, string icon, string title, string hint)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;

        // The rectangle is shrunk by one pixel so the one-pixel border is not clipped at the right
        // and bottom edges.
        var rect = new Rectangle(0, 0, size.Width - 1, size.Height - 1);
        using (var path = ZenithGlassRenderer.CreateRoundedPath(rect, 12))
        {
            using (var glass = new LinearGradientBrush(rect,
                Color.FromArgb(30, 255, 255, 255),
                Color.FromArgb(14, 255, 255, 255),
                LinearGradientMode.Vertical))
            {
                g.FillPath(glass, path);
            }

            using var border = new Pen(Color.FromArgb(46, 255, 255, 255), 1);
            g.DrawPath(border, path);
        }

        using (var topSheen = new Pen(Color.FromArgb(70, 255, 255, 255), 1))
        {
            g.DrawLine(topSheen, rect.X + 12, rect.Y + 1, rect.Right - 12, rect.Y + 1);
        }

        var accent = GeniusSkins.AccentColor;
        GeniusDraw.DrawBadge(
            g,
            new Rectangle(12, 7, 20, 20),
            GeniusDraw.Mix(accent, Color.White, 0.2f),
            GeniusDraw.Mix(accent, Color.Black, 0.25f),
            icon,
            6);

        using var titleFont = VelteRix.Prototype.Services.ZenithFontManager.Create(9.5f, FontStyle.Bold);
        using var hintFont = VelteRix.Prototype.Services.ZenithFontManager.Create(8.5f, FontStyle.Regular);
        // The title is measured so the hint can start 12 px after it, whatever the title's length.
        Size titleSize = Services.Promo.PromoText.MeasureText(g, title, titleFont, Size.Empty, TextFormatFlags.NoPadding);
        Services.Promo.PromoText.DrawText(g, title, titleFont, new Point(40, 9), Color.White, TextFormatFlags.NoPadding);
        Services.Promo.PromoText.DrawText(
            g,
            hint,
            hintFont,
            new Point(40 + titleSize.Width + 12, 11),
            Color.FromArgb(190, 255, 255, 255),
            TextFormatFlags.NoPadding);
    }

    /// <summary>打开 App 选择器弹窗 — 可指定初始标签页</summary>
    private void OpenAppPicker(int position, Action onRefresh, int initialTab = 0)
    {
        // On selection the target is stored at the given position, then the caller's refresh
        // callback runs.
        using var dialog = new QuickKeyPickerWindow(position, (path, name, type, args) =>
        {
            PrireNorHotKeyManager.SetSlotTarget(position, path, name, type, args, "", 1, 0);
            onRefresh();
        }, initialTab: initialTab);
        dialog.ShowDialog(GetQuickActionsDialogOwner());
    }

    /// <summary>显示添加槽位的右键菜单 — 选择应用/文件夹/网址/自定义。</summary>
    private void ShowAddSlotMenu(Control anchor, Point pt, int position, Action onRefresh)
    {
        // Each menu entry ends in a different editor, and every one of them writes to the same
        // position.
        var menu = new ZenithContextMenuStrip(true);
        menu.AddHeaderItem("添加快捷操作");
        menu.Items.Add(new ToolStripSeparator());
        menu.AddCustomItem("选择应用程序…", () => OpenAppPicker(position, onRefresh), ZenithMenuIcons.App);
        menu.AddCustomItem("打开系统文件夹…", () =>
        {
            using var fbd = new FolderBrowserDialog { Description = "选择要通过快捷键快速打开的文件夹" };
            // Nothing is written if the dialog is cancelled or the chosen folder does not exist.
            if (fbd.ShowDialog(GetQuickActionsDialogOwner()) == DialogResult.OK && Directory.Exists(fbd.SelectedPath))
            {
                // Trailing separators are trimmed so a path ending in a slash still gives its last
                // folder name; a blank result falls back to the full path.
                string name = Path.GetFileName(fbd.SelectedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrWhiteSpace(name)) name = fbd.SelectedPath;
                PrireNorHotKeyManager.SetSlotTarget(position, fbd.SelectedPath, name, QuickKeyTargetType.Folder, "", "", 1, 0);
                onRefresh();
            }
        }, ZenithMenuIcons.Folder);
        menu.AddCustomItem("添加常用网站…", () =>
        {
            // The website editor triggers RefreshAllQuickKeyWorkspaces itself, so onRefresh is not
            // used here.
            OpenWebsiteLaunchEditor(targetPosition: position);
        }, ZenithMenuIcons.Search);
        menu.AddCustomItem("自定义启动命令…", () => OpenAppPicker(position, onRefresh, initialTab: 2), ZenithMenuIcons.Lightning);
        menu.Show(anchor, pt);
    }

    /// <summary>
    /// Three exclusive states, each ending in an early return: drag target beats hover, and hover
    /// beats the normal glass look. Only the normal state gets the top sheen.
    /// </summary>
    private static void PaintQuickTileBase(Graphics g, GraphicsPath path, bool hovered, bool dragTarget)
    {
        var accent = GeniusSkins.AccentColor;
        var bounds = path.GetBounds();
        if (dragTarget)
        {
            using var fill = new SolidBrush(Color.FromArgb(80, accent));
            using var border = new Pen(Color.FromArgb(240, accent), 2);
            g.FillPath(fill, path);
            g.DrawPath(border, path);
            return;
        }

        if (hovered)
        {
            using var fill = new SolidBrush(Color.FromArgb(44, 255, 255, 255));
            using var border = new Pen(Color.FromArgb(220, accent), 1.4f);
            g.FillPath(fill, path);
            g.DrawPath(border, path);
            return;
        }

        using var glass = new LinearGradientBrush(bounds,
            Color.FromArgb(30, 255, 255, 255),
            Color.FromArgb(12, 255, 255, 255),
            LinearGradientMode.Vertical);
        using var normalBorder = new Pen(Color.FromArgb(44, 255, 255, 255), 1);
        g.FillPath(glass, path);
        g.DrawPath(normalBorder, path);
        using var topSheen = new Pen(Color.FromArgb(70, 255, 255, 255), 1);
        g.DrawLine(topSheen, bounds.X + 10, bounds.Y + 1, bounds.Right - 10, bounds.Y + 1);
    }
}
