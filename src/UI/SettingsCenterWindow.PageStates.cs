/*
 * Holds the per-page state and event handlers behind two settings pages: one for clipboard history
 * and one for the edge-docked file window. Each page state keeps references to its controls. A
 * handler writes one setting, saves it at once, rewrites its button's caption and, for some
 * settings, tells the running feature to refresh. Choice lists are built as context menus on every
 * click, checked against the current value, and disposed after they close. Nested option and menu
 * state objects stand in for lambdas on some menus, carrying the chosen value and the page back to
 * the handler.
 */
using System.Drawing;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Nest;
using VelteRix.Prototype.UI.Pawste;

namespace VelteRix.Prototype.UI;

public partial class SettingsCenterWindow : Form
{
    /// <summary>猫爪板设置页：控件引用与各行的回调。</summary>
    private sealed partial class ClipboardPageState
    {
        /// <summary>
        /// Looks up the display label for a stored separator value. When no option matches,
        /// FirstOrDefault yields a default tuple whose label is null, so the fixed fallback label
        /// is shown instead.
        /// </summary>
        internal string SeparatorLabel(string v)
            => sepOpts.FirstOrDefault(x => x.Item2 == v).Item1 ?? "换行";

        /// <summary>
        /// Cycles to the next separator option, wrapping around at the end. If the current value
        /// matches none of the options, FindIndex returns -1, so the next index is 0 and the first
        /// option is chosen. With three options and the current one at index 2, the next index is
        /// (2+1)%3 = 0. The predicate delegate is built on first use and reused on later clicks.
        /// </summary>
        internal void OnSeparatorClick(object? sender, EventArgs e)
        {
            int next = (Array.FindIndex(sepOpts, gve ??= new Predicate<(string, string)>(IsCurrentSeparator)) + 1) % sepOpts.Length;
            s.JoinSeparator = sepOpts[next].Item2;
            // Saves right away so the new separator is persisted even if the window closes without
            // any further action.
            ClipboardHistoryService.SaveSettings();
            btnSep.Text = sepOpts[next].Item1;
        }

        internal bool IsCurrentSeparator((string, string) x) => x.Item2 == s.JoinSeparator;

        internal void OnSensitiveToggled(object? sender, EventArgs e)
        {
            s.SensitiveProtect = swSens.Checked;
            ClipboardHistoryService.SaveSettings();
        }

        internal void OnExcludedAppsClick(object? sender, EventArgs e)
        {
            using (var dlg = new PawsteExcludedAppsDialog(null))
            {
                dlg.ShowDialog(gvd);
            }
        }

        /// <summary>
        /// Clears only after the user confirms in the modal. The stats callback is optional, so the
        /// counts are refreshed only when one has been supplied.
        /// </summary>
        internal void OnClearClick(object? sender, EventArgs e)
        {
            if (ZenithDarkModal.ShowConfirm(gvd, "清空历史", "确定清空全部剪贴板历史吗？\n收藏的和分组里的条目会被保留。", "清空", "取消", true))
            {
                ClipboardHistoryService.ClearUnpinned();
                FlashButton(btnClear, "✓ 已清空", "清空历史…");
                refreshStats?.Invoke();
            }
        }

        /// <summary>
        /// Recomputes the summary line from the live item list. Items with an empty source are
        /// ignored when picking the top source. When no item has a source, the fallback label is
        /// used. Sources with equal counts keep the order in which their groups first appear.
        /// </summary>
        internal void RefreshStats()
        {
            int total = ClipboardHistoryService.Items.Count;
            int today = ClipboardHistoryService.Items.Count(x => x.Time.Date == DateTime.Today);
            string topSource = ClipboardHistoryService.Items
                .Where(x => !string.IsNullOrEmpty(x.Source))
                .GroupBy(x => x.Source)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault() ?? "未知";
            lblStats.Text = $"共 {total} 条历史 · 今天复制 {today} 次 · 最常复制自 {topSource}";
        }

        /// <summary>
        /// Scrolls the page by a fixed 56 pixels per wheel event in the direction of Delta,
        /// whatever its size. Marking the event handled stops the default wheel processing from
        /// also acting on it. The offset is clamped to [0, canvas height − viewport height]. For
        /// example, with a 900-pixel canvas in a 600-pixel panel, scrolling stops at 300.
        /// </summary>
        internal void OnWheel(object? sender, MouseEventArgs e)
        {
            if (e is HandledMouseEventArgs handled)
            {
                handled.Handled = true;
            }
            int maxScroll = Math.Max(0, canvas.Height - panel.ClientSize.Height);
            scrollY = Math.Clamp(scrollY + (e.Delta > 0 ? -56 : 56), 0, maxScroll);
            canvas.Top = -scrollY;
        }

        /// <summary>
        /// Attaches the wheel handler to the control and to every descendant, so the wheel scrolls
        /// the page wherever the pointer is. Only controls present at the time of the call are
        /// hooked.
        /// </summary>
        internal void HookWheel(Control c)
        {
            c.MouseWheel += onWheel;
            foreach (Control child in c.Controls)
            {
                HookWheel(child);
            }
        }

        /// <summary>
        /// Reloads every control from the stored settings each time the page becomes visible, so
        /// changes made elsewhere show up. The hiding transition is ignored.
        /// </summary>
        internal void OnPanelVisibleChanged(object? sender, EventArgs e)
        {
            if (!panel.Visible) return;
            var settings = ClipboardHistoryService.Settings;
            swEnabled.Checked = settings.Enabled;
            rowEnabled.Subtitle = "自动保存复制内容；按 " + ClipboardHistoryWindow.HotkeyLabel + " 随时唤出猫抓板";
            // Any layout value other than "list" gets the second label.
            btnLayout.Text = settings.Layout == "list" ? "鼠标旁列表" : "底部卡片架";
            btnRetention.Text = RetentionText(settings.RetentionDays);
            btnMaxItems.Text = $"{settings.MaxItems} 条";
            swText.Checked = settings.RecordText;
            swImages.Checked = settings.RecordImages;
            swFiles.Checked = settings.RecordFiles;
            swRich.Checked = settings.KeepRichText;
            swOcr.Checked = settings.OcrIndex;
            swPlain.Checked = settings.PlainTextByDefault;
            btnSep.Text = SeparatorLabel(settings.JoinSeparator);
            swSens.Checked = settings.SensitiveProtect;
            RefreshStats();
        }
    }

    /// <summary>天才猫文件（贴边窗口）设置页：控件引用与各行的回调。</summary>
    private sealed class NestPageState
    {
        /// <summary>
        /// All fields are declared with null! and must be assigned before any handler runs, because
        /// the handlers dereference them directly.
        /// </summary>
        public Panel canvas = null!;
        public Panel panel = null!;
        public int scrollY;
        public SettingsCardGroup group2 = null!;
        public ZenithConfig cfg = null!;
        public List<Control> edgeSubRows = null!;
        public Button btnEdge = null!;
        public SettingsCenterWindow owner = null!;
        public Button btnScreen = null!;
        public Button btnLen = null!;
        public Button btnDwell = null!;
        public ZenithToggleSwitch swAutoHide = null!;
        public Button btnStow = null!;
        public Button btnOpenAt = null!;
        public Button btnAppearance = null!;
        public Button btnHover = null!;

        /// <summary>
        /// Scrolls by half the wheel delta. A standard notch of 120 moves 60 pixels, and a negative
        /// delta moves the content up. When the canvas fits in the panel there is nothing to
        /// scroll, so the handler returns early and leaves the offset unchanged.
        /// </summary>
        internal void OnWheel(object? sender, MouseEventArgs e)
        {
            int maxScroll = Math.Max(0, canvas.Height - panel.ClientSize.Height);
            if (maxScroll <= 0) return;
            scrollY = Math.Clamp(scrollY - e.Delta / 2, 0, maxScroll);
            canvas.Location = new Point(0, -scrollY);
        }

        /// <summary>
        /// Stacks the visible rows of the second group from y=28, 48 pixels apart, and skips hidden
        /// rows so that no gaps are left. With three visible rows, they land at 28, 76 and 124, y
        /// ends at 172 and the group is 180 tall.
        /// </summary>
        internal void LayoutRows()
        {
            int y = 28;
            foreach (var row in group2.Controls.OfType<SettingsRowControl>())
            {
                if (row.Visible)
                {
                    row.Location = new Point(4, y);
                    y += 48;
                }
            }
            group2.Height = y + 8;
        }

        /// <summary>
        /// A null edge counts as "off". Rows that depend on an edge being chosen are shown only
        /// when one is set, and the group is then re-laid out to close or open the space.
        /// </summary>
        internal void UpdateEdgeSubRows()
        {
            bool show = (cfg.NestEdge ?? "off") != "off";
            foreach (var row in edgeSubRows)
            {
                row.Visible = show;
            }
            LayoutRows();
        }

        internal void OnEdgeClick(object? sender, EventArgs e)
        {
            var menu = new ContextMenuStrip { ShowCheckMargin = true, ShowImageMargin = false };
            foreach (var (edge, label) in new[] { ("top", "顶部（推荐）"), ("left", "左边"), ("right", "右边"), ("off", "关闭") })
            {
                var item = new ToolStripMenuItem(label) { Checked = (cfg.NestEdge ?? "off") == edge };
                item.Click += (_, _) =>
                {
                    cfg.NestEdge = edge;
                    ConfigurationService.Save(cfg);
                    btnEdge.Text = EdgeText(edge);
                    // Exceptions from the refresh are swallowed, so the setting stays saved and
                    // the menu handler completes even if applying the change fails.
                    try { NestEdgeTrigger.Refresh(); } catch { }
                    UpdateEdgeSubRows();
                };
                menu.Items.Add(item);
            }
            // Disposal is queued through the owner's message loop instead of being done directly,
            // so the menu is not torn down inside its own Closed event.
            menu.Closed += (_, _) => owner.BeginInvoke(new Action(menu.Dispose));
            menu.Show(btnEdge, new Point(0, btnEdge.Height));
        }

        /// <summary>
        /// Matches the saved screen by device name, ignoring case. If the name is not found, the
        /// primary screen is shown. Math.Max falls back to index 0 when no screen reports itself as
        /// primary. The suffix is added only when a name was saved but no longer matches any
        /// connected screen.
        /// </summary>
        internal string CurrentScreenText()
        {
            var screens = Screen.AllScreens;
            int index = Array.FindIndex(screens, sc => string.Equals(sc.DeviceName, cfg.NestEdgeScreen, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                return ScreenText(screens[index], index);
            }
            int primary = Math.Max(0, Array.FindIndex(screens, sc => sc.Primary));
            return ScreenText(screens[primary], primary) + (string.IsNullOrEmpty(cfg.NestEdgeScreen) ? "" : "（原屏幕未连接）");
        }

        internal void OnScreenClick(object? sender, EventArgs e)
        {
            var menu = new ContextMenuStrip { ShowCheckMargin = true, ShowImageMargin = false };
            var screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
            {
                var sc = screens[i];
                var item = new ToolStripMenuItem(ScreenText(sc, i)) { Checked = string.Equals(sc.DeviceName, cfg.NestEdgeScreen, StringComparison.OrdinalIgnoreCase) };
                item.Click += (_, _) =>
                {
                    cfg.NestEdgeScreen = sc.DeviceName;
                    ConfigurationService.Save(cfg);
                    btnScreen.Text = CurrentScreenText();
                    try { NestEdgeTrigger.Refresh(); } catch { }
                };
                menu.Items.Add(item);
            }
            menu.Closed += (_, _) => owner.BeginInvoke(new Action(menu.Dispose));
            menu.Show(btnScreen, new Point(0, btnScreen.Height));
        }

        /// <summary>
        /// The checkmark is found by comparing labels. The stored length is mapped through
        /// HandleLenText, so a value that maps to none of the three labels leaves every item
        /// unchecked.
        /// </summary>
        internal void OnHandleLenClick(object? sender, EventArgs e)
        {
            var menu = new ContextMenuStrip { ShowCheckMargin = true, ShowImageMargin = false };
            foreach (var (label, len) in new[] { ("短", 55), ("中", 89), ("长", 144) })
            {
                var item = new ToolStripMenuItem(label) { Checked = HandleLenText(cfg.NestEdgeHandleLenDip) == label };
                item.Click += (_, _) =>
                {
                    cfg.NestEdgeHandleLenDip = len;
                    ConfigurationService.Save(cfg);
                    btnLen.Text = HandleLenText(len);
                    try { NestEdgeTrigger.Refresh(); } catch { }
                };
                menu.Items.Add(item);
            }
            menu.Closed += (_, _) => owner.BeginInvoke(new Action(menu.Dispose));
            menu.Show(btnLen, new Point(0, btnLen.Height));
        }

        /// <summary>
        /// Uses separate state objects rather than lambdas. The menu state owns the strip and
        /// disposes it on close. Each option state carries its millisecond value back to the page.
        /// </summary>
        internal void OnDwellClick(object? sender, EventArgs e)
        {
            var state = new DwellMenuState { page = this, menu = new ContextMenuStrip { ShowCheckMargin = true, ShowImageMargin = false } };
            foreach (var (label, ms) in new[] { ("快（0.15 秒）", 150), ("中（0.3 秒）", 300), ("慢（0.5 秒）", 500) })
            {
                var option = new DwellOptionState { parent = state, v = ms };
                var item = new ToolStripMenuItem(label) { Checked = DwellText(cfg.NestEdgeDwellMs) == label };
                item.Click += option.OnClick;
                state.menu.Items.Add(item);
            }
            state.menu.Closed += state.OnMenuClosed;
            state.menu.Show(btnDwell, new Point(0, btnDwell.Height));
        }

        internal void OnAutoHideToggled(object? sender, EventArgs e)
        {
            cfg.NestEdgeAutoHide = swAutoHide.Checked;
            ConfigurationService.Save(cfg);
            try { NestEdgeTrigger.Refresh(); } catch { }
        }

        /// <summary>
        /// Clears the chosen screen so the primary screen is used, and resets the vertical fraction
        /// to 0.382 before refreshing.
        /// </summary>
        internal void OnResetScreenClick(object? sender, EventArgs e)
        {
            cfg.NestEdgeScreen = null;
            cfg.NestEdgeYFrac = 0.382;
            ConfigurationService.Save(cfg);
            btnScreen.Text = CurrentScreenText();
            try { NestEdgeTrigger.Refresh(); } catch { }
        }

        internal void OnStowClick(object? sender, EventArgs e)
        {
            // Toggles between the two modes. Any value other than "edge", including null, becomes
            // "edge".
            cfg.BoxStowMode = cfg.BoxStowMode == "edge" ? "nest" : "edge";
            ConfigurationService.Save(cfg);
            btnStow.Text = StowText(cfg.BoxStowMode);
            // The workspace is optional, and exceptions from applying the change are swallowed
            // after the setting has been saved.
            try { WorkspaceManager.Current?.ApplyBoxStowMode(); } catch { }
        }

        internal void OnOpenAtClick(object? sender, EventArgs e)
        {
            var state = new OpenAtMenuState { page = this, menu = new ContextMenuStrip { ShowCheckMargin = true, ShowImageMargin = false } };
            foreach (var (key, label) in NestOpenPlaces.Options)
            {
                var option = new OpenAtOptionState { parent = state, key = key };
                var item = new ToolStripMenuItem(label) { Checked = cfg.NestOpenTarget == key };
                item.Click += option.OnClick;
                state.menu.Items.Add(item);
            }
            state.menu.Closed += state.OnMenuClosed;
            state.menu.Show(btnOpenAt, new Point(0, btnOpenAt.Height));
        }

        internal void OnAppearanceClick(object? sender, EventArgs e)
        {
            var menu = new ContextMenuStrip { ShowCheckMargin = true, ShowImageMargin = false };
            foreach (var (key, label) in new[] { ("home", "跟随主页"), ("light", "浅色"), ("dark", "深色") })
            {
                // A null appearance is treated as "home" when deciding which item to check.
                var item = new ToolStripMenuItem(label) { Checked = (cfg.NestAppearance ?? "home") == key };
                item.Click += (_, _) =>
                {
                    cfg.NestAppearance = key;
                    ConfigurationService.Save(cfg);
                    btnAppearance.Text = AppearanceText(key);
                    try { NestWindow.NotifyAppearanceChanged(); } catch { }
                };
                menu.Items.Add(item);
            }
            menu.Closed += (_, _) => owner.BeginInvoke(new Action(menu.Dispose));
            menu.Show(btnAppearance, new Point(0, btnAppearance.Height));
        }

        internal void OnHoverClick(object? sender, EventArgs e)
        {
            var menu = new ContextMenuStrip { ShowCheckMargin = true, ShowImageMargin = false };
            foreach (var (ms, label) in new[] { (0, "关闭"), (600, "0.6 秒"), (1000, "1 秒"), (2000, "2 秒") })
            {
                // The exact stored value must equal one of the four options for any item to be
                // checked.
                var item = new ToolStripMenuItem(label) { Checked = cfg.NestHoverSwitchMs == ms };
                item.Click += (_, _) =>
                {
                    cfg.NestHoverSwitchMs = ms;
                    ConfigurationService.Save(cfg);
                    btnHover.Text = HoverText(ms);
                };
                menu.Items.Add(item);
            }
            menu.Closed += (_, _) => owner.BeginInvoke(new Action(menu.Dispose));
            menu.Show(btnHover, new Point(0, btnHover.Height));
        }
    }

    /// <summary>「打开位置」菜单里的一项。</summary>
    private sealed class OpenAtOptionState
    {
        public string key = null!;
        public OpenAtMenuState parent = null!;

        /// <summary>
        /// For the "custom" target, a folder must be picked first. Cancelling the dialog or
        /// choosing a blank path returns without changing or saving anything. The previous custom
        /// path is preselected only if that folder still exists.
        /// </summary>
        internal void OnClick(object? sender, EventArgs e)
        {
            var page = parent.page;
            if (key == "custom")
            {
                using (var dlg = new FolderBrowserDialog { Description = "选择打开天才猫文件时要进入的文件夹", UseDescriptionForTitle = true })
                {
                    if (Directory.Exists(page.cfg.NestOpenCustomPath))
                    {
                        dlg.SelectedPath = page.cfg.NestOpenCustomPath;
                    }
                    if (dlg.ShowDialog(page.owner) != DialogResult.OK || string.IsNullOrWhiteSpace(dlg.SelectedPath))
                    {
                        return;
                    }
                    page.cfg.NestOpenCustomPath = dlg.SelectedPath;
                }
            }
            // The target is saved only after a folder has been chosen for "custom". Every other
            // key is saved directly, and the caption is then rebuilt from the whole config.
            page.cfg.NestOpenTarget = key;
            ConfigurationService.Save(page.cfg);
            page.btnOpenAt.Text = NestOpenPlaces.DisplayName(page.cfg);
        }
    }

    /// <summary>「停留时间」菜单：关闭后释放菜单。</summary>
    private sealed class DwellMenuState
    {
        public ContextMenuStrip menu = null!;
        public NestPageState page = null!;

        /// <summary>
        /// Queues disposal through the owner, for the same reason as the lambda-based menus.
        /// </summary>
        internal void OnMenuClosed(object? sender, ToolStripDropDownClosedEventArgs e)
        {
            page.owner.BeginInvoke(new Action(menu.Dispose));
        }
    }

    /// <summary>「停留时间」菜单里的一项。</summary>
    private sealed partial class DwellOptionState
    {
        public int v;
        public DwellMenuState parent = null!;
    }
}
