/*
 * Builds two settings pages for the settings window (the island page and the desktop widgets page)
 * and two debug helpers that save PNG snapshots of the window. Each helper forces a display state
 * into a service's debug hook, opens an offscreen window, switches to one tab, renders it to a
 * bitmap and resets the hook in finally. Each page places a fixed-width canvas inside a
 * non-scrolling panel, stacks card groups down it with a running y offset, and scrolls by moving
 * the canvas on mouse wheel. Most switches write straight to a settings store and save on every
 * change, and master switches enable or disable their child rows. DebugShotAgents sets the static
 * s_debugScrollAgents flag, which CreateIslandPanel reads to open already scrolled to the agents
 * card.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Mail;

namespace VelteRix.Prototype.UI;

public partial class SettingsCenterWindow : Form
{
    /// <summary>
    /// Only "connected" and "reauth" map to their own states, and any other string falls back to
    /// NotConnected. Only "connected" gets a last-sync time, set two minutes in the past. Failures
    /// are logged by exception type name only.
    /// </summary>
    internal static void DebugShotExtTodo(string state, string dir)
    {
        // 构造-截图-清理 全包异常并闭合 hook，杜绝外泄导致正常接入被吞
        SettingsCenterWindow? shot = null;
        try
        {
            // Returning here still runs finally, which clears the hook and calls Close on a null
            // shot through the null-conditional.
            var mgr = WorkspaceManager.Current; if (mgr == null) return;
            Services.ExternalTodo.ExternalTodoHub.DebugSet(
                state == "connected" ? Services.ExternalTodo.FeishuState.Connected :
                state == "reauth" ? Services.ExternalTodo.FeishuState.NeedReauth :
                Services.ExternalTodo.FeishuState.NotConnected,
                state == "connected" ? DateTime.Now.AddMinutes(-2) : (DateTime?)null);

            // Manual start position is needed for the off-screen Location to take effect, so Show
            // creates handles and lays out controls without the window appearing.
            shot = new SettingsCenterWindow(mgr);
            shot.StartPosition = FormStartPosition.Manual;
            shot.Location = new Point(-4000, -4000);
            shot.ShowInTaskbar = false;
            shot.Show();
            shot.SwitchTab(12);
            // Lets pending layout and paint messages run before DrawToBitmap captures the window.
            Application.DoEvents();
            // The bitmap matches the window's outer size and is disposed when the try block ends.
            using var bmp = new Bitmap(shot.Width, shot.Height);
            shot.DrawToBitmap(bmp, new Rectangle(0, 0, shot.Width, shot.Height));
            // The state string becomes part of the file name, so state "reauth" is saved as
            // snapshot_exttodo_reauth.png in dir.
            bmp.Save(Path.Combine(dir, "snapshot_exttodo_" + state + ".png"),
                System.Drawing.Imaging.ImageFormat.Png);
            VelteRix.Prototype.UI.Notes.NoteStore.Log("exttodo settings shot " + state);
        }
        catch (Exception ex) { VelteRix.Prototype.UI.Notes.NoteStore.Log("exttodo settings shot fail " + ex.GetType().Name); }
        finally
        {
            // Clearing the injected state in finally keeps the debug value from staying in effect
            // after the shot, whether capture succeeded or threw.
            Services.ExternalTodo.ExternalTodoHub.DebugSet(null, null);
            // Errors from Close are swallowed so they cannot escape finally and replace the
            // earlier outcome.
            try { shot?.Close(); } catch { }
        }
    }

    /// <summary>
    /// Follows the same flow for the agents section. Only state "on" marks the hook as installed,
    /// with a timestamp three minutes in the past. Any other value reports it as not installed.
    /// </summary>
    internal static void DebugShotAgents(string state, string dir)
    {
        // 构造-截图-清理 全包异常并闭合 hook，杜绝外泄导致正常接入被吞
        SettingsCenterWindow? shot = null;
        try
        {
            // 注入“已接入”状态并滚到「智能体」区块，供设置预览图使用
            var mgr = WorkspaceManager.Current; if (mgr == null) return;
            Services.Agents.AgentWatch.DebugSetHook(state == "on", state == "on" ? DateTime.Now.AddMinutes(-3) : (DateTime?)null);
            // Set before the window is built so the island page can read it while it is created;
            // finally resets it so normally opened windows start at the top.
            s_debugScrollAgents = true;
            shot = new SettingsCenterWindow(mgr);
            shot.StartPosition = FormStartPosition.Manual;
            shot.Location = new Point(-4000, -4000);
            shot.ShowInTaskbar = false;
            shot.Show();
            shot.SwitchTab(11);
            Application.DoEvents();
            using var bmp = new Bitmap(shot.Width, shot.Height);
            shot.DrawToBitmap(bmp, new Rectangle(0, 0, shot.Width, shot.Height));
            bmp.Save(Path.Combine(dir, "snapshot_agents_" + state + ".png"),
                System.Drawing.Imaging.ImageFormat.Png);
            VelteRix.Prototype.UI.Notes.NoteStore.Log("agents settings shot " + state);
        }
        catch (Exception ex) { VelteRix.Prototype.UI.Notes.NoteStore.Log("agents settings shot fail " + ex.GetType().Name); }
        finally
        {
            s_debugScrollAgents = false;
            Services.Agents.AgentWatch.DebugSetHook(null, null);
            try { shot?.Close(); } catch { }
        }
    }

    /// <summary>
    /// Cards go onto the canvas in call order, each below the last via curY. The canvas height is
    /// fixed only at the end, and the wheel handler's scroll limit depends on it.
    /// </summary>
    private Panel CreateIslandPanel()
    {
        var panel = new Panel { AutoScroll = false, BackColor = Color.Transparent, Dock = DockStyle.Fill };
        var canvas = new Panel { BackColor = Color.Transparent, Location = Point.Empty, Width = 652 };
        panel.Controls.Add(canvas);
        int cardWidth = 652, curY = 0, scrollY = 0;
        // Each wheel event moves 42 px whatever the delta size, clamped to [0, canvas height minus
        // client height]. Example: canvas 1200, client 500 gives a limit of 700, so a downward
        // step from 680 stops at 700. Only the outer panel is subscribed here.
        panel.MouseWheel += (_, e) =>
        {
            int delta = e.Delta > 0 ? -42 : 42;
            int maxScroll = Math.Max(0, canvas.Height - panel.ClientSize.Height);
            scrollY = Math.Max(0, Math.Min(scrollY + delta, maxScroll));
            canvas.Location = new Point(0, -scrollY);
        };

        var cfg = _manager.Config;

        // Checked is set in the initializer before the handler is attached, so the initial value
        // never fires the save callback.
        ZenithToggleSwitch Sw(bool on, Action<bool> set)
        {
            var s = new ZenithToggleSwitch { Checked = on };
            s.CheckedChanged += (_, _) => set(s.Checked);
            return s;
        }

        // Rows start at y 28 below the card title, inset 4 px, each cardWidth−8 wide, and stack by
        // their own heights. The card ends 8 px after the last row, and curY moves past it with an
        // 8 px gap.
        void SettingToggleRow(string title, Control[] rows)
        {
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
            curY += card.Height + 8;
        }

        // promo 演示或 NestEdge 为 top 时开关为开
        var topOn = Services.Promo.PromoDemo.InScope || cfg.NestEdge == "top";
        // Turning it off sets NestEdge.None. The config is then saved, applied through
        // WindowCenter and synced to the edge, in that order.
        var top = Sw(topOn, on => { cfg.NestEdge = on ? "top" : NestEdge.None; Storage.ConfigurationService.Save(cfg); WindowCenter.Apply(cfg); SyncEdge(); });
        // Each island setting is written and saved immediately on every toggle, with no batching.
        var fsw = Sw(UI.Nest.IslandSettings.HideInFullscreen, on => { UI.Nest.IslandSettings.HideInFullscreen = on; UI.Nest.IslandSettings.Save(); });
        var idle = Sw(UI.Nest.IslandSettings.HideWhenIdle, on => { UI.Nest.IslandSettings.HideWhenIdle = on; UI.Nest.IslandSettings.Save(); });
        SettingToggleRow("基本", new Control[]
        {
            Row("在屏幕顶部显示灵动岛", "关掉后顶部不再显示小岛（和猫窝把手的“顶部”是同一个设置）", top),
            Row("全屏时隐藏", "看视频、玩游戏、放幻灯片时自动藏起来", fsw),
            Row("空闲时完全隐藏", "关掉则顶部留一条细线", idle),
        });
        SettingToggleRow("显示内容", new Control[]
        {
            Row("待办到点与下一件", "待办到时间时提醒，平时显示下一件要做的事",
                Sw(UI.Nest.IslandSettings.ShowTodo, on => { UI.Nest.IslandSettings.ShowTodo = on; UI.Nest.IslandSettings.Save(); })),
            Row("倒计时", "纪念日、重要日子的倒数",
                Sw(UI.Nest.IslandSettings.ShowCountdown, on => { UI.Nest.IslandSettings.ShowCountdown = on; UI.Nest.IslandSettings.Save(); })),
            Row("中转", "拖进岛上暂存的文件和文字，随时再拖出去",
                Sw(UI.Nest.IslandSettings.ShowTray, on => { UI.Nest.IslandSettings.ShowTray = on; UI.Nest.IslandSettings.Save(); })),
            Row("邮箱验证码", "收到验证码邮件时在岛上大字显示",
                Sw(UI.Nest.IslandSettings.ShowMail, on => { UI.Nest.IslandSettings.ShowMail = on; UI.Nest.IslandSettings.Save(); })),
        });

        // 「系统状态提示」一个设置：母开关 + 随母开关启用/停用的子项（多选）
        var subSwitches = new List<ZenithToggleSwitch>();
        // Sub-switches start enabled only if the master StatusHud is on. They are kept in
        // subSwitches so the master can toggle them, and disabling one leaves its own stored value
        // unchanged.
        Control SubSw(string title, string desc, bool on, Action<bool> set)
        {
            var s = new ZenithToggleSwitch { Checked = on, Enabled = UI.Nest.IslandSettings.StatusHud };
            s.CheckedChanged += (_, _) => set(s.Checked);
            subSwitches.Add(s);
            return Row(title, desc, s);
        }
        // This is the master switch callback: it stores and saves StatusHud, then enables or
        // disables every sub-switch to match.
        void UpdateSubRows(bool on)
        {
            UI.Nest.IslandSettings.StatusHud = on;
            UI.Nest.IslandSettings.Save();
            foreach (var s in subSwitches) s.Enabled = on;
        }
        var statusHud = Sw(UI.Nest.IslandSettings.StatusHud, UpdateSubRows);
        SettingToggleRow("系统状态提示", new Control[]
        {
            Row("系统状态提示", "大写锁定、输入法、电量、网络、蓝牙变化时，在岛上短暂提示一下", statusHud),
            SubSw("大写锁定", "按下 Caps Lock 时提示", UI.Nest.IslandSettings.StatusCaps, on => { UI.Nest.IslandSettings.StatusCaps = on; UI.Nest.IslandSettings.Save(); }),
            SubSw("中 / 英输入法", "切换中文、英文输入法时提示", UI.Nest.IslandSettings.StatusIme, on => { UI.Nest.IslandSettings.StatusIme = on; UI.Nest.IslandSettings.Save(); }),
            SubSw("电源与电量", "插上或拔掉电源、电量变化时提示", UI.Nest.IslandSettings.StatusPower, on => { UI.Nest.IslandSettings.StatusPower = on; UI.Nest.IslandSettings.Save(); }),
            SubSw("网络", "断网、连上网络时提示", UI.Nest.IslandSettings.StatusNet, on => { UI.Nest.IslandSettings.StatusNet = on; UI.Nest.IslandSettings.Save(); }),
            SubSw("蓝牙", "蓝牙设备连接或断开时提示", UI.Nest.IslandSettings.StatusBt, on => { UI.Nest.IslandSettings.StatusBt = on; UI.Nest.IslandSettings.Save(); }),
        });

        // 「邮箱验证码」设置组：大字显示时长 + 复制 + 快捷键 + 打开「邮箱设置」窗口
        int[] secs = new[] { 5, 10, 15, 30 };
        // Picks the first preset at or above the stored seconds, so a stored 12 shows "15 秒". A
        // value above 30 gives −1 and shows the last item. Nothing is saved until the user changes
        // the selection.
        int secIdx = Array.FindIndex(secs, v => v >= UI.Nest.IslandSettings.CodeSeconds);
        var cmbSecs = new SettingsDropDown(new[] { "5 秒", "10 秒", "15 秒", "30 秒" }, 140)
        {
            SelectedIndex = secIdx < 0 ? secs.Length - 1 : secIdx,
        };
        // The clamp keeps the index inside the preset array before the seconds value is written.
        cmbSecs.SelectedIndexChanged += (_, _) => { UI.Nest.IslandSettings.CodeSeconds = secs[Math.Clamp(cmbSecs.SelectedIndex, 0, secs.Length - 1)]; UI.Nest.IslandSettings.Save(); };
        var btnMail = CreateStyledButton("管理邮箱…", Color.FromArgb(255, 46, 53, 70), Color.White, Point.Empty, 110, 28, "gear");
        btnMail.Click += (_, _) => MailSettingsWindow.ShowWindow();
        var autoCopy = Sw(UI.Nest.IslandSettings.AutoCopyCode, on => { UI.Nest.IslandSettings.AutoCopyCode = on; UI.Nest.IslandSettings.Save(); });

        // 「填入验证码」快捷键选择：预设几组常用组合（下拉即选，无需记键位）
        var hotkeys = new[] { "Ctrl+Alt+V", "Ctrl+Alt+C", "Ctrl+Alt+Shift+V", "Ctrl+Alt+Q" };
        // Case-insensitive match against the presets. An unknown stored hotkey shows the first
        // preset but is not saved until the user picks one.
        int hkIdx = Array.FindIndex(hotkeys, h => string.Equals(h, UI.Nest.IslandSettings.FillHotkey, StringComparison.OrdinalIgnoreCase));
        var cmbHotkey = new SettingsDropDown(hotkeys, 170) { SelectedIndex = hkIdx < 0 ? 0 : hkIdx };
        cmbHotkey.SelectedIndexChanged += (_, _) =>
        {
            var v = hotkeys[Math.Clamp(cmbHotkey.SelectedIndex, 0, hotkeys.Length - 1)];
            if (string.Equals(v, UI.Nest.IslandSettings.FillHotkey, StringComparison.OrdinalIgnoreCase)) return;   // 没变化就不重复注册
            UI.Nest.IslandSettings.FillHotkey = v; UI.Nest.IslandSettings.Save();
            MailHotkeyService.Instance?.ApplyFillHotkey();   // 立即重新注册，无需重启
        };

        SettingToggleRow("邮箱验证码", new Control[]
        {
            Row("验证码大字显示时长", "验证码在岛上大字停留多久", cmbSecs),
            Row("收到验证码就复制", "写进剪贴板，不进剪贴板历史；岛上显示“已复制”", autoCopy),
            Row("填入验证码快捷键", "按下后把最新的验证码直接打进当前输入框（不经过剪贴板）；被占用时请换一个", cmbHotkey),
            Row("管理邮箱…", "添加、删除要收验证码的邮箱", btnMail),
        });


        // —— 小猫 / 智能体 / 聊天提醒 ——
        SettingToggleRow("小猫", new Control[] { Row("小猫和灵动岛互动", "小猫可以跑到岛旁边，和岛互动",
            Sw(UI.Nest.IslandSettings.CatInteract, on => { UI.Nest.IslandSettings.CatInteract = on; UI.Nest.IslandSettings.Save(); })) });

        // Per-app chat rows, enabled only while the ImNotify master switch is on.
        var imRows = new List<SettingsRowControl>();
        void UpdateImRows()
        {
            foreach (var r in imRows) r.Enabled = UI.Nest.IslandSettings.ImNotify;
        }
        // The master callback saves first and then refreshes the per-app rows, so their enabled
        // state follows the new value.
        var imNotify = new SettingsRowControl("聊天软件来消息时提醒", "微信、QQ 等来消息时，岛上提示是哪个软件（不读取消息内容）",
            Sw(UI.Nest.IslandSettings.ImNotify, on => { UI.Nest.IslandSettings.ImNotify = on; UI.Nest.IslandSettings.Save(); UpdateImRows(); }), sep: true);
        // 「按应用微调」合并进「聊天提醒」同一设置
        foreach (var app in Services.ImProbe.AppNames)
        {
            var a = app; // capture
            // Each app's on/off is stored under its name from ImProbe.AppNames.
            var sw = Sw(UI.Nest.IslandSettings.ImAppOn(a), on => { UI.Nest.IslandSettings.SetImApp(a, on); UI.Nest.IslandSettings.Save(); });
            imRows.Add(new SettingsRowControl(a, "来消息时在灵动岛上提醒", sw, sep: true));
        }
        // Syncs the rows' enabled state once before the card is built.
        UpdateImRows();
        var imGroup = new List<Control> { imNotify };
        imGroup.AddRange(imRows);
        SettingToggleRow("聊天提醒", imGroup.ToArray());


        // —— 智能体（AI 工具的工作/等待状态）——
        int agTop = curY;
        var agRows = new List<SettingsRowControl>();
        var agGreen = Color.FromArgb(0x30, 0xB0, 0x50);
        var agRed = Color.FromArgb(0xFF, 0x45, 0x3A);
        var agGrey = Color.FromArgb(0x78, 0x78, 0x80);
        var agText = Color.FromArgb(200, 200, 208);

        // Reads AgentWatch.Enabled on every call rather than caching it, so the timer and
        // visibility refreshes pick up changes made elsewhere.
        void UpdateAgRows()
        {
            bool on = Services.Agents.AgentWatch.Enabled;
            foreach (var r in agRows) r.Enabled = on;
        }

        var agMain = new SettingsRowControl("在灵动岛上显示智能体状态",
            "工作中、完成、等你确认时在岛上提示（不读对话内容）",
            Sw(Services.Agents.AgentWatch.Enabled, on => { Services.Agents.AgentWatch.Enabled = on; Services.Agents.AgentWatch.Save(); UpdateAgRows(); }), sep: true);

        // The hook flash only runs when the installer reports success; the rows are refreshed
        // either way.
        void AgActivateCc()
        {
            if (Services.Agents.ClaudeHookInstaller.Apply())
                Services.Agents.AgentWatch.FlashHook();
            UpdateAgRows();
        }

        var agChip = new ExtStatusChip { Width = 84 };
        var agBtn = CreateStyledButton("接入 Claude Code", Color.FromArgb(255, 46, 53, 70), Color.White, Point.Empty, 130, 28, null);
        var agBoxCc = new Panel { BackColor = Color.Transparent, Height = 28 };
        agBoxCc.Controls.Add(agChip); agBoxCc.Controls.Add(agBtn);
        var agRowCc = new SettingsRowControl("Claude Code", "", agBoxCc, sep: true);
        System.Windows.Forms.Timer? agFlash = null;
        agBtn.Click += (_, _) => AgActivateCc();

        // Centers the chip in the 28 px box, puts the button 8 px to its right, and ends the box
        // width at the button's right edge.
        void LayoutAgBox()
        {
            agChip.Location = new Point(0, (agBoxCc.Height - agChip.Height) / 2);
            agBtn.Location = new Point(agChip.Right + 8, 0);
            agBoxCc.Width = agBtn.Right;
        }

        // 辅助：其他应用「微调开关」行
        SettingsRowControl AgApp(string bundle, string title, string desc) => new SettingsRowControl(
            title, desc,
            Sw(!Services.Agents.AgentWatch.IsMuted(bundle), on => { if (on) Services.Agents.AgentWatch.Unmute(bundle); else Services.Agents.AgentWatch.Mute(bundle); }), sep: true);
        var agCc = AgApp("Claude Code", "Claude Code 提醒", "终端里的 Claude Code 工作、完成、等你确认时提示（需要先接入）");
        var agClaude = AgApp("Claude", "Claude 桌面版", "回复生成中、生成完时提示");
        var agChatGpt = AgApp("ChatGPT", "ChatGPT 桌面版", "回复生成中、生成完时提示");
        var agAntigravity = AgApp("Antigravity", "Antigravity", "Agent 工作中、完成时提示");
        // The install row and per-app rows are disabled together when watching is off; agMain is
        // left out so it stays usable.
        agRows.AddRange(new[] { agRowCc, agCc, agClaude, agChatGpt, agAntigravity });

        UpdateAgRows();
        SettingToggleRow("智能体", new Control[] { agMain, agRowCc, agCc, agClaude, agChatGpt, agAntigravity });
        LayoutAgBox();

        // Refreshes every 20 seconds but only while the page is visible. The VisibleChanged
        // handler below also refreshes the moment the page is shown.
        var agTick = new System.Windows.Forms.Timer { Interval = 20_000 };
        agTick.Tick += (_, _) => { if (panel.Visible) UpdateAgRows(); };
        agTick.Start();
        panel.VisibleChanged += (_, _) => { if (panel.Visible) UpdateAgRows(); };
        // Stops and disposes the timer with the page so it no longer ticks against disposed rows.
        panel.Disposed += (_, _) => { agTick.Stop(); agTick.Dispose(); agFlash?.Dispose(); };

        // —— AI 订阅额度（Claude Code / ChatGPT / DeepSeek）——
        var aiRows = new List<SettingsRowControl>();
        // The caption reflects login state at build time; UpdateAiRows changes it later.
        var btnClaudeLogin = CreateStyledButton(Services.ClaudeWeb.HasLogin ? "退出" : "登录", Color.FromArgb(255, 46, 53, 70), Color.White, Point.Empty, 64, 28, null);
        var aiMain = new SettingsRowControl("在灵动岛上显示 AI 额度", "快用完、用完、回满时才出现；平时不占地方",
            Sw(Services.AiQuotaSettings.Enabled, on => { Services.AiQuotaSettings.Enabled = on; Services.AiQuotaSettings.Save(); UpdateAiRows(); }), sep: true);

        // Claude 行：登录/退出 + 「测试」按钮 + 开关
        var btnTestClaude = CreateStyledButton("测试", Color.FromArgb(255, 46, 53, 70), Color.White, Point.Empty, 64, 28, null);
        // The click action depends on the current login state: log out if logged in, otherwise
        // open the login flow.
        btnClaudeLogin.Click += (_, _) => { if (Services.ClaudeWeb.HasLogin) Services.ClaudeWeb.Logout(); else Services.ClaudeWeb.ShowLogin(); };
        var rowClaude = new SettingsRowControl("Claude", "读取 Claude Code 的登录；只用桌面版 / 网页版的话，点「登录」在天才猫里登录一次",
            column(new Control[] { btnClaudeLogin, btnTestClaude, Sw(Services.AiQuotaSettings.Claude, on => { Services.AiQuotaSettings.Claude = on; Services.AiQuotaSettings.Save(); }) }), sep: true);
        // 登录状态变化 → 刷新各行状态
        Action onClaudeChanged = () => { if (!panel.IsDisposed && panel.IsHandleCreated) panel.BeginInvoke(new Action(() => UpdateAiRows())); };
        Services.ClaudeWeb.Changed += onClaudeChanged;
        // Unsubscribing when the button is disposed keeps the service's event from calling into a
        // disposed page.
        btnClaudeLogin.Disposed += (_, _) => { Services.ClaudeWeb.Changed -= onClaudeChanged; };
        btnTestClaude.Click += (_, _) => TestSource("Claude Code", Services.AiQuotaSource.ClaudeOAuth);

        // ChatGPT 行：「测试」按钮 + 开关
        var btnTestChatGpt = CreateStyledButton("测试", Color.FromArgb(255, 46, 53, 70), Color.White, Point.Empty, 64, 28, null);
        var rowChatGpt = new SettingsRowControl("ChatGPT", "读取 Codex 在本机记下的套餐额度（只用网页版看不到）",
            column(new Control[] { btnTestChatGpt, Sw(Services.AiQuotaSettings.ChatGpt, on => { Services.AiQuotaSettings.ChatGpt = on; Services.AiQuotaSettings.Save(); }) }), sep: true);
        btnTestChatGpt.Click += (_, _) => TestSource("ChatGPT", Services.AiQuotaSource.ChatGpt);

        var aiSub = new SettingsRowControl("DeepSeek", "没有订阅额度，显示 API 余额", Sw(Services.AiQuotaSettings.DeepSeek, on => { Services.AiQuotaSettings.DeepSeek = on; Services.AiQuotaSettings.Save(); }), sep: true);

        // DeepSeek API Key：点「保存」存进 Windows 凭据管理器
        bool hasKey = false;
        // A read error is treated the same as having no saved key.
        try { hasKey = !string.IsNullOrEmpty(CredentialStore.Read("PrireNor.AiQuota.DeepSeek")); } catch { }
        var tbKey = new TextBox
        {
            UseSystemPasswordChar = true,
            PlaceholderText = "sk-…",
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(52, 52, 58),
            ForeColor = Color.White,
            Font = Services.ZenithFontManager.Create(9.5f),
            Location = new Point(8, 6),
            Size = new Size(176, 20),
        };
        var keyBox = new Panel { BackColor = Color.Transparent, Size = new Size(192, 32) };
        // Paints a rounded 192×31 background, radius 8, in the text box's own color, so the
        // borderless box looks like a rounded input field.
        keyBox.Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = ExportSettingsRowControl.RoundRect(new Rectangle(0, 0, 192, 31), 8);
            using var brush = new SolidBrush(Color.FromArgb(52, 52, 58));
            g.FillPath(brush, path);
        };
        keyBox.Controls.Add(tbKey);
        var btnSaveKey = CreateStyledButton("保存", Color.FromArgb(255, 59, 130, 246), Color.White, Point.Empty, 60, 28, null);
        var btnTestDs = CreateStyledButton("测试", Color.FromArgb(255, 46, 53, 70), Color.White, Point.Empty, 64, 28, null);
        var rowKey = new SettingsRowControl("API Key", hasKey ? "已保存 API Key" : "填上后显示余额；Key 只存在这台电脑的凭据管理器里",
            column(new Control[] { keyBox, btnSaveKey, btnTestDs }), sep: true);
        btnSaveKey.Click += (_, _) => SaveDsKey();
        // Key 写进 Windows 凭据管理器；结果写在这一行的说明里，存好后清空输入框
        void SaveDsKey()
        {
            // An empty or whitespace-only input only sets a prompt. A false return from Write or
            // an exception sets a failure message. On success the settings are saved, the box is
            // cleared and the subtitle confirms it.
            var k = tbKey.Text.Trim();
            if (k.Length == 0) { rowKey.Subtitle = "先填上 API Key"; return; }
            try
            {
                if (!CredentialStore.Write("PrireNor.AiQuota.DeepSeek", "deepseek", k)) { rowKey.Subtitle = "保存失败，请再试一次"; return; }
                Services.AiQuotaSettings.Save();
                tbKey.Clear();
                rowKey.Subtitle = "已保存 API Key";
            }
            catch (Exception ex) { rowKey.Subtitle = "保存失败：" + ex.Message; }
        }
        btnTestDs.Click += (_, _) => TestSource("DeepSeek", Services.AiQuotaSource.DeepSeek);

        // Only the four child rows follow the master switch. aiMain is not in aiRows, so it can
        // always be turned back on.
        void UpdateAiRows()
        {
            bool on = Services.AiQuotaSettings.Enabled;
            foreach (var r in aiRows) r.Enabled = on;
            btnClaudeLogin.Text = Services.ClaudeWeb.HasLogin ? "退出" : "登录";
        }

        aiRows.Add(rowClaude); aiRows.Add(rowChatGpt); aiRows.Add(aiSub); aiRows.Add(rowKey);
        UpdateAiRows();
        SettingToggleRow("AI 订阅额度", new Control[] { aiMain, rowClaude, rowChatGpt, aiSub, rowKey });

        // 嵌入态：把滚动位置定在「智能体」区块标题下；在 canvas 座标算好再一次设定。
        if (s_debugScrollAgents)
        {
            // Puts the agents card 8 px below the top edge, so agTop 900 gives scrollY 892, with a
            // floor of 0. This runs before the canvas height is set and is not clamped to the
            // scroll limit.
            scrollY = Math.Max(0, agTop - 8);
            canvas.Location = new Point(0, -scrollY);
        }
        // Adds 20 px below the last card. The wheel handler's maximum scroll is derived from this
        // height.
        canvas.Height = curY + 20;
        return panel;
    }

    #region Desktop Widgets

    /// <summary>
    /// 「桌面工具」设置页：小组件开关、天气城市、立即刷新、摆放与外观。
    /// </summary>
    private Panel CreateWidgetsPanel()
    {
        // Uses the same canvas-in-panel scrolling as the island page, but card heights here are
        // fixed instead of summed from rows.
        var panel = new Panel { AutoScroll = false, BackColor = Color.Transparent, Dock = DockStyle.Fill };
        var canvas = new Panel { BackColor = Color.Transparent, Location = Point.Empty, Width = 652 };
        panel.Controls.Add(canvas);
        int cardWidth = 652, cardX = 0, curY = 0;

        var mgr = GeniusWidgetManager.Instance;

        // 显示哪些小组件（每项一张开关）
        var showCard = new SettingsCardGroup("显示在桌面上")
        { Location = new Point(cardX, curY), Width = cardWidth, Height = 224 };
        var items = new[]
        {
            (GeniusWidgetKind.ClockWeather, "天气时钟", "时间、农历、今明两天天气和空气质量"),
            (GeniusWidgetKind.Todo, "今日待办", "和主页同一份待办，点圆圈就勾掉"),
            (GeniusWidgetKind.Anniversary, "纪念日", "生日、纪念日、重要日子倒数"),
            (GeniusWidgetKind.SystemInfo, "电脑状态", "CPU、内存、网速、磁盘、电池"),
        };
        var switches = new List<(GeniusWidgetKind Kind, ZenithToggleSwitch Sw)>();
        // Without this guard, reconciling the switches on show would call ShowWidget or HideWidget
        // for each one.
        bool syncing = false;   // 批量开关时避免每个开关各自触发重建/重排
        for (int i = 0; i < items.Length; i++)
        {
            var (kind, title, desc) = items[i];
            // With no widget manager, switches start off and toggling them does nothing.
            var sw = new ZenithToggleSwitch { Checked = mgr?.IsVisible(kind) ?? false };
            sw.CheckedChanged += (_, _) =>
            {
                if (syncing) return;
                if (sw.Checked) mgr?.ShowWidget(kind); else mgr?.HideWidget(kind);
            };
            switches.Add((kind, sw));
            // Four 48 px rows from y 28 end at 220, which fits the card height of 224. Every row
            // but the last draws a separator.
            const int rowH = 48;
            var row = new SettingsRowControl(title, desc, sw, sep: i < items.Length - 1)
            {
                Location = new Point(4, 28 + i * rowH),
                Width = cardWidth - 8
            };
            showCard.Controls.Add(row);
        }
        canvas.Controls.Add(showCard);
        curY += showCard.Height + 8;

        // 开面板时把开关校对到真实状态（小组件能被拖关闭 / 由所属功能改变显隐）
        panel.VisibleChanged += (_, _) =>
        {
            // Sets each switch to the manager's real visibility each time the page is shown. The
            // finally block resets syncing even if a visibility check throws.
            if (!panel.Visible) return;
            syncing = true;
            try { foreach (var (Kind, Sw) in switches) Sw.Checked = mgr?.IsVisible(Kind) ?? false; }
            finally { syncing = false; }
        };

        // 天气
        var weatherCard = new SettingsCardGroup("天气")
        { Location = new Point(cardX, curY), Width = cardWidth, Height = 128 };
        var btnCity = CreateStyledButton("选择城市…", Color.FromArgb(255, 59, 130, 246), Color.White,
            new Point(0, 0), 106, 28, "location");
        // Reads the manager instance at click time rather than using the captured mgr.
        btnCity.Click += (_, _) => GeniusWidgetManager.Instance?.PromptWeatherCity();
        weatherCard.Controls.Add(new SettingsRowControl("天气城市",
            "不选就按网络自动定位；开了代理时定位可能不准，选一下更稳",
            btnCity, sep: true) { Location = new Point(4, 28), Width = cardWidth - 8 });
        var btnRefresh = CreateStyledButton("立即刷新", Color.FromArgb(255, 46, 53, 70), Color.White,
            new Point(0, 0), 106, 28, "refresh");
        btnRefresh.Click += (_, _) => GeniusWidgetManager.Instance?.RefreshActiveData();
        weatherCard.Controls.Add(new SettingsRowControl("刷新天气",
            "平时每半小时自动更新一次",
            btnRefresh) { Location = new Point(4, 76), Width = cardWidth - 8 });
        canvas.Controls.Add(weatherCard);
        curY += weatherCard.Height + 8;

        // 摆放 + 外观
        var placeCard = new SettingsCardGroup("摆放与外观")
        { Location = new Point(cardX, curY), Width = cardWidth, Height = 128 };
        var btnArrange = CreateStyledButton("重新排列", Color.FromArgb(255, 46, 53, 70), Color.White,
            new Point(0, 0), 106, 28, "layers");
        btnArrange.Click += (_, _) => GeniusWidgetManager.Instance?.ArrangeWidgets();
        placeCard.Controls.Add(new SettingsRowControl("一键排整齐",
            "小组件回到屏幕右上角，从上往下排成一列",
            btnArrange, sep: true) { Location = new Point(4, 28), Width = cardWidth - 8 });
        var btnLook = CreateStyledButton("去外观设置", Color.FromArgb(255, 46, 53, 70), Color.White,
            new Point(0, 0), 106, 28, "palette");
        // Tab 0 is the appearance page.
        btnLook.Click += (_, _) => SwitchTab(0); // 跳外观页
        placeCard.Controls.Add(new SettingsRowControl("皮肤和玻璃浓度",
            "小组件跟着收纳盒的皮肤走，玻璃浓度可以单独调",
            btnLook) { Location = new Point(4, 76), Width = cardWidth - 8 });
        canvas.Controls.Add(placeCard);
        // The canvas ends 8 px below the last card, and the wheel limit is computed from this
        // height.
        canvas.Height = placeCard.Bottom + 8;

        int scrollY = 0;
        MouseEventHandler onWheel = (_, e) =>
        {
            int delta = e.Delta > 0 ? -42 : 42;
            int maxScroll = Math.Max(0, canvas.Height - panel.ClientSize.Height);
            scrollY = Math.Max(0, Math.Min(scrollY + delta, maxScroll));
            canvas.Location = new Point(0, -scrollY);
        };
        // Subscribes the wheel handler on the panel and every descendant that exists now, so the
        // wheel scrolls over any row or button. Controls added later are not hooked.
        void HookWheel(Control ctl)
        {
            ctl.MouseWheel += onWheel;
            foreach (Control child in ctl.Controls) HookWheel(child);
        }
        HookWheel(panel);
        return panel;
    }

    #endregion
}
