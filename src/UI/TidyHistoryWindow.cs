/*
 * Shows the tidy history as a borderless window of session cards, where the user can open a card's
 * file list, undo a session, delete one record or clear them all. Each call to RefreshHistoryUI
 * reads the sessions from TidyHistoryService, throws away every card and builds the list again.
 * The service's OnHistoryChanged event, the expand buttons and the undo and clear prompts all end
 * in that rebuild. Scrolling is done by hand: the content canvas is moved up by _scrollY inside a
 * fixed container, the mouse wheel changes that offset, and the container paints its own thumb.
 * Open cards are remembered by session Id, so a rebuild keeps them open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Native;

namespace VelteRix.Prototype.UI
{
    public class TidyHistoryWindow : Form
    {
        private static readonly Color BgColor = Color.FromArgb(20, 21, 26);
        private static readonly Color HeaderBg = Color.FromArgb(26, 28, 36);
        private static readonly Color CardBg = Color.FromArgb(28, 31, 42);
        private static readonly Color CardHoverBg = Color.FromArgb(34, 38, 52);
        private static readonly Color BorderColor = Color.FromArgb(44, 50, 68);
        private static readonly Color TextPrimary = Color.FromArgb(240, 243, 246);
        private static readonly Color TextSecondary = Color.FromArgb(140, 155, 171);
        private static readonly Color AccentGreen = Color.FromArgb(0, 220, 160);
        private static readonly Color DangerRed = Color.FromArgb(235, 87, 87);

        /// <summary>
        /// Passed on to TidyHistoryService.RevertSession so that an undo can act on the workspace.
        /// The window itself never reads it.
        /// </summary>
        private readonly WorkspaceManager _manager;
        private readonly Panel _titleBar;
        private readonly Panel _statsBar;
        private readonly Panel _scrollContainer;
        /// <summary>
        /// Holds all session cards and is taller than the container. Scrolling only moves its Top,
        /// so cards keep fixed positions inside it.
        /// </summary>
        private readonly Panel _contentCanvas;
        private readonly Panel _bottomBar;
        private readonly Label _titleLabel;
        private readonly Label _subtitleLabel;
        private readonly Label _statsLabel;
        private readonly Button _closeBtn;

        /// <summary>
        /// Current scroll offset in pixels, kept between 0 and _maxScrollY. The canvas sits at Top
        /// = -_scrollY.
        /// </summary>
        private int _scrollY = 0;
        /// <summary>
        /// Canvas height minus the container's client height, or 0 when everything fits. Both the
        /// wheel handler and the thumb painter do nothing while it is 0.
        /// </summary>
        private int _maxScrollY = 0;
        /// <summary>
        /// Keyed by session Id rather than by card, because every refresh disposes the cards and
        /// builds new ones. This set is the only place the open or closed state survives a rebuild.
        /// </summary>
        private readonly HashSet<string> _expandedSessionIds = new HashSet<string>();

        public TidyHistoryWindow(WorkspaceManager manager)
        {
            _manager = manager;
            // With no system border, the window draws its own outline in OnPaint. It offers its
            // own close buttons, and its title bar handles mouse presses through
            // TitleBar_MouseDown.
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(700, 540);
            BackColor = BgColor;
            ShowInTaskbar = true;
            Text = "天才猫桌面 · 整理历史与撤销中枢";

            DoubleBuffered = true;
            // Tells the form to do all of its painting itself into a back buffer, which keeps the
            // custom border and bars from flickering when they are repainted.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);

            // 1. Title Bar
            _titleBar = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = HeaderBg };
            // The title label and subtitle are wired to the same handler below, so a press on
            // their text acts the same as a press on the bar itself.
            _titleBar.MouseDown += TitleBar_MouseDown;
            _titleBar.Paint += TitleBar_Paint;

            _titleLabel = new Label
            {
                Text = "📜 桌面整理历史与一键撤销",
                Font = ZenithFontManager.Create(11f, FontStyle.Bold),
                ForeColor = TextPrimary,
                Location = new Point(16, 8),
                AutoSize = true
            };
            _titleLabel.MouseDown += TitleBar_MouseDown;

            _subtitleLabel = new Label
            {
                Text = "全量记录每一次桌面规整快照，支持溯源查看与随时一键原路移回 Windows 桌面",
                Font = ZenithFontManager.Create(8.5f, FontStyle.Regular),
                ForeColor = TextSecondary,
                Location = new Point(17, 30),
                AutoSize = true
            };
            _subtitleLabel.MouseDown += TitleBar_MouseDown;

            _closeBtn = new Button
            {
                Text = "✕",
                Font = ZenithFontManager.Create(10f, FontStyle.Regular),
                ForeColor = TextSecondary,
                BackColor = Color.Transparent,
                FlatStyle = FlatStyle.Flat,
                Size = new Size(36, 32),
                Location = new Point(Width - 46, 10),
                Cursor = Cursors.Hand
            };
            _closeBtn.FlatAppearance.BorderSize = 0;
            // Hover turns the button red, and leaving restores the transparent look. The two
            // handlers must stay in step or the red state would stick.
            _closeBtn.MouseEnter += (s, e) => { _closeBtn.BackColor = DangerRed; _closeBtn.ForeColor = Color.White; };
            _closeBtn.MouseLeave += (s, e) => { _closeBtn.BackColor = Color.Transparent; _closeBtn.ForeColor = TextSecondary; };
            _closeBtn.Click += (s, e) => Close();

            _titleBar.Controls.Add(_titleLabel);
            _titleBar.Controls.Add(_subtitleLabel);
            _titleBar.Controls.Add(_closeBtn);

            // 2. Stats Bar
            _statsBar = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(22, 24, 32) };
            _statsBar.Paint += (s, e) =>
            {
                using (Pen borderPen = new Pen(BorderColor))
                    e.Graphics.DrawLine(borderPen, 0, _statsBar.Height - 1, _statsBar.Width, _statsBar.Height - 1);
            };

            _statsLabel = new Label
            {
                Text = "正在加载整理历史...",
                Font = ZenithFontManager.Create(8.5f, FontStyle.Regular),
                ForeColor = TextSecondary,
                Location = new Point(18, 9),
                AutoSize = true
            };

            Button clearAllBtn = new Button
            {
                Text = "🗑️ 清空历史记录",
                Font = ZenithFontManager.Create(8f, FontStyle.Regular),
                ForeColor = Color.FromArgb(160, 170, 185),
                BackColor = Color.FromArgb(32, 36, 48),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(110, 24),
                Location = new Point(Width - 130, 6),
                Cursor = Cursors.Hand
            };
            clearAllBtn.FlatAppearance.BorderSize = 0;
            clearAllBtn.Click += (s, e) => PromptClearAll();

            _statsBar.Controls.Add(_statsLabel);
            _statsBar.Controls.Add(clearAllBtn);

            // 3. Bottom Bar
            _bottomBar = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = HeaderBg };
            _bottomBar.Paint += (s, e) =>
            {
                using (Pen borderPen = new Pen(BorderColor))
                    e.Graphics.DrawLine(borderPen, 0, 0, _bottomBar.Width, 0);
            };

            Label hintLabel = new Label
            {
                Text = "💡 提示：点击“一键撤销”即可安全将该批次的所有文件还原至 Windows 桌面原位",
                Font = ZenithFontManager.Create(8.5f, FontStyle.Regular),
                ForeColor = TextSecondary,
                Location = new Point(16, 13),
                AutoSize = true
            };

            Button closeBottomBtn = new Button
            {
                Text = "关 闭",
                Font = ZenithFontManager.Create(8.5f, FontStyle.Regular),
                ForeColor = TextPrimary,
                BackColor = Color.FromArgb(42, 48, 64),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(76, 28),
                Location = new Point(Width - 92, 8),
                Cursor = Cursors.Hand
            };
            closeBottomBtn.FlatAppearance.BorderSize = 0;
            closeBottomBtn.Click += (s, e) => Close();

            _bottomBar.Controls.Add(hintLabel);
            _bottomBar.Controls.Add(closeBottomBtn);

            // 4. Scrollable Content Canvas
            _scrollContainer = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = BgColor
            };
            _scrollContainer.Paint += ScrollContainer_Paint;
            _scrollContainer.MouseWheel += OnMouseWheelScroll;

            _contentCanvas = new Panel
            {
                Location = new Point(0, 0),
                Width = Width,
                BackColor = BgColor
            };
            // 自定义虚拟滚动
            _contentCanvas.MouseWheel += OnMouseWheelScroll;

            _scrollContainer.Controls.Add(_contentCanvas);

            // WinForms docks controls from the last added to the first. So the title bar takes the
            // top edge first, the stats bar sits under it, and the bottom bar takes the bottom.
            // The Fill container, added first, gets whatever space is left. Changing this order
            // would let the Fill panel slide under the bars.
            Controls.Add(_scrollContainer);
            Controls.Add(_statsBar);
            Controls.Add(_bottomBar);
            Controls.Add(_titleBar);

            // 监听历史数据变更
            TidyHistoryService.OnHistoryChanged += OnHistoryDataChanged;
            // Walks the whole control tree built so far, so a wheel turn over any bar, label or
            // button still reaches the scroll handler. Cards made later are hooked in
            // RefreshHistoryUI.
            HookWheelRecursive(this);
            // Fills the stats line and the cards right away, so the window never shows the loading
            // text once it is visible.
            RefreshHistoryUI();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen borderPen = new Pen(BorderColor, 1f))
            {
                // Width - 1 and Height - 1 keep the one-pixel outline inside the client area.
                // Drawing at Width or Height would fall off the right and bottom edges.
                e.Graphics.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
            }
        }

        private void TitleBar_Paint(object sender, PaintEventArgs e)
        {
            using (Pen topPen = new Pen(Color.FromArgb(60, 72, 98), 1f))
                e.Graphics.DrawLine(topPen, 0, 0, _titleBar.Width, 0);
            using (Pen borderPen = new Pen(BorderColor, 1f))
                e.Graphics.DrawLine(borderPen, 0, _titleBar.Height - 1, _titleBar.Width, _titleBar.Height - 1);
        }

        private void ScrollContainer_Paint(object sender, PaintEventArgs e)
        {
            if (_maxScrollY <= 0) return;

            int clientHeight = _scrollContainer.ClientSize.Height;
            // The thumb's size follows the visible share of the content. Example: a 400 px client
            // over an 800 px canvas gives a ratio of 0.5 and a 200 px thumb. When the ratio is
            // very small, the 24 px minimum keeps the thumb big enough to see.
            float viewRatio = (float)clientHeight / _contentCanvas.Height;
            int barHeight = Math.Max(24, (int)(clientHeight * viewRatio));
            float scrollRatio = (float)_scrollY / _maxScrollY;
            // The thumb moves only within the track left over after its own height. Continuing the
            // example, _scrollY 200 of _maxScrollY 400 gives a ratio of 0.5, so barTop = (400 -
            // 200) * 0.5 = 100.
            int barTop = (int)((clientHeight - barHeight) * scrollRatio);

            // A 4 px wide rounded bar, 2 px in from the right edge of the container.
            int scrollBarX = _scrollContainer.ClientSize.Width - 6;
            using (SolidBrush barBrush = new SolidBrush(Color.FromArgb(80, 95, 125)))
            using (GraphicsPath path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(scrollBarX, barTop, 4, barHeight), 2))
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.FillPath(barBrush, path);
            }
        }

        private void OnMouseWheelScroll(object sender, MouseEventArgs e)
        {
            if (_maxScrollY <= 0) return;
            // A positive Delta (wheel away from the user) moves the content down toward the top,
            // so the offset drops by 48. A negative Delta raises it by 48. The step is fixed no
            // matter how large the delta is.
            int scrollStep = e.Delta > 0 ? -48 : 48;
            // The clamp stops the top of the canvas at 0 and its bottom at the container's lower
            // edge. For example, at _scrollY 30, one step up gives -18, which becomes 0.
            _scrollY = Math.Clamp(_scrollY + scrollStep, 0, _maxScrollY);
            _contentCanvas.Top = -_scrollY;
            // The thumb is painted by the container, not the canvas, so the container must be
            // invalidated to move the thumb.
            _scrollContainer.Invalidate();
        }

        private void HookWheelRecursive(Control parent)
        {
            // Adds the handler to this control and then to each child in turn. Calling it again on
            // a control that is already hooked adds the handler a second time.
            parent.MouseWheel += OnMouseWheelScroll;
            foreach (Control child in parent.Controls)
            {
                HookWheelRecursive(child);
            }
        }

        private void TitleBar_MouseDown(object sender, MouseEventArgs e)
        {
            // Only a left press starts the title-bar action. Capture is released before the
            // message is sent to the form's own handle.
            if (e.Button == MouseButtons.Left)
            {
                Win32.ReleaseCapture();
                Win32.SendMessage(Handle, 0xA1, 0x2, IntPtr.Zero);
            }
        }

        private void OnHistoryDataChanged()
        {
            // The history event can be raised from a thread other than the UI thread. BeginInvoke
            // queues the rebuild on the UI thread without blocking the caller.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshHistoryUI));
            }
            else
            {
                RefreshHistoryUI();
            }
        }

        public void RefreshHistoryUI()
        {
            // Layout is suspended while the cards are rebuilt, then resumed once at the end of
            // either branch below.
            _contentCanvas.SuspendLayout();
            while (_contentCanvas.Controls.Count > 0)
                _contentCanvas.Controls[0].Dispose();

            List<TidyHistorySession> sessions = TidyHistoryService.GetSessions();
            int totalFiles = sessions.Sum(s => s.FileCount);
            // Only sessions that have not been undone count as in effect. Sessions that were
            // undone still count toward the total and toward the file sum.
            int effectiveSessions = sessions.Count(s => !s.IsReverted);

            _statsLabel.Text = $"共 {sessions.Count} 次整理记录 · 规整 {totalFiles} 个文件 · {effectiveSessions} 批生效中";

            // The empty branch returns early, and it resets the scroll state itself: canvas height
            // 320, offset 0, nothing to scroll.
            if (sessions.Count == 0)
            {
                // 空状态设计
                Panel emptyPanel = new Panel
                {
                    Size = new Size(Width - 32, 280),
                    Location = new Point(16, 40),
                    BackColor = Color.Transparent
                };

                Label emptyIcon = new Label
                {
                    Text = "📜",
                    Font = ZenithFontManager.Create(32f, FontStyle.Regular),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Size = new Size(emptyPanel.Width, 54),
                    Location = new Point(0, 50)
                };

                Label emptyTitle = new Label
                {
                    Text = "暂无桌面整理历史记录",
                    Font = ZenithFontManager.Create(11f, FontStyle.Bold),
                    ForeColor = TextPrimary,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Size = new Size(emptyPanel.Width, 24),
                    Location = new Point(0, 114)
                };

                Label emptyDesc = new Label
                {
                    Text = "当您点击桌面顶栏的“整理”或智能自洁自动归拢文件时，\n系统会自动在此保存每一次整理快照，随时可一键原路撤销还原至桌面。",
                    Font = ZenithFontManager.Create(9f, FontStyle.Regular),
                    ForeColor = TextSecondary,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Size = new Size(emptyPanel.Width, 50),
                    Location = new Point(0, 144)
                };

                emptyPanel.Controls.Add(emptyIcon);
                emptyPanel.Controls.Add(emptyTitle);
                emptyPanel.Controls.Add(emptyDesc);

                _contentCanvas.Controls.Add(emptyPanel);
                _contentCanvas.Height = 320;
                _maxScrollY = 0;
                _scrollY = 0;
                _contentCanvas.Top = 0;
                _contentCanvas.ResumeLayout();
                _scrollContainer.Invalidate();
                return;
            }

            // 渲染会话卡片
            int yOffset = 12;
            // Each card leaves 16 px on the left, and its width is the form width minus 32.
            int cardWidth = Width - 32;

            foreach (TidyHistorySession session in sessions)
            {
                // This flag is fixed into the card at creation. Changing the set alone does not
                // update a card; a full rebuild is needed.
                bool isExpanded = _expandedSessionIds.Contains(session.Id);
                Panel card = CreateSessionCard(session, cardWidth, isExpanded);
                card.Location = new Point(16, yOffset);
                _contentCanvas.Controls.Add(card);

                // Cards are 10 px apart. Example: two closed 74 px cards give 12 + 84 + 84 = 180,
                // and the 20 px of padding added after the loop makes 200.
                yOffset += card.Height + 10;
            }

            yOffset += 20;
            _contentCanvas.Height = yOffset;
            // For a 200 px canvas in a 400 px container, 200 - 400 is negative, so the value
            // becomes 0 and scrolling stays off.
            _maxScrollY = Math.Max(0, yOffset - _scrollContainer.ClientSize.Height);
            // Clamping the old offset against the new limit keeps the view close to where it was
            // after a rebuild. If the content got shorter, the offset is pulled back so no gap
            // shows below the last card.
            _scrollY = Math.Clamp(_scrollY, 0, _maxScrollY);
            _contentCanvas.Top = -_scrollY;
            foreach (Control child in _contentCanvas.Controls)
                HookWheelRecursive(child);
            _contentCanvas.ResumeLayout();
            _scrollContainer.Invalidate();
        }

        private Panel CreateSessionCard(TidyHistorySession session, int width, bool isExpanded)
        {
            Panel card = new Panel
            {
                Width = width,
                BackColor = CardBg
            };

            int headerH = 74;
            int listH = 0;
            if (isExpanded && session.Items.Count > 0)
            {
                // Each row takes 24 px plus 16 px of margin, with a 220 px cap. Five files give
                // 5*24+16 = 136, and ten would give 256, so they are cut to 220 and the list
                // scrolls inside its box.
                listH = Math.Min(session.Items.Count * 24 + 16, 220);
            }
            card.Height = headerH + listH;

            // The handler closes over session, isExpanded, listH and headerH, so it paints the
            // state the card was built with until the next rebuild.
            card.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var rect = new Rectangle(0, 0, card.Width - 1, card.Height - 1);
                using (Pen borderPen = new Pen(BorderColor, 1f))
                using (GraphicsPath path = ZenithGlassRenderer.CreateRoundedPath(rect, 6))
                {
                    e.Graphics.DrawPath(borderPen, path);
                }

                // 左侧状态指示条
                using (SolidBrush accentBrush = new SolidBrush(session.IsReverted ? Color.FromArgb(90, 100, 120) : AccentGreen))
                {
                    // A 3 px status bar down the left edge, inset 4 px at the top and bottom. It
                    // is grey for sessions that were undone and green for active ones.
                    e.Graphics.FillRectangle(accentBrush, 0, 4, 3, card.Height - 8);

                    // The divider between header and file list appears only when the list part has
                    // height, which means the card is open and has items.
                    if (isExpanded && listH > 0)
                    {
                        using (Pen divPen = new Pen(BorderColor, 1f))
                            e.Graphics.DrawLine(divPen, 12, headerH, card.Width - 12, headerH);
                    }
                }
            };

            // 状态标签
            Label statusLabel = new Label
            {
                Text = session.IsReverted ? "✓ 已撤销还原至桌面" : "● 已整理入盒",
                Font = ZenithFontManager.Create(8f, FontStyle.Bold),
                ForeColor = session.IsReverted ? Color.FromArgb(140, 150, 170) : AccentGreen,
                BackColor = session.IsReverted ? Color.FromArgb(38, 44, 58) : Color.FromArgb(20, 56, 46),
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(session.IsReverted ? 120 : 86, 20),
                Location = new Point(14, 12)
            };

            // 主题：整理快照
            Label mainLabel = new Label
            {
                Text = session.Title,
                Font = ZenithFontManager.Create(9.5f, FontStyle.Bold),
                ForeColor = TextPrimary,
                Location = new Point(statusLabel.Right + 10, 13),
                AutoSize = true
            };

            // 详细时间与统计
            string timeStr = session.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
            // The undo time is added only for undone sessions that store one, and only as hours
            // and minutes. Example: "2024-05-01 10:00:00 (于 10:30 撤销)".
            if (session.IsReverted && session.RevertedAt.HasValue)
            {
                timeStr += $" (于 {session.RevertedAt.Value:HH:mm} 撤销)";
            }
            Label subDetailLabel = new Label
            {
                Text = $"⏰ {timeStr}   |   📦 共 {session.FileCount} 个文件",
                Font = ZenithFontManager.Create(8.5f, FontStyle.Regular),
                ForeColor = TextSecondary,
                Location = new Point(14, 40),
                AutoSize = true
            };

            // 卡片右侧操作组件
            int rightX = width - 14;

            // “查看/收起文件清单”按钮
            Button expandBtn = new Button
            {
                Text = isExpanded ? "▲ 收起清单" : $"▼ 文件清单 ({session.FileCount})",
                Font = ZenithFontManager.Create(8f, FontStyle.Regular),
                ForeColor = TextPrimary,
                BackColor = Color.FromArgb(38, 44, 60),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(96, 26),
                Location = new Point(rightX - 76, 12),
                Cursor = Cursors.Hand
            };
            expandBtn.FlatAppearance.BorderSize = 0;

            Button deleteBtn = new Button
            {
                Text = "✕ 删除记录",
                Font = ZenithFontManager.Create(8f, FontStyle.Regular),
                ForeColor = Color.FromArgb(140, 150, 170),
                BackColor = Color.FromArgb(32, 36, 48),
                FlatStyle = FlatStyle.Flat,
                Size = new Size(76, 26),
                Location = new Point(rightX - 76, 12),
                Cursor = Cursors.Hand
            };
            deleteBtn.FlatAppearance.BorderSize = 0;
            // Only deletes the record through the service. This handler does not refresh the
            // window; it relies on the service's change event.
            deleteBtn.Click += (s, e) => TidyHistoryService.DeleteSession(session.Id);

            // The right-hand buttons are laid out from right to left with 8 px gaps. The delete
            // button's right edge is at width - 14. The expand button starts 104 px left of it,
            // which is its 96 px width plus 8. The undo button, placed next, starts 124 px left of
            // the expand button, which is its 116 px width plus 8.
            expandBtn.Location = new Point(deleteBtn.Left - 104, 12);
            expandBtn.Click += (s, e) =>
            {
                // Uses the state fixed into this card, not the current contents of the set. The
                // refresh then rebuilds every card, so the label and the list match the new state.
                if (isExpanded)
                    _expandedSessionIds.Remove(session.Id);
                else
                    _expandedSessionIds.Add(session.Id);
                RefreshHistoryUI();
            };

            card.Controls.Add(statusLabel);
            card.Controls.Add(mainLabel);
            card.Controls.Add(subDetailLabel);
            card.Controls.Add(deleteBtn);
            card.Controls.Add(expandBtn);

            // 撤销还原按钮（绿色突出按钮）
            if (!session.IsReverted)
            {
                Button undoBtn = new Button
                {
                    Text = "↶ 一键撤销还原",
                    Font = ZenithFontManager.Create(8.5f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(16, 22, 32),
                    BackColor = AccentGreen,
                    FlatStyle = FlatStyle.Flat,
                    Size = new Size(116, 26),
                    Location = new Point(expandBtn.Left - 124, 12),
                    Cursor = Cursors.Hand
                };
                undoBtn.FlatAppearance.BorderSize = 0;
                undoBtn.Click += (s, e) => PromptRevertSession(session);
                card.Controls.Add(undoBtn);
            }

            // 展开的文件清单列表
            if (isExpanded && session.Items.Count > 0)
            {
                Panel listContainer = new Panel
                {
                    Location = new Point(12, headerH + 6),
                    Size = new Size(width - 24, listH - 12),
                    AutoScroll = true,
                    BackColor = Color.FromArgb(22, 25, 34)
                };

                int fileY = 4;
                foreach (TidyHistoryItem item in session.Items)
                {
                    // A size is shown only when the recorded byte count is positive, and a target
                    // only when the tile title is not empty. Otherwise those parts of the row are
                    // left out.
                    string sizeText = item.FileSizeBytes > 0 ? $" ({FormatFileSize(item.FileSizeBytes)})" : "";
                    string targetText = !string.IsNullOrEmpty(item.TargetTileTitle) ? $" → 【{item.TargetTileTitle}】" : "";
                    
                    Label fileLabel = new Label
                    {
                        Text = $"📄 {item.FileName}{sizeText}{targetText}",
                        Font = ZenithFontManager.Create(8.5f, FontStyle.Regular),
                        ForeColor = Color.FromArgb(210, 220, 235),
                        Location = new Point(6, fileY),
                        Size = new Size(listContainer.Width - 20, 20),
                        AutoEllipsis = true
                    };
                    listContainer.Controls.Add(fileLabel);
                    // Rows are placed every 22 px from y = 4. Ten files need 224 px of content,
                    // which is more than the 208 px box, so it scrolls.
                    fileY += 22;
                }

                card.Controls.Add(listContainer);
            }

            return card;
        }

        private void PromptRevertSession(TidyHistorySession session)
        {
            DialogResult confirm = MessageBox.Show(
                $"确定要将此批整理的 {session.FileCount} 个文件全部撤销并安全还原回 Windows 桌面吗？\n\n文件将毫秒级移回桌面原生目录，收纳盒中的对应条目将被同步移除。",
                "天才猫桌面 · 确认一键撤销还原",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirm == DialogResult.Yes)
            {
                // The tuple's first item is the success flag and its third is the message shown to
                // the user. The second item is not used here.
                var result = TidyHistoryService.RevertSession(session.Id, _manager);
                if (result.Item1)
                {
                    // The sound is optional feedback. Any error from the system sound is swallowed
                    // so it cannot block the success message.
                    try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
                    MessageBox.Show(result.Item3, "撤销成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The window is rebuilt here only on success. On failure the cards stay as
                    // they were.
                    RefreshHistoryUI();
                }
                else
                {
                    MessageBox.Show(result.Item3, "撤销失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void PromptClearAll()
        {
            DialogResult confirm = MessageBox.Show(
                "确定要清空所有整理历史记录吗？\n\n注意：清空历史仅删除记录列表，不会改动或删除您收纳盒内的物理文件。",
                "清空历史记录",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (confirm == DialogResult.Yes)
            {
                // Only the history list is cleared, as the prompt tells the user. The window
                // rebuilds right away and then shows the empty state.
                TidyHistoryService.ClearAllSessions();
                RefreshHistoryUI();
            }
        }

        private static string FormatFileSize(long bytes)
        {
            // Binary steps of 1024, checked from largest to smallest, each with one decimal place.
            // Example: 1536 bytes fails the GB and MB tests and gives "1.5 KB", while 900 gives
            // "900 B".
            if (bytes >= 1073741824) return $"{bytes / 1073741824.0:F1} GB";
            if (bytes >= 1048576) return $"{bytes / 1048576.0:F1} MB";
            if (bytes >= 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes} B";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // OnHistoryChanged is a static event, so it would keep a reference to this form
                // after it closes and call into disposed controls. Unsubscribing here ends that
                // link.
                TidyHistoryService.OnHistoryChanged -= OnHistoryDataChanged;
            }
            base.Dispose(disposing);
        }
    }
}
