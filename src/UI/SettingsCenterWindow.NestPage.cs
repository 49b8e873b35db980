using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.Services;
using System.Linq;

namespace VelteRix.Prototype.UI;

public partial class SettingsCenterWindow : Form
{
    /// <summary>
    /// Builds the file-manager page: one card of file-manager rows, a link line to the nest tab,
    /// and one card for the custom folder commands, all stacked on a canvas whose final height
    /// drives scrolling.
    /// </summary>
    private Panel CreateFilesPanel()
    {
        // The outer panel only clips and receives wheel events; the cards live on the canvas,
        // which is moved rather than scrolled.
        Panel panel = new()
        {
            AutoScroll = false,
            BackColor = Color.Transparent,
            Dock = DockStyle.Fill
        };
        // The canvas Height is left unset here and is assigned at the end, once curY knows how
        // tall the stacked cards are.
        Panel canvas = new()
        {
            BackColor = Color.Transparent,
            Location = Point.Empty,
            Width = 652
        };
        panel.Controls.Add(canvas);

        int curY = 0;
        int fileCardWidth = 652;
        int scrollY = 0;
        // Wheel scrolling moves the canvas up by half the wheel delta, clamped to the overflow.
        // Example: canvas 900 high, client 600, so maxScroll is 300; one notch down (Delta -120)
        // takes scrollY from 0 to 60 and places the canvas at y -60.
        panel.MouseWheel += (s, e) =>
        {
            int maxScroll = Math.Max(0, canvas.Height - panel.ClientSize.Height);
            // When the content fits the client area there is nothing to scroll, and the canvas
            // stays at y 0.
            if (maxScroll <= 0) return;
            scrollY = Math.Clamp(scrollY - e.Delta / 2, 0, maxScroll);
            canvas.Location = new Point(0, -scrollY);
        };

        // cfg is the live config object, not a copy made here; each handler mutates it and then
        // saves the whole object.
        var cfg = _manager.Config;

        // 卡片一：天才猫文件
        SettingsCardGroup group1 = new("天才猫文件") { Location = new Point(0, curY), Width = fileCardWidth };
        // r1 is the row cursor inside the card, and it starts at 28 to clear the card title. Each
        // row then advances it by 48.
        int r1 = 28;

        // The button caption doubles as the current value. Each click flips the flag, saves, and
        // rewrites the caption from the new value so the caption and the config stay in step.
        var btnOpenMode = CreateStyledButton(cfg.FileManagerUseGenius ? "天才猫文件" : "资源管理器", Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        btnOpenMode.Click += (_, _) =>
        {
            cfg.FileManagerUseGenius = !cfg.FileManagerUseGenius;
            ConfigurationService.Save(cfg);
            btnOpenMode.Text = cfg.FileManagerUseGenius ? "天才猫文件" : "资源管理器";
        };
        var row1 = new SettingsRowControl("打开文件夹时使用", "选择打开文件夹时的默认文件管理器（按住 Shift 点击可单次使用资源管理器）", btnOpenMode) { Location = new Point(4, r1), Width = fileCardWidth - 8 };
        group1.Controls.Add(row1);
        r1 += 48;

        var swWinE = new ZenithToggleSwitch { Checked = cfg.FileManagerTakeOverWinE };
        // Save runs before WinEOverride.Sync, so Sync is handed a config whose flag already
        // matches the switch.
        swWinE.CheckedChanged += (_, _) => { cfg.FileManagerTakeOverWinE = swWinE.Checked; ConfigurationService.Save(cfg); VelteRix.Prototype.Services.Files.WinEOverride.Sync(cfg); };
        var row2 = new SettingsRowControl("用 Win+E 打开天才猫文件", "按 Win+E 打开天才猫文件而不是资源管理器（随时可以关掉还原）", swWinE) { Location = new Point(4, r1), Width = fileCardWidth - 8 };
        group1.Controls.Add(row2);
        r1 += 48;

        var btnPinFile = CreateStyledButton("固定到任务栏…", Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        btnPinFile.Click += (_, _) =>
        {
            // The launcher is looked up next to the running program's base directory. If it is
            // absent, the user only gets a warning box.
            string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "天才猫文件.exe");
            if (File.Exists(launcher))
            {
                // Explorer's /select switch opens the containing folder with the file highlighted.
                // The path is quoted so spaces in it survive.
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{launcher}\"");
                MessageBox.Show("已定位到 天才猫文件.exe，右键选择“固定到任务栏”即可随时在任务栏一键打开天才猫文件！", "天才猫文件快捷方式", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("未找到 天才猫文件.exe 启动器文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        var row3 = new SettingsRowControl("固定到任务栏", "把天才猫文件放到任务栏，一键打开", btnPinFile) { Location = new Point(4, r1), Width = fileCardWidth - 8 };
        group1.Controls.Add(row3);
        r1 += 48;

        var swBoxFolders = new ZenithToggleSwitch { Checked = cfg.FileManagerOpenBoxFolders };
        swBoxFolders.CheckedChanged += (_, _) => { cfg.FileManagerOpenBoxFolders = swBoxFolders.Checked; ConfigurationService.Save(cfg); };
        var row4 = new SettingsRowControl("收纳盒文件夹快捷方式", "收纳盒与文件夹映射中的文件夹快捷方式也使用天才猫文件打开", swBoxFolders) { Location = new Point(4, r1), Width = fileCardWidth - 8 };
        group1.Controls.Add(row4);
        r1 += 48;

        var swHidden = new ZenithToggleSwitch { Checked = cfg.FileManagerShowHidden };
        swHidden.CheckedChanged += (_, _) => { cfg.FileManagerShowHidden = swHidden.Checked; ConfigurationService.Save(cfg); };
        var row5 = new SettingsRowControl("显示隐藏文件", "是否在文件列表中显示系统或隐藏属性的文件和文件夹", swHidden) { Location = new Point(4, r1), Width = fileCardWidth - 8 };
        group1.Controls.Add(row5);
        r1 += 48;

        var swExt = new ZenithToggleSwitch { Checked = cfg.FileManagerShowExtensions };
        swExt.CheckedChanged += (_, _) => { cfg.FileManagerShowExtensions = swExt.Checked; ConfigurationService.Save(cfg); };
        var row6 = new SettingsRowControl("显示文件扩展名", "总是显示文件名末尾的扩展名（如 .txt、.png）", swExt) { Location = new Point(4, r1), Width = fileCardWidth - 8 };
        group1.Controls.Add(row6);
        r1 += 48;

        var swHideOnClose = new ZenithToggleSwitch { Checked = cfg.FileManagerHideOnClose };
        swHideOnClose.CheckedChanged += (_, _) => { cfg.FileManagerHideOnClose = swHideOnClose.Checked; ConfigurationService.Save(cfg); };
        var row7 = new SettingsRowControl("关闭窗口时隐藏到后台", "开启后关闭窗口仅隐藏到后台，不占 CPU，下次打开秒开", swHideOnClose) { Location = new Point(4, r1), Width = fileCardWidth - 8 };
        group1.Controls.Add(row7);
        r1 += 48;

        var btnOpenFav = CreateStyledButton("打开收藏", Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        // Opens the file manager at the user profile folder. The two null arguments are passed
        // through as is.
        btnOpenFav.Click += (_, _) => VelteRix.Prototype.UI.Files.FileManager.Open(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), null, null);
        var row8 = new SettingsRowControl("管理收藏", "打开天才猫文件并查看和管理收藏夹与标签页", btnOpenFav, false) { Location = new Point(4, r1), Width = fileCardWidth - 8 };
        group1.Controls.Add(row8);
        r1 += 48;

        // The card is sized to the last row cursor plus an 8-pixel bottom margin. Example: eight
        // rows give 28 + 8×48 = 412, so the height is 420.
        group1.Height = r1 + 8;
        canvas.Controls.Add(group1);
        // The next item starts 12 pixels below the card.
        curY += group1.Height + 12;

        // 猫窝设置已统一到“猫窝”页；这里留一行跳转
        var hint = new Label
        {
            Text = "猫窝的设置已移到“猫窝”页 ›",
            AutoSize = true,
            Cursor = Cursors.Hand,
            ForeColor = Color.FromArgb(10, 132, 255),
            Font = ZenithFontManager.Create(11f, FontStyle.Regular),
            Location = new Point(4, curY + 4)
        };
        // Clicking the link switches the window to tab index 10.
        hint.Click += (_, _) => SwitchTab(10);
        canvas.Controls.Add(hint);
        // Reserves 36 pixels for the link line before the next card.
        curY += 36;

        // 卡片二：AI 工作流命令
        SettingsCardGroup group2 = new("AI 工作流命令") { Location = new Point(0, curY), Width = fileCardWidth };
        int r2 = 28;
        var btnCustomCmd = CreateStyledButton("配置命令…", Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        btnCustomCmd.Click += (_, _) =>
        {
            // The dialog is built fresh on every click and disposed by the using block. Its rows
            // are filled from cfg each time it opens.
            Form inputForm = new Form { Text = "配置 AI 工作流命令", Size = new Size(540, 320), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.FromArgb(30, 32, 40), ForeColor = Color.White };
            using (inputForm)
            {
                Label lblHint = new Label { Text = "可在文件夹右键菜单中快速调用（最多 3 条），{path} 会自动替换为目标文件夹路径：", Location = new Point(20, 15), Size = new Size(490, 24), ForeColor = Color.FromArgb(180, 180, 190) };
                inputForm.Controls.Add(lblHint);

                // Keeps each pair of name and command boxes together, so saving can read them back
                // in the same order as the rows.
                var rowInputs = new List<(TextBox name, TextBox cmd)>();
                int yOffset = 48;
                // Always shows exactly three rows, whether the list holds fewer or more entries.
                // Missing entries give empty boxes.
                for (int i = 0; i < 3; i++)
                {
                    string defaultName = "";
                    string defaultCmd = "";
                    if (cfg.CustomAiCommands.Count > i)
                    {
                        // Stored entries have the form name|command. The split is limited to two
                        // parts, so later '|' characters stay in the command. An entry with no '|'
                        // fills only the name box.
                        string[] parts = cfg.CustomAiCommands[i].Split('|', 2);
                        defaultName = parts[0];
                        if (parts.Length > 1) defaultCmd = parts[1];
                    }

                    Label lbl = new Label { Text = $"命令 {i + 1}:", Location = new Point(20, yOffset + 3), Size = new Size(60, 20), ForeColor = Color.FromArgb(200, 200, 210) };
                    TextBox txtName = new TextBox { Text = defaultName, Location = new Point(85, yOffset), Size = new Size(95, 23), BackColor = Color.FromArgb(45, 48, 60), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                    TextBox txtCmd = new TextBox { Text = defaultCmd, Location = new Point(190, yOffset), Size = new Size(320, 23), BackColor = Color.FromArgb(45, 48, 60), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                    inputForm.Controls.Add(lbl); inputForm.Controls.Add(txtName); inputForm.Controls.Add(txtCmd);
                    rowInputs.Add((txtName, txtCmd));
                    yOffset += 36;
                }

                // Setting DialogResult on the buttons closes the dialog and makes ShowDialog
                // return that value without a click handler. AcceptButton and CancelButton bind
                // Enter and Esc to them.
                Button btnOk = new Button { Text = "保存", Location = new Point(320, 220), Size = new Size(90, 32), DialogResult = DialogResult.OK, BackColor = GeniusSkins.AccentColor, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
                Button btnCancel = new Button { Text = "取消", Location = new Point(420, 220), Size = new Size(90, 32), DialogResult = DialogResult.Cancel, BackColor = Color.FromArgb(50, 52, 65), FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
                inputForm.Controls.Add(btnOk); inputForm.Controls.Add(btnCancel);
                inputForm.AcceptButton = btnOk; inputForm.CancelButton = btnCancel;

                // Nothing is written unless the user saves. Cancel or closing the dialog leaves
                // cfg.CustomAiCommands untouched.
                if (inputForm.ShowDialog(this) == DialogResult.OK)
                {
                    var newCommands = new List<string>();
                    foreach (var row in rowInputs)
                    {
                        string name = row.name.Text.Trim();
                        string cmd = row.cmd.Text.Trim();
                        // A row counts only when both the trimmed name and the trimmed command are
                        // non-empty. Half-filled rows are silently dropped.
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(cmd))
                        {
                            newCommands.Add($"{name}|{cmd}");
                        }
                    }
                    // The list is replaced, not merged. Any stored entries beyond the third, which
                    // were never shown, are discarded on save.
                    cfg.CustomAiCommands = newCommands;
                    ConfigurationService.Save(cfg);
                }
            }
        };
        var row9 = new SettingsRowControl("在这里打开 AI 工具", "在文件夹右键菜单中添加快捷命令（如 Claude、Codex，{path} 自动替换为当前路径）", btnCustomCmd, false) { Location = new Point(4, r2), Width = fileCardWidth - 8 };
        group2.Controls.Add(row9);
        r2 += 48;
        group2.Height = r2 + 8;
        canvas.Controls.Add(group2);
        curY += group2.Height + 12;

        // This final height, 20 pixels past the last card, is what the wheel handler measures the
        // overflow against.
        canvas.Height = curY + 20;
        return panel;
    }

    /// <summary>
    /// Builds the nest page as one card. Its handle sub-rows are shown or hidden together depending
    /// on whether the screen-edge trigger is off, and the card and canvas heights are recomputed
    /// each time.
    /// </summary>
    private Panel CreateNestPanel()
    {
        Panel panel = new()
        {
            AutoScroll = false,
            BackColor = Color.Transparent,
            Dock = DockStyle.Fill
        };
        Panel canvas = new()
        {
            BackColor = Color.Transparent,
            Location = Point.Empty,
            Width = 652
        };
        panel.Controls.Add(canvas);
        int curY = 0;
        int navCardWidth = 652;

        // 轻量滚动（与“文件”标签同样的手法）
        int scrollY = 0;
        // Same wheel scrolling as the file page: half the wheel delta per event, clamped to the
        // canvas overflow.
        panel.MouseWheel += (s, e) =>
        {
            int maxScroll = Math.Max(0, canvas.Height - panel.ClientSize.Height);
            if (maxScroll <= 0) return;
            scrollY = Math.Clamp(scrollY - e.Delta / 2, 0, maxScroll);
            canvas.Location = new Point(0, -scrollY);
        };

        var cfg = _manager.Config;

        // 卡片二：猫窝快捷面板
        SettingsCardGroup group2 = new("猫窝快捷面板") { Location = new Point(0, curY), Width = navCardWidth };
        int r2 = 28;

        // Shows the configured hotkey string, or Ctrl+Alt+E when the setting is null or empty.
        var btnNestHotkey = CreateStyledButton(string.IsNullOrEmpty(cfg.NestHotkey) ? "Ctrl+Alt+E" : cfg.NestHotkey, Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        var row11 = new SettingsRowControl("唤出快捷键", "按此全局快捷键随时在鼠标位置呼出猫窝快捷收纳盒", btnNestHotkey) { Location = new Point(4, r2), Width = navCardWidth - 8 };
        group2.Controls.Add(row11);
        r2 += 48;

        // 屏幕边缘悬停唤出（把手/吸附）——总开关 + 把手设置（开启时显示）
        var edgeSubRows = new List<Control>();

        // Choosing an edge saves it, re-applies it to the live edge handle if one exists, and then
        // re-runs the sub-row layout, because choosing off must hide the handle rows.
        var btnEdge = CreateStyledButton(EdgeLabel(cfg.NestEdge), Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        btnEdge.Click += (_, _) =>
        {
            using var d = new ZenithChoiceDialog("屏幕边缘悬停唤出",
                new[] { "顶部（推荐）", "左边", "右边", "关闭" }, EdgeIndex(cfg.NestEdge));
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // Any index other than 1, 2 or 3 maps to "top", matching the first, recommended option.
            cfg.NestEdge = d.Selected switch { 1 => "left", 2 => "right", 3 => "off", _ => "top" };
            ConfigurationService.Save(cfg);
            // Current can be null, and the ?. operator then skips the call. The saved setting
            // still takes effect when the handle is next created.
            VelteRix.Prototype.UI.Files.ScreenEdgeNest.Current?.ApplyEdge();
            ApplyEdgeSubRows();
            btnEdge.Text = EdgeLabel(cfg.NestEdge);
        };
        var rowEdge = new SettingsRowControl("屏幕边缘悬停唤出", "把手位置：顶部（推荐）/ 左边 / 右边 / 关闭。鼠标碰一下或点一下就弹出猫窝", btnEdge) { Location = new Point(4, r2), Width = navCardWidth - 8 };
        group2.Controls.Add(rowEdge);
        r2 += 48;

        // 把手所在的屏——主屏.., 副屏1.., 以及若干自动吸附
        static string ScreenLabel() { int m = Files.ScreenEdgeNest.ManualScreen; return m < 0 ? "自动吸附" : (m == 0 ? "主屏" : $"副屏 {m + 1}"); }
        // The caption comes from the static ManualScreen value. A negative value means automatic,
        // 0 is the main screen, and n shows as screen n+1, so 1 reads as 副屏 2.
        var btnScreen = CreateStyledButton(ScreenLabel(), Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 190, 28);
        btnScreen.Click += (_, _) =>
        {
            // The option list holds one entry per screen and then two automatic modes. With two
            // screens: 0 main, 1 second, 2 nearest to the mouse, 3 switch near the border.
            Screen[] all = Screen.AllScreens;
            var opts = new string[all.Length + 2];
            for (int i = 0; i < all.Length; i++) opts[i] = i == 0 ? "主屏（拖主屏用）" : $"副屏 {i + 1}（拖它用）";
            opts[all.Length] = "自动吸附：离鼠标最近的那块屏";
            opts[all.Length + 1] = "自动吸附：靠近边框时换到那块屏";
            // This maps the current state back to an option index. A negative ManualScreen picks
            // one of the two automatic entries by FollowMainScreen. The clamp guards against a
            // stored screen index above the current screen count.
            int sel = Files.ScreenEdgeNest.ManualScreen < 0 ? (Files.ScreenEdgeNest.FollowMainScreen ? all.Length + 1 : all.Length) : (int)Files.ScreenEdgeNest.ManualScreen;
            using var d = new ZenithChoiceDialog("把手所在屏幕", opts, Math.Clamp(sel, 0, opts.Length - 1));
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // Both automatic modes store ManualScreen -1 and differ only in FollowMainScreen. A
            // chosen screen stores its index and clears FollowMainScreen.
            if (d.Selected == all.Length) { Files.ScreenEdgeNest.ManualScreen = -1; Files.ScreenEdgeNest.FollowMainScreen = false; }
            else if (d.Selected == all.Length + 1) { Files.ScreenEdgeNest.ManualScreen = -1; Files.ScreenEdgeNest.FollowMainScreen = true; }
            else { Files.ScreenEdgeNest.ManualScreen = d.Selected; Files.ScreenEdgeNest.FollowMainScreen = false; }
            ConfigurationService.Save(cfg);
            // Reposition moves the live handle right away, so the change shows without waiting for
            // mouse movement.
            VelteRix.Prototype.UI.Files.ScreenEdgeNest.Current?.Reposition();
            btnScreen.Text = ScreenLabel();
        };
        var rowScreen = new SettingsRowControl("把手所在屏幕", "把手在哪块显示器的边上；选了立即移到那块屏", btnScreen) { Location = new Point(4, r2), Width = navCardWidth - 8 };
        group2.Controls.Add(rowScreen);
        edgeSubRows.Add(rowScreen);
        r2 += 48;

        var btnLen = CreateStyledButton(LenLabel(cfg.NestEdgeHandleLenDip), Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        btnLen.Click += (_, _) =>
        {
            // Stored lengths map to the nearest preset. Up to 100 is short and up to 150 is
            // medium; anything larger is long. Example: 120 opens with medium selected and saves
            // back as 150.
            using var d = new ZenithChoiceDialog("把手长度", new[] { "短", "中", "长" },
                cfg.NestEdgeHandleLenDip <= 100 ? 0 : (cfg.NestEdgeHandleLenDip <= 150 ? 1 : 2));
            if (d.ShowDialog(this) != DialogResult.OK) return;
            cfg.NestEdgeHandleLenDip = d.Selected switch { 0 => 100, 1 => 150, _ => 220 };
            ConfigurationService.Save(cfg);
            VelteRix.Prototype.UI.Files.ScreenEdgeNest.Current?.ApplyEdge();
            btnLen.Text = LenLabel(cfg.NestEdgeHandleLenDip);
        };
        var rowLen = new SettingsRowControl("把手长度", "短 ｜ 中 ｜ 长：碰到边缘的那一段有多长", btnLen) { Location = new Point(4, r2), Width = navCardWidth - 8 };
        group2.Controls.Add(rowLen);
        edgeSubRows.Add(rowLen);
        r2 += 48;

        // The dwell row uses a wider, 130-pixel button to fit its longer captions.
        var btnDwell = CreateStyledButton(DwellLabel(cfg.NestEdgeDwellMs), Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 130, 28);
        btnDwell.Click += (_, _) =>
        {
            using var d = new ZenithChoiceDialog("弹出前停留",
                new[] { "无（不用停）", "快 0.12 秒", "默认 0.25 秒", "稍慢 0.4 秒", "慢 0.6 秒" },
                cfg.NestEdgeDwellMs <= 0 ? 0 : (cfg.NestEdgeDwellMs <= 140 ? 1 : (cfg.NestEdgeDwellMs <= 280 ? 2 : (cfg.NestEdgeDwellMs <= 450 ? 3 : 4))));
            if (d.ShowDialog(this) != DialogResult.OK) return;
            // Index 2 and any other value fall to the 280 ms default. Example: picking the 0.4 s
            // entry stores 420.
            cfg.NestEdgeDwellMs = d.Selected switch { 0 => 0, 1 => 120, 3 => 420, 4 => 650, _ => 280 };
            ConfigurationService.Save(cfg);
            btnDwell.Text = DwellLabel(cfg.NestEdgeDwellMs);
        };
        var rowDwell = new SettingsRowControl("弹出前停留", "鼠标碰到屏幕边停多久才弹出猫窝", btnDwell) { Location = new Point(4, r2), Width = navCardWidth - 8 };
        group2.Controls.Add(rowDwell);
        edgeSubRows.Add(rowDwell);
        r2 += 48;

        var swAutoHideHandle = new ZenithToggleSwitch { Checked = cfg.NestEdgeAutoHide };
        // After saving, Reposition is called so the live handle picks up the auto-hide change at
        // once.
        swAutoHideHandle.CheckedChanged += (_, _) => { cfg.NestEdgeAutoHide = swAutoHideHandle.Checked; ConfigurationService.Save(cfg); VelteRix.Prototype.UI.Files.ScreenEdgeNest.Current?.Reposition(); };
        var rowAutoHide = new SettingsRowControl("平时隐藏把手", "开启后把手平时不显示，鼠标靠近屏幕边才出现", swAutoHideHandle) { Location = new Point(4, r2), Width = navCardWidth - 8 };
        group2.Controls.Add(rowAutoHide);
        edgeSubRows.Add(rowAutoHide);
        r2 += 48;

        var btnResetHandlePos = CreateStyledButton("恢复默认位置", Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 120, 28);
        // The reset stores offset -1 and the top edge, then forces a relayout. Both captions are
        // rewritten because the edge and the screen may have changed.
        btnResetHandlePos.Click += (_, _) => { cfg.NestEdgeHandleOffsetDip = -1; cfg.NestEdge = "top"; ConfigurationService.Save(cfg); VelteRix.Prototype.UI.Files.ScreenEdgeNest.Current?.Relayout(true); btnEdge.Text = EdgeLabel(cfg.NestEdge); btnScreen.Text = ScreenLabel(); };
        var rowResetPos = new SettingsRowControl("把手位置", "直接拖动屏幕边上的把手就能改位置；拖出屏幕边可以吸附到别的屏幕", btnResetHandlePos) { Location = new Point(4, r2), Width = navCardWidth - 8 };
        group2.Controls.Add(rowResetPos);
        edgeSubRows.Add(rowResetPos);
        r2 += 48;

        // 按开关显示/隐藏把手设置；隐藏的行不占位置，卡片和画布跟着变高变矮
        void ApplyEdgeSubRows()
        {
            // Every row in edgeSubRows depends on the edge not being "off". Any other edge value
            // shows them.
            bool el = cfg.NestEdge != "off";
            foreach (var r in edgeSubRows) r.Visible = el;
            int y = 28;
            // Rows are re-stacked in the order they were added to the card. Hidden sub-rows are
            // skipped so they leave no gap, and every other row gets the next 48-pixel slot from
            // 28 onward.
            foreach (Control r in group2.Controls)
            {
                if (!el && edgeSubRows.Contains(r)) continue;
                r.Top = y;
                y += 48;
            }
            group2.Height = y + 8;
            // The canvas height follows the card bottom, so the wheel overflow shrinks when the
            // handle rows are hidden.
            canvas.Height = group2.Bottom + 20;
        }
        // At this point only the rows added so far are positioned. The rows added below use r2,
        // which counted the sub-rows even when they are hidden.
        ApplyEdgeSubRows();

        // 收纳盒拖到屏幕边：收成定数量的盒子（入猫窝 / 贴边）
        var btnStow = CreateStyledButton(StowLabel(cfg.BoxStowMode), Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        btnStow.Click += (_, _) =>
        {
            // Any stored stow value other than holder or edge opens the dialog with the third
            // (off) entry selected.
            int cur = cfg.BoxStowMode == "holder" ? 0 : (cfg.BoxStowMode == "edge" ? 1 : 2);
            using var d = new ZenithChoiceDialog("收纳盒拖到屏幕边", new[] { "放进猫窝", "贴边小把手", "关闭" }, cur);
            if (d.ShowDialog(this) != DialogResult.OK) return;
            cfg.BoxStowMode = d.Selected switch { 0 => "holder", 1 => "edge", _ => "off" };
            ConfigurationService.Save(cfg);
            // Reapply lets an already running stow service switch modes without a restart; nothing
            // is called when Current is null.
            VelteRix.Prototype.UI.BoxStowService.Current?.Reapply();
            btnStow.Text = StowLabel(cfg.BoxStowMode);
        };
        var rowStow = new SettingsRowControl("收纳盒拖到屏幕边", "放进猫窝：盒子收进猫窝的“收纳盒”页，从猫窝打开；贴边小把手：旧方式，屏幕边留一个小把手", btnStow) { Location = new System.Drawing.Point(4, r2), Width = navCardWidth - 8 };
        group2.Controls.Add(rowStow);
        r2 += 48;

        // 打开天才猫文件时的位置
        var btnOpenAt = CreateStyledButton(VelteRix.Prototype.Services.Files.NestOpenPlaces.DisplayName(cfg), Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        btnOpenAt.Click += (_, _) =>
        {
            var cur = cfg.NestOpenPath != "" && File.Exists(cfg.NestOpenPath);
            var ofd = new VelteRix.Prototype.UI.Files.ZenithOpenFileDialog { Title = "固定打开到该文件夹（选这个文件夹本身）", InitialDirectory = cur ? Path.GetDirectoryName(cfg.NestOpenPath) : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), CheckFileExists = false, Filter = "文件夹|" + Path.GetFileName(cur ? cfg.NestOpenPath : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) };
            // The saved folder is the parent directory of the picked path. If GetDirectoryName
            // returns null, as it does for a drive root, an empty string is stored.
            if (ofd.ShowDialog(this) == DialogResult.OK) { cfg.NestOpenPath = Path.GetDirectoryName(ofd.FileName) ?? ""; ConfigurationService.Save(cfg); btnOpenAt.Text = VelteRix.Prototype.Services.Files.NestOpenPlaces.DisplayName(cfg); }
        };
        var rowOpenAt = new SettingsRowControl("打开天才猫文件时的位置", "猫窝底部按钮、主页“文件管理”、Win+E 打开到哪个文件夹", btnOpenAt) { Location = new Point(4, r2), Width = navCardWidth - 8 };
        group2.Controls.Add(rowOpenAt);
        r2 += 48;

        // A null appearance is treated as home both for the caption and for the preselected entry.
        var btnAppearance = CreateStyledButton(AppearanceLabel(cfg.NestAppearance ?? "home"), Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        btnAppearance.Click += (_, _) =>
        {
            int cur = (cfg.NestAppearance ?? "home") switch { "light" => 1, "dark" => 2, _ => 0 };
            using var d = new ZenithChoiceDialog("猫窝外观", new[] { "跟随主页", "浅色", "深色" }, cur);
            if (d.ShowDialog(this) != DialogResult.OK) return;
            cfg.NestAppearance = d.Selected switch { 1 => "light", 2 => "dark", _ => "home" };
            ConfigurationService.Save(cfg);
            btnAppearance.Text = AppearanceLabel(cfg.NestAppearance);
        };
        var rowAppearance = new SettingsRowControl("猫窝外观", "跟随主页：主页是深色皮肤就用深色，浅色皮肤用浅色；也可以固定浅色或深色", btnAppearance) { Location = new System.Drawing.Point(4, r2), Width = navCardWidth - 8 };
        group2.Controls.Add(rowAppearance);
        r2 += 48;

        // 悬停切换开关（收藏/收纳盒、分组、最近标签）
        var btnHoverSwitch = CreateStyledButton(HoverSwitchLabel(cfg.NestHoverSwitchMs), Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        btnHoverSwitch.Click += (_, _) =>
        {
            using var d = new ZenithChoiceDialog("悬停切换",
                new[] { "关闭", "快 0.25 秒", "默认 0.45 秒", "稍慢 0.7 秒", "慢 1.0 秒" },
                cfg.NestHoverSwitchMs <= 0 ? 0 : (cfg.NestHoverSwitchMs <= 300 ? 1 : (cfg.NestHoverSwitchMs <= 500 ? 2 : (cfg.NestHoverSwitchMs <= 800 ? 3 : 4))));
            if (d.ShowDialog(this) != DialogResult.OK) return;
            cfg.NestHoverSwitchMs = d.Selected switch { 0 => 0, 1 => 250, 3 => 700, 4 => 1000, _ => 450 };
            ConfigurationService.Save(cfg);
            btnHoverSwitch.Text = HoverSwitchLabel(cfg.NestHoverSwitchMs);
        };
        var rowHoverSwitch = new SettingsRowControl("悬停切换", "鼠标停在标签或分段上不用点就切换（收藏 / 收纳盒、分组标签、最近的文件夹 / 文件）", btnHoverSwitch) { Location = new Point(4, r2), Width = navCardWidth - 8 };
        group2.Controls.Add(rowHoverSwitch);
        r2 += 48;

        var btnPin = CreateStyledButton("固定到任务栏…", Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        btnPin.Click += (_, _) =>
        {
            // Same locate-in-Explorer flow as on the file page, but for this page's own launcher
            // executable.
            string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "猫窝.exe");
            if (File.Exists(launcher))
            {
                System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{launcher}\"");
                MessageBox.Show("已定位到 猫窝.exe，右键选择“固定到任务栏”即可随时在任务栏一键呼出猫窝！", "猫窝快捷方式", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("未找到 猫窝.exe 启动器文件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        var row12 = new SettingsRowControl("固定到任务栏", "将轻量启动器“猫窝.exe”固定在 Windows 任务栏，单机秒级弹出收纳盒", btnPin, false) { Location = new Point(4, r2), Width = navCardWidth - 8 };
        group2.Controls.Add(row12);
        r2 += 48;

        // Reapplies sub-row visibility and the row layout after all rows have been added to the
        // card.
        ApplyEdgeSubRows();
        canvas.Controls.Add(group2);
        // Re-sets the canvas height from the final card bottom after the card is placed on the
        // canvas.
        canvas.Height = group2.Bottom + 20;

        return panel;
    }

    /// <summary>"全局" Tab：跨软件的账号同步。首项先做飞书 → 我们的待办。</summary>
    private Panel CreateExtTodoPanel()
    {
        Panel panel = new()
        {
            AutoScroll = false,
            BackColor = Color.Transparent,
            Dock = DockStyle.Fill
        };
        // Same clipping-panel-plus-canvas layout as the other pages; Height is assigned once both
        // cards are stacked.
        Panel canvas = new() { BackColor = Color.Transparent, Location = Point.Empty, Width = 652 };
        panel.Controls.Add(canvas);

        int cardWidth = 652;
        int curY = 0;
        int scrollY = 0;
        panel.MouseWheel += (_, e) =>
        {
            int max = Math.Max(0, canvas.Height - panel.ClientSize.Height);
            if (max <= 0) return;
            scrollY = Math.Clamp(scrollY - e.Delta / 2, 0, max);
            canvas.Location = new Point(0, -scrollY);
        };

        var green = Color.FromArgb(48, 176, 80);
        var red = Color.FromArgb(255, 69, 58);
        var greyDot = Color.FromArgb(120, 120, 128);
        var textCol = Color.FromArgb(200, 200, 208);

        // The status chip and the two buttons share one box that becomes the row's trailing
        // control. Render repositions them left to right each time it runs.
        var chip = new ExtStatusChip { Width = 112 };
        var btnMain = CreateStyledButton("连接飞书…", Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 110, 28);
        var btnDisc = CreateStyledButton("断开", Color.FromArgb(46, 53, 70), Color.White, Point.Empty, 64, 28);
        var box = new Panel { BackColor = Color.Transparent, Height = 28 };
        box.Controls.Add(chip); box.Controls.Add(btnMain); box.Controls.Add(btnDisc);
        // The subtitle starts empty and is filled by Render from ExternalTodoHub.StatusLine.
        var rowFeishu = new SettingsRowControl("飞书", "", box);
        System.Windows.Forms.Timer? flash = null;

        btnMain.Click += (_, _) =>
        {
            // Without app credentials, authorization is not attempted and only the setup message
            // is shown.
            if (!VelteRix.Prototype.Services.ExternalTodo.FeishuClient.HasAppConfig)
            {
                MessageBox.Show("还没有飞书开发者应用的 App ID / App Secret。\n\n先去 飞书开发者后台（open.feishu.cn）建一个自建应用，\n把凭证填进 %APPDATA%\\VelteRix\\external_feishu.json 然后回来。",
                        "接入飞书", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The button is disabled while Authorize runs on a thread-pool thread, so a second
            // click cannot start another attempt.
            btnMain.Enabled = false;
            chip.Set(null, "连接中…", greyDot);
            Task.Run(() =>
            {
                bool ok = VelteRix.Prototype.Services.ExternalTodo.FeishuClient.Authorize(out string err);
                // The worker checks IsDisposed before BeginInvoke, and checks again inside it,
                // because the window may close while Authorize is still running.
                if (IsDisposed) return;
                // Back on the UI thread the button is re-enabled. On failure the chip shows the
                // failure label in red and Render runs; on success nothing else is done in this
                // callback.
                BeginInvoke(() => { if (!IsDisposed) { btnMain.Enabled = true; if (!ok) { chip.Set(red, "连接失败", red); Render(); } } });
            });
        };
        // Disconnect runs only after the user confirms with OK.
        btnDisc.Click += (_, _) => { if (MessageBox.Show("断开飞书账号？\n之前同步过来的条目会留着，离线可看。", "断开连接", MessageBoxButtons.OKCancel) != DialogResult.OK) return; VelteRix.Prototype.Services.ExternalTodo.FeishuClient.Disconnect(); };

        var chipDingTalk = new ExtStatusChip { Width = 84 };
        chipDingTalk.Set(null, "即将支持", Color.FromArgb(120, 120, 128));
        // This row has a chip but no action and is shown dimmed.
        var rowDingTalk = new SettingsRowControl("钉钉", "个人空间的待办接口还在调研，暂时不能同步", chipDingTalk, false)
        {
            Dimmed = true
        };

        // 一组行放进一张卡片，卡片从 curY 往下叠
        void Group(string title, Control[] rows)
        {
            // Each card is placed at the current curY. Rows stack by their own Height rather than
            // a fixed 48, and curY then moves past the card plus a 12-pixel gap.
            var card = new SettingsCardGroup(title) { Location = new Point(0, curY), Width = cardWidth };
            int y = 28;
            foreach (var row in rows)
            {
                row.Location = new Point(4, y);
                row.Width = cardWidth - 8;
                card.Controls.Add(row);
                y += row.Height;
            }
            card.Height = y + 8;
            canvas.Controls.Add(card);
            curY += card.Height + 12;
        }

        // 按飞书连接状态刷新状态牌、按钮和说明；状态牌、主按钮、断开按钮在盒子里从左往右排
        void Render()
        {
            // Render can be reached from the timer, the hub event or a posted callback after the
            // panel is gone, and the check stops it from touching disposed controls.
            if (panel.IsDisposed) return;
            switch (VelteRix.Prototype.Services.ExternalTodo.ExternalTodoHub.State)
            {
                case VelteRix.Prototype.Services.ExternalTodo.FeishuState.Connected:
                    chip.Set(green, "已连接", textCol); btnMain.Visible = false; btnDisc.Visible = true;
                    break;
                case VelteRix.Prototype.Services.ExternalTodo.FeishuState.NeedReauth:
                    chip.Set(red, "需要重新授权", textCol); btnMain.Text = "重新授权…"; btnMain.Visible = true; btnDisc.Visible = true;
                    break;
                default:
                    chip.Set(greyDot, "未连接", textCol); btnMain.Text = "连接飞书…"; btnMain.Visible = true; btnDisc.Visible = false;
                    break;
            }
            // The chip is centred vertically in the 28-pixel box, and visible buttons follow with
            // 8-pixel gaps. Example: chip 112 wide, main button at 120 ending at 230, disconnect
            // at 238 ending at 302, so the box is 302 wide.
            chip.Location = new Point(0, (box.Height - chip.Height) / 2);
            int x = chip.Right + 8;
            foreach (var b in new[] { btnMain, btnDisc })
            {
                if (!b.Visible) continue;
                b.Location = new Point(x, 0);
                x = b.Right + 8;
            }
            box.Width = x - 8;
            rowFeishu.Subtitle = VelteRix.Prototype.Services.ExternalTodo.ExternalTodoHub.StatusLine();
        }

        // Feishu and the dimmed row share the sources card; the explanatory rows form the second
        // card below it.
        Group("待办来源", new Control[] { rowFeishu, rowDingTalk });
        Group("同步规则", new Control[]
        {
        new SettingsRowControl("飞书里「我负责的」任务会出现在待办里", "分类叫「飞书」；改标题、提醒时间、完成状态，两边都会跟着变", null),
        new SettingsRowControl("在待办中心选「飞书」分类新建，会创建到飞书", "在天才猫里删除，不会删飞书里的任务", null, false)
        });

        // The height is set before the first Render, once both cards have advanced curY.
        canvas.Height = curY + 20;
        Render();

        // 已经在客户端等授权时，页面如果重建就续上状态刷新
        Action onChanged = () => { if (IsDisposed) return; try { BeginInvoke(() => { if (!IsDisposed) Render(); }); } catch { } };
        // The hub event can fire on any thread, so onChanged posts Render through BeginInvoke. The
        // surrounding catch swallows the exception BeginInvoke raises when the window handle is
        // gone.
        VelteRix.Prototype.Services.ExternalTodo.ExternalTodoHub.Changed += onChanged;
        // Every 20 seconds, Render runs only while the window is alive, the panel is visible and
        // FeishuClient.Enabled() returns false.
        var tick = new System.Windows.Forms.Timer { Interval = 20000 };
        tick.Tick += (_, _) => { if (!IsDisposed && panel.Visible && !VelteRix.Prototype.Services.ExternalTodo.FeishuClient.Enabled()) Render(); };
        tick.Start();
        // Redraws whenever the page becomes visible, so state that changed while the tab was
        // hidden shows at once.
        panel.VisibleChanged += (_, _) => { if (panel.Visible) Render(); };

        // The hub event is static and would otherwise keep this closure and its controls
        // reachable. Unsubscribing and disposing the timer stops callbacks into a discarded page.
        panel.Disposed += (_, _) => { VelteRix.Prototype.Services.ExternalTodo.ExternalTodoHub.Changed -= onChanged; tick.Stop(); tick.Dispose(); };
        return panel;
    }
}
