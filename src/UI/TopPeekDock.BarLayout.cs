/*
 * Shows the dock's tab bar: a pin list becomes display titles, case-insensitive keys and full tab
 * widths, and PeekLayout.Compute places the tabs within a maximum width. Each pin key owns a
 * TabAnim entry that eases toward its layout target. State changes go through Relayout, which
 * recomputes the layout, or Kick, which starts the animation timer. Both end in Frame or Snap, and
 * each of those steps the animation, applies bounds, updates rects and refreshes the layered
 * surface. Mouse gestures on the form become bar drags, tab drag-outs, reorders or clicks, which
 * are raised as events for the owning code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VelteRix.Prototype.Services;
using Graphics = System.Drawing.Graphics;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Drawing.Color;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;

namespace VelteRix.Prototype.UI;

public sealed partial class TopPeekDock : IDisposable
{
    private sealed partial class DockState
    {
        /// <summary>
        /// Initializers supply the values a DockState has when nothing overrides them: auto-hide
        /// on, "right" position and anchor, "files" for folder opening, and FreeFrac at -1.
        /// </summary>
        public List<Pin> Pins { get; set; } = new();
        public bool AutoHide { get; set; } = true;
        public string Position { get; set; } = "right";
        public string FolderOpenWith { get; set; } = "files";
        public double FreeFrac { get; set; } = -1;
        public string FreeAnchor { get; set; } = "right";
    }

    private sealed record WindowState(bool WasMinimized, bool WasMaximized, bool WasTopmost);

    private sealed partial class DockBar : Form
    {
        /// <summary>
        /// Heights and widths are in DIP; the constructor converts ExpandedHeight to pixels through
        /// Px.
        /// </summary>
        private const int ExpandedHeight = 36;
        private const int CollapsedHeight = 6;
        private const int CollapsedWidth = 96;
        /// <summary>
        /// These are time constants in milliseconds for exponential easing, where Frame uses f = 1
        /// - exp(-dt/Tau). For a 15 ms frame that gives about 0.283 per frame with Tau and about
        /// 0.239 with TauOpen.
        /// </summary>
        private const float Tau = 45f;
        private const float TauOpen = 55f;

        public event Action? AddRequested;
        public event Action? LogoClicked;

        /// <summary>
        /// A tab index of -1 means no flash. KeepFull holds the flashed tab at full width only
        /// while the text is set and TickCount64 is before _flashUntil.
        /// </summary>
        int _flashIndex = -1;
        string? _flashText;
        long _flashUntil;
        System.Windows.Forms.Timer? _flashTimer;
        /// <summary>
        /// The flash lasts 1200 ms, and the 1250 ms timer fires once just after that, so KeepFull
        /// is already false when the tick clears it. Removing the handler before adding it keeps
        /// exactly one handler across repeated calls. Stop followed by Start restarts the interval,
        /// so a new flash extends the old one.
        /// </summary>
        public void Flash(int index, string text)
        {
            _flashIndex = index;
            _flashText = text;
            _flashUntil = Environment.TickCount64 + 1200;
            RelayoutOrRefresh();
            _flashTimer ??= new System.Windows.Forms.Timer { Interval = 1250 };
            _flashTimer.Stop();
            _flashTimer.Tick -= OnFlashTimer;
            _flashTimer.Tick += OnFlashTimer;
            _flashTimer.Start();
        }

        /// <summary>
        /// Clearing the flash and relayouting lets the tab shrink back to its compact width.
        /// </summary>
        void OnFlashTimer(object? sender, EventArgs e)
        {
            _flashTimer?.Stop();
            _flashIndex = -1;
            _flashText = null;
            RelayoutOrRefresh();
        }

        /// <summary>
        /// In layout mode 0 only the animation is restarted. From mode 1 up, the layout is
        /// recomputed because KeepFull feeds the TabSpec passed to PeekLayout.Compute.
        /// </summary>
        void RelayoutOrRefresh()
        {
            if (_layout.Mode >= 1) Relayout();
            else Kick();
        }

        public event Action<int>? TabClicked;
        public event Action<int>? TabMenuRequested;
        public event Action<int>? TabRemoveRequested;
        public event Action<int>? PinToggleRequested;
        public event Action? OverflowRequested;
        public event Action<DragEventArgs>? OleEnter, OleOver, OleDrop;
        public event Action? OleLeave;
        public event Action<int>? TabDragOutRequested;
        public event Action<int, int>? TabReordered;

        int _activeIndex = -1;
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int ActiveIndex
        {
            get => _activeIndex;
            // Setting an equal value returns early, which avoids needless relayouts.
            set { if (_activeIndex == value) return; _activeIndex = value; RelayoutOrRefresh(); }
        }

        int _hoverIndex = -1;
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int HoverIndex
        {
            get => _hoverIndex;
            set { if (_hoverIndex == value) return; _hoverIndex = value; RelayoutOrRefresh(); }
        }

        int _keyboardIndex = -1;
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int KeyboardIndex
        {
            get => _keyboardIndex;
            // Besides relayouting, the keyboard-selected tab is scrolled into view.
            set { if (_keyboardIndex == value) return; _keyboardIndex = value; RelayoutOrRefresh(); EnsureVisible(value); }
        }

        int _unavailableIndex = -1;

        // === 滚动视口 ==========================================================

        private bool Scrolls => _layout.Mode == 2;
        /// <summary>
        /// This is zero unless the layout scrolls (mode 2). Otherwise it is content right minus
        /// view right, floored at 0.
        /// </summary>
        private float MaxScroll => Scrolls ? Math.Max(0, _layout.ContentRight - _layout.ViewRight) : 0;
        private float ScrollNow => Scrolls ? _scroll : 0;

        /// <summary>
        /// Only _scrollTarget moves, clamped to 0..MaxScroll. Kick then runs frames that move the
        /// shown offset. Scrolling is ignored while collapsed.
        /// </summary>
        void ScrollBy(float dip)
        {
            if (!Scrolls || _collapsed) return;
            _scrollTarget = Math.Clamp(_scrollTarget + dip, 0, MaxScroll);
            Kick();
        }

        /// <summary>
        /// The tab must sit 16 DIP inside each view edge. Example: ViewRight 500, tab Right 600,
        /// target 0: 600 &gt; 484, so the target becomes 116 and is then clamped to MaxScroll.
        /// </summary>
        void EnsureVisible(int i)
        {
            if (!Scrolls || i < 0 || i >= _layout.Tabs.Length) return;
            var tr = _layout.Tabs[i];
            float left = _layout.ViewLeft + 16, right = _layout.ViewRight - 16;
            if (tr.X - _scrollTarget < left) _scrollTarget = tr.X - left;
            else if (tr.Right - _scrollTarget > right) _scrollTarget = tr.Right - right;
            _scrollTarget = Math.Clamp(_scrollTarget, 0, MaxScroll);
            Kick();
        }

        // === 度量 ===============================================================

        private static int MeasureTextW(string text)
        {
            // The 1x1 bitmap exists only to get a Graphics to measure with. It and the font are
            // static and shared by every DockBar. Width is measured with a 4000 px layout width
            // and typographic format, then rounded up.
            _measureG ??= Graphics.FromImage(new Bitmap(1, 1));
            _measureFont ??= ZenithFontManager.Create(9f, FontStyle.Regular);
            return (int)Math.Ceiling(_measureG.MeasureString(text, _measureFont, 4000, System.Drawing.StringFormat.GenericTypographic).Width);
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public Func<Pin, Bitmap>? IconProvider { get; set; }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool PromoBackdrop { get; set; }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal bool PromoDarkBackdrop { get; set; }
        /// <summary>
        /// Only window pins, and app pins that are not missing, count as having a pin glyph.
        /// </summary>
        static bool HasPinGlyph(Pin p) => p.Kind == "window" || (p.Kind == "app" && !p.Missing);

        /// <summary>
        /// File pins show the name without its extension unless another file pin has the same stem
        /// ignoring case; "a.txt" and "A.md" both keep their full titles. Folder pins whose titles
        /// clash are prefixed with the parent folder name: "C:\x\docs\" is trimmed to "C:\x\docs",
        /// whose parent "C:\x" gives "x › docs".
        /// </summary>
        static string[] BuildTitles(List<Pin> pins)
        {
            var titles = new string[pins.Count];
            for (int i = 0; i < pins.Count; i++)
            {
                var p = pins[i];
                titles[i] = p.Title;
                if (p.Kind == "file")
                {
                    string stem = Path.GetFileNameWithoutExtension(p.Title);
                    bool clash = false;
                    for (int j = 0; j < pins.Count && !clash; j++)
                        clash = j != i && pins[j].Kind == "file"
                             && string.Equals(Path.GetFileNameWithoutExtension(pins[j].Title), stem, StringComparison.OrdinalIgnoreCase);
                    // An empty stem, as for ".gitignore", keeps the full title.
                    if (!clash && stem.Length > 0) titles[i] = stem;
                }
                else if (p.Kind == "folder")
                {
                    bool clash = false;
                    for (int j = 0; j < pins.Count && !clash; j++)
                        clash = j != i && pins[j].Kind == "folder"
                             && string.Equals(pins[j].Title, p.Title, StringComparison.OrdinalIgnoreCase);
                    if (clash)
                    {
                        try
                        {
                            string parent = Path.GetDirectoryName((p.Path ?? "").TrimEnd('\\', '/')) ?? "";
                            string pname = string.IsNullOrEmpty(parent) ? "" : Path.GetFileName(parent.TrimEnd('\\', '/'));
                            // For a drive-root parent such as "C:\", GetFileName returns empty, so
                            // the trimmed "C:" is used as the prefix.
                            if (string.IsNullOrEmpty(pname) && !string.IsNullOrEmpty(parent)) pname = parent.TrimEnd('\\', '/');
                            if (!string.IsNullOrEmpty(pname)) titles[i] = pname + " › " + p.Title;
                        }
                        catch { }
                    }
                }
            }
            return titles;
        }

        /// <summary>
        /// Window keys combine handle and process name, and add the title when the handle is 0.
        /// Other kinds use kind plus path, or the title when path is null. Repeats get a counter:
        /// two "file|C:\a" become "file|C:\a" and "file|C:\a#1". Comparison ignores case. These
        /// keys index _anims, so a pin keeps its animation state when its index shifts.
        /// </summary>
        static string[] BuildKeys(List<Pin> pins)
        {
            var keys = new string[pins.Count];
            var seen = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < pins.Count; i++)
            {
                var p = pins[i];
                string baseKey = p.Kind == "window"
                    ? "w|" + p.Handle + "|" + p.ProcessName + (p.Handle == 0 ? "|" + p.Title : "")
                    : p.Kind + "|" + (p.Path ?? p.Title);
                seen.TryGetValue(baseKey, out int n);
                seen[baseKey] = n + 1;
                keys[i] = n == 0 ? baseKey : baseKey + "#" + n;
            }
            return keys;
        }

        // === 状态 =============================================================

        public int SkinVersion { get; private set; } = -1;
        List<Pin> _pins = new();
        /// <summary>
        /// The list is copied, so later changes by the caller don't reach the bar. Width is 32 +
        /// max(24, min(140, text + 6)) + 11. A 50 DIP title gives 99, a 200 DIP title gives 183,
        /// and an empty one gives 67. Any reorder is cancelled because old indices may no longer
        /// match.
        /// </summary>
        public void SetPins(List<Pin> pins)
        {
            _pins = pins.ToList();
            _titles = BuildTitles(_pins);
            _keys = BuildKeys(_pins);
            _fullWidths = new int[_pins.Count];
            for (int i = 0; i < _pins.Count; i++)
            {
                int textW = Math.Min(140, MeasureTextW(_titles[i]) + 6);
                _fullWidths[i] = 32 + Math.Max(24, textW) + 11;
            }
            _unavailableIndex = -1;
            CancelReorder();
            Relayout();
        }
        string[] _keys = Array.Empty<string>();
        readonly List<Rectangle> _tabRects = new(); // 客户区坐标
        int[] _fullWidths = Array.Empty<int>();
        string[] _titles = Array.Empty<string>();
        /// <summary>
        /// The starting layout has no tabs and an effectively unlimited width, so _layout is never
        /// null before SetPins.
        /// </summary>
        PeekLayout.BarLayout _layout = PeekLayout.Compute(Array.Empty<PeekLayout.TabSpec>(), 100000, false);
        readonly Rectangle _logoRect = new(8, 4, 28, 28);

        float _k = 1f;            // 108 PPI = 1.125；其余一律 DIP
        int _maxWidth = 100000;
        int _align = 1;           // 0=左 1=右
        int Px(int dip) => (int)Math.Round(dip * _k);
        int PxF(float dip) => (int)Math.Round(dip * _k);
        Point ToDip(Point p) => new((int)Math.Round(p.X / _k), (int)Math.Round(p.Y / _k));
        /// <summary>
        /// A relayout happens only when the scale changes by more than 0.001 or the maximum width
        /// changes. An alignment-only change is stored without one.
        /// </summary>
        public void Configure(float k, int maxWidthDip, bool rightAligned) => Configure(k, maxWidthDip, rightAligned ? 1 : 0);
        public void Configure(float k, int maxWidthDip, int align)
        {
            bool changed = Math.Abs(k - _k) > 0.001f || maxWidthDip != _maxWidth;
            _k = k; _maxWidth = maxWidthDip; _align = align;
            if (changed) Relayout();
        }

        /// <summary>
        /// This always returns a new empty list, and the overflow rectangle is simply the form
        /// bounds.
        /// </summary>
        public List<int> HiddenIndices => new();
        public Rectangle OverflowScreenRect => Bounds;

        public string DisplayTitle(int i)
        {
            if (i < 0 || i >= _titles.Length) return "";
            return _titles[i];
        }

        /// <summary>
        /// A DIP rectangle is offset by the form's screen position and scaled. Width and height are
        /// kept at least 1 pixel.
        /// </summary>
        Rectangle DipToScreen(Rectangle r)
            => new(Left + Px(r.X), Top + Px(r.Y), Math.Max(1, Px(r.Width)), Math.Max(1, Px(r.Height)));

        // === 动画 =============================================================

        readonly Dictionary<string, TabAnim> _anims = new();
        float _barW = 120;
        /// <summary>
        /// Tab indices here use -1 for none.
        /// </summary>
        int _pressTab = -1, _dragIndex = -1, _dragSlot = -1;
        bool _dragOutStarted;
        float _dragGrab, _dragX;
        int _fileThumbSeen = -1;
        System.Windows.Forms.Timer? _animTimer;
        long _lastFrame;
        bool _inBounds, _animating;
        Point _pressAt;
        bool _pressed;
        Point _mouse = new(-1, -1);
        bool _pressBar, _barDrag;
        Point _pressBarAt;
        public event Action? BarDragStarted, BarDragging, BarDragEnded;
        static Graphics? _measureG;
        static Font? _measureFont;
        static Bitmap? _logo;
        bool _collapsed;
        bool _dropTargetActive;

        int _dropIndex = -1;
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int DropIndex
        {
            get => _dropIndex;
            set { if (_dropIndex == value) return; _dropIndex = value; Kick(); }
        }

        /// <summary>
        /// A form without a handle, a hidden form, or one drawn as a promo backdrop cannot animate,
        /// and Kick snaps it instead.
        /// </summary>
        bool CanAnimate => IsHandleCreated && Visible && !PromoBackdrop;

        /// <summary>
        /// SetPins with an empty list sets up the title, key and width arrays and the layout.
        /// _openP starts at 1, which is fully open.
        /// </summary>
        public DockBar()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            DoubleBuffered = true;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.FromArgb(30, 35, 48);
            Height = Px(ExpandedHeight);
            AllowDrop = true;
            _openP = 1;
            SetPins(new List<Pin>());

            // Every press first clears earlier gesture state. A left press on a tab outside its
            // pin hit area arms a tab press. A press on empty space other than the add button arms
            // a bar drag, recorded in screen coordinates so moving the form does not distort the
            // distance.
            MouseDown += (_, e) =>
            {
                _dragOutStarted = false; _pressTab = -1; _pressed = false;
                _pressBar = false; _barDrag = false;
                if (_collapsed || e.Button != MouseButtons.Left) return;
                var dp = ToDip(e.Location);
                int t = HitTabClient(dp);
                if (t >= 0 && !PinHitRect(t).Contains(dp))
                {
                    _pressTab = t;
                    _pressAt = e.Location;
                    _pressed = true;
                    Kick();
                    return;
                }
                // 空白处拖 = 拖整条坞
                if (t < 0 && !_addRect.Contains(dp))
                {
                    _pressBar = true;
                    _pressBarAt = Cursor.Position;
                }
            };
            MouseMove += (_, e) =>
            {
                _mouse = ToDip(e.Location);
                if ((e.Button & MouseButtons.Left) != 0 && _pressBar)
                {
                    var now = Cursor.Position;
                    // The bar drag starts only after more than 4 DIP, converted to pixels, of
                    // horizontal cursor travel.
                    if (!_barDrag && Math.Abs(now.X - _pressBarAt.X) > Px(4))
                    { _barDrag = true; BarDragStarted?.Invoke(); }
                    if (_barDrag) { BarDragging?.Invoke(); return; }
                }
                if ((e.Button & MouseButtons.Left) != 0 && _pressTab >= 0 && _pressTab < _pins.Count && !_dragOutStarted)
                {
                    if (_dragIndex >= 0) { UpdateReorder(); return; }
                    // Pixel deltas are divided by _k, so the thresholds below are in DIP.
                    float dx = (e.X - _pressAt.X) / _k, dy = (e.Y - _pressAt.Y) / _k;
                    var p = _pins[_pressTab];
                    bool out1 = (p.Kind == "file" || p.Kind == "folder") && !p.Missing;
                    bool multi = GroupCount(_pressTab) >= 2;
                    // A file or folder pin that is not missing drags out when a downward move over
                    // 8 DIP outweighs horizontal travel. When GroupCount is below 2, any move over
                    // 6 DIP on either axis is enough.
                    if (out1 && ((dy > 8f && dy > Math.Abs(dx)) || (!multi && (Math.Abs(dx) > 6 || Math.Abs(dy) > 6))))
                    {
                        _dragOutStarted = true;
                        int i = _pressTab;
                        _pressTab = -1; _pressed = false;
                        Kick();
                        TabDragOutRequested?.Invoke(i);
                        return;
                    }
                    // Reordering needs at least two in its group and a mostly horizontal move over
                    // 5 DIP.
                    if (multi && Math.Abs(dx) > 5 && Math.Abs(dx) >= Math.Abs(dy))
                    { BeginReorder(); return; }
                }
                Kick();
            };
            // During a reorder the last mouse position is kept, so leaving the window does not
            // disturb the drag.
            MouseLeave += (_, _) => { if (_dragIndex >= 0) return; _mouse = new Point(-1, -1); Kick(); };
            // Gestures end in order: bar drag, reorder, then drag-out, and each swallows the
            // click. Left clicks are checked as pin toggle, tab, add button, then logo. A right
            // click off any tab raises LogoClicked. A middle click on a tab requests its removal.
            MouseUp += (_, e) =>
            {
                _pressTab = -1;
                _pressed = false;
                _pressBar = false;
                if (_barDrag) { _barDrag = false; BarDragEnded?.Invoke(); Kick(); return; }
                if (_dragIndex >= 0) { EndReorder(); return; }
                if (_dragOutStarted) { _dragOutStarted = false; Kick(); return; }
                Kick();
                if (_collapsed) return;
                var dp = ToDip(e.Location);
                int t = HitTabClient(dp);
                if (e.Button == MouseButtons.Left)
                {
                    if (t >= 0 && PinHitRect(t).Contains(dp)) { PinToggleRequested?.Invoke(t); return; }
                    if (t >= 0) { TabClicked?.Invoke(t); return; }
                    if (_addRect.Contains(dp)) { AddRequested?.Invoke(); return; }
                    if (_logoRect.Contains(dp)) { LogoClicked?.Invoke(); return; }
                }
                else if (e.Button == MouseButtons.Right)
                {
                    if (t >= 0) { TabMenuRequested?.Invoke(t); return; }
                    LogoClicked?.Invoke();
                }
                else if (e.Button == MouseButtons.Middle && t >= 0)
                    TabRemoveRequested?.Invoke(t);
            };
        }

        protected override bool ShowWithoutActivation => true;
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x80000 | 0x80 | 0x08 | 0x08000000; // LAYERED | TOOLWINDOW | TOPMOST | NOACTIVATE
                return cp;
            }
        }

        /// <summary>
        /// Snapping on first show makes the bar appear at its final geometry.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); Snap(); }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (!_inBounds) RefreshLayeredSurface();  // 动画中交给 Frame 更新
        }
        /// <summary>
        /// Background and paint are suppressed. What the bar shows is refreshed by
        /// RefreshLayeredSurface in Frame and Snap.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) { }

        protected override void OnMouseWheel(MouseEventArgs e)
        { base.OnMouseWheel(e); ScrollBy(-e.Delta / 120f * 72f); }

        protected override void WndProc(ref Message m)
        {
            const int WM_MOUSEWHEEL = 0x020A;
            if (m.Msg == WM_MOUSEWHEEL)
            {
                // The signed wheel delta is the high word of wParam. Casting it to short keeps the
                // sign, so 0xFF88 becomes -120, which gives -72 DIP. The message is consumed and
                // never reaches the base.
                int delta = (short)(((long)m.WParam >> 16) & 0xFFFF);
                ScrollBy(delta / 120f * 72f);
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Exceptions from handlers are swallowed so that OLE drag-drop keeps running.
        /// </summary>
        protected override void OnDragEnter(DragEventArgs drgevent) { base.OnDragEnter(drgevent); try { OleEnter?.Invoke(drgevent); } catch { } }
        protected override void OnDragOver(DragEventArgs drgevent) { base.OnDragOver(drgevent); try { OleOver?.Invoke(drgevent); } catch { } }
        protected override void OnDragLeave(EventArgs e) { base.OnDragLeave(e); try { OleLeave?.Invoke(); } catch { } }
        protected override void OnDragDrop(DragEventArgs drgevent) { base.OnDragDrop(drgevent); try { OleDrop?.Invoke(drgevent); } catch { } }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool DropTargetActive
        {
            get => _dropTargetActive;
            // Activating the drop target also expands a collapsed bar.
            set { if (_dropTargetActive == value) return; _dropTargetActive = value; if (value) Collapsed = false; Kick(); }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool Collapsed
        {
            get => _collapsed;
            // Collapsing cancels an active reorder.
            set { if (_collapsed == value) return; _collapsed = value; if (value) CancelReorder(); Kick(); }
        }
        float _openP;
        float _scroll, _scrollTarget;   // 滚动视口偏移
        float _pillX, _pillW, _pillA;
        bool _pillOrange;

        Rectangle _addRect;

        public bool IsReordering => _dragIndex >= 0;

        /// <summary>
        /// A tab stays at full width while it is active, hovered, keyboard-selected or being
        /// dragged, or while its flash has not expired.
        /// </summary>
        bool KeepFull(int i) => i == _activeIndex || i == _hoverIndex || i == _keyboardIndex || i == _dragIndex
            || (i == _flashIndex && _flashText != null && Environment.TickCount64 < _flashUntil);

        /// <summary>
        /// The view sticks to the end if it wasn't scrolling before or its target was within 1 DIP
        /// of the old end. Animations for vanished keys are dropped. New keys start at zero width
        /// and fully transparent when animating, so they grow in; otherwise they start at their
        /// final size. Existing entries keep their current values and ease to the new targets.
        /// </summary>
        void Relayout()
        {
            bool wasScrolling = Scrolls;
            float oldMax = MaxScroll;
            bool stickToEnd = !wasScrolling || _scrollTarget >= oldMax - 1f;
            var specs = new PeekLayout.TabSpec[_pins.Count];
            for (int i = 0; i < specs.Length; i++)
                specs[i] = new PeekLayout.TabSpec(_fullWidths[i], _pins[i].IsFixed, KeepFull(i));
            _layout = PeekLayout.Compute(specs, _maxWidth, false);

            var live = new HashSet<string>(_keys, StringComparer.OrdinalIgnoreCase);
            foreach (var key in _anims.Keys.Where(k => !live.Contains(k)).ToList())
                _anims.Remove(key);

            bool animate = CanAnimate;
            for (int i = 0; i < _pins.Count; i++)
            {
                if (_anims.ContainsKey(_keys[i])) continue;
                var r = _layout.Tabs[i];
                _anims[_keys[i]] = new TabAnim { X = r.X, W = animate ? 0 : r.Width, A = animate ? 0 : 1 };
            }
            _scrollTarget = Scrolls ? (stickToEnd ? MaxScroll : Math.Clamp(_scrollTarget, 0, MaxScroll)) : 0;
            if (!animate) { Snap(); return; }
            Kick();
        }

        /// <summary>
        /// The timer ticks every 15 ms. _lastFrame is backdated 15 ms so the immediate first Frame
        /// gets a normal dt. If the timer is already running, only state changes are needed.
        /// </summary>
        void Kick()
        {
            if (!CanAnimate) { Snap(); return; }
            if (_animTimer == null)
            {
                _animTimer = new System.Windows.Forms.Timer { Interval = 15 };
                _animTimer.Tick += (_, _) => Frame();
            }
            if (!_animTimer.Enabled)
            {
                _lastFrame = Environment.TickCount64 - 15;
                _animating = true;
                _animTimer.Start();
                Frame();
            }
        }

        /// <summary>
        /// This moves v a fraction f of the remaining gap and returns true while still moving.
        /// Example: v 0, target 100, f 0.283 gives 28.3. Within eps it lands exactly on target and
        /// returns false.
        /// </summary>
        static bool Approach(ref float v, float target, float f, float eps)
        {
            float d = target - v;
            if (Math.Abs(d) <= eps) { v = target; return false; }
            v += d * f;
            return true;
        }

        /// <summary>
        /// An out-of-range index or unknown key yields a new default TabAnim rather than failing.
        /// </summary>
        TabAnim AnimOf(int i)
        {
            if (i < 0 || i >= _keys.Length || !_anims.TryGetValue(_keys[i], out var a)) return new TabAnim();
            return a;
        }

        /// <summary>
        /// The dragged tab follows the pointer, and a reorder slot value of 0 or more overrides the
        /// layout X.
        /// </summary>
        float TargetX(int i, float[]? reorder)
        {
            if (i == _dragIndex) return _dragX;
            if (reorder != null && reorder[i] >= 0) return reorder[i];
            return i < _layout.Tabs.Length ? _layout.Tabs[i].X : 0;
        }

        /// <summary>
        /// The highlight is chosen in this order: a valid drop index (orange, alpha 77), the
        /// dragged tab (56), the keyboard tab or the tab under the mouse or the hover tab (56 when
        /// pressed, 41 when active, 26 otherwise), and finally the active tab (41). It returns -1
        /// when none applies.
        /// </summary>
        int PillTarget(out float alpha, out bool orange)
        {
            orange = false;
            alpha = 0;
            int n = _pins.Count;
            if (_dropIndex >= 0 && _dropIndex < n) { orange = true; alpha = 77; return _dropIndex; }
            if (_dragIndex >= 0) { alpha = 56; return _dragIndex; }
            int h = _keyboardIndex >= 0 && _keyboardIndex < n ? _keyboardIndex : HitTabClient(_mouse);
            if (h < 0 && _hoverIndex >= 0 && _hoverIndex < n) h = _hoverIndex;
            if (h >= 0)
            {
                alpha = _pressed && _pressTab == h ? 56 : h == _activeIndex ? 41 : 26;
                return h;
            }
            if (_activeIndex >= 0 && _activeIndex < n) { alpha = 41; return _activeIndex; }
            return -1;
        }

        void Frame()
        {
            long now = Environment.TickCount64;
            // dt is clamped to 1..60 ms so a stalled timer cannot jump the easing. A 200 ms gap
            // counts as 60, giving f ≈ 0.736.
            float dt = Math.Clamp(now - _lastFrame, 1, 60);
            _lastFrame = now;
            bool more = Step(1f - MathF.Exp(-dt / Tau), 1f - MathF.Exp(-dt / TauOpen), false);
            ApplyBounds();
            UpdateRects();
            RefreshLayeredSurface();
            // The timer stops once Step reports that nothing is still moving.
            if (!more)
            {
                _animTimer?.Stop();
                _animating = false;
            }
        }

        void Snap()
        {
            // A factor of 1 puts every value directly on its target.
            Step(1f, 1f, true);
            ApplyBounds();
            UpdateRects();
            RefreshLayeredSurface();
        }
    }
}
