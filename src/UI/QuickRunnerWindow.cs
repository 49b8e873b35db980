/*
 * A borderless, always-on-top launcher window. Text typed in the search box is debounced on a
 * threading timer, and TriggerSearch then merges built-in command entries, cached .lnk shortcuts
 * and EverythingSearchEngine hits into _results, which the nested ResultListControl paints and
 * hit-tests. The background search callbacks, the painter and ExecuteSelected lock the list itself
 * around their reads and rewrites. Enter, a double-click or the context menu run the selected row
 * through ExecuteSelected, which either dispatches an "action:" command to the host's events or
 * shell-executes the path. The header, tab strip and footer share one drag state, and the position
 * a drag leaves is reused by the next ShowRunner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI;

public class QuickRunnerWindow : Form
{
    /// <summary>
    /// Exposes the native handle and visibility to callers outside the form; reading Handle creates
    /// the window handle if it does not exist yet.
    /// </summary>
    public IntPtr Hwnd => Handle;
    public bool IsVisible => Visible;

    /// <summary>
    /// Native region calls used only by ApplyRoundedCorners to clip the borderless window to a
    /// rounded shape.
    /// </summary>
    [DllImport("gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
    private static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy);

    [DllImport("user32.dll", EntryPoint = "SetWindowRgn")]
    private static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

    [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
    private static extern bool DeleteObject(IntPtr hObject);

    private readonly TextBox _txtSearch;
    private readonly Panel _pnlTabs;
    private readonly ResultListControl _lstResults;
    private readonly Panel _pnlFooter;
    /// <summary>
    /// Current result rows, replaced wholesale by each search; the search callbacks, OnPaint and
    /// ExecuteSelected lock on this list object.
    /// </summary>
    private readonly List<RunnerResult> _results = new();

    // 状态机 (State Machine)
    private VelteRix.Prototype.Services.SearchCategory _selectedCategory = VelteRix.Prototype.Services.SearchCategory.All;
    /// <summary>
    /// Highlighted row in _results; the search callbacks keep it only while it is still in range
    /// and otherwise reset it to 0.
    /// </summary>
    private int _selectedIndex = 0;
    /// <summary>
    /// Position in CategoryHelper.AllCategories under the mouse, or -1; PnlTabs_MouseDown uses it
    /// to choose between switching category and starting a drag.
    /// </summary>
    private int _hoverTabIndex = -1;

    // 拖拽
    private bool _isDragging = false;
    /// <summary>
    /// Screen cursor position and window location captured at drag start; each move sets the
    /// location to the start location plus the cursor's screen delta.
    /// </summary>
    private Point _dragStartCursor;
    private Point _dragStartLocation;
    /// <summary>
    /// Set by every drag move; once non-null, ShowRunner restores this spot instead of the default
    /// centred position.
    /// </summary>
    private Point? _customLocation = null;

    // 绘制区
    private Rectangle _closeBtnRect;
    private Rectangle _dragGripRect;
    private bool _closeHovered = false;
    private readonly Panel _pnlHeader;

    // 防抖控制
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// One-shot timer that calls TriggerSearch on a thread-pool thread; every ScheduleSearch
    /// restarts its countdown.
    /// </summary>
    private System.Threading.Timer? _debounceTimer;
    /// <summary>
    /// Written by TextChanged on the UI thread and read by TriggerSearch on the timer thread, hence
    /// volatile.
    /// </summary>
    private volatile string _currentQueryText = "";
    // ==================================================
    // 启动缓存列表
    // ==================================================
    private static List<(string Name, string Path)>? s_cachedAppShortcuts = null;
    private static readonly object s_cacheLock = new object();
    // 硬系统命令集
    private static readonly List<RunnerResult> SystemCommandActions = new()
    {
        new RunnerResult("天才猫设置中心: 偏好设置与整理规则", "管理桌面自动整理规则、毛玻璃外观、开机自启、备份与快捷键", "action:open_settings", "设置", Color.FromArgb(0, 220, 160), false),
        new RunnerResult("切换模式: 综合办公工作区", "日常文件透视与行动待办", "action:switch_profile_general", "办公", Color.FromArgb(46, 204, 113), false),
        new RunnerResult("切换模式: 极客开发冲刺", "代码库、Git项目与终端联动", "action:switch_profile_dev", "开发", Color.FromArgb(52, 152, 219), false),
        new RunnerResult("切换模式: 财务与报表审计", "报表目录透视与审计任务", "action:switch_profile_finance", "审计", Color.FromArgb(241, 196, 15), false),
        new RunnerResult("本地AI: 一键分析桌面文件与待办", "智能扫描桌面并生成结构化洞察报告", "action:ai_summary", "AI", Color.FromArgb(155, 89, 182), false),
        new RunnerResult("桌面智能自洁: 自动归档与文件分类", "执行桌面自洁规则：清理垃圾缓存、沉淀滞留文件、分类文档与安装包", "action:clean_janitor", "自洁", Color.FromArgb(0, 220, 160), false),
        new RunnerResult("打开自洁冷归档仓库", "查看历月沉淀归档的历史文件", "action:open_archive", "冷仓", Color.FromArgb(127, 140, 141), false),
        new RunnerResult("查看自洁操作审计日志", "查看历史自动整理、沉淀归档与分流溯源日志", "action:open_audit_log", "日志", Color.FromArgb(52, 152, 219), false),
        new RunnerResult("查询本机局域网 IP", "获取本机所有网络适配器 IP 地址", "action:show_ip", "网络", Color.FromArgb(26, 188, 156), false),
        new RunnerResult("锁定计算机 (Lock Workstation)", "Windows 原生快速锁屏", "action:lock_pc", "锁屏", Color.FromArgb(231, 76, 60), false),
        new RunnerResult("Windows 官方计算器", "秒级打开系统计算器", "calc.exe", "计算", Color.FromArgb(52, 73, 94), false),
        new RunnerResult("记事本临时备忘", "创建临时纯文本", "notepad.exe", "便签", Color.FromArgb(149, 165, 166), false),
        new RunnerResult("PowerShell 终端", "快速启动原生控制台", "powershell.exe", "终端", Color.FromArgb(41, 128, 185), false)
    };

    /// <summary>
    /// Starts a one-time background shortcut scan and returns at once, so callers see
    /// s_cachedAppShortcuts as null until it completes. The unlocked check skips queuing a task
    /// when the cache exists, and the second check inside the lock stops a task queued meanwhile
    /// from scanning again.
    /// </summary>
    private static void EnsureAppShortcutsLoaded()
    {
        if (s_cachedAppShortcuts != null) return;

        Task.Run(() =>
        {
            lock (s_cacheLock)
            {
                if (s_cachedAppShortcuts != null) return;

                var list = new List<(string, string)>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Recursively collects .lnk files under one folder. An exception ends that
                // folder's scan without affecting the other folders, and entries already added
                // from it are kept.
                void Scan(string? dir)
                {
                    if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
                    try
                    {
                        foreach (var file in Directory.EnumerateFiles(dir, "*.lnk", SearchOption.AllDirectories))
                        {
                            string name = Path.GetFileNameWithoutExtension(file);
                            // Names containing uninstall, help or readme markers are skipped, so a
                            // shortcut called "Foo Uninstall" is never offered.
                            if (name.Contains("Uninstall", StringComparison.OrdinalIgnoreCase) ||
                                name.Contains("卸载") ||
                                name.Contains("Help", StringComparison.OrdinalIgnoreCase) ||
                                name.Contains("ReadMe", StringComparison.OrdinalIgnoreCase)) continue;

                            // First name wins: a shortcut with the same name on the user desktop
                            // and in the Start Menu keeps the desktop path, because Desktop is
                            // scanned first.
                            if (!seen.Add(name)) continue;
                            list.Add((name, file));
                        }
                    }
                    catch {}
                }

                Scan(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                Scan(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
                Scan(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu));
                Scan(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu));
                // Assigned only after all four folders are scanned, so readers outside the lock
                // never see a half-filled list.
                s_cachedAppShortcuts = list;
            }
        });
    }

    /// <summary>
    /// Raised from ExecuteSelected after the window has hidden; the host decides what each does.
    /// The profile event carries "general", "dev" or "finance".
    /// </summary>
    public event Action? OnAiSummaryRequested;
    public event Action? OnCleanJanitorRequested;
    public event Action<string>? OnProfileSwitchRequested;

    /// <summary>
    /// Builds the panels, wires their handlers and creates the debounce timer stopped (due time and
    /// period both Timeout.Infinite), so no search runs until ScheduleSearch is called.
    /// </summary>
    public QuickRunnerWindow()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        BackColor = Color.FromArgb(20, 21, 26);
        Size = new Size(740, 458);

        // 居中偏上面显示
        var sa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        Location = new Point((sa.Width - Width) / 2, sa.Top + 140);

        // 1. 顶栏搜索与图标
        _pnlHeader = new Panel
        {
            Dock = DockStyle.Top,
            Height = 54,
            BackColor = Color.FromArgb(26, 28, 35)
        };
        _pnlHeader.Paint += PnlHeader_Paint;
        _pnlHeader.MouseMove += PnlHeader_MouseMove;
        _pnlHeader.MouseDown += PnlHeader_MouseDown;
        _pnlHeader.MouseUp += PnlHeader_MouseUp;
        // Clears the close-box highlight when the pointer leaves the header without a MouseMove
        // that would have cleared it.
        _pnlHeader.MouseLeave += (s, e) =>
        {
            _closeHovered = false;
            _pnlHeader.Invalidate();
        };

        _txtSearch = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Color.FromArgb(26, 28, 35),
            ForeColor = Color.FromArgb(248, 250, 252),
            Font = ZenithFontManager.Create(13, FontStyle.Regular),
            Location = new Point(48, 14),
            Size = new Size(612, 26)
        };
        // Every keystroke restarts the 80 ms countdown, so typing "note" quickly issues one search
        // for the final text rather than four.
        _txtSearch.TextChanged += (s, e) =>
        {
            // The trimmed text is what gets searched, so a query of only spaces counts as empty.
            _currentQueryText = _txtSearch.Text.Trim();
            ScheduleSearch();
        };
        // Tab / Shift+Tab 是输入键，才能到 KeyDown 里切换分类
        _txtSearch.PreviewKeyDown += (s, e) => { if (e.KeyCode == Keys.Tab) e.IsInputKey = true; };
        _txtSearch.KeyDown += TxtSearch_KeyDown;
        _pnlHeader.Controls.Add(_txtSearch);

        // 2. 分类药丸 Pill
        _pnlTabs = new Panel
        {
            Dock = DockStyle.Top,
            Height = 36,
            BackColor = Color.FromArgb(22, 24, 30)
        };
        _pnlTabs.Paint += PnlTabs_Paint;
        _pnlTabs.MouseMove += PnlTabs_MouseMove;
        _pnlTabs.MouseLeave += (s, e) =>
        {
            _hoverTabIndex = -1;
            _pnlTabs.Invalidate();
        };
        _pnlTabs.MouseDown += PnlTabs_MouseDown;
        _pnlTabs.MouseUp += PnlTabs_MouseUp;

        // 3. 快捷帮助页脚
        _pnlFooter = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 30,
            BackColor = Color.FromArgb(18, 19, 24),
            Cursor = Cursors.SizeAll
        };
        _pnlFooter.Paint += PnlFooter_Paint;
        // Same drag protocol as the header and tab strip; capturing the mouse keeps MouseMove
        // arriving even when the pointer outruns the panel.
        _pnlFooter.MouseDown += (s, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                _isDragging = true;
                _dragStartCursor = Cursor.Position;
                _dragStartLocation = Location;
                _pnlFooter.Capture = true;
            }
        };
        _pnlFooter.MouseMove += (s, e) =>
        {
            if (_isDragging)
            {
                var current = Cursor.Position;
                // Uses the screen cursor rather than e.Location, which is relative to a panel that
                // moves with the window and would feed each move back into the next.
                Location = new Point(_dragStartLocation.X + (current.X - _dragStartCursor.X), _dragStartLocation.Y + (current.Y - _dragStartCursor.Y));
                _customLocation = Location;
            }
        };
        _pnlFooter.MouseUp += (s, e) =>
        {
            if (e.Button == MouseButtons.Left && _isDragging)
            {
                _isDragging = false;
                _pnlFooter.Capture = false;
            }
        };

        _lstResults = new ResultListControl(this)
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(20, 21, 26)
        };

        // Docking is laid out from the last-added control inward: the footer takes the bottom, the
        // header the top, the tabs the strip under the header, and the list fills what remains.
        Controls.Add(_lstResults);
        Controls.Add(_pnlTabs);
        Controls.Add(_pnlHeader);
        Controls.Add(_pnlFooter);

        // Losing activation hides the runner unless a drag is in progress.
        Deactivate += (s, e) =>
        {
            if (Visible && !_isDragging)
            {
                Hide();
            }
        };

        CreateControl();
        // Created after the controls exist; until this line ScheduleSearch's null-conditional call
        // does nothing.
        _debounceTimer = new System.Threading.Timer(_ => TriggerSearch(), null, Timeout.Infinite, Timeout.Infinite);
        // Takes effect only if a handle already exists; OnHandleCreated applies the region
        // whenever one is created.
        ApplyRoundedCorners();
        EnsureAppShortcutsLoaded();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyRoundedCorners();
    }

    /// <summary>
    /// Clips the window to a region with 14 px corner ellipses, sized Width + 1 by Height + 1;
    /// skipped while there is no handle.
    /// </summary>
    private void ApplyRoundedCorners()
    {
        if (IsHandleCreated)
        {
            IntPtr hRgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 14, 14);
            SetWindowRgn(Handle, hRgn, true);
            DeleteObject(hRgn);
        }
    }

    #region 呼出隐藏与定位
    /// <summary>
    /// Entry point for an external hotkey or tray action: hides a visible runner, otherwise shows
    /// and resets it.
    /// </summary>
    public void Toggle()
    {
        if (Visible) Hide();
        else ShowRunner();
    }

    /// <summary>
    /// Positions, shows and resets the runner, then requests an immediate search; with the query
    /// emptied this lists the default entries for All.
    /// </summary>
    public void ShowRunner()
    {
        if (_customLocation != null)
        {
            var screen = Screen.FromPoint(_customLocation.Value).WorkingArea;
            // Keeps a remembered position on the working area of the screen containing it.
            // Math.Max keeps the upper bound at or above the lower one, as Math.Clamp requires: a
            // 600 px wide area with the 740 px window gives max(left, left - 140) = left.
            int clampedX = Math.Clamp(_customLocation.Value.X, screen.Left, Math.Max(screen.Left, screen.Right - Width));
            int clampedY = Math.Clamp(_customLocation.Value.Y, screen.Top, Math.Max(screen.Top, screen.Bottom - Height));
            Location = new Point(clampedX, clampedY);
        }
        else
        {
            var sa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
            Location = new Point((sa.Width - Width) / 2, sa.Top + 140);
        }

        Show();
        BringToFront();

        // When the box held text, clearing it raises TextChanged and schedules an 80 ms search;
        // the ScheduleSearch(0) below restarts the same timer to fire at once, so only one search
        // runs.
        _txtSearch.Text = "";
        _selectedIndex = 0;
        _selectedCategory = SearchCategory.All;
        _txtSearch.Focus();
        ScheduleSearch(0);
    }
    #endregion

    #region 顶部栏 [ 拖放把手 + 搜索框 ]
    /// <summary>
    /// While dragging, moves the window; otherwise tracks hover over the close box, repainting only
    /// when that state flips, with a hand cursor over it and the move cursor elsewhere.
    /// </summary>
    private void PnlHeader_MouseMove(object? sender, MouseEventArgs e)
    {
        if (_isDragging)
        {
            var current = Cursor.Position;
            Location = new Point(_dragStartLocation.X + (current.X - _dragStartCursor.X), _dragStartLocation.Y + (current.Y - _dragStartCursor.Y));
            _customLocation = Location;
        }
        else
        {
            bool hover = _closeBtnRect.Contains(e.Location);
            if (hover != _closeHovered)
            {
                _closeHovered = hover;
                _pnlHeader.Invalidate();
            }
            _pnlHeader.Cursor = hover ? Cursors.Hand : Cursors.SizeAll;
        }
    }

    /// <summary>
    /// A left press on the close box hides the window; any other left press on the header begins a
    /// drag.
    /// </summary>
    private void PnlHeader_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            if (_closeBtnRect.Contains(e.Location))
            {
                Hide();
                return;
            }
            _isDragging = true;
            _dragStartCursor = Cursor.Position;
            _dragStartLocation = Location;
            _pnlHeader.Capture = true;
        }
    }

    private void PnlHeader_MouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && _isDragging)
        {
            _isDragging = false;
            _pnlHeader.Capture = false;
        }
    }

    /// <summary>
    /// Draws the search glyph, a dot grip and the close box, storing their rectangles from the
    /// current width so the hit tests match the drawing: at Width 740 the close box spans x 700 to
    /// 728.
    /// </summary>
    private void PnlHeader_Paint(object? sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using (var p = new Pen(Color.FromArgb(45, 255, 255, 255), 1))
        {
            g.DrawLine(p, 14, 0, Width - 14, 0);
        }

        using var scanPen = new Pen(Color.FromArgb(0, 220, 160), 2f);
        g.DrawEllipse(scanPen, 18, 17, 16, 16);
        g.DrawLine(scanPen, 30, 29, 38, 37);

        // The grip is only drawn; a press anywhere on the header outside the close box starts a
        // drag.
        _dragGripRect = new Rectangle(Width - 72, 13, 28, 28);
        int gx = _dragGripRect.X + 8;
        int gy = _dragGripRect.Y + 6;
        using var dotBrush = new SolidBrush(Color.FromArgb(90, 105, 125));
        // Two columns of three 3 px dots, 6 px apart in both directions.
        for (int i = 0; i < 3; i++)
        {
            g.FillEllipse(dotBrush, gx, gy + (i * 6), 3, 3);
            g.FillEllipse(dotBrush, gx + 6, gy + (i * 6), 3, 3);
        }

        _closeBtnRect = new Rectangle(Width - 40, 13, 28, 28);
        if (_closeHovered)
        {
            using var hoverBgBr = new SolidBrush(Color.FromArgb(60, 235, 75, 95));
            using var hoverBorderPen = new Pen(Color.FromArgb(150, 255, 80, 100), 1);
            FillRoundedRectangle(g, hoverBgBr, _closeBtnRect, 6);
            DrawRoundedRectangle(g, hoverBorderPen, _closeBtnRect, 6);
        }

        // The cross is drawn in a brighter red while hovered and in grey otherwise, 12 px each way
        // from an 8 px inset.
        using var xPen = new Pen(_closeHovered ? Color.FromArgb(255, 120, 140) : Color.FromArgb(130, 145, 165), 1.8f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };
        int xl = _closeBtnRect.X + 8;
        int xt = _closeBtnRect.Y + 8;
        g.DrawLine(xPen, xl, xt, xl + 12, xt + 12);
        g.DrawLine(xPen, xl + 12, xt, xl, xt + 12);

        using var pSep = new Pen(Color.FromArgb(36, 39, 50), 1);
        // Separator on y 53, the last pixel row of the 54 px header.
        g.DrawLine(pSep, 0, 53, Width, 53);
    }
    #endregion

    #region 分类药丸切换
    /// <summary>
    /// Lays tabs out from x 18, each 68 px wide with a 6 px gap, so tab i starts at 18 + 74 * i.
    /// PnlTabs_MouseMove repeats this arithmetic, so widths and gaps must change in both places.
    /// </summary>
    private void PnlTabs_Paint(object? sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var categories = CategoryHelper.AllCategories;

        int x = 18;
        using var fontTab = ZenithFontManager.Create(8.5f, FontStyle.Regular);
        using var fontTabSel = ZenithFontManager.Create(8.5f, FontStyle.Bold);
        using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        for (int i = 0; i < categories.Length; i++)
        {
            int w = 68;
            var rect = new Rectangle(x, 5, w, 26);

            // The selected tab is matched by category value, the hovered one by position.
            bool isSel = categories[i].cat == _selectedCategory;
            bool isHov = i == _hoverTabIndex;

            if (isSel)
            {
                using var selBr = new SolidBrush(Color.FromArgb(36, 40, 52));
                using var selBr2 = new Pen(Color.FromArgb(58, 64, 84), 1);
                using var selText = new SolidBrush(Color.FromArgb(255, 255, 255));
                FillRoundedRectangle(g, selBr, rect, 5);
                DrawRoundedRectangle(g, selBr2, rect, 5);
                g.DrawString(categories[i].name, fontTabSel, selText, rect, sf);

                using var underline = new SolidBrush(Color.FromArgb(0, 220, 160));
                // Accent underline on y 33, inset 16 px on each side, so 36 px wide under a 68 px
                // tab.
                g.FillRectangle(underline, x + 16, 33, w - 32, 2);
            }
            else
            {
                if (isHov)
                {
                    using var hovBr = new SolidBrush(Color.FromArgb(28, 31, 40));
                    FillRoundedRectangle(g, hovBr, rect, 5);
                }
                using var tabText = new SolidBrush(isHov ? Color.FromArgb(226, 232, 240) : Color.FromArgb(148, 163, 184));
                g.DrawString(categories[i].name, fontTab, tabText, rect, sf);
            }
            x += w + 6;
        }

        using var borderPen = new Pen(Color.FromArgb(30, 33, 42), 1);
        g.DrawLine(borderPen, 0, 35, Width, 35);
    }

    /// <summary>
    /// Runs the action on the UI thread: directly when already there, otherwise queued with
    /// BeginInvoke without waiting. The action is dropped when the form is disposed or has no
    /// handle yet, and an exception from BeginInvoke is swallowed.
    /// </summary>
    private void SafeInvoke(Action action)
    {
        if (IsDisposed) return;
        if (IsHandleCreated)
        {
            if (InvokeRequired)
            {
                try { BeginInvoke(action); }
                catch { /* target already disposed or closed */ }
            }
            else
            {
                action();
            }
        }
    }

    /// <summary>
    /// Hit test spans x from 18 + 74i to 86 + 74i and y 4 to 32, inclusive, around the 26 px tall
    /// drawn tab; the 5 px between tabs is a drag area.
    /// </summary>
    private void PnlTabs_MouseMove(object? sender, MouseEventArgs e)
    {
        if (_isDragging)
        {
            var current = Cursor.Position;
            Location = new Point(_dragStartLocation.X + (current.X - _dragStartCursor.X), _dragStartLocation.Y + (current.Y - _dragStartCursor.Y));
            _customLocation = Location;
            return;
        }

        var categories = CategoryHelper.AllCategories;
        int x = 18;
        int found = -1;
        for (int i = 0; i < categories.Length; i++)
        {
            int w = 68;
            if (e.X >= x && e.X <= x + w && e.Y >= 4 && e.Y <= 32)
            {
                found = i;
                break;
            }
            x += w + 6;
        }

        if (found != _hoverTabIndex)
        {
            _hoverTabIndex = found;
            _pnlTabs.Invalidate();
        }
        _pnlTabs.Cursor = (found >= 0) ? Cursors.Hand : Cursors.SizeAll;
    }

    /// <summary>
    /// Uses _hoverTabIndex from the preceding MouseMove instead of testing e.Location; a press away
    /// from every tab starts a drag. A category switch searches at once rather than after the
    /// debounce.
    /// </summary>
    private void PnlTabs_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            if (_hoverTabIndex >= 0)
            {
                var categories = CategoryHelper.AllCategories;
                // Guards against a stale hover index beyond the current category array.
                if (_hoverTabIndex < categories.Length)
                {
                    _selectedCategory = categories[_hoverTabIndex].cat;
                    _pnlTabs.Invalidate();
                    ScheduleSearch(0);
                }
            }
            else
            {
                _isDragging = true;
                _dragStartCursor = Cursor.Position;
                _dragStartLocation = Location;
                _pnlTabs.Capture = true;
            }
        }
    }

    private void PnlTabs_MouseUp(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left && _isDragging)
        {
            _isDragging = false;
            _pnlTabs.Capture = false;
        }
    }

    #endregion

    #region 页脚操作说明区
    /// <summary>
    /// Key hints advance a running x cursor: each cap is the key text width plus 8 px, at least 20
    /// px, then 5 px, the description, and 12 px before the next cap.
    /// </summary>
    private void PnlFooter_Paint(object? sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        using var pLn = new Pen(Color.FromArgb(32, 35, 46), 1);
        g.DrawLine(pLn, 0, 0, Width, 0);

        using var fontDesc = ZenithFontManager.Create(8f, FontStyle.Regular);
        using var fontKey = ZenithFontManager.Create(7.5f, FontStyle.Bold);
        using var sfCenter = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        int bx = 18;
        int by = 6;

        void DrawKeyCap(string key, string desc)
        {
            var size = g.MeasureString(key, fontKey);
            int bw = Math.Max(20, (int)size.Width + 8);
            var r = new Rectangle(bx, by, bw, 18);

            using var kBg = new SolidBrush(Color.FromArgb(26, 29, 38));
            using var kBd = new Pen(Color.FromArgb(48, 54, 70), 1);
            using var kTxt = new SolidBrush(Color.FromArgb(180, 195, 215));
            FillRoundedRectangle(g, kBg, r, 3);
            DrawRoundedRectangle(g, kBd, r, 3);
            g.DrawString(key, fontKey, kTxt, r, sfCenter);

            bx += bw + 5;

            using var dTxt = new SolidBrush(Color.FromArgb(120, 135, 155));
            g.DrawString(desc, fontDesc, dTxt, bx, by + 2);
            var sz = g.MeasureString(desc, fontDesc);
            bx += (int)sz.Width + 12;
        }

        DrawKeyCap("↑↓", "导航");
        DrawKeyCap("↵", "打开");
        DrawKeyCap("Tab", "分类");
        DrawKeyCap("Esc", "关闭");

        // Engine availability is queried on every repaint and picks one of two status texts and
        // colours, right-aligned 18 px from the panel edge.
        bool isEng = EverythingSearchEngine.IsEngineAvailable();
        string status = isEng ? "● Everything 毫秒极速索引就绪" : "○ 本地检索模式";
        using var sTxt = new SolidBrush(isEng ? Color.FromArgb(0, 220, 160) : Color.FromArgb(241, 196, 15));
        var mSize = g.MeasureString(status, fontDesc);
        g.DrawString(status, fontDesc, sTxt, Width - mSize.Width - 18, 8);
    }
    #endregion

    #region 物理键盘监听
    /// <summary>
    /// Handles navigation while focus stays in the search box; SuppressKeyPress keeps the handled
    /// key from also reaching the TextBox's own key handling.
    /// </summary>
    private void TxtSearch_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            Hide();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Tab)
        {
            // Shift+Tab steps backwards through the categories, Tab forwards.
            CycleCategory(e.Shift ? -1 : 1);
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Up)
        {
            if (_selectedIndex > 0)
            {
                _selectedIndex--;
                _lstResults.EnsureVisible(_selectedIndex);
                _lstResults.Invalidate();
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Down)
        {
            // Down stops at the last row; with an empty list Count - 1 is -1, so nothing moves.
            if (_selectedIndex < _results.Count - 1)
            {
                _selectedIndex++;
                _lstResults.EnsureVisible(_selectedIndex);
                _lstResults.Invalidate();
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.PageUp)
        {
            if (_selectedIndex > 0)
            {
                // PageUp and PageDown move five rows, clamped: from row 3 PageUp lands on 0, and
                // with 10 results PageDown from row 7 lands on 9.
                _selectedIndex = Math.Max(0, _selectedIndex - 5);
                _lstResults.EnsureVisible(_selectedIndex);
                _lstResults.Invalidate();
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.PageDown)
        {
            if (_selectedIndex < _results.Count - 1)
            {
                _selectedIndex = Math.Min(_results.Count - 1, _selectedIndex + 5);
                _lstResults.EnsureVisible(_selectedIndex);
                _lstResults.Invalidate();
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.Enter)
        {
            ExecuteSelected();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
    }

    /// <summary>
    /// Finds the current category's position, 0 if absent, and steps with wrap-around; adding
    /// Length before % keeps step -1 non-negative, e.g. with five categories at index 0, (0 - 1 +
    /// 5) % 5 = 4.
    /// </summary>
    private void CycleCategory(int step)
    {
        var categories = CategoryHelper.AllCategories;
        int currentIndex = 0;
        for (int i = 0; i < categories.Length; i++)
        {
            if (categories[i].cat == _selectedCategory)
            {
                currentIndex = i;
                break;
            }
        }
        int newIndex = (currentIndex + step + categories.Length) % categories.Length;
        _selectedCategory = categories[newIndex].cat;
        _pnlTabs.Invalidate();
        ScheduleSearch(0);
    }

    /// <summary>
    /// Restarts the one-shot timer; a delay of 0 fires right away, but on a thread-pool thread
    /// rather than synchronously.
    /// </summary>
    private void ScheduleSearch(int delayMs = 80)
    {
        _debounceTimer?.Change(delayMs, Timeout.Infinite);
    }
    #endregion

    #region Everything SDK 查询逻辑
    /// <summary>
    /// Runs on the timer thread. It cancels the previous query, snapshots query text and category,
    /// builds results inline for an empty query or inside Task.Run otherwise, and publishes them
    /// through SafeInvoke.
    /// </summary>
    private void TriggerSearch()
    {
        if (IsDisposed) return;

        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;
        string q = _currentQueryText;
        var cat = _selectedCategory;

        // Empty query: All lists the first eight built-in commands; any other category lists up to
        // eight top-level desktop entries that CategoryHelper assigns to it.
        if (string.IsNullOrWhiteSpace(q))
        {
            var initialList = new List<RunnerResult>();
            if (cat == SearchCategory.All)
            {
                initialList.AddRange(SystemCommandActions.Take(8));
            }
            else
            {
                try
                {
                    var desktop = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
                    foreach (var item in desktop.GetFileSystemInfos())
                    {
                        bool isDir = item.Attributes.HasFlag(FileAttributes.Directory);
                        if (CategoryHelper.MatchesCategory(item.FullName, isDir, cat))
                        {
                            var (_, label, color) = CategoryHelper.Classify(item.FullName, isDir);
                            // Size is whole kilobytes by integer division, so a 2047-byte file
                            // reads 1 KB and anything under 1024 bytes reads 0 KB.
                            initialList.Add(new RunnerResult(item.Name, $"{(isDir ? "文件夹" : $"{(isDir ? 0 : ((FileInfo)item).Length) / 1024} KB")} | {item.LastWriteTime:yyyy-MM-dd HH:mm} | {item.FullName}", item.FullName, label, color, true));
                            if (initialList.Count >= 8) break;
                        }
                    }
                }
                catch { }
            }

            SafeInvoke(() =>
            {
                lock (_results)
                {
                    _results.Clear();
                    _results.AddRange(initialList);
                    // Keeps the current row when it still exists; only an out-of-range selection
                    // falls back to 0.
                    if (_selectedIndex >= _results.Count) _selectedIndex = 0;
                }
                _lstResults.EnsureVisible(_selectedIndex);
                _lstResults.Invalidate();
            });
            return;
        }

        // Passing the token means a query superseded before the task starts never runs.
        Task.Run(async () =>
        {
            var filteredCmds = new List<RunnerResult>();
            if (cat == SearchCategory.All)
            {
                // Built-in commands join only under All: a case-insensitive substring of title or
                // subtitle matches, plus fixed keywords, so "mode" lists all three switch_profile
                // entries and "ip" the address lookup.
                filteredCmds = SystemCommandActions.Where(a =>
                {
                    if (a.Title.Contains(q, StringComparison.OrdinalIgnoreCase) || a.Subtitle.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
                    if (q.Equals("settings", StringComparison.OrdinalIgnoreCase) && a.ActionCmd == "action:open_settings") return true;
                    if (q.Equals("sz", StringComparison.OrdinalIgnoreCase) && a.ActionCmd == "action:open_settings") return true;
                    if (q.Equals("config", StringComparison.OrdinalIgnoreCase) && a.ActionCmd == "action:open_settings") return true;
                    if (q.Equals("ip", StringComparison.OrdinalIgnoreCase) && a.ActionCmd == "action:show_ip") return true;
                    if (q.Equals("lock", StringComparison.OrdinalIgnoreCase) && a.ActionCmd == "action:lock_pc") return true;
                    if (q.Equals("mode", StringComparison.OrdinalIgnoreCase) && a.ActionCmd.StartsWith("action:switch_profile")) return true;
                    return false;
                }).ToList();
            }

            var appResults = new List<RunnerResult>();
            if (cat == SearchCategory.All || cat == SearchCategory.Program)
            {
                // The first search may be what starts the shortcut scan; until it completes, no
                // shortcut rows appear.
                EnsureAppShortcutsLoaded();

                if (s_cachedAppShortcuts != null)
                {
                    foreach (var (name, path) in s_cachedAppShortcuts)
                    {
                        if (name.Contains(q, StringComparison.OrdinalIgnoreCase))
                        {
                            appResults.Add(new RunnerResult(name, $"应用程序 | {path}", path, "应用", Color.FromArgb(0, 220, 160), true));
                            // At most six shortcut rows, taken in cache order.
                            if (appResults.Count >= 6) break;
                        }
                    }
                }
            }

            // Asks for at most 12 indexed hits; the check after the await drops results from a
            // query replaced while waiting.
            var everythingItems = await EverythingSearchEngine.SearchAsync(q, cat, 12, token);
            if (token.IsCancellationRequested) return;

            var combined = new List<RunnerResult>();
            combined.AddRange(filteredCmds);
            combined.AddRange(appResults);

            foreach (var em in everythingItems)
            {
                // Skips hits whose path equals an ActionCmd already listed, case-insensitively, so
                // a shortcut found both in the cache and the index appears once.
                if (!combined.Any(c => string.Equals(c.ActionCmd, em.FullPath, StringComparison.OrdinalIgnoreCase)))
                {
                    string sub = $"{em.FormattedSize} | {em.FormattedTime} | {em.FullPath}";
                    combined.Add(new RunnerResult(em.FileName, sub, em.FullPath, em.BadgeText, em.BadgeColor, true));
                }
            }

            // With nothing found, the raw query becomes a runnable row; ExecuteSelected hands it
            // to the shell, so typing a program name and pressing Enter tries to start it.
            if (combined.Count == 0)
            {
                combined.Add(new RunnerResult($"运行命令: {q}", "按回车尝试在系统 Shell 中执行", q, "运行", Color.FromArgb(52, 152, 219), false));
            }

            SafeInvoke(() =>
            {
                lock (_results)
                {
                    _results.Clear();
                    _results.AddRange(combined);
                    if (_selectedIndex >= _results.Count) _selectedIndex = 0;
                }
                _lstResults.EnsureVisible(_selectedIndex);
                _lstResults.Invalidate();
            });
        }, token);
    }
    #endregion

    #region 内置执行动作
    /// <summary>
    /// Reads the selected row under the lock, hides the window, then acts. Values starting with
    /// "action:" go through the switch and never reach Process.Start, and one the switch does not
    /// list does nothing. Anything else is started with shell execution, so documents open in their
    /// associated program.
    /// </summary>
    private void ExecuteSelected()
    {
        RunnerResult? sel = null;
        lock (_results)
        {
            if (_selectedIndex >= 0 && _selectedIndex < _results.Count)
                sel = _results[_selectedIndex];
        }

        if (sel == null) return;
        Hide();

        string cmd = sel.ActionCmd;
        if (cmd.StartsWith("action:"))
        {
            switch (cmd)
            {
                case "action:open_settings":
                    WorkspaceManager.Current?.OpenSettingsCenter(1);
                    break;
                case "action:ai_summary":
                    OnAiSummaryRequested?.Invoke();
                    break;
                case "action:clean_janitor":
                    OnCleanJanitorRequested?.Invoke();
                    break;
                case "action:open_archive":
                    AutoJanitorEngine.OpenArchiveFolder();
                    break;
                case "action:open_audit_log":
                    AutoJanitorEngine.OpenAuditLog();
                    break;
                case "action:switch_profile_general":
                    OnProfileSwitchRequested?.Invoke("general");
                    break;
                case "action:switch_profile_dev":
                    OnProfileSwitchRequested?.Invoke("dev");
                    break;
                case "action:switch_profile_finance":
                    OnProfileSwitchRequested?.Invoke("finance");
                    break;
                case "action:lock_pc":
                    // The workstation lock is reached through rundll32 calling LockWorkStation in
                    // user32.
                    Process.Start(new ProcessStartInfo("rundll32.exe", "user32.dll,LockWorkStation") { UseShellExecute = true });
                    break;
                case "action:show_ip":
                    ShowLocalIp();
                    break;
            }
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(cmd) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failed launch is reported in a warning box instead of propagating to the key or
            // mouse handler.
            MessageBox.Show($"启动失败: {ex.Message}", "天才猫桌面", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Resolves the machine's own host name and lists only IPv4 addresses, one per line; if
    /// resolution throws, the exception is swallowed and no box appears.
    /// </summary>
    private void ShowLocalIp()
    {
        try
        {
            var hostEntry = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
            var ips = hostEntry.AddressList
                .Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(ip => ip.ToString());
            string result = string.Join("\n", ips);
            MessageBox.Show($"本机局域网 IP:\n\n{result}", "网络诊断", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch { }
    }
    #endregion

    #region 原生虚拟结果列表绘制控件
    /// <summary>
    /// Owner-drawn list over the parent's _results: it keeps only a scroll offset and hover row,
    /// and reads and writes the parent's _selectedIndex directly. Rows are 52 px tall, and a y
    /// coordinate maps to a row by integer division.
    /// </summary>
    private class ResultListControl : Control
    {
        private readonly QuickRunnerWindow _parent;
        private int _scrollOffset = 0;
        private const int ItemHeight = 52;
        private int _hoverIndex = -1;

        public ResultListControl(QuickRunnerWindow parent)
        {
            _parent = parent;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        }

        /// <summary>
        /// Scrolls only as far as needed: with Height 338 six rows fit, so selecting row 7 at
        /// offset 0 sets offset 7 - 6 + 1 = 2, while a row above the offset scrolls up to it.
        /// </summary>
        public void EnsureVisible(int index)
        {
            int visibleCount = Height / ItemHeight;
            if (index < _scrollOffset)
                _scrollOffset = index;
            else if (index >= _scrollOffset + visibleCount)
                _scrollOffset = index - visibleCount + 1;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Row under the pointer: e.Y 120 at offset 2 gives 120 / 52 + 2 = 4.
            int idx = (e.Y / ItemHeight) + _scrollOffset;
            if (idx >= 0 && idx < _parent._results.Count)
            {
                if (_hoverIndex != idx)
                {
                    _hoverIndex = idx;
                    Invalidate();
                }
            }
            else if (_hoverIndex != -1)
            {
                _hoverIndex = -1;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hoverIndex != -1)
            {
                _hoverIndex = -1;
                Invalidate();
            }
        }

        /// <summary>
        /// Any button press selects the row; a right press also opens its context menu, whose
        /// actions then work on that selected row.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int idx = (e.Y / ItemHeight) + _scrollOffset;
            if (idx >= 0 && idx < _parent._results.Count)
            {
                _parent._selectedIndex = idx;
                Invalidate();
                if (e.Button == MouseButtons.Right)
                {
                    ShowContextMenu(idx, e.Location);
                }
            }
        }

        /// <summary>
        /// Relies on the MouseDown before the double click having selected the row.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left && _parent._selectedIndex >= 0)
            {
                _parent.ExecuteSelected();
            }
        }

        /// <summary>
        /// One row per notch in either direction, capped so the last page stays full: 20 results
        /// with six visible rows give a maximum offset of 14.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            int maxScroll = Math.Max(0, _parent._results.Count - Height / ItemHeight);
            if (e.Delta > 0)
                _scrollOffset = Math.Max(0, _scrollOffset - 1);
            else
                _scrollOffset = Math.Min(maxScroll, _scrollOffset + 1);
            Invalidate();
        }

        /// <summary>
        /// ExecuteSelected and Hide are passed in as callbacks; which entries the menu offers is
        /// decided by ZenithMenuFactory.
        /// </summary>
        private void ShowContextMenu(int index, Point pt)
        {
            var item = _parent._results[index];
            var menu = ZenithMenuFactory.CreateSearchResultMenu(item, _parent.ExecuteSelected, _parent.Hide);
            menu.Show(this, pt);
        }

        /// <summary>
        /// Draws from the scroll offset down, starting at y 4 and stopping before any row that
        /// would not fit entirely; the loop holds the list lock shared with the search callbacks
        /// and ExecuteSelected.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            int y = 4;
            using var fontTitle = ZenithFontManager.Create(9.5f, FontStyle.Bold);
            using var fontDesc = ZenithFontManager.Create(8.25f, FontStyle.Regular);
            using var fontBadge = ZenithFontManager.Create(8f, FontStyle.Bold);
            using var fontActionHint = ZenithFontManager.Create(8f, FontStyle.Regular);
            using var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

            lock (_parent._results)
            {
                for (int i = _scrollOffset; i < _parent._results.Count; i++)
                {
                    if (y + ItemHeight > Height) break;

                    var res = _parent._results[i];
                    bool sel = (i == _parent._selectedIndex);
                    bool hov = (i == _hoverIndex);

                    var rect = new Rectangle(12, y, Width - 24, ItemHeight - 4);

                    if (sel)
                    {
                        using var activeBg = new SolidBrush(Color.FromArgb(34, 39, 54));
                        using var activeBd = new Pen(Color.FromArgb(60, 68, 92), 1);
                        FillRoundedRectangle(g, activeBg, rect, 6);
                        DrawRoundedRectangle(g, activeBd, rect, 6);

                        using var sideBar = new SolidBrush(Color.FromArgb(0, 220, 160));
                        var sideRect = new Rectangle(rect.Left + 4, rect.Top + 10, 3, rect.Height - 20);
                        FillRoundedRectangle(g, sideBar, sideRect, 1);
                    }
                    else if (hov)
                    {
                        using var hoverBg = new SolidBrush(Color.FromArgb(27, 30, 40));
                        FillRoundedRectangle(g, hoverBg, rect, 6);
                    }

                    // Tells the extractor whether ActionCmd is an existing folder; when no icon
                    // comes back, a vector app icon is drawn instead.
                    var icon = SystemIconExtractor.GetLargeIcon(res.ActionCmd, Directory.Exists(res.ActionCmd));
                    if (icon != null)
                    {
                        g.DrawImage(icon, new Rectangle(rect.Left + 12, y + 11, 26, 26));
                    }
                    else
                    {
                        VectorIconRenderer.DrawAppIcon(g, rect.Left + 12, y + 11, 26f);
                    }

                    var badgeRect = new Rectangle(rect.Left + 46, y + 14, 40, 20);
                    // The badge uses the row colour at alpha 34 for its fill, 120 for its border
                    // and full opacity for its text.
                    using (var badgeBg = new SolidBrush(Color.FromArgb(34, res.BadgeColor.R, res.BadgeColor.G, res.BadgeColor.B)))
                    using (var badgeBd = new Pen(Color.FromArgb(120, res.BadgeColor.R, res.BadgeColor.G, res.BadgeColor.B), 1))
                    using (var badgeTxt = new SolidBrush(res.BadgeColor))
                    {
                        FillRoundedRectangle(g, badgeBg, badgeRect, 4);
                        DrawRoundedRectangle(g, badgeBd, badgeRect, 4);
                        g.DrawString(res.BadgeText, fontBadge, badgeTxt, badgeRect, sf);
                    }

                    int textX = rect.Left + 94;
                    string titleDisp = res.Title;
                    // Titles over 44 characters become the first 42 plus "...", and subtitles over
                    // 70 the first 68 plus "..."; lengths are counted in chars, not pixels.
                    if (titleDisp.Length > 44) titleDisp = titleDisp.Substring(0, 42) + "...";
                    
                    using (var tTxt = new SolidBrush(sel ? Color.FromArgb(255, 255, 255) : Color.FromArgb(240, 243, 246)))
                    {
                        g.DrawString(titleDisp, fontTitle, tTxt, new PointF(textX, y + 6));
                    }

                    string subDisp = res.Subtitle;
                    if (subDisp.Length > 70) subDisp = subDisp.Substring(0, 68) + "...";
                    
                    using (var sTxt = new SolidBrush(Color.FromArgb(140, 155, 175)))
                    {
                        g.DrawString(subDisp, fontDesc, sTxt, new PointF(textX, y + 26));
                    }

                    if (sel)
                    {
                        var actRect = new Rectangle(rect.Right - 92, y + 12, 82, 24);
                        using var actBg = new SolidBrush(Color.FromArgb(24, 27, 36));
                        using var actBd = new Pen(Color.FromArgb(52, 58, 76), 1);
                        using var actTxt = new SolidBrush(Color.FromArgb(0, 220, 160));
                        FillRoundedRectangle(g, actBg, actRect, 4);
                        DrawRoundedRectangle(g, actBd, actRect, 4);
                        // IsDirectFile picks the open hint; other rows show the execute hint.
                        string hint = res.IsDirectFile ? "↵ 打开" : "↵ 执行";
                        g.DrawString(hint, fontActionHint, actTxt, actRect, sf);
                    }

                    y += ItemHeight;
                }
            }
        }
    }
    #endregion

    #region 工具类辅助 (RoundedRectangle)
    /// <summary>
    /// Each call builds and disposes its own path, so the helpers keep no GDI+ state between calls.
    /// </summary>
    private static void FillRoundedRectangle(Graphics g, Brush brush, Rectangle bounds, int cornerRadius)
    {
        using (GraphicsPath path = CreateRoundedRectanglePath(bounds, cornerRadius))
        {
            g.FillPath(brush, path);
        }
    }

    private static void DrawRoundedRectangle(Graphics g, Pen pen, Rectangle bounds, int cornerRadius)
    {
        using (GraphicsPath path = CreateRoundedRectanglePath(bounds, cornerRadius))
        {
            g.DrawPath(pen, path);
        }
    }

    /// <summary>
    /// Traces four quarter arcs clockwise from the top-left (180°, 270°, 0° and 90°) by moving one
    /// square of side 2 × radius around the bounds; the straight edges are the lines joining
    /// consecutive arcs, and CloseFigure adds the left one. A 28 px box with radius 6 uses 12 px
    /// corner squares.
    /// </summary>
    private static GraphicsPath CreateRoundedRectanglePath(Rectangle bounds, int cornerRadius)
    {
        GraphicsPath path = new GraphicsPath();
        int diameter = cornerRadius * 2;
        Rectangle cornerBounds = new Rectangle(bounds.Location, new Size(diameter, diameter));

        path.AddArc(cornerBounds, 180, 90);
        cornerBounds.X = bounds.Right - diameter;
        path.AddArc(cornerBounds, 270, 90);
        cornerBounds.Y = bounds.Bottom - diameter;
        path.AddArc(cornerBounds, 0, 90);
        cornerBounds.X = bounds.Left;
        path.AddArc(cornerBounds, 90, 90);
        path.CloseFigure();
        return path;
    }
    #endregion
}
