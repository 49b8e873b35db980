/*
 * Presents a borderless, topmost picker for what a quick key should launch: an installed app from
 * a scrollable card grid, a folder, or a hand-entered app, URL, folder or command with arguments.
 * The constructor builds a header, a tab bar with search and browse controls, and a body whose
 * content SwitchTab swaps. Every completed choice calls _onSelected with target, display name,
 * type and arguments, then closes the form. Shortcuts are scanned once into a static cache, and
 * FilterApps rebuilds the grid after each debounced search. Scrolling moves a canvas inside a
 * clipping viewport, where a timer eases _scrollY toward _targetScrollY beside a draggable painted
 * thumb.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using VelteRix.Prototype.Assets;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

/// <summary>
/// Owns the whole picker. A caller constructs it with the hotkey position, the result callback and,
/// optionally, an existing item that prefills the custom tab, and then shows it. The form keeps
/// itself out of the taskbar and stays on top.
/// </summary>
public class QuickKeyPickerWindow : Form
{
    /// <summary>
    /// Used only in the header title: a value above zero renders as "Alt + N", and zero or below
    /// shows the custom-hotkey label.
    /// </summary>
    private readonly int _targetPosition;
    /// <summary>
    /// Receives (target path or URL, display name, target type, arguments). Each selection path
    /// invokes it once just before Close. Arguments are an empty string everywhere except the
    /// custom tab.
    /// </summary>
    private readonly Action<string, string, QuickKeyTargetType, string> _onSelected;
    /// <summary>
    /// Read only by the custom-command tab to prefill its fields; null leaves the defaults, with
    /// the app radio checked.
    /// </summary>
    private readonly QuickKeyItem? _existingItem;

    /// <summary>
    /// Clamped to 0..2 in the constructor. CreateTabButton reads it for the initial highlight, so
    /// it must be set before the tab buttons are created.
    /// </summary>
    private int _activeTab; // 0=应用, 1=文件夹, 2=自定义

    // 组件
    private readonly Panel _pnlHeader;
    /// <summary>
    /// Host for whichever tab content SwitchTab installs; it is emptied on every switch.
    /// </summary>
    private readonly Panel _pnlBody;

    /// <summary>
    /// Visible only on the app tab. Its text is read again when switching back to tab 0, so an
    /// earlier search is reapplied.
    /// </summary>
    private readonly TextBox _txtSearch;
    private readonly Button _btnBrowseExe;
    private Button _btnTabApps;
    private Button _btnTabFolders;
    private Button _btnTabCmd;
    /// <summary>
    /// Viewport that clips _gridCanvas and paints the scroll thumb over it; its own position never
    /// changes when scrolling.
    /// </summary>
    private readonly DoubleBufferedPanel _gridContainer;
    /// <summary>
    /// Tall panel that holds the app cards. Scrolling sets its Top to -_scrollY instead of using
    /// AutoScroll, and FilterApps sets its Height from the number of rows.
    /// </summary>
    private readonly DoubleBufferedPanel _gridCanvas;
    
    // 高性能带有阻尼（Lerp）的流畅滚动
    private readonly System.Windows.Forms.Timer _scrollTimer = new() { Interval = 16 }; // ~60 FPS
    /// <summary>
    /// Offset currently applied to the canvas, in pixels from the top; every path that changes it
    /// clamps it within 0..maxScroll.
    /// </summary>
    private int _scrollY = 0;
    /// <summary>
    /// Where the easing animation is heading. Wheel steps change this value, and ScrollTimer_Tick
    /// moves _scrollY toward it.
    /// </summary>
    private int _targetScrollY = 0;
    
    // 自定义卷轴条状态
    private Rectangle _thumbRect = Rectangle.Empty;
    /// <summary>
    /// True between a mouse-down on the thumb and the next mouse-up. While it is set, mouse moves
    /// drag the content and the thumb stays highlighted.
    /// </summary>
    private bool _isDraggingThumb = false;
    /// <summary>
    /// Container-space Y of the press that started the drag. Each move is measured against this
    /// point rather than the previous move, so rounding errors do not accumulate.
    /// </summary>
    private int _dragStartY;
    /// <summary>
    /// Scroll offset when the drag began; the drag distance, converted to content pixels, is added
    /// to this base.
    /// </summary>
    private int _dragStartScrollY;
    /// <summary>
    /// Tracks hover so the container repaints only when the pointer crosses the thumb edge, not on
    /// every mouse move.
    /// </summary>
    private bool _thumbHovered = false;
    
    // 搜索防抖计时器:避免每个字符都触发一次全量控件重建导致输入卡顿
    private readonly System.Windows.Forms.Timer _searchDebounceTimer = new() { Interval = 120 };
    
    // 预加载的已安装应用缓存
    private List<AppEntry> _allApps = new();
    /// <summary>
    /// Shared by all picker instances. The first window scans the disk and later ones reuse the
    /// same list. Nothing in this class clears it, so the list stays as first scanned for the life
    /// of the process.
    /// </summary>
    private static List<AppEntry>? s_cachedApps;

    // 用于Win32窗口区域削圆角设置
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);
    
    /// <summary>
    /// Applies the region built by CreateRoundRectRgn to the form's native window; the final true
    /// requests an immediate redraw.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);
    
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    // 重写CreateParams开启无边框唯一边缘阴影（DropShadow, ClassStyle 0x00020000）
    protected override CreateParams CreateParams
    {
        get
        {
            // Starting from the base parameters keeps every style the form already sets; the bit
            // below is OR-ed in, so nothing else is cleared.
            CreateParams cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000; 
            return cp;
        }
    }

    /// <summary>
    /// Builds all controls, wires events, loads the app list and shows the requested tab. An
    /// initialTab outside 0..2 is clamped, so 5 opens the custom tab and -1 opens the app tab.
    /// </summary>
    public QuickKeyPickerWindow(int position, Action<string, string, QuickKeyTargetType, string> onSelected, QuickKeyItem? existingItem = null, int initialTab = 0)
    {
        _targetPosition = position;
        _onSelected = onSelected;
        _existingItem = existingItem;
        _activeTab = Math.Clamp(initialTab, 0, 2);

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        // Fixed 580×480 size. The hard-coded widths and positions below, such as the 556-pixel
        // canvas (580 minus the body's 12-pixel padding on each side), are absolute pixel values
        // that fit this size.
        Size = new Size(580, 480);
        BackColor = ZenithUiPalette.Window;
        ForeColor = Color.White;
        Font = ZenithFontManager.Create(9.5f);
        ShowInTaskbar = false;
        DoubleBuffered = true;
        TopMost = true;
        // The form paints its own vertical gradient and a 1-pixel border. Width - 1 and Height - 1
        // keep the right and bottom border lines inside the drawable area.
        Paint += (s, e) =>
        {
            using var border = new Pen(ZenithUiPalette.GlassBorder, 1f);
            using var background = new LinearGradientBrush(ClientRectangle, ZenithUiPalette.WindowTop, ZenithUiPalette.Window, LinearGradientMode.Vertical);
            e.Graphics.FillRectangle(background, ClientRectangle);
            e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        };

        // 顶部自定义标题栏
        _pnlHeader = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = ZenithUiPalette.Header };
        _pnlHeader.Paint += PnlHeader_Paint;
        // A left press in the rightmost 44 pixels closes the form. Anywhere else, it first
        // releases the mouse capture that the press gave to the header, then forwards a message to
        // the form's own handle through Win32.SendMessage.
        _pnlHeader.MouseDown += (s, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                if (e.X >= _pnlHeader.Width - 44)
                {
                    Close();
                }
                else
                {
                    Win32.ReleaseCapture();
                    Win32.SendMessage(Handle, 0x00A1, (nint)2, IntPtr.Zero);
                }
            }
        };
        // Docked 78 pixels wide at the right of the header and closes the form directly. In flat
        // style, MouseOverBackColor supplies its red hover background.
        var btnClose = new Button
        {
            Text = "关闭  ×",
            Dock = DockStyle.Right,
            Width = 78,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Color.FromArgb(205, 225, 240),
            Cursor = Cursors.Hand,
            Font = ZenithFontManager.Create(8.5f)
        };
        btnClose.FlatAppearance.BorderSize = 0;
        btnClose.FlatAppearance.MouseOverBackColor = Color.FromArgb(180, 50, 60);
        btnClose.Click += (s, e) => Close();
        _pnlHeader.Controls.Add(btnClose);

        // 次级面板（类似设置窗口的分段控制器）
        var pnlSubBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 46,
            BackColor = ZenithUiPalette.Header,
            Padding = new Padding(12, 6, 12, 6)
        };
        // The sub bar paints its own gradient from header to window color, plus a separator line
        // at Height - 1.
        pnlSubBar.Paint += (s, e) =>
        {
            using var headerBrush = new LinearGradientBrush(pnlSubBar.ClientRectangle, ZenithUiPalette.Header, ZenithUiPalette.WindowTop, LinearGradientMode.Vertical);
            using var borderPen = new Pen(ZenithUiPalette.GlassBorder, 1f);
            e.Graphics.FillRectangle(headerBrush, pnlSubBar.ClientRectangle);
            e.Graphics.DrawLine(borderPen, 0, pnlSubBar.Height - 1, pnlSubBar.Width, pnlSubBar.Height - 1);
        };

        // Rounded frame for the three tab buttons. The buttons sit 1 pixel inside the frame at x
        // 1, 93 and 185 with widths 92, 92 and 90, ending at 275 of 276, so the painted border
        // stays visible around them.
        var pnlSegment = new Panel
        {
            Location = new Point(12, 8),
            Size = new Size(276, 30),
            BackColor = Color.Transparent
        };
        pnlSegment.Paint += (s, e) =>
        {
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, pnlSegment.Width - 1, pnlSegment.Height - 1), 6);
            using var fill = new SolidBrush(ZenithUiPalette.GlassCardBg);
            using var border = new Pen(ZenithUiPalette.GlassBorder, 1f);
            using var sheen = new Pen(ZenithUiPalette.GlassSheen, 1f);
            graphics.FillPath(fill, path);
            graphics.DrawPath(border, path);
            // One-pixel highlight along the top edge, inset 4 pixels so it stays inside the
            // rounded corners.
            graphics.DrawLine(sheen, 4, 1, pnlSegment.Width - 5, 1);
        };

        // Each button's click calls SwitchTab with the index captured when CreateTabButton built
        // it.
        _btnTabApps = CreateTabButton("应用程序", 0, 92);
        _btnTabApps.Location = new Point(1, 1);
        pnlSegment.Controls.Add(_btnTabApps);

        _btnTabFolders = CreateTabButton("文件夹", 1, 92);
        _btnTabFolders.Location = new Point(93, 1);
        pnlSegment.Controls.Add(_btnTabFolders);

        _btnTabCmd = CreateTabButton("启动命令", 2, 90);
        _btnTabCmd.Location = new Point(185, 1);
        pnlSegment.Controls.Add(_btnTabCmd);

        pnlSubBar.Controls.Add(pnlSegment);

        // 紧贴标签栏垂直中心对齐的搜索框和浏览按钮（Y缩小到 8-10）
        _txtSearch = new TextBox
        {
            BackColor = ZenithUiPalette.Surface,
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Font = ZenithFontManager.Create(9f),
            Location = new Point(300, 9),
            Width = 176,
            PlaceholderText = "🔍 搜索应用…"
        };
        // 防抖：每次按键只重置计时器，停止输入120ms后才真正执行过滤
        // 这样大量应用扫描场景下输入依然流畅
        _searchDebounceTimer.Tick += (s, e) =>
        {
            // Stopping here makes the timer one-shot: one filter runs per pause in typing, instead
            // of one every 120 ms while the box sits idle.
            _searchDebounceTimer.Stop();
            FilterApps(_txtSearch.Text);
        };
        
        // Stop followed by Start restarts the countdown. Typing "note" quickly therefore runs
        // FilterApps once, 120 ms after the last key, instead of four times.
        _txtSearch.TextChanged += (s, e) =>
        {
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        };
        pnlSubBar.Controls.Add(_txtSearch);

        // Picks any .exe or .lnk file directly, bypassing the scanned list; SwitchTab hides it on
        // the other tabs.
        _btnBrowseExe = new Button
        {
            Text = "📁 浏览",
            Location = new Point(482, 8),
            Size = new Size(78, 28),
            BackColor = ZenithUiPalette.GlassCardBg,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = ZenithFontManager.Create(8.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        _btnBrowseExe.FlatAppearance.BorderSize = 1;
        _btnBrowseExe.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder;
        // Enter and Leave swap the glass colors by hand; the folder and custom-tab browse buttons
        // repeat this same pair of handlers.
        _btnBrowseExe.MouseEnter += (s, e) => { _btnBrowseExe.BackColor = ZenithUiPalette.GlassCardHover; _btnBrowseExe.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorderHover; };
        _btnBrowseExe.MouseLeave += (s, e) => { _btnBrowseExe.BackColor = ZenithUiPalette.GlassCardBg; _btnBrowseExe.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder; };
        _btnBrowseExe.Click += (s, e) => BrowseExe();
        pnlSubBar.Controls.Add(_btnBrowseExe);

        // 主体容器
        _pnlBody = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Padding = new Padding(12)
        };

        // Clipping viewport. The canvas inside is positioned by code, so this panel never scrolls
        // itself.
        _gridContainer = new DoubleBufferedPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent
        };

        // Starts with height 0 and is resized by FilterApps; its 556-pixel width matches the
        // body's inner width at the fixed form size.
        _gridCanvas = new DoubleBufferedPanel
        {
            Location = new Point(0, 0),
            Width = 556,
            Height = 0,
            BackColor = Color.Transparent
        };
        _gridContainer.Controls.Add(_gridCanvas);

        _gridContainer.Paint += GridContainer_Paint;
        _pnlBody.Controls.Add(_gridContainer);
        // Add order matters for docking. The Fill body goes in first and the header last, so the
        // header takes the very top, the sub bar sits below it, and the body fills what remains.
        Controls.Add(_pnlBody);
        Controls.Add(pnlSubBar);
        Controls.Add(_pnlHeader);

        // 绑定高流畅度滚动的全局鼠标事件
        this.MouseWheel += OnMouseWheel;
        // The wheel is hooked at each level so scrolling works whichever of these controls
        // receives the wheel event; cards created later are hooked by HookMouseWheel.
        _pnlBody.MouseWheel += OnMouseWheel;
        _gridContainer.MouseWheel += OnMouseWheel;
        _gridCanvas.MouseWheel += OnMouseWheel;

        // 绑定流光卷轴条的交互事件
        _gridContainer.MouseDown += GridContainer_MouseDown;
        _gridContainer.MouseMove += GridContainer_MouseMove;
        _gridContainer.MouseUp += GridContainer_MouseUp;
        // The canvas covers the strip where the thumb is drawn. Its presses and moves are
        // translated into container coordinates and fed to the same thumb logic.
        _gridCanvas.MouseDown += (s, e) => GridContainer_MouseDown(s, ToContainerArgs(e));
        _gridCanvas.MouseMove += (s, e) => GridContainer_MouseMove(s, ToContainerArgs(e));
        _gridCanvas.MouseUp += (s, e) => GridContainer_MouseUp(s, ToContainerArgs(e));

        _scrollTimer.Tick += ScrollTimer_Tick;

        // 加载应用
        LoadInstalledAppsAsync();

        // 默认显示应用页
        SwitchTab(_activeTab);
    }

    /// <summary>
    /// Both timers are stopped and disposed after base processing, so no pending tick runs
    /// FilterApps or moves the canvas once the form is closed.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        _scrollTimer.Stop();
        _scrollTimer.Dispose();
        _searchDebounceTimer.Stop();
        _searchDebounceTimer.Dispose();
    }

    /// <summary>
    /// Rounded corners need a native handle, so they are applied here rather than in the
    /// constructor.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyRoundedCorners();
    }

    /// <summary>
    /// 使用Win32窗口区域算法将Form窗口裁切为带有14px圆角的圆角窗口
    /// </summary>
    private void ApplyRoundedCorners()
    {
        // Guards calls made before the handle exists, because SetWindowRgn works on a real window.
        if (!IsHandleCreated) return;
        // Right and bottom are Width + 1 and Height + 1 because a GDI region excludes its right
        // and bottom edges; 14, 14 are the corner ellipse's width and height.
        IntPtr hRgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 14, 14);
        SetWindowRgn(Handle, hRgn, true);
        DeleteObject(hRgn);
    }

    /// <summary>
    /// Builds one segmented tab button. Its colors match SetButtonState, so the initial state and
    /// later switches look the same, and the lambda captures tabIdx so each button opens its own
    /// tab.
    /// </summary>
    private Button CreateTabButton(string text, int tabIdx, int width = 92)
    {
        var btn = new Button
        {
            Text = text,
            Font = ZenithFontManager.Create(8.5f, FontStyle.Bold)
        };
        btn.ForeColor = _activeTab == tabIdx ? Color.White : Color.FromArgb(170, 205, 235);
        btn.BackColor = _activeTab == tabIdx ? Color.FromArgb(60, 0, 180, 255) : Color.Transparent;
        btn.FlatStyle = FlatStyle.Flat;
        btn.Size = new Size(width, 28);
        btn.Cursor = Cursors.Hand;
        btn.FlatAppearance.BorderSize = 0;
        btn.Click += (s, e) => SwitchTab(tabIdx);
        return btn;
    }

    /// <summary>
    /// Updates the three button highlights, empties the body and fills it with the chosen tab. The
    /// folder and custom panels are built new on every switch, so their inputs start blank whenever
    /// the tab is reopened.
    /// </summary>
    private void SwitchTab(int tabIdx)
    {
        _activeTab = tabIdx;

        SetButtonState(_btnTabApps, _activeTab == 0);
        SetButtonState(_btnTabFolders, _activeTab == 1);
        SetButtonState(_btnTabCmd, _activeTab == 2);

        // Clearing also detaches _gridContainer. The app branch re-adds that same instance, so its
        // cards persist until FilterApps rebuilds them.
        _pnlBody.Controls.Clear();

        if (tabIdx == 0)
        {
            // 应用标签
            _txtSearch.Visible = true;
            _btnBrowseExe.Visible = true;
            _pnlBody.Controls.Add(_gridContainer);
            // Reapplies the current search text, which also resets scrolling to the top.
            FilterApps(_txtSearch.Text);
        }
        else if (tabIdx == 1)
        {
            // 文件夹标签
            _txtSearch.Visible = false;
            _btnBrowseExe.Visible = false;
            ShowFolderPanel();
        }
        else
        {
            // 高级自定义标签
            _txtSearch.Visible = false;
            _btnBrowseExe.Visible = false;
            ShowCustomCommandPanel();
        }
    }

    /// <summary>
    /// Builds a browse button and a three-column grid of cards for common folders and drives that
    /// exist on this machine. Picking any of them reports a Folder target and closes the picker.
    /// </summary>
    private void ShowFolderPanel()
    {
        var pnl = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent,
            Padding = new Padding(16, 12, 16, 12)
        };

        // 浏览其他文件夹按钮(用Y直接定位,不用MarginTop,否则会出现顶部空白)
        var btnBrowseFolder = new Button
        {
            Text = "📂 选择电脑中的文件夹…",
            Font = ZenithFontManager.Create(10f, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = ZenithUiPalette.GlassCardBg,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(524, 44),
            Location = new Point(16, 10),
            Cursor = Cursors.Hand
        };
        btnBrowseFolder.FlatAppearance.BorderSize = 1;
        btnBrowseFolder.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder;
        btnBrowseFolder.MouseEnter += (a, b) => { btnBrowseFolder.BackColor = ZenithUiPalette.GlassCardHover; btnBrowseFolder.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorderHover; };
        btnBrowseFolder.MouseLeave += (a, b) => { btnBrowseFolder.BackColor = ZenithUiPalette.GlassCardBg; btnBrowseFolder.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder; };
        btnBrowseFolder.Click += (a, b) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "选择要通过快捷键快速打开的文件夹"
            };
            // The existence check drops a path that disappeared between choosing it and confirming
            // the dialog; cancelling leaves the picker open.
            if (dialog.ShowDialog(this) == DialogResult.OK && Directory.Exists(dialog.SelectedPath))
            {
                // Trailing separators are trimmed first, so "D:\Work\" yields "Work". For a drive
                // root such as "C:\", the trimmed "C:" has no file-name part, so the name falls
                // back to the full selected path.
                var name = Path.GetFileName(dialog.SelectedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = dialog.SelectedPath;
                }
                _onSelected(dialog.SelectedPath, name, QuickKeyTargetType.Folder, "");
                Close();
            }
        };
        pnl.Controls.Add(btnBrowseFolder);

        // 常用系统文件夹快速选择列表（自动识别电脑中实际存在的盘和文件夹，并使用列表动态排布）
        var quickLabel = new Label
        {
            Text = "或直接点击选择系统常用目录：",
            ForeColor = Color.FromArgb(170, 205, 240),
            Font = ZenithFontManager.Create(9f),
            AutoSize = true,
            Location = new Point(16, 66)
        };
        pnl.Controls.Add(quickLabel);
        
        // 定义常用系统目录列表
        var commonFolders = new List<(string Label, string Path)>
        {
            ("桌面", Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
            ("下载", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
            ("文档", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
            ("图片", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
            ("音乐", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
            ("视频", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
            ("本地磁盘 (C:)", "C:\\"),
            ("本地磁盘 (D:)", "D:\\"),
            ("本地磁盘 (E:)", "E:\\")
        };

        // 绘制卡片
        int startY = 92;
        int colW = 168;
        int rowH = 46;
        int gap = 10;
        int visibleIdx = 0;

        // visibleIdx counts only folders that exist, so a missing entry leaves no gap: if D:\ is
        // absent, E:\ takes its cell.
        foreach (var dir in commonFolders)
        {
            if (!Directory.Exists(dir.Path)) continue;

            // Cells flow left to right in rows of three. For the fifth visible folder (index 4):
            // col 1, row 1, x = 16 + 178 = 194, y = 92 + 56 = 148.
            int col = visibleIdx % 3;
            int row = visibleIdx / 3;
            int x = 16 + col * (colW + gap);
            int y = startY + row * (rowH + gap);

            var card = new Panel
            {
                Location = new Point(x, y),
                Size = new Size(colW, rowH),
                BackColor = Color.Transparent,
                Cursor = Cursors.Hand
            };

            // Per-card hover flag captured by the paint lambda and the hover helper. Each loop
            // iteration gets its own copy, as with dir, so cards do not share hover state or
            // targets.
            bool isCardHover = false;
            card.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, colW - 1, rowH - 1), 6);
                using var fill = new SolidBrush(isCardHover ? ZenithUiPalette.GlassCardHover : ZenithUiPalette.GlassCardBg);
                using var border = new Pen(isCardHover ? ZenithUiPalette.GlassBorderHover : ZenithUiPalette.GlassBorder, 1f);
                using var sheen = new Pen(ZenithUiPalette.GlassSheen, 1f);
                g.FillPath(fill, path);
                g.DrawPath(border, path);
                g.DrawLine(sheen, 3, 1, colW - 4, 1);
            };

            // 获取系统原生目录图标
            var icon = new PictureBox
            {
                Location = new Point(8, 7),
                Size = new Size(32, 32),
                SizeMode = PictureBoxSizeMode.CenterImage,
                BackColor = Color.Transparent
            };
            // Icon failures are swallowed, so the card still appears, just without an image.
            try
            {
                var bmp = SystemIconExtractor.GetLargeIcon(dir.Path, true);
                if (bmp != null)
                {
                    icon.Image = bmp;
                }
            }
            catch { }
            card.Controls.Add(icon);

            // 绘制标题
            var lbl = new Label
            {
                Text = dir.Label,
                ForeColor = Color.White,
                Font = ZenithFontManager.Create(9f, FontStyle.Bold),
                Location = new Point(44, 13),
                AutoSize = true,
                BackColor = Color.Transparent
            };
            card.Controls.Add(lbl);

            // 绑定点击事件(点击卡片/图标/标题任意区域都能触发选择)
            void pickFolder()
            {
                // Reports the card's friendly label, such as "下载", as the display name rather than
                // the folder's own name.
                _onSelected(dir.Path, dir.Label, QuickKeyTargetType.Folder, "");
                Close();
            }
            // Repaints only when the state actually changes, because the card receives enter and
            // leave events from itself and from both child controls.
            void setCardHover(bool hover)
            {
                if (isCardHover == hover) return;
                isCardHover = hover;
                card.Invalidate();
            }
            // Child controls get their own mouse events, so click and hover are wired on the card,
            // the icon and the label alike.
            card.Click += (s, e) => pickFolder();
            icon.Click += (s, e) => pickFolder();
            lbl.Click += (s, e) => pickFolder();
            card.MouseEnter += (s, e) => setCardHover(true);
            card.MouseLeave += (s, e) => setCardHover(false);
            icon.MouseEnter += (s, e) => setCardHover(true);
            icon.MouseLeave += (s, e) => setCardHover(false);
            lbl.MouseEnter += (s, e) => setCardHover(true);
            lbl.MouseLeave += (s, e) => setCardHover(false);

            pnl.Controls.Add(card);
            visibleIdx++;
        }

        _pnlBody.Controls.Add(pnl);
    }

    // 自定义标题栏重绘（渐变高级玻璃）
    private void PnlHeader_Paint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using var headerBrush = new LinearGradientBrush(_pnlHeader.ClientRectangle, ZenithUiPalette.HeaderTop, ZenithUiPalette.Header, LinearGradientMode.Vertical);
        g.FillRectangle(headerBrush, _pnlHeader.ClientRectangle);

        // 绘制原生丘比特猫爪图标
        using var catBmp = PrireNorIconBuilder.BuildCatBitmap(20);
        g.DrawImage(catBmp, 14, 11, 20, 20);
        using var titleFont = ZenithFontManager.Create(10.5f, FontStyle.Bold);
        // A position above zero is shown as an Alt + digit shortcut; zero or a negative value
        // shows the custom-hotkey label.
        string ps = _targetPosition > 0 ? $"Alt + {_targetPosition}" : "自定义热键";
        g.DrawString("猫爪快捷键 · " + ps, titleFont, Brushes.White, 36f, 13f);

        using var sheen = new Pen(ZenithUiPalette.GlassSheen, 1f);
        using var border = new Pen(ZenithUiPalette.GlassBorder, 1f);
        // Top sheen line, plus a bottom border at Height - 1 that separates the header from the
        // sub bar.
        g.DrawLine(sheen, 0, 0, _pnlHeader.Width, 0);
        g.DrawLine(border, 0, _pnlHeader.Height - 1, _pnlHeader.Width, _pnlHeader.Height - 1);
    }

    // 平滑滚轮
    private void OnMouseWheel(object? sender, MouseEventArgs e)
    {
        // The scroll range is the canvas overflow; when all cards fit inside the viewport, the
        // wheel does nothing.
        int maxScroll = Math.Max(0, _gridCanvas.Height - _gridContainer.ClientSize.Height);
        if (maxScroll <= 0) return;

        // Only the sign of Delta is used, so each notch moves the target 72 pixels whatever the
        // wheel reports. Repeated notches accumulate on the target before the animation catches
        // up.
        int step = e.Delta > 0 ? -72 : 72;
        // Clamping keeps fast spins from running past the ends; at target 560 with maxScroll 600,
        // another notch down stops at 600.
        _targetScrollY = Math.Clamp(_targetScrollY + step, 0, maxScroll);

        if (_scrollY != _targetScrollY)
        {
            // Starting only when stopped avoids restarting the tick interval on every notch.
            if (!_scrollTimer.Enabled)
            {
                _scrollTimer.Start();
            }
        }
    }

    // 递归为所有生成的内部应用卡片控件注册滚轮事件
    private void HookMouseWheel(Control ctrl)
    {
        // Removing before adding keeps exactly one subscription per control. Re-hooking the canvas
        // after each filter therefore does not make one notch scroll several steps.
        ctrl.MouseWheel -= OnMouseWheel;
        ctrl.MouseWheel += OnMouseWheel;
        foreach (Control child in ctrl.Controls)
        {
            HookMouseWheel(child);
        }
    }

    // 平滑动画Timer（Lerp阻尼计算）
    private void ScrollTimer_Tick(object? sender, EventArgs e)
    {
        // The range is recomputed on each tick because FilterApps may have changed the canvas
        // height since the target was set.
        int maxScroll = Math.Max(0, _gridCanvas.Height - _gridContainer.ClientSize.Height);
        _targetScrollY = Math.Clamp(_targetScrollY, 0, maxScroll);

        int diff = _targetScrollY - _scrollY;
        // Within 2 pixels, the offset snaps to the target and the timer stops, ending the
        // animation.
        if (Math.Abs(diff) <= 2)
        {
            _scrollY = _targetScrollY;
            _gridCanvas.Top = -_scrollY;
            _gridContainer.Invalidate();
            _scrollTimer.Stop();
            return;
        }

        // Each tick covers a third of the remaining distance, so movement starts fast and slows.
        // Going from 0 to 216: 72, 120, 152, 173, 187, 196, 202, 206, 209, 211, 212, 213, 214,
        // then a snap to 216 on tick 14.
        int move = diff / 3; // 阻尼缓动系数
        if (move == 0) move = diff > 0 ? 1 : -1;
        _scrollY += move;

        // Moving the canvas rather than redrawing cards scrolls all children as one block; the
        // container repaint then draws the thumb at its new position.
        _gridCanvas.Top = -_scrollY;
        _gridContainer.Invalidate();
    }

    /// <summary>
    /// Draws the scroll thumb and stores its rectangle for hit testing. When there is no overflow,
    /// nothing is drawn and _thumbRect keeps its last value.
    /// </summary>
    private void GridContainer_Paint(object? sender, PaintEventArgs e)
    {
        int maxScroll = Math.Max(0, _gridCanvas.Height - _gridContainer.ClientSize.Height);
        if (maxScroll <= 0) return;

        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The track leaves 8 pixels at the top and bottom. With a 300-pixel viewport and a
        // 900-pixel canvas: trackH 284, ratio 1/3, thumbH 94, maxScroll 600; at _scrollY 300 the
        // thumb top is 8 + 0.5 × 190 = 103.
        int trackH = _gridContainer.ClientSize.Height - 16;
        float viewportRatio = (float)_gridContainer.ClientSize.Height / _gridCanvas.Height;
        // The 36-pixel minimum keeps the thumb large enough to grab in very long lists.
        int thumbH = Math.Max(36, (int)(trackH * viewportRatio));
        float scrollRatio = (float)_scrollY / maxScroll;
        int maxThumbTop = trackH - thumbH;
        int thumbTop = 8 + (int)(scrollRatio * maxThumbTop);

        // The thumb is 4 pixels wide and 8 pixels in from the right edge; MouseDown and MouseMove
        // test against this rectangle as last painted.
        _thumbRect = new Rectangle(_gridContainer.ClientSize.Width - 8, thumbTop, 4, thumbH);
        using var path = ZenithGlassRenderer.CreateRoundedPath(_thumbRect, 2);

        // 沿用系统拖拽或鼠标悬停时变亮的霓虹青色
        using var brush = new SolidBrush((_isDraggingThumb || _thumbHovered) ? Color.FromArgb(220, 0, 230, 255) : Color.FromArgb(140, 0, 212, 255));
        g.FillPath(brush, path);
    }

    // 将画布坐标换算为容器坐标
    private MouseEventArgs ToContainerArgs(MouseEventArgs e)
    {
        // Canvas Top is negative when scrolled, so adding it maps canvas points into the viewport.
        // At _scrollY 120, a press at canvas y 400 becomes container y 280.
        return new MouseEventArgs(e.Button, e.Clicks, e.X + _gridCanvas.Left, e.Y + _gridCanvas.Top, e.Delta);
    }

    // 卷轴条鼠标交互
    private void GridContainer_MouseDown(object? sender, MouseEventArgs e)
    {
        int maxScroll = Math.Max(0, _gridCanvas.Height - _gridContainer.ClientSize.Height);
        // Only presses on the painted thumb start a drag; all other presses are ignored here.
        if (maxScroll > 0 && _thumbRect.Contains(e.Location))
        {
            _isDraggingThumb = true;
            _dragStartY = e.Y;
            _dragStartScrollY = _scrollY;
            // Capturing on the container keeps move and up events coming to it even after the
            // pointer leaves the thumb or the window.
            _gridContainer.Capture = true;
            _scrollTimer.Stop(); // 拖拽中关闭延迟补偿
        }
    }

    /// <summary>
    /// While dragging, converts thumb travel into a content offset applied at once, with no easing;
    /// otherwise it only updates the hover highlight.
    /// </summary>
    private void GridContainer_MouseMove(object? sender, MouseEventArgs e)
    {
        int maxScroll = Math.Max(0, _gridCanvas.Height - _gridContainer.ClientSize.Height);
        if (_isDraggingThumb && maxScroll > 0)
        {
            int trackH = _gridContainer.ClientSize.Height - 16;
            int thumbH = _thumbRect.Height;
            // The floor of 1 prevents division by zero when the thumb fills the whole track.
            int maxThumbTop = Math.Max(1, trackH - thumbH);

            int deltaY = e.Y - _dragStartY;
            // Thumb travel is scaled by maxScroll / maxThumbTop. With maxThumbTop 190 and
            // maxScroll 600, dragging 95 pixels down adds 300 to the starting offset.
            float ratio = (float)deltaY / maxThumbTop;

            _scrollY = Math.Clamp(_dragStartScrollY + (int)(ratio * maxScroll), 0, maxScroll);
            // The target is pinned to the dragged offset, so a later wheel step starts from here
            // instead of an older target.
            _targetScrollY = _scrollY;
            _gridCanvas.Top = -_scrollY;
            _gridContainer.Invalidate();
        }
        else
        {
            if (maxScroll > 0)
            {
                bool nowHover = _thumbRect.Contains(e.Location);
                if (nowHover != _thumbHovered)
                {
                    _thumbHovered = nowHover;
                    _gridContainer.Invalidate();
                }
            }
        }
    }

    /// <summary>
    /// Ends a drag, releases capture and repaints so the thumb loses its drag highlight.
    /// </summary>
    private void GridContainer_MouseUp(object? sender, MouseEventArgs e)
    {
        if (_isDraggingThumb)
        {
            _isDraggingThumb = false;
            _gridContainer.Capture = false;
            _gridContainer.Invalidate();
        }
    }

    /// <summary>
    /// Picks an executable or shortcut file and reports it as an Application, named after the file
    /// without its extension: "C:\Tools\Foo.lnk" becomes "Foo". Cancelling leaves the window open.
    /// </summary>
    private void BrowseExe()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "可执行程序 (*.exe;*.lnk)|*.exe;*.lnk|全部文件 (*.*)|*.*"
        };
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            var name = Path.GetFileNameWithoutExtension(dialog.FileName);
            _onSelected(dialog.FileName, name, QuickKeyTargetType.Application, "");
            Close();
        }
    }

    /// <summary>
    /// Builds a form for a manually entered target: action-type radios, display name, target with a
    /// browse button, free-form arguments and a paste-and-split helper. Its save button validates
    /// according to the selected type before reporting the result.
    /// </summary>
    private void ShowCustomCommandPanel()
    {
        var pnl = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(24, 20, 24, 20) };
        // y is a running layout cursor; each row advances it by that row's height, so controls
        // stack top to bottom.
        int y = 4;

        var lblType = new Label { Text = "启动动作类型", ForeColor = Color.FromArgb(200, 210, 225), Font = ZenithFontManager.Create(9.5f, FontStyle.Bold), AutoSize = true, Location = new Point(20, y) };
        pnl.Controls.Add(lblType);
        y += 28;

        // All four radios share pnl as their parent, so WinForms keeps at most one of them
        // checked.
        var rbApp = new RadioButton { Text = "应用 + 参数", ForeColor = Color.White, Location = new Point(24, y), AutoSize = true, Checked = true };
        var rbUrl = new RadioButton { Text = "默认浏览器网址", ForeColor = Color.White, Location = new Point(146, y), AutoSize = true };
        var rbFolder = new RadioButton { Text = "文件夹", ForeColor = Color.White, Location = new Point(292, y), AutoSize = true };
        var rbCmd = new RadioButton { Text = "命令行", ForeColor = Color.White, Location = new Point(380, y), AutoSize = true };
        pnl.Controls.Add(rbApp);
        pnl.Controls.Add(rbCmd);
        pnl.Controls.Add(rbUrl);
        pnl.Controls.Add(rbFolder);
        y += 36;

        // 显示名称 (不需要预览)
        var lblName = new Label { Text = "显示名称：", ForeColor = Color.FromArgb(170, 180, 195), Location = new Point(20, y), AutoSize = true };
        pnl.Controls.Add(lblName);
        y += 24;
        var txtName = new TextBox { Location = new Point(24, y), Width = 500, Font = ZenithFontManager.Create(9.5f), BackColor = ZenithUiPalette.Surface, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "例如：直播中控台 · Profile 11" };
        pnl.Controls.Add(txtName);
        y += 36;

        // 启动目标并排浏览按钮
        var lblTarget = new Label
        {
            Text = "程序路径 / 网址 / 文件夹 / 命令",
            ForeColor = Color.FromArgb(180, 210, 235),
            Location = new Point(20, y),
            AutoSize = true
        };
        pnl.Controls.Add(lblTarget);
        y += 24;

        var txtTarget = new TextBox
        {
            Location = new Point(24, y),
            Width = 420,
            Font = ZenithFontManager.Create(9.5f),
            BackColor = ZenithUiPalette.Surface,
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            PlaceholderText = "例如：C:\\Program Files\\Google\\Chrome\\Application\\chrome.exe"
        };
        pnl.Controls.Add(txtTarget);

        var btnBrowse = new Button
        {
            Text = "📁 浏览…",
            Location = new Point(452, y - 2),
            Size = new Size(72, 28),
            BackColor = ZenithUiPalette.GlassCardBg,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = ZenithFontManager.Create(8.5f, FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        btnBrowse.FlatAppearance.BorderSize = 1;
        btnBrowse.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder;
        btnBrowse.MouseEnter += (a, b) => { btnBrowse.BackColor = ZenithUiPalette.GlassCardHover; btnBrowse.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorderHover; };
        btnBrowse.MouseLeave += (a, b) => { btnBrowse.BackColor = ZenithUiPalette.GlassCardBg; btnBrowse.FlatAppearance.BorderColor = ZenithUiPalette.GlassBorder; };
        btnBrowse.Click += (s, e) =>
        {
            // The dialog follows the selected action: a folder picker for Folder and a file picker
            // otherwise, though the button is visible only for App and Folder.
            if (rbFolder.Checked)
            {
                using var fd = new FolderBrowserDialog();
                if (fd.ShowDialog() == DialogResult.OK)
                {
                    txtTarget.Text = fd.SelectedPath;
                    // The name box is filled only when it is empty, so a name the user already
                    // typed survives browsing.
                    if (string.IsNullOrEmpty(txtName.Text))
                    {
                        txtName.Text = Path.GetFileName(fd.SelectedPath);
                    }
                }
            }
            else
            {
                using var fd = new OpenFileDialog
                {
                    Filter = "可执行程序 (*.exe;*.bat;*.cmd;*.ps1)|*.exe;*.bat;*.cmd;*.ps1|全部文件 (*.*)|*.*"
                };
                if (fd.ShowDialog() == DialogResult.OK)
                {
                    txtTarget.Text = fd.FileName;
                    if (string.IsNullOrEmpty(txtName.Text))
                    {
                        txtName.Text = Path.GetFileNameWithoutExtension(fd.FileName);
                    }
                }
            }
        };
        pnl.Controls.Add(btnBrowse);
        y += 38;

        // 独立参数输入框，URL、引号和空格都按数据保存
        var lblArgs = new Label { Text = "启动参数（独立填写，URL 中的 & 会完整保留）", ForeColor = Color.FromArgb(180, 210, 235), Location = new Point(20, y), AutoSize = true };
        pnl.Controls.Add(lblArgs);
        y += 23;
        var txtArgs = new TextBox { Location = new Point(24, y), Width = 500, Height = 48, Multiline = true, Font = ZenithFontManager.Create(8.5f), BackColor = ZenithUiPalette.Surface, ForeColor = Color.FromArgb(225, 240, 255), BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "--profile-directory=\"Profile 11\" --ignore-profile-directory-if-not-exists \"https://...\"" };
        pnl.Controls.Add(txtArgs);
        y += 57;

        // 从剪贴板提取完整启动命令（应用/命令模式）
        var btnPasteParse = new Button
        {
            Text = "📋 粘贴整条命令并智能拆分",
            Location = new Point(24, y),
            Size = new Size(198, 30),
            BackColor = Color.FromArgb(32, 64, 110),
            ForeColor = Color.FromArgb(0, 220, 255),
            Font = ZenithFontManager.Create(8.5f, FontStyle.Bold),
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand
        };
        btnPasteParse.FlatAppearance.BorderSize = 1;
        btnPasteParse.FlatAppearance.BorderColor = Color.FromArgb(0, 180, 255);

        var lblValidation = new Label
        {
            Location = new Point(234, y + 5),
            Size = new Size(290, 22),
            ForeColor = Color.FromArgb(128, 225, 190),
            Text = "路径与参数将分别保存"
        };

        // Splits the clipboard text with SplitExecutableAndArguments and fills the target and
        // arguments. A clipboard without text, or text whose executable part is blank, leaves
        // every field unchanged.
        btnPasteParse.Click += (s, e) =>
        {
            if (Clipboard.ContainsText())
            {
                string cmd = Clipboard.GetText();
                var (exe, args) = SplitExecutableAndArguments(cmd);
                
                if (!string.IsNullOrWhiteSpace(exe))
                {
                    txtTarget.Text = exe;
                    txtArgs.Text = args;
                    
                    // Checking App fires ToggleInputs, which resets the status text; that is why
                    // the validation message is written after this line.
                    rbApp.Checked = true;
                    
                    if (string.IsNullOrWhiteSpace(txtName.Text))
                    {
                        txtName.Text = Path.GetFileNameWithoutExtension(exe);
                    }
                    // The hint depends on whether the split path exists as a file: green
                    // confirmation if it does, otherwise an amber prompt to check the path.
                    var validation = File.Exists(exe) ? "已识别程序与启动参数" : "已拆分；请检查程序路径";
                    lblValidation.Text = validation;
                    lblValidation.ForeColor = File.Exists(exe) ? Color.FromArgb(128, 225, 190) : Color.FromArgb(255, 200, 110);
                }
            }
        };
        pnl.Controls.Add(btnPasteParse);
        pnl.Controls.Add(lblValidation);
        y += 42;

        // Adjusts labels, placeholders and which inputs are usable for the checked action. Browse
        // shows for App and Folder; the argument box and paste helper are active for App and
        // Command only.
        void ToggleInputs()
        {
            bool isApp = rbApp.Checked;
            bool isFolder = rbFolder.Checked;
            bool isUrl = rbUrl.Checked;
            bool isCmd = rbCmd.Checked;

            lblTarget.Text = isApp ? "应用程序路径" : (isFolder ? "文件夹路径" : (isUrl ? "网站网址" : "启动命令"));
            txtTarget.PlaceholderText = isApp ? "例如：C:\\Program Files\\App\\App.exe" : (isFolder ? "例如：D:\\工作资料" : (isUrl ? "例如：https://example.com" : "例如：powershell.exe"));

            btnBrowse.Visible = isApp || isFolder;
            lblArgs.Enabled = isApp || isCmd;
            txtArgs.Enabled = isApp || isCmd;
            btnPasteParse.Visible = isApp || isCmd;
            lblValidation.Text = isUrl ? "使用默认浏览器打开" : (isFolder ? "打开所选文件夹" : "路径与参数将分别保存");
        }

        // Prefills from the item being edited. BrowserWebsite items open under the App radio; a
        // type that no radio matches leaves all four unchecked, and saving then treats it as
        // Application.
        if (_existingItem != null)
        {
            txtName.Text = _existingItem.DisplayName;
            txtTarget.Text = _existingItem.TargetPath;
            txtArgs.Text = _existingItem.CustomArgs;
            rbApp.Checked = _existingItem.TargetType == QuickKeyTargetType.Application || _existingItem.TargetType == QuickKeyTargetType.BrowserWebsite;
            rbUrl.Checked = _existingItem.TargetType == QuickKeyTargetType.Url;
            rbFolder.Checked = _existingItem.TargetType == QuickKeyTargetType.Folder;
            rbCmd.Checked = _existingItem.TargetType == QuickKeyTargetType.Command;
        }

        // Handlers are attached after the prefill so it does not trigger them. Each reacts only to
        // the radio that became checked, so one switch runs ToggleInputs once, not twice.
        rbApp.CheckedChanged += (s, e) => { if (rbApp.Checked) ToggleInputs(); };
        rbFolder.CheckedChanged += (s, e) => { if (rbFolder.Checked) ToggleInputs(); };
        rbUrl.CheckedChanged += (s, e) => { if (rbUrl.Checked) ToggleInputs(); };
        rbCmd.CheckedChanged += (s, e) => { if (rbCmd.Checked) ToggleInputs(); };

        // This explicit call brings labels and inputs in line with whichever radio the prefill
        // left checked.
        ToggleInputs();

        // 配置保存按钮
        var btnSave = new Button { Text = "保存启动动作", Location = new Point(24, y), Size = new Size(180, 36), BackColor = ZenithUiPalette.Accent, ForeColor = ZenithUiPalette.Window, Font = ZenithFontManager.Create(10f, FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        btnSave.FlatAppearance.BorderSize = 0;
        // Validates in order: target not empty, then file existence for App, folder existence for
        // Folder, and URL shape for Url. The first failure shows a red message, focuses the target
        // box and keeps the window open.
        btnSave.Click += (s, e) =>
        {
            string target = txtTarget.Text.Trim();
            string name = txtName.Text.Trim();

            if (string.IsNullOrEmpty(target))
            {
                lblValidation.Text = "请填写启动目标";
                lblValidation.ForeColor = Color.FromArgb(255, 135, 135);
                txtTarget.Focus();
                return;
            }

            var type = QuickKeyTargetType.Application;
            // The radio state decides the type; Application is the default when none of the other
            // radios is checked.
            if (rbUrl.Checked) type = QuickKeyTargetType.Url;
            else if (rbFolder.Checked) type = QuickKeyTargetType.Folder;
            else if (rbCmd.Checked) type = QuickKeyTargetType.Command;

            // Command targets get no existence check, so a bare name such as "powershell.exe"
            // passes.
            if (type == QuickKeyTargetType.Application && !File.Exists(target))
            {
                lblValidation.Text = "程序路径不存在，请重新选择";
                lblValidation.ForeColor = Color.FromArgb(255, 135, 135);
                txtTarget.Focus();
                return;
            }

            if (type == QuickKeyTargetType.Folder && !Directory.Exists(target))
            {
                lblValidation.Text = "文件夹不存在，请重新选择";
                lblValidation.ForeColor = Color.FromArgb(255, 135, 135);
                txtTarget.Focus();
                return;
            }

            if (type == QuickKeyTargetType.Url)
            {
                string normalizedUrl = target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                    || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                                    ? target
                                    : "https://" + target;
                if (!Uri.TryCreate(normalizedUrl, UriKind.Absolute, out _))
                {
                    lblValidation.Text = "请输入有效网址";
                    lblValidation.ForeColor = Color.FromArgb(255, 135, 135);
                    txtTarget.Focus();
                    return;
                }
            }

            // A blank name is derived from the target: the URL host ("example.com/a" gives
            // "example.com"), the last folder name, the executable name without its extension, or
            // the raw command text.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = type switch
                {
                    QuickKeyTargetType.Url => Uri.TryCreate(target.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? target : "https://" + target, UriKind.Absolute, out var uri) ? uri.Host : target,
                    QuickKeyTargetType.Folder => Path.GetFileName(target.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                    QuickKeyTargetType.Application => Path.GetFileNameWithoutExtension(target),
                    _ => target
                };
            }

            // Arguments are trimmed and passed for every type, including types whose argument box
            // is disabled.
            _onSelected(target, name, type, txtArgs.Text.Trim());
            Close();
        };
        pnl.Controls.Add(btnSave);

        _pnlBody.Controls.Add(pnl);
    }

    /// <summary>
    /// Splits a pasted command line into executable and argument text, trying three rules in turn.
    /// A quoted start: "\"C:\Program Files\A\a.exe\" -x" gives C:\Program Files\A\a.exe and -x.
    /// Otherwise, the first ".exe" ends the path: "chrome.exe --profile url" gives chrome.exe and
    /// "--profile url". Otherwise, the first space splits: "notepad a.txt" gives notepad and a.txt.
    /// Null or empty input gives two empty strings.
    /// </summary>
    internal static (string executable, string arguments) SplitExecutableAndArguments(string commandLine)
    {
        string trimmed = (commandLine ?? string.Empty).Trim();
        if (trimmed.Length == 0) return (string.Empty, string.Empty);

        // 支持引号包裹完整 EXE 路径，避免 "Program Files" 被误切成 "Program"。
        if (trimmed[0] == '"')
        {
            int closingQuote = trimmed.IndexOf('"', 1);
            // An empty quote pair, or an opening quote with no closing one, fails this test and
            // falls through to the other rules.
            if (closingQuote > 1)
            {
                return (trimmed.Substring(1, closingQuote - 1), trimmed[(closingQuote + 1)..].Trim());
            }
        }

        // 对 chrome.exe --profile url 这类无引号命令，以 .exe 为应用与参数的自然分界。
        int exeIndex = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIndex >= 0)
        {
            // Moves past ".exe" so the executable keeps its extension, since the slice below ends
            // at this index.
            exeIndex += 4;
            var args = trimmed[exeIndex..].Trim();
            // A quote right after .exe, as in C:\a.exe" -x, is dropped, so the arguments become -x
            // and Trim('"') tidies the path side.
            if (args.StartsWith('"')) args = args[1..].TrimStart();
            return (trimmed[..exeIndex].Trim().Trim('"'), args);
        }

        int firstSpace = trimmed.IndexOf(' ');
        // After Trim the text cannot start with a space, so firstSpace > 0 whenever any space
        // exists; with no space, the whole text is the executable.
        return firstSpace > 0
            ? (trimmed[..firstSpace].Trim('"'), trimmed[(firstSpace + 1)..].Trim())
            : (trimmed.Trim('"'), string.Empty);
    }

    /// <summary>
    /// Produces the label shown on an app card. A usable FileDescription from the target executable
    /// wins; otherwise shortcut-name noise is stripped, so "Foo - 副本 (2)" becomes "Foo" and
    /// "Bar.exe (3)" becomes "Bar". If stripping leaves nothing, the raw name is returned
    /// untrimmed.
    /// </summary>
    internal static string CleanAppDisplayName(string rawName, string? targetExe = null)
    {
        string cleaned = rawName ?? "";

        // 尝试读取程序自带的文件描述(最准确,且天然去掉版本后缀)
        if (!string.IsNullOrWhiteSpace(targetExe) && File.Exists(targetExe))
        {
            // Reading version info can throw on unreadable files; any error simply falls back to
            // cleaning the name.
            try
            {
                var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(targetExe);
                string fileDesc = vi.FileDescription?.Trim() ?? "";
                // A description is rejected when it is shorter than 2 or longer than 32
                // characters, mentions .exe, or is one of the generic words Application, Launcher
                // or Setup.
                if (!string.IsNullOrWhiteSpace(fileDesc)
                    && fileDesc.Length >= 2 && fileDesc.Length <= 32
                    && !fileDesc.Contains(".exe", StringComparison.OrdinalIgnoreCase)
                    && !fileDesc.Equals("Application", StringComparison.OrdinalIgnoreCase)
                    && !fileDesc.Equals("Launcher", StringComparison.OrdinalIgnoreCase)
                    && !fileDesc.Equals("Setup", StringComparison.OrdinalIgnoreCase))
                {
                    return fileDesc;
                }
            }
            catch { }
        }

        // 去除" (2)"、" (3)"等快捷方式冲突序号后缀
        cleaned = Regex.Replace(cleaned, @"\s*\(\d+\)$", "");
        
        // 去除" - 副本"后缀(支持配合序号的组合形式)
        cleaned = Regex.Replace(cleaned, @"\s*-\s*副本(\s*\(\d+\))?$", "");
        
        // 去除末尾的".exe"(英文不区分大小写)
        if (cleaned.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            // The range slice removes exactly the four characters of the extension.
            cleaned = cleaned[..^4];
        }
        
        // 再次处理末尾的" (2)"、" (3)"等
        cleaned = Regex.Replace(cleaned, @"\s*\(\d+\)$", "");
        
        return string.IsNullOrWhiteSpace(cleaned) ? rawName ?? "" : cleaned.Trim();
    }

    /// <summary>
    /// Shared highlight styling for tab buttons; a null button is ignored.
    /// </summary>
    internal static void SetButtonState(Button? button, bool active)
    {
        if (button == null)
        {
            return;
        }

        button.ForeColor = active ? Color.White : Color.FromArgb(170, 205, 235);
        button.BackColor = active ? Color.FromArgb(60, 0, 180, 255) : Color.Transparent;
    }

    /// <summary>
    /// Scans the desktop and Start menu shortcut folders, deduplicates, sorts and caches the
    /// result, then shows it through FilterApps. It runs synchronously on the calling thread. When
    /// the static cache exists, no disk access happens at all.
    /// </summary>
    private void LoadInstalledAppsAsync()
    {
        if (s_cachedApps != null)
        {
            _allApps = s_cachedApps;
            FilterApps("");
            return;
        }

        var appList = new List<AppEntry>();
        // Holds both kinds of key, target paths and cleaned names, case-insensitively, across all
        // four scanned folders.
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void ScanDirectory(string dir)
        {
            // Missing folders are skipped. An exception during enumeration is caught outside the
            // loop, so it ends the scan of that folder but keeps the entries already collected.
            if (!Directory.Exists(dir)) return;
            try
            {
                foreach (var file in Directory.EnumerateFiles(dir, "*.lnk", SearchOption.AllDirectories))
                {
                    string rawName = Path.GetFileNameWithoutExtension(file);
                    // Shortcuts whose names contain uninstall, help, documentation or readme words
                    // are skipped before any target resolution.
                    if (rawName.Contains("Uninstall", StringComparison.OrdinalIgnoreCase) 
                        || rawName.Contains("卸载") 
                        || rawName.Contains("Help", StringComparison.OrdinalIgnoreCase) 
                        || rawName.Contains("Documentation", StringComparison.OrdinalIgnoreCase)
                        || rawName.Contains("ReadMe", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Resolves the .lnk to its target, so its description can be read and
                    // duplicates can be detected by executable path.
                    string targetExe = PrireNorHotKeyManager.ResolveShortcutTarget(file);
                    string cleanName = CleanAppDisplayName(rawName, targetExe);

                    // 优先用EXE路径作为去重键(同EXE的多个快捷方式只留一个),
                    // 没有EXE信息的回退到"清洗后的显示名"去重
                    string dedupKey = !string.IsNullOrEmpty(targetExe) && targetExe!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        ? targetExe.ToLowerInvariant()
                        : cleanName.ToLowerInvariant();

                    // An entry is dropped if either its key or its cleaned name was already seen.
                    // Two shortcuts to different executables with the same label therefore yield
                    // one card, and the first folder scanned wins.
                    if (seenKeys.Contains(dedupKey)) continue;
                    if (seenKeys.Contains(cleanName.ToLowerInvariant())) continue;

                    seenKeys.Add(dedupKey);
                    seenKeys.Add(cleanName.ToLowerInvariant());
                    appList.Add(new AppEntry(cleanName, file));
                }
            }
            catch { }
        }

        // 桌面快捷方式路径
        string pubDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string comDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        string userStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
        string comStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);

        // Scan order sets precedence among duplicates: user desktop, shared desktop, user Start
        // menu Programs, then shared Start menu Programs.
        ScanDirectory(pubDesktop);
        ScanDirectory(comDesktop);
        ScanDirectory(Path.Combine(userStartMenu, "Programs"));
        ScanDirectory(Path.Combine(comStartMenu, "Programs"));

        // Sorted by display name using the current culture and ignoring case, so the grid is
        // alphabetical regardless of scan order.
        appList = appList.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        // The cached list and _allApps are the same object; FilterApps only reads it.
        s_cachedApps = appList;
        _allApps = appList;

        FilterApps("");
    }

    /// <summary>
    /// Rebuilds the app grid for a keyword: resets scrolling, replaces all cards, sizes the canvas
    /// and rehooks wheel events. Matching is a case-insensitive substring test on the display name,
    /// and only the first 60 matches in sorted order get cards.
    /// </summary>
    private void FilterApps(string keyword)
    {
        // 重置滚动条状态
        _scrollTimer.Stop();
        // Scrolling goes back to the top because the new content can have a different height.
        _scrollY = 0;
        _targetScrollY = 0;
        _gridCanvas.Top = 0;

        // 暂停面板布局以避免大量控件实例化创建瞬间闪烁走样
        _gridCanvas.SuspendLayout();
        _gridCanvas.Controls.Clear();

        // A blank keyword shows all apps; Take(60) caps how many cards are created.
        var filtered = (string.IsNullOrWhiteSpace(keyword)
            ? _allApps
            : _allApps.Where(x => x.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)).ToList())
            .Take(60)
            .ToList();

        int columns = 5;
        int cardWidth = 100;
        int cardHeight = 106;
        int spacingX = 8;
        int spacingY = 8;
        // Centers the 532-pixel row (5 × 100 + 4 × 8) and leaves 10 pixels for the thumb. A
        // 556-pixel viewport gives (556 − 10 − 532) / 2 = 7; narrower views fall back to 4.
        int leftPad = Math.Max(4, (_gridContainer.ClientSize.Width - 10 - (columns * cardWidth + (columns - 1) * spacingX)) / 2);
        int startY = 6;

        // Ceiling division: 23 matches need (23 + 4) / 5 = 5 rows, which gives a canvas of 6 + 5 ×
        // 114 + 8 = 584 pixels.
        int rows = (filtered.Count + columns - 1) / columns;
        int actualCanvasHeight = startY + rows * (cardHeight + spacingY) + spacingY;
        // The canvas is never shorter than the container, so with few results maxScroll is 0 and
        // both the wheel and the thumb are inactive.
        _gridCanvas.Height = Math.Max(_gridContainer.Height, actualCanvasHeight);

        for (int i = 0; i < filtered.Count; i++)
        {
            int col = i % columns;
            int row = i / columns;
            int x = leftPad + col * (cardWidth + spacingX);
            int y = startY + row * (cardHeight + spacingY);

            var card = CreateAppCard(filtered[i]);
            card.Location = new Point(x, y);
            _gridCanvas.Controls.Add(card);
        }

        // 核心：递归挂载所有动态生成的子按钮卡片滚轮事件
        HookMouseWheel(_gridCanvas);

        // Resuming after all cards are added lays them out in one pass; the container repaint then
        // redraws or hides the thumb.
        _gridCanvas.ResumeLayout();
        _gridContainer.Invalidate();
    }

    /// <summary>
    /// Makes one owner-drawn card. The background, icon and name are all painted in the card's
    /// Paint handler, so the card has no child controls and a click anywhere on it selects the app.
    /// </summary>
    private Control CreateAppCard(AppEntry app)
    {
        int cardWidth = 100;
        int cardHeight = 106;

        // 预加载图标，减小绘制开销
        Image? iconImg = null;
        try
        {
            // The icon is loaded once here and reused by every repaint. When the extractor returns
            // null, the shell-associated icon is tried for existing files; any failure leaves the
            // card without an icon.
            iconImg = SystemIconExtractor.GetLargeIcon(app.Path, false);
            if (iconImg == null && File.Exists(app.Path))
            {
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(app.Path);
                if (icon != null)
                {
                    iconImg = icon.ToBitmap();
                }
            }
        }
        catch { }

        var card = new DoubleBufferedPanel
        {
            Size = new Size(cardWidth, cardHeight),
            BackColor = Color.Transparent,
            Cursor = Cursors.Hand
        };

        // Hover flag local to this card, captured by its paint and mouse handlers.
        bool isHover = false;
        card.Paint += (s, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;

            using var path = ZenithGlassRenderer.CreateRoundedPath(new Rectangle(0, 0, cardWidth - 1, cardHeight - 1), 8);
            Color fill = isHover ? ZenithUiPalette.GlassCardHover : ZenithUiPalette.GlassCardBg;
            Color border = isHover ? ZenithUiPalette.GlassBorderHover : ZenithUiPalette.GlassBorder;
            using var fillBrush = new SolidBrush(fill);
            using var borderPen = new Pen(border, 1f);
            g.FillPath(fillBrush, path);
            g.DrawPath(borderPen, path);
            using var sheen = new Pen(isHover ? Color.FromArgb(120, 255, 255, 255) : ZenithUiPalette.GlassSheen, 1f);
            g.DrawLine(sheen, 4, 1, cardWidth - 5, 1);

            // 绘制系统原生应用图标(42×42,居中顶部)
            if (iconImg != null)
            {
                int iconX = (cardWidth - 42) / 2;
                g.DrawImage(iconImg, new Rectangle(iconX, 10, 42, 42));
            }

            // 绘制底部紧凑小字超长省略号
            var textRect = new Rectangle(4, 56, cardWidth - 8, 44);
            using var font = ZenithFontManager.Create(8.5f);
            // Drawn word-wrapped in a 92 × 44 box, so a long name uses the available lines and
            // ends in an ellipsis.
            TextRenderer.DrawText(g, app.Name, font, textRect, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        };

        // Passes the shortcut file path itself as the target, not its resolved executable.
        Action selectAction = () =>
        {
            _onSelected(app.Path, app.Name, QuickKeyTargetType.Application, "");
            Close();
        };

        card.Click += (s, e) => selectAction();
        card.MouseEnter += (s, e) => { isHover = true; card.Invalidate(); };
        card.MouseLeave += (s, e) => { isHover = false; card.Invalidate(); };

        return card;
    }

    /// <summary>
    /// A display name plus the path of the shortcut file it was read from.
    /// </summary>
    private record AppEntry(string Name, string Path);
}
