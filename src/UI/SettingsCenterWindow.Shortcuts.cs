/*
 * Builds the shortcuts page: a gradient host panel holding a glass content panel that starts at
 * ContentTopM, plus a docked toolbar whose buttons open quick actions, the command editor, a
 * new-website editor, and config import and backup. HotKeySlot turns one panel into an Alt+n tile.
 * The tile paints its state; a body click runs the bound item, and a click on the bottom badge
 * strip (Y at least 80) opens the picker. On an empty tile, a left click opens the add menu; a
 * right click opens the slot menu on any tile. Dragging one tile onto another swaps them through a
 * "ZENITH_HOTKEY_SLOT:n" string. After every binding change, the tile calls the parent's onRefresh
 * so the grid is rebuilt.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

// 快捷键页与设置中心共享一个独立的右键菜单目标模型。写入路径统一走
// PrireNorHotKeyManager.SetSlotTarget，根据类型决定 browserUri/launchArgs：
//   - 应用类：browserUri=""，launchArgs=应用限制/参数
//   - 快捷网站：browserUri=网址，launchArgs=isolated|shared
//   - 桌面文件/文件夹：browserUri=""，launchArgs=""
public partial class SettingsCenterWindow
{
    private Panel? _shortcutsHostPanel;
    private Panel? _hotkeysTopBar;
    private Button? _btnHotKeyOpen;
    private Button? _btnOpenCmd;
    private Button? _btnCdpWeb;
    private Button? _btnTopImport;
    private Button? _btnTopBackup;

    private Panel BuildHotKeysPage()
    {
        var host = new Panel { Dock = DockStyle.Fill };
        host.Paint += (s, e) =>
        {
            // The paint handler reads _shortcutsHostPanel, which is assigned just below, before
            // the panel can first paint.
            using var b = new LinearGradientBrush(_shortcutsHostPanel!.ClientRectangle,
                Color.FromArgb(16, 24, 38), Color.FromArgb(10, 16, 26),
                LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(b, _shortcutsHostPanel.ClientRectangle);
        };
        _shortcutsHostPanel = host;

        // 内容面板从顶栏下方开始。
        int usableTop = ContentTopM;
        var panel = new GlassPanel
        {
            Location = new Point(0, usableTop),
            BackColor = Color.Transparent,
        };
        panel.ApplyGeniusGlassSkin(GlassSkinKey.WhiteNight, 26f);
        host.Controls.Add(panel);

        // 工具栏按钮
        var topBar = new Panel
        {
            Height = QuickUiMetrics.WorkbenchHeaderHeight,
            Dock = DockStyle.Top,
            BackColor = Color.Transparent
        };
        topBar.Paint += (s, e) =>
        {
            using var b = new LinearGradientBrush(topBar.ClientRectangle,
                Color.FromArgb(28, 40, 60), Color.FromArgb(18, 26, 42),
                LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(b, topBar.ClientRectangle);
            using var pen = new Pen(Color.FromArgb(35, 255, 255, 255), 1f);
            e.Graphics.DrawLine(pen, 0, topBar.Height - 1, topBar.Width, topBar.Height - 1);
        };
        _hotkeysTopBar = topBar;

        var btnOpen = SettingsControls.MakeGhostButton("打开", w: 86);
        btnOpen.Height = QuickUiMetrics.ActionHeight; btnOpen.Width = QuickUiMetrics.PrimaryActionWidth;
        btnOpen.Click += (s, e) => OpenQuickActionsWindow();
        _btnHotKeyOpen = btnOpen;

        var btnCmd = SettingsControls.MakeGhostButton("命令", w: 86);
        btnCmd.Height = QuickUiMetrics.ActionHeight; btnCmd.Width = QuickUiMetrics.PrimaryActionWidth;
        btnCmd.Click += (s, e) => OpenCustomLaunchEditor();
        _btnOpenCmd = btnCmd;

        // 🌐网站：直接新建一枚网址快捷键
        var btnCdpWeb = SettingsControls.MakeGhostButton("🌐新建网站", w: 112);
        btnCdpWeb.Height = QuickUiMetrics.ActionHeight; btnCdpWeb.Width = QuickUiMetrics.PrimaryActionWidth;
        btnCdpWeb.Click += (s, e) =>
        {
            OpenWebsiteLaunchEditor(null, null, true);
        };
        _btnCdpWeb = btnCdpWeb;

        // 配置文件导入 / 导出
        var btnImport = SettingsControls.MakeGhostButton("导入配置", w: 108);
        btnImport.Height = QuickUiMetrics.ActionHeight; btnImport.Width = QuickUiMetrics.SecondaryActionWidth;
        // After an import, RefreshAllQuickKeyWorkspaces is passed along so views showing the slots
        // can reload.
        btnImport.Click += (s, e) => PrireNorHotKeyManager.PromptImportConfig(this, RefreshAllQuickKeyWorkspaces);
        _btnTopImport = btnImport;

        var btnBackup = SettingsControls.MakeGhostButton("备份配置", w: 108);
        btnBackup.Height = QuickUiMetrics.ActionHeight; btnBackup.Width = QuickUiMetrics.SecondaryActionWidth;
        btnBackup.Click += (s, e) => PrireNorHotKeyManager.PromptBackupConfig(this);
        _btnTopBackup = btnBackup;

        // Right-aligns the buttons from 14 pixels inside the right edge, laying them out right to
        // left in array order with 6-pixel gaps at y 9. btnOpen ends up rightmost. The layout is
        // redone on every resize.
        void PositionTopButtons()
        {
            int xx = topBar.Width - 14;
            foreach (var btn in new[] { btnOpen, btnCmd, btnCdpWeb, btnImport, btnBackup })
            {
                btn.Location = new Point(xx - btn.Width, 9);
                xx -= btn.Width + 6;
            }
        }
        topBar.Resize += (a, b) => PositionTopButtons();
        topBar.Controls.Add(btnOpen);
        topBar.Controls.Add(btnCmd);
        topBar.Controls.Add(btnCdpWeb);
        topBar.Controls.Add(btnImport);
        topBar.Controls.Add(btnBackup);
        host.Controls.Add(topBar);
        // Called once directly, because the resize event may not fire before the bar is first
        // shown.
        PositionTopButtons();

        return host;
    }

    #region ── 快捷键方块绘制 ──

    // 单块快捷键瓦片（绘制 + 点击 + 拖拽 + 悬浮效果）
    private sealed class HotKeySlot
    {
        readonly int cardW, cardH;
        readonly Panel card;
        readonly SettingsCenterWindow owner;
        /// <summary>
        /// Point.Empty means no pending left press. A press is cleared when a drag starts or on
        /// MouseUp, so only one of the two acts on it.
        /// </summary>
        Point mouseDownPt = Point.Empty;
        /// <summary>
        /// isHovered changes with the mouse; the other three flags are fixed at construction and
        /// change only when onRefresh rebuilds the tile.
        /// </summary>
        bool isHovered, isDragTarget, hasBinding, isFailed;
        readonly Action onRefresh;   // 改绑定后由父窗口重建网格
        readonly VelteRix.Prototype.Services.QuickKeyItem? item;
        readonly int position;
        /// <summary>
        /// True while the pointer is over the badge strip; it switches the badge text on bound
        /// tiles.
        /// </summary>
        bool hoverEdit;

        public HotKeySlot(SettingsCenterWindow owner, int w, int h, bool dragTarget, bool hasBinding, bool isFailed,
            Action onRefresh, VelteRix.Prototype.Services.QuickKeyItem? item, int position)
        {
            this.owner = owner;
            cardW = w; cardH = h;
            isDragTarget = dragTarget;
            this.hasBinding = hasBinding;
            this.isFailed = isFailed;
            this.onRefresh = onRefresh;
            this.item = item;
            this.position = position;
            card = new Panel { Width = w, Height = h, BackColor = Color.Transparent };
            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The rectangle is one pixel smaller than the card so the outline stroke stays
                // inside the panel.
                using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, cardW - 1, cardH - 1), 12);

                PaintQuickTileBase(g, path, isHovered, isDragTarget);

                // An unbound tile gets a dashed frame and a plus icon, both brightened on hover.
                if (!hasBinding)
                {
                    using var dash = new Pen(isHovered ? Color.FromArgb(210, GeniusSkins.AccentColor) : Color.FromArgb(70, 255, 255, 255), 1.25f) { DashStyle = DashStyle.Dash };
                    using var iconPath = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(6, 6, cardW - 13, 68), 6);
                    g.DrawPath(dash, iconPath);
                    GeniusIcons.Draw(g, "plus", new RectangleF(cardW / 2f - 9, 31, 18, 18), isHovered ? Color.White : Color.FromArgb(170, 255, 255, 255), 2f);
                }

                if (isFailed)
                {
                    // 上次启动没找到目标 → 右上角红点
                    using var fp = new Pen(Color.FromArgb(160, 235, 55, 65), 1.2f);
                    g.DrawPath(fp, path);
                    using var fb = new SolidBrush(Color.FromArgb(90, 235, 55, 65));
                    g.FillEllipse(fb, cardW - 16, 5, 10, 10);
                    using var fd = new SolidBrush(Color.FromArgb(235, 55, 65));
                    g.FillEllipse(fd, cardW - 14, 7, 6, 6);
                }

                // CDP 网站标记
                if (item is not null && item.EnableCdp)
                {
                    // This uses the same rectangles as the failure dot and is drawn later, so on a
                    // failed CDP item the green dot covers the red one while the red outline
                    // stays.
                    using var pb = new SolidBrush(Color.FromArgb(60, 0, 220, 160));
                    g.FillEllipse(pb, cardW - 16, 5, 10, 10);
                    using var pd = new SolidBrush(Color.FromArgb(0, 220, 160));
                    g.FillEllipse(pd, cardW - 14, 7, 6, 6);
                }

                string badge = $"Alt+{position}";
                string label = isFailed ? badge + " ⚠" : badge;
                // Hovering the badge of a bound tile replaces the Alt label with the
                // change-program prompt.
                if (hoverEdit && hasBinding) label = "更换程序";
                // 底部徽章：Alt+1 / Alt+2 … / Alt+0
                using var f = VelteRix.Prototype.Services.ZenithFontManager.Create(7.5f, FontStyle.Bold);
                // The badge is the text width plus 14, clamped to between 48 and cardW-4, then
                // centred. For example, text 30 pixels wide gives 44, raised to 48.
                int w = Math.Clamp(VelteRix.Prototype.Services.Promo.PromoText.MeasureText(label, f).Width + 14, 48, cardW - 4);
                int bx = (cardW - w) / 2;
                var badgeRect = new Rectangle(bx, 85, w, 20);
                using var badgePath = ZenithGlassRenderer.CreateCapsulePath(badgeRect);
                if (isFailed)
                {
                    using var gr = new LinearGradientBrush(badgeRect, Color.FromArgb(235, 55, 65), Color.FromArgb(195, 30, 40), 90f);
                    g.FillPath(gr, badgePath);
                    using var frameFail = new Pen(Color.FromArgb(255, 120, 120), 1f);
                    g.DrawPath(frameFail, badgePath);
                    VelteRix.Prototype.Services.Promo.PromoText.DrawText(g, label, f, badgeRect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                else if (hasBinding)
                {
                    // 单色玻璃，无强调色：Alt+n 是操作地址而不是焦点/危险/完成
                    var fill = Color.FromArgb(28, 255, 255, 255);
                    var stroke = Color.FromArgb(isHovered ? 200 : 60, 255, 255, 255);
                    using var gb = new SolidBrush(fill);
                    using var frm = new Pen(stroke, isHovered ? 1.4f : 1f);
                    g.FillPath(gb, badgePath);
                    g.DrawPath(frm, badgePath);
                    VelteRix.Prototype.Services.Promo.PromoText.DrawText(g, label, f, badgeRect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                else
                {
                    using var gb = new SolidBrush(Color.FromArgb(28, 255, 255, 255));
                    using var frm = new Pen(Color.FromArgb(isHovered ? 200 : 60, 255, 255, 255), 1f);
                    g.FillPath(gb, badgePath);
                    g.DrawPath(frm, badgePath);
                    VelteRix.Prototype.Services.Promo.PromoText.DrawText(g, label, f, badgeRect, Color.FromArgb(225, 255, 255, 255), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            };
            card.MouseEnter += (s, e) => SetHover(true);
            card.MouseLeave += (s, e) => SetHover(false);
            // 鼠标移到徽章区即显示「更换程序」；离开卡片后收起。
            card.MouseMove += (s, e) =>
            {
                // The threshold of 80 sits a little above the badge, which starts at y 85, so the
                // strip just above it counts too.
                bool edit = e.Y >= 80;   // 底部 Alt 徽章区
                if (edit != hoverEdit)
                {
                    hoverEdit = edit;
                    card.Invalidate();
                }
            };
            // MouseDown: 仅记录按下点，不执行动作（等 MouseUp 确认没有拖拽）
            card.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left) mouseDownPt = e.Location;
            };
            void TryStartDrag(Point curPt)
            {
                // A drag starts only after the pointer moves more than 6 pixels on either axis.
                // Clearing mouseDownPt first keeps the following MouseUp from treating the gesture
                // as a click.
                if (mouseDownPt != Point.Empty &&
                    (Math.Abs(curPt.X - mouseDownPt.X) > 6 || Math.Abs(curPt.Y - mouseDownPt.Y) > 6))
                {
                    mouseDownPt = Point.Empty;
                    card.DoDragDrop($"ZENITH_HOTKEY_SLOT:{position}", DragDropEffects.Move);
                }
            }
            card.MouseMove += (s, e) =>
            {
                if (e.Button == MouseButtons.Left) TryStartDrag(e.Location);
            };
            card.MouseUp += (s, e) =>
            {
                // Only a left release with a pending press acts. A release over the badge strip
                // opens the picker; anywhere else runs the bound item.
                if (e.Button == MouseButtons.Left && mouseDownPt != Point.Empty)
                {
                    mouseDownPt = Point.Empty;   // 无移动 → 点击 或 移动没超阈值
                    if (e.Y >= 80)
                    {
                        // 徽章区 = 替换按钮 → 直接进选择器。
                        using var picker = new QuickKeyPickerWindow(position, delegate(string path, string name, QuickKeyTargetType type, string args)
                        {
                            PrireNorHotKeyManager.SetSlotTarget(position, path, name, type, args);
                            onRefresh();
                        }, item);
                        // The picker is modal. Its callback stores the chosen target in this slot
                        // and then refreshes the grid.
                        picker.ShowDialog(owner.GetQuickActionsDialogOwner());
                    }
                    else
                        RunGesture();
                }
            };
            // ── 执行 = 左键单击或双击 ──
            void RunGesture()
            {
                PrireNorHotKeyManager.ExecuteQuickKey(item);
            }
            card.DoubleClick += (s, e) =>
            {
                // The event is cast to MouseEventArgs so only left double-clicks run the item.
                if (((MouseEventArgs)e).Button == MouseButtons.Left) RunGesture();
            };
            if (hasBinding)
            {
                card.Click += (s, e) =>
                {
                    // 徽章区（Y ≥ 80）的点击只由 MouseUp 打开选择器，不执行。
                    if (((MouseEventArgs)e).Button == MouseButtons.Left && ((MouseEventArgs)e).Y < 80) RunGesture();
                };
            }
            else
            {
                card.Click += (s, e) =>
                {
                    var me = (MouseEventArgs)e;
                    // On an empty tile, a left click opens the add menu at the click point instead
                    // of running anything.
                    if (me.Button == MouseButtons.Left) ShowAddMenu(me.Location);
                };
            }
            card.MouseUp += (s, e) =>
            {
                // A right click opens the same slot menu on bound and empty tiles alike.
                if (e.Button == MouseButtons.Right) owner.ShowAddSlotMenu(card, e.Location, position, onRefresh);
            };
            // Panel 默认不参与 WinForms 拖放，必须显式打开。
            card.AllowDrop = true;
            // Any string payload is accepted while hovering; the slot prefix is checked only on
            // drop.
            card.DragEnter += (s, e) => e.Effect = e.Data!.GetDataPresent(typeof(string)) ? DragDropEffects.Move : DragDropEffects.None;
            card.DragOver += (s, e) => e.Effect = e.Data!.GetDataPresent(typeof(string)) ? DragDropEffects.Move : DragDropEffects.None;
            card.DragDrop += (s, e) =>
            {
                // 只处理快捷键格之间的拖拽（ZENITH_HOTKEY_SLOT:）。
                string? data = e.Data!.GetData(typeof(string)) as string;
                if (data is not null && data.StartsWith("ZENITH_HOTKEY_SLOT:", StringComparison.Ordinal))
                {
                    // The source position is the text after the prefix. For example,
                    // "ZENITH_HOTKEY_SLOT:3" dropped on position 5 swaps slots 3 and 5.
                    int srcPos = int.Parse(data.AsSpan("ZENITH_HOTKEY_SLOT:".Length));
                    PrireNorHotKeyManager.SwapSlots(srcPos, position);
                    onRefresh();
                }
            };
        }

        void SetHover(bool h)
        {
            // Leaving the card also clears the badge hover state, so the prompt is gone when the
            // pointer returns elsewhere.
            if (!h) hoverEdit = false;   // 离开卡片即收起「更换程序」叠层
            if (isHovered != h) { isHovered = h; card.Invalidate(); }
        }

        internal void PickApp()
        {
            owner.OpenAppPicker(position, onRefresh);
        }

        internal void PickFolder()
        {
            using var dlg = new FolderBrowserDialog { Description = "选择要通过快捷键快速打开的文件夹" };
            if (dlg.ShowDialog(owner.GetQuickActionsDialogOwner()) == DialogResult.OK && Directory.Exists(dlg.SelectedPath))
            {
                // Trailing separators are trimmed so a path such as "D:\Work\" yields "Work". If
                // the resulting name is blank, the full path is used as the name.
                string name = Path.GetFileName(dlg.SelectedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrWhiteSpace(name)) name = dlg.SelectedPath;
                PrireNorHotKeyManager.SetSlotTarget(position, dlg.SelectedPath, name, QuickKeyTargetType.Folder, "");
                onRefresh();
            }
        }

        internal void EditWebsite()
        {
            // The existing item is passed only when it is already a website, so the editor opens
            // prefilled; otherwise it starts empty for this position. This assumes the slot is
            // bound.
            owner.OpenWebsiteLaunchEditor(item!.TargetType == QuickKeyTargetType.BrowserWebsite ? item : null, position, false);
        }

        internal void ClearBinding()
        {
            // The slot is cleared in the manager first, then the grid is rebuilt to show the empty
            // tile.
            PrireNorHotKeyManager.ClearSlot(position);
            onRefresh();
        }

        void ShowAddMenu(Point pt)
        {
            owner.ShowAddSlotMenu(card, pt, position, onRefresh);
        }

        public Panel Control => card;
    }
    #endregion
}
