/*
 * Builds the borderless main window of a disk-space tool. Fixed layout constants place a header
 * strip, a right-hand detail panel and a bottom reclaim-bucket strip; the rest of the window is
 * painted by hand, with hit-test rectangles kept as fields. The constructor runs the setup steps
 * in a set order, then refreshes drive status, computes the treemap layout, and hides the detail
 * panel and search box until they are needed. A 40 ms timer advances the animation phases and
 * repaints only the region that is animating. The detail panel's action buttons pass the current
 * selections and an action tag to DispatchActionByContext, and UpdateRightPanelLayout decides
 * which target-drive controls are shown.
 */
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Principal;

namespace VelteRix.Prototype.UI;

public partial class NovaDiskWindow : Form
{
    // ==========================================
    // 全面布局常量与布局计算
    // ==========================================
    private const int HEADER_HEIGHT = 54;
    /// <summary>
    /// The right panel is sized from HEADER_HEIGHT, RIGHT_PANEL_WIDTH and RECLAIM_BUCKET_HEIGHT. At
    /// the default 1280x800 client size it sits at x = 1280 - 420 = 860, y = 54, and is 800 - 54 -
    /// 52 = 694 px tall.
    /// </summary>
    private const int SIDEBAR_WIDTH = 210;
    private const int RIGHT_PANEL_WIDTH = 420;
    private const int RECLAIM_BUCKET_HEIGHT = 52;

    /// <summary>
    /// These view and filter hit-test rectangles start as Rectangle.Empty, so a click test against
    /// them cannot match until a layout pass assigns real bounds.
    /// </summary>
    private Rectangle _btnViewTreeRect = Rectangle.Empty;
    private Rectangle _btnViewTreemapRect = Rectangle.Empty;
    private Rectangle _btnBreadcrumbUpRect = Rectangle.Empty;
    private Rectangle _btnFilterAllRect = Rectangle.Empty;
    private Rectangle _btnFilterCautionRect = Rectangle.Empty;
    private Rectangle _btnFilterSafeRect = Rectangle.Empty;
    private Rectangle _btnFilterCriticalRect = Rectangle.Empty;

    private NovaDiskItem? _treemapDrillParent = null;
    /// <summary>
    /// This stack is readonly, so drilling into and out of the treemap changes its contents but
    /// never replaces the list object.
    /// </summary>
    private readonly List<NovaDiskItem> _treemapDrillStack = new();
    private NovaDiskItem? _hoveredTreemapItem = null;
    private Point _lastMousePos = Point.Empty;

    /// <summary>
    /// Read-only views of the scan flag and the item count, for callers outside the window.
    /// </summary>
    public bool IsScanning => _isScanning;
    public int ItemCount => _items.Count;

    private string _currentNav = "CAPSULE";
    /// <summary>
    /// The animation timer compares this string exactly with "CAPSULE" to choose which region to
    /// repaint, so the mode values must match that spelling and case.
    /// </summary>
    private string _currentMode = "CAPSULE"; // "CAPSULE", "NOVADISK", "WECHATCAT"
    private string _centerViewType = "TREE"; // "TREE" or "TREEMAP"

    private List<NovaDiskItem> _items = new();
    private string _currentFilter = "all";
    private NovaDiskItem? _selectedItem = null;

    private long _scanSequenceId;
    private bool _isScanning = false;
    private string _currentSourceDrive = "C";

    // 巨无霸相关状态字段
    private List<VelteRix.Prototype.Services.BigFileItem> _bigFiles = new();
    private VelteRix.Prototype.Services.BigFileItem? _selectedBigFile = null;
    private bool _isWhaleScanning = false;
    private string _currentWhaleFilter = "all";

    private readonly List<DriveCardInfo> _driveCards = new();
    /// <summary>
    /// A HashSet, so adding the same entry twice leaves a single copy in the reclaim bucket.
    /// </summary>
    private readonly HashSet<string> _reclaimBucket = new();
    private string _currentScanningPath = "正在准备扫描…";

    // 清理桶和二次确认倒计时控件
    private Rectangle _reclaimBucketRect = Rectangle.Empty;
    private Rectangle _btnReclaimClear = Rectangle.Empty;
    private Rectangle _btnReclaimExecute = Rectangle.Empty;
    private Rectangle _btnReclaimUndo = Rectangle.Empty;
    /// <summary>
    /// Seconds left on the second-confirmation countdown that goes with _reclaimTimer.
    /// </summary>
    private int _reclaimCountdownSeconds;
    private System.Windows.Forms.Timer? _reclaimTimer;

    // 系统净化控制中心精细物理胶囊设计增强字段 (Zenith Capsule UI States)
    private System.Windows.Forms.Timer? _radarTimer;
    /// <summary>
    /// The animation timer advances these values on every tick, and each stays in a fixed range:
    /// the angle in 0–359 degrees and both pulses in 0–1.
    /// </summary>
    private float _radarAngle = 0f;
    private float _radarPulse = 0f;
    private float _statusPulseRadius = 0f;

    // 精致磁盘数据与动态流体相位缓存
    private int _countAll = 0, _countSafe = 0, _countCaution = 0, _countCritical = 0;
    private int _countWhaleAll = 0, _countWhaleVideo = 0, _countWhaleArchive = 0, _countWhaleInstaller = 0, _countWhaleDuplicate = 0;
    private double _totalWhaleGb = 0;
    private double _driveTotalGB = 0, _driveFreeGB = 0, _driveUsedGB = 0, _driveUsedPct = 0, _driveFreePct = 0;
    /// <summary>
    /// The timer wraps this phase at 2π. At 0.08 rad per 40 ms tick, one full wave cycle takes
    /// about 79 ticks, or roughly 3.1 s.
    /// </summary>
    private float _capsuleWavePhase = 0f;

    // 胶囊核心卡片交互命中区
    private Rectangle _capsuleHeaderRect = Rectangle.Empty;
    /// <summary>
    /// While the window is in CAPSULE mode, the timer repaints only _capsuleOrbCardRect once its
    /// Width is non-zero. Before layout sets it, the whole form is repainted instead.
    /// </summary>
    private Rectangle _capsuleOrbCardRect = Rectangle.Empty;
    private Rectangle _capsuleOrbRect = Rectangle.Empty;
    private Rectangle _capsuleDiagRect = Rectangle.Empty;
    private Rectangle _capsuleSafeCleanRect = Rectangle.Empty;
    private Rectangle _capsuleSymlinkRect = Rectangle.Empty;
    /// <summary>
    /// Each tuple pairs a drive pill's hit rectangle with the data drawn inside it, so a hit test
    /// and its label come from the same entry.
    /// </summary>
    private readonly List<(Rectangle Rect, string Letter, string Name, double Pct, bool IsCritical)> _capsuleDrivePills = new();
    private string _hoveredCapsuleElement = "";

    // 左侧圆角胶囊卡片动作按钮及引导流程交互命中区
    private Rectangle _btnCapsuleCleanRect = Rectangle.Empty;
    private Rectangle _btnCapsuleMigrateRect = Rectangle.Empty;
    private Rectangle _btnCapsuleRefreshRect = Rectangle.Empty;
    private Rectangle _btnSwitchToDetailedTreeRect = Rectangle.Empty;
    private Rectangle _btnStartInitialScanRect = Rectangle.Empty;
    private Rectangle _btnReturnHomeRect = Rectangle.Empty;
    private bool _isReturnHomeHovered = false;
    private bool _hasScanned = false;
    private bool _hasCleanedCapsule = false;
    private Rectangle _bentoWechatRect = Rectangle.Empty;
    private Rectangle _bentoAppsRect = Rectangle.Empty;
    private Rectangle _bentoDownloadsRect = Rectangle.Empty;
    private Rectangle _bentoAiRect = Rectangle.Empty;
    /// <summary>
    /// A toast stays visible while _toastTicks is above zero. Each tick is 40 ms, so 50 ticks show
    /// the message for about 2 s before the timer clears it.
    /// </summary>
    private string? _toastMessage = null;
    private int _toastTicks = 0;

    // 左侧侧边栏坐标与悬停状态
    private readonly List<(Rectangle Rect, string Id, string Title, string Subtitle, string LetterIcon)> _sidebarNavItems = new();

    // 面积图可用区域内，动态绘制区坐标
    private Rectangle _customDirBox = Rectangle.Empty;


    // 缓存视觉组件
    private static Bitmap? _catLogo;
    /// <summary>
    /// The form has no system border, so the close and minimise buttons exist only as these painted
    /// rectangles. The timer uses _treemapRect to limit repaints while a scan is running.
    /// </summary>
    private Rectangle _closeBtnRect, _minBtnRect, _scanBtnRect, _searchBoxRect, _treemapRect;
    private TextBox _txtSearch;
    private NovaDiskItem? _hoveredItem;
    private VelteRix.Prototype.Services.BigFileItem? _hoveredBigFile;
    private int _scrollOffsetY = 0, _maxScrollY = 0;

    // 右侧详情板 WinForms 控制器组件
    private ZenithDoubleBufferedPanel? _panelRight;
    /// <summary>
    /// These fields are marked null! because InitializeRightPanel assigns every one of them, and
    /// the constructor calls it before anything can read them.
    /// </summary>
    private Label _lblItemIcon = null!;
    private Label _lblItemName = null!;
    private Label _lblItemBadge = null!;
    private Label _lblItemOwner = null!;
    private Label _lblItemSize = null!;
    private Label _lblItemPct = null!;
    private TextBox _txtItemPath = null!;
    private Label _lblTargetDrive = null!;
    private AppleGlassComboBox _cboTargetDrive = null!;
    private TextBox _txtCustomTargetDir = null!;
    private AppleGlassButton _btnBrowseTarget = null!;
    private AppleGlassButton _btnTargetPicker = null!;
    private AppleGlassButton _btnPrimaryAction = null!;
    private AppleGlassButton _btnAddToBucket = null!;
    private AppleGlassButton _btnPreflightTest = null!;
    private AppleGlassButton _btnOpenExplorer = null!;
    private AppleGlassButton _btnDeleteUnused = null!;
    private Label _lblLogTitle = null!;
    private RichTextBox _rtbLog = null!;

    // 进度面板
    private Panel _panelProgress = null!;
    private ProgressBar _progressBar = null!;
    private Label _lblProgressStatus = null!;

    /// <summary>
    /// The target-picker button sets this flag and clears it again. The combo's
    /// SelectedIndexChanged handler reads it, and so does UpdateRightPanelLayout, which clears it
    /// before its core layout step.
    /// </summary>
    private bool _targetPickerWanted;

    // Apple 100% 视觉规范色彩系统
    // ==========================================
    private static readonly Color C_APPLE_BG = ZenithGlassCapsuleRenderer.PanelFill;

    /// <summary>
    /// The colour constants come from ZenithGlassCapsuleRenderer, so the form and its hand-painted
    /// parts use the same palette.
    /// </summary>
    private static readonly Color C_APPLE_AMBER = ZenithGlassCapsuleRenderer.StatusCaution;
    private static readonly Color C_APPLE_TEXT_PRIMARY = ZenithGlassCapsuleRenderer.TextPrimary;

    public NovaDiskWindow()
    {
        // Order matters here. InitializeWindow sets ClientSize, and InitializeRightPanel reads
        // ClientSize to place the panel against the right edge. The timer starts last, after the
        // fields it reads exist.
        InitializeWindow();
        InitializeSearchBox();
        InitializeRightPanel();
        InitializeAnimationTimer();

        // 首次启动，刷新磁盘状态
        RefreshDrivesStatus();
        ComputeTreemapLayout();
        // The panel and the search box are created visible and then hidden here, so the first view
        // shows neither until some code makes them visible again.
        if (_panelRight != null) _panelRight.Visible = false;
        if (_txtSearch != null) _txtSearch.Visible = false;

        // 首次窗口加载呈现完毕后，再次刷新磁盘状态
        this.Shown += (_, _) => 
        {
            // Drive status is read again once the window is on screen, on top of the refresh done
            // in the constructor.
            RefreshDrivesStatus();
        };
    }

    // ==========================================
    // 界面组件层层初始化 (纯 GDI+)
    // ==========================================

    private void InitializeWindow()
    {
        this.Text = "全景空间分析";
        // The window opens at 1280x800 and cannot be shrunk below 1180x720, which keeps the fixed
        // 420 px right panel and the header within the client area.
        this.ClientSize = new Size(1280, 800);
        this.MinimumSize = new Size(1180, 720);
        this.StartPosition = FormStartPosition.CenterScreen;
        this.FormBorderStyle = FormBorderStyle.None;
        this.DoubleBuffered = true;
        this.BackColor = C_APPLE_BG;
        this.ForeColor = C_APPLE_TEXT_PRIMARY;
        this.Font = Services.ZenithFontManager.Create(9F);

        // 载入窗口图标
        try
        {
            // The icon is optional. If the file is missing it is skipped, and if loading throws,
            // the empty catch keeps the default icon.
            var icoPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "app.ico");
            if (System.IO.File.Exists(icoPath))
            {
                this.Icon = new Icon(icoPath);
            }
        }
        catch { }

        this.Resize += (_, _) =>
        {
            if (_panelRight != null)
            {
                // On every resize the panel is pinned to the right edge, between the header and
                // the reclaim strip. At an 1180x720 client size it is at x = 760 and is 720 - 106
                // = 614 px tall.
                _panelRight.Location = new Point(ClientSize.Width - RIGHT_PANEL_WIDTH, HEADER_HEIGHT);
                _panelRight.Size = new Size(RIGHT_PANEL_WIDTH, ClientSize.Height - HEADER_HEIGHT - RECLAIM_BUCKET_HEIGHT);
                UpdateRightPanelLayout();
            }

            // The treemap is recomputed after the panel moves, and Invalidate then repaints the
            // whole form at the new size.
            ComputeTreemapLayout();
            Invalidate();
        };
    }

    // 搜索输入框：半透明深灰圆角
    private void InitializeSearchBox()
    {
        _txtSearch = new TextBox
        {
            BackColor = Color.FromArgb(28, 28, 33),
            ForeColor = C_APPLE_TEXT_PRIMARY,
            BorderStyle = BorderStyle.None,
            Font = Services.ZenithFontManager.Create(8.5F),
            Location = new Point(280, 18),
            Size = new Size(180, 20),
            Visible = true
        };
        // Each keystroke in the search box recomputes the treemap layout and repaints, so the
        // treemap follows the search text as it is typed.
        _txtSearch.TextChanged += (_, _) =>
        {
            ComputeTreemapLayout();
            Invalidate();
        };
        this.Controls.Add(_txtSearch);
    }

    // 动态计时器：更新扫描探针与波形相位，只重绘必要区域
    private void InitializeAnimationTimer()
    {
        // One tick every 40 ms gives about 25 updates per second.
        _radarTimer = new System.Windows.Forms.Timer { Interval = 40 }; // 25fps
        _radarTimer.Tick += (_, _) =>
        {
            // At 6 degrees per tick the radar makes one turn every 60 ticks, which is 2.4 s.
            _radarAngle = (_radarAngle + 6) % 360;
            // Both pulses come from the wall clock's millisecond (0–999), mapped through a sine to
            // the range 0–1. For the second pulse, 999/800 covers about 1.25 sine cycles before
            // the millisecond value returns to 0.
            _radarPulse = (float)(Math.Sin(DateTime.Now.Millisecond / 1000.0 * Math.PI * 2) * 0.5 + 0.5);
            _statusPulseRadius = (float)(Math.Sin(DateTime.Now.Millisecond / 800.0 * Math.PI * 2) * 0.5 + 0.5);

            // 精致磁盘仪表盘的水平流动相位
            _capsuleWavePhase = (_capsuleWavePhase + 0.08f) % ((float)Math.PI * 2);

            // A running toast repaints the whole form on every tick. When the count reaches zero,
            // the message is cleared and that last full repaint removes it from the screen.
            if (_toastTicks > 0)
            {
                _toastTicks--;
                if (_toastTicks == 0) _toastMessage = null;
                Invalidate();
            }
            else
            {
                // With no toast, only the animated region is repainted: the orb card in CAPSULE
                // mode, or the treemap while a scan runs. Other modes get no repaint from the
                // timer.
                if (_currentMode == "CAPSULE")
                {
                    if (_capsuleOrbCardRect.Width > 0)
                        Invalidate(_capsuleOrbCardRect);
                    else
                        Invalidate();
                }
                else if (_isScanning)
                {
                    if (_treemapRect.Width > 0)
                        Invalidate(_treemapRect);
                    else
                        Invalidate();
                }
            }
        };
        _radarTimer.Start();
    }

    // 右侧详情板：选中项详情、目标磁盘选择与操作按钮
    private void InitializeRightPanel()
    {
        // The starting bounds use the same formula as the Resize handler, so the panel is already
        // in the right place before the first resize.
        _panelRight = new ZenithDoubleBufferedPanel
        {
            Location = new Point(ClientSize.Width - RIGHT_PANEL_WIDTH, HEADER_HEIGHT),
            Size = new Size(RIGHT_PANEL_WIDTH, ClientSize.Height - HEADER_HEIGHT - RECLAIM_BUCKET_HEIGHT),
            BackColor = ZenithGlassCapsuleRenderer.PanelFill
        };

        // 右侧面板手绘背景与胶囊边框
        _panelRight.Paint += (_, _) =>
        {
            // 胶囊渲染由下方各个 Control 根据 Bounds 计算
        };

        _lblItemIcon = new Label
        {
            Font = new Font("Segoe UI Emoji", 20F),
            ForeColor = Color.White,
            Location = new Point(16, 14),
            Size = new Size(40, 40),
            TextAlign = ContentAlignment.MiddleCenter
        };

        _lblItemBadge = new Label
        {
            Font = Services.ZenithFontManager.Create(8.5F, FontStyle.Bold),
            ForeColor = C_APPLE_AMBER,
            BackColor = Color.FromArgb(49, 43, 27),
            Location = new Point(64, 16),
            Size = new Size(182, 22),
            TextAlign = ContentAlignment.MiddleCenter
        };

        _lblItemSize = new Label
        {
            Font = Services.ZenithFontManager.Create(15F, FontStyle.Bold),
            ForeColor = ZenithGlassCapsuleRenderer.TextPrimary,
            Location = new Point(254, 13),
            Size = new Size(150, 27),
            TextAlign = ContentAlignment.MiddleRight
        };

        _lblItemPct = new Label
        {
            Font = Services.ZenithFontManager.Create(8.5F),
            ForeColor = ZenithGlassCapsuleRenderer.TextMuted,
            Location = new Point(254, 40),
            Size = new Size(150, 19),
            TextAlign = ContentAlignment.MiddleRight
        };

        _lblItemName = new Label
        {
            Font = Services.ZenithFontManager.Create(11F, FontStyle.Bold),
            ForeColor = C_APPLE_TEXT_PRIMARY,
            Location = new Point(16, 60),
            Size = new Size(388, 25),
            Text = "请选择左侧目录"
        };

        _lblItemOwner = new Label
        {
            Font = Services.ZenithFontManager.Create(9F),
            ForeColor = ZenithGlassCapsuleRenderer.TextSecondary,
            Location = new Point(16, 86),
            Size = new Size(388, 21),
            Text = "归属：待检测",
            AutoEllipsis = true
        };

        _txtItemPath = new TextBox
        {
            ReadOnly = true,
            BackColor = ZenithGlassCapsuleRenderer.PanelFill,
            ForeColor = ZenithGlassCapsuleRenderer.TextMuted,
            Font = Services.ZenithFontManager.Create(8.5F),
            BorderStyle = BorderStyle.None,
            Location = new Point(16, 110),
            Size = new Size(388, 22),
            Text = "C:\\..."
        };

        _lblTargetDrive = new Label
        {
            Text = "搬到哪里",
            Font = Services.ZenithFontManager.Create(9F, FontStyle.Bold),
            ForeColor = ZenithGlassCapsuleRenderer.TextSecondary,
            Location = new Point(16, 248),
            Size = new Size(388, 22)
        };

        _cboTargetDrive = new AppleGlassComboBox
        {
            Location = new Point(16, 272),
            Size = new Size(388, 31)
        };
        // This DrawItem handler paints each drop-down row by hand.
        _cboTargetDrive.DrawItem += (_, e) =>
        {
            // Index -1 is skipped, since it has no item to paint.
            if (e.Index < 0) return;
            var G = e.Graphics;
            G.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            var bg = selected ? Color.FromArgb(56, 58, 66) : Color.FromArgb(30, 31, 38);
            using var bgB = new SolidBrush(bg);
            G.FillRectangle(bgB, e.Bounds);
            if (_cboTargetDrive.Items[e.Index] is ComboBoxItemInfo info)
            {
                // Rows marked IsCritical use the caution colour and show a warning glyph instead
                // of the drive letter.
                var fg = info.IsCritical ? ZenithGlassCapsuleRenderer.StatusCaution : ZenithGlassCapsuleRenderer.TextSecondary;
                using var tf = Services.ZenithFontManager.Create(9.5F);
                using var tb = new SolidBrush(fg);
                // 左侧紧凑图标块
                using var iconFont = Services.ZenithFontManager.Create(10F, FontStyle.Bold);
                using var iconBg = new SolidBrush(info.IsCritical ? Color.FromArgb(72, 54, 20) : Color.FromArgb(36, 52, 68));
                var iconRect = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 6, 20, 20);
                G.FillRoundedRectangle(iconBg, iconRect, 5);
                var iconStr = info.IsCritical ? "⚠" : info.Letter;
                // The letter or glyph is centred in a 20x20 rounded block at the row's left edge,
                // and the display name starts 30 px in, just past that block.
                G.DrawString(iconStr, iconFont, tb, iconRect, new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                // 文字
                G.DrawString(info.DisplayName, tf, tb, new Point(e.Bounds.X + 30, e.Bounds.Y + 6));
            }
            // 底部分割线
            if (e.Index < _cboTargetDrive.Items.Count - 1)
            {
                // Dividers are drawn between rows only. The last row is skipped because of the
                // Items.Count - 1 check.
                using var linePen = new Pen(Color.FromArgb(50, 50, 56));
                G.DrawLine(linePen, e.Bounds.X + 4, e.Bounds.Bottom - 1, e.Bounds.Right - 4, e.Bounds.Bottom - 1);
            }
        };

        _cboTargetDrive.SelectedIndexChanged += (_, _) =>
        {
            // Choosing the "别" entry resets the custom directory box to the default path. The
            // Browse handler writes the chosen path again after changing the selection because of
            // this.
            if (_cboTargetDrive.SelectedItem is ComboBoxItemInfo info
                && info.Letter == "别" && _txtCustomTargetDir != null)
                _txtCustomTargetDir.Text = "D:\\PrireNor_Relocated";

            // The picker button's caption is updated only when the selection change came through
            // the picker. The flag is cleared either way before the relayout.
            if (_targetPickerWanted && _btnTargetPicker != null)
                _btnTargetPicker.Text = _cboTargetDrive.SelectedItem?.ToString() ?? "选择目标磁盘";
            _targetPickerWanted = false;
            UpdateRightPanelLayout();
        };

        // 自定义胶囊目标磁盘下拉按钮（真实绘制）
        _btnTargetPicker = new AppleGlassButton
        {
            Dropdown = true,
            Font = Services.ZenithFontManager.Create(9.5F),
            Location = new Point(16, 272),
            Size = new Size(388, 32),
            Visible = false,
        };
        // A click flips the picker flag, opens the combo's drop-down and runs the panel layout.
        _btnTargetPicker.Click += (_, _) =>
        {
            _targetPickerWanted = !_targetPickerWanted;
            _cboTargetDrive.DroppedDown = true;
            UpdateRightPanelLayout();
        };

        _txtCustomTargetDir = new TextBox
        {
            BackColor = Color.FromArgb(38, 39, 45),
            ForeColor = ZenithGlassCapsuleRenderer.TextPrimary,
            Font = Services.ZenithFontManager.Create(9F),
            BorderStyle = BorderStyle.None,
            Location = new Point(16, 310),
            Size = new Size(300, 29),
            Text = "D:\\PrireNor_Relocated"
        };

        // Browse is 80 px wide at x = 324, so it ends at 404, the same right edge as the 388 px
        // controls that start at x = 16.
        _btnBrowseTarget = new AppleGlassButton
        {
            Text = "浏览…",
            Font = Services.ZenithFontManager.Create(9F),
            Location = new Point(324, 310),
            Size = new Size(80, 29),
            Cursor = Cursors.Hand
        };
        _btnBrowseTarget.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "请选择目标存放目录：",
                UseDescriptionForTitle = true
            };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                _txtCustomTargetDir.Text = dialog.SelectedPath;
                // After browsing, the combo switches to the "别" entry only when that entry exists,
                // so the browsed path is used as the target. Setting SelectedIndex fires
                // SelectedIndexChanged, which writes the default path, so the chosen path is set
                // again afterwards.
                if (_cboTargetDrive.Items.Cast<object>()
                    .OfType<ComboBoxItemInfo>()
                    .Any(i => i.Letter == "别"))
                {
                    _cboTargetDrive.SelectedIndex = _cboTargetDrive.Items.IndexOf(
                        _cboTargetDrive.Items.Cast<ComboBoxItemInfo>().First(i => i.Letter == "别"));
                }
                _txtCustomTargetDir.Text = dialog.SelectedPath;
            }
        };

        // VisionOS 紫蓝玻璃渐变色回调工厂
        Color GetPrimaryBtnColor1() => ZenithGlassCapsuleRenderer.ButtonPrimaryTop;
        Color GetPrimaryBtnColor2() => ZenithGlassCapsuleRenderer.ButtonPrimaryBottom;

        // The primary button is given the renderer's gradient colours as callbacks rather than as
        // fixed colour values.
        _btnPrimaryAction = new AppleGlassButton
        {
            IsPrimary = true,
            PrimaryColorProvider = GetPrimaryBtnColor1,
            SecondaryColorProvider = GetPrimaryBtnColor2,
            Text = "搬迁至目标磁盘",
            Font = Services.ZenithFontManager.Create(10F, FontStyle.Bold),
            Location = new Point(16, 349),
            Size = new Size(388, 40),
            Cursor = Cursors.Hand
        };
        _btnPrimaryAction.Click += (_, _) =>
        {
            // The primary, add-to-bucket, open-folder and delete buttons all call one dispatcher.
            // Each passes the current tree item, the current big file and a tag naming the action.
            DispatchActionByContext(_selectedItem, _selectedBigFile, "ACTION_PRIMARY");
        };

        _btnAddToBucket = new AppleGlassButton
        {
            Text = "加入批量处理清单",
            Font = Services.ZenithFontManager.Create(9F),
            Location = new Point(16, 395),
            Size = new Size(388, 30),
            Cursor = Cursors.Hand
        };
        _btnAddToBucket.Click += (_, _) =>
        {
            DispatchActionByContext(_selectedItem, _selectedBigFile, "ACTION_ADD_TO_BUCKET");
        };

        // 预检 + 打开文件夹 + 永久删除 并排排布
        const int rGap = 8;
        // Two columns share the 388 px row with an 8 px gap: (388 - 8) / 2 = 190 each. The second
        // button starts at 16 + 190 + 8 = 214 and ends at 404.
        int rColW = (388 - rGap) / 2; // 190
        _btnPreflightTest = new AppleGlassButton
        {
            Text = "搬迁预检",
            Font = Services.ZenithFontManager.Create(9F),
            Location = new Point(16, 431),
            Size = new Size(rColW, 32),
            Cursor = Cursors.Hand
        };
        // Unlike the other action buttons, preflight calls RunPreflightTest directly instead of
        // going through the dispatcher.
        _btnPreflightTest.Click += (_, _) => RunPreflightTest();

        _btnOpenExplorer = new AppleGlassButton
        {
            Text = "打开所在目录",
            Font = Services.ZenithFontManager.Create(9F),
            Location = new Point(16 + rColW + rGap, 431),
            Size = new Size(rColW, 32),
            Cursor = Cursors.Hand
        };
        _btnOpenExplorer.Click += (_, _) =>
        {
            DispatchActionByContext(_selectedItem, _selectedBigFile, "ACTION_OPEN_EXPLORER");
        };

        _btnDeleteUnused = new AppleGlassButton
        {
            IsDestructive = true,
            Text = "永久删除目录",
            Font = Services.ZenithFontManager.Create(9F),
            Location = new Point(16, 469),
            Size = new Size(388, 30),
            Cursor = Cursors.Hand
        };
        _btnDeleteUnused.Click += (_, _) =>
        {
            DispatchActionByContext(_selectedItem, _selectedBigFile, "ACTION_DANGEROUS_DELETE");
        };

        _lblLogTitle = new Label
        {
            Text = "操作记录",
            Font = Services.ZenithFontManager.Create(9F, FontStyle.Bold),
            ForeColor = ZenithGlassCapsuleRenderer.TextSecondary,
            Location = new Point(16, 508),
            Size = new Size(388, 19)
        };

        // 进度面板
        _panelProgress = new Panel
        {
            Location = new Point(16, 530),
            Size = new Size(388, 60),
            BackColor = Color.FromArgb(30, 30, 35),
            Visible = false,
            Padding = new Padding(8, 6, 8, 6)
        };
        // The label docks to the top and the bar to the bottom. The 60 px panel minus 6 px padding
        // above and below leaves 48 px, so the 20 px label and the 22 px bar fit with 6 px between
        // them.
        _lblProgressStatus = new Label
        {
            Text = "准备搬迁...",
            ForeColor = Color.FromArgb(200, 200, 200),
            AutoSize = false,
            Height = 20,
            Dock = DockStyle.Top,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = Services.ZenithFontManager.Create(9F)
        };
        _progressBar = new ProgressBar
        {
            Height = 22,
            Dock = DockStyle.Bottom,
            Style = ProgressBarStyle.Continuous,
            Minimum = 0,
            Maximum = 100,
            Value = 0
        };
        _panelProgress.Controls.Add(_progressBar);
        _panelProgress.Controls.Add(_lblProgressStatus);

        // The log fills whatever panel height is left below y = 603, but never less than 54 px. At
        // 800 px client height the panel is 694 px, giving 91 px, while at 720 the 11 px result is
        // raised to 54.
        _rtbLog = new RichTextBox
        {
            ReadOnly = true,
            BackColor = ZenithGlassCapsuleRenderer.PanelFill,
            ForeColor = ZenithGlassCapsuleRenderer.TextSecondary,
            Font = Services.ZenithFontManager.Create(9F),
            BorderStyle = BorderStyle.None,
            Location = new Point(16, 595),
            Size = new Size(388, Math.Max(54, _panelRight.Height - 603)),
            DetectUrls = false
        };

        // 统一添加组件
        _panelRight.Controls.AddRange(new Control[]
        {
            _lblItemIcon, _lblItemBadge, _lblItemSize, _lblItemPct,
            _lblItemName, _lblItemOwner, _txtItemPath,
            _lblTargetDrive, _cboTargetDrive, _btnTargetPicker, _txtCustomTargetDir, _btnBrowseTarget, _btnPrimaryAction, _btnAddToBucket,
            _btnPreflightTest, _btnOpenExplorer,
            _btnDeleteUnused,
            _lblLogTitle, _panelProgress, _rtbLog
        });

        // The panel is added to the form last, after all its child controls are in place.
        this.Controls.Add(_panelRight);
    }

    // 核心：根据扫描上下文和目标文件类型，动态切换侧边面板的配置与行为
    private void UpdateRightPanelLayout()
    {
        // If the panel has not been created yet, there is nothing to lay out.
        if (_panelRight == null) return;
        // The flag is cleared before the core layout, so the picker button and the custom
        // directory box show only if the flag is true after UpdateRightPanelLayoutCore returns.
        _targetPickerWanted = false;
        UpdateRightPanelLayoutCore();
        _lblItemIcon.Visible = false;
        _lblItemBadge.Visible = false;
        // The real combo stays hidden. The picker button takes its 16,272 bounds and shows the
        // selected item's text, or a prompt when nothing is selected.
        _cboTargetDrive.Visible = false;
        if (_btnTargetPicker != null)
        {
            _btnTargetPicker.Visible = _targetPickerWanted;
            _btnTargetPicker.Bounds = new Rectangle(16, 272, 388, 32);
            _btnTargetPicker.Text = _cboTargetDrive.SelectedItem?.ToString() ?? "选择目标磁盘";
        }
        if (_targetPickerWanted)
        {
            // The text box sits 10 px inside its 300x30 backing box and is centred vertically. For
            // a 20 px tall box: x = 26, y = 312 + (30 - 20) / 2 = 317, width 280.
            _customDirBox = new Rectangle(16, 312, 300, 30);
            _txtCustomTargetDir.Bounds = new Rectangle(_customDirBox.X + 10, _customDirBox.Y + (_customDirBox.Height - _txtCustomTargetDir.Height) / 2, _customDirBox.Width - 20, _txtCustomTargetDir.Height);
            _btnBrowseTarget.Bounds = new Rectangle(324, 312, 80, 30);
        }
        else
        {
            // When the picker is not wanted, the backing box is emptied so nothing is painted or
            // hit-tested for it.
            _customDirBox = Rectangle.Empty;
        }
        _panelRight.Invalidate();
    }
}
