using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Services.Promo;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Files.Preview;

namespace VelteRix.Prototype.UI.Files
{
    /// <summary>
    /// 天才猫文件的窗口（Finder 式）：左边侧边栏，右边从上到下是标签栏、工具栏、内容区、路径与状态栏。
    /// 内容区里同一时刻只露一种视图：列表 / 图标（<see cref="FileListView"/>，整行排满时换成
    /// <see cref="ThumbGallery"/>）、分栏（<see cref="ColumnView"/>）、看板（<see cref="BoardView"/>）或首页；
    /// 右侧可以并排开第二个列表。空格预览走 <see cref="QuickLookWindow"/>。
    /// 无边框窗口：工具栏空白处拖动、侧边栏顶上三颗按钮、四边可拉；位置和大小记在配置里。
    /// </summary>
    public sealed partial class FileManagerWindow : Form
    {
        /// <summary>原生右键菜单弹着时的那个 IContextMenu：窗口把菜单的自绘消息转给它。</summary>
        public static ShellContextMenu.IContextMenu? ActiveShellContextMenu { get; set; }

        /// <summary>演示截图构造：打开演示文件夹，不读会话、不记位置。</summary>
        public static bool PromoCtor { get; set; }

        /// <summary>全局那一扇窗（没有就建，不显示）。</summary>
        public static FileManagerWindow Instance => FileManager.EnsureWindowForZoom();

        private readonly bool _test;
        private readonly bool _promo;
        private readonly SideBar _side;
        private readonly Panel _main;
        private readonly FileTabBar _tabs;
        private readonly FinderToolbar _toolbar;
        private readonly Panel _statusBar;
        private readonly PathBar _pathBar;
        private readonly Panel _content;
        private readonly FileListView _list;
        private readonly ThumbGallery _gallery;
        private readonly ColumnView _column;
        private readonly BoardView _board;
        private readonly HomeView _home;
        private FileListView? _split;
        private QuickLookWindow? _ql;
        private bool _forceClose;
        private bool _noActivate;
        private string _status = "";
        private string _flash = "";
        private readonly System.Windows.Forms.Timer _flashTimer = new() { Interval = 4000 };

        /// <summary>一次目录（或搜索结果）读完：参数是从导航开始用了多少毫秒。</summary>
        public event Action<long>? ListingCompleted;

        public FileManagerWindow() : this(false) { }

        /// <param name="test">测试实例：不进任务栏、不读写会话与位置、文件操作受 <see cref="TestGuard"/> 约束。</param>
        public FileManagerWindow(bool test)
        {
            _test = test;
            _promo = PromoCtor;
            Text = "天才猫文件";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;
            // Test and promo windows stay out of the taskbar.
            ShowInTaskbar = !test && !_promo;
            MinimumSize = new Size(FilesWindowPlacement.MinWidthPx, FilesWindowPlacement.MinHeightPx);
            Size = new Size(FilesWindowPlacement.DefaultWidthPx, FilesWindowPlacement.DefaultHeightPx);
            BackColor = FinderTheme.Content;
            Padding = new Padding(1);

            _list = new FileListView { Dock = DockStyle.Fill };
            _gallery = new ThumbGallery(_list) { Dock = DockStyle.Fill, Visible = false };
            _column = new ColumnView { Dock = DockStyle.Fill, Visible = false };
            _board = new BoardView { Dock = DockStyle.Fill, Visible = false };
            _home = new HomeView { Dock = DockStyle.Fill, Visible = false };
            _content = new Panel { Dock = DockStyle.Fill, BackColor = FinderTheme.Content };
            // All views share _content, and only _list starts visible. Switching views toggles
            // Visible and never re-parents.
            _content.Controls.AddRange(new Control[] { _list, _gallery, _column, _board, _home });

            _toolbar = new FinderToolbar { Dock = DockStyle.Top, Height = S(52), BoardAvailable = true };
            _tabs = new FileTabBar { Dock = DockStyle.Top, Height = S(36) };
            _pathBar = new PathBar { Dock = DockStyle.Fill };
            _statusBar = new Panel { Dock = DockStyle.Bottom, Height = S(28), BackColor = FinderTheme.Content };
            _statusBar.Controls.Add(_pathBar);
            _statusBar.Paint += OnStatusPaint;
            // The path bar takes 3/5 of the status bar, at least 120 DIP. For example, a 1000 px
            // bar gives 600 px.
            _statusBar.Resize += (_, _) => _pathBar.Width = Math.Max(S(120), _statusBar.Width * 3 / 5);
            // Docked left, the Resize width rule applies, and the status text is drawn to its
            // right.
            _pathBar.Dock = DockStyle.Left;

            _main = new Panel { Dock = DockStyle.Fill, BackColor = FinderTheme.Content };
            // WinForms docks the last-added control first. Content is added first so Fill gets
            // what remains, and tabs are added last so they sit above the toolbar.
            _main.Controls.Add(_content);
            _main.Controls.Add(_statusBar);
            _main.Controls.Add(_toolbar);
            _main.Controls.Add(_tabs);

            _side = new SideBar { Dock = DockStyle.Left };
            _side.Width = _side.PreferredWidthPx;
            // _side is added after _main for the same reason, so it takes the left edge before
            // _main fills.
            Controls.Add(_main);
            Controls.Add(_side);

            WireViews();
            WireChrome();
            // The timer is one-shot: the first tick stops it and clears the flash.
            _flashTimer.Tick += (_, _) => { _flashTimer.Stop(); _flash = ""; _statusBar.Invalidate(); };
            FinderTheme.Changed += OnThemeChanged;
            FilesPaintLog.Watch();
            OpenInitialTabs();
        }

        /// <summary>
        /// Converts DIP to pixels for this window's DPI. With a scale of 1.5, S(52) is 78.
        /// </summary>
        private int S(int dip) => (int)Math.Round(dip * FinderTheme.Ui(MonoDpi.Of(this)));

        // ===================== 给调用方和自检的入口 =====================

        public bool IsTestWindow => _test;
        internal FileListView ListView => _list;
        internal ThumbGallery Gallery => _gallery;
        internal FileTabBar TabBar => _tabs;
        internal SideBar SideBarForTest => _side;
        public IReadOnlyList<FileEntry> AllItems => _list.AllItems;
        /// <summary>
        /// The preview window is created lazily on first access.
        /// </summary>
        internal QuickLookWindow PreviewLayer => _ql ??= CreatePreviewLayer();
        /// <summary>当前露出来的另一种视图（看板或分栏）；列表 / 首页时为 null。</summary>
        internal Control? AltViewForTest => _kind == "board" ? _board : _kind == "column" ? _column : null;
        internal ColumnView? ColumnViewForTest => _kind == "column" ? _column : null;

        /// <summary>动画打开时：Show 不抢焦点（影子交接后才激活）。</summary>
        public bool ZoomShowNoActivate { get; set; }

        protected override bool ShowWithoutActivation => _noActivate || ZoomShowNoActivate;

        /// <summary>测试 / 演示：放在指定位置，不激活地显示。</summary>
        public void ShowTestNoActivate(Point location, Size size)
        {
            // The flag holds only during Show. It suppresses activation and the saved-placement
            // restore in OnVisibleChanged, and finally clears it even if Show throws.
            _noActivate = true;
            try
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = new Rectangle(location, size);
                Show();
            }
            finally { _noActivate = false; }
        }

        public void ToggleMaximize() =>
            WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;

        /// <summary>退出程序时真正关掉（不再只是藏起来）。</summary>
        public void ForceClose()
        {
            _forceClose = true;
            SaveSession();
            Close();
        }

        private QuickLookWindow CreatePreviewLayer()
        {
            var q = new QuickLookWindow(this);
            q.VisibleChanged += (_, _) => _list.PreviewActive = q.Visible;
            return q;
        }

        // ===================== 外框：拖动、拉伸、窗口按钮 =====================

        private void WireChrome()
        {
            _side.WindowButtonClicked += i =>
            {
                // Button 0 closes, which goes through OnFormClosing and may only hide. Button 1
                // minimizes, and any other index toggles maximize.
                if (i == 0) Close();
                else if (i == 1) WindowState = FormWindowState.Minimized;
                else ToggleMaximize();
            };
            _side.CaptionDragRequested += () => NativeChrome.BeginCaptionDrag(_toolbar);
            _toolbar.DoubleClickBlank += ToggleMaximize;
        }

        private const int WM_NCHITTEST = 0x84, WM_GETMINMAXINFO = 0x24;
        private const int WM_INITMENUPOPUP = 0x117, WM_DRAWITEM = 0x2B, WM_MEASUREITEM = 0x2C, WM_MENUCHAR = 0x120;

        protected override void WndProc(ref Message m)
        {
            // 原生右键菜单开着：自绘与菜单字符消息先给它（IContextMenu3 优先），处理了就不再往下传。
            var cm = ActiveShellContextMenu;
            // Only the four menu messages are forwarded, and IContextMenu3 is tried first.
            // IContextMenu2 is not given WM_MENUCHAR. A zero return means handled. If neither
            // handles the message, normal processing continues.
            if (cm != null && (m.Msg == WM_INITMENUPOPUP || m.Msg == WM_DRAWITEM || m.Msg == WM_MEASUREITEM || m.Msg == WM_MENUCHAR))
            {
                if (cm is ShellContextMenu.IContextMenu3 cm3 && cm3.HandleMenuMsg2((uint)m.Msg, m.WParam, m.LParam, out nint res) == 0)
                { m.Result = res; return; }
                if (cm is ShellContextMenu.IContextMenu2 cm2 && m.Msg != WM_MENUCHAR && cm2.HandleMenuMsg((uint)m.Msg, m.WParam, m.LParam) == 0)
                { m.Result = IntPtr.Zero; return; }
            }
            if (m.Msg == WM_GETMINMAXINFO)
            {
                // base runs first to fill the default limits, which FillMaxInfo then adjusts. The
                // IsHandleCreated guard stops Handle being created inside this message.
                base.WndProc(ref m);
                if (IsHandleCreated) FilesWindowPlacement.FillMaxInfo(Handle, m.LParam);
                return;
            }
            base.WndProc(ref m);
            // 无边框窗口：四边 6 DIP 内当作拉伸边。
            if (m.Msg == WM_NCHITTEST && WindowState == FormWindowState.Normal && (int)m.Result == 1)
            {
                var p = PointToClient(new Point(unchecked((short)(long)m.LParam), unchecked((short)((long)m.LParam >> 16))));
                int g = S(6);
                bool l = p.X < g, r = p.X >= ClientSize.Width - g, t = p.Y < g, b = p.Y >= ClientSize.Height - g;
                // Corners are checked before edges. The values are the Windows hit codes: 10 left,
                // 11 right, 12 top, 13 top-left, 14 top-right, 15 bottom, 16 bottom-left, 17
                // bottom-right.
                int hit = t && l ? 13 : t && r ? 14 : b && l ? 16 : b && r ? 17 : l ? 10 : r ? 11 : t ? 12 : b ? 15 : 0;
                if (hit != 0) m.Result = (IntPtr)hit;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using var pen = new Pen(FinderTheme.Separator);
            // Subtracting 1 keeps the outline inside the client area, and Padding(1) keeps child
            // controls off it.
            e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        // ===================== 显示、隐藏与位置 =====================

        protected override void OnVisibleChanged(EventArgs e)
        {
            if (Visible && !_test && !_promo && !_noActivate)
            {
                // 每次从隐藏到显示都按记下的位置摆（那块屏不在了就主屏居中）。
                var rect = FilesWindowPlacement.Resolve(ConfigurationService.CurrentConfig, out _, out bool max);
                // Returning to Normal first makes Bounds set the normal rectangle. Maximize is
                // applied only afterwards.
                if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
                Bounds = rect;
                if (max) WindowState = FormWindowState.Maximized;
            }
            base.OnVisibleChanged(e);
            if (!Visible && !_test && !_promo)
            {
                // Outside Normal state, RestoreBounds is stored, so the remembered rectangle is
                // never the maximized one.
                FilesWindowPlacement.Remember(WindowState == FormWindowState.Normal ? Bounds : RestoreBounds, WindowState == FormWindowState.Maximized);
                SaveSession();
                try { if (_ql != null && _ql.Visible) _ql.Close(); } catch { }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 用户关窗：按设置只是藏起来（下次秒开）；退出程序或测试实例才真关。
            bool hide = !_forceClose && !_test && !_promo && e.CloseReason == CloseReason.UserClosing;
            // If the config read throws, hide keeps its computed value.
            try { hide &= ConfigurationService.CurrentConfig.FileManagerHideOnClose; } catch { }
            if (hide)
            {
                // Cancelling keeps the form and its tabs alive; it is only hidden.
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // FinderTheme.Changed is static, so the handler must be removed here or the closed
            // form stays subscribed.
            FinderTheme.Changed -= OnThemeChanged;
            try { _ql?.Dispose(); } catch { }
            _flashTimer.Dispose();
            base.OnFormClosed(e);
        }

        private void SaveSession()
        {
            if (_test || _promo) return;
            var paths = _tabs.Tabs.Where(t => !t.IsSearchTab).Select(t => t.Path).ToList();
            // Search tabs are left out, and the index is counted among the remaining tabs. A
            // selected search tab gives -1, which is clamped to 0.
            int active = Math.Max(0, _tabs.Tabs.Where(t => !t.IsSearchTab).ToList().IndexOf(_tabs.SelectedTab!));
            FileSessionStore.SaveSession(paths, active);
        }

        private void OnThemeChanged()
        {
            if (IsDisposed) return;
            // Theme changes may arrive off the UI thread and are marshalled. BeginInvoke errors on
            // a dead handle are swallowed.
            if (InvokeRequired) { try { BeginInvoke(new Action(OnThemeChanged)); } catch { } return; }
            BackColor = _main.BackColor = _content.BackColor = _statusBar.BackColor = FinderTheme.Content;
            _toolbar.ApplyTheme();
            _column.ApplyTheme();
            _board.ApplyTheme();
            Invalidate(true);
        }

        // ===================== 状态栏 =====================

        private void OnStatusPaint(object? sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(FinderTheme.Content);
            using (var pen = new Pen(FinderTheme.Hairline)) g.DrawLine(pen, 0, 0, _statusBar.Width, 0);
            string text = _flash.Length > 0 ? _flash : _status;
            // Text runs from 8 DIP past the path bar to 8 DIP before the right edge, and the width
            // is clamped at 0.
            var r = new Rectangle(_pathBar.Right + S(8), 0, Math.Max(0, _statusBar.Width - _pathBar.Right - S(16)), _statusBar.Height);
            TextRenderer.DrawText(g, text, FinderTheme.Small, r, _flash.Length > 0 ? FinderTheme.Accent : FinderTheme.TextSecondary,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
        }

        /// <summary>状态栏右侧：项数与选中；列表之外的视图用它们自己的状态文字。</summary>
        private void UpdateStatus()
        {
            string s;
            if (_kind == "home") s = "";
            else if (_kind is "column" or "board") s = ((IFilesView)AltViewForTest!).StatusText;
            else if (_list.LoadError != null && _list.AllItems.Count == 0) s = _list.LoadError;
            else
            {
                var sel = _list.GetSelectedEntries();
                s = (_list.SearchModeNow ? $"找到 {_list.AllItems.Count} 项" : $"{_list.AllItems.Count} 项");
                if (sel.Count > 0)
                {
                    // Folders count toward the selection but add no bytes. The size is left out
                    // when the total is 0.
                    long bytes = sel.Where(x => !x.IsDirectory).Sum(x => x.Length);
                    s += $" · 已选 {sel.Count} 项" + (bytes > 0 ? " " + FinderTheme.FriendlySize(bytes, false) : "");
                }
                if (_list.IsLoading) s += " · 正在读取…";
            }
            // Skips the repaint when the text has not changed.
            if (s == _status) return;
            _status = s;
            _statusBar.Invalidate();
        }

        /// <summary>一句话提示（4 秒后退回项数）。</summary>
        private void Flash(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            _flash = msg;
            // Stop then Start restarts the countdown, so each new flash gets the full 4 seconds.
            _flashTimer.Stop();
            _flashTimer.Start();
            _statusBar.Invalidate();
        }
    }
}
