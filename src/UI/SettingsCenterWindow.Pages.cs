/*
 * Builds the general page and the skins page of the settings window, each on a panel from NewPage.
 * Controls are stacked top to bottom. SettingsControls helpers take a running y offset by ref and
 * advance it, and the code adds its own fixed gaps for controls it places by hand. Each handler
 * writes its value into either _manager.Config (saved with _manager.SaveState or
 * ConfigurationService.Save) or GeniusPetManager.Settings (saved with GeniusPetManager.Save). Many
 * handlers also push the change to a live service right away. After filling a page, the code hooks
 * a wheel handler on the page and all its descendants; the handler scrolls the shared canvas by
 * moving its Top, clamped to the canvas height minus the panel's client height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Promo;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

public partial class SettingsCenterWindow
{
    // ──────────────────────────── 页面：通用 ────────────────────────────

    private Panel BuildGeneralPage()
    {
        var page = NewPage();
        // The switches start as null because each handler lambda captures its own switch before
        // the out parameter of the same Toggle call assigns it. The handlers only run later, on
        // user input, when the variable is set, hence the null-forgiving reads.
        ZenithToggleSwitch? swStartup = null, swContextMenu = null, swDblClick = null, swPet = null, swPeek = null, swRest = null, swEyeCare = null;
        // Vertical scroll offset shared by the local wheel functions below. It stays between 0 and
        // the current maximum scroll.
        int scrollY = 0;

        // ── 系统 ──
        int ry = 0;
        // The initial state is read from the pet settings, but a change is written only through
        // StartupManager.
        SettingsControls.Toggle(page, "开机自动启动", GeniusPetManager.Settings.StartupEnabled, ref ry, (s, e) => StartupManager.SetStartup(swStartup!.Checked), out swStartup);
        // The initial state comes from whether the menu entry is currently registered, not from a
        // stored setting, so the switch reflects the real system state.
        SettingsControls.Toggle(page, "桌面右键菜单「整理桌面」", DesktopContextMenuService.IsRegistered, ref ry, (s, e) =>
        {
            if (swContextMenu!.Checked) DesktopContextMenuService.Register();
            else DesktopContextMenuService.Unregister();
        }, out swContextMenu);
        // The config is saved first, then Program is told, so the stored value and the live
        // behaviour agree.
        SettingsControls.Toggle(page, "双击桌面召唤 / 隐藏所有窗口", _manager.Config.DesktopDoubleClickToggle, ref ry, (s, e) =>
        {
            _manager.Config.DesktopDoubleClickToggle = swDblClick!.Checked;
            _manager.SaveState();
            Program.SetDesktopDoubleClickToggle(swDblClick.Checked);
        }, out swDblClick);

        // ── 桌面 ──
        int y = SettingsControls.Link(page, ry, "解锁全部 · 双击桌面图标", (s, e) => _manager.ToggleLockAll());

        // ── 效果 ──
        SettingsControls.Toggle(page, "桌面萌宠", Program.IsPrireNorEnabled, ref y, (s, e) =>
        {
            // Acts only when the switch disagrees with the pet's actual visibility, so a switch
            // that already matches does not show or hide the pet a second time.
            if (swPet!.Checked != GeniusPetManager.IsPetShown)
            {
                if (swPet.Checked) GeniusPetManager.ShowPet();
                else GeniusPetManager.HidePet();
            }
        }, out swPet, "星界猫 · 拖动 / 双击喂食 / 右键配置");
        SettingsControls.Toggle(page, "顶部文件窗", Program.IsTopPeekDockEnabled, ref y, (s, e) =>
        {
            // ToggleTopPeekDockFromMenu flips the current state. It is called only when the switch
            // differs from it; otherwise a redundant event would turn the dock the wrong way.
            if (swPeek!.Checked != Program.IsTopPeekDockEnabled)
                Program.ToggleTopPeekDockFromMenu();
        }, out swPeek, "鼠标移到屏幕顶部右侧，滑出最近文件");
        // The executable is expected next to the application. Its presence is checked once when
        // the page is built.
        var miaoExePath = Path.Combine(AppContext.BaseDirectory, "ZenithMiao.exe");
        bool miaoExists = File.Exists(miaoExePath);
        // If the file is missing, the button says so and is disabled, so the click handler cannot
        // run with a missing path.
        var btnOpenMiao = SettingsControls.MakeGhostButton(!miaoExists ? "喵改查 · 未安装" : "喵改查 · 打开设置", w: 116);
        btnOpenMiao.Enabled = miaoExists;
        btnOpenMiao.Click += (a, b) =>
        {
            // Launch failures are swallowed, so a failed start leaves the page unchanged with no
            // message.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = miaoExePath, Arguments = "--settings", UseShellExecute = false }); }
            catch { }
        };
        btnOpenMiao.Location = new Point(22, y);
        page.Controls.Add(btnOpenMiao); y += 38;
        // 系统托盘左键
        SettingsControls.Label(page, "系统托盘单击", y + 6, 8.5f); y += 30;
        // The keys line up index by index with the labels given to SetItems. An unknown or empty
        // TrayClickAction makes IndexOf return -1, which Math.Max turns into 0, "move_current".
        string[] trayKeys = { "move_current", "hide_all", "open_settings" };
        var cmbTray = new SettingsDropDown { Location = new Point(22, y), Width = 160, Height = 30 };
        cmbTray.SetItems(new[] { "移动当前文件夹", "整体隐藏所有窗口", "打开系统设置" });
        int trayIdx = Math.Max(0, Array.IndexOf(trayKeys, _manager.Config.TrayClickAction));
        cmbTray.SelectedIndex = trayIdx;
        cmbTray.SelectedChanged += (s, e) =>
        {
            // Clamp keeps a SelectedIndex of -1 or past the end from indexing outside trayKeys.
            _manager.Config.TrayClickAction = trayKeys[Math.Clamp(cmbTray!.SelectedIndex, 0, trayKeys.Length - 1)];
            _manager.SaveState();
        };
        page.Controls.Add(cmbTray); y += 38;
        // 悬浮球：文件历史
        SettingsControls.Link(page, y + 12, "悬浮球：文件历史记录", (s, e) => _manager.OpenTidyHistoryWindow()); y += 26;


        // ── 休息提醒 ──
        SettingsControls.Toggle(page, "休息提醒 · 喵喵会定时温柔提醒", GeniusPetManager.Settings.RestReminder, ref y, (s, e) =>
        {
            GeniusPetManager.Settings.RestReminder = swRest!.Checked;
            GeniusPetManager.Save();
        }, out swRest, "不打扰你专注：连续用电脑一段时间后，宠物会轻声提醒你起来走走。");
        SettingsControls.Label(page, "休息间隔", y + 8, 8.5f);
        int[] restIntervals = { 10, 20, 25, 30, 45, 60, 90 };
        y += 34;
        var btnInterval = SettingsControls.MakeGhostButton(GeniusPetManager.Settings.RestEveryMinutes + " 分钟");
        btnInterval.Location = new Point(22, y);
        btnInterval.Width = 140;
        btnInterval.Click += (s, e) =>
        {
            // Cycles to the next interval. For example, 30 is at index 3, so the next is 45; 90 is
            // at index 6, and (6+1)%7 = 0 wraps to 10. A value not in the list gives -1+1 = 0,
            // also 10.
            int idx = (Array.IndexOf(restIntervals, GeniusPetManager.Settings.RestEveryMinutes) + 1) % restIntervals.Length;
            int newValue = restIntervals[idx];
            GeniusPetManager.Settings.RestEveryMinutes = newValue;
            GeniusPetManager.Save();
            btnInterval.Text = newValue + " 分钟";
        };
        page.Controls.Add(btnInterval);
        y += 38;
        SettingsControls.Label(page, "休息时长", y + 8, 8.5f);
        int[] breakIntervals = { 2, 5, 8, 10, 12, 15 };
        y += 34;
        var btnBreak = SettingsControls.MakeGhostButton(GeniusPetManager.Settings.RestBreakMinutes + " 分钟");
        btnBreak.Location = new Point(22, y);
        btnBreak.Width = 140;
        btnBreak.Click += (s, e) =>
        {
            // Same cycling for break length. For example, 15 is at index 5, and (5+1)%6 = 0 wraps
            // to 2. An unlisted value also restarts at 2.
            int idx = (Array.IndexOf(breakIntervals, GeniusPetManager.Settings.RestBreakMinutes) + 1) % breakIntervals.Length;
            int newValue = breakIntervals[idx];
            GeniusPetManager.Settings.RestBreakMinutes = newValue;
            GeniusPetManager.Save();
            btnBreak.Text = newValue + " 分钟";
        };
        page.Controls.Add(btnBreak);
        y += 38;
        SettingsControls.Toggle(page, "护眼提醒（循《20-20-20 法则》）", GeniusPetManager.Settings.RestEyeCare, ref y, (s, e) =>
        {
            GeniusPetManager.Settings.RestEyeCare = swEyeCare!.Checked;
            GeniusPetManager.Save();
        }, out swEyeCare);
        SettingsControls.Label(page, "创作者信息显示在系统托盘。误删请重启应用。", y + 6, 8.5f);
        // The footer goes below the last label plus a fixed gap, because Label does not advance y.
        AddVersionFooter(page, y + 12 + 250 + 12 + 24);

        void ScrollGeneralPage(int delta)
        {
            // Zero when the canvas fits inside the panel, so short content never scrolls. canvas
            // and panel are shared window fields, not locals of this page.
            int maxScroll = Math.Max(0, canvas!.Height - panel!.ClientSize.Height);
            scrollY = Math.Clamp(scrollY + delta, 0, maxScroll);
            canvas.Top = -scrollY;
        }
        void OnGeneralWheel(object? s, MouseEventArgs e)
        {
            // Marking the event handled stops it from being processed further once this page has
            // scrolled.
            if (e is HandledMouseEventArgs h) h.Handled = true;
            // A positive delta (wheel up) moves the content toward the top, 56 pixels per notch.
            ScrollGeneralPage(e.Delta > 0 ? -56 : 56);
        }
        void HookGeneralWheel(Control c)
        {
            c.MouseWheel += OnGeneralWheel;
            // The recursion attaches the handler to every control that exists at call time.
            // Controls added to the page afterwards do not get it.
            foreach (Control child in c.Controls) HookGeneralWheel(child);
        }
        // Runs only after all controls have been added, so each one scrolls the page.
        HookGeneralWheel(page);

        return page;
    }

    // ──────────────────────────── 页面：皮肤 ────────────────────────────

    private Panel BuildSkinsPage()
    {
        var page = NewPage();
        ZenithToggleSwitch? swBlur = null, swContinuous = null, swDesktopClock = null, swFocusClock = null, swStopwatchClock = null, swFcSeconds = null;
        SettingsSlider? sldWidgets = null;
        int pageScrollY = 0;

        // ── 色彩 ──
        int y = 0;
        // All cards are kept so a click can mark exactly one as selected. The initial selection is
        // the card whose key equals the configured GlassSkin.
        var skinCards = new List<SkinOptionCard>();
        foreach (var skin in _glassSkins)
        {
            var card = new SkinOptionCard(skin) { Width = CardsWidth, IsSelected = skin.Key == _manager.Config.GlassSkin };
            card.Click += (s, e) =>
            {
                foreach (var c in skinCards) c.IsSelected = c == card;
                ApplyGlassSkin(skin.Key);
            };
            skinCards.Add(card);
            SettingsControls.Place(page, card, y, CardsWidth, 92, 2);
        }

        // ── 调色盘 ──
        SettingsControls.Label(page, "调色盘 · 点选预设", y + 6, 8.5f, bold: true);
        y += 30;
        var accentChips = new List<AccentChip>();
        // 成对预设：名称 · 界面强调色 · 萌宠色
        var accentPresets = new[]
        {
            ("琥珀金", "#FF7A1A", "#FFD080"), ("焰橙", "#FF8A5B", "#FFB566"), ("暮粉", "#FF5D8F", "#FF9E6E"),
            ("玫金", "#E06AA0", "#FFD093"),  ("珊瑚", "#FF6E55", "#FFC9A0"), ("星紫", "#8B5CF0", "#C890E8"),
            ("藤萝", "#9D7AC9", "#E2A0D2"),  ("蝶蓝", "#5D8CF0", "#9FB9F7"), ("湖丝", "#4C9BC7", "#9AC8D8"),
            ("绿松", "#2F9D83", "#9ED7BF"),  ("苔绿", "#6BAF6F", "#B8C98A"), ("草翠", "#3F9E5B", "#A8D186"),
            ("青黛", "#2E9AA0", "#92C8BE"),  ("霁蓝", "#5E8BA8", "#A9C6D5"), ("墨蓝", "#4A6A9E", "#A6B8D8")
        };
        // A chip starts selected when its accent hex equals the stored AccentColor as an exact
        // string, so a stored value in a different letter case matches no chip.
        foreach (var (name, accentHex, petColorHex) in accentPresets)
        {
            var accent = HexToColor(accentHex, SeedAccentColor);
            var petTone = HexToColor(petColorHex, accent);
            var chip = new AccentChip(name, accent, petTone) { IsSelected = accentHex == _manager.Config.AccentColor };
            chip.Click += (s, e) =>
            {
                foreach (var c in accentChips) c.IsSelected = c == chip;
                ApplyAccent(accentHex);
            };
            accentChips.Add(chip);
            chip.Width = (CardsWidth - 26) / 3;
            SettingsControls.Place(page, chip, y, CardsWidth - 26, AccentRowHeight, 3);
        }

        // ── 效果 ──
        SettingsControls.Toggle(page, "模糊背景", _manager.Config.BlurBackground, ref y, (s, e) => { ApplyBlur(swBlur!.Checked); panel!.Invalidate(true); }, out swBlur, "隐藏桌面，只显示窗口");

        // ── 视图 ──
        SettingsControls.Label(page, "文件视图", y + 8, 8.5f);
        SettingsControls.AlignFromBottom(ref y, 30);
        var cmbView = new SettingsDropDown { Width = 160, Height = 30 };
        cmbView.SetItems(new[] { "更美观", "更轻量" });
        // Index 0 means Rich and 1 means Compact; any stored mode other than Rich shows as index
        // 1.
        cmbView.SelectedIndex = _manager.Config.ViewMode == TileViewMode.Rich ? 0 : 1;
        cmbView.SelectedChanged += (s, e) => ApplyViewMode(cmbView!.SelectedIndex == 1 ? TileViewMode.Compact : TileViewMode.Rich);
        page.Controls.Add(cmbView);
        SettingsControls.AlignFromBottom(ref y, 16);
        SettingsControls.AlignFromBottom(ref y, 34);

        // ── 克制质感 ──
        SettingsControls.Label(page, "玻璃浓度 · 整体背景", y + 6, 8.5f, bold: true);
        SettingsControls.AlignFromBottom(ref y, 22);
        SettingsControls.Label(page, "控制卡片玻璃层和玻璃面板的浓度统一变化。", y + 2, 8.2f);
        SettingsControls.AlignFromBottom(ref y, 18);
        var sldAll = new SettingsSlider { MaxValue = 60, Width = 160, Height = 20 };
        // While the two densities are equal, the sliders move together: the widget density and
        // slider follow the global one. Once they differ, only the global value changes. The
        // comparison uses the old GlassDensity, so it must run before that field is overwritten.
        // For example, with both at 30, dragging to 40 sets both to 40. With widget 20 and global
        // 30, only the global value becomes 40.
        sldAll.ValueChanged += (s, e) =>
        {
            if (_manager.Config.WidgetGlassDensity == _manager.Config.GlassDensity)
            {
                _manager.Config.WidgetGlassDensity = sldAll.Value;
                sldWidgets!.SetValueSilently(sldAll.Value);
            }
            _manager.Config.GlassDensity = sldAll.Value;
            QueueDensityPreview();
        };
        // sldWidgets is still null here while this slider's handler is already attached, so this
        // initial load must not raise ValueChanged.
        sldAll.SetValueSilently(_manager.Config.GlassDensity);
        page.Controls.Add(sldAll);
        SettingsControls.AlignFromBottom(ref y, 24);
        SettingsControls.AlignFromBottom(ref y, 30);

        // ── 玻璃面板 ──
        SettingsControls.Label(page, "玻璃浓度 · 玻璃面板", y + 6, 8.5f, bold: true);
        SettingsControls.AlignFromBottom(ref y, 22);
        SettingsControls.Label(page, "为欢迎、快捷键、设置、白夜设置保留独立浓度。", y + 2, 8.2f);
        SettingsControls.AlignFromBottom(ref y, 18);
        sldWidgets = new SettingsSlider { MaxValue = 60, Width = 160, Height = 20 };
        sldWidgets.ValueChanged += (s, e) =>
        {
            _manager.Config.WidgetGlassDensity = sldWidgets!.Value;
            QueueDensityPreview();
        };
        sldWidgets.SetValueSilently(_manager.Config.WidgetGlassDensity);
        page.Controls.Add(sldWidgets);
        // Density is saved only when mouse capture changes, at drag start and end. Values during
        // the drag just queue a preview.
        sldAll.MouseCaptureChanged += (s, e) => _manager.SaveState();
        sldWidgets.MouseCaptureChanged += (s, e) => _manager.SaveState();
        SettingsControls.AlignFromBottom(ref y, 24);
        SettingsControls.AlignFromBottom(ref y, 30);

        // ── 呼吸灯 ──
        SettingsControls.Label(page, "呼吸灯 · 颜色", y + 6, 8.5f, bold: true);
        SettingsControls.AlignFromBottom(ref y, 22);
        var glowBtns = new List<Button>();
        var glowThemes = new[]
        {
            ("琥珀曜金", ScreenGlowTheme.AmberGlow, Color.FromArgb(255, 168, 35), "#FFA823"),
            ("深渊紫", ScreenGlowTheme.AbyssPurple, Color.FromArgb(191, 90, 242), "#BF5AF2"),
            ("雾烬洋红", ScreenGlowTheme.FarewellMagenta, Color.FromArgb(236, 72, 153), "#EC4899"),
            ("海空蓝", ScreenGlowTheme.OceanBlue, Color.FromArgb(6, 182, 212), "#06B6D4"),
            ("翡翠弧光", ScreenGlowTheme.EmeraldArc, Color.FromArgb(16, 185, 129), "#10B981"),
            ("岩灰不破", ScreenGlowTheme.SlateUltra, Color.FromArgb(161, 161, 170), "#A1A1AA"),
        };
        // Buttons fill a three-column grid. gx resets to 24 and y moves down one row after every
        // third button. The six themes give two full rows, so the partial-row step below adds
        // nothing.
        int gx = 24, gWidth = (CardsWidth - 36) / 3, gHeight = 38;
        for (int i = 0; i < glowThemes.Length; i++)
        {
            var (name, enum_, dotC, hex) = glowThemes[i];
            var themeEnum = enum_;
            var btn = new Button();
            btn.Text = name;
            btn.Size = new Size(gWidth, gHeight);
            btn.Location = new Point(gx, y + 2);
            btn.Paint += (s, e) =>
            {
                // Only the button whose theme equals the current default gets the white frame and
                // check mark. A click invalidates every button so the mark moves.
                if (themeEnum == ZenithScreenGlowAlert.DefaultTheme)
                {
                    using var pen = new Pen(Color.White, 2.5f);
                    e.Graphics.DrawRectangle(pen, 2, 2, btn.Width - 5, btn.Height - 5);
                    using var f = VelteRix.Prototype.Services.ZenithFontManager.Create(8f, FontStyle.Bold);
                    e.Graphics.DrawString("✓", f, Brushes.White, btn.Width - 16, 2);
                }
            };
            btn.Click += (s, e) =>
            {
                // The theme is stored as its enum name, and the live default is changed in the
                // same step.
                _manager.Config.ScreenGlowTheme = themeEnum.ToString();
                ZenithScreenGlowAlert.DefaultTheme = themeEnum;
                ConfigurationService.Save(_manager.Config);
                foreach (var b in glowBtns) b.Invalidate();
                panel!.Invalidate(true);
            };
            glowBtns.Add(btn);
            page.Controls.Add(btn);
            gx += gWidth + 6;
            if (((i + 1) % 3) == 0) { gx = 24; y += gHeight + 6; }
        }
        if ((glowThemes.Length % 3) != 0) y += gHeight + 6;
        y += 14;

        // ── 测试 ──
        var btnTestGlow = SettingsControls.MakeGhostButton("预览呼吸灯");
        btnTestGlow.Location = new Point(24, y + 2);
        btnTestGlow.Width = 120;
        btnTestGlow.Click += (s, e) =>
        {
            // With no matching theme, FirstOrDefault returns a default tuple whose Item1 is null,
            // and the first theme's name is used instead.
            var curName = glowThemes.FirstOrDefault(x => x.Item2 == ZenithScreenGlowAlert.DefaultTheme).Item1 ?? "琥珀曜金";
            ZenithScreenGlowAlert.Trigger($"⚡ 呼吸灯预览 · 当前灯色：{curName}", ZenithScreenGlowAlert.DefaultTheme,
                excludeFromCapture: _manager.Config.ScreenGlowExcludeFromCapture,
                continuous: _manager.Config.ScreenGlowContinuous);
        };
        page.Controls.Add(btnTestGlow);
        SettingsControls.AlignFromBottom(ref y, 30);

        // ── 呼吸节奏 ──
        SettingsControls.Label(page, "呼吸节奏", y + 6, 8.5f, bold: true);
        SettingsControls.AlignFromBottom(ref y, 30);
        SettingsControls.Toggle(page, "持续循环", _manager.Config.ScreenGlowContinuous, ref y, (s, e) =>
        {
            _manager.Config.ScreenGlowContinuous = swContinuous!.Checked;
            ZenithScreenGlowAlert.DefaultContinuous = swContinuous.Checked;
            ConfigurationService.Save(_manager.Config);
        }, out swContinuous);
        SettingsControls.AlignFromBottom(ref y, 30);

        // ── 专注时钟 ──
        SettingsControls.Label(page, "专注时钟", y + 6, 8.5f, bold: true);
        SettingsControls.AlignFromBottom(ref y, 30);
        SettingsControls.Toggle(page, "桌面时钟", FocusClockWindow.DesktopClockOn, ref y, (s, e) =>
        {
            FocusClockWindow.SetDesktopClock(swDesktopClock!.Checked);
        }, out swDesktopClock, "专注计时隐藏时也保持显示");
        // The desktop clock can be switched elsewhere, so the toggle is resynced from
        // FocusClockWindow each time the panel becomes visible.
        panel!.VisibleChanged += (s, e) =>
        {
            if (panel.Visible && swDesktopClock!.Checked != FocusClockWindow.DesktopClockOn)
                swDesktopClock.Checked = FocusClockWindow.DesktopClockOn;
        };

        SettingsControls.Toggle(page, "专注全屏时钟", GeniusPetManager.Settings.FocusFullscreenClock, ref y, (s, e) =>
        {
            GeniusPetManager.Settings.FocusFullscreenClock = swFocusClock!.Checked;
            GeniusPetManager.Save();
        }, out swFocusClock, "（开始专注后自动按时长切换，与菜单同一开关）");

        SettingsControls.Toggle(page, "正计时也显示计时器", GeniusPetManager.Settings.StopwatchShowClock, ref y, (s, e) =>
        {
            GeniusPetManager.Settings.StopwatchShowClock = swStopwatchClock!.Checked;
            GeniusPetManager.Save();
            // Turning this on shows the clock at once. Turning it off only reports a state change
            // to the clock window.
            if (swStopwatchClock.Checked) FocusClockWindow.ShowClock();
            else FocusClockWindow.ClockStateChanged();
        }, out swStopwatchClock, "（正计时始终全屏显示；关闭后仅显示时刻，开启后显示“正计时 + 当前时间”）");

        SettingsControls.Label(page, "时钟样式", y + 6, 8.5f, bold: true);

        var fcStyleIds = new[] { "classic", "mono", "skeuo" };
        var fcStyleNames = new[] { "经典", "纯白", "拟物" };
        // An unknown style shows as the first name, "classic".
        var btnFcStyle = SettingsControls.MakeGhostButton(fcStyleNames[Math.Max(0, Array.IndexOf(fcStyleIds, GeniusPetManager.Settings.FocusClockStyle))], w: 88);
        btnFcStyle.Size = new Size(160, 36);
        SettingsControls.AlignFromBottom(ref y, 32);
        btnFcStyle.Location = new Point(24, y + 2);
        btnFcStyle.Click += (s, e) =>
        {
            var st = GeniusPetManager.Settings;
            // Cycles styles. For example, skeuo at index 2 gives 3%3 = 0, back to classic. An
            // unknown style gives -1+1 = 0.
            int i = (Array.IndexOf(fcStyleIds, st.FocusClockStyle) + 1) % fcStyleIds.Length;
            st.FocusClockStyle = fcStyleIds[i];
            GeniusPetManager.Save();
            btnFcStyle.Text = fcStyleNames[i];
            FocusClockWindow.ApplySettings();
            FocusClockWindow.ShowPreview();
        };
        page.Controls.Add(btnFcStyle);
        SettingsControls.AlignFromBottom(ref y, 34);

        SettingsControls.Label(page, "文字颜色", y + 6, 8.5f, bold: true);
        SettingsControls.AlignFromBottom(ref y, 34);
        var fcColorKeys = new[] { "__accent__", "system", "white", "cyan", "warm", "pink", "natural", "green", "purple", "red", "mint" };
        var fcColorNames = new[] { "跟随主题", "默认", "白", "青", "暖", "粉", "自然绿", "入目绿", "紫", "警示红", "薄荷荧光" };
        // Unlike the plain IndexOf cycling above, an unknown key maps to 0 here. Its next click
        // therefore goes to index 1, "system", not to index 0.
        int FcColorIndex(string key)
        {
            int idx = Array.IndexOf(fcColorKeys, key);
            return idx >= 0 ? idx : 0;
        }
        var btnFcColor = SettingsControls.MakeGhostButton(fcColorNames[FcColorIndex(GeniusPetManager.Settings.FocusClockColor)], w: 80);
        btnFcColor.Size = new Size(160, 36);
        SettingsControls.AlignFromBottom(ref y, 32);
        btnFcColor.Location = new Point(24, y + 2);
        btnFcColor.Click += (s, e) =>
        {
            var st = GeniusPetManager.Settings;
            int i = (FcColorIndex(st.FocusClockColor) + 1) % fcColorKeys.Length;
            st.FocusClockColor = fcColorKeys[i];
            GeniusPetManager.Save();
            btnFcColor.Text = fcColorNames[i];
            FocusClockWindow.ApplySettings();
            FocusClockWindow.ShowPreview();
        };
        page.Controls.Add(btnFcColor);
        SettingsControls.AlignFromBottom(ref y, 34);

        SettingsControls.Label(page, "字号范围", y, 8f);
        var fcSizeValues = new[] { 1.0f, 1.2f, 1.5f, 1.8f, 2.2f };
        var fcSizeNames = new[] { "小  (0.35 ~ 等分屏小边)", "较大", "大", "超大", "极大 (0.35 ~ 等分屏小边×2.2)" };
        var btnFcSize = SettingsControls.MakeGhostButton(
            fcSizeNames[IndexOfScale(fcSizeValues, GeniusPetManager.Settings.FocusClockScale)], w: 64);
        btnFcSize.Size = new Size(160, 36);
        SettingsControls.AlignFromBottom(ref y, 32);
        btnFcSize.Location = new Point(24, y + 2);
        btnFcSize.Click += (s, e) =>
        {
            var st = GeniusPetManager.Settings;
            int i = (IndexOfScale(fcSizeValues, st.FocusClockScale) + 1) % fcSizeValues.Length;
            st.FocusClockScale = fcSizeValues[i];
            GeniusPetManager.Save();
            btnFcSize.Text = fcSizeNames[i];
            FocusClockWindow.ApplySettings();
            FocusClockWindow.ShowPreview();
        };
        page.Controls.Add(btnFcSize);
        SettingsControls.AlignFromBottom(ref y, 36);

        SettingsControls.Label(page, "默认专注时长", y + 6, 8f);
        var fcMinuteValues = new[] { 5, 10, 15, 25, 45, 60, 90, 120 };
        var btnFcMinutes = SettingsControls.MakeGhostButton(
            fcMinuteValues[Math.Max(0, Array.IndexOf(fcMinuteValues, GeniusPetManager.FocusMinutes))] + " 分钟", w: 88);
        btnFcMinutes.Size = new Size(160, 36);
        SettingsControls.AlignFromBottom(ref y, 32);
        btnFcMinutes.Location = new Point(24, y + 2);
        btnFcMinutes.Click += (s, e) =>
        {
            var st = GeniusPetManager.Settings;
            // For example, 120 at index 7 gives 8%8 = 0, which wraps to 5. An unlisted value gives
            // -1+1 = 0, also 5.
            int idx = (Array.IndexOf(fcMinuteValues, GeniusPetManager.FocusMinutes) + 1) % fcMinuteValues.Length;
            int v = fcMinuteValues[idx];
            st.FocusMinutes = v;
            GeniusPetManager.Save();
            btnFcMinutes.Text = v + " 分钟";
        };
        page.Controls.Add(btnFcMinutes);
        SettingsControls.AlignFromBottom(ref y, 34);

        SettingsControls.Label(page, "显示秒", y + 6, 8f);
        SettingsControls.AlignFromBottom(ref y, 30);
        SettingsControls.Toggle(page, "显示秒", GeniusPetManager.Settings.FocusClockShowSeconds, ref y, (s, e) =>
        {
            GeniusPetManager.Settings.FocusClockShowSeconds = swFcSeconds!.Checked;
            GeniusPetManager.Save();
            FocusClockWindow.ApplySettings();
        }, out swFcSeconds);

        AddVersionFooter(page, y + 12);

        void ScrollPageFree(int delta)
        {
            int maxScroll = Math.Max(0, canvas!.Height - panel!.ClientSize.Height);
            pageScrollY = Math.Clamp(pageScrollY + delta, 0, maxScroll);
            canvas.Top = -pageScrollY;
        }
        void OnPageWheel(object? s, MouseEventArgs e)
        {
            var cur = panel!.PointToClient(Cursor.Position);
            // When PointInControl reports the cursor inside panel, the event is left unhandled and
            // the page does not scroll.
            if (PointInControl(panel, cur)) return;
            if (e is HandledMouseEventArgs h) h.Handled = true;
            ScrollPageFree(e.Delta > 0 ? -56 : 56);
        }
        void HookWheel(Control c)
        {
            c.MouseWheel += OnPageWheel;
            foreach (Control child in c.Controls) HookWheel(child);
        }
        HookWheel(page);

        return page;
    }

}
