/*
 * Builds two pages of the settings window: desktop tidying and general options. Each page stacks
 * card groups vertically from a running y offset, and each card holds rows that pair a label with
 * a switch, drop-down or button. Most handlers apply the change and store it at once, through the
 * janitor config, the manager config, a service, or GeniusPetManager.Settings. Rule rows read
 * their on/off state from _janitorConfig.Rules by rule id, and write back only to rules that exist
 * there. The general page puts its cards on an inner canvas and scrolls it on the mouse wheel by
 * moving the canvas.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;
using System.Linq;
using Timer = System.Windows.Forms.Timer;

namespace VelteRix.Prototype.UI
{
    public partial class SettingsCenterWindow : Form
    {
        /// <summary>
        /// Builds three cards: strategy switches, the rule table and manual actions. Each card sits
        /// at y, which then grows by the card's height plus an 8 px gap. The panel does not scroll,
        /// so the total height must fit the host.
        /// </summary>
        private Panel CreateDesktopTidyPanel()
        {
            var panel = new Panel { AutoScroll = false, BackColor = Color.Transparent, Dock = DockStyle.Fill };
            int y = 0;
            // All cards share this width, and rows are inset 4 px on each side (canvasWidth - 8).
            int canvasWidth = 652; 

            // A height of 176 fits three rows at y 28, 76 and 124, spaced 48 px apart.
            var groupStrategy = new SettingsCardGroup("自动整理策略") { Location = new Point(0, y), Width = canvasWidth, Height = 176 };
            var swAutoOnStart = new ZenithToggleSwitch { Checked = _janitorConfig.AutoRunOnStartup };
            swAutoOnStart.CheckedChanged += (_, _) =>
            {
                _janitorConfig.AutoRunOnStartup = swAutoOnStart.Checked;
                // Saves the whole janitor config on every flip, so the choice persists right away.
                AutoJanitorEngine.SaveConfig(_janitorConfig);
            };
            var rowAutoOnStart = new SettingsRowControl("启动时自动整理", "软件启动后自动归类整理桌面散乱文件", swAutoOnStart, true) { Location = new Point(4, 28), Width = canvasWidth - 8 };
            groupStrategy.Controls.Add(rowAutoOnStart);

            var cmbMode = new SettingsDropDown(new[] { "统一收纳：全部放进一个收纳盒", "按类型分流：分到各分类收纳盒" }, 240)
            {
                // Index 1 means ByCategory, and any other mode shows as 0. The handler is attached
                // after this initializer runs, so building the page saves nothing.
                SelectedIndex = _janitorConfig.OrganizeMode == JanitorOrganizeMode.ByCategory ? 1 : 0
            };
            cmbMode.SelectedIndexChanged += (_, _) =>
            {
                // This reverses the mapping. Any index other than 1, including -1, is stored as
                // Unified.
                _janitorConfig.OrganizeMode = cmbMode.SelectedIndex == 1 ? JanitorOrganizeMode.ByCategory : JanitorOrganizeMode.Unified;
                AutoJanitorEngine.SaveConfig(_janitorConfig);
            };
            var rowMode = new SettingsRowControl("整理分流模式", "设置文件整理时的目标归类规则", cmbMode, true) { Location = new Point(4, 76), Width = canvasWidth - 8 };
            groupStrategy.Controls.Add(rowMode);

            // 当日新文件缓冲：桌面新文件先放「今日新增」盒、次日自动归档
            var swInbox = new ZenithToggleSwitch { Checked = _manager.Config.DesktopInboxEnabled };
            // The state is read from _manager.Config, but the write goes through
            // DesktopInboxService, not through the config directly.
            swInbox.CheckedChanged += (_, _) => DesktopInboxService.SetEnabled(swInbox.Checked);
            var rowInbox = new SettingsRowControl("新文件先放进「今日新增」", "新落到桌面的文件先放在一个小盒子里，当天随便用，第二天自动归类", swInbox, false) { Location = new Point(4, 124), Width = canvasWidth - 8 };
            groupStrategy.Controls.Add(rowInbox);

            panel.Controls.Add(groupStrategy);
            y += groupStrategy.Height + 8;

            // This must run before the height calculation below, because it replaces _ruleRows.
            BuildRuleRows();
            // One 26 px header plus 26 px per rule. With seven rules that is 26 + 182 = 208, so
            // the card is 28 + 208 + 8 = 244 px tall.
            int tableHeight = 26 + _ruleRows.Count * 26;
            var groupTable = new SettingsCardGroup("文件分类规则") { Location = new Point(0, y), Width = canvasWidth, Height = 28 + tableHeight + 8 };
            var tableControl = new RuleTableControl(_ruleRows) { Location = new Point(6, 28), Size = new Size(canvasWidth - 12, tableHeight), BackColor = Color.Transparent };
            groupTable.Controls.Add(tableControl);
            panel.Controls.Add(groupTable);
            y += groupTable.Height + 8;

            var groupExec = new SettingsCardGroup("手动整理") { Location = new Point(0, y), Width = canvasWidth, Height = 68 };
            var execRow = new Panel { Location = new Point(14, 28), Size = new Size(canvasWidth - 28, 34), BackColor = Color.Transparent };
            var btnExecute = CreateStyledButton("立即整理桌面", Color.FromArgb(59, 130, 246), Color.White, new Point(0, 2), 196, 30);
            btnExecute.Click += (_, _) =>
            {
                // The click handler waits for the janitor run to return its counts before it
                // updates the label.
                var res = AutoJanitorEngine.Execute(_manager, null, null);
                // When all four counts are zero, the button shows the engine-off text and no
                // toast. Example: scanned 12 with nothing moved gives the "already tidy" text.
                // Routed 3, archived 1 and recycled 0 gives "✓ 归盒 3 · 沉淀 1 · 回收 0".
                bool nothing = res.TotalScanned == 0 && res.RoutedCount == 0 && res.ArchivedCount == 0 && res.RecycledCount == 0;
                int moved = res.RoutedCount + res.ArchivedCount + res.RecycledCount;
                btnExecute.Text = nothing ? "自洁引擎已关闭" : moved == 0 ? "桌面已整洁，无需整理" : $"✓ 归盒 {res.RoutedCount} · 沉淀 {res.ArchivedCount} · 回收 {res.RecycledCount}";
                if (!nothing)
                {
                    // Any exception from the toast is swallowed, so the label reset below is still
                    // scheduled.
                    try { TidyResultToast.Show(_manager, res); } catch (Exception) { }
                }
                // A one-shot timer restores the label after 2.5 s and stops and disposes itself in
                // its own tick. Each click makes a new timer, so quick repeated clicks leave
                // several pending resets.
                var resetTimer = new Timer { Interval = 2500 };
                resetTimer.Tick += (ts, te) => { btnExecute.Text = "立即整理桌面"; resetTimer.Stop(); resetTimer.Dispose(); };
                resetTimer.Start();
            };
            execRow.Controls.Add(btnExecute);
            var btnRestore = CreateStyledButton("找回归档文件", Color.FromArgb(46, 53, 70), Color.White, new Point(206, 2), 120, 30);
            btnRestore.Click += (_, _) => ArchiveRestoreService.ShowOffer(_manager);
            execRow.Controls.Add(btnRestore);
            var btnLog = CreateStyledButton("查看整理日志", Color.FromArgb(46, 53, 70), Color.White, new Point(336, 2), 120, 30);
            btnLog.Click += (_, _) => AutoJanitorEngine.OpenAuditLog();
            execRow.Controls.Add(btnLog);
            groupExec.Controls.Add(execRow);
            panel.Controls.Add(groupExec);

            return panel;
        }

        /// <summary>
        /// Replaces _ruleRows with seven fixed rows. The extension strings are display text only;
        /// only the rule id links a row to _janitorConfig.Rules.
        /// </summary>
        private void BuildRuleRows()
        {
            _ruleRows = new List<DisplayRuleRow>
            {
                MakeRuleRow("目录", "--", "目录归集", "rule_route_dirs", true),
                MakeRuleRow("文档", ".doc|.docx|.pdf|.txt|.xlsx|.pptx...", "常用办公文档", "rule_route_docs", true),
                MakeRuleRow("压缩", ".001|.7z|.a|.apm|.ar|.arj|.zip|.rar...", "安装包与压缩", "rule_route_installers", true),
                MakeRuleRow("图片", ".bmp|.jpg|.jpeg|.png|.gif|.webp...", "图片与照片", "rule_route_images", true),
                MakeRuleRow("快捷方式", ".lnk", "快捷方式", "rule_protect_shortcuts", true),
                MakeRuleRow("网址", ".url", "常用网址", "rule_route_urls", false),
                MakeRuleRow("视频", ".mp4|.3gp|.avi|.wmv|.mkv...", "影音视频", "rule_route_videos", false),
            };
        }

        /// <summary>
        /// The row starts enabled if the first rule with this id is enabled. If no rule has the id,
        /// fallbackEnabled decides. The row's callback sends later flips to ToggleJanitorRule.
        /// </summary>
        private DisplayRuleRow MakeRuleRow(string typeName, string extensions, string partitionName, string ruleId, bool fallbackEnabled)
        {
            var config = _janitorConfig.Rules.FirstOrDefault(x => x.Id == ruleId);
            return new DisplayRuleRow(typeName, extensions, partitionName, config?.Enabled ?? fallbackEnabled, on =>
            {
                ToggleJanitorRule(ruleId, on);
            });
        }

        /// <summary>
        /// Changes and saves only when a rule with this id exists. A row shown from its fallback
        /// value can be toggled on screen, but nothing is stored.
        /// </summary>
        private void ToggleJanitorRule(string ruleId, bool enabled)
        {
            var config = _janitorConfig.Rules.FirstOrDefault(x => x.Id == ruleId);
            if (config != null)
            {
                config.Enabled = enabled;
                AutoJanitorEngine.SaveConfig(_janitorConfig);
            }
        }

        /// <summary>
        /// Unlike the tidy page, cards go onto an inner canvas. The canvas height is set after all
        /// cards are placed, and the wheel handler below moves the canvas to scroll.
        /// </summary>
        private Panel CreateGeneralPanel()
        {
            var panel = new Panel { AutoScroll = false, BackColor = Color.Transparent, Dock = DockStyle.Fill };
            int y = 0;
            int canvasWidth = 652;
            var canvas = new Panel { BackColor = Color.Transparent, Location = Point.Empty, Width = canvasWidth };
            panel.Controls.Add(canvas);

            var groupStart = new SettingsCardGroup("启动与系统") { Location = new Point(0, y), Width = canvasWidth, Height = 176 };
            // The startup state is read from StartupManager itself rather than from saved config.
            var swStartup = new ZenithToggleSwitch { Checked = StartupManager.IsStartupEnabled() };
            swStartup.CheckedChanged += (_, _) => { if (swStartup.Checked) StartupManager.EnableStartup(); else StartupManager.DisableStartup(); };
            var rowStart = new SettingsRowControl("开机启动", "开机后自动在后台运行", swStartup, true) { Location = new Point(4, 28), Width = canvasWidth - 8 };
            groupStart.Controls.Add(rowStart);

            var swContextMenu = new ZenithToggleSwitch { Checked = DesktopContextMenuService.IsContextMenuEnabled() };
            swContextMenu.CheckedChanged += (_, _) => 
            { 
                if (swContextMenu.Checked) DesktopContextMenuService.EnableContextMenu(); 
                else DesktopContextMenuService.DisableContextMenu(); 
            };
            var rowContextMenu = new SettingsRowControl("桌面右键菜单", "在桌面空白处右键菜单添加快捷操作", swContextMenu, true) { Location = new Point(4, 76), Width = canvasWidth - 8 };
            groupStart.Controls.Add(rowContextMenu);

            var swIcons = new ZenithToggleSwitch { Checked = DesktopIconManager.IsNativeDesktopIconsHidden() };
            // This flips the icons on each change instead of setting them to Checked. It stays
            // correct only while the switch matches the state read at construction.
            swIcons.CheckedChanged += (_, _) => DesktopIconManager.ToggleNativeDesktopIcons();
            var rowIcons = new SettingsRowControl("隐藏原生图标", "隐藏桌面上散落的原始图标，仅保留收纳盒", swIcons, false) { Location = new Point(4, 124), Width = canvasWidth - 8 };
            groupStart.Controls.Add(rowIcons);

            canvas.Controls.Add(groupStart);
            y += groupStart.Height + 8;

            var groupView = new SettingsCardGroup("桌面交互") { Location = new Point(0, y), Width = canvasWidth, Height = 224 };
            var swDblClick = new ZenithToggleSwitch { Checked = _manager.Config.DesktopDoubleClickToggle };
            swDblClick.CheckedChanged += (_, _) => { _manager.Config.DesktopDoubleClickToggle = swDblClick.Checked; _manager.SaveConfig(); };
            var rowDblClick = new SettingsRowControl("双击桌面只留壁纸", "双击桌面空白处，收纳盒、小组件、小猫和桌面图标全部隐藏；再双击恢复", swDblClick, true) { Location = new Point(4, 28), Width = canvasWidth - 8 };
            groupView.Controls.Add(rowDblClick);

            var swLock = new ZenithToggleSwitch { Checked = _manager.IsAllLocked };
            // Also a toggle, based on IsAllLock's value when the page was built.
            swLock.CheckedChanged += (_, _) => _manager.ToggleAllLock();
            var rowLock = new SettingsRowControl("锁定收纳盒", "固定收纳盒位置与大小，防止误触拖动", swLock, true) { Location = new Point(4, 76), Width = canvasWidth - 8 };
            groupView.Controls.Add(rowLock);

            var swPet = new ZenithToggleSwitch { Checked = GeniusPetManager.IsPetShown };
            // The pet is likewise toggled, not set, from the switch's value.
            swPet.CheckedChanged += (_, _) => GeniusPetManager.TogglePet();
            var rowPet = new SettingsRowControl("桌面宠物", "桌面上显示天才猫，右键它有常用功能、双击打开快捷卡片；关掉后可从托盘菜单再打开", swPet, true) { Location = new Point(4, 124), Width = canvasWidth - 8 };
            groupView.Controls.Add(rowPet);

            var swPeek = new ZenithToggleSwitch { Checked = Program.IsTopPeekDockEnabled };
            // Sets the property directly, with no SaveConfig call here.
            swPeek.CheckedChanged += (_, _) => Program.IsTopPeekDockEnabled = swPeek.Checked;
            var rowPeek = new SettingsRowControl("顶部窗口速览", "把常用窗口固定在屏幕顶部，鼠标停一下就能临时查看", swPeek, true) { Location = new Point(4, 172), Width = canvasWidth - 8 };
            groupView.Controls.Add(rowPeek);

            canvas.Controls.Add(groupView);
            y += groupView.Height + 8;

            var groupMiao = new SettingsCardGroup("喵一下（空格预览 · 划词菜单）") { Location = new Point(0, y), Width = canvasWidth, Height = 80 };
            string miaoExePath = GetMiaoYiXiaInstallPath();
            // The component counts as installed only with a non-empty path to an existing file.
            // Running is checked only when installed, by process name or by a window with that
            // title.
            bool installed = !string.IsNullOrEmpty(miaoExePath) && File.Exists(miaoExePath);
            bool running = installed && (Process.GetProcessesByName("MiaoYiXia").Length > 0 || Win32.FindWindow(null, "MiaoYiXia.MsgWnd") != IntPtr.Zero);
            if (installed)
            {
                var btnGo = CreateStyledButton("打开设置", Color.FromArgb(46, 53, 70), Color.FromArgb(214, 222, 234), new Point(0, 0), 96, 28);
                btnGo.Click += MiaoLinkButton_Click;
                // The running status is captured once when the page is built and is not refreshed
                // later.
                var rowMiao = new SettingsRowControl($"已安装（{(running ? "正在运行" : "未运行")}）", "独立轻量快捷组件：按空格极速预览，选中文字弹出小胶囊菜单", btnGo, false) { Location = new Point(4, 28), Width = canvasWidth - 8 };
                groupMiao.Controls.Add(rowMiao);
            }
            else
            {
                var btnSite = CreateStyledButton("了解喵一下", Color.FromArgb(46, 53, 70), Color.FromArgb(214, 222, 234), new Point(0, 0), 96, 28);
                // Any failure to launch the shell is ignored.
                btnSite.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.desk-helper.example") { UseShellExecute = true }); } catch { } };
                var rowMiao = new SettingsRowControl("未安装喵一下", "独立空格文件预览与全局划词小助手，轻量高效，零输入延迟", btnSite, false) { Location = new Point(4, 28), Width = canvasWidth - 8 };
                groupMiao.Controls.Add(rowMiao);
            }
            canvas.Controls.Add(groupMiao);
            y += groupMiao.Height + 8;

            var groupTray = new SettingsCardGroup("系统托盘") { Location = new Point(0, y), Width = canvasWidth, Height = 80 };
            // The key order must match the drop-down item order, because positions map between
            // them.
            var trayKeys = new[] { "toggle", "home", "settings", "search" };
            var cmbTray = new SettingsDropDown(new[] { "显示 / 隐藏所有收纳盒", "打开主页面板", "打开设置中心", "打开快速搜索" }, 220)
            {
                // A null action counts as "toggle". An unknown key gives IndexOf -1, which is
                // clamped to 0. Example: "settings" selects 2, and "xyz" selects 0.
                SelectedIndex = Math.Max(0, Array.IndexOf(trayKeys, _manager.Config.TrayClickAction ?? "toggle"))
            };
            // Math.Max stops a -1 selection from indexing outside trayKeys.
            cmbTray.SelectedIndexChanged += (_, _) => { _manager.Config.TrayClickAction = trayKeys[Math.Max(0, cmbTray.SelectedIndex)]; _manager.SaveConfig(); };
            var rowTray = new SettingsRowControl("单击托盘图标", "单击任务栏右下角的天才猫图标时执行的动作", cmbTray, false) { Location = new Point(4, 28), Width = canvasWidth - 8 };
            groupTray.Controls.Add(rowTray);

            canvas.Controls.Add(groupTray);
            y += groupTray.Height + 8;

            var groupLogs = new SettingsCardGroup("整理记录") { Location = new Point(0, y), Width = canvasWidth, Height = 80 };
            var btnHistory = CreateStyledButton("查看历史记录", Color.FromArgb(59, 130, 246), Color.White, new Point(0, 0), 120, 28);
            // This opens the same restore offer as the tidy page's restore button.
            btnHistory.Click += (_, _) => ArchiveRestoreService.ShowOffer(_manager);
            var rowLogs = new SettingsRowControl("历史记录与撤销", "查看历史整理记录，可一键将文件还原至桌面原位", btnHistory, false) { Location = new Point(4, 28), Width = canvasWidth - 8 };
            groupLogs.Controls.Add(rowLogs);
            canvas.Controls.Add(groupLogs);
            y += groupLogs.Height + 8;

            var groupStretch = new SettingsCardGroup("伸懒腰提醒") { Location = new Point(0, y), Width = canvasWidth, Height = 224 };
            var swRest = new ZenithToggleSwitch { Checked = GeniusPetManager.Settings.RestReminder };
            // Reads Settings, changes one field and assigns it back. The change reaches
            // GeniusPetManager only through that assignment.
            swRest.CheckedChanged += (_, _) => { var s = GeniusPetManager.Settings; s.RestReminder = swRest.Checked; GeniusPetManager.Settings = s; };
            var rowRest = new SettingsRowControl("休息提醒", "连续用电脑太久时，小猫伸懒腰提醒你起来走走，保护脊柱和眼睛", swRest, true) { Location = new Point(4, 28), Width = canvasWidth - 8 };
            groupStretch.Controls.Add(rowRest);

            var restIntervals = new[] { 30, 45, 50, 60, 90 };
            int curEvery = GeniusPetManager.Settings.RestEveryMinutes;
            // A stored value outside the list is shown as 50, but it stays stored until the button
            // is clicked.
            if (Array.IndexOf(restIntervals, curEvery) < 0) curEvery = 50;
            Button btnInterval = CreateStyledButton(curEvery + " 分钟", Color.FromArgb(46, 53, 70), Color.White, new Point(0, 0), 106, 28);
            btnInterval.Click += (_, _) =>
            {
                int idx = Array.IndexOf(restIntervals, GeniusPetManager.Settings.RestEveryMinutes);
                // Advances to the next interval and wraps at the end. An unknown stored value goes
                // to the first entry. Example: 90 is at index 4, (4 + 1) % 5 = 0, so the next
                // value is 30. A stored 40 also becomes 30, even though the button showed 50.
                int next = restIntervals[(idx < 0 ? 0 : idx + 1) % restIntervals.Length];
                var s = GeniusPetManager.Settings; s.RestEveryMinutes = next; GeniusPetManager.Settings = s;
                btnInterval.Text = next + " 分钟";
            };
            var rowEvery = new SettingsRowControl("提醒间隔", "连续使用电脑多长时间触发休息提醒", btnInterval, true) { Location = new Point(4, 76), Width = canvasWidth - 8 };
            groupStretch.Controls.Add(rowEvery);

            var breakIntervals = new[] { 3, 5, 10 };
            int curBreak = GeniusPetManager.Settings.RestBreakMinutes;
            // Unknown break values are shown as 5 without being saved.
            if (Array.IndexOf(breakIntervals, curBreak) < 0) curBreak = 5;
            Button btnBreak = CreateStyledButton(curBreak + " 分钟", Color.FromArgb(46, 53, 70), Color.White, new Point(0, 0), 106, 28);
            btnBreak.Click += (_, _) =>
            {
                int idx = Array.IndexOf(breakIntervals, GeniusPetManager.Settings.RestBreakMinutes);
                // Example: 10 is at index 2, (2 + 1) % 3 = 0, so the next value is 3. An unknown
                // stored value also becomes 3.
                int next = breakIntervals[(idx < 0 ? 0 : idx + 1) % breakIntervals.Length];
                var s = GeniusPetManager.Settings; s.RestBreakMinutes = next; GeniusPetManager.Settings = s;
                btnBreak.Text = next + " 分钟";
            };
            var rowBreak = new SettingsRowControl("休息判定", "离开电脑无输入满该时间后，自动视为已休息并重新计时", btnBreak, true) { Location = new Point(4, 124), Width = canvasWidth - 8 };
            groupStretch.Controls.Add(rowBreak);

            // 护眼提醒（20-20-20）开关
            var swEyeCare = new ZenithToggleSwitch { Checked = GeniusPetManager.Settings.RestEyeCare };
            // Uses the same read-modify-assign pattern as the other rest settings.
            swEyeCare.CheckedChanged += (_, _) => { var s = GeniusPetManager.Settings; s.RestEyeCare = swEyeCare.Checked; GeniusPetManager.Settings = s; };
            var rowEye = new SettingsRowControl("护眼提醒 (20-20-20)", "每用电脑 20 分钟提醒看远方 20 秒，仅冒气泡不打扰动作", swEyeCare, false) { Location = new Point(4, 172), Width = canvasWidth - 8 };
            groupStretch.Controls.Add(rowEye);

            canvas.Controls.Add(groupStretch);
            y += groupStretch.Height + 8;

            // The six cards total 864 px plus six 8 px gaps, so y is 912 and the canvas is 928 px
            // with a 16 px bottom margin.
            canvas.Height = y + 16;
            // The wheel handler captures this offset, so it persists across wheel events as the
            // current scroll position in pixels.
            int scrollY = 0;

            MouseEventHandler panelWheel = (s, e) =>
            {
                // Each wheel event moves 52 px, whatever the size of its delta. A positive delta
                // scrolls up. Scrolling down does nothing when the canvas already fits.
                int step = 52, visibleAreaHeight = panel.ClientSize.Height, delta = e.Delta;
                if (delta > 0) scrollY -= step;
                else { if (canvas.Height <= visibleAreaHeight) return; scrollY += step; }
                // Clamps the offset to the range 0 to canvas.Height - visible. Example: with 600
                // px visible and a 928 px canvas, the maximum is 328, so a seventh step down from
                // 312 (364) is held at 328.
                int maxScroll = Math.Max(0, canvas.Height - visibleAreaHeight);
                scrollY = Math.Max(0, Math.Min(scrollY, maxScroll));
                // Moves the canvas up by the offset. Scrolling up past the top returns to 0.
                canvas.Location = new Point(0, -scrollY);
            };

            MouseEventHandler onGeneralWheel = panelWheel;
            // The handler goes on the panel and on every control under it at this moment, so the
            // wheel scrolls over any child. Controls added later do not get it.
            AttachRecursiveMouseWheel(panel);

            void AttachRecursiveMouseWheel(Control control)
            {
                control.MouseWheel += onGeneralWheel;
                foreach (Control child in control.Controls) AttachRecursiveMouseWheel(child);
            }

            return panel;
        }
    }
}
