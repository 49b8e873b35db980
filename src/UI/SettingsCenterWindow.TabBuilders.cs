/*
 * Builds three settings pages into panels supplied by the caller: an external-connection page, a
 * basic-features page and a desktop-widget page. Each page adds a wider-than-visible canvas panel
 * to its host and stacks card groups down it with a running Y cursor. It then sets the canvas
 * height from the final cursor and scrolls by moving the canvas upward on mouse-wheel input. The
 * live status rows are repainted by local refresh functions, which are driven by clicks, hub
 * change events and WinForms timers that skip work while the host panel is hidden. The
 * connection-status rows unhook their event handlers and stop their timers in Disposed handlers.
 */
using System.Drawing.Drawing2D;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Agents;
using VelteRix.Prototype.Services.ExternalTodo;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Nest;

namespace VelteRix.Prototype.UI;

public partial class SettingsCenterWindow
{
    /// <summary>外部接入分页：飞书待办。</summary>
    private void BuildExternalTab(Panel panel)
    {
        // The canvas, not the panel, is what moves when scrolling. Its height starts at zero and
        // is set from curY once every card has been added.
        var canvas = new Panel { Location = new Point(0, 0), Size = new Size(FormW - 30, 0) };
        panel.Controls.Add(canvas);
        var scrollY = 0;
        // curY is the top of the next card, and every card on this page is 400 px wide.
        var curY = 4;
        var cardWidth = 400;
        // Lays rows 48 px apart starting 28 px below the card title, and sizes the group to the
        // last y plus 8. For example, one row leaves y at 76, so the group is 84 tall and the next
        // card starts 16 px below its bottom.
        void Card(string title, params Control[] rows)
        {
            var group = new SettingsCardGroup(title) { Location = new Point(0, curY), Width = cardWidth };
            var y = 28;
            foreach (var row in rows)
            {
                row.Location = new Point(4, y);
                row.Width = cardWidth - 8;
                group.Controls.Add(row);
                y += 48;
            }
            group.Height = y + 8;
            canvas.Controls.Add(group);
            curY = group.Bottom + 16;
        }
        // Each wheel notch (Delta ±120) moves the canvas 60 px. Scrolling down subtracts a
        // negative delta, so scrollY grows, clamped between 0 and the overflow. When the content
        // fits, max is 0 and nothing moves.
        panel.MouseWheel += (_, e) =>
        {
            var max = Math.Max(0, canvas.Height - panel.ClientSize.Height);
            if (max <= 0) { return; }
            scrollY = Math.Clamp(scrollY - e.Delta / 2, 0, max);
            canvas.Location = new Point(0, -scrollY);
        };
        var textCol = Color.FromArgb(236, 236, 236);
        var green = Color.FromArgb(76, 214, 160);
        var red = Color.FromArgb(240, 90, 90);
        var greyDot = Color.FromArgb(120, 120, 130);
        // The box is right-aligned in the row and holds the status chip and buttons. Refresh
        // recomputes its width and position on every call.
        var box = new Panel { Anchor = AnchorStyles.Right | AnchorStyles.Top, Size = new Size(120, 30), BackColor = Color.Transparent };
        var chip = new ExtStatusChip { Location = new Point(0, 0), Size = new Size(108, 24) };
        var btnMain = new Button
        {
            Location = new Point(0, 0),
            Size = new Size(96, 30),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Microsoft YaHei UI", 8.5f),
            ForeColor = Color.FromArgb(180, 231, 226),
            BackColor = Color.FromArgb(44, 78, 78),
            FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(52, 92, 92) },
            Cursor = Cursors.Hand
        };
        // The separate disconnect button is shown only in the re-authorization state. In that
        // state the main button re-authorizes instead of disconnecting.
        var btnDisc = new Button
        {
            Location = new Point(100, 0),
            Size = new Size(64, 30),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Microsoft YaHei UI", 8.5f),
            ForeColor = Color.FromArgb(150, 150, 158),
            BackColor = Color.FromArgb(44, 78, 78),
            FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(52, 78, 78) },
            Cursor = Cursors.Hand,
            Text = "断开"
        };
        box.Controls.Add(chip); box.Controls.Add(btnMain); box.Controls.Add(btnDisc);
        var rowFeishu = new SettingsRowControl
        {
            Title = "飞书待办",
            Subtitle = ExternalTodoHub.StatusLine(),
            Size = new Size(380, 44)
        };
        rowFeishu.Controls.Add(box);
        // A one-shot subtitle message. The next Refresh shows it and clears it, so the following
        // timer tick falls back to the hub status line.
        string? flash = null;
        // Maps the hub state to the chip colour and text and to the main button label. It then
        // lays the box out left to right: chip, a 10 px gap, the main button, and optionally
        // another 10 px gap plus the disconnect button. The disposed check matters because this
        // also runs from BeginInvoke and the timer.
        void Refresh()
        {
            if (panel.IsDisposed) { return; }
            var st = ExternalTodoHub.State;
            switch (st)
            {
                case FeishuState.Connected:
                    chip.Set(green, "已连接", textCol);
                    btnMain.Text = "断开"; btnDisc.Visible = false;
                    break;
                case FeishuState.NeedReauth:
                    chip.Set(red, "需要重新授权", textCol);
                    btnMain.Text = "重新授权…"; btnDisc.Visible = true;
                    break;
                default:
                    chip.Set(greyDot, "未连接", Color.FromArgb(150, 150, 158));
                    btnMain.Text = "连接飞书…"; btnDisc.Visible = false;
                    break;
            }
            // The width is picked from the label text: the short disconnect label gets 64 px and
            // longer labels get 110. When connected, the box is 108 + 10 + 64 = 182 px wide and
            // sits 14 px from the row's right edge.
            btnMain.Width = btnMain.Text == "断开" ? 64 : 110;
            var w = chip.Width + 10;
            chip.Location = new Point(0, (box.Height - chip.Height) / 2);
            btnMain.Location = new Point(w, 0); w += btnMain.Width;
            if (btnDisc.Visible) { w += 10; btnDisc.Location = new Point(w, 0); w += btnDisc.Width; }
            box.Width = w;
            box.Location = new Point(rowFeishu.Width - box.Width - 14, (rowFeishu.Height - box.Height) / 2);
            rowFeishu.Subtitle = flash ?? ExternalTodoHub.StatusLine();
            flash = null;
        }
        void Disconnect()
        {
            ExternalTodoHub.Feishu.Disconnect();
            ExternalTodoHub.AfterDisconnect();
            flash = "已断开。待办里的飞书条目还在，只是不再同步";
            Refresh();
        }
        // The action depends on the state read at click time. When connected it disconnects in
        // place; otherwise it opens the connect window, flagging whether this is a
        // re-authorization. Refresh is not called here, so the row changes only through the
        // Changed handler or the timer.
        btnMain.Click += (_, _) =>
        {
            var st0 = ExternalTodoHub.State;
            if (st0 == FeishuState.Connected) { Disconnect(); return; }
            FeishuConnectWindow.ShowWindow(st0 == FeishuState.NeedReauth);
        };
        btnDisc.Click += (_, _) => Disconnect();
        // Changed may be raised off the UI thread, so Refresh is marshalled with BeginInvoke, and
        // only once a handle exists. Exceptions are swallowed to cover the panel being disposed
        // between the check and the call.
        Action onChanged = () => { try { if (panel.IsHandleCreated && !panel.IsDisposed) { panel.BeginInvoke(new Action(Refresh)); } } catch { } };
        Refresh();
        // The box position depends on the row width, so a resize must re-run the layout.
        rowFeishu.SizeChanged += (_, _) => { if (panel.Visible) { Refresh(); } };
        ExternalTodoHub.Changed += onChanged;
        // Polls every 1.5 s as well as listening for events, so state changes that raise no event
        // still appear.
        var tick = new System.Windows.Forms.Timer { Interval = 1500 };
        tick.Tick += (_, _) => { if (panel.Visible) { Refresh(); } };
        tick.Start();
        // Removing the handler from the static hub and disposing the timer when the row goes away
        // stops both from calling into disposed controls.
        rowFeishu.Disposed += (_, _) => { ExternalTodoHub.Changed -= onChanged; tick.Stop(); tick.Dispose(); };
        Card("外部接入", new[] { rowFeishu });
        // This is the last card's bottom plus 16 px, and the wheel handler uses it to compute the
        // scroll limit.
        canvas.Height = curY;
    }

    /// <summary>第二页：基础功能。</summary>
    private void BuildGeniusTab(Panel panel)
    {
        // Uses the same scrolling-canvas and Card pattern as the external page: 400 px cards, 48
        // px row pitch and 60 px per wheel notch.
        var canvas = new Panel { Location = new Point(0, 0), Size = new Size(FormW - 30, 0) };
        panel.Controls.Add(canvas);
        var scrollY = 0;
        panel.MouseWheel += (_, e) =>
        {
            var max = Math.Max(0, canvas.Height - panel.ClientSize.Height);
            if (max <= 0) { return; }
            scrollY = Math.Clamp(scrollY - e.Delta / 2, 0, max);
            canvas.Location = new Point(0, -scrollY);
        };
        var curY = 4;
        var cardWidth = 400;
        void Card(string title, params Control[] rows)
        {
            var group = new SettingsCardGroup(title) { Location = new Point(0, curY), Width = cardWidth };
            var y = 28;
            foreach (var row in rows)
            {
                row.Location = new Point(4, y);
                row.Width = cardWidth - 8;
                group.Controls.Add(row);
                y += 48;
            }
            group.Height = y + 8;
            canvas.Controls.Add(group);
            curY = group.Bottom + 16;
        }
        // The configuration is loaded once here; FireNest mutates and saves this same instance on
        // every toggle.
        var cfg = ConfigurationService.Load();
        // ── 岛 · 顶边 ──
        var nestRows = new System.Collections.Generic.List<SettingsRowControl>();
        // 顶边唤醒是整个岛的总闸：关掉它，岛就真的从顶边消失。
        void FireNest(bool on)
        {
            // Stores "top" or "off" and saves before asking the edge trigger to re-read. An
            // exception from the trigger is ignored, so the saved value still stands.
            cfg.NestEdge = on ? "top" : "off";
            ConfigurationService.Save(cfg);
            try { VelteRix.Prototype.UI.Nest.NestEdgeTrigger.Refresh(); } catch { }
        }
        var nestTopRow = new SettingsRowControl { Title = "顶边 · 鼠标移到屏幕顶部时出现", Subtitle = "创建中" };
        var nestSw = WhiteSwitch(cfg.NestEdge == "top", FireNest);
        nestTopRow.Body.Controls.Add(nestSw);
        nestRows.Add(nestTopRow);
        // IndexOf returns -1 when the saved value is not in the list, and Math.Max turns that into
        // index 0. For example, a saved 12 selects 5 seconds.
        int[] secs = { 5, 8, 10, 15, 20, 30 };
        // Row later replaces this location, right-aligning the drop-down in its row.
        var cmbSecs = new SettingsDropDown(220, 32) { Location = new Point(12, 56) };
        cmbSecs.Items.AddRange(secs.Cast<object>().ToArray());
        cmbSecs.SelectedIndex = Math.Max(0, Array.IndexOf(secs, IslandSettings.CodeSeconds));
        // The chosen value is written and saved immediately, with no confirm step.
        cmbSecs.SelectedIndexChanged += (_, _) => { IslandSettings.CodeSeconds = secs[cmbSecs.SelectedIndex]; IslandSettings.Save(); };
        // The same -1 fallback applies: an unknown saved hotkey shows as the first entry.
        var hotkeys = new[] { "Ctrl+Shift+V", "Ctrl+Shift+D", "Ctrl+Alt+V", "Ctrl+Alt+D", "F8", "F9", "F10", "F11" };
        var cmbHotkey = new SettingsDropDown(220, 32) { Location = new Point(12, 112) };
        cmbHotkey.Items.AddRange(hotkeys);
        cmbHotkey.SelectedIndex = Math.Max(0, Array.IndexOf(hotkeys, IslandSettings.FillHotkey));
        // After saving, the fill hotkey is registered again so the change takes effect at once. A
        // registration failure is swallowed and the new value remains saved.
        cmbHotkey.SelectedIndexChanged += (_, e) =>
        {
            IslandSettings.FillHotkey = hotkeys[cmbHotkey.SelectedIndex];
            IslandSettings.Save();
            try { NestTopHandle.ReRegisterFillHotkey(); }
            catch { }
        };

        // ── 子功能 ──
        var subSwitches = new System.Collections.Generic.List<ZenithToggleSwitch>();
        // Syncs the enabled state of every switch built by Sub with the status-bar master flag.
        void ApplySub()
        {
            foreach (var b in subSwitches) { b.Enabled = IslandSettings.StatusHud; }
        }
        // 状态栏总开关关掉，下面的子开关一起变灰
        SettingsRowControl Sub(string title, string desc, bool on, Action<bool> apply)
        {
            // Every switch made here starts enabled only if the status bar is on, and is tracked
            // for ApplySub. Because Sub is also used in the auto-fill and message cards, those
            // switches grey out with the status-bar master switch too.
            var sw = WhiteSwitch(on, apply);
            sw.Enabled = IslandSettings.StatusHud;
            subSwitches.Add(sw);
            return Row(title, desc, sw);
        }
        var widthRow = new SettingsRowControl {
            Title = "状态栏 · 肥岛横条",
            Subtitle = "运营商 / 电量 / 时间 / 流量"
        };
        // The master switch saves first and then re-enables or greys every Sub switch.
        var widthSw = WhiteSwitch(IslandSettings.StatusHud, on => { IslandSettings.StatusHud = on; IslandSettings.Save(); ApplySub(); });
        widthRow.Body.Controls.Add(widthSw);

        Card("岛 · 顶边", nestRows.ToArray());
        Card("状态栏", widthRow,
            Sub("时间显示秒", "从屏幕顶边直接滑到这里的时间", IslandSettings.HudTimeSeconds, v => { IslandSettings.HudTimeSeconds = v; IslandSettings.Save(); }),
            Sub("插上电源时给个提示", "电池图标会闪两下换成闪电", IslandSettings.HudPowerEdge, v => { IslandSettings.HudPowerEdge = v; IslandSettings.Save(); }),
            Sub("短信验证码 · 自动填入", "弹出 6 位验证码，按快捷键一键填进输入框", IslandSettings.AutoFill, v => { IslandSettings.AutoFill = v; IslandSettings.Save(); }),
            MakeSoundRow());
        // The two drop-downs go through Row, so only the Sub switch in this card follows the
        // status-bar master flag.
        Card("自动填入", Row("弹出等待时间", "省电档额外加 2 秒", cmbSecs),
            Row("填入快捷键", "改完立即生效", cmbHotkey),
            Sub("只在国产应用里填入", "微信 支付宝 钉钉 飞书 企微 浏览器 系统弹窗 都在范围内", IslandSettings.CodeChineseOnly, v => { IslandSettings.CodeChineseOnly = v; IslandSettings.Save(); }));

        // ── 消息提醒 ──
        var imRows = new System.Collections.Generic.List<SettingsRowControl>();
        // Enables or disables whole rows rather than switches. The cross-device row therefore
        // depends on the message flag, while its switch additionally depends on the status-bar
        // flag.
        void ApplyIm()
        {
            foreach (var c in imRows) { c.Enabled = IslandSettings.ImNotify; }
        }
        var imRow = new SettingsRowControl { Title = "消息提醒", Subtitle = "创建中" };
        var imSw = WhiteSwitch(IslandSettings.ImNotify, on => { IslandSettings.ImNotify = on; IslandSettings.Save(); ApplyIm(); });
        imRow.Body.Controls.Add(imSw);
        var imSoundRow = SoundRow("im", IslandSettings.ImSound, IslandSettings.ImCustomSound);
        var imCrossRow = Sub("手机上发来的也包括", "URL scheme、剪贴板链接、二维码都在范围内", IslandSettings.ImCrossDevice, v => { IslandSettings.ImCrossDevice = v; IslandSettings.Save(); });
        imRows.Add(imSoundRow);
        imRows.Add(imCrossRow);
        // Runs once after both rows exist, so the initial greyed state matches the saved message
        // setting.
        ApplyIm();
        Card("消息提醒", imRow, imSoundRow, imCrossRow);

        // ── AI 额度 ──
        var aiRows = new System.Collections.Generic.List<SettingsRowControl>();
        // The list is filled only after the Claude, ChatGPT and DeepSeek cards are built. Toggling
        // the switch before then would find an empty list, but toggles happen only after this
        // method returns.
        void ApplyAi()
        {
            foreach (var c in aiRows) { c.Enabled = AiQuotaSettings.Enabled; }
        }
        Card("AI 额度", Row("显示Claude 和 ChatGPT 额度", "用量和重置时间，每 15 分钟刷新一次。关掉后不再读也不再请求",
            WhiteSwitch(AiQuotaSettings.Enabled, on => { AiQuotaSettings.Enabled = on; AiQuotaSettings.Save(); ApplyAi(); })));

        // ── Claude Web 登录 ──
        var btnClaudeLogin = new Button
        {
            Location = new Point(0, 0), Size = new Size(64, 30),
            FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 8.5f),
            ForeColor = Color.FromArgb(200, 198, 194),
            BackColor = Color.FromArgb(62, 60, 56),
            FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(70, 99, 160) },
            Cursor = Cursors.Hand
        };
        // Labels the login button from the current login state. The disposed guard covers Changed
        // firing after the page is gone, and the handler is removed when the panel is disposed.
        void RefreshClaudeLogin()
        {
            if (btnClaudeLogin.IsDisposed) { return; }
            btnClaudeLogin.Text = ClaudeWeb.HasLogin ? "退出" : "登录";
        }
        RefreshClaudeLogin();
        System.Action onClaudeChanged = RefreshClaudeLogin;
        ClaudeWeb.Changed += onClaudeChanged;
        panel.Disposed += (_, _) => ClaudeWeb.Changed -= onClaudeChanged;

        var btnTestClaude = SmallButton("测试");
        var claudeBox = new Panel { Anchor = AnchorStyles.Right | AnchorStyles.Top, Size = new Size(72, 30), BackColor = Color.Transparent };
        btnTestClaude.Location = new Point(0, 0); btnTestClaude.Size = new Size(60, 30);
        claudeBox.Controls.Add(btnTestClaude);
        var rowClaude = Row("Claude", "用 Claude 官网账号登录，就能显示额度和用量", claudeBox);
        // The returned task is discarded so the click handler returns immediately; the row and
        // button are passed along with the credential name.
        btnTestClaude.Click += (_, _) => _ = TestCredential("claude", rowClaude, btnTestClaude);
        Card("Claude", rowClaude);

        // ChatGPT
        var btnTestChatGpt = SmallButton("测试");
        var gptBox = new Panel { Anchor = AnchorStyles.Right | AnchorStyles.Top, Size = new Size(72, 30), BackColor = Color.Transparent };
        btnTestChatGpt.Location = new Point(0, 0); btnTestChatGpt.Size = new Size(60, 30);
        gptBox.Controls.Add(btnTestChatGpt);
        var rowChatGpt = Row("ChatGPT", "登录过网页版的状态会被自动接上", gptBox);
        btnTestChatGpt.Click += (_, _) => _ = TestCredential("chatgpt", rowChatGpt, btnTestChatGpt);
        Card("ChatGPT", rowChatGpt);


        // ── DeepSeek：API Key + 测试 ──
        var keyBox = new Panel { Anchor = AnchorStyles.Right | AnchorStyles.Top, Size = new Size(126, 30), BackColor = Color.Transparent };
        var tbKey = new TextBox
        {
            Location = new Point(0, 6), Size = new Size(82, 22),
            BorderStyle = BorderStyle.None,
            Font = new Font("Microsoft YaHei UI", 8.5f),
            ForeColor = Color.FromArgb(236, 236, 236),
            BackColor = Color.FromArgb(52, 52, 58),
            PasswordChar = '•',
            PlaceholderText = "sk-…"
        };
        Theme.ApplyDark(tbKey);
        keyBox.Controls.Add(tbKey);
        var btnSave = SmallButton("保存");
        btnSave.Location = new Point(88, 0); btnSave.Size = new Size(38, 30);
        keyBox.Controls.Add(btnSave);
        // Paints a 7 px rounded background behind the borderless text box and save button, so the
        // pair reads as one field.
        keyBox.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var p = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, keyBox.Width - 1, keyBox.Height - 1), 7);
            using var b = new SolidBrush(Color.FromArgb(52, 52, 58));
            e.Graphics.FillPath(b, p);
        };
        var rowKey = new SettingsRowControl { Title = "DeepSeek", Subtitle = "創建中" };
        rowKey.Controls.Add(keyBox);
        var btnTestDs = SmallButton("測試");
        btnTestDs.Size = new Size(54, 30);
        // The position is computed from the row's current width. The right anchors on both the
        // test button and the key box keep them at the right edge when Card later widens the row
        // to 392 px.
        btnTestDs.Location = new Point(rowKey.Width - 14 - btnTestDs.Width, (44 - btnTestDs.Height) / 2);
        keyBox.Location = new Point(btnTestDs.Left - 10 - keyBox.Width, (44 - keyBox.Height) / 2);
        btnTestDs.Anchor = AnchorStyles.Right | AnchorStyles.Top;
        rowKey.Controls.Add(btnTestDs);
        // Trims the input and prompts when it is empty. Otherwise it stores the key, reporting a
        // false result or an exception in the subtitle. On success the text box is cleared, so the
        // field no longer holds the key.
        btnSave.Click += (_, _) =>
        {
            var k = tbKey.Text.Trim();
            if (k.Length == 0) { rowKey.Subtitle = "先填上 API Key"; return; }
            try
            {
                var ok = VelteRix.Prototype.Services.Mail.CredentialStore.Write("PrireNor.AiQuota.DeepSeek", "deepseek", k);
                if (!ok) { rowKey.Subtitle = "保存失败，请再试一次"; return; }
                VelteRix.Prototype.Services.AiQuotaSettings.Save();
                tbKey.Clear();
                rowKey.Subtitle = "已保存";
            }
            catch (Exception ex) { rowKey.Subtitle = "保存失败：" + ex.Message; }
        };
        btnTestDs.Click += (_, _) => _ = TestCredential("deepseek", rowKey, btnTestDs);
        Card("DeepSeek", rowKey);
        // Added after all three cards exist, so the single ApplyAi call below greys them all when
        // AI quotas are disabled.
        aiRows.Add(rowClaude);
        aiRows.Add(rowChatGpt);
        aiRows.Add(rowKey);
        ApplyAi();

        // ── AI 编码工具：监听开关 + Claude Code 的接入/撤销 ──
        {
            // The block scope keeps the agent-row locals from colliding with names used elsewhere
            // in this method.
            var agRows = new System.Collections.Generic.List<SettingsRowControl>();
            void ApplyAg()
            {
                foreach (var r in agRows) { r.Enabled = AgentWatch.Enabled; }
            }
            var agRow = new SettingsRowControl
            {
                Title = "监听 AI 编码工具",
                Subtitle = "Claude Code / Codex 发来的事件落进灵动岛 · Todo 页"
            };
            var agSw = WhiteSwitch(AgentWatch.Enabled, on => { AgentWatch.Enabled = on; ApplyAg(); });
            agRow.Body.Controls.Add(agSw);
            Card("ai 编码工具", agRow);

            // ── Claude Code 接入
            var agRowCc = new SettingsRowControl { Title = "Claude Code", Subtitle = "检测中…" };
            agRows.Add(agRowCc);
            ApplyAg();
            var agBox = new Panel { Anchor = AnchorStyles.Right | AnchorStyles.Top, Size = new Size(40, 30), BackColor = Color.Transparent };
            var agChip = new ExtStatusChip { Location = new Point(0, 0), Size = new Size(108, 24) };
            var agBtn = new Button
            {
                Location = new Point(114, 0), Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 8.5f),
                ForeColor = Color.FromArgb(180, 231, 226),
                BackColor = Color.FromArgb(44, 78, 78),
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = Color.FromArgb(52, 92, 92) },
                Cursor = Cursors.Hand
            };
            var agRed = Color.FromArgb(240, 90, 90);
            var agText = Color.FromArgb(240, 240, 240);
            var agGreen = Color.FromArgb(76, 214, 160);
            var agGrey = Color.FromArgb(120, 120, 130);
            agBox.Controls.Add(agChip); agBox.Controls.Add(agBtn);
            agRowCc.Controls.Add(agBox);
            string? agFlash = null;
            // The chip shows red when the listener has no port and reports an error, green when
            // the hook is installed, and grey otherwise. The subtitle prefers, in order: the flash
            // message, the listener error, the install hint, the time since the last event, and
            // the no-events note.
            void RefreshAgentsRow()
            {
                if (agRowCc.IsDisposed) { return; }
                var h = AgentWatch.GetHookStatus();
                if (h.ListenPort == 0 && h.ListenError != null) { agChip.Set(agRed, "接口未启动", agText); }
                else if (h.Installed) { agChip.Set(agGreen, "已接入", agText); }
                else { agChip.Set(agGrey, "未接入", Color.FromArgb(150, 150, 158)); }
                agBtn.Text = h.Installed ? "撤销接入" : "接入 Claude Code";
                agBtn.Width = h.Installed ? 90 : 130;
                string line;
                if (agFlash != null) { line = agFlash; }
                else if (h.ListenPort == 0 && h.ListenError != null) { line = "本机接口没能启动：" + h.ListenError; }
                else if (!h.Installed) { line = "往 Claude Code 设置里加几条事件通知，随时可撤销"; }
                else
                {
                    var last = h.LastEvent;
                    if (last is { } lv)
                    {
                        // The cast truncates. An event 90 s ago gives 1.5 minutes, so m = 1 and "1
                        // 分钟前"; anything under a minute gives m = 0, shown as "刚刚".
                        var m = (int)(DateTime.Now - lv).TotalMinutes;
                        line = "最后一次收到事件：" + (m < 1 ? "刚刚" : m + " 分钟前");
                    }
                    else { line = "还没收到事件。已经打开的 Claude Code 会话要重新打开才生效"; }
                }
                // This checks agFlash before the next line clears it, so a flash message is shown
                // without the Git Bash warning appended.
                if (!h.GitBash && agFlash == null) { line += "（没找到 Git Bash，Claude Code 可能不会执行这些命令）"; }
                agFlash = null;
                agRowCc.Subtitle = line;
                agChip.Location = new Point(0, (agBox.Height - agChip.Height) / 2);
                agBtn.Location = new Point(agChip.Width + 10, 0);
                // The box width is chip + 10 + button. When not installed that is 108 + 10 + 130 =
                // 248 px, then placed 14 px from the row's right edge and vertically centred.
                agBox.Width = agChip.Width + 10 + agBtn.Width;
                agBox.Location = new Point(agRowCc.Width - agBox.Width - 14, (agRowCc.Height - agBox.Height) / 2);
            }
            // Re-reads the install status at click time to choose uninstall or install. The result
            // message is shown once through agFlash.
            agBtn.Click += (_, _) =>
            {
                var r = AgentWatch.GetHookStatus().Installed
                    ? AgentWatch.UninstallClaudeCode()
                    : AgentWatch.InstallClaudeCode();
                agFlash = r.Message;
                RefreshAgentsRow();
            };
            agRowCc.SizeChanged += (_, _) => { if (panel.Visible) { RefreshAgentsRow(); } };
            // Polls every 5 s so new events and listener failures appear without reopening the
            // page.
            var agTick = new System.Windows.Forms.Timer { Interval = 5000 };
            agTick.Tick += (_, _) => { if (panel.Visible) { RefreshAgentsRow(); } };
            agTick.Start();
            agRowCc.Disposed += (_, _) => { agTick.Stop(); agTick.Dispose(); };
            Card("Claude Code", agRowCc);
        }

        // This is the bottom of the last card plus 16 px, which caps wheel scrolling.
        canvas.Height = curY;
        // The return only ends the statements; the local function below stays callable from
        // everywhere in this method.
        return;
        // Being static, Row captures nothing. It builds a 380×44 row and pins the control 14 px
        // from the right, vertically centred and anchored right. For example, a 60×30 control
        // lands at (306, 7) and keeps that right margin when Card widens the row.
        static SettingsRowControl Row(string title, string desc, Control act)
        {
            var r = new SettingsRowControl { Title = title, Subtitle = desc, Size = new Size(380, 44) };
            act.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            act.Location = new Point(380 - 14 - act.Width, (44 - act.Height) / 2);
            r.Controls.Add(act);
            return r;
        }
    }

    /// <summary>组件开关。清单和显隐判断都从 GeniusWidgetManager 里读，不各写一份。</summary>
    private void BuildDesktopTab(Panel panel)
    {
        var canvas = new Panel { Location = new Point(0, 0), Size = new Size(FormW - 30, 0) };
        panel.Controls.Add(canvas);
        int scrollY = 0;
        // Unlike the other pages there is no early return. When the content fits, max is 0 and the
        // clamp holds the canvas at the top.
        void Scroll(int delta)
        {
            var max = Math.Max(0, canvas.Height - panel.ClientSize.Height);
            scrollY = Math.Clamp(scrollY + delta, 0, max);
            canvas.Top = -scrollY;
        }
        // Turns off the host panel's own vertical scrolling so that the only scrolling is the
        // canvas offset applied by Scroll.
        panel.VerticalScroll.Enabled = false;
        // Marking the event handled keeps it from being processed further. Each notch moves a
        // fixed 56 px in the wheel's direction, whatever the delta's size.
        MouseEventHandler onWheel = (s, e) =>
        {
            if (e is HandledMouseEventArgs h) { h.Handled = true; }
            Scroll(e.Delta > 0 ? -56 : 56);
        };
        // Attaches the wheel handler to a control and every descendant present at call time.
        // Controls added after the call are not hooked.
        void HookWheel(Control c)
        {
            c.MouseWheel += onWheel;
            foreach (Control child in c.Controls) { HookWheel(child); }
        }
        // cardW is FormW - 38, and innerW leaves 14 px of padding on each side inside a card.
        const int cardW = FormW - 30 - 8;
        const int innerW = cardW - 28;
        var spope = new SettingsCardGroup("桌面组件") { Location = new Point(4, 4), Width = cardW, Height = 100 };
        var lblSpope = new Label
        {
            Text = "桌面组件",
            Location = new Point(14, 7),
            AutoSize = false,
            Font = new Font("Microsoft YaHei UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(180, 180, 188),
            BackColor = Color.Transparent
        };
        spope.Controls.Add(lblSpope);
        canvas.Controls.Add(spope);
        // Pairs each widget kind with its switch so the timer can mirror visibility back into the
        // switches.
        var switches = new List<(GeniusWidgetKind Kind, ZenithToggleSwitch Sw)>();
        // While true, switch changes come from the timer's sync and must not call Toggle; without
        // it, writing Checked would flip the widget again.
        bool syncing = false;
        var btnRefresh = CtaButton("立即刷新");
        var btnArrange = CtaButton("重新排列");
        var btnHome = CtaButton("去首页管理");
        var acts = new Panel { Width = innerW, Height = 34, Anchor = AnchorStyles.Top | AnchorStyles.Left, BackColor = Color.Transparent };
        const int actsBtnW = 90, g = 8;
        // With three 90 px buttons and 8 px gaps the strip is 286 px wide, and actsX centres it
        // within innerW.
        var actsW = actsBtnW * 3 + g * 2;
        var actsX = (innerW - actsW) / 2;
        acts.Controls.Add(btnRefresh); acts.Controls.Add(btnArrange); acts.Controls.Add(btnHome);
        btnRefresh.Location = new Point(actsX, 0);
        btnArrange.Location = new Point(actsX + actsBtnW + g, 0);
        btnHome.Location = new Point(actsX + actsBtnW * 2 + g * 2, 0);
        acts.Location = new Point(14, 40);
        spope.Controls.Add(acts);
        // Every 1.5 s, copies the manager's visibility into the switches so changes made elsewhere
        // show here. It is skipped while the panel is hidden or no manager instance exists.
        var refreshTimer = new System.Windows.Forms.Timer { Interval = 1500 };
        refreshTimer.Tick += (_, _) =>
        {
            if (!panel.Visible) { return; }
            var m = GeniusWidgetManager.Instance;
            if (m == null) { return; }
            syncing = true;
            foreach (var (kind, sw) in switches) { sw.Checked = m.IsVisible(kind); }
            syncing = false;
        };
        refreshTimer.Start();
        btnRefresh.Click += (_, _) => { GeniusWidgetManager.Instance?.RefreshWeather(); FlashButton(btnRefresh, "✓ 已刷新", "立即刷新"); };
        btnArrange.Click += (_, _) => { GeniusWidgetManager.Instance?.ResetPositions(); FlashButton(btnArrange, "✓ 已排好", "重新排列"); };
        btnHome.Click += (_, _) => SwitchTab(2);
        // Three cards are grouped by the knowledge entries' Group strings. The time card instead
        // uses a fixed list of kinds whose names and descriptions come from KindKnowledge.
        var knowledge = GeniusWidgetManager.Knowledge();
        var fluid = knowledge.Where(k => k.Group == "流体").ToList();
        var stat = knowledge.Where(k => k.Group == "数据").ToList();
        var time = new[] { GeniusWidgetKind.Pomodoro, GeniusWidgetKind.Countdown, GeniusWidgetKind.Todo };
        var info = knowledge.Where(k => k.Group == "信息").ToList();
        var cardY = spope.Bottom + 12;
        // Empty groups add no card. The height is 28 for the header, plus 36 per item, plus 28 +
        // 14 of padding; three items give 28 + 108 + 42 = 178.
        void Add(string title, IEnumerable<(GeniusWidgetKind kind, string name, string desc)> items)
        {
            var lst = items.ToList();
            if (lst.Count == 0) { return; }
            var group = new SettingsCardGroup(title);
            group.Width = cardW;
            group.Height = 28 + Math.Max(1, lst.Count) * (22 + 14) + 28 + 14;
            group.Location = new Point(4, cardY);
            canvas.Controls.Add(group);
            cardY = group.Bottom + 12;
            var y = 28;
            foreach (var k in lst)
            {
                // A switch starts checked only when a manager exists and reports the kind visible;
                // with no manager it starts unchecked.
                var sw = new ZenithToggleSwitch { Checked = GeniusWidgetManager.Instance?.IsVisible(k.kind) == true };
                sw.CheckedChanged += (s, e) =>
                {
                    if (syncing) { return; }
                    var m = GeniusWidgetManager.Instance;
                    // Toggles only when the manager's state differs from the switch, so a switch
                    // that already matches never flips the widget.
                    if (m != null && m.IsVisible(k.kind) != sw.Checked) { m.Toggle(k.kind); }
                };
                switches.Add((k.kind, sw));
                var row = new SettingsRowControl { Title = k.name, Subtitle = k.desc, Location = new Point(4, y), Size = new Size(cardW - 8, 32) };
                sw.Anchor = AnchorStyles.Right | AnchorStyles.Top;
                sw.Location = new Point(row.Width - 14 - sw.Width, (row.Height - sw.Height) / 2);
                row.Controls.Add(sw);
                group.Controls.Add(row);
                y += 22 + 14;
            }
        }
        Add("流体", fluid.Select(k => (k.Kind, k.Name, k.Desc)));
        Add("数据", stat.Select(k => (k.Kind, k.Name, k.Desc)));
        Add("时间", time.Select(k => { var (n, d, _) = GeniusWidgetManager.KindKnowledge(k); return (k, n, d); }));
        Add("信息", info.Select(k => (k.Kind, k.Name, k.Desc)));
        // The canvas height is the lowest child bottom plus 12 px, which sets how far Scroll can
        // move it.
        canvas.Height = canvas.Controls.Cast<Control>().Select(c => c.Bottom).Max() + 12;
        // Runs last so the panel, canvas, every card, row and switch already exist and all forward
        // wheel input to Scroll.
        HookWheel(panel);
    }
}
