/*
 * Builds two pages of the settings window: an appearance page and a backup page. Each page is a
 * Dock-filled panel of card groups stacked at fixed pixel positions. Controls write straight into
 * `_manager.Config`, `GeniusPetManager.Settings` or static `FocusClockWindow` state. The apply
 * helpers then push each change to the tiles and save state, and most appearance changes end in
 * `RenderAllTiles`, which repaints the tiles and the desktop widgets. Density sliders preview
 * through one shared throttling timer and save only when a drag is committed.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

public partial class SettingsCenterWindow : Form
{
    /// <summary>
    /// Each card group is placed at the running `y` and then `y` moves down by its height plus an 8
    /// px gap. The page panel does not auto-scroll. Content sits on a canvas sized to its natural
    /// height, and the mouse-wheel handler at the end moves that canvas through `scrollCanvas`.
    /// </summary>
    private Panel CreateAppearancePanel()
    {
        var panel = new Panel { AutoScroll = false, BackColor = Color.Transparent, Dock = DockStyle.Fill };

        int y = 0;
        // Every card is 652 px wide. Rows sit at x 4 with width `cardW - 8`, and chip and card
        // grids keep a 14 px margin on each side, which is the 28 subtracted below.
        int cardW = 652;

        // ---- 容器画布 (自然堆叠高度，不复用视口) ----
        var canvas = new Panel
        {
            BackColor = Color.Transparent,
            Location = Point.Empty,
            Width = cardW
        };
        panel.Controls.Add(canvas);

        // 读取当前全局默认值
        var firstTile = _manager.Tiles.FirstOrDefault();
        // With no tiles, `cfg` is null, so reads below fall back through `?.` and `??`. For
        // example, blur then starts on and the view mode starts as the grid.
        var cfg = firstTile?.Config;

        // ---- 0. 皮肤 + 背景模糊 ----
        int skinRows = (GeniusSkins.All.Length + 2) / 3;
        // Grid height is a 32 px top offset, plus (rows-1) row pitches of 72 px, plus one
        // 64 px card. The card group adds 8 px of gap, a 48 px blur row and 4 px below that.
        int skinGridH = 32 + (skinRows - 1) * 72 + 64;
        // `skinRows` is a ceiling division by three. For example, 7 skins give (7+2)/3 = 3 rows, a
        // grid height of 32 + 2*72 + 64 = 240, and a group height of 240 + 60 = 300.
        var styleGroup = new SettingsCardGroup("皮肤")
        {
            Location = new Point(0, y),
            Width = cardW,
            Height = skinGridH + 8 + 48 + 4
        };

        // The click lambdas capture this list, so each handler sees every card, including cards
        // added later in the loop.
        var skinCards = new List<SkinOptionCard>();
        // Three columns share 652 - 28 margin - 2*10 gap = 604 px, which gives 201 px per card
        // after integer division.
        int cardWidth3 = (cardW - 28 - 20) / 3;
        for (int i = 0; i < GeniusSkins.All.Length; i++)
        {
            var sk = GeniusSkins.All[i];
            // Column is i % 3 and row is i / 3. For example, i = 4 lands at x 14 + 1*211 = 225 and
            // y 32 + 72 = 104.
            var card = new SkinOptionCard(sk)
            {
                Location = new Point(14 + i % 3 * (cardWidth3 + 10), 32 + i / 3 * 72),
                Size = new Size(cardWidth3, 64),
                IsSelected = sk.Key == GeniusSkins.Current.Key
            };
            // Selection is single-choice. The clicked card becomes the only selected one, and then
            // the skin is applied, rendered and saved.
            card.Click += (s, e) =>
            {
                foreach (var sc in skinCards) sc.IsSelected = (sc == card);
                ApplyGlassSkin(sk.Key);
            };
            skinCards.Add(card);
            styleGroup.Controls.Add(card);
        }

        // 背景模糊：住进「皮肤」这张卡片底部
        var swBlur = new ZenithToggleSwitch { Checked = cfg?.BlurBackground ?? true };
        // Toggling blur sets every tile at once and saves.
        swBlur.CheckedChanged += (s, e) => {
            ApplyBlur(swBlur.Checked);
        };
        // The blur row sits 8 px under the skin grid. This matches the 8 + 48 + 4 added to the
        // group height.
        var rowBlur = new SettingsRowControl("背景模糊", "透出并模糊桌面壁纸；关闭后玻璃更干净、更省电", swBlur, false)
        {
            Location = new Point(4, skinGridH + 8),
            Width = cardW - 8
        };
        styleGroup.Controls.Add(rowBlur);

        canvas.Controls.Add(styleGroup);
        y += styleGroup.Height + 8;

        // ---- 1. 强调色 + 玻璃浓度 + 排列方式 ----
        var vStyleGroup = new SettingsCardGroup("强调色、玻璃浓度与布局")
        {
            Location = new Point(0, y),
            Width = cardW,
            Height = 218
        };

        // 强调色：直接铺成一排，不要横向滚动
        var accentChips = new List<AccentChip>();
        // Accent chips share one row with 8 px gaps. For example, 8 accents would give (624 - 56)
        // / 8 = 71 px per chip.
        int accentChipW = (cardW - 28 - (GeniusSkins.Accents.Length - 1) * 8) / GeniusSkins.Accents.Length;
        for (int ci = 0; ci < GeniusSkins.Accents.Length; ci++)
        {
            var (nm, hx) = GeniusSkins.Accents[ci];
            // A chip starts selected when its hex matches the current accent ignoring case.
            var chip = new AccentChip(nm, hx)
            {
                Location = new Point(14 + ci * (accentChipW + 8), 32),
                Size = new Size(accentChipW, 30),
                IsSelected = string.Equals(hx, GeniusSkins.AccentHex, StringComparison.OrdinalIgnoreCase)
            };
            // As with the skin cards, the click clears every other chip before `ApplyAccent`
            // stores and saves the hex.
            chip.Click += (s, e) =>
            {
                foreach (var ch in accentChips) ch.IsSelected = (ch == chip);
                ApplyAccent(hx);
            };
            accentChips.Add(chip);
            vStyleGroup.Controls.Add(chip);
        }

        // 排列方式 (大图标 / 列表)
        var cmbView = new SettingsDropDown(new[] { "网格大图标", "紧凑列表" }, 180)
        {
            // Any mode other than List, including a null config, maps to index 0, the grid.
            SelectedIndex = (cfg?.ViewMode == TileViewMode.List) ? 1 : 0
        };
        // Index 1 means List and anything else means Grid. The mode is written to every tile, not
        // just the first one.
        cmbView.SelectedIndexChanged += (s, e) => ApplyViewMode(cmbView.SelectedIndex == 1 ? TileViewMode.List : TileViewMode.Grid);

        // 玻璃浓度：收纳盒 + 主页 + 小组件共用一个滑块；另加小组件独立强度
        var sldAll = new SettingsSlider { Value = _manager.Config.GlassDensity };
        // Both sliders read manager-wide values rather than per-tile config.
        var sldWidgets = new SettingsSlider { Value = _manager.Config.WidgetGlassDensity };

        // The slider queues a merged repaint on every ValueChanged but saves only on Committed.
        // This avoids writing state for every intermediate value while dragging.
        sldAll.ValueChanged += (s, e) => { _manager.Config.GlassDensity = sldAll.Value; QueueDensityPreview(); };
        // Each handler writes the config before queuing, so when the timer fires it reads the
        // latest value.
        sldWidgets.ValueChanged += (s, e) => { _manager.Config.WidgetGlassDensity = sldWidgets.Value; QueueDensityPreview(); };

        sldAll.Committed += (s, e) => _manager.SaveState();
        sldWidgets.Committed += (s, e) => _manager.SaveState();

        // Rows sit at y 70, 118 and 166, 48 px apart. The group height of 218 is 166 + 48 + 4.
        var rowAll = new SettingsRowControl("玻璃浓度", "收纳盒、主页和小组件一起调；越高越不透明，文字越清楚", sldAll, true)
        {
            Location = new Point(4, 70),
            Width = cardW - 8
        };
        vStyleGroup.Controls.Add(rowAll);

        var rowWidg = new SettingsRowControl("小组件单独调", "小组件一直贴在壁纸上，可以单独调得更通透或更实", sldWidgets, true)
        {
            Location = new Point(4, 118),
            Width = cardW - 8
        };
        vStyleGroup.Controls.Add(rowWidg);

        var rowView = new SettingsRowControl("图标排列方式", "所有收纳盒使用大图标网格或紧凑列表", cmbView, false)
        {
            Location = new Point(4, 166),
            Width = cardW - 8
        };

        vStyleGroup.Controls.Add(rowView);
        canvas.Controls.Add(vStyleGroup);
        y += vStyleGroup.Height + 8;

        // ---- 1.5 屏幕提醒呼吸灯 ----
        var glowGroup = new SettingsCardGroup("提醒呼吸灯")
        {
            Location = new Point(0, y),
            Width = cardW,
            Height = 110
        };

        // The five theme buttons sit in one row at a 94 px pitch. The test button follows at x 470
        // and ends at 570, inside the 624 px panel.
        var glowPanel = new Panel { Location = new Point(14, 26), Size = new Size(cardW - 28, 30), BackColor = Color.Transparent };
        // Each tuple holds a display name, an enum value, the button fill and the hex string
        // passed to `StartGlowAlert`.
        var glowThemes = new[] {
            ("琥珀曜金", ScreenGlowTheme.Amber, Color.FromArgb(245,158,11), "#F59E0B"),
            ("曜蓝深空", ScreenGlowTheme.Cyan, Color.FromArgb(56,189,248), "#38BDF8"),
            ("霓虹赤红", ScreenGlowTheme.Rose, Color.FromArgb(244,63,94), "#F43F5E"),
            ("翡翠青绿", ScreenGlowTheme.Emerald, Color.FromArgb(16,185,129), "#10B981"),
            ("炫彩幻紫", ScreenGlowTheme.Purple, Color.FromArgb(168,85,247), "#A855F7")
        };
        var glowBtns = new List<Button>();

        int gx = 0;
        int gw = 86;
        foreach (var (nm, themeEnum, color, hex) in glowThemes)
        {
            // Cyan and Amber get black text and the darker fills get white text.
            var btn = new Button
            {
                Text = nm,
                BackColor = color,
                ForeColor = themeEnum == ScreenGlowTheme.Cyan || themeEnum == ScreenGlowTheme.Amber ? Color.Black : Color.White,
                Font = ZenithFontManager.Create(8.5f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Location = new Point(gx, 0),
                Size = new Size(gw, 28),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;

            // The caption is drawn again with `ZenithIconPainter`, centred on the button's client
            // rectangle.
            btn.Paint += (s, e) => ZenithIconPainter.DrawText(e.Graphics, btn.ClientRectangle, btn.Text, btn.Font, btn.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // Each button starts an alert with its own hex and enum value.
            btn.Click += (s, e) => StartGlowAlert(hex, themeEnum);
            glowBtns.Add(btn);
            glowPanel.Controls.Add(btn);
            gx += gw + 8;
        }

        var testBtn = CreateStyledButton("立即试灯", Color.FromArgb(59, 130, 246), Color.White, new Point(gx, 0), 100, 28, "bolt");
        // The test button uses the theme string stored in config and parses it into the enum with
        // `ParseGlowTheme`.
        testBtn.Click += (s, e) => StartGlowAlert(_manager.Config.ScreenGlowTheme, ParseGlowTheme(_manager.Config.ScreenGlowTheme));
        glowPanel.Controls.Add(testBtn);
        glowGroup.Controls.Add(glowPanel);

        var swContinuous = new ZenithToggleSwitch { Checked = _manager.Config.ScreenGlowContinuous };
        // The switch writes only the config flag.
        swContinuous.CheckedChanged += (s, e) => _manager.Config.ScreenGlowContinuous = swContinuous.Checked;

        var rowContinuous = new SettingsRowControl("持续呼吸直到点击完成", "开启后持续在屏幕边缘微光脉冲，直到点击顶部「✓ 点击完成」", swContinuous, false)
        {
            Location = new Point(4, 62),
            Width = cardW - 8
        };
        glowGroup.Controls.Add(rowContinuous);

        canvas.Controls.Add(glowGroup);
        y += glowGroup.Height + 8;

        // ---- 1.7 桌面时钟 & 专注时钟 ----
        // 样式 / 配色 / 尺寸 / 时长选项
        var fcStyleIds = new[] { "flip", "apple", "aura", "orbit", "cinema" };
        // These are parallel arrays, so the same index pairs an id with its name, or a size with
        // its label. The scale values match the 32/45/60/80 % text in the size row.
        var fcStyleNames = new[] { "翻页", "简约", "光环岛", "星轨", "电影场记板" };
        var fcSizeValues = new[] { 0.32f, 0.45f, 0.60f, 0.80f };
        var fcSizeNames = new[] { "小", "中", "大", "特大" };
        var fcMinuteValues = new[] { 15, 25, 45, 60 };
        var fcColorKeys = FocusClockWindow.ColorKeys;
        var fcColorNames = FocusClockWindow.ColorNames;

        // Rows start at y 28 with a 48 px pitch, and the last row at 412 gives the height of 412 +
        // 48 + 4 = 464.
        var fcGroup = new SettingsCardGroup("桌面时钟与专注时钟") { Location = new Point(0, y), Width = cardW, Height = 464 };

        // 开关：不在专注 / 计时时也把时钟钉在桌面上
        var swDesktopClock = new ZenithToggleSwitch { Checked = FocusClockWindow.DesktopClockOn };
        // The desktop-clock flag is static state on `FocusClockWindow`.
        swDesktopClock.CheckedChanged += (s, e) => FocusClockWindow.DesktopClockOn = swDesktopClock.Checked;
        fcGroup.Controls.Add(new SettingsRowControl("桌面时钟", "不在专注 / 计时时也在桌面上显示当前时间；专注和计时开着时显示那个", swDesktopClock, true)
        {
            Location = new Point(4, 28), Width = cardW - 8
        });

        // Each time the page becomes visible, the current theme is reapplied through
        // `ApplyCurrentTheme` with `ApplyTheme` as the callback.
        panel.VisibleChanged += (s, e) => { if (panel.Visible) SettingsCenterWindow.ApplyCurrentTheme(ApplyTheme); };

        var swFocusClock = new ZenithToggleSwitch { Checked = GeniusPetManager.Settings.FocusFullscreenClock };
        swFocusClock.CheckedChanged += (s, e) => GeniusPetManager.Settings.FocusFullscreenClock = swFocusClock.Checked;
        fcGroup.Controls.Add(new SettingsRowControl("专注时显示时钟", "开始专注时弹出悬浮时钟，可以拖动；双击切全屏，右键双击关闭，Ctrl + 滚轮调大小", swFocusClock, true)
        {
            Location = new Point(4, 76), Width = cardW - 8
        });

        // 计时（正计时）也弹一个
        var swStopwatchClock = new ZenithToggleSwitch { Checked = GeniusPetManager.Settings.StopwatchShowClock };
        swStopwatchClock.CheckedChanged += (s, e) => GeniusPetManager.Settings.StopwatchShowClock = swStopwatchClock.Checked;
        fcGroup.Controls.Add(new SettingsRowControl("计时时显示时钟", "开始计时就弹出时钟，显示已经过的时间；停止后收起（桌面时钟开着就留着）", swStopwatchClock, true)
        {
            Location = new Point(4, 124), Width = cardW - 8
        });

        // 样式选择
        int sIdx = Math.Max(0, Array.IndexOf(fcStyleIds, GeniusPetManager.Settings.FocusClockStyle));
        // `IndexOf` returns -1 for an unknown stored style, and that is clamped to 0 so the label
        // shows the first style.
        var btnFcStyle = CreateStyledButton(fcStyleNames[sIdx],
            Color.FromArgb(46, 53, 70), Color.White, new Point(0, 0), 106, 28);
        btnFcStyle.Click += (s, e) =>
        {
            // The style cycles forward and wraps. For example, "cinema" (4) gives (4+1) % 5 = 0,
            // which is "flip". An unknown id counts as 0 and moves to "apple".
            int cur = (Math.Max(0, Array.IndexOf(fcStyleIds, GeniusPetManager.Settings.FocusClockStyle)) + 1) % fcStyleIds.Length;
            GeniusPetManager.Settings.FocusClockStyle = fcStyleIds[cur];
            btnFcStyle.Text = fcStyleNames[cur];
            // Every change opens the preview so the new look shows right away.
            FocusClockWindow.ShowPreview();
        };
        fcGroup.Controls.Add(new SettingsRowControl("时钟样式", "翻页、简约、光环岛、星轨、电影场记板，点一下切换并预览", btnFcStyle, true)
        {
            Location = new Point(4, 172), Width = cardW - 8
        });

        // 配色选择
        int ColorIndexOf(string key) => Math.Max(0, Array.IndexOf(fcColorKeys, key));

        // `ColorIndexOf` clamps an unknown colour key to 0, which is the first entry of
        // `ColorKeys`.
        var btnFcColor = CreateStyledButton(fcColorNames[ColorIndexOf(GeniusPetManager.Settings.FocusClockColor)],
            Color.FromArgb(46, 53, 70), Color.White, new Point(0, 0), 106, 28);
        btnFcColor.Click += (s, e) =>
        {
            // The colour cycles the same way and wraps from the last key back to the first.
            int cur = (ColorIndexOf(GeniusPetManager.Settings.FocusClockColor) + 1) % fcColorKeys.Length;
            GeniusPetManager.Settings.FocusClockColor = fcColorKeys[cur];
            btnFcColor.Text = fcColorNames[cur];
            FocusClockWindow.ShowPreview();
        };
        fcGroup.Controls.Add(new SettingsRowControl("时钟颜色", "自动会按样式挑配色；白 / 深 / 金 / 青 / 粉，或跟随主题色；深色会配浅色卡片", btnFcColor, true)
        {
            Location = new Point(4, 220), Width = cardW - 8
        });

        // 尺寸
        var btnFcSize = CreateStyledButton(fcSizeNames[IndexOfValue(fcSizeValues, GeniusPetManager.Settings.FocusClockScale)],
            Color.FromArgb(46, 53, 70), Color.White, new Point(0, 0), 106, 28);
        // `IndexOfValue` locates the current scale in `fcSizeValues`, and the next entry wraps
        // around. For example, 0.80 moves back to 0.32.
        btnFcSize.Click += (s, e) =>
        {
            int cur = (IndexOfValue(fcSizeValues, GeniusPetManager.Settings.FocusClockScale) + 1) % fcSizeValues.Length;
            GeniusPetManager.Settings.FocusClockScale = fcSizeValues[cur];
            btnFcSize.Text = fcSizeNames[cur];
            FocusClockWindow.ShowPreview();
        };
        fcGroup.Controls.Add(new SettingsRowControl("时钟大小", "小 / 中 / 大 / 特大：占屏幕宽度的 32% / 45% / 60% / 80%，点一下切换并预览", btnFcSize, true)
        {
            Location = new Point(4, 268), Width = cardW - 8
        });

        // 专注时长
        var btnFcMinutes = CreateStyledButton($"{GeniusPetManager.FocusMinutes} 分钟",
            Color.FromArgb(46, 53, 70), Color.White, new Point(0, 0), 106, 28);
        // The cycle is 15→25→45→60→15. A stored value outside the list, such as 30, gives -1,
        // which is clamped to 0, so the next choice is 25. The label is built from the chosen
        // value, not the old one.
        btnFcMinutes.Click += (s, e) =>
        {
            int cur = (Math.Max(0, Array.IndexOf(fcMinuteValues, GeniusPetManager.FocusMinutes)) + 1) % fcMinuteValues.Length;
            GeniusPetManager.FocusMinutes = fcMinuteValues[cur];
            btnFcMinutes.Text = $"{fcMinuteValues[cur]} 分钟";
        };
        fcGroup.Controls.Add(new SettingsRowControl("番茄钟时长", "专注的时长，可选 15 / 25 / 45 / 60 分钟，下次开始专注生效", btnFcMinutes, true)
        {
            Location = new Point(4, 316), Width = cardW - 8
        });

        // 显示秒
        var swFcSeconds = new ZenithToggleSwitch { Checked = GeniusPetManager.Settings.FocusClockShowSeconds };
        swFcSeconds.CheckedChanged += (s, e) => GeniusPetManager.Settings.FocusClockShowSeconds = swFcSeconds.Checked;
        fcGroup.Controls.Add(new SettingsRowControl("显示秒", "关掉后时钟只显示分钟", swFcSeconds, true)
        {
            Location = new Point(4, 364), Width = cardW - 8
        });

        // 预览
        var btnFcPreview = CreateStyledButton("预览一下", Color.FromArgb(59, 130, 246), Color.White, new Point(0, 0), 106, 28);
        btnFcPreview.Click += (s, e) => FocusClockWindow.ShowPreview();
        // The preview button only reopens the clock preview and changes no setting.
        fcGroup.Controls.Add(new SettingsRowControl("预览", "看一眼时钟的样子，8 秒后自动收起（桌面时钟开着就回到当前时间）", btnFcPreview, false)
        {
            Location = new Point(4, 412), Width = cardW - 8
        });

        canvas.Controls.Add(fcGroup);

        // The canvas is as tall as its content, so it can grow past the viewport and is moved by
        // the wheel handler instead of being clipped.
        canvas.Height = fcGroup.Bottom + 8;
        // 自然高 = 内容总高：不去压小或把内层卡片截断
        int pageScrollY = 0;

        // 鼠标滚轮相对滚动页面
        MouseEventHandler onPageWheel = null;
        // The handler is declared before it is assigned so it can remove itself. Each wheel notch
        // moves 36 px, and a positive delta (wheel up) passes -36. It scrolls only when
        // `IsDescendantOf` is false for the sender and the cursor lies inside the panel's client
        // area.
        onPageWheel = (s, e) =>
        {
            // While the page is hidden, the handler detaches itself on the first wheel event.
            if (!panel.Visible) { panel.MouseWheel -= onPageWheel; return; }
            bool overChild = KeyMessageFilter.IsDescendantOf(panel, s as Control);
            if (!overChild && panel.ClientRectangle.Contains(panel.PointToClient(Cursor.Position)))
            {
                int dy = e.Delta > 0 ? -36 : 36;
                scrollCanvas(panel, dy);
            }
        };

        panel.MouseWheel += onPageWheel;
        // On showing the page again, the handler is removed before it is added. This leaves
        // exactly one subscription even if it never detached.
        panel.VisibleChanged += (s, e) => { if (panel.Visible) { panel.MouseWheel -= onPageWheel; panel.MouseWheel += onPageWheel; } };

        // The theme is applied once the whole control tree is built, so every card and row gets
        // the theme.
        ApplyTheme(panel);

        return panel;
    }

    /// <summary>
    /// The button shows `text` for 2.2 s and then gets `restoreText` back, unless it was disposed
    /// meanwhile. Each call uses its own timer, which stops and disposes itself on its first tick.
    /// </summary>
    private static void FlashButton(Button button, string text, string restoreText)
    {
        button.Text = text;
        button.Invalidate();
        var timer = new System.Windows.Forms.Timer { Interval = 2200 };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            timer.Dispose();
            if (!button.IsDisposed)
            {
                button.Text = restoreText;
                button.Invalidate();
            }
        };
        timer.Start();
    }

    /// <summary>
    /// This throttles density previews. The timer is created once, and a slider event starts it
    /// only when it is not already running. A burst of drag events within 80 ms therefore yields
    /// one `SetDensity` and one render, using whatever values are in config when the tick fires.
    /// The tick stops the timer, so the next event starts a new window.
    /// </summary>
    private void QueueDensityPreview()
    {
        if (_densityTimer == null)
        {
            _densityTimer = new System.Windows.Forms.Timer { Interval = 80 };
            _densityTimer.Tick += (_, _) =>
            {
                _densityTimer.Stop();
                GeniusSkins.SetDensity(_manager.Config.GlassDensity, _manager.Config.WidgetGlassDensity);
                RenderAllTiles();
            };
        }
        if (!_densityTimer.Enabled)
            _densityTimer.Start();
    }

    /// <summary>
    /// The skin key is stored first so that `Set` combines it with the current accent. The tiles
    /// and widgets are then repainted and the state saved.
    /// </summary>
    private void ApplyGlassSkin(string key)
    {
        _manager.Config.GlassSkin = key;
        GeniusSkins.Set(key, _manager.Config.AccentHex);
        RenderAllTiles();
        _manager.SaveState();
    }

    /// <summary>
    /// A null hex is stored as an empty string. `Invalidate(true)` also repaints this window's
    /// child controls so accent-coloured parts redraw.
    /// </summary>
    private void ApplyAccent(string hex)
    {
        _manager.Config.AccentHex = hex ?? "";
        GeniusSkins.Set(_manager.Config.GlassSkin, _manager.Config.AccentHex);
        RenderAllTiles();
        _manager.SaveState();
        Invalidate(true);
    }

    /// <summary>
    /// Each tile render is guarded separately, so one failing tile does not stop the rest. The
    /// widget manager instance may be null.
    /// </summary>
    private void RenderAllTiles()
    {
        foreach (var t in _manager.Tiles)
            try { t.Render(); } catch { }
        // 皮肤 / 强调色变了，桌面小组件也跟着刷一下
        try { GeniusWidgetManager.Instance?.RenderAll(); } catch { }
    }

    /// <summary>
    /// This sets `SkinStyle` on each tile's own config and re-renders it, unlike the global glass
    /// skin above.
    /// </summary>
    private void ApplySkin(string style)
    {
        foreach (var t in _manager.Tiles)
        {
            t.Config.SkinStyle = style;
            t.Render();
        }
        _manager.SaveState();
    }

    /// <summary>
    /// Blur is set on every tile and then saved once.
    /// </summary>
    private void ApplyBlur(bool blur)
    {
        foreach (var t in _manager.Tiles)
            t.SetBackgroundBlur(blur);
        _manager.SaveState();
    }

    /// <summary>
    /// Opacity is pushed to each tile and then saved once.
    /// </summary>
    private void ApplyOpacity(int op)
    {
        foreach (var t in _manager.Tiles)
            t.SetOpacity(op);
        _manager.SaveState();
    }

    /// <summary>
    /// The theme colour is set per tile and then saved once.
    /// </summary>
    private void ApplyThemeColor(string hex)
    {
        foreach (var t in _manager.Tiles)
            t.SetThemeColor(hex);
        _manager.SaveState();
    }

    /// <summary>
    /// This writes the mode into each tile's config and re-renders it before one save.
    /// </summary>
    private void ApplyViewMode(TileViewMode mode)
    {
        foreach (var t in _manager.Tiles)
        {
            t.Config.ViewMode = mode;
            t.Render();
        }
        _manager.SaveState();
    }

    /// <summary>
    /// The backup page uses the same stacking: each group goes at `y` and then `y` advances by its
    /// height plus 8.
    /// </summary>
    private Panel CreateBackupPanel()
    {
        var panel = new Panel { AutoScroll = false, BackColor = Color.Transparent, Dock = DockStyle.Fill };

        int y = 0;
        int cardW = 652;

        // ---- 0. 手动备份与恢复 ----
        var backupGroup = new SettingsCardGroup("手动备份与恢复")
        {
            Location = new Point(0, y),
            Width = cardW,
            Height = 128
        };

        var btnBackup = CreateStyledButton("立即备份", Color.FromArgb(59, 130, 246), Color.White, new Point(0, 0), 106, 28);
        // On success, the button briefly reads "✓ 已备份". Any exception is reported in a warning box
        // with its message.
        btnBackup.Click += (s, e) =>
        {
            try
            {
                _manager.BackupLayoutNow();
                FlashButton(btnBackup, "✓ 已备份", "立即备份");
            }
            catch (Exception ex)
            {
                MessageBox.Show("备份失败：" + ex.Message, "天才猫桌面", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        var rowBackup = new SettingsRowControl("备份当前布局", "把所有收纳盒的位置与大小存成一份快照（最多保留 20 份）", btnBackup, true)
        {
            Location = new Point(4, 28),
            Width = cardW - 8
        };
        backupGroup.Controls.Add(rowBackup);

        var btnRestore = CreateStyledButton("选择备份…", Color.FromArgb(46, 53, 70), Color.FromArgb(214, 222, 234), new Point(0, 0), 106, 28);
        // The menu is rebuilt on each click, so it always lists the current backups. With none, it
        // shows a placeholder whose action does nothing. At most ten entries are listed, in the
        // order `ListLayoutBackups` returns them.
        btnRestore.Click += (s, e) =>
        {
            var menu = new ZenithContextMenuStrip(false);
            var backups = _manager.ListLayoutBackups();
            if (backups.Count == 0)
                menu.AddCustomItem("还没有备份，先点上面的“立即备份”", () => { });
            foreach (var (path, time, count) in backups.Take(10))
            {
                menu.AddCustomItem($"{time:M月d日 HH:mm}  ·  {count} 个收纳盒", () =>
                {
                    // A restore runs only after the user answers Yes. The returned count then
                    // picks the flash text, and 0 shows "没有可还原的".
                    if (MessageBox.Show($"把收纳盒的位置和大小还原到 {time:M月d日 HH:mm} 的样子吗？\n盒子里的文件不会改动。",
                            "还原布局", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    try { int n = _manager.RestoreLayoutFromBackup(path); FlashButton(btnRestore, n > 0 ? $"✓ 已还原 {n} 个" : "没有可还原的", "选择备份…"); }
                    catch (Exception ex) { MessageBox.Show("还原失败：" + ex.Message, "天才猫桌面", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                });
            }
            menu.AddCustomItem("打开备份文件夹", () =>
            {
                // The folder is created first so Explorer always opens an existing directory.
                // Errors here are swallowed.
                try { Directory.CreateDirectory(WorkspaceManager.LayoutBackupDir); Process.Start(new ProcessStartInfo("explorer.exe", WorkspaceManager.LayoutBackupDir) { UseShellExecute = true }); }
                catch { }
            });
            // Disposal is posted with `BeginInvoke` so the menu is not disposed inside its own
            // `Closed` event.
            menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
            // The menu opens 2 px below the restore button's bottom edge.
            menu.Show(btnRestore, new Point(0, btnRestore.Height + 2));
        };
        var rowRestore = new SettingsRowControl("还原布局", "从之前的快照里选一份，把收纳盒摆回当时的位置", btnRestore, false)
        {
            Location = new Point(4, 76),
            Width = cardW - 8
        };
        backupGroup.Controls.Add(rowRestore);
        panel.Controls.Add(backupGroup);
        y += backupGroup.Height + 8;

        // ---- 1. 重置设置 ----
        var procGroup = new SettingsCardGroup("重置设置")
        {
            Location = new Point(0, y),
            Width = cardW,
            Height = 80
        };

        var btnReset = CreateStyledButton("恢复默认", Color.FromArgb(70, 35, 35), Color.FromArgb(255, 140, 140), new Point(0, 0), 106, 28);
        // The reset runs only when the user confirms with Yes, and any other answer does nothing.
        btnReset.Click += (s, e) =>
        {
            if (MessageBox.Show("确定要恢复默认工作台布局吗？已收纳的文件将安全保留在本地文件夹中。", "重置确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                _manager.ResetToDefault();
            }
        };
        var rowReset = new SettingsRowControl("恢复默认布局", "将所有收纳盒恢复为出厂预设位置，不会影响桌面文件", btnReset, false)
        {
            Location = new Point(4, 28),
            Width = cardW - 8
        };
        procGroup.Controls.Add(rowReset);
        panel.Controls.Add(procGroup);

        return panel;
    }
}
