/*
 * Shows a folder as a horizontal row of columns, one per level from a root folder down to the
 * current folder, with a preview pane to the right of the last column. SetFolder turns a path into
 * a chain of columns and keeps any leading columns that already match. Each column loads through
 * DirectoryLoader in the background, and the results come back to the UI thread through PostUi,
 * which holds actions in a queue until the window handle exists. Mouse, keyboard, drag and restore
 * paths all change selection through AfterSelectionChange: a single selected folder appends a
 * column, and a file or a multi-selection cuts off later columns and fills the preview. Late
 * background results are thrown away using per-column request ids, Dead flags, cancellation tokens
 * and a web-load generation counter. Horizontal scroll is animated, and each column keeps its own
 * vertical scroll offset.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Services.Promo;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Files.Preview;
using VelteRix.Prototype.UI.Files.Preview.Look;
using VelteRix.Prototype.UI.Peek;

namespace VelteRix.Prototype.UI.Files;

/// <summary>
/// 分栏视图（docs/FILE_MANAGER.md §5）：一排一列；每列带自己的滚动状态；可拖边改宽；D403。
/// 实测阈值（docs/screenshots/stage9/MEASURE.md）：行高 26 / 列默认 232，全部按 DPI 换算。
/// </summary>
internal sealed class ColumnView : Control, IFilesView
{
    /// <summary>
    /// Sizes in device-independent units, turned into pixels by S(), which rounds dip times the UI
    /// scale factor; with a factor of 1.5, RowDip becomes 39 pixels.
    /// </summary>
    internal const int RowDip = 26;
    internal const int ColDefaultDip = 232;
    /// <summary>
    /// ColMinDip and ColMaxDip bound every width set by dragging a splitter or taken from the
    /// shared sticky table; auto-fit uses the smaller AutoFitMaxDip as its upper bound instead.
    /// </summary>
    internal const int ColMinDip = 160;
    internal const int ColMaxDip = 520;
    internal const int AutoFitMaxDip = 420;
    /// <summary>
    /// Passed to ColumnLogic.PreviewWidth as the minimum width in pixels for the preview pane.
    /// </summary>
    internal const int PreviewMinDip = 280;
    internal const int TopPadDip = 4;
    internal const int IconDip = 16;
    internal const int RowInsetDip = 4;

    // ===== 状态 =====
    private readonly List<Col> _cols = new();
    /// <summary>
    /// First column's folder. Later SetFolder calls build their column chain relative to it, and an
    /// empty value means the next SetFolder makes its path the new root.
    /// </summary>
    private string _root = "";
    /// <summary>
    /// Index of the column that keys and selection act on. RemoveLast and TruncateAfter pull it
    /// back into range, but with no columns it stays 0, so ActiveCol is the only safe way to read
    /// it.
    /// </summary>
    private int _active;
    /// <summary>
    /// Folder last reported through FolderChanged. RaiseFolderChanged compares against it so the
    /// event fires only when CurrentFolder really changes.
    /// </summary>
    private string _lastFolder = "";
    private readonly object _uiGate = new();    // v1.9.6：保护 _uiQueue 的入队/下发，防竞态丢队列
    /// <summary>
    /// -1 means nothing hovered. These are compared in OnMouseMove so the control repaints only
    /// when the hover target changes.
    /// </summary>
    private int _hoverCol = -1, _hoverRow = -1, _gripHover = -1;
    /// <summary>
    /// While a splitter drag is running, _resizeCol holds the column being resized and the two
    /// start values hold the pointer X and the width in dip at mouse-down.
    /// </summary>
    private int _resizeCol = -1;
    private int _resizeStartX, _resizeStartW;
    /// <summary>
    /// Static, so every ColumnView instance shares it. It is keyed by column position, not by
    /// folder, written on mouse-up after a resize and by AutoFit, and read when a column is added
    /// at that position.
    /// </summary>
    private static readonly Dictionary<int, int> s_widthByIndex = new();   // 跨标签同位列 sticky 宽度（MEASURE）
    private static readonly Color DropOrange = Color.FromArgb(255, 159, 10);
    private static readonly HashSet<string> GdiExts = new(StringComparer.OrdinalIgnoreCase)
        { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".ico", ".jfif" };
    /// <summary>
    /// Set by SetFolder and cleared once the last column finishes loading, so ListingDone fires
    /// once for each SetFolder. StateTick waits while it is set.
    /// </summary>
    private bool _listingPending;
    /// <summary>
    /// Increased atomically for every load. LoadCol copies the new value into Col.Req, and any
    /// batch carrying an older number is discarded.
    /// </summary>
    private int _reqSeq;            // 全局单调（§5.7）
    private readonly TypeAheadState _ta = new();

    // 拖动
    private Point _pressPt;
    /// <summary>
    /// True between a left press on a row and either the mouse-up or the moment the pointer passes
    /// the drag threshold.
    /// </summary>
    private bool _dragCandidate;
    private int _pressCol = -1;
    /// <summary>
    /// Set when the press lands on a row that is already part of a multi-selection. Collapsing to
    /// that one row waits until mouse-up, so the whole selection can still be dragged.
    /// </summary>
    private string _pendingSingle;  // 已选行上的轻击：等看是否被拖
    /// <summary>
    /// Paths being dragged out right now. Drop targeting refuses these folders, because a drag that
    /// leaves this control can pass back over it while DoDragDrop blocks.
    /// </summary>
    private string[] _dragOut = Array.Empty<string>();

    // 改名
    private TextBox _edit;
    /// <summary>
    /// Column and full path of the row being renamed. RepositionEdit finds the row again from these
    /// after scrolls or reloads, and cancels the edit if either is gone.
    /// </summary>
    private Col _editCol;
    private string _editPath = "";
    /// <summary>
    /// Blocks re-entry while a rename runs, because the edit box losing focus can call EndEdit a
    /// second time.
    /// </summary>
    private bool _editEnding;
    private ToolTip _tip;

    // 滚动
    private float _scrollX;
    private float _animFrom, _animTo;
    private long _animStart;
    private readonly System.Windows.Forms.Timer _anim;
    private readonly System.Windows.Forms.Timer _thumbTimer;
    private readonly System.Windows.Forms.Timer _loadingTimer;
    /// <summary>
    /// State of the thumbnail refresh loop. _thumbSig records the layout at the last paint, and a
    /// change to it opens a new ThumbnailCacheService round kept in _thumbRound.
    /// </summary>
    private int _lastThumbVer;
    private bool _thumbsPending;
    private long _thumbRound;
    private string _thumbSig = "";
    /// <summary>
    /// Actions posted before the window handle exists. The list is created lazily under _uiGate,
    /// and OnHandleCreated hands it to BeginInvoke and sets it back to null.
    /// </summary>
    private List<Action> _uiQueue;   // 线程安全：句柄未建时先排队，OnHandleCreated 再下发
    private bool _handleReady;
    /// <summary>
    /// Set while an Invalidate is already posted through InvalidateSoon, so a burst of count
    /// results costs only one repaint request.
    /// </summary>
    private bool _invalPosted;

    // 拖入
    private int _dropCol = -1, _dropRow = -1;
    private int _springCol = -1, _springRow = -1;
    private long _springSince;
    private System.Windows.Forms.Timer _springTimer;
    /// <summary>
    /// File list read from the drag data at drag-enter and reused for every DragOver until
    /// EndDragIn clears it.
    /// </summary>
    private string[] _dragFiles;
    private string _dropHint;
    private Point _dropHintPt;

    private const TextFormatFlags TfLeft = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping
        | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
    private const TextFormatFlags TfRight = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping
        | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.SingleLine;
    private const TextFormatFlags TfCenter = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping
        | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;

    // 可见性 / 池（硬规则 7 / 12）
    private System.Windows.Forms.Timer _splitTimer;

    // ===== 预览区（MEASURE §4，v1.9.6：右侧 280dip，底部 56dip 操作条）=====
    private const int BarDip = 56;
    private const int PadDip = 16;
    private PvKind _pvKind = PvKind.None;
    private PvData _pv;
    /// <summary>
    /// Cancels the background preview build in flight. Replaced on every ShowPreview and cancelled
    /// by ClearPreview.
    /// </summary>
    private CancellationTokenSource _pvCts;
    private long _pvMultiBytes;
    private Rectangle _pvBtnOpen, _pvBtnCopy, _pvBtnMore;
    private int _pvHoverBtn = -1;
    private ToolTip _btnTip;
    private string _btnTipText = "";
    /// <summary>
    /// Entries shown by the multi-selection preview, with _pvMultiBytes holding the total size of
    /// the files among them.
    /// </summary>
    private List<FileEntry> _pvMulti = new();
    private WebPreview _web;
    private bool _webLoaded;
    /// <summary>
    /// Raised by every ShowWeb and HideWeb. LoadWebAsync checks it after awaiting, so results from
    /// a load that has since been replaced or hidden are ignored.
    /// </summary>
    private int _webGen;                        // 代数栅栏（DIA）

    // 状态恢复（方案 §6.3）：_stPending!=null 表示还在等列加载完
    private FileTabViewState _stPending;
    /// <summary>
    /// Deadline in TickCount64 milliseconds after which a pending state restore is dropped.
    /// _stTimer polls StateTick until the restore is applied or this deadline passes.
    /// </summary>
    private long _stUntil;
    private System.Windows.Forms.Timer _stTimer;

    // ---------- 对外事件 ----------
    public event Action<string> FolderChanged;
    public event Action<string> NavigateRequested;
    public event Action<string> OpenFileRequested;
    public event Action<IReadOnlyList<string>, int> PreviewRequested;
    public event Action SelectionChanged;
    internal event Action<string> StatusMessage;
    internal event Action<int, string, bool> FilesDropped;
    internal event Action ListingDone;

    [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
    private static extern bool SystemParametersInfo(int uiAction, int uiParam, ref bool pvParam, int fWinIni);

    /// <summary>
    /// Sets up double-buffered custom painting, focus and drop support, and three timers: a 15ms
    /// frame tick for horizontal scroll animation, a 120ms thumbnail poll, and a 300ms tick that
    /// drives loading timeouts and the loading text.
    /// </summary>
    public ColumnView()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.StandardClick, true);
        TabStop = true;
        AllowDrop = true;
        BackColor = FinderTheme.Content;
        _anim = new System.Windows.Forms.Timer { Interval = 15 };
        _anim.Tick += (_, _) => AnimTick();
        _thumbTimer = new System.Windows.Forms.Timer { Interval = 120 };
        // The thumbnail poll repaints whenever the cache version moves. It stops itself only when
        // the version has not changed and the last paint reported no thumbnails still pending;
        // OnPaint starts it again.
        _thumbTimer.Tick += (_, _) =>
        {
            // v1.8.42 SH-20：轻量轮询 LoadedVersion，落完一张才 Invalidate
            int v = ThumbnailCacheService.LoadedVersion;
            if (v != _lastThumbVer) { _lastThumbVer = v; Invalidate(); }
            else if (!_thumbsPending) _thumbTimer.Stop();
        };
        _loadingTimer = new System.Windows.Forms.Timer { Interval = 300 };
        _loadingTimer.Tick += (_, _) => LoadingTick();
    }

    public Control AsControl => this;
    /// <summary>
    /// The last column is the deepest open folder; before any column exists the root is reported
    /// instead.
    /// </summary>
    public string CurrentFolder => _cols.Count > 0 ? _cols[^1].Path : _root;
    internal string Root => _root;

    /// <summary>
    /// Only changes the root. Existing columns stay as they are until the next SetFolder builds its
    /// chain against the new value.
    /// </summary>
    internal void ResetRoot(string root) { _root = ColumnLogic.Norm(root); }

    // ---------- 对外：设置目录 ----------
    public void SetFolder(string path, string selectFile = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        EndEdit(false);                         // 跨标签：先终结在途改名（硬规则 2）
        path = ColumnLogic.Norm(path);
        var prev = _root;
        var chain = _root.Length > 0 ? ColumnLogic.SplitColumns(_root, path) : (List<string>)null;
        if (chain is null) { _root = path; chain = new List<string> { path }; }

        // 复用前缀相同的列；其余丢弃
        int keep = 0;
        while (keep < _cols.Count && keep < chain.Count && ColumnLogic.SamePath(_cols[keep].Path, chain[keep])) keep++;
        while (_cols.Count > keep) RemoveLast();

        // 补新列
        for (int i = keep; i < chain.Count; i++) AddColumn(chain[i]);
        // 非末列：上一列选中下一列
        for (int i = 0; i < chain.Count - 1; i++)
        {
            var c = _cols[i];
            c.Selected.Clear(); c.Selected.Add(chain[i + 1]);
            c.FocusPath = c.AnchorPath = chain[i + 1];
            c.PendingReveal = true; RevealIfReady(c);
        }
        var last = _cols[^1];
        // The last column starts with nothing selected and no preview. A selectFile request is
        // only parked in PendingSelect until the entry appears in a loaded batch.
        last.Selected.Clear(); last.PendingSelect = null;
        ClearPreview();
        if (!string.IsNullOrEmpty(selectFile))
        {
            last.PendingSelect = ColumnLogic.Norm(selectFile);
            if (last.Loaded) ResolvePending(last);      // 已有数据就立刻解析（跳转/前进-返回）
        }
        else if (prev.Length > 0 && !ColumnLogic.SamePath(prev, path) && ColumnLogic.IsUnderOrSame(prev, path))
        {
            // 本地回退：焦点落到原路径在新末列中的下一级（D401r）
            var cols = ColumnLogic.SplitColumns(path, prev);
            if (cols is not null && cols.Count > 1) { last.FocusPath = last.AnchorPath = cols[1]; last.PendingReveal = true; RevealIfReady(last); }
        }
        _active = _cols.Count - 1;
        _lastFolder = CurrentFolder;

        // 加载完成/失败后通知上层
        _listingPending = true;
        if (last.Loaded && !last.Loading)
        {
            _listingPending = false; PostUi(() => ListingDone?.Invoke());
        }
        // Clearing the signature forces a fresh thumbnail round on the next paint, even if the
        // layout numbers happen to repeat.
        _thumbSig = "";
        ScrollToShow(snapEnd: true, animate: false);
        Invalidate();
    }

    public void RefreshNow()
    {
        // LoadCol cancels the load already in progress for each column before starting a new one,
        // so repeated refreshes do not stack up.
        foreach (var c in _cols) LoadCol(c);
    }

    public IReadOnlyList<string> GetSelectedPaths()
    {
        var acol = ActiveCol;
        return acol != null ? SelectedOrdered(acol) : Array.Empty<string>();
    }

    public string StatusText
    {
        // Reads the last column, not the active one. An error shows only while there are no items,
        // and the size added to the count sums only the selected files, so a selection of folders
        // alone shows no size.
        get
        {
            if (_cols.Count == 0) return "";
            var c = _cols[^1];
            if (c.Error != null && c.Items.Count == 0) return c.Error;
            if (c.Loading && !c.Loaded && c.Items.Count == 0) return "正在读取…";
            var s = $"{c.Items.Count} 项";
            if (c.Selected.Count > 0)
            {
                long bytes = 0;
                foreach (var p in c.Selected) { var e = c.EntryOf(p); if (e is not null && !e.IsDirectory) bytes += e.Length; }
                s += $" · 已选 {c.Selected.Count} 项";
                if (bytes > 0) s += " " + FinderTheme.FriendlySize(bytes);
            }
            return s;
        }
    }

    public void FocusView()
    {
        try { if (CanFocus && !ContainsFocus) Focus(); } catch { }
    }

    /// <summary>
    /// A file preview was built with the dark flag captured when it started, so a theme change
    /// forces a rebuild of the same file.
    /// </summary>
    public void ApplyTheme()
    {
        BackColor = FinderTheme.Content;
        if (_edit != null) { _edit.BackColor = FinderTheme.Content; _edit.ForeColor = FinderTheme.Text; }
        // 主题变了重渲预览
        if (_pvKind == PvKind.File && _pv?.Entry is { } pe) ShowPreview(pe, force: true);
        Invalidate();
    }

    /// <summary>
    /// While hidden, the web preview is hidden and silenced. On becoming visible again, it is
    /// reattached only if the current preview is ready and in web mode.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (!Visible) { SilenceWeb("分栏不可见"); return; }
        // 回到分栏时把 WebView2 挂回去
        if (_pvKind == PvKind.File && _pv is { Ready: true, Plan.Mode: PreviewMode.Web })
            ShowWeb(_pv);
    }

    // 本视图被切走时：硬规则 12
    internal void Deactivate()
    {
        // Closing the columns cancels their loads and counts and drops their watchers. _root and
        // the shared sticky widths are kept for when the view comes back.
        EndEdit(false);
        while (_cols.Count > 0) RemoveLast();
        ClearPreview();
        SilenceWeb("分栏切走");
        // 不清 _lastFolder 会让回来时 SetFolder 拿旧值比较，FolderChanged 不触发
        _lastFolder = "";
        _listingPending = false;
        _anim.Stop(); _thumbTimer.Stop(); _loadingTimer.Stop();
        Invalidate();
    }

    // 主窗口 RevealPath（v1.8.42 SH-3）：父目录若命中某列就直接定位+选中
    internal void RevealPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return;
        string parent;
        try { parent = Path.GetDirectoryName(path); } catch { return; }
        if (parent is null) return;
        // 找最深那列是它父目录的
        for (int i = _cols.Count - 1; i >= 0; i--)
        {
            var col = _cols[i];
            if (!ColumnLogic.SamePath(col.Path, parent)) continue;
            int idx = col.IndexOf(path);
            if (idx < 0) return;
            // Returning early avoids a second AfterSelectionChange, which would rebuild the column
            // to the right and reset the preview for the same item.
            if (col.Selected.Count == 1 && col.Selected.Contains(path)) return;   // v1.9.0：已经单选它就不再覆盖
            SelectOnly(col, idx);
            _active = i;
            EnsureRowVisible(col, idx);
            AfterSelectionChange(i, snap: true);
            return;
        }
    }

    // 主窗口 GetCurrentItemScreenRect（v1.8.42 SH-32）：path 在可见列区 → 图标的屏幕矩形；否则 null
    internal Rectangle? TryGetItemScreenRect(string path)
    {
        if (!IsHandleCreated) return null;
        for (int i = 0; i < _cols.Count; i++)
        {
            int idx = _cols[i].IndexOf(path);
            if (idx < 0) continue;
            var r = RowRect(i, idx);
            int iconSize = S(IconDip);
            var iconRect = new Rectangle(r.X + S(8), r.Y + (r.Height - iconSize) / 2, S(IconDip), S(IconDip));
            if (iconRect.Bottom <= 0 || iconRect.Top >= ClientSize.Height || iconRect.Right <= 0 || iconRect.Left >= ClientSize.Width) return null;
            return RectangleToScreen(iconRect);
        }
        return null;
    }

    // 是否可截图（硬规则 15）
    internal bool TestReady
    {
        // True only when every column is loaded with no load or child count running or queued, a
        // file preview is ready and any web page has loaded, and no horizontal scroll animation is
        // running.
        get
        {
            if (_cols.Count == 0) return false;
            foreach (var c in _cols)
                if (c.Loading || !c.Loaded || c.CountRunning > 0 || c.CountQueue.Count > 0) return false;
            if (_pvKind == PvKind.File && (_pv is null || !_pv.Ready)) return false;
            if (_pvKind == PvKind.File && _pv?.Plan?.Mode == PreviewMode.Web && !_webLoaded) return false;   // §5.5 规则 6
            return !_anim.Enabled;
        }
    }
    internal int ColumnCount => _cols.Count;
    internal int ActiveColumn => _active;

    private Col ActiveCol => _active < 0 || _active >= _cols.Count ? null : _cols[_active];

    // ===================================================================
    // 列管理
    // ===================================================================
    internal sealed class Col
    {
        public string Path = "";
        public List<FileEntry> Items = new();
        public Dictionary<string, int> Index = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Selected = new(StringComparer.OrdinalIgnoreCase);
        public string FocusPath, AnchorPath, PendingSelect;
        public bool PendingReveal;
        /// <summary>
        /// Loading is true while a load is in progress, Loaded after the first completed batch, and
        /// Dead once the column has been removed; every callback checks Dead before touching the
        /// column.
        /// </summary>
        public bool Loading, Loaded, Dead;
        public bool TimedOut;
        public string Error;
        public long LoadStart;
        /// <summary>
        /// Volatile because the loader's background predicate reads it to tell whether its request
        /// is still the latest one for this column.
        /// </summary>
        public volatile int Req;
        public CancellationTokenSource Cts;     // 取消在途的目录加载
        public readonly CancellationTokenSource CountCts = new();   // v1.9.6：列销毁时取消排队/在跑的计数
        /// <summary>
        /// Child counts keyed by subfolder path, where -1 means the count failed or took too long
        /// and is drawn as blank. CountAsked ensures each path is requested at most once, and
        /// CountRunning is capped at 4 by PumpCounts.
        /// </summary>
        public readonly Dictionary<string, int> Counts = new(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> CountAsked = new(StringComparer.OrdinalIgnoreCase);
        public readonly Queue<string> CountQueue = new();
        public int CountRunning;
        public int WidthDip = ColDefaultDip;
        /// <summary>
        /// Vertical offset in pixels, kept within 0 to MaxScrollY by ClampScrollY.
        /// </summary>
        public float ScrollY;
        public FileSystemWatcher Watcher;
        public System.Windows.Forms.Timer Debounce;
        public readonly FinderTheme.SplitterFade Fade = new();

        /// <summary>
        /// Returns -1 for null or unknown paths, which callers use as "not in this column".
        /// </summary>
        public int IndexOf(string p) => p is not null && Index.TryGetValue(p, out var i) ? i : -1;
        public FileEntry EntryOf(string p) { int i = IndexOf(p); return i >= 0 && i < Items.Count ? Items[i] : null; }
    }

    private void AddColumn(string path)
    {
        // The sticky width is looked up at _cols.Count before the add, which is the new column's
        // own position.
        var c = new Col { Path = ColumnLogic.Norm(path) };
        // v1.8.43：sticky 宽也要 clamp 到 [ColMin,ColMax]
        if (s_widthByIndex.TryGetValue(_cols.Count, out var sticky)) c.WidthDip = ColumnLogic.ClampWidth(sticky, ColMinDip, ColMaxDip);
        _cols.Add(c);
        LoadCol(c);
        StartWatch(c);
        _thumbSig = "";
    }

    private void RemoveLast()
    {
        var c = _cols[^1];
        _cols.RemoveAt(_cols.Count - 1);
        // Removing from the list first means that any callback run by KillCol sees the column
        // already gone.
        KillCol(c);
        if (_active > _cols.Count - 1) _active = Math.Max(0, _cols.Count - 1);
    }

    /// <summary>
    /// Marks the column dead before cancelling, so queued UI actions for it return early. Any
    /// rename in this column is discarded. The watcher is disabled and disposed on the thread pool
    /// rather than on the UI thread.
    /// </summary>
    private void KillCol(Col c)
    {
        c.Dead = true;
        if (_editCol == c) EndEdit(false);
        try { c.Cts?.Cancel(); } catch { }
        try { c.CountCts.Cancel(); } catch { }
        try { c.Debounce?.Stop(); c.Debounce?.Dispose(); } catch { }
        c.Debounce = null;
        var w = c.Watcher; c.Watcher = null;
        if (w is not null) Task.Run(() => { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } });
    }

    /// <summary>
    /// Keeps columns 0 to k and removes the rest from the right. For example, k = 1 with four
    /// columns removes columns 3 and 2.
    /// </summary>
    private void TruncateAfter(int k)
    {
        while (_cols.Count > k + 1) RemoveLast();
        if (_active > _cols.Count - 1) _active = Math.Max(0, _cols.Count - 1);
    }

    private void RaiseFolderChanged()
    {
        var f = CurrentFolder;
        if (ColumnLogic.SamePath(f, _lastFolder)) return;
        _lastFolder = f;
        FolderChanged?.Invoke(f);
    }

    private static bool ShowHidden
    {
        get { try { return ConfigurationService.CurrentConfig.FileManagerShowHidden; } catch { return false; } }
    }

    // ===================================================================
    // 加载 + 监听
    // ===================================================================
    private void LoadCol(Col c)
    {
        if (c.Dead) return;
        try { c.Cts?.Cancel(); } catch { }
        var cts = new CancellationTokenSource();
        c.Cts = cts;
        var tok = cts.Token;

        int req = Interlocked.Increment(ref _reqSeq);
        c.Req = req;
        c.Loading = true;
        c.TimedOut = false;
        c.LoadStart = Environment.TickCount64;
        // One shared timer serves every loading column; LoadingTick stops it when none are left.
        if (!_loadingTimer.Enabled) _loadingTimer.Start();
        string path = c.Path;
        try
        {
            DirectoryLoader.LoadAsync(path, ShowHidden, req,
                id => id == c.Req && !c.Dead,
                (batch, complete, ex) =>
                {
                    if (tok.IsCancellationRequested) return;
                    PostUi(() =>
                    {
                        if (tok.IsCancellationRequested || c.Dead || req != c.Req) return;
                        ApplyBatch(c, batch, complete, ex);
                    });
                }, tok);
        }
        catch (Exception e)
        {
            ApplyBatch(c, new List<FileEntry>(), true, e);
        }
    }

    /// <summary>
    /// Turns a load exception into the text shown in the empty column. Missing folders and access
    /// denial get fixed text, and anything else shows the exception message.
    /// </summary>
    private static string DescribeError(Exception ex) => ex switch
    {
        DirectoryNotFoundException => "这个文件夹不见了",
        UnauthorizedAccessException => "没有权限打开这个文件夹",
        _ => "打不开：" + ex.Message
    };

    /// <summary>
    /// Every batch replaces Items and rebuilds Index, so a partial batch appears as the column's
    /// full contents so far. An exception replaces the contents with an empty list and an error
    /// text.
    /// </summary>
    private void ApplyBatch(Col c, List<FileEntry> batch, bool complete, Exception ex)
    {
        if (ex is not null) { c.Items = new List<FileEntry>(); c.Error = DescribeError(ex); }
        else { c.Items = batch; c.Error = null; }
        var idx = new Dictionary<string, int>(c.Items.Count, StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < c.Items.Count; i++) idx[c.Items[i].FullPath] = i;
        c.Index = idx;
        if (complete)
        {
            c.Loading = false; c.Loaded = true; c.TimedOut = false;
            c.Selected.RemoveWhere(p => !idx.ContainsKey(p));
            if (c.FocusPath != null && !idx.ContainsKey(c.FocusPath)) c.FocusPath = null;
            if (c.AnchorPath != null && !idx.ContainsKey(c.AnchorPath)) c.AnchorPath = null;
            // Keeps the count cache from growing without limit across reloads: with 10 items it is
            // cleared once it holds more than 84 entries, and CountAsked is cleared with it so
            // counts can be requested again.
            if (c.Counts.Count > c.Items.Count * 2 + 64) { c.Counts.Clear(); c.CountAsked.Clear(); }
        }

        int myIdx = _cols.IndexOf(c);
        bool selChanged = false;
        // If the folder shown in the next column is no longer in this one, that column and
        // everything after it are closed, and this column becomes active if it was to the left of
        // the active one.
        if (complete && myIdx >= 0 && myIdx < _cols.Count - 1 && !idx.ContainsKey(_cols[myIdx + 1].Path))
        {
            TruncateAfter(myIdx);
            if (_active > myIdx) _active = myIdx;
            ClearPreview(); selChanged = true;
        }
        // The last column's preview is dropped when the previewed file has disappeared from that
        // column.
        if (complete && myIdx == _cols.Count - 1 && _pv is not null
            && ColumnLogic.SamePath(Path.GetDirectoryName(_pv.Path), c.Path) && !idx.ContainsKey(_pv.Path))
        { ClearPreview(); selChanged = true; }

        // When ResolvePending applies a parked selection, AfterSelectionChange has already raised
        // FolderChanged and SelectionChanged, so they are not raised a second time here.
        if (myIdx >= 0 && ResolvePending(c)) selChanged = false;   // 已转为子目录选中，上面已触发
        RevealIfReady(c);
        ClampScrollY(c);

        if (selChanged) { RaiseFolderChanged(); SelectionChanged?.Invoke(); ScrollToShow(false, true); }
        else if (complete && myIdx == _cols.Count - 1) SelectionChanged?.Invoke();
        // ListingDone is tied to the last column, so finishing loads in earlier columns does not
        // end the wait that SetFolder started.
        if (complete && _listingPending && myIdx == _cols.Count - 1)
        {
            _listingPending = false;
            ListingDone?.Invoke();
        }
        Invalidate();
    }

    // 解析 PendingSelect；返回 true 表示已经因此变更了选中链
    private bool ResolvePending(Col c)
    {
        if (c.PendingSelect is null) return false;
        int i = c.IndexOf(c.PendingSelect);
        if (i < 0)
        {
            if (c.Loaded && !c.Loading) c.PendingSelect = null;   // 确认不在：放弃
            return false;
        }
        c.PendingSelect = null;
        int ci = _cols.IndexOf(c);
        if (ci < 0) return false;
        SelectOnly(c, i);
        c.PendingReveal = true;
        _active = ci;
        AfterSelectionChange(ci, snap: true);
        return true;
    }

    /// <summary>
    /// Scrolls the focused row to the center. While the column is still loading, PendingReveal
    /// stays set so a later batch that moves the row centers it again.
    /// </summary>
    private void RevealIfReady(Col c)
    {
        if (!c.PendingReveal || c.FocusPath is null) return;
        int i = c.IndexOf(c.FocusPath);
        if (i < 0) { if (c.Loaded && !c.Loading) c.PendingReveal = false; return; }
        EnsureRowVisible(c, i, center: true);
        if (c.Loaded) c.PendingReveal = false;
    }

    /// <summary>
    /// A column times out only if it is still loading, has no items yet, and has waited past the
    /// limit. UNC paths starting with two backslashes get 2000ms, other paths 5000ms. The repaint
    /// on every tick also lets the loading text appear once 300ms have passed.
    /// </summary>
    private void LoadingTick()
    {
        bool any = false;
        long now = Environment.TickCount64;
        foreach (var c in _cols)
        {
            if (!c.Loading) continue;
            any = true;
            // 网络路径 2 秒、本地 5 秒无条目即算超时
            long lim = c.Path.StartsWith(@"\\", StringComparison.Ordinal) ? 2000 : 5000;
            if (!c.TimedOut && c.Items.Count == 0 && now - c.LoadStart > lim) { c.TimedOut = true; }
        }
        if (!any) _loadingTimer.Stop();
        Invalidate();
    }

    // ---------- FileSystemWatcher（§5.7）----------
    private void StartWatch(Col c)
    {
        string path = c.Path;
        Task.Run(() =>
        {
            FileSystemWatcher w = null;
            try
            {
                if (c.Dead || !Directory.Exists(path)) return;
                w = new FileSystemWatcher(path)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size
                                   | NotifyFilters.LastWrite,
                    IncludeSubdirectories = false,
                    InternalBufferSize = 64 * 1024
                };
                FileSystemEventHandler h = (_, _) => Poke(c);
                w.Created += h; w.Deleted += h; w.Changed += h;
                w.Renamed += (_, _) => Poke(c);
                // A watcher error, for example a buffer overflow, throws the watcher away, reloads
                // the column, and starts a new watcher.
                w.Error += (_, _) => PostUi(() =>
                {
                    if (c.Dead) return;
                    var old = c.Watcher; c.Watcher = null;
                    if (old is not null) Task.Run(() => { try { old.EnableRaisingEvents = false; old.Dispose(); } catch { } });
                    LoadCol(c);
                    StartWatch(c);
                });
                w.EnableRaisingEvents = true;
            }
            catch { try { w?.Dispose(); } catch { } return; }
            var made = w;
            PostUi(() => { if (c.Dead || c.Watcher is not null) Task.Run(() => { try { made.EnableRaisingEvents = false; made.Dispose(); } catch { } }); else c.Watcher = made; });
        });
    }

    // 合并 300ms，单线程模型下天然合并（§5.7）
    private void Poke(Col c)
    {
        PostUi(() =>
        {
            if (c.Dead) return;
            if (c.Debounce is null)
            {
                var t = new System.Windows.Forms.Timer { Interval = 300 };
                t.Tick += (_, _) =>
                {
                    t.Stop();
                    if (!c.Dead) LoadCol(c);
                };
                c.Debounce = t;
            }
            if (!c.Debounce.Enabled) c.Debounce.Start();
        });
    }

    // ===================================================================
    // 子项计数（≤300ms，超时显示空白，硬规则 8）
    // ===================================================================
    private void RequestCount(Col c, string path)
    {
        if (c.Dead || c.Counts.ContainsKey(path) || !c.CountAsked.Add(path)) return;
        c.CountQueue.Enqueue(path);
        PumpCounts(c);
    }

    /// <summary>
    /// Starts up to 4 counts at a time for this column. Each one finishes on the UI thread, stores
    /// its result and pumps again, so the queue drains four at a time. A faulted count is stored as
    /// -1.
    /// </summary>
    private void PumpCounts(Col c)
    {
        bool showHidden = ShowHidden;
        while (!c.Dead && c.CountRunning < 4 && c.CountQueue.Count > 0)
        {
            string p = c.CountQueue.Dequeue();
            c.CountRunning++;
            var tok = c.CountCts.Token;
            Task.Run(() => CountEntries(p, showHidden, tok)).ContinueWith(t =>
            {
                int n = t.IsCompletedSuccessfully ? t.Result : -1;
                PostUi(() =>
                {
                    // The running count drops even for a dead column, so the cap stays correct for
                    // as long as the column object is still referenced.
                    c.CountRunning--;       // 列销毁时也放行排队项
                    if (c.Dead) return;         // 死列不再 Invalidate
                    c.Counts[p] = n;
                    InvalidateSoon();
                    PumpCounts(c);
                });
            }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Returns -1 when cancelled, when enumeration throws, or when it takes more than 300ms. The
    /// time and the token are checked every 32 entries, and checked once more at the end, so a
    /// listing that finishes in 320ms still returns -1.
    /// </summary>
    internal static int CountEntries(string path, bool showHidden, CancellationToken tok)
    {
        if (tok.IsCancellationRequested) return -1;
        var sw = Stopwatch.StartNew();
        int n = 0;
        try
        {
            var opt = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = false,
                AttributesToSkip = showHidden ? 0 : FileAttributes.Hidden | FileAttributes.System
            };
            foreach (var _ in Directory.EnumerateFileSystemEntries(path, "*", opt))
            {
                n++;
                if ((n & 31) == 0 && (tok.IsCancellationRequested || sw.ElapsedMilliseconds > 300)) return -1;
            }
        }
        catch { return -1; }
        return sw.ElapsedMilliseconds <= 300 ? n : -1;
    }

    // ===================================================================
    // 线程切换：句柄未建时排队，建好后统一下发
    // ===================================================================
    private void PostUi(Action a)
    {
        if (IsDisposed) return;
        lock (_uiGate)
        {
            if (!_handleReady)
            {
                (_uiQueue ??= new List<Action>()).Add(a);
                return;
            }
        }
        try { BeginInvoke(a); } catch { }
    }

    /// <summary>
    /// The queue is taken under the lock but run outside it, so actions that post again do not
    /// block on _uiGate.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        List<Action> queued;
        lock (_uiGate)
        {
            _handleReady = true;
            queued = _uiQueue;
            _uiQueue = null;
        }
        if (queued != null)
            foreach (var a in queued)
            {
                try { BeginInvoke(a); } catch { }
            }
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        lock (_uiGate) { _handleReady = false; }
        base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// Coalesces the repaints asked for by child-count results into one posted Invalidate. The flag
    /// is set and cleared only on the UI thread.
    /// </summary>
    private void InvalidateSoon()
    {
        if (_invalPosted) return;
        _invalPosted = true;
        PostUi(() => { _invalPosted = false; Invalidate(); });
    }

    /// <summary>
    /// Deactivate closes every column first, so loads, counts and watchers are cancelled before the
    /// timers and the web preview are disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try { Deactivate(); } catch { }
            _anim.Dispose();
            _thumbTimer.Dispose();
            _loadingTimer.Dispose();
            _tip?.Dispose();
            _springTimer?.Dispose();
            _splitTimer?.Dispose();
            try { _web?.Silence("分栏关闭"); } catch { }
            try { _web?.Dispose(); } catch { }
            _web = null;
        }
        base.Dispose(disposing);
    }

    // ===================================================================
    // 鼠标
    // ===================================================================
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!Focused && CanFocus) Focus();
        HitTest(e.Location, out int ci, out int row, out int grip);
        _pendingSingle = null;

        if (e.Button == MouseButtons.Left && grip >= 0)
        {
            // A double press on a splitter auto-fits that column. A single press starts resizing
            // from the current width and captures the mouse.
            if (e.Clicks >= 2) { AutoFit(grip); return; }
            _resizeCol = grip; _resizeStartX = e.X; _resizeStartW = _cols[grip].WidthDip;
            Capture = true; UpdateSplitFades(); return;
        }

        if (ci < 0)                                            // 预览区
        {
            if (e.Button == MouseButtons.Left && _pvKind == PvKind.File && _pv is not null)
            {
                int b = PreviewButtonAt(e.Location);
                if (b == 0) OpenFileRequested?.Invoke(_pv.Path);
                else if (b == 1) CopyPathText(_pv.Path);
                else if (b == 2) ShowPreviewMoreMenu();
            }
            else if (e.Button == MouseButtons.Right && _pvKind == PvKind.File && _pv is not null)
                ShowItemMenu(new() { _pv.Path }, PointToScreen(e.Location), _cols.Count - 1);
            return;
        }

        var c = _cols[ci];
        bool ctrl = (ModifierKeys & Keys.Control) != 0, shift = (ModifierKeys & Keys.Shift) != 0;
        if (e.Button == MouseButtons.Right)
        {
            if (row >= 0)
            {
                string p = c.Items[row].FullPath;
                if (!c.Selected.Contains(p)) { SelectOnly(c, row); _active = ci; AfterSelectionChange(ci, snap: false); }
                else { _active = ci; Invalidate(); }
                ShowItemMenu(SelectedOrdered(c), PointToScreen(e.Location), ci);
            }
            else { _active = ci; Invalidate(); ShowBlankMenu(c, PointToScreen(e.Location), ci); }
            return;
        }
        if (e.Button != MouseButtons.Left) return;

        // 卡死态：没条目时首行以下的点击 = 重试
        if (row < 0 && c.Items.Count == 0 && (c.TimedOut || c.Error != null))
        {
            LoadCol(c);
            if (c.Watcher is null) StartWatch(c);
            Invalidate(); return;
        }
        _active = ci;
        if (row >= 0)
        {
            string p = c.Items[row].FullPath;
            if (ctrl) { ToggleSel(c, row); AfterSelectionChange(ci, snap: true); }
            else if (shift) { RangeSel(c, row, false); AfterSelectionChange(ci, snap: true); }
            else if (c.Selected.Contains(p) && c.Selected.Count > 1) { _pendingSingle = p; c.FocusPath = p; }   // 轻击要先确认是不是拖
            else
            {
                // Pressing the row that is already the only selection in the last column skips
                // rebuilding columns and preview, and only raises SelectionChanged again.
                bool same = c.Selected.Count == 1 && c.Selected.Contains(p);
                SelectOnly(c, row);
                if (!same || ci != _cols.Count - 1 || _cols.Count == 0) AfterSelectionChange(ci, snap: true);
                else { SelectionChanged?.Invoke(); Invalidate(); }
            }
            _pressPt = e.Location; _pressCol = ci; _dragCandidate = true;
        }
        else if (!ctrl) { c.Selected.Clear(); AfterSelectionChange(ci, snap: false); }
        Invalidate();
    }

    /// <summary>
    /// While resizing, the pointer's movement is turned from pixels into dip: at scale 1.5,
    /// starting from 232 and moving 60px gives 272 before clamping. The resize branch returns
    /// before any hover handling.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_resizeCol >= 0 && _resizeCol < _cols.Count)
        {
            double dpr = FinderTheme.Ui(MonoDpi.Of(this));
            int w = _resizeStartW + (int)Math.Round((e.X - _resizeStartX) / dpr);
            _cols[_resizeCol].WidthDip = ColumnLogic.ClampWidth(w, ColMinDip, ColMaxDip);
            ClampScrollX(); RepositionEdit(); Invalidate(); return;
        }
        if (_dragCandidate && e.Button == MouseButtons.Left && _pressCol >= 0 && _pressCol < _cols.Count)
        {
            var drag = SystemInformation.DragSize;
            // A drag starts once the pointer moves more than half the system drag rectangle on
            // either axis; _pendingSingle is dropped so the multi-selection is dragged as a whole.
            if (Math.Abs(e.X - _pressPt.X) > drag.Width / 2 || Math.Abs(e.Y - _pressPt.Y) > drag.Height / 2)
            {
                _dragCandidate = false; _pendingSingle = null;
                StartDrag(_cols[_pressCol]);
                return;
            }
        }
        HitTest(e.Location, out int ci, out int row, out int grip);
        // Preview-bar buttons are hit-tested only outside the columns and grips, and drive both
        // the hand cursor and the button tooltip.
        int btn = ci < 0 && grip < 0 ? PreviewButtonAt(e.Location) : -1;
        Cursor = grip >= 0 ? Cursors.SizeWE : btn >= 0 ? Cursors.Hand : Cursors.Default;   // v1.8.51 硬规则 42
        if (ci != _hoverCol || row != _hoverRow || grip != _gripHover || btn != _pvHoverBtn)
        {
            _hoverCol = ci; _hoverRow = row; _gripHover = grip; _pvHoverBtn = btn;
            UpdateButtonTip(btn);
            Invalidate();
        }
        UpdateSplitFades();
    }

    /// <summary>
    /// Advances every column's splitter fade toward the hover and resize state. A 16ms timer keeps
    /// calling back while any fade is still animating, and stops once none are.
    /// </summary>
    private void UpdateSplitFades()
    {
        bool needMore = false;
        bool changed = false;
        for (int i = 0; i < _cols.Count; i++)
        {
            var f = _cols[i].Fade;
            if (f.Update(i == _gripHover, i == _resizeCol)) changed = true;
            if (f.Animating) needMore = true;
        }
        if (changed) Invalidate();
        if (needMore)
        {
            if (_splitTimer is null)
            {
                _splitTimer = new System.Windows.Forms.Timer { Interval = 16 };
                _splitTimer.Tick += (_, _) => UpdateSplitFades();
            }
            if (!_splitTimer.Enabled) _splitTimer.Start();
        }
        else _splitTimer?.Stop();
    }

    /// <summary>
    /// After a resize, the width is stored as sticky for that column position, and horizontal
    /// scroll is snapped without animation. A deferred single click then collapses the
    /// multi-selection, provided the row still exists.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_resizeCol >= 0)
        {
            if (_resizeCol < _cols.Count) s_widthByIndex[_resizeCol] = _cols[_resizeCol].WidthDip;
            _resizeCol = -1; Capture = false;
            UpdateSplitFades();
            ScrollToShow(false, false);
            Invalidate();
        }
        if (_pendingSingle is not null && _pressCol >= 0 && _pressCol < _cols.Count)
        {
            var c = _cols[_pressCol];
            int i = c.IndexOf(_pendingSingle);
            _pendingSingle = null;
            if (i >= 0) { SelectOnly(c, i); AfterSelectionChange(_pressCol, snap: true); }
        }
        _dragCandidate = false;
    }

    /// <summary>
    /// Double-clicking a folder moves activity into the next column when that column already shows
    /// the folder, and focuses its first row without selecting it. Double-clicking a file asks the
    /// host to open it.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button != MouseButtons.Left) return;
        HitTest(e.Location, out int ci, out int row, out int grip);
        if (grip >= 0 || ci < 0 || row < 0) return;
        var ent = _cols[ci].Items[row];
        if (ent.IsDirectory)
        {
            if (ci + 1 < _cols.Count && ColumnLogic.SamePath(_cols[ci + 1].Path, ent.FullPath))
            {
                _active = ci + 1;
                var nc = _cols[ci + 1];
                if (nc.Selected.Count == 0 && nc.Items.Count > 0) nc.FocusPath = nc.AnchorPath = nc.Items[0].FullPath;
                ScrollToShow(false, true); Invalidate();
            }
        }
        else OpenFileRequested?.Invoke(ent.FullPath);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hoverCol != -1 || _hoverRow != -1 || _gripHover != -1 || _pvHoverBtn != -1)
        {
            _hoverCol = _hoverRow = _gripHover = _pvHoverBtn = -1;
            UpdateButtonTip(-1);
            Invalidate();
        }
        UpdateSplitFades();
    }

    /// <summary>
    /// Any rename in progress is committed first. Shift, or the pointer being over the preview
    /// area, scrolls horizontally by 89dip per 120 units of delta. A plain wheel scrolls the column
    /// under the pointer by the system line count times the row height, for example 3 × 26 = 78px
    /// per notch at scale 1.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_edit is not null) EndEdit(true);
        HitTest(e.Location, out int ci, out _, out _);
        if ((ModifierKeys & Keys.Shift) != 0 || ci < 0)
        {
            // Shift+滚轮 / 预览区 → 横向；裸滚轮 = 列内纵向
            int max = Math.Max(0, ColsWidth() + (HasPreviewPane ? PreviewW() : 0) - ClientSize.Width);
            // With no horizontal overflow over a column, the Shift+wheel case falls through to
            // vertical scrolling.
            if (max > 0 || ci < 0)
            {
                _anim.Stop();
                _scrollX = Math.Clamp(_scrollX - e.Delta * S(89) / 120f, 0, max);
                Invalidate();
                return;
            }
        }
        if (ci < 0) return;
        var c = _cols[ci];
        int lines = Math.Max(1, SystemInformation.MouseWheelScrollLines);
        c.ScrollY -= e.Delta / 120f * lines * RowH;
        ClampScrollY(c);
        Invalidate();
    }

    // ===================================================================
    // 列宽
    // ===================================================================
    private void AutoFit(int ci)
    {
        if (ci < 0 || ci >= _cols.Count) return;
        var c = _cols[ci];
        int max = 0; bool anyDir = false;
        double dpr = FinderTheme.Ui(MonoDpi.Of(this));
        int n = Math.Min(c.Items.Count, 3000);
        for (int i = 0; i < n; i++)
        {
            var it = c.Items[i];
            if (it.IsDirectory) anyDir = true;
            int w = TextRenderer.MeasureText(it.Name, FinderTheme.Body, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            if (w > max) max = w;
        }
        c.WidthDip = ColumnLogic.AutoFitWidth((int)Math.Ceiling(max / dpr), anyDir, ColMinDip, AutoFitMaxDip);
        s_widthByIndex[ci] = c.WidthDip;
        ClampScrollX(); ScrollToShow(false, true);
        RepositionEdit(); Invalidate();
    }

    // ===================================================================
    // 键盘
    // ===================================================================
    protected override bool IsInputKey(Keys keyData)
    {
        Keys k = keyData & Keys.KeyCode;
        if (k == Keys.Enter || k == Keys.Space || k == Keys.Up || k == Keys.Down || k == Keys.Left || k == Keys.Right
            || k == Keys.Prior || k == Keys.Next || k == Keys.Home || k == Keys.End
            || k == Keys.PageUp || k == Keys.PageDown) return true;
        return base.IsInputKey(keyData);
    }

    /// <summary>
    /// Keys are ignored while renaming or when Alt is held. `before` keeps the active index from
    /// the start, so AfterSelectionChange rebuilds from that column even if the key changed
    /// _active.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Handled || _edit is not null || e.Alt) return;
        var c = ActiveCol;
        if (c is null) return;
        int before = _active;
        bool handled = true;
        switch (e.KeyCode)
        {
            case Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Home or Keys.End
                when !e.Control:
            {
                // A page is one row less than the rows that fit: a height of 520 with 26px rows
                // gives 19. A negative result from MoveIndex, as in an empty column, does nothing.
                int cur = c.IndexOf(c.FocusPath);
                int page = Math.Max(1, ClientSize.Height / RowH - 1);
                int nidx = ColumnLogic.MoveIndex(c.Items.Count, cur, e.KeyCode, page);
                if (nidx < 0) break;
                if (e.Shift) RangeSel(c, nidx, false); else SelectOnly(c, nidx);
                EnsureRowVisible(c, nidx);
                AfterSelectionChange(before, snap: true);
                break;
            }
            case Keys.Right: GoRight(); break;
            case Keys.Left or Keys.Back: GoLeft(); break;
            case Keys.Enter:
            {
                var ordered = SelectedOrdered(c);
                if (ordered.Count == 0) break;
                var e0 = c.EntryOf(ordered[0]);
                if (e0 is null) break;
                if (e0.IsDirectory) GoRight();
                else OpenFileRequested?.Invoke(e0.FullPath);
                break;
            }
            // Space opens the full preview for the focused or first selected item, unless a
            // type-ahead search is running.
            case Keys.Space:                                   // 输入查找中空格交给类型查找
                if (_ta.Typing) { handled = false; break; }
                RequestPreview(c);
                break;
            case Keys.F2: BeginRename(); break;
            case Keys.Apps: ShowMenuFromKeyboard(); break;
            case Keys.F10 when e.Shift && !e.Control: ShowMenuFromKeyboard(); break;
            case Keys.F5: RefreshNow(); break;
            case Keys.Delete:
                DeleteSelected(c);
                break;
            case Keys.A:
                if (e.Control)
                {
                    c.Selected.Clear();
                    foreach (var it in c.Items) c.Selected.Add(it.FullPath);
                    AfterSelectionChange(before, snap: false);
                }
                else handled = false;
                break;
            case Keys.C:
                if (e.Control && !e.Shift) CopySelected(c, false);
                else if (e.Control && e.Shift) CopyPathText(string.Join(Environment.NewLine,
                    SelectedOrdered(c).DefaultIfEmpty(c.Path)));   // 没选中就用当前列路径
                else handled = false;
                break;
            case Keys.X:
                if (e.Control) CopySelected(c, true);
                else handled = false;
                break;
            case Keys.V:
                if (e.Control) Paste(c);
                else handled = false;
                break;
            case Keys.Z:
                if (e.Control) Undo();
                else handled = false;
                break;
            default: handled = false; break;
        }
        if (handled) { e.Handled = true; e.SuppressKeyPress = true; }
    }

    /// <summary>
    /// Printable keys without Ctrl or Alt feed the type-ahead search. TypeAheadState decides which
    /// characters count and searches names starting from the focused row; a match becomes the
    /// single selection and is centered.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (e.Handled || _edit is not null || char.IsControl(e.KeyChar)) return;
        if ((ModifierKeys & (Keys.Control | Keys.Alt)) != 0) return;
        var c = ActiveCol;
        if (c is null) return;
        if (!_ta.Accepts(e.KeyChar)) return;
        int found = _ta.Next(c.Items.Count, i => c.Items[i].Name, c.IndexOf(c.FocusPath), e.KeyChar);
        if (found >= 0)
        {
            SelectOnly(c, found); EnsureRowVisible(c, found, center: true);
            AfterSelectionChange(_active, snap: true);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Moves activity into the next column only if that column has items. If nothing is selected
    /// there, it selects the focused row, or the first row when there is no focus, which can open a
    /// further column when that row is a folder.
    /// </summary>
    private void GoRight()
    {
        if (ActiveCol is null) return;
        if (_active + 1 >= _cols.Count) return;
        var next = _cols[_active + 1];
        if (next.Items.Count == 0) return;
        _active++;
        if (next.Selected.Count == 0)
        {
            int i = Math.Max(0, next.IndexOf(next.FocusPath));
            SelectOnly(next, i); EnsureRowVisible(next, i);
            AfterSelectionChange(_active, snap: true);
        }
        else { ScrollToShow(false, true); Invalidate(); }
    }

    /// <summary>
    /// Clears the active column's selection, closes the columns to its right, and moves activity
    /// one column left. That column's folder row stays selected, so the column just left stays open
    /// but empty of selection.
    /// </summary>
    private void GoLeft()
    {
        if (_active <= 0) return;
        _cols[_active].Selected.Clear();
        TruncateAfter(_active);
        ClearPreview();
        _active--;
        RaiseFolderChanged();
        SelectionChanged?.Invoke();
        ScrollToShow(false, true); Invalidate();
    }

    /// <summary>
    /// Collects the openable files in display order and asks the host to preview them, starting at
    /// the target. The target is the focused row if it is selected, otherwise the first selected
    /// row; if the target is not openable, nothing happens.
    /// </summary>
    private void RequestPreview(Col c)
    {
        var ordered = SelectedOrdered(c);
        string target = c.FocusPath != null && c.Selected.Contains(c.FocusPath) ? c.FocusPath : ordered.FirstOrDefault();
        if (target is null) return;
        var all = new List<string>();
        int idx = -1;
        foreach (var e in c.Items)
        {
            if (!PreviewKind.IsOpenable(e.FullPath)) continue;
            if (string.Equals(e.FullPath, target, StringComparison.OrdinalIgnoreCase)) idx = all.Count;
            all.Add(e.FullPath);
        }
        if (idx < 0) return;
        PreviewRequested?.Invoke(all, idx);
    }

    // ===================================================================
    // 文件操作
    // ===================================================================
    private void DeleteSelected(Col c)
    {
        var ordered = SelectedOrdered(c);
        if (ordered.Count == 0) return;
        if (TestGuard.BlockFileOp(this, c.Path, "移到回收站（Delete）")) return;
        int last = c.IndexOf(ordered[^1]), first = c.IndexOf(ordered[0]);
        string next = null;
        for (int i = last + 1; i < c.Items.Count && next == null; i++) if (!c.Selected.Contains(c.Items[i].FullPath)) next = c.Items[i].FullPath;
        for (int i = first - 1; i >= 0 && next == null; i--) if (!c.Selected.Contains(c.Items[i].FullPath)) next = c.Items[i].FullPath;
        c.PendingSelect = next;
        FileOps.DeleteToRecycleBin(ordered, () => PostUi(() => { if (!c.Dead) LoadCol(c); }));
        StatusMessage?.Invoke($"已把 {ordered.Count} 项移到回收站，Ctrl+Z 可还原");
    }

    private void CopySelected(Col c, bool cut)
    {
        var ordered = SelectedOrdered(c);
        if (ordered.Count == 0) return;
        if (TestGuard.Block(this, (cut ? "剪切" : "复制") + "（剪贴板）")) return;
        FileOps.CopyToClipboard(ordered, cut);
        StatusMessage?.Invoke($"已{(cut ? "剪切" : "复制")} {ordered.Count} 项");
    }

    private void Paste(Col c)
    {
        if (TestGuard.BlockFileOp(this, c.Path, "粘贴")) return;
        if (!FileOps.CanPaste()) return;
        FileOps.PasteFromClipboard(c.Path, () => PostUi(() => { if (!c.Dead) LoadCol(c); }));
    }

    /// <summary>
    /// Undo can touch any folder, so every open column is reloaded after it.
    /// </summary>
    private void Undo()
    {
        if (TestGuard.Block(this, "Ctrl+Z 撤销")) return;
        FileOps.UndoBatch(out var msg);
        StatusMessage?.Invoke(msg);
        RefreshNow();
    }

    private void CopyPathText(string text)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (TestGuard.Block(this, "复制路径（剪贴板）")) return;
        try { Clipboard.SetText(text); StatusMessage?.Invoke("已复制路径"); } catch { }
    }

    /// <summary>
    /// The menu host is given the column's folder, or CurrentFolder when the column index is out of
    /// range.
    /// </summary>
    private void ShowItemMenu(List<string> paths, Point screenPt, int ci)
    {
        if (paths.Count == 0) return;
        if (TestGuard.Block(this, "右键菜单（测试实例不弹）")) return;
        FilesContextMenu.ShowForItems(new MenuHost(this, ci >= 0 && ci < _cols.Count ? _cols[ci].Path : CurrentFolder, paths), screenPt, paths[0]);
    }

    private void ShowBlankMenu(Col c, Point screenPt, int ci)
    {
        if (TestGuard.Block(this, "空白处右键菜单（测试实例不弹）")) return;
        FilesContextMenu.ShowForBackground(new MenuHost(this, c.Path, Array.Empty<string>()), screenPt);
    }

    internal IFilesMenuHost CreateMenuHost(string folder, IReadOnlyList<string> paths) => new MenuHost(this, folder, paths);

    /// <summary>
    /// Puts the keyboard menu just under the focused selected row, offset 24dip from its left and
    /// clamped into the client area. With nothing to anchor to, it appears 24dip from the top-left
    /// corner.
    /// </summary>
    private void ShowMenuFromKeyboard()
    {
        var c = ActiveCol;
        int off = S(24);
        var pt = new Point(off, off);
        if (c is null) return;
        var sel = SelectedOrdered(c);
        if (sel.Count > 0)
        {
            int i = c.IndexOf(c.FocusPath != null && c.Selected.Contains(c.FocusPath) ? c.FocusPath : sel[0]);
            if (i >= 0)
            {
                var rr = RowRect(_active, i);
                pt = new Point(Math.Clamp(rr.X + off, 0, Math.Max(0, ClientSize.Width - 1)),
                               Math.Clamp(rr.Bottom - 2, 0, Math.Max(0, ClientSize.Height - 1)));
            }
            ShowItemMenu(sel, PointToScreen(pt), _active);
            return;
        }
        ShowBlankMenu(c, PointToScreen(pt), _active);
    }

    // 列视图也支持 F2
    public bool BeginRename()
    {
        var c = ActiveCol;
        if (c is null || c.Dead) return false;
        string p = c.FocusPath != null && c.Selected.Contains(c.FocusPath) ? c.FocusPath : SelectedOrdered(c).FirstOrDefault();
        int i = c.IndexOf(p);
        if (p is null || i < 0) return false;
        if (TestGuard.BlockFileOp(this, c.Path, "改名")) return false;
        EndEdit(true);
        var e = c.Items[i];
        EnsureRowVisible(c, i);
        // 行可能被滚到横向视口外：先拉回来，编辑框位置依赖两个坐标
        AnimateTo(ColumnLogic.ScrollTarget(WidthList(), ClientSize.Width, (int)_scrollX, _active, false), animate: false);
        var box = new TextBox
        {
            BorderStyle = BorderStyle.FixedSingle, Font = FinderTheme.Body,
            Text = e.Name, BackColor = FinderTheme.Content, ForeColor = FinderTheme.Text
        };
        _edit = box;
        _editCol = c; _editPath = e.FullPath;
        Controls.Add(box);
        RepositionEdit();
        box.KeyDown += (_, ke) =>
        {
            if (ke.KeyCode == Keys.Enter) { ke.SuppressKeyPress = true; ke.Handled = true; EndEdit(true); }
            else if (ke.KeyCode == Keys.Escape) { ke.SuppressKeyPress = true; ke.Handled = true; EndEdit(false); }
        };
        // Ending on focus loss is posted so the focus change can finish first. The _edit == box
        // check stops a late post from ending a newer edit.
        box.LostFocus += (_, _) =>
        {
            if (IsHandleCreated) BeginInvoke(new Action(() => { if (_edit == box) EndEdit(true); }));
        };
        box.Focus();
        // Preselects the length that ColumnLogic.BaseNameLength returns for the name, with folders
        // treated separately.
        box.Select(0, ColumnLogic.BaseNameLength(e.Name, e.IsDirectory));
        Invalidate();
        return true;
    }

    /// <summary>
    /// Places the box right of the row's icon, at least 55dip wide. Scrolling, resizing or a reload
    /// can call this after the column or row is gone, in which case the edit is discarded.
    /// </summary>
    private void RepositionEdit()
    {
        if (_edit is null || _editCol is null) return;
        int ci = _cols.IndexOf(_editCol);
        int ri = _editCol.IndexOf(_editPath);
        if (ci < 0 || ri < 0) { EndEdit(false); return; }
        var rr = RowRect(ci, ri);
        int iconSize = S(IconDip);
        int lx = rr.X + S(8) + iconSize + S(4);
        int h = _edit.PreferredHeight;
        _edit.Bounds = new Rectangle(lx, rr.Y + (rr.Height - h) / 2,
            Math.Max(S(55), rr.Right - S(4) - lx), h);
    }

    /// <summary>
    /// Commits only for a trimmed, non-empty name that differs from the current one by ordinal
    /// comparison, so a change of case alone counts as a rename. After a successful rename the
    /// selection is cleared and the new path is parked, so the reload reselects the item under its
    /// new name.
    /// </summary>
    private void EndEdit(bool commit)
    {
        if (_edit is null || _editEnding) return;
        var box = _edit;
        var col = _editCol;
        string src = _editPath;
        string name = box.Text.Trim();
        bool hadFocus = box.Focused;
        if (commit && col is not null && !col.Dead && name.Length > 0
            && !string.Equals(name, Path.GetFileName(src), StringComparison.Ordinal))
        {
            // FRD-REQ-050：同父目录下与现有兄弟重名 → 提示并阻止
            var err = ColumnLogic.CheckNewName(src, name, p => File.Exists(p) || System.IO.Directory.Exists(p));
            // On a name clash the tip is shown. A box that still has focus stays open for another
            // try; if it lost focus, the edit is discarded.
            if (err is not null)
            {
                ShowTip(err, box);
                if (hadFocus) return;      // 还在编辑：留着改
            }
            else
            {
                _editEnding = true;
                try
                {
                    if (!TestGuard.BlockFileOp(this, col.Path, "改名 " + Path.GetFileName(src))
                        && FileOps.Rename(src, name, out var newPath))
                    {
                        col.Selected.Clear(); col.PendingSelect = newPath;
                        LoadCol(col);
                    }
                }
                finally { _editEnding = false; }
            }
        }
        _edit = null; _editCol = null; _editPath = "";
        try { Controls.Remove(box); box.Dispose(); } catch { }
        if (hadFocus && CanFocus) Focus();      // Enter/Esc 后把键盘焦点还给列视图
        Invalidate();
    }

    /// <summary>
    /// The tip appears under the edit box when the box is a child of this control, otherwise near
    /// the top-left corner, and hides after 2600ms.
    /// </summary>
    private void ShowTip(string text, Control at)
    {
        try
        {
            _tip ??= new ToolTip { ToolTipIcon = ToolTipIcon.Warning, ToolTipTitle = "改不了这个名字" };
            var pt = at.Parent == this ? new Point(at.Left, at.Bottom + S(2)) : new Point(S(21), S(21));
            _tip.Show(text, this, pt, 2600);
        }
        catch { }
    }

    // ===================================================================
    // 拖出（DoDragDrop 阻塞本控件事件循环，硬规则 4）
    // ===================================================================
    private void StartDrag(Col c)
    {
        if (TestGuard.Block(this, "拖出文件（DoDragDrop）")) return;
        string[] paths = SelectedOrdered(c).ToArray();
        if (paths.Length == 0) return;
        var data = new DataObject(DataFormats.FileDrop, paths);
        // 首选效果：复制 | 链接
        data.SetData("Preferred DropEffect", new MemoryStream(new byte[] { 5, 0, 0, 0 }));
        _dragOut = paths;
        try { DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link); }
        catch (Exception) { }
        finally
        {
            _dragOut = Array.Empty<string>();
            EndDragIn();
            if (!c.Dead) Poke(c);
        }
    }

    private bool IsDragSource(string path) =>
        _dragOut.Any(s => string.Equals(s, path, StringComparison.OrdinalIgnoreCase));

    // 返回 null = 不可放；col/row = 文件夹落点列与行（row<0 = 整列）
    private string DropTargetAt(Point client, out int col, out int row)
    {
        HitTest(client, out col, out row, out int grip);
        if (grip >= 0) { col = grip; row = -1; }
        if (col >= 0 && col < _cols.Count)
        {
            var c = _cols[col];
            if (row >= 0)
            {
                var e = c.Items[row];
                if (e.IsDirectory && !IsDragSource(e.FullPath)) return e.FullPath;
                row = -1;   // 落在文件或源自身上 = 放到本列背景
            }
            return c.Path;
        }
        if (_cols.Count > 0 && client.X >= ColX(_cols.Count))   // 预览区落点 = 最后一列
        {
            col = _cols.Count - 1; row = -1;
            var c = _cols[^1];
            return c.Path;
        }
        col = -1; row = -1;
        return null;
    }

    // FRD-REQ-028：路由结论（复制/移动/拒绝）与文字提示走同一条规则（FRD-REQ-051）
    private DragDropEffects EffectFor(DragEventArgs e, string target)
    {
        if (string.IsNullOrEmpty(target)) return DragDropEffects.None;
        var srcs = _dragFiles ?? FileDropRules.GetFiles(e.Data);
        if (srcs is null || srcs.Length == 0) return DragDropEffects.None;
        var d = FileDropRules.Decide(e, target);
        if (d == DragDropEffects.None) return d;
        d &= e.AllowedEffect;
        // 源端不允许所选效果时退回 Copy（若允许）
        if (d == DragDropEffects.None) d = (e.AllowedEffect & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy : DragDropEffects.None;
        if (d == DragDropEffects.None) return d;
        return FolderPeekWindow.EffectiveSources(srcs, target, d == DragDropEffects.Move).Count > 0 ? d : DragDropEffects.None;
    }

    protected override void OnDragEnter(DragEventArgs e) { base.OnDragEnter(e); _dragFiles = FileDropRules.GetFiles(e.Data); HandleDragOver(e); }
    protected override void OnDragOver(DragEventArgs e) { base.OnDragOver(e); HandleDragOver(e); }
    protected override void OnDragLeave(EventArgs e) { base.OnDragLeave(e); EndDragIn(); }

    // DoDragDrop 返回后也无条件清理拖入态
    private void EndDragIn()
    {
        _dragFiles = null; _dropHint = null;
        _dropCol = _dropRow = -1; _springCol = _springRow = -1;
        _springTimer?.Stop(); Invalidate();
    }

    /// <summary>
    /// Recomputes target, effect, highlight and hint on every drag-over. Hovering the same folder
    /// row for 700ms opens it, and the spring timer triggers this even while the pointer stays
    /// still.
    /// </summary>
    private void HandleDragOver(DragEventArgs e)
    {
        var local = PointToClient(new Point(e.X, e.Y));
        string tgt = DropTargetAt(local, out int col, out int row);
        var effect = EffectFor(e, tgt);
        e.Effect = effect;
        if (effect == DragDropEffects.None) { col = -1; row = -1; }   // 不可放 = 没有任何高亮（硬规则 33 / FRD-REQ-052）
        if (col != _dropCol || row != _dropRow)
        {
            _dropCol = col; _dropRow = row;
        }
        int n = (_dragFiles ?? FileDropRules.GetFiles(e.Data))?.Length ?? 0;
        string dest = tgt is null ? ""
            : PromoData.DemoTitle(tgt) ?? Path.GetFileName(tgt.TrimEnd('\\'));
        if (string.IsNullOrEmpty(dest)) dest = tgt ?? "";
        _dropHint = effect switch
        {
            DragDropEffects.Move => $"松手：移动 {n} 项到「{dest}」 · Ctrl 改成复制",
            DragDropEffects.None => null,
            _ => $"松手：复制 {n} 项到「{dest}」 · Shift 改成移动"
        };
        _dropHintPt = local;
        if (row >= 0)
        {
            if (col != _springCol || row != _springRow)
            {
                _springCol = col; _springRow = row; _springSince = Environment.TickCount64; EnsureSpringTimer();
            }
            else if (Environment.TickCount64 - _springSince >= 700)
                SpringOpen();
        }
        else { _springCol = _springRow = -1; _springTimer?.Stop(); }
        Invalidate();
    }

    private void EnsureSpringTimer()
    {
        if (_springTimer is null)
        {
            _springTimer = new System.Windows.Forms.Timer { Interval = 100 };
            _springTimer.Tick += (_, _) =>
            {
                if (_springCol < 0 || _springRow < 0) { _springTimer.Stop(); return; }
                if (Environment.TickCount64 - _springSince >= 700) SpringOpen();
            };
        }
        _springTimer.Start();
    }

    /// <summary>
    /// Opens the hovered folder by selecting it, which adds its column through
    /// AfterSelectionChange. If it is already the single selection and a column exists to its
    /// right, nothing is redone.
    /// </summary>
    private void SpringOpen()
    {
        int ci = _springCol, ri = _springRow;
        _springCol = _springRow = -1; _springTimer?.Stop();
        if (ci < 0 || ci >= _cols.Count || ri < 0 || ri >= _cols[ci].Items.Count) return;
        var c = _cols[ci];
        if (!c.Items[ri].IsDirectory) return;
        // 已在右列：别反复覆盖
        if (c.Selected.Count == 1 && c.Selected.Contains(c.Items[ri].FullPath) && ci + 1 < _cols.Count) return;
        SelectOnly(c, ri);
        _active = ci;
        AfterSelectionChange(ci, snap: true);
    }

    /// <summary>
    /// Target and effect are computed again at the drop point, and the drag-in state is cleared
    /// before the operation starts. The undo stack size is noted so PostReload can report how many
    /// undo entries the copy or move added.
    /// </summary>
    protected override void OnDragDrop(DragEventArgs e)
    {
        base.OnDragDrop(e);
        var local = PointToClient(new Point(e.X, e.Y));
        string tgt = DropTargetAt(local, out _, out _);
        var effect = EffectFor(e, tgt);
        var files = _dragFiles ?? FileDropRules.GetFiles(e.Data);
        EndDragIn();
        if (tgt is null || effect == DragDropEffects.None || files is null || files.Length == 0 || !Directory.Exists(tgt)) return;
        if (TestGuard.BlockFileOp(this, tgt, "拖放")) return;
        bool move = effect == DragDropEffects.Move;
        var srcs = FolderPeekWindow.EffectiveSources(files, tgt, move);   // 落地时再判一次
        if (srcs.Count == 0) return;
        int before = FileOps.UndoStackCount;
        e.Effect = effect;
        if (move) FileOps.Move(srcs, tgt, () => PostReload(srcs, tgt, before, true));
        else FileOps.Copy(srcs, tgt, () => PostReload(srcs, tgt, before, false));
    }

    // 拖放完成：刷新目标列与源所在列，再通知上层（入栈数 = 撤销栈增量）
    private void PostReload(List<string> srcs, string tgt, int before, bool move = false)
    {
        int pushed = Math.Max(0, FileOps.UndoStackCount - before);
        PostUi(() =>
        {
            foreach (var c in _cols.ToList())
            {
                if (c.Dead) continue;
                if (ColumnLogic.SamePath(c.Path, tgt) ||
                    srcs.Any(s => ColumnLogic.SamePath(Path.GetDirectoryName(s.TrimEnd('\\')), c.Path)))
                    LoadCol(c);
            }
            try { FilesDropped?.Invoke(pushed, tgt, move); } catch { }
        });
    }

    // ===================================================================
    // 选中辅助
    // ===================================================================
    private static List<string> SelectedOrdered(Col c)
    {
        var list = c.Selected.Where(p => c.Index.ContainsKey(p)).ToList();
        list.Sort((a, b) => c.IndexOf(a).CompareTo(c.IndexOf(b)));
        return list;
    }

    private static void SelectOnly(Col c, int idx)
    {
        if (idx < 0 || idx >= c.Items.Count) return;
        string p = c.Items[idx].FullPath;
        c.Selected.Clear(); c.Selected.Add(p);
        c.FocusPath = c.AnchorPath = p;
    }

    private static void ToggleSel(Col c, int idx)
    {
        if (idx < 0 || idx >= c.Items.Count) return;
        string p = c.Items[idx].FullPath;
        if (!c.Selected.Remove(p)) c.Selected.Add(p);
        c.FocusPath = c.AnchorPath = p;
    }

    /// <summary>
    /// Selects from the anchor to idx inclusive: anchor 2 and idx 5 selects rows 2 to 5. The anchor
    /// is kept and only focus moves; an unknown anchor starts the range at idx.
    /// </summary>
    private static void RangeSel(Col c, int idx, bool add)
    {
        if (idx < 0 || idx >= c.Items.Count) return;
        int anchor = c.IndexOf(c.AnchorPath);
        if (anchor < 0) anchor = idx;
        if (!add) c.Selected.Clear();
        int a = Math.Min(anchor, idx), b = Math.Max(anchor, idx);
        for (int i = a; i <= b; i++) c.Selected.Add(c.Items[i].FullPath);
        c.FocusPath = c.Items[idx].FullPath;
        if (c.AnchorPath is null) c.AnchorPath = c.FocusPath;
    }

    /// <summary>
    /// Rebuilds everything to the right of column ci from its selection. A single folder reuses the
    /// next column if it already shows that folder, clearing that column's selection and closing
    /// what follows; otherwise the columns after ci are replaced by a new one. A single file shows
    /// its preview, several items show the multi preview, and nothing selected clears the pane.
    /// </summary>
    private void AfterSelectionChange(int ci, bool snap = true)
    {
        if (ci < 0 || ci >= _cols.Count) return;
        var c = _cols[ci];
        string only = c.Selected.Count == 1 ? c.Selected.First() : null;
        var e = c.EntryOf(only);
        if (e is not null && e.IsDirectory)
        {
            ClearPreview();
            if (ci + 1 < _cols.Count && ColumnLogic.SamePath(_cols[ci + 1].Path, e.FullPath))
            {
                TruncateAfter(ci + 1);
                _cols[ci + 1].Selected.Clear();
            }
            else
            {
                TruncateAfter(ci);
                AddColumn(e.FullPath);
            }
        }
        else
        {
            TruncateAfter(ci);
            if (e is not null) ShowPreview(e);
            else if (c.Selected.Count > 1) ShowMulti(c);
            else ClearPreview();
        }
        _active = Math.Min(_active, _cols.Count - 1);
        RaiseFolderChanged();
        SelectionChanged?.Invoke();
        if (snap) ScrollToShow(snapEnd: true, animate: true);
        Invalidate();
    }

    // ===================================================================
    // 基础量
    // ===================================================================
    private int S(int dip) => (int)Math.Round(dip * FinderTheme.Ui(MonoDpi.Of(this)));
    private int RowH => Math.Max(1, S(RowDip));
    private int TopPad => S(TopPadDip);
    private int ColW(Col c) => S(c.WidthDip);
    private static Color SelAccent => FinderTheme.Blend(FinderTheme.Accent, Color.FromArgb(142, 142, 147), 0.12f);

    private int ColsWidth() { int w = 0; foreach (var c in _cols) w += ColW(c); return w; }
    private bool HasPreviewPane => _pvKind != PvKind.None;
    // v1.9.6：PreviewMinDip=280（MEASURE）
    private int PreviewW() => ColumnLogic.PreviewWidth(ClientSize.Width, ColsWidth(), S(PreviewMinDip));
    /// <summary>
    /// Left edge of column i on screen: the sum of the widths before it minus the horizontal
    /// scroll. ColX(_cols.Count) is therefore the left edge of the preview pane.
    /// </summary>
    private int ColX(int i) { int x = 0; for (int k = 0; k < i && k < _cols.Count; k++) x += ColW(_cols[k]); return x - (int)Math.Round(_scrollX); }

    /// <summary>
    /// Row bounds are inset by 4dip on both sides, plus 1 pixel kept free for the splitter line,
    /// and moved up by the column's vertical scroll.
    /// </summary>
    private Rectangle RowRect(int ci, int idx)
    {
        var c = _cols[ci];
        int left = ColX(ci), w = ColW(c);
        int y = TopPad + idx * RowH - (int)Math.Round(c.ScrollY);
        return new Rectangle(left + S(4), y, Math.Max(0, w - S(4) * 2 - 1), RowH);
    }

    /// <summary>
    /// Content height includes TopPad above and below. With 100 rows of 26px, TopPad 4 and a height
    /// of 600, the maximum is 8 + 2600 - 600 = 2008.
    /// </summary>
    private int MaxScrollY(Col c) => Math.Max(0, TopPad * 2 + c.Items.Count * RowH - ClientSize.Height);
    private void ClampScrollY(Col c)
    {
        c.ScrollY = Math.Clamp(c.ScrollY, 0, MaxScrollY(c));
    }

    /// <summary>
    /// With center set and the row out of view, centers it. Otherwise it scrolls as little as
    /// possible to keep one TopPad of space above or below the row.
    /// </summary>
    private void EnsureRowVisible(Col c, int idx, bool center = false)
    {
        if (idx < 0) return;
        int vh = ClientSize.Height;
        if (vh <= 0) return;
        int top = TopPad + idx * RowH;
        if (center && (top < c.ScrollY || top + RowH > c.ScrollY + vh))
            c.ScrollY = top - (vh - RowH) / 2f;
        else if (top - TopPad < c.ScrollY) c.ScrollY = top - TopPad;
        else if (top + RowH + TopPad > c.ScrollY + vh) c.ScrollY = top + RowH + TopPad - vh;
        ClampScrollY(c);
        Invalidate();
    }

    /// <summary>
    /// Grip edges are the last pixel of each column, matched within 9dip by
    /// ColumnLogic.SplitterHit. A grip hit wins and clears col and row. A row is reported only when
    /// it falls inside the item count.
    /// </summary>
    private void HitTest(Point p, out int col, out int row, out int grip)
    {
        col = -1;
        row = -1;
        grip = -1;
        int x = -(int)Math.Round(_scrollX);
        var edges = new List<int>(_cols.Count);
        int acc = x;
        foreach (var c in _cols) { acc += ColW(c); edges.Add(acc - 1); }
        grip = ColumnLogic.SplitterHit(edges, p.X, S(9));
        for (int i = 0; i < _cols.Count; i++)
        {
            int w = ColW(_cols[i]);
            int right = x + w;
            if (p.X >= x && p.X < right)
            {
                col = i;
                var c = _cols[i];
                int y = p.Y + (int)Math.Round(c.ScrollY) - TopPad;
                if (y >= 0)
                {
                    int r = y / RowH;
                    if (r < c.Items.Count) row = r;
                }
            }
            x = right;
        }
        if (grip >= 0) { col = -1; row = -1; }
    }

    /// <summary>
    /// One width per column, plus the preview width when the pane is shown;
    /// ColumnLogic.ScrollTarget picks a scroll position from this list.
    /// </summary>
    private List<int> WidthList()
    {
        var list = new List<int>(_cols.Count + 1);
        foreach (var c in _cols) list.Add(ColW(c));
        if (HasPreviewPane) list.Add(PreviewW());
        return list;
    }

    /// <summary>
    /// While an animation runs, its target stands in for the current position, so quick calls build
    /// on each other instead of starting from a point mid-animation.
    /// </summary>
    private void ScrollToShow(bool snapEnd, bool animate)
    {
        int target = ColumnLogic.ScrollTarget(WidthList(), ClientSize.Width,
            (int)Math.Round(_anim.Enabled ? _animTo : _scrollX), _active, snapEnd);
        AnimateTo(target, animate);
    }

    /// <summary>
    /// Changes under half a pixel are ignored. When hidden, without a handle, or with reduced
    /// motion, the scroll jumps straight to the target.
    /// </summary>
    private void AnimateTo(float target, bool animate)
    {
        if (Math.Abs(target - (_anim.Enabled ? _animTo : _scrollX)) < 0.5f) return;
        if (!animate || !Visible || !IsHandleCreated || ReducedMotion())
        {
            _anim.Stop(); _scrollX = target; RepositionEdit(); Invalidate();
            return;
        }
        _animFrom = _scrollX; _animTo = target; _animStart = Environment.TickCount64;
        if (!_anim.Enabled) _anim.Start();
    }

    /// <summary>
    /// Cubic ease-out over 200ms: halfway through, the eased progress is 1 - 0.5³ = 0.875. The edit
    /// box is moved every frame to follow the row.
    /// </summary>
    private void AnimTick()
    {
        double t = (Environment.TickCount64 - _animStart) / 200d;
        double k = Math.Clamp(t, 0, 1);
        double e = 1 - Math.Pow(1 - k, 3);
        _scrollX = (float)(_animFrom + (_animTo - _animFrom) * e);
        if (k >= 1) { _scrollX = _animTo; _anim.Stop(); }
        RepositionEdit();
        Invalidate();
    }

    private void ClampScrollX()
    {
        int max = Math.Max(0, ColsWidth() + (HasPreviewPane ? PreviewW() : 0) - ClientSize.Width);
        if (_scrollX > max) _scrollX = max;
        if (_scrollX < 0) _scrollX = 0;
    }

    /// <summary>
    /// Reports reduced motion only when the system query succeeds and returns false for its flag. A
    /// failed query counts as full motion.
    /// </summary>
    private static bool ReducedMotion()
    {
        try { bool on = true; if (SystemParametersInfo(0x1042, 0, ref on, 0)) return !on; } catch { }
        return false;
    }

    // ===================================================================
    // 尺寸 / DPI
    // ===================================================================
    protected override void OnResize(EventArgs e)
    {
        // A resize cuts any horizontal animation short and clamps both scroll axes against the new
        // size.
        base.OnResize(e);
        _anim.Stop();       // 硬规则 8：提前终止动画、锁最终值
        ClampScrollX();
        foreach (var c in _cols) ClampScrollY(c);
        RepositionEdit();
        Invalidate();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        ClampScrollX();
        foreach (var c in _cols) ClampScrollY(c);
        Invalidate();
    }

    // ===================================================================
    // 绘制
    // ===================================================================
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(FinderTheme.Content);      // v1.9.5 硬规则 28

        int H = ClientSize.Height;
        bool pending = false;
        // 缩略图签名：布局/滚动变了就开新一轮
        string sig = _cols.Count + "|" + (int)_scrollX + "|" + ClientSize.Width + "x" + H;
        foreach (var c in _cols) sig += "|" + (int)c.ScrollY;
        if (sig != _thumbSig) { _thumbSig = sig; _thumbRound = ThumbnailCacheService.NewRound(); }

        PlaceWeb();   // WebView2 坐标跟随

        // 列（带裁剪）
        for (int i = 0; i < _cols.Count; i++)
        {
            int left = ColX(i), w = ColW(_cols[i]);
            // Columns fully outside the client area or the invalid region are skipped, and each
            // painted column is clipped to its own bounds.
            if (left + w <= 0 || left >= ClientSize.Width) continue;
            var rect = new Rectangle(left, 0, w, H);
            if (!e.ClipRectangle.IntersectsWith(rect)) continue;
            var st = g.Save();
            g.SetClip(rect);
            PaintColumn(g, _cols[i], i, rect, ref pending);
            g.Restore(st);
        }

        // 预览区
        if (HasPreviewPane)
        {
            int left = ColX(_cols.Count);
            int pw = PreviewW();
            var rect = new Rectangle(left, 0, pw, H);
            if (rect.Right > 0 && rect.Left < ClientSize.Width)
            {
                var st = g.Save();
                g.SetClip(rect);
                PaintPreview(g, rect, ref pending);
                g.Restore(st);
            }
        }

        // 竖线（跨列顶天）
        bool reduced = ReducedMotion();
        double uiScale = FinderTheme.Ui(MonoDpi.Of(this));
        for (int i = 0; i < _cols.Count; i++)
        {
            int x = ColX(i) + ColW(_cols[i]) - 1;
            if (x < -S(4) || x > ClientSize.Width + S(4)) continue;
            bool active = i == _gripHover || i == _resizeCol;
            // With reduced motion, splitter lines jump straight to fully on or off instead of
            // following their fade.
            float fade = reduced ? (active ? 1f : 0f) : _cols[i].Fade.Fade;
            FinderTheme.DrawSplitter(g, x, 0, H, fade, uiScale);
        }

        // 拖入提示
        if (_dropHint is not null) DrawHint(g, _dropHint, _dropHintPt);

        _thumbsPending = pending;
        if (pending && !_thumbTimer.Enabled) { _lastThumbVer = ThumbnailCacheService.LoadedVersion; _thumbTimer.Start(); }
    }

    // ---------- 单列 ----------
    private void PaintColumn(Graphics g, Col c, int ci, Rectangle colRect, ref bool pending)
    {
        int viewH = colRect.Height;
        int rowH = RowH;

        // 拖入落点高亮
        if (_dropCol == ci && _dropRow < 0)
        {
            using var pen = new Pen(FinderTheme.Accent, Math.Max(1.5f, S(2) * 0.9f));
            var r = colRect; r.Inflate(-S(3), -S(3)); r.Width -= 1;
            using var path = FinderTheme.Round(r, S(8));
            var mode = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
            g.DrawPath(pen, path);
            g.SmoothingMode = mode;
        }

        int scrollY = (int)Math.Round(c.ScrollY);
        int first = Math.Max(0, (scrollY - TopPad) / rowH);
        int last = Math.Min(c.Items.Count - 1, (scrollY - TopPad + viewH) / rowH + 1);
        bool active = ci == _active;

        for (int idx = first; idx <= last; idx++)
        {
            var it = c.Items[idx];
            var rr = RowRect(ci, idx);
            // Selected rows are filled with the accent color only in the active column; in other
            // columns they use the inactive selection color. Hover is not shown while a drop is
            // being highlighted.
            bool selected = c.Selected.Contains(it.FullPath);
            bool showActive = selected && active;
            bool dropRow = _dropCol == ci && _dropRow == idx;

            if (showActive) FinderTheme.FillRound(g, rr, S(5), SelAccent);
            else if (selected) FinderTheme.FillRound(g, rr, S(5), FinderTheme.SelectionInactive);
            else if (_hoverCol == ci && _hoverRow == idx && _dropCol < 0)
                FinderTheme.FillRound(g, rr, S(5), FinderTheme.RowHover);

            if (dropRow)
            {
                FinderTheme.FillRound(g, rr, S(5), Color.FromArgb(FinderTheme.Dark ? 70 : 40, DropOrange));
                using var pen = new Pen(DropOrange, Math.Max(1.5f, S(2) * 0.9f));
                using var path = FinderTheme.Round(new RectangleF(rr.X + 0.75f, rr.Y + 0.75f, rr.Width - 1.5f, rr.Height - 1.5f), S(5));
                var mode = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawPath(pen, path);
                g.SmoothingMode = mode;
            }

            bool editing = _edit is not null && _editCol == c
                && string.Equals(_editPath, it.FullPath, StringComparison.OrdinalIgnoreCase);
            var txtColor = showActive ? Color.White : FinderTheme.Text;
            var subColor = showActive ? Color.FromArgb(225, 255, 255, 255) : FinderTheme.TextTertiary;
            if ((it.Attributes & FileAttributes.Hidden) != 0 && !showActive) txtColor = FinderTheme.TextSecondary;

            // 图标
            int iconSize = S(IconDip);
            var ir = new Rectangle(rr.X + S(8), rr.Y + (rr.Height - iconSize) / 2, iconSize, iconSize);
            DrawItemIcon(g, it, ir, ref pending);

            // 末尾（子项数 + 右箭头）
            int right = rr.Right - S(8);
            if (it.IsDirectory)
            {
                var arrow = new Rectangle(right - S(6), rr.Y, S(6), rr.Height);
                float cy = rr.Y + rr.Height / 2f;
                float ah = S(4);
                using (var pen = new Pen(subColor, Math.Max(1.2f, S(1) * 1.3f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    var mode = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.DrawLines(pen, new[] { new PointF(arrow.X + S(1), cy - ah), new PointF(arrow.X + S(1) + ah, cy), new PointF(arrow.X + S(1), cy + ah) });
                    g.SmoothingMode = mode;
                }
                right = arrow.Left - S(6);
                // Child counts are requested only for folder rows that are actually painted, and
                // not during a drag-in. A stored -1 draws nothing.
                if (c.Counts.TryGetValue(it.FullPath, out int n))
                {
                    if (n >= 0)
                    {
                        string cnt = n.ToString();
                        int cw = TextRenderer.MeasureText(g, cnt, FinderTheme.Small, Size.Empty, TfRight).Width;
                        TextRenderer.DrawText(g, cnt, FinderTheme.Small, new Rectangle(right - cw, rr.Y, cw, rr.Height), subColor, TfRight);
                        right -= cw + S(8);
                    }
                }
                else if (_dropCol < 0) RequestCount(c, it.FullPath);
            }

            // 名字
            if (!editing)
            {
                int lx = ir.Right + S(8);
                TextRenderer.DrawText(g, it.Name, FinderTheme.Body,
                    new Rectangle(lx, rr.Y, Math.Max(0, right - lx), rr.Height), txtColor, TfLeft);
            }
        }

        // 空白 / 异步状态
        if (c.Items.Count == 0)
        {
            string msg = c.Error;
            if (msg is null && c.Loading)
            {
                long elapsed = Environment.TickCount64 - c.LoadStart;
                msg = c.TimedOut ? "读取太久了 · 点这里重试" : elapsed >= 300 ? "正在读取…" : null;
            }
            if (msg is null && !c.Loading && c.Loaded) msg = "空文件夹";
            if (msg != null)
            {
                var r = new Rectangle(colRect.X + S(13), S(21), Math.Max(0, colRect.Width - S(26)), S(34));
                bool emphasize = c.TimedOut || c.Error != null;
                TextRenderer.DrawText(g, msg, FinderTheme.Small, r,
                    emphasize ? FinderTheme.TextSecondary : FinderTheme.TextTertiary,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis
                    | TextFormatFlags.WordBreak);
            }
        }

        // 极简滚动条
        int total = TopPad * 2 + c.Items.Count * rowH;
        if (total > viewH && viewH > 0)
        {
            float barH = Math.Max(S(21), viewH * viewH / (float)total);
            float barY = (viewH - barH) * (c.ScrollY / Math.Max(1f, total - viewH));
            var r = new RectangleF(colRect.Right - S(5) - 1, barY + S(2), S(3), barH - S(4));
            FinderTheme.FillRound(g, r, S(2), Color.FromArgb(FinderTheme.Dark ? 90 : 70, FinderTheme.TextTertiary));
        }
    }

    /// <summary>
    /// Folders get their colored glyph. Media files use a cached thumbnail, scaled down but never
    /// up and centered, and anything else falls back to the shell icon. Drawing errors are
    /// swallowed so one bad item does not stop the paint.
    /// </summary>
    private void DrawItemIcon(Graphics g, FileEntry it, Rectangle ir, ref bool pending)
    {
        try
        {
            if (it.IsDirectory)
            {
                var color = FolderColors.ParseColor(FolderColors.GetColor(it.FullPath), FolderGlyph.DefaultColor);
                FolderGlyph.Draw(g, ir, color, false);
                return;
            }
            if (ThumbnailCacheService.IsMediaThumbnailFile(it.FullPath))
            {
                var th = ThumbnailCacheService.GetMediaThumbnailAsync(it.FullPath, ir.Width, ir.Height, S(2),
                    out bool wantMore, _thumbRound, false, 0, FinderTheme.Dark);
                if (wantMore) pending = true;
                if (th is not null)
                {
                    float r = Math.Min((float)ir.Width / th.Width, (float)ir.Height / th.Height);
                    if (r > 1f) r = 1f;
                    float w = th.Width * r, h = th.Height * r;
                    var mode = g.InterpolationMode;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(th, new RectangleF(ir.X + (ir.Width - w) / 2f, ir.Y + (ir.Height - h) / 2f, w, h));
                    g.InterpolationMode = mode;
                    return;
                }
            }
            var bmp = ShellIcons.GetIconBitmap(it.IconIndex, ir.Width);
            if (bmp is not null) g.DrawImage(bmp, ir);
            else ShellIcons.DrawSmall(g, it.IconIndex, ir);
        }
        catch { }
    }

    /// <summary>
    /// The dark label sits below-right of the pointer and is clamped to stay 5dip inside the client
    /// area.
    /// </summary>
    private void DrawHint(Graphics g, string text, Point at)
    {
        var font = FinderTheme.Small;
        var size = TextRenderer.MeasureText(g, text, font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        int w = size.Width + S(21), h = Math.Max(S(RowDip), size.Height + S(10));
        int x = Math.Clamp(at.X + S(13), S(5), Math.Max(S(5), ClientSize.Width - w - S(5)));
        int y = Math.Clamp(at.Y + S(21), S(5), Math.Max(S(5), ClientSize.Height - h - S(5)));
        var r = new Rectangle(x, y, w, h);
        FinderTheme.FillRound(g, r, S(6), Color.FromArgb(235, 29, 29, 31));
        TextRenderer.DrawText(g, text, font, r, Color.White, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
            | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine);
    }

    // ---------- 预览区 ----------
    private enum PvKind { None, File, Multi }

    /// <summary>
    /// Preview data built on a background task. The UI thread reads it only after Ready is set, and
    /// Image is disposed only when ImageOwned says this object created it.
    /// </summary>
    private sealed class PvData
    {
        public string Path = "";
        public FileEntry Entry;
        public PreviewPlan Plan;

        public Bitmap Image;            // native：缩放后的原图或缓存缩略图
        public bool ImageOwned;
        public Size ImageSize;

        public List<KeyValuePair<string, string>> Extra = new();
        public bool Ready;
        public bool ShowInfo;           // 预览条 ⋯ 菜单"显示简介"（Finder 语义）

        public void Free()
        {
            if (ImageOwned)
            {
                try { Image?.Dispose(); } catch { }      // 复用缩略图缓存的不归本端释放
            }
            Image = null;
        }
    }

    /// <summary>
    /// Data that is not ready yet is left to the build's completion callback, which sees that _pv
    /// is no longer that object and frees it. Clearing the button rectangles keeps old buttons from
    /// being hit.
    /// </summary>
    private void ClearPreview()
    {
        try { _pvCts?.Cancel(); } catch { }
        _pvCts = null;
        if (_pv != null && _pv.Ready) _pv.Free();   // 未就绪的由后台完成回调释放
        _pv = null;
        _pvKind = PvKind.None;
        _pvMulti = new();
        _pvBtnOpen = _pvBtnCopy = _pvBtnMore = Rectangle.Empty;
        HideWeb("换内容");
        ClampScrollX();
        Invalidate();
    }

    private void ShowMulti(Col c)
    {
        ClearPreview();
        long bytes = 0;
        var list = new List<FileEntry>();
        foreach (var p in SelectedOrdered(c))
        {
            var e = c.EntryOf(p);
            if (e is null) continue;
            if (!e.IsDirectory) bytes += e.Length;
            list.Add(e);
        }
        _pvKind = PvKind.Multi;
        _pvMulti = list;
        _pvMultiBytes = bytes;
        Invalidate();
    }

    /// <summary>
    /// The same file is not rebuilt unless force is set. The build runs on the thread pool and its
    /// result is handed over by PostUi; a cancelled or replaced build is freed there. Plan can
    /// still be null once Ready is set, and painting treats that as an info card.
    /// </summary>
    private void ShowPreview(FileEntry e, bool force = false)
    {
        if (!force && _pvKind == PvKind.File && _pv is not null && string.Equals(_pv.Path, e.FullPath, StringComparison.OrdinalIgnoreCase)) return;
        ClearPreview();
        var d = new PvData { Path = e.FullPath, Entry = e };
        _pv = d;
        _pvKind = PvKind.File;
        var cts = new CancellationTokenSource();
        _pvCts = cts;
        var tok = cts.Token;
        bool dark = FinderTheme.Dark;
        Task.Run(() => BuildPreviewAsync(d, dark, tok), tok).ContinueWith(_ =>
            PostUi(() =>
            {
                if (tok.IsCancellationRequested || _pv != d) { d.Free(); return; }   // stale 丢弃
                d.Ready = true;
                if (d.Plan?.Mode == PreviewMode.Web) ShowWeb(d);
                Invalidate();
            }), TaskScheduler.Default);
        Invalidate();
    }

    // 后台线程只算，所有 WinForms 操作回 UI 线程做
    private static async Task BuildPreviewAsync(PvData d, bool dark, CancellationToken tok)
    {
        string p = d.Path;
        PreviewPlan plan;
        try { plan = await PreviewContent.PlanAsync(p, dark, tok).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        catch { plan = FallbackPlan(d); }
        if (tok.IsCancellationRequested) return;

        // Finder 式元数据
        try
        {
            var fi = new FileInfo(p);
            string folder = Path.GetFileName(Path.GetDirectoryName(p) ?? "");
            string dest = PromoData.DemoTitle(Path.GetDirectoryName(p));
            d.Extra.Add(new KeyValuePair<string, string>(
                "位置", dest ?? folder));
            if (fi.Exists)
            {
                d.Extra.Add(new KeyValuePair<string, string>("大小", FinderTheme.FriendlySize(fi.Length)));
                d.Extra.Add(new KeyValuePair<string, string>("创建时间", FinderTheme.FriendlyDate(fi.CreationTime)));
                d.Extra.Add(new KeyValuePair<string, string>("修改时间", FinderTheme.FriendlyDate(fi.LastWriteTime)));
            }
        }
        catch { }

        if (plan.Mode == PreviewMode.Native)
        {
            try
            {
                long sz = 0;
                try { sz = new FileInfo(p).Length; } catch { }
                // GDI+ 能读且 < 150MB 时读原图
                if (GdiExts.Contains(Path.GetExtension(p)) && sz < 150L * 1024 * 1024)
                {
                    d.Image = LoadImageFit(p, 2560, 2560, out var size);
                    d.ImageOwned = d.Image != null;
                    d.ImageSize = size;
                }
                // GDI+ 读不了 → 走缩略图缓存
                if (d.Image == null && !tok.IsCancellationRequested)
                {
                    var th = ThumbnailCacheService.GetThumbnail(p, 1600, 1600);
                    if (th != null) { d.Image = th; d.ImageOwned = false; d.ImageSize = new Size(th.Width, th.Height); }
                }
            } catch { }
            if (d.Image == null) plan = plan with { Mode = PreviewMode.Info };   // 没图就退回信息卡
        }
        else if (plan.Mode == PreviewMode.Web
            && (string.IsNullOrEmpty(plan.WebFile) || string.IsNullOrEmpty(plan.WebKind)))
            plan = plan with { Mode = PreviewMode.Info };
        d.Plan = plan;
    }

    /// <summary>
    /// Builds a title-and-subtitle info card from the entry alone, for when the preview planner
    /// throws.
    /// </summary>
    private static PreviewPlan FallbackPlan(PvData d)
    {
        var e = d.Entry;
        string sub = e != null ? $"{(string.IsNullOrEmpty(e.TypeName) ? "文件" : e.TypeName)} · {FinderTheme.FriendlySize(e.Length)} · {FinderTheme.FriendlyDate(e.LastWriteTime)}" : "";
        return new PreviewPlan(PreviewMode.Info, null, null, Array.Empty<KeyValuePair<string, string>>(), e?.Name ?? Path.GetFileName(d.Path), sub);
    }

    // 按比例缩放 + EXIF 方向校正。
    // 硬规则 34：Image.FromFile 会长时间锁住文件；必须自己开 FileStream + Image.FromStream(s,false,false)
    private static Bitmap LoadImageFit(string path, int maxW, int maxH, out Size size)
    {
        size = Size.Empty;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var src = Image.FromStream(fs, false, false);
            // EXIF Orientation（tag 274）：3/6/8 需转向，否则竖拍图会横着预览
            try
            {
                if (Array.IndexOf(src.PropertyIdList, 0x112) >= 0)   // PropertyTagOrientation 274
                {
                    int o = src.GetPropertyItem(0x112)?.Value is { Length: > 0 } v ? v[0] : 1;
                    var rf = o switch { 3 => RotateFlipType.Rotate180FlipNone, 6 => RotateFlipType.Rotate90FlipNone,
                                        8 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone };
                    if (rf != RotateFlipType.RotateNoneFlipNone) src.RotateFlip(rf);
                }
            }
            catch { }
            size = new Size(src.Width, src.Height);
            double r = Math.Min(1, Math.Min((double)maxW / src.Width, (double)maxH / src.Height));
            int w = Math.Max(1, (int)Math.Round(src.Width * r)), h = Math.Max(1, (int)Math.Round(src.Height * r));
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            using var gg = Graphics.FromImage(bmp);
            gg.InterpolationMode = InterpolationMode.HighQualityBicubic;
            gg.PixelOffsetMode = PixelOffsetMode.HighQuality;
            gg.DrawImage(src, new Rectangle(0, 0, w, h));
            return bmp;
        }
        catch { return null; }
    }

    private Rectangle PreviewRect() => new Rectangle(ColX(_cols.Count), 0, PreviewW(), ClientSize.Height);

    // 上层：内容区；下层：56dip 操作条
    private Rectangle ContentRect()
    {
        var r = PreviewRect();                                    // 右侧预览列
        var rect = new Rectangle(r.X, r.Y, r.Width, Math.Max(0, r.Height - S(BarDip)));
        rect.Inflate(-S(PadDip), -S(PadDip));                     // 内边距
        if (rect.Width < 0) rect.Width = 0;
        if (rect.Height < 0) rect.Height = 0;
        return rect;
    }

    // 网页预览：WebView2 挂到内容区
    private void ShowWeb(PvData d)
    {
        var pl = d.Plan;
        if (pl == null || string.IsNullOrEmpty(pl.WebFile) || string.IsNullOrEmpty(pl.WebKind)) return;
        if (d.ShowInfo) { HideWeb("显示简介"); return; }
        try
        {
            if (_web == null)
            {
                _web = new WebPreview { Visible = false };
                _web.Dock = DockStyle.None;                       // 手填 Bounds 跟随预览矩形
                Controls.Add(_web);
            }
            _web.Bounds = ContentRect();
            _web.Hosted = true;
            _web.Visible = true;
            _webLoaded = false;
            _ = LoadWebAsync(_web, pl.WebFile, pl.WebKind, ++_webGen);
        }
        catch (Exception) { }
    }

    // 代数栅栏 _webGen：过期的加载结果直接丢弃
    private async Task LoadWebAsync(WebPreview web, string file, string kind, int gen)
    {
        bool ok = false;
        try { ok = await web.LoadFileAsync(file, kind, null, false, false); }
        catch { }
        if (gen != _webGen || IsDisposed)                    // 已过期
        {
            try { if (!IsDisposed && !web.IsDisposed && !web.Visible) web.Silence("过期的加载"); } catch { }
            return;
        }
        try
        {
            // 按演示缩放设置 zoom，抵消 DPI
            if (FinderTheme.PromoScale > 0)
            {
                var wv = web.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().FirstOrDefault();
                if (wv != null) wv.ZoomFactor = FinderTheme.PromoScale / (MonoDpi.Of(this) / 96.0);
            }
        }
        catch { }
        if (!ok && _pv?.Plan != null)
        {
            // 加载失败 → 降级到信息卡
            _pv.Plan = _pv.Plan with { Mode = PreviewMode.Info };
            HideWeb("加载失败");
        }
        _webLoaded = true;
        Invalidate();
    }

    // ---------- 网页预览：隐藏 / 静音（DIA [97][98][99]）----------
    private void HideWeb(string reason)
    {
        // Raising the generation makes any load still in flight ignore its result when it
        // completes.
        _webGen++;                          // 让在途加载作废
        _webLoaded = false;
        if (_web == null) return;
        try
        {
            if (_web.Visible) _web.Silence(reason);
            _web.Visible = false;
            _web.Hosted = false;
        }
        catch { }
    }

    private void SilenceWeb(string reason) => HideWeb(reason);

    internal Rectangle? WebScreenRect =>
        (_web != null && _web.Visible && _web.IsHandleCreated)
        ? _web.RectangleToScreen(_web.ClientRectangle)
        : null;

    /// <summary>截取网页预览当前画面；拿不到返回 null。</summary>
    internal async Task<Bitmap> CaptureWebAsync()
    {
        var wv = _web?.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().FirstOrDefault();
        if (wv?.CoreWebView2 == null) return null;
        try
        {
            using var ms = new System.IO.MemoryStream();
            await wv.CoreWebView2.CapturePreviewAsync(Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat.Png, ms);
            ms.Position = 0;
            using var tmp = new Bitmap(ms);
            return new Bitmap(tmp);
        }
        catch { return null; }
    }

    internal string PreviewModeText
    {
        get
        {
            if (_pvKind == PvKind.Multi) return "Multi";
            var mode = _pv?.Plan?.Mode.ToString();
            if (mode is not null) return mode;
            return _pvKind == PvKind.File ? "Loading" : "";
        }
    }

    // WebView2 跟随定位
    private void PlaceWeb()
    {
        if (_web == null || !_web.Visible) return;
        var r = ContentRect();
        if (_web.Bounds != r) _web.Bounds = r;
    }

    // 底部操作条按钮：0=打开、1=复制路径、2=更多
    private int PreviewButtonAt(Point p)
    {
        if (_pvBtnOpen.Contains(p)) return 0;
        if (_pvBtnCopy.Contains(p)) return 1;
        if (_pvBtnMore.Contains(p)) return 2;
        return -1;
    }

    private void UpdateButtonTip(int b)
    {
        string t = b switch { 0 => "打开", 1 => "复制路径", 2 => "更多", _ => "" };
        if (t == _btnTipText) return;
        _btnTipText = t;
        try
        {
            _btnTip ??= new ToolTip();
            // Passing null removes the tooltip when the pointer is on no button.
            _btnTip.SetToolTip(this, t.Length > 0 ? t : null);   // null 清除提示
        }
        catch { }
    }

    /// <summary>
    /// The menu keeps a reference to the preview shown when it opened. Toggling the info view does
    /// nothing if the preview has since changed; turning it off puts a ready web page back.
    /// </summary>
    private void ShowPreviewMoreMenu()
    {
        var pv = _pv;
        if (pv == null) return;
        if (TestGuard.Block(this, "预览区 ⋯ 菜单（测试实例不弹）")) return;
        string path = pv.Path;
        var dark = FinderTheme.Dark;
        var menu = new ZenithContextMenuStrip(!dark) { Items = {
            new ToolStripMenuItem(pv.ShowInfo ? "隐藏简介" : "显示简介", null, (_, _) =>
            {
                if (_pv != pv) return;          // 菜单点击前可能已换文件
                pv.ShowInfo = !pv.ShowInfo;
                if (pv.ShowInfo) HideWeb("显示简介");
                else if (pv.Ready && pv.Plan?.Mode == PreviewMode.Web) ShowWeb(pv);   // 挂回网页
                Invalidate();
            }),
            new ToolStripMenuItem("在资源管理器中显示", null, (_, _) =>
            {
                try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); }
                catch { }
            }),
            new ToolStripSeparator(),
            new ToolStripMenuItem("更多操作（系统菜单）…", null, (_, _) =>
            {
                BeginInvoke(new Action(() => ShowItemMenu(new() { path }, PointToScreen(new Point(_pvBtnMore.Left, _pvBtnMore.Bottom + S(4))), _cols.Count - 1)));
            }),
        } };
        menu.Show(PointToScreen(new Point(_pvBtnMore.Right, _pvBtnMore.Top)), ToolStripDropDownDirection.AboveLeft);
    }

    // 预览区：上内容 + 下操作条（对齐 Finder Quick Look）
    private void PaintPreview(Graphics g, Rectangle R, ref bool pending)
    {
        _pvBtnOpen = _pvBtnCopy = _pvBtnMore = Rectangle.Empty;   // 重算点击区
        if (_pvKind == PvKind.Multi) { PaintMulti(g, R, ref pending); return; }   // 多选预览
        var pd = _pv;
        if (pd == null || pd.Entry == null) return;
        var e = pd.Entry;
        int bar = S(BarDip);                               // 底部操作条高度
        var content = ContentRect();                      // 上层内容区（已扣掉操作条）

        if (!pd.Ready) pending = true;                    // 加载中
        else if (pd.ShowInfo || pd.Plan == null || pd.Plan.Mode == PreviewMode.Info || pd.Plan.Mode == PreviewMode.None)
            PaintInfoCard(g, content, pd);                // 文件信息卡
        else if (pd.Plan.Mode == PreviewMode.Native && pd.Image != null)
        {
            // 按原图尺寸计算比例（缓存缩略图的尺寸不代表原图）
            var ptSize = pd.ImageSize.Width > 0 ? pd.ImageSize : pd.Image.Size;
            var (iw, ih) = ColumnLogic.FitImage(ptSize.Width, ptSize.Height, content.Width, content.Height, 2d);
            if (iw > 0 && ih > 0)
            {
                var r = new Rectangle(content.X + (content.Width - iw) / 2, content.Y + (content.Height - ih) / 2, iw, ih);
                // 投影
                int radius = S(8);
                // Three widening rounded rectangles, each offset 2dip down, are drawn at low alpha
                // underneath to form the shadow.
                for (int i = 3; i >= 1; i--)
                {
                    var rr = new Rectangle(r.X - i * S(1), r.Y - i * S(1) + S(2), r.Width + i * S(2), r.Height + i * S(2));
                    FinderTheme.FillRound(g, rr, radius + i, Color.FromArgb(FinderTheme.Dark ? 18 : 7, 0, 0, 0));
                }
                using (var path = FinderTheme.Round(r, radius))
                {
                    var st = g.Save();
                    g.SetClip(path, CombineMode.Intersect);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(pd.Image, r);
                    g.Restore(st);
                }
                using (var path = FinderTheme.Round(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1f, r.Height - 1f), radius))
                {
                    using var pen = new Pen(FinderTheme.ThumbEdge, 1f);
                    var mode = g.SmoothingMode; g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.DrawPath(pen, path);
                    g.SmoothingMode = mode;
                }
            }
        }
        else if (pd.Plan.Mode == PreviewMode.Web && !_webLoaded)
            FinderTheme.FillRound(g, content, S(8), FinderTheme.ThumbPlaceholder);   // WebView2 加载中留灰方块

        // ===== 底部操作条（分隔线 / 3 枚按钮 / 右对齐）=====
        int barY = R.Bottom - bar;
        using (var pen = new Pen(FinderTheme.Hairline)) g.DrawLine(pen, R.X, barY, R.Right, barY);
        int btn = S(30), gap = S(4);
        int x0 = R.Right - S(12) - btn * 3 - gap * 2;
        int by = barY + (bar - btn) / 2;
        _pvBtnOpen  = new Rectangle(x0, by, btn, btn);
        _pvBtnCopy  = new Rectangle(x0 + btn + gap, by, btn, btn);
        _pvBtnMore  = new Rectangle(x0 + (btn + gap) * 2, by, btn, btn);
        DrawBarButton(g, _pvBtnOpen, "share", 0);
        DrawBarButton(g, _pvBtnCopy, "copy", 1);
        DrawBarButton(g, _pvBtnMore, "dots-h", 2);

        // 操作条左侧：文件名 + 副标题（类型 · 大小 · 修改日）
        int tx = R.X + S(16);
        int tw = Math.Max(0, x0 - S(12) - tx);
        string title = (pd.Plan?.Title is { Length: > 0 } ? pd.Plan.Title : e.Name);
        string sub = pd.Plan?.Subtitle is { Length: > 0 } ? pd.Plan.Subtitle
            : $"{(string.IsNullOrEmpty(e.TypeName) ? "文件" : e.TypeName)} · {FinderTheme.FriendlySize(e.Length)} · {FinderTheme.FriendlyDate(e.LastWriteTime)}";
        TextRenderer.DrawText(g, title, FinderTheme.BodyBold, new Rectangle(tx, barY + S(8), tw, S(21)), FinderTheme.Text, TfLeft);
        TextRenderer.DrawText(g, sub, FinderTheme.Small, new Rectangle(tx, barY + S(29), tw, S(18)), FinderTheme.TextSecondary, TfLeft);
    }

    private void DrawBarButton(Graphics g, Rectangle r, string icon, int idx)
    {
        if (_pvHoverBtn == idx) FinderTheme.FillRound(g, r, S(6), FinderTheme.RowHover);   // hover 底
        int sz = S(16);
        var rc = new RectangleF(r.X + (r.Width - sz) / 2f, r.Y + (r.Height - sz) / 2f, sz, sz);
        try { GeniusIcons.Draw(g, icon, rc, _pvHoverBtn == idx ? FinderTheme.Text : FinderTheme.TextSecondary, 1.6f); }
        catch { }
    }

    // 文件信息卡：大图标 + 键值行
    private void PaintInfoCard(Graphics g, Rectangle content, PvData d)
    {
        var e = d.Entry;
        var rows = new List<KeyValuePair<string, string>>();
        if (d.Plan != null) rows.AddRange(d.Plan.Info);
        // 显示简介或没有专属信息时补上通用元数据
        if (d.ShowInfo || d.Plan == null || d.Plan.Info.Count == 0)
            foreach (var kv in d.Extra) if (!rows.Any(r => r.Key == kv.Key)) rows.Add(kv);

        int iconSz = S(64);
        int rowH = S(24);
        int totalH = iconSz + S(16) + rows.Count * rowH;
        int y = content.Y + Math.Max(0, (content.Height - totalH) / 2);   // 垂直居中
        var iconRect = new Rectangle(content.X + (content.Width - iconSz) / 2, y, iconSz, iconSz);
        var big = ShellIcons.GetIconBitmap(e.IconIndex, iconSz);
        if (big != null)
        {
            var mode = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(big, iconRect);
            g.InterpolationMode = mode;
        }
        y = iconRect.Bottom + S(16);

        int keyW = content.X + content.Width * 2 / 5;
        foreach (var (k, v) in rows)
        {
            if (y + rowH > content.Bottom) break;
            TextRenderer.DrawText(g, k, FinderTheme.Small, new Rectangle(content.X, y, Math.Max(0, keyW - content.X - S(8)), rowH),
                FinderTheme.TextTertiary, TfLeft | TextFormatFlags.Right);
            TextRenderer.DrawText(g, v, FinderTheme.Small, new Rectangle(keyW + S(4), y, Math.Max(0, content.Right - keyW - S(4)), rowH),
                FinderTheme.Text, TfLeft);
            y += rowH;
        }
    }

    // 多选预览：中心叠 3 张 + 所选文件大小总和
    private void PaintMulti(Graphics g, Rectangle R, ref bool pending)
    {
        int sz = S(120);
        int cx = R.X + R.Width / 2;
        int cy = R.Y + R.Height / 2 - S(24);
        var top = _pvMulti.Take(3).Reverse().ToList();               // 前 3 项层叠
        float[] rot = { 7f, -6f, 0f };
        int[] off = { S(18), -S(16), 0 };
        int n = top.Count;
        var mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        for (int k = 0; k < n; k++)
        {
            int i = 3 - n + k;
            var it = top[k];
            var st = g.Save();
            g.TranslateTransform(cx + off[i], cy);
            g.RotateTransform(rot[i]);
            var half = new Rectangle(-sz / 2, -sz / 2, sz, sz);
            Bitmap th = null;
            if (!it.IsDirectory && ThumbnailCacheService.IsMediaThumbnailFile(it.FullPath))
            {
                th = ThumbnailCacheService.GetMediaThumbnailAsync(it.FullPath, sz, sz, S(6), out bool wantMore, _thumbRound, false, 0, FinderTheme.Dark);
                if (wantMore) pending = true;
            }
            if (th != null)
            {
                float r = Math.Min((float)sz / th.Width, (float)sz / th.Height);
                float w = th.Width * r, h = th.Height * r;
                var rc = new RectangleF(-w / 2, -h / 2, w, h);
                FinderTheme.FillRound(g, new RectangleF(rc.X - 1, rc.Y + 1, rc.Width + 2, rc.Height + 2), S(7),
                    Color.FromArgb(FinderTheme.Dark ? 40 : 20, 0, 0, 0));           // 缩略图背后阴影
                g.DrawImage(th, rc);
                using var p = FinderTheme.Round(rc, S(6));
                using var pen = new Pen(FinderTheme.ThumbEdge, 1f);
                g.DrawPath(pen, p);
            }
            else
            {
                FinderTheme.FillRound(g, half, S(8), FinderTheme.Content);      // 底卡
                using (var p = FinderTheme.Round(half, S(8))) using (var pen = new Pen(FinderTheme.Hairline, 1f)) g.DrawPath(pen, p);
                int iconSz = S(48);
                var ir = new Rectangle(-iconSz / 2, -iconSz / 2, iconSz, iconSz);
                if (it.IsDirectory)
                {
                    var color = FolderColors.ParseColor(FolderColors.GetColor(it.FullPath), FolderGlyph.DefaultColor);
                    FolderGlyph.Draw(g, ir, color, false);
                }
                else
                {
                    var bmp = ShellIcons.GetIconBitmap(it.IconIndex, iconSz);
                    if (bmp != null) g.DrawImage(bmp, ir);
                }
            }
            g.Restore(st);
        }
        g.SmoothingMode = mode;
        string sub = $"已选 {_pvMulti.Count} 项" + (_pvMultiBytes > 0 ? " · " + FinderTheme.FriendlySize(_pvMultiBytes) : "");
        TextRenderer.DrawText(g, sub, FinderTheme.Body, new Rectangle(R.X, cy + sz / 2 + S(24), R.Width, S(24)), FinderTheme.TextSecondary, TfCenter);
    }

    // ===================================================================
    // 标签状态保存 / 恢复（方案 §6.3）
    // ===================================================================
    internal FileTabViewState CaptureState()
    {
        var s = new FileTabViewState { Folder = CurrentFolder, ViewKind = "column" };
        s.HScroll = (int)Math.Round(_anim.Enabled ? _animTo : _scrollX);
        foreach (var c in _cols) s.ColumnScroll[c.Path] = (int)Math.Round(c.ScrollY);
        var ac = ActiveCol;
        if (ac != null)
        {
            foreach (var p in SelectedOrdered(ac)) s.Selected.Add(p);
            s.Focused = ac.FocusPath;
        }
        return s;
    }

    /// <summary>
    /// Parks the state and polls it every 80ms for up to 15 seconds, trying once right away.
    /// </summary>
    internal void RestoreState(FileTabViewState s)
    {
        if (s == null || s.ViewKind != "column") return;
        _stPending = s;
        _stUntil = Environment.TickCount64 + 15000;
        if (_stTimer == null)
        {
            _stTimer = new System.Windows.Forms.Timer { Interval = 80 };
            _stTimer.Tick += (_, _) => StateTick();
        }
        _stTimer.Start();
        StateTick();
    }

    /// <summary>
    /// Waits for a handle, a visible non-zero size, a finished listing, and every column either
    /// loaded, dead or failed. The parked state is then consumed once, and silently dropped if the
    /// current folder is no longer the saved one.
    /// </summary>
    private void StateTick()
    {
        var s = _stPending;
        if (s == null || IsDisposed) { _stTimer?.Stop(); return; }
        if (Environment.TickCount64 > _stUntil) { _stPending = null; _stTimer?.Stop(); return; }
        if (_cols.Count == 0 || !IsHandleCreated || !Visible || ClientSize.Width <= 0) return;
        if (_cols.Any(c => c.Loading || !c.Loaded && !c.Dead && c.Error == null)) return;
        if (_listingPending) return;
        _stPending = null;
        _stTimer?.Stop();
        if (!ColumnLogic.SamePath(CurrentFolder, s.Folder)) return;
        try { ApplyState(s); } catch (Exception) { }
    }

    /// <summary>
    /// Selection is restored only in the last column and only for paths directly inside it. A
    /// single saved folder is skipped, because selecting it would open a new column and change the
    /// current folder. Saved scroll offsets are applied afterwards and override any pending reveal.
    /// </summary>
    private void ApplyState(FileTabViewState s)
    {
        int li = _cols.Count - 1;
        var last = _cols[li];
        var sel = s.Selected.Where(p => last.Index.ContainsKey(p) && ColumnLogic.SamePath(Path.GetDirectoryName(p), last.Path)).ToList();
        bool singleDir = sel.Count == 1 && (last.EntryOf(sel[0])?.IsDirectory ?? false);
        if (sel.Count > 0 && !singleDir)
        {
            last.Selected.Clear();
            foreach (var p in sel) last.Selected.Add(p);
            string focus = s.Focused != null && last.Selected.Contains(s.Focused) ? s.Focused : sel[0];
            last.FocusPath = focus;
            last.AnchorPath = focus;
            last.PendingReveal = false;
            _active = li;
            AfterSelectionChange(li, snap: false);
        }
        foreach (var c in _cols)
        {
            if (s.ColumnScroll.TryGetValue(c.Path, out int y))
            {
                c.PendingReveal = false;
                c.ScrollY = y;
                ClampScrollY(c);
            }
        }
        _anim.Stop();
        _scrollX = s.HScroll;
        ClampScrollX();
        RepositionEdit();
        Invalidate();
    }

    // ===================================================================
    // 测试辅助
    // ===================================================================
    internal bool DebugLoaded() => _cols.Count > 0 && !_listingPending && _cols.All(c => c.Loaded && !c.Loading);

    internal int DebugColCount() => _cols.Count;

    internal int DebugScrollX() => (int)Math.Round(_anim.Enabled ? _animTo : _scrollX);

    internal int DebugColScroll(int i) => i < 0 || i >= _cols.Count ? -1 : (int)Math.Round(_cols[i].ScrollY);

    /// <summary>
    /// Selects the given paths in the last column, skipping unknown ones, and runs the usual
    /// selection rebuild without snapping the horizontal scroll. Focus and anchor take the first
    /// path in the set's enumeration order.
    /// </summary>
    internal void DebugSelect(IEnumerable<string> paths)
    {
        var c = _cols[^1];
        c.Selected.Clear();
        foreach (var p in paths) if (c.Index.ContainsKey(p)) c.Selected.Add(p);
        c.FocusPath = c.AnchorPath = c.Selected.FirstOrDefault();
        _active = _cols.Count - 1;
        AfterSelectionChange(_cols.Count - 1, snap: false);
    }

    /// <summary>
    /// Sets both scrolls directly, stopping any animation and clearing the column's pending reveal
    /// so the position is kept.
    /// </summary>
    internal void DebugSetScroll(int x, int colIndex, int y)
    {
        _anim.Stop();
        if (colIndex >= 0 && colIndex < _cols.Count)
        {
            _cols[colIndex].PendingReveal = false;
            _cols[colIndex].ScrollY = y;
            ClampScrollY(_cols[colIndex]);
        }
        _scrollX = x;
        ClampScrollX();
        Invalidate();
    }

    // ===================================================================
    // 右键菜单宿主
    // ===================================================================
    private sealed class MenuHost : IFilesMenuHost
    {
        private readonly ColumnView _v;
        private readonly string _folder;
        private readonly IReadOnlyList<string> _paths;

        public MenuHost(ColumnView v, string folder, IReadOnlyList<string> paths)
        {
            _v = v;
            _folder = folder;
            _paths = paths;
        }

        public Control Owner => _v;
        public string CurrentFolder => _folder;
        public IReadOnlyList<string> SelectedPaths => _paths;
        public bool IsTestInstance => TestGuard.IsTest(_v);
        // 分栏没有「兄弟栏」可移到，也没有查看/排序项。
        public bool IsSearchMode => false;
        public IReadOnlyList<(string path, string title)>? SiblingFolders => null;
        public void MoveTo(string folder) { }
        public void CopyTo(string folder) { }
        public void AfterTagChange() => _v.Invalidate();
        public void BeforeShellMenu() { }
        public bool AddViewSortItems(ZenithContextMenuStrip menu) => false;

        /// <summary>
        /// If the first path is a folder, activity moves into the next column via GoRight.
        /// Otherwise every path that is not a folder is sent to OpenFileRequested.
        /// </summary>
        public void OpenPaths(IReadOnlyList<string> paths)
        {
            if (paths.Count == 0) return;
            if (Directory.Exists(paths[0])) { _v.GoRight(); return; }
            foreach (var f in paths.Where(p => !Directory.Exists(p)))
                _v.OpenFileRequested?.Invoke(f);
        }

        public void OpenInNewTab(string folder)
        {
            if (_v.FindForm() is FileManagerWindow w) w.OpenNewTab(folder);
        }

        /// <summary>
        /// After a 150ms one-shot timer, starts rename on the view's current selection; the path
        /// argument is not consulted.
        /// </summary>
        public void BeginRename(string path)
        {
            var t = new System.Windows.Forms.Timer { Interval = 150 };
            t.Tick += (_, _) =>
            {
                t.Stop();
                t.Dispose();
                if (!_v.IsDisposed) _v.BeginRename();
            };
            t.Start();
        }

        public void NewFolder() => CreateFolderAndRename();

        public void RefreshAfterChange() => _v.PostUi(() => _v.RefreshNow());

        public void Status(string message) => _v.StatusMessage?.Invoke(message);

        /// <summary>
        /// Parks the new item's path on the matching column and reloads it on the UI thread so the
        /// item is selected when it appears. Without a matching column, every column is refreshed.
        /// </summary>
        public void AfterNewItem(string newPath)
        {
            var c = _v._cols.FirstOrDefault(x => string.Equals(x.Path, _folder, StringComparison.OrdinalIgnoreCase));
            if (c != null)
            {
                c.PendingSelect = ColumnLogic.Norm(newPath);
                _v.PostUi(() => { if (!c.Dead) _v.LoadCol(c); });
                return;
            }
            RefreshAfterChange();
        }

        public void AfterShellMenu()
        {
            var c = _v._cols.FirstOrDefault(x => string.Equals(x.Path, _folder, StringComparison.OrdinalIgnoreCase));
            if (c != null) _v.Poke(c);
        }

        // 新建文件夹 → 等列加载完选中它再进入改名
        private void CreateFolderAndRename()
        {
            if (string.IsNullOrEmpty(_folder) || !Directory.Exists(_folder)) return;
            if (TestGuard.BlockFileOp(_v, _folder, "新建文件夹")) return;
            string made = FileOps.CreateFolder(_folder);
            if (string.IsNullOrEmpty(made)) return;
            var c = _v._cols.FirstOrDefault(x => string.Equals(x.Path, _folder, StringComparison.OrdinalIgnoreCase));
            if (c == null) return;
            c.PendingSelect = ColumnLogic.Norm(made);
            _v.LoadCol(c);
            long until = Environment.TickCount64 + 10000;
            var t = new System.Windows.Forms.Timer { Interval = 150 };
            t.Tick += (_, _) =>
            {
                if (_v.IsDisposed || c.Dead || Environment.TickCount64 > until)
                {
                    t.Stop();
                    t.Dispose();
                    return;
                }
                if (c.PendingSelect != null || !c.Loaded || c.Loading) return;
                t.Stop();
                t.Dispose();
                if (c.IndexOf(ColumnLogic.Norm(made)) >= 0) _v.BeginRename();
            };
            t.Start();
        }
    }
}
