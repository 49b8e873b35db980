/*
 * A view that lays out a folder as side-by-side columns, one per category subfolder plus an
 * uncategorized column, tracks a case-insensitive set of selected paths, and floats an action bar
 * along the bottom when two or more items are selected. SetFolder resets scroll, columns and
 * selection when the path really changes, then calls StartLoad; the debounce timer later reloads
 * the same folder, and the poll timer repaints when the thumbnail cache version moves. The action
 * bar's state is shared between paint and mouse code: DrawActionBar calls AbSync, which runs a
 * timer that eases _abFade toward 0 or 1. AbLayout recomputes the bar geometry on every paint and
 * mouse event, and the mouse handlers track a press until release, when AbActivate dispatches to
 * the move or copy menu, delete, or clear selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteRix.Prototype.Services;

namespace VelteRix.Prototype.UI.Files
{
    /// <summary>
    /// 文件界面的「多列分类查看」：每列是一个分类文件夹（标题 + 里面的文件），
    /// 没分类的文件收进「未分类（当前文件夹）」列。多选两项以上时底部浮出动作条
    /// （移动 / 复制 / 删除 / 取消选择）。
    /// </summary>
    internal sealed partial class BoardView : Control, IFilesView
    {
        // ----- 规格（DIP） -----
        private const int MinColDip   = 200;
        private const int MaxColDip   = 900;
        private const int HeaderDip   = 40;
        private const int PadDip      = 12;
        private const int CellGapDip  = 8;
        private const int NameDip     = 20;
        private const int AddBtnDip        = 22;
        private const int MaxItemsPerColumn = 20_000;

        /// <summary>
        /// Centered single-line name text that ends in an ellipsis; NoPrefix draws '&amp;'
        /// literally instead of treating it as a mnemonic marker.
        /// </summary>
        private const TextFormatFlags NameFlags =
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
            | TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter;
        /// <summary>
        /// Left-aligned, vertically centered single-line text, with no padding and an ellipsis when
        /// it is too long.
        /// </summary>
        private const TextFormatFlags LeftFlags =
            TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
            | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
        /// <summary>
        /// Measuring flags used by AbTw; they carry the same NoPadding/NoPrefix/SingleLine as the
        /// drawing flags, so measured widths match the text that is drawn.
        /// </summary>
        private const TextFormatFlags MeasureFlags =
            TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

        public event Action<string> FolderChanged;
        public event Action<string> NavigateRequested;
        public event Action<string> OpenFileRequested;
        public event Action<IReadOnlyList<string>, int> PreviewRequested;
        public event Action SelectionChanged;
        public event Action<int, string> FilesMoved;
        public event Action<string> OpenInNewTabRequested;

        /// <summary>
        /// Starts as an empty string rather than null, so SetFolder's TrimEnd comparison works on
        /// the first call.
        /// </summary>
        private string _root = "";
        private readonly List<Column> _cols = new List<Column>();
        private bool _rootLoading;
        private bool _rootError;
        private bool _reloadWhenVisible;
        private System.Threading.CancellationTokenSource _cts;
        private int _gen;
        private FileSystemWatcher _watcher;
        /// <summary>
        /// One-shot 300 ms timer; its Tick handler stops it before deciding whether to reload the
        /// folder.
        /// </summary>
        private readonly System.Windows.Forms.Timer _debounce = new System.Windows.Forms.Timer { Interval = 300 };
        /// <summary>
        /// Every 120 ms it compares ThumbnailCacheService.LoadedVersion with _thumbSeen and
        /// repaints only when the version has changed.
        /// </summary>
        private readonly System.Windows.Forms.Timer _poll = new System.Windows.Forms.Timer { Interval = 120 };
        private int _thumbSeen = -1;
        private int _hScroll;
        /// <summary>
        /// Keyed case-insensitively; SetFolder clears it whenever the folder changes.
        /// </summary>
        private readonly Dictionary<string, int> _scrollKeep = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Selected paths, compared case-insensitively; GetSelectedPaths returns them in column
        /// display order rather than in the order they were picked.
        /// </summary>
        private readonly HashSet<string> _sel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _selCol;
        private string _anchorPath;
        private string _focusPath;
        /// <summary>
        /// Paths that SetFolder asks to select, valid until the TickCount64 deadline stored in
        /// _pendingUntil.
        /// </summary>
        private List<string> _pendingSelect = new List<string>();
        private string _pendingRenamePath;
        private long _pendingUntil;
        /// <summary>
        /// Actions that Post receives before the window handle exists; access is guarded by a lock
        /// on the list itself.
        /// </summary>
        private readonly List<Action> _postQueue = new List<Action>();

        private bool _dragIn;
        private bool _draggingOut;
        private bool _menuOpen;
        private int _dropCol = -1;
        private int _dropFolderIdx = -1;
        private string _dropHint;
        private string[] _dragFiles;
        private string[] _dragSources = Array.Empty<string>();
        /// <summary>
        /// Fires every 40 ms and calls OnDragScrollTick.
        /// </summary>
        private readonly System.Windows.Forms.Timer _dragTimer = new System.Windows.Forms.Timer { Interval = 40 };

        private int _hotCol = -1;
        private int _hotIdx = -1;
        private HitKind _hotKind;
        private Hit _pressHit;
        private string _pressPath;
        private bool _pressSelectOnUp;
        private Point _pressPt;
        private bool _hbarDrag;
        private int _hbarOffset;

        private RenameEditBox _rb;
        private string _renamePath;
        private string _renameHeaderKey;
        private string _renameColKey;
        private readonly TypeAheadState _ta = new TypeAheadState();

        private readonly List<FinderTheme.SplitterFade> _fades = new List<FinderTheme.SplitterFade>();
        private readonly List<bool> _reduceOn = new List<bool>();
        private readonly System.Windows.Forms.Timer _fadeTimer = new System.Windows.Forms.Timer { Interval = 16 };
        private int _splitHot = -1;
        private int _splitDrag = -1;
        private int _splitForce = -1;
        private long _splitHotSince;
        private int _splitStartX;
        private int _splitStartW;

        private System.Windows.Forms.Timer _saveThumbTimer;
        private int? _thumbOverride;
        private ToolTip _tip;
        private bool _tipShown;
        private FileTabViewState _stPending;
        private long _stUntil;
        private System.Windows.Forms.Timer _stTimer;

        // ================================================================
        // 画布动作条：多选两项以上时浮在底部的按钮条，显示已选项数，
        // 提供移动 / 复制（弹出目标分类菜单）、删除和取消选择。
        // ================================================================
        private const TextFormatFlags AbTextFlags =
            TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
        private float _abFade;                 // 当前淡入进度（0..1）
        private int _abHot = -1, _abPress = -1; // 0..2 = 三个动作按钮，3 = 取消
        private bool _abDown;                  // 按压追踪态
        private System.Windows.Forms.Timer _abTimer;   // 淡入淡出帧计时（到位自停）
        private System.Windows.Forms.Timer _abLeave;   // 指针离开动作条后清掉悬停
        private long _abLast;                  // 上一帧时间戳
        private bool _abHooked;                // 释放钩子是否已挂

        public BoardView()
        {
            // All painting happens in user code inside WM_PAINT, using an off-screen buffer to
            // avoid flicker; Selectable lets the control take keyboard focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            AllowDrop = true;
            TabStop = true;
            BackColor = FinderTheme.Content;
            Font = FinderTheme.Body;
            // Because the timer stops itself first, each Start produces one reload attempt.
            _debounce.Tick += (_, _) =>
            {
                _debounce.Stop();
                if (IsDisposed) return;
                // While a drag in or out or an inline rename is in progress, the timer is
                // restarted, which postpones the reload by another 300 ms instead of dropping it.
                if (_dragIn || _draggingOut || (_rb?.Active ?? false)) { _debounce.Start(); return; }
                // While the control is hidden or has no handle, the reload is only flagged in
                // _reloadWhenVisible and is not run now.
                if (!Visible || !IsHandleCreated) { _reloadWhenVisible = true; return; }
                StartLoad(false);
            };
            // Only a version change triggers the full-control Invalidate, so unchanged ticks cost
            // nothing.
            _poll.Tick += (_, _) =>
            {
                int v = ThumbnailCacheService.LoadedVersion;
                if (v != _thumbSeen) { _thumbSeen = v; Invalidate(); }
            };
            _dragTimer.Tick += (_, _) => OnDragScrollTick();
            FinderTheme.Changed += OnThemeChanged;
            InitSplit();
        }

        public Control AsControl => this;

        public string CurrentFolder => _root;

        /// <summary>
        /// The path is compared case-insensitively and without trailing slashes, so "C:\a\" and
        /// "C:\a" count as the same folder and keep their columns and selection.
        /// </summary>
        public void SetFolder(string path, string selectFile = null)
        {
            path ??= "";
            // Passing null is treated the same as passing "", which avoids a null TrimEnd.
            bool same = string.Equals(_root.TrimEnd('\\', '/'), path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
            if (!same)
            {
                EndRename(true);
                _root = path;
                _hScroll = 0;
                _scrollKeep.Clear();
                _cols.Clear();
                // SelectionChanged fires only if something was actually selected before the reset,
                // so switching between folders with an empty selection raises nothing.
                bool had = _sel.Count > 0;
                _sel.Clear();
                _selCol = null;
                _anchorPath = _focusPath = null;
                if (had) SelectionChanged?.Invoke();
            }
            // Runs on every call, including a reload of the same folder: a null or empty
            // selectFile clears any earlier pending selection.
            _pendingSelect = !string.IsNullOrEmpty(selectFile) ? new List<string> { selectFile } : new List<string>();
            // The pending selection expires 15000 ms (15 s) after this call.
            _pendingUntil = Environment.TickCount64 + 15000;
            StartLoad(!same);
        }

        public void RefreshNow() => StartLoad(false);

        /// <summary>
        /// Walks the columns in display order and keeps the items whose path is in _sel; a selected
        /// path that is no longer in any column is left out of the result.
        /// </summary>
        public IReadOnlyList<string> GetSelectedPaths()
        {
            if (_sel.Count == 0) return Array.Empty<string>();
            var list = new List<string>();
            foreach (var c in _cols)
                foreach (var it in c.Items)
                    if (_sel.Contains(it.Path)) list.Add(it.Path);
            return list;
        }

        /// <summary>
        /// Example: 3 category columns plus the uncategorized column holding 40 items in total,
        /// with 2 files selected from 2 columns, gives "3 个分类 · 40 项 · 已选 2 项（2 个分类）" followed by
        /// their friendly size.
        /// </summary>
        public string StatusText
        {
            get
            {
                // A root load error replaces the whole status line.
                if (_rootError) return "打不开这个文件夹";
                // The uncategorized column is not counted as a category, but its items are
                // included in the total.
                int cats = _cols.Count(c => !c.Uncat);
                int total = _cols.Sum(c => c.Items.Count);
                string s = cats > 0 ? $"{cats} 个分类 · {total} 项" : $"{total} 项";
                if (_sel.Count > 0)
                {
                    var picked = _cols.SelectMany(cc => cc.Items).Where(i => _sel.Contains(i.Path)).ToList();
                    int nCols = SelectedColumnCount;
                    // Folders are left out of the byte sum, and the size suffix is omitted when
                    // the sum is 0.
                    long bytes = picked.Where(i => !i.IsDir).Sum(i => i.Length);
                    s = s + $" · 已选 {picked.Count} 项"
                        + (nCols > 1 ? $"（{nCols} 个分类）" : "")
                        + (bytes > 0 ? " " + FinderTheme.FriendlySize(bytes, false) : "");
                }
                return s;
            }
        }

        /// <summary>
        /// Returns false when nothing is selected; otherwise it renames the focused item if that
        /// item is selected.
        /// </summary>
        public bool BeginRename()
        {
            if (_sel.Count == 0) return false;
            Column col = null;
            Item item = null;
            // The focused item is preferred only while it is still part of the selection.
            if (_focusPath != null && _sel.Contains(_focusPath))
            {
                foreach (var c in _cols)
                {
                    item = c.Items.FirstOrDefault(i => SamePath(i.Path, _focusPath));
                    if (item != null) { col = c; break; }
                }
            }
            // Falls back to the first selected item, scanning columns and items in display order.
            if (item == null)
            {
                foreach (var c in _cols)
                {
                    item = c.Items.FirstOrDefault(i => _sel.Contains(i.Path));
                    if (item != null) { col = c; break; }
                }
            }
            return col != null && item != null && BeginRenameItem(col, item);
        }

        public void FocusView()
        {
            if (CanFocus) Focus();
        }

        public void ApplyTheme()
        {
            BackColor = FinderTheme.Content;
            Font = FinderTheme.Body;
            Invalidate();
        }

        /// <summary>
        /// Theme changes can arrive on any thread, so the update is marshalled onto the UI thread
        /// with BeginInvoke; exceptions, such as the handle going away between the check and the
        /// call, are ignored.
        /// </summary>
        private void OnThemeChanged()
        {
            if (IsDisposed) return;
            try
            {
                if (InvokeRequired) BeginInvoke(new Action(ApplyTheme));
                else ApplyTheme();
            }
            catch { }
        }

        /// <summary>
        /// True while the root is loading, or while any column is neither loaded nor in an error
        /// state.
        /// </summary>
        internal bool IsLoading => _rootLoading || _cols.Any(c => !c.Loaded && !c.Error);

        private Column ColByKey(string key)
            => key == null ? null : _cols.FirstOrDefault(c => string.Equals(c.Key, key, StringComparison.OrdinalIgnoreCase));

        private static bool SamePath(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Runs an action on the UI thread when a handle exists; otherwise it parks the action in
        /// _postQueue. A disposed control drops the action.
        /// </summary>
        private void Post(Action a)
        {
            try
            {
                if (IsDisposed) return;
                // BeginInvoke needs a created handle, which is why actions are queued until one
                // exists.
                if (IsHandleCreated) BeginInvoke(a);
                else lock (_postQueue) _postQueue.Add(a);
            }
            catch { }
        }

        /// <summary>
        /// Only the width is used; the 4000×200 bounds are large enough that a single line is never
        /// limited by them.
        /// </summary>
        private int AbTw(string s, Font f) => TextRenderer.MeasureText(s, f, new Size(4000, 200), MeasureFlags).Width;

        /// <summary>
        /// The bar is wanted only with at least 2 selected items, no drag in or out, no active
        /// rename, no root error, and a client area of at least 160×120.
        /// </summary>
        private bool AbWanted() => !IsDisposed && _sel.Count >= 2 && !_draggingOut && !_dragIn
            && !(_rb?.Active ?? false) && !_rootError && Width >= 160 && Height >= 120;

        /// <summary>
        /// Input reaches the bar only once the fade passes 0.35; a bar that is fading out never
        /// takes input, because AbWanted is already false then.
        /// </summary>
        private bool AbActive() => _abFade > 0.35f && AbWanted();

        /// <summary>
        /// 条高 44（按钮 30 + 上下 7）；先按完整文本排，左右各留 21 仍放不下就退成
        /// 紧凑版（只有数字 + 图标按钮）。
        /// </summary>
        private AbGeo AbLayout()
        {
            int nsel = _sel.Count, nCols = SelectedColumnCount;
            int BarH = P(44), BtnS = P(30), BtnGap = P(3);
            var geo = new AbGeo { Btn = new Rectangle[3] };
            Lay lay = ComputeLay();
            // When horizontal scrolling is possible, the bar sits P(12)+P(8) above the bottom edge
            // instead of P(21), which leaves room for the scrollbar.
            int barBottom = MaxHScroll(in lay) > 0 ? Height - P(12) - P(8) : Height - P(21);
            // Ease-out of the fade value: for _abFade = 0.5, it = 1 − 0.25 = 0.75 and slide =
            // round(0.25 × P(8)), so the bar rises into place as it fades in.
            float it = 1f - (1f - _abFade) * (1f - _abFade);
            int slide = (int)System.Math.Round((1f - it) * P(8));
            int topY = barBottom - BarH + slide;
            string ns = nsel.ToString();
            bool tight = false;
            // Pass 0 tries the full layout. Pass 1, the compact layout, is always accepted through
            // the "|| C" test even when it is still wider than the control.
            for (int pass = 0; pass < 2 && !tight; pass++)   // 先排完整文本，放不下再退成紧凑版
            {
                bool C = pass == 1;
                // The compact text drops "已选" and the column count and keeps only the number and
                // "项".
                int textW = C ? AbTw(ns, FinderTheme.BodyBold) + BtnGap + AbTw("项", FinderTheme.Body)
                              : AbTw("已选", FinderTheme.Body) + BtnGap +
                                AbTw(ns, FinderTheme.BodyBold) + BtnGap + AbTw("项", FinderTheme.Body)
                                + (nCols > 1 ? P(6) + AbTw($"· {nCols} 个分类", FinderTheme.Body) : 0);
                int[] btnW = new int[3];
                // A full button is padding, a 16-unit icon, a gap, the label and padding; the
                // first two buttons also reserve space for a chevron because they open menus. A
                // compact button is a fixed P(32).
                for (int i = 0; i < 3; i++)
                    btnW[i] = C ? P(32)
                        : P(10) + P(16) + P(5) + AbTw(AbLabels[i], FinderTheme.Body)
                          + (i < 2 ? P(4) + P(10) : 0) + P(10);
                // Sum of the left padding 13, text, gap 12, the 1-pixel separator, 6, the buttons
                // with two P(2) gaps, P(8) before close, the 28-unit close circle and the right
                // padding 13; the placement loop below adds up to the same total.
                int capW = P(13) + textW + P(12) + 1 + P(6) + btnW.Sum() + 2 * P(2) + P(8) + P(28) + P(13);
                if (capW <= Width - 2 * P(21) || C)
                {
                    // The bar is centered horizontally; in compact mode on a very narrow control,
                    // x can become negative.
                    int x = (Width - capW) / 2;
                    int cx = x + P(13);
                    geo.Narrow = C;
                    geo.Bar = new Rectangle(x, topY, capW, BarH);
                    geo.Text = new Rectangle(cx, topY, textW, BarH);
                    cx += textW + P(12);
                    geo.Sep = new Rectangle(cx, topY + (BarH - P(20)) / 2, 1, P(20));
                    cx += 1 + P(6);
                    for (int i = 0; i < 3; i++)
                    {
                        geo.Btn[i] = new Rectangle(cx, topY + (BarH - BtnS) / 2, btnW[i], BtnS);
                        cx += btnW[i] + P(2);
                    }
                    // Three P(2) steps were added after the buttons, so removing one leaves two
                    // gaps between buttons and then P(8) before the close circle.
                    cx += P(8) - P(2);
                    geo.Close = new Rectangle(cx, topY + (BarH - P(28)) / 2, P(28), P(28));
                    tight = true;
                }
            }
            return geo;
        }

        /// <summary>命中：0 移动 / 1 复制 / 2 删除 / 3 取消 / -1 不命中。</summary>
        private int AbHit(in AbGeo geo, Point p)
        {
            // Buttons are tested before the close circle; their rectangles do not overlap, so the
            // order only decides ties on shared edges.
            for (int i = 0; i < 3; i++) if (geo.Btn[i].Contains(p)) return i;
            if (geo.Close.Contains(p)) return 3;
            return -1;
        }

        /// <summary>
        /// Moves v toward target by at most d without overshooting: v=0.9, target=1, d=0.2 gives 1.
        /// </summary>
        private static float AbStep(float v, float target, float d)
            => v < target ? Math.Min(target, v + d) : Math.Max(target, v - d);

        /// <summary>控件释放时一并释放动作条的计时器。</summary>
        private void AbHook()
        {
            // The dispose handler is attached only once, however many times the timers are created
            // or started.
            if (_abHooked) return;
            _abHooked = true;
            Disposed += (_, _) =>
            {
                try
                {
                    _abTimer?.Dispose();
                    _abLeave?.Dispose();
                }
                catch { }
            };
        }

        /// <summary>
        /// Runs on every paint, with an early return when the fade already sits at its goal (0 or
        /// 1), so the timer runs only while a transition is pending.
        /// </summary>
        private void AbSync()
        {
            float @goal = AbWanted() ? 1f : 0f;
            if (Math.Abs(_abFade - @goal) < 0.001f) return;
            AbHook();
            if (_abTimer == null)
            {
                _abTimer = new System.Windows.Forms.Timer { Interval = 15 };
                _abTimer.Tick += (_, _) => AbTick();
            }
            // The timestamp is reset just before starting, so the first tick measures from now and
            // not from an old stop.
            if (!_abTimer.Enabled) { _abLast = System.Diagnostics.Stopwatch.GetTimestamp(); _abTimer.Start(); }
        }

        /// <summary>每帧按经过的时间推进淡入淡出进度，到位后停表。</summary>
        private void AbTick()
        {
            // A disposed control stops the timer instead of painting.
            if (IsDisposed) { _abTimer?.Stop(); return; }
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Elapsed time is capped at 0.1 s, so a stalled message loop cannot make the fade jump
            // straight to its end.
            float dt = (float)Math.Min(0.1, (now - _abLast) / (double)System.Diagnostics.Stopwatch.Frequency);
            _abLast = now;
            float @goal = AbWanted() ? 1f : 0f;
            // A step of dt/0.12 makes a full 0→1 fade take about 120 ms; with 15 ms ticks, each
            // tick moves about 0.125.
            _abFade = AbStep(_abFade, @goal, dt / 0.12f);
            // AbStep clamps exactly onto the goal, so this equality test is reliable and the timer
            // stops itself.
            if (_abFade == @goal) _abTimer?.Stop();
            AbInvalidate();
        }

        /// <summary>刷新动作条区域：只 Invalidate 底部的窄矩形。</summary>
        private void AbInvalidate()
            => Invalidate(new Rectangle(0, Math.Max(0, Height - P(170)), Width, Math.Min(Height, P(170))));

        /// <summary>直接定到目标状态，不走淡入淡出。</summary>
        internal void AbSnap() => _abFade = AbWanted() ? 1f : 0f;

        /// <summary>
        /// Fully opaque text goes through TextRenderer; during a fade it is drawn with GDI+ and a
        /// brush whose alpha is scaled by _abFade, which is linear rather than eased.
        /// </summary>
        private void AbText(Graphics g, string s, Font f, Rectangle r, Color c)
        {
            if (_abFade >= 0.99f)
            {
                TextRenderer.DrawText(g, s, f, r, c, AbTextFlags);
                return;
            }
            using (var brush = new SolidBrush(Color.FromArgb((int)(c.A * _abFade), c)))
            using (var sf = new StringFormat(StringFormat.GenericTypographic)
            {
                Alignment = StringAlignment.Near,
                LineAlignment = StringAlignment.Center,
                FormatFlags = StringFormatFlags.NoClip | StringFormatFlags.NoWrap,
            })
            {
                TextRenderingHint old = g.TextRenderingHint;
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                // The rectangle is widened by P(8) and drawn with NoWrap/NoClip, so small metric
                // differences between GDI+ and TextRenderer cannot wrap or clip the text.
                g.DrawString(s, f, brush, new RectangleF(r.X, r.Y, r.Width + P(8), r.Height), sf);
                g.TextRenderingHint = old;
            }
        }

        private void DrawActionBar(Graphics g)
        {
            AbSync();
            // Below 0.01 nothing is drawn, but AbSync above has already kept the fade timer going.
            if (_abFade <= 0.01f) return;
            AbGeo geo = AbLayout();
            int tx = 0, ty = 0, th = 0;
            // All alpha values pass through A(), which scales them by the same ease-out curve as
            // the slide in AbLayout.
            float it = 1f - (1f - _abFade) * (1f - _abFade);
            int A(int alpha) => Math.Clamp((int)Math.Round(alpha * it), 0, 255);
            Color Fd(Color c) => Color.FromArgb(A(c.A), c);
            void Seg(string s, Font f, Color c, int gapAfter)
            {
                int w = AbTw(s, f);
                AbText(g, s, f, new Rectangle(tx, ty, w + P(2), th), c);
                tx += w + gapAfter;
            }

            bool dark = FinderTheme.Dark;
            Rectangle bar = geo.Bar;
            float rad = bar.Height / 2f;
            int drop = P(3);
            // Three shadow layers, each grown by its spread and shifted down by the drop offset;
            // the outer layers are fainter, and all of them are stronger in the dark theme.
            int[] spread = { P(6), P(4), P(2) };
            int[] shadowA = dark ? new[] { 26, 40, 60 } : new[] { 8, 14, 22 };
            for (int s = 0; s < 3; s++)
            {
                var r = new RectangleF(bar.X - spread[s], bar.Y - spread[s] + drop,
                    bar.Width + 2 * spread[s], bar.Height + 2 * spread[s]);
                FinderTheme.FillRound(g, r, rad + spread[s], Color.FromArgb(A(shadowA[s]), 0, 0, 0));
            }
            // The bar fill uses alpha 245 before fading, so content behind it shows through
            // faintly.
            FinderTheme.FillRound(g, bar, rad, Color.FromArgb(A(245), dark ? Color.FromArgb(44, 45, 49) : Color.White));
            // The outline path is inset by half a pixel so the 1-pixel pen lands on whole pixels.
            using (var path = FinderTheme.Round(new RectangleF(bar.X + 0.5f, bar.Y + 0.5f, bar.Width - 1f, bar.Height - 1f), rad))
            using (var pen = new Pen(Fd(FinderTheme.Separator), 1f))
                g.DrawPath(pen, path);

            int nsel = _sel.Count, nCols = SelectedColumnCount, gap = P(3);
            string ns = nsel.ToString();
            tx = geo.Text.X;
            th = geo.Text.Height;
            ty = geo.Text.Y;
            // The text segments follow the same order and gaps that AbLayout measured, so they
            // fill geo.Text exactly.
            if (geo.Narrow)
            {
                Seg(ns, FinderTheme.BodyBold, FinderTheme.Text, gap);
                Seg("项", FinderTheme.Body, FinderTheme.Text, 0);
            }
            else
            {
                Seg("已选", FinderTheme.Body, FinderTheme.Text, gap);
                Seg(ns, FinderTheme.BodyBold, FinderTheme.Text, gap);
                Seg("项", FinderTheme.Body, FinderTheme.Text, nCols > 1 ? P(6) : 0);
                if (nCols > 1)
                    Seg($"· {nCols} 个分类", FinderTheme.Body, FinderTheme.TextSecondary, 0);
            }
            using (var sep = new SolidBrush(Fd(FinderTheme.Separator)))
                g.FillRectangle(sep, geo.Sep);

            Color press = FinderTheme.Blend(FinderTheme.Field, dark ? Color.White : Color.Black, dark ? 0.1f : 0.07f);
            for (int i = 0; i < 3; i++)
            {
                Rectangle b = geo.Btn[i];
                bool hot = _abHot == i;
                // The pressed shade shows only while the pointer is still over the button that was
                // pressed, because AbMouseMove clears the hover when the pointer moves off it.
                bool down = hot && _abDown && _abPress == i;
                if (hot)
                    FinderTheme.FillRound(g, b, P(8), Fd(down ? press : FinderTheme.Field));
                int ic = P(16);
                if (geo.Narrow)
                {
                    GeniusIcons.Draw(g, AbIcons[i],
                        new RectangleF(b.X + (b.Width - ic) / 2f, b.Y + (b.Height - ic) / 2f, ic, ic),
                        Fd(FinderTheme.Text), 1.4f * K);
                }
                else
                {
                    int x = b.X + P(10);
                    GeniusIcons.Draw(g, AbIcons[i],
                        new RectangleF(x, b.Y + (b.Height - ic) / 2f, ic, ic),
                        Fd(FinderTheme.Text), 1.4f * K);
                    x += ic + P(5);
                    int lw = AbTw(AbLabels[i], FinderTheme.Body);
                    AbText(g, AbLabels[i], FinderTheme.Body, new Rectangle(x, b.Y, lw + P(2), b.Height), FinderTheme.Text);
                    // Only move and copy get a chevron, matching the space AbLayout reserved for
                    // them.
                    if (i < 2)
                    {
                        int cv = P(10);
                        GeniusIcons.Draw(g, "chevron-down",
                            new RectangleF(x + lw + P(4), b.Y + (b.Height - cv) / 2f, cv, cv),
                            Fd(FinderTheme.TextSecondary), 1.4f * K);
                    }
                }
            }

            Rectangle cr = geo.Close;
            bool closeHot = _abHot == 3;
            // The close control uses the same hover and pressed logic as the buttons, but is drawn
            // as a filled circle.
            bool closeDown = closeHot && _abDown && _abPress == 3;
            if (closeHot)
            {
                using (var bg = new SolidBrush(Fd(closeDown ? press : FinderTheme.Field)))
                    g.FillEllipse(bg, cr);
            }
            int cs = P(11);
            GeniusIcons.Draw(g, "close",
                new RectangleF(cr.X + (cr.Width - cs) / 2f, cr.Y + (cr.Height - cs) / 2f, cs, cs),
                Fd(closeHot ? FinderTheme.Text : FinderTheme.TextSecondary), 1.4f * K);
        }

        /// <summary>
        /// Repeated calls with the same value are ignored. A non-negative hover starts the leave
        /// timer, which clears the hover even if no mouse-move event arrives after the pointer
        /// exits.
        /// </summary>
        private void AbSetHot(int h)
        {
            if (h == _abHot) return;
            _abHot = h;
            AbInvalidate();
            if (h >= 0)
            {
                AbHook();
                if (_abLeave == null)
                {
                    _abLeave = new System.Windows.Forms.Timer { Interval = 120 };
                    // Polls the cursor every 120 ms; it leaves the hover alone during a press or
                    // while the pointer is over the bar, and otherwise stops itself and clears the
                    // hover.
                    _abLeave.Tick += (_, _) =>
                    {
                        if (IsDisposed || _abDown) return;
                        Point p = PointToClient(Cursor.Position);
                        if (ClientRectangle.Contains(p) && AbLayout().Bar.Contains(p)) return;
                        _abLeave.Stop();
                        AbSetHot(-1);
                    };
                }
                _abLeave.Start();
            }
        }

        /// <summary>
        /// Returns true when the click lands on the active bar, so the caller can skip its own hit
        /// handling. Any button is consumed there, but only the left button starts tracking a
        /// press.
        /// </summary>
        private bool AbMouseDown(MouseEventArgs e)
        {
            if (!AbActive()) return false;
            AbGeo geo = AbLayout();
            if (!geo.Bar.Contains(e.Location)) return false;
            if (CanFocus && !Focused) Focus();
            if (e.Button == MouseButtons.Left)
            {
                _abDown = true;
                _abPress = AbHit(geo, e.Location);
                AbSetHot(_abPress);
                // Mouse capture makes the release arrive here even if it happens outside the
                // control.
                Capture = true;
                AbInvalidate();
            }
            return true;
        }

        private bool AbMouseMove(MouseEventArgs e)
        {
            // While pressed, only the pressed button can stay highlighted, and the event is always
            // consumed.
            if (_abDown)
            {
                AbGeo g = AbLayout();
                int h = AbHit(g, e.Location);
                AbSetHot(h == _abPress ? h : -1);
                return true;
            }
            // Other mouse buttons held down, scrollbar or splitter drags, or an inactive bar all
            // give up the bar's hover and return control to the caller.
            if (e.Button != MouseButtons.None || _hbarDrag || _splitDrag >= 0 || !AbActive())
            {
                if (_abHot >= 0) AbSetHot(-1);
                return false;
            }
            AbGeo geo = AbLayout();
            if (!geo.Bar.Contains(e.Location))
            {
                if (_abHot >= 0) AbSetHot(-1);
                return false;
            }
            int hit = AbHit(geo, e.Location);
            AbSetHot(hit);
            // Clears the canvas hover so no item or column stays highlighted beneath the bar.
            SetHot(new Hit { Kind = HitKind.None, Col = -1, Idx = -1 });
            Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
            return true;
        }

        private bool AbMouseUp(MouseEventArgs e)
        {
            if (!_abDown)
            {
                // Without a press, a non-left release over the active bar is consumed, for example
                // so a right-click on the bar does not reach the canvas; a left release is not.
                if (e.Button == MouseButtons.Left || _hbarDrag || _splitDrag >= 0 || !AbActive()) return false;
                AbGeo g = AbLayout();
                return g.Bar.Contains(e.Location);
            }
            int pressed = _abPress;
            _abDown = false;
            _abPress = -1;
            Capture = false;
            AbGeo geo = AbLayout();
            int hit = AbHit(geo, e.Location);
            AbInvalidate();
            // A click counts only when the left button is released over the same button it was
            // pressed on; moving off first cancels it.
            if (e.Button == MouseButtons.Left && pressed >= 0 && hit == pressed)
                AbActivate(pressed, geo);
            return true;
        }

        /// <summary>
        /// 0 and 1 open the target menu for move or copy, 2 deletes the selection and 3 clears it.
        /// </summary>
        private void AbActivate(int which, in AbGeo geo)
        {
            switch (which)
            {
                case 0: AbShowMenu(true, geo); break;
                case 1: AbShowMenu(false, geo); break;
                case 2: DeleteSelected(); break;
                case 3: ClearAllSelection(); break;
            }
        }

        /// <summary>
        /// One entry per column, in display order; the uncategorized column gets a fixed title
        /// instead of its own.
        /// </summary>
        internal IReadOnlyList<(string Key, string Title)> AbSiblingFolders()
            => _cols.Select(c => (c.Key, c.Uncat ? "未分类（当前文件夹）" : c.Title)).ToList();

        /// <summary>
        /// Does nothing when there are no columns or nothing is selected.
        /// </summary>
        private void AbShowMenu(bool move, in AbGeo geo)
        {
            var targets = AbSiblingFolders();
            var paths = GetSelectedPaths();
            if (targets.Count == 0 || paths.Count == 0) return;
            // Under TestGuard the menu is never shown.
            if (TestGuard.IsTest(this)) return;
            var m = new ZenithContextMenuStrip(!FinderTheme.Dark);
            Action<string> pick = move ? MoveSelectionTo : CopySelectionTo;
            BoardActionBar.AddTargetItems(m.Items, targets, paths, pick,
                () => BoardActionBar.PickOtherFolder(this, pick));
            // The menu opens at the left edge of the pressed button, P(6) above the top of the
            // bar.
            m.Show(PointToScreen(new Point(geo.Btn[move ? 0 : 1].X, geo.Bar.Y - P(6))));
        }

        #region 自测
        /// <summary>
        /// Runs PromoMultiSelCore through PromoUiThread.Run and returns its bitmap as a task.
        /// </summary>
        internal static Task<Bitmap> PromoMultiSel() => Services.Promo.PromoUiThread.Run(PromoMultiSelCore);
        #endregion
    }
}
