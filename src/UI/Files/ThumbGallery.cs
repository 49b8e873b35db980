/*
 * Draws a scrollable, justified thumbnail gallery for the items of a FileListView, and keeps a
 * local copy of the list's selection that it pushes back through CommitSelection. EnsureLayout
 * rebuilds the row geometry only when a key of every layout input changes. A background probe
 * reads image aspect ratios, and each result bumps a counter that is part of that key. Painting
 * draws the visible rows and requests the next screen's thumbnails ahead of time. A 16 ms timer
 * drives smooth scrolling, fade-ins, rubber-band autoscroll and repaints when thumbnails arrive.
 * The Debug entry points run the real handlers with substituted modifier keys and record notes
 * instead of running side effects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using VelteRix.Prototype.Services.Files;
using VelteRix.Prototype.Services.Imaging;

namespace VelteRix.Prototype.UI.Files
{
    /// <summary>
    /// The FileListView remains the source of items, selection and commands. The gallery attaches
    /// to it in the constructor and detaches in Dispose, and otherwise holds only geometry, view
    /// state and a mirror of the selection.
    /// </summary>
    internal sealed class ThumbGallery : Control
    {
        /// <summary>
        /// One laid-out row: its top and bottom in content coordinates and the inclusive range of
        /// item indices it holds. Rows are stored top to bottom with increasing Bottom, which the
        /// binary search in RowIndexAtOrAfter relies on.
        /// </summary>
        private struct Row
        {
            public int Top, Bottom, First, Last;
        }

        /// <summary>
        /// These sizes are in device-independent units and go through S to become pixels for the
        /// control's current DPI.
        /// </summary>
        private const int MarginDip = 13;
        private const int GapDip = 8;
        private const int NameBandDip = 34;
        private const int ScrollStripDip = 8;
        private const int RadiusDip = 5;
        /// <summary>
        /// Aspect ratios (width over height) are clamped to this range, so one extremely wide or
        /// tall image cannot squeeze a row into a sliver or stretch it into a tower.
        /// </summary>
        private const double MinRatio = 0.4;
        private const double MaxRatio = 2.5;
        /// <summary>
        /// Single-line, centred name text with an ellipsis at the end. NoPrefix keeps an '&amp;' in
        /// a file name literal instead of turning it into a mnemonic underline.
        /// </summary>
        private const TextFormatFlags NameFlags =
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
            TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;

        private readonly FileListView _list;
        /// <summary>
        /// Animation clock. It runs only while the control is visible (see OnVisibleChanged).
        /// </summary>
        private readonly System.Windows.Forms.Timer _anim;
        /// <summary>
        /// One-shot delay before the hovered media item shows its name overlay.
        /// </summary>
        private readonly System.Windows.Forms.Timer _hoverTimer;
        private readonly RenameEditBox _rename;
        /// <summary>
        /// Delay for the slow second click that opens inline rename. It is restarted with an
        /// interval longer than the double-click time.
        /// </summary>
        private readonly System.Windows.Forms.Timer _slowTimer;

        /// <summary>
        /// Content-space rectangle for each item index, parallel to _paths. Both arrays are
        /// replaced together by Relayout.
        /// </summary>
        private Rectangle[] _rects = Array.Empty<Rectangle>();
        private string[] _paths = Array.Empty<string>();
        private int _contentH;
        private readonly List<Row> _rows = new();
        /// <summary>
        /// Concatenated layout inputs from the last Relayout. EnsureLayout skips work when a
        /// freshly built key matches this one.
        /// </summary>
        private string _layoutKey = "";
        private string _layoutDir = "";
        private bool _layoutSearch;
        private int _layoutDip = -1;
        private int _layoutWidth = -1;
        /// <summary>
        /// Item count at the last layout. OnPaint compares it with the list to detect a layout that
        /// has fallen behind the items.
        /// </summary>
        private int _layoutCountSeen = -1;
        /// <summary>
        /// Probe tick count at the last layout. The animation tick compares it with _probeTicks to
        /// decide whether new ratios need a repaint and relayout.
        /// </summary>
        private int _layoutProbe;
        /// <summary>
        /// Set by Ctrl+wheel zoom, so the next relayout keeps the item under the pointer at the
        /// same screen position. Relayout consumes it.
        /// </summary>
        private string? _pendingAnchorPath;
        /// <summary>
        /// Item to re-centre on when cell size or width changes. RefreshAnchorAt keeps it current
        /// as the user scrolls and selects.
        /// </summary>
        private string? _anchorPath;
        private int _layoutVersion;

        /// <summary>
        /// _scrollY is the offset drawn now. _scrollTarget is where the animation tick is easing
        /// toward.
        /// </summary>
        private int _scrollY;
        private int _scrollTarget;
        private bool _scrolling;
        /// <summary>
        /// Tick time until which the overlay scroll bar stays visible. It fades out during the last
        /// 400 ms.
        /// </summary>
        private long _scrollBarUntil;
        private bool _barShown;
        private bool _scrollDragging;
        private int _scrollDragOffset;
        /// <summary>
        /// Accumulates Ctrl+wheel delta, so high-resolution wheels change the zoom once per full
        /// 120-unit notch and not on every small event.
        /// </summary>
        private int _wheelAcc;

        /// <summary>
        /// Aspect ratio per path. It is written from the background probe task, so it must be
        /// concurrent. A value of -1 marks a failed probe: NeedsProbe then skips the path, and
        /// Relayout, which accepts only positive values, falls back to the folder aspect.
        /// </summary>
        private readonly ConcurrentDictionary<string, double> _ratioByPath =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Generation number of the running probe. Incrementing it makes an older probe task stop
        /// at its next item.
        /// </summary>
        private int _probeGen;
        /// <summary>
        /// Count of probe results written so far. It is part of the layout key, so new ratios
        /// invalidate the layout.
        /// </summary>
        private int _probeTicks;
        private int _tick;

        /// <summary>
        /// Thumbnail request round. It is renewed whenever cell size, width or the first visible
        /// row changes.
        /// </summary>
        private long _round;
        /// <summary>
        /// Whether the last paint saw a thumbnail still pending. The animation tick repaints on a
        /// cache version change only when this is set.
        /// </summary>
        private bool _pendingThumb;
        private bool _lastPending;
        private string _roundKey = "";
        private int _seenThumbVersion;
        /// <summary>
        /// When each path's fresh thumbnail was first drawn. This drives the 120 ms fade-in in
        /// DrawThumb.
        /// </summary>
        private readonly Dictionary<string, long> _shownAt = new(StringComparer.OrdinalIgnoreCase);
        private bool _fading;

        /// <summary>
        /// _sel is the selection the gallery wants. _listSel is what the list was last told.
        /// CommitSelection sends only the difference between them.
        /// </summary>
        private readonly HashSet<int> _sel = new();
        private readonly HashSet<int> _listSel = new();
        /// <summary>
        /// True while CommitSelection edits the list, so OnListSelectionChanged ignores the echo of
        /// the gallery's own changes.
        /// </summary>
        private bool _bulk;
        /// <summary>
        /// _anchor is the fixed end for Shift range selection. _focus is the keyboard cursor. -1
        /// means none.
        /// </summary>
        private int _focus = -1, _anchor = -1;
        /// <summary>
        /// _overlay is the item whose name band is shown after the hover delay, separate from
        /// _hover so the band appears late.
        /// </summary>
        private int _hover = -1, _overlay = -1;
        private Point _pressPt;
        /// <summary>
        /// Item pressed with the left button that may still become a drag, or -1.
        /// </summary>
        private int _pressIdx = -1;
        /// <summary>
        /// Set when an item inside a multi-selection is pressed. Narrowing to that item waits until
        /// mouse-up, so dragging the whole group still works.
        /// </summary>
        private bool _pressSelectOnUp;
        /// <summary>
        /// _rubberArmed means the button went down on empty space. _rubber becomes true only after
        /// the pointer has moved more than 4 pixels.
        /// </summary>
        private bool _rubberArmed, _rubber;
        private Point _rubberStart, _rubberNow;
        /// <summary>
        /// Selection kept under the rubber band: a copy of the previous selection when Ctrl was
        /// held, otherwise empty.
        /// </summary>
        private HashSet<int> _rubberBase = new();
        private readonly TypeAheadState _ta = new();

        private string? _renamePath;
        /// <summary>
        /// Item whose name band was clicked while it was the only selected item. It is the
        /// candidate for slow-click rename.
        /// </summary>
        private int _slowIdx = -1;

        /// <summary>
        /// Ring buffer of the last 60 OnPaint durations. DebugState reports their median and
        /// maximum.
        /// </summary>
        private readonly double[] _paintRing = new double[60];
        private int _paintCount;
        private double _lastLayoutMs, _lastPaintMs;
        private string _dbgNote = "";
        /// <summary>
        /// While true, Mods returns _dbgMods instead of the real modifier keys, and actions with
        /// side effects write _dbgNote instead of running.
        /// </summary>
        private bool _dbgRun;
        private Keys _dbgMods;

        public ThumbGallery(FileListView list)
        {
            _list = list;
            // User painting with double buffering avoids flicker. Selectable lets the control take
            // focus, so it receives keyboard input.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            DoubleBuffered = true;
            BackColor = FinderTheme.Content;
            AllowDrop = true;
            TabStop = false;

            _anim = new System.Windows.Forms.Timer { Interval = 16 };
            _anim.Tick += (_, _2) => OnAnimTick();
            _hoverTimer = new System.Windows.Forms.Timer { Interval = 300 };
            // The timer fires once: after 300 ms over the same item, that item's name overlay is
            // shown.
            _hoverTimer.Tick += (_, _2) => { _hoverTimer.Stop(); if (_hover >= 0) { _overlay = _hover; Invalidate(); } };
            // A rename commits through the list, using the path captured when the rename began and
            // not the current focus. When the box closes it clears that path, and it takes focus
            // back only if the box did not close because focus left it.
            _rename = new RenameEditBox
            {
                Commit = text => _list.TryRenamePath(_renamePath ?? "", text),
                BlurError = msg => _list.ReportStatus(msg),
                Closed = fromBlur => { _renamePath = null; if (!fromBlur && CanFocus) Focus(); Invalidate(); },
            };
            Controls.Add(_rename);
            _slowTimer = new System.Windows.Forms.Timer { Interval = 600 };
            _slowTimer.Tick += (_, _2) => OnSlowTick();

            // Registers with the list and listens to its selection changes, so selection made in
            // other views shows up here.
            _list.AttachGallery(this);
            _list.SelectionChanged += OnListSelectionChanged;
            FinderTheme.Changed += OnThemeChanged;
        }

        /// <summary>
        /// Modifier keys seen by the input handlers. The Debug methods substitute their own set
        /// here.
        /// </summary>
        private Keys Mods => _dbgRun ? _dbgMods : ModifierKeys;
        /// <summary>
        /// Scales a device-independent value to pixels with Math.Round. For example, at a scale of
        /// 1.25, S(13) is 16.25, which rounds to 16.
        /// </summary>
        private int S(int v) => (int)Math.Round(v * FinderTheme.Ui(MonoDpi.Of(this)));
        /// <summary>
        /// Largest scroll offset. It is 0 when the content fits, so every clamp against it pins the
        /// view to the top.
        /// </summary>
        private int MaxScroll() => Math.Max(0, _contentH - ClientSize.Height);

        private void OnThemeChanged()
        {
            // Theme events come from a static source and can arrive after disposal, so this is
            // checked first.
            if (IsDisposed) return;
            BackColor = FinderTheme.Content;
            Invalidate();
        }

        private void OnListSelectionChanged()
        {
            // Skips the notifications caused by CommitSelection's own edits, which already match
            // _sel.
            if (_bulk) return;
            RebuildSelMirror();
        }

        /// <summary>
        /// Copies the list's selected indices into both _sel and _listSel, then picks a focus. The
        /// choice is the list's focused item if it is selected, else the only selected item, else
        /// the lowest selected index when the current focus lies outside a multi-selection. Any
        /// exception from reading the list is swallowed, which can leave the sets partly filled.
        /// </summary>
        private void RebuildSelMirror()
        {
            _sel.Clear();
            _listSel.Clear();
            try
            {
                foreach (int i in _list.SelectedIndices) { _sel.Add(i); _listSel.Add(i); }
                int focusTo = -1;
                var fi = _list.FocusedItem;
                if (fi != null && _sel.Contains(fi.Index)) focusTo = fi.Index;
                else if (_sel.Count == 1) { foreach (int i in _sel) focusTo = i; }
                else if (_sel.Count > 1 && !_sel.Contains(_focus))
                { int lo = int.MaxValue; foreach (int i in _sel) lo = Math.Min(lo, i); focusTo = lo; }
                // Focus is moved only to an index that exists in the current layout.
                if (focusTo >= 0 && focusTo < _rects.Length && focusTo != _focus)
                {
                    FilesDiag.Write($"选择镜像：焦点 {_focus} 改为 {focusTo}（选中 {string.Join(",", _sel)}）");
                    _focus = focusTo;
                }
            }
            catch { }
            Invalidate();
        }

        /// <summary>
        /// Sends only the differences between _sel and _listSel to the list, guarding each add and
        /// remove on its own. The list then matches _sel with the fewest edits.
        /// </summary>
        private void CommitSelection()
        {
            _bulk = true;
            try
            {
                foreach (int j in _listSel)
                    if (!_sel.Contains(j)) try { _list.SelectedIndices.Remove(j); } catch { }
                foreach (int j in _sel)
                    if (!_listSel.Contains(j)) try { _list.SelectedIndices.Add(j); } catch { }
            }
            finally { _bulk = false; }
            // _listSel is made equal to _sel afterwards, even if some edits threw, and one
            // notification follows the whole batch.
            _listSel.Clear();
            _listSel.UnionWith(_sel);
            _list.NotifySelectionChanged();
            Invalidate();
        }

        /// <summary>
        /// Selects a single item, moving both anchor and focus to it. A value of -1 clears the
        /// selection and the focus.
        /// </summary>
        private void SelectOnly(int q)
        {
            _sel.Clear();
            if (q >= 0) _sel.Add(q);
            _anchor = q;
            _focus = q;
            RefreshAnchorAt(_scrollY);
            CommitSelection();
        }

        /// <summary>
        /// Inclusive range in either direction. For example, a=7 and b=3 select 3 to 7 and put
        /// focus on 3. The anchor is not changed, so repeated Shift-clicks keep extending from the
        /// same start.
        /// </summary>
        private void SelectRange(int a, int b)
        {
            int lo = Math.Min(a, b), hi = Math.Max(a, b);
            _sel.Clear();
            for (int i = lo; i <= hi; i++) _sel.Add(i);
            _focus = b;
            CommitSelection();
        }

        /// <summary>
        /// Adds or removes one item, and makes it the new anchor for a later Shift range.
        /// </summary>
        private void ToggleSel(int q)
        {
            if (!_sel.Remove(q)) _sel.Add(q);
            _anchor = q;
            _focus = q;
            CommitSelection();
        }

        private void ClearSelection()
        {
            _sel.Clear();
            CommitSelection();
        }

        /// <summary>
        /// Called by the list after it changes items or selection. The mirror is rebuilt and the
        /// open rename box follows its item.
        /// </summary>
        internal void SyncFromList()
        {
            if (IsDisposed) return;
            RebuildSelMirror();
            RepositionRename();
        }

        /// <summary>
        /// Rebuilds geometry only when a layout input changed. Callers use it freely before
        /// hit-testing or painting.
        /// </summary>
        private void EnsureLayout()
        {
            int width = ClientSize.Width;
            // While the control has no width, the previous geometry is kept unchanged.
            if (width <= 0) return;
            string dir = _list.CurrentDirectory ?? "";
            int count = _list.AllItems.Count;
            int dip = _list.ThumbDip;
            // The cache key holds every input that changes the geometry. It includes the probe
            // tick count as it is now, so newly probed aspect ratios force a relayout.
            string key = dir + "|" + count + "|" + _list.ItemsVersionNow + "|" + dip + "|" + width + "|" + Math.Round(_list.FolderAspectNow, 3) + "|" + Volatile.Read(ref _probeTicks) + "|" + (_list.SearchModeNow ? 1 : 0);
            if (key == _layoutKey) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Relayout(dir, count, dip, width, key);
            // The count is recorded after a real relayout, so the self-heal check in OnPaint stops
            // firing once the layout has caught up.
            _layoutCountSeen = count;
            _lastLayoutMs = sw.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Packs items into justified rows, then restores the scroll position. On a new folder or a
        /// search-mode change it scrolls to the top. After a cell-size or width change it centres
        /// the anchor item. Otherwise it keeps the first visible item at its old screen offset.
        /// </summary>
        private void Relayout(string dir, int count, int dip, int width, string key)
        {
            bool search = _list.SearchModeNow;
            // Switching between search results and the folder listing counts as a new folder, so
            // scroll position and fade state start fresh.
            bool newFolder = !string.Equals(dir, _layoutDir, StringComparison.OrdinalIgnoreCase) || search != _layoutSearch;

            int anchorIdx = -1;
            int anchorOffset = 0;
            string? anchorPath = null;
            // Records which item sits at the top of the viewport, and its offset from the viewport
            // top, before geometry changes. This item is taken from the zoom anchor when one is
            // pending.
            if (!newFolder && _rects.Length > 0 && _rows.Count > 0)
            {
                if (_pendingAnchorPath != null) anchorIdx = Array.IndexOf(_paths, _pendingAnchorPath);
                if (anchorIdx < 0)
                {
                    // The +1 skips a row whose bottom lies exactly on the viewport top, because
                    // that row is not visible.
                    int firstRow = RowIndexAtOrAfter(_scrollY + 1);
                    if (firstRow >= 0) anchorIdx = _rows[firstRow].First;
                }
                if (anchorIdx >= 0 && anchorIdx < _rects.Length)
                {
                    anchorPath = _paths[anchorIdx];
                    anchorOffset = _rects[anchorIdx].Y - _scrollY;
                }
            }
            // Centring is used only when cell size or width changed without an explicit zoom
            // anchor. Changes to items alone keep the top item steady instead.
            bool needCentre = !newFolder && _pendingAnchorPath == null && _anchorPath != null && (dip != _layoutDip || width != _layoutWidth);
            string? centrePath = _anchorPath;
            _pendingAnchorPath = null;

            var list = _list.AllItems;
            int n = count;
            string[] paths = new string[n];
            double[] ratios = new double[n];
            // Media files with no probed ratio yet use the folder's typical aspect, clamped like
            // the probed ones.
            double fb = Math.Clamp(_list.FolderAspectNow, MinRatio, MaxRatio);
            for (int i = 0; i < n; i++)
            {
                var e = list[i];
                paths[i] = e.FullPath;
                // Folders and non-media files get square cells.
                if (e.IsDirectory || !ThumbnailCacheService.IsMediaThumbnailFile(e.FullPath))
                {
                    ratios[i] = 1;
                    continue;
                }
                if (_ratioByPath.TryGetValue(e.FullPath, out double r) && r > 0) ratios[i] = r;
                else ratios[i] = fb;
            }

            // The ideal row height equals the chosen cell size in pixels.
            int ideal = S(dip), gap = S(GapDip), margin = S(MarginDip);
            int usable = Math.Max(1, width - margin * 2);
            int innerRight = margin + usable;
            var rects = new Rectangle[n];
            _rows.Clear();

            int y = margin;
            // Greedy row packing. For example, with usable 1000, gap 10, ideal 200 and every ratio
            // 1.5, a fourth item gives (1000-30)/6 = 161.7, which is not below 160, so it is
            // taken. A fifth gives (1000-40)/7.5 = 128, below 160. The height without it is 161.7,
            // nearer 200 than 128, so the row ends with 4 items at height 161.7.
            for (int i = 0; i < n;)
            {
                int lo = i, hi = i;
                int gg = 0;
                double rs = 0;
                for (; hi < n; hi++)
                {
                    double rj = ratios[hi];
                    // The first item of a row is always accepted (gg is 0), so every row holds at
                    // least one item and the outer loop always advances.
                    if (gg > 0)
                    {
                        double hNext = (usable - gap * gg) / (rs + rj);
                        if (hNext < 0.8 * ideal)
                        {
                            double hBefore = (usable - gap * (gg - 1)) / rs;
                            // If taking the item lands nearer the ideal height than leaving it
                            // out, it joins the row (hi++ includes it). Either way the row ends
                            // here.
                            if (Math.Abs(hNext - ideal) < Math.Abs(hBefore - ideal)) { rs += rj; gg++; hi++; }
                            break;
                        }
                    }
                    rs += rj;
                    gg++;
                }
                bool last = hi >= n;
                bool fitsIdeal = false;
                double rowH;
                // The last row keeps the ideal height and stays left-aligned when its items fit.
                // It is stretched to full width only if they overflow.
                if (last)
                {
                    double gapsAt = gap * (gg - 1);
                    double sumIdeal = gapsAt;
                    for (int q = lo; q < hi; q++) sumIdeal += ratios[q] * ideal;
                    if (sumIdeal <= usable) { rowH = ideal; fitsIdeal = true; }
                    else rowH = (usable - gap * (gg - 1)) / rs;
                }
                else rowH = (usable - gap * (gg - 1)) / rs;

                // Height is at least 1 pixel, so rectangles stay valid even with a tiny usable
                // width.
                int h = Math.Max(1, (int)Math.Round(rowH));
                int px = margin;
                for (int q = lo; q < hi; q++)
                {
                    // In a justified row the last cell takes whatever width is left, so rounding
                    // errors land there and the row's right edge equals innerRight exactly. A last
                    // row that fits at ideal height keeps its natural widths.
                    int w = (!fitsIdeal && q == hi - 1) ? innerRight - px : (int)Math.Round(ratios[q] * rowH);
                    rects[q] = new Rectangle(px, y, Math.Max(1, w), h);
                    px += Math.Max(1, w) + gap;
                }
                _rows.Add(new Row { Top = y, Bottom = y + h, First = lo, Last = hi - 1 });
                y += h + gap;
                i = hi;
            }
            // Content height includes the bottom margin, or is 0 when there are no items.
            _contentH = _rows.Count > 0 ? _rows[_rows.Count - 1].Bottom + margin : 0;

            _rects = rects;
            _paths = paths;
            _layoutKey = key;
            _layoutDir = dir;
            _layoutSearch = search;
            _layoutProbe = Volatile.Read(ref _probeTicks);
            _layoutDip = dip;
            _layoutWidth = width;
            _layoutVersion++;

            // A new folder clears the fade history. The shared ratio cache is emptied only once it
            // exceeds 30000 entries, which keeps its size limited while ratios are reused across
            // folders.
            if (newFolder) { _scrollY = 0; _anchorPath = null; _shownAt.Clear(); if (_ratioByPath.Count > 30000) _ratioByPath.Clear(); }
            else
            {
                bool restored = false;
                if (needCentre)
                {
                    int ci = Array.IndexOf(paths, centrePath);
                    // Puts the anchor item's centre at the viewport's centre. The clamp below
                    // corrects any result that goes past the top or the end.
                    if (ci >= 0) { _scrollY = rects[ci].Y + rects[ci].Height / 2 - ClientSize.Height / 2; restored = true; }
                }
                if (!restored && anchorPath != null)
                {
                    int ai = Array.IndexOf(paths, anchorPath);
                    // If the top item's path disappeared, the same index position is used instead,
                    // clamped to the last item. -1 is left alone when there are no items.
                    if (ai < 0) ai = Math.Min(anchorIdx, n - 1);
                    if (ai >= 0) _scrollY = rects[ai].Y - anchorOffset;
                }
            }
            // The target is set equal to the position, so the animation tick does not slide the
            // view after a relayout.
            _scrollY = Math.Clamp(_scrollY, 0, MaxScroll());
            _scrollTarget = _scrollY;
            // Probing starts here for a new folder. Otherwise it is restarted when a scroll
            // animation settles.
            if (newFolder) StartProbe();
        }

        /// <summary>
        /// Picks the item to re-centre on after a zoom or width change. The order is: the focused
        /// item if it is on screen; otherwise the selected on-screen item nearest the viewport
        /// centre; otherwise the middle item of the row at the viewport centre.
        /// </summary>
        private void RefreshAnchorAt(int scroll)
        {
            if (_rects.Length == 0 || _rows.Count == 0) { _anchorPath = null; return; }
            int h = ClientSize.Height;
            int n = Math.Min(_paths.Length, _rects.Length);
            int chosen = -1;
            if (_focus >= 0 && _focus < n && _rects[_focus].Bottom > scroll && _rects[_focus].Y < scroll + h) chosen = _focus;
            else
            {
                int best = int.MaxValue;
                int mid = scroll + h / 2;
                foreach (int i in _sel)
                {
                    if (i < 0 || i >= n) continue;
                    if (_rects[i].Bottom <= scroll || _rects[i].Y >= scroll + h) continue;
                    int d = Math.Abs(_rects[i].Y + _rects[i].Height / 2 - mid);
                    if (d < best) { best = d; chosen = i; }
                }
            }
            if (chosen < 0)
            {
                int r = RowIndexAtOrAfter(scroll + h / 2);
                // When the centre lies below all content, the last row is used.
                if (r < 0) r = _rows.Count - 1;
                chosen = _rows[r].First + (_rows[r].Last - _rows[r].First) / 2;
            }
            _anchorPath = chosen >= 0 && chosen < n ? _paths[chosen] : null;
        }

        /// <summary>
        /// Binary search for the first row whose Bottom is greater than y, or -1 if none is. For
        /// example, with bottoms 100, 220 and 340, y=220 gives row 2, because a row ending exactly
        /// at y is treated as above it.
        /// </summary>
        private int RowIndexAtOrAfter(int y)
        {
            int lo = 0, hi = _rows.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (_rows[mid].Bottom > y) hi = mid; else lo = mid + 1;
            }
            return lo >= _rows.Count ? -1 : lo;
        }

        private int RowIndexContaining(int y)
        {
            int r = RowIndexAtOrAfter(y);
            // A y value in the gap between two rows finds the next row, whose Top is below y, and
            // returns -1.
            if (r < 0 || _rows[r].Top > y) return -1;
            return r;
        }

        /// <summary>
        /// Converts the client point to content space and tests only the items of the row
        /// containing it. Gaps between cells or rows return -1.
        /// </summary>
        private int ItemAtClient(Point p)
        {
            int cy = p.Y + _scrollY;
            int ri = RowIndexContaining(cy);
            if (ri < 0) return -1;
            var row = _rows[ri];
            for (int i = row.First; i <= row.Last; i++) if (_rects[i].Contains(p.X, cy)) return i;
            return -1;
        }

        private Point ContentPoint(Point client) => new(client.X, client.Y + _scrollY);

        private static int CenterX(Rectangle r) => r.X + r.Width / 2;

        /// <summary>
        /// Item in row r whose horizontal centre is nearest cx. On a tie the earlier index wins.
        /// </summary>
        private int NearestInRow(int r, int cx)
        {
            var row = _rows[r];
            int best = row.First, bestD = int.MaxValue;
            for (int i = row.First; i <= row.Last; i++)
            {
                int d = Math.Abs(CenterX(_rects[i]) - cx);
                if (d < bestD) { bestD = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Only media files without a cached ratio need probing. Failed probes are cached as -1 and
        /// are not retried.
        /// </summary>
        private bool NeedsProbe(FileEntry e)
        {
            if (e.IsDirectory || !ThumbnailCacheService.IsMediaThumbnailFile(e.FullPath)) return false;
            return !_ratioByPath.ContainsKey(e.FullPath);
        }

        /// <summary>
        /// Builds a probe order of the visible items first, then those below, then those above
        /// going upward. A background task then reads sizes in that order. Starting a new probe
        /// raises the generation, which makes any older task stop.
        /// </summary>
        private void StartProbe()
        {
            if (_rows.Count == 0) return;
            var list = _list.AllItems;
            int n = Math.Min(list.Count, _rects.Length);
            if (n == 0) return;
            int gen = Interlocked.Increment(ref _probeGen);
            int firstRow = RowIndexAtOrAfter(_scrollY);
            // When the viewport bottom lies past the content, lastRow is -1 and the last row is
            // used instead.
            int lastRow = RowIndexAtOrAfter(_scrollY + ClientSize.Height);
            int vFirst = firstRow >= 0 ? _rows[firstRow].First : 0;
            int vLast = lastRow >= 0 ? _rows[lastRow].Last : (_rows.Count > 0 ? _rows[_rows.Count - 1].Last : 0);
            vLast = Math.Min(vLast, n - 1);
            var order = new List<string>();
            for (int i = vFirst; i <= vLast; i++) if (NeedsProbe(list[i])) order.Add(list[i].FullPath);
            for (int i = vLast + 1; i < n; i++) if (NeedsProbe(list[i])) order.Add(list[i].FullPath);
            for (int i = vFirst - 1; i >= 0; i--) if (NeedsProbe(list[i])) order.Add(list[i].FullPath);
            if (order.Count == 0) return;
            var dict = _ratioByPath;
            // The task captures the dictionary and its generation. It checks the generation before
            // each file, so a new folder, a settled scroll or Dispose ends it promptly.
            _ = Task.Run(() =>
            {
                foreach (string path in order)
                {
                    if (Volatile.Read(ref _probeGen) != gen) return;
                    if (dict.ContainsKey(path)) continue;
                    double r = -1;
                    try
                    {
                        var info = ImageSizeProbe.Probe(path);
                        if (info != null && info.Size.Width > 0 && info.Size.Height > 0)
                            r = Math.Clamp((double)info.Size.Width / info.Size.Height, MinRatio, MaxRatio);
                    }
                    catch { }
                    // Failures are stored as -1, so they are not probed again and the layout uses
                    // the folder fallback for them.
                    dict[path] = r;
                    // The changed tick count alters the layout key. Within about six animation
                    // ticks a repaint runs EnsureLayout with the new ratios.
                    Interlocked.Increment(ref _probeTicks);
                }
            });
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            int filled = _list.VirtualListSize;
            // Self-heal: if the list's virtual size or item count differs from the last laid-out
            // count, a relayout is forced here and the window is asked, after this paint, to
            // resync the gallery.
            if (ClientSize.Width > 0 && (filled != _layoutCountSeen || _list.AllItems.Count != _layoutCountSeen))
            {
                FilesDiag.Write($"画廊自愈：布局 {_layoutCountSeen} 项，列表 {filled} 项（AllItems {_list.AllItems.Count}）");
                EnsureLayout();
                // Deferred with BeginInvoke so the resync does not run inside the paint.
                if (IsHandleCreated) BeginInvoke(new Action(() => { if (FindForm() is FileManagerWindow w && !w.IsDisposed) w.SyncGalleryNow(); }));
            }
            EnsureLayout();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var g = e.Graphics;
            g.Clear(FinderTheme.Content);
            int W = ClientSize.Width, H = ClientSize.Height;
            long now = Environment.TickCount64;
            bool active = FindForm() is { } f0 && Form.ActiveForm == f0;
            // Both flags are recomputed by DrawThumb during this paint, and the animation tick
            // reads them.
            _pendingThumb = false;
            _fading = false;
            _scrollY = Math.Clamp(_scrollY, 0, MaxScroll());

            int first = RowIndexAtOrAfter(_scrollY);
            if (first < 0 && _rows.Count > 0) first = _rows.Count - 1;
            // A new request round starts when cell size, width or the first visible row changes,
            // so thumbnail requests follow what is actually on screen.
            string rk = _list.ThumbDip + "|" + W + "|" + first;
            if (rk != _roundKey) { _roundKey = rk; _round = ThumbnailCacheService.NewRound(); }

            int drawn = DrawVisibleRows(g, first, active, now, H);
            // If items exist but no cell fell inside the viewport, the state is logged and the
            // rows are drawn from the top, so the view is not left blank.
            if (drawn == 0 && _rects.Length != 0)
            {
                SelfCheckLog();
                DrawVisibleRows(g, 0, active, now, H);
            }
            // Prefetch: items in rows starting within one viewport height below the visible area
            // are requested at their drawing size, and the bitmaps are discarded, so they are
            // ready when scrolled into view.
            if (first >= 0)
            {
                int lo = _scrollY + H, hi = lo + H;
                for (int r = first; r < _rows.Count && _rows[r].Top < hi; r++)
                {
                    if (_rows[r].Top < lo) continue;
                    var row = _rows[r];
                    for (int i = row.First; i <= row.Last; i++)
                    {
                        var entry = _list.AllItems[i];
                        if (entry.IsDirectory || !ThumbnailCacheService.IsMediaThumbnailFile(entry.FullPath)) continue;
                        var rc = _rects[i];
                        ThumbnailCacheService.GetMediaThumbnailAsync(entry.FullPath, Box32(rc.Width), Box32(rc.Height), S(RadiusDip), out _, _round, _list.ThumbDip >= 233, 0, FinderTheme.Dark);
                    }
                }
            }
            // The rubber band is kept in content coordinates, so it stays attached to the items
            // during autoscroll. It is shifted into client space only for drawing.
            if (_rubber)
            {
                var rb = RectFromPoints(_rubberStart, _rubberNow);
                rb.Offset(0, -_scrollY);
                using (var fill = new SolidBrush(Color.FromArgb(40, FinderTheme.Accent)))
                    g.FillRectangle(fill, rb);
                using (var pen = new Pen(Color.FromArgb(160, FinderTheme.Accent)))
                    g.DrawRectangle(pen, rb);
            }
            // Drawn last, so the scroll bar overlays the cells.
            DrawScrollBar(g, now);
            double ms = sw.Elapsed.TotalMilliseconds;
            _lastPaintMs = ms;
            _paintRing[_paintCount % _paintRing.Length] = ms;
            _paintCount++;
        }

        /// <summary>
        /// Rounds a pixel size up to a multiple of 32, with a minimum of 32. For example, 150
        /// becomes 160, 10 becomes 32, and 64 stays 64. Nearby cell sizes therefore request the
        /// same bitmap size.
        /// </summary>
        private static int Box32(int v)
        {
            return Math.Max(32, ((v + 31) / 32) * 32);
        }

        /// <summary>
        /// Draws every cell of the rows from first down to the viewport bottom and returns how many
        /// were drawn. It returns 0 when first is -1.
        /// </summary>
        private int DrawVisibleRows(Graphics g, int first, bool active, long now, int H)
        {
            if (first < 0) return 0;
            int drawn = 0;
            int hi = _scrollY + H;
            for (int r = first; r < _rows.Count && _rows[r].Top < hi; r++)
            {
                var row = _rows[r];
                for (int i = row.First; i <= row.Last; i++)
                {
                    var rc = _rects[i];
                    rc.Offset(0, -_scrollY);
                    DrawCell(g, i, rc, active, now);
                    drawn++;
                }
            }
            return drawn;
        }

        /// <summary>
        /// Appends a one-line description of scroll, rows and viewport to a log file under the
        /// local application data folder. File errors are ignored, and test instances also send the
        /// line to GalleryTest.
        /// </summary>
        private void SelfCheckLog()
        {
            string line = $"[{DateTime.Now:HH:mm:ss.fff}] 自检：有 {_rects.Length} 项但绘制 0 格；滚动 {_scrollY}/{MaxScroll()}；内容高 {_contentH}；行数 {_rows.Count}；布局版本 {_layoutVersion}；视口 {ClientSize.Width}x{ClientSize.Height}；格子 {_list.ThumbDip}";
            try
            {
                string p = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenithWorkspace");
                System.IO.Directory.CreateDirectory(p);
                System.IO.File.AppendAllText(System.IO.Path.Combine(p, "gallery_selfcheck.log"), line + Environment.NewLine, System.Text.Encoding.UTF8);
            }
            catch { }
            if (TestGuard.IsTest(this)) GalleryTest.Log(line);
        }

        /// <summary>
        /// Normalises two corner points into a rectangle with at least 1 pixel of width and height,
        /// whatever the drag direction.
        /// </summary>
        private static Rectangle RectFromPoints(Point a, Point b)
        {
            int x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
            int r = Math.Max(a.X, b.X), bo = Math.Max(a.Y, b.Y);
            return new Rectangle(x, y, Math.Max(1, r - x), Math.Max(1, bo - y));
        }

        /// <summary>
        /// Draws content first, then the overlays: play badge, name band, then the selection ring
        /// and check mark or a thin focus ring. The drop-target ring takes the place of the hover
        /// ring.
        /// </summary>
        private void DrawCell(Graphics g, int q, Rectangle cell, bool active, long now)
        {
            var e = _list.AllItems[q];
            bool sel = _sel.Contains(q);
            bool isMedia = !e.IsDirectory && ThumbnailCacheService.IsMediaThumbnailFile(e.FullPath);
            int radius = S(RadiusDip);
            if (isMedia)
            {
                if (!DrawThumb(g, e.FullPath, cell, radius, now))
                {
                    FinderTheme.FillRound(g, cell, radius, FinderTheme.Field);
                    // _lastPending was just set by DrawThumb. While a thumbnail is still being
                    // made, the placeholder stays plain instead of showing an icon that would be
                    // replaced a moment later.
                    if (!_lastPending) DrawFileIcon(g, e, cell);
                }
                if (ThumbnailCacheService.IsVideoFile(e.FullPath)) DrawPlayBadge(g, cell);
                // Media cells show their name only when names are set to "always" or when the
                // item's hover overlay is active.
                if (_list.ThumbNames == "always" || q == _overlay) DrawNameBand(g, e.Name, cell, radius);
            }
            else
            {
                DrawFileTile(g, e, cell);
            }
            if (sel)
            {
                // The selection ring is dimmed to about 60% opacity while the window is not the
                // active form.
                DrawRing(g, cell, radius, active ? FinderTheme.Accent : Color.FromArgb(153, FinderTheme.Accent), 2);
                DrawCheck(g, cell);
            }
            else if (q == _focus && Focused)
            {
                DrawRing(g, cell, radius, Color.FromArgb(128, FinderTheme.Accent), 1);
            }
            if (q == _list.DropHoverIndex) DrawRing(g, cell, radius, FinderTheme.Accent, 2);
            else if (q == _hover && !sel) DrawRing(g, cell, radius, Color.FromArgb(90, FinderTheme.TextTertiary), 1);
        }

        /// <summary>
        /// Asks the cache for a thumbnail at the cell's rounded size. If none is ready, it draws
        /// any cached bitmap for the path scaled to fit. Stale bitmaps and frames drawn during
        /// scrolling use bilinear filtering. The first draw of a fresh thumbnail starts a 120 ms
        /// fade over the stale bitmap or a plain fill. It returns false when nothing can be drawn.
        /// </summary>
        private bool DrawThumb(Graphics g, string path, Rectangle cell, int radius, long now)
        {
            bool big = _list.ThumbDip >= 233;
            Bitmap? thumb = ThumbnailCacheService.GetMediaThumbnailAsync(path, Box32(cell.Width), Box32(cell.Height), radius, out bool pending, _round, big, 0, FinderTheme.Dark);
            _lastPending = pending;
            if (pending) _pendingThumb = true;
            bool fresh = thumb != null;
            if (thumb == null)
            {
                thumb = ThumbnailCacheService.PeekForPath(path, cell.Height, radius, FinderTheme.Dark);
                if (thumb == null) return false;
            }
            var prev = g.InterpolationMode;
            g.InterpolationMode = fresh && !_scrolling ? InterpolationMode.HighQualityBicubic : InterpolationMode.Bilinear;
            if (fresh)
            {
                if (!_shownAt.TryGetValue(path, out long since))
                {
                    // Past 4000 entries the history is cleared, which can replay the fade for
                    // thumbnails already shown.
                    if (_shownAt.Count > 4000) _shownAt.Clear();
                    _shownAt[path] = now;
                    since = now;
                }
                long age = now - since;
                if (age < 120)
                {
                    // Setting _fading makes the animation tick keep repainting until the fade has
                    // finished.
                    _fading = true;
                    var under = ThumbnailCacheService.PeekForPath(path, cell.Height, radius, FinderTheme.Dark);
                    if (under != null && under != thumb) g.DrawImage(under, cell);
                    else FinderTheme.FillRound(g, cell, radius, FinderTheme.Field);
                    // Opacity rises linearly over 120 ms. For example, an age of 60 ms gives alpha
                    // 127, about half.
                    int a = (int)(255 * Math.Max(0, age) / 120.0);
                    using var ia = new ImageAttributes();
                    ia.SetColorMatrix(new ColorMatrix { Matrix33 = a / 255f });
                    g.DrawImage(thumb, cell, 0, 0, thumb.Width, thumb.Height, GraphicsUnit.Pixel, ia);
                    g.InterpolationMode = prev;
                    return true;
                }
            }
            g.DrawImage(thumb, cell);
            g.InterpolationMode = prev;
            return true;
        }

        private static void DrawFileIcon(Graphics g, FileEntry e, Rectangle cell)
        {
            // The icon is a centred square no larger than the cell's shorter side and no larger
            // than 256 pixels.
            int s = 256;
            int box = Math.Max(1, Math.Min(Math.Min(cell.Width, cell.Height), s));
            var rect = new Rectangle(cell.X + (cell.Width - box) / 2, cell.Y + (cell.Height - box) / 2, box, box);
            DrawShellIcon(g, e, rect, box);
        }

        /// <summary>
        /// Draws the shell icon bitmap at the requested size when it is available, otherwise the
        /// fallback large icon.
        /// </summary>
        private static void DrawShellIcon(Graphics g, FileEntry e, Rectangle rect, int ip)
        {
            var big = ShellIcons.GetIconBitmap(e.IconIndex, ip);
            if (big != null)
            {
                var prev = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(big, rect);
                g.InterpolationMode = prev;
            }
            else ShellIcons.DrawLarge(g, e.IconIndex, rect);
        }

        private void DrawFileTile(Graphics g, FileEntry e, Rectangle cell)
        {
            // The name band is at most half the cell height, so small cells keep room for the
            // glyph.
            int band = Math.Min(cell.Height / 2, S(NameBandDip));
            var glyph = new Rectangle(cell.X, cell.Y, cell.Width, Math.Max(1, cell.Height - band));
            int s = Math.Max(1, Math.Min(Math.Min(glyph.Width, glyph.Height), S(256)));
            var ig = new Rectangle(glyph.X + (glyph.Width - s) / 2, glyph.Y + (glyph.Height - s) / 2, s, s);
            if (e.IsDirectory)
                FolderGlyph.Draw(g, ig, FolderColors.ParseColor(FolderColors.GetColor(e.FullPath), FolderGlyph.DefaultColor), false);
            else
                DrawShellIcon(g, e, ig, s);

            var nr = new Rectangle(cell.X, cell.Bottom - band, cell.Width, band);
            // Hidden files get their name drawn halfway between the text and background colours.
            Color c = (e.Attributes & FileAttributes.Hidden) != 0 ? FinderTheme.Blend(FinderTheme.Content, FinderTheme.Text, 0.5f) : FinderTheme.Text;
            TextRenderer.DrawText(g, e.Name, FinderTheme.Body, nr, c, NameFlags);
        }

        /// <summary>
        /// Draws a dark gradient clipped to the cell's rounded shape, then white text inset 8 units
        /// on each side. Saving and restoring the Graphics state keeps the clip from affecting
        /// later cells.
        /// </summary>
        private void DrawNameBand(Graphics g, string name, Rectangle r, int radius)
        {
            int band = Math.Min(r.Height, S(NameBandDip));
            if (band <= 0) return;
            var br = new Rectangle(r.X, r.Bottom - band, r.Width, band);
            var st = g.Save();
            try
            {
                using (var path = FinderTheme.Round(new RectangleF(r.X, r.Y, r.Width, r.Height), radius))
                    g.SetClip(path);
                using var grad = new LinearGradientBrush(br, Color.FromArgb(0, 0, 0, 0), Color.FromArgb(115, 0, 0, 0), 90f);
                g.FillRectangle(grad, br);
            }
            finally { g.Restore(st); }
            var nr = new Rectangle(br.X + S(8), br.Y, Math.Max(1, br.Width - S(16)), br.Height);
            TextRenderer.DrawText(g, name, FinderTheme.Body, nr, Color.White, NameFlags);
        }

        private void DrawPlayBadge(Graphics g, Rectangle r)
        {
            // The badge diameter is a quarter of the cell's shorter side. It sits in the
            // bottom-right corner, inset 4 units, and is skipped for cells too small to hold it.
            int d = Math.Min(r.Width, r.Height) / 4;
            if (d <= 0) return;
            int m = S(4);
            var br = new RectangleF(r.Right - d - m, r.Bottom - d - m, d, d);
            var prev = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var bg = new SolidBrush(Color.FromArgb(140, 0, 0, 0)))
                g.FillEllipse(bg, br);
            float t = d * 0.44f;
            float x = br.X + d * 0.36f, cy = br.Y + d / 2f;
            using (var tri = new SolidBrush(Color.White))
                g.FillPolygon(tri, new[] { new PointF(x, cy - t / 2), new PointF(x, cy + t / 2), new PointF(x + t * 0.9f, cy) });
            g.SmoothingMode = prev;
        }

        /// <summary>
        /// Pushes the stroke out by 2 units plus half its width, so the ring lies outside the cell
        /// and never covers the thumbnail. The corner radius grows by the same amount, so the
        /// ring's corners follow the cell's.
        /// </summary>
        private void DrawRing(Graphics g, Rectangle cell, int radius, Color color, int widthDip)
        {
            float w = Math.Max(1, S(widthDip));
            float outset = S(2) + w / 2f;
            var ring = new RectangleF(cell.X - outset, cell.Y - outset, cell.Width + outset * 2, cell.Height + outset * 2);
            var psave = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = FinderTheme.Round(ring, radius + outset))
            using (var pen = new Pen(color, w))
                g.DrawPath(pen, path);
            g.SmoothingMode = psave;
        }

        /// <summary>
        /// Draws an accent-coloured circle with a white tick at the cell's top-left corner.
        /// </summary>
        private void DrawCheck(Graphics g, Rectangle cell)
        {
            int d = S(21);
            var r = new Rectangle(cell.X + S(8), cell.Y + S(8), d, d);
            var psave = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(FinderTheme.Accent)) g.FillEllipse(b, r);
            using (var pen = new Pen(Color.White, Math.Max(1f, S(2))))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                g.DrawLines(pen, new[]
                {
                    new PointF(r.X + d * 0.28f, r.Y + d * 0.52f),
                    new PointF(r.X + d * 0.44f, r.Y + d * 0.68f),
                    new PointF(r.X + d * 0.74f, r.Y + d * 0.36f),
                });
            }
            g.SmoothingMode = psave;
        }

        /// <summary>
        /// The scroll bar is shown only when there is something to scroll. It is fully opaque while
        /// being dragged and fades over the last 400 ms of its display window. For example, with
        /// 200 ms left, alpha is 150*200/400 = 75.
        /// </summary>
        private void DrawScrollBar(Graphics g, long now)
        {
            if (MaxScroll() <= 0) return;
            int alpha;
            if (_scrollDragging) alpha = 150;
            else if (now < _scrollBarUntil) alpha = (int)Math.Clamp(150 * (_scrollBarUntil - now) / 400.0, 0, 150);
            else return;
            var (_, _, thumbH, thumbY) = GetScrollGeom();
            int w = S(4);
            var r = new RectangleF(ClientSize.Width - S(7), thumbY, w, thumbH);
            FinderTheme.FillRound(g, r, S(2), Color.FromArgb(alpha, FinderTheme.Text));
        }

        /// <summary>
        /// Thumb length is proportional to the visible fraction, at least 40 units and at most the
        /// whole track. For example, at scale 1 with height 600 and content 3000, the track is 574,
        /// the thumb is 114, and at half scroll thumbY is 13 + round(460*0.5) = 243.
        /// </summary>
        private (int trackTop, int trackH, int thumbH, int thumbY) GetScrollGeom()
        {
            int h = ClientSize.Height;
            int maxScroll = MaxScroll();
            int trackTop = S(MarginDip);
            int trackH = Math.Max(1, h - S(MarginDip) * 2);
            int thumbH = Math.Min(trackH, Math.Max(S(40), (int)(trackH * (double)h / Math.Max(h, _contentH))));
            int thumbY = trackTop + (maxScroll > 0 ? (int)Math.Round((trackH - thumbH) * (_scrollY / (double)maxScroll)) : 0);
            return (trackTop, trackH, thumbH, thumbY);
        }

        /// <summary>
        /// Maps a thumb top back to a scroll offset, clamped to the track. This scroll is
        /// immediate, not animated, so the view follows the pointer.
        /// </summary>
        private void ScrollFromThumb(int thumbTop)
        {
            var (trackTop, trackH, thumbH, _) = GetScrollGeom();
            int travel = Math.Max(1, trackH - thumbH);
            double t = Math.Clamp((thumbTop - trackTop) / (double)travel, 0, 1);
            _scrollY = (int)Math.Round(t * MaxScroll());
            _scrollTarget = _scrollY;
            RefreshAnchorAt(_scrollY);
            _scrollBarUntil = Environment.TickCount64 + 1000;
            Invalidate();
        }

        /// <summary>
        /// Moves focus to the nearest item by horizontal centre in the row above or below. With no
        /// focus it returns 0, the first item. At the top or bottom row focus stays where it is.
        /// </summary>
        private int RowNeighbor(int dir)
        {
            if (_focus < 0 || _focus >= _rects.Length) return 0;
            var cur = _rects[_focus];
            int r = RowIndexContaining(cur.Y);
            int nr = r + dir;
            if (r < 0 || nr < 0 || nr >= _rows.Count) return _focus;
            return NearestInRow(nr, CenterX(cur));
        }

        /// <summary>
        /// Looks one viewport height up or down from the focused cell and picks the nearest item by
        /// centre in that row. The target is clamped into the content, so it lands on the first or
        /// last row at the ends.
        /// </summary>
        private int PageNeighbor(int dir)
        {
            if (_focus < 0 || _focus >= _rects.Length) return 0;
            var cur = _rects[_focus];
            int target = Math.Clamp(cur.Y + dir * ClientSize.Height, 0, Math.Max(0, _contentH - 1));
            int r = RowIndexAtOrAfter(target);
            if (r < 0) r = _rows.Count - 1;
            if (r < 0) return _focus;
            return NearestInRow(r, CenterX(cur));
        }

        private void ShowScrollBar()
        {
            _scrollBarUntil = Environment.TickCount64 + 1000;
        }

        /// <summary>
        /// Clicks in the right 8-unit strip of a scrollable view drag the scroll bar. Otherwise a
        /// left press selects, arms a drag or slow rename, or starts a rubber band on empty space.
        /// A right press prepares the selection for the context menu.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            EnsureLayout();
            if (CanFocus && !Focused) Focus();
            if (e.Button == MouseButtons.Left && MaxScroll() > 0 && e.X >= Width - S(8))
            {
                var (_, _, thumbH, thumbY) = GetScrollGeom();
                // Pressing on the thumb keeps the grab offset. Pressing elsewhere on the track
                // centres the thumb on the pointer.
                _scrollDragOffset = e.Y >= thumbY && e.Y <= thumbY + thumbH ? e.Y - thumbY : thumbH / 2;
                _scrollDragging = true;
                Capture = true;
                ScrollFromThumb(e.Y - _scrollDragOffset);
            }
            else if (e.Button == MouseButtons.Left)
            {
                CancelSlow();
                int q = ItemAtClient(e.Location);
                bool ctrl = (Mods & Keys.Control) != 0, shift = (Mods & Keys.Shift) != 0;
                if (q < 0)
                {
                    _pressIdx = -1;
                    _pressPt = e.Location;
                    _rubberArmed = true;
                    _rubber = false;
                    _rubberStart = ContentPoint(e.Location);
                    _rubberNow = _rubberStart;
                    // Ctrl keeps the existing selection as the base that the band adds to. A plain
                    // click on empty space clears the selection right away.
                    _rubberBase = ctrl ? new HashSet<int>(_sel) : new HashSet<int>();
                    if (!ctrl && !shift && _sel.Count > 0) ClearSelection();
                    Capture = true;
                }
                else
                {
                    _pressPt = e.Location;
                    _pressSelectOnUp = false;
                    // Ctrl toggles the item and Shift selects a range from the anchor. A press on
                    // an already selected item defers narrowing to mouse-up, so the group can be
                    // dragged. Any other press selects only that item.
                    if (ctrl) { _pressIdx = -1; ToggleSel(q); }
                    else if (shift) { _pressIdx = -1; SelectRange(_anchor >= 0 && _anchor < _rects.Length ? _anchor : q, q); }
                    else if (_sel.Contains(q))
                    {
                        _pressIdx = q;
                        _pressSelectOnUp = _sel.Count > 1;
                        _focus = q;
                        // A slow rename is armed only on a single click on the name band of the
                        // only selected item.
                        if (_sel.Count == 1 && e.Clicks == 1 && InNameBand(q, e.Location)) _slowIdx = q;
                        Invalidate();
                    }
                    else { _pressIdx = q; SelectOnly(q); }
                    Capture = true;
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                int q = ItemAtClient(e.Location);
                // Right-clicking an item that is already selected keeps a multi-selection, so the
                // menu acts on all of it.
                if (q >= 0) { if (!_sel.Contains(q)) SelectOnly(q); }
                else if (_sel.Count > 0) ClearSelection();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_scrollDragging) { ScrollFromThumb(e.Y - _scrollDragOffset); return; }
            // Moving more than 4 pixels with an item pressed turns the press into a file drag.
            // Capture is released first, and the drag starts through BeginInvoke after this
            // handler returns.
            if (e.Button == MouseButtons.Left && _pressIdx >= 0 &&
                (Math.Abs(e.X - _pressPt.X) > 4 || Math.Abs(e.Y - _pressPt.Y) > 4))
            {
                _pressIdx = -1;
                _pressSelectOnUp = false;
                Capture = false;
                if (_dbgRun) _dbgNote = "拖出（调试未执行 DoDragDrop）";
                else BeginInvoke(new Action(() => _list.StartFileDrag()));
                return;
            }
            if (e.Button == MouseButtons.Left && _rubberArmed)
            {
                // The rubber band starts only after the same 4-pixel threshold, so a plain click
                // on empty space never selects by area.
                if (!_rubber && (Math.Abs(e.X - _pressPt.X) > 4 || Math.Abs(e.Y - _pressPt.Y) > 4)) _rubber = true;
                if (_rubber) { _rubberNow = ContentPoint(e.Location); UpdateRubber(); }
                return;
            }
            int h = ItemAtClient(e.Location);
            if (h != _hover) SetHover(h);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_scrollDragging)
            {
                _scrollDragging = false;
                Capture = false;
                Invalidate();
            }
            else if (e.Button == MouseButtons.Left)
            {
                // A slow rename starts only if the release is still on the name band of the same
                // item and no group narrowing is pending. Otherwise the candidate is dropped.
                if (_slowIdx >= 0 && _slowIdx == _pressIdx && !_pressSelectOnUp && InNameBand(_slowIdx, e.Location)) StartSlow();
                else _slowIdx = -1;
                // This completes a click inside a multi-selection that did not become a drag: the
                // selection narrows to the pressed item.
                if (_pressIdx >= 0 && _pressSelectOnUp) SelectOnly(_pressIdx);
                _pressIdx = -1;
                _pressSelectOnUp = false;
                _rubberArmed = false;
                _rubber = false;
                Capture = false;
                Invalidate();
            }
            else if (e.Button == MouseButtons.Right)
            {
                // The context menu is shown on release, for the item under the pointer or for
                // empty space when en is null.
                EnsureLayout();
                int q = ItemAtClient(e.Location);
                var en = q >= 0 && q < _list.AllItems.Count ? _list.AllItems[q] : null;
                if (TestGuard.IsTest(this)) { GalleryTest.Log("测试实例：将弹菜单：目标=" + (en?.FullPath ?? "（空白处）") + "，选中=[" + SelText(40) + "]"); return; }
                if (_dbgRun) _dbgNote = "右键菜单（调试未弹出）：" + (en?.Name ?? "空白");
                else _list.ShowContextMenu(PointToScreen(e.Location), en);
            }
        }

        /// <summary>
        /// A double click cancels any pending slow rename, selects only the item and opens it.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            CancelSlow();
            if (e.Button != MouseButtons.Left) return;
            EnsureLayout();
            int q = ItemAtClient(e.Location);
            if (q < 0) return;
            SelectOnly(q);
            Activate();
        }

        /// <summary>
        /// The wheel first submits any open rename. Ctrl+wheel steps through ThumbSizes one notch
        /// at a time and anchors the item under the pointer, or the first visible item. A plain
        /// wheel moves the scroll target by 60% of the cell size per notch.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            CancelSlow();
            if (_rename.Active) _rename.Submit(true);
            EnsureLayout();
            if ((Mods & Keys.Control) != 0)
            {
                _wheelAcc += e.Delta;
                while (Math.Abs(_wheelAcc) >= 120)
                {
                    int step = _wheelAcc > 0 ? 1 : -1;
                    _wheelAcc -= 120 * step;
                    // Zoom stops quietly at either end of ThumbSizes, or if the current size is
                    // not one of them. The accumulated delta is still used up.
                    int i = Array.IndexOf(FileListView.ThumbSizes, _list.ThumbDip);
                    int ni = i + step;
                    if (i >= 0 && ni >= 0 && ni < FileListView.ThumbSizes.Length)
                    {
                        int vq = ItemAtClient(e.Location);
                        if (vq < 0) vq = FirstVisibleIndex();
                        _pendingAnchorPath = vq >= 0 && vq < _paths.Length ? _paths[vq] : null;
                        _list.SetThumbSize(FileListView.ThumbSizes[ni]);
                    }
                }
                return;
            }
            // For example, with cell size 160 at scale 1, sens is 96, so one 120-unit notch moves
            // the target 96 pixels.
            int sens = Math.Max(1, (int)Math.Round(S(_list.ThumbDip) * 0.6));
            _scrollTarget = Math.Clamp(_scrollTarget - (int)Math.Round(e.Delta / 120.0 * sens), 0, MaxScroll());
            RefreshAnchorAt(_scrollTarget);
            _scrolling = true;
            ShowScrollBar();
        }

        /// <summary>
        /// Index of the first item in the first row that reaches into the viewport, or -1 when
        /// there are no rows.
        /// </summary>
        private int FirstVisibleIndex()
        {
            int r = RowIndexAtOrAfter(_scrollY);
            if (r < 0) return -1;
            return _rows[r].First;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Hover is kept while a press is in progress, so leaving the control mid-gesture does
            // not clear it.
            if (!_pressSelectOnUp && _pressIdx < 0) SetHover(-1);
        }

        /// <summary>
        /// Changing the hovered item hides the overlay and restarts the hover delay.
        /// </summary>
        private void SetHover(int h)
        {
            _hover = h;
            _overlay = -1;
            _hoverTimer.Stop();
            if (h >= 0) _hoverTimer.Start();
            Invalidate();
        }

        /// <summary>
        /// Adds every item whose rectangle touches the band to the base set. Only rows from the
        /// band's top down to its bottom are scanned. The list is updated only when the result
        /// differs, so dragging within one cell sends nothing.
        /// </summary>
        private void UpdateRubber()
        {
            var rb = RectFromPoints(_rubberStart, _rubberNow);
            var set = new HashSet<int>(_rubberBase);
            int first = RowIndexAtOrAfter(rb.Top);
            if (first >= 0)
            {
                for (int r = first; r < _rows.Count && _rows[r].Top <= rb.Bottom; r++)
                {
                    var row = _rows[r];
                    for (int i = row.First; i <= row.Last; i++) if (_rects[i].IntersectsWith(rb)) set.Add(i);
                }
            }
            if (!set.SetEquals(_sel))
            {
                _sel.Clear();
                _sel.UnionWith(set);
                CommitSelection();
            }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            Keys k = keyData & Keys.KeyCode;
            // PageUp to Down covers PageUp, PageDown, End, Home and the four arrows. Claiming them
            // keeps the form from using them for focus navigation.
            if (k >= Keys.PageUp && k <= Keys.Down) return true;
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// Type-ahead search. It is skipped while renaming, while a preview is open, or when Ctrl
        /// or Alt is held, which reads the real keyboard state. The search starts after the focused
        /// item, or after the lowest selected one, and focus moves only when the layout matches the
        /// item count.
        /// </summary>
        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (e.Handled || _rename.Active || _list.PreviewActive) return;
            if ((ModifierKeys & (Keys.Control | Keys.Alt)) != 0) return;
            if (!_ta.Accepts(e.KeyChar)) return;
            EnsureLayout();
            int n = _list.AllItems.Count;
            int current = _focus >= 0 && _focus < n ? _focus : (_sel.Count > 0 ? _sel.Min() : -1);
            int hit = _ta.Next(n, i => _list.AllItems[i].Name, current, e.KeyChar);
            if (hit >= 0 && _rects.Length == n) MoveFocus(hit, false, false);
            e.Handled = true;
        }

        /// <summary>
        /// Left and Right step through index order, so they wrap across rows. Up, Down and the page
        /// keys move by geometry. Home and End jump to the ends.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            EnsureLayout();
            int n = _list.AllItems.Count;
            bool shift = e.Shift, ctrl = e.Control;
            switch (e.KeyCode)
            {
                // From the first item, _focus - 1 is clamped back to 0 by MoveFocus.
                case Keys.Left: MoveFocus(_focus - 1, shift, ctrl); e.Handled = true; break;
                case Keys.Right: MoveFocus(_focus + 1, shift, ctrl); e.Handled = true; break;
                case Keys.Up: MoveFocus(RowNeighbor(-1), shift, ctrl); e.Handled = true; break;
                case Keys.Down: MoveFocus(RowNeighbor(1), shift, ctrl); e.Handled = true; break;
                case Keys.PageUp: MoveFocus(PageNeighbor(-1), shift, ctrl); e.Handled = true; break;
                case Keys.PageDown: MoveFocus(PageNeighbor(1), shift, ctrl); e.Handled = true; break;
                case Keys.Home: MoveFocus(0, shift, ctrl); e.Handled = true; break;
                case Keys.End: MoveFocus(n - 1, shift, ctrl); e.Handled = true; break;
                case Keys.Space:
                    // While a type-ahead word is being typed, Space is left to OnKeyPress as part
                    // of the name and does not open a preview.
                    if (_ta.Typing) break;
                    if (_focus >= 0 && _focus < n) PreviewOrNote(_list.AllItems[_focus].FullPath);
                    e.Handled = true;
                    break;
                case Keys.F2: BeginRenameSelected(null); e.Handled = true; break;
                case Keys.Enter:
                    // Enter with nothing selected first selects the focused item, so there is
                    // something to open.
                    if (_focus >= 0 && _sel.Count == 0) SelectOnly(_focus);
                    Activate();
                    e.Handled = true;
                    break;
                // Other keys go to the list's shared handler, which may change the selection, so
                // the mirror is rebuilt afterwards. During a debug run, destructive keys are only
                // noted.
                default:
                    if (_dbgRun && IsDangerKey(e)) _dbgNote = "跳过危险键 " + e.KeyCode;
                    else _list.HandleKey(e);
                    RebuildSelMirror();
                    break;
            }
        }

        /// <summary>
        /// Ctrl moves only the focus, Shift extends a range from the anchor, and a plain move
        /// selects just the target. Nothing happens while the layout does not match the item count.
        /// Focus is then given to the list and scrolled into view.
        /// </summary>
        private void MoveFocus(int target, bool shift, bool ctrl)
        {
            int n = _list.AllItems.Count;
            if (n == 0 || _rects.Length != n) return;
            target = Math.Clamp(target, 0, n - 1);
            if (ctrl) { _focus = target; }
            else if (shift) { int a = _anchor >= 0 && _anchor < n ? _anchor : target; SelectRange(a, target); }
            else { SelectOnly(target); }
            _focus = target;
            _list.SetFocusIndexForGallery(target);
            EnsureFocusVisible();
            Invalidate();
        }

        /// <summary>
        /// Scrolls the least amount that shows the focused cell together with one margin above or
        /// below it. The jump is immediate, and the target is matched so the animation does not
        /// move the view back.
        /// </summary>
        private void EnsureFocusVisible()
        {
            if (_focus < 0 || _focus >= _rects.Length) return;
            var r = _rects[_focus];
            int m = S(MarginDip);
            int h = ClientSize.Height;
            int s = _scrollY;
            if (r.Y - m < _scrollY) s = r.Y - m;
            else if (r.Bottom + m > _scrollY + h) s = r.Bottom + m - h;
            _scrollY = Math.Clamp(s, 0, MaxScroll());
            _scrollTarget = _scrollY;
            RefreshAnchorAt(_scrollY);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Resizing submits an open rename, because its box would no longer sit over the cell.
            if (_rename != null && _rename.Active) _rename.Submit(true);
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        internal bool RenameActive => _rename.Active;
        internal RenameEditBox? ActiveRenameBox => _rename.Active ? _rename : null;
        internal void EndRenameUi() { if (_rename.Active) _rename.Submit(true); }

        internal string DebugRenameSubmit(string text)
        {
            if (!_rename.Active) return "没有打开的改名框";
            return _rename.DebugSubmit(text);
        }

        /// <summary>
        /// The item to rename is chosen in this order: the given path, matched case-insensitively;
        /// the focused item if it is selected; the lowest selected index; the focus.
        /// </summary>
        internal bool BeginRenameSelected(string? path = null)
        {
            EnsureLayout();
            int n = _list.AllItems.Count;
            int q = -1;
            if (path != null)
            {
                for (int i = 0; i < n; i++)
                    if (string.Equals(_list.AllItems[i].FullPath, path, StringComparison.OrdinalIgnoreCase)) { q = i; break; }
            }
            else if (_sel.Count > 0) q = _focus >= 0 && _sel.Contains(_focus) ? _focus : _sel.Min();
            else q = _focus;
            return BeginRenameAt(q);
        }

        /// <summary>
        /// Cancels any rename already open, scrolls the item into view, then places the box over
        /// its name band. It fails when the index is stale or the cell is still off-screen.
        /// </summary>
        private bool BeginRenameAt(int q)
        {
            EnsureLayout();
            if (q < 0 || q >= _rects.Length || q >= _list.AllItems.Count) return false;
            if (_rename.Active) _rename.Cancel(true);
            var entry = _list.AllItems[q];
            _focus = q;
            EnsureFocusVisible();
            _renamePath = entry.FullPath;
            if (!TryPlaceRename(q, out var placed)) { _renamePath = null; return false; }
            _rename.Begin(this, placed, entry.Name, entry.IsDirectory);
            Invalidate();
            return true;
        }

        /// <summary>
        /// Places the box over the name band, vertically centred in it. It is at least 120 units
        /// wide, or the cell width minus 8, and never wider than the viewport. It is then clamped
        /// to stay inside the client area. It fails when the cell is completely off-screen.
        /// </summary>
        private bool TryPlaceRename(int q, out Rectangle r)
        {
            r = Rectangle.Empty;
            if (q < 0 || q >= _rects.Length) return false;
            var rc = _rects[q];
            rc.Offset(0, -_scrollY);
            if (rc.Bottom <= 0 || rc.Top >= ClientSize.Height) return false;
            int band = Math.Min(rc.Height / 2, S(NameBandDip));
            int boxH = Math.Max(_rename.PreferredHeight, S(22));
            int width = Math.Min(Math.Max(S(120), rc.Width - S(8)), Math.Max(S(60), ClientSize.Width - S(8)));
            int left = Math.Max(S(2), Math.Min(rc.X + S(4), ClientSize.Width - width - S(2)));
            int top = rc.Bottom - band + (band - boxH) / 2;
            top = Math.Max(0, Math.Min(top, ClientSize.Height - boxH));
            r = new Rectangle(left, top, width, boxH);
            return true;
        }

        /// <summary>
        /// Keeps an open rename box on its item after list or scroll changes. A busy box is left
        /// alone. The rename is cancelled if the item is gone and submitted if the item has
        /// scrolled out of view.
        /// </summary>
        private void RepositionRename()
        {
            if (_rename == null || !_rename.Active || _rename.Busy || _renamePath == null) return;
            EnsureLayout();
            int q = -1;
            for (int i = 0; i < _list.AllItems.Count; i++)
                if (string.Equals(_list.AllItems[i].FullPath, _renamePath, StringComparison.OrdinalIgnoreCase)) { q = i; break; }
            if (q < 0 || q >= _rects.Length) { _rename.Cancel(true); return; }
            if (!TryPlaceRename(q, out var r)) { _rename.Submit(true); return; }
            if (_rename.Bounds != r) _rename.Bounds = r;
        }

        private bool NameVisible(int q)
        {
            var e = _list.AllItems[q];
            bool isMedia = !e.IsDirectory && ThumbnailCacheService.IsMediaThumbnailFile(e.FullPath);
            // Non-media tiles always draw their name. Media cells draw it only under the "always"
            // setting or while their hover overlay is shown.
            return !isMedia || _list.ThumbNames == "always" || q == _overlay;
        }

        /// <summary>
        /// True only when the point lies on the name band that is actually drawn for this cell, so
        /// clicks on a hidden name never start a slow rename.
        /// </summary>
        private bool InNameBand(int q, Point p)
        {
            if (q < 0 || q >= _rects.Length || q >= _list.AllItems.Count) return false;
            if (!NameVisible(q)) return false;
            var r = _rects[q];
            r.Offset(0, -_scrollY);
            int band = Math.Min(r.Height / 2, S(NameBandDip));
            var nr = new Rectangle(r.X, r.Bottom - band, r.Width, band);
            return nr.Contains(p);
        }

        private void CancelSlow()
        {
            _slowTimer.Stop();
            _slowIdx = -1;
        }

        private void StartSlow()
        {
            _slowTimer.Stop();
            // The delay is at least 400 ms and always longer than the system double-click time, so
            // a double click cancels it before it fires.
            _slowTimer.Interval = Math.Max(400, SystemInformation.DoubleClickTime + 100);
            _slowTimer.Start();
        }

        /// <summary>
        /// Opens rename only if nothing else started in the meantime and the item is still the only
        /// one selected.
        /// </summary>
        private void OnSlowTick()
        {
            _slowTimer.Stop();
            int q = _slowIdx;
            _slowIdx = -1;
            if (q < 0 || !Visible || _rename.Active || _scrollDragging || _pressIdx >= 0) return;
            if (_sel.Count == 1 && _sel.Contains(q)) BeginRenameAt(q);
        }

        /// <summary>
        /// Focuses item q, scrolls it into view and returns a client point on its name band or on
        /// its glyph area, for driving the Debug click methods.
        /// </summary>
        internal Point DebugPoint(int q, bool name)
        {
            EnsureLayout();
            _focus = q;
            EnsureFocusVisible();
            var r = _rects[q];
            r.Offset(0, -_scrollY);
            int band = Math.Min(r.Height / 2, S(NameBandDip));
            return name ? new Point(r.X + r.Width / 2, r.Bottom - band / 2) : new Point(r.X + r.Width / 2, r.Y + Math.Max(1, (r.Height - band) / 2));
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            EnsureLayout();
            // Drag positions arrive in screen coordinates and are converted before hit-testing.
            // The item under the pointer, or -1, is passed to the list to decide the drop effect.
            _list.DragOverAt(e, ItemAtClient(PointToClient(new Point(e.X, e.Y))));
            Invalidate();
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            base.OnDragOver(e);
            EnsureLayout();
            _list.DragOverAt(e, ItemAtClient(PointToClient(new Point(e.X, e.Y))));
            Invalidate();
        }

        protected override void OnDragLeave(EventArgs e)
        {
            base.OnDragLeave(e);
            _list.DragLeaveAt();
            Invalidate();
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            _list.DropFiles(e);
            Invalidate();
        }

        /// <summary>
        /// Eases the scroll 30% of the remaining distance per tick, with at least 1 pixel. For
        /// example, a distance of 100 moves 30, then 21, then 15. When the view settles, probing
        /// restarts around the new position.
        /// </summary>
        private void OnAnimTick()
        {
            if (IsDisposed || !IsHandleCreated) return;
            long now = Environment.TickCount64;
            int max = MaxScroll();
            _scrollY = Math.Clamp(_scrollY, 0, max);
            _scrollTarget = Math.Clamp(_scrollTarget, 0, max);
            int delta = _scrollTarget - _scrollY;
            if (delta != 0)
            {
                int step = (int)Math.Round(delta * 0.3);
                if (step == 0) step = Math.Sign(delta);
                _scrollY = Math.Clamp(_scrollY + step, 0, max);
                _scrolling = true;
                Invalidate();
            }
            else if (_scrolling)
            {
                _scrolling = false;
                StartProbe();
                Invalidate();
            }
            // While the band is active, the view scrolls 12 units per tick when the pointer is
            // within 24 units of the top or bottom edge, and the band is re-hit-tested each tick.
            if (_rubber)
            {
                var mp = PointToClient(Control.MousePosition);
                int margin = S(24);
                if (mp.Y < margin) _scrollTarget = Math.Clamp(_scrollTarget - S(12), 0, max);
                else if (mp.Y > ClientSize.Height - margin) _scrollTarget = Math.Clamp(_scrollTarget + S(12), 0, max);
                _rubberNow = ContentPoint(mp);
                UpdateRubber();
            }
            // A change in the cache's loaded version triggers a repaint only if the last paint was
            // waiting on a thumbnail.
            int tv = ThumbnailCacheService.LoadedVersion;
            if (tv != _seenThumbVersion)
            {
                _seenThumbVersion = tv;
                if (_pendingThumb) Invalidate();
            }
            if (_fading) Invalidate();
            // About every 96 ms, new probe results trigger a paint, and that paint runs
            // EnsureLayout with the new key.
            if ((++_tick % 6) == 0 && Volatile.Read(ref _probeTicks) != _layoutProbe) Invalidate();
            // _barShown allows one more repaint after the display window ends, so the faded bar is
            // actually erased.
            if (_scrollDragging || now < _scrollBarUntil || _barShown)
            {
                Invalidate();
                _barShown = _scrollDragging || now < _scrollBarUntil;
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // On showing, the animation starts and the selection is re-read from the list. On
            // hiding, every transient gesture, the hover state and any open rename are dropped.
            if (Visible) { _anim.Start(); RebuildSelMirror(); Invalidate(); }
            else
            {
                _anim.Stop();
                _hoverTimer.Stop();
                _hover = -1;
                _overlay = -1;
                _rubber = false;
                _rubberArmed = false;
                _pressIdx = -1;
                _scrollDragging = false;
                _rename.Cancel(true);
                CancelSlow();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Raising the generation makes a running probe task stop. Unsubscribing the static
                // theme event stops it from keeping this control alive.
                Interlocked.Increment(ref _probeGen);
                _anim.Dispose();
                _hoverTimer.Dispose();
                _slowTimer.Dispose();
                _list.DetachGallery(this);
                _list.SelectionChanged -= OnListSelectionChanged;
                FinderTheme.Changed -= OnThemeChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// During a debug run outside a test instance, this only records what would be opened.
        /// </summary>
        private void Activate()
        {
            if (_dbgRun && !TestGuard.IsTest(this))
            {
                int primary = _sel.Count > 0 ? _sel.Min() : _focus;
                _dbgNote = primary >= 0 && primary < _list.AllItems.Count
                    ? (_list.AllItems[primary].IsDirectory ? "会进入文件夹 " : "会打开 ") + _list.AllItems[primary].Name : "无可打开的项";
                return;
            }
            _list.ActivateSelected();
        }

        private void PreviewOrNote(string path)
        {
            if (_dbgRun && !TestGuard.IsTest(this)) { _dbgNote = "会预览（调试未执行）" + System.IO.Path.GetFileName(path); return; }
            FilesDiag.Write($"空格：焦点 {_focus} 选中 [{string.Join(",", _sel)}] 预览 {path}");
            _list.RequestPreview(path);
        }

        /// <summary>
        /// Delete, Backspace, F5 and Ctrl with C, X, V, Z or N are only noted during a debug run
        /// instead of reaching the list.
        /// </summary>
        private static bool IsDangerKey(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete || e.KeyCode == Keys.Back || e.KeyCode == Keys.F5) return true;
            if (e.Control && (e.KeyCode == Keys.C || e.KeyCode == Keys.X || e.KeyCode == Keys.V || e.KeyCode == Keys.Z || e.KeyCode == Keys.N)) return true;
            return false;
        }

        /// <summary>
        /// Matches lowercase substrings, case-sensitively, so only "ctrl" and "shift" are
        /// recognised.
        /// </summary>
        private static Keys ParseMods(string? mods)
        {
            Keys k = 0;
            if (string.IsNullOrEmpty(mods)) return k;
            if (mods.Contains("ctrl")) k |= Keys.Control;
            if (mods.Contains("shift")) k |= Keys.Shift;
            return k;
        }

        /// <summary>
        /// Lists up to max selected indices in ascending order, each with its name, then the total
        /// count when more are selected.
        /// </summary>
        private string SelText(int max = 20) =>
            string.Join("、", _sel.OrderBy(x => x).Take(max).Select(i => i + ":" + (i < _list.AllItems.Count ? _list.AllItems[i].Name : "?"))) + (_sel.Count > max ? $"…共{_sel.Count}" : "");

        /// <summary>
        /// Runs the real mouse handlers with a synthesized press and release, plus a double click
        /// when requested, using the parsed modifiers. The finally block always restores real
        /// input.
        /// </summary>
        internal string DebugClick(Point p, string kind, string mods = "")
        {
            EnsureLayout();
            _dbgRun = true;
            _dbgMods = ParseMods(mods);
            _dbgNote = "";
            try
            {
                int q = ItemAtClient(p);
                string hitName = q >= 0 && q < _list.AllItems.Count ? _list.AllItems[q].Name : "(无)";
                var me = new MouseEventArgs(kind == "right" ? MouseButtons.Right : MouseButtons.Left, 1, p.X, p.Y, 0);
                OnMouseDown(me);
                OnMouseUp(me);
                if (kind == "double") OnMouseDoubleClick(new MouseEventArgs(MouseButtons.Left, 2, p.X, p.Y, 0));
                return $"命中 {q}（{hitName}）；选中 [{SelText()}]；焦点 {_focus}；{_dbgNote}";
            }
            finally { _dbgRun = false; _dbgMods = 0; }
        }

        /// <summary>
        /// A single move event between press and release. Starting on empty space forms a rubber
        /// band from a to b. Starting on a selected item records a drag note instead.
        /// </summary>
        internal string DebugDrag(Point a, Point b)
        {
            EnsureLayout();
            _dbgRun = true;
            _dbgMods = 0;
            _dbgNote = "";
            try
            {
                int q = ItemAtClient(a);
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, a.X, a.Y, 0));
                OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, b.X, b.Y, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, b.X, b.Y, 0));
                return $"起点命中 {q}；框选后选中 [{SelText()}]；{_dbgNote}";
            }
            finally { _dbgRun = false; _dbgMods = 0; }
        }

        internal string DebugKey(Keys key, string mods)
        {
            EnsureLayout();
            _dbgRun = true;
            _dbgMods = ParseMods(mods);
            _dbgNote = "";
            try
            {
                string before = $"焦点 {_focus}，选中 [{SelText()}]";
                var ke = new KeyEventArgs(key | _dbgMods);
                // Enter and Escape go to the rename box while it is open, the same keys it handles
                // itself.
                if (_rename.Active && (key == Keys.Enter || key == Keys.Escape)) { _rename.DebugPress(key); }
                else OnKeyDown(ke);
                return $"前：{before}；后：焦点 {_focus}，选中 [{SelText()}]；已处理={ke.Handled}；{_dbgNote}";
            }
            finally { _dbgRun = false; _dbgMods = 0; }
        }

        internal string DebugWheel(int delta, string mods, Point p)
        {
            EnsureLayout();
            _dbgRun = true;
            _dbgMods = ParseMods(mods);
            try
            {
                int before = _scrollTarget;
                OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, p.X, p.Y, delta));
                return $"滚动目标 {before} → {_scrollTarget}；格子 {_list.ThumbDip}";
            }
            finally { _dbgRun = false; _dbgMods = 0; }
        }

        /// <summary>
        /// Only works in a test instance, with a rename open, in a folder under the test root. It
        /// replaces the box's selected text without committing.
        /// </summary>
        internal string DebugType(string text)
        {
            if (!TestGuard.IsTest(this)) return "不是测试实例，拒绝";
            if (!_rename.Active) return "没有打开的改名框（先 galkey=f2）";
            if (!TestGuard.IsUnderTestRoot(_list.CurrentDirectory)) return "当前文件夹不在测试目录下，拒绝";
            string orig = _renamePath == null ? "?" : System.IO.Path.GetFileName(_renamePath);
            _rename.SelectedText = text;
            return "改名框：" + orig + " → 框内文本 " + _rename.Text + "（未提交，等 galkey=enter）";
        }

        /// <summary>
        /// Reports the median and maximum of up to the last 60 paint times. It also gives the right
        /// edges of the first ten rows, to compare against the right bound.
        /// </summary>
        internal string DebugState()
        {
            string NameOf(int q) => q < 0 || q >= _list.AllItems.Count ? "无" : q + ":" + _list.AllItems[q].Name;
            int viewH = ClientSize.Height;
            int anchorIdx = _anchorPath == null ? -1 : Array.IndexOf(_paths, _anchorPath);
            int centreRow = RowIndexAtOrAfter(_scrollY + viewH / 2);
            int centreIdx = centreRow >= 0 ? _rows[centreRow].First + (_rows[centreRow].Last - _rows[centreRow].First) / 2 : -1;
            string anchorName = anchorIdx >= 0 ? NameOf(anchorIdx) : "无";
            string centreName = NameOf(centreIdx);
            string perRow = string.Join(",", Enumerable.Range(0, Math.Min(10, _rows.Count)).Select(r => _rects[_rows[r].Last].Right));
            int n = Math.Min(_paintCount, _paintRing.Length);
            var spans = new List<double>();
            for (int i = 0; i < n; i++) spans.Add(_paintRing[i]);
            spans.Sort();
            string median = "-", mx = "-";
            if (n > 0)
            {
                double med = n % 2 == 1 ? spans[n / 2] : (spans[n / 2 - 1] + spans[n / 2]) / 2.0;
                median = med.ToString("F2");
                double top = spans[n - 1];
                mx = top.ToString("F2");
            }
            return $"显示={Visible} 行数={_rows.Count} 内容高={_contentH} 滚动={_scrollY}/{MaxScroll()} 焦点={_focus} 悬停={_hover} " +
                $"选中数={_sel.Count} 选中=[{SelText(12)}] 格子={_list.ThumbDip} 名字={_list.ThumbNames} 项数={_list.AllItems.Count} " +
                $"已探测比例={_ratioByPath.Count} 排版耗时={_lastLayoutMs:F2}ms 上一帧绘制={_lastPaintMs:F2}ms " +
                $"锚点={anchorName} 视口中心项={centreName} 右界={ClientSize.Width - S(MarginDip)} 每行右边缘(前10行)=[{perRow}] " +
                $"OnPaint中位={median}ms 最大={mx}ms（最近{n}次） 布局版本={_layoutVersion}";
        }

        /// <summary>
        /// Path of the first item in the first row that reaches below the viewport top. It returns
        /// null on an empty layout or on any exception.
        /// </summary>
        internal string? TopPathNow()
        {
            try
            {
                EnsureLayout();
                if (_rects.Length == 0 || _rows.Count == 0) return null;
                int r = RowIndexAtOrAfter(_scrollY + 1);
                if (r < 0) return null;
                int i = _rows[r].First;
                return i >= 0 && i < _paths.Length ? _paths[i] : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Scrolls the row holding path to the viewport top. The first row maps to 0, so the top
        /// margin stays visible. The jump is immediate, and it returns false when the path is not
        /// in the current layout.
        /// </summary>
        internal bool ScrollToPathTop(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                EnsureLayout();
                if (_rects.Length == 0 || _rows.Count == 0) return false;
                int idx = Array.FindIndex(_paths, x => string.Equals(x, path, StringComparison.OrdinalIgnoreCase));
                if (idx < 0 || idx >= _rects.Length) return false;
                int top = 0;
                for (int r = 0; r < _rows.Count; r++)
                    if (idx >= _rows[r].First && idx <= _rows[r].Last) { top = r == 0 ? 0 : _rows[r].Top; break; }
                _scrollY = Math.Clamp(top, 0, MaxScroll());
                _scrollTarget = _scrollY;
                _scrolling = false;
                RefreshAnchorAt(_scrollY);
                Invalidate();
                return true;
            }
            catch { return false; }
        }
    }
}
