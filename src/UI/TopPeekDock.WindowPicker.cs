using System.Diagnostics;
using VelteRix.Prototype.Native;
using VelteRix.Prototype.Services.Files;

namespace VelteRix.Prototype.UI;

public sealed partial class TopPeekDock : IDisposable
{
    /// <summary>选择框怎么关的：点了一个窗口 / 一个文件夹，或者要「浏览…」挑文件夹 / 「选文件…」。</summary>
    private enum PickResult { Window, Folder, Browse, BrowseFile }

    private sealed partial class WindowPicker : Form
    {
        // 以下尺寸都是 DIP，画的时候整体乘 _k。
        private const int W = 380, H = 480;
        private const int SegW = 72, SegH = 28;
        private const int ListTop = 104, FooterTop = 428, RowH = 44, HeaderH = 34;
        private static readonly Dictionary<nint, Bitmap?> IconCache = new();

        private readonly float _k;
        private readonly System.Windows.Forms.Timer _anim = new() { Interval = 15 };
        private List<Row> _rows = new();
        private readonly List<float> _tops = new();
        private int _mode;
        private float _seg;
        private int _hover = -1;
        private Point _mouse = new(-1, -1);
        private float _scroll, _scrollTarget;
        private bool _keyNav;
        private Rectangle _refreshRect, _browseRect, _pickFileRect;

        public PickResult Result { get; private set; }
        public WindowInfo? SelectedWindow { get; private set; }
        public string? SelectedFolder { get; private set; }
        /// <summary>已经在速览里的窗口，不再列出来。</summary>
        private readonly HashSet<nint> _exclude;
        /// <summary>设计稿 / 演示图用：给每一行指定图标，优先于窗口和系统图标。</summary>
        public Func<Row, Bitmap?>? DemoIcon { get; set; }

        public WindowPicker(float k, IEnumerable<nint>? exclude = null)
        {
            _k = k;
            _exclude = new HashSet<nint>(exclude ?? Array.Empty<nint>());
            Text = "添加到速览";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            KeyPreview = true;
            DoubleBuffered = true;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Bg;
            ClientSize = new Size(Px(W), Px(H));
            // Region is in pixels, so the radius goes through Px.
            using (var path = RoundedF(new RectangleF(0, 0, ClientSize.Width, ClientSize.Height), Px(14)))
                Region = new Region(path);
            _anim.Tick += (_, _) => Animate();
            BuildRows();
        }

        private Rectangle CloseRect => new(W - 44, 14, 26, 26);
        private Rectangle SegRect => new(18, 66, SegW * 2, SegH);
        private Rectangle ListRect => new(0, ListTop, W, FooterTop - ListTop);
        /// <summary>
        /// Bottom of the last row plus 6 DIP of padding, minus the visible list height, and never
        /// below 0. Example: 10 plain rows give 440 + 6 - 324 = 122 DIP of scroll.
        /// </summary>
        private float MaxScroll => Math.Max(0f, (_tops.Count == 0 ? 0 : _tops[_tops.Count - 1] + RowHeight(_rows.Count - 1) + 6) - ListRect.Height);

        private int Px(float dip) => (int)Math.Round(dip * _k);
        private Point ToDip(Point p) => new((int)Math.Round(p.X / _k), (int)Math.Round(p.Y / _k));
        private float RowHeight(int i) => _rows[i].Header ? HeaderH : RowH;

        private void SetMode(int mode)
        {
            // Does nothing for the current page, which keeps its scroll and selection.
            if (mode == _mode)
                return;
            _mode = mode;
            BuildRows();
            _anim.Start();
        }

        /// <summary>按当前页重建列表：窗口页列出可选的顶层窗口；文件夹页列出最近打开和常用位置。</summary>
        private void BuildRows()
        {
            var rows = new List<Row>();
            if (_mode == 0)
            {
                foreach (var w in Enumerate())
                    if (!_exclude.Contains(w.Handle))
                        rows.Add(new Row(w.Title, Friendly(w), false, w, null));
            }
            else
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                void AddGroup(string header, IEnumerable<string> paths)
                {
                    // The Directory.Exists check comes before seen.Add, so a missing folder takes
                    // no key. The trimmed, case-insensitive key keeps a folder that is both recent
                    // and a common place only under the first group.
                    var list = paths.Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p) && seen.Add(p.TrimEnd('\\', '/'))).ToList();
                    if (list.Count == 0)
                        return;
                    rows.Add(new Row(header, null, true, null, null));
                    foreach (var p in list)
                        rows.Add(new Row(FolderName(p), p, false, null, p));
                }
                AddGroup("最近打开", RecentFolders.GetRecents(8).Select(r => r.Path));
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                AddGroup("常用位置", new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Path.Combine(home, "Downloads"),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                });
            }
            _rows = rows;
            _tops.Clear();
            float y = 0;
            for (int i = 0; i < _rows.Count; i++)
            {
                // _tops stays parallel to _rows as running sums of row heights. Example: a header
                // then two rows gives 0, 34, 78.
                _tops.Add(y);
                y += RowHeight(i);
            }
            _hover = -1;
            // A rebuild always resets scroll and selection.
            _scroll = _scrollTarget = 0;
            Invalidate();
        }

        /// <summary>窗口那一行的小字：程序的友好名（文件说明），取不到就用进程名。</summary>
        private static string Friendly(WindowInfo w)
        {
            // Keyed by process name, so all windows of one process name share the first result.
            // The fallback name is cached as well and is not looked up again.
            if (FriendlyCache.TryGetValue(w.ProcessName, out var name))
                return name;
            name = w.ProcessName;
            try
            {
                var exe = ExePathOfWindow(w.Handle);
                var desc = exe == null ? null : FileVersionInfo.GetVersionInfo(exe).FileDescription;
                if (!string.IsNullOrWhiteSpace(desc))
                    name = desc!.Trim();
            }
            catch
            {
            }
            FriendlyCache[w.ProcessName] = name;
            return name;
        }

        private int RowAt(Point p)
        {
            if (!ListRect.Contains(p))
                return -1;
            // Turns the point into list content coordinates, including the scroll offset.
            float y = p.Y - ListTop + _scroll;
            for (int i = 0; i < _rows.Count; i++)
                if (y >= _tops[i] && y < _tops[i] + RowHeight(i))
                    return _rows[i].Header ? -1 : i;
            return -1;
        }

        private void Animate()
        {
            bool more = false;
            float d = _mode - _seg;
            // Each 15 ms tick moves 30% of the remaining distance. Within 0.01 (tab slider) or 0.5
            // DIP (scroll) it snaps to the target, so the timer can stop.
            if (Math.Abs(d) > 0.01f) { _seg += d * 0.3f; more = true; } else _seg = _mode;
            d = _scrollTarget - _scroll;
            if (Math.Abs(d) > 0.5f) { _scroll += d * 0.3f; more = true; } else _scroll = _scrollTarget;
            if (!more)
                _anim.Stop();
            Invalidate();
        }

        private void ScrollTo(float target)
        {
            // Clamped to 0..MaxScroll.
            _scrollTarget = Math.Max(0f, Math.Min(MaxScroll, target));
            _anim.Start();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Layout constants are in DIP, so hit tests use DIP too.
            _mouse = ToDip(e.Location);
            _keyNav = false;
            _hover = RowAt(_mouse);
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _mouse = new Point(-1, -1);
            // A keyboard selection stays highlighted when the mouse leaves.
            if (!_keyNav)
                _hover = -1;
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // One wheel notch (120) is 66 DIP. It builds on the target, so fast notches add up.
            ScrollTo(_scrollTarget - e.Delta / 120f * 66f);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.KeyCode)
            {
                case Keys.Escape:
                    DialogResult = DialogResult.Cancel;
                    break;
                case Keys.Enter:
                    Choose(_hover);
                    break;
                case Keys.Up:
                case Keys.Down:
                    // 上下键跳过分组标题；选中的行滚进可视区。
                    int step = e.KeyCode == Keys.Up ? -1 : 1, i = _hover < 0 && step < 0 ? _rows.Count : _hover;
                    // Starting from -1, or from the row count when going up with nothing selected,
                    // makes the first press land on the first or last row. Ending up past either
                    // end leaves the selection as it is.
                    do i += step; while (i >= 0 && i < _rows.Count && _rows[i].Header);
                    if (i < 0 || i >= _rows.Count)
                        break;
                    _keyNav = true;
                    _hover = i;
                    // Compares against the scroll target, not the current offset, so quick
                    // repeated presses during the animation build on where the list is heading.
                    if (_tops[i] < _scrollTarget)
                        ScrollTo(_tops[i]);
                    else if (_tops[i] + RowH > _scrollTarget + ListRect.Height)
                        ScrollTo(_tops[i] + RowH - ListRect.Height);
                    Invalidate();
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Tab 换页，不走焦点切换。
            if (keyData == Keys.Tab)
            {
                SetMode(1 - _mode);
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>窗口自己的小图标（WM_GETICON → 窗口类图标 → 程序文件图标），取不到为 null。</summary>
        internal static Bitmap? GetWindowIcon(nint hwnd)
        {
            if (hwnd == IntPtr.Zero)
                return null;
            // The icon is fetched outside the lock, so two callers may fetch the same handle and
            // the last one to write wins.
            lock (IconCache)
            {
                if (IconCache.TryGetValue(hwnd, out var cached))
                    return cached;
            }
            Bitmap? bmp = null;
            try
            {
                // WM_GETICON(0x7F)：ICON_SMALL2 = 2、ICON_BIG = 1；SMTO_ABORTIFHUNG(2)，卡死的窗口不等。
                Native.SendMessageTimeout(hwnd, 0x7F, 2, IntPtr.Zero, 2, 100, out nint hIcon);
                if (hIcon == IntPtr.Zero)
                    Native.SendMessageTimeout(hwnd, 0x7F, 1, IntPtr.Zero, 2, 100, out hIcon);
                if (hIcon == IntPtr.Zero)
                    hIcon = Native.GetClassLongPtr(hwnd, -34); // GCLP_HICONSM
                if (hIcon == IntPtr.Zero)
                    hIcon = Native.GetClassLongPtr(hwnd, -14); // GCLP_HICON
                if (hIcon != IntPtr.Zero)
                {
                    using var icon = Icon.FromHandle(hIcon);
                    // ToBitmap gives a separate bitmap, so the icon wrapper can be disposed right
                    // away.
                    bmp = icon.ToBitmap();
                }
                else if (ExePathOfWindow(hwnd) is string exe)
                {
                    using var icon = Icon.ExtractAssociatedIcon(exe);
                    bmp = icon?.ToBitmap();
                }
            }
            catch
            {
                bmp = null;
            }
            lock (IconCache)
            {
                // Keeps the shared cache at about 128 entries. Null results are cached too, so
                // windows without an icon are not asked again.
                if (IconCache.Count > 128)
                    IconCache.Clear();
                IconCache[hwnd] = bmp;
            }
            return bmp;
        }
    }
}
